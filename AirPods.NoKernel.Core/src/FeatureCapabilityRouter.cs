/*
 * Decides for each capability whether it works through the driver bridge, through a non-driver
 * fallback, or not at all, and pairs that state with a source tag and user-facing detail text. The
 * single-capability Resolve first turns the bridge's connection state into a driver state.
 * Driver-only capabilities report that state directly. The four fallback capabilities use the
 * driver when it offers them and otherwise look at flags in FeatureRouterInputs. The whole-set
 * Resolve repeats this for every enum value, and nothing is cached, so results depend only on the
 * inputs passed.
 */
namespace AirPods.NoKernel.Core;

public static class FeatureCapabilityRouter
{
    /// <summary>
    /// Taken from the enum itself, so a new NoKernelCapability member is resolved automatically.
    /// Unless it is added to the fallback switch, it ends up routed like a driver-only capability.
    /// </summary>
    private static readonly NoKernelCapability[] AllCapabilities = Enum.GetValues<NoKernelCapability>();
    /// <summary>
    /// Capabilities with no fallback path: their result is exactly the driver state, so Blocked and
    /// Unknown reach the caller unchanged.
    /// </summary>
    private static readonly HashSet<NoKernelCapability> DriverOnly = new()
    {
        NoKernelCapability.NoiseControl,
        NoKernelCapability.ConversationAwareness,
        NoKernelCapability.ButtonEvents,
        NoKernelCapability.ButtonRemapping,
        NoKernelCapability.MicrophoneMode,
        NoKernelCapability.PressSpeed,
        NoKernelCapability.ToneVolume,
        NoKernelCapability.FirmwareInfo,
        NoKernelCapability.CodecControl
    };

    /// <summary>
    /// Builds a new dictionary with one entry per enum value on each call.
    /// </summary>
    public static IReadOnlyDictionary<NoKernelCapability, CapabilityResolution> Resolve(FeatureRouterInputs inputs)
    {
        Dictionary<NoKernelCapability, CapabilityResolution> resolved = new();
        foreach (var capability in AllCapabilities)
        {
            resolved[capability] = Resolve(capability, inputs);
        }

        return resolved;
    }

    public static CapabilityResolution Resolve(NoKernelCapability capability, FeatureRouterInputs inputs)
    {
        var bridge = inputs.Bridge;
        CapabilityState driverState = DriverState(capability, bridge);

        // Driver-only capabilities skip the fallback switch even when a matching fallback flag is
        // set.
        if (DriverOnly.Contains(capability))
        {
            return DriverOnlyResolution(capability, driverState);
        }

        // A capability that the connected driver reports as available takes precedence over any
        // fallback.
        if (driverState == CapabilityState.AvailableViaDriver)
        {
            return new CapabilityResolution(
                capability,
                CapabilityState.AvailableViaDriver,
                "driver",
                DriverDetail(capability));
        }

        // Reached whenever the driver cannot serve the capability, whatever the reason. For the
        // four fallback capabilities the driver state is then discarded. For example, ExactBattery
        // with the bridge NotInstalled and BleBatteryAvailable true gives AvailableViaFallback
        // with source ble_estimated. With that flag false it gives Unknown rather than
        // DriverMissing.
        return capability switch
        {
            NoKernelCapability.ExactBattery => inputs.BleBatteryAvailable
                ? new CapabilityResolution(capability, CapabilityState.AvailableViaFallback, "ble_estimated", "Estimated battery from Apple BLE advertisements; exact battery requires advanced driver support.")
                : new CapabilityResolution(capability, CapabilityState.Unknown, "none", "No battery source available; BLE advertisements not visible."),
            NoKernelCapability.ExactWearDetection => inputs.SmartPauseBetaAvailable
                ? new CapabilityResolution(capability, CapabilityState.AvailableViaFallback, "smart_pause_beta", "Smart Pause Beta fallback; automatic actions stay limited without a reliable wear signal.")
                : new CapabilityResolution(capability, CapabilityState.Unknown, "none", "Limited: no reliable wear signal and Smart Pause Beta is unavailable."),
            NoKernelCapability.ExactCaseState => inputs.BleCaseCandidateAvailable
                ? new CapabilityResolution(capability, CapabilityState.AvailableViaFallback, "ble_case_candidate", "BLE case-open signal (not a confirmed exact case state).")
                : new CapabilityResolution(capability, CapabilityState.Unknown, "none", "No case-state source available; BLE signal not visible."),
            NoKernelCapability.SpatialStatus => inputs.WindowsEffectsReadable
                ? new CapabilityResolution(capability, CapabilityState.AvailableViaFallback, "windows_effects_readonly", "Read-only Windows audio effects status; does not claim Apple Spatial Audio or head tracking.")
                : new CapabilityResolution(capability, CapabilityState.Unknown, "none", "Windows audio effects status is unavailable."),
            _ => DriverOnlyResolution(capability, driverState)
        };
    }

    /// <summary>
    /// The source is "driver" only in the available state. A state without its own message, such as
    /// Unknown, gets the generic text.
    /// </summary>
    private static CapabilityResolution DriverOnlyResolution(NoKernelCapability capability, CapabilityState driverState)
    {
        string detail = driverState switch
        {
            CapabilityState.AvailableViaDriver => DriverDetail(capability),
            CapabilityState.DriverDetectedButCommandUnavailable => "Not supported in this driver build.",
            CapabilityState.Blocked => "Driver setup required.",
            CapabilityState.UnsupportedByDevice => "Unsupported by this driver build.",
            CapabilityState.DriverMissing => "Requires the optional advanced driver.",
            _ => "Feature unavailable."
        };

        return new CapabilityResolution(
            capability,
            driverState,
            driverState == CapabilityState.AvailableViaDriver ? "driver" : "none",
            detail);
    }

    /// <summary>
    /// The capability matters only when the bridge is Connected. There the guards are tried in
    /// order: a capability the bridge has wins, one it only detects gives
    /// DriverDetectedButCommandUnavailable, and anything else counts as UnsupportedByDevice.
    /// Connection states not listed map to Unknown.
    /// </summary>
    private static CapabilityState DriverState(NoKernelCapability capability, DriverBridgeStatus bridge)
    {
        return bridge.ConnectionState switch
        {
            DriverBridgeConnectionState.NotInstalled => CapabilityState.DriverMissing,
            DriverBridgeConnectionState.InstalledNotRunning => CapabilityState.DriverMissing,
            DriverBridgeConnectionState.IncompatibleVersion => CapabilityState.Blocked,
            DriverBridgeConnectionState.DeviceUnsupported => CapabilityState.UnsupportedByDevice,
            DriverBridgeConnectionState.Connected when bridge.HasCapability(capability) => CapabilityState.AvailableViaDriver,
            DriverBridgeConnectionState.Connected when bridge.HasDetectedCapability(capability) => CapabilityState.DriverDetectedButCommandUnavailable,
            DriverBridgeConnectionState.Connected => CapabilityState.UnsupportedByDevice,
            _ => CapabilityState.Unknown
        };
    }

    /// <summary>
    /// Any capability without its own case gets the generic driver text.
    /// </summary>
    private static string DriverDetail(NoKernelCapability capability)
    {
        return capability switch
        {
            NoKernelCapability.NoiseControl => "Noise Control via advanced driver layer.",
            NoKernelCapability.ConversationAwareness => "Conversation Awareness via advanced driver layer.",
            NoKernelCapability.ExactBattery => "Exact battery via advanced driver layer.",
            NoKernelCapability.ExactWearDetection => "Exact in-ear detection via advanced driver layer.",
            NoKernelCapability.ExactCaseState => "Exact case state via advanced driver layer.",
            NoKernelCapability.ButtonEvents => "Button/stem events via advanced driver layer.",
            NoKernelCapability.ButtonRemapping => "Button remapping via advanced driver layer.",
            NoKernelCapability.MicrophoneMode => "Microphone mode via advanced driver layer.",
            NoKernelCapability.PressSpeed => "Press speed via advanced driver layer.",
            NoKernelCapability.ToneVolume => "Tone volume via advanced driver layer.",
            NoKernelCapability.FirmwareInfo => "Firmware info via advanced driver layer.",
            NoKernelCapability.SpatialStatus => "Spatial status via advanced driver layer.",
            NoKernelCapability.CodecControl => "Codec control via advanced driver layer.",
            _ => "Active via advanced driver layer."
        };
    }
}
