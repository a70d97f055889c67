/*
 * Turns a headphone event and a state snapshot into an ordered list of action requests, a UI state
 * and a reason, and can then run those actions through a host. Decide reads only the snapshot and
 * one instance flag. That flag is cleared by a user connect or release, and RunAsync sets it
 * whenever an action result reports a controlled reconnect. AllowControlledReconnect reads the
 * flag, so later recovery requests in the same intent do not ask for another reconnect. RunAsync
 * executes the actions in order, logs each one as a JSON line, and stops at the first failure.
 * Release suppression overrides every event except user connect and user release.
 */
using System.Diagnostics;

namespace AirPods.NoKernel.Core;

public sealed class HeadphonesOrchestrator
{
    /// <summary>
    /// Sent as the duration of every RunAudioRecovery request this class builds.
    /// </summary>
    private static readonly TimeSpan WakeAudioDuration = TimeSpan.FromMilliseconds(2_500);
    /// <summary>
    /// Sent as the duration of the VerifyDisconnected step in the release sequence.
    /// </summary>
    private static readonly TimeSpan DisconnectVerificationDuration = TimeSpan.FromSeconds(5);
    private readonly JsonlLog _log;
    /// <summary>
    /// Shared by Decide and RunAsync, so one instance must see every event of an intent. It is true
    /// once any executed action has reported a controlled reconnect since the last UserConnect or
    /// UserRelease.
    /// </summary>
    private bool _controlledReconnectUsedForIntent;

    public HeadphonesOrchestrator(string? logPath = null)
    {
        // With no path given, the default orchestrator log path is used.
        _log = new JsonlLog(logPath ?? NoKernelLogPaths.HeadphonesOrchestrator);
    }

    /// <summary>
    /// Checks run in priority order and the first match wins. Example: WindowsConnected and Nearby,
    /// with stereo inactive and the bridge stopped, gives PreparingAirPods, but the same snapshot
    /// with ReleaseSuppressionActive gives Released.
    /// </summary>
    public static HeadphonesUiState ResolveUiState(HeadphonesStateSnapshot snapshot)
    {
        if (snapshot.ReleaseSuppressionActive)
            return HeadphonesUiState.Released;

        // Hands-free audio, or a prior recovery that needs repair, outranks driver warm-up and
        // Connected.
        if (snapshot.HandsFreeActive || snapshot.LastRecoveryResult.RepairRequired)
            return HeadphonesUiState.RepairAudio;

        if (snapshot.DriverBridgeRunning && !snapshot.DriverReady && snapshot.WindowsConnected)
            return HeadphonesUiState.WarmingUpDriver;

        // Connected needs the stereo output to be both selected and active. Selected alone falls
        // through to PreparingAirPods.
        if (snapshot.WindowsConnected && snapshot.StereoOutputSelected && snapshot.StereoOutputActive)
            return HeadphonesUiState.Connected;

        if (snapshot.WindowsConnected || snapshot.Nearby)
            return HeadphonesUiState.PreparingAirPods;

        return HeadphonesUiState.FallbackMode;
    }

    /// <summary>
    /// Any value without its own case shows the fallback text.
    /// </summary>
    public static string UiText(HeadphonesUiState state)
        => state switch
        {
            HeadphonesUiState.Connected => "Connected",
            HeadphonesUiState.PreparingAirPods => "Preparing AirPods",
            HeadphonesUiState.WarmingUpDriver => "Warming up driver",
            HeadphonesUiState.FallbackMode => "Fallback mode",
            HeadphonesUiState.Released => "Released",
            HeadphonesUiState.RepairAudio => "Repair Audio",
            _ => "Fallback mode"
        };

    public HeadphonesOrchestratorDecision Decide(HeadphonesEventKind eventKind, HeadphonesStateSnapshot snapshot)
    {
        // A new connect intent resets the reconnect budget before routing. This lets
        // ConnectDecision's recovery request allow a reconnect again.
        if (eventKind == HeadphonesEventKind.UserConnect)
            _controlledReconnectUsedForIntent = false;

        // Release is handled before the suppression check, so it yields the full release sequence
        // even when suppression is already active.
        if (eventKind == HeadphonesEventKind.UserRelease)
        {
            _controlledReconnectUsedForIntent = false;
            return ReleaseDecision(eventKind, snapshot);
        }

        // While suppression is active, every event except connect only blocks auto-reconnect.
        // Connect falls through, so a user can override an earlier release.
        if (snapshot.ReleaseSuppressionActive && eventKind is not HeadphonesEventKind.UserConnect)
            return new HeadphonesOrchestratorDecision(
                eventKind,
                HeadphonesUiState.Released,
                [Action(HeadphonesActionKind.BlockAutoReconnect, "release_suppression", "release suppression active")],
                "release_suppression_active",
                FallbackUsed: false,
                SuppressionActive: true);

        // Kinds with no case get an empty action list and the reason unknown_event.
        return eventKind switch
        {
            HeadphonesEventKind.UserConnect => ConnectDecision(eventKind, snapshot),
            HeadphonesEventKind.BleNearby => NearbyDecision(eventKind, snapshot),
            HeadphonesEventKind.OutputChanged => OutputChangedDecision(eventKind, snapshot),
            HeadphonesEventKind.DriverStateChanged => DriverStateDecision(eventKind, snapshot),
            HeadphonesEventKind.AudioStale => AudioStaleDecision(eventKind, snapshot),
            HeadphonesEventKind.AppLaunch => AppLaunchDecision(eventKind, snapshot),
            _ => NoActionDecision(eventKind, snapshot, "unknown_event")
        };
    }

    public async Task<HeadphonesOrchestratorRunResult> RunAsync(
        HeadphonesEventKind eventKind,
        HeadphonesStateSnapshot snapshot,
        IHeadphonesOrchestratorHost host,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(host);

        var decision = Decide(eventKind, snapshot);
        var results = new List<HeadphonesActionResult>();
        var success = true;
        // Starts at the decision's value and is ORed with each result's flag, so one fallback
        // anywhere marks the whole run.
        var fallbackUsed = decision.FallbackUsed;
        var finalUiState = decision.UiState;

        foreach (var action in decision.Actions)
        {
            var started = Stopwatch.StartNew();
            HeadphonesActionResult result;
            try
            {
                result = await host.ExecuteAsync(action, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation propagates instead of becoming a failed result, so a cancelled run
                // returns nothing and the interrupted action is not logged.
                throw;
            }
            catch (Exception exception)
            {
                // Other exceptions become a failed result with a sanitized message, marked as a
                // fallback. Repair is required only when the failing action was audio recovery.
                result = HeadphonesActionResult.Fail(
                    PrivacySanitizer.SanitizeExceptionMessage(exception),
                    fallbackUsed: true,
                    repairRequired: action.Kind == HeadphonesActionKind.RunAudioRecovery);
            }
            started.Stop();
            results.Add(result);
            fallbackUsed |= result.FallbackUsed;
            // Recorded before the success check, so a reconnect that then failed still uses up the
            // budget for this intent.
            if (result.ControlledReconnectUsed)
                _controlledReconnectUsedForIntent = true;

            // Logging happens before the break, so the failing action is logged too.
            await LogActionAsync(eventKind, snapshot, action, result, started.Elapsed, cancellationToken).ConfigureAwait(false);

            if (!result.Success)
            {
                success = false;
                // When every action succeeds, finalUiState stays the decision's UI state.
                finalUiState = result.RepairRequired
                    ? HeadphonesUiState.RepairAudio
                    : HeadphonesUiState.FallbackMode;
                // The remaining actions are skipped, and results holds only the actions that were
                // attempted.
                break;
            }
        }

        return new HeadphonesOrchestratorRunResult(
            decision,
            Success: success,
            FallbackUsed: fallbackUsed,
            FinalUiState: finalUiState,
            ActionResults: results);
    }

    /// <summary>
    /// A Windows connection with either transport active is adopted, and output and recovery checks
    /// follow. Otherwise a Connect is requested. Example: WindowsConnected with both transports
    /// inactive gives Connect with the "no active audio transport" reason.
    /// </summary>
    private HeadphonesOrchestratorDecision ConnectDecision(HeadphonesEventKind eventKind, HeadphonesStateSnapshot snapshot)
    {
        var actions = new List<HeadphonesActionRequest>();
        var transportReady = snapshot.StereoOutputActive || snapshot.HandsFreeActive;
        if (snapshot.WindowsConnected && transportReady)
        {
            actions.Add(Action(
                HeadphonesActionKind.AdoptIncomingConnection,
                "adopt_incoming_connection",
                snapshot.HandsFreeActive
                    ? "windows connected with active hands-free transport"
                    : "windows connected with active stereo transport"));
            AddOutputAndRecoveryActions(actions, snapshot, "user_connect");
        }
        else
        {
            actions.Add(Action(
                HeadphonesActionKind.Connect,
                "connect_to_windows",
                snapshot.WindowsConnected
                    ? "windows bluetooth state has no active audio transport"
                    : snapshot.Nearby ? "nearby connect requested" : "manual connect requested"));
        }

        // The wake step is appended after the adopt or connect step, so it runs last.
        if (ShouldWakeDriver(snapshot))
        {
            actions.Add(Action(
                HeadphonesActionKind.StartDriverBridgeWake,
                "driver_bridge_wake",
                "driver bridge running but not ready"));
        }

        // The UI state comes from the snapshot taken before any action runs. SuppressionActive can
        // be true here, because connect bypasses suppression.
        return new HeadphonesOrchestratorDecision(
            eventKind,
            ResolveUiState(snapshot),
            actions,
            Reason: snapshot.WindowsConnected && transportReady ? "adopt_existing_connection" : "connect_requested",
            FallbackUsed: false,
            SuppressionActive: snapshot.ReleaseSuppressionActive);
    }

    /// <summary>
    /// Connected gives adopt plus output checks, nearby but unconnected gives Connect, and neither
    /// gives an empty action list.
    /// </summary>
    private HeadphonesOrchestratorDecision NearbyDecision(HeadphonesEventKind eventKind, HeadphonesStateSnapshot snapshot)
    {
        var actions = new List<HeadphonesActionRequest>();
        if (snapshot.WindowsConnected)
        {
            actions.Add(Action(HeadphonesActionKind.AdoptIncomingConnection, "adopt_incoming_connection", "nearby device already connected"));
            AddOutputAndRecoveryActions(actions, snapshot, "nearby_return");
        }
        else if (snapshot.Nearby)
        {
            actions.Add(Action(HeadphonesActionKind.Connect, "connect_to_windows", "nearby return"));
        }

        return new HeadphonesOrchestratorDecision(eventKind, ResolveUiState(snapshot), actions, "ble_nearby", false, snapshot.ReleaseSuppressionActive);
    }

    private HeadphonesOrchestratorDecision OutputChangedDecision(HeadphonesEventKind eventKind, HeadphonesStateSnapshot snapshot)
    {
        var actions = new List<HeadphonesActionRequest>();
        AddOutputAndRecoveryActions(actions, snapshot, "output_changed");
        return new HeadphonesOrchestratorDecision(eventKind, ResolveUiState(snapshot), actions, "output_changed", false, snapshot.ReleaseSuppressionActive);
    }

    private HeadphonesOrchestratorDecision DriverStateDecision(HeadphonesEventKind eventKind, HeadphonesStateSnapshot snapshot)
    {
        var actions = new List<HeadphonesActionRequest>();
        if (ShouldWakeDriver(snapshot))
            actions.Add(Action(HeadphonesActionKind.StartDriverBridgeWake, "driver_bridge_wake", "driver state changed"));

        return new HeadphonesOrchestratorDecision(eventKind, ResolveUiState(snapshot), actions, "driver_state_changed", false, snapshot.ReleaseSuppressionActive);
    }

    private HeadphonesOrchestratorDecision AudioStaleDecision(HeadphonesEventKind eventKind, HeadphonesStateSnapshot snapshot)
    {
        var actions = new List<HeadphonesActionRequest>();
        // Hands-free transport is never auto-recovered. A previous recovery that needed repair, or
        // that used its controlled reconnect and still failed, is not retried automatically. The
        // user is sent to repair instead.
        if (snapshot.HandsFreeActive)
        {
            actions.Add(Action(HeadphonesActionKind.ShowRepairAudio, "hands_free_guard", "audio stale"));
        }
        else if (snapshot.LastRecoveryResult.RepairRequired ||
            (snapshot.LastRecoveryResult.ControlledReconnectUsed && !snapshot.LastRecoveryResult.Success))
        {
            actions.Add(Action(HeadphonesActionKind.ShowRepairAudio, "show_repair_audio", "prior recovery failed"));
        }
        else
        {
            // A controlled reconnect is offered only when AllowControlledReconnect finds no reason
            // to refuse.
            actions.Add(Action(
                HeadphonesActionKind.RunAudioRecovery,
                "audio_recovery",
                "audio stale",
                allowControlledReconnect: AllowControlledReconnect(snapshot),
                duration: WakeAudioDuration));
        }

        // The UI state is fixed to RepairAudio on every branch instead of being resolved from the
        // snapshot.
        return new HeadphonesOrchestratorDecision(eventKind, HeadphonesUiState.RepairAudio, actions, "audio_stale", FallbackUsed: false, snapshot.ReleaseSuppressionActive);
    }

    private HeadphonesOrchestratorDecision AppLaunchDecision(HeadphonesEventKind eventKind, HeadphonesStateSnapshot snapshot)
    {
        var actions = new List<HeadphonesActionRequest>();
        // Output and recovery checks run only while Windows is connected. The driver wake check is
        // separate from this.
        if (snapshot.WindowsConnected)
            AddOutputAndRecoveryActions(actions, snapshot, "app_launch");
        if (ShouldWakeDriver(snapshot))
            actions.Add(Action(HeadphonesActionKind.StartDriverBridgeWake, "driver_bridge_wake", "app launch"));

        return new HeadphonesOrchestratorDecision(eventKind, ResolveUiState(snapshot), actions, "app_launch", false, snapshot.ReleaseSuppressionActive);
    }

    /// <summary>
    /// Suppression is set first, so it is in place before the output switch and the driver stop
    /// run. Because RunAsync stops on the first failure, an early failure skips the later steps.
    /// </summary>
    private HeadphonesOrchestratorDecision ReleaseDecision(HeadphonesEventKind eventKind, HeadphonesStateSnapshot snapshot)
        => new(
            eventKind,
            HeadphonesUiState.Released,
            [
                Action(HeadphonesActionKind.SetReleaseSuppression, "release_suppression", "user release"),
                Action(HeadphonesActionKind.SwitchOutputAway, "switch_output_away", "user release"),
                Action(HeadphonesActionKind.StopDriverBridgeWake, "stop_driver_bridge_wake", "user release"),
                Action(HeadphonesActionKind.VerifyDisconnected, "verify_disconnected", "user release", duration: DisconnectVerificationDuration)
            ],
            "user_release",
            FallbackUsed: false,
            SuppressionActive: true);

    private static HeadphonesOrchestratorDecision NoActionDecision(HeadphonesEventKind eventKind, HeadphonesStateSnapshot snapshot, string reason)
        => new(eventKind, ResolveUiState(snapshot), Array.Empty<HeadphonesActionRequest>(), reason, false, snapshot.ReleaseSuppressionActive);

    private void AddOutputAndRecoveryActions(ICollection<HeadphonesActionRequest> actions, HeadphonesStateSnapshot snapshot, string reason)
    {
        // The hands-free guard returns early, so no recovery is ever queued while hands-free is
        // active.
        if (snapshot.HandsFreeActive)
        {
            actions.Add(Action(HeadphonesActionKind.ShowRepairAudio, "hands_free_guard", reason));
            return;
        }

        // Without hands-free or broken audio, nothing is added.
        if (snapshot.AudioBroken)
        {
            actions.Add(Action(
                HeadphonesActionKind.RunAudioRecovery,
                "audio_recovery",
                reason,
                allowControlledReconnect: AllowControlledReconnect(snapshot),
                duration: WakeAudioDuration));
        }
    }

    /// <summary>
    /// Any one of three conditions refuses a reconnect: one already happened in this intent,
    /// suppression is active, or the last recovery already used one. Example: a failed RunAsync
    /// that reported a reconnect makes a later AudioStale recovery request carry false until the
    /// next UserConnect.
    /// </summary>
    private bool AllowControlledReconnect(HeadphonesStateSnapshot snapshot)
        => !_controlledReconnectUsedForIntent &&
           !snapshot.ReleaseSuppressionActive &&
           !snapshot.LastRecoveryResult.ControlledReconnectUsed;

    /// <summary>
    /// Hands-free alone never qualifies, because the stereo output must be active.
    /// </summary>
    private static bool ShouldWakeDriver(HeadphonesStateSnapshot snapshot)
        => snapshot.WindowsConnected &&
           snapshot.StereoOutputActive &&
           snapshot.DriverBridgeRunning &&
           !snapshot.DriverReady &&
           !snapshot.ReleaseSuppressionActive;

    /// <summary>
    /// Actions other than recovery keep the defaults, so reconnect is false and the duration is
    /// zero.
    /// </summary>
    private static HeadphonesActionRequest Action(
        HeadphonesActionKind kind,
        string phase,
        string reason,
        bool allowControlledReconnect = false,
        TimeSpan duration = default)
        => new(kind, phase, reason, allowControlledReconnect, duration);

    private Task LogActionAsync(
        HeadphonesEventKind eventKind,
        HeadphonesStateSnapshot snapshot,
        HeadphonesActionRequest action,
        HeadphonesActionResult result,
        TimeSpan duration,
        CancellationToken cancellationToken)
    {
        // Writes one JSON line per executed action. uiState is resolved again from the pre-run
        // snapshot, not from the run's final state. durationMs is truncated to whole milliseconds,
        // and the battery and wear source text goes through the sanitizer.
        return _log.WriteAsync(new
        {
            ts = DateTimeOffset.UtcNow,
            @event = "headphones_orchestrator_action",
            intent = eventKind.ToString(),
            reason = action.Reason,
            phase = action.Phase,
            action = action.Kind.ToString(),
            durationMs = (long)duration.TotalMilliseconds,
            result = result.Success ? "success" : "failed",
            releaseSuppression = snapshot.ReleaseSuppressionActive,
            uiState = ResolveUiState(snapshot).ToString(),
            fallbackUsed = result.FallbackUsed,
            allowControlledReconnect = action.AllowControlledReconnect,
            controlledReconnectUsed = result.ControlledReconnectUsed,
            repairRequired = result.RepairRequired,
            handsFree = new
            {
                snapshot.HandsFreeActive
            },
            stereo = new
            {
                snapshot.StereoEndpointExists,
                snapshot.StereoOutputSelected,
                snapshot.StereoOutputActive
            },
            driver = new
            {
                snapshot.DriverBridgeRunning,
                snapshot.DriverReady
            },
            sources = new
            {
                battery = PrivacySanitizer.SanitizeText(snapshot.BatterySource),
                wear = PrivacySanitizer.SanitizeText(snapshot.WearSource)
            }
        }, cancellationToken);
    }
}
