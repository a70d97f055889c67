/*
 * Bundles a detected device's display name, model template, artwork and output-name hints, and
 * answers capability questions by delegating to the template's per-feature entries. Hardware
 * support and EvnoTix control are kept as separate answers. Control requires Supported hardware
 * plus one of three EvnoTix levels. Unknown is the fallback profile, with the catalog's unknown
 * template, generic headphone artwork and no hints.
 */
namespace AirPods.NoKernel.Core;

public sealed record DeviceProfile(
    string DisplayModelName,
    HeadphoneModelTemplate ModelTemplate,
    DeviceArtworkKey ArtworkKey,
    string[] PreferredOutputNameHints) {
    public static readonly DeviceProfile Unknown = new("Headphones", HeadphoneModelCatalog.Unknown,
        DeviceArtworkKey.GenericHeadphones, []);

    public DeviceFamily Family => ModelTemplate.Family;
    public DeviceBatteryLayout BatteryLayout => ModelTemplate.BatteryLayout;
    public bool SupportsCaseBattery => SupportsHardware(HeadphoneFeature.CaseBattery);
    public bool SupportsLeftRightBattery => SupportsHardware(HeadphoneFeature.LeftRightBattery);
    public bool SupportsNoiseControl => SupportsHardware(HeadphoneFeature.NoiseCancellation);
    public bool SupportsTransparency => SupportsHardware(HeadphoneFeature.Transparency);
    public bool SupportsAdaptive => SupportsHardware(HeadphoneFeature.AdaptiveAudio);
    public bool SupportsConversationAwareness =>
        SupportsHardware(HeadphoneFeature.ConversationAwareness);

    // These are different facts. A model can physically have ANC while EvnoTix control
    // is unsupported. No caller should infer one from the other.
    public bool SupportsEvnoTixNoiseControl =>
        SupportsEvnoTixControl(HeadphoneFeature.NoiseCancellation);
    /// <summary>
    /// True only when noise cancellation both needs a bridge and is controllable, so a bridge flag
    /// on a feature that cannot be controlled never demands the driver.
    /// </summary>
    public bool RequiresAdvancedDriverForNoise =>
        Feature(HeadphoneFeature.NoiseCancellation).RequiresBridge && SupportsEvnoTixNoiseControl;

    public HeadphoneFeatureTemplate Feature(HeadphoneFeature feature) => ModelTemplate.Feature(feature);
    public FeatureKnowledge HardwareSupport(HeadphoneFeature feature) => Feature(feature).HardwareSupport;
    public bool SupportsHardware(HeadphoneFeature feature) =>
        HardwareSupport(feature) == FeatureKnowledge.Supported;
    /// <summary>
    /// Hardware support must be Supported; a EvnoTix level alone is not enough.
    /// </summary>
    public bool SupportsEvnoTixControl(HeadphoneFeature feature) =>
        Feature(feature).HardwareSupport == FeatureKnowledge.Supported &&
        Feature(feature).EvnoTixSupport is EvnoTixSupportLevel.Read or EvnoTixSupportLevel.Controlled
            or EvnoTixSupportLevel.CurrentOnly;

    /// <summary>
    /// Off has no feature of its own and follows noise-cancellation control, so a model with
    /// controllable transparency but not noise cancellation cannot select Off. Unlisted modes give
    /// false.
    /// </summary>
    public bool SupportsNoiseMode(BridgeNoiseMode mode) => mode switch {
        BridgeNoiseMode.Off => SupportsEvnoTixNoiseControl,
        BridgeNoiseMode.NoiseCancellation => SupportsEvnoTixControl(HeadphoneFeature.NoiseCancellation),
        BridgeNoiseMode.Transparency => SupportsEvnoTixControl(HeadphoneFeature.Transparency),
        BridgeNoiseMode.Adaptive => SupportsEvnoTixControl(HeadphoneFeature.AdaptiveAudio),
        _ => false
    };
}
