/*
 * Carries the outcome of an audio link recovery and supplies a backend whose operations each
 * forward to a single audio service or injected delegate. The backend keeps no state beyond the
 * dependencies fixed at construction. Any service not passed in is created with its default
 * constructor. The driver wake and A2DP reset steps report false unless delegates are supplied.
 */
using AirPods.NoKernel.Core;

namespace AirPods.NoKernel.Audio;

public sealed record AudioLinkRecoveryResult(
    bool Success,
    AudioLinkState InitialState,
    AudioLinkState FinalState,
    IReadOnlyList<string> StepsUsed,
    TimeSpan Duration,
    bool WakeAudioCompleted,
    bool Stable,
    bool ControlledReconnectUsed,
    bool DriverWakeUsed,
    bool HandsFreeGuardRequired,
    bool ShowRepairAudioButton,
    string Message,
    AudioLinkDetection InitialDetection,
    AudioLinkDetection FinalDetection)
{
    /// <summary>
    /// Reports the same value as ControlledReconnectUsed under the A2DP reset name.
    /// </summary>
    public bool A2dpResetUsed => ControlledReconnectUsed;
}

public sealed class WindowsAudioLinkRecoveryBackend : IAudioLinkRecoveryBackend
{
    private readonly AudioEndpointHelper _audio;
    private readonly AudioOutputSwitchService _outputSwitch;
    private readonly AapSessionWakeService _wake;
    private readonly AudioVolumeService _volume;
    private readonly Func<CancellationToken, Task<bool>> _driverWakeAsync;
    private readonly Func<CancellationToken, Task<bool>> _resetA2dpAsync;

    public WindowsAudioLinkRecoveryBackend(
        AudioEndpointHelper? audio = null,
        AudioOutputSwitchService? outputSwitch = null,
        AapSessionWakeService? wake = null,
        AudioVolumeService? volume = null,
        Func<CancellationToken, Task<bool>>? driverWakeAsync = null,
        Func<CancellationToken, Task<bool>>? resetA2dpAsync = null)
    {
        _audio = audio ?? new AudioEndpointHelper();
        _outputSwitch = outputSwitch ?? new AudioOutputSwitchService();
        _wake = wake ?? new AapSessionWakeService();
        _volume = volume ?? new AudioVolumeService();
        // Without a delegate, driver wake completes at once with false, so callers see the step as
        // not performed instead of getting an exception.
        _driverWakeAsync = driverWakeAsync ?? (_ => Task.FromResult(false));
        _resetA2dpAsync = resetA2dpAsync ?? (_ => Task.FromResult(false));
    }

    public Task<AudioEndpointSnapshot> GetSnapshotAsync(NoKernelSettings settings, CancellationToken cancellationToken)
        => _audio.GetSnapshotAsync(settings, cancellationToken);

    /// <summary>
    /// Reselects the earbuds' stereo output through the switch service, under the same advanced
    /// output switching setting as any other switch.
    /// </summary>
    public Task<AudioOutputSwitchResult> ReselectStereoOutputAsync(NoKernelSettings settings, CancellationToken cancellationToken)
        => _outputSwitch.SwitchToAirPodsAsync(settings, cancellationToken: cancellationToken);

    public Task<bool> WakeAudioAsync(string stereoRenderId, TimeSpan duration, CancellationToken cancellationToken)
        => _wake.TryWakeAsync(stereoRenderId, cancellationToken, duration);

    /// <summary>
    /// Nudges the default output by unmuting it when needed and then writing back its current
    /// volume percent. For example, a muted endpoint at 40% is unmuted and set to 40% again.
    /// Returns false as soon as the read, the unmute or the set does not succeed.
    /// </summary>
    public async Task<bool> RefreshVolumeAsync(CancellationToken cancellationToken)
    {
        var snapshot = await _volume.GetDefaultOutputVolumeAsync(cancellationToken).ConfigureAwait(false);
        if (!snapshot.Ok)
            return false;

        if (snapshot.Muted)
        {
            // Mute is a toggle, so it is called only when the snapshot reports muted, and the
            // result is rechecked in case the endpoint is still muted afterwards.
            var unmute = await _volume.ToggleMuteAsync(cancellationToken).ConfigureAwait(false);
            if (!unmute.Ok || unmute.Muted)
                return false;
        }

        // Reuses the percent read before unmuting, so the level itself is left unchanged.
        var set = await _volume.SetDefaultOutputVolumeAsync(snapshot.Percent, cancellationToken).ConfigureAwait(false);
        return set.Ok;
    }

    public Task<bool> WakeDriverBridgeAsync(CancellationToken cancellationToken)
        => _driverWakeAsync(cancellationToken);

    public Task<bool> ResetA2dpAsync(CancellationToken cancellationToken)
        => _resetA2dpAsync(cancellationToken);
}
