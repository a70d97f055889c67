/*
 * Maps a model identifier to one of four built-in correction tunes. Each tune holds measured error
 * points relative to the Harman in-ear target and parametric bands that counter them, and may hold
 * separate ANC-off data. Resolve picks the tune, and Bands and RawDeviation pick its ANC-on or
 * ANC-off variant, falling back to the ANC-on data when a side is empty. Merge stacks the tune
 * bands, an audience-mode overlay and the user's audible bands, then sets a non-positive preamp
 * from the peak combined response. RawRmse and CorrectedRmse score how far the curve sits from the
 * target, with its mean offset removed, before and after a set of bands.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AirPods.NoKernel.Core;

public static class ModelTuneCatalog
{
    /// <summary>
    /// AncOn and AncOff are correction bands, while RawAncOn and RawAncOff are absolute curves
    /// (target plus error). Empty AncOff or RawAncOff means the ANC-on data serves both states.
    /// </summary>
    public sealed record Tune(
        string FamilyId,
        string DisplayName,
        bool SupportsAnc,
        ParametricEqBand[] AncOn,
        ParametricEqBand[] AncOff,
        IReadOnlyList<(double Frequency, double Db)> RawAncOn,
        IReadOnlyList<(double Frequency, double Db)> RawAncOff);

    public static Tune Resolve(string modelId)
    {
        // A null id becomes empty, and matching ignores case and surrounding whitespace. An empty
        // id matches no rule and ends at GenericInEar.
        var normalized = (modelId ?? "").Trim().ToLowerInvariant();
        // The prefix already covers the listed "airpods-pro" names, so "airpods-4-anc" is the only
        // listed id outside it. These checks must run before the broad "airpods" prefix below.
        if (normalized.StartsWith("airpods-pro", StringComparison.Ordinal) ||
            normalized is "airpods-4-anc" or "airpods-pro-3" or "airpods-pro-2" or "airpods-pro-1")
            return AirPodsPro;
        // Only the exact id reaches AirPodsMax here. For example, "airpods-max-2" is not equal to
        // it, so it falls through to the next line and gets AirPodsOpen.
        if (normalized == "airpods-max") return AirPodsMax;
        // Any other id starting with "airpods", such as "airpods-3", gets the open-fit tune.
        if (normalized.StartsWith("airpods", StringComparison.Ordinal)) return AirPodsOpen;
        // Ids for other devices fall to substring checks. For example, "sony-wh-1000xm5" contains
        // "wh-" and resolves to AirPodsMax.
        if (normalized.Contains("max") || normalized.Contains("over-ear") || normalized.Contains("studio") || normalized.Contains("wh-"))
            return AirPodsMax;
        return GenericInEar;
    }

    public static ParametricEqBand[] Bands(string modelId, bool ancOn)
    {
        var model = Resolve(modelId);
        // ANC-on bands are used only when requested and supported. Otherwise the ANC-off bands are
        // used, or the ANC-on bands if the tune has none, as with GenericInEar and AirPodsOpen.
        // Normalize(index) renumbers the bands by position.
        return (ancOn && model.SupportsAnc ? model.AncOn : model.AncOff.Length > 0 ? model.AncOff : model.AncOn)
            .Select((band, index) => band.Normalize(index)).ToArray();
    }

    public static IReadOnlyList<(double Frequency, double Db)> RawDeviation(string modelId, bool ancOn)
    {
        var model = Resolve(modelId);
        var raw = ancOn && model.SupportsAnc && model.RawAncOn.Count > 0
            ? model.RawAncOn
            : model.RawAncOff;
        return raw.Count > 0 ? raw : model.RawAncOn;
    }

    public static EqPreset Merge(
        EqPreset userPreset,
        string modelId,
        bool modelTuneEnabled,
        bool ancOn,
        AudienceMode mode,
        double sampleRate = 48000)
    {
        ArgumentNullException.ThrowIfNull(userPreset);
        var overlay = AudienceModeCatalog.OverlayBands(mode);
        // Tune bands come first, so Take(16) drops user bands first when the total exceeds 16. For
        // example, AirPodsPro with ANC on uses 7 slots, leaving 9 for overlay and user bands.
        var tune = modelTuneEnabled ? Bands(modelId, ancOn) : [];
        // Disabled bands and bands under 0.15 dB in either direction are dropped, and a null band
        // list counts as empty.
        var user = (userPreset.Bands ?? [])
            .Where(band => band.Enabled && Math.Abs(band.GainDb) >= 0.15)
            .ToArray();
        var bands = tune.Concat(overlay).Concat(user)
            .Take(16)
            .Select((band, index) => band.Normalize(index))
            .ToArray();
        // The preamp is forced to 0 so that the peak below measures the bands alone.
        var candidate = SoundDspValidation.NormalizeForSampleRate(
            userPreset with { Mode = EqualizerMode.Parametric, Bands = bands, PreampDb = 0 },
            sampleRate);
        var peak = PeakResponseDb(candidate, sampleRate);
        // Leaves 0.7 dB of headroom under the peak boost, never goes above 0 and stops at -18. For
        // example, a peak of 4.3 gives -5.0, an all-cut peak of -2 gives -0.7, and a peak of 20
        // gives -18.
        var preamp = Math.Clamp(-Math.Max(0, peak) - 0.7, -18, 0);
        return candidate with { PreampDb = preamp };
    }

    /// <summary>
    /// With no bands, eqGain stays 0, so this scores the uncorrected curve.
    /// </summary>
    public static double RawRmse(string modelId, bool ancOn) => ErrorRmse(modelId, ancOn, []);

    /// <summary>
    /// Only the preset's bands are passed, so its preamp does not affect the score.
    /// </summary>
    public static double CorrectedRmse(
        string modelId,
        bool ancOn,
        EqPreset preset,
        double sampleRate = 48000) =>
        ErrorRmse(modelId, ancOn, preset.Bands, sampleRate);

    /// <summary>
    /// Takes the highest response over analysis frequencies below 45% of the sample rate, which is
    /// 21.6 kHz at 48 kHz. Returns 0 when no frequency qualifies.
    /// </summary>
    public static double PeakResponseDb(EqPreset preset, double sampleRate = 48000)
    {
        var peak = double.NegativeInfinity;
        foreach (var frequency in HarmanTarget.AnalysisFrequencies)
        {
            if (frequency >= sampleRate * 0.45) continue;
            peak = Math.Max(peak, EqualizerResponseCalculator.CalculateDb(preset, frequency, sampleRate));
        }

        return double.IsFinite(peak) ? peak : 0;
    }

    /// <summary>
    /// Error curves referenced to the Harman in-ear target.
    /// </summary>
    public static Tune GenericInEar { get; } = FromSignature(
        "generic-inear", "Generic in-ear", false,
        [
            (20, 2.8), (80, 1.8), (250, 0.4), (1000, 0), (2200, -2.6),
            (5000, 1.2), (8000, 5.8), (12000, 5), (16000, 4.2)
        ],
        [
            new("g-ls", EqFilterType.LowShelf, 80, -2.4, 0.71),
            new("g-2k", EqFilterType.Peaking, 2200, 2.8, 1.2),
            new("g-8k", EqFilterType.Peaking, 8000, -5.6, 1.7),
            new("g-hs", EqFilterType.HighShelf, 13000, -2.5, 0.7)
        ]);

    /// <summary>
    /// Error points are dB relative to the in-ear target, and the bands are the matching
    /// correction. The second pair of arrays is the ANC-off data.
    /// </summary>
    public static Tune AirPodsPro { get; } = FromSignature(
        "airpods-pro", "AirPods Pro", true,
        [
            (20, 4.6), (40, 3.8), (80, 2.6), (160, 0.5), (250, -0.2), (500, -0.4),
            (1000, 0), (1600, -2.0), (2500, -3.9), (4000, -0.8), (5500, 2.2),
            (7000, 6.4), (8200, 9.2), (10000, 8.6), (12500, 8.1), (16000, 7.4)
        ],
        [
            new("pro-ls", EqFilterType.LowShelf, 70, -4.2, 0.71),
            new("pro-1k6", EqFilterType.Peaking, 1600, 2.1, 1.3),
            new("pro-2k5", EqFilterType.Peaking, 2500, 4.2, 1.35),
            new("pro-5k5", EqFilterType.Peaking, 5500, -2.4, 1.5),
            new("pro-8k", EqFilterType.Peaking, 8200, -8.8, 1.9),
            new("pro-11k", EqFilterType.Peaking, 11500, -6.4, 1.25),
            new("pro-hs", EqFilterType.HighShelf, 14000, -3.2, 0.7)
        ],
        [
            (20, -1.8), (80, -1.2), (250, 0.2), (1000, 0), (2400, -3.2),
            (5500, 1.6), (8000, 6.8), (12000, 6.2), (16000, 5.5)
        ],
        [
            new("pro-off-ls", EqFilterType.LowShelf, 90, 1.6, 0.71),
            new("pro-off-2k", EqFilterType.Peaking, 2400, 3.4, 1.25),
            new("pro-off-8k", EqFilterType.Peaking, 8000, -6.4, 1.7),
            new("pro-off-hs", EqFilterType.HighShelf, 13000, -2.8, 0.7)
        ]);

    public static Tune AirPodsOpen { get; } = FromSignature(
        "airpods-open", "AirPods", false,
        [
            (20, -4.8), (80, -4.2), (250, -1.0), (1000, 0), (2000, -2.0),
            (6500, 4.2), (9000, 3.6), (12000, 3.0), (16000, 2.4)
        ],
        [
            new("open-ls", EqFilterType.LowShelf, 110, 4.4, 0.71),
            new("open-2k", EqFilterType.Peaking, 2000, 2.2, 1.15),
            new("open-6k", EqFilterType.Peaking, 6500, -4.0, 1.5),
            new("open-9k", EqFilterType.Peaking, 9000, -2.8, 1.3)
        ]);

    public static Tune AirPodsMax { get; } = FromSignature(
        "airpods-max", "AirPods Max", true,
        [
            (20, 5.0), (70, 3.4), (200, 0.3), (1000, 0), (1800, -1.6),
            (3000, -3.2), (5500, 1.4), (7800, 6.8), (12000, 6.0), (16000, 5.2)
        ],
        [
            new("max-ls", EqFilterType.LowShelf, 75, -4.4, 0.71),
            new("max-3k", EqFilterType.Peaking, 3000, 3.4, 1.25),
            new("max-8k", EqFilterType.Peaking, 7800, -6.6, 1.7),
            new("max-hs", EqFilterType.HighShelf, 13000, -3.0, 0.7)
        ],
        [
            (20, 2.2), (80, 1.4), (1000, 0), (2800, -2.4), (8000, 5.2), (14000, 4.4)
        ],
        [
            new("max-off-ls", EqFilterType.LowShelf, 80, -2, 0.71),
            new("max-off-3k", EqFilterType.Peaking, 2800, 2.6, 1.2),
            new("max-off-8k", EqFilterType.Peaking, 8000, -5, 1.5)
        ]);

    /// <summary>
    /// Missing ANC-off bands or error points become empty collections, which is what the fallbacks
    /// in Bands and RawDeviation test for.
    /// </summary>
    private static Tune FromSignature(
        string familyId,
        string displayName,
        bool supportsAnc,
        (double Frequency, double Db)[] ancOnError,
        ParametricEqBand[] ancOnBands,
        (double Frequency, double Db)[]? ancOffError = null,
        ParametricEqBand[]? ancOffBands = null)
    {
        return new Tune(
            FamilyId: familyId,
            DisplayName: displayName,
            SupportsAnc: supportsAnc,
            AncOn: ancOnBands,
            AncOff: ancOffBands ?? [],
            RawAncOn: ToRaw(ancOnError),
            RawAncOff: ancOffError is { Length: > 0 } ? ToRaw(ancOffError) : []);
    }

    /// <summary>
    /// Turns relative error into an absolute curve by adding the target at each point. For example,
    /// (8000, 5.8) becomes (8000, InEarDb(8000) + 5.8).
    /// </summary>
    private static IReadOnlyList<(double Frequency, double Db)> ToRaw(
        (double Frequency, double Db)[] error) =>
        error.Select(point => (point.Frequency, HarmanTarget.InEarDb(point.Frequency) + point.Db)).ToArray();

    private static double ErrorRmse(
        string modelId,
        bool ancOn,
        IReadOnlyList<ParametricEqBand> bands,
        double sampleRate = 48000)
    {
        var deviationCurve = RawDeviation(modelId, ancOn);
        // A throwaway preset with zero preamp and the limiter off, so only band gains shape the
        // response.
        var preset = new EqPreset
        {
            Id = "rmse",
            Name = "rmse",
            Mode = EqualizerMode.Parametric,
            PreampDb = 0,
            Limiter = new LimiterSettings(false, -1, 80),
            Bands = [.. bands]
        };
        var residual = new List<double>(HarmanTarget.AnalysisFrequencies.Count);
        foreach (var frequency in HarmanTarget.AnalysisFrequencies)
        {
            if (frequency >= sampleRate * 0.45) continue;
            // The curve is interpolated, since its points do not line up with the analysis
            // frequencies.
            var rawDeviation = HarmanTarget.Interpolate(deviationCurve, frequency);
            var eqGain = bands.Count == 0
                ? 0
                : EqualizerResponseCalculator.CalculateDb(preset, frequency, sampleRate);
            var finalDeviation = rawDeviation + eqGain;
            // The residual is the corrected curve minus the target at this frequency.
            residual.Add(finalDeviation - HarmanTarget.InEarDb(frequency));
        }

        // The mean is subtracted so that a uniform level offset does not count as error. For
        // example, a residual of +3 dB everywhere scores 0. An empty residual list gives an
        // average of 0.
        var average = residual.Count == 0 ? 0 : residual.Average();
        for (var index = 0; index < residual.Count; index++) residual[index] -= average;
        return HarmanTarget.RootMeanSquare(residual);
    }
}
