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
    /// When state is left Unknown, it is derived in order: stale wins, then output active, else
    /// AirDevicesConnectedOutputNotActive; e.g. Ok(outputActive: true, stale: true) yields Stale.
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
    /// Fail always records Stale as false and keeps the given state as is, so a failure defaults to
    /// Unknown rather than a derived state.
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
/// PreResetGraceDelay and ConnectTimeout default to zero.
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
    /// Alias of QuickDisconnectSucceeded; both names read the same value.
    /// </summary>
    public bool A2dpResetSucceeded => QuickDisconnectSucceeded;
}

public sealed class FastConnectFlowServices
{
    public required Func<CancellationToken, Task<FastConnectStepResult>> ResetA2dpAsync { get; init; }

    public required Func<CancellationToken, Task<FastConnectStepResult>> ConnectAsync { get; init; }

    public required Func<CancellationToken, Task<FastConnectStepResult>> SwitchOutputAsync { get; init; }

    /// <summary>
    /// The default probe reports failure with kind ProbeUnavailable, so callers must not treat a
    /// failed probe as a lost connection.
    /// </summary>
    public Func<CancellationToken, Task<FastConnectStepResult>> ProbeAsync { get; init; } =
        _ => Task.FromResult(FastConnectStepResult.Fail("ProbeUnavailable", state: AirPodsConnectionState.Unknown));

    public Func<string, CancellationToken, Task<bool>> WakeAudioAsync { get; init; } = (_, _) => Task.FromResult(false);

    public Func<CancellationToken, Task<bool>> StartPreConnectWakeAsync { get; init; } = _ => Task.FromResult(false);

    public Func<CancellationToken, Task> StopPreConnectWakeAsync { get; init; } = _ => Task.CompletedTask;

    /// <summary>
    /// Defaults to a plain delay, so waiting for an endpoint change lasts the full timeout unless
    /// replaced.
    /// </summary>
    public Func<TimeSpan, CancellationToken, Task> WaitForEndpointChangeAsync { get; init; } = Task.Delay;

    public Func<TimeSpan, CancellationToken, Task> DelayAsync { get; init; } = Task.Delay;

    public Func<FastConnectFlowResult, CancellationToken, Task> WriteDiagnosticsAsync { get; init; } =
        (_, _) => Task.CompletedTask;
}
