/*
 * Builds a group card entirely in code: a fixed-width bordered card with a header row (icon, name,
 * description, count) docked at the top and a compact list of clip rows filling the rest. The
 * list's selection follows the window view model's SelectedItem in one direction only. Selection
 * changes and double-taps on the list are passed to window-level handlers.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using ClipCanvas.Models;
using ClipCanvas.ViewModels;
using FontIcon = Projektanker.Icons.Avalonia.Icon;

namespace ClipCanvas.Views;

public partial class MainWindow : Window {
    /// <summary>
    /// Builds one group card; its bindings resolve Icon, Name, Description, TotalCount and Items against
    /// the group in the card's data context.
    /// </summary>
    Control BuildGroupCard() {
        var card = new Border {
            Width = 300,
            Margin = new Thickness(0, 0, 10, 10),
            Padding = new Thickness(0)
        };
        card.Classes.Add("card");

        var dock = new DockPanel();
        card.Child = dock;

        var header = new Border { Padding = new Thickness(12, 9, 12, 9) };
        header.Classes.Add("hairline-b");
        // The header is docked to the top and added before the list. DockPanel fills the remaining
        // space with its last child by default, so the list takes the rest of the card.
        DockPanel.SetDock(header, Dock.Top);
        dock.Children.Add(header);

        // Icon and count size to their content, with an 8-pixel gap after the icon. The star
        // column gets the leftover width, so long names and descriptions are trimmed with an
        // ellipsis instead of pushing the count out of view.
        var headerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,8,*,Auto") };
        header.Child = headerGrid;

        var icon = new FontIcon { FontSize = 11 };
        Grid.SetColumn(icon, 0);
        icon[!FontIcon.ValueProperty] = new Binding("Icon");
        // The brush is a dynamic resource, so the icon re-colours if the resource changes at
        // runtime.
        icon[!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("AccentBrush");
        headerGrid.Children.Add(icon);

        var titles = new StackPanel { Spacing = 1 };
        Grid.SetColumn(titles, 2);
        headerGrid.Children.Add(titles);

        var title = new TextBlock {
            FontSize = 12.5,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        title[!TextBlock.TextProperty] = new Binding("Name");
        titles.Children.Add(title);

        var subtitle = new TextBlock {
            FontSize = 10.5,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        subtitle.Classes.Add("muted");
        subtitle[!TextBlock.TextProperty] = new Binding("Description");
        titles.Children.Add(subtitle);

        var count = new TextBlock {
            FontSize = 10.5,
            VerticalAlignment = VerticalAlignment.Top
        };
        count.Classes.Add("mono");
        count.Classes.Add("muted");
        Grid.SetColumn(count, 3);
        count[!TextBlock.TextProperty] = new Binding("TotalCount");
        headerGrid.Children.Add(count);

        var list = new ListBox { Margin = new Thickness(0, 4, 0, 4) };
        list.Classes.Add("rows");
        list.Classes.Add("compact");
        list[!ItemsControl.ItemsSourceProperty] = new Binding("Items");
        // With vertical scrolling disabled, the list grows to fit all its items instead of
        // scrolling inside the card.
        ScrollViewer.SetVerticalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        // The card's data context is the group, so this looks up the window's data context
        // instead. The binding is OneWay, so a row the user picks is not written back through it;
        // OnCardSelectionChanged receives that change.
        list[!SelectingItemsControl.SelectedItemProperty] = new Binding("DataContext.SelectedItem") {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) },
            Mode = BindingMode.OneWay
        };
        // Direct plus Bubble lets the handler see events raised on the list itself and events
        // bubbling up from its rows.
        list.AddHandler(SelectingItemsControl.SelectionChangedEvent, OnCardSelectionChanged,
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
        list.AddHandler(InputElement.DoubleTappedEvent, OnCardDoubleTapped,
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // The template ignores both of its arguments and calls BuildClipRow for each
        // ClipboardItem. Each row's bindings then resolve against that item.
        list.ItemTemplate = new FuncDataTemplate<ClipboardItem>((_, _) => BuildClipRow());
        dock.Children.Add(list);

        return card;
    }
}
