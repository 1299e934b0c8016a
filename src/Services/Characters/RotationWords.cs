namespace GI_Subtitles.Services.Characters;

using System;
using System.Globalization;

/// <summary>
/// The words a rotation's widget writes itself, in whichever language it was given:
/// English is the fallback. None of these is a move's name or its description, which stay
/// the record's own.
/// </summary>
public sealed record RotationWords(
    string Hold,
    string Optional,
    string Either)
{
    /// <summary>
    /// Only the three flag words must be given; every other word defaults to English and can be
    /// replaced with init.
    /// </summary>
    public string Guide { get; init; } = "Rotation";
    public string Suggested { get; init; } = "Suggested rotation";
    public string Per { get; init; } = "per {0}";
    public string TipGuideFrom { get; init; } = "From the {0} guide. Check it in play.";
    public string TipGuide { get; init; } = "From a guide. Check it in play.";
    public string TipSuggested { get; init; } = "Suggested from the team's kits. Check it in play.";
    public string TipSuggestedFrom { get; init; } =
        "Suggested from the {0} guide's rotation for a similar team. Check it in play.";

    /// <summary>
    /// The English fallback that RotationNotation.Flags uses when no words are passed.
    /// </summary>
    public static readonly RotationWords English = new("hold", "optional", "either");

    /// <summary>A pattern filled in with the section's name; falls back to the English
    /// pattern where it has no place for the name or cannot be formatted.</summary>
    public static string Fill(string pattern, string english, string name)
    {
        // A translated pattern is used only if it has a place for the name; one that throws while
        // formatting, such as "{1}", falls back to English and does not fail.
        if (!string.IsNullOrEmpty(pattern) && pattern.Contains("{0}"))
            try { return string.Format(CultureInfo.InvariantCulture, pattern, name ?? ""); }
            catch (FormatException) { }
        // The English pattern is expected to have exactly one place, "{0}", and null becomes an
        // empty name.
        return string.Format(CultureInfo.InvariantCulture, english, name ?? "");
    }
}
