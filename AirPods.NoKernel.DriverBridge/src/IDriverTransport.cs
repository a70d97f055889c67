/*
 * Contract for a transport that talks to the driver for a selected device. It covers load and open
 * state, capability and AAP interface probing, and readiness. It also provides async reads of
 * battery, wear and case state, and getting or setting the noise mode.
 */
using AirPods.NoKernel.Core;
namespace AirPods.NoKernel.DriverBridge;

public interface IDriverTransport
{
    bool DriverLoaded { get; }
    bool DeviceOpened { get; }
    string LastError { get; }
    IReadOnlyList<string> QueryCapabilities(string selectedDeviceId);
    bool SupportsBatteryStatus { get; }
    bool SupportsNoiseControlCommands { get; }

    IReadOnlyList<BridgeAapInterfaceInfo> ProbeAapInterfaces(
        string selectedDeviceId,
        bool probeBattery = true);

    BridgeAapReadinessResult GetReadiness(string selectedDeviceId);
    Task<TransportCommandResult<BridgeBatteryResult>> GetBatteryAsync(string selectedDeviceId, CancellationToken cancellationToken = default);
    Task<TransportCommandResult<BridgeWearResult>> GetWearStateAsync(string selectedDeviceId, CancellationToken cancellationToken = default);
    Task<TransportCommandResult<BridgeCaseResult>> GetCaseStateAsync(string selectedDeviceId, CancellationToken cancellationToken = default);
    /// <summary>
    /// The noise mode methods return a tuple of Supported flag, mode and error text instead of a
    /// TransportCommandResult.
    /// </summary>
    Task<(bool Supported, BridgeNoiseMode Mode, string Error)> GetNoiseModeAsync(string selectedDeviceId, CancellationToken cancellationToken = default);
    Task<(bool Supported, BridgeNoiseMode Mode, string Error)> SetNoiseModeAsync(BridgeNoiseMode mode, string selectedDeviceId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Default interface member: an implementation that does not override it reports no wear
    /// notification support when accessed through the interface.
    /// </summary>
    public bool SupportsWearNotifications => false;
}
