/*
 * Runs the main window: it sets up the list templates, the keyboard shortcuts and dragging by the
 * header, and on its first open it starts clipboard watching, the paste service and, outside
 * headless runs, the global hotkey. The view model raises paste, copy, picker and capture-now
 * events, and this window carries them out on the clipboard through the paste service. The
 * quick-paste window is created once, placed at an anchor and reused. A hotkey press stores the
 * target window handle; the next paste uses it and resets it to 0, which means the content is only
 * put on the clipboard. OnClosed unsubscribes from the view model and disposes the clipboard
 * monitor and hotkey service started in OnOpened.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.VisualTree;
using Serilog;
using ClipCanvas.Models;
using ClipCanvas.Services;
using ClipCanvas.ViewModels;
using TomLabs.AutoUpdate;

namespace ClipCanvas.Views;

public partial class MainWindow : Window
{
    private static readonly ILogger Logger = Log.ForContext("SourceContext", "MainWindow");

    /// <summary>
    /// The three services and the picker stay null until OnOpened creates them; they also stay null
    /// if there is no clipboard, and the hotkey service stays null in headless runs or when
    /// registration fails.
    /// </summary>
    private ClipboardMonitorService? _clipboardMonitor;
    private WindowsGlobalHotkeyService? _hotkeyService;
    private WindowsPasteService? _pasteService;
    private QuickPasteWindow? _quickPasteWindow;
    /// <summary>
    /// Window to paste into, taken from the last hotkey press; 0 means no target, so the item is
    /// only placed on the clipboard.
    /// </summary>
    private nint _lastPasteTargetHandle;
    /// <summary>
    /// One-shot anchor from OpenQuickPicker; PlaceQuickPasteWindow clears it right after reading
    /// it.
    /// </summary>
    private PixelRect? _anchorOverride;
    /// <summary>
    /// Anchor from the last placement, kept even when null, so a keepAnchor placement after Show
    /// repeats exactly the same choice.
    /// </summary>
    private PixelRect? _lastAnchor;
    private bool _servicesStarted;

    public MainWindow()
    {
        InitializeComponent();

        // Each list takes the row or card template that the other MainWindow partial files build.
        GroupsList.ItemTemplate = GroupRowTemplate;
        GroupCards.ItemsPanel = CardPanelTemplate;
        GroupCards.ItemTemplate = new FuncDataTemplate<ClipboardGroup>((_, _) => BuildGroupCard());
        LogList.ItemTemplate = new FuncDataTemplate<LogEntry>((_, _) => LogRows.BuildLogEntryRow());
        LogFilesList.ItemTemplate = new FuncDataTemplate<FileInfo>((_, _) => LogRows.BuildLogFileRow());
        PaletteList.ItemTemplate = new FuncDataTemplate<PaletteItem>((_, _) => BuildCommandRow());

        // Registered for the tunnel phase, so OnPreviewKeyDown runs before the focused control;
        // the plain KeyDown handler gets only keys that no earlier handler marked handled.
        AddHandler(InputElement.KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);
        KeyDown += OnKeyDown;
        Loaded += OnLoaded;
        PaletteList.PointerReleased += OnPaletteItemPointerReleased;
    }

    /// <summary>
    /// Null when DataContext is not a MainWindowViewModel; almost every handler below returns early
    /// in that case.
    /// </summary>
    private MainWindowViewModel? Vm => DataContext as MainWindowViewModel;

    /// <summary>
    /// Returns 0 when no platform handle is available, which is the same value used for "no target
    /// window".
    /// </summary>
    private nint WindowHandle() => this.TryGetPlatformHandle()?.Handle ?? 0;

    /// <summary>
    /// Runs on Loaded; does nothing when Updater.Current is null.
    /// </summary>
    private void OnLoaded(object? sender, RoutedEventArgs e) => Updater.Current?.MarkHealthy();

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);

        // OnOpened může přijít víckrát, sledování schránky a Ctrl+Shift+V
        // proto startují jen jednou.
        if (_servicesStarted)
        {
            return;
        }

        // The flag is set before the view-model check, so a window opened without a view model
        // never retries startup on a later OnOpened.
        _servicesStarted = true;

        if (Vm is not { } viewModel)
        {
            return;
        }

        // These subscriptions happen before the clipboard check, so picker and capture-now events
        // still arrive without a clipboard; paste and copy then return early because _pasteService
        // is null.
        viewModel.PasteRequested += OnPasteRequested;
        viewModel.CopyRequested += OnCopyRequested;
        viewModel.PickerRequested += OnPickerRequested;
        viewModel.CaptureNowRequested += OnCaptureNowRequested;

        if (Clipboard is null)
        {
            Logger.Warning("No clipboard available on this platform");
            viewModel.StatusMessage = "Schránka není dostupná";
            return;
        }

        // WindowHandle is passed as a method group, so the handle is read when the service needs
        // it, not here.
        _pasteService = new WindowsPasteService(Clipboard, !Program.Headless, WindowHandle);

        // V headless běhu se obrázky ze schránky nesledují.
        _clipboardMonitor = new ClipboardMonitorService(
            Clipboard,
            () => viewModel.IsCapturePaused,
            viewModel.CaptureText,
            Program.Headless
                ? null
                : new ClipboardMonitorService.ImageSource(WindowHandle, viewModel.CaptureImageAsync));
        // Start runs only after the monitor is fully constructed with its pause check and capture
        // callbacks.
        _clipboardMonitor.Start();

        if (Program.Headless)
        {
            viewModel.StatusMessage = "Headless běh: globální zkratka je vypnutá";
            return;
        }

        // A failed hotkey registration is not fatal: the partly created service is disposed and
        // clipboard watching keeps running.
        try
        {
            _hotkeyService = new WindowsGlobalHotkeyService();
            _hotkeyService.HotkeyPressed += OnHotkeyPressed;
            _hotkeyService.Start(this);
            Logger.Information("Global hotkey Ctrl+Shift+V registered");
            viewModel.StatusMessage = "Sleduji schránku. Ctrl+Shift+V otevře rychlé vložení.";
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "Global hotkey Ctrl+Shift+V could not be registered");
            _hotkeyService?.Dispose();
            _hotkeyService = null;
            viewModel.StatusMessage = "Sleduji schránku. Globální zkratku se nepodařilo zapnout.";
        }
    }

    /// <summary>
    /// Unsubscribing first stops view-model events from reaching a closed window; the picker is
    /// closed before the services it depends on are disposed.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        if (Vm is { } viewModel)
        {
            viewModel.PasteRequested -= OnPasteRequested;
            viewModel.CopyRequested -= OnCopyRequested;
            viewModel.PickerRequested -= OnPickerRequested;
            viewModel.CaptureNowRequested -= OnCaptureNowRequested;
        }

        _quickPasteWindow?.Close();
        _clipboardMonitor?.Dispose();
        _hotkeyService?.Dispose();
        base.OnClosed(e);
    }

    /// <summary>
    /// Ruční zachycení: načte text ze schránky a předá ho stejné cestě
    /// jako automatické sledování; bez textu zkusí znovu zachytit obrázek.
    /// </summary>
    private async void OnCaptureNowRequested(object? sender, EventArgs e)
    {
        // The handler is async void, so the try block below is where its errors are caught; the
        // early return covers a missing view model or clipboard.
        if (Vm is not { } viewModel || Clipboard is null)
        {
            return;
        }

        try
        {
            var text = await Clipboard.TryGetTextAsync();
            // Soukromý obsah (třeba spravce hesel) sáhne do clipboardu taky,
            // ale do zásobníku ani do ručního snímku nesmí.
            string[] formats = [.. (await Clipboard.GetDataFormatsAsync()).Select(f => f.Identifier)];
            // Prefers the running monitor's privacy check and falls back to the static
            // ClipboardPrivacy check when there is no monitor; null is reported to the user as the
            // clipboard being held by another app.
            bool? isPrivate = _clipboardMonitor is not null
                ? _clipboardMonitor.IsMarkedPrivate(formats)
                : ClipboardPrivacy.IsMarkedPrivate(formats);
            if (isPrivate is null)
            {
                viewModel.StatusMessage = "Schránku teď drží jiná aplikace, zkus to za chvíli";
                return;
            }

            if (isPrivate.Value)
            {
                viewModel.StatusMessage = "Obsah schránky je označený jako soukromý (např. heslo), neukládám ho";
                return;
            }

            // Bez textu zkus obrázek; teprve když ani ten není, ohlas prázdnou schránku.
            if (string.IsNullOrWhiteSpace(text))
            {
                // A true result only means an image capture has started, so the message says it is
                // in progress rather than done.
                if (_clipboardMonitor?.RescanImage() == true)
                {
                    viewModel.StatusMessage = "Zachytávám obrázek…";
                    return;
                }

                viewModel.StatusMessage = "Ve schránce není text ani obrázek";
                return;
            }

            // The current foreground process name is passed along with the text as the capture's
            // source.
            viewModel.CaptureText(text, WindowsForegroundAppService.GetForegroundProcessName());
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "Manual clipboard capture failed");
            viewModel.StatusMessage = "Nepodařilo se načíst schránku";
        }
    }

    private void OnHotkeyPressed(object? sender, nint targetWindowHandle)
    {
        // Stored before opening the picker so that a paste chosen there goes to this window.
        _lastPasteTargetHandle = targetWindowHandle;
        OpenQuickPasteWindow();
    }

    private void OnPickerRequested(object? sender, EventArgs e) => OpenQuickPicker();

    /// <summary>
    /// Otevře picker bez cílového okna pro vložení. `anchor` je plocha, ke které
    /// se picker přichytí, ve fyzických pixelech; bez ní se kotva dopočítá.
    /// </summary>
    public void OpenQuickPicker(PixelRect? anchor = null)
    {
        // Resetting the handle to 0 means an item picked here is only placed on the clipboard.
        _lastPasteTargetHandle = 0;
        _anchorOverride = anchor;
        OpenQuickPasteWindow();
    }

    /// <summary>
    /// Aktuální pozice pickeru, nebo null, když ještě nebyl otevřen.
    /// </summary>
    public PixelPoint? PickerPosition => _quickPasteWindow?.Position;

    /// <summary>
    /// No-op until the picker has been created.
    /// </summary>
    public void PickerWheel(double deltaY) => _quickPasteWindow?.ApplyWheel(deltaY);

    private void OpenQuickPasteWindow()
    {
        if (Vm is not { } viewModel)
        {
            return;
        }

        // Created on first use and reused afterwards; Manual startup location makes the window
        // keep the Position set by PlaceQuickPasteWindow.
        _quickPasteWindow ??= new QuickPasteWindow
        {
            DataContext = viewModel,
            WindowStartupLocation = WindowStartupLocation.Manual
        };

        // Umístit ještě před zobrazením, aby okno neprobliklo jinde.
        PlaceQuickPasteWindow(_quickPasteWindow);

        if (!_quickPasteWindow.IsVisible)
        {
            // První zobrazení může pozici přepsat, proto se po Show umístí
            // znovu se stejnou kotvou.
            _quickPasteWindow.Show();
            PlaceQuickPasteWindow(_quickPasteWindow, keepAnchor: true);
        }

        // Activate and PrepareForOpen run on every open, including when the picker is already
        // visible.
        _quickPasteWindow.Activate();
        _quickPasteWindow.PrepareForOpen();
    }

    /// <summary>
    /// Umístí quick paste okno ke kotvě. Bez kotvy nebo bez monitorů ho
    /// vycentruje na pracovní ploše primárního monitoru.
    /// </summary>
    /// <param name="keepAnchor">Použít kotvu z minulého umístění místo hledání nové.</param>
    private void PlaceQuickPasteWindow(QuickPasteWindow picker, bool keepAnchor = false)
    {
        // Screen bounds, working areas and scaling are copied into MonitorArea values for
        // PickerPlacement.
        var monitors = Screens.All
            .Select(s => new MonitorArea(s.Bounds, s.WorkingArea, s.Scaling))
            .ToList();
        // Kotva: ruční přepis, jinak okno, do kterého se bude vkládat.
        var anchor = keepAnchor
            ? _lastAnchor
            : _anchorOverride ?? (Program.Headless ? null : PickerAnchor.Find(_lastPasteTargetHandle));
        // Clearing here makes the override one-shot; later hotkey opens look the anchor up from
        // the target handle.
        _anchorOverride = null;
        _lastAnchor = anchor;

        // Fallback: no monitors or no anchor. For example, a 400×300 picker on a primary screen
        // with scaling 1.5 becomes 600×450 pixels and is centered in that screen's working area;
        // with no primary screen the position is left unchanged.
        if (monitors.Count == 0 || anchor is not { } anchorRect)
        {
            if (Screens.Primary is { } primary)
            {
                var size = PixelSize.FromSize(
                    new Size(picker.Width, picker.Height), primary.Scaling);
                picker.Position = primary.WorkingArea.CenterRect(new PixelRect(size)).Position;
            }

            return;
        }

        // Compute returns both the position and the monitor it chose; the monitor is used only for
        // the debug log.
        var (position, monitor) = PickerPlacement.Compute(anchorRect, new Size(picker.Width, picker.Height), monitors);
        picker.Position = position;
        Logger.Debug(
            "Picker at {X},{Y} on monitor {Bounds} (scaling {Scaling}), anchor {Anchor}",
            position.X, position.Y, monitor.Bounds, monitor.Scaling, anchorRect);
    }

    private async void OnPasteRequested(object? sender, ClipboardItem item)
    {
        if (_pasteService is null)
        {
            return;
        }

        // When Content is empty or whitespace, the Title is pasted instead.
        var text = string.IsNullOrWhiteSpace(item.Content) ? item.Title : item.Content;
        // The handle is taken and reset before any await, so a later paste not started by the
        // hotkey cannot reuse it.
        var targetHandle = _lastPasteTargetHandle;
        _lastPasteTargetHandle = 0;
        // The picker is hidden before the paste starts.
        _quickPasteWindow?.Hide();

        try
        {
            if (item.ImageFile is { } file)
            {
                var pasted = await _pasteService.PasteImageAsync(ImageStore.PathFor(file), targetHandle);
                Logger.Information(
                    "Pasted Image ({Width}×{Height}) into window {Handle}",
                    item.ImageWidth, item.ImageHeight, targetHandle);

                // Bez cílového okna je obrázek jen ve schránce; když se do ní
                // nedostal, nehlásit úspěch.
                if (Vm is { } viewModel && (targetHandle == 0 || !pasted))
                {
                    viewModel.StatusMessage = pasted
                        ? $"Ve schránce: {item.Title} (vložte Ctrl+V)"
                        : "Headless běh: obrázek do schránky nejde";
                }

                return;
            }

            await _pasteService.PasteTextAsync(text, targetHandle);
            Logger.Information(
                "Pasted {Type} ({Length} chars) into window {Handle}",
                item.Type, text.Length, targetHandle);

            // As with images, a status is shown only when the text stayed on the clipboard with no
            // target window.
            if (targetHandle == 0 && Vm is { } vm)
            {
                vm.StatusMessage = $"Ve schránce: {item.Title} (vložte Ctrl+V)";
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Paste failed");
            if (Vm is { } viewModel)
            {
                viewModel.StatusMessage = "Vložení se nepodařilo, podrobnosti jsou v logu";
            }
        }
    }

    private async void OnCopyRequested(object? sender, ClipboardItem item)
    {
        if (_pasteService is null)
        {
            return;
        }

        try
        {
            if (item.ImageFile is { } file)
            {
                // Target 0 keeps the image on the clipboard only; nothing is pasted into another
                // window.
                var copied = await _pasteService.PasteImageAsync(ImageStore.PathFor(file), targetHandle: 0);
                Logger.Information(
                    "Copied Image ({Width}×{Height}) to the clipboard",
                    item.ImageWidth, item.ImageHeight);

                // Když se obrázek do schránky nedostal, je lepší to říct
                // než hlásit úspěch, který neproběhl.
                if (!copied && Vm is { } viewModel)
                {
                    viewModel.StatusMessage = "Headless běh: obrázek do schránky nejde";
                }

                return;
            }

            // Unlike paste, copy uses Content directly, with no fallback to Title.
            await _pasteService.PasteTextAsync(item.Content);
            Logger.Information(
                "Copied {Type} ({Length} chars) to the clipboard",
                item.Type, item.Content.Length);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Copy to the clipboard failed");
            if (Vm is { } viewModel)
            {
                viewModel.StatusMessage = "Kopírování se nepodařilo, podrobnosti jsou v logu";
            }
        }
    }

    private void OnCardSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (Vm is not { } viewModel)
        {
            return;
        }

        // Only the first added item is used, and an item that is already selected is not assigned
        // again.
        if (e.AddedItems.Count > 0 && e.AddedItems[0] is ClipboardItem item && viewModel.SelectedItem != item)
        {
            viewModel.SelectedItem = item;
        }
    }

    private void OnCardDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Dvojklik mimo kartu nekopíruje.
        if (e.Source is not Visual source || source.FindAncestorOfType<ListBoxItem>(true) is null)
        {
            return;
        }

        // Copies the view model's SelectedItem, which OnCardSelectionChanged keeps in step with
        // the clicked card.
        Vm?.CopySelectedCommand.Execute(null);
    }

    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        if (Vm is not { } viewModel)
        {
            return;
        }

        // Když je paleta otevřená, šipky, Enter a Escape patří jí.
        if (viewModel.Palette.IsOpen)
        {
            // Keys other than these four are not handled here, but the return below still skips
            // Ctrl+K while the palette is open.
            switch (e.Key)
            {
                case Key.Escape:
                    viewModel.Palette.Close();
                    e.Handled = true;
                    break;
                case Key.Down:
                    viewModel.Palette.MoveSelection(1);
                    e.Handled = true;
                    break;
                case Key.Up:
                    viewModel.Palette.MoveSelection(-1);
                    e.Handled = true;
                    break;
                case Key.Enter:
                    viewModel.Palette.RunSelected();
                    e.Handled = true;
                    break;
            }

            return;
        }

        // Tunnel na oknu, aby Ctrl+K fungovalo i z textových polí.
        if (e.KeyModifiers == KeyModifiers.Control && e.Key == Key.K)
        {
            OpenPalette();
            e.Handled = true;
        }
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // While the palette is open, no window shortcut runs, because OnPreviewKeyDown owns the
        // keys then.
        if (Vm is not { } viewModel || viewModel.Palette.IsOpen)
        {
            return;
        }

        // Escape works in steps: pressed in the filter box it first moves focus to the groups
        // list; a second press clears a non-empty filter; a third clears the selection.
        if (e.Key == Key.Escape)
        {
            // Z textového pole přesune focus na seznam skupin, jinak smaže filtr
            // a nakonec zruší výběr.
            if (FocusManager?.GetFocusedElement() is TextBox)
            {
                GroupsList.Focus();
            }
            else if (viewModel.CanvasFilter.Length > 0)
            {
                viewModel.CanvasFilter = string.Empty;
            }
            else
            {
                viewModel.ClearSelectionCommand.Execute(null);
            }

            e.Handled = true;
            return;
        }

        // The modifiers must match exactly, so Ctrl+Alt+Shift+L does not cycle the theme.
        if (e.KeyModifiers == (KeyModifiers.Control | KeyModifiers.Shift) && e.Key == Key.L)
        {
            viewModel.CycleThemeCommand.Execute(null);
            e.Handled = true;
            return;
        }

        // `Ctrl+F` přepne na první záložku a skočí do filtru plátna.
        if (e.KeyModifiers == KeyModifiers.Control && e.Key == Key.F)
        {
            viewModel.SelectedTabIndex = 0;
            Focus(CanvasFilterBox);
            e.Handled = true;
            return;
        }

        if (e.KeyModifiers == KeyModifiers.Control && e.Key == Key.C)
        {
            // Ctrl+C na označený text v textboxu patří textboxu, jinak by se přepsal
            // clipboard zdrojovou položkou při kopírování ze seznamu.
            if (FocusManager?.GetFocusedElement() is not TextBox)
            {
                viewModel.CopySelectedCommand.Execute(null);
                e.Handled = true;
                return;
            }
        }

        // Delete only acts on the first tab, and only when no TextBox has focus, so text editing
        // keeps its own Delete.
        if (e.KeyModifiers == KeyModifiers.None && e.Key == Key.Delete && viewModel.SelectedTabIndex == 0)
        {
            if (FocusManager?.GetFocusedElement() is not TextBox)
            {
                viewModel.DeleteSelectedCommand.Execute(null);
                e.Handled = true;
                return;
            }
        }

        // Ctrl+Z v textboxu patří textboxu; okenní Ctrl+Z je obnova smazaného.
        if (e.KeyModifiers == KeyModifiers.Control && e.Key == Key.Z)
        {
            if (FocusManager?.GetFocusedElement() is not TextBox)
            {
                viewModel.UndoDeleteCommand.Execute(null);
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// Focus and SelectAll are posted at Input priority instead of run inline; SelectAll makes the
    /// next keystroke replace the box's old text.
    /// </summary>
    private static void Focus(TextBox box) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
    {
        box.Focus();
        box.SelectAll();
    }, Avalonia.Threading.DispatcherPriority.Input);

    private void OpenPalette()
    {
        if (Vm is not { } viewModel)
        {
            return;
        }

        // The palette is opened before its box is focused.
        viewModel.Palette.Open();
        Focus(PaletteBox);
    }

    /// <summary>
    /// Klik na ztmavené pozadí zavře paletu.
    /// </summary>
    private void OnScrimPressed(object? sender, PointerPressedEventArgs e) => Vm?.Palette.Close();

    private void OnPaletteItemPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Spustit jen při kliknutí na položku palety, ne na prázdné místo seznamu.
        if (e.Source is not Visual source || source.FindAncestorOfType<ListBoxItem>(true) is null)
        {
            return;
        }

        Vm?.Palette.RunSelected();
    }

    private void OnPaletteButtonClick(object? sender, RoutedEventArgs e) => OpenPalette();

    /// <summary>
    /// Tažení hlavičkou posouvá okno, dvojklik ho maximalizuje nebo obnoví;
    /// kliknutí na tlačítka v hlavičce se ignorují.
    /// </summary>
    private void OnHeaderPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Presses inside header buttons are ignored, so clicking one neither drags nor maximizes
        // the window.
        if (e.Source is Visual source && source.FindAncestorOfType<Button>(true) is not null)
        {
            return;
        }

        // Only the left button starts a drag or toggles maximize.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        // A double click toggles between Maximized and Normal and starts no drag; a single press
        // starts the move drag.
        if (e.ClickCount == 2)
        {
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            return;
        }

        BeginMoveDrag(e);
    }
}
