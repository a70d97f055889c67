/*
 * Runs driver bridge startup with at most one automatic self-heal and turns the outcome into an
 * AdvancedDriverStartupReport. RunStartupAsync checks the precheck first, and any elevated reason
 * short-circuits to a failure report after only a status query. Otherwise it delegates to the
 * inner DriverBridgeAutoStartupOrchestrator. If readiness fails without cancellation, it runs
 * SelfHealAsync once, which restarts the bridge, waits for its pipe and reruns the inner startup.
 * RepairAsync goes straight to the self-heal path, and both paths end in BuildReport.
 */
namespace AirPods.NoKernel.Core;

public sealed class AdvancedDriverStartupOrchestrator
{
    /// <summary>
    /// Performs the actual phase sequence; this class only adds the precheck, the retry and report
    /// building.
    /// </summary>
    private readonly DriverBridgeAutoStartupOrchestrator _inner;
    private readonly TimeSpan _pipeTimeout;

    public AdvancedDriverStartupOrchestrator(
        DriverBridgeAutoStartupTimings? timings = null,
        TimeSpan? pipeTimeout = null)
    {
        _inner = new DriverBridgeAutoStartupOrchestrator(timings);
        // How long SelfHealAsync waits for the bridge pipe after starting it; five seconds unless
        // given.
        _pipeTimeout = pipeTimeout ?? TimeSpan.FromSeconds(5);
    }

    public async Task<AdvancedDriverStartupReport> RunStartupAsync(
        NoKernelSettings settings,
        IAdvancedDriverStartupHost host,
        AdvancedDriverPrecheck precheck,
        IProgress<DriverBridgeAutoPhase>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var elevatedReason = precheck.ElevatedReason;
        // With an elevated reason, the report shows readiness failed, fallback used and zero
        // retries. Its phase is DriverPackageNotInstalled whichever reason applies, and the bridge
        // status is still queried for it.
        if (elevatedReason != AdvancedDriverElevatedReason.None)
        {
            var unavailableStatus = await SafeQueryStatusAsync(host, cancellationToken).ConfigureAwait(false);
            stopwatch.Stop();
            return new AdvancedDriverStartupReport(
                DriverBridgeAutoPhase.DriverPackageNotInstalled,
                AdvancedDriverUserStates.ForElevatedReason(elevatedReason),
                false,
                true,
                0,
                stopwatch.ElapsedMilliseconds,
                AdvancedDriverUserStates.ReasonDetail(elevatedReason),
                elevatedReason,
                unavailableStatus,
                null!);
        }

        var result = await _inner
            .RunAsync(settings, host, progress, cancellationToken)
            .ConfigureAwait(false);

        var retryCount = 0;
        // A failed first run without cancellation sets retryCount to 1, and the self-heal result
        // replaces the first result entirely.
        if (!result.ReadinessPassed && !cancellationToken.IsCancellationRequested)
        {
            retryCount = 1;
            result = await SelfHealAsync(settings, host, progress, cancellationToken).ConfigureAwait(false);
        }

        stopwatch.Stop();
        // The precheck was clear on this path, so no elevated reason is passed.
        return BuildReport(result, retryCount, stopwatch.ElapsedMilliseconds, AdvancedDriverElevatedReason.None);
    }

    public async Task<AdvancedDriverStartupReport> RepairAsync(
        NoKernelSettings settings,
        IAdvancedDriverStartupHost host,
        AdvancedDriverPrecheck precheck,
        IProgress<DriverBridgeAutoPhase>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var result = await SelfHealAsync(settings, host, progress, cancellationToken).ConfigureAwait(false);
        stopwatch.Stop();
        // The precheck reason surfaces only when repair fails; a successful repair reports None,
        // so the user state then comes from the phase.
        var reason = result.ReadinessPassed ? AdvancedDriverElevatedReason.None : precheck.ElevatedReason;
        // A repair is always counted as one retry.
        return BuildReport(result, 1, stopwatch.ElapsedMilliseconds, reason);
    }

    private async Task<DriverBridgeAutoStartupResult> SelfHealAsync(
        NoKernelSettings settings,
        IAdvancedDriverStartupHost host,
        IProgress<DriverBridgeAutoPhase>? progress,
        CancellationToken cancellationToken)
    {
        progress?.Report(DriverBridgeAutoPhase.DriverBridgeStarting);
        // Stored status is cleared and the previous bridge stopped before a new one is started.
        host.ClearBridgeStatus();
        host.StopOwnedBridge();
        var start = host.StartBridge();
        // A failed start reports DriverUnavailable with the start message as blocker, and the
        // inner startup is not run.
        if (!start.Ok)
        {
            var failed = await SafeQueryStatusAsync(host, cancellationToken).ConfigureAwait(false);
            return new DriverBridgeAutoStartupResult(
                DriverBridgeAutoPhase.DriverUnavailable,
                failed,
                null,
                false,
                start.Message,
                "restart DriverBridge");
        }

        // A started bridge whose pipe does not appear within _pipeTimeout yields FallbackActive
        // rather than DriverUnavailable.
        if (!await host.WaitForBridgePipeAsync(_pipeTimeout, cancellationToken).ConfigureAwait(false))
        {
            var status = await SafeQueryStatusAsync(host, cancellationToken).ConfigureAwait(false);
            return new DriverBridgeAutoStartupResult(
                DriverBridgeAutoPhase.FallbackActive,
                status,
                null,
                false,
                "DriverBridge did not respond",
                "restart DriverBridge");
        }

        // The full inner startup reruns only once the pipe is ready.
        return await _inner
            .RunAsync(settings, host, progress, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Any query failure other than cancellation becomes a NotInstalled status stamped now with an
    /// empty message, so reports always carry a status; cancellation propagates.
    /// </summary>
    private static async Task<DriverBridgeStatus> SafeQueryStatusAsync(
        IDriverBridgeAutoStartupHost host,
        CancellationToken cancellationToken)
    {
        try
        {
            return await host.QueryBridgeStatusAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return DriverBridgeStatus.NotInstalled(DateTimeOffset.UtcNow, "");
        }
    }

    private static AdvancedDriverStartupReport BuildReport(
        DriverBridgeAutoStartupResult result,
        int retryCount,
        long durationMs,
        AdvancedDriverElevatedReason reason)
    {
        // Fallback is simply the inverse of readiness.
        var fallback = !result.ReadinessPassed;
        // An elevated reason takes precedence over the phase for both user state and detail.
        // Otherwise the blocker message passes through DriverUserFacingText.Clean.
        var state = reason != AdvancedDriverElevatedReason.None
            ? AdvancedDriverUserStates.ForElevatedReason(reason)
            : AdvancedDriverUserStates.ForPhase(result.Phase, result.ReadinessPassed, fallback);
        var reasonDetail = reason != AdvancedDriverElevatedReason.None
            ? AdvancedDriverUserStates.ReasonDetail(reason)
            : DriverUserFacingText.Clean(result.BlockerMessage);
        return new AdvancedDriverStartupReport(
            result.Phase,
            state,
            result.ReadinessPassed,
            fallback,
            retryCount,
            durationMs,
            reasonDetail,
            reason,
            result.BridgeStatus,
            result.Readiness);
    }
}
