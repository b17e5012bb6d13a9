/*
 * Tests the settings file and the logging pipeline. The settings tests write straight to
 * DataPaths.SettingsFile, which the whole process shares, so each one first puts the file in the
 * state it needs. The logging test starts Serilog through Logging and writes marked events. It
 * then finds them in the log file, through LogsViewModel filters and in the in-memory buffer, and
 * shuts logging down in finally.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Headless.XUnit;
using Avalonia.Styling;
using ClipCanvas.Services;
using ClipCanvas.ViewModels;
using Serilog;
using Serilog.Events;

namespace ClipCanvas.Tests;

public class SettingsAndLogsTests
{
    [Fact]
    public void Settings_DefaultWithoutAFileOrWithABrokenOne_AndRoundTrip()
    {
        // Removed first because another test may have left a file behind.
        File.Delete(DataPaths.SettingsFile);
        var defaults = UserSettings.Load();
        Assert.Equal(("Information", null, 0), (defaults.LogLevel, defaults.Theme, defaults.ThemeVersion));

        new UserSettings { LogLevel = "Debug", Theme = "Light", ThemeVersion = 2, UpdateChannel = "Nightly" }.Save();
        var loaded = UserSettings.Load();
        Assert.Equal(("Debug", "Light", 2, "Nightly"), (loaded.LogLevel, loaded.Theme, loaded.ThemeVersion, loaded.UpdateChannel));

        // A broken file loads as defaults instead of throwing.
        File.WriteAllText(DataPaths.SettingsFile, "{ oops");
        Assert.Equal("Information", UserSettings.Load().LogLevel);
    }

    [Fact]
    public void MigrateTheme_RewritesOldFilesOnce()
    {
        File.WriteAllText(DataPaths.SettingsFile, """{"theme":"system"}""");
        var settings = UserSettings.Load();
        // A file without themeVersion holding "system" migrates to a null theme and version 2, and
        // the result is saved at once.
        settings.MigrateTheme();

        Assert.Equal((null, 2), (settings.Theme, settings.ThemeVersion));
        using (var saved = JsonDocument.Parse(File.ReadAllText(DataPaths.SettingsFile)))
        {
            Assert.Equal(2, saved.RootElement.GetProperty("themeVersion").GetInt32());
        }

        File.WriteAllText(DataPaths.SettingsFile, """{"theme":"dark"}""");
        var dark = UserSettings.Load();
        dark.MigrateTheme();
        // The old lowercase "dark" becomes "Dark".
        Assert.Equal("Dark", dark.Theme);

        // Already migrated: left exactly as written.
        var current = new UserSettings { Theme = "weird", ThemeVersion = 2 };
        current.MigrateTheme();
        Assert.Equal("weird", current.Theme);
    }

    [AvaloniaFact]
    public void CycleTheme_GoesSystemLightDarkAndAppliesTheVariant()
    {
        // A new UserSettings starts with a null theme, so the cycle runs null → Light → Dark →
        // null, the last shown as "System".
        var vm = TestData.NewViewModel();

        vm.CycleThemeCommand.Execute(null);
        Assert.Equal(("Light", ThemeVariant.Light), (vm.Settings.Theme, Application.Current!.RequestedThemeVariant));

        vm.CycleThemeCommand.Execute(null);
        Assert.Equal(("Dark", ThemeVariant.Dark), (vm.Settings.Theme, Application.Current.RequestedThemeVariant));
        // Each step is saved, so a fresh Load sees it.
        Assert.Equal("Dark", UserSettings.Load().Theme);

        vm.CycleThemeCommand.Execute(null);
        Assert.Equal((null, ThemeVariant.Default), (vm.Settings.Theme, Application.Current.RequestedThemeVariant));
        Assert.Equal("System", vm.ThemeMode);
    }

    // On the UI thread, where the log sink appends to the buffer at once.
    [AvaloniaFact]
    public void Logging_WritesFilesTheLogsPageFiltersAndTheBufferStaysBounded()
    {
        // Debug level, so the Log.Debug flood below reaches the buffer.
        Logging.Initialize("Debug");
        try
        {
            // A unique mark picks out this run's events from anything already logged.
            var mark = Guid.NewGuid().ToString("N");
            Log.Information("inf-" + mark);
            Log.Warning("wrn-" + mark);
            Log.ForContext("SourceContext", "Zdroj").Error("err-" + mark);

            var file = Logging.Files()[0];
            // The last two lines are the warning and the error, and the information line comes
            // before them.
            var tail = Logging.Tail(file.FullName, 2).Split(Environment.NewLine);
            Assert.Equal(2, tail.Length);
            Assert.EndsWith("wrn-" + mark, tail[0]);
            // The SourceContext is written before the message as "Zdroj: ".
            Assert.EndsWith("Zdroj: err-" + mark, tail[1]);

            var logs = new LogsViewModel { MinLevel = "Warning" };
            // A deferred query, so each assertion below re-reads Entries after the filter changes.
            var ours = logs.Entries.Where(e => e.Message.EndsWith(mark)).Select(e => e.Message);
            Assert.Equal(["wrn-" + mark, "err-" + mark], ours);

            // "zdroj" appears in no message, so the match comes from the source context and
            // ignores case.
            logs.FilterText = "zdroj";
            Assert.Equal(["err-" + mark], ours);

            logs.ClearCommand.Execute(null);
            Assert.Empty(logs.Entries);

            // 2001 events (n0 to n2000) against a buffer of 2000, so n0 is dropped and n1 is the
            // oldest left.
            for (var i = 0; i <= 2000; i++)
            {
                Log.Debug("n" + i);
            }

            Assert.Equal(2000, Logging.Buffer.Count);
            Assert.Equal(("n1", LogEventLevel.Debug), (Logging.Buffer[0].Message, Logging.Buffer[0].Level));
        }
        finally
        {
            Logging.Shutdown();
        }
    }
}
