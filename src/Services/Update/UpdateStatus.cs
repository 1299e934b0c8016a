namespace GI_Subtitles.Services.Update;

/// <summary>The outcome of an update check.</summary>
public enum UpdateStatus
{
    /// <summary>This is the newest release.</summary>
    UpToDate,
    /// <summary>A newer release is on the feed (<see cref="UpdateCheckResult.Info"/>).</summary>
    Available,
    /// <summary>Not running from an installation (a build run, or an E2E run): nothing to update.</summary>
    NotInstalled,
    /// <summary>The feed could not be read.</summary>
    Failed,
}
