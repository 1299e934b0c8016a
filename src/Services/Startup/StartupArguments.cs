/*
 * Detects the tray flag among arguments, ignoring case, surrounding whitespace and null entries.
 */
namespace GI_Subtitles.Services.Startup;

public static class StartupArguments
{
    public const string Tray = "--tray";

    public static bool IsTrayStart(IEnumerable<string> args) =>
        args is not null && args.Any(a => string.Equals(a?.Trim(), Tray, StringComparison.OrdinalIgnoreCase));
}
