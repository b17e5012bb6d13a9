/*
 * Drives a real MainWindow on the headless Avalonia platform, with clipboard, keyboard and wheel
 * input, against a view model holding two captures. Dispatcher.UIThread.RunJobs runs after showing
 * the window, after copying and after requesting the picker, so queued UI work has run before the
 * visual tree, clipboard or selection is checked. The window is closed in finally, so a failed
 * assertion does not leave it open.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ClipCanvas.Views;

namespace ClipCanvas.Tests;

public class WindowTests
{
    [AvaloniaFact]
    public async Task MainWindow_ShowsTheClipCopiesItAndHandlesKeysAndThePicker()
    {
        // A unique text, so the clipboard check cannot match anything left there earlier.
        var text = "okno-" + Guid.NewGuid().ToString("N");
        var vm = TestData.NewViewModel();
        vm.CaptureText("druhá položka", "editor");
        vm.CaptureText(text, "editor");
        var window = new MainWindow { DataContext = vm };
        window.Show();
        try
        {
            Dispatcher.UIThread.RunJobs();

            // Each list must have an item template, or its items would not render as the text
            // blocks searched for below.
            Assert.All([window.GroupsList, window.LogList, window.PaletteList], list => Assert.NotNull(list.ItemTemplate));
            Assert.Contains(window.GroupCards.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == text);
            Assert.Contains(window.GroupsList.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "Texty");

            vm.CopySelectedCommand.Execute(null);
            Dispatcher.UIThread.RunJobs();
            // Copying the selection, the newest capture, puts its text on the window's clipboard.
            Assert.Equal(text, await window.Clipboard!.TryGetTextAsync());

            // Ctrl+K opens the palette with items rendered, and Escape closes it.
            window.KeyPressQwerty(PhysicalKey.K, RawInputModifiers.Control);
            Assert.True(vm.Palette.IsOpen);
            Assert.NotEmpty(window.PaletteList.GetVisualDescendants().OfType<ListBoxItem>());
            window.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);
            Assert.False(vm.Palette.IsOpen);

            // Escape steps out of the filter box, then clears the filter, then the selection.
            window.KeyPressQwerty(PhysicalKey.F, RawInputModifiers.Control);
            window.KeyTextInput("okno");
            Assert.Equal("okno", vm.CanvasFilter);
            window.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);
            // The first Escape only moves focus to the groups list and keeps the filter.
            Assert.Same(window.GroupsList, window.FocusManager!.GetFocusedElement());
            Assert.Equal("okno", vm.CanvasFilter);
            window.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);
            Assert.Empty(vm.CanvasFilter);
            Assert.NotNull(vm.SelectedItem);
            // With the filter already empty, Escape clears the selection.
            window.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);
            Assert.Null(vm.SelectedItem);

            vm.RequestPicker();
            Dispatcher.UIThread.RunJobs();
            // Each -1 wheel step moves one item forward through the quick list: first to item 0,
            // then to item 1.
            window.PickerWheel(-1);
            Assert.Same(vm.QuickItems[0], vm.SelectedItem);
            window.PickerWheel(-1);
            Assert.Same(vm.QuickItems[1], vm.SelectedItem);
        }
        finally
        {
            window.Close();
        }
    }
}
