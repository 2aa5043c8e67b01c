using System.Text.Json;
using IxteRia.Commands;
using IxteRia.Models;
using IxteRia.Services;

namespace IxteRia.Tests;

/// <summary>
/// One test for each job of the CLI, through the command classes as Program.cs calls them.
/// </summary>
public class JobTests(StubServer server) : CliTestBase(server)
{
    [Fact]
    public async Task Login_SavesTokenUserAndPlan()
    {
        await LoginAsync();

        var config = ConfigService.Load();
        Assert.False(string.IsNullOrEmpty(config.Token));
        Assert.Equal(Email, config.Email);
        Assert.Equal(500, config.MaxBuildFileCount);
        Assert.Contains("Plan: Professional", Terminal.Output);
    }

    [Fact]
    public async Task Logout_ClearsConfig_AndLaterCommandsSayNotAuthenticated()
    {
        await LoginAsync();

        // Going through Program.Main checks the command-line parsing as well as the logout itself.
        Assert.Equal(0, await RunMainAsync("logout"));

        Assert.False(File.Exists(ConfigService.GetConfigPath()));
        // With the config file deleted there is no token, so the command stops with exit code 1
        // before it lists anything.
        Assert.Equal(1, await ListAppsCommand.ExecuteAsync());
        Assert.Contains("Not authenticated", Terminal.Output);
    }

    [Fact]
    public async Task ListApps_ShowsTheUsersAppsAsTableAndJson()
    {
        await LoginAsync();

        Assert.Equal(0, await ListAppsCommand.ExecuteAsync());
        // CaptureStdoutAsync swaps Console.Out, so the JSON is read on its own, apart from the
        // Spectre output collected in Terminal.
        var (exitCode, json) = await CaptureStdoutAsync(() => ListAppsCommand.ExecuteAsync(jsonOutput: true));

        Assert.Contains("Space Racer", Terminal.Output);
        Assert.Contains("Pixel Team", Terminal.Output);
        Assert.Equal(0, exitCode);
        // Apps 101 and 102 are expected in this order, so a change in ordering fails the test just
        // as a missing app would.
        Assert.Equal([101L, 102L], JsonSerializer.Deserialize<ListAppsResponse>(json)!.Apps.Select(a => a.Id));

        // Started by a script, standard output holds the JSON alone.
        var (cliExitCode, cliJson) = await RunProcessAsync("list-apps", "--json");
        Assert.Equal(0, cliExitCode);
        Assert.Equal([101L, 102L], JsonSerializer.Deserialize<ListAppsResponse>(cliJson)!.Apps.Select(a => a.Id));
    }

    [Fact]
    public async Task CanUpload_FileForAnApp_IsAllowedWithThePlansLimits()
    {
        await LoginAsync();

        // A 1000-byte ZIP is far under every plan limit, so the check must pass; the printed
        // limits come from the server's answer.
        Assert.Equal(0, await CanUploadCommand.ExecuteAsync(101, Zip("small.zip", ("Game.exe", 1000)), null));

        Assert.Contains("Upload allowed", Terminal.Output);
        Assert.Contains("Max compressed (ZIP): 10 GB", Terminal.Output);
    }

    [Fact]
    public async Task Upload_MultipartBuild_IsProcessedAndWatchedToCompleted()
    {
        await LoginAsync();
        // Square brackets are Spectre markup, so the file name and the notes check that the CLI
        // escapes user text before printing it.
        var zip = Zip("game[v2].zip", ("Game.exe", 100_000), ("Data/level1.pak", 150_000));

        // WaitAsync makes the test fail after WatchTimeout instead of hanging if watching never
        // reaches a final status.
        Assert.Equal(0, await UploadCommand.ExecuteAsync(101, zip, "Fix [crash] on start", autoStatus: true, yes: true).WaitAsync(WatchTimeout));

        Assert.Contains("File: game[v2].zip", Terminal.Output);
        Assert.Contains("Notes: Fix [crash] on start", Terminal.Output);
        Assert.Contains("Uploading using multipart (3 parts", Terminal.Output);
        Assert.Contains("Build completed successfully!", Terminal.Output);
        Assert.Equal(["Data/level1.pak", "Game.exe"], await BuildFilesAsync(LastNumber(@"\(Build ID: #(\d+)\)")));
    }

    [Fact]
    public async Task Upload_AgainAfterAnInterruption_SendsOnlyTheMissingParts()
    {
        await LoginAsync();
        var zip = Zip("resume.zip", ("Data/big.pak", 300_000));
        var client = Client();
        // The upload is started through ApiClient directly, so the test can interrupt it partway
        // and leave a pending upload behind.
        var start = (await client.StartUploadAsync(101, "resume.zip", new FileInfo(zip).Length, null, null, null, null, null)).Result!;
        // The first run stops halfway through its second part, as it would on Ctrl+C.
        await Assert.ThrowsAnyAsync<Exception>(() => client.UploadMultipartAsync(
            zip, start.PartUrls!, 101, start.AppBuildId, start.UploadId!, start.Key!, new StopAtPercentage(50)));
        // The pending upload state saved in the test's home folder lists the parts that finished
        // before the interruption.
        var sentBefore = (await new MultipartUploadService().CheckPendingUploadAsync(zip))!.CompletedParts.Count;
        // Only server log lines written after this mark are searched, so parts sent by the first
        // run are not counted again.
        var mark = Server.Output.Length;

        Assert.Equal(0, await UploadCommand.ExecuteAsync(101, zip, autoStatus: false, yes: true));

        Assert.Contains($"Resuming existing upload (Build ID: #{start.AppBuildId})", Terminal.Output);
        Assert.Equal("Completed", await WaitForBuildAsync(start.AppBuildId));
        var total = start.TotalParts!.Value;
        // The server may log the last part after the build has already completed, so the test
        // waits for that line before reading the log.
        await Server.WaitForOutputAsync($"part {total}/{total} of build #{start.AppBuildId}");
        var sentNow = System.Text.RegularExpressions.Regex.Matches(Server.Output[mark..], $@"part (\d+)/{total} of build #{start.AppBuildId} ")
            .Select(m => int.Parse(m.Groups[1].Value));
        // Each part must be sent exactly once after the resume; for example, with 3 parts and 1
        // sent before, parts 2 and 3 are expected in that order.
        Assert.Equal(Enumerable.Range(sentBefore + 1, total - sentBefore), sentNow);
    }

    [Fact]
    public async Task DlcUpload_IsProcessedAndWatchedToCompleted()
    {
        await LoginAsync();

        Assert.Equal(0, await DlcUploadCommand.ExecuteAsync(201, Zip("dlc.zip", ("Tracks/neon.trk", 20_000)), "neon pack").WaitAsync(WatchTimeout));

        Assert.Contains("DLC build completed successfully!", Terminal.Output);
    }

    [Fact]
    public async Task Status_ShowsTheBuildAsJson_AndWatchEndsAtCompleted()
    {
        await LoginAsync();
        var buildId = await UploadAsync(Zip("game.zip", ("Game.exe", 5000)));
        // Waiting first means the watch starts on a finished build and returns at once instead of
        // following every stage.
        await WaitForBuildAsync(buildId);

        Assert.Equal(0, await StatusCommand.ExecuteAsync(buildId, watch: true).WaitAsync(WatchTimeout));
        var (exitCode, json) = await CaptureStdoutAsync(() => StatusCommand.ExecuteAsync(buildId, jsonOutput: true));

        Assert.Contains("Build completed successfully!", Terminal.Output);
        Assert.Equal(0, exitCode);
        var status = JsonSerializer.Deserialize<BuildStatusResponse>(json)!;
        // FileSize is the uncompressed size of the build's files, here the single 5000-byte entry.
        Assert.Equal(("Completed", 5000L), (status.Status, status.FileSize));
        Assert.NotNull(status.TotalDuration);
    }

    [Fact]
    public async Task DlcStatus_ShowsTheDlcBuildAsJson_AndWatchEndsAtCompleted()
    {
        await LoginAsync();
        Assert.Equal(0, await DlcUploadCommand.ExecuteAsync(201, Zip("dlc.zip", ("Tracks/a.trk", 3000)), null, autoStatus: false));
        // DLC uploads print their own ID line, so a different pattern is needed from the one
        // UploadAsync uses.
        var dlcBuildId = LastNumber(@"DLC Build ID: #(\d+)\)");
        await WaitForBuildAsync(dlcBuildId, dlc: true);

        Assert.Equal(0, await DlcStatusCommand.ExecuteAsync(dlcBuildId, watch: true).WaitAsync(WatchTimeout));
        var (exitCode, json) = await CaptureStdoutAsync(() => DlcStatusCommand.ExecuteAsync(dlcBuildId, jsonOutput: true));

        Assert.Equal(0, exitCode);
        var status = JsonSerializer.Deserialize<DlcBuildStatusResponse>(json)!;
        Assert.Equal((201L, "Completed", 3000L), (status.DlcId, status.Status, status.FileSize));
    }

    [Fact]
    public async Task Retry_FailedBuild_IsProcessedAgain()
    {
        await LoginAsync();
        var notZip = Path.Combine(Home, "broken.zip");
        File.WriteAllBytes(notZip, new byte[5000]);
        var buildId = await UploadAsync(notZip);
        Assert.Equal("Failed", await WaitForBuildAsync(buildId));
        var failedAt = (await Client().GetBuildStatusAsync(buildId)).Result!.UpdatedDate;

        // This answers the retry confirmation prompt.
        Terminal.Input.PushTextWithEnter("y");
        Assert.Equal(0, await RetryCommand.ExecuteAsync(buildId, watch: false));

        Assert.Equal("Failed", await WaitForBuildAsync(buildId));
        // The build fails again after the retry, so a later UpdatedDate is what shows it was
        // actually processed a second time.
        Assert.True((await Client().GetBuildStatusAsync(buildId)).Result!.UpdatedDate > failedAt);
    }

    [Fact]
    public async Task RemoveFiles_CreatesABuildWithoutThosePaths_AndReportsPathsNotInTheBuild()
    {
        await LoginAsync();
        var baseline = await UploadAsync(Zip("full.zip", ("Game.exe", 1000), ("Data/a.pak", 1000), ("Data/b.pak", 1000)));
        await WaitForBuildAsync(baseline);

        // One path exists in the baseline and one does not; only the missing path should be
        // reported.
        Assert.Equal(0, await RemoveFilesCommand.ExecuteAsync(101, baseline, ["Data/a.pak", "Nope/x.dll"], watch: false, yes: true));

        Assert.Contains("Nope/x.dll (not found in build)", Terminal.Output);
        var buildId = LastNumber(@"Build created successfully! Build #(\d+)");
        Assert.Equal("Completed", await WaitForBuildAsync(buildId));
        // The new build is the baseline's files minus the removed path, with nothing uploaded.
        Assert.Equal(["Data/b.pak", "Game.exe"], await BuildFilesAsync(buildId));
    }

    [Fact]
    public async Task Environments_AreCreatedListedGivenABuildAndDeleted()
    {
        await LoginAsync();
        var buildId = await UploadAsync(Zip("game.zip", ("Game.exe", 1000)));
        await WaitForBuildAsync(buildId);
        var name = "Beta" + Guid.NewGuid().ToString("N")[..8];

        Assert.Equal(0, await EnvironmentsCommand.CreateAsync(101, name));
        var environment = (await Client().GetEnvironmentsAsync(101)).Result!.Single(e => e.Name == name);
        // This answers the confirmation that AssignBuildAsync asks before it assigns the build.
        Terminal.Input.PushTextWithEnter("y");
        Assert.Equal(0, await EnvironmentsCommand.AssignBuildAsync(buildId, environment.Id));
        Assert.Equal(0, await EnvironmentsCommand.ListAsync(101));
        Assert.Contains($"{name}", Terminal.Output);
        // The environment read back from the server must now point at the uploaded build.
        Assert.Equal(buildId, (await Client().GetEnvironmentsAsync(101)).Result!.Single(e => e.Name == name).AppBuildId);
        Assert.Equal(0, await EnvironmentsCommand.DeleteAsync(101, name));

        Assert.DoesNotContain((await Client().GetEnvironmentsAsync(101)).Result!, e => e.Name == name);
    }

    [Fact]
    public async Task Version_ShowsThePanel_AndTheStartShowsTheUpdateAvailable()
    {
        // No login is needed; the update notice is printed by the startup version check, before
        // the version panel.
        Assert.Equal(0, await RunMainAsync("version"));

        Assert.Contains("Update Available - Current: v1.0.0.0 | Latest: v9.0.0", Terminal.Output);
        Assert.Contains("Version: v1.0.0.0", Terminal.Output);
    }

    [Fact]
    public async Task Start_BelowTheMinimumVersion_StopsWithExitCode1()
    {
        Server.Restart("--MinimumVersion", "9.0.0");
        try
        {
            // Run as its own process: the CLI ends the process when it stops.
            var (exitCode, output) = await RunProcessAsync("version");

            Assert.Equal(1, exitCode);
            Assert.Contains("CLI Version Outdated", output);
            Assert.DoesNotContain("Version Info", output);
        }
        finally
        {
            // The server is restored in finally so that later tests sharing it do not all see an
            // outdated CLI.
            Server.Restart();
        }
    }

    [Fact]
    public async Task TestSentry_TheEventReachesTheSentryStandIn()
    {
        Assert.Equal(0, await RunMainAsync("test-sentry"));

        await Server.WaitForOutputAsync("[Sentry] System.InvalidOperationException: 🧪 This is a TEST exception");
    }

    [Fact]
    public async Task Menu_ShowsLoginStatePlanAndEveryItem_ThenExits()
    {
        await LoginAsync();
        // The Down keys move the selection to the menu's last item, which ends the program.
        for (var i = 0; i < 12; i++)
        {
            Terminal.Input.PushKey(ConsoleKey.DownArrow);
        }
        Terminal.Input.PushKey(ConsoleKey.Enter);

        Assert.Equal(0, await RunMainAsync());

        // Every menu entry must have been drawn before the exit was chosen.
        foreach (var text in (string[])["Logged in as dev@example.com | Plan: Professional", "Upload Build", "Upload DLC Build",
                     "Check Build Status", "Retry Failed Build", "Remove Files from Build", "Manage Environments", "List My Apps",
                     "Check Upload Permission", "Logout", "Version Info", "Goodbye!"])
        {
            Assert.Contains(text, Terminal.Output);
        }
    }

    [Fact]
    public async Task Menu_ShowsAPendingUploadAnActiveBuildAndTheLastFileWithSquareBracketsInTheirNames()
    {
        await LoginAsync();
        var zip = Zip("resume[beta].zip", ("Data/big.pak", 300_000));
        var client = Client();
        // The notes contain brackets as well, so the build list shown from the menu must escape
        // them too.
        var start = (await client.StartUploadAsync(101, "resume[beta].zip", new FileInfo(zip).Length, "Hotfix [beta]", null, null, null, null)).Result!;
        await Assert.ThrowsAnyAsync<Exception>(() => client.UploadMultipartAsync(
            zip, start.PartUrls!, 101, start.AppBuildId, start.UploadId!, start.Key!, new StopAtPercentage(50)));
        // With a saved last file for app 101, the Upload Build flow offers it before asking for a
        // path.
        ConfigService.SaveLastUploadedFile(101, zip);

        // Each run ends at the first prompt left without input; what it showed before counts.
        // Resume Pending Upload, then the upload itself.
        Terminal.Input.PushKey(ConsoleKey.Enter);
        Terminal.Input.PushKey(ConsoleKey.Enter);
        // The half-finished upload above makes the menu offer Resume Pending Upload first, so the
        // first Enter picks it.
        await RunMainAsync();
        Assert.Contains("resume[beta].zip - ", Terminal.Output);
        Assert.Contains($"File: {zip}", Terminal.Output);

        // Check Build Status.
        Terminal.Input.PushKey(ConsoleKey.DownArrow);
        Terminal.Input.PushKey(ConsoleKey.DownArrow);
        Terminal.Input.PushKey(ConsoleKey.DownArrow);
        Terminal.Input.PushKey(ConsoleKey.Enter);
        await RunMainAsync();
        // The active build is listed with its app name, file name and notes.
        Assert.Contains("Space Racer - resume[beta].zip", Terminal.Output);
        Assert.Contains("Hotfix [beta]", Terminal.Output);

        // Upload Build, then Space Racer.
        Terminal.Input.PushKey(ConsoleKey.DownArrow);
        Terminal.Input.PushKey(ConsoleKey.Enter);
        Terminal.Input.PushKey(ConsoleKey.DownArrow);
        Terminal.Input.PushKey(ConsoleKey.Enter);
        await RunMainAsync();
        // The last uploaded file saved above is shown once Space Racer is chosen.
        Assert.Contains($"Last uploaded file for App #101: {zip}", Terminal.Output);
    }

    /// <summary>
    /// Stops an upload once it is past the given percentage.
    /// </summary>
    private sealed class StopAtPercentage(double percentage) : IProgress<(double, double)>
    {
        public void Report((double, double) value)
        {
            // Item1 is the upload percentage; throwing from Report aborts UploadMultipartAsync
            // partway, leaving the completed parts recorded for a resume.
            if (value.Item1 > percentage)
            {
                throw new IOException("Upload interrupted");
            }
        }
    }
}
