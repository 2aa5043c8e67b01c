using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using IxteRia.Commands;
using IxteRia.Models;
using IxteRia.Services;
using Spectre.Console;
using Spectre.Console.Testing;

namespace IxteRia.Tests;

/// <summary>
/// Each test gets its own home folder (config, upload states, log) and a test console that answers
/// the prompts, with the CLI in its Development environment, pointed at the stand-in.
/// </summary>
[Collection("stand-in")]
public abstract class CliTestBase : IDisposable
{
    protected const string Email = "dev@example.com";
    protected const string Password = "password123";

    // How long a watched command may take before the test fails instead of waiting for ever.
    protected static readonly TimeSpan WatchTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The CLI waits for a key after watching a build unless its input is redirected, so a run
    /// started from a terminal would wait for ever: the tests read standard input from /dev/null,
    /// as they do in CI.
    /// </summary>
    static CliTestBase()
    {
        if (!OperatingSystem.IsWindows())
        {
            dup2(open("/dev/null", 0), 0);
        }
    }

    [DllImport("libc")]
    private static extern int open(string path, int flags);

    [DllImport("libc")]
    private static extern int dup2(int oldDescriptor, int newDescriptor);

    protected CliTestBase(StubServer server)
    {
        Server = server;
        Home = Directory.CreateTempSubdirectory("ixteria-tests-").FullName;
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("CLI_ENVIRONMENT", "Development");
        Terminal = new TestConsole().Width(250).Interactive();
        AnsiConsole.Console = Terminal;
    }

    protected StubServer Server { get; }
    protected string Home { get; }
    protected TestConsole Terminal { get; }

    public void Dispose() => Directory.Delete(Home, recursive: true);

    /// <summary>
    /// Chooses "Email &amp; Password", the third login method.
    /// </summary>
    protected async Task LoginAsync()
    {
        Terminal.Input.PushKey(ConsoleKey.DownArrow);
        Terminal.Input.PushKey(ConsoleKey.DownArrow);
        Terminal.Input.PushKey(ConsoleKey.Enter);
        Assert.Equal(0, await LoginCommand.ExecuteAsync(Email, Password));
    }

    protected static Task<int> RunMainAsync(params string[] args) =>
        (Task<int>)typeof(LoginCommand).Assembly.GetType("IxteRia.Program")!
            .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, [args])!;

    /// <summary>
    /// Runs the CLI as its own process, as a script would, and returns its exit code and standard
    /// output.
    /// </summary>
    protected static async Task<(int ExitCode, string Output)> RunProcessAsync(params string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "IxteRia.dll"));
        foreach (var argument in args)
        {
            info.ArgumentList.Add(argument);
        }
        using var cli = Process.Start(info)!;
        var errors = cli.StandardError.ReadToEndAsync();
        var output = await cli.StandardOutput.ReadToEndAsync();
        await errors;
        await cli.WaitForExitAsync();
        return (cli.ExitCode, output);
    }

    protected static ApiClient Client()
    {
        var config = ConfigService.Load();
        var client = new ApiClient(config.ApiUrl);
        client.SetAuthToken(config.Token);
        return client;
    }

    /// <summary>
    /// A ZIP of random, uncompressed files of the given sizes.
    /// </summary>
    protected string Zip(string name, params (string Path, int Size)[] entries)
    {
        var path = Path.Combine(Home, name);
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (entryPath, size) in entries)
        {
            using var stream = archive.CreateEntry(entryPath, CompressionLevel.NoCompression).Open();
            stream.Write(RandomNumberGenerator.GetBytes(size));
        }
        return path;
    }

    /// <summary>
    /// Uploads to app 101 without watching and returns the build's ID.
    /// </summary>
    protected async Task<long> UploadAsync(string file, long? baselineBuildId = null, List<string>? removedPaths = null)
    {
        Assert.Equal(0, await UploadCommand.ExecuteAsync(101, file, null, false, baselineBuildId, removedPaths, true));
        return LastNumber(@"\(Build ID: #(\d+)\)");
    }

    protected long LastNumber(string pattern) =>
        long.Parse(Regex.Matches(Terminal.Output, pattern).Last().Groups[1].Value);

    protected static async Task<string> WaitForBuildAsync(long buildId, bool dlc = false)
    {
        var client = Client();
        for (var i = 0; i < 100; i++)
        {
            var status = dlc
                ? (await client.GetDlcBuildStatusAsync(buildId)).Result!.Status
                : (await client.GetBuildStatusAsync(buildId)).Result!.Status;
            if (status is "Completed" or "Failed" or "Cancelled")
            {
                return status;
            }
            await Task.Delay(100);
        }
        throw new TimeoutException($"Build #{buildId} is still processing");
    }

    protected static async Task<string[]> BuildFilesAsync(long buildId) =>
        (await Client().GetBuildFilesAsync(buildId)).Result!.Files.Select(f => f.Path).ToArray();

    /// <summary>
    /// What a command writes to the plain console (its JSON output).
    /// </summary>
    protected static async Task<(int ExitCode, string Output)> CaptureStdoutAsync(Func<Task<int>> command)
    {
        var original = Console.Out;
        var writer = new StringWriter();
        Console.SetOut(writer);
        try
        {
            return (await command(), writer.ToString());
        }
        finally
        {
            Console.SetOut(original);
        }
    }
}
