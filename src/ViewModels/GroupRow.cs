namespace ClipCanvas.ViewModels;

/// <summary>
/// Supporting record for a virtual group in the sidebar.
/// </summary>
public sealed record GroupRow(string? Key, string Name, string Icon, int Count);
