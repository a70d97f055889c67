/*
 * Builds a DeviceProfile from a name, model hint, device id and optional template id. The catalog
 * picks the template. Generic templates take their artwork from the name-based artwork policy,
 * while known ones use their own. The display name is kept unless it is blank or looks like a raw
 * id, in which case the template name or "Headphones" stands in. Output hints list the usable
 * name, the template name and a family word, skipping case-insensitive repeats.
 */
using System.Text.RegularExpressions;

namespace AirPods.NoKernel.Core;

public static class DeviceProfileDetector {
    public static DeviceProfile Detect(string? displayName, string? modelHint = null,
        string? deviceId = null, string? modelTemplateId = null) {
        var display = (displayName ?? "").Trim();
        var template = HeadphoneModelCatalog.Resolve(displayName, modelHint, deviceId, modelTemplateId);
        var artwork = template.IsGeneric
            ? DeviceArtworkPolicy.Resolve(displayName, modelHint)
            : template.Artwork;
        return new DeviceProfile(
            FriendlyName(display, template.IsGeneric ? "Headphones" : template.DisplayName),
            template,
            artwork,
            OutputHints(display,
                template.IsGeneric ? "" : template.DisplayName,
                template.IsGeneric ? "" : FamilyOutputHint(template.Family)));
    }

    private static string FamilyOutputHint(DeviceFamily family) => family switch {
        DeviceFamily.AirPodsPro or DeviceFamily.AirPodsMax or DeviceFamily.AirPods => "AirPods",
        DeviceFamily.Beats => "Beats",
        _ => ""
    };

    private static string FriendlyName(string display, string fallback) =>
        string.IsNullOrWhiteSpace(display) || LooksLikeRawIdentifier(display) ? fallback : display;

    private static string[] OutputHints(string display, params string[] extra) {
        var values = new List<string>();
        // A raw-looking display name is left out entirely, so the hints may hold only the template
        // and family entries, or nothing at all for a generic template.
        if (!string.IsNullOrWhiteSpace(display) && !LooksLikeRawIdentifier(display)) values.Add(display);
        foreach (var value in extra) {
            if (string.IsNullOrWhiteSpace(value)) continue;
            if (!values.Contains(value, StringComparer.OrdinalIgnoreCase)) values.Add(value);
        }
        return values.ToArray();
    }

    /// <summary>
    /// Backslashes, ampersands and braces are treated as id syntax, and three or more separated hex
    /// pairs are treated as an address.
    /// </summary>
    private static bool LooksLikeRawIdentifier(string value) =>
        value.Contains('\\', StringComparison.Ordinal) ||
        value.Contains('&', StringComparison.Ordinal) ||
        value.Contains('{', StringComparison.Ordinal) ||
        Regex.IsMatch(value, "([0-9A-Fa-f]{2}[:-]){3,}");
}
