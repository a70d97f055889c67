namespace AirPods.NoKernel.Core;

/// <summary>A single battery segment (Left / Right / Case) with its display text.</summary>
public sealed record DeviceBatterySegment(string Label, int? Percent)
{
    public const string NoValue = "—";

    public bool HasValue => Percent is not null;
    public DeviceBatteryTone Tone => Percent switch
    {
        <= 10 and >= 0 => DeviceBatteryTone.Critical,
        <= 20 and > 10 => DeviceBatteryTone.Low,
        _ => DeviceBatteryTone.Normal
    };
    public string Text => Percent is { } value
        ? $"{Label}{Math.Clamp(value, 0, 100)}%"
        : $"{Label}{NoValue}";
}

/// <summary>A row in the device command menu: user-facing label + command id.</summary>
public sealed record DeviceRowMenuItem(
    string Label,
    DeviceRowMenuCommand Command,
    bool IsDestructive = false,
    bool StartsNewGroup = false);
