/*
 * Transport that reports that nothing is available. Every flag is false, probes return empty
 * lists, and each command completes at once with an unsuccessful result carrying
 * TransportNotAvailableError. It stores no state, so a single instance gives the same answers to
 * any number of callers.
 */
using AirPods.NoKernel.Core;
namespace AirPods.NoKernel.DriverBridge;

public sealed class NullDriverTransport : IDriverTransport
{
    /// <summary>
    /// Shared error code returned by LastError and by every command method, so callers can compare
    /// against one constant.
    /// </summary>
    public const string TransportNotAvailableError = "driver_transport_not_available";

    public bool DriverLoaded => false;
    public bool DeviceOpened => false;
    public string LastError => TransportNotAvailableError;

    public IReadOnlyList<string> QueryCapabilities(string selectedDeviceId)
        => Array.Empty<string>();

    public bool SupportsBatteryStatus => false;
    public bool SupportsNoiseControlCommands => false;

    public IReadOnlyList<BridgeAapInterfaceInfo> ProbeAapInterfaces(
        string selectedDeviceId,
        bool probeBattery = true)
        => Array.Empty<BridgeAapInterfaceInfo>();

    /// <summary>
    /// Readiness with zero interfaces and every readiness flag false. LastTransferStatus is
    /// uint.MaxValue, paired with the name unset_or_unknown.
    /// </summary>
    public BridgeAapReadinessResult GetReadiness(string selectedDeviceId)
        => new(
            DriverLoaded: false,
            BridgeConnected: false,
            InterfaceCount: 0,
            ReadyInterfaceCount: 0,
            SelectedInterfaceReady: false,
            AapSessionReady: false,
            LastTransferStatus: uint.MaxValue,
            LastTransferStatusName: "unset_or_unknown",
            RecommendedAction: "reinstall driver only if no interfaces found");

    /// <summary>
    /// Completes synchronously with false, a null payload, the shared error code and a readable
    /// message.
    /// </summary>
    public Task<TransportCommandResult<BridgeBatteryResult>> GetBatteryAsync(
        string selectedDeviceId, CancellationToken cancellationToken = default)
        => Task.FromResult(new TransportCommandResult<BridgeBatteryResult>(
            false, null, TransportNotAvailableError, "Driver transport is not available."));

    public Task<TransportCommandResult<BridgeWearResult>> GetWearStateAsync(
        string selectedDeviceId, CancellationToken cancellationToken = default)
        => Task.FromResult(new TransportCommandResult<BridgeWearResult>(
            false, null, TransportNotAvailableError, "Driver transport is not available."));

    public Task<TransportCommandResult<BridgeCaseResult>> GetCaseStateAsync(
        string selectedDeviceId, CancellationToken cancellationToken = default)
        => Task.FromResult(new TransportCommandResult<BridgeCaseResult>(
            false, null, TransportNotAvailableError, "Driver transport is not available."));

    /// <summary>
    /// Mode is reported as Off alongside Supported false, so the Off value carries no device
    /// information.
    /// </summary>
    public Task<(bool Supported, BridgeNoiseMode Mode, string Error)> GetNoiseModeAsync(
        string selectedDeviceId, CancellationToken cancellationToken = default)
        => Task.FromResult((false, BridgeNoiseMode.Off, TransportNotAvailableError));

    /// <summary>
    /// The requested mode is ignored and nothing is sent; the result is identical to
    /// GetNoiseModeAsync.
    /// </summary>
    public Task<(bool Supported, BridgeNoiseMode Mode, string Error)> SetNoiseModeAsync(
        BridgeNoiseMode mode,
        string selectedDeviceId,
        CancellationToken cancellationToken = default)
        => Task.FromResult((false, BridgeNoiseMode.Off, TransportNotAvailableError));
}
