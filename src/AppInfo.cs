using System.Reflection;

namespace ClipCanvas;

/// <summary>Application name and product version.</summary>
public static class AppInfo
{
    public const string Name = "clipcanvas";

    /// <summary>
    /// 3-component version resolved once per process.
    /// </summary>
    public static string Version { get; } = ReadVersion();

    private static string ReadVersion()
    {
        var assembly = typeof(AppInfo).Assembly;

        // The informational version wins over the assembly version; anything after '+' is cut off.
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
        {
            var plus = informational.IndexOf('+');
            // "1.4.2+abc123" becomes "1.4.2"; a string starting with '+' is kept whole because
            // plus must be above 0.
            return plus > 0 ? informational[..plus] : informational;
        }

        // Without either attribute the version reads "0.0.0".
        return assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    }
}
