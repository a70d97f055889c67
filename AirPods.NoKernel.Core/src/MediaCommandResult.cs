/*
 * Immutable outcome of one media command: success flag, status, sanitized error and timestamp.
 */
namespace AirPods.NoKernel.Core;

public sealed record MediaCommandResult(
    bool Success,
    string Command,
    string Status,
    string ErrorKind,
    string ErrorMessageSanitized,
    string SessionAppNamePrivacySafe,
    DateTimeOffset Timestamp);
