/*
 * Maps a live connection state and three context flags to the status text, status tone and at most
 * one primary action for a device profile. Map first handles the case of no selected device or an
 * Unknown state. It then picks a result by state: isCurrentOutput only changes the Connected
 * result, and heldByAnotherDevice only changes the Paired result.
 */
namespace AirPods.NoKernel.Core;

public sealed record DeviceProfileViewState(
    string StatusText,
    DeviceProfileStatusKind StatusKind,
    DeviceProfileAction PrimaryAction,
    string PrimaryActionLabel)
{
    /// <summary>
    /// Only the Connected and ConnectedNoAudio states produce an action, so this is false for every
    /// other state.
    /// </summary>
    public bool HasPrimaryAction => PrimaryAction != DeviceProfileAction.None;
}

public static class DeviceProfileViewMapper
{
    public static DeviceProfileViewState Map(
        LiveConnectionUiState state,
        bool isCurrentOutput,
        bool hasSelectedDevice = true,
        bool heldByAnotherDevice = false)
    {
        // Without a selected device the state is ignored, so Connected with hasSelectedDevice
        // false still reads "Not connected".
        if (!hasSelectedDevice || state == LiveConnectionUiState.Unknown)
        {
            return new("Not connected", DeviceProfileStatusKind.Neutral, DeviceProfileAction.None, "");
        }

        return state switch
        {
            LiveConnectionUiState.Connected when isCurrentOutput => new(
                "Connected to this PC", DeviceProfileStatusKind.Positive,
                DeviceProfileAction.Disconnect, "Disconnect"),
            LiveConnectionUiState.Connected => new(
                "Connected to this PC", DeviceProfileStatusKind.Caution,
                DeviceProfileAction.SwitchAudio, "Switch audio to AirPods"),
            LiveConnectionUiState.ConnectedNoAudio => new(
                "Connected to this PC", DeviceProfileStatusKind.Caution,
                DeviceProfileAction.SwitchAudio, "Switch audio to AirPods"),
            LiveConnectionUiState.Paired when heldByAnotherDevice => new(
                "Connected to another device", DeviceProfileStatusKind.Caution,
                DeviceProfileAction.None, ""),
            LiveConnectionUiState.Paired => new(
                "Not connected", DeviceProfileStatusKind.Neutral,
                DeviceProfileAction.None, ""),
            LiveConnectionUiState.Nearby => new(
                "Nearby, but not connected", DeviceProfileStatusKind.Caution,
                DeviceProfileAction.None, ""),
            LiveConnectionUiState.NotConnected => new(
                "Not connected", DeviceProfileStatusKind.Neutral,
                DeviceProfileAction.None, ""),
            LiveConnectionUiState.AudioUnavailable => new(
                "Unavailable", DeviceProfileStatusKind.Neutral,
                DeviceProfileAction.None, ""),
            _ => new("Checking…", DeviceProfileStatusKind.Neutral, DeviceProfileAction.None, "")
        };
    }
}
