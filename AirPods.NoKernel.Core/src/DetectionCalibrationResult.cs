/*
 * Holds the outcome of a signal-strength sampling run, including its recommended detection
 * threshold.
 */
namespace AirPods.NoKernel.Core;

public sealed record DetectionCalibrationResult(
    bool Ok,
    int SampleCount,
    double AverageRssi,
    short StrongestRssi,
    short WeakestRssi,
    int RecommendedThreshold,
    string Confidence,
    string? Error,
    DateTimeOffset UpdatedAt);
