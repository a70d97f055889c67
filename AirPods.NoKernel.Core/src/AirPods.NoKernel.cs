/*
 * Declares the core library's shared vocabulary: enums for device capabilities, lock reasons,
 * connection, driver-setup, pairing-recovery, wear and UI states, plus two static classes that
 * each hold one const string. None of these types carries behaviour; they are only names and
 * numbers that other code switches on or stores. Many enums put an Unknown, None, Idle or Inactive
 * member first, at value 0, so a field of that type that is never assigned reads as that member.
 * KtapFlags is the one bit-flag type, and EvnoTixSupportLevel is the one enum whose names share
 * values.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;

namespace AirPods.NoKernel.Core;

/// <summary>
/// Members take implicit values 0 to 12 in declared order, and there is no None member, so
/// default(NoKernelCapability) is NoiseControl; if these values are stored or sent as numbers,
/// adding a member anywhere but the end renumbers the ones after it.
/// </summary>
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

/// <summary>
/// Because Version is a const, its value is copied into each referencing assembly when that
/// assembly is built, so those assemblies only see a changed version after they are rebuilt.
/// </summary>
public static class NoKernelVersion
{
    /// <summary>
    /// The product version is held as a plain string constant, so it must be parsed before any
    /// numeric comparison.
    /// </summary>
    public const string Version = "1.2.0";
}

/// <summary>
/// None is 0, so a field of this type that is never assigned already reads as no lock reason.
/// </summary>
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
    WarmingUp,
    UnsupportedByExposure,
    NoiseControlDisabled,
    FirmwareTooOld,
    DriverNotReady,
    NoReadyBridge
}

/// <summary>
/// UserRequest is 0, so an unassigned phase is treated as a fresh user choice rather than a
/// restore.
/// </summary>
public enum NoiseControlPhase
{
    /// <summary>
    /// Restore is kept apart from UserRequest so that reapplying a saved mode can be handled
    /// differently from a fresh user choice.
    /// </summary>
    UserRequest,
    Restore
}

/// <summary>
/// default(NotificationVoicePreference) is 0, which is Male rather than Default, so a field that
/// should start at Default has to be set to it explicitly to hold -1.
/// </summary>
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

/// <summary>
/// As with the version string, DisplayName is a const, so a change reaches other assemblies only
/// when they are rebuilt.
/// </summary>
public static class ProductPresentation
{
    /// <summary>
    /// This is the name shown to users; it is kept separate from the namespace and type names,
    /// which keep their own wording.
    /// </summary>
    public const string DisplayName = "EvnoTix";
}

/// <summary>
/// Internal, so this enum and the two after it can be used only inside this assembly, unlike the
/// public enums around them.
/// </summary>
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

/// <summary>
/// Unknown is 0, so an observation whose source was never set reads as Unknown rather than as
/// Bridge or Bluetooth.
/// </summary>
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

/// <summary>
/// Ready is 0, so an unassigned recovery phase reads as Ready rather than as any step in progress.
/// </summary>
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

/// <summary>
/// Hold is 0 and therefore the default step when none has been assigned.
/// </summary>
public enum AapRecoveryStep
{
    Hold,
    Wake,
    RestartBridge,
    CoolDown
}

public enum AdvancedDriverElevatedReason
{
    None,
    TestModeOff,
    DriverNotInstalled,
    CertificateNotTrusted,
    RebootRequired
}

public enum AdvancedDriverSetupState
{
    NoKernelOnly,
    DriverPackageMissing,
    DriverBridgeMissing,
    RestartRequired,
    TestModeUnknown,
    TestModeOff,
    DriverUnsigned,
    CertificateNotTrusted,
    DriverSigned,
    DriverNotInstalled,
    DriverInstalled,
    DriverLoaded,
    DriverBridgeStopped,
    DriverBridgeStarting,
    DriverBridgeRunning,
    AirPodsOutputRequired,
    AapWarmingUp,
    AapReady,
    Ready,
    FallbackActive,
    Failed
}

/// <summary>
/// Unknown is 0, so a connection state that was never set is distinct from every observed state.
/// </summary>
public enum AirPodsConnectionState
{
    Unknown,
    PairedOffline,
    LikelyConnectedToOtherDevice,
    NontargetDevicePresent,
    AirDevicesConnectedOutputNotActive,
    NoCoreAudioEndpoint,
    AudioEndpointInactive,
    AudioTransportClosed,
    SpatialEndpointPresentNoStereo,
    StereoEndpointPresentInactive,
    StereoEndpointActiveNotDefault,
    StereoOutputActive,
    BluetoothConnectedOutputActive,
    ReconnectInProgress,
    Stale,
    StaleWindowsBluetoothState
}

public enum AudienceMode
{
    Unspecified,
    Listener,
    Competitive,
    Cinema,
    Studio
}

public enum AudioHandoffUiResolution
{
    Pending,
    Connected,
    TimedOut
}

public enum BridgeCaseState
{
    Unknown,
    Open,
    Closed
}

public enum BridgeNoiseMode
{
    Unknown,
    Off,
    NoiseCancellation,
    Transparency,
    Adaptive
}

public enum BridgeWearState
{
    Unknown,
    AllNotInEar,
    OneInEar,
    BothInEar,
    InEar
}

/// <summary>
/// Unknown is 0, so a capability that has not been evaluated reads as Unknown, not as Available or
/// Blocked.
/// </summary>
public enum CapabilityState
{
    Unknown,
    Available,
    AvailableViaDriver,
    AvailableViaFallback,
    DriverDetectedButCommandUnavailable,
    UnsupportedByDevice,
    DriverMissing,
    Blocked
}

public enum ConnectFailureGuidanceKind
{
    None,
    BusyElsewhere,
    AudioNotHandedOver
}

/// <summary>
/// Start is 0, so an unassigned outcome reads as Start rather than Ignore; code that wants a
/// do-nothing default must set Ignore explicitly.
/// </summary>
public enum ConnectionClickOutcome
{
    Start,
    Ignore,
    Cancel,
    TakeOver
}

public enum ConnectionOperationAction
{
    ConnectToThisPc,
    Reconnect,
    SwitchOutput,
    RepairAudio,
    ReleaseToIphone,
    StartDriverBridge,
    StopDriverBridge,
    RefreshDriverStatus,
    RunConnectionDoctor
}

/// <summary>
/// Idle is 0 and is the state any unassigned operation field holds.
/// </summary>
public enum ConnectionOperationState
{
    Idle,
    Connecting,
    Reconnecting,
    SwitchingOutput,
    RepairingAudio,
    Releasing,
    StartingDriverBridge,
    WaitingForAirPods,
    Cancelling,
    Canceled,
    Success,
    Failed,
    TimedOut
}

public enum ConnectionQualityState
{
    Unknown,
    Healthy,
    Suspected
}

public enum DeviceArtworkKey
{
    GenericHeadphones,
    GenericEarbuds,
    AirPods,
    AirPodsPro,
    AirPodsMax,
    BeatsEarbuds,
    BeatsOverEar,
    BoseEarbuds,
    BoseOverEar,
    GalaxyBuds,
    PixelBuds,
    SonyEarbuds,
    SonyOverEar
}

public enum DeviceAudioState
{
    Unknown,
    Unavailable,
    Inactive,
    ConnectedNoAudio,
    ActiveOtherOutput,
    ActiveCurrentOutput
}

public enum DeviceBatteryLayout
{
    Unknown,
    LeftRightCase,
    LeftRightOnly,
    SingleHeadphones
}

public enum DeviceBatteryTone
{
    Normal,
    Low,
    Critical
}

public enum DeviceBatteryUiState
{
    Unknown,
    FreshValue,
    StaleValue,
    MixedValue
}

public enum DeviceDriverUiState
{
    Unavailable,
    Disabled,
    SetupRequired,
    Starting,
    Recovering,
    Ready
}

public enum DeviceFamily
{
    Generic,
    AirPods,
    AirPodsPro,
    AirPodsMax,
    Beats,
    Bose,
    Google,
    Samsung,
    Sony
}

public enum DevicePrimaryAction
{
    SelectDevice,
    Connect,
    Disconnect,
    RepairAudio,
    Cancel,
    Wait
}

public enum DeviceProfileAction
{
    None,
    SwitchAudio,
    Disconnect
}

public enum DeviceProfileStatusKind
{
    Neutral,
    Positive,
    Caution
}

public enum DeviceRowAction
{
    None,
    Connect,
    Disconnect,
    SwitchAudio,
    RepairAudio,
    TryAgain,
    SetAsCurrent,
    ChoosePhone,
    StartListening,
    StopListening
}

public enum DeviceRowKind
{
    Headphones,
    PhoneAudio
}

public enum DeviceRowMenuCommand
{
    Rename,
    ChangeImage,
    ResetImage,
    DeviceDetails,
    OpenBluetoothSettings,
    RemoveDevice,
    ChangePhone,
    PhoneDetails,
    RemovePhone
}

public enum DeviceRowTone
{
    Neutral,
    Nearby,
    Working,
    Connected,
    Warning,
    Error
}

public enum DevicesPageIssueAction
{
    TryAgain,
    SwitchAudio,
    OpenSoundSettings,
    OpenBluetoothSettings,
    UsePcMicrophone,
    TurnOffAirPodsMicrophone
}

/// <summary>
/// Inactive is 0, so an unassigned phase means the automatic bridge flow is not running.
/// </summary>
public enum DriverBridgeAutoPhase
{
    Inactive,
    DriverPackageNotInstalled,
    DriverBridgeStarting,
    AirPodsOutputNotActive,
    SwitchingToAirPodsStereo,
    WarmingUpAapSession,
    AapSessionReady,
    DriverUnavailable,
    FallbackActive
}

public enum DriverBridgeConnectionState
{
    NotInstalled,
    InstalledNotRunning,
    IncompatibleVersion,
    DeviceUnsupported,
    Connected
}

/// <summary>
/// Unknown is 0 here and in the trust-state enum below, so an unchecked signature or certificate
/// never reads as Valid or Trusted by default.
/// </summary>
public enum DriverCatalogSignatureState
{
    Unknown,
    NotSigned,
    Invalid,
    Valid
}

public enum DriverCertificateTrustState
{
    Unknown,
    NotTrusted,
    Invalid,
    Trusted
}

public enum EarbudWearState
{
    Unknown,
    InEar,
    OutOfEar
}

public enum EqFilterType
{
    Peaking,
    LowShelf,
    HighShelf,
    HighPass,
    LowPass
}

public enum EqualizerMode
{
    /// <summary>
    /// Parametric is the only named member and has value 0, so default(EqualizerMode) is
    /// Parametric.
    /// </summary>
    Parametric
}

/// <summary>
/// The catalogue assigns Available and StandardWindows; device profiles read Available as
/// Controlled, and the feature presentation reads it as MachineReportedExperimental and
/// StandardWindows as Implemented, so those names share one value.
/// </summary>
public enum EvnoTixSupportLevel
{
    NotImplemented,
    Read,
    Available,
    /// <summary>
    /// Controlled and MachineReportedExperimental are declared as aliases of Available, so all
    /// three equal 2 and compare equal; Enum.ToString on that value may return any one of the three
    /// names, so code must not rely on the string it gets back.
    /// </summary>
    Controlled = Available,
    MachineReportedExperimental = Available,
    /// <summary>
    /// An implicit member after an alias counts on from the alias's value, so CurrentOnly is 3,
    /// Experimental is 4 and Implemented is 5.
    /// </summary>
    CurrentOnly,
    Experimental,
    Implemented,
    /// <summary>
    /// StandardWindows is an alias of Implemented and equals 5, so the two cannot be told apart at
    /// run time.
    /// </summary>
    StandardWindows = Implemented
}

public enum FeatureKnowledge
{
    Unknown,
    Supported,
    Unsupported
}

/// <summary>
/// Unavailable is 0, so a feature whose source was never set reads as unavailable.
/// </summary>
public enum FeatureSource
{
    Unavailable,
    NoKernel,
    AdvancedDriver,
    Fallback
}

public enum FeatureStatus
{
    Working,
    Partial,
    Experimental,
    NeedsTesting,
    NotAvailableWithoutDriver
}

public enum FirstRunStep
{
    Discover,
    Success
}

public enum HeadphoneFeature
{
    StandardAudio,
    MediaControls,
    Microphone,
    Battery,
    LeftRightBattery,
    CaseBattery,
    WearDetection,
    NoiseCancellation,
    Transparency,
    AdaptiveAudio,
    ConversationAwareness,
    Multipoint
}

public enum HeadphoneFeaturePresentationKind
{
    Unknown,
    Available,
    SupportedByHeadphones,
    NotAvailable
}

public enum HeadphonesActionKind
{
    Connect,
    AdoptIncomingConnection,
    SwitchOutputAway,
    VerifyDisconnected,
    BlockAutoReconnect,
    SetReleaseSuppression,
    RunAudioRecovery,
    ShowRepairAudio,
    StartDriverBridgeWake,
    StopDriverBridgeWake
}

public enum HeadphonesEventKind
{
    AppLaunch,
    BleNearby,
    UserConnect,
    UserRelease,
    OutputChanged,
    AudioStale,
    DriverStateChanged
}

public enum HeadphonesRecoveryResultState
{
    None
}

public enum HeadphonesUiState
{
    Released,
    PreparingAirPods,
    WarmingUpDriver,
    Connected,
    RepairAudio,
    FallbackMode
}

public enum HeadphonesUserIntent
{
    None
}

public enum MicrophoneRoutingAction
{
    None,
    RouteToPcMicrophone
}

/// <summary>
/// Bit values are the KTAP wire flags: version 1 payloads use the low five bits.
/// </summary>
[Flags]
public enum KtapFlags : uint
{
    /// <summary>
    /// Each member is a single bit, so values combine with |: EqualizerEnabled | LimiterEnabled is
    /// 3, and all ten flags together are 1023. With uint as the underlying type, a raw wire value
    /// casts straight to KtapFlags, and bits that have no named member stay in the value rather
    /// than being rejected.
    /// </summary>
    EqualizerEnabled = 1 << 0,
    LimiterEnabled = 1 << 1,
    VolatileOverride = 1 << 2,
    StudioPrecision = 1 << 3,
    PremiumLookAhead = 1 << 4,
    /// <summary>
    /// Crossfeed (32) through PunchLoud (512) occupy bits 5 to 9, above the low five bits, so
    /// masking a value with 0x1F keeps only EqualizerEnabled through PremiumLookAhead.
    /// </summary>
    Crossfeed = 1 << 5,
    MidSideNarrow = 1 << 6,
    TruePeakLimiter = 1 << 7,
    Night = 1 << 8,
    PunchLoud = 1 << 9
}
