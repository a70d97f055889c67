/*
 * Runs one connection action at a time and turns its outcome into a single result, progress
 * snapshots and JSON-lines log entries. RunAsync claims the single active slot under a lock and
 * builds a ConnectionOperationContext with a linked cancellation token and an optional deadline.
 * It then publishes a starting snapshot and awaits the caller's delegate. Exceptions from the
 * delegate become Canceled, TimedOut or Failed results; the slot is then released, and a final
 * snapshot and log entry are written. CancelCurrent, IsRunning and IsUserCancellationRequested
 * read or change the same lock-protected slot, and PublishAsync keeps Current as the latest
 * snapshot.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace AirPods.NoKernel.Core;

public sealed class ConnectionOperationCoordinator
{
    /// <summary>
    /// One log shared by all operations. Its PrivacyMode is set at the start of each run and again
    /// before every final entry, and phase entries use whatever value is set at that moment.
    /// </summary>
    private readonly JsonlLog _log;
    /// <summary>
    /// Guards the three fields below as one unit: the active token source, its operation id and the
    /// user-cancel flag.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Non-null exactly while an operation holds the slot; IsRunning and the reject check in
    /// RunAsync both test this field.
    /// </summary>
    private CancellationTokenSource? _activeCancellation;
    private Guid _activeOperationId;
    /// <summary>
    /// Set only by CancelCurrent, so a cancellation with this flag clear is classified as a timeout
    /// rather than a user cancel.
    /// </summary>
    private bool _userCancelRequested;

    /// <summary>
    /// Placeholder shown before any run: empty id, Idle, not active and not cancelable. Only
    /// PublishAsync replaces it, so after a run it keeps that run's final snapshot rather than
    /// going back to Idle.
    /// </summary>
    public ConnectionOperationSnapshot Current { get; private set; } = new(
        Guid.Empty,
        ConnectionOperationAction.ConnectToThisPc,
        ConnectionOperationState.Idle,
        "",
        "Ready.",
        DateTimeOffset.MinValue,
        false,
        false);

    public ConnectionOperationCoordinator(string? logPath = null)
    {
        // With no path given, entries go to the shared connection-operations log path.
        _log = new JsonlLog(logPath ?? NoKernelLogPaths.ConnectionOperations);
    }

    public bool IsRunning
    {
        get
        {
            lock (_gate)
            {
                return _activeCancellation is not null;
            }
        }
    }

    public void CancelCurrent()
    {
        lock (_gate)
        {
            if (_activeCancellation is null)
            {
                return;
            }

            // The flag is set before Cancel, so by the time the delegate's
            // OperationCanceledException reaches RunAsync's filter, the cancellation is already
            // recorded as the user's.
            _userCancelRequested = true;
            _activeCancellation.Cancel();
        }
    }

    /// <summary>
    /// Delegate exceptions are turned into result records rather than rethrown. A call made while
    /// another run holds the slot returns at once without running its delegate.
    /// </summary>
    public async Task<ConnectionOperationResult> RunAsync(
        ConnectionOperationAction action,
        bool privacyMode,
        Func<ConnectionOperationContext, Task<ConnectionOperationResult>> operation,
        IProgress<ConnectionOperationSnapshot>? progress = null,
        CancellationToken cancellationToken = default,
        TimeSpan? budgetOverride = null)
    {
        var operationId = Guid.NewGuid();
        var started = DateTimeOffset.UtcNow;
        CancellationTokenSource linked;
        lock (_gate)
        {
            if (_activeCancellation is not null)
            {
                // The rejection carries the running operation's id, not the new one, and the new
                // caller's progress sink receives the running operation's current snapshot.
                var alreadyRunning = ConnectionOperationResult.AlreadyRunning(_activeOperationId, action);
                progress?.Report(Current);
                // Not awaited so the method can return while still holding the lock; the log write
                // runs on its own. The running operation's privacy mode is kept for its own entries.
                var runningPrivacyMode = _log.PrivacyMode;
                // The rejected call's entry is written with privacy on if either call asked for
                // it.
                WriteFinalLogAsync(alreadyRunning, started, privacyMode || runningPrivacyMode);
                _log.PrivacyMode = runningPrivacyMode;
                return alreadyRunning;
            }

            // Linked to the caller's token, so cancelling that token also cancels the run. No
            // timer is attached here, so the budget below takes effect only through the context's
            // deadline.
            linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            _activeCancellation = linked;
            _activeOperationId = operationId;
            // Cleared so a cancel request left over from an earlier run cannot mark this one as
            // user-canceled.
            _userCancelRequested = false;
        }

        _log.PrivacyMode = privacyMode;
        var budget = budgetOverride ?? GlobalBudget(action);
        // Example: ConnectToThisPc has an 80 s budget, so a run started at T gets a deadline of T
        // + 80 s; actions with no budget get no deadline.
        DateTimeOffset? deadline = budget is null ? null : started + budget.Value;
        var context = new ConnectionOperationContext(this, operationId, action, started, linked.Token, progress, deadline);
        // Every mapped action's starting state is an active one, so the UI sees the run as active
        // and cancelable from the first snapshot.
        await PublishAsync(context, InitialState(action), InitialPhase(action), InitialMessage(action), linked.Token, progress).ConfigureAwait(false);

        var stopwatch = Stopwatch.StartNew();
        ConnectionOperationResult final;
        try
        {
            final = await operation(context).ConfigureAwait(false);
            // A result built by the delegate with another id is re-stamped, so logs and snapshots
            // all carry this run's id.
            if (final.OperationId != operationId)
            {
                final = final with { OperationId = operationId };
            }
        }
        catch (OperationCanceledException) when (IsUserCancellationRequested(operationId))
        {
            final = new ConnectionOperationResult(
                operationId,
                action,
                ConnectionOperationState.Canceled,
                false,
                true,
                false,
                "Canceled",
                "Canceled.",
                stopwatch.ElapsedMilliseconds,
                context.FallbackUsed);
        }
        catch (OperationCanceledException)
        {
            // Any other cancellation, including one from the caller's own token, is reported as a
            // timeout.
            final = new ConnectionOperationResult(
                operationId,
                action,
                ConnectionOperationState.TimedOut,
                false,
                false,
                true,
                "TimedOut",
                "Timed out.",
                stopwatch.ElapsedMilliseconds,
                context.FallbackUsed);
        }
        catch (TimeoutException ex)
        {
            // RunPhaseAsync throws this when a phase overruns its timeout or the deadline has
            // already passed. The message is kept here and sanitized later by the final log write.
            final = new ConnectionOperationResult(
                operationId,
                action,
                ConnectionOperationState.TimedOut,
                false,
                false,
                true,
                "TimedOut",
                ex.Message,
                stopwatch.ElapsedMilliseconds,
                context.FallbackUsed);
        }
        catch (Exception ex)
        {
            // The error kind is the exception type name; the message goes through the sanitizer
            // with the caller's privacy setting.
            final = new ConnectionOperationResult(
                operationId,
                action,
                ConnectionOperationState.Failed,
                false,
                false,
                false,
                ex.GetType().Name,
                PrivacySanitizer.SanitizeExceptionMessage(ex, privacyMode),
                stopwatch.ElapsedMilliseconds,
                context.FallbackUsed);
        }
        finally
        {
            stopwatch.Stop();
            lock (_gate)
            {
                // Only the run that owns the slot releases it. The linked source is disposed here,
                // which is why the final publish below uses CancellationToken.None.
                if (_activeOperationId == operationId)
                {
                    _activeCancellation?.Dispose();
                    _activeCancellation = null;
                    _activeOperationId = Guid.Empty;
                    _userCancelRequested = false;
                }
            }
        }

        // The delegate's own DurationMs is overwritten with the coordinator's timing. Fallback use
        // counts if either the result or the context reports it.
        final = final with
        {
            DurationMs = stopwatch.ElapsedMilliseconds,
            FallbackUsed = final.FallbackUsed || context.FallbackUsed
        };
        await PublishAsync(context, final.State, FinalPhase(final), final.Message, CancellationToken.None, progress).ConfigureAwait(false);
        // Written after the slot is free, so a new run may already have changed the log's privacy
        // mode; this write sets it again for itself.
        await WriteFinalLogAsync(final, started, privacyMode).ConfigureAwait(false);
        return final;
    }

    internal bool IsUserCancellationRequested(Guid operationId)
    {
        lock (_gate)
        {
            // True only while this id owns the slot and CancelCurrent has been called for it; once
            // the slot is released it returns false.
            return _activeOperationId == operationId && _userCancelRequested;
        }
    }

    internal Task PublishAsync(
        ConnectionOperationContext context,
        ConnectionOperationState state,
        string phase,
        string message,
        CancellationToken cancellationToken = default,
        IProgress<ConnectionOperationSnapshot>? progress = null)
    {
        // IsActive and CanCancel are always equal: only the working states listed in IsActiveState
        // are cancelable.
        var isActive = IsActiveState(state);
        var snapshot = new ConnectionOperationSnapshot(
            context.OperationId,
            context.Action,
            state,
            phase,
            message,
            context.OperationStartedUtc,
            isActive,
            isActive);
        // Current is updated before the progress sink is told, and the method completes
        // synchronously.
        Current = snapshot;
        progress?.Report(snapshot);
        return Task.CompletedTask;
    }

    internal Task WritePhaseLogAsync(
        Guid operationId,
        ConnectionOperationAction action,
        string phase,
        DateTimeOffset startUtc,
        long durationMs,
        string result,
        string? errorKind,
        bool userCanceled,
        bool timedOut,
        bool fallbackUsed)
    {
        // Phase entries carry no message text, only ids, timing and outcome flags.
        return _log.WriteAsync(new
        {
            operationId,
            action = action.ToString(),
            phase,
            startUtc,
            durationMs,
            result,
            errorKind,
            userCanceled,
            timedOut,
            fallbackUsed
        });
    }

    private Task WriteFinalLogAsync(ConnectionOperationResult result, DateTimeOffset startUtc, bool privacyMode)
    {
        // Sets the shared log's privacy flag as a side effect; later writes keep this value until
        // something sets it again.
        _log.PrivacyMode = privacyMode;
        return _log.WriteAsync(new
        {
            operationId = result.OperationId,
            action = result.Action.ToString(),
            phase = "final",
            startUtc,
            durationMs = result.DurationMs,
            result = result.State.ToString(),
            errorKind = result.ErrorKind,
            userCanceled = result.UserCanceled,
            timedOut = result.TimedOut,
            fallbackUsed = result.FallbackUsed,
            message = PrivacySanitizer.SanitizeText(result.Message, privacyMode)
        });
    }

    private static TimeSpan? GlobalBudget(ConnectionOperationAction action)
    {
        // Only the connect, repair and reconnect actions get an overall budget; any other action
        // gets null and runs with no deadline.
        return action switch
        {
            ConnectionOperationAction.ConnectToThisPc => ConnectionOperationTimeouts.ConnectOperationBudget,
            ConnectionOperationAction.RepairAudio => ConnectionOperationTimeouts.ConnectOperationBudget,
            ConnectionOperationAction.Reconnect => ConnectionOperationTimeouts.ReconnectOperationBudget,
            _ => null
        };
    }

    private static bool IsActiveState(ConnectionOperationState state)
    {
        // Idle, Success, Failed, Canceled and TimedOut are not listed, so snapshots in those
        // states are inactive and not cancelable.
        return state is ConnectionOperationState.Connecting or
            ConnectionOperationState.Reconnecting or
            ConnectionOperationState.Releasing or
            ConnectionOperationState.SwitchingOutput or
            ConnectionOperationState.StartingDriverBridge or
            ConnectionOperationState.WaitingForAirPods;
    }

    private static ConnectionOperationState InitialState(ConnectionOperationAction action)
    {
        // Every state returned here is one of the active states, so a run's first snapshot is
        // always active. Unlisted actions, such as RepairAudio, fall back to Connecting.
        return action switch
        {
            ConnectionOperationAction.ConnectToThisPc => ConnectionOperationState.Connecting,
            ConnectionOperationAction.Reconnect => ConnectionOperationState.Reconnecting,
            ConnectionOperationAction.ReleaseToIphone => ConnectionOperationState.Releasing,
            ConnectionOperationAction.SwitchOutput => ConnectionOperationState.SwitchingOutput,
            ConnectionOperationAction.StartDriverBridge => ConnectionOperationState.StartingDriverBridge,
            ConnectionOperationAction.StopDriverBridge => ConnectionOperationState.StartingDriverBridge,
            ConnectionOperationAction.RefreshDriverStatus => ConnectionOperationState.WaitingForAirPods,
            ConnectionOperationAction.RunConnectionDoctor => ConnectionOperationState.WaitingForAirPods,
            _ => ConnectionOperationState.Connecting
        };
    }

    private static string InitialPhase(ConnectionOperationAction action)
    {
        // Snake_case phase name for the starting snapshot; unlisted actions such as RepairAudio
        // use "connection".
        return action switch
        {
            ConnectionOperationAction.ConnectToThisPc => "connect",
            ConnectionOperationAction.Reconnect => "reconnect",
            ConnectionOperationAction.ReleaseToIphone => "release",
            ConnectionOperationAction.SwitchOutput => "switch_output",
            ConnectionOperationAction.StartDriverBridge => "start_driver_bridge",
            ConnectionOperationAction.StopDriverBridge => "stop_driver_bridge",
            ConnectionOperationAction.RefreshDriverStatus => "refresh_driver_status",
            ConnectionOperationAction.RunConnectionDoctor => "connection_doctor",
            _ => "connection"
        };
    }

    private static string InitialMessage(ConnectionOperationAction action)
    {
        return action switch
        {
            ConnectionOperationAction.ConnectToThisPc => "Connecting to AirPods...",
            ConnectionOperationAction.Reconnect => "Reconnecting AirPods...",
            ConnectionOperationAction.ReleaseToIphone => "Releasing AirPods from this PC...",
            ConnectionOperationAction.SwitchOutput => "Switching output...",
            ConnectionOperationAction.StartDriverBridge => "Preparing AirPods controls...",
            ConnectionOperationAction.StopDriverBridge => "Stopping AirPods controls...",
            ConnectionOperationAction.RefreshDriverStatus => "Refreshing AirPods controls...",
            ConnectionOperationAction.RunConnectionDoctor => "Running Connection Doctor...",
            _ => "Working..."
        };
    }

    private static string FinalPhase(ConnectionOperationResult result)
    {
        // Any state other than these three, Failed included, maps to "failed".
        return result.State switch
        {
            ConnectionOperationState.Success => "success",
            ConnectionOperationState.Canceled => "canceled",
            ConnectionOperationState.TimedOut => "timed_out",
            _ => "failed"
        };
    }
}
