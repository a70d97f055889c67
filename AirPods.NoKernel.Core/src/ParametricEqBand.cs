/*
 * Describes one equalizer band; Normalize returns a copy with a usable id and with frequency, gain
 * and Q clamped, non-finite values replaced by defaults.
 */
namespace AirPods.NoKernel.Core;


public sealed record ParametricEqBand(string Id = "", EqFilterType FilterType = EqFilterType.Peaking,
    double FrequencyHz = 1000, double GainDb = 0, double Q = 1.41421356237, bool Enabled = true)
{
    /// <summary>
    /// The index only matters when Id is blank: index 0 yields "band-1".
    /// </summary>
    public ParametricEqBand Normalize(int index = 0) => this with
    {
        Id = string.IsNullOrWhiteSpace(Id) ? $"band-{index + 1}" : Id.Trim(),
        FrequencyHz = Math.Clamp(double.IsFinite(FrequencyHz) ? FrequencyHz : 1000, 20, 20000),
        // Practical upper boost mirrors the .ktap maximum.
        GainDb = Math.Clamp(double.IsFinite(GainDb) ? GainDb : 0, -18, 12),
        Q = Math.Clamp(double.IsFinite(Q) ? Q : 1.41421356237, 0.1, 10)
    };
}
