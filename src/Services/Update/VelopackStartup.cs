using System.Diagnostics;
using Velopack;
using Velopack.Locators;
using Velopack.Logging;
using Velopack.Sources;

namespace GI_Subtitles.Services.Update;

// A Velopack locator for E2E runs: the app must behave as though it were uninstalled from the
// very first Velopack call. Velopack has no such knob itself, so we fabricate all-null paths
// ourselves and hand the locator to the first VelopackApp.Build callsite.
internal sealed class UninstalledVelopackLocator : VelopackLocator
{
    public override string? AppId => null;
    public override string? RootAppDir => null;
    public override string? PackagesDir => null;
    public override string? UpdateExePath => null;
    public override string? AppContentDir => null;
    public override string? Channel => null;
    /// <summary>
    /// Every path, the channel and the installed version are null, so Velopack finds no
    /// installation to update.
    /// </summary>
    public override SemanticVersion? CurrentlyInstalledVersion => null;
    /// <summary>
    /// Process is the one member kept non-null, and it uses the null logger, so this locator logs
    /// nothing.
    /// </summary>
    public override IProcessImpl Process { get; } = new DefaultProcessImpl(NullVelopackLogger.Instance);
}

internal static class VelopackStartup
{
    // Non-null only in E2E mode; the caller passes it straight into VelopackApp.Build() so it is the
    // very first Velopack call in the process (custom locators can only take effect then).
    public static IVelopackLocator? LocatorFor(bool e2eMode) =>
        e2eMode ? new UninstalledVelopackLocator() : null;
}
