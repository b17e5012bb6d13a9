/*
 * Builds a code-only row control whose parts bind by name to the row's data context: a badge strip
 * (colour swatch, thumbnail, pin icon), a trimmed preview text and a time label. Each badge shows
 * or hides through its own boolean binding, so the strip shrinks to fit what is visible.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace ClipCanvas.Views;

public partial class MainWindow : Window
{
    private static Control BuildClipRow()
    {
        // The star column takes whatever width the Auto columns leave. For example, in a 300-wide
        // row with 80 of badges and 40 of time, the preview gets 300 − 80 − 8 − 40 = 172.
        var root = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,8,Auto")
        };

        var badges = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Margin = new Thickness(0, 0, 6, 0)
        };
        Grid.SetColumn(badges, 0);
        root.Children.Add(badges);

        var swatch = new Border
        {
            Width = 10,
            Height = 10,
            CornerRadius = new CornerRadius(2)
        };
        // These bindings name no source, so they resolve against the DataContext the row inherits.
        swatch.Bind(Border.BackgroundProperty, new Binding("SwatchBrush"));
        swatch.Bind(Visual.IsVisibleProperty, new Binding("IsColor"));
        // A dynamic resource lets the border colour follow theme changes at runtime.
        swatch.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("HairlineStrongBrush"));
        swatch.BorderThickness = new Thickness(1);
        swatch.VerticalAlignment = VerticalAlignment.Center;
        badges.Children.Add(swatch);

        var thumb = new Border
        {
            Width = 56,
            Height = 36
        };
        thumb.Classes.Add("thumb");
        thumb.Bind(Visual.IsVisibleProperty, new Binding("HasThumbnail"));
        var thumbImage = new Image();
        thumbImage.Bind(Image.SourceProperty, new Binding("Thumbnail"));
        // Uniform keeps the image's aspect ratio inside the fixed 56×36 box.
        thumbImage.Stretch = Stretch.Uniform;
        thumb.Child = thumbImage;
        badges.Children.Add(thumb);

        var pin = new Projektanker.Icons.Avalonia.Icon
        {
            Value = "fa-solid fa-thumbtack",
            FontSize = 9
        };
        pin.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("AccentBrush"));
        pin.Bind(Visual.IsVisibleProperty, new Binding("IsPinned"));
        pin.VerticalAlignment = VerticalAlignment.Center;
        badges.Children.Add(pin);

        var preview = new TextBlock();
        Grid.SetColumn(preview, 1);
        preview.Classes.Add("mono");
        preview.FontSize = 11.5;
        preview.Bind(TextBlock.TextProperty, new Binding("Preview"));
        // The ellipsis only appears because the star column caps the text's width.
        preview.TextTrimming = TextTrimming.CharacterEllipsis;
        preview.VerticalAlignment = VerticalAlignment.Center;
        root.Children.Add(preview);

        var time = new TextBlock();
        // Column 2 holds nothing and serves as the fixed 8-pixel gap before the time.
        Grid.SetColumn(time, 3);
        time.Classes.Add("faint");
        time.FontSize = 10.5;
        time.Bind(TextBlock.TextProperty, new Binding("TimeLabel"));
        time.VerticalAlignment = VerticalAlignment.Center;
        root.Children.Add(time);

        return root;
    }
}
