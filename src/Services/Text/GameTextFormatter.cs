using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace GI_Subtitles.Services.Text;

/// <summary>
/// Turns the numeric slots a game string carries (<c>N[i]</c>, <c>N[fD]</c>) into concrete numbers,
/// and strips layout markup. A slot followed by <c>%</c> in the English text is shown multiplied by
/// 100; <c>fD</c> formats with D decimals, <c>i</c> rounds to a whole number.
/// </summary>
public static class GameTextFormatter
{
    // "23" then "[i]": the slot position and how to format it.
    private static readonly Regex TokenRegex = new(@"(\d+)\[(i|f(\d))\]", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static bool HasTokens(string? s) => !string.IsNullOrEmpty(s) && TokenRegex.IsMatch(s);

    public static string FillFromSource(string englishKey, string? target, string? sourceText)
    {
        if (string.IsNullOrEmpty(target))
            return target ?? "";
        if (!HasTokens(target))
            return target;

        // Percent slots come from the English key, falling back to the target, because
        // translations may place or drop the sign differently.
        var pct = PercentIndices(englishKey ?? target);
        // Only trust the source's own numbers when its shape matches the key one for one; otherwise
        // every slot shows "?".
        var values = AlignSourceNumbers(englishKey, sourceText);
        return Replace(target, pct, (idx, _) => values is not null && values.TryGetValue(idx, out var v) ? v : Unknown);
    }

    /// <summary>
    /// Matches slots and plain numbers in one left-to-right pass, so the key's literal numbers keep
    /// their positions against the source's numbers.
    /// </summary>
    private static readonly Regex SlotRegex = new(@"(?<tok>(?<idx>\d+)\[(?:i|f\d)\])|(?<num>\d+(?:[.,]\d+)?)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex NumberRegex = new(@"\d+(?:[.,]\d+)?", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static Dictionary<int, string>? AlignSourceNumbers(string? englishKey, string? sourceText)
    {
        if (string.IsNullOrEmpty(englishKey) || string.IsNullOrEmpty(sourceText))
            return null;
        var slots = SlotRegex.Matches(englishKey);
        var numbers = NumberRegex.Matches(sourceText);
        // Counts must match exactly; one missing or extra number makes alignment impossible and
        // every slot shows "?".
        if (slots.Count == 0 || slots.Count != numbers.Count)
            return null;

        var result = new Dictionary<int, string>();
        for (var i = 0; i < slots.Count; i++)
        {
            var value = numbers[i].Value;
            if (slots[i].Groups["num"].Success)
            {
                // A literal number in the key must equal the source number at the same position,
                // confirming the two texts line up.
                if (!SameNumber(slots[i].Groups["num"].Value, value))
                    return null;
            }
            else if (int.TryParse(slots[i].Groups["idx"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var idx)
                     && !result.ContainsKey(idx))
            {
                result[idx] = value;
            }
        }
        return result;
    }

    private static string Replace(string target, HashSet<int> pct, Func<int, string, string> valueFor)
    {
        var sb = new StringBuilder(target.Length + 8);
        var last = 0;
        foreach (Match m in TokenRegex.Matches(target))
        {
            sb.Append(target, last, m.Index - last);
            // The regex guarantees digits, so this fails only on overflow, leaving idx 0, which
            // has no value.
            int.TryParse(m.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var idx);
            sb.Append(valueFor(idx, m.Groups[2].Value));
            last = m.Index + m.Length;

            var followedByPercent = last < target.Length && target[last] == '%';
            // Adds the sign for percent slots whose translation lacks it, but never doubles an
            // existing one.
            if (pct.Contains(idx) && !followedByPercent)
                sb.Append('%');
        }
        sb.Append(target, last, target.Length - last);
        return sb.ToString();
    }

    /// <summary>Slot numbers that the English text follows with a percent sign, and so are displayed multiplied by 100.</summary>
    private static HashSet<int> PercentIndices(string english)
    {
        var pct = new HashSet<int>();
        if (string.IsNullOrEmpty(english))
            return pct;
        foreach (Match m in TokenRegex.Matches(english))
        {
            var after = m.Index + m.Length;
            if (after < english.Length && english[after] == '%'
                && int.TryParse(m.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var idx))
                pct.Add(idx);
        }
        return pct;
    }

    private static string FormatValue(double v, string format)
    {
        if (format.Length == 2 && format[0] == 'f' && char.IsDigit(format[1]))
            return v.ToString("F" + format[1], CultureInfo.InvariantCulture);
        // Rounds halves away from zero, so 2.5 shows as 3, not the banker's 2.
        return Math.Round(v, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture);
    }

    /// <summary>Numbers compare on the dot form, so a decimal comma matches a decimal point.</summary>
    private static bool SameNumber(string a, string b) =>
        string.Equals(a.Replace(',', '.'), b.Replace(',', '.'), StringComparison.Ordinal);

    // Layout markup: <i>/<u>/<b> toggles, <icon .../>, link wrappers in angle or brace form, color tags
    // (also with a missing '>'), and the size/sprite/unbreak/ruby wrappers. Spaces are only collapsed
    // when something was removed.
    private static readonly Regex MarkupRegex = new(
        @"</?(?:i|u|b)>|<icon\b[^<>]*>|</?link[^<>]*>|\{/?link[^{}<>\s]*[}>]|</color>?|<color=[^<>\s]*>?|</?(?:size|sprite|unbreak|ruby)\b[^<>]*>",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    private static readonly Regex SpaceRuns = new(@"[ \t]{2,}", RegexOptions.Compiled);
    private static readonly Regex TrailingSpace = new(@"[ \t]+(?=\n|$)", RegexOptions.Compiled);

    public static string StripMarkup(string? s)
    {
        // Text with no '<' or '{' cannot hold markup and is returned unchanged.
        if (string.IsNullOrEmpty(s) || (s.IndexOf('<') < 0 && s.IndexOf('{') < 0))
            return s ?? "";
        var stripped = MarkupRegex.Replace(s, "");
        // Regex.Replace returns the same instance when nothing matched, so untouched text keeps
        // its spacing.
        if (ReferenceEquals(stripped, s))
            return s;
        return TrailingSpace.Replace(SpaceRuns.Replace(stripped, " "), "").Trim();
    }

    private const string Unknown = "?";

    /// <summary>
    /// Fills the target's slots from <paramref name="p"/>; the English template decides which slots are
    /// percentages. A slot without a usable value shows "?".
    /// </summary>
    public static string FillFromParams(string? englishTemplate, string? target, IReadOnlyList<double>? p)
    {
        if (string.IsNullOrEmpty(target))
            return target ?? "";
        if (!HasTokens(target))
            return target;

        var pct = PercentIndices(englishTemplate ?? target);
        return Replace(target, pct, (idx, format) =>
        {
            // Slots are 1-based: slot 1 reads p[0]; slot 0 or past the list shows "?".
            if (p is null || idx < 1 || idx > p.Count)
                return Unknown;
            var v = p[idx - 1];
            if (double.IsNaN(v) || double.IsInfinity(v))
                return Unknown;
            // Example: 0.25 in a percent slot with format f1 shows as 25.0.
            if (pct.Contains(idx))
                v *= 100;
            return FormatValue(v, format);
        });
    }
}
