using System.IO.Compression;

namespace IxteRia.Utils;

public static class FileHelper
{
    /// <summary>
    /// A missing or empty file is refused with a message that names it.
    /// </summary>
    public static (bool IsValid, string? Error) ValidateFile(string filePath)
    {
        if (!File.Exists(filePath))
        {
            return (false, $"File not found: {filePath}");
        }

        if (new FileInfo(filePath).Length == 0)
        {
            return (false, $"File is empty: {filePath}");
        }

        return (true, null);
    }

    public static string GetFileName(string filePath) => Path.GetFileName(filePath);

    public static long GetFileSize(string filePath) => new FileInfo(filePath).Length;

    public static long GetUncompressedSize(string zipPath)
    {
        using var archive = ZipFile.OpenRead(zipPath);
        return archive.Entries.Sum(e => e.Length);
    }

    /// <summary>
    /// Directory entries (names ending in a slash) are not counted.
    /// </summary>
    public static int GetFileCount(string zipPath)
    {
        using var archive = ZipFile.OpenRead(zipPath);
        return archive.Entries.Count(e => !string.IsNullOrEmpty(e.Name));
    }

    /// <summary>
    /// 1536 gives "1.50 KB"; sizes below 1 KB are shown in bytes.
    /// </summary>
    public static string FormatFileSize(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double size = bytes;
        var unit = 0;
        while (Math.Abs(size) >= 1024 && unit < units.Length - 1)
        {
            size /= 1024;
            unit++;
        }

        return unit == 0 ? $"{bytes} B" : $"{size:F2} {units[unit]}";
    }

    public static string FormatSpeed(double bytesPerSecond) =>
        $"{FormatFileSize((long)bytesPerSecond)}/s";

    /// <summary>
    /// 3725 seconds give "1h 2m 5s", 65 seconds "1m 5s", 4.2 seconds "4.2s".
    /// </summary>
    public static string FormatDuration(TimeSpan duration)
    {
        if (duration.TotalHours >= 1)
        {
            return $"{(int)duration.TotalHours}h {duration.Minutes}m {duration.Seconds}s";
        }

        return duration.TotalMinutes >= 1
            ? $"{duration.Minutes}m {duration.Seconds}s"
            : $"{duration.TotalSeconds:F1}s";
    }
}
