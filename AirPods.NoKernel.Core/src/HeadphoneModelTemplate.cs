/*
 * Describes one headphone model's identity, artwork, battery layout, name patterns and per-feature
 * support.
 */
using System.Collections.Generic;
using System.Linq;

namespace AirPods.NoKernel.Core;

public sealed record HeadphoneModelTemplate(
    string Id,
    string DisplayName,
    DeviceFamily Family,
    DeviceArtworkKey Artwork,
    DeviceBatteryLayout BatteryLayout,
    string[] NamePatterns,
    IReadOnlyList<HeadphoneFeatureTemplate> Features)
{
    /// <summary>
    /// Throws InvalidOperationException if no entry matches; with duplicates, the first wins.
    /// </summary>
    public HeadphoneFeatureTemplate Feature(HeadphoneFeature feature) => Features.First(item => item.Feature == feature);
    public bool IsGeneric => Id is "unknown" or "generic-earbuds" or "generic-over-ear";
}
