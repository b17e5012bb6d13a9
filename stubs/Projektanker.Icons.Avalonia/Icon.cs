// Stand-in for the Projektanker.Icons.Avalonia package, which no registry here serves: the icon
// art is not available, so the control only keeps an icon's place and draws a plain mark.
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Metadata;

[assembly: XmlnsDefinition("https://github.com/projektanker/icons.avalonia", "Projektanker.Icons.Avalonia")]

namespace Projektanker.Icons.Avalonia;

/// <summary>
/// An icon placeholder: a FontSize x FontSize square with a small rounded mark in the Foreground brush.
/// </summary>
public class Icon : TemplatedControl
{
    public static readonly StyledProperty<string?> ValueProperty =
        AvaloniaProperty.Register<Icon, string?>(nameof(Value));

    static Icon()
    {
        AffectsRender<Icon>(ValueProperty, ForegroundProperty, FontSizeProperty);
        AffectsMeasure<Icon>(FontSizeProperty);
    }

    /// <summary>The icon key, e.g. "fa-solid fa-bolt"; only shown as a mark when set.</summary>
    public string? Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize) => new(FontSize, FontSize);

    public override void Render(DrawingContext context)
    {
        if (string.IsNullOrEmpty(Value) || Foreground is null)
        {
            return;
        }

        // A mark of 60 % of the icon square, centred in whatever space the layout gave, so it reads
        // as an icon without pretending to be one.
        var side = Math.Min(FontSize, Math.Min(Bounds.Width, Bounds.Height)) * 0.6;
        var rect = new Rect((Bounds.Width - side) / 2, (Bounds.Height - side) / 2, side, side);
        context.DrawRectangle(Foreground, null, rect, side / 4, side / 4);
    }
}
