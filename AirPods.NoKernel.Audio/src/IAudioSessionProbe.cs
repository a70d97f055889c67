/*
 * Lists raw audio sessions and sets one session's volume or mute by instance identifier.
 */
namespace AirPods.NoKernel.Audio;

public interface IAudioSessionProbe
{
    IReadOnlyList<RawAudioSession> Enumerate();

    bool TrySetVolume(string instanceIdentifier, float volume);

    bool TrySetMute(string instanceIdentifier, bool mute);
}
