using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace ClipCanvas.Services;

/// <summary>
/// Pictures and privacy markers straight from the Windows clipboard, which Avalonia's clipboard does not expose.
/// Every member checks for Windows first, so user32 is never loaded anywhere else.
/// </summary>
public static class WindowsClipboardImages
{
    private const uint CfDib = 8;
    private const uint CfDibV5 = 17;

    /// <summary>Changes whenever anything is put on the clipboard; 0 off Windows.</summary>
    public static uint SequenceNumber => OperatingSystem.IsWindows() ? Native.GetClipboardSequenceNumber() : 0;

    public static bool ContainsImage => OperatingSystem.IsWindows()
        && (Native.IsClipboardFormatAvailable(CfDib)
            || Native.IsClipboardFormatAvailable(CfDibV5)
            || IsAvailable("PNG"));

    /// <summary>Whether the source flagged the content private; null when another process holds the clipboard.</summary>
    public static bool? IsMarkedPrivate(nint owner)
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        if (!Native.OpenClipboard(owner))
        {
            return null;
        }

        try
        {
            if (ClipboardPrivacy.ExcludeFormats.Any(IsAvailable))
            {
                return true;
            }

            var history = Native.RegisterClipboardFormatW(ClipboardPrivacy.HistoryFormat);
            // Present but unreadable counts as an opt-out, the safe side for a password.
            return history != 0
                && Native.IsClipboardFormatAvailable(history)
                && ClipboardPrivacy.IsHistoryOptOut(ReadFormat(history));
        }
        finally
        {
            Native.CloseClipboard();
        }
    }

    /// <summary>
    /// The "PNG" bytes if there are any, and the DIB (empty when only PNG could be read); null when the clipboard
    /// could not be opened or holds neither.
    /// </summary>
    public static (byte[]? Png, byte[] Dib)? Read(nint owner)
    {
        if (!OperatingSystem.IsWindows() || !Native.OpenClipboard(owner))
        {
            return null;
        }

        try
        {
            var pngFormat = Native.RegisterClipboardFormatW("PNG");
            var png = pngFormat != 0 && Native.IsClipboardFormatAvailable(pngFormat) ? ReadFormat(pngFormat) : null;
            // V5 first: it is the one that can describe an alpha channel.
            var dib = ReadFormat(CfDibV5) ?? ReadFormat(CfDib);
            return png is null && dib is null ? null : (png, dib ?? []);
        }
        finally
        {
            Native.CloseClipboard();
        }
    }

    [SupportedOSPlatform("windows")]
    private static bool IsAvailable(string formatName)
    {
        var format = Native.RegisterClipboardFormatW(formatName);
        return format != 0 && Native.IsClipboardFormatAvailable(format);
    }

    /// <summary>A copy of one format's global memory block; the clipboard must be open.</summary>
    [SupportedOSPlatform("windows")]
    private static byte[]? ReadFormat(uint format)
    {
        var handle = Native.GetClipboardData(format);
        if (handle == 0)
        {
            return null;
        }

        var pointer = Native.GlobalLock(handle);
        if (pointer == 0)
        {
            return null;
        }

        try
        {
            var size = Native.GlobalSize(handle);
            if (size > int.MaxValue)
            {
                return null;
            }

            var bytes = new byte[(int)size];
            Marshal.Copy(pointer, bytes, 0, bytes.Length);
            return bytes;
        }
        finally
        {
            Native.GlobalUnlock(handle);
        }
    }

    [SupportedOSPlatform("windows")]
    private static class Native
    {
        [DllImport("user32.dll")]
        public static extern uint GetClipboardSequenceNumber();

        [DllImport("user32.dll")]
        public static extern bool IsClipboardFormatAvailable(uint format);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern uint RegisterClipboardFormatW(string name);

        [DllImport("user32.dll")]
        public static extern bool OpenClipboard(nint owner);

        [DllImport("user32.dll")]
        public static extern bool CloseClipboard();

        [DllImport("user32.dll")]
        public static extern nint GetClipboardData(uint format);

        [DllImport("kernel32.dll")]
        public static extern nint GlobalLock(nint memory);

        [DllImport("kernel32.dll")]
        public static extern bool GlobalUnlock(nint memory);

        [DllImport("kernel32.dll")]
        public static extern nuint GlobalSize(nint memory);
    }
}
