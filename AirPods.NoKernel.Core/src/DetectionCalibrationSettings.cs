namespace AirPods.NoKernel.Core;

/// <summary>
/// Only the threshold is clamped by Normalize; other fields keep whatever was stored, so a
/// threshold of -120 becomes -100 while AverageRssi stays as read.
/// </summary>
public sealed record DetectionCalibrationSettings(
    bool HasCalibration = false,
    int RecommendedThreshold = -80,
    double AverageRssi = 0d,
    short StrongestRssi = -100,
    short WeakestRssi = -100,
    int SampleCount = 0,
    DateTimeOffset? UpdatedAt = null)
{
    public static DetectionCalibrationSettings Disabled { get; } = new();

    /// <summary>
    /// Returns a copy whose threshold is clamped to the supported RSSI range
    /// (-100 to -20).
    /// </summary>
    public DetectionCalibrationSettings Normalize() =>
        this with
        {
            RecommendedThreshold = Math.Clamp(
                RecommendedThreshold,
                -100,
                -20),
        };
}
