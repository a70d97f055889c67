/*
 * Immutable record holding everything the UI shows for one device session: phase, connection and
 * audio text, driver and battery state, Noise Control availability, the primary action and its
 * label, and the busy, connected and cancel flags. The shared Empty value is built by
 * DeviceSessionStateMapper rather than by hand.
 */
using System;

namespace AirPods.NoKernel.Core;

public sealed record DeviceSessionSnapshot(
    DeviceSessionPhase Phase,
    string ConnectionLabel,
    DeviceAudioState AudioState,
    string AudioLabel,
    DeviceDriverUiState DriverState,
    DeviceBatteryUiState BatteryState,
    bool NoiseControlAvailable,
    string NoiseControlStatus,
    DevicePrimaryAction PrimaryAction,
    string PrimaryActionLabel,
    string StatusMessage,
    bool IsBusy,
    bool IsConnected,
    bool CanCancel,
    NoiseControlLockReason NoiseControlLockReason = NoiseControlLockReason.None)
{
    /// <summary>
    /// Built with no selected device, so Map takes its NotSelected branch. The result has primary
    /// action SelectDevice, is not busy, shows driver Disabled and battery Unknown, and locks Noise
    /// Control with reason NotSelected.
    /// </summary>
    public static DeviceSessionSnapshot Empty { get; } = DeviceSessionStateMapper.Map(new DeviceSessionInputs(
        HasSelectedDevice: false,
        Connection: new ConnectionLiveResult(
            LiveConnectionUiState.NotSelected,
            "Not selected",
            "none",
            0,
            false,
            "no_selected_device",
            false),
        Operation: new ConnectionOperationSnapshot(
            Guid.Empty,
            ConnectionOperationAction.ConnectToThisPc,
            ConnectionOperationState.Idle,
            "",
            "Ready.",
            DateTimeOffset.MinValue,
            false,
            false),
        OperationIsBackground: false,
        NoiseControlSupported: false,
        DriverBridgeStatus: DriverBridgeStatus.NotInstalled(DateTimeOffset.MinValue, ""),
        DriverReadinessPassed: false,
        NoiseControlDriverActive: false,
        DriverBlockerMessage: "",
        DriverSetupBlocked: false,
        AdvancedDriverEnabled: false,
        DriverBridgeStarting: false,
        BatteryHasFreshValue: false,
        BatteryHasStaleValue: false));
}
