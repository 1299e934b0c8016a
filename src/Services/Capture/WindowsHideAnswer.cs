namespace GI_Subtitles.Services.Capture;

/// <summary>What Windows said when asked to keep a window out of screen capture.</summary>
public enum WindowsHideAnswer
{
    NotAsked,
    Hidden,
    Refused,
    /// <summary>Asked to show it again after a hide, Windows refused, so it is still hidden.</summary>
    StillHidden,
}
