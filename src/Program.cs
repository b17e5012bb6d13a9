using System.Text.Json;
using Avalonia;
using Projektanker.Icons.Avalonia;
using Projektanker.Icons.Avalonia.FontAwesome;
using ClipCanvas.Services;
using Serilog;
using VelroRo.UiAutomation;

namespace ClipCanvas;

internal static class Program
{
    /// <summary>The application key name.</summary>
    public const string AppName = "ClipCanvas";

    /// <summary>Set when a headless run is requested.</summary>
    public static bool Headless { get; private set; }

    /// <summary>Set for --minimized: the app starts in the tray.</summary>
    public static bool StartMinimized { get; private set; }

    internal static SingleInstanceGuard? Instance { get; private set; }

    /// <summary>
    /// Windows clipboard and UI APIs expect a single-threaded apartment on the main thread.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        // Answered before the single-instance guard, so a health probe works while another instance runs.
        if (Array.Exists(args, a => a.Equals("--health", StringComparison.OrdinalIgnoreCase)))
        {
            Console.WriteLine(JsonSerializer.Serialize(new { status = "Healthy", version = AppInfo.Version, app = AppInfo.Name }));
            return 0;
        }

        Headless = args.IsHeadlessRequested();
        StartMinimized = args.Any(a => a.Equals("--minimized", StringComparison.OrdinalIgnoreCase));

        // One instance per user account; other users on the same machine get their own.
        var instanceKey = $"{Environment.UserDomainName}\\{Environment.UserName}";
        if (Headless)
        {
            // A headless run keeps its own instance key, apart from the live instance.
            instanceKey += "|headless|" + DataPaths.Directory.ToUpperInvariant();
        }

        using var guard = new SingleInstanceGuard(instanceKey);
        var result = guard.StartAsync(args).GetAwaiter().GetResult();
        if (result != InstanceStartResult.Primary)
        {
            // Activated means the running instance was asked to show itself, so this launch exits
            // 0; any other non-primary result exits 1.
            return result == InstanceStartResult.Activated ? 0 : 1;
        }

        Instance = guard;

        // Logging starts only in the primary process, so a launch that just activates the running
        // one never opens the log.
        Logging.Initialize(UserSettings.Load().LogLevel);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Log.Fatal(e.ExceptionObject as Exception, "Unhandled exception");
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Log.Error(e.Exception, "Unobserved task exception");
            // Marking it observed stops the runtime from escalating the exception after it is
            // logged.
            e.SetObserved();
        };

        Log.Information("ClipCanvas {Version} starting ({Args}), data in {Data}", AppInfo.Version, string.Join(' ', args), DataPaths.Directory);

        try
        {
            BuildAvaloniaApp(args)
                .StartWithClassicDesktopLifetime(args);
            return 0;
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "Application terminated");
            return 1;
        }
        finally
        {
            Log.Information("ClipCanvas exiting");
            // Runs on both the normal and the fatal path, so buffered log events are flushed
            // either way.
            Logging.Shutdown();
        }
    }

    /// <summary>
    /// Avalonia builder entry point.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => BuildAvaloniaApp([]);

    private static AppBuilder BuildAvaloniaApp(string[] args)
    {
        // Registers the Font Awesome icons process-wide.
        IconProvider.Current.Register<FontAwesomeIconProvider>();
        return AppBuilder.Configure<App>()
            // Platform detection, or headless when requested.
            .UsePlatformDetectOrHeadless(args)
            .LogToTrace();
    }
}
