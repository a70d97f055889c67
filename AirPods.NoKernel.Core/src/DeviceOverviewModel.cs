/*
 * Turns a device profile and optional left, right and case battery percentages into one display
 * record. Build gets its battery cells from the profile's layout, shows noise control only when
 * the profile supports EvnoTix control, and otherwise picks a reason text. It also flags whether
 * any cell is available. The noise reason stays empty whenever noise control is shown.
 */
namespace AirPods.NoKernel.Core;

public sealed record DeviceOverviewModel(
    DeviceProfile Profile,
    string Title,
    DeviceArtworkKey Artwork,
    DeviceBatteryLayout BatteryLayout,
    DeviceBatteryCell[] BatteryCells,
    bool ShowNoiseControl,
    string NoiseUnavailableReason,
    bool AnyBatteryAvailable)
{
    public const string NoValue = "—";
}

public static class DeviceOverviewModelBuilder
{
    public static DeviceOverviewModel Build(
        DeviceProfile profile,
        int? leftPercent,
        int? rightPercent,
        int? casePercent)
    {
        ArgumentNullException.ThrowIfNull(profile);

        var cells = BuildCells(profile, leftPercent, rightPercent, casePercent);
        var showNoise = profile.SupportsEvnoTixNoiseControl;
        var noiseSupport = profile.HardwareSupport(HeadphoneFeature.NoiseCancellation);
        // When EvnoTix control is not offered, the reason depends on what is known about the
        // hardware's noise cancellation: supported but without EvnoTix control, unknown, or
        // anything else, which reads as not available.
        var noiseReason = showNoise
            ? ""
            : noiseSupport switch
            {
                FeatureKnowledge.Supported => "EvnoTix control is not available for this model yet",
                FeatureKnowledge.Unknown => "Noise Control support is unknown for this model",
                _ => "Not available on this model"
            };

        return new DeviceOverviewModel(
            profile,
            profile.DisplayModelName,
            profile.ArtworkKey,
            profile.BatteryLayout,
            cells,
            showNoise,
            noiseReason,
            cells.Any(cell => cell.Available));
    }

    private static DeviceBatteryCell[] BuildCells(
        DeviceProfile profile,
        int? leftPercent,
        int? rightPercent,
        int? casePercent)
    {
        DeviceBatteryCell Cell(string label, int? percent)
        {
            // A null percent shows the NoValue dash. A value is clamped to 0–100 for the text
            // only, so 130 shows as "100%" and -5 as "0%", while the raw percent goes into the
            // cell unchanged.
            var text = percent is { } value
                ? $"{Math.Clamp(value, 0, 100)}%"
                : DeviceOverviewModel.NoValue;
            return new(label, text, percent);
        }

        return profile.BatteryLayout switch
        {
            DeviceBatteryLayout.LeftRightCase when casePercent is not null =>
                [Cell("Left", leftPercent), Cell("Right", rightPercent), Cell("Case", casePercent)],
            DeviceBatteryLayout.LeftRightCase => [Cell("Left", leftPercent), Cell("Right", rightPercent)],
            DeviceBatteryLayout.LeftRightOnly => [Cell("Left", leftPercent), Cell("Right", rightPercent)],
            DeviceBatteryLayout.SingleHeadphones =>
                [Cell("Headphones", leftPercent ?? rightPercent)],
            _ => [Cell("Battery", leftPercent ?? rightPercent ?? casePercent)]
        };
    }
}
