using GI_Subtitles.Services.Translation.Strategies;

namespace GI_Subtitles.Services.Translation;

/// <summary>
/// Turns the dialogue text read off the screen into the line to show: its key, speaker and
/// translation. With the game's dialogue graph it follows the conversation: the line on screen and
/// the lines it leads to are tried before the whole pack, a line many nodes share goes to the one
/// the conversation reaches, a pack line no node carries is not dialogue, and the one line that
/// comes next is offered before it is read.
/// </summary>
public sealed class SubtitleResolver
{
    /// <summary>A name read before the line, on its own row or before a colon, is at most this long.</summary>
    private const int MaxSpeakerLength = 32;

    private readonly OptimizedMatcher? _matcher;
    private readonly GameDialogueContext? _graph;
    private readonly Dictionary<string, string>? _translations;
    private readonly INpcNameNormalizer _names;
    private readonly INextNodeResolver _next = new GraphNextResolver();
    private readonly INpcRoleDisambiguator _roles = new NpcNameDisambiguator();
    // Normalized "title + description" of each quest banner, to its title.
    private readonly Dictionary<string, string> _banners = new(StringComparer.Ordinal);

    private readonly record struct Hit(string? Key, string? Value, long Node, bool Partial, bool Chain, bool Dialogue);

    /// <param name="translations">Text id to translated line, the file the matcher's values came from.</param>
    public SubtitleResolver(string game, OptimizedMatcher? matcher, GameDialogueContext? graph = null,
        Dictionary<string, string>? translations = null)
    {
        _matcher = matcher;
        _graph = graph;
        _translations = translations;
        _names = NpcNameNormalizerFactory.Create(game);
        if (graph == null) return;
        // A quest banner shows the title over its description; read whole it is no single pack line.
        var banner = new DefaultQuestBannerFormatter();
        foreach (var id in graph.QuestIds)
            if (banner.Format(id, graph) is { } b)
                _banners.TryAdd(OptimizedMatcher.NormalizeInput(b.Title + b.Description, true), b.Title);
    }

    /// <summary>
    /// The line for the OCR'd <paramref name="text"/>, with <paramref name="speaker"/> when the
    /// speaker's name was read apart. Without it, a name leading the text is split off when the
    /// whole text matches nothing.
    /// </summary>
    public SubtitleResolution Resolve(string text, string? speaker = null)
    {
        var r = new SubtitleResolution { Source = ResolutionSource.Matcher };
        text = (text ?? "").Trim();
        if (text.Length == 0)
            return r;
        if (_banners.TryGetValue(OptimizedMatcher.NormalizeInput(text, true), out var title))
        {
            r.Source = ResolutionSource.NotDialogue;
            r.Key = title;
            if (_matcher != null && _matcher.TryGetNormalizedUnique(title, out _, out var tr))
                r.Result = tr;
            return r;
        }

        string? name = string.IsNullOrWhiteSpace(speaker) ? null : speaker.Trim();
        var hit = Find(text, name);
        if (hit.Key == null && name == null && SplitSpeaker(text, out var head, out var rest))
        {
            hit = Find(rest, head);
            if (hit.Key != null)
            {
                name = head;
                r.Source = ResolutionSource.MatcherHeaderSeparated;
            }
        }
        if (hit.Key == null)
            return r;

        r.Key = hit.Key;
        r.Result = hit.Value;
        r.IsPartial = hit.Partial;
        r.ChainAdvanced = hit.Chain;
        if (!hit.Dialogue)
        {
            r.Source = ResolutionSource.NotDialogue;
            return r;
        }
        r.Content = hit.Value;
        r.Header = Header(name, hit.Node);
        return r;
    }

    /// <summary>The one line the active line leads to, for the composer to show while nothing is read.</summary>
    public bool TryPredictNext(out string enText, out string translation)
    {
        enText = translation = "";
        if (_graph == null || _graph.ActiveDialogId == 0)
            return false;
        var next = _next.Resolve(_graph.ActiveDialogId, _graph);
        if (next.Length != 1 || !_graph.TryGetLine(next[0], _translations, out var line) || line.Translation.Length == 0)
            return false;
        enText = line.EnText;
        translation = line.Translation;
        return true;
    }

    /// <summary>
    /// Whether unmatched text looks like a spoken line rather than a label or a number: two words
    /// at least, and letters outnumbering everything else two to one.
    /// </summary>
    public static bool ReadsAsSpeech(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;
        int letters = 0, others = 0, words = 0;
        bool inWord = false;
        foreach (char c in text)
        {
            if (char.IsWhiteSpace(c)) { inWord = false; continue; }
            if (!char.IsLetter(c)) { others++; continue; }
            letters++;
            if (!inWord) { words++; inWord = true; }
        }
        return words >= 2 && letters >= 2 * others;
    }

    private Hit Find(string line, string? name)
    {
        var norm = OptimizedMatcher.NormalizeInput(line, true);
        if (norm.Length == 0)
            return default;

        if (_graph != null && _graph.ActiveDialogId != 0)
        {
            // The line still on screen, then the lines it leads to; the closest wins.
            Hit best = default;
            float bestDist = float.MaxValue;
            long active = _graph.ActiveDialogId;
            TryNode(active, norm, false, ref best, ref bestDist);
            foreach (var id in _next.Resolve(active, _graph))
                TryNode(id, norm, true, ref best, ref bestDist);
            if (best.Key != null)
            {
                _graph.ActiveDialogId = best.Node;
                return best;
            }
        }

        if (_matcher == null)
            return default;
        var value = _matcher.FindClosestMatch(line, out var key, out var partial, out var ambiguous);
        if (_graph == null)
            return value == null ? default : new Hit(key, value, 0, partial, false, true);

        // Nodes sharing the line, or its English under several translations, are told apart by
        // where the conversation is and who speaks.
        var ids = _graph.NodesWithText(value != null ? OptimizedMatcher.NormalizeInput(key, true) : ambiguous ? norm : "");
        if (ids.Count == 0)
            return value == null ? default : new Hit(key, value, 0, partial, false, false);
        long node = ids.Count == 1 ? ids[0] : _roles.Disambiguate(ids.ToList(), _names.NormalizeFull(name ?? ""), _graph);
        _graph.ActiveDialogId = node;
        _graph.TryGetLine(node, _translations, out var hit);
        return new Hit(hit.EnText, hit.Translation.Length > 0 ? hit.Translation : value, node, partial, false, true);
    }

    private void TryNode(long id, string norm, bool chain, ref Hit best, ref float bestDist)
    {
        if (!_graph!.TryGetLine(id, _translations, out var line) || line.Normalized.Length == 0)
            return;
        float d = 0;
        bool partial = false;
        if (line.Normalized != norm
            && (norm.Length < OptimizedMatcher.MinFuzzyLength
                || !OptimizedMatcher.Close(norm, line.Normalized, OptimizedMatcher.Limit(norm.Length), out d, out partial)))
            return;
        if (d >= bestDist)
            return;
        string? value = line.Translation;
        if (value.Length == 0)
            _matcher?.TryGetExactValue(line.EnText, out value);
        bestDist = d;
        best = new Hit(line.EnText, value, id, partial, chain, true);
    }

    /// <summary>The speaker's name, read or the node's, translated when the pack holds it.</summary>
    private string? Header(string? name, long node)
    {
        if (name == null && node != 0 && _graph!.TryGetNode(node, out var n) && _graph.TryGetNpcName(n.RoleId, out var npc))
            name = npc;
        if (string.IsNullOrEmpty(name))
            return null;
        return _matcher != null && _matcher.TryGetNormalizedUnique(name, out _, out var tr) ? tr : name;
    }

    private static bool SplitSpeaker(string text, out string head, out string rest)
    {
        head = rest = "";
        foreach (int cut in new[] { text.IndexOf('\n'), text.IndexOf(':') })
        {
            if (cut <= 0 || cut > MaxSpeakerLength)
                continue;
            head = text[..cut].Trim();
            rest = text[(cut + 1)..].Trim();
            if (head.Length > 0 && rest.Length > 0)
                return true;
        }
        return false;
    }
}
