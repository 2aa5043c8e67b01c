namespace IxteRia.Models;

/// <summary>
/// What the CLI keeps between runs: the login and the last file uploaded per app.
/// </summary>
public class CliConfig
{
    public string? Token { get; set; }
    public long? UserId { get; set; }
    public string? Email { get; set; }
    public DateTime? LastLogin { get; set; }
    public string ApiUrl { get; set; } = string.Empty;
    public int? MaxBuildFileCount { get; set; }
    public Dictionary<long, string> LastUploadedFiles { get; set; } = new();
}
