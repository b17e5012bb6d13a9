/*
 * Builds, in code, the row controls for two lists: a log entry row and a log file row. Each method
 * returns a new Grid of small monospace TextBlocks whose bindings carry no source, so they resolve
 * against the DataContext of each row. A row's look comes from style classes such as "mono",
 * "faint" and "muted", plus fixed font sizes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
namespace ClipCanvas.Views;

public partial class MainWindow : Window
{
    private static class LogRows
    {
        public static Control BuildLogEntryRow()
        {
            var grid = new Grid();
            var columns = new ColumnDefinitions();
            // Each row is its own Grid, so fixed pixel widths for time, level and source are what
            // keep those columns lined up from row to row; the star column gives the message all
            // remaining width.
            columns.Add(new ColumnDefinition(new GridLength(92d, GridUnitType.Pixel)));
            columns.Add(new ColumnDefinition(new GridLength(36d, GridUnitType.Pixel)));
            columns.Add(new ColumnDefinition(new GridLength(90d, GridUnitType.Pixel)));
            columns.Add(new ColumnDefinition(new GridLength(1d, GridUnitType.Star)));
            grid.ColumnDefinitions = columns;

            var time = new TextBlock();
            grid.Children.Add(time);
            Grid.SetColumn(time, 0);
            time.Classes.Add("mono");
            time.Classes.Add("faint");
            time.FontSize = 11d;
            time.Bind(TextBlock.TextProperty, new Binding("Time"));

            var level = new TextBlock();
            grid.Children.Add(level);
            Grid.SetColumn(level, 1);
            level.FontSize = 11d;
            level.Bind(TextBlock.TextProperty, new Binding("LevelCode"));
            level.Classes.Add("mono");
            level.Classes.Add("muted");
            // These classes are toggled on and off as IsError and IsWarning change, while "muted"
            // stays on regardless, so error and warn styles must override it.
            level.BindClass("error", new Binding("IsError"), null);
            level.BindClass("warn", new Binding("IsWarning"), null);

            var source = new TextBlock();
            grid.Children.Add(source);
            Grid.SetColumn(source, 2);
            source.Classes.Add("mono");
            source.Classes.Add("secondary");
            source.FontSize = 11d;
            source.Bind(TextBlock.TextProperty, new Binding("Source"));
            source.TextTrimming = TextTrimming.CharacterEllipsis;

            var message = new TextBlock();
            grid.Children.Add(message);
            Grid.SetColumn(message, 3);
            message.Classes.Add("mono");
            message.FontSize = 11d;
            message.Bind(TextBlock.TextProperty, new Binding("Message"));
            message.TextTrimming = TextTrimming.CharacterEllipsis;
            // The tooltip binds the same Message value, so the full text stays readable after
            // ellipsis trimming.
            message.Bind(ToolTip.TipProperty, new Binding("Message"));

            return grid;
        }

        public static Control BuildLogFileRow()
        {
            var grid = new Grid();
            var columns = new ColumnDefinitions();
            columns.Add(new ColumnDefinition(new GridLength(1d, GridUnitType.Star)));
            // The Auto column takes only the width the size text needs, leaving the star column to
            // the name, which is trimmed first; the name is never given a column, so it sits in
            // column 0.
            columns.Add(new ColumnDefinition(new GridLength(0d, GridUnitType.Auto)));
            grid.ColumnDefinitions = columns;

            var name = new TextBlock();
            grid.Children.Add(name);
            name.Classes.Add("mono");
            name.FontSize = 11d;
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            name.TextTrimming = TextTrimming.CharacterEllipsis;

            var size = new TextBlock();
            grid.Children.Add(size);
            Grid.SetColumn(size, 1);
            size.Classes.Add("mono");
            size.Classes.Add("faint");
            size.FontSize = 10.5;
            // N0 adds group separators and no decimals, so a Length of 1536 shows as "1,536 B"
            // under a culture that groups with commas.
            size.Bind(TextBlock.TextProperty, new Binding("Length") { StringFormat = "{0:N0} B" });

            return grid;
        }
    }
}
