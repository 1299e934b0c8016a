namespace GI_Subtitles.Services.Rendering;

/// <summary>The overlay's preset looks; the order decides which preset matches first.</summary>
public enum OverlayPreset
{
    Classic,
    Contrast,
    Cinema,
}
