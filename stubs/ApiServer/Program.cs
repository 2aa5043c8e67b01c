// Local stand-in for the build service's HTTP API and for the Sentry/GlitchTip server, so that every
// job of the CLI runs on this machine. Not the real service: one seeded user (seed.json), state in
// memory, uploaded bytes in a temp folder, sign-in without any real identity provider.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ApiServer;
using IxteRia.Models;

// Sets up one web app whose handlers share a single StubState singleton, and most handlers take a
// lock on state.Gate around their reads and changes of builds, tokens, sign-in codes and
// environments. A token comes from one of three sign-in routes: password, API key, or a browser
// code. For a browser code, opening /cli-auth/{code} approves it, and the poll trades an approved
// code for a token once, removing the code. Every route in the /api group is refused with 401
// unless its Bearer header holds an issued token. An upload runs in a fixed order: a start call
// creates a pending build and hands out one storage URL or one URL per part, the bytes are PUT to
// those URLs and each PUT is answered with a quoted MD5 ETag, and file-ready checks each part's
// ETag against the ones sent, joins the parts in order and starts processing. When the app stops,
// the storage folder and everything in it is deleted.
var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.PropertyNamingPolicy = null);
builder.Services.AddSingleton<StubState>();
// Builds are uploaded in one PUT up to the part size, DLC builds always: no body size limit.
builder.WebHost.ConfigureKestrel(options => options.Limits.MaxRequestBodySize = null);

var app = builder.Build();
var config = app.Configuration;
var state = app.Services.GetRequiredService<StubState>();
var user = state.Seed.User;
app.Lifetime.ApplicationStopped.Register(() => Directory.Delete(state.StorageDirectory, true));

IResult Ok<T>(T result) => Results.Json(new ApiResponse<T> { IsSuccess = true, Result = result });
IResult Fail(int statusCode, string message, string? errorCode = null) =>
    Results.Json(new ApiResponse<object> { ErrorMessages = [message], ErrorCode = errorCode }, statusCode: statusCode);
IResult AppNotFound(long appId) => Fail(404, $"App #{appId} not found or you don't have access to it");
IResult BuildNotFound(long buildId) => Fail(404, $"Build #{buildId} not found");
SeedApp? FindApp(long appId) => state.Seed.Apps.FirstOrDefault(a => a.Id == appId);
string StorageUrl(HttpRequest request) => $"{request.Scheme}://{request.Host}/storage";

// ---- Sign-in and version check: no token needed ----

app.MapPost("/api/auth/login", (LoginRequest body) =>
{
    lock (state.Gate)
    {
        return string.Equals(body.Email, user.Email, StringComparison.OrdinalIgnoreCase) && body.Password == user.Password
            ? Ok(state.IssueToken(user))
            : Fail(401, "Invalid email or password");
    }
});

app.MapPost("/api/auth/api-key", (ApiKeyRequest body) =>
{
    lock (state.Gate)
    {
        return body.ApiKey == user.ApiKey ? Ok(state.IssueToken(user)) : Fail(401, "Invalid API key");
    }
});

app.MapPost("/api/auth/browser/init", () =>
{
    var code = StubState.NewSecret(3).ToUpperInvariant();
    lock (state.Gate)
    {
        state.BrowserCodes[code] = false;
    }
    return Ok(new BrowserAuthInitResponse { Code = code, VerificationUrl = $"/cli-auth/{code}" });
});

// The verification page: this server is also the Development frontend. Opening it approves the code.
app.MapGet("/cli-auth/{code}", (string code) =>
{
    lock (state.Gate)
    {
        if (!state.BrowserCodes.ContainsKey(code))
        {
            return Results.NotFound("Unknown or expired sign-in code.");
        }
        state.BrowserCodes[code] = true;
    }
    return Results.Text($"Signed in as {user.Email}. You can return to the CLI.");
});

app.MapGet("/api/auth/browser/poll/{code}", (string code) =>
{
    lock (state.Gate)
    {
        if (!state.BrowserCodes.TryGetValue(code, out var approved))
        {
            return Fail(404, "Unknown or expired sign-in code");
        }
        if (!approved)
        {
            return Fail(202, "Waiting for approval in the browser");
        }
        state.BrowserCodes.Remove(code);
        return Ok(state.IssueToken(user));
    }
});

app.MapGet("/api/cli/version", (string version) =>
{
    var minimum = config["MinimumVersion"] ?? "1.0.0";
    var latest = config["LatestVersion"] ?? "1.0.0";
    var current = ParseVersion(version);
    var isValid = current >= ParseVersion(minimum);
    var updateAvailable = current < ParseVersion(latest);
    return Ok(new VersionCheckResponse
    {
        IsVersionValid = isValid,
        UpdateAvailable = updateAvailable,
        CurrentVersion = version,
        MinimumVersion = minimum,
        LatestVersion = latest,
        UpdateMessage = !isValid ? $"This version is no longer supported: v{minimum} or later is required."
            : updateAvailable ? $"v{latest} is available." : "You are using the latest version.",
        DownloadUrl = config["DownloadUrl"]
    });
});

// ---- Everything else under /api needs a token from a sign-in ----

var api = app.MapGroup("/api").AddEndpointFilter(async (context, next) =>
{
    var header = context.HttpContext.Request.Headers.Authorization.ToString();
    bool known;
    lock (state.Gate)
    {
        known = header.StartsWith("Bearer ") && state.Tokens.ContainsKey(header["Bearer ".Length..]);
    }
    return known ? await next(context) : Fail(401, "Not authenticated: the token is missing or no longer valid");
});

api.MapGet("/apps", () =>
{
    lock (state.Gate)
    {
        var apps = state.Seed.Apps.Select(a =>
        {
            var builds = state.Builds.Where(b => b.AppId == a.Id && b.DlcId == null).ToList();
            return new AppResponse
            {
                Id = a.Id,
                Name = a.Name,
                OwnerUserName = a.OwnerUserName,
                TeamName = a.TeamName,
                IsOwnedByUser = a.OwnerUserName == user.UserName,
                BuildCount = builds.Count,
                LatestBuildDate = builds.Count > 0 ? builds.Max(b => b.CreatedAt) : null
            };
        }).ToList();
        return Ok(new ListAppsResponse { Apps = apps, TotalApps = apps.Count, PlanName = user.Plan.Name });
    }
});

api.MapGet("/apps/{appId:long}/dlcs", (long appId) =>
{
    lock (state.Gate)
    {
        return FindApp(appId) == null ? AppNotFound(appId) : Ok(new ListDlcsResponse
        {
            Dlcs = state.Seed.Dlcs.Where(d => d.AppId == appId)
                .Select(d => new DlcResponse { Id = d.Id, Name = d.Name, BuildCount = state.Builds.Count(b => b.DlcId == d.Id) })
                .ToList()
        });
    }
});

// The verdict for a compressed size: the app's own limit when it has one, else the plan's (-1 = none).
api.MapGet("/uploads/can-upload", (long fileSize, long? appId) =>
{
    var plan = user.Plan;
    var targetApp = appId.HasValue ? FindApp(appId.Value) : null;
    if (appId.HasValue && targetApp == null)
    {
        return AppNotFound(appId.Value);
    }

    var limit = targetApp?.CustomMaxCompressedSizeGB ?? plan.MaxCompressedSizeGB;
    var allowed = limit == -1 || fileSize <= limit * 1024L * 1024 * 1024;
    return Ok(new CanUploadResponse
    {
        CanUpload = allowed,
        Reason = allowed ? null : $"The file is larger than the {limit} GB allowed " +
            (targetApp?.CustomMaxCompressedSizeGB != null ? $"for {targetApp.Name}" : $"by the {plan.Name} plan"),
        PlanName = plan.Name,
        MaxCompressedSizeGB = plan.MaxCompressedSizeGB,
        MaxUncompressedSizeGB = plan.MaxUncompressedSizeGB,
        CustomMaxCompressedSizeGB = targetApp?.CustomMaxCompressedSizeGB,
        CustomMaxUncompressedSizeGB = targetApp?.CustomMaxUncompressedSizeGB,
        MaxBuildFileCount = plan.MaxBuildFileCount
    });
});

api.MapGet("/apps/{appId:long}/merge-candidates", (long appId) =>
{
    lock (state.Gate)
    {
        if (FindApp(appId) == null)
        {
            return AppNotFound(appId);
        }

        var builds = state.Builds.Where(b => b.AppId == appId && b.DlcId == null && b.Status == "Completed")
            .OrderByDescending(b => b.Id)
            .Select(b => new MergeCandidateBuild
            {
                AppBuildId = b.Id,
                IsMergeBuild = b.BaselineBuildId.HasValue,
                HasBeenMerged = state.Builds.Any(other => other.BaselineBuildId == b.Id),
                CreatedAt = b.CreatedAt,
                FileSizeInBytes = b.FileSize,
                DeployedPatchSizeInBytes = b.DeployedPatchSize,
                FileCount = b.Files.Count,
                PatchVersion = b.PatchVersion,
                EnvironmentNames = string.Join(", ", state.Environments[appId].Where(e => e.AppBuildId == b.Id).Select(e => e.Name)),
                BuildNotes = b.BuildNotes
            }).ToList();
        return Ok(new MergeCandidatesResponse { Builds = builds });
    }
});

// A baseline must be a completed build of the same app, or of the same DLC.
IResult? BaselineError(long? baselineBuildId, long appId, long? dlcId)
{
    var baseline = state.Builds.FirstOrDefault(b => b.Id == baselineBuildId && b.AppId == appId && b.DlcId == dlcId);
    return baselineBuildId == null || baseline?.Status == "Completed" ? null
        : Fail(400, $"Baseline build #{baselineBuildId} is not a completed build of this {(dlcId.HasValue ? "DLC" : "app")}");
}

IResult? FileCountError(int? fileCount) => fileCount > user.Plan.MaxBuildFileCount
    ? Fail(400, $"The build has {fileCount} files; the {user.Plan.Name} plan allows {user.Plan.MaxBuildFileCount}.", "FILE_COUNT_LIMIT_EXCEEDED")
    : null;

Build AddUploadBuild(long appId, long? dlcId, StartUploadRequest body) => state.AddBuild(new Build
{
    AppId = appId,
    DlcId = dlcId,
    FileName = body.FileName,
    BuildNotes = body.BuildNotes,
    CompressedFileSize = body.FileSize,
    FileSize = body.UncompressedSize ?? 0,
    BaselineBuildId = body.BaselineBuildId,
    RemovedPaths = body.RemovedPaths ?? []
});

api.MapPost("/apps/{appId:long}/builds", (long appId, StartUploadRequest body, HttpRequest request) =>
{
    lock (state.Gate)
    {
        if (FindApp(appId) == null)
        {
            return AppNotFound(appId);
        }
        if ((FileCountError(body.FileCount) ?? BaselineError(body.BaselineBuildId, appId, null)) is { } error)
        {
            return error;
        }

        var build = AddUploadBuild(appId, null, body);

        // One URL up to the part size, else one URL per part of that size.
        var partSize = config.GetValue("PartSizeBytes", 5L * 1024 * 1024);
        if (body.FileSize <= partSize)
        {
            return Ok(new StartUploadResponse { AppBuildId = build.Id, Key = build.Key, UploadUrl = $"{StorageUrl(request)}/{build.Key}" });
        }

        build.UploadId = StubState.NewSecret(16);
        build.TotalParts = (int)((body.FileSize + partSize - 1) / partSize);
        var parts = Enumerable.Range(1, build.TotalParts).Select(n =>
        {
            var start = (n - 1) * partSize;
            var size = Math.Min(partSize, body.FileSize - start);
            return new PresignedPartUrl
            {
                PartNumber = n,
                UploadUrl = $"{StorageUrl(request)}/{build.UploadId}/{n}",
                StartByte = start,
                EndByte = start + size - 1,
                PartSize = size
            };
        }).ToList();
        return Ok(new StartUploadResponse
        {
            AppBuildId = build.Id,
            Key = build.Key,
            UploadId = build.UploadId,
            TotalParts = build.TotalParts,
            PartSize = partSize,
            PartUrls = parts
        });
    }
});

api.MapPost("/dlcs/{dlcId:long}/builds", (long dlcId, StartUploadRequest body, HttpRequest request) =>
{
    lock (state.Gate)
    {
        var dlc = state.Seed.Dlcs.FirstOrDefault(d => d.Id == dlcId);
        if (dlc == null)
        {
            return Fail(404, $"DLC #{dlcId} not found or you don't have access to it");
        }
        if ((FileCountError(body.FileCount) ?? BaselineError(body.BaselineBuildId, dlc.AppId, dlcId)) is { } error)
        {
            return error;
        }

        var build = AddUploadBuild(dlc.AppId, dlcId, body);
        return Ok(new DlcStartUploadResponse { DlcBuildId = build.Id, Key = build.Key, UploadUrl = $"{StorageUrl(request)}/{build.Key}" });
    }
});

// ---- Storage: the presigned URLs handed out above ----

async Task<string> StoreAsync(HttpRequest request, string path)
{
    await using (var file = File.Create(path))
    {
        await request.Body.CopyToAsync(file);
    }
    await using var stored = File.OpenRead(path);
    return $"\"{Convert.ToHexString(await MD5.HashDataAsync(stored)).ToLowerInvariant()}\"";
}

app.MapPut("/storage/{key}", async (string key, HttpRequest request, HttpResponse response) =>
{
    lock (state.Gate)
    {
        if (!state.Builds.Any(b => b.Key == key && b.UploadId == null && b.Status == "Pending"))
        {
            return Results.NotFound();
        }
    }
    response.Headers.ETag = await StoreAsync(request, state.StoragePath(key));
    Console.WriteLine($"[Storage] {key} stored");
    return Results.Ok();
});

app.MapPut("/storage/{uploadId}/{partNumber:int}", async (string uploadId, int partNumber, HttpRequest request, HttpResponse response) =>
{
    Build? build;
    lock (state.Gate)
    {
        build = state.Builds.FirstOrDefault(b => b.UploadId == uploadId && b.Status == "Pending");
    }
    if (build == null || partNumber < 1 || partNumber > build.TotalParts)
    {
        return Results.NotFound();
    }

    var etag = await StoreAsync(request, state.StoragePath($"{uploadId}.{partNumber}"));
    lock (state.Gate)
    {
        build.PartETags[partNumber] = etag;
    }
    Console.WriteLine($"[Storage] part {partNumber}/{build.TotalParts} of build #{build.Id} stored");
    response.Headers.ETag = etag;
    return Results.Ok();
});

// Checks that the file is stored, joining the parts of a multipart upload in order; null when fine.
IResult? FileReadyError(Build build, FileReadyRequest body)
{
    if (build.Status != "Pending")
    {
        return Fail(400, $"Build #{build.Id} is already {build.Status}");
    }
    if (body.Key != build.Key || body.UploadId != build.UploadId)
    {
        return Fail(400, $"The key or upload id does not belong to build #{build.Id}");
    }

    if (build.UploadId != null)
    {
        var parts = body.Parts ?? [];
        for (var n = 1; n <= build.TotalParts; n++)
        {
            if (!build.PartETags.TryGetValue(n, out var etag) || !parts.Any(p => p.PartNumber == n && p.ETag == etag))
            {
                return Fail(400, $"Part {n} is missing or its ETag does not match");
            }
        }

        using (var target = File.Create(state.StoragePath(build.Key)))
        {
            for (var n = 1; n <= build.TotalParts; n++)
            {
                using (var part = File.OpenRead(state.StoragePath($"{build.UploadId}.{n}")))
                {
                    part.CopyTo(target);
                }
                File.Delete(state.StoragePath($"{build.UploadId}.{n}"));
            }
        }
    }
    else if (!File.Exists(state.StoragePath(build.Key)))
    {
        return Fail(400, $"The file of build #{build.Id} has not been uploaded");
    }

    build.CompressedFileSize = new FileInfo(state.StoragePath(build.Key)).Length;
    build.UploadDuration = DateTime.UtcNow - build.CreatedAt;
    return null;
}

api.MapPost("/builds/{id:long}/file-ready", (long id, FileReadyRequest body) =>
{
    lock (state.Gate)
    {
        var build = state.FindAppBuild(id);
        if (build == null)
        {
            return BuildNotFound(id);
        }
        if (FileReadyError(build, body) is { } error)
        {
            return error;
        }
        state.StartProcessing(build);
        return Ok(state.ToStatus(build));
    }
});

api.MapPost("/dlc-builds/{id:long}/file-ready", (long id, FileReadyRequest body) =>
{
    lock (state.Gate)
    {
        var build = state.Builds.FirstOrDefault(b => b.Id == id && b.DlcId != null);
        if (build == null)
        {
            return Fail(404, $"DLC build #{id} not found");
        }
        if (FileReadyError(build, body) is { } error)
        {
            return error;
        }
        state.StartProcessing(build);
        return Ok(state.ToDlcStatus(build));
    }
});

// ---- Builds ----

api.MapGet("/builds/{id:long}", (long id) =>
{
    lock (state.Gate)
    {
        var build = state.FindAppBuild(id);
        return build == null ? BuildNotFound(id) : Ok(state.ToStatus(build));
    }
});

api.MapGet("/dlc-builds/{id:long}", (long id) =>
{
    lock (state.Gate)
    {
        var build = state.Builds.FirstOrDefault(b => b.Id == id && b.DlcId != null);
        return build == null ? Fail(404, $"DLC build #{id} not found") : Ok(state.ToDlcStatus(build));
    }
});

api.MapGet("/builds/{id:long}/files", (long id) =>
{
    lock (state.Gate)
    {
        var build = state.FindAppBuild(id);
        if (build == null)
        {
            return BuildNotFound(id);
        }
        return build.Status != "Completed"
            ? Fail(400, $"Build #{id} is not completed")
            : Ok(new BuildFileListResponse
            {
                Files = build.Files.Keys.Order().Select(path => new BuildFileEntry { Path = path }).ToList(),
                TotalFiles = build.Files.Count
            });
    }
});

api.MapPost("/builds/{id:long}/retry", (long id) =>
{
    lock (state.Gate)
    {
        var build = state.FindAppBuild(id);
        if (build == null)
        {
            return BuildNotFound(id);
        }
        if (build.Status is not ("Failed" or "Cancelled"))
        {
            return Fail(400, $"Build #{id} is in status '{build.Status}' and cannot be retried");
        }
        state.StartProcessing(build);
        return Ok(state.ToStatus(build));
    }
});

api.MapGet("/builds/active", () =>
{
    lock (state.Gate)
    {
        return Ok(new ActiveBuildsResponse
        {
            Builds = state.Builds.Where(b => b.DlcId == null && !b.IsFinished).OrderByDescending(b => b.Id).Select(state.ToSummary).ToList()
        });
    }
});

api.MapGet("/builds/retryable", () =>
{
    lock (state.Gate)
    {
        return Ok(new RetryableBuildsResponse
        {
            Builds = state.Builds.Where(b => b.DlcId == null && b.Status is "Failed" or "Cancelled").OrderByDescending(b => b.Id).Select(state.ToSummary).ToList()
        });
    }
});

// A new build: the baseline's files less the given paths, processed like an upload.
api.MapPost("/apps/{appId:long}/builds/remove-files", (long appId, RemoveFilesRequest body) =>
{
    lock (state.Gate)
    {
        if (FindApp(appId) == null)
        {
            return AppNotFound(appId);
        }
        if (BaselineError(body.BaselineBuildId, appId, null) is { } error)
        {
            return error;
        }

        var baseline = state.FindAppBuild(body.BaselineBuildId)!;
        if (!baseline.Files.Keys.Any(path => StubState.IsRemoved(path, body.RemovedPaths)))
        {
            return Fail(400, $"None of the given paths exist in build #{baseline.Id}");
        }

        var build = state.AddBuild(new Build
        {
            AppId = appId,
            FileName = baseline.FileName,
            BuildNotes = body.BuildNotes,
            BaselineBuildId = baseline.Id,
            RemovedPaths = body.RemovedPaths,
            HasUpload = false
        });
        state.StartProcessing(build);
        return Ok(new RemoveFilesResponse { AppBuildId = build.Id });
    }
});

// ---- Environments ----

api.MapGet("/apps/{appId:long}/environments", (long appId) =>
{
    lock (state.Gate)
    {
        return state.Environments.TryGetValue(appId, out var environments) ? Ok(environments.ToList()) : AppNotFound(appId);
    }
});

api.MapPost("/apps/{appId:long}/environments", (long appId, EnvironmentRequest body) =>
{
    lock (state.Gate)
    {
        if (!state.Environments.TryGetValue(appId, out var environments))
        {
            return AppNotFound(appId);
        }
        if (!Regex.IsMatch(body.Name ?? "", "^[A-Za-z0-9]{1,20}$"))
        {
            return Fail(400, "An environment name is 1 to 20 letters or digits");
        }
        if (environments.Any(e => e.Name.Equals(body.Name, StringComparison.OrdinalIgnoreCase)))
        {
            return Fail(400, $"An environment named '{body.Name}' already exists in this app");
        }

        var environment = new EnvironmentResponse
        {
            Id = state.NextEnvironmentId(),
            Name = body.Name!,
            IsEnabled = true,
            AccessCode = StubState.NewSecret(4).ToUpperInvariant()
        };
        environments.Add(environment);
        return Ok(environment);
    }
});

api.MapDelete("/apps/{appId:long}/environments/{name}", (long appId, string name) =>
{
    lock (state.Gate)
    {
        if (!state.Environments.TryGetValue(appId, out var environments))
        {
            return AppNotFound(appId);
        }

        var environment = environments.FirstOrDefault(e => e.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (environment == null)
        {
            return Fail(404, $"Environment '{name}' not found in this app");
        }
        if (environment.IsSystem)
        {
            return Fail(400, $"'{environment.Name}' is a system environment and cannot be deleted");
        }
        environments.Remove(environment);
        return Ok(environment);
    }
});

api.MapPut("/environments/{environmentId:long}/build", (long environmentId, AssignBuildRequest body) =>
{
    lock (state.Gate)
    {
        var (appId, environment) = state.Environments
            .SelectMany(pair => pair.Value.Select(e => (pair.Key, e)))
            .FirstOrDefault(x => x.e.Id == environmentId);
        if (environment == null)
        {
            return Fail(404, $"Environment #{environmentId} not found");
        }

        var build = state.FindAppBuild(body.AppBuildId);
        if (build == null)
        {
            return BuildNotFound(body.AppBuildId);
        }
        if (build.AppId != appId || build.Status != "Completed")
        {
            return Fail(400, $"Build #{build.Id} is not a completed build of this environment's app");
        }
        environment.AppBuildId = build.Id;
        return Ok(environment);
    }
});

// ---- Sentry stand-in: prints the exception of each event it is sent ----

app.MapPost("/api/{projectId}/envelope/", async (HttpRequest request) =>
{
    // A Sentry server stores the events an envelope carries; this handler only prints each
    // exception's type and value to the console, skips items that are not events, and answers 200
    // with no body whatever the project id.
    var body = request.Headers.ContentEncoding.ToString().Contains("gzip")
        ? new GZipStream(request.Body, CompressionMode.Decompress)
        : request.Body;
    using var reader = new StreamReader(body);
    var lines = (await reader.ReadToEndAsync()).Split('\n', StringSplitOptions.RemoveEmptyEntries);

    // An envelope is a header line, then each item as a header line and a payload line.
    for (var i = 1; i + 1 < lines.Length; i += 2)
    {
        if (JsonNode.Parse(lines[i])?["type"]?.GetValue<string>() != "event")
        {
            continue;
        }
        foreach (var exception in JsonNode.Parse(lines[i + 1])?["exception"]?["values"]?.AsArray() ?? [])
        {
            Console.WriteLine($"[Sentry] {exception?["type"]}: {exception?["value"]}");
        }
    }
    return Results.Ok();
});

app.Run();

static Version ParseVersion(string text)
{
    var version = Version.Parse(text);
    return new Version(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
}

record LoginRequest(string Email, string Password);
record ApiKeyRequest(string ApiKey);
record StartUploadRequest(string FileName, long FileSize, string? BuildNotes, long? UncompressedSize, int? FileCount,
    long? BaselineBuildId, List<string>? RemovedPaths);
record FileReadyRequest(string Key, string? UploadId, List<PartETag>? Parts);
record RemoveFilesRequest(long BaselineBuildId, List<string> RemovedPaths, string? BuildNotes);
record EnvironmentRequest(string? Name);
record AssignBuildRequest(long AppBuildId);
