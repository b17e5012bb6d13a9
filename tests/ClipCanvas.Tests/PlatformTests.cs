/*
 * Tests the process-level pieces: the --health answer of Program.Main, registering at Windows
 * startup through a MemoryStartupRegistry, the single-instance guard, placing the picker on a
 * monitor, and turning wheel deltas into steps. Each test builds its own collaborators; the guard
 * tests use keys made from a new GUID, so no two tests share a key.
 */
using Avalonia;
using ClipCanvas.Services;

namespace ClipCanvas.Tests;

public class PlatformTests
{
    [Fact]
    public void Health_AnswersWithTheVersionAndExitsZero()
    {
        var output = new StringWriter();
        var console = Console.Out;
        // Console output is captured to read the JSON answer and restored in finally, so a failing
        // Main does not keep later output captured.
        Console.SetOut(output);
        try
        {
            Assert.Equal(0, Program.Main(["--health"]));
        }
        finally
        {
            Console.SetOut(console);
        }

        // The $$ raw string makes single braces literal, so only {{AppInfo.Version}} is
        // interpolated.
        Assert.Equal($$"""{"status":"Healthy","version":"{{AppInfo.Version}}","app":"clipcanvas"}""", output.ToString().Trim());
    }

    [Fact]
    public void StartWithWindows_RegistersTheExecutableAndRevertsWhenItCannot()
    {
        var registry = new MemoryStartupRegistry();
        var startup = new StartupRegistration(registry, "/opt/app/ClipCanvas");
        var vm = TestData.NewViewModel(startup: startup);

        vm.StartWithWindows = true;

        Assert.True(startup.IsEnabled);
        // The value is stored under "ClipCanvas" as the quoted path followed by --minimized.
        Assert.Equal("\"/opt/app/ClipCanvas\" --minimized", registry.GetValue("ClipCanvas"));
        // A new view model reads the enabled state back from the registration.
        Assert.True(TestData.NewViewModel(startup: startup).StartWithWindows);

        // With no executable path the registration cannot be made. The setting flips back to false
        // and a status message containing "nepodařilo" is set.
        var unknownPath = TestData.NewViewModel(startup: new StartupRegistration(new MemoryStartupRegistry(), null));
        unknownPath.StartWithWindows = true;

        Assert.False(unknownPath.StartWithWindows);
        Assert.Contains("nepodařilo", unknownPath.StatusMessage);
    }

    [Fact]
    public async Task SingleInstance_SecondLaunchActivatesTheFirstUntilItStops()
    {
        var key = "tests|" + Guid.NewGuid();
        using var first = new SingleInstanceGuard(key);
        Assert.Equal(InstanceStartResult.Primary, await first.StartAsync([]));
        var activations = 0;
        // Counted with Interlocked, so the count stays atomic whichever thread runs the callback.
        first.Listen(() => Interlocked.Increment(ref activations));

        using (var second = new SingleInstanceGuard(key))
        {
            Assert.Equal(InstanceStartResult.Activated, await second.StartAsync([]));
        }

        // By the time the second guard's StartAsync returned, the first had been activated exactly
        // once.
        Assert.Equal(1, activations);

        // After StopListening a third guard becomes Primary although the first is not yet
        // disposed. In the next test a guard that never listened still holds the key.
        first.StopListening();
        using var third = new SingleInstanceGuard(key);
        Assert.Equal(InstanceStartResult.Primary, await third.StartAsync([]));
    }

    [Fact]
    public async Task SingleInstance_HeldKeyWithoutListenerFails()
    {
        var key = "tests|" + Guid.NewGuid();
        using var first = new SingleInstanceGuard(key);
        Assert.Equal(InstanceStartResult.Primary, await first.StartAsync([]));

        using var second = new SingleInstanceGuard(key);
        // The primary holds the key but never called Listen, so nothing answers and the second
        // launch reports Failed instead of Activated.
        Assert.Equal(InstanceStartResult.Failed, await second.StartAsync([]));
    }

    [Fact]
    public void PickerPlacement_StaysOnTheAnchorsMonitorInItsPixels()
    {
        // Each monitor has full bounds, a working area and a scale. The right one starts at x
        // 1920, is 2560 wide and runs at 1.5.
        var left = new MonitorArea(new PixelRect(0, 0, 1920, 1080), new PixelRect(0, 0, 1920, 1040), 1);
        var right = new MonitorArea(new PixelRect(1920, 0, 2560, 1440), new PixelRect(1920, 0, 2560, 1400), 1.5);
        var size = new Size(560, 520);

        var (position, monitor) = PickerPlacement.Compute(new PixelRect(4400, 1390, 0, 0), size, [left, right]);

        Assert.Same(right, monitor);
        // 560×520 DIPs are 840×780 pixels at 150 %.
        Assert.True(right.WorkingArea.Contains(new PixelRect(position, new PixelSize(840, 780))), $"{position}");
        // 3560 + 840 = 4400, the anchor's x, and 620 + 780 = 1400, the bottom of the working area,
        // so the picker is pushed up to fit.
        Assert.Equal(new PixelPoint(3560, 620), position);

        // An anchor at x 5000 is beyond both monitors, since the right one ends at 4480, yet the
        // right one is still chosen.
        Assert.Same(right, PickerPlacement.Compute(new PixelRect(5000, 100, 0, 0), size, [left, right]).Monitor);
    }

    [Fact]
    public void WheelAccumulator_TurnsFractionsIntoWholeSteps()
    {
        var wheel = new WheelAccumulator();

        Assert.Equal(0, wheel.Add(-0.5));
        // Two halves of -0.5 add up to one whole step, reported as +1: a negative delta moves
        // forward.
        Assert.Equal(1, wheel.Add(-0.5));
        Assert.Equal(-1, wheel.Add(1));

        wheel.Add(-0.5);
        wheel.Reset();
        // Reset discards the pending half step, so the next half alone yields 0 again.
        Assert.Equal(0, wheel.Add(-0.5));
    }
}
