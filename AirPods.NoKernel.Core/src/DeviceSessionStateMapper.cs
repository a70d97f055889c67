/*
 * Turns raw session inputs into one DeviceSessionSnapshot for display. Map first derives the
 * audio, battery, driver and Noise Control parts. It then picks the result: no selected device
 * wins, then an active foreground operation, then the live connection state. MapNoiseControl takes
 * the driver state already computed by MapDriver, so the driver is mapped first. Every helper is
 * pure, and each set of inputs always yields the same snapshot.
 */
using System;

namespace AirPods.NoKernel.Core;

public static class DeviceSessionStateMapper
{
    /// <summary>
    /// Throws ArgumentNullException when the inputs or their nested Connection, Operation or
    /// DriverBridgeStatus are null. Otherwise it returns exactly one of three snapshot shapes.
    /// </summary>
    public static DeviceSessionSnapshot Map(DeviceSessionInputs inputs)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        ArgumentNullException.ThrowIfNull(inputs.Connection);
        ArgumentNullException.ThrowIfNull(inputs.Operation);
        ArgumentNullException.ThrowIfNull(inputs.DriverBridgeStatus);

        var audio = MapAudio(inputs.Connection);
        // The two battery flags give four outcomes: fresh and stale gives MixedValue, fresh only
        // gives FreshValue, stale only gives StaleValue, and neither gives Unknown.
        var battery = inputs.BatteryHasFreshValue
            ? inputs.BatteryHasStaleValue ? DeviceBatteryUiState.MixedValue : DeviceBatteryUiState.FreshValue
            : inputs.BatteryHasStaleValue ? DeviceBatteryUiState.StaleValue : DeviceBatteryUiState.Unknown;
        var driver = MapDriver(inputs);
        var noiseControl = MapNoiseControl(inputs, driver);

        if (!inputs.HasSelectedDevice)
        {
            // This branch discards the computed audio and Noise Control text and uses fixed
            // select-device wording. It still reports the computed driver and battery state.
            return new DeviceSessionSnapshot(
                DeviceSessionPhase.NotSelected,
                "Not selected",
                DeviceAudioState.Unknown,
                "Audio: Select AirPods",
                driver,
                battery,
                false,
                "Select AirPods first.",
                DevicePrimaryAction.SelectDevice,
                "Select AirPods",
                "Select AirPods to start.",
                false,
                false,
                false,
                NoiseControlLockReason.NotSelected);
        }

        // A background operation hides from the UI only while the connection is Connected. In any
        // other state, an active background operation still shows as busy.
        var liveCheckIsBackground = inputs.OperationIsBackground &&
                                    inputs.Connection.State == LiveConnectionUiState.Connected;
        // IsActive needs the operation's own flag and one of the listed states. An operation
        // flagged active but in state Idle falls through to connection-state mapping.
        if (IsActive(inputs.Operation) && !liveCheckIsBackground)
        {
            var (operationPhase, fallback) = MapOperation(inputs.Operation);
            // In the busy snapshot, the connection label is the operation's fallback text, such as
            // "Connecting…". The status uses the trimmed operation message, or that same fallback
            // when the message is blank.
            return new DeviceSessionSnapshot(
                operationPhase,
                fallback,
                audio.AudioState,
                audio.AudioLabel,
                driver,
                battery,
                noiseControl.Available,
                noiseControl.Status,
                inputs.Operation.CanCancel ? DevicePrimaryAction.Cancel : DevicePrimaryAction.Wait,
                inputs.Operation.CanCancel ? "Cancel" : "Please wait…",
                Clean(inputs.Operation.Message, fallback),
                true,
                inputs.Connection.LiveConnected,
                inputs.Operation.CanCancel,
                noiseControl.LockReason);
        }

        // For a Connected state, the primary action is Disconnect with the label "Release to
        // iPhone". Checking gives Wait, yet the snapshot stays not busy and not cancellable. Any
        // state not listed, such as Disconnected, gets Connect.
        var (phase, action, primaryActionLabel, statusMessage) = inputs.Connection.State switch
        {
            LiveConnectionUiState.Connected => (DeviceSessionPhase.Connected, DevicePrimaryAction.Disconnect, "Release to iPhone", inputs.Connection.IsCurrentOutput ? "AirPods are connected and are the current Windows output." : "AirPods audio is active; Windows is using another default output."),
            LiveConnectionUiState.ConnectedNoAudio => (DeviceSessionPhase.ConnectedNoAudio, DevicePrimaryAction.RepairAudio, "Repair audio", "Bluetooth is connected, but Windows audio is not ready."),
            LiveConnectionUiState.Nearby => (DeviceSessionPhase.Nearby, DevicePrimaryAction.Connect, "Connect PC", "AirPods are nearby and ready to connect."),
            LiveConnectionUiState.Paired => (DeviceSessionPhase.Paired, DevicePrimaryAction.Connect, "Connect PC", "AirPods are paired but not connected to this PC."),
            LiveConnectionUiState.AudioUnavailable => (DeviceSessionPhase.AudioUnavailable, DevicePrimaryAction.Connect, "Try again", "Windows Bluetooth audio is unavailable."),
            LiveConnectionUiState.Checking => (DeviceSessionPhase.Checking, DevicePrimaryAction.Wait, "Checking…", "Checking live AirPods connection."),
            _ => (DeviceSessionPhase.Disconnected, DevicePrimaryAction.Connect, "Connect PC", "AirPods are not connected to this PC."),
        };

        return new DeviceSessionSnapshot(
            phase,
            inputs.Connection.Label,
            audio.AudioState,
            audio.AudioLabel,
            driver,
            battery,
            noiseControl.Available,
            noiseControl.Status,
            action,
            primaryActionLabel,
            statusMessage,
            false,
            inputs.Connection.LiveConnected,
            false,
            noiseControl.LockReason);
    }

    /// <summary>
    /// An operation counts as active only when its IsActive flag is set and its state is one of
    /// these six.
    /// </summary>
    private static bool IsActive(ConnectionOperationSnapshot operation) =>
        operation.IsActive && operation.State is
            ConnectionOperationState.Reconnecting or
            ConnectionOperationState.Releasing or
            ConnectionOperationState.SwitchingOutput or
            ConnectionOperationState.RepairingAudio or
            ConnectionOperationState.StartingDriverBridge or
            ConnectionOperationState.Cancelling;

    /// <summary>
    /// StartDriverBridge and StopDriverBridge share the StartingDriver phase and differ only in
    /// text. Any other action shows as Checking.
    /// </summary>
    private static (DeviceSessionPhase Phase, string Fallback) MapOperation(ConnectionOperationSnapshot operation) =>
        operation.Action switch
        {
            ConnectionOperationAction.ConnectToThisPc => (DeviceSessionPhase.Connecting, "Connecting…"),
            ConnectionOperationAction.Reconnect => (DeviceSessionPhase.Reconnecting, "Reconnecting…"),
            ConnectionOperationAction.ReleaseToIphone => (DeviceSessionPhase.Releasing, "Releasing…"),
            ConnectionOperationAction.SwitchOutput => (DeviceSessionPhase.SwitchingOutput, "Switching output…"),
            ConnectionOperationAction.RepairAudio => (DeviceSessionPhase.RepairingAudio, "Repairing audio…"),
            ConnectionOperationAction.StartDriverBridge => (DeviceSessionPhase.StartingDriver, "Preparing controls…"),
            ConnectionOperationAction.StopDriverBridge => (DeviceSessionPhase.StartingDriver, "Stopping controls…"),
            _ => (DeviceSessionPhase.Checking, "Checking…"),
        };

    /// <summary>
    /// Connected splits on IsCurrentOutput. Every state not listed, including Nearby and Paired,
    /// shows Inactive.
    /// </summary>
    private static (DeviceAudioState AudioState, string AudioLabel) MapAudio(ConnectionLiveResult connection) =>
        connection.State switch
        {
            LiveConnectionUiState.Connected when connection.IsCurrentOutput => (DeviceAudioState.ActiveCurrentOutput, "Audio: Active on AirPods"),
            LiveConnectionUiState.Connected => (DeviceAudioState.ActiveOtherOutput, "Audio: Active, another default output"),
            LiveConnectionUiState.ConnectedNoAudio => (DeviceAudioState.ConnectedNoAudio, "Audio: Connected, not ready"),
            LiveConnectionUiState.AudioUnavailable => (DeviceAudioState.Unavailable, "Audio: Unavailable"),
            LiveConnectionUiState.Checking => (DeviceAudioState.Unknown, "Audio: Checking…"),
            _ => (DeviceAudioState.Inactive, "Audio: Inactive"),
        };

    /// <summary>
    /// The checks run in order of precedence, and the first match wins.
    /// </summary>
    private static DeviceDriverUiState MapDriver(DeviceSessionInputs inputs)
    {
        if (!inputs.HasSelectedDevice)
        {
            // With no device selected, an enabled Advanced Driver reports Unavailable whatever the
            // bridge is doing.
            return inputs.AdvancedDriverEnabled ? DeviceDriverUiState.Unavailable : DeviceDriverUiState.Disabled;
        }
        if (!inputs.AdvancedDriverEnabled)
        {
            return DeviceDriverUiState.Disabled;
        }
        // Because && binds tighter than ||, this means the bridge is flagged starting, or an
        // active operation is starting the bridge.
        if (inputs.DriverBridgeStarting || IsActive(inputs.Operation) && inputs.Operation.Action == ConnectionOperationAction.StartDriverBridge)
        {
            return DeviceDriverUiState.Starting;
        }
        // Ready needs a connected bridge plus either passed readiness, or an active driver without
        // a setup block. Example: bridge connected, readiness false, driver active and setup
        // blocked gives SetupRequired instead.
        if (inputs.DriverBridgeStatus.IsConnected &&
            (inputs.DriverReadinessPassed || inputs.NoiseControlDriverActive && !inputs.DriverSetupBlocked))
        {
            return DeviceDriverUiState.Ready;
        }
        if (inputs.DriverSetupBlocked)
        {
            return DeviceDriverUiState.SetupRequired;
        }
        if (!inputs.DriverBridgeStatus.BridgeInstalled)
        {
            return DeviceDriverUiState.Unavailable;
        }
        // The bridge is installed but not yet ready, and setup is not blocked.
        return DeviceDriverUiState.Recovering;
    }

    /// <summary>
    /// Only the first blocking reason is reported. For example, an unsupported model with the
    /// driver disabled shows Unsupported, not DriverDisabled.
    /// </summary>
    private static (bool Available, string Status, NoiseControlLockReason LockReason) MapNoiseControl(
        DeviceSessionInputs inputs,
        DeviceDriverUiState driver)
    {
        if (!inputs.HasSelectedDevice)
        {
            return (false, "Select AirPods first.", NoiseControlLockReason.NotSelected);
        }
        if (!inputs.NoiseControlSupported)
        {
            return (false, "Noise Control is not supported by this model.", NoiseControlLockReason.Unsupported);
        }
        if (!inputs.AdvancedDriverEnabled)
        {
            return (false, "Enable Advanced Driver to use Noise Control.", NoiseControlLockReason.DriverDisabled);
        }
        if (driver == DeviceDriverUiState.SetupRequired)
        {
            // Uses the trimmed blocker message when it has text, and the generic repair text
            // otherwise.
            return (false, Clean(inputs.DriverBlockerMessage, "Advanced Driver setup needs repair."), NoiseControlLockReason.SetupRequired);
        }
        if (driver == DeviceDriverUiState.Unavailable)
        {
            return (false, "Advanced Driver package is unavailable.", NoiseControlLockReason.BridgeMissing);
        }
        // This comes before the LiveConnected check, so a connection still being checked is not
        // reported as Disconnected.
        if (inputs.Connection.State == LiveConnectionUiState.Checking)
        {
            return (false, "Checking your AirPods…", NoiseControlLockReason.Checking);
        }
        if (!inputs.Connection.LiveConnected)
        {
            return (false, "Connect AirPods to use Noise Control.", NoiseControlLockReason.Disconnected);
        }
        // Covers the Starting and Recovering driver states. It also catches Ready reached through
        // DriverReadinessPassed while NoiseControlDriverActive is false.
        if (driver != DeviceDriverUiState.Ready || !inputs.NoiseControlDriverActive)
        {
            return (false, "Setting up Noise Control… If it stays here, restart your PC.", NoiseControlLockReason.WarmingUp);
        }
        return (true, "Ready", NoiseControlLockReason.None);
    }

    /// <summary>
    /// Null, empty or whitespace input gives the fallback. Other input is trimmed, so "  Done. "
    /// becomes "Done.".
    /// </summary>
    private static string Clean(string? value, string fallback) =>
        string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
}
