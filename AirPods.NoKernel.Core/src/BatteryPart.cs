/*
 * Holds one battery reading whose level, charge state and time may be missing; Unknown builds an
 * empty one.
 */
namespace AirPods.NoKernel.Core;

public sealed record BatteryPart(
    int? Percent,
    bool? Charging,
    string Source,
    string Accuracy,
    DateTimeOffset? UpdatedAt)
{
    public static BatteryPart Unknown(string source = "unknown") =>
        new(null, null, source, "unknown", null);
}
