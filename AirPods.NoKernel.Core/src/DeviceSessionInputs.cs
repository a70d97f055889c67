/*
 * Gathers the selected device's connection result, pending operation, driver bridge state,
 * noise-control support and battery freshness into one immutable value. OperationIsBackground
 * defaults to false.
 */
namespace AirPods.NoKernel.Core;

public sealed record DeviceSessionInputs(
    bool HasSelectedDevice,
    ConnectionLiveResult Connection,
    ConnectionOperationSnapshot? Operation,
    bool AdvancedDriverEnabled,
    bool DriverBridgeStarting,
    DriverBridgeStatus DriverBridgeStatus,
    bool DriverReadinessPassed,
    bool DriverSetupBlocked,
    string DriverBlockerMessage,
    bool NoiseControlSupported,
    bool NoiseControlDriverActive,
    bool BatteryHasFreshValue,
    bool BatteryHasStaleValue,
    bool OperationIsBackground = false);
