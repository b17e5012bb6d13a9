using System.Text.Json;
using Serilog;

namespace ClipCanvas.Services;

/// <summary>The user's choices, kept in settings.json in the data folder.</summary>
public sealed class UserSettings
{
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    /// <summary>Minimum Serilog level name for the log files and the logs page.</summary>
    public string LogLevel { get; set; } = "Information";

    /// <summary>"Light" or "Dark"; null follows the system.</summary>
    public string? Theme { get; set; }

    /// <summary>2 since the theme has been written the way <see cref="MigrateTheme"/> leaves it.</summary>
    public int ThemeVersion { get; set; }

    /// <summary>Manifest address with a {channel} placeholder; empty uses the built-in feed.</summary>
    public string? UpdateFeed { get; set; }

    public string? UpdateChannel { get; set; }

    /// <summary>A missing file gives the defaults; an unreadable one too, and is logged.</summary>
    public static UserSettings Load()
    {
        try
        {
            if (File.Exists(DataPaths.SettingsFile))
            {
                return JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(DataPaths.SettingsFile), SerializerOptions)
                    ?? new UserSettings();
            }
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            Log.Warning(ex, "Settings {File} are unreadable; using defaults", DataPaths.SettingsFile);
        }

        return new UserSettings();
    }

    public void Save()
    {
        try
        {
            System.IO.Directory.CreateDirectory(DataPaths.Directory);
            File.WriteAllText(DataPaths.SettingsFile, JsonSerializer.Serialize(this, SerializerOptions));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Error(ex, "Cannot write the settings {File}", DataPaths.SettingsFile);
        }
    }

    /// <summary>
    /// Files written before ThemeVersion 2 kept "System" (in any case) as a theme; they are brought to the form
    /// that SetTheme writes, Theme null for System, and saved.
    /// </summary>
    public void MigrateTheme()
    {
        if (ThemeVersion >= 2) return;

        var mode = ThemeModes.Normalize(Theme);
        Theme = mode == "System" ? null : mode;
        ThemeVersion = 2;
        Save();
    }
}
