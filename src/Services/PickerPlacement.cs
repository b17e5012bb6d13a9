using Avalonia;

namespace ClipCanvas.Services;

/// <summary>A screen in physical pixels, with the scaling of its DIPs.</summary>
public sealed record MonitorArea(PixelRect Bounds, PixelRect WorkingArea, double Scaling);

/// <summary>Puts the quick picker beside its anchor, wholly on one monitor's working area.</summary>
public static class PickerPlacement
{
    /// <param name="anchor">The target window or, with zero size, a point; physical pixels.</param>
    /// <param name="size">The picker's size in DIPs.</param>
    /// <param name="monitors">At least one monitor.</param>
    public static (PixelPoint Position, MonitorArea Monitor) Compute(PixelRect anchor, Size size, IReadOnlyList<MonitorArea> monitors)
    {
        var centre = anchor.Center;
        var monitor = monitors.FirstOrDefault(m => Contains(m.Bounds, centre))
            ?? monitors.MinBy(m => DistanceSquared(m.Bounds, centre))!;

        var pixels = PixelSize.FromSize(size, monitor.Scaling);
        var work = monitor.WorkingArea;

        // Right of the anchor at its top; left of it when that would cross the working area's right edge.
        var x = anchor.Right;
        if (x + pixels.Width > work.Right)
        {
            x = anchor.X - pixels.Width;
        }

        // Max after Min: a picker larger than the working area keeps its top-left corner on screen.
        x = Math.Max(Math.Min(x, work.Right - pixels.Width), work.X);
        var y = Math.Max(Math.Min(anchor.Y, work.Bottom - pixels.Height), work.Y);
        return (new PixelPoint(x, y), monitor);
    }

    // Right and bottom edges are exclusive, so a point on the seam of two monitors belongs to one only.
    private static bool Contains(PixelRect bounds, PixelPoint point) =>
        point.X >= bounds.X && point.X < bounds.Right && point.Y >= bounds.Y && point.Y < bounds.Bottom;

    private static long DistanceSquared(PixelRect bounds, PixelPoint point)
    {
        long dx = Math.Max(Math.Max(bounds.X - point.X, point.X - (bounds.Right - 1)), 0);
        long dy = Math.Max(Math.Max(bounds.Y - point.Y, point.Y - (bounds.Bottom - 1)), 0);
        return dx * dx + dy * dy;
    }
}
