/*
 * Maps what is known about a connected headset (display name, optional model hint, system device
 * id, a previously saved template id or an Apple nearby model code) to one HeadphoneModelTemplate.
 * Each template carries a family, artwork, battery layout, name patterns and per-feature hardware
 * knowledge with a support level. Resolve tries evidence in a fixed order: a product id parsed
 * from the device id, then a saved id that agrees with the name, then the best name-pattern match
 * over name plus hint, and finally a generic earbuds or over-ear template chosen through
 * DeviceArtworkPolicy. Every template and feature list is built once by static initializers and is
 * only read afterwards.
 */
using System.Text.RegularExpressions;

namespace AirPods.NoKernel.Core;

public static class HeadphoneModelCatalog
{
    /// <summary>
    /// Fallback whose hardware values are all Unknown, standard audio included. It has no name
    /// patterns and sits outside KnownTemplates, so name matching and ResolveTemplateId cannot
    /// return it, and Resolve never does; it is reachable only through this field and All.
    /// </summary>
    public static readonly HeadphoneModelTemplate Unknown = Model(
        "unknown", "Headphones", DeviceFamily.Generic, DeviceArtworkKey.GenericHeadphones, DeviceBatteryLayout.Unknown,
        Array.Empty<string>(), GenericFeatures(FeatureKnowledge.Unknown));

    /// <summary>
    /// Returned by the last step of Resolve when nothing matched and artwork policy classes the
    /// device as earbuds. Unlike Unknown, standard audio is marked Supported while the other
    /// hardware values stay Unknown.
    /// </summary>
    public static readonly HeadphoneModelTemplate GenericEarbuds = Model(
        "generic-earbuds", "Wireless earbuds", DeviceFamily.Generic, DeviceArtworkKey.GenericEarbuds, DeviceBatteryLayout.SingleHeadphones,
        Array.Empty<string>(), GenericFeatures(FeatureKnowledge.Supported));

    /// <summary>
    /// Counterpart used for every non-earbud outcome of that last step, with the same feature list
    /// as GenericEarbuds.
    /// </summary>
    public static readonly HeadphoneModelTemplate GenericOverEar = Model(
        "generic-over-ear", "Wireless headphones", DeviceFamily.Generic, DeviceArtworkKey.GenericHeadphones, DeviceBatteryLayout.SingleHeadphones,
        Array.Empty<string>(), GenericFeatures(FeatureKnowledge.Supported));

    /// <summary>
    /// The only templates that name matching, ResolveTemplateId and both Apple code lookups search.
    /// Order matters: when two patterns of equal normalized length both occur in a name, the
    /// template listed first wins. Ids must stay unique because lookups take the first template
    /// with that Id. Positional KnownFeatures arguments run: left/right battery, case battery,
    /// noise cancellation, transparency, adaptive audio, conversation awareness, wear detection,
    /// multipoint. VendorAncFeatures takes a different order, so most calls to it use named
    /// arguments.
    /// </summary>
    private static readonly HeadphoneModelTemplate[] KnownTemplates =
    [
        Model("airpods-pro-3", "AirPods Pro (3rd generation)", DeviceFamily.AirPodsPro, DeviceArtworkKey.AirPodsPro, DeviceBatteryLayout.LeftRightCase, new[] { "airpods pro 3rd generation", "airpods pro third generation", "airpods pro gen 3", "airpods pro 3" }, KnownFeatures(FeatureKnowledge.Supported, FeatureKnowledge.Supported, FeatureKnowledge.Supported, FeatureKnowledge.Supported, FeatureKnowledge.Supported, FeatureKnowledge.Supported, FeatureKnowledge.Supported, FeatureKnowledge.Unsupported, appleControls: true)),
        Model("airpods-pro-2", "AirPods Pro (2nd generation)", DeviceFamily.AirPodsPro, DeviceArtworkKey.AirPodsPro, DeviceBatteryLayout.LeftRightCase, new[] { "airpods pro 2nd generation", "airpods pro second generation", "airpods pro gen 2", "airpods pro 2" }, KnownFeatures(FeatureKnowledge.Supported, FeatureKnowledge.Supported, FeatureKnowledge.Supported, FeatureKnowledge.Supported, FeatureKnowledge.Supported, FeatureKnowledge.Supported, FeatureKnowledge.Supported, FeatureKnowledge.Unsupported, appleControls: true)),
        Model("airpods-pro-1", "AirPods Pro (1st generation)", DeviceFamily.AirPodsPro, DeviceArtworkKey.AirPodsPro, DeviceBatteryLayout.LeftRightCase, new[] { "airpods pro 1st generation", "airpods pro first generation", "airpods pro gen 1", "airpods pro 1" }, KnownFeatures(FeatureKnowledge.Supported, FeatureKnowledge.Supported, FeatureKnowledge.Supported, FeatureKnowledge.Supported, FeatureKnowledge.Unsupported, FeatureKnowledge.Unsupported, FeatureKnowledge.Supported, FeatureKnowledge.Unsupported, appleControls: true)),
        Model("airpods-pro-unknown", "AirPods Pro", DeviceFamily.AirPodsPro, DeviceArtworkKey.AirPodsPro, DeviceBatteryLayout.LeftRightCase, new[] { "airpods pro" }, KnownFeatures(FeatureKnowledge.Supported, FeatureKnowledge.Supported, FeatureKnowledge.Supported, FeatureKnowledge.Supported, FeatureKnowledge.Unknown, FeatureKnowledge.Unknown, FeatureKnowledge.Supported, FeatureKnowledge.Unsupported, appleControls: true)),
        Model("airpods-4-anc", "AirPods 4 with Active Noise Cancellation", DeviceFamily.AirPods, DeviceArtworkKey.AirPods, DeviceBatteryLayout.LeftRightCase, new[] { "airpods 4 with active noise cancellation", "airpods 4 noise cancellation", "airpods 4 anc" }, KnownFeatures(FeatureKnowledge.Supported, FeatureKnowledge.Supported, FeatureKnowledge.Supported, FeatureKnowledge.Supported, FeatureKnowledge.Supported, FeatureKnowledge.Supported, FeatureKnowledge.Supported, FeatureKnowledge.Unsupported, appleControls: true)),
        Model("airpods-4", "AirPods 4", DeviceFamily.AirPods, DeviceArtworkKey.AirPods, DeviceBatteryLayout.LeftRightCase, new[] { "airpods 4" }, AirPodsBaseFeatures()),
        Model("airpods-3", "AirPods (3rd generation)", DeviceFamily.AirPods, DeviceArtworkKey.AirPods, DeviceBatteryLayout.LeftRightCase, new[] { "airpods 3rd generation", "airpods third generation", "airpods gen 3", "airpods 3" }, AirPodsBaseFeatures()),
        Model("airpods-2", "AirPods (2nd generation)", DeviceFamily.AirPods, DeviceArtworkKey.AirPods, DeviceBatteryLayout.LeftRightCase, new[] { "airpods 2nd generation", "airpods second generation", "airpods gen 2", "airpods 2" }, AirPodsBaseFeatures()),
        Model("airpods-1", "AirPods (1st generation)", DeviceFamily.AirPods, DeviceArtworkKey.AirPods, DeviceBatteryLayout.LeftRightCase, new[] { "airpods 1st generation", "airpods first generation", "airpods gen 1", "airpods 1" }, AirPodsBaseFeatures()),
        Model("airpods-max", "AirPods Max", DeviceFamily.AirPodsMax, DeviceArtworkKey.AirPodsMax, DeviceBatteryLayout.SingleHeadphones, new[] { "airpods max" }, KnownFeatures(FeatureKnowledge.Unsupported, FeatureKnowledge.Unsupported, FeatureKnowledge.Supported, FeatureKnowledge.Supported, FeatureKnowledge.Unsupported, FeatureKnowledge.Unsupported, FeatureKnowledge.Supported, FeatureKnowledge.Unsupported, appleControls: true)),
        Model("airpods-unknown", "AirPods", DeviceFamily.AirPods, DeviceArtworkKey.AirPods, DeviceBatteryLayout.LeftRightCase, new[] { "airpods", "airpod" }, KnownFeatures(FeatureKnowledge.Supported, FeatureKnowledge.Supported, FeatureKnowledge.Unknown, FeatureKnowledge.Unknown, FeatureKnowledge.Unknown, FeatureKnowledge.Unknown, FeatureKnowledge.Supported, FeatureKnowledge.Unsupported, appleControls: true)),
        Model("beats-fit-pro", "Beats Fit Pro", DeviceFamily.Beats, DeviceArtworkKey.BeatsEarbuds, DeviceBatteryLayout.LeftRightCase, new[] { "beats fit pro" }, VendorAncFeatures(individualBattery: FeatureKnowledge.Unsupported, caseBattery: FeatureKnowledge.Unsupported, wearDetection: FeatureKnowledge.Supported, multipoint: FeatureKnowledge.Unknown)),
        Model("beats-studio-buds-plus", "Beats Studio Buds +", DeviceFamily.Beats, DeviceArtworkKey.BeatsEarbuds, DeviceBatteryLayout.LeftRightCase, new[] { "beats studio buds plus", "studio buds plus" }, VendorAncFeatures(wearDetection: FeatureKnowledge.Unsupported)),
        Model("beats-studio-buds", "Beats Studio Buds", DeviceFamily.Beats, DeviceArtworkKey.BeatsEarbuds, DeviceBatteryLayout.LeftRightCase, new[] { "beats studio buds", "studio buds" }, VendorAncFeatures(wearDetection: FeatureKnowledge.Unsupported)),
        Model("beats-studio-pro", "Beats Studio Pro", DeviceFamily.Beats, DeviceArtworkKey.BeatsOverEar, DeviceBatteryLayout.SingleHeadphones, new[] { "beats studio pro" }, VendorAncFeatures(wearDetection: FeatureKnowledge.Unknown, multipoint: FeatureKnowledge.Supported)),
        Model("beats-x", "BeatsX", DeviceFamily.Beats, DeviceArtworkKey.BeatsEarbuds, DeviceBatteryLayout.SingleHeadphones, new[] { "beatsx", "beats x" }, ConservativeAppleBeatsFeatures(DeviceBatteryLayout.SingleHeadphones)),
        Model("beats-flex", "Beats Flex", DeviceFamily.Beats, DeviceArtworkKey.BeatsEarbuds, DeviceBatteryLayout.SingleHeadphones, new[] { "beats flex" }, ConservativeAppleBeatsFeatures(DeviceBatteryLayout.SingleHeadphones)),
        Model("beats-solo-3", "Beats Solo3 Wireless", DeviceFamily.Beats, DeviceArtworkKey.BeatsOverEar, DeviceBatteryLayout.SingleHeadphones, new[] { "beats solo3", "beats solo 3" }, ConservativeAppleBeatsFeatures(DeviceBatteryLayout.SingleHeadphones)),
        Model("beats-studio-3", "Beats Studio3 Wireless", DeviceFamily.Beats, DeviceArtworkKey.BeatsOverEar, DeviceBatteryLayout.SingleHeadphones, new[] { "beats studio3", "beats studio 3" }, ConservativeAppleBeatsFeatures(DeviceBatteryLayout.SingleHeadphones)),
        Model("beats-solo-pro", "Beats Solo Pro", DeviceFamily.Beats, DeviceArtworkKey.BeatsOverEar, DeviceBatteryLayout.SingleHeadphones, new[] { "beats solo pro" }, ConservativeAppleBeatsFeatures(DeviceBatteryLayout.SingleHeadphones)),
        Model("powerbeats-3", "Powerbeats3 Wireless", DeviceFamily.Beats, DeviceArtworkKey.BeatsEarbuds, DeviceBatteryLayout.SingleHeadphones, new[] { "powerbeats3", "powerbeats 3" }, ConservativeAppleBeatsFeatures(DeviceBatteryLayout.SingleHeadphones)),
        Model("powerbeats-4", "Powerbeats 4", DeviceFamily.Beats, DeviceArtworkKey.BeatsEarbuds, DeviceBatteryLayout.SingleHeadphones, new[] { "powerbeats 4" }, ConservativeAppleBeatsFeatures(DeviceBatteryLayout.SingleHeadphones)),
        Model("powerbeats-pro", "Powerbeats Pro", DeviceFamily.Beats, DeviceArtworkKey.BeatsEarbuds, DeviceBatteryLayout.LeftRightCase, new[] { "powerbeats pro" }, ConservativeAppleBeatsFeatures(DeviceBatteryLayout.LeftRightCase)),
        Model("galaxy-buds3-pro", "Galaxy Buds3 Pro", DeviceFamily.Samsung, DeviceArtworkKey.GalaxyBuds, DeviceBatteryLayout.SingleHeadphones, new[] { "galaxy buds3 pro", "galaxy buds 3 pro" }, VendorAncFeatures(adaptiveAudio: FeatureKnowledge.Unsupported, conversationAwareness: FeatureKnowledge.Supported, wearDetection: FeatureKnowledge.Supported, multipoint: FeatureKnowledge.Unknown, individualBattery: FeatureKnowledge.Supported, caseBattery: FeatureKnowledge.Supported)),
        Model("galaxy-buds2-pro", "Galaxy Buds2 Pro", DeviceFamily.Samsung, DeviceArtworkKey.GalaxyBuds, DeviceBatteryLayout.SingleHeadphones, new[] { "galaxy buds2 pro", "galaxy buds 2 pro" }, VendorAncFeatures(adaptiveAudio: FeatureKnowledge.Unsupported, conversationAwareness: FeatureKnowledge.Supported, wearDetection: FeatureKnowledge.Supported, multipoint: FeatureKnowledge.Unknown, individualBattery: FeatureKnowledge.Supported, caseBattery: FeatureKnowledge.Supported)),
        Model("galaxy-buds2", "Galaxy Buds2", DeviceFamily.Samsung, DeviceArtworkKey.GalaxyBuds, DeviceBatteryLayout.SingleHeadphones, new[] { "galaxy buds2", "galaxy buds 2" }, VendorAncFeatures(adaptiveAudio: FeatureKnowledge.Unsupported, conversationAwareness: FeatureKnowledge.Unsupported, wearDetection: FeatureKnowledge.Supported, multipoint: FeatureKnowledge.Unknown, individualBattery: FeatureKnowledge.Supported, caseBattery: FeatureKnowledge.Supported)),
        Model("galaxy-buds-live", "Galaxy Buds Live", DeviceFamily.Samsung, DeviceArtworkKey.GalaxyBuds, DeviceBatteryLayout.SingleHeadphones, new[] { "galaxy buds live", "buds live" }, KnownFeatures(FeatureKnowledge.Supported, FeatureKnowledge.Supported, FeatureKnowledge.Supported, FeatureKnowledge.Unsupported, FeatureKnowledge.Unsupported, FeatureKnowledge.Unsupported, FeatureKnowledge.Supported, FeatureKnowledge.Unknown, appleControls: false)),
        Model("pixel-buds-pro-2", "Pixel Buds Pro 2", DeviceFamily.Google, DeviceArtworkKey.PixelBuds, DeviceBatteryLayout.SingleHeadphones, new[] { "pixel buds pro 2" }, VendorAncFeatures(adaptiveAudio: FeatureKnowledge.Unsupported, conversationAwareness: FeatureKnowledge.Supported, wearDetection: FeatureKnowledge.Supported, multipoint: FeatureKnowledge.Supported, individualBattery: FeatureKnowledge.Supported, caseBattery: FeatureKnowledge.Supported)),
        Model("pixel-buds-pro", "Pixel Buds Pro", DeviceFamily.Google, DeviceArtworkKey.PixelBuds, DeviceBatteryLayout.SingleHeadphones, new[] { "pixel buds pro" }, VendorAncFeatures(adaptiveAudio: FeatureKnowledge.Unsupported, conversationAwareness: FeatureKnowledge.Supported, wearDetection: FeatureKnowledge.Supported, multipoint: FeatureKnowledge.Supported, individualBattery: FeatureKnowledge.Supported, caseBattery: FeatureKnowledge.Supported)),
        Model("pixel-buds-a-series", "Pixel Buds A-Series", DeviceFamily.Google, DeviceArtworkKey.PixelBuds, DeviceBatteryLayout.SingleHeadphones, new[] { "pixel buds a series", "pixel buds a-series" }, KnownFeatures(FeatureKnowledge.Supported, FeatureKnowledge.Supported, FeatureKnowledge.Unsupported, FeatureKnowledge.Unsupported, FeatureKnowledge.Unsupported, FeatureKnowledge.Unsupported, FeatureKnowledge.Supported, FeatureKnowledge.Unsupported, appleControls: false)),
        SonyTemplate("sony-wf-1000xm5", "Sony WF-1000XM5", DeviceArtworkKey.SonyEarbuds, new[] { "sony wf 1000xm5", "wf 1000xm5" }),
        SonyTemplate("sony-wf-1000xm4", "Sony WF-1000XM4", DeviceArtworkKey.SonyEarbuds, new[] { "sony wf 1000xm4", "wf 1000xm4" }),
        SonyTemplate("sony-wh-1000xm5", "Sony WH-1000XM5", DeviceArtworkKey.SonyOverEar, new[] { "sony wh 1000xm5", "wh 1000xm5" }),
        SonyTemplate("sony-wh-1000xm4", "Sony WH-1000XM4", DeviceArtworkKey.SonyOverEar, new[] { "sony wh 1000xm4", "wh 1000xm4" }),
        Model("sony-linkbuds-s", "Sony LinkBuds S", DeviceFamily.Sony, DeviceArtworkKey.SonyEarbuds, DeviceBatteryLayout.SingleHeadphones, new[] { "sony linkbuds s", "linkbuds s" }, VendorAncFeatures(adaptiveAudio: FeatureKnowledge.Supported, conversationAwareness: FeatureKnowledge.Supported, wearDetection: FeatureKnowledge.Supported, multipoint: FeatureKnowledge.Supported, individualBattery: FeatureKnowledge.Supported, caseBattery: FeatureKnowledge.Supported)),
        Model("bose-qc-ultra-earbuds", "Bose QuietComfort Ultra Earbuds", DeviceFamily.Bose, DeviceArtworkKey.BoseEarbuds, DeviceBatteryLayout.SingleHeadphones, new[] { "bose quietcomfort ultra earbuds", "quietcomfort ultra earbuds", "qc ultra earbuds" }, VendorAncFeatures(individualBattery: FeatureKnowledge.Supported, caseBattery: FeatureKnowledge.Supported, wearDetection: FeatureKnowledge.Supported, multipoint: FeatureKnowledge.Unknown, adaptiveAudio: FeatureKnowledge.Unsupported, conversationAwareness: FeatureKnowledge.Unsupported)),
        Model("bose-qc-earbuds-2", "Bose QuietComfort Earbuds II", DeviceFamily.Bose, DeviceArtworkKey.BoseEarbuds, DeviceBatteryLayout.SingleHeadphones, new[] { "bose quietcomfort earbuds ii", "quietcomfort earbuds ii", "qc earbuds ii" }, VendorAncFeatures(individualBattery: FeatureKnowledge.Supported, caseBattery: FeatureKnowledge.Supported, wearDetection: FeatureKnowledge.Supported, multipoint: FeatureKnowledge.Unsupported, adaptiveAudio: FeatureKnowledge.Unsupported, conversationAwareness: FeatureKnowledge.Unsupported)),
        Model("bose-qc-ultra-headphones", "Bose QuietComfort Ultra Headphones", DeviceFamily.Bose, DeviceArtworkKey.BoseOverEar, DeviceBatteryLayout.SingleHeadphones, new[] { "bose quietcomfort ultra headphones", "quietcomfort ultra headphones", "qc ultra headphones" }, VendorAncFeatures(individualBattery: FeatureKnowledge.Unsupported, caseBattery: FeatureKnowledge.Unsupported, wearDetection: FeatureKnowledge.Supported, multipoint: FeatureKnowledge.Supported, adaptiveAudio: FeatureKnowledge.Unsupported, conversationAwareness: FeatureKnowledge.Unsupported)),
        Model("bose-qc-headphones", "Bose QuietComfort Headphones", DeviceFamily.Bose, DeviceArtworkKey.BoseOverEar, DeviceBatteryLayout.SingleHeadphones, new[] { "bose quietcomfort headphones", "bose qc45", "bose qc35", "quietcomfort 45", "quietcomfort 35" }, VendorAncFeatures(individualBattery: FeatureKnowledge.Unsupported, caseBattery: FeatureKnowledge.Unsupported, wearDetection: FeatureKnowledge.Unknown, multipoint: FeatureKnowledge.Supported, adaptiveAudio: FeatureKnowledge.Unsupported, conversationAwareness: FeatureKnowledge.Unsupported))
    ];

    /// <summary>
    /// Nearby model codes mapped to template Ids, with several codes allowed to share one Id. Every
    /// value must equal an Id in KnownTemplates, because ResolveAppleNearbyModelCode looks it up
    /// with First, which throws when nothing matches.
    /// </summary>
    private static readonly IReadOnlyDictionary<ushort, string> AppleNearbyModelTemplateIds = new Dictionary<ushort, string>
    {
        [0x0220] = "airpods-1",
        [0x0F20] = "airpods-2",
        [0x1320] = "airpods-3",
        [0x1920] = "airpods-4",
        [0x1B20] = "airpods-4-anc",
        [0x0E20] = "airpods-pro-1",
        [0x1420] = "airpods-pro-2",
        [0x2420] = "airpods-pro-2",
        [0x2720] = "airpods-pro-3",
        [0x0A20] = "airpods-max",
        [0x1F20] = "airpods-max",
        [0x1220] = "beats-fit-pro",
        [0x1120] = "beats-studio-buds",
        [0x1620] = "beats-studio-buds-plus",
        [0x1720] = "beats-studio-pro",
        [0x0520] = "beats-x",
        [0x1020] = "beats-flex",
        [0x0620] = "beats-solo-3",
        [0x0920] = "beats-studio-3",
        [0x0320] = "powerbeats-3",
        [0x0B20] = "powerbeats-pro",
        [0x0C20] = "beats-solo-pro",
        [0x0D20] = "powerbeats-4"
    };

    /// <summary>
    /// Known templates followed by GenericEarbuds, GenericOverEar and Unknown, in that order.
    /// Static initializers run in textual order, so this must stay below those four fields or it
    /// would read them before they are set.
    /// </summary>
    public static IReadOnlyList<HeadphoneModelTemplate> All { get; } = KnownTemplates.Concat(new[] { GenericEarbuds, GenericOverEar, Unknown }).ToArray();

    /// <summary>
    /// A code missing from the map gives null rather than a generic template, leaving the fallback
    /// choice to the caller.
    /// </summary>
    public static HeadphoneModelTemplate? ResolveAppleNearbyModelCode(ushort modelCode) =>
        AppleNearbyModelTemplateIds.TryGetValue(modelCode, out var templateId)
            ? KnownTemplates.First(template => template.Id == templateId)
            : null;

    public static HeadphoneModelTemplate? ResolveTemplateId(string? templateId)
    {
        // Trimming plus the case-insensitive compare lets " AirPods-Max " resolve to airpods-max.
        // A null id becomes empty text, which no known Id equals.
        var normalized = templateId?.Trim() ?? "";
        // Only KnownTemplates is searched, so a saved "generic-earbuds", "generic-over-ear" or
        // "unknown" id resolves to null here.
        return KnownTemplates.FirstOrDefault(template =>
            template.Id.Equals(normalized, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Always returns a template, even when every argument is null. The device id outranks the
    /// name, the name limits what a saved id or a hint may select, and the generic fallback is
    /// reached only when no pattern matched at all.
    /// </summary>
    public static HeadphoneModelTemplate Resolve(
        string? displayName,
        string? modelHint = null,
        string? deviceId = null,
        string? modelTemplateId = null)
    {
        // A recognized product id wins outright, even if the display name points to a different
        // model.
        var productTemplate = ResolveAppleProductId(deviceId);
        if (productTemplate is not null)
        {
            return productTemplate;
        }

        // The name-only match is computed once and serves as the reference for both the saved id
        // and the hint-based match below.
        var nameTemplate = MatchNamePatterns(displayName);
        var persistedTemplate = ResolveTemplateId(modelTemplateId);
        // A saved id is kept only when it fits the name; with no name match, any saved known id
        // passes. Example: name "AirPods" matches airpods-unknown, so a saved "airpods-max"
        // (family AirPodsMax) is accepted while a saved "beats-fit-pro" is not.
        if (persistedTemplate is not null && IsConsistentWithName(persistedTemplate, nameTemplate))
        {
            return persistedTemplate;
        }

        // Appending the hint lets a longer, more specific pattern win. Example: name "AirPods Pro"
        // with hint "2nd generation" normalizes to "airpods pro 2nd generation", which contains
        // airpods-pro-2's 26-character pattern, beating "airpods pro" at 11. With a null name the
        // leading space is trimmed by Normalize.
        var detailTemplate = MatchNamePatterns($"{displayName} {modelHint}");
        // The hint may refine the model but not change its kind. Example: name "AirPods Pro", hint
        // "Beats Studio Buds": the longest hit is "beats studio buds" (17 characters), whose
        // artwork differs from airpods-pro-unknown, so the name's own template is used.
        if (detailTemplate is not null && !IsConsistentWithName(detailTemplate, nameTemplate))
        {
            // Reached only when nameTemplate is non-null, because a null name template counts as
            // consistent with anything, so the reverted result is never null.
            detailTemplate = nameTemplate;
        }

        if (detailTemplate is not null)
        {
            return detailTemplate;
        }

        // Nothing matched, so the result depends only on whether DeviceArtworkPolicy classes the
        // name and hint as earbuds; every other outcome, a null name included, gives
        // GenericOverEar.
        return DeviceArtworkPolicy.IsEarbuds(DeviceArtworkPolicy.Resolve(displayName, modelHint))
            ? GenericEarbuds
            : GenericOverEar;
    }

    /// <summary>
    /// Tells whether a saved template id still fits the device's current identity, using the same
    /// name rule as Resolve. Unlike Resolve, a product id does not replace the saved template. It
    /// only has to share artwork, so a saved airpods-pro-1 passes against a device id that maps to
    /// airpods-pro-2.
    /// </summary>
    public static bool IsConsistentWithIdentity(string? templateId, string? displayName, string? deviceId)
    {
        var template = ResolveTemplateId(templateId);
        if (template is null)
        {
            // A null, blank or unrecognized id, including the generic Ids, is never consistent.
            return false;
        }

        var productTemplate = ResolveAppleProductId(deviceId);
        if (productTemplate is not null && productTemplate.Artwork != template.Artwork)
        {
            return false;
        }

        return IsConsistentWithName(template, MatchNamePatterns(displayName));
    }

    /// <summary>
    /// A null name match accepts any candidate. A name that matched only the bare
    /// "airpods"/"airpod" patterns accepts any AirPods, AirPods Pro or AirPods Max template but no
    /// Beats template. Otherwise artwork must be equal, so galaxy-buds3-pro fits a name matching
    /// galaxy-buds2 (both GalaxyBuds), while Sony earbuds never fit a name matching a Sony over-ear
    /// model.
    /// </summary>
    private static bool IsConsistentWithName(HeadphoneModelTemplate candidate, HeadphoneModelTemplate? nameTemplate) =>
        nameTemplate is null
        || (nameTemplate.Id == "airpods-unknown"
            ? candidate.Family is DeviceFamily.AirPods or DeviceFamily.AirPodsPro or DeviceFamily.AirPodsMax
            : candidate.Artwork == nameTemplate.Artwork);

    /// <summary>
    /// Picks the template owning the longest normalized pattern that occurs anywhere in the
    /// normalized text, or null when none does.
    /// </summary>
    private static HeadphoneModelTemplate? MatchNamePatterns(string? text)
    {
        var normalized = Normalize(text);
        // Null, whitespace or punctuation-only input normalizes to nothing and is rejected before
        // any scan.
        if (normalized.Length == 0)
        {
            return null;
        }

        HeadphoneModelTemplate? best = null;
        // The strict greater-than below lets earlier templates keep ties. Testing the length first
        // also skips the substring search for patterns no longer than the current best.
        var bestLength = -1;
        foreach (var template in KnownTemplates)
        {
            foreach (var pattern in template.NamePatterns)
            {
                // Patterns pass through the same Normalize as the input, so a table entry and a
                // name written with hyphens, plus signs or capitals compare equal.
                var normalizedPattern = Normalize(pattern);
                // Contains is a plain substring test without word boundaries, so "airpods" also
                // hits inside "airpods pro", and only the length rule separates them. Example: "My
                // AirPods Pro 2" becomes "my airpods pro 2"; "airpods" (7), "airpods pro" (11) and
                // "airpods pro 2" (13) all hit, and airpods-pro-2 wins.
                if (normalizedPattern.Length > bestLength &&
                    normalized.Contains(normalizedPattern, StringComparison.Ordinal))
                {
                    best = template;
                    bestLength = normalizedPattern.Length;
                }
            }
        }

        return best;
    }

    private static HeadphoneModelTemplate? ResolveAppleProductId(string? deviceId)
    {
        // Looks for the VID segment followed by "PID&" and exactly four hex digits captured as
        // pid. The lookahead then requires the end of the text, an underscore, '#' or a backslash,
        // so a longer hex run is not cut down to four digits. Only the first match in the id is
        // examined.
        var match = Regex.Match(
            deviceId ?? "",
            @"VID&0001004C_PID&(?<pid>[0-9A-F]{4})(?=$|[_#\\])",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (!match.Success)
        {
            return null;
        }

        // IgnoreCase lets lowercase digits match, so the capture is upper-cased before the switch.
        // Only one product id is mapped; any other gives an empty id, then null, and Resolve moves
        // on to name matching.
        var templateId = match.Groups["pid"].Value.ToUpperInvariant() switch
        {
            "2024" => "airpods-pro-2",
            _ => ""
        };

        // Any id added to the switch must exist in KnownTemplates, or First throws.
        return string.IsNullOrWhiteSpace(templateId)
            ? null
            : KnownTemplates.First(template => template.Id == templateId);
    }

    private static string Normalize(string? value)
    {
        // "+" becomes " plus " before lowercasing, so "Buds+", "Buds +" and "Buds Plus" all end as
        // "buds plus".
        var normalized = (value ?? "")
            .Replace("+", " plus ", StringComparison.Ordinal)
            .ToLowerInvariant();
        // Every run of characters that are neither letters nor decimal digits collapses to one
        // space, and the ends are trimmed. Example: "Sony WF-1000XM5" becomes "sony wf 1000xm5",
        // matching the stored pattern.
        return Regex.Replace(normalized, @"[^\p{L}\p{Nd}]+", " ").Trim();
    }

    /// <summary>
    /// All four Sony templates get a single-headphone layout. The first four positional
    /// VendorAncFeatures arguments (adaptive audio, conversation awareness, wear detection,
    /// multipoint) are all Supported. Per-earbud and case battery are Supported only for
    /// SonyEarbuds artwork and Unsupported for over-ear.
    /// </summary>
    private static HeadphoneModelTemplate SonyTemplate(
        string id,
        string displayName,
        DeviceArtworkKey artwork,
        string[] patterns) => Model(
            id,
            displayName,
            DeviceFamily.Sony,
            artwork,
            DeviceBatteryLayout.SingleHeadphones,
            patterns,
            VendorAncFeatures(
                FeatureKnowledge.Supported,
                FeatureKnowledge.Supported,
                FeatureKnowledge.Supported,
                FeatureKnowledge.Supported,
                artwork == DeviceArtworkKey.SonyEarbuds ? FeatureKnowledge.Supported : FeatureKnowledge.Unsupported,
                artwork == DeviceArtworkKey.SonyEarbuds ? FeatureKnowledge.Supported : FeatureKnowledge.Unsupported));

    private static HeadphoneModelTemplate Model(
        string id,
        string displayName,
        DeviceFamily family,
        DeviceArtworkKey artwork,
        DeviceBatteryLayout batteryLayout,
        string[] patterns,
        IReadOnlyList<HeadphoneFeatureTemplate> features) =>
        new(id, displayName, family, artwork, batteryLayout, patterns, features);

    /// <summary>
    /// Shared by AirPods 1 to 4: both batteries and wear detection are Supported; noise control,
    /// adaptive audio, conversation awareness and multipoint are Unsupported. Apple controls are
    /// on, but the four noise-related entries still end as NotImplemented because their hardware is
    /// Unsupported.
    /// </summary>
    private static IReadOnlyList<HeadphoneFeatureTemplate> AirPodsBaseFeatures() =>
        KnownFeatures(
            FeatureKnowledge.Supported,
            FeatureKnowledge.Supported,
            FeatureKnowledge.Unsupported,
            FeatureKnowledge.Unsupported,
            FeatureKnowledge.Unsupported,
            FeatureKnowledge.Unsupported,
            FeatureKnowledge.Supported,
            FeatureKnowledge.Unsupported,
            appleControls: true);

    /// <summary>
    /// Reorders its arguments into KnownFeatures' positional order and fixes noise cancellation and
    /// transparency to Supported. With appleControls false, every non-standard feature gets
    /// NotImplemented and no safe tuning, whatever knowledge the arguments carry.
    /// </summary>
    private static IReadOnlyList<HeadphoneFeatureTemplate> VendorAncFeatures(
        FeatureKnowledge adaptiveAudio = FeatureKnowledge.Unsupported,
        FeatureKnowledge conversationAwareness = FeatureKnowledge.Unsupported,
        FeatureKnowledge wearDetection = FeatureKnowledge.Unknown,
        FeatureKnowledge multipoint = FeatureKnowledge.Unknown,
        FeatureKnowledge individualBattery = FeatureKnowledge.Unsupported,
        FeatureKnowledge caseBattery = FeatureKnowledge.Unsupported) =>
        KnownFeatures(
            individualBattery,
            caseBattery,
            FeatureKnowledge.Supported,
            FeatureKnowledge.Supported,
            adaptiveAudio,
            conversationAwareness,
            wearDetection,
            multipoint,
            appleControls: false);

    private static IReadOnlyList<HeadphoneFeatureTemplate> ConservativeAppleBeatsFeatures(DeviceBatteryLayout batteryLayout)
    {
        // Only the battery pair follows the layout: LeftRightCase marks both per-earbud and case
        // battery Supported, and any other layout marks both Unsupported.
        var battery = batteryLayout == DeviceBatteryLayout.LeftRightCase
            ? FeatureKnowledge.Supported
            : FeatureKnowledge.Unsupported;
        // Every other hardware value is Unknown and appleControls is false, so only the four
        // standard features gain a support level.
        return KnownFeatures(
            battery,
            battery,
            FeatureKnowledge.Unknown,
            FeatureKnowledge.Unknown,
            FeatureKnowledge.Unknown,
            FeatureKnowledge.Unknown,
            FeatureKnowledge.Unknown,
            FeatureKnowledge.Unknown,
            appleControls: false);
    }

    /// <summary>
    /// Produces one HeadphoneFeatureTemplate per feature in the fixed dictionary below, each with
    /// hardware knowledge, support level, a safe-tuning flag and a note.
    /// </summary>
    private static IReadOnlyList<HeadphoneFeatureTemplate> KnownFeatures(
        FeatureKnowledge leftRightBattery,
        FeatureKnowledge caseBattery,
        FeatureKnowledge noiseCancellation,
        FeatureKnowledge transparency,
        FeatureKnowledge adaptiveAudio,
        FeatureKnowledge conversationAwareness,
        FeatureKnowledge wearDetection,
        FeatureKnowledge multipoint,
        bool appleControls)
    {
        // Arms are tried in order and the first match wins. The four standard features are always
        // StandardWindows. The battery pair and wear detection depend only on appleControls.
        // Noise-related features also need hardware other than Unsupported, so Unknown still
        // counts. Example: airpods-unknown passes Unknown noise cancellation and gets Available,
        // while airpods-max passes Unsupported adaptive audio and falls to NotImplemented.
        // Multipoint has no arm of its own and is always NotImplemented.
        EvnoTixSupportLevel SupportLevel(HeadphoneFeature feature, FeatureKnowledge hardware) => feature switch
        {
            HeadphoneFeature.StandardAudio or HeadphoneFeature.MediaControls or HeadphoneFeature.Microphone or HeadphoneFeature.Battery =>
                EvnoTixSupportLevel.StandardWindows,
            HeadphoneFeature.LeftRightBattery or HeadphoneFeature.CaseBattery when appleControls =>
                EvnoTixSupportLevel.Available,
            (HeadphoneFeature.NoiseCancellation or HeadphoneFeature.Transparency or HeadphoneFeature.AdaptiveAudio or HeadphoneFeature.ConversationAwareness)
                when appleControls && hardware != FeatureKnowledge.Unsupported =>
                EvnoTixSupportLevel.Available,
            HeadphoneFeature.WearDetection when appleControls => EvnoTixSupportLevel.Available,
            _ => EvnoTixSupportLevel.NotImplemented
        };

        // The or-chain belongs to the is pattern, so the && covers the whole set: tuning needs an
        // Available level and one of these five features. Battery entries can be Available yet
        // never tunable.
        static bool SupportsSafeTuning(HeadphoneFeature feature, EvnoTixSupportLevel control) =>
            control == EvnoTixSupportLevel.Available
            && feature is HeadphoneFeature.NoiseCancellation or HeadphoneFeature.Transparency or HeadphoneFeature.AdaptiveAudio
                or HeadphoneFeature.ConversationAwareness or HeadphoneFeature.WearDetection;

        // The four standard entries are Supported regardless of the arguments.
        return new Dictionary<HeadphoneFeature, FeatureKnowledge>
        {
            [HeadphoneFeature.StandardAudio] = FeatureKnowledge.Supported,
            [HeadphoneFeature.MediaControls] = FeatureKnowledge.Supported,
            [HeadphoneFeature.Microphone] = FeatureKnowledge.Supported,
            [HeadphoneFeature.Battery] = FeatureKnowledge.Supported,
            [HeadphoneFeature.LeftRightBattery] = leftRightBattery,
            [HeadphoneFeature.CaseBattery] = caseBattery,
            [HeadphoneFeature.NoiseCancellation] = noiseCancellation,
            [HeadphoneFeature.Transparency] = transparency,
            [HeadphoneFeature.AdaptiveAudio] = adaptiveAudio,
            [HeadphoneFeature.ConversationAwareness] = conversationAwareness,
            [HeadphoneFeature.WearDetection] = wearDetection,
            [HeadphoneFeature.Multipoint] = multipoint
        }.Select(pair =>
        {
            // The level is computed first and then fed to SupportsSafeTuning, so the flag can
            // never contradict the level.
            var support = SupportLevel(pair.Key, pair.Value);
            return new HeadphoneFeatureTemplate(pair.Key, pair.Value, support, SupportsSafeTuning(pair.Key, support), FeatureNote(pair.Key));
        }).ToArray();
    }

    /// <summary>
    /// Unlike KnownFeatures, this walks every HeadphoneFeature value in the enum rather than a
    /// fixed dictionary. Safe tuning is always false here.
    /// </summary>
    private static IReadOnlyList<HeadphoneFeatureTemplate> GenericFeatures(FeatureKnowledge standardAudio) =>
        Enum.GetValues<HeadphoneFeature>().Select(feature =>
        {
            // Only StandardAudio takes the argument; every other feature stays Unknown.
            var hardware = feature == HeadphoneFeature.StandardAudio ? standardAudio : FeatureKnowledge.Unknown;
            // Same standard-feature rule as KnownFeatures; everything else is NotImplemented.
            var support = feature is HeadphoneFeature.StandardAudio or HeadphoneFeature.MediaControls or HeadphoneFeature.Microphone or HeadphoneFeature.Battery
                ? EvnoTixSupportLevel.StandardWindows
                : EvnoTixSupportLevel.NotImplemented;
            return new HeadphoneFeatureTemplate(feature, hardware, support, false, FeatureNote(feature));
        }).ToArray();

    /// <summary>
    /// Fixed user-facing description per feature; any value without an arm gets empty text.
    /// </summary>
    private static string FeatureNote(HeadphoneFeature feature) => feature switch
    {
        HeadphoneFeature.StandardAudio => "Playback through the selected Windows audio device.",
        HeadphoneFeature.MediaControls => "Play, pause, and track controls.",
        HeadphoneFeature.Microphone => "Voice input when Windows exposes a microphone profile.",
        HeadphoneFeature.Battery => "Battery level when the device reports it to Windows or EvnoTix.",
        HeadphoneFeature.LeftRightBattery => "Separate battery levels for each earbud.",
        HeadphoneFeature.CaseBattery => "Charging case battery level.",
        HeadphoneFeature.NoiseCancellation => "Reduces outside noise.",
        HeadphoneFeature.Transparency => "Lets surrounding sound through.",
        HeadphoneFeature.AdaptiveAudio => "Automatically adjusts noise control to the environment.",
        HeadphoneFeature.ConversationAwareness => "Lowers audio when a conversation is detected.",
        HeadphoneFeature.WearDetection => "Detects when the headphones are being worn.",
        HeadphoneFeature.Multipoint => "Maintains connections to more than one source device.",
        _ => ""
    };
}
