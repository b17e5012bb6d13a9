namespace ClipCanvas.Services;

/// <summary>Locations of everything ClipCanvas writes, rooted somewhere tests can redirect.</summary>
public static class DataPaths
{
    /// <summary>
    /// Redirects all data — settings, history, the activity log and learned applications — to this directory.
    /// Without it they land in <c>%AppData%\ClipCanvas</c> for real.
    /// </summary>
    public const string DataDirectoryVariable = "CLIPCANVAS_DATA_DIR";

    /// <summary>True when the data were redirected, so the logs join them instead of keeping the shared directory.</summary>
    public static bool IsOverridden { get; } =
        !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(DataDirectoryVariable));

    /// <summary>
    /// Read once at startup; a relative path is resolved against the working directory then, and
    /// later changes to the variable have no effect.
    /// </summary>
    public static string Directory { get; } = IsOverridden
        ? System.IO.Path.GetFullPath(Environment.GetEnvironmentVariable(DataDirectoryVariable)!)
        : System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ClipCanvas");

    public static string SettingsFile => System.IO.Path.Combine(Directory, "settings.json");

    public static string HistoryFile => System.IO.Path.Combine(Directory, "clipboard-items.json");

    /// <summary>
    /// By default logs go to local, non-roaming app data, apart from the roaming data directory.
    /// </summary>
    public static string LogDirectory { get; } = IsOverridden
        ? System.IO.Path.Combine(Directory, "logs")
        : System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ClipCanvas",
            "logs");
}
