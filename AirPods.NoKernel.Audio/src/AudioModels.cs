using AirPods.NoKernel.Core;

namespace AirPods.NoKernel.Audio;

/// <summary>How the earbuds' stereo link looks in one scan.</summary>
public enum AudioLinkState
{
    Unknown,
    Healthy,
    NoAirPodsStereoEndpoint,
    WrongOutput,
    ConnectedButSilent,
    DriverReadyAudioDead,
    Degraded
}

/// <summary>What started a link recovery.</summary>
public enum AudioLinkRecoveryTrigger
{
    Connect,
    NearbyReturn,
    ManualRepair
}

/// <summary>One classification input: the endpoint snapshot plus the flags read beside it.</summary>
public sealed record AudioLinkRecoveryProbe(
    AudioEndpointSnapshot? Audio,
    bool BleNearby,
    bool DriverBridgeReady,
    bool DriverModeActive,
    DateTimeOffset LastOutputChangeUtc,
    bool ReconnectSuppressed,
    bool RecentReleaseSuppression,
    DateTimeOffset NowUtc);

/// <summary>Windows endpoint states (DEVICE_STATE_*), as the identities carry them.</summary>
public static class EndpointState
{
    public const int Active = 1;
    public const int Disabled = 2;
    public const int NotPresent = 4;
    public const int Unplugged = 8;
}

/// <summary>The earbuds' use of the hands-free profile and microphone, read from one snapshot.</summary>
public sealed record AirPodsRouting(bool HandsFreeActive, bool MicOrCallActive)
{
    /// <summary>
    /// Hands-free is active when the default output is the earbuds' hands-free endpoint; the
    /// microphone counts while the snapshot reports hands-free input.
    /// </summary>
    public static AirPodsRouting From(AudioEndpointSnapshot audio) => new(
        audio.AirPodsOutputCandidates.Any(endpoint => endpoint.IsDefault
            && endpoint.State == EndpointState.Active
            && AudioDeviceIdentityResolver.IsHandsFreeEndpoint(endpoint)),
        audio.HandsFreeInputDetected);
}

public enum AudioSessionActivityState
{
    Inactive,
    Active,
    Expired
}

/// <summary>An app's icon; generic icons lose to a real one when sessions are merged.</summary>
public sealed record AudioAppIcon(string Path, bool IsGeneric);

/// <summary>One audio session as the monitor sees it; Volume is 0..1.</summary>
public sealed record MonitoredAudioSession(
    string SessionId,
    string AppKey,
    string DisplayName,
    AudioAppIcon Icon,
    AudioSessionActivityState State,
    float Volume,
    bool Muted,
    string EndpointId,
    DateTimeOffset LastActiveAtUtc);

/// <summary>All of one app's sessions merged; the mixed flags tell that its sessions disagree.</summary>
public sealed record AudioAppSnapshot(
    string AppKey,
    string DisplayName,
    AudioAppIcon Icon,
    AudioSessionActivityState State,
    int VolumePercent,
    bool Muted,
    bool MixedVolume,
    bool MixedMute,
    string EndpointId,
    IReadOnlyList<string> SessionIds,
    DateTimeOffset LastActiveAtUtc);

public sealed class AudioAppSnapshotsChangedEventArgs(IReadOnlyList<AudioAppSnapshot> snapshots) : EventArgs
{
    public IReadOnlyList<AudioAppSnapshot> Snapshots { get; } = snapshots;
}

public interface IAudioDeviceIdentityResolver
{
    Task<AudioEndpointIdentityReport> ResolveAsync(NoKernelSettings settings, bool includeDisabled, CancellationToken cancellationToken = default);
}

public enum AudioEffectsInstallState
{
    NotInstalled,
    Ready,
    UpdateRequired,
    Broken,
    RestartRequired
}

public enum AudioEffectsSetupAction
{
    Install,
    Repair,
    Remove
}

public enum AudioEffectsSetupOutcome
{
    AlreadyReady,
    Installed,
    Repaired,
    Removed,
    RestartRequired,
    AttachedGraphPending,
    Declined,
    Failed
}

/// <summary>AfterSetup follows an elevated setup run; Passive finishes one left pending.</summary>
public enum AudioEffectsActivationMode
{
    AfterSetup,
    Passive
}

public sealed record AudioEffectsSetupInspection(AudioEffectsInstallState State, string EndpointId, string Message)
{
    public bool RequiresProtectedAudioOptIn { get; init; }
    public string InstalledComponentVersion { get; init; } = "";
    public bool ProtectedAudioOwnedByEvnoTix { get; init; }
    public IReadOnlyList<string> AttachedEndpointIds { get; init; } = [];

    /// <summary>Setup can run for a missing, outdated or broken install; Ready and a pending restart need none.</summary>
    public bool CanInstall => State is AudioEffectsInstallState.NotInstalled
        or AudioEffectsInstallState.UpdateRequired
        or AudioEffectsInstallState.Broken;
}

public sealed record AudioEffectsSetupResult(
    AudioEffectsSetupOutcome Outcome,
    AudioEffectsInstallState State,
    string EndpointId,
    string Message);

public sealed record AudioEffectsInstalledStateInspection(AudioEffectsInstallState State, string Message);

public readonly record struct AudioEffectsGraphActivationResult(bool Ok, string Method, string Message);

public sealed record AudioEffectsGraphResetResult(bool Ok, string Method);

public interface IAudioEffectsSetupService
{
    Task<AudioEffectsSetupInspection> InspectAsync(string endpointId, CancellationToken cancellationToken = default);
    Task<AudioEffectsSetupResult> EnsureInstalledAsync(string endpointId, CancellationToken cancellationToken = default);
    Task<AudioEffectsSetupResult> RepairAsync(string endpointId, CancellationToken cancellationToken = default);
    Task<AudioEffectsSetupResult> RemoveAsync(string endpointId, CancellationToken cancellationToken = default);
    Task<AudioEffectsSetupResult> ResumePendingActivationAsync(string endpointId, CancellationToken cancellationToken = default);
}

/// <summary>Runs the elevated setup step; FailureMessage explains the last Failed outcome.</summary>
public interface IAudioEffectsSetupElevator
{
    string? FailureMessage { get; }
    Task<AudioEffectsSetupOutcome> ExecuteAsync(AudioEffectsSetupAction action, string endpointId, CancellationToken cancellationToken = default);
}

public interface IAudioEffectsGraphActivation
{
    Task<AudioEffectsGraphActivationResult> ActivateAsync(string endpointId, AudioEffectsActivationMode mode, CancellationToken cancellationToken = default);
}

public interface IAudioEffectsEndpointInspector
{
    AudioEffectsEndpointAssociation InspectAssociation(string endpointId);
}

public interface IAudioEffectsGraphReset
{
    AudioEffectsGraphResetResult Reset(string endpointId);
}

public interface IAudioEffectsInstalledStateInspector
{
    Task<AudioEffectsInstalledStateInspection> InspectAsync(
        AudioEffectsEndpointAssociation association,
        VerifiedSoundEnhancementsPayload payload,
        CancellationToken cancellationToken = default);
}

/// <summary>The equalizer on one bound output: status, binding, profiles, override and bypass.</summary>
public interface IAudioEffectsClient
{
    Task<AudioEffectsStatusResult> GetStatusAsync(string? endpointId, CancellationToken cancellationToken = default);
    Task<AudioEffectsStatusResult> BindEndpointAsync(string endpointId, CancellationToken cancellationToken = default);
    Task<AudioEffectsStatusResult> ApplyProfileAsync(string endpointId, KtapConfiguration configuration, bool volatileOverride, CancellationToken cancellationToken = default);
    Task<AudioEffectsStatusResult> ClearOverrideAsync(string endpointId, CancellationToken cancellationToken = default);
    Task<AudioEffectsStatusResult> SetBypassAsync(string endpointId, bool bypass, CancellationToken cancellationToken = default);
}
