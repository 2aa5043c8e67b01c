/*
 * Creates a new build from a baseline build with chosen paths left out, through an interactive
 * console flow. It checks stored credentials, trims the given paths and drops blank ones, then
 * tries to load the baseline's file list to mark each path as an exact file match, a folder match
 * or not found. If the list can't be loaded, every path is shown as unverified and the flow goes
 * on. After a summary panel and an optional confirmation, it asks the API for the derived build
 * and, when watch is set, hands the new build ID to StatusCommand for polling.
 */
using IxteRia.Models;
using IxteRia.Services;
using Spectre.Console;

namespace IxteRia.Commands;

/// <summary>
/// Command to remove specific files from a build, creating a new build derived from the base with those files excluded
/// </summary>
public static class RemoveFilesCommand
{
    /// <summary>
    /// Returns 0 when the build is created or the user declines the prompt, and 1 on any failure;
    /// with watch set it returns StatusCommand's exit code instead, and yes skips the confirmation
    /// prompt.
    /// </summary>
    public static async Task<int> ExecuteAsync(
        long appId,
        long baselineBuildId,
        string[] paths,
        string? buildNotes = null,
        bool watch = true,
        bool yes = false)
    {
        try
        {
            // Exits with code 1 before any config is loaded or API client is built.
            if (!ConfigService.IsAuthenticated())
            {
                AnsiConsole.MarkupLine("[red]✗[/] Not authenticated. Please run [cyan]login[/] first.");
                return 1;
            }

            var config = ConfigService.Load();
            var apiClient = new ApiClient(config.ApiUrl);
            apiClient.SetAuthToken(config.Token!);

            // Validate and normalize paths
            var removedPaths = paths
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(p => p.Trim())
                .ToList();

            // For example, paths of " " and "" are both filtered out above, leaving an empty list
            // and exit code 1.
            if (removedPaths.Count == 0)
            {
                AnsiConsole.MarkupLine("[red]✗[/] No valid file paths provided.");
                AnsiConsole.MarkupLine("[dim]Specify at least one file path to remove using --paths/-p.[/]");
                return 1;
            }

            // Fetch the build file list to validate paths
            BuildFileListResponse? buildFiles = null;
            // The file list is loaded on a best-effort basis: an unsuccessful response leaves
            // buildFiles null with no message, and an exception prints a warning. In both cases
            // validation is skipped rather than stopping the command.
            await AnsiConsole.Status()
                .Spinner(Spinner.Known.Dots)
                .StartAsync("[cyan]Loading build file list...[/]", async ctx =>
                {
                    try
                    {
                        var filesResponse = await apiClient.GetBuildFilesAsync(baselineBuildId);
                        if (filesResponse.IsSuccess && filesResponse.Result != null)
                        {
                            buildFiles = filesResponse.Result;
                        }
                    }
                    catch (Exception ex)
                    {
                        AnsiConsole.MarkupLine($"[yellow]⚠[/] [dim]Could not load file list: {Markup.Escape(ex.Message)}[/]");
                    }
                });

            // Validate paths against build contents
            var validPaths = new List<string>();
            var invalidPaths = new List<string>();

            if (buildFiles != null)
            {
                // Backslashes become forward slashes and the comparer ignores case, so a request
                // for "Data\Foo.PAK" matches a build file stored as "data/foo.pak".
                var buildFilePaths = new HashSet<string>(
                    buildFiles.Files.Select(f => f.Path.Replace('\\', '/')),
                    StringComparer.OrdinalIgnoreCase);

                foreach (var path in removedPaths)
                {
                    var normalized = path.Replace('\\', '/');

                    // Check if it's an exact file match
                    if (buildFilePaths.Contains(normalized))
                    {
                        validPaths.Add(path);
                        continue;
                    }

                    // Check if it's a directory prefix (folder path)
                    var dirPrefix = normalized.TrimEnd('/') + "/";
                    // TrimEnd removes every trailing slash before one is added back, so "assets",
                    // "assets/" and "assets//" all become "assets/". That prefix matches
                    // "assets/x.png" but not "assets2/x.png". This check scans the whole file list
                    // once for each path that isn't an exact match.
                    var matchingFiles = buildFiles.Files
                        .Where(f => f.Path.Replace('\\', '/').StartsWith(dirPrefix, StringComparison.OrdinalIgnoreCase))
                        .ToList();

                    if (matchingFiles.Count > 0)
                    {
                        validPaths.Add(path);
                        continue;
                    }

                    // Reached only when the path is neither an exact file nor a folder containing
                    // at least one file.
                    invalidPaths.Add(path);
                }
            }

            // Build the display panel
            var pathsDisplay = new List<string>();
            // Each path gets one of three marks: "?" when the list was unavailable, a tick when it
            // was found, and a cross otherwise. The lookup in validPaths uses the original
            // untrimmed-of-slashes string, which is what was stored.
            foreach (var path in removedPaths)
            {
                if (buildFiles == null)
                {
                    // Could not validate — show as-is
                    pathsDisplay.Add($"  [yellow]?[/] {path.EscapeMarkup()} [dim](could not verify)[/]");
                }
                else if (validPaths.Contains(path))
                {
                    pathsDisplay.Add($"  [green]✓[/] {path.EscapeMarkup()}");
                }
                else
                {
                    pathsDisplay.Add($"  [red]✗[/] {path.EscapeMarkup()} [red](not found in build)[/]");
                }
            }

            var notesText = !string.IsNullOrEmpty(buildNotes) ? $"\n[cyan]Notes:[/] {buildNotes.EscapeMarkup()}" : "";
            // N0 adds group separators, so 12345 prints as "12,345" under an English culture.
            var totalFilesText = buildFiles != null ? $"\n[cyan]Build total files:[/] {buildFiles.TotalFiles:N0}" : "";

            // The "Files to remove" count uses every entered path, including those marked not
            // found.
            AnsiConsole.Write(
                new Panel(
                    new Markup(
                        $"[cyan]App ID:[/] {appId}\n" +
                        $"[cyan]Baseline Build:[/] #{baselineBuildId}" +
                        totalFilesText + "\n" +
                        $"[cyan]Files to remove:[/] {removedPaths.Count}\n" +
                        $"{string.Join("\n", pathsDisplay)}" +
                        notesText
                    )
                )
                .Header("✂️  Remove Files from Build", Justify.Left)
                .Border(BoxBorder.Rounded));

            AnsiConsole.WriteLine();

            // Warn about invalid paths
            if (invalidPaths.Count > 0)
            {
                AnsiConsole.MarkupLine($"[yellow]⚠ {invalidPaths.Count} path(s) were not found in the build's file list.[/]");
                AnsiConsole.MarkupLine("[dim]These paths will be ignored during the merge.[/]");
                AnsiConsole.WriteLine();

                // The command stops only when every path is missing. With 3 paths and 1 missing,
                // it warns and continues. When the file list couldn't be loaded, invalidPaths
                // stays empty, so this never triggers.
                if (invalidPaths.Count == removedPaths.Count)
                {
                    AnsiConsole.MarkupLine("[red]✗[/] None of the specified paths exist in this build.");
                    return 1;
                }
            }

            // Confirm unless --yes or when running non-interactively
            if (!yes && !Console.IsOutputRedirected)
            {
                // The prompt is skipped when yes is set or output is redirected. Answering no
                // returns 0, not an error.
                if (!AnsiConsole.Confirm(
                    $"Create a new build from #{baselineBuildId} with {removedPaths.Count} file(s) removed?",
                    defaultValue: true))
                {
                    AnsiConsole.MarkupLine("[yellow]Operation cancelled[/]");
                    return 0;
                }
            }

            AnsiConsole.WriteLine();

            // This is assigned inside the spinner callback. If the request fails, the exception
            // leaves the callback before the assignment, so the success line below is not reached.
            long newBuildId = 0;

            await AnsiConsole.Status()
                .Spinner(Spinner.Known.Dots)
                .StartAsync("[cyan]Creating build with files removed...[/]", async ctx =>
                {
                    // The full trimmed list, removedPaths, is sent here, not validPaths.
                    var createResponse = await apiClient.RemoveFilesFromBuildAsync(
                        appId,
                        baselineBuildId,
                        removedPaths,
                        buildNotes);

                    if (!createResponse.IsSuccess || createResponse.Result == null)
                    {
                        // Turns an API failure into an exception so the outer catch prints it and
                        // returns 1.
                        throw new Exception(string.Join(", ", createResponse.ErrorMessages));
                    }

                    newBuildId = createResponse.Result.AppBuildId;
                });

            AnsiConsole.MarkupLine($"[green]✓[/] Build created successfully! [cyan]Build #{newBuildId}[/]");
            AnsiConsole.WriteLine();

            // Watch the build if requested
            if (watch)
            {
                AnsiConsole.MarkupLine($"[cyan]Watching build #{newBuildId}...[/]");
                AnsiConsole.MarkupLine("[dim]Press Ctrl+C to stop watching[/]");
                AnsiConsole.WriteLine();

                // StatusCommand checks authentication again and builds its own API client for the
                // polling.
                return await StatusCommand.ExecuteAsync(newBuildId, watch: true, jsonOutput: false);
            }

            return 0;
        }
        catch (Exception ex)
        {
            // The message is escaped so that any square brackets in it aren't parsed as Spectre
            // markup.
            var escapedMessage = ex.Message.EscapeMarkup();
            AnsiConsole.MarkupLine($"[red]Error:[/] {escapedMessage}");
            return 1;
        }
    }
}
