namespace GI_Subtitles.Views.Shell;

/// <summary>Per-sitting notice flags, kept as plain static state outside the window class.</summary>
public static class SessionNotices
{
    /// <summary>Whether the device-limit notice has been published.</summary>
    public static bool DeviceLimitReached { get; set; }
}
