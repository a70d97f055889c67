/*
 * Turns one parametric EQ band into normalized second-order (biquad) filter coefficients for a
 * given sample rate. Design first clamps the band with its own Normalize. It then falls back to
 * the identity filter for disabled bands, unusable sample rates, or centre frequencies at or above
 * half the rate. Otherwise it derives the angular frequency, amplitude and bandwidth term that
 * every shape shares. Peaking and pass shapes are built inline and shelves go through DesignShelf;
 * each computed shape then passes through the private Normalize, which divides by a0 and swaps any
 * non-finite result for identity.
 */
namespace AirPods.NoKernel.Core;
public static class BiquadDesigner
{
    public static BiquadCoefficients Design(ParametricEqBand band, double sampleRate)
    {
        ArgumentNullException.ThrowIfNull(band);
        var normalized = band.Normalize();
        // Because band frequencies are clamped to 20..20000 Hz, this cut only matters for low
        // rates: at 8000 Hz a 4000 Hz band gives 4000 >= 4000 and returns identity.
        if (!normalized.Enabled || !double.IsFinite(sampleRate) || sampleRate < 8000 || normalized.FrequencyHz >= sampleRate * 0.5) return BiquadCoefficients.Identity;
        var omega = 2 * Math.PI * normalized.FrequencyHz / sampleRate;
        var cosine = Math.Cos(omega);
        var sine = Math.Sin(omega);
        // Amplitude is the square root of the linear gain, so the peaking filter reaches A² at its
        // centre; +6 dB gives A ≈ 1.413 and a centre gain of about 1.995.
        var amplitude = Math.Pow(10, normalized.GainDb / 40);
        // Q is clamped to 0.1..10 by Normalize, so this never divides by zero; 1000 Hz at 48000 Hz
        // with Q 1.414 gives omega ≈ 0.1309 and alpha ≈ 0.0461.
        var alpha = sine / (2 * normalized.Q);
        switch (normalized.FilterType)
        {
            case EqFilterType.Peaking:
                return Normalize(1 + alpha * amplitude, -2 * cosine, 1 - alpha * amplitude,
                    1 + alpha / amplitude, -2 * cosine, 1 - alpha / amplitude);
            case EqFilterType.LowShelf:
            case EqFilterType.HighShelf:
                return DesignShelf(normalized.FilterType, cosine, sine, amplitude, normalized.Q);
            case EqFilterType.HighPass:
                // The numerator sums to (1+cos) - (1+cos) = 0 at DC, so the high-pass fully
                // rejects zero frequency.
                return Normalize((1 + cosine) / 2, -(1 + cosine), (1 + cosine) / 2,
                    1 + alpha, -2 * cosine, 1 - alpha);
            case EqFilterType.LowPass:
                // At Nyquist (z = -1) the numerator gives b0 - b1 + b2 = 0, so the low-pass fully
                // rejects the highest frequency.
                return Normalize((1 - cosine) / 2, 1 - cosine, (1 - cosine) / 2,
                    1 + alpha, -2 * cosine, 1 - alpha);
            // Any filter type value outside these five passes audio unchanged instead of throwing.
            default:
                return BiquadCoefficients.Identity;
        }
    }

    private static BiquadCoefficients DesignShelf(EqFilterType type, double cosine, double sine, double amplitude, double q)
    {
        // Shelf transition controlled
        // by user Q: lower Q produces a gentler transition, higher Q a sharper
        // one. The result remains finite near Nyquist because the normalized
        // frequency is always below 0.5.
        var slope = Math.Clamp(q, 0.1, 1.0);
        // With slope capped at 1 the bracket is at least 2, so Max never clips; for A ≈ 1.413 and
        // slope 0.5 it is (1.413+0.708)·1+2 = 4.121, giving beta ≈ 1.189·2.030 ≈ 2.414.
        var beta = Math.Sqrt(amplitude) * Math.Sqrt(Math.Max(0,
            (amplitude + 1 / amplitude) * (1 / slope - 1) + 2));
        var amplitudePlusOne = amplitude + 1;
        var amplitudeMinusOne = amplitude - 1;
        if (type == EqFilterType.LowShelf) return Normalize(
            amplitude * (amplitudePlusOne - amplitudeMinusOne * cosine + beta * sine),
            2 * amplitude * (amplitudeMinusOne - amplitudePlusOne * cosine),
            amplitude * (amplitudePlusOne - amplitudeMinusOne * cosine - beta * sine),
            amplitudePlusOne + amplitudeMinusOne * cosine + beta * sine,
            -2 * (amplitudeMinusOne + amplitudePlusOne * cosine),
            amplitudePlusOne + amplitudeMinusOne * cosine - beta * sine);
        // The high shelf mirrors the low shelf by flipping the sign of every cosine term and of b1
        // and a1.
        return Normalize(
            amplitude * (amplitudePlusOne + amplitudeMinusOne * cosine + beta * sine),
            -2 * amplitude * (amplitudeMinusOne + amplitudePlusOne * cosine),
            amplitude * (amplitudePlusOne + amplitudeMinusOne * cosine - beta * sine),
            amplitudePlusOne - amplitudeMinusOne * cosine + beta * sine,
            2 * (amplitudeMinusOne - amplitudePlusOne * cosine),
            amplitudePlusOne - amplitudeMinusOne * cosine - beta * sine);
    }

    /// <summary>
    /// Dividing by a0 makes the leading denominator coefficient an implicit 1, which is why only
    /// five values are stored and callers use 1 in its place.
    /// </summary>
    private static BiquadCoefficients Normalize(double b0, double b1, double b2,
        double a0, double a1, double a2)
    {
        // A zero or non-finite a0 would produce infinite or NaN coefficients, so identity is
        // returned instead.
        if (!double.IsFinite(a0) || Math.Abs(a0) < 1e-15) return BiquadCoefficients.Identity;
        var coefficients = new BiquadCoefficients(
            b0 / a0, b1 / a0, b2 / a0, a1 / a0, a2 / a0);
        return coefficients.IsFinite ? coefficients : BiquadCoefficients.Identity;
    }
}
