using Velopack;

namespace GI_Subtitles.Services.Update;

// Result model produced by UpdateService.CheckAsync.

public sealed class UpdateReleaseInfo
{
    // Raw semver string of the release.
    public string Version { get; internal set; }
    public string? ReleaseNotesUrl { get; internal set; }
}

/// <summary>
/// Setters are internal, so only this assembly can fill in a result.
/// </summary>
public sealed class UpdateCheckResult
{
    public UpdateStatus Status { get; internal set; }
    public UpdateReleaseInfo? Info { get; internal set; }
    /// <summary>
    /// Parsed forms kept apart from Info's semver string; either may be null.
    /// </summary>
    public System.Version? LocalVersion { get; internal set; }
    public System.Version? RemoteVersion { get; internal set; }
    // The raw UpdateManager.CheckForUpdatesAsync result object, kept so the install step
    // does not need a second network probe.
    internal UpdateInfo? VelopackInfo { get; set; }
}
