/*
 * Bundles the outcome of one advanced-driver start-up attempt. Result is ready when readiness
 * passed, otherwise setup_required if an elevated reason exists, else fallback.
 */
namespace AirPods.NoKernel.Core;

public sealed record AdvancedDriverStartupReport(
    DriverBridgeAutoPhase Phase,
    string FriendlyState,
    bool ReadinessPassed,
    bool FallbackUsed,
    int RetryCount,
    long DurationMs,
    string LastFriendlyError,
    AdvancedDriverElevatedReason ElevatedReason,
    DriverBridgeStatus BridgeStatus,
    BridgeAapReadinessResult Readiness)
{
    public string Result =>
        ReadinessPassed ? "ready" :
        ElevatedReason != AdvancedDriverElevatedReason.None ? "setup_required" : "fallback";
}
