/*
 * Supplies per-environment URLs and a DSN from appsettings.json. The file is read once, on first
 * use, and its value is cached for the process.
 */
using System.Text.Json;

namespace IxteRia.Services;

public class EnvironmentSettings
{
    public string ApiUrl { get; set; } = string.Empty;
    public string FrontendUrl { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string SentryDsn { get; set; } = string.Empty;
}

/// <summary>
/// Reads appsettings.json beside the executable; CLI_ENVIRONMENT picks the environment, Production
/// when unset.
/// </summary>
public static class AppSettingsService
{
    private class AppSettings
    {
        public Dictionary<string, EnvironmentSettings> Environments { get; set; } = new();
    }

    /// <summary>
    /// Lazy defers the read until the first GetCurrentEnvironment call. With its default mode, a
    /// failure such as a missing file is cached and thrown again on every later access.
    /// </summary>
    private static readonly Lazy<AppSettings> Settings = new(() =>
        JsonSerializer.Deserialize<AppSettings>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json"))) ?? new AppSettings());

    public static string GetEnvironmentName()
    {
        var name = Environment.GetEnvironmentVariable("CLI_ENVIRONMENT");
        return string.IsNullOrWhiteSpace(name) ? "Production" : name;
    }

    public static EnvironmentSettings GetCurrentEnvironment()
    {
        var name = GetEnvironmentName();
        // The dictionary comes from JSON with the default comparer, so the lookup is
        // case-sensitive and "production" would not match "Production".
        return Settings.Value.Environments.TryGetValue(name, out var environment)
            ? environment
            : throw new InvalidOperationException($"Unknown environment '{name}' in appsettings.json");
    }

    public static string GetFrontendUrl() => GetCurrentEnvironment().FrontendUrl;

    public static string GetApiKeysUrl() => $"{GetFrontendUrl()}/settings/api-keys";
}
