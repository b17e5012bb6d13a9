namespace ClipCanvas.Services;

/// <summary>
/// Tells "password manager" apart from a copy of passwords, because that is all the clipboard shows either way.
///
/// The convention is small and everyone follows it: the source puts an extra flavour on the clipboard —
/// one that earns nothing by being there, so nothing real carries it.
/// </summary>
public static class ClipboardPrivacy
{
    /// <summary>
    /// Zero for a password: 1Password, KeePassXC and LastPass all keep it out of clipboard history — that is the
    /// whole reason they use it.
    /// </summary>
    public const string HistoryFormat = "CanIncludeInClipboardHistory";

    /// <summary>
    /// Found by suffix, because Avalonia prepends its own prefix — it shows up as
    /// <c>application/x-ClipboardViewerIgnore</c>.
    ///
    /// <c>ExcludeClipboardContentFromMonitorProcessing</c> is the one Microsoft documents; the other is what it
    /// shipped before and what plenty of older managers still write.
    /// </summary>
    public static readonly string[] ExcludeFormats =
    [
        "ExcludeClipboardContentFromMonitorProcessing",
        "Clipboard Viewer Ignore"
    ];

    /// <summary>
    /// Whether Windows may keep this clip. The value is a little-endian DWORD: zero forbids it, anything else —
    /// including an empty one — allows it.
    /// </summary>
    public static bool IsHistoryOptOut(byte[]? value) =>
        value is null || value.Length >= 4 && BitConverter.ToInt32(value) == 0;

    /// <param name="formats">Avalonia's <c>DataFormat.Identifier</c> strings.</param>
    public static bool IsMarkedPrivate(IEnumerable<string>? formats) =>
        formats is not null && formats.Any(f =>
            ExcludeFormats.Append(HistoryFormat).Any(p => f.EndsWith(p, StringComparison.OrdinalIgnoreCase)));
}
