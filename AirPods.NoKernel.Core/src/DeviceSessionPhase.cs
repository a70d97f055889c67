/*
 * Lists the stages a device session can be in; the row and issue mappers switch on them to choose
 * status text.
 */
namespace AirPods.NoKernel.Core;

public enum DeviceSessionPhase
{
    Released,
    AudioUnavailable,
    Checking,
    Nearby,
    StartingDriver,
    Connecting,
    Reconnecting,
    Connected,
    Releasing,
    ConnectedNoAudio,
    SwitchingOutput,
    RepairingAudio,
    NotSelected,
    Paired,
    Disconnected
}
