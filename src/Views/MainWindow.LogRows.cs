using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
namespace ClipCanvas.Views;

public partial class MainWindow : Window
{
    private partial class XamlClosure_3
    {
        public static object Build_5(IServiceProvider? serviceProvider)
        {
            var grid = new Grid();
            var columns = new ColumnDefinitions();
            columns.Capacity = 4;
            // The fixed columns total 218 px. The star column gets whatever width remains, and
            // nothing once the row is narrower.
            columns.Add(new ColumnDefinition(new GridLength(92d, GridUnitType.Pixel)));
            columns.Add(new ColumnDefinition(new GridLength(36d, GridUnitType.Pixel)));
            columns.Add(new ColumnDefinition(new GridLength(90d, GridUnitType.Pixel)));
            columns.Add(new ColumnDefinition(new GridLength(1d, GridUnitType.Star)));
            grid.ColumnDefinitions = columns;

            var cost = new TextBlock();
            grid.Children.Add(cost);
            Grid.SetColumn(cost, 0);
            cost.Classes.Add("mono");
            cost.Classes.Add("faint");
            cost.FontSize = 11d;
            cost.Bind(TextBlock.TextProperty, new Binding("Time"));

            var elapsed = new TextBlock();
            grid.Children.Add(elapsed);
            Grid.SetColumn(elapsed, 1);
            elapsed.FontSize = 11d;
            elapsed.Bind(TextBlock.TextProperty, new Binding("LevelCode"));
            elapsed.Classes.Add("mono");
            elapsed.Classes.Add("muted");
            // Each flag toggles its own class independently, so a row with both IsError and
            // IsWarning true carries both classes.
            elapsed.BindClass("error", new Binding("IsError"), null);
            elapsed.BindClass("warn", new Binding("IsWarning"), null);

            var gateway = new TextBlock();
            grid.Children.Add(gateway);
            Grid.SetColumn(gateway, 2);
            gateway.Classes.Add("mono");
            gateway.Classes.Add("secondary");
            gateway.FontSize = 11d;
            gateway.Bind(TextBlock.TextProperty, new Binding("Source"));
            gateway.TextTrimming = TextTrimming.CharacterEllipsis;

            var preview = new TextBlock();
            grid.Children.Add(preview);
            Grid.SetColumn(preview, 3);
            preview.Classes.Add("mono");
            preview.FontSize = 11d;
            preview.Bind(TextBlock.TextProperty, new Binding("Message"));
            preview.TextTrimming = TextTrimming.CharacterEllipsis;
            // The tooltip binds the same Message value, so the full text stays readable after
            // ellipsis trimming.
            preview.Bind(ToolTip.TipProperty, new Binding("Message"));

            return grid;
        }

        public static object Build_6(IServiceProvider? serviceProvider)
        {
            var grid = new Grid();
            var columns = new ColumnDefinitions();
            columns.Capacity = 2;
            columns.Add(new ColumnDefinition(new GridLength(1d, GridUnitType.Star)));
            columns.Add(new ColumnDefinition(new GridLength(0d, GridUnitType.Auto)));
            grid.ColumnDefinitions = columns;

            // No column is set, so this stays in column 0 and trims before the Auto-sized column
            // gives up width.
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
            // N0 adds the current culture's group separators and drops decimals, e.g. 1234567
            // becomes "1,234,567 B" under en-US.
            size.Bind(TextBlock.TextProperty, new Binding("Length") { StringFormat = "{0:N0} B" });

            return grid;
        }
    }
}
