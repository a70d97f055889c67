/*
 * Turns device and session state into display models for the rows of a device list: one for
 * headphones and one for phone audio. Each public map method builds its menu first. It then picks
 * a status, tone, secondary text and action through ordered checks, and a local builder fills the
 * remaining fields from the inputs. BatterySegments prepares the battery list that headphone
 * inputs carry, and the private helpers supply labels, menus and text tidying. Nothing is stored
 * between calls.
 */
namespace AirPods.NoKernel.Core;

public static class DeviceRowStateMapper
{
    /// <summary>
    /// Secondary text for every headphone row marked Unavailable, both when there is no session and
    /// in the session switch.
    /// </summary>
    const string UnavailableHint = "Make sure the device is nearby and Bluetooth is on.";

    /// <summary>
    /// Checks run in priority order: with no session, the Bluetooth, Windows-output and nearby
    /// flags decide; otherwise a busy session wins over every phase; otherwise the phase switch
    /// decides, and its first matching arm wins.
    /// </summary>
    public static DeviceRowModel MapHeadphones(HeadphoneRowInputs inputs)
    {
        ArgumentNullException.ThrowIfNull(inputs);

        // Menu, battery and playsHere are computed before any return because the local Headphones
        // builder captures them for every row it builds.
        DeviceRowMenuItem[] menu = HeadphonesMenu(inputs.HasCustomImage);
        IReadOnlyList<DeviceBatterySegment> battery = inputs.BatterySegments;
        // Example: LastUsedText "Yesterday" gives "Last used yesterday"; null or blank text gives
        // "", which the callers either show as empty or replace with a fallback.
        string lastSeen = string.IsNullOrWhiteSpace(inputs.LastUsedText)
            ? ""
            : "Last used " + Lower(inputs.LastUsedText);
        // True when the session reports audio on the current output or the caller says the current
        // output is this device; with a null session only the second flag counts.
        bool playsHere = inputs.Session?.AudioState == DeviceAudioState.ActiveCurrentOutput ||
                         inputs.CurrentOutputIsThisDevice;
        // Set only when audio is not here and some other output has a non-blank name, so a blank
        // output name keeps the plain Connected status.
        bool wrongOutput = !playsHere && !inputs.CurrentOutputIsThisDevice &&
                           !string.IsNullOrWhiteSpace(inputs.CurrentOutputName);

        // Without a session the row depends only on caller flags, and Bluetooth is checked first
        // so an unavailable adapter hides every other state.
        if (inputs.Session is null)
        {
            if (!inputs.BluetoothAvailable)
            {
                return Headphones("Unavailable", DeviceRowTone.Warning, UnavailableHint, DeviceRowAction.None);
            }

            if (inputs.ActiveWindowsOutput)
            {
                // The last three arguments are actionEnabled, busy and dot, so this row shows the
                // dot with an enabled Set as current action.
                return Headphones("Connected · Not your current device", DeviceRowTone.Connected, lastSeen,
                    DeviceRowAction.SetAsCurrent, "Set as current", true, false, true);
            }

            if (inputs.SeenNearby)
            {
                return Headphones("Nearby", DeviceRowTone.Nearby,
                    string.IsNullOrWhiteSpace(lastSeen) ? "Last detected just now" : lastSeen,
                    DeviceRowAction.Connect, "Connect");
            }

            return Headphones("Not connected", DeviceRowTone.Neutral, lastSeen, DeviceRowAction.Connect, "Connect");
        }

        DeviceSessionSnapshot session = inputs.Session;
        // A busy session overrides its phase: the button shows the busy label, is disabled and
        // marked busy, and carries the action in progress, for example Releasing gives
        // "Disconnecting…" with Disconnect.
        if (session.IsBusy)
        {
            return Headphones(BusyLabel(session.Phase), DeviceRowTone.Working, "", BusyAction(session.Phase),
                BusyLabel(session.Phase), false, true);
        }

        // An error message counts as a failure only while the session is not connected, so a
        // leftover error never marks a connected device as failed.
        bool lastAttemptFailed = !string.IsNullOrWhiteSpace(inputs.LastErrorMessage) && !session.IsConnected;
        // Arm order matters: a failed Nearby attempt skips the Nearby arm and lands on Couldn't
        // connect, and phases without their own arm, such as Released or Disconnected, fall to the
        // failure, Bluetooth-off or Not connected arms in that order.
        return session.Phase switch
        {
            DeviceSessionPhase.Connected =>
                playsHere
                    ? Headphones("Connected · Current audio", DeviceRowTone.Connected, "", DeviceRowAction.Disconnect,
                        "Disconnect", true, false, true)
                    : wrongOutput
                        ? Headphones("Connected · Audio playing through " + inputs.CurrentOutputName!.Trim(),
                            DeviceRowTone.Connected, "", DeviceRowAction.SwitchAudio, "Switch audio", true, false, true)
                        : Headphones("Connected", DeviceRowTone.Connected, "", DeviceRowAction.Disconnect,
                            "Disconnect", true, false, true),
            DeviceSessionPhase.ConnectedNoAudio => Headphones("Connected · Audio not ready", DeviceRowTone.Warning, "",
                DeviceRowAction.RepairAudio, "Try again"),
            DeviceSessionPhase.Nearby when !lastAttemptFailed => Headphones("Nearby", DeviceRowTone.Nearby,
                string.IsNullOrWhiteSpace(lastSeen) ? "Last detected just now" : lastSeen,
                DeviceRowAction.Connect, "Connect", inputs.BluetoothAvailable),
            DeviceSessionPhase.AudioUnavailable => Headphones("Unavailable", DeviceRowTone.Warning, UnavailableHint,
                inputs.BluetoothAvailable ? DeviceRowAction.TryAgain : DeviceRowAction.None, "Try again"),
            DeviceSessionPhase.Checking => Headphones("Checking…", DeviceRowTone.Working, "", DeviceRowAction.Connect,
                "Connect", false, true),
            _ when lastAttemptFailed => Headphones("Couldn't connect", DeviceRowTone.Error, "",
                inputs.BluetoothAvailable ? DeviceRowAction.TryAgain : DeviceRowAction.None, "Try again", true, false,
                false, inputs.LastErrorMessage),
            _ when !inputs.BluetoothAvailable => Headphones("Unavailable", DeviceRowTone.Warning, UnavailableHint,
                DeviceRowAction.None),
            _ => Headphones("Not connected", DeviceRowTone.Neutral, lastSeen, DeviceRowAction.Connect, "Connect")
        };

        // Fills the positional DeviceRowModel constructor; the flag after the action is derived as
        // action != None, so rows built with DeviceRowAction.None report no action even if a label
        // is passed.
        DeviceRowModel Headphones(
            string status,
            DeviceRowTone tone,
            string secondary,
            DeviceRowAction action,
            string actionLabel = "",
            bool actionEnabled = true,
            bool busy = false,
            bool dot = false,
            string error = "") => new(
                inputs.Key,
                inputs.DisplayName,
                DeviceRowKind.Headphones,
                status,
                tone,
                secondary,
                battery,
                inputs.BatteryIsEstimated,
                actionLabel,
                action,
                action != DeviceRowAction.None,
                actionEnabled,
                busy,
                error,
                inputs.IsCurrentDevice,
                playsHere,
                dot,
                menu);
    }

    /// <summary>
    /// The row depends only on State; Starting and Stopping disable their button and mark it busy,
    /// and any state without an arm shows Phone audio off with Start listening.
    /// </summary>
    public static DeviceRowModel MapPhoneAudio(PhoneRowInputs inputs)
    {
        ArgumentNullException.ThrowIfNull(inputs);

        DeviceRowMenuItem[] menu = PhoneMenu();
        // The Error arm passes the trimmed message both as secondary text and as the error, so a
        // blank message leaves both empty.
        return inputs.State switch
        {
            PhoneAudioRowState.NotConfigured => UsbAudio("Not set up", DeviceRowTone.Neutral, "",
                DeviceRowAction.ChoosePhone, "Choose phone"),
            PhoneAudioRowState.Starting => UsbAudio("Starting…", DeviceRowTone.Working, "",
                DeviceRowAction.StopListening, "Starting…", false, true),
            PhoneAudioRowState.Waiting => UsbAudio("Waiting for your phone", DeviceRowTone.Working,
                "On your phone, choose this PC as the audio output.", DeviceRowAction.StopListening,
                "Stop listening"),
            PhoneAudioRowState.Playing => UsbAudio("Playing from phone", DeviceRowTone.Connected, "",
                DeviceRowAction.StopListening, "Stop listening", true, false, true),
            PhoneAudioRowState.Stopping => UsbAudio("Stopping…", DeviceRowTone.Working, "",
                DeviceRowAction.StopListening, "Stopping…", false, true),
            PhoneAudioRowState.Error => UsbAudio("Couldn't start phone audio", DeviceRowTone.Error,
                Clean(inputs.Message), DeviceRowAction.TryAgain, "Try again", true, false, false,
                Clean(inputs.Message)),
            _ => UsbAudio("Phone audio off", DeviceRowTone.Neutral, "", DeviceRowAction.StartListening,
                "Start listening")
        };

        // Phone rows carry an empty battery list and no estimate flag, and they are never marked
        // as the current device or as playing here, whatever the inputs say.
        DeviceRowModel UsbAudio(
            string status,
            DeviceRowTone tone,
            string secondary,
            DeviceRowAction action,
            string actionLabel = "",
            bool actionEnabled = true,
            bool busy = false,
            bool dot = false,
            string error = "") => new(
                inputs.Key,
                inputs.DisplayName,
                DeviceRowKind.PhoneAudio,
                status,
                tone,
                secondary,
                Array.Empty<DeviceBatterySegment>(),
                false,
                actionLabel,
                action,
                action != DeviceRowAction.None,
                actionEnabled,
                busy,
                error,
                false,
                false,
                dot,
                menu);
    }

    /// <summary>
    /// Returns an empty list when no battery is available; otherwise each cell becomes a segment
    /// with a short label, and segments whose HasValue is false are dropped, so the result can be
    /// shorter than BatteryCells.
    /// </summary>
    public static IReadOnlyList<DeviceBatterySegment> BatterySegments(DeviceOverviewModel overview)
    {
        ArgumentNullException.ThrowIfNull(overview);
        if (!overview.AnyBatteryAvailable)
        {
            return [];
        }

        return overview.BatteryCells
            .Select(cell => new DeviceBatterySegment(ShortBatteryLabel(cell.Label), cell.Percent))
            .Where(segment => segment.HasValue)
            .ToArray();
    }

    /// <summary>
    /// Menu order is fixed: details, rename, change image, then Reset image only when a custom
    /// image exists, and the removal item last, giving four or five items.
    /// </summary>
    static DeviceRowMenuItem[] HeadphonesMenu(bool hasCustomImage)
    {
        List<DeviceRowMenuItem> items =
        [
            new("Device details", DeviceRowMenuCommand.DeviceDetails),
            new("Rename", DeviceRowMenuCommand.Rename),
            new("Change image", DeviceRowMenuCommand.ChangeImage)
        ];
        if (hasCustomImage)
        {
            items.Add(new DeviceRowMenuItem("Reset image", DeviceRowMenuCommand.ResetImage));
        }

        items.Add(new DeviceRowMenuItem("Remove from EvnoTix", DeviceRowMenuCommand.RemoveDevice, true, true));
        return items.ToArray();
    }

    /// <summary>
    /// Fixed four-item phone menu, with the removal item last as in the headphone menu.
    /// </summary>
    static DeviceRowMenuItem[] PhoneMenu() =>
    [
        new("Phone audio details", DeviceRowMenuCommand.PhoneDetails),
        new("Change phone", DeviceRowMenuCommand.ChangePhone),
        new("Open Bluetooth settings", DeviceRowMenuCommand.OpenBluetoothSettings),
        new("Remove from EvnoTix", DeviceRowMenuCommand.RemovePhone, true, true)
    ];

    /// <summary>
    /// Any phase without a specific label here reads "Working…".
    /// </summary>
    static string BusyLabel(DeviceSessionPhase phase) => phase switch
    {
        DeviceSessionPhase.Connecting => "Connecting…",
        DeviceSessionPhase.Reconnecting => "Reconnecting…",
        DeviceSessionPhase.Releasing => "Disconnecting…",
        DeviceSessionPhase.SwitchingOutput => "Switching audio…",
        DeviceSessionPhase.RepairingAudio => "Repairing audio…",
        DeviceSessionPhase.StartingDriver => "Preparing controls…",
        _ => "Working…"
    };

    /// <summary>
    /// Only phases tied to a row action map to that action; Connecting, Reconnecting,
    /// StartingDriver and every other phase fall back to Connect.
    /// </summary>
    static DeviceRowAction BusyAction(DeviceSessionPhase phase) => phase switch
    {
        DeviceSessionPhase.Releasing => DeviceRowAction.Disconnect,
        DeviceSessionPhase.SwitchingOutput => DeviceRowAction.SwitchAudio,
        DeviceSessionPhase.RepairingAudio => DeviceRowAction.RepairAudio,
        _ => DeviceRowAction.Connect
    };

    /// <summary>
    /// Each label keeps a trailing space, and any label other than exactly "Left", "Right" or
    /// "Case" becomes "Battery ".
    /// </summary>
    static string ShortBatteryLabel(string label) => label switch
    {
        "Left" => "L ",
        "Right" => "R ",
        "Case" => "Case ",
        _ => "Battery "
    };

    /// <summary>
    /// Null, empty or whitespace-only text becomes ""; anything else is trimmed at both ends.
    /// </summary>
    static string Clean(string? value) => string.IsNullOrWhiteSpace(value) ? "" : value.Trim();

    /// <summary>
    /// Lowers only a leading upper-case letter, so "Today" becomes "today", while "iPhone" and an
    /// empty string come back unchanged.
    /// </summary>
    static string Lower(string value) => value.Length <= 0 || !char.IsUpper(value[0])
        ? value
        : char.ToLowerInvariant(value[0]) + value[1..];
}
