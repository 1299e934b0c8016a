using System.Text.RegularExpressions;
using GI_Subtitles.Services.Games;

namespace GI_Subtitles.Services.Community;

/// <summary>
/// The checks the app applies to a suggested translation before it is sent for review.  Every rule
/// here is about markup, length or control characters -- never about the words themselves.
/// </summary>
public static class SuggestionRules
{
    /// <summary>The longest suggestion that is accepted.</summary>
    public const int MaxLength = 4000;

    /// <summary>
    /// Builds a character class from inclusive code-point ranges.
    /// </summary>
    private static Regex CharClass(params (int Lo, int Hi)[] ranges)
    {
        var b = new System.Text.StringBuilder("[");
        // Each pair becomes "lo-hi" inside one bracket class, so (0x0B, 0x1F) matches every code
        // point from 0x0B through 0x1F.
        foreach (var (lo, hi) in ranges) b.Append((char)lo).Append('-').Append((char)hi);
        return new Regex(b.Append(']').ToString(), RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// A null language is refused here, before the registry lookup.
    /// </summary>
    public static bool TakesLanguage(string lang) =>
        lang is not null && GameRegistry.Current.CommunityLanguages.Contains(lang);

    /// <summary>True when this pack's fixes travel at all.</summary>
    public static bool TakesSuggestions(string wireGame, string lang) =>
        GameRegistry.Current.TakesCommunityFixes(wireGame, lang);

    public static bool CanSuggest(string wireGame, string lang, string en) =>
        TakesSuggestions(wireGame, lang) && EnglishAccepted(en);

    // --- what a suggestion is made of ---

    /// <summary>
    /// LF newlines and the composed (NFC) form, and <i>no other change</i> -- no trimming.
    /// A string that cannot be normalised is returned with only its newlines changed.
    /// </summary>
    public static string NormaliseNewlines(string s)
    {
        // CRLF is replaced first so it becomes one LF rather than two.
        var n = (s ?? "").Replace("\r\n", "\n").Replace('\r', '\n');
        try
        {
            // Normalize throws ArgumentException on invalid UTF-16 such as a lone surrogate, which
            // the catch below absorbs.
            return n.Normalize(System.Text.NormalizationForm.FormC);
        }
        catch (ArgumentException)
        {
            return n;
        }
    }

    /// <summary>The longest English line a suggestion may be made for.</summary>
    public const int MaxEnglishLength = 2000;

    /// <summary>Whether an English line can take suggestions: not blank, not too long, and with no
    /// control characters other than newlines and tabs.</summary>
    public static bool EnglishAccepted(string en)
    {
        var e = NormaliseNewlines(en);
        // Trim serves only the blank test; the length limit counts the untrimmed, normalised text.
        if (e.Trim().Length == 0 || e.Length > MaxEnglishLength) return false;
        // Any other control character means this isn't a line of game text.
        return !e.Any(c => c is not ('\n' or '\t') && char.IsControl(c));
    }

    // --- the cleanup ---

    private static readonly Regex Tag = new(@"<[^<>]*>", RegexOptions.CultureInvariant);
    private static readonly Regex Placeholder = new(@"\{[^{}]*\}", RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches tokens such as "12[i]" or "3[f2]".
    /// </summary>
    private static readonly Regex NumberToken = new(@"\d+\[(?:i|f\d)\]", RegexOptions.CultureInvariant);

    /// <summary>
    /// 0x0A is left out so line breaks survive; tab 0x09 is in range, but Clean turns tabs into
    /// spaces before this runs.
    /// </summary>
    private static readonly Regex Controls = CharClass((0x00, 0x09), (0x0B, 0x1F), (0x7F, 0x9F));
    private static readonly Regex Invisible = CharClass((0x200B, 0x200F), (0x202A, 0x202E),
        (0x2060, 0x2064), (0x2066, 0x2069), (0xFEFF, 0xFEFF));

    /// <summary>The text the app will actually use: tabs become spaces, control and invisible
    /// characters are removed, tags and placeholders are kept only up to the count the English has
    /// (see <see cref="KeepOnly"/>), <c>#</c> is dropped, spaces around line breaks are removed and
    /// the result is trimmed.</summary>
    public static string Clean(string en, string suggestion)
    {
        var e = NormaliseNewlines(en);
        var s = NormaliseNewlines(suggestion).Replace("\t", " ");
        s = Controls.Replace(s, "");
        s = Invisible.Replace(s, "");
        // Controls and invisible characters go first, so one hidden inside a tag or placeholder
        // cannot stop it matching the English's copy.
        s = KeepOnly(s, Tag, e);
        s = KeepOnly(s, Placeholder, e);
        s = s.Replace("#", "");
        // This runs after tabs became spaces, so a tab beside a break is removed too.
        s = SpacesBeforeBreak.Replace(s, "\n");
        s = SpacesAfterBreak.Replace(s, "\n");
        return s.Trim();
    }

    /// <summary>Whether two proposals would be the <i>same</i> proposal: equal once runs of whitespace
    /// are collapsed to one space and the ends trimmed.</summary>
    public static bool SameProposal(string? a, string? b)
    {
        // Comparison is ordinal after collapsing, so "Hello  world\n" and "Hello world" are one
        // proposal but a change of case is not.
        static string Collapse(string? s) => Whitespace.Replace(s ?? "", " ").Trim();
        return string.Equals(Collapse(a), Collapse(b), StringComparison.Ordinal);
    }

    /// <summary>
    /// What is wrong with a suggestion once cleaned, if anything.  <paramref name="detail"/> holds the
    /// English's line-break count for <c>LineBreaks</c>, the unexpected markup for <c>ExtraMarkup</c>
    /// and the English's markup for <c>Markup</c>.
    /// </summary>
    public static SuggestionProblem Check(string en, string suggestion, out string detail)
    {
        detail = "";
        var e = NormaliseNewlines(en);
        var s = Clean(en, suggestion);
        if (s.Length == 0) return SuggestionProblem.Empty;
        // Length is measured after cleaning. Example: a 20-character English line allows at most 3
        // × 20 + 40 = 100 characters, and MaxLength caps every line.
        if (s.Length > MaxLength || s.Length > 3 * e.Length + 40) return SuggestionProblem.TooLong;

        var want = MarkupTokens(e);
        var got = MarkupTokens(s);
        // Both lists are sorted, so only the counts must match and markup may move within the
        // line.
        if (want.SequenceEqual(got)) return SuggestionProblem.None;

        var wantMarkup = want.Where(t => t != Br).ToList();
        var gotMarkup = got.Where(t => t != Br).ToList();
        if (wantMarkup.SequenceEqual(gotMarkup))
        {
            // The markup matches and only the breaks differ; an English line with two breaks gives
            // "2".
            detail = want.Count(t => t == Br).ToString();
            return SuggestionProblem.LineBreaks;
        }
        // The English has no markup, so everything left is surplus; Distinct names each token
        // once.
        if (wantMarkup.Count == 0)
        {
            detail = string.Join(" ", gotMarkup.Distinct());
            return SuggestionProblem.ExtraMarkup;
        }
        detail = string.Join(" ", wantMarkup);
        return SuggestionProblem.Markup;
    }

    private static readonly Regex Whitespace =
        new(@"\s+", RegexOptions.CultureInvariant);
    private static readonly Regex SpacesBeforeBreak = new(@"[ ]+\n", RegexOptions.CultureInvariant);
    private static readonly Regex SpacesAfterBreak = new(@"\n[ ]+", RegexOptions.CultureInvariant);

    /// <summary>
    /// Keeps each match of <paramref name="re"/> in <paramref name="s"/> only as many times as it
    /// occurs in the English; any further occurrence, or one the English never had, is removed.
    /// </summary>
    private static string KeepOnly(string s, Regex re, string english)
    {
        var left = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (Match m in re.Matches(english)) left[m.Value] = left.TryGetValue(m.Value, out var n) ? n + 1 : 1;
        // Counts are spent left to right. With English "{0} {0}", the suggestion "{0}{1}{0}{0}"
        // becomes "{0}{0}", losing {1} and the third {0}.
        return re.Replace(s, m => left.TryGetValue(m.Value, out var n) && n > 0 ? (left[m.Value] = n - 1, m.Value).Item2 : "");
    }

    /// <summary>Tags, placeholders, number tokens and one entry per line break, sorted
    /// ordinally.</summary>
    public static List<string> MarkupTokens(string s)
    {
        s ??= "";
        var t = new List<string>();
        foreach (Match m in Tag.Matches(s)) t.Add(m.Value);
        foreach (Match m in Placeholder.Matches(s)) t.Add(m.Value);
        foreach (Match m in NumberToken.Matches(s)) t.Add(m.Value);
        // One entry per '\n', so the number of breaks matters, not just their presence.
        foreach (var _ in s.Where(c => c == '\n')) t.Add(Br);
        t.Sort(StringComparer.Ordinal);
        return t;
    }

    /// <summary>The token that stands for a line break in <see cref="MarkupTokens"/>.</summary>
    private const string Br = "\\n";
}
