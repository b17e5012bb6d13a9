using System.Runtime.InteropServices;
using Avalonia.Controls;

namespace ClipCanvas.Services;

/// <summary>The system-wide Ctrl+Shift+V, delivered as WM_HOTKEY to the main window.</summary>
public sealed class WindowsGlobalHotkeyService : IDisposable
{
    private const int HotkeyId = 0x4356;
    private const uint ModControl = 0x0002;
    private const uint ModShift = 0x0004;
    private const uint ModNoRepeat = 0x4000;
    private const uint VirtualKeyV = 0x56;
    private const uint WmHotkey = 0x0312;

    private Window? _window;
    private Win32Properties.CustomWndProcHookCallback? _hook;
    private nint _handle;

    /// <summary>Carries the window that was in front when the hotkey came — where the paste should go.</summary>
    public event EventHandler<nint>? HotkeyPressed;

    public void Start(Window window)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("The global hotkey is available on Windows only");
        }

        var handle = window.TryGetPlatformHandle()?.Handle ?? 0;
        if (handle == 0)
        {
            throw new InvalidOperationException("The window has no native handle to register the hotkey on");
        }

        // Hooked before registering, so a press right after registration is not lost.
        _window = window;
        _hook = OnWndProc;
        Win32Properties.AddWndProcHookCallback(window, _hook);

        if (!RegisterHotKey(handle, HotkeyId, ModControl | ModShift | ModNoRepeat, VirtualKeyV))
        {
            // Typically 1409 (ERROR_HOTKEY_ALREADY_REGISTERED): another app owns Ctrl+Shift+V.
            throw new InvalidOperationException($"RegisterHotKey(Ctrl+Shift+V) failed with Win32 error {Marshal.GetLastPInvokeError()}");
        }

        _handle = handle;
    }

    public void Dispose()
    {
        if (_handle != 0)
        {
            UnregisterHotKey(_handle, HotkeyId);
            _handle = 0;
        }

        if (_window is not null && _hook is not null)
        {
            Win32Properties.RemoveWndProcHookCallback(_window, _hook);
        }

        _window = null;
        _hook = null;
    }

    private nint OnWndProc(nint hWnd, uint msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == WmHotkey && wParam == HotkeyId)
        {
            handled = true;
            // A hotkey does not change the foreground window, so this is still the app the user was in.
            HotkeyPressed?.Invoke(this, GetForegroundWindow());
        }

        return 0;
    }

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool RegisterHotKey(nint window, int id, uint modifiers, uint virtualKey);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool UnregisterHotKey(nint window, int id);

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();
}
