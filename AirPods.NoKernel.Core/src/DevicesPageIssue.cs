/*
 * Describes the one issue a devices page shows, and chooses it from Bluetooth, session, output,
 * call and error state. Map returns a new issue for the first condition that holds, in a fixed
 * priority order, or the shared None value when nothing applies. Each issue carries a title, body
 * text and the actions offered to resolve it.
 */
namespace AirPods.NoKernel.Core;

public sealed record DevicesPageIssue(
    DevicesPageIssueKind Kind,
    string Title,
    string Body,
    IReadOnlyList<DevicesPageIssueAction> Actions)
{
    /// <summary>
    /// A shared empty issue with no text or actions; HasIssue is false for it and for any issue
    /// whose Kind is None.
    /// </summary>
    public static DevicesPageIssue None { get; } = new(DevicesPageIssueKind.None, "", "",
        Array.Empty<DevicesPageIssueAction>());

    public bool HasIssue => Kind != DevicesPageIssueKind.None;
}

public static class DevicesPageIssueMapper
{
    /// <summary>
    /// The hands-free parameters are optional, so callers that leave them out only get the
    /// Bluetooth, output, availability and error checks.
    /// </summary>
    public static DevicesPageIssue Map(
        bool hasSelectedDevice,
        DeviceSessionSnapshot session,
        bool bluetoothAvailable,
        string? deviceName,
        string? currentOutputName,
        bool currentOutputIsSelectedDevice,
        string? lastErrorMessage,
        bool handsFreeAudioActive = false,
        string? handsFreeHolder = "",
        bool handsFreeHolderUsesTheseHeadphones = false)
    {
        ArgumentNullException.ThrowIfNull(session);

        // Bluetooth off is checked before the device and busy checks, so it is reported even with
        // no device selected or while a session is busy.
        if (!bluetoothAvailable)
        {
            return new DevicesPageIssue(
                DevicesPageIssueKind.BluetoothOff,
                "Bluetooth is turned off.",
                "Turn Bluetooth on in Windows to use your headphones.",
                new[] { DevicesPageIssueAction.OpenBluetoothSettings });
        }

        // Without a selected device, or during a busy phase, no issue other than Bluetooth off is
        // shown.
        if (!hasSelectedDevice || session.IsBusy)
        {
            return DevicesPageIssue.None;
        }

        // Example: deviceName "  Studio  " becomes "Studio"; null or blank falls back to "Your
        // headphones".
        string name = string.IsNullOrWhiteSpace(deviceName) ? "Your headphones" : deviceName.Trim();

        // Call quality outranks the output, availability and error issues; which of the three
        // messages appears depends on whether a holder name is known and whether that holder
        // records from these headphones.
        if (handsFreeAudioActive)
        {
            // A null holder is treated the same as an empty one, giving the generic call-quality
            // message.
            string holder = (handsFreeHolder ?? "").Trim();
            if (holder.Length == 0)
            {
                return new DevicesPageIssue(
                    DevicesPageIssueKind.CallQualityAudio,
                    name + " are in call quality.",
                    "A call app has them in Hands-Free (mono). Sound stays low quality until it lets go.",
                    new[] { DevicesPageIssueAction.OpenSoundSettings });
            }

            if (!handsFreeHolderUsesTheseHeadphones)
            {
                return new DevicesPageIssue(
                    DevicesPageIssueKind.CallQualityAudio,
                    holder + " has a call open, so " + name + " are in call quality.",
                    holder + " records from another microphone, but Windows has already switched these headphones to Hands-Free (mono) for the call.",
                    new[] { DevicesPageIssueAction.UsePcMicrophone, DevicesPageIssueAction.TurnOffAirPodsMicrophone });
            }

            return new DevicesPageIssue(
                DevicesPageIssueKind.CallQualityAudio,
                holder + " is using the " + name + " microphone.",
                "Windows keeps them in Hands-Free (mono) for the call, so playback stays low quality until " + holder + " releases the microphone.",
                new[] { DevicesPageIssueAction.UsePcMicrophone });
        }

        // Matches the row mapper's wrong-output test: connected, audio not active on the current
        // output, and a different output with a non-blank name.
        if (session.Phase == DeviceSessionPhase.Connected &&
            session.AudioState != DeviceAudioState.ActiveCurrentOutput &&
            !currentOutputIsSelectedDevice &&
            !string.IsNullOrWhiteSpace(currentOutputName))
        {
            return new DevicesPageIssue(
                DevicesPageIssueKind.AudioOnAnotherOutput,
                name + " is connected, but Windows is using " + currentOutputName!.Trim() + ".",
                "",
                new[] { DevicesPageIssueAction.SwitchAudio });
        }

        if (session.Phase == DeviceSessionPhase.AudioUnavailable)
        {
            return new DevicesPageIssue(
                DevicesPageIssueKind.DeviceUnavailable,
                "We can't find " + name + ".",
                "Make sure the device is nearby and Bluetooth is on.",
                new[] { DevicesPageIssueAction.TryAgain });
        }

        // Uses the same failure rule as the row mapper: an error message counts only while the
        // session is not connected.
        if (!string.IsNullOrWhiteSpace(lastErrorMessage) && !session.IsConnected)
        {
            return new DevicesPageIssue(
                DevicesPageIssueKind.ConnectFailed,
                "Couldn't connect to " + name + ".",
                lastErrorMessage!.Trim(),
                new[] { DevicesPageIssueAction.TryAgain });
        }

        return DevicesPageIssue.None;
    }
}
