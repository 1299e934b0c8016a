namespace GI_Subtitles.Views.Shell;

/// <summary>The installed pack against the newest one published.</summary>
public enum PackFreshness
{
    Unknown,
    NotInstalled,
    UpToDate,
    UpdateAvailable
}
