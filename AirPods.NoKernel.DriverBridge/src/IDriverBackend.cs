/*
 * Contract for one named backend that answers device queries and commands. Probe returns a
 * snapshot synchronously. Every other member is asynchronous, takes the selected device id and an
 * optional cancellation token, and wraps its payload in BridgeBackendResult<T>.
 */
using AirPods.NoKernel.Core;

namespace AirPods.NoKernel.DriverBridge;

public interface IDriverBackend
{
    string Name { get; }

    DriverBackendSnapshot Probe(string selectedDeviceId);

    Task<BridgeBackendResult<BridgeBatteryResult>> GetBatteryAsync(string selectedDeviceId, CancellationToken cancellationToken = default);

    Task<BridgeBackendResult<BridgeWearResult>> GetWearStateAsync(string selectedDeviceId, CancellationToken cancellationToken = default);

    Task<BridgeBackendResult<BridgeCaseResult>> GetCaseStateAsync(string selectedDeviceId, CancellationToken cancellationToken = default);

    Task<BridgeBackendResult<BridgeNoiseModeResult>> GetNoiseModeAsync(string selectedDeviceId, CancellationToken cancellationToken = default);

    /// <summary>
    /// The noise-mode setter returns the same result type as its getter, and the
    /// conversation-awareness setter below does the same, so a caller can handle a read and a write
    /// the same way.
    /// </summary>
    Task<BridgeBackendResult<BridgeNoiseModeResult>> SetNoiseModeAsync(
        BridgeNoiseMode mode,
        string selectedDeviceId,
        CancellationToken cancellationToken = default);

    Task<BridgeBackendResult<BridgeConversationResult>> GetConversationAwarenessAsync(string selectedDeviceId, CancellationToken cancellationToken = default);

    Task<BridgeBackendResult<BridgeConversationResult>> SetConversationAwarenessAsync(
        bool enabled,
        string selectedDeviceId,
        CancellationToken cancellationToken = default);

    Task<BridgeBackendResult<BridgeAapInterfacesResult>> GetAapInterfacesAsync(string selectedDeviceId, CancellationToken cancellationToken = default);

    Task<BridgeBackendResult<BridgeAapReadinessResult>> GetReadinessAsync(string selectedDeviceId, CancellationToken cancellationToken = default);
}
