/*
 * Uploads a DLC build file in three steps: it asks the API for a presigned upload URL and a new
 * build ID, sends the file straight to that URL while showing progress, then tells the backend the
 * file is ready. Before that it checks authentication, validates the file and, for .zip files,
 * reads the uncompressed size and entry count. Both values are passed to the start call and to the
 * notify call. A baseline build ID together with removed paths makes the upload a merge build. A
 * failure at any step prints an error and returns 1, and with autoStatus a successful upload hands
 * off to DlcStatusCommand's watch mode.
 */
using IxteRia.Models;
using IxteRia.Services;
using IxteRia.Utils;
using Spectre.Console;

namespace IxteRia.Commands;

/// <summary>
/// Command to upload a new DLC build with full progress reporting.
/// </summary>
public static class DlcUploadCommand
{
    /// <summary>
    /// Returns a process exit code: 0 once all three steps succeed, otherwise 1. buildNotes,
    /// baselineBuildId and removedPaths are optional and are forwarded to the start request.
    /// </summary>
    public static async Task<int> ExecuteAsync(long dlcId, string filePath, string? buildNotes = null, bool autoStatus = true, long? baselineBuildId = null, List<string>? removedPaths = null, bool yes = false)
    {
        try
        {
           if (!ConfigService.IsAuthenticated())
           {
               AnsiConsole.MarkupLine("[red]✗[/] Not authenticated. Please run [cyan]login[/] first.");
               return 1;
           }

           var config = ConfigService.Load();

           // Validation happens before reading the name or size, so those helpers only see a file
           // that passed ValidateFile.
           var (isValid, errorMessage) = FileHelper.ValidateFile(filePath);
           if (!isValid)
           {
               AnsiConsole.MarkupLine($"[red]✗[/] {errorMessage?.EscapeMarkup()}");
               return 1;
           }

           var fileName = FileHelper.GetFileName(filePath);
           var fileSize = FileHelper.GetFileSize(filePath);
           
           // Calculate uncompressed size for ZIP files
           long? uncompressedSize = null;
           int? fileCount = null;

           // The extension check ignores case. A metadata failure only prints a warning and the
           // upload goes on. If the size read succeeds but the count read throws, uncompressedSize
           // stays set while fileCount stays null.
           if (filePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
           {
               try
               {
                   AnsiConsole.MarkupLine($"[dim]Reading ZIP metadata...[/]");
                   uncompressedSize = FileHelper.GetUncompressedSize(filePath);
                   fileCount = FileHelper.GetFileCount(filePath);
                   AnsiConsole.MarkupLine($"[green]✓[/] Files: {fileCount:N0}, Uncompressed size: {FileHelper.FormatFileSize(uncompressedSize.Value)}");
               }
               catch (Exception ex)
               {
                   var escapedMessage = ex.Message.EscapeMarkup();
                   AnsiConsole.MarkupLine($"[yellow]⚠[/] Warning: Could not read ZIP metadata: {escapedMessage}");
               }
           }

           var apiClient = new ApiClient(config.ApiUrl);
           apiClient.SetAuthToken(config.Token);

           // Display upload info
           // Escape markup in strings to prevent Spectre.Console from interpreting [ ] as markup tags
           var escapedFileName = fileName.EscapeMarkup();
           // When there are no notes, the dim "None" markup is inserted unescaped so it renders as
           // styling. Real notes are escaped.
           var escapedBuildNotes = buildNotes?.EscapeMarkup() ?? "[dim]None[/]";
           // Note: We don't have dlcName here, so we'll just show DLC ID
           var dlcName = $"DLC #{dlcId}";
           var uploadInfo = $"[cyan]DLC:[/] {dlcName}\n" +
                            $"[cyan]File:[/] {escapedFileName}\n" +
                            $"[cyan]Compressed Size:[/] {FileHelper.FormatFileSize(fileSize)}\n";
           
           // Uncompressed size and file count lines appear only when the ZIP metadata was read.
           if (uncompressedSize.HasValue)
           {
               uploadInfo += $"[cyan]Uncompressed Size:[/] {FileHelper.FormatFileSize(uncompressedSize.Value)}\n";
           }
           
           if (fileCount.HasValue)
           {
               uploadInfo += $"[cyan]Files:[/] {fileCount.Value:N0}\n";
           }
           
           uploadInfo += $"[cyan]Notes:[/] {escapedBuildNotes}";
           
           // Add merge build info if present
           if (baselineBuildId.HasValue)
           {
               uploadInfo += $"\n[cyan]Merge Build:[/] [teal]Yes[/] (Baseline: #{baselineBuildId.Value})";
               // Removed paths are listed in the panel only in merge mode, but the list is passed
               // to StartDlcUploadAsync whether or not a baseline is set.
               if (removedPaths != null && removedPaths.Count > 0)
               {
                   uploadInfo += $"\n[cyan]Removed Paths:[/] {removedPaths.Count} path(s)";
               }
           }

            var infoPanel = new Panel(new Markup(uploadInfo))
            {
                Header = new PanelHeader("🚀 Upload DLC Build"),
                Border = BoxBorder.Rounded
            };
           AnsiConsole.Write(infoPanel);
           AnsiConsole.WriteLine();

            // Step 1: Get Upload URL
            AnsiConsole.MarkupLine("[cyan]Step 1/3:[/] Requesting upload URL...");

            // Declared outside the try so steps 2 and 3 can use it; every path inside either
            // assigns it or returns.
            DlcStartUploadResponse? startResponse;
            try
            {
                // The optional values go through as null when absent: ZIP metadata for non-ZIP or
                // unreadable files, and merge data when not merging.
                var startResult = await apiClient.StartDlcUploadAsync(
                    dlcId,
                    fileName,
                    fileSize,
                    buildNotes,
                    uncompressedSize, // Send uncompressed size if available
                    fileCount,         // Send file count if available
                    baselineBuildId,   // Send baseline build ID if provided (merge mode)
                    removedPaths       // Send removed paths if provided (merge mode)
               );

               if (!startResult.IsSuccess || startResult.Result == null)
               {
                   // If the server gives no error text, a generic message is used so the line is
                   // never empty.
                   var errorMsg = startResult.ErrorMessages.Count > 0
                       ? string.Join(", ", startResult.ErrorMessages)
                       : "Failed to request upload URL.";
                   AnsiConsole.MarkupLine($"[red]✗[/] {errorMsg.EscapeMarkup()}");
                   return 1;
               }

                startResponse = startResult.Result;
               // The build ID and key from this response are what steps 3 and the status watch
               // rely on.
               AnsiConsole.MarkupLine($"[green]✓[/] Upload URL obtained (DLC Build ID: #{startResponse.DlcBuildId})");
            }
            catch (Exception ex)
            {
                AnsiConsole.MarkupLine($"[red]✗[/] Error requesting upload URL: {ex.Message.EscapeMarkup()}");
                return 1;
            }

            AnsiConsole.WriteLine();

            // Step 2: Upload to presigned URL
            AnsiConsole.MarkupLine("[cyan]Step 2/3:[/] Uploading directly to cloud storage (R2)...");
            
            // Track upload status
            bool uploadSuccess = false;
            
            // Use a timer to track elapsed time during upload
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            // These locals are captured by the progress callbacks and hold the latest reported
            // percentage, speed and estimated bytes.
            double currentPercentage = 0;
            double currentSpeed = 0;
            long currentBytes = 0;
            DateTime lastUpdateTime = DateTime.Now;
            // Progress callbacks run on the thread pool, so a late one could draw over the final
            // panel; the lock and the stopped stopwatch keep it off.
            var progressLock = new object();
            
            // If console is redirected (e.g., piped to file or RDP terminal issues), use simple progress
            if (Console.IsOutputRedirected)
            {
                // With redirected output there is no live display; the callback only records
                // values and nothing is drawn until the upload ends.
                try
                {
                    var progress = new Progress<(double percentage, double speed)>(p =>
                    {
                        currentPercentage = p.percentage;
                        // Bytes are estimated from the percentage rather than reported: a 200 MB
                        // file at 37.5% gives 75 MB.
                        currentBytes = (long)(fileSize * (p.percentage / 100.0));
                        currentSpeed = p.speed;
                    });
                    
                    // No cancellation token is passed, so the upload cannot be cancelled from
                    // here.
                    uploadSuccess = await apiClient.UploadToPresignedUrlAsync(
                        startResponse.UploadUrl,
                        filePath,
                        progress,
                        CancellationToken.None
                    );
                    stopwatch.Stop();
                    
                    if (uploadSuccess)
                    {
                        // The 0.001-second floor keeps the average speed finite when the elapsed
                        // time rounds to zero.
                        var avgSpeed = fileSize / Math.Max(stopwatch.Elapsed.TotalSeconds, 0.001);
                        AnsiConsole.MarkupLine($"[green]✓[/] Upload completed in {FileHelper.FormatDuration(stopwatch.Elapsed)} at {FileHelper.FormatSpeed(avgSpeed)}");
                    }
                }
                catch (Exception ex)
                {
                    // An exception leaves uploadSuccess false, so the check after the upload
                    // reports failure and returns 1.
                    stopwatch.Stop();
                    AnsiConsole.MarkupLine($"[red]✗[/] Upload failed: {ex.Message.EscapeMarkup()}");
                }
            }
            // Normal console: use Spectre.Console Live display
            else
            {
                // The live region starts with a placeholder panel that the progress callback
                // replaces once the upload reports progress.
                await AnsiConsole.Live(new Panel("Initializing upload..."))
                    .StartAsync(async ctx =>
                    {
                        try
                        {
                            var progress = new Progress<(double percentage, double speed)>(p =>
                            {
                                currentPercentage = p.percentage;
                                currentSpeed = p.speed;
                                currentBytes = (long)(fileSize * (p.percentage / 100.0));
                                
                                // Throttle updates to every 100ms for smooth animation
                                if ((DateTime.Now - lastUpdateTime).TotalMilliseconds >= 100)
                                {
                                    // Build smooth progress bar
                                    var barWidth = 30;
                                    // For example, 62.7% gives (int)(18.81) = 18 filled cells and
                                    // 12 empty ones out of 30.
                                    var filled = (int)((currentPercentage / 100.0) * barWidth);
                                    var empty = barWidth - filled;
                                    var filledBar = new string('█', filled);
                                    var emptyBar = new string('░', empty);
                                    
                                    var progressContent = $"[cyan]Uploading DLC build...[/]\n\n" +
                                                         $"│ Progress: [green]{filledBar}[/][dim]{emptyBar}[/] {currentPercentage:F0}% [dim]({FileHelper.FormatFileSize(currentBytes)} / {FileHelper.FormatFileSize(fileSize)})[/]\n" +
                                                         $"│ Speed: [yellow]{FileHelper.FormatSpeed(currentSpeed)}[/]\n" +
                                                         $"│ Elapsed: [dim]{FileHelper.FormatDuration(stopwatch.Elapsed)}[/]";
                                    
                                    var panel = new Panel(new Markup(progressContent))
                                    {
                                        Header = new PanelHeader("📤 DLC Upload Progress"),
                                        Border = BoxBorder.Rounded,
                                        BorderStyle = new Style(Color.Aqua)
                                    };
                                    // The running check is made under the same lock that stops the
                                    // stopwatch, so once the upload finishes no progress panel can
                                    // replace the final or error panel.
                                    lock (progressLock)
                                    {
                                        if (stopwatch.IsRunning)
                                        {
                                            ctx.UpdateTarget(panel);
                                        }
                                    }
                                    // The timestamp moves only after a redraw, so updates within
                                    // 100 ms of the last one are dropped, though the values are
                                    // still recorded.
                                    lastUpdateTime = DateTime.Now;
                                }
                            });

                            uploadSuccess = await apiClient.UploadToPresignedUrlAsync(
                                startResponse.UploadUrl,
                                filePath,
                                progress,
                                CancellationToken.None
                            );
                            // Stopping under the lock is what shuts out any late progress
                            // callback.
                            lock (progressLock)
                            {
                                stopwatch.Stop();
                            }
                            
                            if (uploadSuccess)
                            {
                                // Final update with completion message
                                var completeBar = new string('█', 30);
                                // The average is bytes per second over the whole upload: 100 MB in
                                // 20 seconds gives 5 MB/s.
                                var avgSpeed = fileSize / stopwatch.Elapsed.TotalSeconds;
                                var finalContent = $"[green]✓ Upload completed![/]\n\n" +
                                                 $"│ Progress: [green]{completeBar}[/] 100% [dim]({FileHelper.FormatFileSize(fileSize)} / {FileHelper.FormatFileSize(fileSize)})[/]\n" +
                                                 $"│ Speed: [yellow]{FileHelper.FormatSpeed(avgSpeed)}[/] (avg)\n" +
                                                 $"│ Duration: [dim]{FileHelper.FormatDuration(stopwatch.Elapsed)}[/]";
                                
                                var finalPanel = new Panel(new Markup(finalContent))
                                {
                                    Header = new PanelHeader("📤 DLC Upload Complete"),
                                    Border = BoxBorder.Rounded,
                                    BorderStyle = new Style(Color.Green)
                                };
                                // When the upload returns false without throwing, no final panel
                                // is drawn; the last progress panel stays and the failure message
                                // after the live display reports it.
                                ctx.UpdateTarget(finalPanel);
                            }
                        }
                        catch (Exception ex)
                        {
                            lock (progressLock)
                            {
                                stopwatch.Stop();
                            }
                            // The exception text is escaped because it sits inside red markup.
                            var errorPanel = new Panel(new Markup($"[red]✗ Upload failed: {ex.Message.EscapeMarkup()}[/]"))
                            {
                                Header = new PanelHeader("❌ Upload Failed"),
                                Border = BoxBorder.Rounded,
                                BorderStyle = new Style(Color.Red)
                            };
                            ctx.UpdateTarget(errorPanel);
                        }
                    });
            }
            
            AnsiConsole.WriteLine();

            // Both display paths end here, and only uploadSuccess decides whether step 3 runs.
            if (!uploadSuccess)
            {
                AnsiConsole.MarkupLine("[red]✗[/] Upload to cloud storage failed");
                AnsiConsole.WriteLine();
                // The log file path is printed so the failed upload can be looked into.
                AnsiConsole.MarkupLine($"[dim]📄 Log file:[/] {Logger.GetLogFilePath()}");
                return 1;
            }

            // Step 3: Notify backend
            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine("[cyan]Step 3/3:[/] Notifying backend for processing...");

            try
            {
                // The notify call reuses the build ID and storage key from step 1 plus the same
                // ZIP metadata sent at the start.
                var notifyResult = await apiClient.NotifyDlcFileReadyAsync(
                    startResponse.DlcBuildId,
                    startResponse.Key,
                    uncompressedSize,
                    fileCount  // Send file count to backend
                );

                // A success flag with a null result is still treated as a failure.
                if (!notifyResult.IsSuccess || notifyResult.Result == null)
                {
                    var errorMsg = string.Join(", ", notifyResult.ErrorMessages);
                    AnsiConsole.MarkupLine($"[red]✗[/] Failed to notify backend: {errorMsg.EscapeMarkup()}");
                    return 1;
                }

                AnsiConsole.MarkupLine("[green]✓[/] Backend notified successfully");
            }
            catch (Exception ex)
            {
                AnsiConsole.MarkupLine($"[red]✗[/] Error notifying backend: {ex.Message.EscapeMarkup()}");
                return 1;
            }

            AnsiConsole.WriteLine();

            // Success summary
            var successPanel = new Panel(new Markup($"[green]🎉 DLC build uploaded successfully![/]\n\n" +
                                                   $"[cyan]DLC Build ID:[/] #{startResponse.DlcBuildId}\n" +
                                                   $"[cyan]Status:[/] Processing\n" +
                                                   $"[cyan]File:[/] {escapedFileName}\n\n" +
                                                   $"[dim]The DLC build is now being processed. This may take several minutes.[/]"))
            {
                Border = BoxBorder.Double,
                BorderStyle = new Style(Color.Green)
            };
            // The status is shown as Processing because step 3 only hands the file over; the final
            // outcome comes later.
            AnsiConsole.Write(successPanel);

            // Auto-check status
            if (autoStatus)
            {
                AnsiConsole.WriteLine();
                // Waits two seconds before the first status fetch.
                await Task.Delay(2000);
                // The watch's exit code is discarded, so this method still returns 0 even if the
                // build later fails.
                await DlcStatusCommand.ExecuteAsync(startResponse.DlcBuildId, watch: true);
            }

            return 0;
        }
        catch (Exception ex)
        {
            // Catches anything outside the step-level handlers, such as config or ZIP validation
            // errors, and returns 1.
            var message = ex.Message.EscapeMarkup();
            AnsiConsole.MarkupLine($"[red]Error:[/] {message}");
            return 1;
        }
    }
}
