/*
 * Turns command-line arguments into calls on the command classes or, when there are none, runs a
 * looping menu that gathers the same inputs through prompts. Main attaches global exception
 * handlers, starts logging and Sentry, sets UTF-8 console encoding, moves Spectre output to
 * standard error when a JSON flag appears, draws the banner and checks the CLI version, which can
 * end the process before any command runs. On the command-line path, System.CommandLine binds
 * options to handler lambdas. On the menu path, each Handle method loads the saved config, creates
 * an ApiClient with the stored token, maps the chosen display string back to an ID through a
 * dictionary, and calls the same command classes.
 */
using System.CommandLine;
using IxteRia.Commands;
using Spectre.Console;

namespace IxteRia;

class Program
{
    /// <summary>
    /// Returns the process exit code: the parsed command's result, 0 when the menu's Exit is
    /// chosen, or 1 when an exception escapes. A blocked outdated version instead ends the process
    /// with 1 from inside CheckVersionAsync.
    /// </summary>
    static async Task<int> Main(string[] args)
    {
        // Set up global exception handlers to catch any unhandled exceptions
        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        // Both handlers are attached before any other setup runs, so exceptions raised later on
        // background tasks or outside the try block below still get logged and reported.
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

        // Everything from service start-up to command dispatch sits in this try. The catch reports
        // any escaping exception and turns it into exit code 1, and the finally runs on each
        // return from Main.
        try
        {
            // Initialize logging first
            Services.LoggingService.Initialize();
            // Sentry starts right after logging and before any prompt or command. The breadcrumb
            // below, the global handlers and the catch block all call into it, and both the
            // command-line path and the catch flush it for up to five seconds.
            Services.SentryService.Initialize();
            
            // Set UTF8 encoding globally for console input/output
            Console.OutputEncoding = System.Text.Encoding.UTF8;
            // UTF-8 input keeps typed or dropped paths with non-ASCII characters intact.
            Console.InputEncoding = System.Text.Encoding.UTF8;
            
            // The structured template keeps ArgCount as a named value in the log. Only the count
            // of arguments is recorded, not their text, here and in the breadcrumb below.
            Services.LoggingService.LogInfo("CLI started with {ArgCount} arguments", args.Length);
            Services.SentryService.AddBreadcrumb($"CLI started with {args.Length} arguments", "startup");
            
            // With --json, standard output carries the JSON alone; the banner and messages go to
            // standard error.
            if (args.Contains("--json") || args.Contains("-j"))
            {
                // AnsiConsole.Console is a global, so after this swap every AnsiConsole call in
                // the process writes to standard error, including the banner, the version line and
                // the commands' own messages. Direct Console.WriteLine calls still go to standard
                // output. The scan checks every raw token before parsing, so the flag counts
                // whichever command it follows.
                AnsiConsole.Console = AnsiConsole.Create(new AnsiConsoleSettings { Out = new AnsiConsoleOutput(Console.Error) });
            }

            // Show banner
            ShowBanner();
            
            // Check CLI version compatibility (do this early before user interaction)
            var (versionCheckPerformed, versionMessage, updateAvailable) = await CheckVersionAsync();
            
            // If no arguments, show interactive menu
            if (args.Length == 0)
            {
                // The version message is passed in because the menu clears the console on every
                // redraw and prints it again.
                return await ShowInteractiveMenuAsync(versionMessage, updateAvailable);
            }
        
        // Display version info for command-line usage
        if (!string.IsNullOrEmpty(versionMessage))
        {
            // In command-line mode the version line is printed once, before parsing. Because it
            // comes before InvokeAsync, it also appears above help output and parse errors.
            AnsiConsole.MarkupLine(versionMessage);
            AnsiConsole.WriteLine();
        }
        
        // Build command line parser
        var rootCommand = new RootCommand("IxteRia - Upload builds to the cloud")
        {
            Name = "lanvafen-cli"
        };

        // Login command
        var loginCommand = new Command("login", "Authenticate with LanvaFen");
        // Neither login option is required, so an omitted one reaches LoginCommand as null. The
        // menu's Login choice calls it with three nulls.
        var loginEmailOption = new Option<string>(
            aliases: ["--email", "-e"],
            description: "Email address");
        var loginPasswordOption = new Option<string>(
            aliases: ["--password", "-p"],
            description: "Password");
        loginCommand.AddOption(loginEmailOption);
        loginCommand.AddOption(loginPasswordOption);
        // The third argument is always null on this path. The lambda forwards only the two bound
        // option values.
        loginCommand.SetHandler((email, password) =>
        {
            return LoginCommand.ExecuteAsync(email, password, null);
        }, loginEmailOption, loginPasswordOption);

        // List apps command
        var listAppsCommand = new Command("list-apps", "List all your applications");
        // The list-apps option shares both aliases with the raw scan near the top of Main, so one
        // flag both sets this bound value and moves console output to standard error.
        var jsonOption = new Option<bool>(
            aliases: ["--json", "-j"],
            description: "Output as JSON");
        listAppsCommand.AddOption(jsonOption);
        listAppsCommand.SetHandler((json) =>
        {
            return ListAppsCommand.ExecuteAsync(json);
        }, jsonOption);

        // Can upload command
        var canUploadCommand = new Command("can-upload", "Check if you can upload a file");
        // Nullable, so an omitted --app-id reaches CanUploadCommand as null, not 0.
        var appIdOption = new Option<long?>(
            aliases: ["--app-id", "-a"],
            description: "Application ID");
        // With both --file and --size given, CanUploadCommand measures the file and never reads
        // --size. With neither, --app-id alone makes it ask about access using a size of zero, and
        // with none of the three it prints a usage error and returns 1.
        var fileOption = new Option<string?>(
            aliases: ["--file", "-f"],
            description: "File path to check");
        // The text is parsed later by CanUploadCommand.ParseSize. For example, 500MB becomes 500 ×
        // 1,048,576 = 524,288,000 bytes and a plain 4096 is taken as bytes; text that does not
        // match gives an error and exit code 1.
        var sizeOption = new Option<string?>(
            aliases: ["--size", "-s"],
            description: "File size (e.g., 1GB, 500MB)");
        canUploadCommand.AddOption(appIdOption);
        canUploadCommand.AddOption(fileOption);
        canUploadCommand.AddOption(sizeOption);
        canUploadCommand.SetHandler((appId, file, size) =>
        {
            // All three values are passed as parsed, and CanUploadCommand decides which one
            // counts.
            return CanUploadCommand.ExecuteAsync(appId, file, size);
        }, appIdOption, fileOption, sizeOption);

        // Upload command
        var uploadCommand = new Command("upload", "Upload a build to LanvaFen");
        // Required, because a plain long option would otherwise default to 0 when omitted.
        var uploadAppIdOption = new Option<long>(
            aliases: ["--app-id", "-a"],
            description: "Application ID")
        { IsRequired = true };
        // IsRequired makes System.CommandLine reject the command with a parse error when --file is
        // missing, so the handler is not reached without a path.
        var uploadFileOption = new Option<string>(
            aliases: ["--file", "-f"],
            description: "File path to upload")
        { IsRequired = true };
        // Notes are optional and stay null when omitted. The menu also passes null unless the user
        // chose to add notes.
        var notesOption = new Option<string?>(
            aliases: ["--notes", "-n"],
            description: "Build notes/changelog");
        // getDefaultValue gives false when the flag is absent. Writing --no-status alone sets it
        // to true, which the handler flips into a show-status value of false.
        var noStatusOption = new Option<bool>(
            aliases: ["--no-status"],
            getDefaultValue: () => false,
            description: "Don't show status after upload");
        // A null baseline means no merge base is passed to UploadCommand. A value names the build
        // to merge into.
        var baselineOption = new Option<long?>(
            aliases: ["--baseline", "-b"],
            description: "Baseline Build ID for merge build (only upload changed/new files)");
        // Each occurrence of the flag adds one entry, so -r Data/a.dll -r Data/b.dll gives two
        // paths. An absent flag leaves the array null or empty, and the handler maps both to null.
        var removeOption = new Option<string[]?>(
            aliases: ["--remove", "-r"],
            description: "File paths to remove from the baseline build during merge (can specify multiple)");
        // Defaults to false, so prompts are still asked unless --yes is given. The menu flows also
        // always pass false for this argument.
        var yesOption = new Option<bool>(
            aliases: ["--yes", "-y"],
            getDefaultValue: () => false,
            description: "Skip confirmation prompts (use for non-interactive/scripted uploads)");
        uploadCommand.AddOption(uploadAppIdOption);
        uploadCommand.AddOption(uploadFileOption);
        uploadCommand.AddOption(notesOption);
        uploadCommand.AddOption(noStatusOption);
        uploadCommand.AddOption(baselineOption);
        uploadCommand.AddOption(removeOption);
        uploadCommand.AddOption(yesOption);
        // The lambda's parameters bind by position to the symbol list after it, not to the
        // AddOption order. Keep the lambda and that list in the same order.
        uploadCommand.SetHandler((appId, file, notes, noStatus, baseline, removePaths, yes) =>
        {
            // An empty array becomes null, so ExecuteAsync sees null, never an empty list, for
            // "nothing to remove".
            var removedPathsList = removePaths != null && removePaths.Length > 0
                ? new List<string>(removePaths)
                : null;
            // The option is a negative flag and the call takes the positive, so the default false
            // means status is shown.
            return UploadCommand.ExecuteAsync(appId, file, notes, !noStatus, baseline, removedPathsList, yes);
        }, uploadAppIdOption, uploadFileOption, notesOption, noStatusOption, baselineOption, removeOption, yesOption);

        // DLC Upload command
        var dlcUploadCommand = new Command("dlc-upload", "Upload a DLC build to LanvaFen");
        // DLC builds are addressed by DLC ID alone, so no app is selected first on this path.
        var dlcIdOption = new Option<long>(
            aliases: ["--dlc-id", "-d"],
            description: "DLC ID")
        { IsRequired = true };
        // These are the same --file and -f aliases as upload. Aliases only need to be unique
        // within one command, so reusing them across commands is allowed.
        var dlcFileOption = new Option<string>(
            aliases: ["--file", "-f"],
            description: "File path to upload")
        { IsRequired = true };
        var dlcNotesOption = new Option<string?>(
            aliases: ["--notes", "-n"],
            description: "Build notes/changelog");
        var dlcNoStatusOption = new Option<bool>(
            aliases: ["--no-status"],
            getDefaultValue: () => false,
            description: "Don't show status after upload");
        var dlcYesOption = new Option<bool>(
            aliases: ["--yes", "-y"],
            getDefaultValue: () => false,
            description: "Skip confirmation prompts (use for non-interactive/scripted uploads)");
        // DLC merges take a DLC build ID as baseline. The menu's DLC flow always passes null here,
        // so a DLC merge can only be requested from the command line.
        var dlcBaselineOption = new Option<long?>(
            aliases: ["--baseline", "-b"],
            description: "Baseline DLC Build ID for merge build (only upload changed/new files)");
        var dlcRemoveOption = new Option<string[]?>(
            aliases: ["--remove", "-r"],
            description: "File paths to remove from the baseline build during merge (can specify multiple)");
        dlcUploadCommand.AddOption(dlcIdOption);
        dlcUploadCommand.AddOption(dlcFileOption);
        dlcUploadCommand.AddOption(dlcNotesOption);
        dlcUploadCommand.AddOption(dlcNoStatusOption);
        dlcUploadCommand.AddOption(dlcYesOption);
        dlcUploadCommand.AddOption(dlcBaselineOption);
        dlcUploadCommand.AddOption(dlcRemoveOption);
        // Options were added with --yes before --baseline, but the trailing list puts yes last to
        // match the lambda. Only that list decides the binding.
        dlcUploadCommand.SetHandler((dlcId, file, notes, noStatus, baseline, removePaths, yes) =>
        {
            // The property pattern applies the same test as the upload handler: a null or
            // zero-length array gives null.
            var removedPathsList = removePaths is { Length: > 0 }
                ? new List<string>(removePaths)
                : null;
            // Arguments follow UploadCommand's order, with the DLC ID in place of the app ID, and
            // status is shown unless --no-status was given.
            return DlcUploadCommand.ExecuteAsync(dlcId, file, notes, !noStatus, baseline, removedPathsList, yes);
        }, dlcIdOption, dlcFileOption, dlcNotesOption, dlcNoStatusOption, dlcBaselineOption, dlcRemoveOption, dlcYesOption);

        // DLC Status command
        var dlcStatusCommand = new Command("dlc-status", "Check DLC build status");
        // This is a positional argument: dlc-status 42 binds 42 here. A value that is not a whole
        // number is a parse error, so the handler never sees it.
        var dlcBuildIdArgument = new Argument<long>(
            "dlc-build-id",
            "DLC Build ID to check");
        // The default false means a single status check. The menu's build-status flow instead
        // always passes true for watching.
        var dlcWatchOption = new Option<bool>(
            aliases: ["--watch", "-w"],
            getDefaultValue: () => false,
            description: "Watch status continuously until completed");
        // Each command has its own JSON option instance, but its aliases still trigger the raw
        // scan near the top of Main.
        var dlcJsonOption = new Option<bool>(
            aliases: ["--json", "-j"],
            getDefaultValue: () => false,
            description: "Output as JSON");
        dlcStatusCommand.AddArgument(dlcBuildIdArgument);
        dlcStatusCommand.AddOption(dlcWatchOption);
        dlcStatusCommand.AddOption(dlcJsonOption);
        dlcStatusCommand.SetHandler((dlcBuildId, watch, json) =>
        {
            return DlcStatusCommand.ExecuteAsync(dlcBuildId, watch, json);
        }, dlcBuildIdArgument, dlcWatchOption, dlcJsonOption);

        // Status command
        var statusCommand = new Command("status", "Check build status");
        // This has the same positional form as dlc-status, but the ID names an app build and goes
        // to StatusCommand.
        var buildIdArgument = new Argument<long>(
            "build-id",
            "Build ID to check");
        var statusWatchOption = new Option<bool>(
            aliases: ["--watch", "-w"],
            getDefaultValue: () => false,
            description: "Watch status continuously until completed");
        var statusJsonOption = new Option<bool>(
            aliases: ["--json", "-j"],
            getDefaultValue: () => false,
            description: "Output as JSON");
        statusCommand.AddArgument(buildIdArgument);
        statusCommand.AddOption(statusWatchOption);
        statusCommand.AddOption(statusJsonOption);
        statusCommand.SetHandler((buildId, watch, json) =>
        {
            return StatusCommand.ExecuteAsync(buildId, watch, json);
        }, buildIdArgument, statusWatchOption, statusJsonOption);

        // Retry command
        var retryCommand = new Command("retry", "Retry a failed or cancelled build");
        var retryBuildIdArgument = new Argument<long>(
            "build-id",
            "Build ID to retry");
        // Watching after a retry defaults to off here, while the menu's retry flow asks with yes
        // as the default answer.
        var retryWatchOption = new Option<bool>(
            aliases: ["--watch", "-w"],
            getDefaultValue: () => false,
            description: "Watch status continuously after retry");
        retryCommand.AddArgument(retryBuildIdArgument);
        retryCommand.AddOption(retryWatchOption);
        retryCommand.SetHandler((buildId, watch) =>
        {
            return RetryCommand.ExecuteAsync(buildId, watch);
        }, retryBuildIdArgument, retryWatchOption);

        // Remove Files command
        var removeFilesCommand = new Command("remove-files", "Remove files from an existing build (creates a new build without those files)");
        // This and the environments subcommands use --app, while upload and can-upload use
        // --app-id. Scripts must use each command's own spelling.
        var removeFilesAppIdOption = new Option<long>(
            aliases: ["--app", "-a"],
            description: "Application ID")
            { IsRequired = true };
        // The build given here is the baseline that loses the listed paths. The command's
        // description says a new build is created without them.
        var removeFilesBuildIdOption = new Option<long>(
            aliases: ["--build", "-b"],
            description: "Baseline Build ID to remove files from")
            { IsRequired = true };
        // AllowMultipleArgumentsPerToken lets one flag take several values, as in "-p a.dll
        // b.dll". The --remove options on upload and dlc-upload lack it, so there each path needs
        // its own flag.
        var removeFilesPathsOption = new Option<string[]>(
            aliases: ["--paths", "-p"],
            description: "File paths to remove (can specify multiple)")
            { IsRequired = true, AllowMultipleArgumentsPerToken = true };
        var removeFilesNotesOption = new Option<string?>(
            aliases: ["--notes", "-n"],
            description: "Build notes for the new build");
        // --no-watch is inverted in the handler, so omitting it watches the new build. This
        // matches the menu flow, which always passes true.
        var removeFilesNoWatchOption = new Option<bool>(
            aliases: ["--no-watch"],
            getDefaultValue: () => false,
            description: "Don't watch status after creating the build");
        var removeFilesYesOption = new Option<bool>(
            aliases: ["--yes", "-y"],
            getDefaultValue: () => false,
            description: "Skip confirmation prompts (non-interactive)");
        removeFilesCommand.AddOption(removeFilesAppIdOption);
        removeFilesCommand.AddOption(removeFilesBuildIdOption);
        removeFilesCommand.AddOption(removeFilesPathsOption);
        removeFilesCommand.AddOption(removeFilesNotesOption);
        removeFilesCommand.AddOption(removeFilesNoWatchOption);
        removeFilesCommand.AddOption(removeFilesYesOption);
        removeFilesCommand.SetHandler((appId, buildId, paths, notes, noWatch, yes) =>
        {
            // The paths go through as the raw array. IsRequired makes the parser reject a call
            // without --paths, so this handler is not reached without the flag.
            return RemoveFilesCommand.ExecuteAsync(appId, buildId, paths, notes, !noWatch, yes);
        }, removeFilesAppIdOption, removeFilesBuildIdOption, removeFilesPathsOption, removeFilesNotesOption, removeFilesNoWatchOption, removeFilesYesOption);

        // Environments command with subcommands
        var environmentsCommand = new Command("environments", "Manage environments (list, create, delete, assign builds)");
        
        // Each environments subcommand gets its own option instance even though the aliases match,
        // and each option object here is added to one command only.
        var environmentsListAppIdOption = new Option<long>(
            aliases: ["--app", "-a"],
            description: "Application ID")
            { IsRequired = true };
        var environmentsListCommand = new Command("list", "List all environments for an app");
        environmentsListCommand.AddOption(environmentsListAppIdOption);
        environmentsListCommand.SetHandler((appId) =>
        {
            return EnvironmentsCommand.ListAsync(appId);
        }, environmentsListAppIdOption);
        
        var environmentsCreateAppIdOption = new Option<long>(
            aliases: ["--app", "-a"],
            description: "Application ID")
            { IsRequired = true };
        // The length and character rule lives only in this description. Neither this option nor
        // the menu's create flow checks it before calling CreateAsync.
        var environmentsCreateNameOption = new Option<string>(
            aliases: ["--name", "-n"],
            description: "Environment name (max 20 chars, alphanumeric)")
            { IsRequired = true };
        var environmentsCreateCommand = new Command("create", "Create a new environment");
        environmentsCreateCommand.AddOption(environmentsCreateAppIdOption);
        environmentsCreateCommand.AddOption(environmentsCreateNameOption);
        environmentsCreateCommand.SetHandler((appId, name) =>
        {
            return EnvironmentsCommand.CreateAsync(appId, name);
        }, environmentsCreateAppIdOption, environmentsCreateNameOption);
        
        var environmentsDeleteAppIdOption = new Option<long>(
            aliases: ["--app", "-a"],
            description: "Application ID")
            { IsRequired = true };
        // Environments are deleted by name on both paths. The menu flow looks the name up from the
        // chosen list entry.
        var environmentsDeleteNameOption = new Option<string>(
            aliases: ["--name", "-n"],
            description: "Environment name to delete")
            { IsRequired = true };
        var environmentsDeleteCommand = new Command("delete", "Delete an environment");
        environmentsDeleteCommand.AddOption(environmentsDeleteAppIdOption);
        environmentsDeleteCommand.AddOption(environmentsDeleteNameOption);
        environmentsDeleteCommand.SetHandler((appId, name) =>
        {
            return EnvironmentsCommand.DeleteAsync(appId, name);
        }, environmentsDeleteAppIdOption, environmentsDeleteNameOption);
        
        // Assigning needs no app ID. Only the build and environment IDs go to AssignBuildAsync,
        // both on this path and in the menu flow.
        var environmentsAssignBuildIdOption = new Option<long>(
            aliases: ["--build", "-b"],
            description: "Build ID to assign")
            { IsRequired = true };
        var environmentsAssignEnvIdOption = new Option<long>(
            aliases: ["--environment", "-e"],
            description: "Environment ID to assign the build to")
            { IsRequired = true };
        var environmentsAssignCommand = new Command("assign-build", "Assign a build to an environment");
        environmentsAssignCommand.AddOption(environmentsAssignBuildIdOption);
        environmentsAssignCommand.AddOption(environmentsAssignEnvIdOption);
        environmentsAssignCommand.SetHandler((buildId, environmentId) =>
        {
            return EnvironmentsCommand.AssignBuildAsync(buildId, environmentId);
        }, environmentsAssignBuildIdOption, environmentsAssignEnvIdOption);
        
        // Attaching the subcommands here makes invocations look like "environments create --app 7
        // --name qa". No handler is set on the parent command.
        environmentsCommand.AddCommand(environmentsListCommand);
        environmentsCommand.AddCommand(environmentsCreateCommand);
        environmentsCommand.AddCommand(environmentsDeleteCommand);
        environmentsCommand.AddCommand(environmentsAssignCommand);

        // Version command
        var versionCommand = new Command("version", "Show version information");
        // This handler prints the same panel as the menu's Version Info choice.
        versionCommand.SetHandler(() =>
        {
            ShowVersion();
        });

        // Logout command
        var logoutCommand = new Command("logout", "Clear saved credentials");
        logoutCommand.SetHandler(() =>
        {
            // ConfigService.Clear deletes only config.json; other files in the same folder stay in
            // place. The menu's Logout choice calls the same method.
            Models.ConfigService.Clear();
            AnsiConsole.MarkupLine("[green]✓[/] Logged out successfully");
            AnsiConsole.MarkupLine("[dim]Configuration cleared[/]");
        });

        // Test command for Sentry integration
        var testSentryCommand = new Command("test-sentry", "Test Sentry/GlitchTip integration");
        // TestSentryCommand runs like any other command, so the five-second flush after
        // InvokeAsync follows it.
        testSentryCommand.SetHandler(async () =>
        {
            await TestSentryCommand.ExecuteAsync();
        });

        // Add commands to root
        rootCommand.AddCommand(loginCommand);
        rootCommand.AddCommand(listAppsCommand);
        rootCommand.AddCommand(canUploadCommand);
        rootCommand.AddCommand(uploadCommand);
        rootCommand.AddCommand(dlcUploadCommand);
        rootCommand.AddCommand(dlcStatusCommand);
        rootCommand.AddCommand(statusCommand);
        rootCommand.AddCommand(retryCommand);
        rootCommand.AddCommand(removeFilesCommand);
        rootCommand.AddCommand(environmentsCommand);
        rootCommand.AddCommand(versionCommand);
        rootCommand.AddCommand(logoutCommand);
        rootCommand.AddCommand(testSentryCommand);

            // InvokeAsync parses the arguments, prints help or parse errors for input it cannot
            // match, runs the matching handler and returns an exit code.
            var result = await rootCommand.InvokeAsync(args);

            // Log command execution
            Services.LoggingService.LogInfo("CLI exiting with code {ExitCode}", result);

            // Flush Sentry/GlitchTip before exit
            await Sentry.SentrySdk.FlushAsync(TimeSpan.FromSeconds(5));

            // Shutdown logging before exit
            Services.LoggingService.Shutdown();

            // This value becomes the process exit code seen by the shell.
            return result;
        }
        catch (Exception ex)
        {
            // Capture any unhandled exception
            Services.LoggingService.LogError(ex, "Unhandled exception in Main");
            // The event ID goes to the plain console so a report can be matched to this failure.
            var sentryId = Sentry.SentrySdk.CaptureException(ex);
            // This line uses Console.WriteLine rather than AnsiConsole, so it goes to standard
            // output even after the JSON redirect near the top of Main.
            Console.WriteLine($"[Sentry] Exception captured with ID: {sentryId}");
            await Sentry.SentrySdk.FlushAsync(TimeSpan.FromSeconds(5));
            
            // AnsiConsole here follows the redirect, so in JSON mode the fatal message reaches
            // standard error.
            AnsiConsole.MarkupLine($"[red]✗ Fatal error: {ex.Message.EscapeMarkup()}[/]");
            // Any exception escaping setup or command dispatch becomes exit code 1.
            return 1;
        }
        finally
        {
            // Runs after either return above, so logging is shut down on every path out of Main
            // that does not go through Environment.Exit.
            Services.LoggingService.Shutdown();
        }
    }

    /// <summary>
    /// Logs and reports exceptions that reach the AppDomain. Non-Exception objects are ignored.
    /// </summary>
    private static void OnUnhandledException(object? sender, UnhandledExceptionEventArgs e)
    {
        // ExceptionObject is typed as object because the runtime can raise non-Exception values.
        // The pattern both filters and casts.
        if (e.ExceptionObject is Exception exception)
        {
            Services.LoggingService.LogError(exception, "Unhandled exception in AppDomain");
            // Unlike the catch in Main, this handler prints nothing, so the capture ID is not
            // shown.
            Sentry.SentrySdk.CaptureException(exception);
            // Blocks on the flush because this handler is synchronous and the process may end as
            // soon as it returns.
            Sentry.SentrySdk.FlushAsync(TimeSpan.FromSeconds(5)).GetAwaiter().GetResult();
        }
    }

    /// <summary>
    /// Reports task exceptions nobody awaited. SetObserved then marks them handled so the runtime's
    /// escalation policy does not apply.
    /// </summary>
    private static void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        // Fires when a faulted task whose exception was never read is finalized. That can happen
        // well after the task failed, at a time the garbage collector chooses.
        Services.LoggingService.LogError(e.Exception, "Unobserved task exception");
        Sentry.SentrySdk.CaptureException(e.Exception);
        e.SetObserved();
    }

    /// <summary>
    /// Called at startup and after every console clear, because AnsiConsole.Clear removes the
    /// banner along with everything else.
    /// </summary>
    private static void ShowBanner()
    {
        // FigletText renders the title in large block letters, centered to the console width.
        AnsiConsole.Write(
            new FigletText("LanvaFen - CLI")
                .Centered()
                .Color(Color.Aqua));
        
        // Show environment info
        var environmentName = Services.AppSettingsService.GetEnvironmentName();
        // Unknown environment names fall back to cyan.
        var envColor = environmentName switch
        {
            "Development" => "yellow",
            "Staging" => "orange1",
            "Production" => "green",
            _ => "cyan"
        };
        
        // Get actual version from assembly
        var version = typeof(Program).Assembly.GetName().Version;
        // The version is read from the assembly. If it were null, the first three parts would
        // print empty, giving "...0".
        var versionString = $"{version?.Major}.{version?.Minor}.{version?.Build}.{version?.Revision ?? 0}";
        
        // The outer dim tag wraps the whole line and the inner tag colours only the environment
        // name, so the two closing tags close them in reverse order.
        AnsiConsole.MarkupLine($"[dim]Cloud CLI v{versionString} - Environment: [{envColor}]{environmentName}[/][/]");
    }

    /// <summary>
    /// Prints a fixed panel with the same four-part version format as the banner. The runtime line
    /// is literal text, not read from the running runtime.
    /// </summary>
    private static void ShowVersion()
    {
        var version = typeof(Program).Assembly.GetName().Version;
        var versionString = $"{version?.Major}.{version?.Minor}.{version?.Build}.{version?.Revision ?? 0}";
        
        var panel = new Panel(
            new Markup($"[cyan]IxteRia[/]\n" +
                      $"[dim]Version:[/] v{versionString}\n" +
                      $"[dim]Runtime:[/] .NET 8.0\n" +
                      $"[dim]Website:[/] https://portal.example\n" +
                      $"[dim]Docs:[/] https://docs.portal.example/documentation"))
        {
            Header = new PanelHeader("ℹ️  Version Info"),
            Border = BoxBorder.Rounded
        };
        
        AnsiConsole.Write(panel);
    }

    /// <summary>
    /// The first tuple element is true on every path that returns; an outdated version exits
    /// instead of returning. The message is Spectre markup for the caller to print.
    /// </summary>
    private static async Task<(bool success, string? versionMessage, bool updateAvailable)> CheckVersionAsync()
    {
        // Every exception from the request or from handling its answer drops to the catch, which
        // lets the CLI carry on with a warning message.
        try
        {
            // Uses the API address from the current environment settings, not a URL saved in the
            // config file. The client gets no auth token, so this check works before login.
            var env = Services.AppSettingsService.GetCurrentEnvironment();
            var apiClient = new Services.ApiClient(env.ApiUrl);
            // The value sent is the CLI's own version as VersionHelper reports it. The server
            // decides whether it is valid and which version is latest.
            var currentVersion = Utils.VersionHelper.GetCurrentVersion();
            
            Services.LoggingService.LogInfo("Checking version with API. Current version: {Version}, API: {ApiUrl}", currentVersion, env.ApiUrl);
            
            // The call's own success flag is not checked here; only whether a Result came back
            // decides the path below.
            var result = await apiClient.CheckVersionAsync(currentVersion);
            
            // A null Result means the API answered without a usable payload. The CLI continues
            // with a warning.
            if (result.Result != null)
            {
                var versionCheck = result.Result;
                
                // An invalid version blocks every command: this branch ends with Environment.Exit
                // and never returns to Main.
                if (!versionCheck.IsVersionValid)
                {
                    // The console is cleared so the update panel stands alone, and the banner is
                    // drawn again because the clear removed it.
                    AnsiConsole.Clear();
                    ShowBanner();
                    AnsiConsole.WriteLine();
                    
                    var panel = new Panel(
                        new Markup($"[red]✗ CLI Version Outdated[/]\n\n" +
                                  $"{versionCheck.UpdateMessage}\n\n" +
                                  $"[cyan]Current Version:[/] v{versionCheck.CurrentVersion}\n" +
                                  $"[cyan]Minimum Required:[/] v{versionCheck.MinimumVersion}\n" +
                                  $"[cyan]Latest Version:[/] v{versionCheck.LatestVersion}\n\n" +
                                  $"[yellow]Download the latest version:[/]\n" +
                                  $"[cyan]{versionCheck.DownloadUrl}[/]"))
                    {
                        Header = new PanelHeader("🔒 Update Required"),
                        Border = BoxBorder.Heavy,
                        BorderStyle = new Style(Color.Red)
                    };
                    
                    AnsiConsole.Write(panel);
                    AnsiConsole.WriteLine();
                    AnsiConsole.MarkupLine("[dim]Press any key to exit...[/]");
                    // Waits for a key so the message can be read before the process exits.
                    if (!Console.IsInputRedirected)
                    {
                        // Console.ReadKey throws when input is redirected, so the wait is skipped
                        // there and a piped or scripted run exits at once. The true argument keeps
                        // the pressed key from being echoed.
                        Console.ReadKey(true);
                    }
                    
                    Services.LoggingService.LogWarning(
                        "CLI blocked due to outdated version. Current: {Current}, Minimum: {Minimum}", 
                        versionCheck.CurrentVersion, 
                        versionCheck.MinimumVersion);
                    
                    Services.LoggingService.Shutdown();
                    // Environment.Exit ends the process without returning through Main's finally,
                    // so logging is shut down just before it. The CLI stops here with exit code 1
                    // whatever command was requested, even "version" or "logout".
                    Environment.Exit(1);
                }

                // Reached only with a valid version. An available update still lets the CLI run,
                // and the yellow message is returned for display.
                if (versionCheck.UpdateAvailable)
                {
                    Services.LoggingService.LogInfo("Update available. Current: {Current}, Latest: {Latest}", 
                        versionCheck.CurrentVersion, 
                        versionCheck.LatestVersion);
                    
                    // The third element true marks that a newer version exists. The message
                    // includes the download link the server sent.
                    return (true, $"[yellow]⚠ Update Available[/] - Current: v{versionCheck.CurrentVersion} | Latest: v{versionCheck.LatestVersion} - [cyan]{versionCheck.DownloadUrl}[/]", true);
                }
                
                Services.LoggingService.LogInfo("CLI is up to date. Version: {Version}", versionCheck.CurrentVersion);
                // When up to date, a green message is returned and the third element is false.
                return (true, $"[green]✓ CLI up to date[/] [dim](v{versionCheck.CurrentVersion})[/]", false);
            }
            
            // If API call failed, allow to continue but warn
            Services.LoggingService.LogWarning("Version check API returned unsuccessful response");
            // Reached when the API answered without a Result. The CLI continues, and only the
            // wording of the message shows that no check took place.
            return (true, $"[yellow]⚠[/] [dim]Could not verify CLI version (API error). Continuing anyway...[/]", false);
        }
        catch (Exception ex)
        {
            // Network failures and other exceptions land here. The error text is embedded in the
            // returned message for the caller to print.
            Services.LoggingService.LogError(ex, "Version check failed");
            // If check fails, allow to continue
            return (true, $"[yellow]⚠[/] [dim]Could not verify CLI version. Error: {ex.Message}[/]", false);
        }
    }

    /// <summary>
    /// Loops until Exit is chosen, redrawing the screen each time. Errors from a menu action are
    /// shown and the loop continues rather than ending the program.
    /// </summary>
    private static async Task<int> ShowInteractiveMenuAsync(string? versionMessage = null, bool updateAvailable = false)
    {
        // Auth state and config are read once. Login reloads both and logout resets the flag.
        bool isAuthenticated = Models.ConfigService.IsAuthenticated();
        // Loaded once. Each redraw reads Email, ApiUrl and Token from this copy until Login
        // reloads it.
        var config = Models.ConfigService.Load();

        // Only the Exit choice leaves this loop. Every other path, including a caught exception,
        // comes back here to redraw.
        while (true)
        {
            // Clearing first and then drawing the banner again gives each pass a fresh screen with
            // the same header.
            AnsiConsole.Clear();
            ShowBanner();
            
            // Show environment and API info
            var env = Services.AppSettingsService.GetCurrentEnvironment();
            var environmentName = Services.AppSettingsService.GetEnvironmentName();
            var envColor = environmentName switch
            {
                "Development" => "yellow",
                "Staging" => "orange1",
                "Production" => "green",
                _ => "cyan"
            };
            // The API shown here comes from the current environment settings. The calls below use
            // config.ApiUrl, which ConfigService.Load takes from the same settings only when the
            // saved value is empty.
            AnsiConsole.MarkupLine($"[dim]Environment: [{envColor}]{environmentName}[/] | API: {env.ApiUrl}[/]");
            
            // Show version message if available
            if (!string.IsNullOrEmpty(versionMessage))
            {
                AnsiConsole.MarkupLine(versionMessage);
            }
            
            AnsiConsole.WriteLine();
            
            // The session is checked against the server only while the local flag says logged in.
            // A failed check below clears the flag, so this same pass already offers Login.
            if (isAuthenticated)
            {
                // Validate token and get user info
                string planDisplay = "";
                bool authValid = false;
                
                // Runs on every redraw, so an expired token is noticed each time the user returns
                // to the menu. The flags set inside the lambda are read after it finishes.
                await AnsiConsole.Status()
                    .Spinner(Spinner.Known.Dots)
                    .StartAsync("[dim]Loading account information...[/]", async ctx =>
                    {
                        try
                        {
                            // The null-forgiving operator relies on isAuthenticated, which was set
                            // from the saved token being non-empty.
                            var apiClient = new Services.ApiClient(config.ApiUrl);
                            apiClient.SetAuthToken(config.Token!);
                            
                            // Try to validate token by calling a lightweight endpoint
                            var response = await apiClient.CanUploadAsync(1024 * 1024L); // Test with 1MB
                            
                            // Only IsSuccess and a non-null Result count here. The CanUpload
                            // verdict in that result is never read, and a null response also falls
                            // to the failure branch.
                            if (response?.IsSuccess == true && response.Result != null)
                            {
                                authValid = true;
                                
                                if (!string.IsNullOrEmpty(response.Result.PlanName))
                                {
                                    var planName = response.Result.PlanName;
                                    // Matched case-insensitively; unknown plan names are gray.
                                    var planColor = planName.ToLower() switch
                                    {
                                        "basic" => "blue",
                                        "professional" => "cyan",
                                        "enterprise" => "purple",
                                        "ultimate" => "yellow",
                                        _ => "gray"
                                    };
                                    // The plan name goes into markup as received.
                                    planDisplay = $" [dim]|[/] Plan: [{planColor}]{planName}[/]";
                                }
                                
                                ctx.Status("[dim]Account information loaded[/]");
                            }
                            else
                            {
                                // Token invalid or expired
                                authValid = false;
                                // Clearing the flag makes the choice list built below, in this
                                // same pass, offer Login instead of the upload actions.
                                isAuthenticated = false;
                                ctx.Status("[red]Authentication failed[/]");
                            }
                        }
                        catch
                        {
                            // Token validation failed
                            authValid = false;
                            // Any exception, for example a network error, is treated the same as a
                            // rejected token, and the user is shown as logged out until they log
                            // in again.
                            isAuthenticated = false;
                        }
                    });
                
                if (authValid)
                {
                    // planDisplay stays empty when the server sent no plan name, so the line then
                    // ends after the email.
                    AnsiConsole.MarkupLine($"[green]✓[/] Logged in as [cyan]{config.Email}[/]{planDisplay}");
                    AnsiConsole.WriteLine();
                }
                else
                {
                    // This message shows on this pass only. Because isAuthenticated is now false,
                    // later passes skip the server call and show the Not logged in line instead.
                    AnsiConsole.MarkupLine($"[red]✗[/] [dim]Session expired. Please login again.[/]");
                    AnsiConsole.WriteLine();
                }
            }
            else
            {
                AnsiConsole.MarkupLine("[yellow]⚠[/] [dim]Not logged in[/]");
                AnsiConsole.WriteLine();
            }

            // The list is rebuilt on every pass, so it reflects the latest login state and
            // pending-upload count.
            var menuChoices = new List<string>();
            
            if (!isAuthenticated)
            {
                menuChoices.Add("🔐 Login");
            }
            else
            {
                // Check for pending uploads
                var multipartUpload = new Services.MultipartUploadService();
                // Scanned on every redraw while logged in. A new service instance is created each
                // time, and nothing carries over between passes.
                var pendingUploads = multipartUpload.FindAllPendingUploads();
                
                Services.LoggingService.LogInfo($"Pending uploads scan: Found {pendingUploads.Count} uploads");
                foreach (var upload in pendingUploads)
                {
                    Services.LoggingService.LogInfo($"  - {Path.GetFileName(upload.FilePath)}: " +
                        $"{upload.CompletedParts.Count}/{upload.TotalParts} parts");
                }
                
                if (pendingUploads.Any())
                {
                    // The count is part of the label, so the switch below matches this entry by
                    // prefix rather than with a constant case.
                    menuChoices.Add($"⏸️  Resume Pending Upload ({pendingUploads.Count})");
                    // These debug lines appear on screen on every pass for logged-in users, in
                    // addition to the log entries above.
                    AnsiConsole.MarkupLine($"[dim]Debug: Found {pendingUploads.Count} pending upload(s)[/]");
                }
                else
                {
                    AnsiConsole.MarkupLine("[dim]Debug: No pending uploads found[/]");
                }
                
                menuChoices.Add("📤 Upload Build");
                menuChoices.Add("📦 Upload DLC Build");
                menuChoices.Add("📊 Check Build Status");
                menuChoices.Add("🔄 Retry Failed Build");
                menuChoices.Add("✂\uFE0F  Remove Files from Build");
                menuChoices.Add("🌍 Manage Environments");
                menuChoices.Add("📋 List My Apps");
                menuChoices.Add("✅ Check Upload Permission");
                menuChoices.Add("🚪 Logout");
            }
            
            // Version Info and Exit are offered in both login states.
            menuChoices.Add("ℹ️  Version Info");
            menuChoices.Add("❌ Exit");

            // The prompt returns the chosen string itself, which the switch below matches.
            var choice = AnsiConsole.Prompt(
                new SelectionPrompt<string>()
                    .Title("[cyan]What would you like to do?[/]")
                    .PageSize(10)
                    .AddChoices(menuChoices));

            // The raw choice string, emoji included, goes into the log.
            Services.LoggingService.LogInfo("User selected menu option: {Choice}", choice);

            // Clearing before the action removes the menu prompt, so the action's output starts
            // under a fresh banner.
            AnsiConsole.Clear();
            ShowBanner();

            try
            {
                // The cases compare the exact strings added above. A label changed in one place
                // but not the other matches nothing, so the switch does nothing and the code below
                // just waits for a key.
                switch (choice)
                {
                    case "🔐 Login":
                        // Login is called with three nulls. Afterwards both the flag and the
                        // cached config are read again from disk.
                        await Commands.LoginCommand.ExecuteAsync(null, null, null);
                        // Reload config after login
                        isAuthenticated = Models.ConfigService.IsAuthenticated();
                        config = Models.ConfigService.Load();
                        break;
                        
                    // The pattern binds the choice to c and tests its prefix, so it matches
                    // whatever count follows in the label.
                    case var c when c.StartsWith("⏸️  Resume Pending Upload"):
                        await HandleResumePendingUploadAsync();
                        break;
                        
                    case "📋 List My Apps":
                        // false turns JSON output off for the menu.
                        await Commands.ListAppsCommand.ExecuteAsync(false);
                        break;

                    case "📤 Upload Build":
                        await HandleInteractiveUploadAsync();
                        break;

                    case "📦 Upload DLC Build":
                        await HandleInteractiveDlcUploadAsync();
                        break;

                    case "📊 Check Build Status":
                        await HandleInteractiveBuildStatusAsync();
                        break;

                    case "🔄 Retry Failed Build":
                        await HandleInteractiveRetryBuildAsync();
                        break;

                    case "✂\uFE0F  Remove Files from Build":
                        await HandleInteractiveRemoveFilesAsync();
                        break;

                    case "🌍 Manage Environments":
                        await HandleInteractiveEnvironmentsAsync();
                        break;

                    case "✅ Check Upload Permission":
                        await HandleInteractiveCanUploadAsync();
                        break;

                    case "🚪 Logout":
                        Models.ConfigService.Clear();
                        AnsiConsole.MarkupLine("[green]✓[/] Logged out successfully");
                        // Only the flag is reset. The old config copy is not read while logged out
                        // and is replaced on the next Login.
                        isAuthenticated = false;
                        break;

                    case "ℹ️  Version Info":
                        ShowVersion();
                        break;

                    case "❌ Exit":
                        AnsiConsole.MarkupLine("[cyan]👋 Goodbye![/]");
                        Services.LoggingService.LogInfo("User chose to exit");
                        // Exit code 0 goes back to Main, which returns the menu's result directly
                        // because no command was parsed.
                        Services.LoggingService.Shutdown();
                        return 0;
                }

                // Waits for a key after every action so its output is not wiped by the clear at
                // the top of the loop.
                if (choice != "❌ Exit")
                {
                    AnsiConsole.WriteLine();
                    AnsiConsole.MarkupLine("[dim]Press any key to continue...[/]");
                    // ReadKey(true) waits without echoing the key; the next pass then clears the
                    // screen.
                    Console.ReadKey(true);
                }
            }
            catch (Exception ex)
            {
                // Exceptions from any menu action are logged and shown here, including failed list
                // requests not caught inside the handlers, and then the loop continues.
                Services.LoggingService.LogError(ex, "Error in interactive menu");
                AnsiConsole.MarkupLine($"[red]Error:[/] {ex.Message.EscapeMarkup()}");
                AnsiConsole.WriteLine();
                AnsiConsole.MarkupLine("[dim]Press any key to continue...[/]");
                Console.ReadKey(true);
            }
        }
    }

    /// <summary>
    /// Picks an app, shows its last upload and limits, asks for file and options, then runs
    /// UploadCommand with status on and confirmations still asked.
    /// </summary>
    private static async Task HandleInteractiveUploadAsync()
    {
        // Starts at 0, but every path that reaches the upload assigns it first, either from the
        // list lookup or from a successful parse.
        long appId = 0;
        var config = Models.ConfigService.Load();
        var apiClient = new Services.ApiClient(config.ApiUrl);
        apiClient.SetAuthToken(config.Token!);
        
        // Try to load and display apps using Spectre
        Models.ListAppsResponse? apps = null;
        // The lambda sets apps while the spinner runs. The variable is read only after the await,
        // once the request has finished.
        await AnsiConsole.Status()
            .Spinner(Spinner.Known.Dots)
            .StartAsync("[yellow]Loading apps...[/]", async ctx =>
            {
                // An exception from this request is not caught in this method, so it goes up to
                // the menu loop's catch.
                var appsResult = await apiClient.ListAppsAsync();
                if (appsResult.IsSuccess && appsResult.Result != null)
                {
                    apps = appsResult.Result;
                }
            });
        
        // Manual app-ID entry is only offered alongside a non-empty list. With no apps the flow
        // returns.
        if (apps != null && apps.Apps.Count > 0)
        {
            // Show selection menu with apps
            var choices = new List<string>
            {
                "[yellow]⌨️  Enter App ID manually[/]"
            };
            
            // Add apps to choices
            var appLookup = new Dictionary<string, long>();
            foreach (var app in apps.Apps)
            {
                // The ID in the display text keeps the keys distinct even when two apps share a
                // name, so the lookup maps each entry back to one app.
                var display = $"[cyan]{app.Name.EscapeMarkup()}[/] [dim](ID: {app.Id})[/]";
                choices.Add(display);
                appLookup[display] = app.Id;
            }
            
            choices.Add("[yellow]← Back to main menu[/]");
            
            var appChoice = AnsiConsole.Prompt(
                new SelectionPrompt<string>()
                    .Title("[cyan]Select an app:[/]")
                    .PageSize(10)
                    .AddChoices(choices));
            
            // Choices are compared by their exact markup strings, which is also how the dictionary
            // lookup below works.
            if (appChoice == "[yellow]← Back to main menu[/]")
            {
                return;
            }
            
            if (appChoice == "[yellow]⌨️  Enter App ID manually[/]")
            {
                // Manual entry
                var appIdStr = AnsiConsole.Ask<string>("[cyan]Enter App ID:[/]");
                // TryParse leaves appId as 0 on failure, but the method returns at once, so 0 is
                // never sent.
                if (!long.TryParse(appIdStr, out appId))
                {
                    AnsiConsole.MarkupLine("[red]Invalid App ID[/]");
                    return;
                }
            }
            else
            {
                // App selected from list
                appId = appLookup[appChoice];
                // The ID came from the list just shown, so First always finds it.
                var appName = apps.Apps.First(a => a.Id == appId).Name;
                AnsiConsole.WriteLine();
                AnsiConsole.MarkupLine($"[green]✓[/] Selected app: [cyan]{appName.EscapeMarkup()}[/] [dim](ID: {appId})[/]");
            }
        }
        else
        {
            // No apps available, show warning and back to menu
            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine("[yellow]⚠ No applications found[/]");
            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine("[dim]You need to create an application first before uploading builds.[/]");
            AnsiConsole.MarkupLine("[dim]Visit:[/] [cyan]https://app.portal.example[/]");
            AnsiConsole.WriteLine();
            return;
        }

        // Show the last uploaded file for this app, if it still exists
        var lastUploadedFile = Models.ConfigService.GetLastUploadedFile(appId);
        // Shown only when a path is recorded and the file still exists.
        if (!string.IsNullOrEmpty(lastUploadedFile) && File.Exists(lastUploadedFile))
        {
            // FileInfo is read only for display. LastWriteTime is local time, formatted with a
            // fixed pattern.
            var lastFileInfo = new FileInfo(lastUploadedFile);
            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine($"[dim]ℹ Last uploaded file for App #{appId}:[/] [cyan]{lastUploadedFile.EscapeMarkup()}[/]");
            AnsiConsole.MarkupLine($"[dim]  Size:[/] {Utils.FileHelper.FormatFileSize(lastFileInfo.Length)} [dim]|[/] [dim]Modified:[/] {lastFileInfo.LastWriteTime:yyyy-MM-dd HH:mm:ss}");
            AnsiConsole.WriteLine();
        }

        // Load and display max file size from plan
        AnsiConsole.WriteLine();
        // Lines printed inside this lambda appear while the spinner runs. A failure here only
        // changes what is displayed and never stops the upload flow.
        await AnsiConsole.Status()
            .Spinner(Spinner.Known.Dots)
            .StartAsync("[dim]Loading plan information...[/]", async ctx =>
            {
                // The probe size is 10,485,760 bytes, that is 10 × 1024 × 1024. Only the plan name
                // and limit fields of the answer are used, and its CanUpload verdict is ignored.
                try
                {
                    // Check app-specific limits (overrides plan limits if set)
                    var result = await apiClient.CanUploadAsync(10485760L, appId);
                    if (result?.IsSuccess == true && result.Result != null)
                    {
                        var info = result.Result;
                        ctx.Status("[dim]Plan information loaded[/]");
                        AnsiConsole.WriteLine();
                        if (!string.IsNullOrEmpty(info.PlanName))
                        {
                            AnsiConsole.MarkupLine($"[dim]📋 Your plan:[/] [cyan]{info.PlanName}[/]");
                        }
                        
                        // Show app-specific limits if available
                        int? compressedLimit = info.CustomMaxCompressedSizeGB ?? info.MaxCompressedSizeGB;
                        // The app's custom limit, when set, wins over the plan limit. With both
                        // null, the matching line below is skipped.
                        int? uncompressedLimit = info.CustomMaxUncompressedSizeGB ?? info.MaxUncompressedSizeGB;
                        
                        if (compressedLimit.HasValue)
                        {
                            // -1 means unlimited, and any other value is printed as gigabytes, so
                            // 20 becomes 20 GB.
                            var displayText = compressedLimit.Value == -1 ? "[green]Unlimited[/]" : $"[yellow]{compressedLimit.Value} GB[/]";
                            AnsiConsole.MarkupLine($"[dim]📏 Max compressed (ZIP):[/] {displayText}");
                        }
                        if (uncompressedLimit.HasValue)
                        {
                            var displayText = uncompressedLimit.Value == -1 ? "[green]Unlimited[/]" : $"[yellow]{uncompressedLimit.Value} GB[/]";
                            AnsiConsole.MarkupLine($"[dim]📦 Max uncompressed:[/] {displayText}");
                        }
                        // Zero or a negative count hides this line.
                        if (info.MaxBuildFileCount > 0)
                        {
                            AnsiConsole.MarkupLine($"[dim]🗂️  Max files per build:[/] [yellow]{info.MaxBuildFileCount:N0}[/]");
                        }
                    }
                    else
                    {
                        // Fallback if we can't get plan info
                        AnsiConsole.WriteLine();
                        // Display text only; nothing enforces this figure.
                        AnsiConsole.MarkupLine("[dim]📏 Maximum file size:[/] [yellow]50 GB[/]");
                    }
                }
                catch
                {
                    // Fallback if API call fails
                    AnsiConsole.WriteLine();
                    AnsiConsole.MarkupLine("[dim]📏 Maximum file size:[/] [yellow]50 GB[/]");
                }
            });

        AnsiConsole.WriteLine();
        AnsiConsole.MarkupLine("[dim]💡 Tip: You can drag and drop the file here[/]");
        // The cleaning below handles the text a terminal pastes when a file is dropped onto it.
        var filePath = AnsiConsole.Ask<string>("[cyan]Enter file path:[/]");
        
        // Clean the path - remove quotes and PowerShell '& ' prefix
        filePath = filePath.Trim();
        // PowerShell drag-and-drop inserts text like: & 'C:\Builds\game.zip'. Dropping "& " and
        // then the outer quotes gives C:\Builds\game.zip. Only leading and trailing characters are
        // removed.
        if (filePath.StartsWith("& "))
        {
            filePath = filePath.Substring(2).Trim();
        }
        // All leading and trailing double quotes are removed first, then single quotes, so a path
        // wrapped in either kind comes out bare. Quotes inside the path are kept.
        filePath = filePath.Trim('"').Trim('\'');

        // Validate file
        var (isValid, error) = Utils.FileHelper.ValidateFile(filePath);
        // The path is validated before any question about notes or merging, so a bad path ends the
        // flow without further prompts.
        if (!isValid)
        {
            AnsiConsole.WriteLine();
            // The validation message is escaped because it may contain brackets that Spectre would
            // read as markup.
            AnsiConsole.MarkupLine($"[red]✗[/] {error!.EscapeMarkup()}");
            AnsiConsole.WriteLine();
            return;
        }

        // Defaults to no, so pressing Enter skips notes and buildNotes stays null.
        var addNotes = AnsiConsole.Confirm("Add build notes?", false);
        string? buildNotes = null;
        if (addNotes)
        {
            buildNotes = AnsiConsole.Ask<string>("[cyan]Build notes:[/]");
        }

        // Merge build options
        long? baselineBuildId = null;
        List<string>? removedPaths = null;

        // Defaults to no. Answering yes leads to choosing a baseline build next.
        var isMerge = AnsiConsole.Confirm("[teal]Merge build?[/] (upload only changed/new files into an existing build)", false);
        if (isMerge)
        {
            // Fetch eligible merge candidates
            Models.MergeCandidatesResponse? candidates = null;
            // Errors during this fetch are caught inside the lambda and printed. candidates then
            // stays null, so the flow falls through to manual entry.
            await AnsiConsole.Status()
                .Spinner(Spinner.Known.Dots)
                .StartAsync("[yellow]Loading eligible builds...[/]", async ctx =>
                {
                    try
                    {
                        var result = await apiClient.GetMergeCandidatesAsync(appId);
                        if (result.IsSuccess && result.Result != null)
                        {
                            candidates = result.Result;
                        }
                    }
                    catch (Exception fetchEx)
                    {
                        AnsiConsole.MarkupLine($"[red]Error loading builds: {Spectre.Console.Markup.Escape(fetchEx.Message)}[/]");
                    }
                });

            // When candidates exist, the user can pick from the list or type an ID. When there are
            // none, only manual entry remains.
            if (candidates != null && candidates.Builds.Count > 0)
            {
                var buildChoices = new List<string> { "[yellow]⌨️  Enter Build ID manually[/]" };
                var buildLookup = new Dictionary<string, long>();

                foreach (var build in candidates.Builds)
                {
                    var envInfo = !string.IsNullOrEmpty(build.EnvironmentNames)
                        ? $" [green]● {Spectre.Console.Markup.Escape(build.EnvironmentNames)}[/]"
                        : " [dim]No environment[/]";
                    // The size shown is each candidate's deployed patch size.
                    var sizeStr = Utils.FileHelper.FormatFileSize(build.DeployedPatchSizeInBytes);
                    // Local time with the invariant culture gives the same date layout on every
                    // system locale.
                    var dateStr = build.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
                    // Notes over 40 characters are cut to 40 plus "...".
                    var notesStr = !string.IsNullOrEmpty(build.BuildNotes)
                        ? $" [dim]| {Spectre.Console.Markup.Escape(build.BuildNotes.Length > 40 ? build.BuildNotes.Substring(0, 40) + "..." : build.BuildNotes)}[/]"
                        : "";
                    // The two flags from the server are shown as separate tags: HasBeenMerged adds
                    // "← merged" at the end, and IsMergeBuild adds "(merge)" after the build
                    // number.
                    var mergeTag = build.HasBeenMerged ? " [teal]← merged[/]" : "";
                    var mergeLabel = build.IsMergeBuild ? " [teal](merge)[/]" : "";
                    var versionStr = !string.IsNullOrEmpty(build.PatchVersion) ? $"v{build.PatchVersion}" : "v?";

                    // The whole markup string is the dictionary key, and the build number inside
                    // it keeps each key distinct.
                    var display = $"[cyan]Build #{build.AppBuildId}[/]{mergeLabel} [dim]({versionStr})[/]{envInfo} [dim]| {dateStr} | {sizeStr} | {build.FileCount} files{mergeTag}[/]{notesStr}";
                    buildChoices.Add(display);
                    buildLookup[display] = build.AppBuildId;
                }

                var buildChoice = AnsiConsole.Prompt(
                    new SelectionPrompt<string>()
                        .Title("[teal]Select the baseline build to merge into:[/]")
                        .PageSize(12)
                        .AddChoices(buildChoices));

                if (buildChoice == "[yellow]⌨️  Enter Build ID manually[/]")
                {
                    var manualBuildIdStr = AnsiConsole.Ask<string>("[teal]Baseline Build ID:[/]");
                    if (long.TryParse(manualBuildIdStr, out var manualBuildId))
                    {
                        baselineBuildId = manualBuildId;
                    }
                    else
                    {
                        // On an invalid ID, baselineBuildId stays null and the upload continues as
                        // a full build, not a merge.
                        AnsiConsole.MarkupLine("[red]Invalid Build ID, skipping merge build[/]");
                    }
                }
                else
                {
                    // The choice came from the list just built, so the lookup always finds the
                    // key.
                    baselineBuildId = buildLookup[buildChoice];
                    AnsiConsole.MarkupLine($"[green]✓[/] Selected baseline: [cyan]Build #{baselineBuildId}[/]");
                }
            }
            else
            {
                // Reached when the fetch failed, threw or returned no builds. An ID typed here is
                // sent as is, without being checked against any list.
                AnsiConsole.MarkupLine("[yellow]⚠ No eligible builds found for this app. Falling back to manual entry.[/]");
                var manualBuildIdStr = AnsiConsole.Ask<string>("[teal]Baseline Build ID:[/]");
                if (long.TryParse(manualBuildIdStr, out var manualBuildId))
                {
                    baselineBuildId = manualBuildId;
                }
                else
                {
                    AnsiConsole.MarkupLine("[red]Invalid Build ID, skipping merge build[/]");
                }
            }

            // Removal paths only apply to a merge, so they are asked for only once a baseline is
            // set.
            if (baselineBuildId.HasValue)
            {
                // Asked only for merges. The default no leaves removedPaths null.
                var removeFiles = AnsiConsole.Confirm("Remove files from baseline?", false);
                if (removeFiles)
                {
                    AnsiConsole.MarkupLine("[dim]Enter file paths to remove (one per line, empty line to finish):[/]");
                    removedPaths = new List<string>();
                    while (true)
                    {
                        // The empty default lets a bare Enter return string.Empty, which ends the
                        // loop. Without a default, the prompt would not accept an empty line.
                        var path = AnsiConsole.Ask<string>("[dim]Path (empty to finish):[/]", string.Empty);
                        if (string.IsNullOrWhiteSpace(path))
                            break;
                        // Each path is trimmed at both ends but otherwise kept as typed.
                        removedPaths.Add(path.Trim());
                    }
                    
                    // An empty list becomes null, matching how the command-line path passes "no
                    // removals".
                    if (removedPaths.Count == 0)
                        removedPaths = null;
                }
            }
        }

        // Execute upload
        await Commands.UploadCommand.ExecuteAsync(appId, filePath, buildNotes, true, baselineBuildId, removedPaths, false);
    }

    /// <summary>
    /// Unlike the game upload, this flow offers no manual app ID and no merge. Baseline and
    /// removals are always passed as null.
    /// </summary>
    private static async Task HandleInteractiveDlcUploadAsync()
    {
        // Check if logged in
        if (!Models.ConfigService.IsAuthenticated())
        {
            // Reads the config file again rather than trusting the menu's flag, so a config
            // cleared since the last redraw stops the flow here.
            AnsiConsole.MarkupLine("[red]✗[/] Not authenticated. Please run [cyan]login[/] first.");
            return;
        }

        var config = Models.ConfigService.Load();
        var apiClient = new Services.ApiClient(config.ApiUrl);
        apiClient.SetAuthToken(config.Token!);
        
        // Get apps
        Models.ListAppsResponse? apps = null;
        await AnsiConsole.Status()
            .Spinner(Spinner.Known.Dots)
            .StartAsync("[yellow]Loading apps...[/]", async ctx =>
            {
                var appsResult = await apiClient.ListAppsAsync();
                if (appsResult.IsSuccess && appsResult.Result != null)
                {
                    apps = appsResult.Result;
                }
            });
        
        // This flow has no manual app ID option, so with no apps listed there is no way forward.
        if (apps == null || apps.Apps.Count == 0)
        {
            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine("[yellow]⚠ No applications found[/]");
            AnsiConsole.MarkupLine("[dim]You need to create an application first.[/]");
            return;
        }

        // Select app
        var appChoices = new List<string>();
        var appLookup = new Dictionary<string, long>();
        
        foreach (var app in apps.Apps)
        {
            var display = $"[cyan]{app.Name.EscapeMarkup()}[/] [dim](ID: {app.Id})[/]";
            appChoices.Add(display);
            appLookup[display] = app.Id;
        }
        
        // Back is added last. Its markup string cannot collide with an app entry, because app
        // entries start with the cyan tag.
        appChoices.Add("[yellow]← Back to main menu[/]");
        
        var appChoice = AnsiConsole.Prompt(
            new SelectionPrompt<string>()
                .Title("[cyan]Select an app:[/]")
                .PageSize(10)
                .AddChoices(appChoices));
        
        if (appChoice == "[yellow]← Back to main menu[/]")
        {
            return;
        }
        
        // Only list entries can reach here, so both the lookup and the First search find the app.
        var appId = appLookup[appChoice];
        var appName = apps.Apps.First(a => a.Id == appId).Name;
        AnsiConsole.WriteLine();
        AnsiConsole.MarkupLine($"[green]✓[/] Selected app: [cyan]{appName.EscapeMarkup()}[/] [dim](ID: {appId})[/]");

        // Get DLCs for this app
        Models.ListDlcsResponse? dlcs = null;
        
        await AnsiConsole.Status()
            .Spinner(Spinner.Known.Dots)
            .StartAsync("[yellow]Loading DLCs...[/]", async ctx =>
            {
                // An exception from this request is not caught here and goes up to the menu loop's
                // catch.
                var result = await apiClient.ListDlcsAsync(appId);
                if (result.IsSuccess && result.Result != null)
                {
                    dlcs = result.Result;
                }
            });
        
        // A failed request and an empty list both end the flow with the same message.
        if (dlcs == null || dlcs.Dlcs.Count == 0)
        {
            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine("[yellow]⚠ No DLCs found for this application[/]");
            AnsiConsole.MarkupLine("[dim]Create a DLC first at:[/] [cyan]https://app.portal.example[/]");
            return;
        }

        // Select DLC
        var dlcChoices = new List<string>();
        var dlcLookup = new Dictionary<string, long>();
        
        foreach (var dlc in dlcs.Dlcs)
        {
            // A BuildCount of zero shows "No builds", and any positive count shows that number.
            var buildInfo = dlc.BuildCount > 0 ? $"[dim]{dlc.BuildCount} builds[/]" : "[dim]No builds[/]";
            var display = $"[cyan]{dlc.Name.EscapeMarkup()}[/] [dim](ID: {dlc.Id})[/] - {buildInfo}";
            dlcChoices.Add(display);
            dlcLookup[display] = dlc.Id;
        }
        
        dlcChoices.Add("[yellow]← Back to main menu[/]");
        
        var dlcChoice = AnsiConsole.Prompt(
            new SelectionPrompt<string>()
                .Title("[cyan]Select a DLC:[/]")
                .PageSize(10)
                .AddChoices(dlcChoices));
        
        if (dlcChoice == "[yellow]← Back to main menu[/]")
        {
            return;
        }
        
        var dlcId = dlcLookup[dlcChoice];
        var dlcName = dlcs.Dlcs.First(d => d.Id == dlcId).Name;
        AnsiConsole.WriteLine();
        AnsiConsole.MarkupLine($"[green]✓[/] Selected DLC: [cyan]{dlcName.EscapeMarkup()}[/] [dim](ID: {dlcId})[/]");

        // Get file path
        AnsiConsole.WriteLine();
        AnsiConsole.MarkupLine("[dim]💡 Tip: You can drag and drop the file here[/]");
        var filePath = AnsiConsole.Ask<string>("[cyan]Enter file path:[/]");
        
        // This is the same cleaning as the game upload: trim, drop a leading "& ", then strip
        // outer double and single quotes.
        filePath = filePath.Trim();
        if (filePath.StartsWith("& "))
        {
            filePath = filePath.Substring(2).Trim();
        }
        filePath = filePath.Trim('"').Trim('\'');

        // Validate file
        var (isValid, error) = Utils.FileHelper.ValidateFile(filePath);
        if (!isValid)
        {
            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine($"[red]✗[/] {error!.EscapeMarkup()}");
            return;
        }

        var addNotes = AnsiConsole.Confirm("Add build notes?", false);
        string? buildNotes = null;
        if (addNotes)
        {
            buildNotes = AnsiConsole.Ask<string>("[cyan]Build notes:[/]");
        }

        // Execute upload
        await Commands.DlcUploadCommand.ExecuteAsync(dlcId, filePath, buildNotes, true, null, null, false);
    }

    /// <summary>
    /// Lists saved multipart upload states and lets the user resume, delete or cancel one. Deleting
    /// only clears the saved state through MultipartUploadService.
    /// </summary>
    private static async Task HandleResumePendingUploadAsync()
    {
        // The list is scanned again here instead of reusing the menu's scan, so it reflects the
        // saved states as they are at this moment.
        var multipartUpload = new Services.MultipartUploadService();
        var pendingUploads = multipartUpload.FindAllPendingUploads();
        
        if (!pendingUploads.Any())
        {
            AnsiConsole.MarkupLine("[yellow]No pending uploads found[/]");
            return;
        }

        // Create selection menu
        var choices = new List<string>();
        var uploadLookup = new Dictionary<string, Services.UploadState>();
        
        foreach (var upload in pendingUploads)
        {
            // Only the file name is shown in the list; the full path appears in the details panel.
            var fileName = Path.GetFileName(upload.FilePath);
            // Divided as double so a zero part count cannot throw; the value is only shown when at
            // least one part is done. Example: 3 of 8 parts gives 37.5.
            var progress = (double)upload.CompletedParts.Count / upload.TotalParts * 100;
            // LastUpdated is subtracted from UtcNow, so it is treated as a UTC time.
            var timeAgo = FormatTimeAgo(DateTime.UtcNow - upload.LastUpdated);
            
            // States with no completed parts show as not started rather than 0 percent.
            var statusText = upload.CompletedParts.Count == 0 
                ? $"[yellow]Not started[/] [dim]({upload.TotalParts} parts pending, {timeAgo})[/]"
                : $"[green]{progress:F1}%[/] complete [dim]({upload.CompletedParts.Count}/{upload.TotalParts} parts, {timeAgo})[/]";
            
            // The display string also serves as the dictionary key for finding the chosen state.
            var display = $"[cyan]{fileName.EscapeMarkup()}[/] - {statusText}";
            
            choices.Add(display);
            uploadLookup[display] = upload;
        }
        
        choices.Add("[yellow]← Back to main menu[/]");
        
        var selected = AnsiConsole.Prompt(
            new SelectionPrompt<string>()
                .Title("[cyan]Select a pending upload to resume:[/]")
                .PageSize(10)
                .AddChoices(choices));
        
        if (selected == "[yellow]← Back to main menu[/]")
        {
            return;
        }
        
        var pendingUpload = uploadLookup[selected];
        
        // Show details
        AnsiConsole.WriteLine();
        
        // Uses the same progress figure as the list, so 3 of 8 parts shows "3/8 parts (37.5%)".
        var details = pendingUpload.CompletedParts.Count == 0
            ? "[yellow]Not started[/]"
            : $"{pendingUpload.CompletedParts.Count}/{pendingUpload.TotalParts} parts ([green]{(double)pendingUpload.CompletedParts.Count / pendingUpload.TotalParts * 100:F1}%[/])";
            
        // The panel string is parsed as markup. The upload ID shows at most its first 30
        // characters and always ends with "...", even when it is shorter.
        var panel = new Panel(
            $"[cyan]File:[/] {pendingUpload.FilePath.EscapeMarkup()}\n" +
            $"[cyan]Size:[/] {Utils.FileHelper.FormatFileSize(pendingUpload.FileSize)}\n" +
            $"[cyan]Progress:[/] {details}\n" +
            $"[cyan]Last updated:[/] {pendingUpload.LastUpdated:yyyy-MM-dd HH:mm:ss}\n" +
            (pendingUpload.AppId.HasValue ? $"[cyan]App ID:[/] #{pendingUpload.AppId}\n" : "") +
            (pendingUpload.AppBuildId.HasValue ? $"[cyan]Build ID:[/] #{pendingUpload.AppBuildId}\n" : "") +
            (pendingUpload.UploadId != null ? $"[cyan]Upload ID:[/] [dim]{pendingUpload.UploadId.Substring(0, Math.Min(30, pendingUpload.UploadId.Length))}...[/]" : ""))
        {
            Header = new PanelHeader("⏸️ Upload Details"),
            Border = BoxBorder.Rounded,
            BorderStyle = new Style(Color.Aqua)
        };
        AnsiConsole.Write(panel);
        AnsiConsole.WriteLine();
        
        // Cancel falls to the default case, which does nothing.
        var action = AnsiConsole.Prompt(
            new SelectionPrompt<string>()
                .Title("[yellow]What would you like to do?[/]")
                .AddChoices("Resume upload", "Delete this pending upload", "Cancel"));
        
        switch (action)
        {
            case "Resume upload":
                // Verify file exists
                if (!File.Exists(pendingUpload.FilePath))
                {
                    AnsiConsole.MarkupLine($"[red]✗ File not found:[/] {pendingUpload.FilePath.EscapeMarkup()}");
                    AnsiConsole.MarkupLine("[yellow]Cleaning up invalid state...[/]");
                    // A state whose file is gone is cleared, using that missing path as the key,
                    // and is not resumed.
                    multipartUpload.ClearPendingUpload(pendingUpload.FilePath);
                    break;
                }

                // Check if this is a legacy state without AppId (from older versions)
                if (!pendingUpload.AppId.HasValue)
                {
                    AnsiConsole.MarkupLine("[red]✗ Legacy upload state without AppId detected.[/]");
                    AnsiConsole.MarkupLine("[yellow]This upload state is from an older version and cannot be resumed.[/]");
                    AnsiConsole.MarkupLine("[yellow]Cleaning up old state file...[/]");
                    // Without an AppId there is no app to pass to UploadCommand, so the state is
                    // removed instead of resumed.
                    multipartUpload.ClearPendingUpload(pendingUpload.FilePath);
                    AnsiConsole.MarkupLine("[green]✓ Cleared. Please start the upload again.[/]");
                    break;
                }

                // Resume upload - the UploadCommand will handle resume logic
                AnsiConsole.WriteLine();
                AnsiConsole.MarkupLine("[green]✓ Resuming upload...[/]");
                AnsiConsole.WriteLine();
                
                // Notes, baseline and removals are not carried over. Only the app ID and file path
                // come from the saved state.
                await Commands.UploadCommand.ExecuteAsync(
                    pendingUpload.AppId.Value, 
                    pendingUpload.FilePath, 
                    null,
                    true,
                    null,
                    null,
                    false
                );
                break;
                
            case "Delete this pending upload":
                // Clears the saved state for this path only; the file itself is not touched by
                // this code.
                multipartUpload.ClearPendingUpload(pendingUpload.FilePath);
                AnsiConsole.MarkupLine("[green]✓ Pending upload deleted[/]");
                break;
                
            default:
                break;
        }
    }

    /// <summary>
    /// Whole units, truncated: 90 minutes gives "1h ago", 10 days "1w ago", 45 days "1mo ago". A
    /// negative span has TotalMinutes below 1 and gives "just now".
    /// </summary>
    private static string FormatTimeAgo(TimeSpan timeAgo)
    {
        // Example: 30 seconds gives "just now", and 59.9 minutes gives "59m ago".
        if (timeAgo.TotalMinutes < 1)
            return "just now";
        if (timeAgo.TotalMinutes < 60)
            return $"{(int)timeAgo.TotalMinutes}m ago";
        // Hours are truncated, so 23 hours 59 minutes gives "23h ago".
        if (timeAgo.TotalHours < 24)
            return $"{(int)timeAgo.TotalHours}h ago";
        if (timeAgo.TotalDays < 7)
            return $"{(int)timeAgo.TotalDays}d ago";
        // Between 7 and 30 days the result is whole weeks, so 29 days gives "4w ago".
        if (timeAgo.TotalDays < 30)
            return $"{(int)(timeAgo.TotalDays / 7)}w ago";
        // Months are counted as 30 days, so 365 days gives "12mo ago".
        return $"{(int)(timeAgo.TotalDays / 30)}mo ago";
    }

    /// <summary>
    /// Lists active builds and then watches the chosen one. With no active builds it returns
    /// without offering manual entry.
    /// </summary>
    private static async Task HandleInteractiveBuildStatusAsync()
    {
        // The 0 is replaced on every path that reaches StatusCommand.
        long buildId = 0;
        var config = Models.ConfigService.Load();
        var apiClient = new Services.ApiClient(config.ApiUrl);
        apiClient.SetAuthToken(config.Token!);
        
        // Fetch active builds
        Models.ActiveBuildsResponse? activeBuilds = null;
        await AnsiConsole.Status()
            .Spinner(Spinner.Known.Dots)
            .StartAsync("[yellow]Loading active builds...[/]", async ctx =>
            {
                var result = await apiClient.GetActiveBuildsAsync();
                if (result.IsSuccess && result.Result != null)
                {
                    activeBuilds = result.Result;
                }
            });
        
        // With no active builds this flow ends, while the command-line status command still
        // accepts any build ID.
        if (activeBuilds == null || activeBuilds.Builds.Count == 0)
        {
            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine("[yellow]⚠ No active builds found[/]");
            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine("[dim]You don't have any active builds at the moment.[/]");
            AnsiConsole.MarkupLine("[dim]Upload a new build or check back later for in-progress builds.[/]");
            AnsiConsole.WriteLine();
            return;
        }

        // Show selection menu with active builds
        var choices = new List<string>
        {
            "[yellow]⌨️  Enter Build ID manually[/]"
        };
        
        var buildLookup = new Dictionary<string, long>();
        
        foreach (var build in activeBuilds.Builds)
        {
            // Statuses not listed here get a generic icon and white text, and are shown under
            // their raw name.
            var statusIcon = build.Status switch
            {
                "Enqueued" => "⏳",
                "DownloadingBuild" => "⬇️",
                "UnzippingBuild" => "📦",
                "CreatingPatch" => "🔧",
                "DeployingPatch" => "🚀",
                "Completed" => "✅",
                _ => "📊"
            };
            
            // This colour map parallels the icon map; an unlisted status gets white.
            var statusColor = build.Status switch
            {
                "Enqueued" => "yellow",
                "DownloadingBuild" => "blue",
                "UnzippingBuild" => "blue",
                "CreatingPatch" => "cyan",
                "DeployingPatch" => "magenta",
                "Completed" => "green",
                _ => "white"
            };
            
            // Builds the user does not own are marked as team builds.
            var teamLabel = build.IsOwnedByUser ? "" : " [dim](Team)[/]";
            var sizeStr = Utils.FileHelper.FormatFileSize(build.CompressedFileSize);
            // No culture is passed here, unlike the merge-candidate lists, so the current culture
            // formats the date.
            var dateStr = build.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
            
            // Format status without underscores
            var statusText = build.Status switch
            {
                "DownloadingBuild" => "Downloading",
                "UnzippingBuild" => "Unzipping",
                "CreatingPatch" => "Creating Patch",
                "DeployingPatch" => "Deploying",
                _ => build.Status
            };
            
            // Each entry combines the ID, coloured status, app, file, owner label, size and date.
            // The string is both the prompt label and the lookup key.
            var display = $"[dim]#{build.AppBuildId}[/] [{statusColor}]{statusIcon} {statusText}[/] - [cyan]{build.AppName.EscapeMarkup()}[/] - {build.FileName.EscapeMarkup()}{teamLabel} [dim]({sizeStr}) - {dateStr}[/]";
            
            if (!string.IsNullOrEmpty(build.BuildNotes))
            {
                var truncatedNotes = build.BuildNotes.Length > 60 ? build.BuildNotes.Substring(0, 60) + "..." : build.BuildNotes;
                // The notes go on a second line of the same choice, and the lookup key includes
                // them.
                display += $"\n    [blue]📝[/] [dim]{truncatedNotes.EscapeMarkup()}[/]";
            }
            
            choices.Add(display);
            buildLookup[display] = build.AppBuildId;
        }
        
        choices.Add("[yellow]← Back to main menu[/]");

        var choice = AnsiConsole.Prompt(
            new SelectionPrompt<string>()
                .Title("[cyan]Select a build to check status:[/]")
                .PageSize(10)
                .AddChoices(choices));
        
        if (choice == "[yellow]← Back to main menu[/]")
        {
            return;
        }
        
        if (choice == "[yellow]⌨️  Enter Build ID manually[/]")
        {
            // Manual entry
            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine("[dim]ℹ️  Enter the Build ID you want to check.[/]");
            AnsiConsole.MarkupLine("[dim]   After uploading a build, you'll receive a Build ID to track its progress.[/]");
            AnsiConsole.WriteLine();
            
            var buildIdStr = AnsiConsole.Ask<string>("[cyan]Enter Build ID:[/]");
            // A failed parse returns with a hint; buildId stays 0 but is never used.
            if (!long.TryParse(buildIdStr, out buildId))
            {
                AnsiConsole.MarkupLine("[red]✗ Invalid Build ID[/]");
                AnsiConsole.MarkupLine("[dim]Build ID must be a number (e.g., 456)[/]");
                return;
            }
        }
        else
        {
            // Build selected from list
            buildId = buildLookup[choice];
        }

        // Check build status with watching enabled
        await Commands.StatusCommand.ExecuteAsync(buildId, true, false);
    }

    /// <summary>
    /// Lists failed or cancelled builds, lets the user pick one or enter an ID, then runs
    /// RetryCommand with the chosen watch setting.
    /// </summary>
    private static async Task HandleInteractiveRetryBuildAsync()
    {
        long buildId = 0;
        var config = Models.ConfigService.Load();
        var apiClient = new Services.ApiClient(config.ApiUrl);
        apiClient.SetAuthToken(config.Token!);
        
        // Fetch retryable builds
        Models.RetryableBuildsResponse? retryableBuilds = null;
        await AnsiConsole.Status()
            .Spinner(Spinner.Known.Dots)
            .StartAsync("[yellow]Loading retryable builds...[/]", async ctx =>
            {
                var result = await apiClient.GetRetryableBuildsAsync();
                if (result.IsSuccess && result.Result != null)
                {
                    retryableBuilds = result.Result;
                }
            });
        
        // A failed request and an empty list both lead here. Unlike the status flow, the message
        // explains which builds qualify.
        if (retryableBuilds == null || retryableBuilds.Builds.Count == 0)
        {
            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine("[yellow]⚠ No retryable builds found[/]");
            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine("[dim]All your builds are either completed, in progress, or you don't have any builds yet.[/]");
            AnsiConsole.MarkupLine("[dim]Only Failed or Cancelled builds can be retried.[/]");
            AnsiConsole.WriteLine();
            return;
        }

        // Show selection menu with retryable builds
        var choices = new List<string>
        {
            "[yellow]⌨️  Enter Build ID manually[/]"
        };
        
        var buildLookup = new Dictionary<string, long>();
        
        foreach (var build in retryableBuilds.Builds)
        {
            // Any status other than "Failed" gets the yellow warning style.
            var statusIcon = build.Status == "Failed" ? "✗" : "⚠";
            var statusColor = build.Status == "Failed" ? "red" : "yellow";
            var teamLabel = build.IsOwnedByUser ? "" : " [dim](Team)[/]";
            // Error text over 40 characters is cut to 40 plus "...". A null error becomes empty,
            // which adds no extra line below.
            var errorSnippet = string.IsNullOrEmpty(build.ErrorMessage) || build.ErrorMessage.Length <= 40 
                ? build.ErrorMessage ?? "" 
                : build.ErrorMessage.Substring(0, 40) + "...";
            
            // Format display with file size and date
            var sizeStr = Utils.FileHelper.FormatFileSize(build.CompressedFileSize);
            var dateStr = build.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
            
            // Escape brackets in text fields to prevent Spectre.Console markup conflicts
            var escapedAppName = Spectre.Console.Markup.Escape(build.AppName);
            var escapedFileName = Spectre.Console.Markup.Escape(build.FileName);
            
            var display = $"[dim]#{build.AppBuildId}[/] [{statusColor}]{statusIcon} {build.Status}[/] - [cyan]{escapedAppName}[/] - {escapedFileName}{teamLabel} [dim]({sizeStr}) - {dateStr}[/]";
            
            if (!string.IsNullOrEmpty(build.BuildNotes))
            {
                var escapedNotes = Spectre.Console.Markup.Escape(build.BuildNotes.Length > 60 ? build.BuildNotes.Substring(0, 60) + "..." : build.BuildNotes);
                display += $"\n    [blue]📝[/] [dim]{escapedNotes}[/]";
            }
            
            // Shown only when the snippet is non-empty, so builds without an error message take
            // one or two lines.
            if (!string.IsNullOrEmpty(errorSnippet))
            {
                var escapedError = Spectre.Console.Markup.Escape(errorSnippet);
                display += $"\n    [red]⚠[/] [dim]{escapedError}[/]";
            }
            
            choices.Add(display);
            buildLookup[display] = build.AppBuildId;
        }
        
        choices.Add("[yellow]← Back to main menu[/]");

        var choice = AnsiConsole.Prompt(
            new SelectionPrompt<string>()
                .Title("[cyan]Select a build to retry:[/]")
                .PageSize(10)
                .AddChoices(choices));
        
        if (choice == "[yellow]← Back to main menu[/]")
        {
            return;
        }
        
        if (choice == "[yellow]⌨️  Enter Build ID manually[/]")
        {
            // Manual entry
            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine("[dim]ℹ️  Enter the Build ID you want to retry.[/]");
            AnsiConsole.MarkupLine("[dim]   To find the Build ID, check your builds in the dashboard.[/]");
            AnsiConsole.WriteLine();
            
            var buildIdStr = AnsiConsole.Ask<string>("[cyan]Enter Build ID to retry:[/]");
            // A manually entered ID is not checked against the retryable list, so any number goes
            // to RetryCommand.
            if (!long.TryParse(buildIdStr, out buildId))
            {
                AnsiConsole.MarkupLine("[red]✗ Invalid Build ID[/]");
                AnsiConsole.MarkupLine("[dim]Build ID must be a number (e.g., 123)[/]");
                return;
            }
        }
        else
        {
            // Build selected from list
            buildId = buildLookup[choice];
            // The ID came from the list just shown, so First always finds it.
            var selectedBuild = retryableBuilds.Builds.First(b => b.AppBuildId == buildId);
            AnsiConsole.WriteLine();
            var escapedAppName = Spectre.Console.Markup.Escape(selectedBuild.AppName);
            var escapedFileName = Spectre.Console.Markup.Escape(selectedBuild.FileName);
            AnsiConsole.MarkupLine($"[green]✓[/] Selected: [cyan]{escapedAppName}[/] - {escapedFileName} [dim](ID: {buildId})[/]");
        }

        // Ask if user wants to watch status
        var watch = AnsiConsole.Confirm("Watch build progress after retry?", true);

        // Execute retry
        await Commands.RetryCommand.ExecuteAsync(buildId, watch);
    }

    /// <summary>
    /// Picks an app, a baseline build and the paths to drop, then runs RemoveFilesCommand with
    /// watching on and confirmations still asked.
    /// </summary>
    private static async Task HandleInteractiveRemoveFilesAsync()
    {
        // Starts at 0 and is set before use on every path that calls RemoveFilesCommand.
        long appId = 0;

        var config = Models.ConfigService.Load();
        var apiClient = new Services.ApiClient(config.ApiUrl);
        apiClient.SetAuthToken(config.Token!);

        // Step 1: Select app
        Models.ListAppsResponse? apps = null;
        await AnsiConsole.Status()
            .Spinner(Spinner.Known.Dots)
            .StartAsync("[yellow]Loading apps...[/]", async ctx =>
            {
                var appsResult = await apiClient.ListAppsAsync();
                if (appsResult.IsSuccess && appsResult.Result != null)
                {
                    apps = appsResult.Result;
                }
            });

        // Ends the flow when no apps are listed; the manual app-ID entry below is offered only
        // together with a non-empty list.
        if (apps == null || apps.Apps.Count == 0)
        {
            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine("[yellow]⚠ No applications found[/]");
            return;
        }

        var appChoices = new List<string> { "[yellow]⌨️  Enter App ID manually[/]" };
        var appLookup = new Dictionary<string, long>();

        foreach (var app in apps.Apps)
        {
            var display = $"[cyan]{app.Name.EscapeMarkup()}[/] [dim](ID: {app.Id})[/]";
            appChoices.Add(display);
            appLookup[display] = app.Id;
        }

        appChoices.Add("[yellow]← Back to main menu[/]");

        var appChoice = AnsiConsole.Prompt(
            new SelectionPrompt<string>()
                .Title("[cyan]Select an app:[/]")
                .PageSize(10)
                .AddChoices(appChoices));

        if (appChoice == "[yellow]← Back to main menu[/]")
        {
            return;
        }

        if (appChoice == "[yellow]⌨️  Enter App ID manually[/]")
        {
            var appIdStr = AnsiConsole.Ask<string>("[cyan]Enter App ID:[/]");
            if (!long.TryParse(appIdStr, out appId))
            {
                AnsiConsole.MarkupLine("[red]Invalid App ID[/]");
                return;
            }
        }
        else
        {
            appId = appLookup[appChoice];
            var appName = apps.Apps.First(a => a.Id == appId).Name;
            AnsiConsole.MarkupLine($"[green]✓[/] Selected app: [cyan]{appName.EscapeMarkup()}[/] [dim](ID: {appId})[/]");
        }

        // Step 2: Select build
        Models.MergeCandidatesResponse? candidates = null;
        await AnsiConsole.Status()
            .Spinner(Spinner.Known.Dots)
            .StartAsync("[yellow]Loading eligible builds...[/]", async ctx =>
            {
                try
                {
                    // The merge-candidate list also serves as the list of builds files can be
                    // removed from.
                    var result = await apiClient.GetMergeCandidatesAsync(appId);
                    if (result.IsSuccess && result.Result != null)
                    {
                        candidates = result.Result;
                    }
                }
                catch (Exception fetchEx)
                {
                    AnsiConsole.MarkupLine($"[red]Error loading builds: {Spectre.Console.Markup.Escape(fetchEx.Message)}[/]");
                }
            });

        // Declared without a value. Every branch below either assigns it or returns, which the
        // compiler checks.
        long buildId;
        if (candidates != null && candidates.Builds.Count > 0)
        {
            var buildChoices = new List<string> { "[yellow]⌨️  Enter Build ID manually[/]" };
            var buildLookup = new Dictionary<string, long>();

            foreach (var build in candidates.Builds)
            {
                var envInfo = !string.IsNullOrEmpty(build.EnvironmentNames)
                    ? $" [green]● {Spectre.Console.Markup.Escape(build.EnvironmentNames)}[/]"
                    : " [dim]No environment[/]";
                var sizeStr = Utils.FileHelper.FormatFileSize(build.DeployedPatchSizeInBytes);
                var dateStr = build.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
                var notesStr = !string.IsNullOrEmpty(build.BuildNotes)
                    ? $" [dim]| {Spectre.Console.Markup.Escape(build.BuildNotes.Length > 40 ? build.BuildNotes.Substring(0, 40) + "..." : build.BuildNotes)}[/]"
                    : "";
                var mergeLabel = build.IsMergeBuild ? " [teal](merge)[/]" : "";
                var versionStr = !string.IsNullOrEmpty(build.PatchVersion) ? $"v{build.PatchVersion}" : "v?";

                var display = $"[cyan]Build #{build.AppBuildId}[/]{mergeLabel} [dim]({versionStr})[/]{envInfo} [dim]| {dateStr} | {sizeStr} | {build.FileCount} files[/]{notesStr}";
                buildChoices.Add(display);
                buildLookup[display] = build.AppBuildId;
            }

            // Unlike the merge picker in the upload flow, this list includes a Back entry.
            buildChoices.Add("[yellow]← Back to main menu[/]");

            var buildChoice = AnsiConsole.Prompt(
                new SelectionPrompt<string>()
                    .Title("[cyan]Select the build to remove files from:[/]")
                    .PageSize(12)
                    .AddChoices(buildChoices));

            if (buildChoice == "[yellow]← Back to main menu[/]")
            {
                return;
            }

            if (buildChoice == "[yellow]⌨️  Enter Build ID manually[/]")
            {
                var buildIdStr = AnsiConsole.Ask<string>("[cyan]Baseline Build ID:[/]");
                if (!long.TryParse(buildIdStr, out buildId))
                {
                    AnsiConsole.MarkupLine("[red]Invalid Build ID[/]");
                    return;
                }
            }
            else
            {
                buildId = buildLookup[buildChoice];
                AnsiConsole.MarkupLine($"[green]✓[/] Selected baseline: [cyan]Build #{buildId}[/]");
            }
        }
        else
        {
            // Reached when no candidates came back or the fetch threw, so only manual entry
            // remains.
            AnsiConsole.MarkupLine("[yellow]⚠ No eligible builds found. Falling back to manual entry.[/]");
            var buildIdStr = AnsiConsole.Ask<string>("[cyan]Baseline Build ID:[/]");
            if (!long.TryParse(buildIdStr, out buildId))
            {
                AnsiConsole.MarkupLine("[red]Invalid Build ID[/]");
                return;
            }
        }

        // Step 3: Enter file paths to remove
        AnsiConsole.WriteLine();
        AnsiConsole.MarkupLine("[cyan]Enter file paths to remove[/] [dim](one per line, empty line to finish):[/]");
        // Paths are passed as typed, trimmed only at both ends.
        AnsiConsole.MarkupLine("[dim]Use forward slashes, e.g.: Data/OldFile.dll[/]");

        // Paths are collected in the order typed, and duplicates are kept.
        var paths = new List<string>();
        while (true)
        {
            var path = AnsiConsole.Ask<string>("[dim]Path (empty to finish):[/]", string.Empty);
            if (string.IsNullOrWhiteSpace(path))
                break;
            paths.Add(path.Trim());
        }

        // Unlike the optional removals in a merge upload, this operation has no purpose without
        // paths, so none means cancel.
        if (paths.Count == 0)
        {
            AnsiConsole.MarkupLine("[red]✗[/] No paths specified. Operation cancelled.");
            return;
        }

        // Step 4: Optional notes
        var addNotes = AnsiConsole.Confirm("Add build notes?", false);
        string? notes = null;
        if (addNotes)
        {
            notes = AnsiConsole.Ask<string>("[cyan]Build notes:[/]");
        }

        // Execute
        await Commands.RemoveFilesCommand.ExecuteAsync(appId, buildId, paths.ToArray(), notes, true, false);
    }

    /// <summary>
    /// Asks for an action, then an app, then the details that action needs, and hands off to
    /// EnvironmentsCommand. List, create and delete are keyed by app, and assignment by build and
    /// environment IDs.
    /// </summary>
    private static async Task HandleInteractiveEnvironmentsAsync()
    {
        var config = Models.ConfigService.Load();
        var apiClient = new Services.ApiClient(config.ApiUrl);
        apiClient.SetAuthToken(config.Token!);

        // The action is chosen before apps load, so Back costs no API call.
        var action = AnsiConsole.Prompt(
            new SelectionPrompt<string>()
                .Title("[cyan]🌍 Environment Management[/]")
                .PageSize(8)
                .AddChoices(new[] { "📋 List Environments", "➕ Create Environment", "🗑️  Delete Environment", "🔗 Assign Build to Environment", "← Back" }));

        if (action == "← Back") return;

        // Select app first
        Models.ListAppsResponse? apps = null;
        await AnsiConsole.Status()
            .Spinner(Spinner.Known.Dots)
            .StartAsync("[yellow]Loading apps...[/]", async ctx =>
            {
                var appsResult = await apiClient.ListAppsAsync();
                if (appsResult.IsSuccess && appsResult.Result != null)
                {
                    apps = appsResult.Result;
                }
            });

        // A failed request and an empty list give the same message and end the flow.
        if (apps == null || apps.Apps.Count == 0)
        {
            AnsiConsole.MarkupLine("[yellow]⚠[/] No applications found.");
            return;
        }

        var appChoices = new List<string> { "[yellow]⌨️  Enter App ID manually[/]" };
        var appLookup = new Dictionary<string, long>();
        foreach (var app in apps.Apps)
        {
            var display = $"[cyan]{app.Name.EscapeMarkup()}[/] [dim](ID: {app.Id})[/]";
            appChoices.Add(display);
            appLookup[display] = app.Id;
        }
        appChoices.Add("[yellow]← Back to main menu[/]");

        var appChoice = AnsiConsole.Prompt(
            new SelectionPrompt<string>()
                .Title("[cyan]Select an app:[/]")
                .PageSize(10)
                .AddChoices(appChoices));

        if (appChoice == "[yellow]← Back to main menu[/]") return;

        long appId;
        if (appChoice == "[yellow]⌨️  Enter App ID manually[/]")
        {
            var appIdStr = AnsiConsole.Ask<string>("[cyan]Enter App ID:[/]");
            if (!long.TryParse(appIdStr, out appId))
            {
                AnsiConsole.MarkupLine("[red]Invalid App ID[/]");
                return;
            }
        }
        else
        {
            appId = appLookup[appChoice];
            var appName = apps.Apps.First(a => a.Id == appId).Name;
            AnsiConsole.MarkupLine($"[green]✓[/] Selected app: [cyan]{appName.EscapeMarkup()}[/] [dim](ID: {appId})[/]");
        }

        AnsiConsole.WriteLine();

        // C# switch sections share one declaration scope, so each case's locals need distinct
        // names (hence environments and assignableEnvironments). Reusing a name from another case
        // will not compile.
        switch (action)
        {
            case "📋 List Environments":
                await Commands.EnvironmentsCommand.ListAsync(appId);
                break;

            case "➕ Create Environment":
                // Trimmed before sending. The hint about length and characters is shown to the
                // user but not checked here.
                var newName = AnsiConsole.Ask<string>("[cyan]Environment name[/] [dim](max 20 chars, alphanumeric):[/]");
                // A blank name is rejected before any request, and the trimmed name is what gets
                // sent.
                if (string.IsNullOrWhiteSpace(newName))
                {
                    AnsiConsole.MarkupLine("[red]✗[/] Name cannot be empty.");
                    return;
                }
                await Commands.EnvironmentsCommand.CreateAsync(appId, newName.Trim());
                break;

            case "🗑️  Delete Environment":
                // Load environments for this app
                List<Models.EnvironmentResponse>? environments = null;
                // The environment list is fetched for the chosen app. Exceptions from this request
                // are not caught here and reach the menu loop's catch.
                await AnsiConsole.Status()
                    .Spinner(Spinner.Known.Dots)
                    .StartAsync("[yellow]Loading environments...[/]", async ctx =>
                    {
                        var envResult = await apiClient.GetEnvironmentsAsync(appId);
                        if (envResult.IsSuccess && envResult.Result != null)
                        {
                            environments = envResult.Result;
                        }
                    });

                if (environments == null || environments.Count == 0)
                {
                    AnsiConsole.MarkupLine("[yellow]⚠[/] No environments found.");
                    return;
                }

                // System environments are left out of the delete list. The assign list below keeps
                // them.
                var deletableEnvs = environments.Where(e => !e.IsSystem).ToList();
                // If every environment is a system one, nothing can be chosen for deletion and the
                // flow ends.
                if (deletableEnvs.Count == 0)
                {
                    AnsiConsole.MarkupLine("[yellow]⚠[/] No deletable environments found. System environments cannot be deleted.");
                    return;
                }

                var envDeleteChoices = new List<string>();
                // Maps each display string to the environment's name, because DeleteAsync takes a
                // name, not an ID.
                var envDeleteLookup = new Dictionary<string, string>();
                foreach (var env in deletableEnvs)
                {
                    var buildInfo = env.AppBuildId.HasValue ? $" [dim]| Build #{env.AppBuildId}[/]" : "";
                    var display = $"[cyan]{Spectre.Console.Markup.Escape(env.Name)}[/] [dim](ID: {env.Id})[/]{buildInfo}";
                    envDeleteChoices.Add(display);
                    envDeleteLookup[display] = env.Name;
                }

                var envToDelete = AnsiConsole.Prompt(
                    new SelectionPrompt<string>()
                        .Title("[red]Select environment to delete:[/]")
                        .PageSize(10)
                        .AddChoices(envDeleteChoices));

                // Deletion goes by name, matching the --name option of "environments delete"; the
                // ID is only displayed.
                var envName = envDeleteLookup[envToDelete];

                // Defaults to no, so pressing Enter does not delete.
                if (!AnsiConsole.Confirm($"[red]Delete environment '{Spectre.Console.Markup.Escape(envName)}'?[/] This cannot be undone.", false))
                {
                    AnsiConsole.MarkupLine("[dim]Operation cancelled.[/]");
                    return;
                }

                await Commands.EnvironmentsCommand.DeleteAsync(appId, envName);
                break;

            case "🔗 Assign Build to Environment":
                // Load environments
                List<Models.EnvironmentResponse>? assignableEnvironments = null;
                await AnsiConsole.Status()
                    .Spinner(Spinner.Known.Dots)
                    .StartAsync("[yellow]Loading environments...[/]", async ctx =>
                    {
                        var envResult = await apiClient.GetEnvironmentsAsync(appId);
                        if (envResult.IsSuccess && envResult.Result != null)
                        {
                            assignableEnvironments = envResult.Result;
                        }
                    });

                if (assignableEnvironments == null || assignableEnvironments.Count == 0)
                {
                    AnsiConsole.MarkupLine("[yellow]⚠[/] No environments found.");
                    return;
                }

                var envAssignChoices = new List<string>();
                var envAssignLookup = new Dictionary<string, long>();
                foreach (var env in assignableEnvironments)
                {
                    // Shows each environment's current build so the user can see what an
                    // assignment will replace.
                    var buildInfo = env.AppBuildId.HasValue ? $" [green]→ Build #{env.AppBuildId}[/]" : " [dim]No build assigned[/]";
                    // System environments stay selectable here and are only marked, unlike in the
                    // delete list.
                    var systemInfo = env.IsSystem ? " [yellow](system)[/]" : "";
                    var display = $"[cyan]{Spectre.Console.Markup.Escape(env.Name)}[/]{systemInfo}{buildInfo} [dim](ID: {env.Id})[/]";
                    envAssignChoices.Add(display);
                    envAssignLookup[display] = env.Id;
                }

                var envAssignChoice = AnsiConsole.Prompt(
                    new SelectionPrompt<string>()
                        .Title("[cyan]Select environment to assign a build to:[/]")
                        .PageSize(10)
                        .AddChoices(envAssignChoices));

                // Only the ID is kept, and the confirmation line shows that ID rather than the
                // name.
                var environmentId = envAssignLookup[envAssignChoice];
                AnsiConsole.MarkupLine($"[green]✓[/] Selected environment [dim](ID: {environmentId})[/]");
                AnsiConsole.WriteLine();

                // Fetch eligible builds
                Models.MergeCandidatesResponse? candidates = null;
                await AnsiConsole.Status()
                    .Spinner(Spinner.Known.Dots)
                    .StartAsync("[yellow]Loading available builds...[/]", async ctx =>
                    {
                        try
                        {
                            var result = await apiClient.GetMergeCandidatesAsync(appId);
                            if (result.IsSuccess && result.Result != null)
                            {
                                candidates = result.Result;
                            }
                        }
                        catch (Exception ex)
                        {
                            AnsiConsole.MarkupLine($"[red]Error loading builds: {Spectre.Console.Markup.Escape(ex.Message)}[/]");
                        }
                    });

                long buildId;
                // Follows the same pattern as the remove-files flow: pick from the candidates or
                // type an ID, and with no candidates only typing is offered.
                if (candidates != null && candidates.Builds.Count > 0)
                {
                    var buildChoices = new List<string> { "[yellow]⌨️  Enter Build ID manually[/]" };
                    var buildLookup = new Dictionary<string, long>();

                    foreach (var build in candidates.Builds)
                    {
                        var envInfo = !string.IsNullOrEmpty(build.EnvironmentNames)
                            ? $" [green]● {Spectre.Console.Markup.Escape(build.EnvironmentNames)}[/]"
                            : "";
                        var sizeStr = Utils.FileHelper.FormatFileSize(build.DeployedPatchSizeInBytes);
                        var dateStr = build.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
                        var versionStr = !string.IsNullOrEmpty(build.PatchVersion) ? $"v{build.PatchVersion}" : "v?";
                        // Each entry shows version, environments, date, size and file count, with
                        // no notes or merge tags.
                        var display = $"[cyan]Build #{build.AppBuildId}[/] [dim]({versionStr})[/]{envInfo} [dim]| {dateStr} | {sizeStr} | {build.FileCount} files[/]";
                        buildChoices.Add(display);
                        buildLookup[display] = build.AppBuildId;
                    }

                    var buildChoice = AnsiConsole.Prompt(
                        new SelectionPrompt<string>()
                            .Title("[cyan]Select a build to assign:[/]")
                            .PageSize(12)
                            .AddChoices(buildChoices));

                    if (buildChoice == "[yellow]⌨️  Enter Build ID manually[/]")
                    {
                        var buildIdStr = AnsiConsole.Ask<string>("[cyan]Build ID:[/]");
                        if (!long.TryParse(buildIdStr, out buildId))
                        {
                            AnsiConsole.MarkupLine("[red]Invalid Build ID[/]");
                            return;
                        }
                    }
                    else
                    {
                        buildId = buildLookup[buildChoice];
                    }
                }
                else
                {
                    AnsiConsole.MarkupLine("[yellow]⚠ No builds found. Enter Build ID manually.[/]");
                    var buildIdStr = AnsiConsole.Ask<string>("[cyan]Build ID:[/]");
                    if (!long.TryParse(buildIdStr, out buildId))
                    {
                        AnsiConsole.MarkupLine("[red]Invalid Build ID[/]");
                        return;
                    }
                }

                // Only build and environment IDs are sent. appId was used here only to fetch
                // environments and candidate builds.
                await Commands.EnvironmentsCommand.AssignBuildAsync(buildId, environmentId);
                break;
        }
    }

    /// <summary>
    /// Asks which check to run and collects only that check's input. The others stay null when
    /// passed to CanUploadCommand.
    /// </summary>
    private static async Task HandleInteractiveCanUploadAsync()
    {
        AnsiConsole.WriteLine();
        AnsiConsole.MarkupLine("[cyan]✅ Check Upload Permission[/]");
        AnsiConsole.WriteLine();
        AnsiConsole.MarkupLine("[dim]ℹ️  Verify if you have permission and quota to upload a file.[/]");
        AnsiConsole.MarkupLine("[dim]   This checks your account limits and available storage.[/]");
        AnsiConsole.WriteLine();

        var options = new List<string>
        {
            "Check specific file",
            "Check by size",
            "Check app access",
            "[yellow]← Back to main menu[/]"
        };

        // Choosing Back returns before any input is collected.
        var method = AnsiConsole.Prompt(
            new SelectionPrompt<string>()
                .Title("[cyan]What would you like to check?[/]")
                .AddChoices(options));

        if (method == "[yellow]← Back to main menu[/]")
            return;

        // All three start null, and each case below fills only the inputs its check needs.
        long? appId = null;
        string? filePath = null;
        string? size = null;

        switch (method)
        {
            case "Check specific file":
                var appIdStr = AnsiConsole.Ask<string>("[cyan]Enter App ID:[/]");
                // A non-numeric ID ends the flow before the path is asked for.
                if (!long.TryParse(appIdStr, out var appIdValue))
                {
                    AnsiConsole.MarkupLine("[red]✗ Invalid App ID[/]");
                    AnsiConsole.MarkupLine("[dim]App ID must be a number. Use[/] [cyan]list-apps[/] [dim]to see your apps.[/]");
                    return;
                }
                appId = appIdValue;
                
                AnsiConsole.MarkupLine("[dim]💡 Tip: You can drag and drop the file here[/]");
                // The file is not validated here; CanUploadCommand receives the cleaned path as it
                // is.
                filePath = AnsiConsole.Ask<string>("[cyan]Enter file path:[/]");
                
                // Clean the path - remove quotes and PowerShell '& ' prefix
                if (!string.IsNullOrEmpty(filePath))
                {
                    // This is the same drop-and-paste cleaning used by the upload flows.
                    filePath = filePath.Trim();
                    if (filePath.StartsWith("& "))
                    {
                        filePath = filePath.Substring(2).Trim();
                    }
                    filePath = filePath.Trim('"').Trim('\'');
                }
                break;

            case "Check by size":
                // The text is passed on unparsed. CanUploadCommand.ParseSize turns 1GB into
                // 1,073,741,824 bytes and 500MB into 524,288,000, and reports an invalid size
                // itself.
                size = AnsiConsole.Ask<string>("[cyan]Enter size (e.g., 1GB, 500MB):[/]");
                // Whitespace-only input is rejected before the call.
                if (string.IsNullOrWhiteSpace(size))
                {
                    AnsiConsole.MarkupLine("[red]✗ Size cannot be empty[/]");
                    AnsiConsole.MarkupLine("[dim]Enter a size like: 1GB, 500MB, 2.5GB[/]");
                    return;
                }
                break;

            case "Check app access":
                var accessAppIdStr = AnsiConsole.Ask<string>("[cyan]Enter App ID:[/]");
                if (!long.TryParse(accessAppIdStr, out var accessAppIdValue))
                {
                    AnsiConsole.MarkupLine("[red]✗ Invalid App ID[/]");
                    AnsiConsole.MarkupLine("[dim]App ID must be a number. Use[/] [cyan]list-apps[/] [dim]to see your apps.[/]");
                    return;
                }
                // Only the app ID is set, so CanUploadCommand checks access using a size of zero.
                appId = accessAppIdValue;
                break;
        }

        // Exactly one of filePath or size is set, and appId only for the file and app-access
        // checks.
        await Commands.CanUploadCommand.ExecuteAsync(appId, filePath, size);
    }
}
