/*
 * Mutable outcome of resolving one subtitle: key, header, content, source and flags.
 */
namespace GI_Subtitles.Services.Translation;

public struct SubtitleResolution
{
    public string? Result;
    public string? Key;
    public string? Header;
    public string? Content;
    public ResolutionSource Source;
    public bool IsPartial;
    public bool ChainAdvanced;
    public bool HasContent => !string.IsNullOrEmpty(Content);
}
