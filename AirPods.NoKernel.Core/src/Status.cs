/*
 * Defines immutable status records whose JSON keys are fixed by a JsonPropertyName on each
 * positional property, so System.Text.Json uses the camelCase names shown whatever naming policy
 * is set. As positional records they compare by value; the app state record nests battery, media
 * and audio snapshots, and every record carries an UpdatedAt timestamp.
 */
using System.Text.Json.Serialization;

namespace AirPods.NoKernel.Core;

/// <summary>
/// Size, Position and Theme are plain strings with no validation here, and DurationSeconds is an
/// int, so zero or negative values pass through unchanged.
/// </summary>
public sealed record PopupStatusSnapshot(
    [property: JsonPropertyName("enabled")] bool Enabled,
    [property: JsonPropertyName("size")] string Size,
    [property: JsonPropertyName("position")] string Position,
    [property: JsonPropertyName("theme")] string Theme,
    [property: JsonPropertyName("durationSeconds")] int DurationSeconds,
    [property: JsonPropertyName("manualDismiss")] bool ManualDismiss,
    [property: JsonPropertyName("updatedAt")] DateTimeOffset UpdatedAt);

/// <summary>
/// Record equality compares the Features array by reference, so two snapshots with
/// element-for-element equal feature lists still compare unequal.
/// </summary>
public sealed record LabsStatusSnapshot(
    [property: JsonPropertyName("enabled")] bool Enabled,
    [property: JsonPropertyName("features")] FeatureAvailability[] Features,
    [property: JsonPropertyName("updatedAt")] DateTimeOffset UpdatedAt);

/// <summary>
/// AirPods 专用 app 状态。
/// </summary>
public sealed record NoKernelAppState(
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("selectedDeviceId")] string? SelectedDeviceId,
    [property: JsonPropertyName("selectedDeviceName")] string? SelectedDeviceName,
    [property: JsonPropertyName("battery")] BatterySnapshot Battery,
    [property: JsonPropertyName("media")] MediaSnapshot Media,
    [property: JsonPropertyName("audio")] AudioEndpointSnapshot Audio,
    [property: JsonPropertyName("nearbyState")] string NearbyState,
    [property: JsonPropertyName("updatedAt")] DateTimeOffset UpdatedAt);

/// <summary>
/// Nothing here checks that ExpiresAt follows StartedAt or that Enabled agrees with that window.
/// </summary>
public sealed record AirPodsReleaseLockout(
    [property: JsonPropertyName("enabled")] bool Enabled,
    [property: JsonPropertyName("startedAt")] DateTimeOffset StartedAt,
    [property: JsonPropertyName("expiresAt")] DateTimeOffset ExpiresAt,
    [property: JsonPropertyName("reason")] string Reason,
    [property: JsonPropertyName("selectedDeviceId")] string? SelectedDeviceId,
    [property: JsonPropertyName("suppressAutoReconnect")] bool SuppressAutoReconnect,
    [property: JsonPropertyName("suppressTakeover")] bool SuppressTakeover,
    [property: JsonPropertyName("suppressAutoPlay")] bool SuppressAutoPlay,
    [property: JsonPropertyName("suppressSmartPauseResume")] bool SuppressSmartPauseResume);
