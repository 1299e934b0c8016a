namespace GI_Subtitles.Services.Capture;

/// <summary>How a copy out of the last captured frame went.</summary>
public enum FrameCopy
{
    Copied,
    /// <summary>A region lies outside the captured output.</summary>
    OutsideOutput,
    /// <summary>The screen could not be read this time.</summary>
    Failed,
}
