namespace AirPods.NoKernel.Core;

/// <summary>How free-hand EQ/Peace changes reach the speaker — not the same as Windows profile storage.</summary>
public enum AudioEffectsApplyState
{
    /// <summary>Preferences are written but nothing is running: the shim is missing, or no pairing is selected.</summary>
    SavedOnly = 0,

    /// <summary>The user suppressed EvnoTix for a short, explicit window.</summary>
    Suspended = 1,

    /// <summary>The shim is idle, reserved for the currently selected pairing, and holding no sample path.</summary>
    ReservedNotActive = 2,

    /// <summary>WASAPI process loopback, the single stereo filter graph, and the shared-mode render stream are running.</summary>
    Active = 3,

    /// <summary>The selected pairing is connected but is not eligible for delivery, for example HFP/call mode.</summary>
    NotRoutable = 4,

    /// <summary>The graph exists but cannot currently move or validate samples.</summary>
    Error = 5,
}

/// <summary>
/// Snapshot for UI: install state, selected pairing, and effective delivery state.
/// </summary>
public sealed record AudioEffectsStatusResult(
    AudioEffectsApplyState State,
    bool Installed,
    bool EndpointBound,
    bool EffectsEnabled,
    string EndpointId,
    string Message,
    ulong ConfigRevision,
    DateTimeOffset? OverrideExpiresAtUtc)
{
    /// <summary>
    /// Default snapshot when the shim is absent: nothing is bound, effects are off, and the
    /// revision starts at zero with no override expiry. Callers get the same shared instance every
    /// time.
    /// </summary>
    public static AudioEffectsStatusResult NotInstalled { get; } = new(
        AudioEffectsApplyState.SavedOnly,
        false,
        false,
        false,
        "",
        "Install Sound Enhancements to apply equalizer settings system-wide.",
        0UL,
        null);
}
