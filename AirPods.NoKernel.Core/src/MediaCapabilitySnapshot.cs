/*
 * Immutable record reporting whether media control is available, the session and playback state,
 * the supported commands, the last error, the privacy-filtered app and title, and smart-pause
 * readiness.
 */
namespace AirPods.NoKernel.Core;

public sealed record MediaCapabilitySnapshot(
    bool IsAvailable,
    string AvailabilityStatus,
    bool ActiveSessionPresent,
    string PlaybackStatus,
    string[] SupportedCommands,
    string LastErrorKind,
    string LastErrorMessageSanitized,
    string PrivacySafeAppName,
    string PrivacySafeTitle,
    DateTimeOffset? LastSuccessfulMediaCommandUtc,
    DateTimeOffset Timestamp,
    bool PrivacyMode,
    bool LogMediaTitles,
    string SmartPauseReadiness,
    string SmartPauseReadinessReason,
    [property: System.Text.Json.Serialization.JsonIgnore] string RuntimeSessionToken = "")
{
    /// <summary>
    /// A null commands argument becomes an empty array, so callers can enumerate it without a null
    /// check.
    /// </summary>
    public string[] SupportedCommands { get; init; } = SupportedCommands ?? Array.Empty<string>();
}
