/*
 * Turns a stream of ear-wear observations from bridge or Bluetooth sources into Removed and
 * Returned smart-pause signals. ObserveAsync runs one caller at a time through a single-slot
 * semaphore, keeps an accepted baseline plus a pending candidate, and records every decision in
 * Status. A differing state replaces the baseline only after it holds for the debounce span or
 * arrives with a confirmation span at least that long. A signal is emitted only once a both-in-ear
 * baseline has armed the coordinator. A disabled call, a new context key or ResetAsync clears all
 * of this state.
 */
namespace AirPods.NoKernel.Core;

public sealed class WearTransitionCoordinator
{
    public static readonly TimeSpan BridgeFreshness = TimeSpan.FromMilliseconds(1500);
    /// <summary>
    /// Time a changed wear state must hold before it replaces the baseline; bridge samples use the
    /// shorter BridgeDebounce instead.
    /// </summary>
    public static readonly TimeSpan TransitionDebounce = TimeSpan.FromMilliseconds(150);
    public static readonly TimeSpan BridgeDebounce = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// Something new to publish: a first sample, or a change of wear, reliability or request, at
    /// most once per bridge debounce.
    /// </summary>
    public static bool ShouldPublish(WearObservation? published, WearObservation candidate, DateTimeOffset now, DateTimeOffset lastPublishedAt)
    {
        // With nothing published yet, the first sample goes out at once, without any debounce.
        if (published is null) return true;
        var changed = !SameWear(published, candidate) || published.Reliable != candidate.Reliable
            || published.DesiredPreferred != candidate.DesiredPreferred;
        // A change 80 ms after the last publish returns false and is not queued; only a later call
        // made at least 100 ms after it publishes, and only if the sample still differs.
        return changed && now - lastPublishedAt >= BridgeDebounce;
    }

    /// <summary>Only a change between two reliable readings waits for confirmation.</summary>
    public static bool RequiresConfirmation(WearObservation? published, WearObservation candidate) =>
        published is { Reliable: true } && candidate.Reliable && !SameWear(published, candidate);

    /// <summary>
    /// Keeps ObserveAsync and ResetAsync from interleaving their updates to the fields below.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private WearObservation? _baseline;
    /// <summary>
    /// A differing state that is still waiting out its debounce; _candidateSince holds the time it
    /// was first seen.
    /// </summary>
    private WearObservation? _candidate;
    /// <summary>
    /// First sample of a bridge bootstrap, waiting for a second matching, newer sample.
    /// </summary>
    private WearObservation? _bridgeBaselineCandidate;
    private string _contextKey = "";
    private DateTimeOffset _candidateSince;
    /// <summary>
    /// Becomes true only once a baseline has both buds in ear; while false, no transition is
    /// returned.
    /// </summary>
    private bool _armed;

    public WearTransitionStatus Status { get; private set; } =
        new(null, WearObservationSource.Unknown, false, "waiting_for_reliable_signal", DateTimeOffset.UtcNow);

    public async Task<WearTransition?> ObserveAsync(
        WearObservation observation,
        string contextKey,
        bool enabled,
        DateTimeOffset now,
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!enabled)
            {
                ResetCore(contextKey, "disabled", now);
                return null;
            }

            if (!string.Equals(_contextKey, contextKey, StringComparison.Ordinal))
            {
                ResetCore(contextKey, "context_changed", now);
            }

            if (!observation.Reliable || !observation.IsKnown || !observation.IsFresh(now))
            {
                // Dropping the candidate means a pending change must restart its debounce after
                // any unusable sample.
                _candidate = null;
                // An unusable sample from a source other than the baseline's leaves the baseline,
                // arming and Status untouched.
                if (_baseline is not null && _baseline.Source != observation.Source)
                {
                    return null;
                }

                // A stale or ambiguous sample forgets the baseline and disarms; other unreliable
                // reasons keep both.
                if (!observation.IsFresh(now) || observation.Reason == "ambiguous_signal")
                {
                    _baseline = null;
                    _armed = false;
                }
                Status = new WearTransitionStatus(
                    observation,
                    Status.ActiveSource,
                    _armed,
                    observation.Reason is "ambiguous_signal" or "waiting_for_return_evidence"
                        ? observation.Reason
                        : "waiting_for_reliable_signal",
                    now);
                return null;
            }

            // A fresh bridge baseline suppresses Bluetooth samples; once it goes stale, a
            // Bluetooth sample falls through and re-baselines on the source change below.
            var activeBridge = _baseline;
            if (activeBridge is not null
                && activeBridge.Source == WearObservationSource.Bridge
                && activeBridge.IsFresh(now)
                && observation.Source == WearObservationSource.Bluetooth)
            {
                Status = new WearTransitionStatus(
                    activeBridge,
                    WearObservationSource.Bridge,
                    _armed,
                    "bridge_has_priority",
                    now);
                return null;
            }

            if (observation.Source == WearObservationSource.Bridge
                && observation.ConnectionGeneration.Length == 0
                && (_baseline is null
                    || _baseline.Source != WearObservationSource.Bridge
                    || !string.Equals(_baseline.DeviceKey, observation.DeviceKey, StringComparison.Ordinal)))
            {
                // A bridge app can restart while AirPods remain connected. Its first two verified
                // samples cannot also be used as a cross-restart transition because they do not form
                // a valid native open/close sequence. Every later process is bootstrapped the same way.
                if (_bridgeBaselineCandidate is null
                    || !SameWear(_bridgeBaselineCandidate, observation)
                    || !string.Equals(_bridgeBaselineCandidate.DeviceKey, observation.DeviceKey, StringComparison.Ordinal)
                    || observation.Timestamp <= _bridgeBaselineCandidate.Timestamp)
                {
                    _bridgeBaselineCandidate = observation;
                    Status = new WearTransitionStatus(
                        observation,
                        Status.ActiveSource,
                        _armed,
                        "confirming_bridge_signal",
                        now);
                    return null;
                }

                // Cleared so that the next bootstrap starts from scratch.
                _bridgeBaselineCandidate = null;
            }

            // A change of source, device or connection generation re-baselines without a
            // transition, arming straight from the new sample.
            if (_baseline is not null
                && (_baseline.Source != observation.Source
                    || !string.Equals(_baseline.DeviceKey, observation.DeviceKey, StringComparison.Ordinal)
                    || !string.Equals(_baseline.ConnectionGeneration, observation.ConnectionGeneration, StringComparison.Ordinal)))
            {
                SetBaseline(observation, "source_or_device_changed", now);
                return null;
            }

            if (_baseline is null)
            {
                SetBaseline(observation, "baseline_created", now);
                return null;
            }

            // The same wear refreshes the baseline with the newer sample and drops any candidate;
            // here arming can only switch on, never off.
            if (SameWear(_baseline, observation))
            {
                _baseline = observation;
                _candidate = null;
                if (observation.BothInEar)
                {
                    _armed = true;
                }
                Status = new WearTransitionStatus(
                    observation,
                    observation.Source,
                    _armed,
                    _armed ? "ready" : "waiting_for_both_in_ear",
                    now);
                return null;
            }

            var debounce = observation.Source == WearObservationSource.Bridge
                ? BridgeDebounce
                : TransitionDebounce;
            // Native callers prove a real open/close or removal/reinsertion sequence by including
            // the gap in every sample. Preserve a newly observed state immediately in that case,
            // without weakening debounce for same-process samples with a zero confirmation span.
            bool nativeSequenceConfirmed = observation.ConfirmationSpan >= debounce;
            // A new or different candidate restarts the timer: for a Bluetooth candidate seen at
            // t=0, a matching sample at 100 ms is still stabilizing and one at 160 ms commits.
            if (!nativeSequenceConfirmed
                && (_candidate is null || !SameWear(_candidate, observation)))
            {
                _candidate = observation;
                _candidateSince = now;
                Status = new WearTransitionStatus(observation, observation.Source, _armed, "stabilizing", now);
                return null;
            }

            if (!nativeSequenceConfirmed && now - _candidateSince < debounce)
            {
                Status = new WearTransitionStatus(observation, observation.Source, _armed, "stabilizing", now);
                return null;
            }

            // From here the observation is committed as the new baseline whatever the outcome
            // below.
            var previous = _baseline;
            _baseline = observation;
            _candidate = null;

            // While unarmed, a committed change never signals; it arms only if both buds are now
            // in ear.
            if (!_armed)
            {
                _armed = observation.BothInEar;
                Status = new WearTransitionStatus(
                    observation,
                    observation.Source,
                    _armed,
                    _armed ? "ready" : "waiting_for_both_in_ear",
                    now);
                return null;
            }

            // Removed fires only when the baseline goes from both in ear to anything less.
            if (previous.BothInEar && !observation.BothInEar)
            {
                Status = new WearTransitionStatus(observation, observation.Source, true, "removed", now);
                return new WearTransition(SmartPauseSignal.Removed, previous, observation, now);
            }

            if (!previous.BothInEar && observation.BothInEar)
            {
                // The candidate is already cleared, so the next both-in-ear sample differs from
                // the restored baseline again and must pass the debounce once more before it can
                // return.
                if (!observation.ResumeConfirmed)
                {
                    // Re-baseline the insertion without releasing the armed state. Resume still needs
                    // fresh media-control evidence, so a stale prior click cannot resume by itself.
                    _baseline = previous;
                    Status = new WearTransitionStatus(
                        observation,
                        observation.Source,
                        _armed,
                        "waiting_for_return_evidence",
                        now);
                    return null;
                }

                Status = new WearTransitionStatus(observation, observation.Source, true, "returned", now);
                return new WearTransition(SmartPauseSignal.Returned, previous, observation, now);
            }

            // Changes that never cross the both-in-ear boundary, such as one bud out becoming both
            // out, update the baseline silently.
            Status = new WearTransitionStatus(observation, observation.Source, _armed, "side_state_changed", now);
            return null;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task ResetAsync(
        string contextKey,
        string reason,
        DateTimeOffset now,
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ResetCore(contextKey, reason, now);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Unlike the debounced path, this arms directly from the sample and clears any bridge
    /// bootstrap.
    /// </summary>
    private void SetBaseline(WearObservation observation, string reason, DateTimeOffset now)
    {
        _baseline = observation;
        _candidate = null;
        _bridgeBaselineCandidate = null;
        _armed = observation.BothInEar;
        Status = new WearTransitionStatus(observation, observation.Source, _armed, reason, now);
    }

    /// <summary>
    /// Also stores the context key, so the next ObserveAsync with the same key does not reset
    /// again.
    /// </summary>
    private void ResetCore(string contextKey, string reason, DateTimeOffset now)
    {
        _contextKey = contextKey;
        _baseline = null;
        _candidate = null;
        _bridgeBaselineCandidate = null;
        _armed = false;
        Status = new WearTransitionStatus(null, WearObservationSource.Unknown, false, reason, now);
    }

    /// <summary>
    /// Compares only the pair state and each side, so differences in source, reliability or time
    /// never count as a wear change.
    /// </summary>
    private static bool SameWear(WearObservation left, WearObservation right)
        => left.PairState == right.PairState && left.Left == right.Left && left.Right == right.Right;
}
