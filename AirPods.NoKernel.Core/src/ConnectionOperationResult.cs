/*
 * Defines the outcome record a connection action returns and the context object each running
 * action receives. The coordinator creates one context per run and passes it to the action's
 * delegate. The delegate publishes progress through the context and runs bounded steps with
 * RunPhaseAsync. Each phase is clipped to the run's deadline, cancelled through a token linked to
 * the run's token and logged through the coordinator. An overrun becomes a TimeoutException, which
 * the coordinator reports as TimedOut. The context also carries per-run flags: whether a fallback
 * was used and whether the single A2DP reset has been taken.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace AirPods.NoKernel.Core;

/// <summary>
/// Success, UserCanceled and TimedOut are flags kept beside State. The coordinator's own results
/// set UserCanceled for Canceled, TimedOut for TimedOut and neither for Failed; Success true comes
/// only from the delegate.
/// </summary>
public sealed record ConnectionOperationResult(
    Guid OperationId,
    ConnectionOperationAction Action,
    ConnectionOperationState State,
    bool Success,
    bool UserCanceled,
    bool TimedOut,
    string? ErrorKind,
    string Message,
    long DurationMs,
    bool FallbackUsed)
{
    /// <summary>
    /// Used when a run is rejected because another holds the slot. The coordinator passes the
    /// running operation's id, and the duration is zero because nothing ran.
    /// </summary>
    public static ConnectionOperationResult AlreadyRunning(Guid operationId, ConnectionOperationAction action) =>
        new(
            operationId,
            action,
            ConnectionOperationState.Failed,
            false,
            false,
            false,
            "OperationAlreadyRunning",
            "Another connection action is already running.",
            0,
            false);
}

public sealed class ConnectionOperationContext
{
    private readonly ConnectionOperationCoordinator _coordinator;
    private readonly IProgress<ConnectionOperationSnapshot>? _progress;
    /// <summary>
    /// Counts calls to TryConsumeA2dpReset, not resets actually performed.
    /// </summary>
    private int _a2dpResetsConsumed;

    internal ConnectionOperationContext(
        ConnectionOperationCoordinator coordinator,
        Guid operationId,
        ConnectionOperationAction action,
        DateTimeOffset operationStartedUtc,
        CancellationToken cancellationToken,
        IProgress<ConnectionOperationSnapshot>? progress,
        DateTimeOffset? deadlineUtc = null)
    {
        _coordinator = coordinator;
        _progress = progress;
        OperationId = operationId;
        Action = action;
        OperationStartedUtc = operationStartedUtc;
        CancellationToken = cancellationToken;
        DeadlineUtc = deadlineUtc;
    }

    public Guid OperationId { get; }
    public ConnectionOperationAction Action { get; }
    public DateTimeOffset OperationStartedUtc { get; }
    public CancellationToken CancellationToken { get; }
    public DateTimeOffset? DeadlineUtc { get; }
    /// <summary>
    /// Set by MarkFallbackUsed and never cleared. The coordinator reads it on every result path,
    /// and each phase log entry copies it.
    /// </summary>
    public bool FallbackUsed { get; private set; }

    public void MarkFallbackUsed()
    {
        FallbackUsed = true;
    }

    public bool TryConsumeA2dpReset()
    {
        // Atomic one-shot: the first call raises the count to 1 and returns true, and the second
        // raises it to 2 and returns false, even when calls race on different threads.
        return Interlocked.Increment(ref _a2dpResetsConsumed) <= 1;
    }

    public Task PublishAsync(ConnectionOperationState state, string phase, string message, CancellationToken cancellationToken = default)
    {
        // Goes through the coordinator, so Current and this run's progress sink both see the
        // snapshot.
        return _coordinator.PublishAsync(this, state, phase, message, cancellationToken, _progress);
    }

    public async Task<T> RunPhaseAsync<T>(
        ConnectionOperationState state,
        string phase,
        string message,
        TimeSpan timeout,
        Func<CancellationToken, Task<T>> work)
    {
        // If the deadline has already passed, the phase is neither published nor started.
        if (DeadlineUtc is not null && DateTimeOffset.UtcNow >= DeadlineUtc.Value)
        {
            throw new TimeoutException($"{phase} did not finish before {Action} deadline.");
        }

        if (DeadlineUtc is not null)
        {
            var remaining = DeadlineUtc.Value - DateTimeOffset.UtcNow;
            // Example: a 15 s timeout with 10 s left before the deadline gives a 10 s phase, while
            // a 5 s timeout stays 5 s.
            if (remaining < timeout)
            {
                timeout = remaining;
            }
        }

        await PublishAsync(state, phase, message, CancellationToken).ConfigureAwait(false);
        // Linked so a user cancel of the run reaches the work, while a timeout cancels only this
        // phase's source.
        using var phaseCancellation = CancellationTokenSource.CreateLinkedTokenSource(CancellationToken);
        var stopwatch = Stopwatch.StartNew();
        var task = work(phaseCancellation.Token);
        // The delay is not tied to the run token. On a user cancel, WhenAny therefore waits for
        // the work to end on its own, up to the full timeout.
        var delay = Task.Delay(timeout, CancellationToken.None);
        var completed = await Task.WhenAny(task, delay).ConfigureAwait(false);
        if (completed != task)
        {
            // The work is cancelled and then given up to FinalCleanupGrace to stop before the
            // timeout is reported.
            phaseCancellation.Cancel();
            var finalCleanupGrace = ConnectionOperationTimeouts.FinalCleanupGrace;
            if (finalCleanupGrace > TimeSpan.Zero)
            {
                await Task.WhenAny(task, Task.Delay(finalCleanupGrace, CancellationToken.None)).ConfigureAwait(false);
            }

            if (!task.IsCompleted)
            {
                // A work task still running is left behind. If it later faults, this continuation
                // reads its exception so the fault is observed.
                _ = task.ContinueWith(
                    static t => t.Exception,
                    CancellationToken.None,
                    TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
            }

            stopwatch.Stop();
            await _coordinator.WritePhaseLogAsync(
                    OperationId,
                    Action,
                    phase,
                    OperationStartedUtc,
                    stopwatch.ElapsedMilliseconds,
                    "timed_out",
                    "Timeout",
                    false,
                    true,
                    FallbackUsed)
                .ConfigureAwait(false);
            // The message reports the clipped timeout, so a phase cut short by the deadline shows
            // the shorter figure.
            throw new TimeoutException($"{phase} did not finish within {timeout.TotalMilliseconds:0} ms.");
        }

        try
        {
            // Awaiting the completed task rethrows its exception, which the catches below log and
            // rethrow.
            var result = await task.ConfigureAwait(false);
            stopwatch.Stop();
            await _coordinator.WritePhaseLogAsync(
                    OperationId,
                    Action,
                    phase,
                    OperationStartedUtc,
                    stopwatch.ElapsedMilliseconds,
                    "ok",
                    null,
                    false,
                    false,
                    FallbackUsed)
                .ConfigureAwait(false);
            return result;
        }
        catch (OperationCanceledException)
        {
            stopwatch.Stop();
            // A phase cancelled without CancelCurrent, for example through the caller's token, is
            // logged as a timeout, matching how RunAsync classifies it.
            var userCanceled = _coordinator.IsUserCancellationRequested(OperationId);
            await _coordinator.WritePhaseLogAsync(
                    OperationId,
                    Action,
                    phase,
                    OperationStartedUtc,
                    stopwatch.ElapsedMilliseconds,
                    userCanceled ? "canceled" : "timed_out",
                    userCanceled ? "Canceled" : "Timeout",
                    userCanceled,
                    !userCanceled,
                    FallbackUsed)
                .ConfigureAwait(false);
            throw;
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            await _coordinator.WritePhaseLogAsync(
                    OperationId,
                    Action,
                    phase,
                    OperationStartedUtc,
                    stopwatch.ElapsedMilliseconds,
                    "failed",
                    ex.GetType().Name,
                    false,
                    false,
                    FallbackUsed)
                .ConfigureAwait(false);
            throw;
        }
    }

    public Task RunPhaseAsync(
        ConnectionOperationState state,
        string phase,
        string message,
        TimeSpan timeout,
        Func<CancellationToken, Task> work)
    {
        // Wraps the work so it returns null, reusing the deadline, timeout, logging and
        // cancellation handling of the generic version.
        return RunPhaseAsync<object?>(
            state,
            phase,
            message,
            timeout,
            async cancellationToken =>
            {
                await work(cancellationToken).ConfigureAwait(false);
                return null;
            });
    }
}
