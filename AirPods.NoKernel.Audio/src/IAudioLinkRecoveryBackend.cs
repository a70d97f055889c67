/*
 * Declares the async steps a caller can use to read the current audio endpoint state and try
 * recovery actions on the audio link. Every call takes a cancellation token, and the four wake,
 * refresh and reset actions report only a bool.
 */
using AirPods.NoKernel.Core;

namespace AirPods.NoKernel.Audio;

public interface IAudioLinkRecoveryBackend
{
    Task<AudioEndpointSnapshot> GetSnapshotAsync(NoKernelSettings settings, CancellationToken cancellationToken);

    Task<AudioOutputSwitchResult> ReselectStereoOutputAsync(NoKernelSettings settings, CancellationToken cancellationToken);

    Task<bool> WakeAudioAsync(
        string stereoRenderId,
        TimeSpan duration,
        CancellationToken cancellationToken);

    Task<bool> RefreshVolumeAsync(CancellationToken cancellationToken);

    Task<bool> WakeDriverBridgeAsync(CancellationToken cancellationToken);

    Task<bool> ResetA2dpAsync(CancellationToken cancellationToken);
}
