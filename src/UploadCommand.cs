/*
 * Uploads a build file for an app in three steps: ask the backend for an upload slot, send the
 * bytes to presigned storage URLs, then tell the backend the file is ready. ExecuteAsync checks
 * authentication and the file, reads ZIP metadata for .zip paths and shows a summary panel. For
 * full builds it may run the small-build check, then either resumes a cached multipart upload or
 * starts a new one. Start-upload failures become readable text through
 * GetFriendlyStartUploadError, and TryParseStartUploadError pulls a JSON error body out of an
 * exception message. Every failure returns 1, and success returns 0, optionally after chaining
 * into StatusCommand.
 */
using Spectre.Console;
using IxteRia.Models;
using IxteRia.Services;
using IxteRia.Utils;

namespace IxteRia.Commands;

/// <summary>
/// Stateless command holder: each call builds its own ApiClient and MultipartUploadService, so
/// nothing is shared between runs.
/// </summary>
public static class UploadCommand
{
    /// <summary>
    /// Returns a process exit code: 0 only after the backend accepts the ready notification, 1 on
    /// every handled failure, including anything caught by the outer handler. A baselineBuildId
    /// marks a merge build and is sent with removedPaths in the start request. yes skips the
    /// small-build confirmation, and autoStatus chains into a status display. If the user declines
    /// the small-build prompt, the process ends inside the helper and this method never returns.
    /// </summary>
    public static async Task<int> ExecuteAsync(long appId, string filePath, string? buildNotes = null, bool autoStatus = true,
        long? baselineBuildId = null, List<string>? removedPaths = null, bool yes = false)
    {
        try
        {
            // Runs before any file or network work, so an unauthenticated run fails without
            // touching the file.
            if (!ConfigService.IsAuthenticated())
            {
                AnsiConsole.MarkupLine("[red]✗[/] Not authenticated. Please run [cyan]login[/] first.");
                return 1;
            }

            var config = ConfigService.Load();
            // A missing limit becomes 0. Zero turns off the local file-count check below and makes
            // the backend limit error use its wording without a number.
            var maxFileCountLimit = config.MaxBuildFileCount ?? 0;

            // Validate file
            var (isValid, error) = FileHelper.ValidateFile(filePath);
            if (!isValid)
            {
                AnsiConsole.MarkupLine($"[red]✗[/] {error.EscapeMarkup()}");
                return 1;
            }

            var fileName = FileHelper.GetFileName(filePath);
            var fileSize = FileHelper.GetFileSize(filePath);

            // Check if file is a ZIP and get uncompressed size + file count
            long? uncompressedSize = null;
            int? fileCount = null;
            // The case-insensitive extension test alone decides whether metadata is read. Non-ZIP
            // files have no uncompressed size or count, so they never get the small-build check.
            if (filePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                // Metadata errors are non-fatal: the catch only warns, and the upload goes on with
                // null size and count. The limit check's return 1 still ends the command, because
                // it is not an exception.
                try
                {
                    AnsiConsole.MarkupLine("[dim]Reading ZIP metadata...[/]");
                    uncompressedSize = FileHelper.GetUncompressedSize(filePath);
                    fileCount = FileHelper.GetFileCount(filePath);
                    AnsiConsole.MarkupLine($"[green]✓[/] Files: {fileCount:N0}, Uncompressed size: {FileHelper.FormatFileSize(uncompressedSize.Value)}");

                    // With a limit of 5,000 and an archive of 5,001 entries, the command stops
                    // here before contacting the backend. A limit of 0 never triggers this.
                    if (maxFileCountLimit > 0 && fileCount.Value > maxFileCountLimit)
                    {
                        AnsiConsole.MarkupLine($"[red]✗[/] File count exceeds the maximum allowed limit of {maxFileCountLimit:N0}. Your build has {fileCount.Value:N0} files.");
                        return 1;
                    }
                }
                catch (Exception ex)
                {
                    // Exception text is escaped because square brackets in it would otherwise be
                    // read as Spectre markup and could make MarkupLine throw.
                    var escapedMessage = ex.Message.EscapeMarkup();
                    AnsiConsole.MarkupLine($"[yellow]⚠[/] Warning: Could not read ZIP metadata: {escapedMessage}");
                }
            }

            // Create API client with auth token
            var apiClient = new ApiClient(config.ApiUrl);
            apiClient.SetAuthToken(config.Token);

            // Try to get app name
            var appName = $"App #{appId}";
            // The lookup is cosmetic: failed responses, a missing app and thrown exceptions all
            // keep the "App #id" fallback and never stop the upload.
            try
            {
                var appsResponse = await apiClient.ListAppsAsync();
                if (appsResponse.IsSuccess && appsResponse.Result != null)
                {
                    var app = appsResponse.Result.Apps.FirstOrDefault(a => a.Id == appId);
                    if (app != null)
                    {
                        // The app name comes from the server and goes into a markup panel, so it
                        // is escaped like the other dynamic values.
                        appName = $"{app.Name.EscapeMarkup()} (#{appId})";
                    }
                }
            }
            catch { }

            // Show pre-upload info
            var infoMessage =
                $"[cyan]App:[/] {appName}\n" +
                $"[cyan]File:[/] {fileName.EscapeMarkup()}\n" +
                $"[cyan]Compressed Size:[/] {FileHelper.FormatFileSize(fileSize)}\n";

            if (uncompressedSize.HasValue)
            {
                infoMessage += $"[cyan]Uncompressed Size:[/] {FileHelper.FormatFileSize(uncompressedSize.Value)}\n";
            }

            if (fileCount.HasValue)
            {
                infoMessage += $"[cyan]Files:[/] {fileCount.Value:N0}\n";
            }

            // The dim None fallback is placed outside the escape so it renders as styled text,
            // while real notes are escaped.
            infoMessage += $"[cyan]Notes:[/] {buildNotes?.EscapeMarkup() ?? "[dim]None[/]"}";

            // Removed paths are only summarised for merge builds. A list passed without a baseline
            // is still sent to the backend but is not shown here.
            if (baselineBuildId.HasValue)
            {
                infoMessage += $"\n[cyan]Merge Build:[/] [teal]Yes[/] (Baseline: #{baselineBuildId.Value})";
                if (removedPaths != null && removedPaths.Count > 0)
                {
                    infoMessage += $"\n[cyan]Removed Paths:[/] [dim]{removedPaths.Count} path(s)[/]";
                }
            }

            var infoPanel = new Panel(new Markup(infoMessage))
            {
                Header = new PanelHeader("🚀 Upload Build", Justify.Left),
                Border = BoxBorder.Rounded
            };

            AnsiConsole.Write(infoPanel);
            AnsiConsole.WriteLine();

            // The size comparison is skipped for merge builds, which hold only changed files, and
            // when no uncompressed size was read.
            if (!baselineBuildId.HasValue && uncompressedSize.HasValue)
            {
                await WarnIfSuspiciouslySmallBuildAsync(apiClient, appId, uncompressedSize.Value, yes);
            }

            // Check for pending upload in cache
            var multipartService = new MultipartUploadService();
            // The cache is looked up by file path, so a second run on the same file can continue
            // the earlier multipart upload.
            var pendingState = await multipartService.CheckPendingUploadAsync(filePath);

            StartUploadResponse? startResponse = null;

            // Check if we have a valid pending upload for this file/app
            if (pendingState != null)
            {
                // Resuming needs a cache entry for the same app with at least one part URL.
                // Anything else is cleared so a fresh upload is started below.
                if (pendingState.AppId == appId &&
                    pendingState.PartUrls is not null &&
                    pendingState.PartUrls.Any())
                {
                    AnsiConsole.MarkupLine($"[yellow]⏸️  Resuming existing upload (Build ID: #{pendingState.AppBuildId})[/]");
                    AnsiConsole.MarkupLine($"[dim]   Progress: {pendingState.CompletedParts.Count}/{pendingState.TotalParts} parts completed[/]");

                    // Reconstruct the StartUploadResponse from cached state
                    startResponse = new StartUploadResponse
                    {
                        AppBuildId = pendingState.AppBuildId ?? 0,
                        UploadUrl = string.Empty,
                        UploadId = pendingState.UploadId ?? string.Empty,
                        Key = pendingState.Key ?? string.Empty,
                        TotalParts = pendingState.TotalParts,
                        PartSize = pendingState.PartUrls?.FirstOrDefault()?.PartSize ?? 0,
                        PartUrls = pendingState.PartUrls?.Select(p => new PresignedPartUrl
                        {
                            PartNumber = p.PartNumber,
                            UploadUrl = p.UploadUrl,
                            StartByte = p.StartByte,
                            EndByte = p.EndByte,
                            PartSize = p.PartSize
                        }).ToList() ?? []
                    };
                }
                else
                {
                    AnsiConsole.MarkupLine("[yellow]⚠️  Found invalid/legacy upload state, cleaning up...[/]");
                    multipartService.ClearPendingUpload(filePath);
                    // Clearing the local variable sends control into the fresh-upload block below.
                    pendingState = null;
                }
            }

            // Reached when nothing was cached or the cached state was discarded. Each path out of
            // this block either assigns startResponse or returns 1.
            if (pendingState == null)
            {
                // No pending upload, create new one
                AnsiConsole.MarkupLine("[cyan]Step 1/3:[/] Requesting upload URL...");
                try
                {
                    var startResponseApi = await apiClient.StartUploadAsync(
                        appId,
                        fileName,
                        fileSize,
                        buildNotes,
                        uncompressedSize,
                        fileCount,
                        baselineBuildId,
                        removedPaths);

                    // The API can report failure without throwing. Both a failed flag and a null
                    // result are treated as errors.
                    if (!startResponseApi.IsSuccess || startResponseApi.Result == null)
                    {
                        var friendlyError = GetFriendlyStartUploadError(startResponseApi.ErrorCode, maxFileCountLimit, startResponseApi.ErrorMessages);
                        AnsiConsole.MarkupLine($"[red]✗[/] {friendlyError}");
                        return 1;
                    }

                    startResponse = startResponseApi.Result;
                    AnsiConsole.MarkupLine($"[green]✓[/] Upload URL obtained (Build ID: #{startResponse.AppBuildId})");
                }
                catch (Exception ex)
                {
                    // A thrown error message may carry the server's JSON body after a prefix, for
                    // example "400: {...}". When it parses, the friendly message with its error
                    // code is shown instead of the raw text.
                    if (TryParseStartUploadError(ex.Message, out var parsedResponse) && parsedResponse != null)
                    {
                        var friendlyError = GetFriendlyStartUploadError(parsedResponse.ErrorCode, maxFileCountLimit, parsedResponse.ErrorMessages);
                        AnsiConsole.MarkupLine($"[red]✗[/] {friendlyError}");
                        return 1;
                    }

                    AnsiConsole.MarkupLine($"[red]✗[/] Error requesting upload URL: {ex.Message.EscapeMarkup()}");
                    return 1;
                }
            }

            AnsiConsole.WriteLine();

            // Upload the file
            bool uploadSuccess = false;
            List<PartETag>? uploadedParts = null;
            // A non-empty part list selects the multipart upload. Otherwise the whole file goes in
            // one request to UploadUrl.
            var isMultipart = startResponse.PartUrls != null && startResponse.PartUrls.Any();

            if (isMultipart)
            {
                AnsiConsole.MarkupLine($"[cyan]Step 2/3:[/] Uploading using multipart ({startResponse.TotalParts} parts of {FileHelper.FormatFileSize(startResponse.PartSize ?? 0)} each)...");
            }
            else
            {
                AnsiConsole.MarkupLine($"[cyan]Step 2/3:[/] Uploading directly to cloud storage (R2)...");
            }

            // The stopwatch gives elapsed time and average speed. In the live view, its running
            // state also tells late progress callbacks that the upload has finished.
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            long currentBytes = 0;
            double currentPercentage = 0;
            double currentSpeed = 0;
            // Holds the time of the last redraw, so the live view can limit how often it draws.
            var lastUpdateTime = DateTime.Now;
            // Progress callbacks run on the thread pool, so a late one could draw over the final
            // panel; the lock and the stopped stopwatch keep it off.
            var progressLock = new object();

            // Si la salida está redirigida (logs/CI), usar progreso simple
            if (Console.IsOutputRedirected)
            {
                try
                {
                    var progressReporter = new Progress<(double Percentage, double SpeedBytesPerSecond)>(p =>
                    {
                        currentPercentage = p.Percentage;
                        // Bytes are estimated from the percentage rather than reported. For
                        // example, 40% of a 50,000,000-byte file gives 20,000,000.
                        currentBytes = (long)(fileSize * (p.Percentage / 100.0));
                        currentSpeed = p.SpeedBytesPerSecond;
                    });

                    if (isMultipart)
                    {
                        uploadedParts = await apiClient.UploadMultipartAsync(
                            filePath,
                            startResponse.PartUrls!,
                            appId,
                            startResponse.AppBuildId,
                            startResponse.UploadId ?? string.Empty,
                            startResponse.Key ?? string.Empty,
                            progressReporter);
                        // Success needs one ETag per part: 9 of 10 parts counts as failure. A null
                        // TotalParts never equals an int count, so it also fails.
                        uploadSuccess = uploadedParts != null && uploadedParts.Count == startResponse.TotalParts;
                    }
                    else
                    {
                        uploadSuccess = await apiClient.UploadToPresignedUrlAsync(
                            startResponse.UploadUrl,
                            filePath,
                            progressReporter);
                    }

                    stopwatch.Stop();

                    if (uploadSuccess)
                    {
                        // The 1 ms floor keeps the speed finite when the elapsed time rounds to
                        // zero.
                        var avgSpeed = fileSize / Math.Max(stopwatch.Elapsed.TotalSeconds, 0.001);
                        AnsiConsole.MarkupLine($"[green]✓[/] Upload completed in {FileHelper.FormatDuration(stopwatch.Elapsed)} at {FileHelper.FormatSpeed(avgSpeed)}");
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions leave uploadSuccess false, so the shared failure check after both
                    // branches reports the failure and the log path.
                    stopwatch.Stop();
                    AnsiConsole.MarkupLine($"[red]✗[/] Upload failed: {ex.Message.EscapeMarkup()}");
                }
            }
            else
            {
                // Usar Live display para terminal interactiva
                await AnsiConsole.Live(new Panel("Initializing upload..."))
                    .StartAsync(async ctx =>
                    {
                        try
                        {
                            // Each report updates the shared fields, but the panel is rebuilt only
                            // when at least 100 ms have passed since the last redraw, so frequent
                            // callbacks don't flood the terminal.
                            var progressReporter = new Progress<(double Percentage, double SpeedBytesPerSecond)>(p =>
                            {
                                currentPercentage = p.Percentage;
                                currentSpeed = p.SpeedBytesPerSecond;
                                currentBytes = (long)(fileSize * (p.Percentage / 100.0));

                                var now = DateTime.Now;
                                if ((now - lastUpdateTime).TotalMilliseconds >= 100)
                                {
                                    var barWidth = 30;
                                    // The bar has 30 cells. At 45%, 0.45 × 30 = 13.5 truncates to
                                    // 13 filled cells and 17 empty ones.
                                    var filledWidth = (int)((currentPercentage / 100.0) * barWidth);
                                    var emptyWidth = barWidth - filledWidth;

                                    var filledBar = new string('█', filledWidth);
                                    var emptyBar = new string('░', emptyWidth);

                                    var speedFormatted = FileHelper.FormatSpeed(currentSpeed);
                                    var uploadedFormatted = FileHelper.FormatFileSize(currentBytes);
                                    var totalFormatted = FileHelper.FormatFileSize(fileSize);
                                    var elapsedFormatted = FileHelper.FormatDuration(stopwatch.Elapsed);

                                    var statusMessage =
                                        $"[cyan]Uploading...[/]\n\n" +
                                        $"│ Progress: [green]{filledBar}[/][dim]{emptyBar}[/] {currentPercentage:F0}% [dim]({uploadedFormatted} / {totalFormatted})[/]\n" +
                                        $"│ Speed: [yellow]{speedFormatted}[/]\n" +
                                        $"│ Elapsed: [dim]{elapsedFormatted}[/]";

                                    if (isMultipart)
                                    {
                                        // The current part is estimated from overall progress, not
                                        // from real part state. With 8 parts at 45%: 0.45 × 8 =
                                        // 3.6, which truncates to 3, plus 1 gives part 4. At 100%
                                        // the formula gives 9, which Math.Min caps to 8.
                                        var currentPart = (int)((currentPercentage / 100.0) * startResponse.TotalParts.GetValueOrDefault()) + 1;
                                        var totalParts = startResponse.TotalParts.GetValueOrDefault();
                                        statusMessage += $"\n│ Part: [dim]{Math.Min(currentPart, totalParts)}/{totalParts}[/]";
                                    }

                                    // Checking IsRunning under the same lock that stops the
                                    // stopwatch means no redraw can land after the final or
                                    // failure panel is set.
                                    lock (progressLock)
                                    {
                                        if (stopwatch.IsRunning)
                                        {
                                            ctx.UpdateTarget(new Panel(new Markup(statusMessage))
                                            {
                                                Header = new PanelHeader("📤 Upload Progress", Justify.Left),
                                                Border = BoxBorder.Rounded,
                                                BorderStyle = new Style(Color.Aqua)
                                            });
                                        }
                                    }

                                    // The timestamp is updated even when the redraw was skipped
                                    // because the stopwatch had stopped, so throttling stays the
                                    // same.
                                    lastUpdateTime = now;
                                }
                            });

                            if (isMultipart)
                            {
                                uploadedParts = await apiClient.UploadMultipartAsync(
                                    filePath,
                                    startResponse.PartUrls!,
                                    appId,
                                    startResponse.AppBuildId,
                                    startResponse.UploadId ?? string.Empty,
                                    startResponse.Key ?? string.Empty,
                                    progressReporter);
                                // Same completeness rule as the redirected branch: the ETag count
                                // must equal the expected number of parts.
                                uploadSuccess = uploadedParts != null && uploadedParts.Count == startResponse.TotalParts;
                            }
                            else
                            {
                                uploadSuccess = await apiClient.UploadToPresignedUrlAsync(
                                    startResponse.UploadUrl,
                                    filePath,
                                    progressReporter);
                            }

                            // Stopping under the lock makes the stop and the check in the callback
                            // exclusive, so any callback that runs afterwards sees the stopwatch
                            // stopped and leaves the panel alone.
                            lock (progressLock)
                            {
                                stopwatch.Stop();
                            }

                            // A failed upload without an exception leaves the last progress panel
                            // on screen. The failure message is printed after the live display
                            // ends.
                            if (uploadSuccess)
                            {
                                var barWidth = 30;
                                var filledBar = new string('█', barWidth);
                                // The completed panel shows the average over the whole elapsed
                                // time, not the last instantaneous speed the reporter gave.
                                var avgSpeed = fileSize / stopwatch.Elapsed.TotalSeconds;

                                var finalMessage =
                                    $"[green]✓ Upload completed![/]\n\n" +
                                    $"│ Progress: [green]{filledBar}[/] 100% [dim]({FileHelper.FormatFileSize(fileSize)} / {FileHelper.FormatFileSize(fileSize)})[/]\n" +
                                    $"│ Speed: [yellow]{FileHelper.FormatSpeed(avgSpeed)}[/] (avg)\n" +
                                    $"│ Duration: [dim]{FileHelper.FormatDuration(stopwatch.Elapsed)}[/]";

                                if (isMultipart)
                                {
                                    finalMessage += $"\n│ Parts uploaded: [dim]{uploadedParts?.Count}/{startResponse.TotalParts}[/]";
                                }

                                ctx.UpdateTarget(new Panel(new Markup(finalMessage))
                                {
                                    Header = new PanelHeader("📤 Upload Complete", Justify.Left),
                                    Border = BoxBorder.Rounded,
                                    BorderStyle = new Style(Color.Green)
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            lock (progressLock)
                            {
                                stopwatch.Stop();
                            }
                            // The exception is caught inside the live context, so the failure
                            // panel replaces the progress panel and uploadSuccess stays false for
                            // the check below.
                            ctx.UpdateTarget(new Panel(new Markup($"[red]✗ Upload failed: {ex.Message.EscapeMarkup()}[/]"))
                            {
                                Header = new PanelHeader("❌ Upload Failed", Justify.Left),
                                Border = BoxBorder.Rounded,
                                BorderStyle = new Style(Color.Red)
                            });
                        }
                    });
            }

            AnsiConsole.WriteLine();

            // This single check covers both display modes and every upload failure, whether
            // returned or thrown.
            if (!uploadSuccess)
            {
                AnsiConsole.MarkupLine($"[red]✗[/] Upload to cloud storage failed");
                AnsiConsole.WriteLine();
                AnsiConsole.MarkupLine($"[dim]📄 Log file:[/] {Logger.GetLogFilePath()}");
                return 1;
            }

            // Notify backend that file is ready (always, to trigger backend processing)
            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine($"[cyan]Step 3/3:[/] Notifying backend for processing...");

            try
            {
                // The ready notification is sent for both upload kinds. For multipart, the
                // collected ETags let the backend finish the upload; on the direct path,
                // uploadedParts is still null.
                var notifyResponse = await apiClient.NotifyFileReadyAsync(
                    startResponse.AppBuildId,
                    startResponse.Key ?? string.Empty,
                    startResponse.UploadId,
                    uploadedParts);

                // Error messages are joined with commas and escaped before being shown. A failure
                // here returns 1 even though the bytes were already stored.
                if (!notifyResponse.IsSuccess || notifyResponse.Result == null)
                {
                    var friendlyErrors = string.Join(", ", notifyResponse.ErrorMessages);
                    AnsiConsole.MarkupLine($"[red]✗[/] Failed to notify backend: {friendlyErrors.EscapeMarkup()}");
                    return 1;
                }

                AnsiConsole.MarkupLine($"[green]✓[/] Backend notified successfully");
            }
            catch (Exception ex)
            {
                AnsiConsole.MarkupLine($"[red]✗[/] Error notifying backend: {ex.Message.EscapeMarkup()}");
                return 1;
            }

            // Save last uploaded file
            ConfigService.SaveLastUploadedFile(appId, filePath);

            // The last uploaded file is saved only after the notification succeeds, so failed or
            // abandoned uploads are not recorded.
            AnsiConsole.WriteLine();
            var successPanel = new Panel(new Markup(
                $"[green]🎉 Build uploaded successfully![/]\n\n" +
                $"[cyan]Build ID:[/] #{startResponse.AppBuildId}\n" +
                $"[cyan]Status:[/] Processing\n" +
                $"[cyan]File:[/] {fileName.EscapeMarkup()}\n\n" +
                $"[dim]The build is now being processed. This may take several minutes.[/]"))
            {
                Border = BoxBorder.Double,
                BorderStyle = new Style(Color.Green)
            };
            AnsiConsole.Write(successPanel);

            if (autoStatus)
            {
                AnsiConsole.WriteLine();
                // The fixed two-second pause comes before the status check. The status command's
                // return value is ignored, so this method still returns 0.
                await Task.Delay(2000);
                await StatusCommand.ExecuteAsync(startResponse.AppBuildId, true, false);
            }

            return 0;
        }
        catch (Exception ex)
        {
            // This catch covers everything not handled above, including errors from config, panel
            // rendering and the status command.
            var escapedMessage = ex.Message.EscapeMarkup();
            AnsiConsole.MarkupLine($"[red]Error:[/] {escapedMessage}");
            return 1;
        }
    }

    /// <summary>
    /// The limit error code is matched case-insensitively and gets a fixed message that includes
    /// the local limit only when one is set. Any other code falls back to the server messages
    /// joined with commas, or to a fixed retry text when there are none. Server text is escaped
    /// because callers insert the result into markup.
    /// </summary>
    private static string GetFriendlyStartUploadError(string? errorCode, int maxFileCountLimit, IReadOnlyCollection<string> errorMessages)
    {
        if (string.Equals(errorCode, "FILE_COUNT_LIMIT_EXCEEDED", StringComparison.OrdinalIgnoreCase))
        {
            return maxFileCountLimit > 0
                ? $"This build exceeds the maximum allowed file count ({maxFileCountLimit:N0}). Reduce the number of files and try again."
                : "This build exceeds the maximum allowed file count. Reduce the number of files and try again.";
        }

        var fallbackError = errorMessages.Count > 0
            ? string.Join(", ", errorMessages).EscapeMarkup()
            : "No fue posible solicitar la URL de subida. Intenta nuevamente.";

        return $"Failed to request the upload URL: {fallbackError}";
    }

    /// <summary>
    /// The out value is set to an empty response before any return, so it is non-null even when the
    /// method returns false. The JSON is taken from the first brace to the end of the message. Text
    /// after the object makes deserialization throw, which is caught and returned as false.
    /// </summary>
    private static bool TryParseStartUploadError(string message, out IxteRia.Models.ApiResponse<StartUploadResponse>? apiResponse)
    {
        apiResponse = new IxteRia.Models.ApiResponse<StartUploadResponse>();
        var jsonStartIndex = message.IndexOf('{');
        if (jsonStartIndex < 0)
            return false;

        var jsonPayload = message.Substring(jsonStartIndex);
        try
        {
            var parsed = System.Text.Json.JsonSerializer.Deserialize<IxteRia.Models.ApiResponse<StartUploadResponse>>(jsonPayload);
            if (parsed == null)
                return false;

            apiResponse = parsed;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Compares the new build's uncompressed size with the newest non-merge build from the
    /// merge-candidate list. When it is under half that size, a warning panel suggests a merge
    /// build. For example, 400,000,000 against 1,000,000,000 gives a ratio of 0.4, shown as "40%".
    /// Any failure, including network errors, skips the check silently.
    /// </summary>
    private static async Task WarnIfSuspiciouslySmallBuildAsync(ApiClient apiClient, long appId, long currentUncompressedSize, bool yes = false)
    {
        try
        {
            var response = await apiClient.GetMergeCandidatesAsync(appId);
            if (!response.IsSuccess || response.Result == null)
                return;

            var lastFullBuild = response.Result.Builds
                .Where(b => !b.IsMergeBuild)
                .OrderByDescending(b => b.CreatedAt)
                .FirstOrDefault();

            // A missing full build or a non-positive size ends the check here, which also keeps
            // the ratio from dividing by zero.
            if (lastFullBuild == null || lastFullBuild.FileSizeInBytes <= 0)
                return;

            var ratio = (double)currentUncompressedSize / lastFullBuild.FileSizeInBytes;
            if (ratio < 0.5)
            {
                var lastSizeFormatted = FileHelper.FormatFileSize(lastFullBuild.FileSizeInBytes);
                var currentSizeFormatted = FileHelper.FormatFileSize(currentUncompressedSize);
                var ratioPercent = (ratio * 100).ToString("F0");

                var warningMessage =
                    $"[yellow]This build ({currentSizeFormatted}) is only {ratioPercent}% the size of your last full build ({lastSizeFormatted}, Build #{lastFullBuild.AppBuildId}).[/]\n\n" +
                    $"[dim]If you only intended to upload changed or new files, you may want to use [teal]merge build[/] instead.[/]\n" +
                    $"[dim]Merge builds merge your changes into an existing build, keeping files you didn't include.[/]";

                var panel = new Panel(new Markup(warningMessage))
                {
                    Header = new PanelHeader("⚠️  Small Build Detected", Justify.Left),
                    Border = BoxBorder.Rounded,
                    BorderStyle = new Style(Color.Yellow)
                };

                AnsiConsole.Write(panel);
                AnsiConsole.WriteLine();

                // With yes set, the warning is still shown but no question is asked, and the
                // upload goes on.
                if (!yes)
                {
                    // The default answer is yes, so pressing Enter continues the upload.
                    var continueUpload = AnsiConsole.Confirm("[yellow]Do you want to continue creating a new full build?[/]", true);
                    if (!continueUpload)
                    {
                        AnsiConsole.MarkupLine("[dim]Upload cancelled. Re-run the upload with the [teal]--baseline[/] option or select 'Merge build' in interactive mode.[/]");
                        // Declining ends the whole process with exit code 0 right here, before any
                        // upload starts, instead of returning to ExecuteAsync.
                        Environment.Exit(0);
                    }
                }

                AnsiConsole.WriteLine();
            }
        }
        catch
        {
            // Skip check silently if anything fails, not a critical error
        }
    }
}
