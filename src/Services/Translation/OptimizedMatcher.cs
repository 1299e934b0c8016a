using System.Text;

namespace GI_Subtitles.Services.Translation;

/// <summary>
/// The loaded text of one game and language: each English line of the game's text with its
/// translation, joined by the text id both files share. Lookups go through the normalized form, so
/// case, spacing, punctuation and the pack's display marks never decide a match.
/// </summary>
public sealed class OptimizedMatcher
{
    /// <summary>Below this normalized length only an exact hit counts: a few letters fit too many lines.</summary>
    internal const int MinFuzzyLength = 6;

    /// <summary>The share of a line's length that OCR slips may cost.</summary>
    internal const float Tolerance = 0.2f;

    private readonly List<string> _keys = new();
    private readonly List<string> _values = new();
    private readonly List<string> _norms = new();
    private readonly Dictionary<string, int> _exact = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<int>> _byNorm = new(StringComparer.Ordinal);
    // Entry indexes by normalized length, shortest first, so a scan starts at the lengths that can match.
    private readonly int[] _byLength;
    private readonly int[] _lengthStart;

    /// <param name="text">The game's text: text id to English line.</param>
    /// <param name="translation">The translation: text id to translated line.</param>
    public OptimizedMatcher(IReadOnlyDictionary<string, string> text, IReadOnlyDictionary<string, string> translation)
    {
        var seen = new HashSet<(string, string)>();
        foreach (var (id, en) in text)
        {
            // A line without a translation, or one already held with the same translation, adds nothing.
            if (string.IsNullOrWhiteSpace(en) || !translation.TryGetValue(id, out var value)
                || string.IsNullOrWhiteSpace(value) || !seen.Add((en, value)))
                continue;
            var norm = NormalizeInput(en, true);
            if (norm.Length == 0)
                continue;
            int i = _keys.Count;
            _keys.Add(en);
            _values.Add(value);
            _norms.Add(norm);
            _exact.TryAdd(en, i);
            if (!_byNorm.TryGetValue(norm, out var list))
                _byNorm[norm] = list = new List<int>(1);
            list.Add(i);
        }

        int longest = _norms.Count == 0 ? 0 : _norms.Max(s => s.Length);
        _lengthStart = new int[longest + 2];
        foreach (var s in _norms)
            _lengthStart[s.Length + 1]++;
        for (int l = 1; l < _lengthStart.Length; l++)
            _lengthStart[l] += _lengthStart[l - 1];
        _byLength = new int[_norms.Count];
        var fill = (int[])_lengthStart.Clone();
        for (int i = 0; i < _norms.Count; i++)
            _byLength[fill[_norms[i].Length]++] = i;
    }

    public int EntryCount => _keys.Count;

    public string? OriginalKeyAt(int index) => (uint)index < (uint)_keys.Count ? _keys[index] : null;

    public string? ValueAt(int index) => (uint)index < (uint)_values.Count ? _values[index] : null;

    /// <summary>
    /// Text reduced to what OCR can be trusted with: the pack's display marks gone, whitespace gone,
    /// lower case, and with <paramref name="lettersOnly"/> punctuation and symbols gone too. The pack's
    /// <c>{NICKNAME}</c> is where the game shows the player's name: the <c>PlayerName</c> setting, else nothing.
    /// </summary>
    public static string NormalizeInput(string? text, bool lettersOnly)
    {
        if (string.IsNullOrEmpty(text))
            return "";
        if (PackKeyText.MayDiffer(text))
        {
            text = PackKeyText.Clean(text);
            if (text.Contains("{NICKNAME}", StringComparison.Ordinal))
                text = text.Replace("{NICKNAME}", Core.Config.Config.Get<string>(MainWindow.PlayerNameKey) ?? "", StringComparison.Ordinal);
        }
        var sb = new StringBuilder(text.Length);
        foreach (char c in text)
        {
            if (char.IsWhiteSpace(c) || (lettersOnly && !char.IsLetterOrDigit(c)))
                continue;
            sb.Append(char.ToLowerInvariant(c));
        }
        return sb.ToString();
    }

    /// <summary>The same characters in the same order once whitespace is left out: what the eye sees as the same text.</summary>
    public static bool SameSurfaceText(ReadOnlySpan<char> a, ReadOnlySpan<char> b)
    {
        int i = 0, j = 0;
        while (true)
        {
            while (i < a.Length && char.IsWhiteSpace(a[i])) i++;
            while (j < b.Length && char.IsWhiteSpace(b[j])) j++;
            if (i == a.Length || j == b.Length)
                return i == a.Length && j == b.Length;
            if (a[i++] != b[j++])
                return false;
        }
    }

    /// <summary>The translation stored under this exact English line.</summary>
    public bool TryGetExactValue(string english, out string? value)
    {
        value = null;
        if (english == null || !_exact.TryGetValue(english, out int i))
            return false;
        value = _values[i];
        return true;
    }

    /// <summary>
    /// The translation of the lines whose normalized form equals the text's, when they all carry
    /// the same one.
    /// </summary>
    public bool TryGetNormalizedUnique(string text, out string normalized, out string translation)
    {
        normalized = NormalizeInput(text, true);
        translation = "";
        if (!_byNorm.TryGetValue(normalized, out var hits) || !OneValue(hits))
            return false;
        translation = _values[hits[0]];
        return true;
    }

    /// <summary>
    /// The translation of the line closest to the OCR'd <paramref name="text"/>: its exact normalized
    /// form first, else the nearest line within <see cref="Tolerance"/>, or the nearest line the text
    /// begins (<paramref name="partial"/>, as a line still being typed out or its first rows).
    /// Null with <paramref name="ambiguous"/> when the nearest lines tie on different translations.
    /// </summary>
    public string? FindClosestMatch(string text, out string? key, out bool partial, out bool ambiguous)
    {
        key = null;
        partial = ambiguous = false;
        var norm = NormalizeInput(text, true);
        if (norm.Length == 0)
            return null;

        if (_byNorm.TryGetValue(norm, out var hits))
        {
            if (!OneValue(hits))
            {
                ambiguous = true;
                return null;
            }
            int pick = hits.FirstOrDefault(i => SameSurfaceText(_keys[i], text), hits[0]);
            key = _keys[pick];
            return _values[pick];
        }
        if (norm.Length < MinFuzzyLength || _byLength.Length == 0)
            return null;

        float limit = Limit(norm.Length);
        int best = -1;
        float bestDist = float.MaxValue;
        bool bestPartial = false, tie = false;
        int from = _lengthStart[Math.Clamp(norm.Length - (int)limit, 0, _lengthStart.Length - 1)];
        for (int k = from; k < _byLength.Length; k++)
        {
            int i = _byLength[k];
            if (!Close(norm, _norms[i], limit, out float d, out bool p))
                continue;
            // Lower distance wins; at the same distance a whole line beats one the text only begins.
            int order = best < 0 ? -1 : Math.Abs(d - bestDist) < 1e-4f ? p.CompareTo(bestPartial) : d.CompareTo(bestDist);
            if (order < 0)
            {
                best = i; bestDist = d; bestPartial = p; tie = false;
            }
            else if (order == 0 && !string.Equals(_values[i], _values[best], StringComparison.Ordinal))
                tie = true;
        }
        if (best < 0)
            return null;
        if (tie)
        {
            ambiguous = true;
            return null;
        }
        key = _keys[best];
        partial = bestPartial;
        return _values[best];
    }

    /// <summary>How far a normalized read of this length may be from its line.</summary>
    internal static float Limit(int length) => Math.Max(1f, Tolerance * length);

    /// <summary>
    /// Whether the normalized read is the line within <paramref name="limit"/>, or the start of it
    /// (<paramref name="partial"/>).
    /// </summary>
    internal static bool Close(string norm, string line, float limit, out float distance, out bool partial)
    {
        distance = OcrWeightedDistance.Calculate(norm, line, limit);
        partial = false;
        if (distance <= limit)
            return true;
        if (line.Length <= norm.Length)
            return false;
        distance = OcrWeightedDistance.Calculate(norm, line.AsSpan(0, norm.Length), limit);
        partial = true;
        return distance <= limit;
    }

    private bool OneValue(List<int> hits)
    {
        for (int k = 1; k < hits.Count; k++)
            if (!string.Equals(_values[hits[k]], _values[hits[0]], StringComparison.Ordinal))
                return false;
        return true;
    }
}
