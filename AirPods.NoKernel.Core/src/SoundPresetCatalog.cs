namespace AirPods.NoKernel.Core;

/// <summary>The built-in equalizer presets; custom presets may not reuse their ids.</summary>
public static class SoundPresetCatalog
{
    public static EqPreset Flat { get; } = new() { Id = "flat", Name = "Flat" };

    public static IReadOnlyList<EqPreset> All { get; } = [Flat];

    public static bool IsBuiltIn(string? id) => Find(id) is not null;

    public static EqPreset? Find(string? id) =>
        All.FirstOrDefault(preset => preset.Id.Equals(id?.Trim(), StringComparison.OrdinalIgnoreCase));
}

public static class SoundDspValidation
{
    /// <summary>Band centres stay below this share of the sample rate, clear of Nyquist.</summary>
    public const double MaximumFrequencyShare = 0.45;

    /// <summary>
    /// Normalises the preset and pulls every band below 45 % of the sample rate, so the designed
    /// filters stay stable at that rate.
    /// </summary>
    public static EqPreset NormalizeForSampleRate(EqPreset preset, double sampleRate)
    {
        ArgumentNullException.ThrowIfNull(preset);
        var normalized = preset.Normalize(allowBuiltInId: true);
        var limit = sampleRate * MaximumFrequencyShare;
        return normalized with
        {
            Bands = normalized.Bands.Select(band => band with { FrequencyHz = Math.Min(band.FrequencyHz, limit) }).ToArray()
        };
    }
}

internal static class SettingsLandingPresentation
{
    /// <summary>Trims the query and folds runs of white space into one space.</summary>
    internal static string NormalizeQuery(string? query) =>
        string.Join(' ', (query ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
}
