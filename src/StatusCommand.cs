/*
 * Shows a build's status either once or by polling. ExecuteAsync checks authentication and then
 * branches: with watch set, WatchStatusAsync polls every 5 seconds until a terminal status;
 * otherwise a single fetch is printed as indented JSON or as a panel. DisplayBuildStatus draws the
 * panel for both paths, using GetStatusColor for the border and GetCompressionRatio for the size
 * line. The interactive paths wait for a key press unless input is redirected.
 */
using IxteRia.Models;
using IxteRia.Services;
using IxteRia.Utils;
using Spectre.Console;
using System.Text.Json;

namespace IxteRia.Commands;

/// <summary>
/// Command to check the status of a build job with auto-refresh
/// </summary>
public static class StatusCommand
{
    /// <summary>
    /// A single check returns 0 or 1. Watch mode returns 0 only when the build ends as Completed.
    /// </summary>
    public static async Task<int> ExecuteAsync(long appBuildId, bool watch = false, bool jsonOutput = false)
    {
        try
        {
            if (!ConfigService.IsAuthenticated())
            {
                AnsiConsole.MarkupLine("[red]✗[/] Not authenticated. Please run [cyan]login[/] first.");
                return 1;
            }

            var config = ConfigService.Load();
            var apiClient = new ApiClient(config.ApiUrl);
            apiClient.SetAuthToken(config.Token!);

            if (watch)
            {
                // jsonOutput has no effect in watch mode.
                return await WatchStatusAsync(apiClient, appBuildId);
            }
            
            // Single status check - no spinner, direct fetch
            var response = await apiClient.GetBuildStatusAsync(appBuildId);

            if (!response.IsSuccess || response.Result == null)
            {
                var errorMessage = string.Join(", ", response.ErrorMessages).EscapeMarkup();
                AnsiConsole.MarkupLine($"[red]✗[/] Failed to get build status: {errorMessage}");
                return 1;
            }
            
            var result = response.Result;

            // Display JSON output
            if (jsonOutput)
            {
                // JSON is written with plain Console.WriteLine, and the method returns without the
                // key-press pause, so the output can be piped.
                Console.WriteLine(JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }));
                return 0;
            }

            // Display formatted status
            DisplayBuildStatus(result);
            
            // Wait for user to press any key before returning to menu
            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine("[dim]Press any key to continue...[/]");
            // Console.ReadKey throws when input is redirected, so the pause is skipped in that
            // case.
            if (!Console.IsInputRedirected)
            {
                Console.ReadKey(true);
            }

            return 0;
        }
        catch (Exception ex)
        {
            var escapedMessage = ex.Message.EscapeMarkup();
            AnsiConsole.MarkupLine($"[red]Error:[/] {escapedMessage}");
            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine("[dim]Press any key to continue...[/]");
            // In the error path, the pause is skipped in JSON mode as well as when input is
            // redirected.
            if (!jsonOutput && !Console.IsInputRedirected)
            {
                Console.ReadKey(true);
            }
            return 1;
        }
    }

    private static async Task<int> WatchStatusAsync(ApiClient apiClient, long appBuildId)
    {
        // Polling stops only on these exact strings. Any other status, including ones unknown to
        // this code, keeps the loop going.
        var completedStates = new[] { "Completed", "Failed", "Cancelled" };

        // Show initial message
        AnsiConsole.MarkupLine($"[cyan]Watching build #{appBuildId}...[/]");
        AnsiConsole.MarkupLine("[dim]Press Ctrl+C to stop watching[/]");
        AnsiConsole.WriteLine();

        // The loop has no attempt limit. It ends only by returning on a terminal status or when
        // the user presses Ctrl+C; unsuccessful responses and exceptions both wait 5 seconds and
        // try again.
        while (true)
        {
            try
            {
                var response = await apiClient.GetBuildStatusAsync(appBuildId);

                if (!response.IsSuccess || response.Result == null)
                {
                    AnsiConsole.MarkupLine("[yellow]⚠[/] Failed to fetch status, retrying...");
                    await Task.Delay(5000); // Poll every 5 seconds
                    continue;
                }

                // The screen is cleared only after a successful fetch, so warning lines from
                // failed polls stay visible until the next success.
                var result = response.Result;

                // Clear console and redraw for continuous update
                Console.Clear();

                // Redraw header
                AnsiConsole.MarkupLine($"[cyan]Watching build #{appBuildId}...[/]");
                // The header is printed again because Console.Clear erased the first one.
                AnsiConsole.MarkupLine("[dim]Press Ctrl+C to stop watching[/]");
                AnsiConsole.WriteLine();

                DisplayBuildStatus(result);

                // Check if build is completed
                if (completedStates.Contains(result.Status))
                {
                    AnsiConsole.WriteLine();

                    if (result.Status == "Completed")
                    {
                        AnsiConsole.MarkupLine("[green]✓ Build completed successfully![/]");
                    }
                    else if (result.Status == "Failed")
                    {
                        AnsiConsole.MarkupLine("[red]✗ Build failed[/]");
                        if (!string.IsNullOrEmpty(result.ErrorMessage))
                        {
                            var errorMessage = result.ErrorMessage.EscapeMarkup();
                            AnsiConsole.MarkupLine($"[red]Error:[/] {errorMessage}");
                        }
                    }
                    else
                    {
                        AnsiConsole.MarkupLine("[yellow]⚠ Build cancelled[/]");
                    }

                    // Wait for user to press any key before returning to menu
                    AnsiConsole.WriteLine();
                    AnsiConsole.MarkupLine("[dim]Press any key to continue...[/]");
                    if (!Console.IsInputRedirected)
                    {
                        Console.ReadKey(true);
                    }

                    // Completed gives 0; Failed and Cancelled give 1.
                    return result.Status == "Completed" ? 0 : 1;
                }

                // Wait before next poll
                await Task.Delay(5000);
            }
            catch (Exception ex)
            {
                var escapedMessage = ex.Message.EscapeMarkup();
                AnsiConsole.MarkupLine($"[red]Error:[/] {escapedMessage}");
                AnsiConsole.MarkupLine("[dim]Retrying in 5 seconds...[/]");
                await Task.Delay(5000);
            }
        }
    }

    private static void DisplayBuildStatus(BuildStatusResponse result)
    {
        // Colours the status text: green, red or yellow for the terminal states, and cyan for
        // every other status.
        var statusColor = result.Status switch
        {
            "Completed" => "green",
            "Failed" => "red",
            "Cancelled" => "yellow",
            _ => "cyan"
        };

        // Any status not listed, such as UnzippingPreviousBuild, falls back to the hourglass used
        // for Pending and Enqueued.
        var statusIcon = result.Status switch
        {
            "Completed" => "✓",
            "Failed" => "✗",
            "Cancelled" => "⚠",
            "Pending" => "⏳",
            "GeneratingPresignedUrl" => "🔗",
            "DeployingPatch" => "📤",
            "MergingWithBaseline" => "🔀",
            "Enqueued" => "⏳",
            "DownloadingBuild" => "⬇️",
            "UnzippingBuild" => "📦",
            "CreatingPatch" => "🔨",
            _ => "⏳"
        };

        var statusText = $"[{statusColor}]{statusIcon} {result.Status}[/]";

        // Add progress bar if stage progress is available
        var progressBar = "";
        // A bar appears only when StageProgress and StageTotalBytes are both above zero, so a
        // stage at 0% shows no bar. StageProgress is read as a percentage.
        if (result.StageProgress > 0 && result.StageTotalBytes > 0)
        {
            const int barWidth = 30;
            // The cast truncates: 45% gives 45 / 100 × 30 = 13.5, so 13 filled cells and 17 empty
            // ones, while 100% fills all 30.
            var filledWidth = (int)(result.StageProgress / 100.0 * barWidth);
            var emptyWidth = barWidth - filledWidth;
            var progressBarFilled = new string('█', filledWidth);
            var progressBarEmpty = new string('░', emptyWidth);

            progressBar = $"\n[cyan]Progress:[/] [{statusColor}]{progressBarFilled}[/][dim]{progressBarEmpty}[/] {result.StageProgress}%";

            // The processed/total pair is appended only when StageProcessedBytes is above zero.
            if (result.StageProcessedBytes > 0)
            {
                // Only show byte counts for stages that clearly measure bytes
                // (Unzipping and Creating Patch use file counts, not bytes)
                switch (result.Status)
                {
                    // For these three statuses, the byte fields are printed as raw N0 counts
                    // labelled "files". Every other status formats them as sizes through
                    // FileHelper.FormatFileSize.
                    case "UnzippingBuild":
                    case "UnzippingPreviousBuild":
                    case "CreatingPatch":
                        progressBar += $" [dim]({result.StageProcessedBytes.ToString("N0")} / {result.StageTotalBytes.ToString("N0")} files)[/]";
                        break;

                    default:
                        progressBar += $" [dim]({FileHelper.FormatFileSize(result.StageProcessedBytes)} / {FileHelper.FormatFileSize(result.StageTotalBytes)})[/]";
                        break;
                }
            }
        }

        // Use compressed size if available, otherwise fallback to file size
        var displaySize = result.CompressedFileSize > 0 ? result.CompressedFileSize : result.FileSize;
        // Uses the same test as the line above, so the label always matches the size chosen.
        var sizeLabel = result.CompressedFileSize > 0 ? "Compressed Size" : "File Size";

        var fileName = result.FileName.EscapeMarkup();
        var buildNotes = result.BuildNotes?.EscapeMarkup() ?? "";
        // If neither size is above zero, the size row reads "Calculating...". The compression
        // percentage appears only when both sizes are positive and different; for example, 200 MB
        // compressed to 50 MB shows "75% compression". Dates are shown in local time, and
        // durations only when they are above zero seconds.
        var errorMessage = result.ErrorMessage?.EscapeMarkup() ?? "";

        // Compression details might not be available yet for in-progress builds
        AnsiConsole.Write(
            new Panel(
                new Markup(
                    $"[cyan]Build ID:[/] #{result.AppBuildId}\n" +
                    $"[cyan]App ID:[/] {result.AppId}\n" +
                    $"[cyan]Status:[/] {statusText}" + progressBar + "\n" +
                    $"[cyan]File:[/] {fileName}\n" +
                    (displaySize > 0 ? 
                        $"[cyan]{sizeLabel}:[/] {FileHelper.FormatFileSize(displaySize)}" +
                        (result.CompressedFileSize > 0 && result.FileSize > 0 && result.FileSize != result.CompressedFileSize ? 
                            $" [dim]({GetCompressionRatio(result.FileSize, result.CompressedFileSize)}% compression)[/]\n" : "\n") 
                        : "[cyan]Size:[/] [dim]Calculating...[/]\n") +
                    $"[cyan]Created:[/] {result.CreatedAt.ToLocalTime():yyyy-MM-dd HH:mm:ss}\n" +
                    (result.UpdatedDate.HasValue ? $"[cyan]Updated:[/] {result.UpdatedDate.Value.ToLocalTime():yyyy-MM-dd HH:mm:ss}\n" : "") +
                    (result.UploadBuildZIPDuration.HasValue && result.UploadBuildZIPDuration.Value.TotalSeconds > 0 ? 
                        $"[cyan]Upload Duration:[/] {FileHelper.FormatDuration(result.UploadBuildZIPDuration.Value)}\n" : "") +
                    (result.TotalDuration.HasValue && result.TotalDuration.Value.TotalSeconds > 0 ? 
                        $"[cyan]Total Duration:[/] {FileHelper.FormatDuration(result.TotalDuration.Value)}\n" : "") +
                    (!string.IsNullOrEmpty(result.BuildNotes) ? $"[cyan]Notes:[/] {buildNotes}\n" : "") +
                    (!string.IsNullOrEmpty(result.ErrorMessage) ? $"[red]Error:[/] {errorMessage}\n" : "")
                )
            )
            .Header("📊 Build Status", Justify.Left)
            .Border(BoxBorder.Rounded)
            .BorderStyle(new Style(GetStatusColor(result.Status))));

        // Add hint about refreshing for in-progress builds
        if (!new[] { "Completed", "Failed", "Cancelled" }.Contains(result.Status))
        {
            // This hint is printed for any status outside Completed, Failed and Cancelled, in both
            // single-check and watch mode.
            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine("[dim]Build is still processing. This may take several minutes.[/]");
            AnsiConsole.MarkupLine("[dim]Progress will be updated automatically every 5 seconds. Press Ctrl+C to stop watching.[/]");
        }
    }

    /// <summary>
    /// Gives the panel border the same colours as the status text, except that the fallback is Aqua
    /// rather than the markup name "cyan".
    /// </summary>
    private static Color GetStatusColor(string status)
    {
        return status switch
        {
            "Completed" => Color.Green,
            "Failed" => Color.Red,
            "Cancelled" => Color.Yellow,
            _ => Color.Aqua
        };
    }

    private static int GetCompressionRatio(long original, long compressed)
    {
        if (original == 0) return 0;
        // Gives the percentage of space saved, truncated toward zero: 1000 shrunk to 250 gives (1
        // − 0.25) × 100 = 75. A compressed size larger than the original gives a negative value,
        // and an original size of 0 gives 0 through the guard above.
        return (int)((1.0 - ((double)compressed / original)) * 100);
    }
}
