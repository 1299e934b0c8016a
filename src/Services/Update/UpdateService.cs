using GI_Subtitles.Common;
using GI_Subtitles.Core.Config;
using Velopack;
using static GI_Subtitles.Common.Logger;

namespace GI_Subtitles.Services.Update;

/// <summary>
/// The program's own updates through Velopack. The feed is the site's <c>/updates</c> folder (the setting
/// <c>AppUrl</c>), where the release tooling puts <c>releases.win.json</c> and the packages. The last result
/// is kept for the dashboard.
/// </summary>
public static class UpdateService
{
    /// <summary>The last check's result; null until one has ended.</summary>
    public static UpdateCheckResult? Last { get; private set; }

    /// <summary>Raised after every check, on the thread the check ended on.</summary>
    public static event Action<UpdateCheckResult>? Checked;

    private static UpdateManager Manager() =>
        new(Network.AppSite.Url("/updates"),
            null, VelopackStartup.LocatorFor(E2EMode.IsActive));

    /// <summary>Never throws: a feed that can't be read comes back as Failed.</summary>
    public static async Task<UpdateCheckResult> CheckAsync()
    {
        var result = new UpdateCheckResult { Status = UpdateStatus.NotInstalled };
        try
        {
            var manager = Manager();
            if (manager.IsInstalled)
            {
                result.LocalVersion = manager.CurrentVersion?.Version;
                var found = await manager.CheckForUpdatesAsync().ConfigureAwait(false);
                result.Status = found is null ? UpdateStatus.UpToDate : UpdateStatus.Available;
                if (found is not null)
                {
                    var version = found.TargetFullRelease.Version;
                    result.Info = new UpdateReleaseInfo { Version = version.ToString() };
                    result.RemoteVersion = version.Version;
                    result.VelopackInfo = found;
                }
            }
        }
        catch (Exception ex)
        {
            Log.Info($"Update check failed ({ex.GetType().Name}: {ex.Message}).");
            result.Status = UpdateStatus.Failed;
        }
        Last = result;
        Checked?.Invoke(result);
        return result;
    }

    /// <summary>Downloads the release a check found and restarts into it; returns only when that failed.</summary>
    public static async Task ApplyAsync(UpdateCheckResult result)
    {
        if (result.VelopackInfo is not { } found) return;
        try
        {
            var manager = Manager();
            await manager.DownloadUpdatesAsync(found).ConfigureAwait(false);
            manager.ApplyUpdatesAndRestart(found.TargetFullRelease);
        }
        catch (Exception ex)
        {
            Log.Warn($"Update {result.Info?.Version} not applied ({ex.GetType().Name}: {ex.Message}).");
        }
    }
}
