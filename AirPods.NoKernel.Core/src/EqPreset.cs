/*
 * Defines an equalizer preset and its Normalize step, which repairs the id, name, preamp, limiter
 * and bands into bounded values. Built-in ids survive only when allowBuiltInId is true.
 */
using System;
using System.Linq;

namespace AirPods.NoKernel.Core;

public sealed record EqPreset
{
    public string Id { get; init; } = "flat";
    public string Name { get; init; } = "Flat";
    public EqualizerMode Mode { get; init; }
    public double PreampDb { get; init; }
    public LimiterSettings Limiter { get; init; } = new LimiterSettings();
    public ParametricEqBand[] Bands { get; init; } = [];

    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsBuiltIn => SoundPresetCatalog.IsBuiltIn(Id);

    public EqPreset Normalize(bool allowBuiltInId = false)
    {
        var id = (Id ?? "").Trim();
        // A preset with Id "flat" and allowBuiltInId false gets "custom-" plus 32 hex digits, so
        // it cannot take a built-in id.
        if (string.IsNullOrWhiteSpace(id) || (!allowBuiltInId && SoundPresetCatalog.IsBuiltIn(id)))
            id = $"custom-{Guid.NewGuid():N}";

        var name = (Name ?? "").Trim();
        if (string.IsNullOrWhiteSpace(name))
            name = "Custom preset";

        // A NaN or infinite preamp becomes 0 before clamping to -18..12 dB. Only the first 16
        // bands are kept, null bands become a 1000 Hz peaking band, and each band is normalized
        // with its index.
        return this with
        {
            Id = id,
            Name = name.Length <= 80 ? name : name[..80],
            PreampDb = Math.Clamp(double.IsFinite(PreampDb) ? PreampDb : 0, -18, 12),
            Limiter = (Limiter ?? new LimiterSettings()).Normalize(),
            Bands = (Bands ?? [])
                .Take(16)
                .Select((band, index) => (band ?? new ParametricEqBand("", EqFilterType.Peaking, 1000, 0))
                    .Normalize(index))
                .ToArray()
        };
    }
}
