// Local stand-in for the build service: the in-memory state behind the routes in Program.cs, the
// seeded user, apps and DLCs, stored uploads and the background processing of builds.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using IxteRia.Models;

namespace ApiServer;

public class SeedPlan
{
    public string Name { get; set; } = "";
    public int MaxCompressedSizeGB { get; set; }
    public int MaxUncompressedSizeGB { get; set; }
    public int MaxBuildFileCount { get; set; }
}

public class SeedUser
{
    public long Id { get; set; }
    public string Email { get; set; } = "";
    public string UserName { get; set; } = "";
    public string Password { get; set; } = "";
    public string ApiKey { get; set; } = "";
    public SeedPlan Plan { get; set; } = new();
}

public class SeedApp
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string? OwnerUserName { get; set; }
    public string? TeamName { get; set; }
    public int? CustomMaxCompressedSizeGB { get; set; }
    public int? CustomMaxUncompressedSizeGB { get; set; }
}

public class SeedDlc
{
    public long Id { get; set; }
    public long AppId { get; set; }
    public string Name { get; set; } = "";
}

public class Seed
{
    public SeedUser User { get; set; } = new();
    public List<SeedApp> Apps { get; set; } = new();
    public List<SeedDlc> Dlcs { get; set; } = new();
}

/// <summary>
/// One uploaded file of a build: its size and the CRC the ZIP holds for it.
/// </summary>
public record StoredFile(long Size, uint Crc32);

/// <summary>
/// An app build, or a DLC build when DlcId is set.
/// </summary>
public class Build
{
    public long Id { get; set; }
    public long AppId { get; set; }
    public long? DlcId { get; set; }
    public string FileName { get; set; } = "";
    public string? BuildNotes { get; set; }
    public string Key { get; set; } = "";
    public string Status { get; set; } = "Pending";
    public int StageProgress { get; set; }
    public long StageProcessedBytes { get; set; }
    public long StageTotalBytes { get; set; }
    public long CompressedFileSize { get; set; }
    public long FileSize { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? UpdatedDate { get; set; }
    public TimeSpan? UploadDuration { get; set; }
    public TimeSpan? TotalDuration { get; set; }
    public string? ErrorMessage { get; set; }
    public long? BaselineBuildId { get; set; }
    public List<string> RemovedPaths { get; set; } = new();
    // Set for a multipart upload: the part ETags the storage handed out, by part number.
    public string? UploadId { get; set; }
    public int TotalParts { get; set; }
    public Dictionary<int, string> PartETags { get; } = new();
    // Whether an uploaded file is part of this build; false for a remove-files build.
    public bool HasUpload { get; set; } = true;
    public Dictionary<string, StoredFile> Files { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public long DeployedPatchSize { get; set; }
    public string? PatchVersion { get; set; }

    public bool IsFinished => Status is "Completed" or "Failed" or "Cancelled";
}

public class StubState
{
    private readonly IConfiguration _configuration;
    private long _nextBuildId = 1;
    private long _nextEnvironmentId = 1;

    public object Gate { get; } = new();
    public Seed Seed { get; }
    public string StorageDirectory { get; } = Path.Combine(Path.GetTempPath(), $"ixteria-stub-{Environment.ProcessId}");
    public Dictionary<string, SeedUser> Tokens { get; } = new();
    // Browser sign-in codes, true once the verification page was opened.
    public Dictionary<string, bool> BrowserCodes { get; } = new();
    public List<Build> Builds { get; } = new();
    public Dictionary<long, List<EnvironmentResponse>> Environments { get; } = new();

    public StubState(IConfiguration configuration)
    {
        _configuration = configuration;
        Seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")))!;
        Directory.CreateDirectory(StorageDirectory);
        foreach (var app in Seed.Apps)
        {
            Environments[app.Id] = [new EnvironmentResponse { Id = _nextEnvironmentId++, Name = "Production", IsEnabled = true, IsSystem = true }];
        }
    }

    public static string NewSecret(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

    public string StoragePath(string name) => Path.Combine(StorageDirectory, name);

    public LoginResponse IssueToken(SeedUser user)
    {
        var token = NewSecret(32);
        Tokens[token] = user;
        return new LoginResponse
        {
            Token = token,
            Id = user.Id,
            Email = user.Email,
            Subscription = new SubscriptionInfo { MaxBuildFileCount = user.Plan.MaxBuildFileCount, Plan = new PlanInfo { Name = user.Plan.Name } }
        };
    }

    public Build AddBuild(Build build)
    {
        build.Id = _nextBuildId++;
        build.Key = build.DlcId.HasValue ? $"dlc-build-{build.Id}" : $"build-{build.Id}";
        Builds.Add(build);
        return build;
    }

    public long NextEnvironmentId() => _nextEnvironmentId++;

    public Build? FindAppBuild(long id) => Builds.FirstOrDefault(b => b.Id == id && b.DlcId == null);

    /// <summary>
    /// Matches a file against a removed path as the CLI does: the same path or a folder holding
    /// it, ignoring case and slash direction.
    /// </summary>
    public static bool IsRemoved(string filePath, IEnumerable<string> removedPaths)
    {
        var file = filePath.Replace('\\', '/');
        return removedPaths.Select(p => p.Replace('\\', '/')).Any(p =>
            file.Equals(p, StringComparison.OrdinalIgnoreCase) ||
            file.StartsWith(p.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase));
    }

    public void StartProcessing(Build build)
    {
        lock (Gate)
        {
            build.ErrorMessage = null;
            build.Status = "Enqueued";
            build.UpdatedDate = DateTime.UtcNow;
        }

        _ = Task.Run(() => ProcessAsync(build));
    }

    /// <summary>
    /// Runs the build through the service's stages. The file list is the uploaded ZIP's, laid
    /// over the baseline less the removed paths for a merge; the patch is what is new or changed
    /// against the previous completed build of the same app or DLC.
    /// </summary>
    private async Task ProcessAsync(Build build)
    {
        var started = DateTime.UtcNow;
        await StageAsync(build, "Enqueued", 0);

        var uploaded = new Dictionary<string, StoredFile>(StringComparer.OrdinalIgnoreCase);
        if (build.HasUpload)
        {
            await StageAsync(build, "DownloadingBuild", build.CompressedFileSize);
            try
            {
                using var archive = ZipFile.OpenRead(StoragePath(build.Key));
                foreach (var entry in archive.Entries.Where(e => e.Name != ""))
                {
                    uploaded[entry.FullName.Replace('\\', '/')] = new StoredFile(entry.Length, entry.Crc32);
                }
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException)
            {
                lock (Gate)
                {
                    build.Status = "Failed";
                    build.StageProgress = 0;
                    build.ErrorMessage = $"The uploaded file is not a readable ZIP archive: {ex.Message}";
                    build.UpdatedDate = DateTime.UtcNow;
                }
                return;
            }

            await StageAsync(build, "UnzippingBuild", uploaded.Count);
        }

        Dictionary<string, StoredFile> files;
        Build? previous;
        lock (Gate)
        {
            var baseline = build.BaselineBuildId.HasValue ? Builds.First(b => b.Id == build.BaselineBuildId) : null;
            files = baseline == null
                ? new Dictionary<string, StoredFile>(StringComparer.OrdinalIgnoreCase)
                : baseline.Files.Where(f => !IsRemoved(f.Key, build.RemovedPaths))
                    .ToDictionary(f => f.Key, f => f.Value, StringComparer.OrdinalIgnoreCase);
            foreach (var (path, file) in uploaded)
            {
                files[path] = file;
            }

            previous = Builds.Where(b => b != build && b.Status == "Completed" && b.AppId == build.AppId && b.DlcId == build.DlcId)
                .MaxBy(b => b.Id);
        }

        var patchSize = files.Where(f => previous == null || !previous.Files.TryGetValue(f.Key, out var old) || old != f.Value)
            .Sum(f => f.Value.Size);
        await StageAsync(build, "CreatingPatch", files.Count);
        await StageAsync(build, "DeployingPatch", patchSize);

        lock (Gate)
        {
            build.Files = files;
            build.FileSize = files.Values.Sum(f => f.Size);
            build.DeployedPatchSize = patchSize;
            build.PatchVersion = $"1.0.{Builds.Count(b => b.Status == "Completed" && b.AppId == build.AppId && b.DlcId == build.DlcId) + 1}";
            build.Status = "Completed";
            build.StageProgress = 0;
            build.TotalDuration = DateTime.UtcNow - started;
            build.UpdatedDate = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Enters a stage and fills its progress in four steps over the configured stage delay.
    /// </summary>
    private async Task StageAsync(Build build, string status, long total)
    {
        var delay = TimeSpan.FromSeconds(_configuration.GetValue("StageDelaySeconds", 2.0));
        lock (Gate)
        {
            build.Status = status;
            build.StageTotalBytes = total;
            build.StageProcessedBytes = 0;
            build.StageProgress = 0;
            build.UpdatedDate = DateTime.UtcNow;
        }

        for (var step = 1; step <= 4; step++)
        {
            await Task.Delay(delay / 4);
            lock (Gate)
            {
                build.StageProgress = step * 25;
                build.StageProcessedBytes = total * step / 4;
            }
        }
    }

    public BuildStatusResponse ToStatus(Build b) => WithProgress(new BuildStatusResponse
    {
        AppBuildId = b.Id,
        UploadBuildZIPDuration = b.UploadDuration,
        TotalDuration = b.TotalDuration
    }, b);

    public DlcBuildStatusResponse ToDlcStatus(Build b) => WithProgress(new DlcBuildStatusResponse
    {
        DlcBuildId = b.Id,
        DlcId = b.DlcId!.Value,
        TotalDuration = b.TotalDuration?.ToString(@"hh\:mm\:ss")
    }, b);

    private static T WithProgress<T>(T status, Build b) where T : BuildStatusBase
    {
        status.AppId = b.AppId;
        status.Status = b.Status;
        status.StageProgress = b.StageProgress;
        status.StageProcessedBytes = b.StageProcessedBytes;
        status.StageTotalBytes = b.StageTotalBytes;
        status.FileName = b.FileName;
        status.FileSize = b.FileSize;
        status.CompressedFileSize = b.CompressedFileSize;
        status.CreatedAt = b.CreatedAt;
        status.UpdatedDate = b.UpdatedDate;
        status.BuildNotes = b.BuildNotes;
        status.ErrorMessage = b.ErrorMessage;
        return status;
    }

    public BuildSummary ToSummary(Build b) => new()
    {
        AppBuildId = b.Id,
        AppName = Seed.Apps.First(a => a.Id == b.AppId).Name,
        FileName = b.FileName,
        Status = b.Status,
        IsOwnedByUser = Seed.Apps.First(a => a.Id == b.AppId).OwnerUserName == Seed.User.UserName,
        CompressedFileSize = b.CompressedFileSize,
        CreatedAt = b.CreatedAt,
        BuildNotes = b.BuildNotes,
        ErrorMessage = b.ErrorMessage
    };
}
