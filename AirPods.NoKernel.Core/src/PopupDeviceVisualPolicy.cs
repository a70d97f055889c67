/*
 * Picks the popup visual family for a device by running full profile detection and switching on
 * the detected family. One family splits on battery layout, where a left/right/case layout counts
 * as earbuds. For unrecognized families, headphone-like words in the name or hint win before the
 * genericAudioOutput flag is considered, and everything else falls back to generic headphones.
 */
namespace AirPods.NoKernel.Core;

public static class PopupDeviceVisualPolicy {
    public static PopupDeviceVisualFamily Resolve(string? displayName, string? modelHint = null,
        bool genericAudioOutput = false) {
        // Only the name and hint are passed, so device id and template id play no part in this
        // choice.
        var profile = DeviceProfileDetector.Detect(displayName, modelHint);
        return profile.Family switch {
            DeviceFamily.AirPodsPro or DeviceFamily.AirPods => PopupDeviceVisualFamily.AppleEarbuds,
            DeviceFamily.AirPodsMax => PopupDeviceVisualFamily.AppleOverEar,
            DeviceFamily.Beats when profile.BatteryLayout is DeviceBatteryLayout.LeftRightCase
                => PopupDeviceVisualFamily.BeatsEarbuds,
            DeviceFamily.Beats => PopupDeviceVisualFamily.BeatsOverEar,
            DeviceFamily.Samsung or DeviceFamily.Google or DeviceFamily.Sony or DeviceFamily.Bose
                => PopupDeviceVisualFamily.GenericHeadphones,
            _ when LooksLikeHeadphones(displayName, modelHint) => PopupDeviceVisualFamily.GenericHeadphones,
            // Unknown BLE headphones typically classify with Audio without naming any brand.
            // Keep that audible-but-generic category distinct.
            _ when genericAudioOutput => PopupDeviceVisualFamily.GenericAudioOutput,
            _ => PopupDeviceVisualFamily.GenericHeadphones
        };
    }

    public static bool UsesApplePresentation(PopupDeviceVisualFamily family) =>
        family is PopupDeviceVisualFamily.AppleEarbuds or PopupDeviceVisualFamily.AppleOverEar;

    private static bool LooksLikeHeadphones(string? displayName, string? modelHint) {
        var value = $"{displayName} {modelHint}".ToLowerInvariant();
        // Any one of these substrings in the joined lowercase name and hint is enough to pick the
        // headphone visual.
        return value.Contains("headphone") || value.Contains("headset") || value.Contains("earbud") || value.Contains("buds");
    }
}
