namespace AirPods.NoKernel.Core;

/// <summary>
/// Describes one feature's hardware and EvnoTix support for a model.
/// </summary>
public sealed record HeadphoneFeatureTemplate(
    HeadphoneFeature Feature,
    FeatureKnowledge HardwareSupport,
    EvnoTixSupportLevel EvnoTixSupport,
    bool RequiresBridge,
    string Note);
