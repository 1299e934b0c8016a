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
}
