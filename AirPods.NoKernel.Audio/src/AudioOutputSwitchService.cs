/*
 * Changes the Windows default audio output or input endpoint and confirms the change by re-reading
 * the endpoint report. Each public operation resolves a fresh identity report with privacy mode
 * forced off, picks a target endpoint, and hands it to SwitchCoreAsync. SwitchCoreAsync calls the
 * switcher, then polls the report up to eight times, 250 ms apart, until the target shows up as
 * the active default. Every result, success or failure, passes through FinishAsync, which appends
 * it to a JSONL history and, when the diagnostics policy allows, overwrites a small status JSON
 * file. The listing methods use the same report to build sorted lists with privacy-safe names.
 */
using System.Text.Json;
using AirPods.NoKernel.Core;

namespace AirPods.NoKernel.Audio;

/// <summary>
/// Keeps no per-switch state in its fields, so every call works from a newly resolved endpoint
/// report rather than cached data.
/// </summary>
public sealed class AudioOutputSwitchService
{
    /// <summary>
    /// Together with VerificationAttempts this caps the wait at about 8 × 250 ms = 2 s, plus
    /// resolver time, before a backend-reported success is treated as unverified.
    /// </summary>
    private static readonly TimeSpan VerificationDelay = TimeSpan.FromMilliseconds(250);
    private const int VerificationAttempts = 8;
    private readonly IAudioDeviceIdentityResolver _resolver;
    private readonly IDefaultAudioOutputSwitcher _switcher;
    /// <summary>
    /// Injectable wait used between verification polls, so the polling loop can run without real
    /// delays.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly JsonlLog _history;
    /// <summary>
    /// The status file is overwritten by each FinishAsync call, so it only ever holds the most
    /// recent result.
    /// </summary>
    private readonly string _statusPath;

    /// <summary>
    /// Every dependency is optional, and a null argument selects the production default.
    /// </summary>
    public AudioOutputSwitchService(
        IAudioDeviceIdentityResolver? resolver = null,
        IDefaultAudioOutputSwitcher? switcher = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        string? statusPath = null,
        string? historyPath = null)
    {
        _resolver = resolver ?? new AudioDeviceIdentityResolver();
        _switcher = switcher ?? new PolicyConfigDefaultAudioOutputSwitcher();
        // Task.Delay's (TimeSpan, CancellationToken) overload matches the delegate type, so
        // cancellation also interrupts the verification wait.
        _delay = delay ?? Task.Delay;
        _statusPath = statusPath ?? NoKernelLogPaths.AudioOutputSwitchStatus;
        _history = new JsonlLog(historyPath ?? NoKernelLogPaths.AudioOutputSwitchHistory);
    }

    /// <summary>
    /// Keeps active render endpoints, plus inactive ones that are strong AirPods matches for the
    /// selected device and not Hands-Free. The selected device's stereo endpoint therefore stays
    /// listed even when it is not active.
    /// </summary>
    public async Task<AudioOutputEndpoint[]> ListOutputsAsync(
        NoKernelSettings settings,
        CancellationToken cancellationToken = default)
    {
        var raw = await ResolveRawAsync(settings, cancellationToken).ConfigureAwait(false);
        // Sort keys in order: current default first, then selected-device matches, then Active
        // state, then confidence (High 3, Medium 2, Low 1, other 0), then name ignoring case. For
        // example, an active non-default "Speakers" with High confidence sorts after a default
        // endpoint of any confidence.
        var endpoints = raw.RenderEndpoints
            .Where(endpoint => endpoint.State == EndpointState.Active
                || (endpoint.IsSelectedDeviceMatch
                    && AudioDeviceIdentityResolver.IsStrongAirPodsMatch(endpoint)
                    && !AudioDeviceIdentityResolver.IsHandsFreeEndpoint(endpoint)))
            .OrderByDescending(endpoint => endpoint.IsDefault)
            .ThenByDescending(endpoint => endpoint.IsSelectedDeviceMatch)
            .ThenByDescending(endpoint => endpoint.State == EndpointState.Active)
            .ThenByDescending(endpoint => ConfidenceScore(endpoint.Confidence))
            .ThenBy(endpoint => endpoint.SanitizedDisplayName, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // Because the list is already sorted, this finds the highest-ranked strong, non-Hands-Free
        // selected match. Only that one endpoint gets the fixed "Selected headphones" label; other
        // matches use SafeDisplayName.
        var firstMatchId = endpoints.FirstOrDefault(endpoint => endpoint.IsSelectedDeviceMatch
            && AudioDeviceIdentityResolver.IsStrongAirPodsMatch(endpoint)
            && !AudioDeviceIdentityResolver.IsHandsFreeEndpoint(endpoint))?.EndpointId;

        // The last constructor argument is always false for outputs. ListInputsAsync fills the
        // same position from IsDefaultForCommunications.
        return endpoints.Select(endpoint => new AudioOutputEndpoint(
                endpoint.EndpointId,
                endpoint.EndpointId == firstMatchId ? "Selected headphones" : SafeDisplayName(endpoint, settings.PrivacyMode),
                endpoint.IsDefault,
                endpoint.IsAirPodsCandidate,
                endpoint.Confidence,
                endpoint.MatchBasis,
                endpoint.IsSelectedDeviceMatch,
                endpoint.State,
                false))
            .ToArray();
    }

    /// <summary>
    /// Fallback chain: the default endpoint, then the entry whose ID equals preferredEndpointId
    /// ignoring case (skipped when blank), then the first selected-device match, then the first
    /// entry. Returns null only for an empty list. For example, with no default and preferred "b",
    /// an entry with ID "B" is returned.
    /// </summary>
    public static AudioOutputEndpoint? SelectCurrentEndpoint(
        IReadOnlyList<AudioOutputEndpoint> endpoints,
        string? preferredEndpointId = null)
    {
        return endpoints.FirstOrDefault(endpoint => endpoint.IsDefault)
            ?? (string.IsNullOrWhiteSpace(preferredEndpointId)
                ? null
                : endpoints.FirstOrDefault(endpoint => endpoint.EndpointId.Equals(preferredEndpointId, StringComparison.OrdinalIgnoreCase)))
            ?? endpoints.FirstOrDefault(endpoint => endpoint.IsSelectedDeviceMatch)
            ?? endpoints.FirstOrDefault();
    }

    /// <summary>
    /// Lists only active capture endpoints, so it has no Active tiebreak.
    /// </summary>
    public async Task<AudioOutputEndpoint[]> ListInputsAsync(
        NoKernelSettings settings,
        CancellationToken cancellationToken = default)
    {
        var raw = await ResolveRawAsync(settings, cancellationToken).ConfigureAwait(false);

        var endpoints = raw.CaptureEndpoints
            .Where(endpoint => endpoint.State == EndpointState.Active)
            .OrderByDescending(endpoint => endpoint.IsDefault)
            .ThenByDescending(endpoint => endpoint.IsSelectedDeviceMatch)
            .ThenByDescending(endpoint => ConfidenceScore(endpoint.Confidence))
            .ThenBy(endpoint => endpoint.SanitizedDisplayName, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // Unlike the output list, the "Selected headphones" label goes to the first
        // selected-device match without any strong-AirPods or Hands-Free test.
        var firstMatchId = endpoints.FirstOrDefault(e => e.IsSelectedDeviceMatch)?.EndpointId;

        return endpoints.Select(endpoint => new AudioOutputEndpoint(
                endpoint.EndpointId,
                endpoint.EndpointId == firstMatchId ? "Selected headphones" : SafeDisplayName(endpoint, settings.PrivacyMode),
                endpoint.IsDefault,
                endpoint.IsAirPodsCandidate,
                endpoint.Confidence,
                endpoint.MatchBasis,
                endpoint.IsSelectedDeviceMatch,
                endpoint.State,
                endpoint.IsDefaultForCommunications))
            .ToArray();
    }

    public async Task<AudioOutputSwitchResult> SwitchToAirPodsAsync(
        NoKernelSettings settings,
        bool explicitAdvancedRequest = false,
        CancellationToken cancellationToken = default)
    {
        // The operation proceeds when either the setting is enabled or the caller passes an
        // explicit advanced request. Otherwise a failure is recorded and returned without touching
        // the device report.
        if (!settings.EnableAdvancedOutputSwitching && !explicitAdvancedRequest)
        {
            return await FinishAsync(settings, Failure(
                "AdvancedFeatureGate", "", "", "", "AdvancedFeatureDisabled",
                "Enable advanced output switching before changing the Windows default output."), cancellationToken).ConfigureAwait(false);
        }

        var before = await ResolveRawAsync(settings, cancellationToken).ConfigureAwait(false);
        // Accepts Active or Unplugged strong AirPods candidates and orders Active ones first.
        // OrderBy is stable, so the resolver's order is kept within each group.
        var targetCandidates = before.AirPodsOutputCandidates
            .Where(endpoint => endpoint.State is EndpointState.Active or EndpointState.Unplugged)
            .Where(AudioDeviceIdentityResolver.IsStrongAirPodsMatch)
            .OrderBy(endpoint => endpoint.State == EndpointState.Active ? 0 : 1)
            .ToArray();

        // With a selected device and exact identity required, the candidate's OwnerDeviceId must
        // equal SelectedDeviceId ignoring case; otherwise the resolver's IsSelectedDeviceMatch
        // flag decides. With no selected device, the first candidate is taken.
        var target = settings.HasSelectedDevice
            ? targetCandidates.FirstOrDefault(endpoint => settings.RequireExactDeviceIdentity
                ? endpoint.OwnerDeviceId.Equals(settings.SelectedDeviceId, StringComparison.OrdinalIgnoreCase)
                : endpoint.IsSelectedDeviceMatch)
            : targetCandidates.FirstOrDefault();

        // The failure records the current default output's safe name. Its error kind shows whether
        // a selected device was being searched for.
        if (target is null)
        {
            return await FinishAsync(settings, Failure(
                "AudioDeviceIdentityResolver", "", "", SafeDisplayName(before.DefaultOutput, settings.PrivacyMode),
                settings.HasSelectedDevice ? "SelectedAirPodsOutputNotFound" : "AirPodsOutputNotFound",
                "No active strong AirPods output endpoint matched the selected device."), cancellationToken).ConfigureAwait(false);
        }

        return await SwitchCoreAsync(settings, before, target, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Recovers from Windows routing sound to the AirPods Hands-Free endpoint by moving the default
    /// to an active AirPods stereo endpoint.
    /// </summary>
    public async Task<AudioOutputSwitchResult> SwitchAwayFromHandsFreeAsync(
        NoKernelSettings settings,
        bool explicitAdvancedRequest = false,
        CancellationToken cancellationToken = default)
    {
        if (!settings.EnableAdvancedOutputSwitching && !explicitAdvancedRequest)
        {
            return await FinishAsync(settings, Failure(
                "AdvancedFeatureGate", "", "", "", "AdvancedFeatureDisabled",
                "Enable advanced output switching before changing the Windows default output."), cancellationToken).ConfigureAwait(false);
        }

        var before = await ResolveRawAsync(settings, cancellationToken).ConfigureAwait(false);

        // Only act when Windows currently routes sound to the AirPods Hands-Free endpoint.
        if (before.DefaultOutput is null
            || !AudioDeviceIdentityResolver.IsStrongAirPodsMatch(before.DefaultOutput)
            || !AudioDeviceIdentityResolver.IsHandsFreeEndpoint(before.DefaultOutput))
        {
            return await FinishAsync(settings, Failure(
                "AudioDeviceIdentityResolver", "", "", SafeDisplayName(before.DefaultOutput, settings.PrivacyMode),
                "NotOnHandsFree", "The default output is not the AirPods Hands-Free endpoint; nothing to recover."), cancellationToken).ConfigureAwait(false);
        }

        // Unlike SwitchToAirPodsAsync, only Active endpoints qualify here. An Unplugged stereo
        // endpoint cannot be chosen, and Hands-Free endpoints are excluded.
        var stereoCandidates = before.AirPodsOutputCandidates
            .Where(endpoint => endpoint.State == EndpointState.Active
                && AudioDeviceIdentityResolver.IsStrongAirPodsMatch(endpoint)
                && !AudioDeviceIdentityResolver.IsHandsFreeEndpoint(endpoint))
            .ToArray();

        // Prefer the selected device's own stereo endpoint; otherwise take any active non-Hands-Free AirPods endpoint.
        var target = settings.HasSelectedDevice
            ? stereoCandidates.FirstOrDefault(endpoint => endpoint.IsSelectedDeviceMatch) ?? stereoCandidates.FirstOrDefault()
            : stereoCandidates.FirstOrDefault();

        // Reached when no qualifying stereo endpoint exists. The default is left unchanged, and
        // the Hands-Free endpoint is reported as the previous default.
        if (target is null)
        {
            return await FinishAsync(settings, Failure(
                "AudioDeviceIdentityResolver", "", "", SafeDisplayName(before.DefaultOutput, settings.PrivacyMode),
                "StereoEndpointUnavailable", "No active AirPods stereo endpoint is available yet (Hands-Free may still be in use)."), cancellationToken).ConfigureAwait(false);
        }

        return await SwitchCoreAsync(settings, before, target, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Switches to any render endpoint found by ID ignoring case, whatever its state, with no
    /// AirPods check. Verification in SwitchCoreAsync still requires the new default to read as
    /// Active.
    /// </summary>
    public async Task<AudioOutputSwitchResult> SwitchToDeviceAsync(
        NoKernelSettings settings,
        string endpointId,
        bool explicitAdvancedRequest = false,
        CancellationToken cancellationToken = default)
    {
        if (!settings.EnableAdvancedOutputSwitching && !explicitAdvancedRequest)
        {
            return await FinishAsync(settings, Failure(
                "AdvancedFeatureGate", endpointId, "", "", "AdvancedFeatureDisabled",
                "Enable advanced output switching before changing the Windows default output."), cancellationToken).ConfigureAwait(false);
        }

        // The ID check comes after the feature gate, so a disabled gate reports
        // AdvancedFeatureDisabled even when the ID is blank.
        if (string.IsNullOrWhiteSpace(endpointId))
        {
            return await FinishAsync(settings, Failure(
                "AudioDeviceIdentityResolver", "", "", "", "EndpointIdMissing",
                "No output endpoint ID was provided."), cancellationToken).ConfigureAwait(false);
        }

        var before = await ResolveRawAsync(settings, cancellationToken).ConfigureAwait(false);
        // Searches every render endpoint in the report, not the filtered list that
        // ListOutputsAsync returns.
        var target = before.RenderEndpoints.FirstOrDefault(endpoint =>
            endpoint.EndpointId.Equals(endpointId, StringComparison.OrdinalIgnoreCase));
        if (target is null)
        {
            return await FinishAsync(settings, Failure(
                "AudioDeviceIdentityResolver", endpointId, "", SafeDisplayName(before.DefaultOutput, settings.PrivacyMode),
                "OutputEndpointNotFound", "The requested Windows output endpoint was not found."), cancellationToken).ConfigureAwait(false);
        }

        return await SwitchCoreAsync(settings, before, target, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Input counterpart of SwitchToDeviceAsync, working on capture endpoints and the default
    /// input. It shares the same EnableAdvancedOutputSwitching gate.
    /// </summary>
    public async Task<AudioOutputSwitchResult> SwitchInputToDeviceAsync(
        NoKernelSettings settings,
        string endpointId,
        bool explicitAdvancedRequest = false,
        CancellationToken cancellationToken = default)
    {
        if (!settings.EnableAdvancedOutputSwitching && !explicitAdvancedRequest)
        {
            return await FinishAsync(settings, Failure(
                "AdvancedFeatureGate", endpointId, "", "", "AdvancedFeatureDisabled",
                "Enable advanced output switching before changing the Windows default output/input."), cancellationToken).ConfigureAwait(false);
        }

        if (string.IsNullOrWhiteSpace(endpointId))
        {
            return await FinishAsync(settings, Failure(
                "AudioDeviceIdentityResolver", "", "", "", "EndpointIdMissing",
                "No input endpoint ID was provided."), cancellationToken).ConfigureAwait(false);
        }

        var before = await ResolveRawAsync(settings, cancellationToken).ConfigureAwait(false);
        var target = before.CaptureEndpoints.FirstOrDefault(endpoint =>
            endpoint.EndpointId.Equals(endpointId, StringComparison.OrdinalIgnoreCase));
        if (target is null)
        {
            // The previous-default name here comes from the default input rather than the default
            // output.
            return await FinishAsync(settings, Failure(
                "AudioDeviceIdentityResolver", endpointId, "", SafeDisplayName(before.DefaultInput, settings.PrivacyMode),
                "InputEndpointNotFound", "The requested Windows input endpoint was not found."), cancellationToken).ConfigureAwait(false);
        }

        return await SwitchCoreAsync(settings, before, target, cancellationToken, isInput: true).ConfigureAwait(false);
    }

    /// <summary>
    /// Shared by every switch path; the isInput flag selects which default is set, read back and
    /// reported.
    /// </summary>
    private async Task<AudioOutputSwitchResult> SwitchCoreAsync(
        NoKernelSettings settings,
        AudioEndpointIdentityReport before,
        AudioEndpointIdentity target,
        CancellationToken cancellationToken,
        bool isInput = false)
    {
        // The switcher reports its own success. That report is not trusted until the resolver
        // confirms the new default below.
        var attempt = await _switcher.SetDefaultAsync(target.EndpointId, isInput, cancellationToken).ConfigureAwait(false);
        var method = isInput ? "IPolicyConfig.SetDefaultEndpoint.Input" : "IPolicyConfig.SetDefaultEndpoint";
        // The failure method label is the backend's MethodUsed with an [Output] or [Input] suffix,
        // or "NoBackendAvailable" when the backend named none. The error kind falls back to
        // "SwitchFailed".
        if (!attempt.Success)
        {
            var strategy = isInput ? "Input" : "Output";
            return await FinishAsync(settings, Failure(
                string.IsNullOrWhiteSpace(attempt.MethodUsed)
                    ? "NoBackendAvailable"
                    : $"{attempt.MethodUsed} [{strategy}]",
                target.EndpointId,
                target.SanitizedDisplayName,
                SafeDisplayName(isInput ? before.DefaultInput : before.DefaultOutput, settings.PrivacyMode),
                attempt.ErrorKind ?? "SwitchFailed",
                $"{strategy} switch: {attempt.ErrorMessage ?? "Windows did not change the selected default endpoint."}"), cancellationToken).ConfigureAwait(false);
        }

        // Each pass waits first, so the earliest check comes 250 ms after the switch call.
        // Cancellation from the wait or the resolver propagates out as an exception rather than a
        // recorded result.
        AudioEndpointIdentity? verifiedDefault = null;
        for (var verificationAttempt = 0; verificationAttempt < VerificationAttempts; verificationAttempt++)
        {
            await _delay(VerificationDelay, cancellationToken).ConfigureAwait(false);
            var after = await ResolveRawAsync(settings, cancellationToken).ConfigureAwait(false);
            // Only the default of the switched kind is compared, so an output switch ignores the
            // default input entirely.
            var candidate = isInput ? after.DefaultInput : after.DefaultOutput;

            // Accepts the new default only if it matches the target ID and is Active. Without
            // exact identity an AirPods target must still read as a strong AirPods match; an
            // ordinary device chosen through SwitchToDeviceAsync needs only its ID and state. With
            // exact identity, output switches must also keep the target's owner device ID; input
            // switches skip that owner check.
            if (candidate is not null
                && string.Equals(candidate.EndpointId, target.EndpointId, StringComparison.OrdinalIgnoreCase)
                && candidate.State == EndpointState.Active
                && (settings.RequireExactDeviceIdentity || AudioDeviceIdentityResolver.IsStrongAirPodsMatch(candidate)
                    || !AudioDeviceIdentityResolver.IsStrongAirPodsMatch(target))
                && (!settings.RequireExactDeviceIdentity || isInput
                    || candidate.OwnerDeviceId.Equals(target.OwnerDeviceId, StringComparison.OrdinalIgnoreCase)))
            {
                // Stops at the first confirming read; later polls are skipped.
                verifiedDefault = candidate;
                break;
            }
        }

        // All eight polls failed to confirm. The error kind becomes "OutputSwitchUnverified" or
        // "InputSwitchUnverified", and the method label gets an " (unverified)" suffix.
        if (verifiedDefault is null)
        {
            var strategy = isInput ? "Input" : "Output";
            return await FinishAsync(settings, Failure(
                $"{method} (unverified)",
                target.EndpointId,
                target.SanitizedDisplayName,
                SafeDisplayName(isInput ? before.DefaultInput : before.DefaultOutput, settings.PrivacyMode),
                $"{strategy}SwitchUnverified",
                $"{strategy} backend reported success, but Windows did not confirm the selected endpoint as the default."), cancellationToken).ConfigureAwait(false);
        }

        // The previous-default name and endpoint ID come from the default of the switched kind.
        return await FinishAsync(settings, new AudioOutputSwitchResult(
            true,
            method,
            target.EndpointId,
            target.SanitizedDisplayName,
            SafeDisplayName(isInput ? before.DefaultInput : before.DefaultOutput, settings.PrivacyMode),
            SafeDisplayName(verifiedDefault, settings.PrivacyMode),
            true,
            null,
            $"Windows {(isInput ? "input" : "default output")} verified after {method}.",
            DateTimeOffset.UtcNow,
            (isInput ? before.DefaultInput : before.DefaultOutput)?.EndpointId), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Forces PrivacyMode off with a record copy, so matching sees real names and IDs. Privacy is
    /// applied later through SafeDisplayName, and the caller's settings object is left as it was.
    /// </summary>
    private async Task<AudioEndpointIdentityReport> ResolveRawAsync(
        NoKernelSettings settings,
        CancellationToken cancellationToken)
        => await _resolver.ResolveAsync(settings with { PrivacyMode = false }, false, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Every public result is returned through here, so each outcome reaches the history log before
    /// the caller sees it. The result itself is returned unchanged.
    /// </summary>
    private async Task<AudioOutputSwitchResult> FinishAsync(
        NoKernelSettings settings,
        AudioOutputSwitchResult result,
        CancellationToken cancellationToken)
    {
        // Set before the write so this entry follows the caller's privacy setting.
        _history.PrivacyMode = settings.PrivacyMode;
        await _history.WriteAsync(result, cancellationToken).ConfigureAwait(false);

        // Skip the status-file write unless the diagnostics policy allows it; the history log is always written.
        if (ReleaseDiagnosticsPolicy.ShouldWrite(_statusPath))
        {
            try
            {
                // Creates the parent folder on each write so the status file can be written even
                // if its folder does not exist yet.
                Directory.CreateDirectory(Path.GetDirectoryName(_statusPath)!);
                // The status JSON holds only the success flag, a backend token, the verification
                // flag, an action token and the timestamp, with no endpoint IDs or names. Web
                // defaults give camelCase property names.
                var json = JsonSerializer.Serialize(new
                {
                    result.Success,
                    Backend = ReleaseDiagnosticsPolicy.SafeToken(result.MethodUsed, "unknown"),
                    result.VerifiedByResolver,
                    SwitchAction = ReleaseDiagnosticsPolicy.SafeToken(result.ErrorKind, "none"),
                    result.Timestamp
                },
                new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true });
                // Overwrites the whole file, after a further sanitizing pass over the serialized
                // JSON.
                await File.WriteAllTextAsync(_statusPath,
                    PrivacySanitizer.SanitizeJson(json, true),
                    cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SystemException)
            {
                // Status is advisory.
            }
        }

        return result;
    }

    /// <summary>
    /// Builds a failed result with the timestamp taken now. previousDefaultOutput fills two
    /// consecutive positions, the seventh argument (the verification flag in successes) is false,
    /// and the trailing endpoint ID is empty unless passed.
    /// </summary>
    private static AudioOutputSwitchResult Failure(
        string method,
        string targetEndpointId,
        string targetDisplayName,
        string previousDefaultOutput,
        string errorKind,
        string errorMessage,
        string previousDefaultEndpointId = "")
        => new(false, method, targetEndpointId, targetDisplayName, previousDefaultOutput, previousDefaultOutput, false, errorKind, errorMessage, DateTimeOffset.UtcNow, previousDefaultEndpointId);

    /// <summary>
    /// Returns "" for null. With privacy off it returns the sanitized real name. With privacy on it
    /// returns a generic label chosen only by IsAirPodsCandidate, e.g. "AirPods output" for any
    /// AirPods candidate.
    /// </summary>
    private static string SafeDisplayName(AudioEndpointIdentity? endpoint, bool privacyMode)
    {
        if (endpoint is null)
        {
            return "";
        }

        if (!privacyMode)
        {
            return PrivacySanitizer.SanitizeText(endpoint.SanitizedDisplayName, false);
        }

        return endpoint.IsAirPodsCandidate ? "AirPods output" : "Windows audio output";
    }

    /// <summary>
    /// True only when both IDs are non-blank and equal ignoring case; two blank IDs are not equal.
    /// </summary>
    private static bool EndpointEquals(string? left, string? right)
        => !string.IsNullOrWhiteSpace(left)
            && !string.IsNullOrWhiteSpace(right)
            && left.Equals(right, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Matching is exact and case-sensitive, so "high" or an empty string scores 0 and sorts after
    /// "Low".
    /// </summary>
    private static int ConfidenceScore(string confidence)
        => confidence switch
        {
            "High" => 3,
            "Medium" => 2,
            "Low" => 1,
            _ => 0
        };
}
