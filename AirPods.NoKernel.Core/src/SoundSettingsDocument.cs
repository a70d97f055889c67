/*
 * Holds sound settings with their defaults, plus a Normalize pass that returns a bounded,
 * deduplicated copy. Normalize cleans custom presets first, because their surviving ids, joined
 * with the built-in catalog ids, form the set that each device profile and app rule is normalized
 * against. ResolvePreset normalizes on every call, then looks a preset up by id, trying custom
 * presets, then the catalog, then Flat.
 */
using System.Text.Json;

namespace AirPods.NoKernel.Core;

public sealed record SoundSettingsDocument
{
    /// <summary>
    /// Normalize writes this onto every result, whatever version the document carried.
    /// </summary>
    public const int CurrentSchemaVersion = 2;
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    public bool AutoSwitchEnabled { get; init; } = true;
    public bool PremiumProcessingEnabled { get; init; }
    public bool PremiumLookAheadEnabled { get; init; }
    public bool PunchLoudEnabled { get; init; }
    public bool PremiumPreviewConsumed { get; init; }
    public bool ModelTuneEnabled { get; init; } = true;
    public bool ModelTuneAncEnabled { get; init; } = true;
    public AudienceMode AudienceMode { get; init; } = AudienceMode.Listener;
    public bool? CrossfeedAutomatic { get; init; }
    public double CrossfeedPercent { get; init; } = AudienceModeCatalog.DefaultCrossfeedPercent;
    public bool MidSideNarrowEnabled { get; init; }
    public double SideAttenuationDb { get; init; } = AudienceModeCatalog.DefaultSideAttenuationDb;
    public bool NightEnabled { get; init; }
    public bool TruePeakLimiterEnabled { get; init; }
    public EqPreset[] CustomPresets { get; init; } = Array.Empty<EqPreset>();
    public SoundDeviceProfile[] DeviceProfiles { get; init; } = Array.Empty<SoundDeviceProfile>();
    public AppProfileRule[] AppRules { get; init; } = Array.Empty<AppProfileRule>();

    public SoundSettingsDocument Normalize()
    {
        // A null array is treated as empty, so the LINQ chain below never sees null.
        var customPresets = CustomPresets ?? Array.Empty<EqPreset>();
        // Only the first 64 entries are kept, before deduplication, and null entries become
        // default presets; ids compare case-insensitively and the earliest wins, so a later "warm"
        // is dropped when "Warm" came first.
        var normalizedCustomPresets = customPresets
            .Take(64)
            .Select(preset => (preset ?? new EqPreset()).Normalize(false))
            .GroupBy(preset => preset.Id, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToArray();
        // Case-insensitive set of every id that is valid after normalization, passed to each
        // profile and rule Normalize.
        var presetIds = new HashSet<string>(
            SoundPresetCatalog.All.Select(preset => preset.Id)
                .Concat(normalizedCustomPresets.Select(preset => preset.Id)),
            StringComparer.OrdinalIgnoreCase);

        // The with copy keeps every property not listed here, such as the boolean flags,
        // unchanged.
        return this with
        {
            SchemaVersion = CurrentSchemaVersion,
            AudienceMode = AudienceModeCatalog.Normalize(AudienceMode),
            CrossfeedPercent = Math.Clamp(
                double.IsFinite(CrossfeedPercent) ? CrossfeedPercent : AudienceModeCatalog.DefaultCrossfeedPercent,
                0.0, 15.0),
            SideAttenuationDb = Math.Clamp(
                double.IsFinite(SideAttenuationDb) ? SideAttenuationDb : AudienceModeCatalog.DefaultSideAttenuationDb,
                0.0, 12.0),
            CustomPresets = normalizedCustomPresets,
            DeviceProfiles = (DeviceProfiles ?? Array.Empty<SoundDeviceProfile>())
                .Take(100)
                .Select(profile => (profile ?? new SoundDeviceProfile()).Normalize(presetIds))
                .Where(profile => !string.IsNullOrWhiteSpace(profile.DeviceKey))
                .GroupBy(profile => profile.DeviceKey, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToArray(),
            AppRules = (AppRules ?? Array.Empty<AppProfileRule>())
                .Take(500)
                .Select(rule => (rule ?? new AppProfileRule()).Normalize(presetIds))
                .Where(rule => !string.IsNullOrWhiteSpace(rule.App.Key))
                .GroupBy(rule => rule.DeviceKey + "\n" + rule.App.Key,
                    StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToArray()
        };
    }

    /// <summary>
    /// Custom presets shadow catalog presets that share an id, because they are searched first.
    /// </summary>
    public EqPreset ResolvePreset(string? id)
        => Normalize().CustomPresets.FirstOrDefault(item =>
               item.Id.Equals(id, StringComparison.OrdinalIgnoreCase))
           ?? SoundPresetCatalog.Find(id)
           ?? SoundPresetCatalog.Flat;
}
