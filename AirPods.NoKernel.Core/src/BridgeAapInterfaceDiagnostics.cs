/*
 * Immutable snapshot of the bridge's AAP interface state, pairing most raw uint status codes with
 * a name string, plus channel, transport, interface and address flags.
 */
namespace AirPods.NoKernel.Core;

public sealed record BridgeAapInterfaceDiagnostics(
    uint State,
    string StateName,
    uint Psm,
    bool ChannelOpen,
    bool TransportAttached,
    bool BthInterfaceAvailable,
    uint LastOpenChannelStatus,
    string LastOpenChannelStatusName,
    uint LastAclTransferStatus,
    string LastAclTransferStatusName,
    uint LastBthStatus,
    uint LastBthInterfaceStatus,
    string LastBthInterfaceStatusName,
    uint LastEnumInfoStatus,
    string LastEnumInfoStatusName,
    uint LastDevInfoStatus,
    string LastDevInfoStatusName,
    bool HasDeviceAddress);
