using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ClipCanvas.Services;

/// <summary>Names the application in front, recorded as the source of a clipboard entry.</summary>
public static class WindowsForegroundAppService
{
    private const string Unknown = "neznámá aplikace";

    /// <summary>The process name of the foreground window; elsewhere than on Windows it cannot be known.</summary>
    public static string GetForegroundProcessName()
    {
        if (!OperatingSystem.IsWindows())
        {
            return Unknown;
        }

        try
        {
            var window = GetForegroundWindow();
            if (window == 0 || GetWindowThreadProcessId(window, out var processId) == 0 || processId == 0)
            {
                return Unknown;
            }

            using var process = Process.GetProcessById((int)processId);
            return string.IsNullOrEmpty(process.ProcessName) ? Unknown : process.ProcessName;
        }
        catch (Exception)
        {
            // The process may have exited, or belong to a session we cannot inspect.
            return Unknown;
        }
    }

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint processId);
}
