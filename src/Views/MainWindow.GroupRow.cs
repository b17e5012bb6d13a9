/*
 * Builds group-row visuals in code: each row is a new four-column grid whose icon, title and count
 * bind to Icon, Name and Count on the row's data context, and a second template supplies a
 * horizontal wrap panel for cards.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using IconControl = Projektanker.Icons.Avalonia.Icon;

namespace ClipCanvas.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Both arguments are ignored; each row gets its values only from Icon, Name and Count
    /// bindings on its data context.
    /// </summary>
    private static readonly FuncDataTemplate<object> GroupRowTemplate =
        new FuncDataTemplate<object>((_, _) => BuildGroupRow());

    /// <summary>
    /// Each use creates a new WrapPanel, so items flow left to right and wrap to a new line when
    /// the width runs out.
    /// </summary>
    private static readonly ITemplate<Panel?> CardPanelTemplate =
        new FuncTemplate<Panel?>(() => new WrapPanel { Orientation = Orientation.Horizontal });

    private static Control BuildGroupRow()
    {
        // The columns hold an 18-pixel icon, an 8-pixel gap, the title filling the remaining
        // width, and the count sized to its text.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("18,8,*,Auto")
        };

        var icon = new IconControl
        {
            FontSize = 11d,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        Grid.SetColumn(icon, 0);
        icon.Bind(IconControl.ValueProperty, new Binding("Icon"));
        // A dynamic resource picks up theme changes instead of reading the brush once.
        icon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextMutedBrush"));
        grid.Children.Add(icon);

        var title = new TextBlock
        {
            FontSize = 12.5,
            FontWeight = FontWeight.Medium,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The star column plus ellipsis trimming shortens long names so the count stays visible.
        Grid.SetColumn(title, 2);
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        grid.Children.Add(title);

        var detail = new TextBlock
        {
            FontSize = 10.5,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(detail, 3);
        detail.Classes.Add("mono");
        detail.Classes.Add("muted");
        detail.Bind(TextBlock.TextProperty, new Binding("Count"));
        grid.Children.Add(detail);

        return grid;
    }
}
