/*
 * Decides, one Evaluate call at a time, whether the AAP session needs a recovery step: hold, send
 * a wake, restart the bridge once, or enter a cool-down. Evaluate reads a snapshot of the inputs
 * and the current time. It keeps episode state across calls: the wake count, the last step time,
 * whether the bridge restart was used, and whether any wake opened the session. The caller feeds
 * wake outcomes back through ReportWakeResult. Readiness, a disabled driver or no selected device
 * resets all state. When a cool-down expires, a new episode starts.
 */
namespace AirPods.NoKernel.Core;

public sealed record AapRecoveryInputs(
    bool AdvancedDriverEnabled,
    bool HasSelectedDevice,
    bool BridgeRunning,
    bool BridgeStarting,
    bool ReadinessPassed,
    bool StereoActive,
    bool OperationInFlight,
    bool Suppressed);

/// <summary>
/// WakeAttempts is the count within the current burst; it is 0 for a bridge restart.
/// </summary>
public sealed record AapRecoveryDecision(AapRecoveryStep Step, string Reason, int WakeAttempts)
{
    public static readonly AapRecoveryDecision Hold = new(AapRecoveryStep.Hold, "", 0);
}

public sealed class AapRecoveryLadder
{
    public const int DefaultWakesPerBurst = 4;
    public static readonly TimeSpan DefaultWakeInterval = TimeSpan.FromSeconds(15);
    public static readonly TimeSpan DefaultCoolDown = TimeSpan.FromMinutes(10);

    private readonly TimeSpan _wakeInterval;
    private readonly TimeSpan _coolDown;
    private readonly int _wakesPerBurst;

    private int _wakeAttempts;
    private bool _bridgeRestartUsed;
    private bool _wakeOpenedInEpisode;
    private DateTimeOffset _lastStepUtc = DateTimeOffset.MinValue;
    private DateTimeOffset _coolDownUntilUtc = DateTimeOffset.MinValue;

    public AapRecoveryLadder(TimeSpan? wakeInterval = null, TimeSpan? coolDown = null, int wakesPerBurst = DefaultWakesPerBurst)
    {
        _wakeInterval = wakeInterval ?? DefaultWakeInterval;
        _coolDown = coolDown ?? DefaultCoolDown;
        // A zero or negative setting is clamped, so each burst allows at least one wake.
        _wakesPerBurst = Math.Max(1, wakesPerBurst);
    }

    public int WakeAttempts => _wakeAttempts;

    public AapRecoveryDecision Evaluate(AapRecoveryInputs inputs, DateTimeOffset nowUtc)
    {
        if (!inputs.AdvancedDriverEnabled || !inputs.HasSelectedDevice)
        {
            Reset();
            return AapRecoveryDecision.Hold;
        }

        if (inputs.ReadinessPassed)
        {
            NotifyReady();
            return AapRecoveryDecision.Hold;
        }

        // Returns without touching state, so the burst count and timers carry over while the
        // bridge starts or an operation runs.
        if (!inputs.BridgeRunning || inputs.BridgeStarting || inputs.OperationInFlight || inputs.Suppressed)
        {
            return AapRecoveryDecision.Hold;
        }

        if (nowUtc < _coolDownUntilUtc)
        {
            return AapRecoveryDecision.Hold;
        }

        // Reached only after a cool-down has expired. The episode is cleared so a fresh burst can
        // begin.
        if (_coolDownUntilUtc != DateTimeOffset.MinValue)
        {
            ResetEpisode();
        }

        if (!inputs.StereoActive)
        {
            return AapRecoveryDecision.Hold;
        }

        // On the first step _lastStepUtc is MinValue, so the gap is huge and the wake goes out at
        // once. With the defaults, wakes go out at 0, 15, 30 and 45 seconds, and the next step
        // comes at 60 seconds.
        if (nowUtc - _lastStepUtc < _wakeInterval)
        {
            return AapRecoveryDecision.Hold;
        }

        if (_wakeAttempts < _wakesPerBurst)
        {
            _wakeAttempts++;
            _lastStepUtc = nowUtc;
            return new AapRecoveryDecision(AapRecoveryStep.Wake, "aap_wake", _wakeAttempts);
        }

        // If no wake in this episode reported that the session opened, a bridge restart is
        // skipped. For example, four unopened wakes lead to a 10-minute cool-down at 60 seconds.
        if (!_wakeOpenedInEpisode)
        {
            _coolDownUntilUtc = nowUtc + _coolDown;
            return new AapRecoveryDecision(AapRecoveryStep.CoolDown, "aap_wake_unavailable_cooldown", _wakeAttempts);
        }

        if (!_bridgeRestartUsed)
        {
            _bridgeRestartUsed = true;
            // Clearing the count gives a second full burst after the restart. Because
            // _bridgeRestartUsed stays set, the burst after that ends in the cool-down below.
            _wakeAttempts = 0;
            _lastStepUtc = nowUtc;
            return new AapRecoveryDecision(AapRecoveryStep.RestartBridge, "aap_wake_exhausted_bridge_restart", 0);
        }

        _coolDownUntilUtc = nowUtc + _coolDown;
        return new AapRecoveryDecision(AapRecoveryStep.CoolDown, "aap_recovery_cooldown", _wakeAttempts);
    }

    public void NotifyReady()
    {
        Reset();
    }

    public void ReportWakeResult(bool opened)
    {
        // The flag is sticky. One opened wake anywhere in the episode is enough to allow the
        // bridge restart.
        _wakeOpenedInEpisode |= opened;
    }

    /// <summary>
    /// Pushes the next wake or restart a full wake interval past nowUtc, without using up an
    /// attempt.
    /// </summary>
    public void DeferNextStep(DateTimeOffset nowUtc)
    {
        _lastStepUtc = nowUtc;
    }

    public void Reset()
    {
        ResetEpisode();
        _coolDownUntilUtc = DateTimeOffset.MinValue;
    }

    private void ResetEpisode()
    {
        _wakeAttempts = 0;
        _bridgeRestartUsed = false;
        _wakeOpenedInEpisode = false;
        _lastStepUtc = DateTimeOffset.MinValue;
        _coolDownUntilUtc = DateTimeOffset.MinValue;
    }
}
