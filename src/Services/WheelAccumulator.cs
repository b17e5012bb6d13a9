namespace ClipCanvas.Services;

/// <summary>Turns wheel deltas, including the fractions of precise touchpads, into whole selection steps.</summary>
public sealed class WheelAccumulator
{
    private double _pending;

    /// <summary>Returns the whole steps now due, positive meaning down the list.</summary>
    public int Add(double delta)
    {
        // Avalonia's Delta.Y is negative for a turn down, which moves down the list.
        _pending -= delta;
        // Rounded first, so ten deltas of 0.1 make one step despite binary fractions.
        var steps = (int)Math.Truncate(Math.Round(_pending, 9));
        _pending -= steps;
        return steps;
    }

    public void Reset() => _pending = 0;
}
