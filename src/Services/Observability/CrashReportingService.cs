namespace GI_Subtitles.Services.Observability;

/// <summary>
/// Whether crash reports go anywhere in this run: true only once the Sentry SDK was started. Nothing in the
/// program starts it (no DSN is set), so breadcrumbs stay off.
/// </summary>
public static class CrashReportingService
{
    public static bool IsEnabled => Sentry.SentrySdk.IsEnabled;
}
