using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ClipCanvas.Models;
using ClipCanvas.Services;
using ClipCanvas.ViewModels;

namespace ClipCanvas.Views;

// Okno „rychlé vložení“ vyvolané hotkeyem. Dvojklik=vložit, Enter=vložit, Šipky=výběr vč.
// rolování kolečkem. Clicking an item must not steal focus from the search box, so typing
// keeps going into the search text.
public partial class QuickPasteWindow : Window
{
    // Sčítá dílčí posuny kolečka do celých kroků výběru.
    private readonly WheelAccumulator _wheel = new();

    public QuickPasteWindow()
    {
        InitializeComponent();
        // Tunnel routing lets the window see keys before the focused SearchBox, which would
        // otherwise consume arrows, Enter and Delete for text editing.
        AddHandler(KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);
        // Tunnel routing also keeps the wheel from reaching the list's ScrollViewer first.
        AddHandler(PointerWheelChangedEvent, OnPreviewPointerWheel, RoutingStrategies.Tunnel);
        // Hotkeys work globally, so the window can open over whatever app the user is in –
        // hide it again once it loses focus. Ignored in headless mode (see Program.Headless).
        Deactivated += (_, _) =>
        {
            if (!Program.Headless)
                Hide();
        };
    }

    private MainWindowViewModel? Vm => DataContext as MainWindowViewModel;

    // Před otevřením: vyprázdní hledaný text, vynuluje kolečko a předá fokus
    // hledacímu poli s označeným obsahem.
    public void PrepareForOpen()
    {
        if (Vm is { } vm)
        {
            vm.SearchQuery = string.Empty;
            _wheel.Reset();
        }
        Dispatcher.UIThread.Post(() =>
        {
            SearchBox.Focus();
            SearchBox.SelectAll();
        });
    }

    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        if (Vm is not { } vm) return;

        switch (e.Key)
        {
            case Key.Escape:
                Hide();
                e.Handled = true;
                break;
            case Key.Down or Key.Up:
                MoveSelection(vm, e.Key == Key.Down ? 1 : -1);
                e.Handled = true;
                break;
            case Key.Enter:
                vm.PasteSelectedCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.Delete:
                // Exact match, so Ctrl+Shift+Del is ignored here and a plain Delete is left
                // unhandled for the search text.
                if (e.KeyModifiers == KeyModifiers.Shift)
                {
                    vm.DeleteQuickSelected();
                    // The selection may have changed with the delete, so scroll to whatever is
                    // selected now.
                    if (vm.SelectedItem is { } selected)
                    {
                        var index = vm.QuickItems.IndexOf(selected);
                        if (index >= 0) ItemsList.ScrollIntoView(index);
                    }
                    e.Handled = true;
                }
                break;
            case Key.Z:
                // Left unhandled when nothing can be undone, so Ctrl+Z still reaches the TextBox.
                if (e.KeyModifiers == KeyModifiers.Control && vm.CanUndoDelete)
                {
                    vm.UndoDeleteCommand.Execute(null);
                    e.Handled = true;
                }
                break;
        }
    }

    // Kolečko posouvá výběr ručně; Handled brání propadnutí do ScrollViewer seznamu.
    private void OnPreviewPointerWheel(object? sender, PointerWheelEventArgs e)
    {
        e.Handled = true;
        ApplyWheel(e.Delta.Y);
    }

    // Převede posun kolečka na kroky výběru; nulový posun se ignoruje.
    public void ApplyWheel(double deltaY)
    {
        if (Vm is not { } vm || deltaY == 0) return;

        // Returns 0 until the partial deltas add up to a whole step.
        var delta = _wheel.Add(deltaY);
        if (delta != 0) MoveSelection(vm, delta);
    }

    // Posune výběr o delta položek (oříznuto na okraje seznamu) a doroluje na něj –
    // základ pro šipky i kolečko.
    private void MoveSelection(MainWindowViewModel viewModel, int delta)
    {
        var items = viewModel.QuickItems;
        if (items.Count == 0) return;
        // With no selection this is -1, so Down lands on 0 and Up clamps to 0.
        var currentIndex = viewModel.SelectedItem is { } current ? items.IndexOf(current) : -1;
        // With 5 items, index 4 plus 1 clamps to 4 and index 0 minus 1 clamps to 0.
        var newIndex = Math.Clamp(currentIndex + delta, 0, items.Count - 1);
        viewModel.SelectedItem = items[newIndex];
        ItemsList.ScrollIntoView(newIndex);
    }

    // Double-click pastes the item (the same as the “Enter” key).
    // A single tap only highlights it via the SelectedItem binding, so the window stays open.
    private void OnItemDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Passing true includes the source itself, and double-clicks outside any item don't paste.
        if (e.Source is Visual source && source.FindAncestorOfType<ListBoxItem>(true) is not null &&
            Vm is { } vm)
        {
            vm.PasteSelectedCommand.Execute(null);
        }
    }
}
