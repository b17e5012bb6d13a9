using System.Runtime.Versioning;
using Microsoft.Win32;

namespace ClipCanvas.Services;

/// <summary>One named string value per entry — the logon Run key on Windows.</summary>
public interface IStartupRegistry
{
    string? GetValue(string name);

    void SetValue(string name, string value);

    void RemoveValue(string name);
}

/// <summary>Keeps the entries in memory, for headless runs and systems without the Run key.</summary>
public sealed class MemoryStartupRegistry : IStartupRegistry
{
    private readonly Dictionary<string, string> _values = new(StringComparer.OrdinalIgnoreCase);

    public string? GetValue(string name) => _values.GetValueOrDefault(name);

    public void SetValue(string name, string value) => _values[name] = value;

    public void RemoveValue(string name) => _values.Remove(name);
}

/// <summary>HKCU\Software\Microsoft\Windows\CurrentVersion\Run, read at every logon of this user.</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsStartupRegistry : IStartupRegistry
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public string? GetValue(string name)
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        return key?.GetValue(name) as string;
    }

    public void SetValue(string name, string value)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        key.SetValue(name, value, RegistryValueKind.String);
    }

    public void RemoveValue(string name)
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
        key?.DeleteValue(name, throwOnMissingValue: false);
    }
}

/// <summary>Start with Windows: a Run entry that launches this executable minimized to the tray.</summary>
public sealed class StartupRegistration(IStartupRegistry registry, string? executablePath)
{
    private const string ValueName = "ClipCanvas";

    public bool IsEnabled => registry.GetValue(ValueName) is not null;

    public void SetEnabled(bool enabled)
    {
        if (!enabled)
        {
            registry.RemoveValue(ValueName);
            return;
        }

        if (string.IsNullOrEmpty(executablePath))
        {
            throw new InvalidOperationException("The path of the running executable is unknown, so it cannot be registered to start with Windows");
        }

        // Quoted, because the install path may contain spaces.
        registry.SetValue(ValueName, $"\"{executablePath}\" --minimized");
    }
}
