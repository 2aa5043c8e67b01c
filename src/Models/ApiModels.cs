/*
 * Holds the data shapes exchanged with the build service. ApiClient.SendAsync reads every body
 * into ApiResponse<T> with one of these classes as T, using System.Text.Json's default options, so
 * JSON keys must match the property names exactly, case included. A string property that is not
 * nullable starts as string.Empty, so a missing key leaves it empty rather than null.
 * PresignedPartUrl and PartETag also travel inside UploadState, which MultipartUploadService saves
 * to disk between runs, and the PartETag list is sent back to the server once every part is up.
 */
using System.Text.Json.Serialization;

namespace IxteRia.Models;

/// <summary>
/// Envelope of every API answer. StatusCode comes from the HTTP status, the rest from the JSON body.
/// </summary>
public class ApiResponse<T>
{
    /// <summary>
    /// The initializer covers a body with no ErrorMessages key at all, because the setter below
    /// then never runs.
    /// </summary>
    private List<string> _errorMessages = new();

    /// <summary>
    /// Ignored in both directions, so a StatusCode key in the body never reaches here. SendAsync
    /// sets the value only after deserializing, which lets it hold the HTTP status even when the
    /// body is a JSON error.
    /// </summary>
    [JsonIgnore]
    public int StatusCode { get; set; }
    /// <summary>
    /// Defaults to false, so a body without this key, or the non-JSON fallback in SendAsync, counts
    /// as a failure.
    /// </summary>
    public bool IsSuccess { get; set; }
    public string? ErrorCode { get; set; }
    public T? Result { get; set; }

    // A null in the JSON body still leaves an empty list, so callers can join or count it.
    public List<string> ErrorMessages
    {
        get => _errorMessages;
        set => _errorMessages = value ?? new();
    }
}

public class LoginResponse
{
    public string Token { get; set; } = string.Empty;
    public long Id { get; set; }
    public string Email { get; set; } = string.Empty;
    public SubscriptionInfo? Subscription { get; set; }
}

public class SubscriptionInfo
{
    /// <summary>
    /// Nullable here and in CliConfig, while CanUploadResponse carries the same limit as a plain
    /// int.
    /// </summary>
    public int? MaxBuildFileCount { get; set; }
    public PlanInfo? Plan { get; set; }
}

public class PlanInfo
{
    public string Name { get; set; } = string.Empty;
}

public class BrowserAuthInitResponse
{
    public string Code { get; set; } = string.Empty;
    public string VerificationUrl { get; set; } = string.Empty;
}

public class ListAppsResponse
{
    public List<AppResponse> Apps { get; set; } = new();
    public int TotalApps { get; set; }
    public string PlanName { get; set; } = string.Empty;
}

public class AppResponse
{
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? OwnerUserName { get; set; }
    public string? TeamName { get; set; }
    public bool IsOwnedByUser { get; set; }
    public int BuildCount { get; set; }
    public DateTime? LatestBuildDate { get; set; }
}

public class ListDlcsResponse
{
    public List<DlcResponse> Dlcs { get; set; } = new();
}

public class DlcResponse
{
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public int BuildCount { get; set; }
}

public class MergeCandidatesResponse
{
    public List<MergeCandidateBuild> Builds { get; set; } = new();
}

public class MergeCandidateBuild
{
    public long AppBuildId { get; set; }
    public bool IsMergeBuild { get; set; }
    public bool HasBeenMerged { get; set; }
    public DateTime CreatedAt { get; set; }
    public long FileSizeInBytes { get; set; }
    public long DeployedPatchSizeInBytes { get; set; }
    public int FileCount { get; set; }
    public string? PatchVersion { get; set; }
    public string? EnvironmentNames { get; set; }
    public string? BuildNotes { get; set; }
}

public class ActiveBuildsResponse
{
    public List<BuildSummary> Builds { get; set; } = new();
}

public class RetryableBuildsResponse
{
    public List<BuildSummary> Builds { get; set; } = new();
}

/// <summary>
/// One line of the active or retryable builds lists.
/// </summary>
public class BuildSummary
{
    public long AppBuildId { get; set; }
    public string AppName { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public bool IsOwnedByUser { get; set; }
    public long CompressedFileSize { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? BuildNotes { get; set; }
    public string? ErrorMessage { get; set; }
}

public class EnvironmentResponse
{
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public long? AppBuildId { get; set; }
    public bool IsEnabled { get; set; }
    public bool IsSystem { get; set; }
    public string? AccessCode { get; set; }
}

/// <summary>
/// What the status of an app build and of a DLC build have in common.
/// </summary>
public abstract class BuildStatusBase
{
    public long AppId { get; set; }
    public string Status { get; set; } = string.Empty;
    public int StageProgress { get; set; }
    public long StageProcessedBytes { get; set; }
    public long StageTotalBytes { get; set; }
    public string FileName { get; set; } = string.Empty;
    public long FileSize { get; set; }
    public long CompressedFileSize { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedDate { get; set; }
    public string? BuildNotes { get; set; }
    public string? ErrorMessage { get; set; }
}

public class BuildStatusResponse : BuildStatusBase
{
    public long AppBuildId { get; set; }
    /// <summary>
    /// System.Text.Json parses a TimeSpan from its constant-format text, such as "01:02:03". The
    /// DLC status below keeps TotalDuration as raw text instead.
    /// </summary>
    public TimeSpan? UploadBuildZIPDuration { get; set; }
    public TimeSpan? TotalDuration { get; set; }
}

public class DlcBuildStatusResponse : BuildStatusBase
{
    public long DlcBuildId { get; set; }
    public long DlcId { get; set; }
    /// <summary>
    /// A string, unlike the TimeSpan in BuildStatusResponse, so it must be parsed before any
    /// duration arithmetic.
    /// </summary>
    public string? TotalDuration { get; set; }
}

/// <summary>
/// Carries both upload forms. UploadUrl serves the single PUT of UploadToPresignedUrlAsync.
/// UploadId, Key and PartUrls feed UploadMultipartAsync and then NotifyFileReadyAsync. The
/// multipart fields stay null when the JSON omits them.
/// </summary>
public class StartUploadResponse
{
    public long AppBuildId { get; set; }
    public string UploadUrl { get; set; } = string.Empty;
    public string? UploadId { get; set; }
    public string? Key { get; set; }
    public int? TotalParts { get; set; }
    public long? PartSize { get; set; }
    public List<PresignedPartUrl>? PartUrls { get; set; }
}

/// <summary>
/// FileRangeContent reads PartSize bytes starting at StartByte. For example, a part with StartByte
/// 104857600 and PartSize 104857600 sends the second 100 MiB of the file. UploadMultipartAsync also
/// sums PartSize over finished parts to seed its progress.
/// </summary>
public class PresignedPartUrl
{
    public int PartNumber { get; set; }
    public string UploadUrl { get; set; } = string.Empty;
    public long StartByte { get; set; }
    public long EndByte { get; set; }
    public long PartSize { get; set; }
}

/// <summary>
/// The ETag is copied from the storage's response header and is left empty when that header is
/// absent. These pairs are saved in UploadState and posted in PartNumber order to file-ready.
/// </summary>
public class PartETag
{
    public int PartNumber { get; set; }
    public string ETag { get; set; } = string.Empty;
}

/// <summary>
/// Has no multipart fields, so a DLC file always goes up in one PUT. Key is the value
/// NotifyDlcFileReadyAsync needs afterwards.
/// </summary>
public class DlcStartUploadResponse
{
    public long DlcBuildId { get; set; }
    public string UploadUrl { get; set; } = string.Empty;
    public string Key { get; set; } = string.Empty;
}

public class BuildFileListResponse
{
    public List<BuildFileEntry> Files { get; set; } = new();
    public int TotalFiles { get; set; }
}

public class BuildFileEntry
{
    public string Path { get; set; } = string.Empty;
}

/// <summary>
/// CanUploadCommand shows a Custom limit in place of the plan's limit whenever the Custom value is
/// not null. FormatLimit renders -1 as unlimited and null as unknown.
/// </summary>
public class CanUploadResponse
{
    public bool CanUpload { get; set; }
    public string? Reason { get; set; }
    public string? PlanName { get; set; }
    public int? MaxCompressedSizeGB { get; set; }
    public int? MaxUncompressedSizeGB { get; set; }
    public int? CustomMaxCompressedSizeGB { get; set; }
    public int? CustomMaxUncompressedSizeGB { get; set; }
    /// <summary>
    /// A value of 0, which is also what a missing key gives, hides the files-per-build line in
    /// CanUploadCommand.
    /// </summary>
    public int MaxBuildFileCount { get; set; }
}

public class VersionCheckResponse
{
    public bool IsVersionValid { get; set; }
    public bool UpdateAvailable { get; set; }
    public string CurrentVersion { get; set; } = string.Empty;
    public string MinimumVersion { get; set; } = string.Empty;
    public string LatestVersion { get; set; } = string.Empty;
    public string? UpdateMessage { get; set; }
    public string? DownloadUrl { get; set; }
}

/// <summary>
/// Holds only the ID of the build that the removal produced.
/// </summary>
public class RemoveFilesResponse
{
    public long AppBuildId { get; set; }
}
