/*
 * Reduces any theme setting to "System", "Light" or "Dark" through Normalize, then maps that
 * choice to an Avalonia theme variant, an icon key or the next choice in the cycle, or applies it
 * to the running app. Null, empty and unknown strings all count as System.
 */
using Avalonia;
using Avalonia.Styling;

namespace ClipCanvas.Services;

/// <summary>The three theme choices: System, Light and Dark.</summary>
public static class ThemeModes
{
    /// <summary>"Light" or "Dark" in any case; anything else is "System".</summary>
    public static string Normalize(string? mode) =>
        string.Equals(mode, "Light", StringComparison.OrdinalIgnoreCase) ? "Light"
        : string.Equals(mode, "Dark", StringComparison.OrdinalIgnoreCase) ? "Dark"
        : "System";

    /// <summary>
    /// System becomes ThemeVariant.Default, which lets Avalonia follow the operating system's
    /// theme.
    /// </summary>
    public static ThemeVariant ToVariant(string? mode) => Normalize(mode) switch
    {
        "Light" => ThemeVariant.Light,
        "Dark" => ThemeVariant.Dark,
        _ => ThemeVariant.Default
    };

    public static string Icon(string? mode) => Normalize(mode) switch
    {
        "Light" => "fa-solid fa-sun",
        "Dark" => "fa-solid fa-moon",
        _ => "fa-solid fa-circle-half-stroke"
    };

    /// <summary>System → Light → Dark → System.</summary>
    public static string Next(string? mode) => Normalize(mode) switch
    {
        "System" => "Light",
        "Light" => "Dark",
        _ => "System"
    };

    public static void Apply(string? mode)
    {
        // With no Application yet, nothing happens and the mode is not kept for later.
        if (Application.Current is { } app)
        {
            app.RequestedThemeVariant = ToVariant(mode);
        }
    }
}
