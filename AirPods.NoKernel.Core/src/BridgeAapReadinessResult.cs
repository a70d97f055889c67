/*
 * Bridge and AAP session readiness summary, with interface counts, the last transfer status and a
 * recommended action.
 */
namespace AirPods.NoKernel.Core;

public sealed record BridgeAapReadinessResult(
    bool DriverLoaded,
    bool BridgeConnected,
    int InterfaceCount,
    int ReadyInterfaceCount,
    bool SelectedInterfaceReady,
    bool AapSessionReady,
    uint LastTransferStatus,
    string LastTransferStatusName,
    string RecommendedAction);
