using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using ClipCanvas.Services;
using ClipCanvas.Tests;
using ClipCanvas.ViewModels;

[assembly: AvaloniaTestApplication(typeof(TestAppBuilder))]
// ImageStore.Directory, settings.json and the log buffer are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ClipCanvas.Tests;

public static class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}

internal static class TestData
{
    /// <summary>DataPaths reads the variable once, so it is set before any test touches it.</summary>
    [ModuleInitializer]
    internal static void RedirectData()
    {
        var root = Directory.CreateTempSubdirectory("clipcanvas-tests-").FullName;
        Environment.SetEnvironmentVariable(DataPaths.DataDirectoryVariable, root);
        // The single-instance lock files and Unix pipe sockets go there too, and away with it.
        Environment.SetEnvironmentVariable("TMPDIR", root);
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try
            {
                Directory.Delete(root, recursive: true);
            }
            catch (IOException)
            {
                // Left for the system's temp cleanup.
            }
        };
    }

    /// <summary>An empty folder inside the redirected data folder.</summary>
    public static string NewFolder() =>
        Directory.CreateDirectory(Path.Combine(DataPaths.Directory, "t-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>A history file path in a folder of its own.</summary>
    public static string NewHistoryFile() => Path.Combine(NewFolder(), "clipboard-items.json");

    public static MainWindowViewModel NewViewModel(string? historyFile = null, StartupRegistration? startup = null) =>
        new(new ClipboardRepository(historyFile ?? NewHistoryFile()), new UserSettings(), startup);

    /// <summary>A picture whose every pixel differs, so each seed gives another hash.</summary>
    public static PixelImage Picture(int width, int height, byte seed = 0)
    {
        var bgra = new byte[width * height * 4];
        for (var i = 0; i < bgra.Length; i++)
        {
            bgra[i] = (byte)(i * 7 + seed);
        }

        return new PixelImage(width, height, bgra);
    }
}
