/*
 * Fetches the status of one DLC build from the API and shows it either as indented JSON or as a
 * colored Spectre.Console panel. With watch set, it instead polls every five seconds until the
 * build reaches a terminal state. ExecuteAsync checks authentication, builds an ApiClient from the
 * saved config and then takes the single-fetch path or WatchStatusAsync. Both paths draw through
 * DisplayDlcBuildStatus, which maps the status string to colors and icons. The terminal set
 * "Completed", "Failed", "Cancelled" is written out separately in WatchStatusAsync and in
 * DisplayDlcBuildStatus, so the two copies must be kept in step.
 */
using IxteRia.Models;
using IxteRia.Services;
using IxteRia.Utils;
using Spectre.Console;

namespace IxteRia.Commands;

/// <summary>
/// Command to check DLC build status.
/// </summary>
public static class DlcStatusCommand
{
    /// <summary>
    /// Returns a process exit code: 0 after a successful fetch, 1 on missing login, API failure or
    /// exception.
    /// </summary>
    public static async Task<int> ExecuteAsync(long dlcBuildId, bool watch = false, bool jsonOutput = false)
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
            // The token must be set before any request, since every path below calls the API
            // through this client.
            apiClient.SetAuthToken(config.Token);

            if (watch)
            {
                // Watch mode takes priority, so jsonOutput has no effect when watch is also set.
                return await WatchStatusAsync(apiClient, dlcBuildId);
            }

            var response = await apiClient.GetDlcBuildStatusAsync(dlcBuildId);
            if (!response.IsSuccess || response.Result == null)
            {
                // Server messages are escaped because square brackets in them would otherwise be
                // parsed as Spectre markup.
                var errorMsg = string.Join(", ", response.ErrorMessages).EscapeMarkup();
                AnsiConsole.MarkupLine($"[red]✗[/] Failed to get DLC build status: {errorMsg}");
                return 1;
            }

            // JSON output
            if (jsonOutput)
            {
                // Plain Console output keeps the JSON free of markup processing, and returning
                // right away skips the key-press pause so the output can be piped.
                Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(response.Result, new System.Text.Json.JsonSerializerOptions
                {
                    WriteIndented = true
                }));
                return 0;
            }

            DisplayDlcBuildStatus(response.Result);
            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine("[dim]Press any key to continue...[/]");
            // ReadKey cannot read a key when input is redirected, so the pause is skipped in that
            // case.
            if (!Console.IsInputRedirected)
            {
                Console.ReadKey(true);
            }

            return 0;
        }
        catch (Exception ex)
        {
            var message = ex.Message.EscapeMarkup();
            AnsiConsole.MarkupLine($"[red]Error:[/] {message}");
            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine("[dim]Press any key to continue...[/]");
            // In JSON mode the pause is skipped as well, even though the error text is still
            // printed as markup.
            if (!jsonOutput && !Console.IsInputRedirected)
            {
                Console.ReadKey(true);
            }
            return 1;
        }
    }

    /// <summary>
    /// Loops until the build reaches a terminal state, which is the only return route. Failed
    /// fetches and exceptions never end the loop; each waits five seconds and tries again.
    /// </summary>
    private static async Task<int> WatchStatusAsync(ApiClient apiClient, long dlcBuildId)
    {
        var completedStates = new[] { "Completed", "Failed", "Cancelled" };
        AnsiConsole.MarkupLine($"[cyan]Watching DLC build #{dlcBuildId}...[/]");
        AnsiConsole.MarkupLine("[dim]Press Ctrl+C to stop watching[/]");
        AnsiConsole.WriteLine();

        while (true)
        {
            try
            {
                var response = await apiClient.GetDlcBuildStatusAsync(dlcBuildId);
                if (!response.IsSuccess || response.Result == null)
                {
                    // Unlike a successful poll, this path does not clear the screen, so warnings
                    // pile up below the last drawn panel.
                    AnsiConsole.MarkupLine("[yellow]⚠[/] Failed to fetch status, retrying...");
                    await Task.Delay(5000);
                    continue;
                }

                var result = response.Result;

                // Clear and redraw
                Console.Clear();
                // The header is redrawn after each Console.Clear so it stays at the top of every
                // refresh.
                AnsiConsole.MarkupLine($"[cyan]Watching DLC build #{dlcBuildId}...[/]");
                AnsiConsole.MarkupLine("[dim]Press Ctrl+C to stop watching[/]");
                AnsiConsole.WriteLine();

                DisplayDlcBuildStatus(result);

                // Matching is ordinal and case-sensitive, so a status such as "completed" would
                // not end the loop.
                if (completedStates.Contains(result.Status))
                {
                    AnsiConsole.WriteLine();
                    if (result.Status == "Completed")
                    {
                        AnsiConsole.MarkupLine("[green]✓ DLC build completed successfully![/]");
                    }
                    else if (result.Status == "Failed")
                    {
                        AnsiConsole.MarkupLine("[red]✗ DLC build failed[/]");
                        if (!string.IsNullOrEmpty(result.ErrorMessage))
                        {
                            var errorMsg = result.ErrorMessage.EscapeMarkup();
                            AnsiConsole.MarkupLine($"[red]Error:[/] {errorMsg}");
                        }
                    }
                    else
                    {
                        AnsiConsole.MarkupLine("[yellow]⚠ DLC build cancelled[/]");
                    }

                    AnsiConsole.WriteLine();
                    AnsiConsole.MarkupLine("[dim]Press any key to continue...[/]");
                    if (!Console.IsInputRedirected)
                    {
                        Console.ReadKey(true);
                    }
                    // Only Completed gives exit code 0; Failed and Cancelled both give 1.
                    return result.Status == "Completed" ? 0 : 1;
                }

                await Task.Delay(5000);
            }
            catch (Exception ex)
            {
                var errorMsg = ex.Message.EscapeMarkup();
                AnsiConsole.MarkupLine($"[red]Error:[/] {errorMsg}");
                AnsiConsole.MarkupLine("[dim]Retrying in 5 seconds...[/]");
                await Task.Delay(5000);
            }
        }
    }

    private static void DisplayDlcBuildStatus(DlcBuildStatusResponse result)
    {
        // Any status other than the three terminal ones is drawn in cyan.
        var statusColor = result.Status switch
        {
            "Completed" => "green",
            "Failed" => "red",
            "Cancelled" => "yellow",
            _ => "cyan"
        };

        // Statuses not listed here, including "UnzippingPreviousBuild", fall back to the hourglass
        // icon.
        var statusIcon = result.Status switch
        {
            "Completed" => "✓",
            "Failed" => "✗",
            "Cancelled" => "⚠",
            "Pending" => "⏳",
            "DeployingPatch" => "📤",
            "Enqueued" => "⏳",
            "DownloadingBuild" => "⬇️",
            "UnzippingBuild" => "📦",
            "CreatingPatch" => "🔨",
            _ => "⏳"
        };

        var statusText = $"[{statusColor}]{statusIcon} {result.Status}[/]";
        
        // Build progress bar if available
        var progressBar = "";
        // The bar is shown only when both values are positive, so a stage at 0% shows no bar.
        // StageProgress is read as a percentage: 45 gives (int)(0.45 * 30) = 13 filled cells and
        // 17 empty ones.
        if (result.StageProgress > 0 && result.StageTotalBytes > 0)
        {
            var barWidth = 30;
            var filled = (int)((result.StageProgress / 100.0) * barWidth);
            var empty = barWidth - filled;
            var filledBar = new string('█', filled);
            var emptyBar = new string('░', empty);
            progressBar = $"\n[cyan]Progress:[/] [{statusColor}]{filledBar}[/][dim]{emptyBar}[/] {result.StageProgress}%";
            
            // Show bytes processed
            if (result.StageProcessedBytes > 0)
            {
                // For the unzipping and patch-creation stages, the counters are shown with N0
                // thousands separators and labeled as files; every other stage formats them as
                // byte sizes.
                var processedInfo = result.Status switch
                {
                    "UnzippingBuild" or "UnzippingPreviousBuild" or "CreatingPatch" => $"{result.StageProcessedBytes:N0} / {result.StageTotalBytes:N0} files",
                    _ => $"{FileHelper.FormatFileSize(result.StageProcessedBytes)} / {FileHelper.FormatFileSize(result.StageTotalBytes)}"
                };
                progressBar += $" [dim]({processedInfo})[/]";
            }
        }

        // Use CompressedFileSize if available, otherwise use FileSize
        var displaySize = result.CompressedFileSize > 0 ? result.CompressedFileSize : result.FileSize;
        // The label uses the same test as displaySize, so the label always matches the value
        // shown. When both sizes are zero, the panel shows "Calculating..." instead.
        var sizeLabel = result.CompressedFileSize > 0 ? "Compressed Size" : "File Size";

        // Server-supplied strings are escaped before they go into markup, and null notes or errors
        // become empty strings first.
        var fileName = result.FileName.EscapeMarkup();
        var buildNotes = (result.BuildNotes ?? "").EscapeMarkup();
        var errorMessage = (result.ErrorMessage ?? "").EscapeMarkup();

        // Optional lines for Updated, Total Duration, Notes and Error are added only when a value
        // is present.
        var panelContent = $"[cyan]DLC Build ID:[/] #{result.DlcBuildId}\n" +
                           $"[cyan]DLC ID:[/] {result.DlcId}\n" +
                           $"[cyan]App ID:[/] {result.AppId}\n" +
                           $"[cyan]Status:[/] {statusText}" +
                           progressBar +
                           "\n[cyan]File:[/] " + fileName + "\n" +
                           (displaySize > 0 ? $"[cyan]{sizeLabel}:[/] {FileHelper.FormatFileSize(displaySize)}\n" : "[cyan]Size:[/] [dim]Calculating...[/]\n") +
                           $"[cyan]Created:[/] {result.CreatedAt.ToLocalTime():yyyy-MM-dd HH:mm:ss}\n" +
                           (result.UpdatedDate.HasValue ? $"[cyan]Updated:[/] {result.UpdatedDate.Value.ToLocalTime():yyyy-MM-dd HH:mm:ss}\n" : "") +
                           (!string.IsNullOrEmpty(result.TotalDuration) ? $"[cyan]Total Duration:[/] {result.TotalDuration}\n" : "") +
                           (!string.IsNullOrEmpty(result.BuildNotes) ? $"[cyan]Notes:[/] {buildNotes}\n" : "") +
                           (!string.IsNullOrEmpty(result.ErrorMessage) ? $"[red]Error:[/] {errorMessage}\n" : "");

        // The border color comes from GetStatusColor, which mirrors the statusColor mapping but
        // returns a Color value, with Aqua in place of cyan.
        var panel = new Panel(new Markup(panelContent))
        {
            Header = new PanelHeader("📊 DLC Build Status"),
            Border = BoxBorder.Rounded,
            BorderStyle = new Style(GetStatusColor(result.Status))
        };

        AnsiConsole.Write(panel);

        // Additional info
        var completedStates = new[] { "Completed", "Failed", "Cancelled" };
        // This hint is printed for any non-terminal status, in single-fetch mode as well as during
        // watching.
        if (!completedStates.Contains(result.Status))
        {
            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine("[dim]DLC build is still processing. This may take several minutes.[/]");
            AnsiConsole.MarkupLine("[dim]Progress will be updated automatically every 5 seconds. Press Ctrl+C to stop watching.[/]");
        }
    }

    /// <summary>
    /// Gives the panel border its color; unlisted statuses get Aqua.
    /// </summary>
    private static Color GetStatusColor(string status) => status switch
    {
        "Completed" => Color.Green,
        "Failed" => Color.Red,
        "Cancelled" => Color.Yellow,
        _ => Color.Aqua
    };
}
