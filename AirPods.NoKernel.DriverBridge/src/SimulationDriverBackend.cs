/*
 * In-memory backend that answers every query from constructor values, without talking to a device.
 * Probe reflects the driver-loaded and device-supported flags. Battery, wear and case values are
 * fixed for the instance's lifetime. Noise mode and conversation awareness are the only mutable
 * state, and they are read and written under _gate. Every command method returns Success tagged
 * with SimulationSource, whatever the device ID or driver flag.
 */
using AirPods.NoKernel.Core;
namespace AirPods.NoKernel.DriverBridge;

public sealed class SimulationDriverBackend : IDriverBackend
{
    /// <summary>
    /// Source tag attached to every command result this backend returns.
    /// </summary>
    public const string SimulationSource = "driver_simulation";

    private readonly bool _driverLoaded;
    private readonly bool _selectedDeviceSupported;
    private readonly IReadOnlyList<string> _capabilities;
    private readonly int _batteryLeft;
    private readonly int _batteryRight;
    private readonly int _batteryCase;
    private readonly BridgeWearState _wearState;
    private readonly BridgeCaseState _caseState;
    /// <summary>
    /// Mutable after construction; read and written only while holding _gate.
    /// </summary>
    private BridgeNoiseMode _noiseMode;
    private bool _conversationAwareness;
    /// <summary>
    /// Lock object guarding _noiseMode and _conversationAwareness.
    /// </summary>
    private readonly object _gate = new();

    public SimulationDriverBackend(
        bool driverLoaded,
        bool selectedDeviceSupported,
        IReadOnlyList<string> capabilities,
        BridgeNoiseMode noiseMode = BridgeNoiseMode.Off,
        bool conversationAwareness = false,
        BridgeWearState wearState = BridgeWearState.InEar,
        BridgeCaseState caseState = BridgeCaseState.Closed,
        int batteryLeft = 80,
        int batteryRight = 80,
        int batteryCase = 90)
    {
        _driverLoaded = driverLoaded;
        _selectedDeviceSupported = selectedDeviceSupported;
        // A null list becomes empty, so Probe never hands out null capabilities.
        _capabilities = capabilities ?? Array.Empty<string>();
        _noiseMode = noiseMode;
        _conversationAwareness = conversationAwareness;
        _wearState = wearState;
        _caseState = caseState;
        // Clamped to the range 0 to 100; for example, 120 becomes 100 and -5 becomes 0.
        _batteryLeft = Math.Clamp(batteryLeft, 0, 100);
        _batteryRight = Math.Clamp(batteryRight, 0, 100);
        _batteryCase = Math.Clamp(batteryCase, 0, 100);
    }

    public string Name => "simulation";

    public DriverBackendSnapshot Probe(string selectedDeviceId)
    {
        // A driver that is not loaded takes precedence over device support: both flags are false,
        // no capabilities are reported, and the error is driver_not_loaded.
        if (!_driverLoaded)
        {
            return new DriverBackendSnapshot(false, false, Array.Empty<string>(), "driver_not_loaded", Array.Empty<string>());
        }

        // With the driver loaded but the device unsupported, the result is (true, false, [],
        // "selected_device_not_supported", []). A supported device gets the configured
        // capabilities in both lists and an empty error.
        return new DriverBackendSnapshot(
            true,
            _selectedDeviceSupported,
            _selectedDeviceSupported ? _capabilities : Array.Empty<string>(),
            _selectedDeviceSupported ? "" : "selected_device_not_supported",
            _selectedDeviceSupported ? _capabilities : Array.Empty<string>());
    }

    /// <summary>
    /// Returns the clamped constructor percentages. The three false flags and "exact" are constant,
    /// and the device ID is ignored.
    /// </summary>
    public Task<BridgeBackendResult<BridgeBatteryResult>> GetBatteryAsync(string selectedDeviceId, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(BridgeBackendResult<BridgeBatteryResult>.Success(
            new BridgeBatteryResult(_batteryLeft, _batteryRight, _batteryCase, false, false, false, "exact", SimulationSource)));
    }

    public Task<BridgeBackendResult<BridgeWearResult>> GetWearStateAsync(string selectedDeviceId, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(BridgeBackendResult<BridgeWearResult>.Success(
            new BridgeWearResult(_wearState, SimulationSource)));
    }

    public Task<BridgeBackendResult<BridgeCaseResult>> GetCaseStateAsync(string selectedDeviceId, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(BridgeBackendResult<BridgeCaseResult>.Success(
            new BridgeCaseResult(_caseState, SimulationSource)));
    }

    public Task<BridgeBackendResult<BridgeNoiseModeResult>> GetNoiseModeAsync(string selectedDeviceId, CancellationToken cancellationToken = default)
    {
        // Holding the lock keeps this read consistent with a concurrent SetNoiseModeAsync.
        lock (_gate)
        {
            return Task.FromResult(BridgeBackendResult<BridgeNoiseModeResult>.Success(
                new BridgeNoiseModeResult(_noiseMode, SimulationSource)));
        }
    }

    public Task<BridgeBackendResult<BridgeNoiseModeResult>> SetNoiseModeAsync(BridgeNoiseMode mode, string selectedDeviceId, CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            // The mode is stored and then echoed back, so the result shows the mode now held.
            _noiseMode = mode;
            return Task.FromResult(BridgeBackendResult<BridgeNoiseModeResult>.Success(
                new BridgeNoiseModeResult(_noiseMode, SimulationSource)));
        }
    }

    public Task<BridgeBackendResult<BridgeConversationResult>> GetConversationAwarenessAsync(string selectedDeviceId, CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            return Task.FromResult(BridgeBackendResult<BridgeConversationResult>.Success(
                new BridgeConversationResult(_conversationAwareness, SimulationSource)));
        }
    }

    public Task<BridgeBackendResult<BridgeConversationResult>> SetConversationAwarenessAsync(bool enabled, string selectedDeviceId, CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            // Same store-then-echo pattern as SetNoiseModeAsync, under the same lock.
            _conversationAwareness = enabled;
            return Task.FromResult(BridgeBackendResult<BridgeConversationResult>.Success(
                new BridgeConversationResult(_conversationAwareness, SimulationSource)));
        }
    }

    /// <summary>
    /// Returns an empty interface list regardless of the constructor settings.
    /// </summary>
    public Task<BridgeBackendResult<BridgeAapInterfacesResult>> GetAapInterfacesAsync(
        string selectedDeviceId,
        CancellationToken cancellationToken = default)
    {
        return Task.FromResult(BridgeBackendResult<BridgeAapInterfacesResult>.Success(
            new BridgeAapInterfacesResult(Array.Empty<BridgeAapInterfaceInfo>())));
    }

    public Task<BridgeBackendResult<BridgeAapReadinessResult>> GetReadinessAsync(
        string selectedDeviceId,
        CancellationToken cancellationToken = default)
    {
        // Derived from the two flags. Loaded and supported gives session ready with one ready
        // interface. Loaded but unsupported gives one ready interface, SelectedInterfaceReady
        // false and no session. Not loaded gives zero counts and the action "restart
        // DriverBridge". The transfer status is always 0 with the name STATUS_SUCCESS.
        return Task.FromResult(BridgeBackendResult<BridgeAapReadinessResult>.Success(
            new BridgeAapReadinessResult(
                DriverLoaded: _driverLoaded,
                BridgeConnected: _driverLoaded,
                InterfaceCount: _driverLoaded ? 1 : 0,
                ReadyInterfaceCount: _driverLoaded ? 1 : 0,
                SelectedInterfaceReady: _selectedDeviceSupported,
                AapSessionReady: _driverLoaded && _selectedDeviceSupported,
                LastTransferStatus: 0,
                LastTransferStatusName: "STATUS_SUCCESS",
                RecommendedAction: _driverLoaded ? "AAP session ready" : "restart DriverBridge")));
    }

    /// <summary>
    /// Names of all NoKernelCapability members in enum value order, suitable for passing as the
    /// capabilities argument.
    /// </summary>
    public static IReadOnlyList<string> AllCapabilityNames()
    {
        return Enum.GetValues<NoKernelCapability>().Select(item => item.ToString()).ToArray();
    }
}
