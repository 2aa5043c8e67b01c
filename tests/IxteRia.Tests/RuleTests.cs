/*
 * Tests the CLI's refusal rules and error paths against the stub server that the base class
 * reaches, each test returning exit code 1 and checking the text written to the fake terminal.
 * Keys and text queued on Terminal.Input answer the command's prompts, so they must be pushed
 * before the command reads them. The browser-login test runs the command while the test drives the
 * server's approval itself, reading the code from the output. ReadBrowserCodeAsync is the only
 * helper defined here.
 */
using System.Net;
using System.Text.RegularExpressions;
using IxteRia.Commands;
using IxteRia.Models;

namespace IxteRia.Tests;

/// <summary>
/// The rules and error paths the jobs rest on.
/// </summary>
public class RuleTests(StubServer server) : CliTestBase(server)
{
    [Fact]
    public async Task Commands_WithoutLoginOrWithBadInput_AreRefusedBeforeAnyServerCall()
    {
        // Nothing is saved yet, so the login check fails before the missing file is ever looked
        // at.
        Assert.Equal(1, await UploadCommand.ExecuteAsync(101, "none.zip"));
        Assert.Contains("Not authenticated", Terminal.Output);

        // The saved URL points at port 1, not the stub's 5080, so these checks can only pass if
        // they run before any request.
        ConfigService.Save(new CliConfig { Token = "saved-token", ApiUrl = "http://localhost:1" });
        Assert.Equal(1, await UploadCommand.ExecuteAsync(101, Path.Combine(Home, "none.zip")));
        Assert.Contains("File not found", Terminal.Output);
        // "lots" has no number or unit, so the size parse fails.
        Assert.Equal(1, await CanUploadCommand.ExecuteAsync(null, null, "lots"));
        Assert.Contains("Invalid size: lots", Terminal.Output);
    }

    [Fact]
    public async Task Login_WithAWrongPassword_IsRefusedAndNothingSaved()
    {
        // The two arrow presses and Enter answer the command's method menu; the email and password
        // then come from the arguments.
        Terminal.Input.PushKey(ConsoleKey.DownArrow);
        Terminal.Input.PushKey(ConsoleKey.DownArrow);
        Terminal.Input.PushKey(ConsoleKey.Enter);

        Assert.Equal(1, await LoginCommand.ExecuteAsync(Email, "wrong-password"));

        Assert.Contains("Login failed: Invalid email or password", Terminal.Output);
        Assert.False(ConfigService.IsAuthenticated());
    }

    [Fact]
    public async Task Login_WithAnApiKey_NeedsTheGlcPrefixAndAKnownKey()
    {
        Terminal.Input.PushKey(ConsoleKey.DownArrow);
        Terminal.Input.PushKey(ConsoleKey.Enter);
        // Without the "glc_" prefix the key is refused, and the config stays unauthenticated.
        Terminal.Input.PushTextWithEnter("devkey123");
        Assert.Equal(1, await LoginCommand.ExecuteAsync());
        Assert.False(ConfigService.IsAuthenticated());

        Terminal.Input.PushKey(ConsoleKey.DownArrow);
        Terminal.Input.PushKey(ConsoleKey.Enter);
        Terminal.Input.PushTextWithEnter("glc_wrongkey");
        Assert.Equal(1, await LoginCommand.ExecuteAsync());
        Assert.Contains("Login failed: Invalid API key", Terminal.Output);
        Assert.False(ConfigService.IsAuthenticated());

        Terminal.Input.PushKey(ConsoleKey.DownArrow);
        Terminal.Input.PushKey(ConsoleKey.Enter);
        // The same key with the prefix is accepted and saved, giving exit code 0.
        Terminal.Input.PushTextWithEnter("glc_devkey123");
        Assert.Equal(0, await LoginCommand.ExecuteAsync());
        Assert.True(ConfigService.IsAuthenticated());
    }

    [Fact]
    public async Task Login_InTheBrowser_PollsWhilePendingUntilTheCodeIsApproved()
    {
        // Enter alone takes the menu's first entry, which here starts the browser flow.
        Terminal.Input.PushKey(ConsoleKey.Enter);
        // The task is left running so the test can read the code and approve it while the command
        // polls.
        var login = LoginCommand.ExecuteAsync();
        var code = await ReadBrowserCodeAsync();
        using var http = new HttpClient { BaseAddress = new Uri("http://localhost:5080") };

        // While the code is unapproved, the poll endpoint answers 202 Accepted rather than a final
        // result.
        Assert.Equal(HttpStatusCode.Accepted, (await http.GetAsync($"/api/auth/browser/poll/{code}")).StatusCode);
        // Visiting the approval page settles the code, and the pending login then completes with
        // 0.
        await http.GetStringAsync($"/cli-auth/{code}");

        Assert.Equal(0, await login);
        Assert.True(ConfigService.IsAuthenticated());
    }

    [Fact]
    public async Task Upload_OverThePlansFileCount_IsRefusedLocallyAndByTheServer()
    {
        await LoginAsync();
        // 501 entries of 10 bytes each, one past the 500-file limit.
        var zip = Zip("many.zip", Enumerable.Range(0, 501).Select(i => ($"f{i}.txt", 10)).ToArray());

        Assert.Equal(1, await UploadCommand.ExecuteAsync(101, zip, yes: true));
        Assert.Contains("File count exceeds the maximum allowed limit of 500", Terminal.Output);

        // Without the limit saved at login, the server refuses the build.
        var config = ConfigService.Load();
        // Clearing the saved limit skips the local check, so the same zip goes to the server and
        // is refused there.
        config.MaxBuildFileCount = null;
        ConfigService.Save(config);
        Assert.Equal(1, await UploadCommand.ExecuteAsync(101, zip, yes: true));
        Assert.Contains("This build exceeds the maximum allowed file count. Reduce", Terminal.Output);
    }

    [Fact]
    public async Task MergeBuild_IsTheBaselineLessRemovedPathsPlusTheUploadedFiles()
    {
        await LoginAsync();
        var baseline = await UploadAsync(Zip("full.zip", ("Game.exe", 1000), ("Data/a.pak", 1000), ("Data/Old/b.pak", 1000)));
        await WaitForBuildAsync(baseline);

        // Worked case: the baseline's Game.exe is replaced, Data/Old/b.pak goes with the removed
        // "Data/Old" prefix, Data/a.pak stays and Data/c.pak is added.
        var merge = await UploadAsync(Zip("patch.zip", ("Game.exe", 1200), ("Data/c.pak", 10)), baseline, ["Data/Old"]);

        Assert.Equal("Completed", await WaitForBuildAsync(merge));
        // The expected list is in sorted path order.
        Assert.Equal(["Data/a.pak", "Data/c.pak", "Game.exe"], await BuildFilesAsync(merge));
    }

    [Fact]
    public async Task CompletedBuild_RefusesRetryAndRemovingPathsItDoesNotHold()
    {
        await LoginAsync();
        var buildId = await UploadAsync(Zip("game.zip", ("Game.exe", 1000)));
        await WaitForBuildAsync(buildId);

        Assert.Equal(1, await RetryCommand.ExecuteAsync(buildId, watch: false));
        Assert.Contains($"Build #{buildId} is in status 'Completed' and cannot be retried", Terminal.Output);
        // Data/none.pak was never uploaded, so nothing matches and the removal is refused.
        Assert.Equal(1, await RemoveFilesCommand.ExecuteAsync(101, buildId, ["Data/none.pak"], yes: true));
        Assert.Contains("None of the specified paths exist in this build", Terminal.Output);
    }

    [Fact]
    public async Task Environments_WithAnInvalidNameASystemEnvironmentOrAnUnknownBuild_AreRefused()
    {
        await LoginAsync();
        var system = (await Client().GetEnvironmentsAsync(102)).Result!.Single(e => e.IsSystem);

        // The space and "!" break the letters-and-digits rule.
        Assert.Equal(1, await EnvironmentsCommand.CreateAsync(102, "not valid!"));
        Assert.Contains("1 to 20 letters or digits", Terminal.Output);
        Assert.Equal(1, await EnvironmentsCommand.DeleteAsync(102, system.Name));
        Assert.Contains("is a system environment and cannot be deleted", Terminal.Output);
        // This "y" answers the confirmation prompt, so the command gets as far as looking up the
        // unknown build.
        Terminal.Input.PushTextWithEnter("y");
        Assert.Equal(1, await EnvironmentsCommand.AssignBuildAsync(999_999, system.Id));
        Assert.Contains("Build #999999 not found", Terminal.Output);
    }

    [Fact]
    public async Task CanUpload_OverThePlanOrAppLimitOrForAnUnknownApp_IsRefused()
    {
        await LoginAsync();

        // 2.5 TB is far over the plan's 10 GB, and no app is given.
        Assert.Equal(1, await CanUploadCommand.ExecuteAsync(null, null, "2.5TB"));
        Assert.Contains("larger than the 10 GB allowed by the Professional plan", Terminal.Output);
        // 1.5 GB fits the plan but not app 102's own 1 GB limit.
        Assert.Equal(1, await CanUploadCommand.ExecuteAsync(102, null, "1.5GB"));
        Assert.Contains("larger than the 1 GB allowed for Dungeon Tiles", Terminal.Output);
        Assert.Equal(1, await CanUploadCommand.ExecuteAsync(999, null, null));
        Assert.Contains("App #999 not found", Terminal.Output);
    }

    /// <summary>
    /// The code the CLI shows while it polls, read from the console it is still writing to.
    /// </summary>
    private async Task<string> ReadBrowserCodeAsync()
    {
        // Up to 100 tries, 100 ms apart: about ten seconds before giving up.
        for (var i = 0; i < 100; i++)
        {
            try
            {
                // The code is the run of uppercase hex digits after "cli-auth/" in the printed
                // link.
                var match = Regex.Match(Terminal.Output, @"cli-auth/([0-9A-F]+)");
                if (match.Success)
                {
                    return match.Groups[1].Value;
                }
            }
            catch (ArgumentOutOfRangeException)
            {
                // The output grew while it was read.
            }
            await Task.Delay(100);
        }
        throw new TimeoutException("No browser code was shown");
    }
}
