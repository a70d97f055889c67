/*
 * Immutable records holding the text, flags, battery segments and menu actions shown for one
 * device row, plus a record grouping a headphone's session, nearby, output and battery inputs.
 */
namespace AirPods.NoKernel.Core;

/// <summary>
/// Record equality compares every positional value, but the list properties compare by reference,
/// not contents.
/// </summary>
public sealed record DeviceRowModel(
    string Key,
    string DisplayName,
    DeviceRowKind DeviceType,
    string StatusLabel,
    DeviceRowTone StatusTone,
    string SecondaryStatus,
    IReadOnlyList<DeviceBatterySegment> BatterySegments,
    bool BatteryIsEstimated,
    string PrimaryActionLabel,
    DeviceRowAction PrimaryActionCommand,
    bool IsPrimaryActionVisible,
    bool IsPrimaryActionEnabled,
    bool IsBusy,
    string? ErrorMessage,
    bool IsCurrentDevice,
    bool IsCurrentAudioOutput,
    bool ShowConnectedDot,
    IReadOnlyList<DeviceRowMenuItem> ContextMenuActions)
{
    /// <summary>
    /// As a constant, this text is shared by every row and takes no part in record equality.
    /// </summary>
    public const string EstimatedBatteryTooltip = "Battery values are estimated from Bluetooth signals.";

    /// <summary>
    /// False when the list is empty or no segment has a value.
    /// </summary>
    public bool HasBattery => BatterySegments.Any(segment => segment.HasValue);
}

public sealed record HeadphoneRowInputs(
    string Key,
    string DisplayName,
    bool IsCurrentDevice,
    DeviceSessionSnapshot Session,
    bool BluetoothAvailable,
    bool SeenNearby,
    bool ActiveWindowsOutput,
    string LastUsedText,
    string CurrentOutputName,
    bool CurrentOutputIsThisDevice,
    IReadOnlyList<DeviceBatterySegment> BatterySegments,
    bool BatteryIsEstimated,
    string LastErrorMessage,
    bool HasCustomImage);
