/*
 * Turns device names reported by different endpoints into a shared comparison key, and separately
 * into a cleaner display name. Both paths first unwrap a "Vendor (inner)" form when the inner text
 * mentions a known marker, then repeatedly strip profile or role suffixes. BaseKey also lowercases
 * the name, removes owner prefixes and collapses whitespace. CleanDisplayName keeps the original
 * casing and matches suffixes case-insensitively.
 */
using System.Text.RegularExpressions;

namespace AirPods.NoKernel.Core;

public static class DeviceNameNormalizer {
    /// <summary>
    /// Longer suffixes come before their shorter tails, so " - hands-free" is removed whole instead
    /// of leaving a dangling hyphen.
    /// </summary>
    private static readonly string[] VariantSuffixes = [
        " - find my", " find my",
        " - hands-free ag audio", " hands-free ag audio", " ag audio",
        " - hands-free", " (hands-free)", " hands-free", " hands free", " handsfree", " hfp",
        " - stereo", " (stereo)", " stereo", " a2dp", " avrcp transport", " avrcp",
        " стерео", " моно"
    ];
    /// <summary>
    /// Matches a whole name of the form "text (inner)" with no other parentheses and at least two
    /// characters inside.
    /// </summary>
    private static readonly Regex WrappedName = new(
        @"^[^()]+\(\s*(?<inner>[^()]{2,})\s*\)$",
        RegexOptions.Compiled);
    private static readonly string[] UnwrapMarkers = [
        "airpods", "beats", "powerbeats", "hands-free", "hands free", "handsfree", "stereo",
        "стерео", "ag audio", "avrcp", "a2dp", "hfp", "find my"
    ];

    public static string BaseKey(string? name) {
        var normalized = StripVariantSuffixes(Unwrap((name ?? "").Trim()).ToLowerInvariant());
        // Removes everything up to the first apostrophe-s plus whitespace, which is the possessive
        // owner prefix.
        var strippedPrefix = Regex.Replace(normalized, @"^.*?['’]s\s+", "");
        // Some endpoints expose one physical product as "Owners AirPods Pro". Its LocalName
        // can omit the owner prefix, so both must resolve to the same device identity.
        var stripped = Regex.Replace(strippedPrefix,
            @"^.*?s\s+(?=(?:airpods|beats|powerbeats)\b)", "");
        // Normalize spacing that makes the same product appear under different endpoints.
        return Regex.Replace(stripped, @"\s+", " ").Trim();
    }

    public static string CleanDisplayName(string? name) {
        var value = Unwrap((name ?? "").Trim());
        bool changed;
        // Passes repeat until no suffix matches, so stacked suffixes are all removed, for example
        // "Buds - Find My Stereo" becomes "Buds". The loop also stops once the value is empty.
        do {
            changed = false;
            foreach (var suffix in VariantSuffixes) {
                if (!value.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) continue;
                value = value[..^suffix.Length].Trim();
                changed = true;
            }
        } while (changed && value.Length > 0);
        return value.Trim();
    }

    private static string Unwrap(string value) {
        var match = WrappedName.Match(value);
        if (!match.Success) return value;
        // The wrapper is dropped only when the inner text contains a marker; otherwise the full
        // original value is kept, parentheses included.
        var inner = match.Groups["inner"].Value.Trim();
        // Endpoint variants can be exposed as "Vendor (AirPods Pro Find My)".
        return UnwrapMarkers.Any(marker => inner.Contains(marker, StringComparison.OrdinalIgnoreCase))
            ? inner
            : value;
    }

    private static string StripVariantSuffixes(string value) {
        bool changed;
        do {
            changed = false;
            foreach (var suffix in VariantSuffixes) {
                // Ordinal matching here depends on BaseKey having lowercased the value already,
                // because the suffixes are all lowercase.
                if (!value.EndsWith(suffix, StringComparison.Ordinal)) continue;
                value = value[..^suffix.Length].Trim();
                changed = true;
            }
        } while (changed && value.Length > 0);
        return value;
    }
}
