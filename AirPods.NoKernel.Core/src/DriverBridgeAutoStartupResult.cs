/*
 * Holds the outcome of an automatic bridge startup attempt: the phase reached, bridge status,
 * readiness result and whether it passed, plus a blocker message and a recommended action. It also
 * holds the delays, poll intervals, deadline and cooldown that tune such an attempt.
 */
namespace AirPods.NoKernel.Core;

public sealed record DriverBridgeAutoStartupResult(
    DriverBridgeAutoPhase Phase,
    DriverBridgeStatus BridgeStatus,
    BridgeAapReadinessResult Readiness,
    bool ReadinessPassed,
    string BlockerMessage,
    string RecommendedAction);

public sealed record DriverBridgeAutoStartupTimings(
    TimeSpan PostStartDelay,
    TimeSpan DisconnectedPollDelay,
    TimeSpan PostSwitchDelay,
    TimeSpan PostWakeDelay,
    TimeSpan WarmupPollDelay,
    TimeSpan ReadinessDeadline,
    TimeSpan SwitchCooldown)
{
    /// <summary>
    /// This is a shared preset, and because records are immutable, callers can derive variants with
    /// a with-expression.
    /// </summary>
    public static readonly DriverBridgeAutoStartupTimings Default = new(
        PostStartDelay: TimeSpan.FromSeconds(2),
        DisconnectedPollDelay: TimeSpan.FromMilliseconds(500),
        PostSwitchDelay: TimeSpan.FromSeconds(2),
        PostWakeDelay: TimeSpan.FromSeconds(2),
        WarmupPollDelay: TimeSpan.FromMilliseconds(750),
        ReadinessDeadline: TimeSpan.FromSeconds(20),
        SwitchCooldown: TimeSpan.FromSeconds(5));
}
