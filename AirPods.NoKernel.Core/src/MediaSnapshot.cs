/*
 * Immutable playback status, app, title and error reason, stamped with their update time.
 */
namespace AirPods.NoKernel.Core;

public sealed record MediaSnapshot(
    string PlaybackStatus,
    string App,
    string Title,
    string ErrorReason,
    DateTimeOffset UpdatedAt);
