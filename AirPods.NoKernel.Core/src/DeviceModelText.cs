/*
 * Chooses the product text shown for a device profile, falling through from the most to the least
 * specific source. A known template's display name wins. Otherwise the order is the profile's
 * display name without a possessive owner prefix, then a family default, then the saved model, and
 * finally "Unknown". Each free-text candidate must pass LooksLikeModel, which rejects empty text,
 * raw id or address fragments and bare generic words.
 */
using System.Text.RegularExpressions;

namespace AirPods.NoKernel.Core;

public static class DeviceModelText {
    public static string Product(DeviceProfile profile, string? savedModel) {
        ArgumentNullException.ThrowIfNull(profile);
        if (!profile.ModelTemplate.IsGeneric) return profile.ModelTemplate.DisplayName;
        var display = StripOwnerPrefix(profile.DisplayModelName);
        if (LooksLikeModel(display)) return display;
        var family = FamilyModel(profile.Family);
        if (family.Length > 0) return family;
        var model = (savedModel ?? "").Trim();
        return LooksLikeModel(model) ? model : "Unknown";
    }

    private static string FamilyModel(DeviceFamily family) => family switch {
        DeviceFamily.AirPodsPro => "AirPods Pro",
        DeviceFamily.AirPodsMax => "AirPods Max",
        DeviceFamily.AirPods => "AirPods",
        DeviceFamily.Beats => "Beats",
        DeviceFamily.Samsung => "Galaxy Buds",
        DeviceFamily.Google => "Pixel Buds",
        DeviceFamily.Sony => "Sony headphones",
        DeviceFamily.Bose => "Bose headphones",
        _ => ""
    };

    private static string StripOwnerPrefix(string name) {
        var trimmed = (name ?? "").Trim();
        // A lazy match up to the first apostrophe-s and whitespace, so "Owner's Buds 2" becomes
        // "Buds 2". Text without that pattern is returned trimmed.
        var match = Regex.Match(trimmed, @"^.*?[’']s\s+(.+)$");
        return match.Success ? match.Groups[1].Value.Trim() : trimmed;
    }

    private static bool LooksLikeModel(string value) {
        if (string.IsNullOrWhiteSpace(value)) return false;
        if (value.Contains('\\', StringComparison.Ordinal) ||
            value.Contains('{', StringComparison.Ordinal) ||
            Regex.IsMatch(value, "([0-9A-Fa-f]{2}[:-]){3,}")) return false;
        return !value.Equals("Headphones", StringComparison.OrdinalIgnoreCase) &&
            !value.Equals("Wireless headphones", StringComparison.OrdinalIgnoreCase) &&
            !value.Equals("Wireless earbuds", StringComparison.OrdinalIgnoreCase);
    }
}
