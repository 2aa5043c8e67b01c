/*
 * Fetches the signed-in user's apps and prints them either as indented JSON or as a table followed
 * by the total and the plan name. The flow is a login check, a config load, client setup with the
 * saved token, and one request under a spinner, then a choice of output. Unlike the environment
 * commands, a failed reply is not thrown: the response is kept and checked after the spinner ends,
 * while the outer catch handles exceptions from any step, config loading included. It returns 0
 * for a printed result or an empty list and 1 for any failure.
 */
using Spectre.Console;
using IxteRia.Models;
using IxteRia.Services;

namespace IxteRia.Commands;

public static class ListAppsCommand
{
    /// <summary>
    /// When jsonOutput is true, headings and the table are skipped and the serialized result goes
    /// through Console.WriteLine, so its text is never parsed as markup.
    /// </summary>
    public static async Task<int> ExecuteAsync(bool jsonOutput = false)
    {
        try
        {
            // Check if user is logged in
            if (!ConfigService.IsAuthenticated())
            {
                AnsiConsole.MarkupLine("[red]✗[/] Not authenticated. Please run [cyan]login[/] first.");
                return 1;
            }

            var config = ConfigService.Load();

            var apiClient = new ApiClient(config.ApiUrl);
            apiClient.SetAuthToken(config.Token!);

            ApiResponse<ListAppsResponse>? response = null;
            
            await AnsiConsole.Status()
                .StartAsync("Loading apps...", async ctx =>
                {
                    response = await apiClient.ListAppsAsync();
                });

            // A null response covers the case where the callback never assigned it; a missing
            // Result is treated as failure even if IsSuccess is true.
            if (response == null || !response.IsSuccess || response.Result == null)
            {
                // Messages are joined and escaped before printing; a null list gives "Unknown
                // error", while an empty list leaves nothing after the colon.
                var errors = response?.ErrorMessages != null
                    ? string.Join(", ", response.ErrorMessages).EscapeMarkup()
                    : "Unknown error";
                AnsiConsole.MarkupLine($"[red]✗[/] Failed to load apps: {errors}");
                return 1;
            }

            var result = response.Result;

            // JSON output
            if (jsonOutput)
            {
                Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(result, new System.Text.Json.JsonSerializerOptions
                {
                    WriteIndented = true
                }));
                return 0;
            }

            // Display formatted table
            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine("[bold cyan]📱 Your Applications[/]");
            AnsiConsole.WriteLine();

            // An empty list prints a hint and returns 0 rather than an empty table.
            if (result.Apps.Count == 0)
            {
                AnsiConsole.MarkupLine("[yellow]No applications found.[/]");
                AnsiConsole.MarkupLine("[dim]Create an app at: https://app.studio-hub.example[/]");
                return 0;
            }

            // Create table with centered alignment for header
            var table = new Table();
            table.Border = TableBorder.Rounded;
            table.AddColumn(new TableColumn("[cyan]ID[/]").Centered());
            table.AddColumn(new TableColumn("[cyan]Name[/]"));
            table.AddColumn(new TableColumn("[cyan]Owner[/]"));
            table.AddColumn(new TableColumn("[cyan]Builds[/]").Centered());
            table.AddColumn(new TableColumn("[cyan]Last Build[/]"));

            foreach (var app in result.Apps)
            {
                var name = app.Name.EscapeMarkup();
                // Null owner and team names become empty text before escaping, so EscapeMarkup
                // always receives a string.
                var owner = (app.OwnerUserName ?? "").EscapeMarkup();
                var team = (app.TeamName ?? "").EscapeMarkup();
                // Apps the user owns show "You"; otherwise the owner name is shown, with the team
                // in brackets on a second dim line only when TeamName is set, e.g. owner "ana" and
                // team "QA" give "ana" over "(QA)".
                var ownerInfo = app.IsOwnedByUser 
                    ? "[green]You[/]" 
                    : $"[yellow]{owner}[/]" + (app.TeamName != null ? $"\n[dim]({team})[/]" : "");
                
                // The last build date is shown as year-month-day only, without time; apps with no
                // builds show "Never".
                var lastBuild = app.LatestBuildDate.HasValue 
                    ? app.LatestBuildDate.Value.ToString("yyyy-MM-dd")
                    : "[dim]Never[/]";

                table.AddRow(
                    app.Id.ToString(),
                    $"[bold]{name}[/]",
                    ownerInfo,
                    app.BuildCount.ToString(),
                    lastBuild
                );
            }

            AnsiConsole.Write(table);
            AnsiConsole.WriteLine();
            // TotalApps is taken from the server's reply, not counted from the rows drawn above.
            AnsiConsole.MarkupLine($"[dim]Total:[/] {result.TotalApps} application(s)");
            
            var planName = result.PlanName.EscapeMarkup();
            AnsiConsole.MarkupLine($"[dim]Plan:[/] {planName}");

            return 0;
        }
        catch (Exception ex)
        {
            // Exception text is escaped, since it may contain square brackets.
            var error = ex.Message.EscapeMarkup();
            AnsiConsole.MarkupLine($"[red]Error:[/] {error}");
            return 1;
        }
    }
}
