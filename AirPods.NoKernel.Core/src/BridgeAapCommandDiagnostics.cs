/*
 * Immutable, value-compared snapshot of one command transfer: status code and name, redacted
 * identifiers, driver and connection state, and elapsed milliseconds.
 */
namespace AirPods.NoKernel.Core;

public sealed record BridgeAapCommandDiagnostics(
    uint TransferStatus,
    string TransferStatusName,
    string InterfacePathRedacted,
    string SelectedDeviceRedacted,
    string DriverVersion,
    uint CapabilitiesBitmask,
    string ConnectionState,
    bool OutputActive,
    bool BleNearby,
    long DurationMs);
