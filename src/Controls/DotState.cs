namespace ClipCanvas.Controls;

/// <summary>State of a status dot: green while running, grey when switched off.</summary>
public enum DotState
{
    Ok,
    Inactive
}
