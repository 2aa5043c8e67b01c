/*
 * Provides console actions for an app's environments: listing them in a table, creating or
 * deleting one by name, and making a build the active build of an environment after a confirmation
 * prompt. Every action follows the same path: check the stored login, load the saved
 * configuration, build an ApiClient from its URL and token, run one API call inside a spinner,
 * then print the outcome. A failed API reply is turned into an exception inside the spinner
 * callback, so the catch at the end of each method prints it. Each action returns 0 on success, on
 * an empty list or on cancellation, and 1 on any failure.
 */
using IxteRia.Models;
using IxteRia.Services;
using Spectre.Console;

namespace IxteRia.Commands;

/// <summary>
/// Handles environment management operations.
/// </summary>
public static class EnvironmentsCommand
{
    /// <summary>
    /// Lists all environments for an app.
    /// </summary>
    public static async Task<int> ListAsync(long appId)
    {
        // The login check comes before any config load or request, so an unauthenticated user gets
        // a message and exit code 1 without any network traffic.
        if (!ConfigService.IsAuthenticated())
        {
            AnsiConsole.MarkupLine("[red]✗[/] Not authenticated. Please login first.");
            return 1;
        }

        try
        {
            var config = ConfigService.Load();
            var apiClient = new ApiClient(config.ApiUrl);
            // SetAuthToken must run before the API call below so the request uses the stored
            // token; the ! asserts the token is present once the check above has passed.
            apiClient.SetAuthToken(config.Token!);

            // Declared outside the lambda because the spinner callback returns nothing here; the
            // callback assigns it and the code after the spinner reads it.
            List<EnvironmentResponse>? environments = null;
            await AnsiConsole.Status()
                .Spinner(Spinner.Known.Dots)
                .StartAsync("[yellow]Loading environments...[/]", async ctx =>
                {
                    var response = await apiClient.GetEnvironmentsAsync(appId);
                    if (response.IsSuccess && response.Result != null)
                    {
                        environments = response.Result;
                    }
                    else
                    {
                        // Throwing here ends the spinner and lands in the catch at the bottom,
                        // which prints the message; server messages are joined with ", ", so ["Not
                        // found", "Forbidden"] becomes "Not found, Forbidden", and an empty list
                        // becomes "Unknown error".
                        throw new Exception(response.ErrorMessages.Count > 0 
                            ? string.Join(", ", response.ErrorMessages) 
                            : "Unknown error");
                    }
                });

            // An app with no environments is not treated as an error: a warning is printed and the
            // method returns 0 without drawing a table.
            if (environments == null || environments.Count == 0)
            {
                AnsiConsole.MarkupLine("[yellow]⚠[/] No environments found for this app.");
                return 0;
            }

            var table = new Table()
                .Border(TableBorder.Rounded)
                .BorderColor(Color.Grey)
                .AddColumn(new TableColumn("[cyan]ID[/]").Centered())
                .AddColumn(new TableColumn("[cyan]Name[/]"))
                .AddColumn(new TableColumn("[cyan]Active Build[/]").Centered())
                .AddColumn(new TableColumn("[cyan]Enabled[/]").Centered())
                .AddColumn(new TableColumn("[cyan]System[/]").Centered())
                .AddColumn(new TableColumn("[cyan]Access Code[/]"));

            foreach (var env in environments)
            {
                // A null AppBuildId means no build is active and shows "None"; otherwise the id is
                // shown with a "#" prefix, e.g. 42 becomes "#42".
                var buildInfo = env.AppBuildId.HasValue
                    ? $"[green]#{env.AppBuildId}[/]"
                    : "[dim]None[/]";

                var enabledStatus = env.IsEnabled
                    ? "[green]✓[/]"
                    : "[red]✗[/]";

                var systemStatus = env.IsSystem
                    ? "[yellow]Yes[/]"
                    : "[dim]No[/]";

                // Name and access code come from the server and go through Markup.Escape, since a
                // "[" in them would otherwise be read as a style tag; a null or empty code shows a
                // dash.
                var accessCode = !string.IsNullOrEmpty(env.AccessCode)
                    ? $"[dim]{Markup.Escape(env.AccessCode)}[/]"
                    : "[dim]—[/]";

                table.AddRow(
                    env.Id.ToString(),
                    $"[white]{Markup.Escape(env.Name)}[/]",
                    buildInfo,
                    enabledStatus,
                    systemStatus,
                    accessCode
                );
            }

            AnsiConsole.Write(table);
            // The count comes from the list itself, so it always matches the number of table rows.
            AnsiConsole.MarkupLine($"\n[dim]{environments.Count} environment(s) found[/]");

            return 0;
        }
        catch (Exception ex)
        {
            // The message is escaped because exception text, including joined server messages, may
            // contain square brackets.
            AnsiConsole.MarkupLine($"[red]✗ Error:[/] {Markup.Escape(ex.Message)}");
            return 1;
        }
    }

    /// <summary>
    /// Creates a new environment.
    /// </summary>
    public static async Task<int> CreateAsync(long appId, string name)
    {
        if (!ConfigService.IsAuthenticated())
        {
            AnsiConsole.MarkupLine("[red]✗[/] Not authenticated. Please login first.");
            return 1;
        }

        try
        {
            var config = ConfigService.Load();
            var apiClient = new ApiClient(config.ApiUrl);
            apiClient.SetAuthToken(config.Token!);

            // Assigned only on a successful reply; any other reply throws inside the callback, so
            // the line after the spinner is reached only once this holds a value.
            EnvironmentResponse? created = null;
            await AnsiConsole.Status()
                .Spinner(Spinner.Known.Dots)
                .StartAsync($"[yellow]Creating environment '{Markup.Escape(name)}'...[/]", async ctx =>
                {
                    var response = await apiClient.CreateEnvironmentAsync(appId, name);
                    if (response.IsSuccess && response.Result != null)
                    {
                        created = response.Result;
                    }
                    else
                    {
                        throw new Exception(response.ErrorMessages.Count > 0 
                            ? string.Join(", ", response.ErrorMessages) 
                            : "Unknown error");
                    }
                });

            // Prints the name and id returned by the server rather than the name argument.
            AnsiConsole.MarkupLine($"[green]✓[/] Environment [cyan]{Markup.Escape(created!.Name)}[/] created successfully [dim](ID: {created.Id})[/]");

            return 0;
        }
        catch (Exception ex)
        {
            AnsiConsole.MarkupLine($"[red]✗ Error:[/] {Markup.Escape(ex.Message)}");
            return 1;
        }
    }

    /// <summary>
    /// Deletes an environment.
    /// </summary>
    public static async Task<int> DeleteAsync(long appId, string name)
    {
        if (!ConfigService.IsAuthenticated())
        {
            AnsiConsole.MarkupLine("[red]✗[/] Not authenticated. Please login first.");
            return 1;
        }

        try
        {
            var config = ConfigService.Load();
            var apiClient = new ApiClient(config.ApiUrl);
            apiClient.SetAuthToken(config.Token!);

            await AnsiConsole.Status()
                .Spinner(Spinner.Known.Dots)
                .StartAsync($"[yellow]Deleting environment '{Markup.Escape(name)}'...[/]", async ctx =>
                {
                    // The environment is found by name within the app, not by id; only IsSuccess
                    // is checked because no result body is needed.
                    var response = await apiClient.DeleteEnvironmentAsync(appId, name);
                    if (!response.IsSuccess)
                    {
                        throw new Exception(response.ErrorMessages.Count > 0 
                            ? string.Join(", ", response.ErrorMessages) 
                            : "Unknown error");
                    }
                });

            // Uses the name argument, since this call yields no environment object to read it
            // from.
            AnsiConsole.MarkupLine($"[green]✓[/] Environment [cyan]{Markup.Escape(name)}[/] deleted successfully");

            return 0;
        }
        catch (Exception ex)
        {
            AnsiConsole.MarkupLine($"[red]✗ Error:[/] {Markup.Escape(ex.Message)}");
            return 1;
        }
    }

    /// <summary>
    /// Assigns a build to an environment (promotes) with confirmation.
    /// </summary>
    public static async Task<int> AssignBuildAsync(long buildId, long environmentId)
    {
        if (!ConfigService.IsAuthenticated())
        {
            AnsiConsole.MarkupLine("[red]✗[/] Not authenticated. Please login first.");
            return 1;
        }

        try
        {
            var config = ConfigService.Load();
            var apiClient = new ApiClient(config.ApiUrl);
            apiClient.SetAuthToken(config.Token!);

            // Confirmation prompt
            AnsiConsole.WriteLine();
            // The ids are numbers, so they need no markup escaping.
            AnsiConsole.MarkupLine($"[yellow]⚠  IMPORTANT:[/] This action will set Build [cyan]#{buildId}[/] as the active build for Environment [cyan]#{environmentId}[/].");
            AnsiConsole.MarkupLine("[dim]Users will receive this build as their next update.[/]");
            AnsiConsole.WriteLine();

            // The default is yes, so pressing Enter goes ahead with the assignment.
            var confirmed = AnsiConsole.Confirm("[yellow]Are you sure you want to continue?[/]", defaultValue: true);
            
            // Declining counts as success (exit code 0), and no request is sent.
            if (!confirmed)
            {
                AnsiConsole.MarkupLine("[dim]Operation cancelled.[/]");
                return 0;
            }

            await AnsiConsole.Status()
                .Spinner(Spinner.Known.Dots)
                .StartAsync($"[yellow]Assigning build #{buildId} to environment...[/]", async ctx =>
                {
                    // Takes the build id first and the environment id second, the reverse of the
                    // order in the success message.
                    var response = await apiClient.ChangeEnvironmentAsync(buildId, environmentId);
                    if (!response.IsSuccess)
                    {
                        throw new Exception(response.ErrorMessages.Count > 0 
                            ? string.Join(", ", response.ErrorMessages) 
                            : "Unknown error");
                    }
                });

            AnsiConsole.MarkupLine($"[green]✓[/] Build [cyan]#{buildId}[/] assigned to environment [cyan]#{environmentId}[/] successfully");

            return 0;
        }
        catch (Exception ex)
        {
            AnsiConsole.MarkupLine($"[red]✗ Error:[/] {Markup.Escape(ex.Message)}");
            return 1;
        }
    }
}
