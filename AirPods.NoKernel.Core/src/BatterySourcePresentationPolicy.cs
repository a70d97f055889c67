using System;

namespace AirPods.NoKernel.Core;

internal static class BatterySourcePresentationPolicy
{
    /// <summary>Default-grace UI reads ask the driver only when the body
    /// is already blind. A hot native cache may still be newer, so a
    /// driver no-data answer must not erase it; missing or stale native
    /// data may be replaced even when the driver read is slow/blocked.</summary>
    public static bool ShouldApply(BatterySourceOutcome outcome, DateTimeOffset nowUtc) =>
        outcome.FromDriver ||
        BatteryDisplayPolicy.Evaluate(outcome.Battery, nowUtc).HasFreshValue;
}
