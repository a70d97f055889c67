/*
 * Holds the short status strings shown for the advanced driver and picks one from an
 * elevated-setup reason or an auto-startup phase.
 */
namespace AirPods.NoKernel.Core;

/// <summary>Simple user-facing text for advanced driver states.</summary>
public static class AdvancedDriverUserStates
{
    public const string Checking = "Checking AirPods controls…";
    public const string SetupRequired = "Setup needs repair";
    public const string StartingBridge = "Preparing AirPods controls…";
    public const string SwitchingOutput = "Switching AirPods output…";
    public const string WarmingUp = "Getting AirPods controls ready…";
    public const string Ready = "Advanced driver ready";
    public const string Fallback = "Driver unavailable, using NoKernel mode";
    public const string RebootRequired = "Reboot required";

    /// <summary>
    /// Only RebootRequired and None get their own text; every other reason, TestModeOff included,
    /// shows the generic setup text, and ReasonDetail supplies the specifics.
    /// </summary>
    public static string ForElevatedReason(AdvancedDriverElevatedReason reason)
    {
        return reason switch
        {
            AdvancedDriverElevatedReason.RebootRequired => RebootRequired,
            AdvancedDriverElevatedReason.None => Ready,
            _ => SetupRequired
        };
    }

    /// <summary>
    /// None maps to an empty string, as does any reason not listed here.
    /// </summary>
    public static string ReasonDetail(AdvancedDriverElevatedReason reason)
    {
        return reason switch
        {
            AdvancedDriverElevatedReason.TestModeOff => "Test Mode is off",
            AdvancedDriverElevatedReason.DriverNotInstalled => "Driver not installed",
            AdvancedDriverElevatedReason.CertificateNotTrusted => "Certificate not trusted",
            AdvancedDriverElevatedReason.RebootRequired => RebootRequired,
            _ => ""
        };
    }

    /// <summary>
    /// A passed readiness check wins over any phase. Otherwise fallbackUsed matters only for
    /// Inactive and unlisted phases, turning Checking into Fallback: phase Inactive with
    /// fallbackUsed true gives the NoKernel fallback text.
    /// </summary>
    public static string ForPhase(DriverBridgeAutoPhase phase, bool readinessPassed, bool fallbackUsed)
    {
        if (readinessPassed)
            return Ready;

        return phase switch
        {
            DriverBridgeAutoPhase.DriverBridgeStarting => StartingBridge,
            DriverBridgeAutoPhase.SwitchingToAirPodsStereo => SwitchingOutput,
            DriverBridgeAutoPhase.AirPodsOutputNotActive => SwitchingOutput,
            DriverBridgeAutoPhase.WarmingUpAapSession => WarmingUp,
            DriverBridgeAutoPhase.AapSessionReady => Ready,
            DriverBridgeAutoPhase.DriverPackageNotInstalled => SetupRequired,
            DriverBridgeAutoPhase.DriverUnavailable => Fallback,
            DriverBridgeAutoPhase.FallbackActive => Fallback,
            DriverBridgeAutoPhase.Inactive => fallbackUsed ? Fallback : Checking,
            _ => fallbackUsed ? Fallback : Checking
        };
    }
}
