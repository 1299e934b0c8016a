using System.Globalization;
using System.Text;

namespace GI_Subtitles.Services.Characters;

/// English nickname behind a page whose name is changeable.
public static class CharacterNames
{
    /// <summary>
    /// Only these renameable titles get a nickname gloss; every other name returns empty.
    /// </summary>
    private static readonly string[] GlossedTitles = ["Traveler", "Trailblazer"];

    public static string Gloss(string englishName, Func<string, string> exact)
    {
        if (string.IsNullOrWhiteSpace(englishName) || exact == null) return "";

        // Index 0 is excluded, so a name that starts with " (" is compared whole. "Traveler
        // (Anemo)" compares as "Traveler".
        int paren = englishName.IndexOf(" (", StringComparison.Ordinal);
        string title = (paren > 0 ? englishName[..paren] : englishName).Trim();
        if (Array.FindIndex(GlossedTitles,
                t => string.Equals(t, title, StringComparison.OrdinalIgnoreCase)) < 0)
            return "";

        string nickname = exact(title);
        // A nickname equal to the title, ignoring case and outer spaces, adds nothing and yields
        // empty.
        return !string.IsNullOrWhiteSpace(nickname)
            && !string.Equals(nickname.Trim(), title, StringComparison.OrdinalIgnoreCase)
            ? nickname.Trim() : "";
    }

    /// <summary>
    /// The Characters page's search key and query: trim, lower-case, Polish ł→l, NFD and strip
    /// combining marks, so accented and plain spellings meet: "Café" → "cafe", "Łódź" → "lodz".
    /// </summary>
    public static string FoldForSearch(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "";
        // Lower-casing happens before the ł replacement, so Ł also becomes l. ł has no
        // decomposition, so NFD alone would not strip it.
        var folded = s.Trim().ToLowerInvariant().Replace('ł', 'l').Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(folded.Length);
        foreach (var ch in folded)
            if (char.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
                sb.Append(ch);
        // Recomposed to FormC so query and key compare in the same form; both go through this
        // same function.
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }
}
