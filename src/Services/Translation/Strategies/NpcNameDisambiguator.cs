/*
 * Picks one dialogue node among candidates for a spoken line. It walks forward from the graph's
 * active dialogue up to five levels and returns the first candidate reached. Failing that, it
 * matches the detected speaker name to each candidate's NPC name, and otherwise returns the first
 * candidate.
 */
using System;
using System.Collections.Generic;

namespace GI_Subtitles.Services.Translation.Strategies;

/// <summary>
/// NPC 候选消歧：先从 ActiveDialogId 向下游 BFS 最多 5 层查找候选；
/// 失败时退化到名字匹配；仍失败则取首个候选。
/// </summary>
public sealed class NpcNameDisambiguator : INpcRoleDisambiguator
{
    /// <summary>前向查找层数。</summary>
    private const int LookaheadLevels = 5;

    public long Disambiguate(List<long> candidateIds, string detectedNpcName, IDialogueGraphAccessor graph)
    {
        if (candidateIds == null || candidateIds.Count == 0) return 0;
        // A single candidate needs no graph.
        if (candidateIds.Count == 1) return candidateIds[0];
        if (graph == null) return candidateIds[0];

        // 第一阶段：BFS 下游 5 层匹配
        var activeId = graph.ActiveDialogId;
        if (activeId != 0 && graph.TryGetNode(activeId, out var active))
        {
            var wanted = new HashSet<long>(candidateIds);
            // Level zero is the active node's direct successors. No visited set is kept, so the
            // level cap alone ends the walk on cycles.
            var queue = new List<long>(active.NextDialogIds ?? Array.Empty<long>());
            for (var level = 0; level < LookaheadLevels && queue.Count > 0; level++)
            {
                // 本层直接命中
                foreach (var id in queue)
                {
                    // Ids are checked in list order, so the earliest successor in a level wins.
                    if (wanted.Contains(id)) return id;
                }
                var next = new List<long>();
                foreach (var id in queue)
                {
                    if (!graph.TryGetNode(id, out var node) || node.NextDialogIds == null) continue;
                    foreach (var n in node.NextDialogIds) next.Add(n);
                }
                queue = next;
            }
        }

        // 第二阶段：detected 名字匹配 candidate 的 NPC 显示名
        if (!string.IsNullOrEmpty(detectedNpcName))
        {
            var key = detectedNpcName.Trim().ToLowerInvariant();
            if (!string.IsNullOrEmpty(key))
            {
                foreach (var id in candidateIds)
                {
                    if (!graph.TryGetNode(id, out var node)) continue;
                    var roleId = node.RoleId;
                    if (string.IsNullOrEmpty(roleId)) continue;
                    if (!graph.TryGetNpcName(roleId, out var npcName) || string.IsNullOrEmpty(npcName)) continue;
                    var lower = npcName.ToLowerInvariant();
                    // Containment runs both ways: detected "guard" matches "old guard", and
                    // detected "old guard" matches "guard".
                    if (lower.Contains(key) || key.Contains(lower))
                    {
                        return id;
                    }
                }
            }
        }

        return candidateIds[0];
    }
}
