// Stand-in for the TomLabs.AutoUpdate package, which no registry here serves: it checks the channel
// manifest and reports whether a newer version exists. It does not download or install anything.
using System.Reflection;
using System.Text.Json;

namespace TomLabs.AutoUpdate;

/// <summary>
/// The background updater: fetches the channel's JSON manifest ({"version": "1.2.3", ...}) and
/// compares its version with the running build.
/// </summary>
public sealed class Updater
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    private readonly UpdateOptions _options;
    private UpdateChannel _channel;
    private UpdateState _state = UpdateState.Idle;
    private int _generation;
    private bool _healthy;

    private Updater(UpdateOptions options)
    {
        _options = options;
        _channel = options.Channel ?? UpdateChannel.Stable;
    }

    public static Updater? Current { get; private set; }

    /// <summary>Raised, on any thread, whenever State or Channel changes.</summary>
    public event EventHandler? StateChanged;

    public UpdateState State
    {
        get => _state;
        private set
        {
            if (_state != value)
            {
                _state = value;
                StateChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>Why the updater is Disabled, e.g. a bad feed address.</summary>
    public string? DisabledReason { get; private set; }

    /// <summary>Setting another channel reports it to the app and checks that channel.</summary>
    public UpdateChannel Channel
    {
        get => _channel;
        set
        {
            if (_channel == value)
            {
                return;
            }

            _channel = value;
            _options.ChannelChanged?.Invoke(value);
            StateChanged?.Invoke(this, EventArgs.Empty);
            _ = CheckAsync();
        }
    }

    /// <summary>When the manifest was last read successfully.</summary>
    public DateTimeOffset? LastCheck { get; private set; }

    public BuildInfo Build { get; } = new(RunningVersion());

    /// <summary>Creates the process-wide updater and starts a first check without waiting for it.</summary>
    public static Updater Start(UpdateOptions options)
    {
        var updater = new Updater(options);
        Current = updater;
        _ = updater.CheckAsync();
        return updater;
    }

    /// <summary>Reads the current channel's manifest; never throws, the outcome is in State.</summary>
    public async Task CheckAsync()
    {
        var channel = Channel;
        // A later check (e.g. after a channel switch) makes this one's result stale.
        var generation = Interlocked.Increment(ref _generation);
        Uri uri;
        try
        {
            uri = _options.Manifest.Resolve(channel);
        }
        catch (Exception ex)
        {
            DisabledReason = ex.Message;
            State = UpdateState.Disabled;
            Log($"Updates disabled: {ex.Message}");
            return;
        }

        State = UpdateState.Checking;
        try
        {
            using var response = await Http.GetAsync(uri);
            response.EnsureSuccessStatusCode();
            await using var stream = await response.Content.ReadAsStreamAsync();
            using var manifest = await JsonDocument.ParseAsync(stream);
            var latestText = manifest.RootElement.GetProperty("version").GetString()
                ?? throw new FormatException("manifest version is null");
            var latest = ParseVersion(latestText);
            var current = ParseVersion(Build.Version);
            if (generation != _generation)
            {
                return;
            }

            LastCheck = DateTimeOffset.Now;
            if (latest > current)
            {
                Log($"Update {latestText} available on {channel.ToString().ToLowerInvariant()}");
                State = UpdateState.UpdateAvailable;
            }
            else
            {
                Log($"Up to date ({Build.Version}) on {channel.ToString().ToLowerInvariant()}");
                State = UpdateState.UpToDate;
            }
        }
        catch (Exception ex)
        {
            if (generation != _generation)
            {
                return;
            }

            Log($"Update check on {channel.ToString().ToLowerInvariant()} failed ({uri}): {ex.Message}");
            State = UpdateState.Failed;
        }
    }

    /// <summary>Records that this build started fine (a real updater would stop any rollback).</summary>
    public void MarkHealthy()
    {
        if (_healthy)
        {
            return;
        }

        _healthy = true;
        Log($"Build {Build.Version} marked healthy");
    }

    private void Log(string message) => _options.Log?.Invoke(message);

    private static string RunningVersion()
    {
        var assembly = Assembly.GetEntryAssembly();
        var informational = assembly?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrEmpty(informational))
        {
            // "+<commit>" is build metadata, not part of the version.
            return informational.Split('+')[0];
        }

        return assembly?.GetName().Version?.ToString(3) ?? "0.0.0";
    }

    /// <summary>System.Version of the numeric part; a "-nightly.N" style suffix is left out.</summary>
    private static Version ParseVersion(string text)
    {
        var v = Version.Parse(text.Split('-', '+')[0]);
        // Missing parts count as 0, so "1.2.3" equals "1.2.3.0" (System.Version would rank it lower).
        return new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
    }
}
