/*
 * Computes a looping bloom animation as pure functions of elapsed time. Twelve petals appear one
 * after another, each fading in, flying outward with a slight scale overshoot and settling, while
 * a centre dot grows, overshoots and settles. Elapsed time is folded into a 2000 ms loop first, so
 * callers can pass a running clock. ShouldRun decides whether animation should happen at all.
 */
using System;
using System.Collections.Generic;

namespace AirPods.NoKernel.Branding;

/// <summary>
/// Opacity and uniform scale of the centre dot at one moment in the loop.
/// </summary>
public readonly record struct EvnoTixCenterMotion(double Opacity, double Scale);

/// <summary>
/// Opacity, progress from the centre to the petal's place (0 to 1) and uniform scale of one petal.
/// </summary>
public readonly record struct EvnoTixPetalMotion(double Opacity, double RadialProgress, double Scale);

public static class EvnoTixLogoMotion
{
    public static readonly int PetalCount = 12;
    public static readonly int LoopDurationMilliseconds = 2000;
    public static readonly int FirstPetalDelayMilliseconds = 220;
    public static readonly int PetalStaggerMilliseconds = 55;
    public static readonly int PetalFadeMilliseconds = 160;
    public static readonly int PetalBloomMilliseconds = 270;
    public static readonly int PetalSettleMilliseconds = 100;
    public static readonly double PetalInitialScale = 0.06;
    public static readonly double PetalOvershootScale = 1.06;
    public static readonly double CenterInitialScale = 0.45;
    public static readonly double CenterOvershootScale = 1.08;

    public static IReadOnlyList<string> ClockwisePetalColors { get; } =
    [
        "#A78BFA",
        "#9E97FB",
        "#95A4FC",
        "#8BB1FD",
        "#82BEFD",
        "#78CCFC",
        "#67E8F9",
        "#78CCFC",
        "#82BEFD",
        "#8BB1FD",
        "#95A4FC",
        "#9E97FB",
    ];

    /// <summary>
    /// Petal i starts at 220 + 55·i ms, so petal 11 starts at 825 ms and, after 370 ms of bloom and
    /// settle, is done at 1195 ms, well inside the 2000 ms loop.
    /// </summary>
    public static int PetalStartMilliseconds(int clockwiseIndex)
    {
        ValidatePetalIndex(clockwiseIndex);
        return FirstPetalDelayMilliseconds + (clockwiseIndex * PetalStaggerMilliseconds);
    }

    public static EvnoTixPetalMotion EvaluatePetal(int clockwiseIndex, double elapsedMilliseconds)
    {
        ValidatePetalIndex(clockwiseIndex);
        // Example: a clock of 4530 ms normalizes to 530; for petal 2, which starts at 330, local
        // time is 200, so opacity is full (200 > 160) and scale is still in the overshoot phase
        // (200 < 270).
        var elapsed = NormalizeElapsed(elapsedMilliseconds) - PetalStartMilliseconds(clockwiseIndex);
        // Before its start, a petal is invisible, sits at the centre (progress 0) and has the
        // initial scale.
        if (elapsed <= 0)
        {
            return new EvnoTixPetalMotion(0, 0, PetalInitialScale);
        }

        var opacity = EaseOutCubic(Clamp01(elapsed / PetalFadeMilliseconds));
        var radial = CubicBezier022_1_036_1(Clamp01(elapsed / PetalBloomMilliseconds));
        double scale;
        if (elapsed < PetalBloomMilliseconds)
        {
            scale = Lerp(PetalInitialScale, PetalOvershootScale, radial);
        }
        else
        {
            // After the bloom, scale eases from 1.06 back to 1 over 100 ms, then holds at 1 for
            // the rest of the loop.
            var settle = EaseInOutCubic(Clamp01((elapsed - PetalBloomMilliseconds) / PetalSettleMilliseconds));
            scale = Lerp(PetalOvershootScale, 1, settle);
        }

        return new EvnoTixPetalMotion(opacity, radial, scale);
    }

    public static EvnoTixCenterMotion EvaluateCenter(double elapsedMilliseconds)
    {
        var elapsed = NormalizeElapsed(elapsedMilliseconds);
        // The centre fades in over 140 ms and grows from 0.45 to 1.08 over 180 ms. It then eases
        // back to 1 by 280 ms.
        var opacity = EaseOutCubic(Clamp01(elapsed / 140));
        var scale = elapsed < 180
            ? Lerp(CenterInitialScale, CenterOvershootScale, EaseOutCubic(Clamp01(elapsed / 180)))
            : Lerp(CenterOvershootScale, 1, EaseInOutCubic(Clamp01((elapsed - 180) / 100)));
        return new EvnoTixCenterMotion(opacity, scale);
    }

    public static bool ShouldRun(
        bool requested,
        bool isVisible,
        bool isLoaded,
        bool clientAreaAnimationsEnabled,
        bool highContrast) =>
        requested && isVisible && isLoaded && clientAreaAnimationsEnabled && !highContrast;

    /// <summary>
    /// Returns 0 for NaN, infinities, zero or negative input; otherwise returns the time within the
    /// loop, so 4530 gives 530.
    /// </summary>
    public static double NormalizeElapsed(double elapsedMilliseconds)
    {
        if (!double.IsFinite(elapsedMilliseconds) || elapsedMilliseconds <= 0)
        {
            return 0;
        }

        return elapsedMilliseconds % LoopDurationMilliseconds;
    }

    /// <summary>
    /// Bisects 16 times on the curve's x coordinate (x controls 0.22 and 0.36) to find t for the
    /// given progress, then returns y at that t. With both y controls at 1, y equals 1 − (1 − t)³,
    /// so the result stays within 0 to 1.
    /// </summary>
    internal static double CubicBezier022_1_036_1(double progress)
    {
        var x = Clamp01(progress);
        var low = 0.0;
        var high = 1.0;
        for (var index = 0; index < 16; index++)
        {
            var mid = (low + high) / 2;
            if (CubicBezierCoordinate(mid, 0.22, 0.36) < x)
            {
                low = mid;
            }
            else
            {
                high = mid;
            }
        }

        return CubicBezierCoordinate((low + high) / 2, 1, 1);
    }

    private static double CubicBezierCoordinate(double t, double p1, double p2)
    {
        var inverse = 1 - t;
        return (3 * inverse * inverse * t * p1) + (3 * inverse * t * t * p2) + (t * t * t);
    }

    private static double EaseOutCubic(double value) => 1 - Math.Pow(1 - Clamp01(value), 3);

    private static double EaseInOutCubic(double value)
    {
        var x = Clamp01(value);
        // Example: 0.25 gives 4 · 0.25³ = 0.0625, and 0.75 gives 1 − 0.5³ / 2 = 0.9375.
        return x < 0.5
            ? 4 * x * x * x
            : 1 - (Math.Pow((-2 * x) + 2, 3) / 2);
    }

    private static double Lerp(double from, double to, double progress) =>
        from + ((to - from) * Clamp01(progress));

    private static double Clamp01(double value) => Math.Clamp(value, 0, 1);

    /// <summary>
    /// Indices outside 0 to PetalCount − 1 throw ArgumentOutOfRangeException instead of producing
    /// motion.
    /// </summary>
    private static void ValidatePetalIndex(int clockwiseIndex)
    {
        if (clockwiseIndex < 0 || clockwiseIndex >= PetalCount)
        {
            throw new ArgumentOutOfRangeException(nameof(clockwiseIndex));
        }
    }
}
