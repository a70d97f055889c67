/*
 * Immutable snapshot of BLE event totals and rate, plus per-key refresh counts and average
 * latencies.
 */
namespace AirPods.NoKernel.Core;

public sealed record AppRefreshMetrics(
    long BleEvents,
    double BleEventsPerMinute,
    IReadOnlyDictionary<string, long> RefreshCounts,
    IReadOnlyDictionary<string, double> AverageLatencyMs,
    DateTimeOffset StartedAt,
    DateTimeOffset UpdatedAt
);
