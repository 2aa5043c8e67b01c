/*
 * Signs the user in by one of three methods chosen at a prompt: approval in a browser with
 * polling, an API key, or email and password. ExecuteAsync first shows the current environment and
 * the API URL from the loaded config, then dispatches; the email and password arguments are read
 * only by the third method, which prompts for any that are blank. Each method uses the config's
 * ApiUrl as its base, writes token, user id, email, login time, that URL and the build file limit
 * back into the config, saves it, and prints the same summary. Each returns 0 on success and 1 on
 * failure.
 */
using Spectre.Console;
using IxteRia.Models;
using IxteRia.Services;
using System.Diagnostics;

namespace IxteRia.Commands;

public static class LoginCommand
{
    public static async Task<int> ExecuteAsync(string? email = null, string? password = null, string? apiUrl = null)
    {
        try
        {
            // Get current environment
            var environment = AppSettingsService.GetCurrentEnvironment();
            var envName = AppSettingsService.GetEnvironmentName();
            
            // Load existing config
            var config = ConfigService.Load();
            // The base URL comes from the saved config, so each login method talks to the server
            // that is already configured and saves that same URL back.
            var baseUrl = config.ApiUrl;

            // Display environment info
            var envDescription = environment.Description.EscapeMarkup();
            var baseUrlEscaped = baseUrl.EscapeMarkup();
            AnsiConsole.MarkupLine($"[dim]Environment:[/] [cyan]{envName}[/] - {envDescription}");
            AnsiConsole.MarkupLine($"[dim]API URL:[/] {baseUrlEscaped}");
            AnsiConsole.WriteLine();

            // Ask user for login method
            var loginMethod = AnsiConsole.Prompt(
                new SelectionPrompt<string>()
                    .Title("[cyan]How would you like to login?[/]")
                    .AddChoices("Browser (Recommended)", "API Key", "Email & Password"));

            // The choice is matched on the exact display text, so renaming an option in AddChoices
            // means changing these comparisons too.
            if (loginMethod == "Browser (Recommended)")
            {
                return await LoginWithBrowserAsync(baseUrl, config, envName);
            }
            else if (loginMethod == "API Key")
            {
                return await LoginWithApiKeyAsync(baseUrl, config);
            }

            // Email & Password login
            if (string.IsNullOrWhiteSpace(email))
            {
                email = AnsiConsole.Ask<string>("[cyan]Email:[/]");
            }

            if (string.IsNullOrWhiteSpace(password))
            {
                // Secret hides the typed characters, so the password is not echoed to the console.
                password = AnsiConsole.Prompt(
                    new TextPrompt<string>("[cyan]Password:[/]")
                        .PromptStyle("red")
                        .Secret());
            }

            // The callback's int becomes the method's result; a rejected login prints its message
            // and returns 1 from inside the spinner rather than throwing.
            return await AnsiConsole.Status()
                .StartAsync("Logging in...", async ctx =>
                {
                    var apiClient = new ApiClient(baseUrl);
                    var response = await apiClient.LoginAsync(email, password);

                    if (!response.IsSuccess || response.Result == null)
                    {
                        var errors = string.Join(", ", response.ErrorMessages).EscapeMarkup();
                        AnsiConsole.MarkupLine($"[red]✗[/] Login failed: {errors}");
                        return 1;
                    }

                    // Save configuration
                    config.Token = response.Result.Token;
                    config.UserId = response.Result.Id;
                    config.Email = response.Result.Email;
                    config.LastLogin = DateTime.UtcNow;
                    config.ApiUrl = baseUrl; // Save current API URL
                    // Without a subscription this becomes null, replacing any limit saved by an
                    // earlier login.
                    config.MaxBuildFileCount = response.Result.Subscription?.MaxBuildFileCount;

                    // Saved only after every field is set, so the file holds the whole new login
                    // at once.
                    ConfigService.Save(config);

                    // A missing subscription or plan is shown as "Free".
                    var planName = response.Result.Subscription?.Plan?.Name ?? "Free";
                    
                    var escapedEmail = response.Result.Email.EscapeMarkup();
                    var escapedPlanName = planName.EscapeMarkup();
                    var configPath = ConfigService.GetConfigPath().EscapeMarkup();
                    
                    AnsiConsole.MarkupLine($"[green]✓[/] Login successful!");
                    AnsiConsole.MarkupLine($"[dim]User:[/] {escapedEmail}");
                    AnsiConsole.MarkupLine($"[dim]Plan:[/] {escapedPlanName}");
                    AnsiConsole.MarkupLine($"[dim]Environment:[/] {envName}");
                    AnsiConsole.MarkupLine($"[dim]Config saved to:[/] {configPath}");
                    return 0;
                });
        }
        catch (Exception ex)
        {
            var errorMsg = ex.Message.EscapeMarkup();
            AnsiConsole.MarkupLine($"[red]Error:[/] {errorMsg}");
            return 1;
        }
    }

    /// <summary>
    /// Has no try/catch of its own; exceptions reach the catch in ExecuteAsync, which prints them
    /// and returns 1.
    /// </summary>
    private static async Task<int> LoginWithApiKeyAsync(string baseUrl, CliConfig config)
    {
        var apiKeysUrl = AppSettingsService.GetApiKeysUrl();
        
        AnsiConsole.Write(
            new Panel(
                new Markup(
                    $"[yellow]🔑 API Key Authentication[/]\n\n" +
                    $"[dim]To get your API key:[/]\n" +
                    $"1. Go to [cyan]{apiKeysUrl}[/]\n" +
                    $"2. Click [green]'Create API Key'[/]\n" +
                    $"3. Give it a name (e.g., 'My CLI Tool')\n" +
                    $"4. Copy the API key and paste it below\n\n" +
                    $"[yellow]⚠ Note:[/] The API key starts with [cyan]'glc_'[/]"))
            {
                Header = new PanelHeader("API Key Setup", Justify.Left),
                Border = BoxBorder.Rounded
            });

        AnsiConsole.WriteLine();
        
        var apiKey = AnsiConsole.Prompt(
            new TextPrompt<string>("[cyan]Enter your API key:[/]")
                .PromptStyle("green")
                .Secret());

        // The format check runs before any request, so a blank key or one without the "glc_"
        // prefix is rejected with exit code 1 and no network call.
        if (string.IsNullOrWhiteSpace(apiKey) || !apiKey.StartsWith("glc_"))
        {
            AnsiConsole.MarkupLine("[red]✗[/] Invalid API key format. API keys must start with 'glc_'");
            return 1;
        }

        return await AnsiConsole.Status()
            .StartAsync("Authenticating with API key...", async ctx =>
            {
                var apiClient = new ApiClient(baseUrl);
                // On success this saves and prints just as the email path does, but its summary
                // leaves out the environment line.
                var response = await apiClient.LoginWithApiKeyAsync(apiKey);

                if (!response.IsSuccess || response.Result == null)
                {
                    var errors = string.Join(", ", response.ErrorMessages).EscapeMarkup();
                    AnsiConsole.MarkupLine($"[red]✗[/] Login failed: {errors}");
                    return 1;
                }

                // Save configuration
                config.Token = response.Result.Token;
                config.UserId = response.Result.Id;
                config.Email = response.Result.Email;
                config.LastLogin = DateTime.UtcNow;
                config.ApiUrl = baseUrl;
                config.MaxBuildFileCount = response.Result.Subscription?.MaxBuildFileCount;

                ConfigService.Save(config);

                var planName = response.Result.Subscription?.Plan?.Name ?? "Free";
                
                var escapedEmail = response.Result.Email.EscapeMarkup();
                var escapedPlanName = planName.EscapeMarkup();
                var configPath = ConfigService.GetConfigPath().EscapeMarkup();
                
                AnsiConsole.MarkupLine($"[green]✓[/] Login successful!");
                AnsiConsole.MarkupLine($"[dim]User:[/] {escapedEmail}");
                AnsiConsole.MarkupLine($"[dim]Plan:[/] {escapedPlanName}");
                AnsiConsole.MarkupLine($"[dim]Config saved to:[/] {configPath}");
                return 0;
            });
    }

    /// <summary>
    /// Asks the server for a code and a verification path, opens that page in the browser, then
    /// polls with the code until the login is approved, rejected or the attempts run out.
    /// </summary>
    private static async Task<int> LoginWithBrowserAsync(string baseUrl, CliConfig config, string envName)
    {
        try
        {
            var apiClient = new ApiClient(baseUrl);

            // Initialize browser auth
            var initResponse = await apiClient.BrowserAuthInitAsync();

            if (!initResponse.IsSuccess || initResponse.Result == null)
            {
                var errors = string.Join(", ", initResponse.ErrorMessages).EscapeMarkup();
                AnsiConsole.MarkupLine($"[red]✗[/] Failed to initialize browser authentication: {errors}");
                return 1;
            }

            var code = initResponse.Result.Code;
            var verificationUrl = initResponse.Result.VerificationUrl;
            var frontendUrl = AppSettingsService.GetFrontendUrl();

            // The frontend URL and the verification path are joined by plain concatenation with no
            // separator added.
            var fullUrl = $"{frontendUrl}{verificationUrl}";

            AnsiConsole.Write(
                new Panel(
                    new Markup($"[yellow]🌐 Browser Authentication[/]\n\n" +
                              $"[dim]Your authentication code:[/] [cyan bold]{code}[/]\n\n" +
                              $"[dim]Opening your browser to:[/]\n" +
                              $"[cyan]{fullUrl}[/]\n\n" +
                              $"[yellow]⚠ Note:[/] Complete the authentication in your browser within 1 minute."))
                {
                    Header = new PanelHeader("Browser Login", Justify.Left),
                    Border = BoxBorder.Rounded
                });

            AnsiConsole.WriteLine();

            // Try to open browser
            try
            {
                // UseShellExecute lets the operating system open the URL with its default handler;
                // if that fails, the catch prints the URL to open by hand and polling still goes
                // on.
                var psi = new ProcessStartInfo
                {
                    FileName = fullUrl,
                    UseShellExecute = true
                };
                Process.Start(psi);
                AnsiConsole.MarkupLine($"[green]✓[/] Browser opened successfully");
            }
            catch (Exception ex)
            {
                AnsiConsole.MarkupLine($"[yellow]⚠[/] Could not open browser automatically: {ex.Message.EscapeMarkup()}");
                AnsiConsole.MarkupLine($"[dim]Please manually open:[/] [cyan]{fullUrl}[/]");
            }

            AnsiConsole.WriteLine();

            // Poll for authentication
            LoginResponse? loginResult = null;
            // At most 12 polls with a 5 second delay after each pending reply, which is about 60
            // seconds of waiting plus request time.
            int maxAttempts = 12;
            int attempt = 0;

            await AnsiConsole.Status()
                .StartAsync("Waiting for browser authentication...", async ctx =>
                {
                    while (attempt < maxAttempts)
                    {
                        attempt++;
                        // The elapsed figure is computed before the wait, so the third attempt
                        // shows "(15/60s)".
                        ctx.Status($"Waiting for authentication... ({(attempt * 5)}/{maxAttempts * 5}s)");
                        
                        var pollResponse = await apiClient.BrowserAuthPollAsync(code);

                        // A successful reply with a result ends the loop at once and keeps the
                        // login data.
                        if (pollResponse.IsSuccess && pollResponse.Result != null)
                        {
                            loginResult = pollResponse.Result;
                            break;
                        }

                        // Any status other than 202 stops polling; returning from the callback
                        // leaves loginResult null, so the method goes on to return 1 below.
                        if (pollResponse.StatusCode != 202) // 202 means still pending
                        {
                            var errors = string.Join(", ", pollResponse.ErrorMessages);
                            AnsiConsole.MarkupLine($"[red]✗[/] Authentication failed: {errors.EscapeMarkup()}");
                            return;
                        }

                        // The wait follows only a pending reply, so success or failure is acted on
                        // without delay.
                        await Task.Delay(5000); // Poll every 5 seconds
                    }
                });

            // A null result means either every attempt came back pending or polling was stopped by
            // an error reply.
            if (loginResult == null)
            {
                AnsiConsole.MarkupLine($"[red]✗[/] Authentication timed out. Please try again.");
                return 1;
            }

            // Save configuration
            config.Token = loginResult.Token;
            config.UserId = loginResult.Id;
            config.Email = loginResult.Email;
            config.LastLogin = DateTime.UtcNow;
            config.ApiUrl = baseUrl;
            config.MaxBuildFileCount = loginResult.Subscription?.MaxBuildFileCount;

            ConfigService.Save(config);

            var planName = loginResult.Subscription?.Plan?.Name ?? "Free";
            
            var escapedEmail = loginResult.Email.EscapeMarkup();
            var escapedPlanName = planName.EscapeMarkup();
            var configPath = ConfigService.GetConfigPath().EscapeMarkup();
            
            AnsiConsole.MarkupLine($"[green]✓[/] Login successful!");
            AnsiConsole.MarkupLine($"[dim]User:[/] {escapedEmail}");
            AnsiConsole.MarkupLine($"[dim]Plan:[/] {escapedPlanName}");
            AnsiConsole.MarkupLine($"[dim]Environment:[/] {envName}");
            AnsiConsole.MarkupLine($"[dim]Config saved to:[/] {configPath}");

            return 0;
        }
        catch (Exception ex)
        {
            // Catches failures from the init and poll requests and from saving the config; the
            // message is escaped before printing.
            var errorMsg = ex.Message.EscapeMarkup();
            AnsiConsole.MarkupLine($"[red]Error:[/] {errorMsg}");
            return 1;
        }
    }
}
