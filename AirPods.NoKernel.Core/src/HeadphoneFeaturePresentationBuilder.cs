/*
 * Turns a DeviceProfile into a fixed, ordered list of display rows for headphone features. The
 * public Build looks up each feature's template through profile.Feature. The private Build picks a
 * presentation kind, status and subtitle from hardware knowledge first and then the EvnoTix
 * support level. Presentation adds the label from Label. Rows follow the Order array, not the
 * profile.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AirPods.NoKernel.Core;

/// <summary>
/// One display row. Kind drives the category, while Status and Subtitle are fixed texts chosen by
/// Build.
/// </summary>
public sealed record HeadphoneFeaturePresentation(
    HeadphoneFeature Feature,
    string Label,
    HeadphoneFeaturePresentationKind Kind,
    string Status,
    string Subtitle);

public static class HeadphoneFeaturePresentationBuilder
{
    /// <summary>
    /// Sets both which features appear and their order: twelve entries, so Build always returns
    /// twelve rows. A feature missing here never shows, even if the profile describes it.
    /// </summary>
    private static readonly HeadphoneFeature[] Order =
    [
        HeadphoneFeature.StandardAudio,
        HeadphoneFeature.MediaControls,
        HeadphoneFeature.Microphone,
        HeadphoneFeature.Battery,
        HeadphoneFeature.LeftRightBattery,
        HeadphoneFeature.CaseBattery,
        HeadphoneFeature.NoiseCancellation,
        HeadphoneFeature.Transparency,
        HeadphoneFeature.AdaptiveAudio,
        HeadphoneFeature.ConversationAwareness,
        HeadphoneFeature.WearDetection,
        HeadphoneFeature.Multipoint
    ];

    public static IReadOnlyList<HeadphoneFeaturePresentation> Build(DeviceProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // ToArray materializes the query, so each call returns a new array instead of a lazy
        // sequence that would call profile.Feature again on every enumeration.
        return Order.Select(feature => Build(profile.Feature(feature))).ToArray();
    }

    private static HeadphoneFeaturePresentation Build(HeadphoneFeatureTemplate feature)
    {
        // Hardware knowledge is checked before the EvnoTix level, so an unsupported or unknown
        // feature never shows as available.
        if (feature.HardwareSupport == FeatureKnowledge.Unsupported)
        {
            // Only this branch shows the template's own Note, so an unsupported feature can
            // explain why.
            return Presentation(feature, HeadphoneFeaturePresentationKind.NotAvailable, "Not available", feature.Note);
        }

        if (feature.HardwareSupport == FeatureKnowledge.Unknown)
        {
            return Presentation(feature, HeadphoneFeaturePresentationKind.Unknown, "Unknown for this model", "Exact model information is required.");
        }

        if (feature.EvnoTixSupport == EvnoTixSupportLevel.Implemented)
        {
            return Presentation(feature, HeadphoneFeaturePresentationKind.Available, "Available", "Controlled through Windows.");
        }

        // Both levels give kind Available and differ only in status text. For example,
        // MachineReportedExperimental with RequiresBridge true gives "Available" with "Requires
        // EvnoTix Bridge."
        if (feature.EvnoTixSupport is EvnoTixSupportLevel.MachineReportedExperimental or EvnoTixSupportLevel.Experimental)
        {
            return Presentation(
                feature,
                HeadphoneFeaturePresentationKind.Available,
                feature.EvnoTixSupport == EvnoTixSupportLevel.Experimental ? "Experimental" : "Available",
                feature.RequiresBridge ? "Requires EvnoTix Bridge." : "Available in EvnoTix.");
        }

        // Reached for any remaining EvnoTix level, meaning the headphones have the feature but
        // EvnoTix cannot control it.
        return Presentation(feature, HeadphoneFeaturePresentationKind.SupportedByHeadphones, "Supported by headphones", "EvnoTix control is not available yet.");
    }

    private static HeadphoneFeaturePresentation Presentation(
        HeadphoneFeatureTemplate feature,
        HeadphoneFeaturePresentationKind kind,
        string status,
        string subtitle)
    {
        return new HeadphoneFeaturePresentation(
            feature.Feature,
            Label(feature.Feature),
            kind,
            status,
            subtitle);
    }

    private static string Label(HeadphoneFeature feature)
    {
        // Enum values without a case fall back to their enum name, so a new feature still gets a
        // label.
        return feature switch
        {
            HeadphoneFeature.StandardAudio => "Audio playback",
            HeadphoneFeature.MediaControls => "Media controls",
            HeadphoneFeature.Microphone => "Microphone",
            HeadphoneFeature.Battery => "Battery level",
            HeadphoneFeature.LeftRightBattery => "Individual earbud battery",
            HeadphoneFeature.CaseBattery => "Case battery",
            HeadphoneFeature.NoiseCancellation => "Noise cancellation",
            HeadphoneFeature.Transparency => "Transparency mode",
            HeadphoneFeature.AdaptiveAudio => "Adaptive sound",
            HeadphoneFeature.ConversationAwareness => "Conversation awareness",
            HeadphoneFeature.WearDetection => "Wear detection",
            HeadphoneFeature.Multipoint => "Multipoint connection",
            _ => feature.ToString()
        };
    }
}
