/*
 * Wraps the Sentry SDK for crash reporting. Initialize configures it from the current
 * environment's settings and the assembly version. The other methods pass breadcrumbs, exceptions
 * and flushes on to the SDK, which stays disabled until Init runs.
 */
using IxteRia.Utils;

namespace IxteRia.Services;

/// <summary>
/// Sends crash reports to the current environment's Sentry/GlitchTip DSN; with no DSN it stays off.
/// </summary>
public static class SentryService
{
    public static void Initialize()
    {
        var dsn = AppSettingsService.GetCurrentEnvironment().SentryDsn;
        if (string.IsNullOrWhiteSpace(dsn))
        {
            return;
        }

        SentrySdk.Init(options =>
        {
            options.Dsn = dsn;
            options.Environment = AppSettingsService.GetEnvironmentName();
            options.Release = VersionHelper.GetCurrentVersion();
            // Global mode keeps one scope for the whole process rather than one per async flow, so
            // breadcrumbs added on any thread are attached to later captured exceptions.
            options.IsGlobalModeEnabled = true;
        });
    }

    public static void AddBreadcrumb(string message, string category) =>
        SentrySdk.AddBreadcrumb(message, category);

    public static void CaptureException(Exception exception) =>
        SentrySdk.CaptureException(exception);

    public static Task FlushAsync(TimeSpan timeout) => SentrySdk.FlushAsync(timeout);
}
