using System.Collections.ObjectModel;

namespace ClipCanvas.Models;

/// <summary>One card on the canvas: the items of one group, newest first.</summary>
public sealed class ClipboardGroup
{
    public string Name { get; init; } = string.Empty;

    public string Description { get; init; } = string.Empty;

    public ClipboardContentType Type { get; init; }

    public string Icon => ClipboardItem.IconFor(Type);

    /// <summary>All items of the group, including those the card leaves out.</summary>
    public int TotalCount { get; init; }

    public ObservableCollection<ClipboardItem> Items { get; } = [];
}
