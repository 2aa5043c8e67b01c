using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using IxteRia.Models;

namespace IxteRia.Services;

/// <summary>
/// Progress of one multipart upload, saved after every part so an interrupted upload can resume.
/// </summary>
public class UploadState
{
    public string FilePath { get; set; } = string.Empty;
    public long FileSize { get; set; }
    public long? AppId { get; set; }
    public long? AppBuildId { get; set; }
    public string? UploadId { get; set; }
    public string? Key { get; set; }
    public int TotalParts { get; set; }
    public List<PresignedPartUrl>? PartUrls { get; set; }
    public List<PartETag> CompletedParts { get; set; } = new();
    public DateTime LastUpdated { get; set; }
}

/// <summary>
/// Keeps one JSON state file per uploaded file in the uploads folder of the CLI's folder.
/// </summary>
public class MultipartUploadService
{
    private static string StatesDirectory => Path.Combine(ConfigService.GetConfigDirectory(), "uploads");

    /// <summary>
    /// The saved state for this file, or null when there is none or the file's size has changed.
    /// </summary>
    public async Task<UploadState?> CheckPendingUploadAsync(string filePath)
    {
        var statePath = GetStatePath(filePath);
        if (!File.Exists(statePath) || !File.Exists(filePath))
        {
            return null;
        }

        var state = JsonSerializer.Deserialize<UploadState>(await File.ReadAllTextAsync(statePath));
        return state != null && state.FileSize == new FileInfo(filePath).Length ? state : null;
    }

    public List<UploadState> FindAllPendingUploads()
    {
        if (!Directory.Exists(StatesDirectory))
        {
            return new List<UploadState>();
        }

        return Directory.GetFiles(StatesDirectory, "*.json")
            .Select(path => JsonSerializer.Deserialize<UploadState>(File.ReadAllText(path)))
            .OfType<UploadState>()
            .ToList();
    }

    public void SaveState(UploadState state)
    {
        Directory.CreateDirectory(StatesDirectory);
        state.LastUpdated = DateTime.UtcNow;
        File.WriteAllText(GetStatePath(state.FilePath), JsonSerializer.Serialize(state));
    }

    public void ClearPendingUpload(string filePath)
    {
        var statePath = GetStatePath(filePath);
        if (File.Exists(statePath))
        {
            File.Delete(statePath);
        }
    }

    /// <summary>
    /// The state file is named after a hash of the file's full path.
    /// </summary>
    private static string GetStatePath(string filePath)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(filePath)));
        return Path.Combine(StatesDirectory, Convert.ToHexString(hash)[..16] + ".json");
    }
}
