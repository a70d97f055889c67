/*
 * Gives a target in-ear level in dB for any frequency by interpolating a fixed table on a
 * logarithmic frequency axis. It also scores a list of dB errors by root mean square and exposes
 * 31 analysis frequencies built once.
 */
namespace AirPods.NoKernel.Core;

/// <summary>
/// Reference in-ear headphone curve (a Harman-curve approximation).
/// Values are dB relative to the 1 kHz reference.
/// </summary>
public static class HarmanTarget
{
    public static double InEarDb(double frequencyHz) => Interpolate(InEarPoints, frequencyHz);

    public static double RootMeanSquare(IReadOnlyList<double> errorDb)
    {
        // An empty list scores 0 instead of dividing by zero.
        if (errorDb.Count == 0) return 0.0;
        var sum = 0.0;
        foreach (var d in errorDb) sum += d * d;
        return Math.Sqrt(sum / errorDb.Count);
    }

    public static double Interpolate(
        IReadOnlyList<(double Frequency, double Db)> points,
        double frequencyHz)
    {
        if (points.Count == 0) return 0.0;
        // Points must be in ascending frequency order. Inputs outside the table clamp to its end
        // values, and a single point returns its own dB.
        var f = Math.Clamp(frequencyHz, points[0].Frequency, points[points.Count - 1].Frequency);
        for (var i = 1; i < points.Count; i++)
        {
            var (lf, ld) = points[i - 1];
            var (hf, hd) = points[i];
            if (!(f > hf))
            {
                var span = Math.Log(hf / lf);
                // A zero span from duplicate frequencies gives t = 0 instead of a division by
                // zero. Example: for 1414 Hz between 1000 and 2000 Hz, t = ln(1.414)/ln(2) ≈ 0.5,
                // so the result is 0 + (-1.2)(0.5) = -0.6 dB.
                var t = span <= 1e-9 ? 0.0 : Math.Log(f / lf) / span;
                return ld + (hd - ld) * t;
            }
        }
        return points[points.Count - 1].Db;
    }

    // 31 log-spaced frequencies from 20 Hz to 20 kHz.
    private static double[] BuildAnalysisFrequencies()
    {
        var result = new double[31];
        for (var i = 0; i < result.Length; i++)
        {
            // The exponent runs from 0 to 1, so i = 15 gives about 632 Hz and i = 30 gives 20 kHz.
            result[i] = 20.0 * Math.Pow(1000.0, (double)i / (result.Length - 1));
        }
        return result;
    }

    private static readonly (double Frequency, double Db)[] InEarPoints =
    {
        (20.0,      6.20),
        (60.0,      6.80),
        (100.0,     5.40),
        (200.0,     2.80),
        (500.0,     0.80),
        (1000.0,    0.00),
        (2000.0,   -1.20),
        (4000.0,    0.40),
        (6000.0,   -0.80),
        (8000.0,   -2.40),
        (10000.0,  -4.20),
        (16000.0,  -8.50),
        (20000.0, -12.0),
    };

    public static IReadOnlyList<double> AnalysisFrequencies { get; } = BuildAnalysisFrequencies();
}
