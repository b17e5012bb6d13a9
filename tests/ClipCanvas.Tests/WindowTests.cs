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
        var text = "okno-" + Guid.NewGuid().ToString("N");
        var vm = TestData.NewViewModel();
        vm.CaptureText("druhá položka", "editor");
        vm.CaptureText(text, "editor");
        var window = new MainWindow { DataContext = vm };
        window.Show();
        try
        {
            Dispatcher.UIThread.RunJobs();

            Assert.All([window.GroupsList, window.LogList, window.PaletteList], list => Assert.NotNull(list.ItemTemplate));
            Assert.Contains(window.GroupCards.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == text);
            Assert.Contains(window.GroupsList.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "Texty");

            vm.CopySelectedCommand.Execute(null);
            Dispatcher.UIThread.RunJobs();
            Assert.Equal(text, await window.Clipboard!.TryGetTextAsync());

            window.KeyPressQwerty(PhysicalKey.K, RawInputModifiers.Control);
            Assert.True(vm.Palette.IsOpen);
            Assert.NotEmpty(window.PaletteList.GetVisualDescendants().OfType<ListBoxItem>());
            window.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);
            Assert.False(vm.Palette.IsOpen);

            vm.RequestPicker();
            Dispatcher.UIThread.RunJobs();
            Assert.NotNull(window.PickerPosition);
            window.PickerWheel(-1);
            Assert.Same(vm.QuickItems[1], vm.SelectedItem);
        }
        finally
        {
            window.Close();
        }
    }
}
