/*
 * Limiter settings whose Normalize swaps non-finite values for the defaults, then clamps the
 * ceiling to -6..0 dB and the release to 10..500 ms.
 */
using System;

namespace AirPods.NoKernel.Core;

public sealed record LimiterSettings(
    bool Enabled = true,
    double CeilingDb = -1.0,
    double ReleaseMilliseconds = 80)
{
    public LimiterSettings Normalize() =>
        this with
        {
            CeilingDb = Math.Clamp(double.IsFinite(CeilingDb) ? CeilingDb : -1.0, -6.0, 0.0),
            ReleaseMilliseconds = Math.Clamp(double.IsFinite(ReleaseMilliseconds) ? ReleaseMilliseconds : 80.0, 10.0, 500.0)
        };
}
