/*
 * Wraps the build service's HTTP API plus the raw file transfer to storage. Each endpoint method
 * is a one-line call to SendAsync, which serializes an optional anonymous body as JSON, sends it
 * relative to the base address and turns any reply into an ApiResponse carrying the HTTP status.
 * File bytes take a separate path. FileRangeContent streams them to presigned URLs through one
 * shared, timeout-free HttpClient, and ProgressTracker turns the bytes sent into progress reports.
 * Multipart uploads save an UploadState through MultipartUploadService after each part, so a later
 * call with the same upload ID skips finished parts. SetAuthToken must precede any authenticated
 * call.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using IxteRia.Models;

namespace IxteRia.Services;

/// <summary>
/// Talks to the build service's REST API. Every answer is read as an ApiResponse whatever its HTTP
/// status; only a failed connection throws.
/// </summary>
public class ApiClient
{
    // Uploads of large builds take longer than any fixed timeout.
    private static readonly HttpClient UploadClient = new() { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>
    /// Belongs to this instance and holds the base address and the Bearer header. The static
    /// UploadClient never gets that header, so presigned URLs receive no token.
    /// </summary>
    private readonly HttpClient _httpClient;

    public ApiClient(string baseUrl)
    {
        // The trailing slash makes relative paths append to the base. A base path ending in v1
        // with no slash would have v1 replaced by api/apps under URI resolution.
        _httpClient = new HttpClient { BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/") };
    }

    public void SetAuthToken(string? token)
    {
        // Sets a default header on this client, so every later SendAsync carries it. Calling the
        // method again replaces the header.
        _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
    }

    public Task<ApiResponse<LoginResponse>> LoginAsync(string email, string password) =>
        SendAsync<LoginResponse>(HttpMethod.Post, "api/auth/login", new { Email = email, Password = password });

    public Task<ApiResponse<LoginResponse>> LoginWithApiKeyAsync(string apiKey) =>
        SendAsync<LoginResponse>(HttpMethod.Post, "api/auth/api-key", new { ApiKey = apiKey });

    public Task<ApiResponse<BrowserAuthInitResponse>> BrowserAuthInitAsync() =>
        SendAsync<BrowserAuthInitResponse>(HttpMethod.Post, "api/auth/browser/init");

    /// <summary>
    /// HTTP 202 while the user has not approved the code yet.
    /// </summary>
    public Task<ApiResponse<LoginResponse>> BrowserAuthPollAsync(string code) =>
        SendAsync<LoginResponse>(HttpMethod.Get, $"api/auth/browser/poll/{Uri.EscapeDataString(code)}");

    public Task<ApiResponse<VersionCheckResponse>> CheckVersionAsync(string currentVersion) =>
        SendAsync<VersionCheckResponse>(HttpMethod.Get, $"api/cli/version?version={Uri.EscapeDataString(currentVersion)}");

    public Task<ApiResponse<ListAppsResponse>> ListAppsAsync() =>
        SendAsync<ListAppsResponse>(HttpMethod.Get, "api/apps");

    public Task<ApiResponse<ListDlcsResponse>> ListDlcsAsync(long appId) =>
        SendAsync<ListDlcsResponse>(HttpMethod.Get, $"api/apps/{appId}/dlcs");

    /// <summary>
    /// The appId parameter is left out of the query when null. CanUploadCommand sends a fileSize of
    /// 0 for a pure app-access check.
    /// </summary>
    public Task<ApiResponse<CanUploadResponse>> CanUploadAsync(long fileSizeBytes, long? appId = null) =>
        SendAsync<CanUploadResponse>(HttpMethod.Get,
            $"api/uploads/can-upload?fileSize={fileSizeBytes}" + (appId.HasValue ? $"&appId={appId}" : ""));

    public Task<ApiResponse<MergeCandidatesResponse>> GetMergeCandidatesAsync(long appId) =>
        SendAsync<MergeCandidatesResponse>(HttpMethod.Get, $"api/apps/{appId}/merge-candidates");

    /// <summary>
    /// Unset options are still sent, as JSON null. The default serializer options write null
    /// properties rather than skip them.
    /// </summary>
    public Task<ApiResponse<StartUploadResponse>> StartUploadAsync(long appId, string fileName, long fileSize,
        string? buildNotes, long? uncompressedSize, int? fileCount, long? baselineBuildId, List<string>? removedPaths) =>
        SendAsync<StartUploadResponse>(HttpMethod.Post, $"api/apps/{appId}/builds",
            UploadRequest(fileName, fileSize, buildNotes, uncompressedSize, fileCount, baselineBuildId, removedPaths));

    /// <summary>
    /// The parts list comes from UploadMultipartAsync already sorted by PartNumber.
    /// </summary>
    public Task<ApiResponse<BuildStatusResponse>> NotifyFileReadyAsync(long appBuildId, string key, string? uploadId,
        List<PartETag>? parts) =>
        SendAsync<BuildStatusResponse>(HttpMethod.Post, $"api/builds/{appBuildId}/file-ready",
            new { Key = key, UploadId = uploadId, Parts = parts });

    public Task<ApiResponse<BuildStatusResponse>> GetBuildStatusAsync(long appBuildId) =>
        SendAsync<BuildStatusResponse>(HttpMethod.Get, $"api/builds/{appBuildId}");

    public Task<ApiResponse<BuildFileListResponse>> GetBuildFilesAsync(long appBuildId) =>
        SendAsync<BuildFileListResponse>(HttpMethod.Get, $"api/builds/{appBuildId}/files");

    public Task<ApiResponse<BuildStatusResponse>> RetryBuildAsync(long appBuildId) =>
        SendAsync<BuildStatusResponse>(HttpMethod.Post, $"api/builds/{appBuildId}/retry");

    public Task<ApiResponse<ActiveBuildsResponse>> GetActiveBuildsAsync() =>
        SendAsync<ActiveBuildsResponse>(HttpMethod.Get, "api/builds/active");

    public Task<ApiResponse<RetryableBuildsResponse>> GetRetryableBuildsAsync() =>
        SendAsync<RetryableBuildsResponse>(HttpMethod.Get, "api/builds/retryable");

    public Task<ApiResponse<RemoveFilesResponse>> RemoveFilesFromBuildAsync(long appId, long baselineBuildId,
        List<string> removedPaths, string? buildNotes) =>
        SendAsync<RemoveFilesResponse>(HttpMethod.Post, $"api/apps/{appId}/builds/remove-files",
            new { BaselineBuildId = baselineBuildId, RemovedPaths = removedPaths, BuildNotes = buildNotes });

    /// <summary>
    /// Here Result is a JSON array instead of an object.
    /// </summary>
    public Task<ApiResponse<List<EnvironmentResponse>>> GetEnvironmentsAsync(long appId) =>
        SendAsync<List<EnvironmentResponse>>(HttpMethod.Get, $"api/apps/{appId}/environments");

    public Task<ApiResponse<EnvironmentResponse>> CreateEnvironmentAsync(long appId, string name) =>
        SendAsync<EnvironmentResponse>(HttpMethod.Post, $"api/apps/{appId}/environments", new { Name = name });

    /// <summary>
    /// The name is escaped because it becomes a path segment. For example, a name with a space or a
    /// slash would otherwise change the route.
    /// </summary>
    public Task<ApiResponse<object>> DeleteEnvironmentAsync(long appId, string name) =>
        SendAsync<object>(HttpMethod.Delete, $"api/apps/{appId}/environments/{Uri.EscapeDataString(name)}");

    public Task<ApiResponse<EnvironmentResponse>> ChangeEnvironmentAsync(long appBuildId, long environmentId) =>
        SendAsync<EnvironmentResponse>(HttpMethod.Put, $"api/environments/{environmentId}/build",
            new { AppBuildId = appBuildId });

    public Task<ApiResponse<DlcStartUploadResponse>> StartDlcUploadAsync(long dlcId, string fileName, long fileSize,
        string? buildNotes, long? uncompressedSize, int? fileCount, long? baselineBuildId, List<string>? removedPaths) =>
        SendAsync<DlcStartUploadResponse>(HttpMethod.Post, $"api/dlcs/{dlcId}/builds",
            UploadRequest(fileName, fileSize, buildNotes, uncompressedSize, fileCount, baselineBuildId, removedPaths));

    /// <summary>
    /// Unlike the app file-ready call, this sends the sizes at this point and carries no multipart
    /// fields.
    /// </summary>
    public Task<ApiResponse<DlcBuildStatusResponse>> NotifyDlcFileReadyAsync(long dlcBuildId, string key,
        long? uncompressedSize, int? fileCount) =>
        SendAsync<DlcBuildStatusResponse>(HttpMethod.Post, $"api/dlc-builds/{dlcBuildId}/file-ready",
            new { Key = key, UncompressedSize = uncompressedSize, FileCount = fileCount });

    public Task<ApiResponse<DlcBuildStatusResponse>> GetDlcBuildStatusAsync(long dlcBuildId) =>
        SendAsync<DlcBuildStatusResponse>(HttpMethod.Get, $"api/dlc-builds/{dlcBuildId}");

    /// <summary>
    /// PUTs the whole file to the URL, reporting (percentage, bytes per second).
    /// </summary>
    public async Task<bool> UploadToPresignedUrlAsync(string uploadUrl, string filePath,
        IProgress<(double, double)> progress, CancellationToken cancellationToken = default)
    {
        var fileSize = new FileInfo(filePath).Length;
        // Starts from zero already sent, so the percentage reported is simply the share of this
        // file.
        var tracker = new ProgressTracker(fileSize, 0, progress);
        using var content = new FileRangeContent(filePath, 0, fileSize, tracker.Add);
        // With an infinite timeout, the token is the only way to stop a stalled PUT.
        using var response = await UploadClient.PutAsync(uploadUrl, content, cancellationToken);
        // Any non-2xx status gives false. Connection failures surface as exceptions instead.
        return response.IsSuccessStatusCode;
    }

    /// <summary>
    /// PUTs each part's byte range to its URL and collects the ETags. The state is saved after every
    /// part; parts already in a saved state of the same upload are not sent again. Returns null when
    /// the storage refuses a part, and all parts once every one is up.
    /// </summary>
    public async Task<List<PartETag>?> UploadMultipartAsync(string filePath, List<PresignedPartUrl> partUrls,
        long appId, long appBuildId, string uploadId, string key, IProgress<(double, double)> progress)
    {
        var multipartService = new MultipartUploadService();
        // Returns null both when no state file exists and when the file's size has changed since
        // the state was saved.
        var state = await multipartService.CheckPendingUploadAsync(filePath);
        // A saved state with a different upload ID belongs to another server-side upload, so it is
        // replaced and its finished parts are forgotten.
        if (state == null || state.UploadId != uploadId)
        {
            state = new UploadState
            {
                FilePath = Path.GetFullPath(filePath),
                FileSize = new FileInfo(filePath).Length,
                AppId = appId,
                AppBuildId = appBuildId,
                UploadId = uploadId,
                Key = key,
                TotalParts = partUrls.Count,
                PartUrls = partUrls
            };
            // Saving before the first part leaves a resumable record even if no part ever
            // completes.
            multipartService.SaveState(state);
        }

        // Seeds the progress with the parts already done. For example, with a 250 MB file and
        // parts 1 and 2 of 100 MB each finished, the tracker starts at 200 MB, which is 80%.
        var alreadySent = partUrls
            .Where(p => state.CompletedParts.Any(c => c.PartNumber == p.PartNumber))
            .Sum(p => p.PartSize);
        var tracker = new ProgressTracker(state.FileSize, alreadySent, progress);

        foreach (var part in partUrls.OrderBy(p => p.PartNumber))
        {
            if (state.CompletedParts.Any(c => c.PartNumber == part.PartNumber))
            {
                continue;
            }

            using var content = new FileRangeContent(filePath, part.StartByte, part.PartSize, tracker.Add);
            // Parts are sent one after another and without a cancellation token.
            using var response = await UploadClient.PutAsync(part.UploadUrl, content);
            if (!response.IsSuccessStatusCode)
            {
                // The state file stays on disk with every part finished so far, so a retry with
                // the same upload ID resumes after them.
                return null;
            }

            // The Tag is kept as the header gives it, quotes included.
            state.CompletedParts.Add(new PartETag { PartNumber = part.PartNumber, ETag = response.Headers.ETag?.Tag ?? string.Empty });
            // Saving after every part means an interruption loses at most the part in flight.
            multipartService.SaveState(state);
        }

        // The state file is removed only once every part is up. The returned list is sorted for
        // the completion call.
        multipartService.ClearPendingUpload(filePath);
        return state.CompletedParts.OrderBy(p => p.PartNumber).ToList();
    }

    // The body of both start-upload requests.
    private static object UploadRequest(string fileName, long fileSize, string? buildNotes, long? uncompressedSize,
        int? fileCount, long? baselineBuildId, List<string>? removedPaths) => new
    {
        FileName = fileName,
        FileSize = fileSize,
        BuildNotes = buildNotes,
        UncompressedSize = uncompressedSize,
        FileCount = fileCount,
        BaselineBuildId = baselineBuildId,
        RemovedPaths = removedPaths
    };

    private async Task<ApiResponse<T>> SendAsync<T>(HttpMethod method, string path, object? body = null)
    {
        using var request = new HttpRequestMessage(method, path);
        if (body != null)
        {
            // The default options keep the anonymous types' PascalCase property names as JSON
            // keys.
            request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        }

        // Only transport errors throw here. Non-2xx statuses fall through to be read like any
        // other reply.
        using var response = await _httpClient.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();

        ApiResponse<T> result;
        try
        {
            // A body that is the JSON literal null yields a fresh response, with IsSuccess false
            // and no errors.
            result = JsonSerializer.Deserialize<ApiResponse<T>>(text) ?? new ApiResponse<T>();
        }
        catch (JsonException)
        {
            // No JSON body, e.g. a proxy's error page: the HTTP status is all there is to report.
            result = new ApiResponse<T> { ErrorMessages = [$"HTTP {(int)response.StatusCode} {response.ReasonPhrase}"] };
        }

        // Set after deserializing so it always reflects the real HTTP status. Callers can then
        // tell a 202 apart from a 200, both of which may arrive with a JSON body.
        result.StatusCode = (int)response.StatusCode;
        return result;
    }

    /// <summary>
    /// Turns bytes sent into (percentage, bytes per second) for the caller's progress.
    /// </summary>
    private sealed class ProgressTracker(long totalBytes, long alreadySent, IProgress<(double, double)> progress)
    {
        /// <summary>
        /// The clock starts when the tracker is built, and the speed counts only bytes sent now. A
        /// resumed upload's earlier parts therefore do not inflate the speed.
        /// </summary>
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
        private long _sentNow;

        public void Add(long bytes)
        {
            _sentNow += bytes;
            // For example, a total of 1000 bytes, 200 already sent and 300 sent now gives 50%. A
            // total of 0 reports 100%.
            var percentage = totalBytes > 0 ? (alreadySent + _sentNow) * 100.0 / totalBytes : 100;
            // The 0.001 s floor avoids a division by zero on a report that comes immediately after
            // the start.
            progress.Report((percentage, _sentNow / Math.Max(_stopwatch.Elapsed.TotalSeconds, 0.001)));
        }
    }

    /// <summary>
    /// Streams one byte range of a file as the request body.
    /// </summary>
    private sealed class FileRangeContent(string filePath, long offset, long byteCount, Action<long> onSent) : HttpContent
    {
        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        {
            // Opens its own handle each time the content is serialized, so the caller holds no
            // open file.
            await using var file = File.OpenRead(filePath);
            file.Seek(offset, SeekOrigin.Begin);
            var buffer = new byte[81920];
            var remaining = byteCount;
            while (remaining > 0)
            {
                // The cast cannot overflow because the count is capped at the buffer's length.
                var read = await file.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, remaining)));
                if (read == 0)
                {
                    break;
                }

                await stream.WriteAsync(buffer.AsMemory(0, read));
                remaining -= read;
                // Reports a chunk only after it has been written to the request stream.
                onSent(read);
            }
        }

        protected override bool TryComputeLength(out long length)
        {
            // A known length makes the request carry a Content-Length header instead of chunked
            // encoding.
            length = byteCount;
            return true;
        }
    }
}
