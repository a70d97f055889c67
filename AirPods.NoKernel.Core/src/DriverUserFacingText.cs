/*
 * Turns bridge status codes, error kinds and readiness data into short user-facing wording. Clean
 * rewrites free-form diagnostic text. ErrorKind maps known error codes and hands unknown ones to
 * Clean. Readiness and BridgeHeadline each pick one status line from the starting and connection
 * flags plus the readiness result. Both rely on IsSetupBlocked to tell "needs setup" from "still
 * warming up".
 */
namespace AirPods.NoKernel.Core;

/// <summary>
/// One place for bridge/controller wording shown in Status, Visual Lab, and diagnostics headlines.
/// </summary>
public static class DriverUserFacingText
{
    public const string CheckingDriver = "Checking AirPods controls...";
    public const string StartingDriverBridge = "Preparing AirPods controls...";
    public const string WarmingUpAirPods = "Getting AirPods controls ready...";
    public const string FallbackModeActive = "NoKernel fallback active";

    /// <summary>
    /// Returns "" for null or whitespace input.
    /// </summary>
    public static string Clean(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "";

        var trimmed = value.Trim();
        // The exact match is case-sensitive and runs against the whole trimmed text. Text that
        // only contains a code, or uses different casing, falls through to the replacements below.
        var exact = trimmed switch
        {
            "driver_command_not_implemented" => "Not supported by current AirPods controls",
            "field_not_exposed_by_driver" => "Not available from current AirPods controls",
            "case_not_exposed_by_driver" => "Case state uses BLE fallback",
            "capability_unavailable" => "Feature unavailable",
            "no_ready_aap_interface" => "AirPods controls are not ready yet",
            "UnsupportedByDevice" => "Unsupported by this AirPods model",
            "aapSessionReady=false" => "AirPods controls are getting ready",
            "reinstall driver only if no interfaces found" => "Setup needs repair. Reinstall the advanced controls",
            "restart DriverBridge" => "Restart AirPods controls",
            "STATUS_DEVICE_NOT_CONNECTED" => "AirPods are not connected to this PC as audio output",
            "STATUS_NOT_SUPPORTED" => "Not supported by current AirPods controls",
            "bridge_status_stale" => "AirPods controls stopped",
            "bridge_status_unreadable" => "AirPods controls unavailable",
            _ => ""
        };

        if (!string.IsNullOrWhiteSpace(exact))
        {
            return exact;
        }

        // Replacements run in sequence and ignore case. For example, "IOCTL failed:
        // STATUS_NOT_SUPPORTED" becomes "driver command failed: Not supported by current AirPods
        // controls". "AAP session" must be replaced before the bare "AAP", or it would turn into
        // "AirPods controls session". The code tokens that contain "aap" are replaced earlier for
        // the same reason.
        return trimmed
            .Replace("driver_command_not_implemented", "Not supported by current AirPods controls", StringComparison.OrdinalIgnoreCase)
            .Replace("field_not_exposed_by_driver", "Not available from current AirPods controls", StringComparison.OrdinalIgnoreCase)
            .Replace("case_not_exposed_by_driver", "Case state uses BLE fallback", StringComparison.OrdinalIgnoreCase)
            .Replace("capability_unavailable", "Feature unavailable", StringComparison.OrdinalIgnoreCase)
            .Replace("no_ready_aap_interface", "AirPods controls are not ready yet", StringComparison.OrdinalIgnoreCase)
            .Replace("reinstall driver only if no interfaces found", "Setup needs repair. Reinstall the advanced controls", StringComparison.OrdinalIgnoreCase)
            .Replace("restart DriverBridge", "Restart AirPods controls", StringComparison.OrdinalIgnoreCase)
            .Replace("UnsupportedByDevice", "Unsupported by this AirPods model", StringComparison.OrdinalIgnoreCase)
            .Replace("aapSessionReady=false", "AirPods controls are getting ready", StringComparison.OrdinalIgnoreCase)
            .Replace("STATUS_DEVICE_NOT_CONNECTED", "AirPods are not connected to this PC as audio output", StringComparison.OrdinalIgnoreCase)
            .Replace("STATUS_NOT_SUPPORTED", "Not supported by current AirPods controls", StringComparison.OrdinalIgnoreCase)
            .Replace("bridge_status_stale", "AirPods controls stopped", StringComparison.OrdinalIgnoreCase)
            .Replace("bridge_status_unreadable", "AirPods controls unavailable", StringComparison.OrdinalIgnoreCase)
            .Replace("AAP session", "AirPods controls", StringComparison.OrdinalIgnoreCase)
            .Replace("AAP", "AirPods controls", StringComparison.OrdinalIgnoreCase)
            .Replace("IOCTL", "driver command", StringComparison.OrdinalIgnoreCase)
            .Replace("TransferStatus", "driver status", StringComparison.OrdinalIgnoreCase)
            .Replace("PnP", "device", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Codes match case-sensitively. Some codes differ from Clean's tokens: device_unsupported and
    /// aap_session_not_ready here correspond to UnsupportedByDevice and aapSessionReady=false
    /// there. Any unlisted code goes through Clean, so raw tokens inside it are still rewritten.
    /// </summary>
    public static string ErrorKind(string? errorKind)
    {
        return errorKind switch
        {
            "driver_command_not_implemented" => "Not supported by current AirPods controls",
            "field_not_exposed_by_driver" => "Not available from current AirPods controls",
            "case_not_exposed_by_driver" => "Case state uses BLE fallback",
            "capability_unavailable" => "Feature unavailable",
            "device_unsupported" => "Unsupported by this AirPods model",
            "aap_session_not_ready" => "AirPods controls are getting ready",
            "no_ready_aap_interface" => "AirPods controls are not ready yet",
            "bridge_not_installed" => FallbackModeActive,
            "bridge_not_running" => "AirPods controls stopped",
            "bridge_unavailable" => "AirPods controls unavailable",
            "bridge_not_responding" => "AirPods controls did not respond",
            "timeout" => "AirPods controls did not respond",
            "incompatible_version" => "Setup needs repair",
            "" or null => "",
            _ => Clean(errorKind)
        };
    }

    /// <summary>
    /// Checks run in a fixed order: starting wins over everything, then a missing connection, then
    /// absent readiness data, then a blocked setup. Only after all of these does AapSessionReady
    /// choose between "Ready" and "Getting ready".
    /// </summary>
    public static string Readiness(
        BridgeAapReadinessResult? readiness,
        bool starting,
        bool connected)
    {
        if (starting)
        {
            return "AirPods controls: Getting ready";
        }

        if (!connected)
        {
            return "AirPods controls: Not ready";
        }

        if (readiness is null)
        {
            return "AirPods controls: Checking";
        }

        if (IsSetupBlocked(readiness))
        {
            return "AirPods controls: Setup needed";
        }

        return readiness.AapSessionReady
            ? "AirPods controls: Ready"
            : "AirPods controls: Getting ready";
    }

    public static string BridgeHeadline(
        DriverBridgeStatus status,
        bool starting,
        BridgeAapReadinessResult? readiness)
    {
        // Starting overrides the connection state entirely.
        if (starting)
        {
            return "Preparing AirPods controls";
        }

        // InstalledNotRunning shows "stopped" only when BridgeInstalled is set; otherwise it reads
        // as fallback. A Connected state with null readiness is not setup-blocked, so it shows
        // "getting ready". Unlisted states fall back to "Fallback mode".
        return status.ConnectionState switch
        {
            DriverBridgeConnectionState.NotInstalled => "Fallback mode",
            DriverBridgeConnectionState.InstalledNotRunning =>
                status.BridgeInstalled ? "AirPods controls stopped" : "Fallback mode",
            DriverBridgeConnectionState.IncompatibleVersion => "Setup needs repair",
            DriverBridgeConnectionState.DeviceUnsupported => "Setup needs repair",
            DriverBridgeConnectionState.Connected =>
                readiness?.AapSessionReady == true
                    ? "AirPods controls ready"
                    : IsSetupBlocked(readiness)
                        ? "Setup needs repair"
                        : "AirPods controls getting ready",
            _ => "Fallback mode"
        };
    }

    /// <summary>
    /// Setup counts as blocked only when all three hold: the session is not ready, zero interfaces
    /// are ready, and the recommended action matches one of the two strings exactly and
    /// case-sensitively. For example, the same readiness with one ready interface, or with null
    /// readiness, is not blocked.
    /// </summary>
    public static bool IsSetupBlocked(BridgeAapReadinessResult? readiness)
    {
        return readiness is { AapSessionReady: false, ReadyInterfaceCount: 0 } &&
               readiness.RecommendedAction is "reinstall driver only if no interfaces found" or "restart DriverBridge";
    }

    /// <summary>
    /// Null and unrecognised sources both show as "Unavailable".
    /// </summary>
    public static string CapabilitySource(string? source)
    {
        return source switch
        {
            "driver" => "Advanced controls",
            "ble_estimated" => "BLE estimate",
            "ble_case_candidate" => "BLE fallback",
            "smart_pause_beta" => "Beta fallback",
            "windows_effects_readonly" => "Windows fallback",
            _ => "Unavailable"
        };
    }
}
