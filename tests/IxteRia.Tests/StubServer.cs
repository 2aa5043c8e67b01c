/*
 * Starts the stub API server as a child "dotnet" process on localhost:5080 and blocks until it
 * prints "Now listening on", failing if it exits first or takes longer than 30 seconds. Its
 * standard output is collected under a lock, so tests can read or wait on it while the reader
 * thread appends. One instance is shared by the test collection. Restart kills it and starts it
 * again with extra command-line settings. Dispose kills the whole process tree and deletes the
 * upload folder it leaves behind.
 */
using System.Diagnostics;
using System.Text;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxteRia.Tests;

/// <summary>
/// Tests in this collection share one StubServer, and parallel runs are disabled, so they use port
/// 5080 one at a time.
/// </summary>
[CollectionDefinition("stand-in")]
public class StandInCollection : ICollectionFixture<StubServer>;

/// <summary>
/// Runs stubs/ApiServer as a child process on the Development port, so the CLI's own settings reach
/// it: no stage delay, parts of 100,000 bytes and a newer CLI version available.
/// </summary>
public sealed class StubServer : IDisposable
{
    /// <summary>
    /// Appended on the process's output thread and read from tests, so every access takes a lock on
    /// it.
    /// </summary>
    private readonly StringBuilder _output = new();
    private Process? _process;

    public StubServer() => Start();

    public string Output
    {
        get
        {
            lock (_output)
            {
                return _output.ToString();
            }
        }
    }

    public void Restart(params string[] settings)
    {
        Dispose();
        Start(settings);
    }

    /// <summary>
    /// Polls for about ten seconds, then asserts, so a failure prints the whole output.
    /// </summary>
    public async Task WaitForOutputAsync(string text)
    {
        for (var i = 0; i < 100 && !Output.Contains(text); i++)
        {
            await Task.Delay(100);
        }
        Assert.Contains(text, Output);
    }

    private void Start(params string[] settings)
    {
        // The stand-in is built beside the tests, in the same configuration.
        var testProject = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../.."));
        // The stub's build folder mirrors the tests' own bin path, such as bin/Debug/net9.0, under
        // stubs/ApiServer.
        var dll = Path.Combine(testProject, "../../stubs/ApiServer",
            Path.GetRelativePath(testProject, AppContext.BaseDirectory), "ApiServer.dll");
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
        // Extra settings are placed after the fixed arguments.
        foreach (var argument in (string[])[dll, "--urls", "http://localhost:5080", "--StageDelaySeconds", "0",
                     "--PartSizeBytes", "100000", "--LatestVersion", "9.0.0", .. settings])
        {
            info.ArgumentList.Add(argument);
        }

        var listening = new TaskCompletionSource();
        _process = new Process { StartInfo = info, EnableRaisingEvents = true };
        _process.OutputDataReceived += (_, e) =>
        {
            lock (_output)
            {
                _output.AppendLine(e.Data);
            }
            if (e.Data?.Contains("Now listening on") == true)
            {
                listening.TrySetResult();
            }
        };
        // If the process exits before it is listening, the wait below fails at once with the
        // output so far.
        _process.Exited += (_, _) => listening.TrySetException(new InvalidOperationException($"The stand-in stopped:\n{Output}"));
        _process.Start();
        _process.BeginOutputReadLine();
        if (!listening.Task.Wait(TimeSpan.FromSeconds(30)))
        {
            throw new TimeoutException($"The stand-in did not start:\n{Output}");
        }
    }

    public void Dispose()
    {
        if (_process == null)
        {
            return;
        }

        _process.Kill(entireProcessTree: true);
        // Waiting for exit means its files are no longer in use before the folder is deleted.
        _process.WaitForExit();
        // Killed, the stand-in cannot remove its upload folder, named after its process, itself.
        var uploads = Path.Combine(Path.GetTempPath(), $"ixteria-stub-{_process.Id}");
        if (Directory.Exists(uploads))
        {
            Directory.Delete(uploads, recursive: true);
        }
    }
}
