using IxteRia.Models;
using Serilog;

namespace IxteRia.Services;

/// <summary>
/// Writes the CLI's log to one file in the CLI's folder under the user's home.
/// </summary>
public static class LoggingService
{
    public static void Initialize()
    {
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            // Shared, because a second CLI started at the same time writes to the same file.
            .WriteTo.File(Logger.GetLogFilePath(), shared: true)
            .CreateLogger();
    }

    public static void LogInfo(string messageTemplate, params object?[] propertyValues) =>
        Log.Information(messageTemplate, propertyValues);

    public static void LogWarning(string messageTemplate, params object?[] propertyValues) =>
        Log.Warning(messageTemplate, propertyValues);

    public static void LogError(Exception exception, string messageTemplate, params object?[] propertyValues) =>
        Log.Error(exception, messageTemplate, propertyValues);

    /// <summary>
    /// Flushes and closes the file; calling it again does nothing more.
    /// </summary>
    public static void Shutdown() => Log.CloseAndFlush();
}

public static class Logger
{
    public static string GetLogFilePath() => Path.Combine(ConfigService.GetConfigDirectory(), "ixteria.log");
}
