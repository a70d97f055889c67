/*
 * Describes what the tray shows: icon style, tooltip, connection state and battery warning.
 */
namespace AirPods.NoKernel.Core;

public sealed record TrayStatusSnapshot(
    bool Enabled,
    string IconStyle,
    string Tooltip,
    string ConnectionState,
    bool LowBatteryWarning,
    DateTimeOffset UpdatedAt);
