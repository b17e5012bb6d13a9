/*
 * Builds one row of the command palette as a grid of controls, with no data of its own. Each call
 * creates a fresh set of controls. Each control binds by name to a property (Icon, Title, Hint,
 * Group, Shortcut) of whatever DataContext the row later receives. Columns 1, 3 and 6 stay empty
 * as fixed spacers.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using IconControl = Projektanker.Icons.Avalonia.Icon;

namespace ClipCanvas.Views;

public partial class MainWindow : Window
{
    // Column layout (8 columns total):
    //   0  : icon                 18 px fixed
    //   1  : padding              10 px
    //   2  : title                Auto
    //   3  : padding              10 px
    //   4  : description          Star
    //   5  : category             Auto
    //   6  : padding              10 px
    //   7  : keyboard badge       Auto
    private static Grid BuildCommandRow()
    {
        // Only column 4 is Star, so the description takes whatever width is left after the fixed
        // and Auto columns are sized.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(18, GridUnitType.Pixel),
                new ColumnDefinition(10, GridUnitType.Pixel),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(10, GridUnitType.Pixel),
                new ColumnDefinition(1, GridUnitType.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(10, GridUnitType.Pixel),
                new ColumnDefinition(GridLength.Auto),
            },
        };

        var icon = new IconControl
        {
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        Grid.SetColumn(icon, 0);
        icon.Bind(IconControl.ValueProperty, new Binding("Icon"));
        // The brush comes from a resource observable rather than a one-time lookup, so the icon
        // colour follows later changes to TextMutedBrush.
        icon.Bind(TemplatedControl.ForegroundProperty, icon.GetResourceObservable("TextMutedBrush"));
        row.Children.Add(icon);

        var title = new TextBlock
        {
            FontSize = 12.5,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 280,
        };
        // MaxWidth 280 caps this Auto column, so a long title ends in an ellipsis instead of
        // squeezing the description column.
        Grid.SetColumn(title, 2);
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        row.Children.Add(title);

        var description = new TextBlock
        {
            Classes = { "muted" },
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(description, 4);
        // Being in the Star column, the description is trimmed first when the row is narrow.
        description.Bind(TextBlock.TextProperty, new Binding("Hint"));
        row.Children.Add(description);

        var category = new TextBlock
        {
            Classes = { "faint" },
            FontSize = 10.5,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(category, 5);
        category.Bind(TextBlock.TextProperty, new Binding("Group"));
        row.Children.Add(category);

        // No column is set here because the text sits inside the badge Border, not directly in the
        // grid.
        var shortcutText = new TextBlock();
        shortcutText.Bind(TextBlock.TextProperty, new Binding("Shortcut"));

        var shortcutBadge = new Border
        {
            Classes = { "kbd" },
            Child = shortcutText,
        };
        Grid.SetColumn(shortcutBadge, 7);
        // The badge is hidden when Shortcut is null or empty, so column 7 then takes no width.
        shortcutBadge.Bind(IsVisibleProperty, new Binding("Shortcut")
        {
            Converter = StringConverters.IsNotNullOrEmpty,
        });
        row.Children.Add(shortcutBadge);

        return row;
    }
}
