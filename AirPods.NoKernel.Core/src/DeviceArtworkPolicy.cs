/*
 * Maps a device's display name plus optional model hint to an artwork key using lowercase
 * substring tests, and classifies artwork keys as earbuds or not. The checks run in a fixed order
 * so that more specific phrases win over broader ones. For brands that make both styles, the
 * shared earbud-keyword test picks earbud or over-ear art, and anything unmatched falls to generic
 * earbuds or generic headphones.
 */
namespace AirPods.NoKernel.Core;

public static class DeviceArtworkPolicy {
    public static DeviceArtworkKey Resolve(string? displayName, string? modelHint = null) {
        // Both inputs are joined with a space and lowercased, so a null name or hint becomes empty
        // text and a keyword can be found in either part.
        var value = $"{displayName} {modelHint}".ToLowerInvariant();
        // The longer two-word phrases are tested before the bare family substring below, which
        // would otherwise match them too.
        if (value.Contains("airpods max")) return DeviceArtworkKey.AirPodsMax;
        if (value.Contains("airpods pro")) return DeviceArtworkKey.AirPodsPro;
        if (value.Contains("airpod")) return DeviceArtworkKey.AirPods;
        if (value.Contains("beats") || value.Contains("powerbeats"))
        {
            return LooksLikeEarbuds(value) ? DeviceArtworkKey.BeatsEarbuds : DeviceArtworkKey.BeatsOverEar;
        }
        if (value.Contains("galaxy buds")) return DeviceArtworkKey.GalaxyBuds;
        if (value.Contains("pixel buds")) return DeviceArtworkKey.PixelBuds;
        // For this brand the "wf-" and "linkbuds" substrings also count as earbuds, in addition to
        // the shared keyword test.
        if (value.Contains("sony")) return LooksLikeEarbuds(value) || value.Contains("wf-") || value.Contains("linkbuds")
            ? DeviceArtworkKey.SonyEarbuds
            : DeviceArtworkKey.SonyOverEar;
        if (value.Contains("bose")) return LooksLikeEarbuds(value) ? DeviceArtworkKey.BoseEarbuds : DeviceArtworkKey.BoseOverEar;
        return LooksLikeEarbuds(value) ? DeviceArtworkKey.GenericEarbuds : DeviceArtworkKey.GenericHeadphones;
    }

    public static bool IsEarbuds(DeviceArtworkKey artwork) => artwork is
        DeviceArtworkKey.AirPods or DeviceArtworkKey.AirPodsPro or DeviceArtworkKey.BeatsEarbuds or
        DeviceArtworkKey.GalaxyBuds or DeviceArtworkKey.PixelBuds or
        DeviceArtworkKey.SonyEarbuds or DeviceArtworkKey.BoseEarbuds or DeviceArtworkKey.GenericEarbuds;

    /// <summary>
    /// Any one substring is enough, and "buds" already matches names containing "earbuds" or
    /// "freebuds".
    /// </summary>
    private static bool LooksLikeEarbuds(string value) => value.Contains("earbud") || value.Contains("buds") ||
        value.Contains("fit pro") || value.Contains("freebuds") || value.Contains("powerbeats") || value.Contains("tws");
}
