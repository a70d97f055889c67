/*
 * Holds one labelled battery reading, which counts as available only when a percent is present.
 */
namespace AirPods.NoKernel.Core;

public sealed record DeviceBatteryCell(string Label, string ValueText, int? Percent) {
    public bool Available => Percent.HasValue;
}
