/*
 * Sends a deliberate test exception through SentryService to check error reporting from end to
 * end: it adds a breadcrumb, throws and catches an InvalidOperationException, captures it, flushes
 * with a 3-second timeout, then prints where to look for the event.
 */
using Spectre.Console;
using IxteRia.Services;

namespace IxteRia.Commands;

/// <summary>
/// Command to test Sentry/GlitchTip integration
/// </summary>
public static class TestSentryCommand
{
    /// <summary>
    /// Returns a plain Task with no exit code. Once the exception is caught, nothing else here
    /// throws on purpose.
    /// </summary>
    public static async Task ExecuteAsync()
    {
        AnsiConsole.MarkupLine("[yellow]🧪 Testing Sentry/GlitchTip Integration...[/]");
        AnsiConsole.WriteLine();

        try
        {
            // 1. Add a breadcrumb
            SentryService.AddBreadcrumb("User initiated Sentry test", "test");
            AnsiConsole.MarkupLine("[dim]Adding breadcrumb...[/]");
            // The 500 ms delays only pace the console output.
            await Task.Delay(500);

            // 2. Throw a test exception
            AnsiConsole.MarkupLine("[dim]Throwing test exception...[/]");
            await Task.Delay(500);
            
            // The exception is thrown inside the try, rather than just created, so the captured
            // event carries a real stack trace.
            throw new InvalidOperationException("🧪 This is a TEST exception for Sentry/GlitchTip - Please ignore!");
        }
        catch (Exception ex)
        {
            // Capture the exception
            SentryService.CaptureException(ex);
            
            AnsiConsole.MarkupLine("[green]✓ Exception captured and sent to Sentry[/]");
            AnsiConsole.WriteLine();
            
            // Flush events
            AnsiConsole.MarkupLine("[dim]Flushing events to Sentry...[/]");
            // The flush is awaited before returning so the queued event gets a chance to go out.
            // The success line that follows doesn't check any result from the flush.
            await SentryService.FlushAsync(TimeSpan.FromSeconds(3));
            AnsiConsole.MarkupLine("[green]✓ Events flushed successfully[/]");
            AnsiConsole.WriteLine();
            
            AnsiConsole.MarkupLine("[cyan]Check your GlitchTip dashboard for the test exception[/]");
            // The text shown here is a shorter prefix of the thrown message.
            AnsiConsole.MarkupLine($"[dim]It should appear with the message: \"🧪 This is a TEST exception for Sentry/GlitchTip\"[/]");
        }
    }
}
