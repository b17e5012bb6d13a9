// Stand-in for the TomLabs.AutoUpdate package, which no registry here serves: the options the app
// passes in. Installing needs the Windows installer host, which is not rebuilt, so ExitApplication,
// RelaunchArguments and PublicKeyPem are only kept.
namespace TomLabs.AutoUpdate;

/// <summary>The release channel whose manifest is followed.</summary>
public enum UpdateChannel
{
    Stable,
    Nightly,
}

/// <summary>Where the updater stands.</summary>
public enum UpdateState
{
    Disabled,
    Idle,
    Checking,
    UpToDate,
    UpdateAvailable,
    Failed,
}

/// <summary>Gives the manifest address of each channel.</summary>
public sealed class ManifestSource(Func<UpdateChannel, Uri> resolve)
{
    /// <summary>The manifest Uri for the channel; may throw when the feed setting is bad.</summary>
    public Uri Resolve(UpdateChannel channel) => resolve(channel);
}

/// <summary>What the app tells the updater; the stand-in has no use for the app name.</summary>
public sealed class UpdateOptions
{
    public UpdateOptions(string appName, ManifestSource manifest) => Manifest = manifest;

    public ManifestSource Manifest { get; }

    /// <summary>The saved channel; null means Stable.</summary>
    public UpdateChannel? Channel { get; init; }

    /// <summary>Called when the user picks another channel, so the app can save it.</summary>
    public Action<UpdateChannel>? ChannelChanged { get; init; }

    public Action? ExitApplication { get; init; }

    public string? RelaunchArguments { get; init; }

    public string? PublicKeyPem { get; init; }

    public Action<string>? Log { get; init; }
}

/// <summary>The running build.</summary>
public sealed record BuildInfo(string Version);
