namespace GI_Subtitles.Services.Capture;

/// <summary>What the "Show in recordings" status says, from the choice and Windows' answer.</summary>
public enum CaptureStatus
{
    Unknown,
    Shown,
    Hidden,
    ShownWindowsRefused,
    HiddenWindowsRefused,
}
