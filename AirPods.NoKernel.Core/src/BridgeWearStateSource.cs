/*
 * Polls the bridge every 50 ms. Each tick reads the current context and sends UseAndStart when the
 * device is connected, eligible and preferred, or Disable otherwise. It raises CommandCompleted
 * with the reply, then turns the reply into a wear observation. A candidate must pass checks for
 * sample order, connection generation, consistency, freshness and publish pacing. Changes that
 * need no confirmation are published at once; others wait one debounce and are published only if
 * nothing reset the state in the meantime. _lifecycleGate serializes start and stop, _stateGate
 * guards the shared wear state, and every reset bumps an epoch that invalidates confirmations
 * already waiting.
 */
namespace AirPods.NoKernel.Core;

public sealed class BridgeWearStateSource(
    IDriverBridgeCommandClient client,
    Func<(bool Connected, bool Eligible, bool Preferred, string DeviceId)> context,
    Func<bool>? emitWear = null,
    Func<string, string>? commandTarget = null) : IWearStateSource, IAsyncDisposable
{
    public static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(50);
    private readonly IDriverBridgeCommandClient _client = client;
    private readonly Func<(bool Connected, bool Eligible, bool Preferred, string DeviceId)> _context = context;
    /// <summary>
    /// With no emitWear supplied, publishing is never suppressed by this check.
    /// </summary>
    private readonly Func<bool> _emitWear = emitWear ?? (() => true);
    /// <summary>
    /// With no mapping supplied, commands are addressed to the device id itself.
    /// </summary>
    private readonly Func<string, string> _commandTarget = commandTarget ?? (id => id);
    /// <summary>
    /// Only one StartAsync or StopAsync runs at a time, so a stop cannot interleave with a start.
    /// </summary>
    private readonly SemaphoreSlim _lifecycleGate = new(1, 1);
    /// <summary>
    /// Guards every wear field below; the poll loop, debounce tasks, continuations and StopAsync
    /// all take it.
    /// </summary>
    private readonly object _stateGate = new();
    private CancellationTokenSource? _runCts;
    private Task? _runTask;
    private CancellationTokenSource? _pendingCts;
    /// <summary>
    /// _published is the last observation raised; _pending is a candidate waiting out the debounce.
    /// </summary>
    private WearObservation? _published;
    private WearObservation? _pending;
    /// <summary>
    /// Key of the last polled context; a different key on the next poll resets all wear state.
    /// </summary>
    private string _contextKey = "";
    private string _lastGeneration = "";
    /// <summary>
    /// Highest sample id seen since the last reset, used to spot repeated or older samples.
    /// </summary>
    private long _lastSampleId;
    private DateTimeOffset _lastPublishedAt;
    /// <summary>
    /// Bumped by every ResetState; a confirmation captures it and publishes nothing once it has
    /// changed.
    /// </summary>
    private int _epoch;
    private long _publishedSampleId;
    /// <summary>
    /// In-flight confirmations, kept so StopAsync can await them; each removes itself when it
    /// finishes.
    /// </summary>
    private readonly HashSet<Task> _debounceTasks = [];

    public event EventHandler<WearObservation>? ObservationReceived;
    public event EventHandler<DriverBridgeCommandOutcome>? CommandCompleted;

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        await _lifecycleGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A second start while a loop exists does nothing.
            if (_runTask is not null) return;
            // Linked, so cancelling the caller's start token also ends the loop.
            _runCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Not awaited: the loop runs in the background until _runCts is cancelled.
            _runTask = RunAsync(_runCts.Token);
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        await _lifecycleGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Cancelling before the reset means a reply that lands afterwards is discarded in
            // Process, not republished over the cleared state.
            _runCts?.Cancel();
            lock (_stateGate)
            {
                ResetState();
            }
            if (_runTask is not null)
            {
                try
                {
                    // The loop ends with OperationCanceledException once _runCts is cancelled;
                    // that expected exception is swallowed.
                    await _runTask.WaitAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (_runCts?.IsCancellationRequested == true)
                {
                }
            }
            Task[] debounceTasks;
            lock (_stateGate)
            {
                // Copied under the lock because continuations remove entries from the set
                // concurrently.
                debounceTasks = [.. _debounceTasks];
            }
            // These confirmations were already cancelled by the reset, so they finish promptly.
            await Task.WhenAll(debounceTasks).WaitAsync(cancellationToken).ConfigureAwait(false);
            // Clearing the task lets a later StartAsync begin a new loop.
            _runTask = null;
            _runCts?.Dispose();
            _runCts = null;
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    public async ValueTask DisposeAsync() => await StopAsync().ConfigureAwait(false);

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(PollInterval);
        // Polls run one after another, so a slow SendAsync delays the next tick rather than
        // overlapping it; cancellation throws here and ends the loop.
        while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
            await PollOnceAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// For example, (true, true, false, "d1") gives "True|True|False|d1"; a change in any field
    /// counts as a new context.
    /// </summary>
    private static string Key((bool Connected, bool Eligible, bool Preferred, string DeviceId) context)
        => $"{context.Connected}|{context.Eligible}|{context.Preferred}|{context.DeviceId}";

    private async Task PollOnceAsync(CancellationToken cancellationToken)
    {
        var context = _context();
        var key = Key(context);
        lock (_stateGate)
        {
            // A new context drops all samples and pending wear from the old one before this poll's
            // reply is processed.
            if (_contextKey != key)
            {
                ResetState();
                _contextKey = key;
            }
        }
        var desired = context.Connected && context.Eligible && context.Preferred;
        var action = desired ? DriverBridgeCommandAction.UseAndStart : DriverBridgeCommandAction.Disable;
        // The command token is _runCts's, so a stop can abandon a send in flight.
        var outcome = await _client.SendAsync(action, cancellationToken, _commandTarget(context.DeviceId)).
            ConfigureAwait(false);
        // Raised for every reply, before any filtering and outside the lock.
        CommandCompleted?.Invoke(this, outcome);
        Process(desired, context.DeviceId, outcome);
    }

    private void Process(
        bool desired, string deviceId, DriverBridgeCommandOutcome outcome)
    {
        lock (_stateGate)
        {
            // A stop that cancelled this poll has already reset the state; its reply is dropped.
            if (_runCts?.IsCancellationRequested == true) return;
            // Captured so the confirmation can check later that the context has not moved.
            var contextKey = _contextKey;
            // The reply shows the wear already published while a change is pending, so the pending
            // change is abandoned. When nothing is pending, processing continues.
            if (MatchesDesiredObservation(
                _published, deviceId, contextKey, desired, outcome.State) && _pending is not null)
            {
                CancelPending();
                return;
            }
            var candidate = ObservationFor(deviceId, outcome.State, desired);
            // The sample is a repeat or older, or it comes from a new generation. For example,
            // last 7 and published 5: a repeat sample 7 moves the watermark to max(7,7) and adopts
            // the generation. Because 7 > 5, it is dropped, with the pending change cancelled,
            // unless HasPostCommandEvidence accepts it.
            if (candidate.SampleId <= _lastSampleId || candidate.ConnectionGeneration != _lastGeneration)
            {
                _lastSampleId = Math.Max(_lastSampleId, candidate.SampleId);
                _lastGeneration = candidate.ConnectionGeneration;
                if (_published is not null && candidate.SampleId > _publishedSampleId
                    && !WearObservationFreshness.
                        HasPostCommandEvidence(candidate, outcome.State, desired))
                {
                    CancelPending();
                    return;
                }
            }
            // Any failed gate cancels the pending change. Consistency is checked against the
            // watermark already updated above, and pacing against the time of the last publish.
            if (!_emitWear() || !candidate.IsConsistentWith(desired, outcome.State, _lastSampleId)
                || !candidate.IsFresh(DateTimeOffset.UtcNow)
                || !WearTransitionCoordinator.ShouldPublish(
                    _published, candidate, DateTimeOffset.UtcNow, _lastPublishedAt))
            {
                CancelPending();
                return;
            }
            // Published at once, with a zero ConfirmationSpan marking it as unconfirmed by
            // debounce.
            if (!WearTransitionCoordinator.RequiresConfirmation(_published, candidate))
            {
                var immediate = candidate with { ConfirmationSpan = TimeSpan.Zero };
                _published = immediate;
                _pending = null;
                _lastPublishedAt = DateTimeOffset.UtcNow;
                _publishedSampleId = immediate.SampleId;
                ObservationReceived?.Invoke(this, immediate);
                return;
            }
            // The same candidate is already waiting, so its timer is left running; restarting it
            // on every identical poll would postpone the publish indefinitely.
            if (_pending is { } current
                && current.DeviceKey == candidate.DeviceKey
                && current.ConnectionGeneration == candidate.ConnectionGeneration
                && current.DesiredPreferred == candidate.DesiredPreferred
                && current.Evidence == candidate.Evidence
                && current.Action == candidate.Action
                && current.Attempt == candidate.Attempt
                && current.Reason == candidate.Reason
                && current.Outcome == candidate.Outcome
                && current.OutcomeCode == candidate.OutcomeCode
                && current.SampleId == candidate.SampleId)
            {
                return;
            }
            // The newer candidate replaces the old one, and the old confirmation is cancelled, so
            // only the latest can publish. The new token is linked to the run, so a stop cancels
            // it too.
            _pending = candidate;
            _pendingCts?.Cancel();
            _pendingCts?.Dispose();
            _pendingCts = CancellationTokenSource.CreateLinkedTokenSource(_runCts?.Token ?? CancellationToken.None);
            var token = _pendingCts.Token;
            var epoch = _epoch;
            var task = ConfirmChangeAsync(contextKey, epoch, token);
            _debounceTasks.Add(task);
            // The continuation runs on any completion, including cancellation, so the set never
            // keeps finished tasks.
            _ = task.ContinueWith(
                finished => RemoveDebounceTask(finished),
                TaskScheduler.Default
            );
        }
    }

    private async Task ConfirmChangeAsync(
        string contextKey, int epoch, CancellationToken cancellationToken)
    {
        try
        {
            // Cancellation during the wait throws, which the catch below swallows.
            await Task.Delay(WearTransitionCoordinator.BridgeDebounce, cancellationToken).
                ConfigureAwait(false);
            WearObservation published;
            lock (_stateGate)
            {
                // Rechecks after the wait: the token, a reset (epoch), the stored key and a fresh
                // read of the live context, emitWear, and whether the pending candidate still
                // exists and is fresh.
                if (cancellationToken.IsCancellationRequested || epoch != _epoch
                    || _contextKey != contextKey
                    || Key(_context()) != contextKey
                    || !_emitWear()
                    || _pending is null || !_pending.IsFresh(DateTimeOffset.UtcNow))
                {
                    return;
                }
                // ConfirmationSpan records the debounce the change waited through.
                published = _pending with
                {
                    ConfirmationSpan = WearTransitionCoordinator.BridgeDebounce
                };
                _published = published;
                _pending = null;
                _lastPublishedAt = DateTimeOffset.UtcNow;
                _publishedSampleId = published.SampleId;
            }
            // Raised after the lock is released.
            ObservationReceived?.Invoke(this, published);
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void CancelPending()
    {
        // Cancelling the token makes the confirmation stop in its delay or fail its recheck.
        _pendingCts?.Cancel();
        _pendingCts?.Dispose();
        _pendingCts = null;
        _pending = null;
    }

    /// <summary>
    /// Keeps _contextKey and _lastPublishedAt, so pacing still counts from the last publish.
    /// </summary>
    private void ResetState()
    {
        CancelPending();
        _published = null;
        _lastSampleId = 0;
        _publishedSampleId = 0;
        _lastGeneration = "";
        _epoch++;
    }

    /// <summary>
    /// Builds the observation one poll gives: a disabled poll or a missing reading is an unreliable
    /// Unknown, stamped now; a reading is stamped when the Bridge captured it.
    /// </summary>
    private static WearObservation ObservationFor(string deviceId, BridgeWearResult? state, bool desired)
    {
        // OneInEar and InEar do not say which bud, so each side stays Unknown; a null reply or any
        // other state maps to Unknown.
        var (pair, side) = state?.State switch
        {
            BridgeWearState.BothInEar => (WearPairState.BothInEar, EarbudWearState.InEar),
            BridgeWearState.AllNotInEar => (WearPairState.NoneInEar, EarbudWearState.OutOfEar),
            BridgeWearState.OneInEar or BridgeWearState.InEar => (WearPairState.OneInEar, EarbudWearState.Unknown),
            _ => (WearPairState.Unknown, EarbudWearState.Unknown)
        };
        var timestamp = state?.CapturedAtUtc ?? DateTimeOffset.UtcNow;
        // A null reply gives "bridge_no_reading" when a start was wanted and "bridge_disabled"
        // otherwise; a real reading keeps its own Source.
        var reason = state is null ? desired ? "bridge_no_reading" : "bridge_disabled" : state.Source;
        // Both sides get the same value. The reliability flag is set only when a start was wanted
        // and the pair state is known, and the observation expires BridgeFreshness after its
        // timestamp.
        return new WearObservation(side, side, WearObservationSource.Bridge, desired && pair != WearPairState.Unknown,
            deviceId, timestamp, timestamp + WearTransitionCoordinator.BridgeFreshness, reason)
        {
            PairState = pair,
            ConnectionGeneration = state?.ConnectionGeneration ?? "",
            SampleId = state?.SampleId ?? 0,
            DesiredPreferred = desired,
            Evidence = state?.EvidenceKind ?? "",
            Action = desired ? DriverBridgeCommandAction.UseAndStart : DriverBridgeCommandAction.Disable,
            Outcome = state?.State.ToString() ?? "",
            OutcomeCode = state is null ? "" : $"{state.PrimaryState:X2}{state.SecondaryState:X2}"
        };
    }

    /// <summary>True when this poll reports the same wear that is already published for the device.</summary>
    private static bool MatchesDesiredObservation(
        WearObservation? published, string deviceId, string contextKey, bool desired, BridgeWearResult? state)
    {
        if (published is null || published.DeviceKey != deviceId || published.DesiredPreferred != desired
            || contextKey.Length == 0)
        {
            return false;
        }
        var current = ObservationFor(deviceId, state, desired);
        // Only pair and side states are compared; sample id, generation and reason do not matter.
        return current.PairState == published.PairState && current.Left == published.Left && current.Right == published.Right;
    }

    private void RemoveDebounceTask(Task done)
    {
        lock (_stateGate)
        {
            _debounceTasks.Remove(done);
        }
    }
}
