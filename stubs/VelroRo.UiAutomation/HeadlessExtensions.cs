// Stand-in for the VelroRo.UiAutomation package, which no registry here serves: the headless
// switch used by the app's Program.
using Avalonia;
using Avalonia.Headless;

namespace VelroRo.UiAutomation;

/// <summary>Chooses between the real platform and the headless one from the command line.</summary>
public static class HeadlessExtensions
{
    /// <summary>True when an argument is "--headless" (any case).</summary>
    public static bool IsHeadlessRequested(this string[] args) =>
        args.Any(a => a.Equals("--headless", StringComparison.OrdinalIgnoreCase));

    /// <summary>Headless with Skia drawing when requested, so pictures still decode; else platform detection.</summary>
    public static AppBuilder UsePlatformDetectOrHeadless(this AppBuilder builder, string[] args) =>
        args.IsHeadlessRequested()
            ? builder.UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
            : builder.UsePlatformDetect();
}
