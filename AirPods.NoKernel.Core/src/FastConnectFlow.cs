/*
 * Runs a two-attempt connect sequence for a headset audio link, with every native action injected
 * as a delegate in FastConnectFlowServices. RunAsync makes a first attempt, which is connect
 * followed by an optional wake and output switch. If that leaves no usable output, it re-probes,
 * may wait and probe again, and runs one A2DP reset with a settle delay only when audio still
 * looks inactive. A second attempt follows. Every step runs through the shared
 * ConnectionOperationContext's RunPhaseAsync with its own phase name, message and timeout.
 * Best-effort steps turn failures into Fail results and mark fallback use on the context, and each
 * returned result passes through CompleteAsync, which writes diagnostics.
 */
namespace AirPods.NoKernel.Core;

public sealed record FastConnectStepResult(
    bool Success,
    bool OutputActive = false,
    string OutputEndpointId = "",
    string ErrorKind = "",
    string Message = "",
    bool Stale = false,
    AirPodsConnectionState State = AirPodsConnectionState.Unknown)
{
    /// <summary>
    /// When state is left Unknown it is derived from the flags: stale wins, then outputActive. For
    /// example, Ok(outputActive: true) yields BluetoothConnectedOutputActive, and Ok() yields
    /// AirDevicesConnectedOutputNotActive. An explicit state is kept as given, and ErrorKind is
    /// always empty.
    /// </summary>
    public static FastConnectStepResult Ok(
        bool outputActive = false,
        string outputEndpointId = "",
        string message = "",
        bool stale = false,
        AirPodsConnectionState state = AirPodsConnectionState.Unknown) =>
        new(true, outputActive, outputEndpointId, "", message, stale,
            state == AirPodsConnectionState.Unknown
                ? stale ? AirPodsConnectionState.Stale : outputActive ? AirPodsConnectionState.BluetoothConnectedOutputActive : AirPodsConnectionState.AirDevicesConnectedOutputNotActive
                : state);

    /// <summary>
    /// Unlike Ok, the state is passed through unchanged, so Unknown stays Unknown, and Stale is
    /// always false.
    /// </summary>
    public static FastConnectStepResult Fail(
        string errorKind,
        string message = "",
        bool outputActive = false,
        string outputEndpointId = "",
        AirPodsConnectionState state = AirPodsConnectionState.Unknown) =>
        new(false, outputActive, outputEndpointId, errorKind, message, false, state);
}

/// <summary>
/// A zero ConnectTimeout falls back to ConnectionOperationTimeouts.ConnectToThisPc. A zero
/// PreResetGraceDelay disables the grace wait. RequireDefaultOutput false lets an active stereo
/// endpoint that is not the default output count as success.
/// </summary>
public sealed record FastConnectFlowOptions(
    bool EnableWakeAudio,
    TimeSpan SettleDelay,
    bool EnablePreConnectWake = false,
    TimeSpan PreResetGraceDelay = default,
    TimeSpan ConnectTimeout = default,
    bool RequireDefaultOutput = true);

public sealed record FastConnectFlowResult(
    bool Connected,
    bool OutputActive,
    bool WakeAudioUsed,
    bool QuickDisconnectSucceeded,
    string OutputEndpointId,
    string FailureReason,
    string FailureMessage)
{
    /// <summary>
    /// Alias whose value comes from whether the A2DP reset step succeeded, since RunAsync passes
    /// the reset result into QuickDisconnectSucceeded.
    /// </summary>
    public bool A2dpResetSucceeded => QuickDisconnectSucceeded;
}

/// <summary>
/// ResetA2dpAsync, ConnectAsync and SwitchOutputAsync must be supplied; the rest have inert
/// defaults so a caller can wire only the steps it has.
/// </summary>
public sealed class FastConnectFlowServices
{
    public required Func<CancellationToken, Task<FastConnectStepResult>> ResetA2dpAsync { get; init; }

    public required Func<CancellationToken, Task<FastConnectStepResult>> ConnectAsync { get; init; }

    public required Func<CancellationToken, Task<FastConnectStepResult>> SwitchOutputAsync { get; init; }

    /// <summary>
    /// The default probe always fails, so IsAudioActive reads it as inactive and no probe can skip
    /// the repair unless a real probe is supplied.
    /// </summary>
    public Func<CancellationToken, Task<FastConnectStepResult>> ProbeAsync { get; init; } =
        _ => Task.FromResult(FastConnectStepResult.Fail("ProbeUnavailable", state: AirPodsConnectionState.Unknown));

    /// <summary>
    /// Receives the endpoint id taken from the connect result; the default reports false, so no
    /// activation polling follows.
    /// </summary>
    public Func<string, CancellationToken, Task<bool>> WakeAudioAsync { get; init; } = (_, _) => Task.FromResult(false);

    public Func<CancellationToken, Task<bool>> StartPreConnectWakeAsync { get; init; } = _ => Task.FromResult(false);

    public Func<CancellationToken, Task> StopPreConnectWakeAsync { get; init; } = _ => Task.CompletedTask;

    /// <summary>
    /// Defaults to Task.Delay, which makes the pre-reset grace a plain sleep of PreResetGraceDelay
    /// unless a caller replaces it with an event-driven wait.
    /// </summary>
    public Func<TimeSpan, CancellationToken, Task> WaitForEndpointChangeAsync { get; init; } = Task.Delay;

    public Func<TimeSpan, CancellationToken, Task> DelayAsync { get; init; } = Task.Delay;

    public Func<FastConnectFlowResult, CancellationToken, Task> WriteDiagnosticsAsync { get; init; } =
        (_, _) => Task.CompletedTask;
}


/// <summary>
/// Orchestrates the fast-connect sequence as a pure async flow testable through
/// `FastConnectFlowServices`. The flow's behavioral guarantees are:
///
///  1. Attempt Connect through Windows Bluetooth Audio before any repair.
///  2. If Connect did not produce active stereo output and output switching is
///     required, attempt an automatic Windows output switch.
///  3. If repair is still needed, reset A2DP once (only once),
///     then re-run Connect + automatic Windows output switch exactly one more time.
///  4. A stale outcome (Connect failed AND output switch failed) is the terminal
///     state; no additional Connect calls are issued beyond the one allowed retry.
///  5. Diagnostics are written last and capture every
///     field of the flow's final result.
///
/// The flow has no side effects of its own — native work lives in the App layer.
/// </summary>
public sealed class FastConnectFlow
{
    /// <summary>
    /// Phase timeout for the settle step, applied whatever SettleDelay is set to.
    /// </summary>
    private static readonly TimeSpan DefaultSettleTimeout = TimeSpan.FromMilliseconds(900);
    private static readonly TimeSpan PreConnectWakeStartTimeout = TimeSpan.FromMilliseconds(750);
    private static readonly TimeSpan PreConnectWakeStopTimeout = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan ConnectTimeoutProbeTimeout = TimeSpan.FromSeconds(1);
    /// <summary>
    /// WaitForStereoActivationAsync polls for up to 5 s with 500 ms pauses, which gives about ten
    /// probes when probes return quickly and the delay is real.
    /// </summary>
    private static readonly TimeSpan WakeActivationTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan WakeActivationPollDelay = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// HasRepairBudget requires at least this much time before the context deadline for a connect
    /// timeout to be turned into a failed attempt instead of rethrown.
    /// </summary>
    private static readonly TimeSpan MinimumRepairBudget = TimeSpan.FromSeconds(20);

    /// <summary>Runs the flow and returns its final result.</summary>
    public async Task<FastConnectFlowResult> RunAsync(
        ConnectionOperationContext context,
        FastConnectFlowServices services,
        FastConnectFlowOptions options)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(options);

        // The && short-circuits, so the wake is never started when the option is off. The outcome
        // is kept so the wake is stopped before a reset only if it actually started.
        var preConnectWakeStarted = options.EnablePreConnectWake
            && await RunBestEffortBoolAsync(
                context,
                ConnectionOperationState.WaitingForAirPods,
                "start_preconnect_audio_wake",
                "Preparing AirPods audio...",
                PreConnectWakeStartTimeout,
                services.StartPreConnectWakeAsync).ConfigureAwait(true);

        // An attempt is accepted when it connected, is not stale, and has active output, or when
        // default output is not required.
        var firstAttempt = await AttemptConnectAndSwitchAsync(context, services, options).ConfigureAwait(true);
        if (firstAttempt.Connected && !firstAttempt.Stale && (firstAttempt.OutputActive || !options.RequireDefaultOutput))
        {
            // No reset ran on this path, so the reset flag is reported false.
            return await FinishConnectedAsync(context, services, firstAttempt, quickDisconnectSucceeded: false).ConfigureAwait(true);
        }

        // Before spending the A2DP repair, re-probe audio state once; the
        // endpoint may already have become active in the meantime.
        var probeBeforeReset = IsAudioActive(await RunBestEffortStepAsync(
            context,
            ConnectionOperationState.WaitingForAirPods,
            "probe_before_reset",
            "Re-checking AirPods audio...",
            ConnectionOperationTimeouts.AudioResolverRefresh,
            services.ProbeAsync).ConfigureAwait(true));

        // The grace wait is only used when the first attempt connected and a positive delay is
        // configured. Its phase timeout is the delay plus 500 ms, so a 2 s delay gets a 2.5 s
        // phase.
        if (!probeBeforeReset && firstAttempt.Connected && options.PreResetGraceDelay > TimeSpan.Zero)
        {
            // Connect succeeded but the output didn't land. Give Windows a short
            // window to hand off the endpoint, then probe again before committing
            // to an A2DP repair.
            await context.RunPhaseAsync(
                ConnectionOperationState.WaitingForAirPods,
                "pre_reset_endpoint_grace",
                "Waiting briefly for Windows audio handoff...",
                options.PreResetGraceDelay + TimeSpan.FromMilliseconds(500),
                ct => services.WaitForEndpointChangeAsync(options.PreResetGraceDelay, ct)).ConfigureAwait(true);

            probeBeforeReset = IsAudioActive(await RunBestEffortStepAsync(
                context,
                ConnectionOperationState.WaitingForAirPods,
                "probe_after_pre_reset_grace",
                "Re-checking AirPods audio...",
                ConnectionOperationTimeouts.AudioResolverRefresh,
                services.ProbeAsync).ConfigureAwait(true));
        }

        // Placeholder with Success false. When a probe already found audio active, the reset is
        // skipped and the final result reports QuickDisconnectSucceeded as false.
        var reset = FastConnectStepResult.Fail("SkippedAlreadyActive", "", false, "", AirPodsConnectionState.Unknown);
        if (!probeBeforeReset)
        {
            // The pre-connect wake is stopped before the reset, and only on the reset path.
            if (preConnectWakeStarted)
            {
                await RunBestEffortStepAsync(
                    context,
                    ConnectionOperationState.WaitingForAirPods,
                    "stop_preconnect_audio_wake",
                    "Preparing Windows audio repair...",
                    PreConnectWakeStopTimeout,
                    async ct =>
                    {
                        await services.StopPreConnectWakeAsync(ct).ConfigureAwait(true);
                        // Wrapping the void stop call lets it go through the best-effort runner,
                        // so a failing or slow stop cannot abort the repair.
                        return FastConnectStepResult.Ok(false, "", "", false, AirPodsConnectionState.Unknown);
                    }).ConfigureAwait(true);
            }

            // Best-effort: any exception other than context cancellation becomes
            // Fail("Unavailable"), and the flow still proceeds to the retry.
            reset = await RunBestEffortStepAsync(
                context,
                ConnectionOperationState.WaitingForAirPods,
                "reset_a2dp_once",
                "Repairing Windows audio link...",
                ConnectionOperationTimeouts.BluetoothServiceToggle,
                services.ResetA2dpAsync).ConfigureAwait(true);

            // The settle delay runs only after a successful reset; a failed or skipped reset goes
            // straight to the retry.
            if (reset.Success)
            {
                await context.RunPhaseAsync(
                    ConnectionOperationState.WaitingForAirPods,
                    "fast_reconnect_settle",
                    "Waiting for Windows audio to settle...",
                    DefaultSettleTimeout,
                    ct => services.DelayAsync(options.SettleDelay, ct)).ConfigureAwait(true);
            }
        }

        // The second attempt runs whether or not the reset ran, so an endpoint the probe found
        // active is picked up by a fresh connect rather than returned from the probe.
        var retry = await AttemptConnectAndSwitchAsync(context, services, options).ConfigureAwait(true);
        if (retry.Connected && !retry.Stale && (retry.OutputActive || !options.RequireDefaultOutput))
        {
            return await FinishConnectedAsync(context, services, retry, reset.Success).ConfigureAwait(true);
        }

        // Failure result: OutputActive and WakeAudioUsed are reported false even if the retry set
        // them, while Connected, the endpoint id and the failure fields come from the retry.
        return await CompleteAsync(
            context,
            services,
            new FastConnectFlowResult(
                retry.Connected,
                false,
                false,
                reset.Success,
                retry.OutputEndpointId,
                retry.FailureReason,
                retry.FailureMessage)).ConfigureAwait(true);
    }

    /// <summary>
    /// With no deadline there is always budget. For example, 25 s left returns true and 15 s left
    /// returns false.
    /// </summary>
    private static bool HasRepairBudget(ConnectionOperationContext context)
    {
        if (context.DeadlineUtc is not { } deadline)
        {
            return true;
        }

        return deadline - DateTimeOffset.UtcNow >= MinimumRepairBudget;
    }

    /// <summary>
    /// Requires a successful probe; a Fail result that happens to carry OutputActive true still
    /// counts as inactive.
    /// </summary>
    private static bool IsAudioActive(FastConnectStepResult probe)
    {
        return probe.Success && (probe.OutputActive || probe.State is AirPodsConnectionState.StereoEndpointActiveNotDefault or AirPodsConnectionState.StereoOutputActive);
    }

    /// <summary>
    /// Calls ProbeAsync directly with the context token rather than through RunPhaseAsync, so probe
    /// exceptions propagate. A probe is accepted on OutputActive or StereoEndpointActiveNotDefault
    /// without checking Success, and null means the 5 s window passed with neither.
    /// </summary>
    private static async Task<FastConnectStepResult?> WaitForStereoActivationAsync(
        FastConnectFlowServices services,
        ConnectionOperationContext context)
    {
        var deadline = DateTimeOffset.UtcNow + WakeActivationTimeout;
        while (DateTimeOffset.UtcNow < deadline)
        {
            var probe = await services.ProbeAsync(context.CancellationToken).ConfigureAwait(true);
            if (probe.OutputActive || probe.State == AirPodsConnectionState.StereoEndpointActiveNotDefault)
            {
                return probe;
            }

            await services.DelayAsync(WakeActivationPollDelay, context.CancellationToken).ConfigureAwait(true);
        }

        return null;
    }

    private static async Task<ConnectAttempt> AttemptConnectAndSwitchAsync(
        ConnectionOperationContext context,
        FastConnectFlowServices services,
        FastConnectFlowOptions options)
    {
        FastConnectStepResult connect;
        try
        {
            // Connect is not best-effort. A TimeoutException is handled below; any other exception
            // leaves this method and RunAsync.
            connect = await context.RunPhaseAsync(
                ConnectionOperationState.Connecting,
                "connect_to_windows_audio",
                "Connecting to AirPods...",
                options.ConnectTimeout > TimeSpan.Zero
                    ? options.ConnectTimeout
                    : ConnectionOperationTimeouts.ConnectToThisPc,
                services.ConnectAsync).ConfigureAwait(true);
        }
        catch (TimeoutException)
        {
            // After a connect timeout, a 1 s probe checks whether Windows activated audio anyway.
            // If it did, the probe becomes the connect result and fallback is marked. If not, with
            // 20 s or more left, the attempt fails as ConnectTimedOut so RunAsync can try the
            // repair. Otherwise the original timeout is rethrown.
            var timeoutProbe = await RunBestEffortStepAsync(
                context,
                ConnectionOperationState.WaitingForAirPods,
                "probe_after_connect_timeout",
                "Verifying Windows audio handoff...",
                ConnectTimeoutProbeTimeout,
                services.ProbeAsync).ConfigureAwait(true);
            if (IsAudioActive(timeoutProbe))
            {
                context.MarkFallbackUsed();
                connect = timeoutProbe;
            }
            else if (HasRepairBudget(context))
            {
                return ConnectAttempt.Failed(timeoutProbe.OutputEndpointId, "ConnectTimedOut", "Windows did not activate AirPods audio in time.");
            }
            else
            {
                throw;
            }
        }

        // These states point away from this PC or to stale Bluetooth state, so the attempt fails
        // at once and skips the wake and the switch.
        if (!connect.Success && connect.State is AirPodsConnectionState.NontargetDevicePresent
            or AirPodsConnectionState.StaleWindowsBluetoothState
            or AirPodsConnectionState.LikelyConnectedToOtherDevice)
        {
            return ConnectAttempt.Failed(
                connect.OutputEndpointId,
                string.IsNullOrWhiteSpace(connect.ErrorKind) ? "ConnectFailed" : connect.ErrorKind,
                connect.Message);
        }

        var outputActive = connect.OutputActive;
        var outputEndpointId = connect.OutputEndpointId;
        var wakeAudioUsed = false;
        // Wake is tried only for a present but inactive stereo endpoint with a known id, and only
        // when output is not already active.
        if (!outputActive && options.EnableWakeAudio
            && connect.State == AirPodsConnectionState.StereoEndpointPresentInactive
            && !string.IsNullOrWhiteSpace(outputEndpointId))
        {
            wakeAudioUsed = await RunBestEffortBoolAsync(
                context,
                ConnectionOperationState.WaitingForAirPods,
                "wake_inactive_stereo",
                "Activating AirPods audio...",
                ConnectionOperationTimeouts.WakeAudio,
                ct => services.WakeAudioAsync(outputEndpointId, ct)).ConfigureAwait(true);
            if (wakeAudioUsed)
            {
                // If activation is not seen within the polling window, the original connect result
                // and endpoint are kept.
                var refreshed = await WaitForStereoActivationAsync(services, context).ConfigureAwait(true);
                if (refreshed is not null)
                {
                    connect = refreshed;
                    outputActive = refreshed.OutputActive;
                    outputEndpointId = refreshed.OutputEndpointId;
                }
            }
        }

        // Without the default-output requirement, success is judged only by IsAudioActive on the
        // possibly refreshed connect result. Failure is marked Stale, so RunAsync accepts this
        // attempt exactly when audio is active.
        if (!options.RequireDefaultOutput)
        {
            return new ConnectAttempt(
                IsAudioActive(connect),
                outputActive,
                Stale: !IsAudioActive(connect),
                WakeAudioUsed: wakeAudioUsed,
                OutputEndpointId: outputEndpointId,
                FailureReason: IsAudioActive(connect) ? "" : "AudioEndpointInactive",
                FailureMessage: IsAudioActive(connect) ? "" : "Windows has not activated the selected headphones audio link.");
        }

        // The switch is attempted only when connect reports a spatial endpoint without stereo or a
        // stereo endpoint that is active but not the default.
        if (!outputActive && connect.State is AirPodsConnectionState.SpatialEndpointPresentNoStereo or AirPodsConnectionState.StereoEndpointActiveNotDefault)
        {
            // Not best-effort: exceptions or timeouts from the switch propagate out of the flow.
            var output = await context.RunPhaseAsync(
                ConnectionOperationState.SwitchingOutput,
                "switch_output_to_airpods_stereo",
                "Switching output to AirPods Stereo...",
                ConnectionOperationTimeouts.OutputSwitch,
                services.SwitchOutputAsync).ConfigureAwait(true);
            // Output counts as active only if the switch both succeeded and reported active. A
            // blank endpoint id from the switch keeps the earlier one.
            outputActive = output.Success && output.OutputActive;
            if (!string.IsNullOrWhiteSpace(output.OutputEndpointId))
            {
                outputEndpointId = output.OutputEndpointId;
            }

            if (!outputActive)
            {
                // A failed switch gets one more polling window. A refreshed probe overwrites the
                // endpoint id even when its id is blank.
                var refreshed = await WaitForStereoActivationAsync(services, context).ConfigureAwait(true);
                if (refreshed is not null)
                {
                    connect = refreshed;
                    outputActive = refreshed.OutputActive;
                    outputEndpointId = refreshed.OutputEndpointId;
                }
            }

            if (!outputActive && connect.State == AirPodsConnectionState.StereoEndpointPresentInactive)
            {
                return new ConnectAttempt(Connected: true, OutputActive: false, Stale: true, WakeAudioUsed: wakeAudioUsed, OutputEndpointId: outputEndpointId, FailureReason: "", FailureMessage: "");
            }

            // The switch failed and polling did not help. Connected mirrors the connect result,
            // and the reason falls back to OutputSwitchFailed when the switch gave no ErrorKind.
            if (!outputActive)
            {
                return new ConnectAttempt(
                    Connected: connect.Success,
                    OutputActive: false,
                    Stale: false,
                    WakeAudioUsed: wakeAudioUsed,
                    OutputEndpointId: outputEndpointId,
                    FailureReason: string.IsNullOrWhiteSpace(output.ErrorKind) ? "OutputSwitchFailed" : output.ErrorKind,
                    FailureMessage: output.Message);
            }
        }

        // A failed Connect that left output inactive is a failed attempt, whatever its state.
        if (!connect.Success && !outputActive)
        {
            return ConnectAttempt.Failed(
                outputEndpointId,
                string.IsNullOrWhiteSpace(connect.ErrorKind) ? "ConnectFailed" : connect.ErrorKind,
                connect.Message);
        }

        // Connected with a possibly inactive output. For example, a successful connect in
        // StereoEndpointPresentInactive with wake disabled gives Connected true, Stale false and
        // OutputActive false, which RunAsync rejects while default output is required.
        return new ConnectAttempt(
            Connected: true,
            OutputActive: outputActive,
            Stale: !outputActive && connect.State is AirPodsConnectionState.SpatialEndpointPresentNoStereo
                or AirPodsConnectionState.NoCoreAudioEndpoint
                or AirPodsConnectionState.StaleWindowsBluetoothState,
            WakeAudioUsed: wakeAudioUsed,
            OutputEndpointId: outputEndpointId,
            FailureReason: "",
            FailureMessage: "");
    }

    /// <summary>
    /// Success path, so the failure fields are empty and Connected is forced true.
    /// </summary>
    private static Task<FastConnectFlowResult> FinishConnectedAsync(
        ConnectionOperationContext context,
        FastConnectFlowServices services,
        ConnectAttempt attempt,
        bool quickDisconnectSucceeded)
    {
        return CompleteAsync(
            context,
            services,
            new FastConnectFlowResult(
                Connected: true,
                OutputActive: attempt.OutputActive,
                WakeAudioUsed: attempt.WakeAudioUsed,
                QuickDisconnectSucceeded: quickDisconnectSucceeded,
                OutputEndpointId: attempt.OutputEndpointId,
                FailureReason: "",
                FailureMessage: ""));
    }

    /// <summary>
    /// Only cancellation of the context's own token is rethrown. Every other exception, including
    /// phase timeouts and cancellations from other tokens, becomes Fail("Unavailable") with
    /// fallback marked.
    /// </summary>
    private static async Task<FastConnectStepResult> RunBestEffortStepAsync(
        ConnectionOperationContext context,
        ConnectionOperationState state,
        string phase,
        string message,
        TimeSpan timeout,
        Func<CancellationToken, Task<FastConnectStepResult>> work)
    {
        try
        {
            return await context.RunPhaseAsync(state, phase, message, timeout, work).ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (context.CancellationToken.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            context.MarkFallbackUsed();
            return FastConnectStepResult.Fail("Unavailable", "", false, "", AirPodsConnectionState.Unknown);
        }
    }

    /// <summary>
    /// True maps to Ok and false to Fail, so a false result, a timeout and an exception all come
    /// back as false.
    /// </summary>
    private static async Task<bool> RunBestEffortBoolAsync(
        ConnectionOperationContext context,
        ConnectionOperationState state,
        string phase,
        string message,
        TimeSpan timeout,
        Func<CancellationToken, Task<bool>> work)
    {
        var result = await RunBestEffortStepAsync(
            context,
            state,
            phase,
            message,
            timeout,
            async ct =>
            {
                var ok = await work(ct).ConfigureAwait(true);
                return ok
                    ? FastConnectStepResult.Ok(false, "", "", false, AirPodsConnectionState.Unknown)
                    : FastConnectStepResult.Fail("Unavailable", "", false, "", AirPodsConnectionState.Unknown);
            }).ConfigureAwait(true);
        return result.Success;
    }

    /// <summary>
    /// A diagnostics failure never changes the returned result; it only marks fallback, and only
    /// context cancellation escapes.
    /// </summary>
    private static async Task<FastConnectFlowResult> CompleteAsync(
        ConnectionOperationContext context,
        FastConnectFlowServices services,
        FastConnectFlowResult result)
    {
        try
        {
            await services.WriteDiagnosticsAsync(result, context.CancellationToken).ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (context.CancellationToken.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            context.MarkFallbackUsed();
        }

        return result;
    }

    private sealed record ConnectAttempt(
        bool Connected,
        bool OutputActive,
        bool Stale,
        bool WakeAudioUsed,
        string OutputEndpointId,
        string FailureReason,
        string FailureMessage)
    {
        /// <summary>
        /// Every flag is false, so RunAsync never accepts a failed attempt.
        /// </summary>
        public static ConnectAttempt Failed(string outputEndpointId, string failureReason, string failureMessage)
        {
            return new ConnectAttempt(
                Connected: false,
                OutputActive: false,
                Stale: false,
                WakeAudioUsed: false,
                outputEndpointId,
                failureReason,
                failureMessage);
        }
    }
}
