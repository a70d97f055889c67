/*
 * Immutable report on one interface: redacted path, whether it opens, driver details, last
 * transfer status, readiness flags and a reason; Diagnostics defaults to null when omitted.
 */
namespace AirPods.NoKernel.Core;

public sealed record BridgeAapInterfaceInfo(
    string PathRedacted,
    bool CanOpen,
    string DriverVersion,
    uint CapabilitiesBitmask,
    uint LastTransferStatus,
    string LastTransferStatusName,
    bool IsLikelySelectedDevice,
    bool IsReadyForAapCommands,
    string Reason,
    BridgeAapInterfaceDiagnostics? Diagnostics = null);
