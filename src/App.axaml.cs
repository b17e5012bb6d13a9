/*
 * Builds the desktop app: it loads settings and theme, creates the main window with its view
 * model, and decides whether closing the window hides it or ends the process. When a tray icon
 * exists, or in a headless run, shutdown becomes explicit and OnWindowClosing turns ordinary close
 * requests into a hide. Exit stops the second-launch listener, sets _exiting and shuts the
 * lifetime down; the tray menu and the updater call it. A second launch posts ShowWindow to the UI
 * thread unless exit has begun. An optional automation server exposes named actions that drive the
 * view model and window, and the lifetime's Exit event disposes the listener, the automation
 * server and the tray.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using ClipCanvas.Services;
using ClipCanvas.ViewModels;
using ClipCanvas.Views;
using Serilog;
using TomLabs.AutoUpdate;
using VelroRo.UiAutomation;

namespace ClipCanvas;

public class App : Application
{
    /// <summary>
    /// Installer location and channel manifests; overridable in Settings (updateFeed).
    /// </summary>
    private const string DefaultUpdateFeed = "https://updates.example/dl/ClipCanvas/{channel}/latest.json";

    /// <summary>
    /// Replaced in Initialize and then shared with the view model and the updater callbacks, which
    /// save it, so all of them see the same values.
    /// </summary>
    private UserSettings _settings = new();
    private TrayIcon? _tray;
    /// <summary>
    /// Set once leaving has started, by Exit or by an application-shutdown close; after that the
    /// second-launch callback no longer reshows the window and OnWindowClosing stops cancelling
    /// closes.
    /// </summary>
    private bool _exiting;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        // Settings load here, before any window exists, so the theme is in place from the start;
        // MigrateTheme runs before ToVariant reads Theme.
        _settings = UserSettings.Load();
        _settings.MigrateTheme();
        RequestedThemeVariant = ThemeModes.ToVariant(_settings.Theme);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            Log.Error(e.Exception, "Unhandled exception on the UI thread");
            // Marking the exception handled keeps the dispatcher running, so one failing UI
            // handler is logged rather than ending the app.
            e.Handled = true;
        };

        Logging.AttachUi();

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            if (!Program.Headless)
            {
                // Headless runs never start the updater.
                StartUpdater(desktop);
            }

            // Windows logon registration (Start with Windows, toggled from Settings).
            var startup = new StartupRegistration(
                Program.Headless || !OperatingSystem.IsWindows()
                    ? new MemoryStartupRegistry()
                    : new WindowsStartupRegistry(),
                Environment.ProcessPath);

            // The view model gets the same _settings instance, so changes it makes are what
            // ChannelChanged later writes back.
            var viewModel = new MainWindowViewModel(
                new ClipboardRepository(DataPaths.HistoryFile), _settings, startup);
            var window = new MainWindow { DataContext = viewModel };
            desktop.MainWindow = window;
            if (!Program.Headless)
            {
                _tray = CreateTrayIcon(window, viewModel);
            }

            // Without a tray in a normal run this block is skipped: the default shutdown mode
            // stays and closing the window ends the app.
            if (_tray is not null || Program.Headless)
            {
                // With a tray (or under automation) closing the window keeps the app alive.
                desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                window.Closing += OnWindowClosing;
            }

            if (Program.StartMinimized && (_tray is not null || Program.Headless))
            {
                // Autostart: begin in the tray; the window is hidden once it has opened.
                window.ShowActivated = false;
                // Declared null first so the lambda can unsubscribe itself; it hides only after
                // the first Opened, so later shows from the tray stay visible.
                EventHandler? hide = null;
                hide = (_, _) =>
                {
                    window.Opened -= hide;
                    window.Hide();
                };
                window.Opened += hide;
            }

            // The callback posts to the UI thread because it shows and activates the window; the
            // _exiting check stops a late second launch from reshowing a window that is being torn
            // down.
            Program.Instance?.Listen(() => Dispatcher.UIThread.Post(() =>
            {
                if (!_exiting)
                {
                    ShowWindow(window);
                }
            }));

            var automation = StartAutomation(desktop, window, viewModel);

            desktop.Exit += (_, _) =>
            {
                // Runs on every shutdown path, including ones that skip Exit, so the listener,
                // automation server and tray are released either way.
                Program.Instance?.StopListening();
                automation?.Dispose();
                _tray?.Dispose();
            };
        }

        base.OnFrameworkInitializationCompleted();
    }

    private static void ShowWindow(Window window)
    {
        window.Show();
        // A window hidden while minimized would come back minimized; resetting it to Normal makes
        // Activate actually bring it forward.
        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }

        window.Activate();
    }

    /// <summary>
    /// The local UI-automation harness: drives the capture path and the window without
    /// touching the real OS clipboard.
    /// </summary>
    private static UiAutomationServer? StartAutomation(
        IClassicDesktopStyleApplicationLifetime desktop,
        MainWindow window,
        MainWindowViewModel viewModel)
    {
        var server = UiAutomationServer.StartIfEnabled(
            desktop,
            AppInfo.Name,
            AppInfo.Version,
            message => Log.ForContext("SourceContext", "Automation").Information("{Message}", message));
        // Null means automation is not enabled for this run; no actions are registered and nothing
        // needs disposing on exit.
        if (server is null)
        {
            return null;
        }

        // Captures text through the real capture path; the reply carries the new total and selected title.
        server.Actions["capture"] = (_, arg) =>
        {
            // Empty or whitespace text is rejected before anything reaches the view model, so no
            // blank item is ever captured.
            if (string.IsNullOrWhiteSpace(arg))
            {
                throw new ArgumentException("arg=<text to capture> is required");
            }

            viewModel.CaptureText(arg, "automation");
            return new { total = viewModel.TotalCount, selectedTitle = viewModel.SelectedItem?.Title };
        };

        // Same, but for a picture — decodes a real file and puts it through the real capture path.
        server.Actions["captureimage"] = (_, arg) =>
        {
            if (string.IsNullOrWhiteSpace(arg) || !File.Exists(arg))
            {
                throw new ArgumentException("arg=<path of an existing picture file> is required");
            }

            // The whole file is read into memory and decoded first, so a file that fails to decode
            // never reaches CaptureImage.
            var pixels = ImageStore.Decode(File.ReadAllBytes(arg));
            viewModel.CaptureImage(pixels, "automation");
            return new { total = viewModel.TotalCount, selectedTitle = viewModel.SelectedItem?.Title };
        };

        server.Actions["close"] = (_, _) =>
        {
            // Close goes through OnWindowClosing, so the reply reports whether the window ended up
            // hidden rather than gone.
            window.Close();
            return new { visible = window.IsVisible };
        };

        server.Actions["open"] = (_, _) =>
        {
            ShowWindow(window);
            return new { visible = window.IsVisible };
        };

        // Switches the visible page through SelectedTabIndex.
        server.Actions["page"] = (_, arg) =>
        {
            // Matching is case-insensitive: "Logs" gives 1, "SETTINGS" gives 3, and null or any
            // unknown name falls back to 0.
            viewModel.SelectedTabIndex = arg?.ToLowerInvariant() switch
            {
                "clipboard" => 0,
                "logs" => 1,
                "about" => 2,
                "settings" => 3,
                _ => 0,
            };
            return new { page = viewModel.SelectedTabIndex };
        };

        // Opens the quick picker, optionally at x,y in physical pixels.
        server.Actions["picker"] = (_, arg) =>
        {
            PixelRect? anchor = null;
            if (!string.IsNullOrWhiteSpace(arg))
            {
                var parts = arg.Split(',', StringSplitOptions.TrimEntries);
                // Parts are trimmed, so "100, 200" gives an anchor at x 100, y 200 with zero size;
                // "100" or "a,b" throws.
                if (parts.Length != 2 || !int.TryParse(parts[0], out var x) || !int.TryParse(parts[1], out var y))
                {
                    throw new ArgumentException("arg must be x,y in physical pixels");
                }

                anchor = new PixelRect(x, y, 0, 0);
            }

            window.OpenQuickPicker(anchor);
            return new
            {
                open = true,
                x = window.PickerPosition?.X,
                y = window.PickerPosition?.Y,
            };
        };

        // Feeds one wheel delta to the quick picker.
        server.Actions["wheel"] = (_, arg) =>
        {
            // Invariant culture makes "-1.5" parse the same whatever the machine's locale; a null
            // or non-numeric arg throws.
            if (!double.TryParse(
                    arg,
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var delta))
            {
                throw new ArgumentException("arg=<wheel delta> is required, e.g. -1 for one notch down");
            }

            window.PickerWheel(delta);
            return new { selectedTitle = viewModel.SelectedItem?.Title };
        };

        return server;
    }

    /// <summary>
    /// Starts the background updater with the configured feed and channel.
    /// </summary>
    private void StartUpdater(IClassicDesktopStyleApplicationLifetime desktop)
    {
        // An empty or whitespace setting falls back to the default feed; the placeholder is
        // replaced ordinally with the lowercased enum name, so a value named Beta yields beta in
        // the URL.
        var feed = string.IsNullOrWhiteSpace(_settings.UpdateFeed) ? DefaultUpdateFeed : _settings.UpdateFeed;
        var options = new UpdateOptions(
            "ClipCanvas",
            new ManifestSource(channel => new Uri(
                feed.Replace("{channel}", channel.ToString().ToLowerInvariant(), StringComparison.Ordinal))))
        {
            // A missing or unparseable saved channel leaves Channel null rather than failing
            // startup.
            Channel = Enum.TryParse<UpdateChannel>(_settings.UpdateChannel, out var saved) ? saved : null,
            ChannelChanged = ch =>
            {
                // Each channel change is saved at once, so the next start's TryParse reads it
                // back.
                _settings.UpdateChannel = ch.ToString();
                _settings.Save();
            },
            ExitApplication = Exit,
            RelaunchArguments = Program.StartMinimized ? "--minimized" : null,
            PublicKeyPem = "-----BEGIN PUBLIC KEY-----\r\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEcAEwT4HjKBXBadlje8HzcEZjX0Dk\r\nC2A5EuD2CDjQHYZ2tQK6dPtMGk05zFu8bqydXW9NoDa/e/uAgewypPY2Jg==\r\n-----END PUBLIC KEY-----",
            Log = message =>
                Log.ForContext("SourceContext", "Updater").Debug("{Message}", message),
        };
        Updater.Start(options);
    }

    /// <summary>
    /// Leaves for real: stops the second-launch listener before the normal shutdown, so a
    /// relaunch can never raise the window we are about to destroy.
    /// </summary>
    private void Exit()
    {
        Program.Instance?.StopListening();
        // Set before Shutdown so the Closing event raised during shutdown returns early instead of
        // hiding the window and cancelling.
        _exiting = true;
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
        {
            lifetime.Shutdown();
        }
    }

    private void OnWindowClosing(object? sender, WindowClosingEventArgs e)
    {
        if (_exiting)
        {
            return;
        }

        if (e.CloseReason == WindowCloseReason.ApplicationShutdown)
        {
            // The app is going anyway — just let go of the single instance so a relaunch
            // never meets this process.
            Program.Instance?.StopListening();
            _exiting = true;
            return;
        }

        // Only a user close of a real Window is turned into a hide; every other reason, or an
        // unexpected sender, exits fully.
        if (e.CloseReason != WindowCloseReason.WindowClosing || sender is not Window window)
        {
            Exit();
            return;
        }

        // Cancelling keeps the window alive, so ShowWindow can bring it back from the tray or a
        // second launch.
        e.Cancel = true;
        window.Hide();
        Log.Debug("Main window hidden to the tray");
    }

    private TrayIcon? CreateTrayIcon(Window window, MainWindowViewModel viewModel)
    {
        // Any failure while building the menu, icon or registration returns null, and the caller
        // then keeps the default shutdown mode.
        try
        {
            var open = new NativeMenuItem("Otevřít ClipCanvas");
            open.Click += (_, _) => ShowWindow(window);

            var picker = new NativeMenuItem("Rychlé vložení (Ctrl+Shift+V)");
            picker.Click += (_, _) => viewModel.RequestPicker();

            var exit = new NativeMenuItem("Ukončit");
            exit.Click += (_, _) => Exit();

            var menu = new NativeMenu();
            menu.Items.Add(open);
            menu.Items.Add(picker);
            menu.Items.Add(new NativeMenuItemSeparator());
            menu.Items.Add(exit);

            var tray = new TrayIcon
            {
                Icon = new WindowIcon(Avalonia.Platform.AssetLoader.Open(new Uri("avares://ClipCanvas/icon.ico"))),
                ToolTipText = $"ClipCanvas {AppInfo.Version}",
                Menu = menu,
                IsVisible = true,
            };
            // A click on the icon itself opens the window too, without going through the menu.
            tray.Clicked += (_, _) => ShowWindow(window);

            var icons = new TrayIcons();
            icons.Add(tray);
            // Attaching the icon list to the application is what makes it appear; the returned
            // tray is kept in _tray and disposed on exit.
            TrayIcon.SetIcons(this, icons);
            return tray;
        }
        catch (Exception ex)
        {
            // Without a tray, closing the window ends the app.
            Log.Warning(ex, "Tray icon is not available; closing the window ends the app instead");
            return null;
        }
    }
}
