/*
 * Gives a dialogue node's successor ids, or an empty array when the graph, the node or its list is
 * missing.
 */
using System;

namespace GI_Subtitles.Services.Translation.Strategies;

/// <summary>主线/支线/任务通用：返回 <see cref="IDialogueGraphAccessor"/> 中节点的 NextDialogIds。</summary>
public sealed class GraphNextResolver : INextNodeResolver
{
    public long[] Resolve(long nodeId, IDialogueGraphAccessor graph)
    {
        if (graph == null) return Array.Empty<long>();
        if (!graph.TryGetNode(nodeId, out var node) || node.NextDialogIds == null)
            return Array.Empty<long>();
        // The node's own array is returned, not a copy.
        return node.NextDialogIds;
    }
}
