/*
 * Classifies the state of a Bluetooth stereo audio link from an endpoint snapshot, and drives a
 * staged repair sequence through a pluggable backend. Detect is a static function of a probe.
 * RecoverAsync repeatedly pulls snapshots from the backend, wraps each with the request's flags
 * through ToProbe, and reclassifies after every action: wait for the endpoint, wake, reselect the
 * output, refresh the volume, wake the driver bridge, then at most one A2DP reset. Each return
 * from RecoverAsync goes through FinishAsync, which stops the stopwatch, builds the result and
 * writes one log record. Both delay functions are injected, so waiting can be replaced.
 */
using System.Diagnostics;
using AirPods.NoKernel.Core;

namespace AirPods.NoKernel.Audio;

/// <summary>
/// Holds no per-run state beyond its injected dependencies, so each RecoverAsync call keeps its own
/// snapshots, steps and flags in locals.
/// </summary>
public sealed class AudioLinkRecoveryService
{
    /// <summary>
    /// Passed to the backend as the length of the audio wake on the stereo endpoint.
    /// </summary>
    private static readonly TimeSpan WakeDuration = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan StableVerificationDelay = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Pause between polls in both waiting loops. With 24 endpoint attempts this allows up to 12
    /// seconds of pauses, and with 10 activation attempts up to 5 seconds.
    /// </summary>
    private static readonly TimeSpan EndpointPollDelay = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// An output change counts as recent when it is no more than 15 seconds old (see IsRecent).
    /// </summary>
    private static readonly TimeSpan RecentOutputChangeWindow = TimeSpan.FromSeconds(15);
    private const int EndpointWaitAttempts = 24;
    private const int WakeActivationAttempts = 10;

    private readonly IAudioLinkRecoveryBackend _backend;
    /// <summary>
    /// Used only for the one-second pause between the two checks in VerifyStableAsync.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    /// <summary>
    /// Used by the polling loops. It falls back to _delay, and _delay falls back to Task.Delay, so
    /// supplying only delay replaces every wait.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _pollDelay;
    private readonly JsonlLog _log;

    public AudioLinkRecoveryService(
        IAudioLinkRecoveryBackend? backend = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        string? logPath = null,
        Func<TimeSpan, CancellationToken, Task>? pollDelay = null)
    {
        _backend = backend ?? new WindowsAudioLinkRecoveryBackend();
        _delay = delay ?? Task.Delay;
        _pollDelay = pollDelay ?? _delay;
        // When no path is given, every instance writes to the same shared recovery log path.
        _log = new JsonlLog(logPath ?? NoKernelLogPaths.AudioLinkRecovery);
    }

    /// <summary>
    /// Does not touch the backend. The probe's NowUtc is used only to judge whether the last output
    /// change is recent.
    /// </summary>
    public static AudioLinkDetection Detect(AudioLinkRecoveryProbe probe)
    {
        var audio = probe.Audio;
        // With no audio snapshot, every endpoint flag is false, the kind is "Unknown" and the
        // render id is empty, while the safety flags still pass through from the probe.
        if (audio is null)
        {
            return new AudioLinkDetection(
                AudioLinkState.Unknown,
                false,
                false,
                false,
                false,
                false,
                probe.BleNearby,
                probe.DriverBridgeReady,
                probe.DriverModeActive,
                probe.ReconnectSuppressed,
                probe.RecentReleaseSuppression,
                IsRecent(probe.LastOutputChangeUtc, probe.NowUtc),
                "Unknown",
                "");
        }

        var facts = AirPodsRouting.From(audio);
        var stereoCandidate = FindStereoCandidate(audio);
        var currentOutput = audio.OutputIdentity;
        // True when some strong candidate is the selected device. This tightens the next check.
        bool anyMatchedOutput = audio.AirPodsOutputCandidates.Any(
            endpoint => endpoint.IsSelectedDeviceMatch && AudioDeviceIdentityResolver.IsStrongAirPodsMatch(endpoint));
        // The default output counts as the AirPods only if it is a strong match. When any
        // selected-device match exists, it must also be that match itself, so an unselected strong
        // match is rejected.
        bool currentOutputUsesAirPodsIdentity = currentOutput is not null
            && currentOutput.IsDefault
            && AudioDeviceIdentityResolver.IsStrongAirPodsMatch(currentOutput)
            && (!anyMatchedOutput || currentOutput.IsSelectedDeviceMatch);
        bool currentOutputIsHandsFree = currentOutputUsesAirPodsIdentity && IsHandsFree(currentOutput!);
        bool currentOutputIsStereo = currentOutputUsesAirPodsIdentity && !currentOutputIsHandsFree;
        // Selection of stereo is judged only from the current default output, not from the
        // candidate found above.
        bool stereoOutputSelected = currentOutputIsStereo;
        // Active needs both the candidate and the current default output active. An inactive
        // default output therefore keeps the link from being Healthy.
        bool stereoEndpointActive = stereoCandidate?.State == EndpointState.Active
            && currentOutput?.State == EndpointState.Active;
        // Hands-free counts as active either from the routing facts or because the default output
        // itself looks hands-free.
        bool handsFreeActive = facts.HandsFreeActive || currentOutputIsHandsFree;
        bool micActive = facts.MicOrCallActive;
        string outputKind = currentOutputIsHandsFree
            ? "HandsFree"
            : currentOutputIsStereo ? "Stereo" : "Other";

        AudioLinkState state;
        // Hands-free or mic activity wins over everything. For example, if the candidate exists
        // but the default output is its hands-free endpoint, the state is Degraded. A candidate
        // with speakers as the default output gives WrongOutput.
        if (!handsFreeActive && !micActive)
        {
            if (stereoCandidate is null)
            {
                state = AudioLinkState.NoAirPodsStereoEndpoint;
            }
            else if (!stereoOutputSelected)
            {
                state = AudioLinkState.WrongOutput;
            }
            else if (!stereoEndpointActive)
            {
                // All three probe flags must be set to report DriverReadyAudioDead. Any one
                // missing gives ConnectedButSilent.
                state = probe.DriverModeActive && probe.DriverBridgeReady && probe.BleNearby
                    ? AudioLinkState.DriverReadyAudioDead
                    : AudioLinkState.ConnectedButSilent;
            }
            else
            {
                state = AudioLinkState.Healthy;
            }
        }
        else
        {
            state = AudioLinkState.Degraded;
        }

        return new AudioLinkDetection(
            state,
            stereoCandidate is not null,
            stereoOutputSelected,
            stereoEndpointActive,
            handsFreeActive,
            micActive,
            probe.BleNearby,
            probe.DriverBridgeReady,
            probe.DriverModeActive,
            probe.ReconnectSuppressed,
            probe.RecentReleaseSuppression,
            IsRecent(probe.LastOutputChangeUtc, probe.NowUtc),
            outputKind,
            stereoCandidate is null ? "" : RenderInterfaceId(stereoCandidate));
    }

    /// <summary>
    /// A caller that already holds a fresh snapshot can pass it to skip the first backend fetch.
    /// The initial detection is kept unchanged for the result's initial state.
    /// </summary>
    public async Task<AudioLinkRecoveryResult> RecoverAsync(
        NoKernelSettings settings,
        AudioLinkRecoveryRequest request,
        CancellationToken cancellationToken = default,
        AudioEndpointSnapshot? freshInitialSnapshot = null)
    {
        var started = Stopwatch.StartNew();
        var steps = new List<string>();
        var beforeSnapshot = freshInitialSnapshot
            ?? await _backend.GetSnapshotAsync(settings, cancellationToken).ConfigureAwait(false);
        var initial = Detect(ToProbe(beforeSnapshot, request));
        bool wakeCompleted = false;
        bool resetUsed = false;
        bool driverWakeUsed = false;
        var snapshot = beforeSnapshot;
        var latest = initial;

        // Stops before any backend action while the microphone or hands-free path is active. It
        // sets the hands-free guard and hides the repair button.
        if (initial.HandsFreeActive || initial.AirPodsMicActive)
        {
            return await FinishAsync(
                request,
                started,
                steps,
                success: false,
                wakeCompleted,
                stable: false,
                resetUsed,
                driverWakeUsed,
                handsFreeGuardRequired: true,
                showRepairAudioButton: false,
                "AirPods microphone may reduce or break stereo audio.",
                initial,
                latest,
                cancellationToken).ConfigureAwait(false);
        }

        // Suppression blocks every trigger except ManualRepair, which always proceeds past this
        // point.
        if (request.Trigger != AudioLinkRecoveryTrigger.ManualRepair
            && (request.ReconnectSuppressed || request.RecentReleaseSuppression))
        {
            return await FinishAsync(
                request,
                started,
                steps,
                success: false,
                wakeCompleted,
                stable: false,
                resetUsed,
                driverWakeUsed,
                handsFreeGuardRequired: false,
                showRepairAudioButton: false,
                "Audio recovery suppressed after recent reconnect/release.",
                initial,
                latest,
                cancellationToken).ConfigureAwait(false);
        }

        // An already healthy link is only verified. The final detection comes from one more
        // snapshot taken after the verification.
        if (initial.State == AudioLinkState.Healthy)
        {
            steps.Add("verify_stable");
            bool alreadyStable = await VerifyStableAsync(settings, request, cancellationToken).ConfigureAwait(false);
            return await FinishAsync(
                request,
                started,
                steps,
                success: alreadyStable,
                wakeCompleted,
                stable: alreadyStable,
                resetUsed,
                driverWakeUsed,
                handsFreeGuardRequired: false,
                showRepairAudioButton: !alreadyStable,
                alreadyStable ? "AirPods stereo audio link verified." : "AirPods Stereo did not stay stable.",
                initial,
                Detect(ToProbe(await _backend.GetSnapshotAsync(settings, cancellationToken).ConfigureAwait(false), request)),
                cancellationToken).ConfigureAwait(false);
        }

        // At this point latest still equals initial, so the wait runs only when the first snapshot
        // had no stereo candidate.
        if (!latest.StereoOutputExists)
        {
            steps.Add("wait_for_stereo_endpoint");
            (snapshot, latest) = await WaitForStereoEndpointAsync(settings, request, cancellationToken).ConfigureAwait(false);
        }

        // Skipped when the wait timed out without a candidate, or when the candidate is already
        // active.
        if (latest.StereoOutputExists && !latest.StereoEndpointActive)
        {
            steps.Add("wake_audio");
            (snapshot, latest, wakeCompleted) = await WakeAndWaitForActivationAsync(
                settings,
                request,
                latest,
                cancellationToken).ConfigureAwait(false);
            // Recorded as a step name only. The refreshed endpoints come from the snapshots taken
            // inside the wake helper.
            steps.Add("refresh_core_audio_endpoints");
        }

        // Reselection needs an active endpoint. Because activity also requires the default output
        // to be active, a link can be active yet have some other output selected.
        if (latest.StereoEndpointActive && !latest.StereoOutputSelected)
        {
            steps.Add("output_reselect");
            await _backend.ReselectStereoOutputAsync(settings, cancellationToken).ConfigureAwait(false);
            snapshot = await _backend.GetSnapshotAsync(settings, cancellationToken).ConfigureAwait(false);
            latest = Detect(ToProbe(snapshot, request));
        }

        // Volume is refreshed without re-detecting, so latest still reflects the state before the
        // refresh.
        if (latest.StereoOutputSelected)
        {
            steps.Add("volume_refresh");
            await _backend.RefreshVolumeAsync(cancellationToken).ConfigureAwait(false);
        }

        // The bridge wake is gated on the request's driver flags, not the detection's, and only
        // for the two silent-link states.
        if (request.DriverModeActive
            && request.DriverBridgeReady
            && latest.State is AudioLinkState.ConnectedButSilent or AudioLinkState.DriverReadyAudioDead)
        {
            steps.Add("driver_bridge_wake");
            driverWakeUsed = await _backend.WakeDriverBridgeAsync(cancellationToken).ConfigureAwait(false);
            snapshot = await _backend.GetSnapshotAsync(settings, cancellationToken).ConfigureAwait(false);
            latest = Detect(ToProbe(snapshot, request));
        }

        // Short-circuits, so the one-second stability check runs only when the link already looks
        // healthy.
        bool stable = latest.State == AudioLinkState.Healthy
            && await VerifyStableAsync(settings, request, cancellationToken).ConfigureAwait(false);

        // The reset path runs at most once per call, and only when CanResetA2dp allows it.
        if (!stable && CanResetA2dp(request, latest))
        {
            steps.Add("a2dp_reset_once");
            resetUsed = await _backend.ResetA2dpAsync(cancellationToken).ConfigureAwait(false);
            // If the backend reports that no reset happened, the post-reset steps are skipped and
            // stable stays false.
            if (resetUsed)
            {
                (snapshot, latest) = await WaitForStereoEndpointAsync(settings, request, cancellationToken).ConfigureAwait(false);
                // Repeats the wait, wake and reselect steps after the reset, but with no volume
                // refresh or driver wake.
                if (latest.StereoOutputExists && !latest.StereoEndpointActive)
                {
                    steps.Add("wake_audio_after_reset");
                    (snapshot, latest, bool wakeAfterReset) = await WakeAndWaitForActivationAsync(
                        settings,
                        request,
                        latest,
                        cancellationToken).ConfigureAwait(false);
                    // Records a wake if either the earlier wake or the post-reset wake completed.
                    wakeCompleted |= wakeAfterReset;
                    steps.Add("refresh_core_audio_endpoints_after_reset");
                }

                if (latest.StereoEndpointActive && !latest.StereoOutputSelected)
                {
                    steps.Add("output_reselect_after_reset");
                    await _backend.ReselectStereoOutputAsync(settings, cancellationToken).ConfigureAwait(false);
                    snapshot = await _backend.GetSnapshotAsync(settings, cancellationToken).ConfigureAwait(false);
                    latest = Detect(ToProbe(snapshot, request));
                }

                stable = latest.State == AudioLinkState.Healthy
                    && await VerifyStableAsync(settings, request, cancellationToken).ConfigureAwait(false);
            }
        }

        // Takes one more snapshot whatever path ran. Success needs both the stability check and
        // this last detection to be Healthy.
        snapshot = await _backend.GetSnapshotAsync(settings, cancellationToken).ConfigureAwait(false);
        latest = Detect(ToProbe(snapshot, request));
        bool success = stable && latest.State == AudioLinkState.Healthy;
        string message = success
            ? "AirPods stereo audio link verified."
            : "Audio recovery could not verify AirPods Stereo. Use Repair Audio.";

        // The guard flag and the repair button are derived from the final detection, and the
        // button is offered only when mic and hands-free are both inactive.
        return await FinishAsync(
            request,
            started,
            steps,
            success,
            wakeCompleted,
            stable,
            resetUsed,
            driverWakeUsed,
            handsFreeGuardRequired: latest.HandsFreeActive || latest.AirPodsMicActive,
            showRepairAudioButton: !success && !latest.HandsFreeActive && !latest.AirPodsMicActive,
            message,
            initial,
            latest,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Takes two snapshots one second apart. The first must be Healthy before the pause, and the
    /// second is checked again for Healthy, selected and active.
    /// </summary>
    private async Task<bool> VerifyStableAsync(
        NoKernelSettings settings,
        AudioLinkRecoveryRequest request,
        CancellationToken cancellationToken)
    {
        var first = Detect(ToProbe(await _backend.GetSnapshotAsync(settings, cancellationToken).ConfigureAwait(false), request));
        if (first.State != AudioLinkState.Healthy)
        {
            return false;
        }

        // Uses _delay rather than _pollDelay, so the two delays can be replaced separately.
        await _delay(StableVerificationDelay, cancellationToken).ConfigureAwait(false);
        var second = Detect(ToProbe(await _backend.GetSnapshotAsync(settings, cancellationToken).ConfigureAwait(false), request));
        return second.State == AudioLinkState.Healthy
            && second.StereoOutputSelected
            && second.StereoEndpointActive;
    }

    /// <summary>
    /// Polls up to 24 times and returns early once a candidate appears or hands-free or mic
    /// activity starts. For example, a candidate found on the third poll returns after two pauses,
    /// about one second. A full timeout pauses after every attempt, including the last.
    /// </summary>
    private async Task<(AudioEndpointSnapshot Snapshot, AudioLinkDetection Detection)> WaitForStereoEndpointAsync(
        NoKernelSettings settings,
        AudioLinkRecoveryRequest request,
        CancellationToken cancellationToken)
    {
        AudioEndpointSnapshot? lastSnapshot = null;
        AudioLinkDetection? lastDetection = null;
        for (int attempt = 0; attempt < EndpointWaitAttempts; attempt++)
        {
            lastSnapshot = await _backend.GetSnapshotAsync(settings, cancellationToken).ConfigureAwait(false);
            lastDetection = Detect(ToProbe(lastSnapshot, request));
            if (lastDetection.StereoOutputExists || lastDetection.HandsFreeActive || lastDetection.AirPodsMicActive)
            {
                return (lastSnapshot, lastDetection);
            }
            await _pollDelay(EndpointPollDelay, cancellationToken).ConfigureAwait(false);
        }

        // These fallbacks take effect only when the loop ran no iterations.
        lastSnapshot ??= await _backend.GetSnapshotAsync(settings, cancellationToken).ConfigureAwait(false);
        lastDetection ??= Detect(ToProbe(lastSnapshot, request));
        return (lastSnapshot, lastDetection);
    }

    private async Task<(AudioEndpointSnapshot Snapshot, AudioLinkDetection Detection, bool WakeCompleted)> WakeAndWaitForActivationAsync(
        NoKernelSettings settings,
        AudioLinkRecoveryRequest request,
        AudioLinkDetection current,
        CancellationToken cancellationToken)
    {
        // With no render id there is nothing to wake, so the helper returns a fresh snapshot and
        // reports the wake as not completed.
        if (string.IsNullOrWhiteSpace(current.StereoRenderId))
        {
            var snapshot = await _backend.GetSnapshotAsync(settings, cancellationToken).ConfigureAwait(false);
            return (snapshot, Detect(ToProbe(snapshot, request)), false);
        }

        // The backend's result decides whether activation is polled at all.
        bool wakeCompleted = await _backend.WakeAudioAsync(current.StereoRenderId, WakeDuration, cancellationToken).ConfigureAwait(false);
        AudioEndpointSnapshot? lastSnapshot = null;
        AudioLinkDetection? lastDetection = null;
        // A failed wake skips polling and falls through to a single snapshot below.
        if (wakeCompleted)
        {
            for (int attempt = 0; attempt < WakeActivationAttempts; attempt++)
            {
                lastSnapshot = await _backend.GetSnapshotAsync(settings, cancellationToken).ConfigureAwait(false);
                lastDetection = Detect(ToProbe(lastSnapshot, request));
                // Stops on activation, or on hands-free or mic activity, which the caller treats
                // as a reason not to continue.
                if (lastDetection.StereoEndpointActive || lastDetection.HandsFreeActive || lastDetection.AirPodsMicActive)
                {
                    return (lastSnapshot, lastDetection, wakeCompleted);
                }
                await _pollDelay(EndpointPollDelay, cancellationToken).ConfigureAwait(false);
            }
        }

        lastSnapshot ??= await _backend.GetSnapshotAsync(settings, cancellationToken).ConfigureAwait(false);
        lastDetection ??= Detect(ToProbe(lastSnapshot, request));
        return (lastSnapshot, lastDetection, wakeCompleted);
    }

    /// <summary>
    /// Checks run in order, and any failure denies the reset. The hard blocks are: no permission,
    /// Windows not connected, device not matched, suppression, or hands-free or mic activity.
    /// </summary>
    private static bool CanResetA2dp(AudioLinkRecoveryRequest request, AudioLinkDetection detection)
    {
        if (!request.AllowControlledReconnect
            || !request.WindowsBluetoothConnected
            || !request.SelectedDeviceMatched
            || request.ReconnectSuppressed
            || request.RecentReleaseSuppression
            || detection.HandsFreeActive
            || detection.AirPodsMicActive)
        {
            return false;
        }

        // For NearbyReturn, the startup grace period must have elapsed first.
        if (request.Trigger == AudioLinkRecoveryTrigger.NearbyReturn && !request.StartupGraceElapsed)
        {
            return false;
        }

        // An unexpired cooldown blocks every trigger except Connect and ManualRepair. For example,
        // a Connect trigger inside the cooldown still reaches the final check.
        if (!request.RecoveryCooldownElapsed && request.Trigger is not (
            AudioLinkRecoveryTrigger.Connect
            or AudioLinkRecoveryTrigger.ManualRepair))
        {
            return false;
        }

        // NearbyReturn also needs a fresh nearby sighting of the selected device. Every other
        // trigger passes here.
        return request.Trigger != AudioLinkRecoveryTrigger.NearbyReturn || request.FreshSelectedDeviceNearby;
    }

    private async Task<AudioLinkRecoveryResult> FinishAsync(
        AudioLinkRecoveryRequest request,
        Stopwatch started,
        IReadOnlyList<string> steps,
        bool success,
        bool wakeCompleted,
        bool stable,
        bool controlledReconnectUsed,
        bool driverWakeUsed,
        bool handsFreeGuardRequired,
        bool showRepairAudioButton,
        string message,
        AudioLinkDetection initial,
        AudioLinkDetection final,
        CancellationToken cancellationToken)
    {
        // The stopwatch is stopped before the result is built, so the reported duration excludes
        // the log write.
        started.Stop();
        var result = new AudioLinkRecoveryResult(
            success,
            initial.State,
            final.State,
            steps.ToArray(),
            started.Elapsed,
            wakeCompleted,
            stable,
            controlledReconnectUsed,
            driverWakeUsed,
            handsFreeGuardRequired,
            showRepairAudioButton,
            message,
            initial,
            final);

        // One record per recovery. The final detection's flags are grouped into monitor, audio and
        // safety objects, and the duration is truncated to whole milliseconds by the cast.
        await _log.WriteAsync(new
        {
            timestampUtc = DateTimeOffset.UtcNow,
            @event = "audio_link_recovery",
            trigger = request.Trigger.ToString(),
            initialState = result.InitialState.ToString(),
            finalState = result.FinalState.ToString(),
            result.Success,
            result.WakeAudioCompleted,
            result.Stable,
            result.ControlledReconnectUsed,
            result.DriverWakeUsed,
            result.HandsFreeGuardRequired,
            result.ShowRepairAudioButton,
            result.StepsUsed,
            durationMs = (long)result.Duration.TotalMilliseconds,
            finalMonitor = new
            {
                final.HandsFreeActive,
                final.AirPodsMicActive,
                output = final.CurrentOutputKind
            },
            audio = new
            {
                final.StereoOutputExists,
                final.StereoOutputSelected,
                final.StereoEndpointActive
            },
            safety = new
            {
                final.BleNearby,
                final.DriverBridgeReady,
                final.DriverModeActive,
                final.ReconnectSuppressed,
                final.RecentReleaseSuppression,
                final.RecentOutputChange
            }
        }, cancellationToken).ConfigureAwait(false);

        return result;
    }

    /// <summary>
    /// The probe's safety flags come from the request, not the snapshot, so they stay fixed for the
    /// whole recovery. The time is stamped at each call.
    /// </summary>
    private static AudioLinkRecoveryProbe ToProbe(AudioEndpointSnapshot snapshot, AudioLinkRecoveryRequest request)
        => new(
            snapshot,
            request.BleNearby,
            request.DriverBridgeReady,
            request.DriverModeActive,
            request.LastOutputChangeUtc,
            request.ReconnectSuppressed,
            request.RecentReleaseSuppression,
            DateTimeOffset.UtcNow);

    /// <summary>
    /// Keeps only strong, non-hands-free candidates. It prefers the selected-device match and
    /// otherwise takes the first, so the candidate order decides ties.
    /// </summary>
    private static AudioEndpointIdentity? FindStereoCandidate(AudioEndpointSnapshot audio)
    {
        var candidates = audio.AirPodsOutputCandidates
            .Where(endpoint => AudioDeviceIdentityResolver.IsStrongAirPodsMatch(endpoint) && !IsHandsFree(endpoint))
            .ToArray();
        return candidates.FirstOrDefault(endpoint => endpoint.IsSelectedDeviceMatch)
            ?? candidates.FirstOrDefault();
    }

    /// <summary>
    /// Decides hands-free by case-insensitive substrings in the match basis, the three names or the
    /// PnP instance id. Any single hit is enough.
    /// </summary>
    private static bool IsHandsFree(AudioEndpointIdentity endpoint)
        => endpoint.MatchBasis.Any(basis =>
            basis.Contains("hands_free", StringComparison.OrdinalIgnoreCase)
            || basis.Contains("hfp", StringComparison.OrdinalIgnoreCase)
            || basis.Contains("headset", StringComparison.OrdinalIgnoreCase))
        || endpoint.EndpointDisplayName.Contains("Hands-Free", StringComparison.OrdinalIgnoreCase)
        || endpoint.EndpointFriendlyName.Contains("Hands-Free", StringComparison.OrdinalIgnoreCase)
        || endpoint.BackingDeviceFriendlyName.Contains("Hands-Free", StringComparison.OrdinalIgnoreCase)
        || endpoint.PnpInstanceId.Contains("BthHF", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reads one fixed property key from the endpoint's properties. When it is absent the result is
    /// empty, which makes the wake helper skip the wake.
    /// </summary>
    private static string RenderInterfaceId(AudioEndpointIdentity endpoint)
        => endpoint.Properties.TryGetValue("{9c119480-ddc2-4954-a150-5bd240d454ad},9", out var value)
            ? value
            : "";

    /// <summary>
    /// MinValue means no change was recorded, and a timestamp later than now is never recent. For
    /// example, a change 10 seconds ago is recent, exactly 15 seconds is still recent, and 16
    /// seconds is not.
    /// </summary>
    private static bool IsRecent(DateTimeOffset value, DateTimeOffset now)
        => value != DateTimeOffset.MinValue && value <= now && now - value <= RecentOutputChangeWindow;
}
