/*
 * Starts the Bridge if needed, then loops until the readiness check passes or a deadline runs out,
 * and maps the outcome to a DriverBridgeAutoStartupResult phase. The loop polls Bridge status
 * through the host. While the Bridge is connected it reads AAP readiness, may switch output to
 * AirPods stereo, and, once the session reports ready, sends getBattery and getWearState. Each
 * step waits a delay from the timings, and every delay and host call takes the caller's token, so
 * cancelling ends the run with an exception rather than a result.
 */
namespace AirPods.NoKernel.Core;

public sealed record DriverBridgeStartResult(bool Ok, string Message);

/// <summary>What the startup orchestrator needs from the app: the Bridge, its pipe and the output.</summary>
public interface IDriverBridgeAutoStartupHost
{
    Task<DriverBridgeStatus> QueryBridgeStatusAsync(CancellationToken cancellationToken);
    Task<BridgeAapReadinessResult?> QueryReadinessAsync(CancellationToken cancellationToken);
    Task<DriverBridgeCommandOutcome> SendCommandAsync(string command, CancellationToken cancellationToken);
    /// <summary>
    /// Synchronous; on failure its Message becomes the result's blocker text.
    /// </summary>
    DriverBridgeStartResult StartBridge();
    bool IsAirPodsStereoActive();
    Task<bool> SwitchToAirPodsStereoAsync(CancellationToken cancellationToken);
}

/// <summary>Adds the self-heal steps: clearing a stale status, stopping and waiting for the pipe.</summary>
public interface IAdvancedDriverStartupHost : IDriverBridgeAutoStartupHost
{
    void ClearBridgeStatus();
    void StopOwnedBridge();
    Task<bool> WaitForBridgePipeAsync(TimeSpan timeout, CancellationToken cancellationToken);
}

/// <summary>
/// Brings the Bridge up, moves output to the AirPods when the AAP session needs it, and polls
/// readiness until a battery and a wear reading both come back or the deadline passes.
/// </summary>
public sealed class DriverBridgeAutoStartupOrchestrator
{
    /// <summary>
    /// Holds the delays, cooldown and deadline used by every RunAsync call; a null argument uses
    /// DriverBridgeAutoStartupTimings.Default.
    /// </summary>
    private readonly DriverBridgeAutoStartupTimings _timings;

    public DriverBridgeAutoStartupOrchestrator(DriverBridgeAutoStartupTimings? timings = null)
    {
        _timings = timings ?? DriverBridgeAutoStartupTimings.Default;
    }

    /// <summary>An output switch can help only while stereo is inactive and the session is not ready.</summary>
    public static bool ShouldRetryAfterOutputSwitch(BridgeAapReadinessResult? readiness, bool airPodsStereoActive) =>
        !airPodsStereoActive && readiness?.AapSessionReady != true;

    /// <summary>
    /// Passes only when all four hold: a Connected status, a ready session, and both command round
    /// trips Ok.
    /// </summary>
    public static bool IsReadinessPassed(
        DriverBridgeStatus status,
        BridgeAapReadinessResult? readiness,
        DriverBridgeCommandOutcome battery,
        DriverBridgeCommandOutcome wear) =>
        status.IsConnected && readiness?.AapSessionReady == true && battery.Ok && wear.Ok;

    public async Task<DriverBridgeAutoStartupResult> RunAsync(
        NoKernelSettings settings,
        IDriverBridgeAutoStartupHost host,
        IProgress<DriverBridgeAutoPhase>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // This first status read only decides between returning "not installed", starting the
        // Bridge, or going straight to polling.
        var status = await host.QueryBridgeStatusAsync(cancellationToken).ConfigureAwait(false);
        if (!status.BridgeInstalled)
        {
            return Finish(DriverBridgeAutoPhase.DriverPackageNotInstalled, status, null, false, "DriverBridge is not installed.", "install DriverBridge");
        }
        if (!status.BridgeRunning)
        {
            progress?.Report(DriverBridgeAutoPhase.DriverBridgeStarting);
            var start = host.StartBridge();
            if (!start.Ok)
            {
                return Finish(DriverBridgeAutoPhase.DriverUnavailable, status, null, false, start.Message, "restart DriverBridge");
            }
            // Gives a freshly started Bridge time to come up before the first poll.
            await Task.Delay(_timings.PostStartDelay, cancellationToken).ConfigureAwait(false);
        }

        // The deadline is set after the start delay, so that delay does not use up readiness time.
        var deadline = DateTimeOffset.UtcNow + _timings.ReadinessDeadline;
        // MinValue makes the first switch pass the cooldown check at once.
        var lastSwitch = DateTimeOffset.MinValue;
        BridgeAapReadinessResult? readiness = null;
        // Read before the loop, so a run that never sees a connected Bridge still picks its final
        // phase from a real stereo reading.
        var stereoActive = host.IsAirPodsStereoActive();
        while (true)
        {
            status = await host.QueryBridgeStatusAsync(cancellationToken).ConfigureAwait(false);
            // While disconnected, readiness keeps the value from the last connected poll, or null
            // if the Bridge was never connected.
            if (!status.IsConnected)
            {
                if (DateTimeOffset.UtcNow >= deadline) break;
                await Task.Delay(_timings.DisconnectedPollDelay, cancellationToken).ConfigureAwait(false);
                continue;
            }

            readiness = await host.QueryReadinessAsync(cancellationToken).ConfigureAwait(false);
            stereoActive = host.IsAirPodsStereoActive();
            // Switches are spaced by the cooldown so a device that never gets ready is not bounced.
            if (settings.AutoSwitchToAirPodsForDriver
                && ShouldRetryAfterOutputSwitch(readiness, stereoActive)
                && DateTimeOffset.UtcNow - lastSwitch >= _timings.SwitchCooldown)
            {
                progress?.Report(DriverBridgeAutoPhase.SwitchingToAirPodsStereo);
                lastSwitch = DateTimeOffset.UtcNow;
                await host.SwitchToAirPodsStereoAsync(cancellationToken).ConfigureAwait(false);
                await Task.Delay(_timings.PostSwitchDelay, cancellationToken).ConfigureAwait(false);
                // Restarts with a fresh status query instead of checking readiness right after the
                // switch.
                continue;
            }

            if (readiness?.AapSessionReady == true)
            {
                // A failed battery or wear reply falls through to the warm-up step and is retried
                // on the next poll.
                var battery = await host.SendCommandAsync(BridgeCommands.GetBattery, cancellationToken).ConfigureAwait(false);
                var wear = await host.SendCommandAsync(BridgeCommands.GetWearState, cancellationToken).ConfigureAwait(false);
                if (IsReadinessPassed(status, readiness, battery, wear))
                {
                    progress?.Report(DriverBridgeAutoPhase.AapSessionReady);
                    return Finish(DriverBridgeAutoPhase.AapSessionReady, status, readiness, true, "", "");
                }
            }

            progress?.Report(DriverBridgeAutoPhase.WarmingUpAapSession);
            // The deadline is checked only after a whole attempt, so a run always queries
            // readiness at least once when connected.
            if (DateTimeOffset.UtcNow >= deadline) break;
            await Task.Delay(_timings.WarmupPollDelay, cancellationToken).ConfigureAwait(false);
        }

        // Stereo already active means switching had nothing more to offer, so this reports a
        // fallback rather than inactive output.
        var phase = stereoActive ? DriverBridgeAutoPhase.FallbackActive : DriverBridgeAutoPhase.AirPodsOutputNotActive;
        // A disconnected Bridge reports its DisplayStatus, for example "Installed, not running";
        // otherwise the last transfer status name or a fixed text is used.
        var blocker = !status.IsConnected ? status.DisplayStatus : readiness?.LastTransferStatusName ?? "AAP session not ready";
        return Finish(phase, status, readiness, false, blocker, readiness?.RecommendedAction ?? "");
    }

    /// <summary>
    /// The early returns and a Bridge that never connected pass a null readiness, which the result
    /// carries as is.
    /// </summary>
    private static DriverBridgeAutoStartupResult Finish(
        DriverBridgeAutoPhase phase,
        DriverBridgeStatus status,
        BridgeAapReadinessResult? readiness,
        bool passed,
        string blocker,
        string action) => new(phase, status, readiness!, passed, blocker, action);
}
