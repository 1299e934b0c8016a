using System.Text.RegularExpressions;

namespace GI_Subtitles.Services.Translation;

/// <summary>
/// The pack's key text lives with its display forms (the gender tags, named placeholders, colour
/// markup) that the game's live text never carries. A key column that still holds any of them has
/// all the marks, so the scan is gated on the characters a display form can need.
/// </summary>
public static partial class PackKeyText
{
    /// <summary>
    /// Only these characters can open a display form, so text without any of them needs no scan.
    /// </summary>
    public static bool MayDiffer(string? raw) =>
        !string.IsNullOrEmpty(raw) && raw.AsSpan().IndexOfAny('{', '<', '\\') >= 0;

    const string NickSentinel = "\u0001NICK\u0001";

    public static string Clean(string? raw)
    {
        if (string.IsNullOrEmpty(raw))
            return raw ?? "";
        // Without "{M#" none of the gender patterns can match, so those passes are skipped.
        var t = raw;
        // The gender passes must run before the generic placeholder pass, which would otherwise
        // drop the whole tag. Example: "{M#he}{F#she} said" gives "he said".
        if (t.Contains("{M#", StringComparison.Ordinal))
        {
            t = GenderPair().Replace(t, "$1");
            t = FemaleOnly().Replace(t, "");
            t = MaleOnly().Replace(t, "$1");
        }
        // The nickname is swapped out so the placeholder pass keeps it. The sentinel has no braces
        // or '#', so it survives until the swap back.
        t = t.Replace("{NICKNAME}", NickSentinel, StringComparison.Ordinal);
        t = ColorTag().Replace(t, "$1");
        t = Placeholder().Replace(t, "");
        t = Unbreak().Replace(t, "");
        // '#' is stripped only after the gender passes, which depend on "{M#". The two-character
        // "\n" becomes a real newline.
        t = t.Replace("#", "", StringComparison.Ordinal)
             .Replace("\\n", "\n", StringComparison.Ordinal)
             .Replace(NickSentinel, "{NICKNAME}", StringComparison.Ordinal);
        return t.Trim();
    }

    /// A male/female pair keeps the male line.
    [GeneratedRegex(@"\{M#([^{}]*?)\}\{F#[^{}]*?\}", RegexOptions.CultureInvariant)]
    private static partial Regex GenderPair();

    [GeneratedRegex(@"\{F#[^{}]*?\}", RegexOptions.CultureInvariant)] private static partial Regex FemaleOnly();
    [GeneratedRegex(@"\{M#([^{}]*?)\}", RegexOptions.CultureInvariant)] private static partial Regex MaleOnly();
    [GeneratedRegex(@"<color=[^>]*?>(.*?)</color>", RegexOptions.CultureInvariant)] private static partial Regex ColorTag();
    [GeneratedRegex(@"\{[^{}]*?\}", RegexOptions.CultureInvariant)] private static partial Regex Placeholder();
    [GeneratedRegex(@"</?unbreak>", RegexOptions.CultureInvariant)] private static partial Regex Unbreak();
}
