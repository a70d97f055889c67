/*
 * Predicts the magnitude response in decibels that a preset produces at a given frequency, without
 * processing audio. It normalizes the preset for the sample rate and starts from the preamp's
 * linear gain. It then multiplies in each enabled band's biquad magnitude, evaluated on the unit
 * circle through BiquadDesigner. CalculateCurve repeats this for a list of frequencies.
 */
namespace AirPods.NoKernel.Core;
public static class EqualizerResponseCalculator
{
    public static double CalculateDb(EqPreset preset, double frequencyHz, double sampleRate = 48000)
    {
        ArgumentNullException.ThrowIfNull(preset);
        // Frequencies must lie strictly between 0 and Nyquist; at 48000 Hz, 24000 Hz throws.
        if (!double.IsFinite(frequencyHz) || frequencyHz <= 0 || frequencyHz >= sampleRate * 0.5)
            throw new ArgumentOutOfRangeException(nameof(frequencyHz));
        var normalized = SoundDspValidation.NormalizeForSampleRate(preset, sampleRate);
        var omega = 2 * Math.PI * frequencyHz / sampleRate;
        // (reA, imA) is e^(-jω) and (reB, imB) is e^(-j2ω), the z⁻¹ and z⁻² terms of the transfer
        // function.
        var reA = Math.Cos(omega);
        var imA = -Math.Sin(omega);
        var reB = Math.Cos(2 * omega);
        var imB = -Math.Sin(2 * omega);
        // Preamp is a flat linear gain shift before the parametric bands.
        var magnitude = Math.Pow(10, normalized.PreampDb / 20);
        foreach (var band in normalized.Bands.Where(item => item.Enabled))
        {
            var coefficients = BiquadDesigner.Design(band, sampleRate);
            var realNumerator = coefficients.B0 + coefficients.B1 * reA + coefficients.B2 * reB;
            var imaginaryNumerator = coefficients.B1 * imA + coefficients.B2 * imB;
            // The leading 1 stands for the a0 that BiquadDesigner already divided out.
            var realDenominator = 1 + coefficients.A1 * reA + coefficients.A2 * reB;
            var imaginaryDenominator = coefficients.A1 * imA + coefficients.A2 * imB;
            var numerator = Math.Sqrt(realNumerator * realNumerator + imaginaryNumerator * imaginaryNumerator);
            var denominator = Math.Sqrt(realDenominator * realDenominator + imaginaryDenominator * imaginaryDenominator);
            // A near-zero denominator skips that band's factor rather than multiplying in an
            // infinite gain.
            if (denominator > 1e-15) magnitude *= numerator / denominator;
        }
        // Flooring the magnitude at 1e-15 caps the result at -300 dB instead of returning negative
        // infinity for a zero response.
        return 20 * Math.Log10(Math.Max(magnitude, 1e-15));
    }

    /// <summary>
    /// The first out-of-range frequency throws, so no partial curve is returned.
    /// </summary>
    public static double[] CalculateCurve(EqPreset preset, IReadOnlyList<double> frequencies, double sampleRate = 48000) =>
        frequencies.Select(frequency => CalculateDb(preset, frequency, sampleRate)).ToArray();
}
