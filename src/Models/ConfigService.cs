using System.Text.Json;
using IxteRia.Services;

namespace IxteRia.Models;

/// <summary>
/// Reads and writes the config file in the CLI's folder under the user's home.
/// </summary>
public static class ConfigService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// The folder that holds the config, the pending uploads and the log file.
    /// </summary>
    public static string GetConfigDirectory() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ixteria");

    public static string GetConfigPath() => Path.Combine(GetConfigDirectory(), "config.json");

    /// <summary>
    /// The saved config, or a new one; an empty ApiUrl is filled from the current environment.
    /// </summary>
    public static CliConfig Load()
    {
        var path = GetConfigPath();
        var config = File.Exists(path)
            ? JsonSerializer.Deserialize<CliConfig>(File.ReadAllText(path)) ?? new CliConfig()
            : new CliConfig();

        if (string.IsNullOrEmpty(config.ApiUrl))
        {
            config.ApiUrl = AppSettingsService.GetCurrentEnvironment().ApiUrl;
        }

        return config;
    }

    public static void Save(CliConfig config)
    {
        Directory.CreateDirectory(GetConfigDirectory());
        File.WriteAllText(GetConfigPath(), JsonSerializer.Serialize(config, JsonOptions));
    }

    public static void Clear()
    {
        if (File.Exists(GetConfigPath()))
        {
            File.Delete(GetConfigPath());
        }
    }

    public static bool IsAuthenticated() => !string.IsNullOrEmpty(Load().Token);

    public static string? GetLastUploadedFile(long appId) =>
        Load().LastUploadedFiles.GetValueOrDefault(appId);

    public static void SaveLastUploadedFile(long appId, string filePath)
    {
        var config = Load();
        config.LastUploadedFiles[appId] = Path.GetFullPath(filePath);
        Save(config);
    }
}
