namespace IxteRia.Utils;

public static class VersionHelper
{
    /// <summary>
    /// The assembly's version as the banner shows it, e.g. 1.0.0.0.
    /// </summary>
    public static string GetCurrentVersion()
    {
        var version = typeof(VersionHelper).Assembly.GetName().Version;
        return $"{version?.Major}.{version?.Minor}.{version?.Build}.{version?.Revision ?? 0}";
    }
}
