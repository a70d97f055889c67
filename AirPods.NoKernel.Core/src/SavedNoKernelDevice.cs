/*
 * Holds a device's stored settings and last-known state as an immutable record. Normalize returns
 * a cleaned copy by chaining with-expressions: it trims text, lower-cases the enumerated string
 * settings and resets unrecognised ones to defaults, clamps the battery threshold, and resolves
 * the model template through HeadphoneModelCatalog.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AirPods.NoKernel.Core;

public sealed record SavedNoKernelDevice(
    string Id = "",
    string Name = "",
    bool IsFavorite = false,
    bool PopupEnabled = true,
    string DetectionSensitivity = "balanced",
    int LowBatteryThreshold = 20,
    string ReconnectBehavior = "assistant",
    string CustomImagePath = "",
    DateTimeOffset? LastSeenUtc = null,
    string Model = "",
    DateTimeOffset? LastConnectedUtc = null,
    string WindowsEndpointHint = "",
    string BluetoothNameHint = "",
    string BleIdentityHint = "",
    bool IsDefault = false,
    string LastRequestedNoiseMode = "",
    string LastConfirmedNoiseMode = "",
    DateTimeOffset? LastNoiseCommandUtc = null,
    string LastNoiseCommandResult = "",
    int? LastBatteryLeftPercent = null,
    int? LastBatteryRightPercent = null,
    int? LastBatteryCasePercent = null,
    DateTimeOffset? LastBatteryUtc = null,
    DateTimeOffset? LastBatteryLeftUtc = null,
    DateTimeOffset? LastBatteryRightUtc = null,
    DateTimeOffset? LastBatteryCaseUtc = null,
    string ModelTemplateId = "")
{
    /// <summary>
    /// This is outside the positional parameters, so it is set with an object initializer; the
    /// with-expressions in Normalize carry it over unchanged.
    /// </summary>
    public bool ManuallyDisconnected { get; init; }

    public SavedNoKernelDevice Normalize()
    {
        var normalized = this with { Id = Id.Trim(), Name = Name.Trim() };
        // Matching is on the trimmed, lower-cased text, so " Far " becomes "far", while an unknown
        // value such as "near" becomes "balanced".
        normalized = normalized with
        {
            DetectionSensitivity = DetectionSensitivity.Trim().ToLowerInvariant() is "close" or "balanced" or "far" or "custom"
                ? DetectionSensitivity.Trim().ToLowerInvariant()
                : "balanced"
        };
        // For example, 0 becomes 1 and 95 becomes 80.
        normalized = normalized with { LowBatteryThreshold = Math.Clamp(LowBatteryThreshold, 1, 80) };
        normalized = normalized with
        {
            ReconnectBehavior = ReconnectBehavior.Trim().ToLowerInvariant() is "manual" or "assistant" or "auto_open_settings"
                ? ReconnectBehavior.Trim().ToLowerInvariant()
                : "assistant"
        };
        // A template id the catalog cannot resolve becomes empty. A non-empty BLE hint that does
        // not start with "device-" goes through PrivacySanitizer.StableIdentifier; any other hint
        // is only trimmed.
        normalized = normalized with
        {
            CustomImagePath = CustomImagePath.Trim(),
            Model = Model.Trim(),
            ModelTemplateId = HeadphoneModelCatalog.ResolveTemplateId(ModelTemplateId)?.Id ?? "",
            BleIdentityHint = BleIdentityHint.Trim() is { Length: > 0 } identity && !identity.StartsWith("device-", StringComparison.Ordinal)
                ? PrivacySanitizer.StableIdentifier(identity)
                : BleIdentityHint.Trim()
        };
        return normalized;
    }
}
