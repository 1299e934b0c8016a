using System.IO;
using System.Text.Json;
using GI_Subtitles.Common;
using GI_Subtitles.Services.Translation.Strategies;
using static GI_Subtitles.Common.Logger;

namespace GI_Subtitles.Services.Translation;

/// <summary>
/// A game's dialogue graph over its English text: which line follows which, who says it, and the
/// quests. It also holds the line the subtitles are at (<see cref="ActiveDialogId"/>), which the
/// strategies and the answer rows read.
/// </summary>
public sealed class GameDialogueContext : IGameDialogueContext, IDialogueGraphAccessor
{
    private sealed record Node(long Id, string? Role, long Text, long[]? Next);
    private sealed record Quest(long Id, long Title, string? Description);
    private sealed record Graph(List<Node>? Nodes, Dictionary<string, string>? Npcs, List<Quest>? Quests);

    private readonly Dictionary<long, Node> _nodes = new();
    private readonly Dictionary<long, Quest> _quests = new();
    private readonly Dictionary<string, string> _npcs;
    private readonly IReadOnlyDictionary<string, string> _text;
    private readonly Dictionary<string, List<long>> _byNorm = new(StringComparer.Ordinal);

    private GameDialogueContext(Graph graph, IReadOnlyDictionary<string, string> text)
    {
        _text = text;
        _npcs = graph.Npcs ?? new();
        foreach (var q in graph.Quests ?? new())
            _quests[q.Id] = q;
        foreach (var n in graph.Nodes ?? new())
        {
            _nodes[n.Id] = n;
            var norm = OptimizedMatcher.NormalizeInput(TextOf(n), true);
            if (norm.Length == 0) continue;
            if (!_byNorm.TryGetValue(norm, out var ids))
                _byNorm[norm] = ids = new List<long>(1);
            ids.Add(n.Id);
        }
    }

    /// <summary>The graph file over the game's English text (text id to line); null when there is no readable graph.</summary>
    public static GameDialogueContext? Load(string path, IReadOnlyDictionary<string, string> text)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var graph = JsonSerializer.Deserialize<Graph>(File.ReadAllBytes(path), JsonDefaults.Options);
            return graph is null ? null : new GameDialogueContext(graph, text);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            Log.Warn($"Dialogue graph {path} not read: {ex.Message}");
            return null;
        }
    }

    public long ActiveDialogId { get; set; }

    internal IEnumerable<long> QuestIds => _quests.Keys;

    public bool TryGetNode(long dialogId, out (long[] NextDialogIds, string RoleId) node)
    {
        node = default;
        if (!_nodes.TryGetValue(dialogId, out var n)) return false;
        node = (n.Next ?? Array.Empty<long>(), n.Role ?? "");
        return true;
    }

    public bool TryGetQuestInfo(long questId, out (long, string) info)
    {
        info = default;
        if (!_quests.TryGetValue(questId, out var q)) return false;
        info = (q.Title, q.Description ?? "");
        return true;
    }

    public bool TryGetTextMapValue(string hash, out string value) => _text.TryGetValue(hash, out value!);

    public bool TryGetNpcName(string roleId, out string name) => _npcs.TryGetValue(roleId, out name!);

    /// <summary>The nodes whose English line has this normalized form, in file order.</summary>
    internal IReadOnlyList<long> NodesWithText(string normalized) =>
        _byNorm.TryGetValue(normalized, out var ids) ? ids : Array.Empty<long>();

    /// <summary>One node's line, its translation taken from <paramref name="translations"/> (text id to translated line).</summary>
    public bool TryGetLine(long id, IReadOnlyDictionary<string, string>? translations, out AnswerCandidate line)
    {
        line = default;
        if (!_nodes.TryGetValue(id, out var n)) return false;
        var en = TextOf(n);
        string? tr = null;
        translations?.TryGetValue(n.Text.ToString(), out tr);
        line = new AnswerCandidate(id, en, OptimizedMatcher.NormalizeInput(en, true), tr ?? "");
        return true;
    }

    public IReadOnlyList<AnswerCandidate>? GetOptionLinesByText(string text, IReadOnlyList<string> roles,
        Dictionary<string, string>? translations) =>
        Lines(NodesWithText(OptimizedMatcher.NormalizeInput(text, true)), roles, translations);

    /// <summary>The answers the active line leads to: its next lines spoken by <paramref name="roles"/>.</summary>
    public IReadOnlyList<AnswerCandidate> OptionsAfterActive(IReadOnlyList<string> roles,
        Dictionary<string, string>? translations) =>
        Lines(new GraphNextResolver().Resolve(ActiveDialogId, this), roles, translations);

    private List<AnswerCandidate> Lines(IEnumerable<long> ids, IReadOnlyList<string> roles,
        Dictionary<string, string>? translations)
    {
        var lines = new List<AnswerCandidate>();
        foreach (var id in ids)
            if (_nodes.TryGetValue(id, out var n) && roles.Contains(n.Role ?? "") && TryGetLine(id, translations, out var line))
                lines.Add(line);
        return lines;
    }

    private string TextOf(Node n) => _text.TryGetValue(n.Text.ToString(), out var en) ? en : "";
}
