/*
 * Restarts a build whose current status is Failed or Cancelled. It fetches the status first,
 * refuses any other status with exit code 1, shows a panel with the file and any recorded error,
 * and always asks for confirmation. It then calls the retry endpoint and, if watch is set, polls
 * the same build ID through StatusCommand.
 */
using IxteRia.Models;
using IxteRia.Services;
using Spectre.Console;

namespace IxteRia.Commands;

/// <summary>
/// Command to retry a failed or cancelled build
/// </summary>
public static class RetryCommand
{
    /// <summary>
    /// Returns 0 on success or when the user declines, and 1 on failure. With watch set, it returns
    /// StatusCommand's exit code.
    /// </summary>
    public static async Task<int> ExecuteAsync(long appBuildId, bool watch = true)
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

            // First, check the current build status
            AnsiConsole.MarkupLine($"[cyan]Checking build #{appBuildId}...[/]");

            // This fetch shows no spinner, only the line printed above it.
            var statusResponse = await apiClient.GetBuildStatusAsync(appBuildId);

            if (!statusResponse.IsSuccess || statusResponse.Result == null)
            {
                var errorMessage = string.Join(", ", statusResponse.ErrorMessages).EscapeMarkup();
                AnsiConsole.MarkupLine($"[red]✗[/] Failed to get build status: {errorMessage}");
                return 1;
            }

            var buildStatus = statusResponse.Result;


            // Check if build can be retried
            if (buildStatus.Status != "Failed" && buildStatus.Status != "Cancelled")
            {
                // The status check is an exact, case-sensitive string match, so statuses such as
                // "Completed" or "Pending" end up here.
                AnsiConsole.MarkupLine($"[yellow]⚠[/] Build #{appBuildId} is in status '{buildStatus.Status}' and cannot be retried.");
                AnsiConsole.MarkupLine("[dim]Only Failed or Cancelled builds can be retried.[/]");
                return 1;
            }

            // Show current build info
            var statusColor = buildStatus.Status == "Failed" ? "red" : "yellow";
            // Only Failed or Cancelled reach this point, so each ternary picks between just those
            // two: red with a cross, or yellow with a warning sign.
            var statusIcon = buildStatus.Status == "Failed" ? "✗" : "⚠";
            var fileName = buildStatus.FileName.EscapeMarkup();
            // ErrorMessage may be null. It becomes an empty string here, and the Error row is
            // added only when the message is non-empty.
            var errorDetails = buildStatus.ErrorMessage?.EscapeMarkup() ?? "";

            AnsiConsole.Write(
                new Panel(
                    new Markup(
                        $"[cyan]Build ID:[/] #{buildStatus.AppBuildId}\n" +
                        $"[cyan]App ID:[/] {buildStatus.AppId}\n" +
                        $"[cyan]Status:[/] [{statusColor}]{statusIcon} {buildStatus.Status}[/]\n" +
                        $"[cyan]File:[/] {fileName}\n" +
                        (!string.IsNullOrEmpty(buildStatus.ErrorMessage) ? $"[red]Error:[/] {errorDetails}\n" : "")
                    )
                )
                .Header("🔄 Build to Retry", Justify.Left)
                .Border(BoxBorder.Rounded));

            AnsiConsole.WriteLine();

            // Confirm retry
            if (!AnsiConsole.Confirm($"Retry build #{appBuildId}?", defaultValue: true))
            {
                // Unlike RemoveFilesCommand, there is no flag to skip this prompt, and declining
                // returns 0.
                AnsiConsole.MarkupLine("[yellow]Retry cancelled[/]");
                return 0;
            }

            AnsiConsole.MarkupLine($"[cyan]Retrying build #{appBuildId}...[/]");

            // Call retry endpoint
            var retryResponse = await apiClient.RetryBuildAsync(appBuildId);

            // Only IsSuccess is checked; the response's Result is not read.
            if (!retryResponse.IsSuccess)
            {
                var errorMessage = string.Join(", ", retryResponse.ErrorMessages).EscapeMarkup();
                AnsiConsole.MarkupLine($"[red]✗[/] Failed to retry build: {errorMessage}");
                return 1;
            }

            AnsiConsole.MarkupLine($"[green]✓[/] Build retry initiated successfully!");
            AnsiConsole.WriteLine();

            if (watch)
            {
                AnsiConsole.MarkupLine($"[cyan]Watching build #{appBuildId}...[/]");
                AnsiConsole.MarkupLine("[dim]Press Ctrl+C to stop watching[/]");
                AnsiConsole.WriteLine();

                // Watches appBuildId itself, since no new build ID comes back from the retry.
                return await StatusCommand.ExecuteAsync(appBuildId, watch: true, jsonOutput: false);
            }

            return 0;
        }
        catch (Exception ex)
        {
            var escapedMessage = ex.Message.EscapeMarkup();
            AnsiConsole.MarkupLine($"[red]Error:[/] {escapedMessage}");
            return 1;
        }
    }
}
