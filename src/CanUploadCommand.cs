using System.Globalization;
using System.Text.RegularExpressions;
using Spectre.Console;
using IxteRia.Models;
using IxteRia.Services;
using IxteRia.Utils;

namespace IxteRia.Commands;

/// <summary>
/// Asks the server whether a file, a size or an app can be uploaded under the user's plan.
/// </summary>
public static class CanUploadCommand
{
    /// <summary>
    /// The size comes from the file when one is given, else from text such as "2.5GB"; with only an
    /// app ID the server is asked about access to that app. Returns 0 when the upload is allowed.
    /// </summary>
    public static async Task<int> ExecuteAsync(long? appId, string? filePath, string? size)
    {
        try
        {
            if (!ConfigService.IsAuthenticated())
            {
                AnsiConsole.MarkupLine("[red]✗[/] Not authenticated. Please run [cyan]login[/] first.");
                return 1;
            }

            long sizeInBytes;
            if (!string.IsNullOrWhiteSpace(filePath))
            {
                var (isValid, error) = FileHelper.ValidateFile(filePath);
                if (!isValid)
                {
                    AnsiConsole.MarkupLine($"[red]✗[/] {error!.EscapeMarkup()}");
                    return 1;
                }

                sizeInBytes = FileHelper.GetFileSize(filePath);
            }
            else if (!string.IsNullOrWhiteSpace(size))
            {
                var parsed = ParseSize(size);
                if (parsed == null)
                {
                    AnsiConsole.MarkupLine($"[red]✗[/] Invalid size: {size.EscapeMarkup()}");
                    AnsiConsole.MarkupLine("[dim]Enter a size like: 1GB, 500MB, 2.5GB[/]");
                    return 1;
                }

                sizeInBytes = parsed.Value;
            }
            else if (appId.HasValue)
            {
                // Access check only: the smallest possible upload.
                sizeInBytes = 0;
            }
            else
            {
                AnsiConsole.MarkupLine("[red]✗[/] Specify a file ([cyan]--file[/]), a size ([cyan]--size[/]) or an app ([cyan]--app-id[/]).");
                return 1;
            }

            var config = ConfigService.Load();
            var apiClient = new ApiClient(config.ApiUrl);
            apiClient.SetAuthToken(config.Token);

            ApiResponse<CanUploadResponse>? response = null;
            await AnsiConsole.Status()
                .StartAsync("Checking upload permission...", async ctx =>
                {
                    response = await apiClient.CanUploadAsync(sizeInBytes, appId);
                });

            if (response == null || !response.IsSuccess || response.Result == null)
            {
                var errors = response != null ? string.Join(", ", response.ErrorMessages).EscapeMarkup() : "Unknown error";
                AnsiConsole.MarkupLine($"[red]✗[/] Failed to check upload permission: {errors}");
                return 1;
            }

            var result = response.Result;
            var verdict = result.CanUpload
                ? "[green]✓ Upload allowed[/]"
                : $"[red]✗ Upload not allowed[/]\n[cyan]Reason:[/] {(result.Reason ?? "Unknown").EscapeMarkup()}";

            AnsiConsole.Write(
                new Panel(
                    new Markup(
                        verdict + "\n\n" +
                        (appId.HasValue ? $"[cyan]App ID:[/] {appId}\n" : "") +
                        $"[cyan]Size:[/] {FileHelper.FormatFileSize(sizeInBytes)}\n" +
                        $"[cyan]Plan:[/] {(result.PlanName ?? "Free").EscapeMarkup()}\n" +
                        $"[cyan]Max compressed (ZIP):[/] {FormatLimit(result.CustomMaxCompressedSizeGB ?? result.MaxCompressedSizeGB)}\n" +
                        $"[cyan]Max uncompressed:[/] {FormatLimit(result.CustomMaxUncompressedSizeGB ?? result.MaxUncompressedSizeGB)}" +
                        (result.MaxBuildFileCount > 0 ? $"\n[cyan]Max files per build:[/] {result.MaxBuildFileCount:N0}" : "")))
                .Header("✅ Upload Permission", Justify.Left)
                .Border(BoxBorder.Rounded)
                .BorderStyle(new Style(result.CanUpload ? Color.Green : Color.Red)));

            return result.CanUpload ? 0 : 1;
        }
        catch (Exception ex)
        {
            AnsiConsole.MarkupLine($"[red]Error:[/] {ex.Message.EscapeMarkup()}");
            return 1;
        }
    }

    /// <summary>
    /// "2.5GB" gives 2,684,354,560 bytes; a plain number is bytes. Units B, KB, MB, GB and TB, any
    /// case; null when the text is not of that form.
    /// </summary>
    private static long? ParseSize(string text)
    {
        var match = Regex.Match(text.Trim(), @"^(\d+(?:\.\d+)?)\s*(B|KB|MB|GB|TB)?$", RegexOptions.IgnoreCase);
        if (!match.Success)
        {
            return null;
        }

        var exponent = match.Groups[2].Value.ToUpperInvariant() switch
        {
            "KB" => 1,
            "MB" => 2,
            "GB" => 3,
            "TB" => 4,
            _ => 0
        };

        return (long)(double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) * Math.Pow(1024, exponent));
    }

    // -1 means no limit; a missing limit is shown as unknown.
    private static string FormatLimit(int? gigabytes) => gigabytes switch
    {
        null => "[dim]Unknown[/]",
        -1 => "[green]Unlimited[/]",
        _ => $"{gigabytes} GB"
    };
}
