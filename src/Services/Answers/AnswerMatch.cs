/*
 * Turns the text read from each answer card into a dialogue option and its translation. MatchAll
 * runs Match on every read row, then clears any row whose key another row also produced. Match
 * cleans and normalizes the text. With no option roles it tries only the pack's unique lookup.
 * Otherwise it tries graph candidates first, then option lines from the dialogue context, filtered
 * by TryPickAlike. The first success sets the tier; every failure gives a default match with a
 * null key.
 */
namespace GI_Subtitles.Services.Answers;

/// A resolved row: the key, English text and translation, with <see cref="Key"/> null when
/// nothing matched.
public readonly record struct AnswerMatch(AnswerTier Tier, string Key, string EnText, string Translation)
{
    /// True when the match carries no translation.
    public bool IsDash => string.IsNullOrEmpty(Translation);
}

/// Maps resolved answer rows to dialogue options and their translations.
public sealed partial class AnswerMatcher(
    Services.Translation.IGameDialogueContext context,
    System.Collections.Generic.IReadOnlyList<string> optionRoles,
    System.Collections.Generic.Dictionary<string, string> translations,
    Services.Translation.OptimizedMatcher? pack)
{
    private const float FuzzyShare = 0.15f, RunnerUpMargin = 3f;
    private const int ShortOption = 4, StackCandidates = 32;
    private readonly Services.Translation.IGameDialogueContext _context = context;
    /// <summary>
    /// A null role list becomes empty, which sends Match down the pack-only path and ignores both
    /// graph candidates and the context.
    /// </summary>
    private readonly System.Collections.Generic.IReadOnlyList<string> _optionRoles =
        optionRoles ?? System.Array.Empty<string>();
    private readonly System.Collections.Generic.Dictionary<string, string>? _translations = translations;
    private readonly Services.Translation.OptimizedMatcher? _pack = pack;

    /// Match every row; a key claimed by more than one row is ambiguous and none of them keeps it.
    public AnswerMatch[] MatchAll(AnswerRowSet rows, System.Collections.Generic.IReadOnlyList<Services.Translation.AnswerCandidate>? candidates)
    {
        // Null rows give an empty result.
        System.Collections.Generic.IReadOnlyList<AnswerRow> source = rows?.Rows ?? System.Array.Empty<AnswerRow>();
        var result = new AnswerMatch[source.Count];
        for (int i = 0; i < result.Length; i++)
            result[i] = source[i].IsUnread ? default : Match(source[i].Text, candidates);
        // Duplicates are flagged first and cleared only after the scan, so every copy is found
        // from the original keys. Rows keyed A, B, A leave only row 1 matched. Default matches
        // have a null key and never count as duplicates.
        var shared = new bool[result.Length];
        for (int i = 0; i < result.Length; i++)
        {
            if (result[i].Key == null)
                continue;
            for (int j = i + 1; j < result.Length; j++)
                if (string.Equals(result[i].Key, result[j].Key, System.StringComparison.Ordinal))
                    shared[i] = shared[j] = true;
        }
        for (int i = 0; i < result.Length; i++)
            if (shared[i])
                result[i] = default;
        return result;
    }

    /// <summary>Match one resolved row.</summary>
    public AnswerMatch Match(string rowText, System.Collections.Generic.IReadOnlyList<Services.Translation.AnswerCandidate>? candidates)
    {
        string text = AnswerRows.CleanText(rowText);
        string norm = Services.Translation.OptimizedMatcher.NormalizeInput(text, true);
        // Empty normalized text matches nothing, before any lookup runs.
        if (norm.Length == 0)
            return default;

        if (_optionRoles.Count == 0)
        {
            if (_pack == null || !_pack.TryGetNormalizedUnique(text, out string normalized, out string translation))
                return default;
            // Key and English text are both the pack's normalized form.
            return new AnswerMatch(AnswerTier.PackExact, normalized, normalized, translation);
        }

        // Graph matches are keyed by node id with an "n:" prefix and option matches by their
        // English text; MatchAll compares keys of either kind ordinally.
        if (candidates is { Count: > 0 } && TryGraph(text, norm, candidates, out var candidate))
            return new AnswerMatch(AnswerTier.Graph, "n:" + candidate.NodeId, candidate.EnText, candidate.Translation);

        var options = _context?.GetOptionLinesByText(text, _optionRoles, _translations);
        if (options is { Count: > 0 } && TryPickAlike(text, norm, options!, out var line))
            return new AnswerMatch(AnswerTier.OptionExact, line.EnText, line.EnText, line.Translation);
        return default;
    }

    /// <summary>
    /// Picks among lines whose normalized form equals norm, preferring the first whose surface text
    /// also matches. It fails when a later competing line has a different translation. With a
    /// surface match, only surface matches compete; otherwise every normalized match does. Example:
    /// two normalized matches translated "a" and "b", neither matching by surface, fail. If only
    /// the second matches by surface, it wins, because earlier lines are not rechecked.
    /// </summary>
    private static bool TryPickAlike(string text, string norm, System.Collections.Generic.IReadOnlyList<Services.Translation.AnswerCandidate> lines, out Services.Translation.AnswerCandidate pick)
    {
        pick = default;
        int firstByNorm = -1, preferred = -1;
        for (int i = 0; i < lines.Count; i++)
        {
            if (!string.Equals(lines[i].Normalized, norm, System.StringComparison.Ordinal))
                continue;
            if (firstByNorm < 0) firstByNorm = i;
            if (preferred < 0
                && Services.Translation.OptimizedMatcher.SameSurfaceText(lines[i].EnText.AsSpan(), text.AsSpan()))
                preferred = i;
        }
        if (firstByNorm < 0) return false;

        bool hasSurface = preferred >= 0;
        int start = hasSurface ? preferred : firstByNorm;
        for (int j = start + 1; j < lines.Count; j++)
        {
            if (!string.Equals(lines[j].Normalized, norm, System.StringComparison.Ordinal))
                continue;
            if (hasSurface && !Services.Translation.OptimizedMatcher.SameSurfaceText(lines[j].EnText.AsSpan(), text.AsSpan()))
                continue;
            if (!string.Equals(lines[j].Translation, lines[start].Translation, System.StringComparison.Ordinal))
                return false;
        }

        pick = lines[start];
        return true;
    }
}
