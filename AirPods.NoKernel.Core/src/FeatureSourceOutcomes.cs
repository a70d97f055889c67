namespace AirPods.NoKernel.Core;

/// <summary>User-visible labels for the source of a feature reading.</summary>
public static class FeatureSourceLabels
{
    /// <summary>
    /// Warning text shown while the AAP session is not ready yet.
    /// </summary>
    public const string AapSessionNotReadyWarning = "AirPods controls are getting ready.";

    /// <summary>
    /// Any FeatureSource value without its own case, including values added later, shows as
    /// Unavailable.
    /// </summary>
    public static string Describe(FeatureSource source) => source switch
    {
        FeatureSource.NoKernel => "Source: NoKernel",
        FeatureSource.AdvancedDriver => "Source: Advanced driver",
        FeatureSource.Fallback => "Source: Fallback",
        _ => "Source: Unavailable",
    };
}

/// <summary>Result of a noise-mode solve: mode, source, and a user-facing status string.</summary>
public sealed record NoiseModeOutcome(
    bool Ok,
    BridgeNoiseMode Mode,
    FeatureSource Source,
    string StatusMessage,
    string? ErrorKind);

/// <summary>Result of a conversation-awareness solve.</summary>
public sealed record ConversationOutcome(
    bool Ok,
    bool Enabled,
    FeatureSource Source,
    string StatusMessage,
    string? ErrorKind);

/// <summary>Battery reading with its source.</summary>
public sealed record BatterySourceOutcome(
    BatterySnapshot Battery,
    FeatureSource Source,
    bool FromDriver,
    string StatusMessage);

/// <summary>Wear reading with its source.</summary>
public sealed record WearSourceOutcome(
    BridgeWearState State,
    FeatureSource Source,
    bool FromDriver,
    bool ReliableWearSignal,
    string StatusMessage);
