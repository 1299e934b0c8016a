namespace GI_Subtitles.Services.Characters;

/// <summary>Exact translation of an English string, so the character pages can be fed a lookup
/// other than the live matcher.</summary>
public interface ITranslationLookup
{
    /// <summary>True with the translation when the text has an exact entry.</summary>
    bool TryTranslateExact(string english, out string? translated);
}
