/*
 * Declares a disposable source of per-app audio snapshots. Callers start it, read Current or
 * subscribe to SnapshotsChanged, and set an app's volume or mute by key.
 */
using AirPods.NoKernel.Core;

namespace AirPods.NoKernel.Audio;

public interface IAudioSessionMonitor : IDisposable
{
    event EventHandler<AudioAppSnapshotsChangedEventArgs>? SnapshotsChanged;

    IReadOnlyList<AudioAppSnapshot> Current { get; }

    Task StartAsync(CancellationToken cancellationToken = default);

    Task<bool> SetAppVolumeAsync(string appKey, int volumePercent, CancellationToken cancellationToken = default);

    Task<bool> SetAppMuteAsync(string appKey, bool mute, CancellationToken cancellationToken = default);
}
