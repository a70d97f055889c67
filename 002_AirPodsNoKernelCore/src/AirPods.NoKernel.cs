using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;

namespace AirPods.NoKernel.Core;

public enum NoKernelCapability
{
    NoiseControl,
    ConversationAwareness,
    ExactBattery,
    ExactWearDetection,
    ExactCaseState,
    ButtonEvents,
    ButtonRemapping,
    MicrophoneMode,
    PressSpeed,
    ToneVolume,
    FirmwareInfo,
    SpatialStatus,
    CodecControl
}

public static class NoKernelVersion
{
    /// <summary>
    /// The product version is held as a plain string constant, so it must be parsed before any
    /// numeric comparison.
    /// </summary>
    public const string Version = "1.2.0";
}

public enum NoiseControlLockReason
{
    /// <summary>
    /// None means no lock reason applies; each other member names one reason noise control is
    /// locked.
    /// </summary>
    None,
    NotSelected,
    Unsupported,
    DriverDisabled,
    SetupRequired,
    BridgeMissing,
    Checking,
    Disconnected,
    WarmingUp
}

public enum NoiseControlPhase
{
    /// <summary>
    /// Restore is kept apart from UserRequest so that reapplying a saved mode can be handled
    /// differently from a fresh user choice.
    /// </summary>
    UserRequest,
    Restore
}

public enum NotificationVoicePreference
{
    /// <summary>
    /// Explicit values keep the numbers stable; Default is -1 so it stays apart from the two
    /// concrete voices, which start at 0.
    /// </summary>
    Default = -1,
    Male = 0,
    Female = 1
}

public enum RangeRecoverySignal
{
    AudioActive,
    Recoverable,
    Away
}

/// <summary>
/// These states follow one pause-and-resume cycle. Blocked, Cooldown and UserOverride are states
/// the cycle can sit in apart from the plain pause-and-resume path.
/// </summary>
public enum SmartPauseCycleState
{
    Idle,
    CandidatePausePending,
    PausedByApp,
    ResumePending,
    ResumeCompleted,
    Cooldown,
    Blocked,
    UserOverride
}

public enum SmartPauseSignal
{
    Removed,
    Returned,
    UserMediaChanged
}

public enum SoundProfileSource
{
    FlatFallback,
    DeviceDefault,
    Manual,
    ForegroundApp,
    ActiveAudioApp
}

public enum PopupDeviceVisualFamily
{
    AppleEarbuds,
    AppleOverEar,
    BeatsEarbuds,
    BeatsOverEar,
    GenericHeadphones,
    GenericAudioOutput
}

public enum PhoneAudioRowState
{
    NotConfigured,
    Off,
    Starting,
    Waiting,
    Playing,
    Stopping,
    Error
}

public static class ProductPresentation
{
    /// <summary>
    /// This is the name shown to users; it is kept separate from the namespace and type names,
    /// which keep their own wording.
    /// </summary>
    public const string DisplayName = "EvnoTix";
}

internal enum TrayIconVisualState
{
    Checking,
    Disconnected,
    Connected
}

internal enum SettingsSearchItemKind
{
    Category,
    Setting,
    Action,
    ReadOnly
}

internal enum ResponsiveLayoutMode
{
    Expanded,
    Compact
}

public enum WearObservationSource
{
    Unknown,
    Bridge,
    Bluetooth
}

public enum WearPairState
{
    Unknown,
    NoneInEar,
    OneInEar,
    BothInEar
}

public enum PairingRecoveryPhase
{
    Ready,
    RemovingPairing,
    WaitingForPairingMode,
    Connecting,
    PairedNoAudio,
    AlreadyConnected,
    NeedsWindowsSettings
}

public enum PairingRecoveryPrimaryAction
{
    None,
    PairAgain,
    OpenBluetoothSettings,
    Close
}

public enum PairingRecoveryStepState
{
    Pending,
    Active,
    Done
}

public enum PairingRecoveryTone
{
    Neutral,
    Progress,
    Positive,
    Caution,
    Problem
}
