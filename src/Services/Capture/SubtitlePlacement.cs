namespace GI_Subtitles.Services.Capture;

/// <summary>Where subtitles draw, as <see cref="CaptureVisibility.Placement"/> reads the saved value.</summary>
public enum SubtitlePlacement
{
    /// <summary>Beside the game's text; what a missing or unrecognised value means.</summary>
    Beside,
    /// <summary>Over the game's text, on the game window.</summary>
    OverText,
}
