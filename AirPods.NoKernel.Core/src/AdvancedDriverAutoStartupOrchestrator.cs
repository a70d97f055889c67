/*
 * Forwards both readiness checks unchanged to DriverBridgeAutoStartupOrchestrator and adds no
 * logic of its own. AdvancedDriverSetupEvaluator calls the output-switch check through this class
 * when it resolves a setup state.
 */
namespace AirPods.NoKernel.Core;

public static class AdvancedDriverAutoStartupOrchestrator
{
    public static bool ShouldRetryAfterOutputSwitch(
        BridgeAapReadinessResult? readiness,
        bool airPodsStereoActive)
    {
        return DriverBridgeAutoStartupOrchestrator.ShouldRetryAfterOutputSwitch(readiness, airPodsStereoActive);
    }

    public static bool IsReadinessPassed(
        DriverBridgeStatus status,
        BridgeAapReadinessResult? readiness,
        DriverBridgeCommandOutcome battery,
        DriverBridgeCommandOutcome wear)
    {
        return DriverBridgeAutoStartupOrchestrator.IsReadinessPassed(status, readiness, battery, wear);
    }
}
