/*
 * Answers feature queries and commands for AirPods by choosing, from the CapabilityResolution
 * passed in, between a driver bridge command sent through IDriverBridgeCommandClient, a BLE
 * fallback value and an unavailable result. Each read sends one bridge command and turns any
 * failure into user text from DriverErrorText plus the raw error kind. Setting the noise mode is
 * the most involved path: read the current mode, send the set with retries on transient errors,
 * then poll until the new mode is confirmed, rejected or still unknown. When it stays unknown, the
 * request is stored in _commandedNoise, and later GetNoiseModeAsync calls resolve the reported
 * mode through that store. All waits go through _delay, which defaults to Task.Delay.
 */
using System.Text.Json;

namespace AirPods.NoKernel.Core;

/// <summary>
/// FromDriver is true only when the driver returned a known case state. Every fallback or
/// unavailable result carries BridgeCaseState.Unknown.
/// </summary>
public sealed record CaseSourceOutcome(BridgeCaseState State, FeatureSource Source, bool FromDriver, string StatusMessage);

public sealed class DriverFeatureCoordinator
{
    private readonly IDriverBridgeCommandClient _commands;
    /// <summary>
    /// Receives the wait length and the caller's token, so a cancelled operation can stop during a
    /// retry or verify pause.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    /// <summary>
    /// With three attempts there are at most two waits between sends, about 1.3 s of pause before
    /// the last try.
    /// </summary>
    private static readonly TimeSpan CommandRetryDelay = TimeSpan.FromMilliseconds(650);
    /// <summary>
    /// Four verify reads give at most three waits, about 600 ms of pause on top of the time the
    /// reads take.
    /// </summary>
    private static readonly TimeSpan VerifyRetryDelay = TimeSpan.FromMilliseconds(200);
    private const int CommandRetryAttempts = 3;
    private const int VerifyAttempts = 4;

    /// <summary>
    /// Remembers, per device, a noise mode the app commanded that the AirPods have not yet confirmed,
    /// together with the mode they reported before the command. See <see cref="CommandedNoiseModes"/>.
    /// </summary>
    private readonly CommandedNoiseModes _commandedNoise = new();

    /// <summary>Error kind returned when Off was requested but the AirPods then reported another mode. StatusMessage carries <see cref="OffNotAllowedGuidance"/>.</summary>
    public const string OffNotAllowedErrorKind = "off_not_allowed";

    /// <summary>Error kind returned when Off was sent but the AirPods' reported mode could not be confirmed. StatusMessage carries <see cref="OffUnconfirmedGuidance"/>.</summary>
    public const string OffUnconfirmedErrorKind = "off_unconfirmed";

    /// <summary>User-facing advice shown when the AirPods refuse to stay in Off.</summary>
    public const string OffNotAllowedGuidance = "Off is turned off for these AirPods. On your iPhone, open Settings → your AirPods → Press and Hold AirPods, add Off to the noise control modes, then try again.";

    /// <summary>Softer variant for our own ambiguous signal: no claim the setting is definitely off.</summary>
    public const string OffUnconfirmedGuidance = "If your AirPods stay in their current mode, Off is turned off for them. On your iPhone, open Settings → your AirPods → Press and Hold AirPods and add Off to the noise control modes.";

    /// <summary>
    /// Both parameters are optional. Passing a client and a delay function replaces the real bridge
    /// client and the real wait.
    /// </summary>
    public DriverFeatureCoordinator(IDriverBridgeCommandClient? commands = null, Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _commands = commands ?? new DriverBridgeCommandClient();
        _delay = delay ?? Task.Delay;
    }

    /// <summary>
    /// Only these kinds cause SetNoiseModeAsync to resend. Any other error kind ends the retry loop
    /// after the first failure.
    /// </summary>
    private static bool IsTransientCommandError(string errorKind) =>
        errorKind is "command_failed" or "bridge_command_failed" or "aap_session_not_ready" or "no_ready_aap_interface" or "timeout" or "bridge_not_responding";

    public async Task<NoiseModeOutcome> GetNoiseModeAsync(CapabilityResolution noise, string deviceId, CancellationToken cancellationToken = default)
    {
        if (!noise.IsDriverActive)
        {
            // The bridge is not contacted at all. The error kind comes from the capability state,
            // not from a driver reply.
            return new NoiseModeOutcome(false, BridgeNoiseMode.Unknown, FeatureSource.Unavailable, UnavailableMessage(noise), CapabilityErrorKind(noise));
        }

        var response = await _commands.SendAsync(BridgeCommands.GetNoiseMode, deviceId, cancellationToken: cancellationToken).ConfigureAwait(false);
        if (!response.Ok)
        {
            return new NoiseModeOutcome(false, BridgeNoiseMode.Unknown, FeatureSource.Unavailable, DriverErrorText(response.Response.ErrorKind), response.Response.ErrorKind);
        }

        var result = response.Response.ReadResult<BridgeNoiseModeResult>();
        // A successful reply that has no readable result is treated as an unknown mode rather than
        // as a failure.
        var mode = result?.Mode ?? BridgeNoiseMode.Unknown;
        // The mode the AirPods report is passed through the pending-command store, so a mode set
        // earlier but never confirmed can still shape the value shown.
        mode = _commandedNoise.Resolve(deviceId, mode);
        return new NoiseModeOutcome(true, mode, FeatureSource.AdvancedDriver, FeatureSourceLabels.Describe(FeatureSource.AdvancedDriver), "");
    }

    /// <summary>
    /// Every failure, whether a send error or an empty result, becomes Unknown. Callers cannot tell
    /// a bridge error from a device that reports no mode.
    /// </summary>
    private async Task<BridgeNoiseMode> ReadReportedNoiseModeAsync(string deviceId, CancellationToken cancellationToken)
    {
        var response = await _commands.SendAsync(BridgeCommands.GetNoiseMode, deviceId, cancellationToken: cancellationToken).ConfigureAwait(false);
        return response.Ok ? response.Response.ReadResult<BridgeNoiseModeResult>()?.Mode ?? BridgeNoiseMode.Unknown : BridgeNoiseMode.Unknown;
    }

    public async Task<NoiseModeOutcome> SetNoiseModeAsync(CapabilityResolution noise, BridgeNoiseMode requested, string deviceId, CancellationToken cancellationToken = default)
    {
        if (!noise.IsDriverActive)
        {
            return new NoiseModeOutcome(false, BridgeNoiseMode.Unknown, FeatureSource.Unavailable, UnavailableMessage(noise), CapabilityErrorKind(noise));
        }

        // The baseline is read before the set command. If that read fails it is Unknown, which
        // turns off the mismatch check later in this method.
        var reportedBefore = await ReadReportedNoiseModeAsync(deviceId, cancellationToken).ConfigureAwait(false);
        // The loop runs at least once, so set is always assigned by the time it is checked after
        // the loop.
        DriverBridgeCommandOutcome? set = null;
        for (var attempt = 1; attempt <= CommandRetryAttempts; attempt++)
        {
            // The mode travels as the enum member name, for example "Off".
            set = await _commands.SendAsync(
                BridgeCommands.SetNoiseMode,
                deviceId,
                new Dictionary<string, string?>
                {
                    ["mode"] = requested.ToString()
                },
                cancellationToken).ConfigureAwait(false);

            if (set.Ok)
            {
                break;
            }

            // Example: timeout, wait 650 ms, timeout, wait 650 ms, timeout, then stop without
            // waiting because attempt equals 3. A "device_unsupported" reply stops after the first
            // send.
            if (!IsTransientCommandError(set.Response.ErrorKind) || attempt == CommandRetryAttempts)
            {
                break;
            }

            await _delay(CommandRetryDelay, cancellationToken).ConfigureAwait(false);
        }

        if (!set!.Ok)
        {
            // The error kind returned is the one from the last attempt that was made.
            return new NoiseModeOutcome(false, BridgeNoiseMode.Unknown, FeatureSource.Unavailable, DriverErrorText(set.Response.ErrorKind), set.Response.ErrorKind);
        }

        // Any pending record for this device is dropped before verifying. It is only written again
        // if verification ends without an answer.
        _commandedNoise.Clear(deviceId);

        for (var attempt = 1; attempt <= VerifyAttempts; attempt++)
        {
            var after = await ReadReportedNoiseModeAsync(deviceId, cancellationToken).ConfigureAwait(false);
            // A confirmed match returns at once, and the pending store stays cleared.
            if (after == requested)
            {
                return new NoiseModeOutcome(true, after, FeatureSource.AdvancedDriver, "Noise mode set.", "");
            }

            // Rejection needs both readings known and a reported mode that differs from the
            // baseline. Example: before Transparency, requested Off, after Adaptive gives Ok false
            // with "off_not_allowed". If after equals the baseline or is Unknown, polling
            // continues.
            if (after != BridgeNoiseMode.Unknown && reportedBefore != BridgeNoiseMode.Unknown && after != reportedBefore)
            {
                return new NoiseModeOutcome(false, after, FeatureSource.AdvancedDriver, "AirPods kept their current mode.", requested == BridgeNoiseMode.Off ? OffNotAllowedErrorKind : "verify_mismatch");
            }

            // No pause follows the final read, so a failed verification does not add an extra 200
            // ms.
            if (attempt < VerifyAttempts)
            {
                await _delay(VerifyRetryDelay, cancellationToken).ConfigureAwait(false);
            }
        }

        // Reaching this point means no read confirmed or rejected the request. The request and the
        // baseline are stored so later reads can resolve against them, and the outcome still
        // reports success with the requested mode.
        _commandedNoise.Record(deviceId, requested, reportedBefore);
        // For Off the outcome is Ok but carries OffUnconfirmedErrorKind, so callers can show the
        // softer guidance while keeping the success state.
        return requested == BridgeNoiseMode.Off
            ? new NoiseModeOutcome(true, requested, FeatureSource.AdvancedDriver, "Off sent to AirPods.", OffUnconfirmedErrorKind)
            : new NoiseModeOutcome(true, requested, FeatureSource.AdvancedDriver, "Noise mode set.", "");
    }

    /// <summary>
    /// Same flow as GetNoiseModeAsync without the pending-command resolution. A driver that lacks
    /// the command gets its own short message instead of the generic one.
    /// </summary>
    public async Task<ConversationOutcome> GetConversationAwarenessAsync(CapabilityResolution conversation, string deviceId, CancellationToken cancellationToken = default)
    {
        if (!conversation.IsDriverActive)
        {
            var message = conversation.State == CapabilityState.DriverDetectedButCommandUnavailable
                ? "Driver detected, command unavailable."
                : UnavailableMessage(conversation);
            return new ConversationOutcome(false, false, FeatureSource.Unavailable, message, CapabilityErrorKind(conversation));
        }

        var response = await _commands.SendAsync(BridgeCommands.GetConversationAwareness, deviceId, cancellationToken: cancellationToken).ConfigureAwait(false);
        if (!response.Ok)
        {
            return new ConversationOutcome(false, false, FeatureSource.Unavailable, DriverErrorText(response.Response.ErrorKind), response.Response.ErrorKind);
        }

        var result = response.Response.ReadResult<BridgeConversationResult>();
        // A successful reply with no result counts as disabled.
        var enabled = result?.Enabled ?? false;
        return new ConversationOutcome(true, enabled, FeatureSource.AdvancedDriver, FeatureSourceLabels.Describe(FeatureSource.AdvancedDriver), "");
    }

    /// <summary>
    /// The set command is sent once, with no transient retry, and is then checked by a single read.
    /// </summary>
    public async Task<ConversationOutcome> SetConversationAwarenessAsync(CapabilityResolution conversation, bool enabled, string deviceId, CancellationToken cancellationToken = default)
    {
        if (!conversation.IsDriverActive)
        {
            var message = conversation.State == CapabilityState.DriverDetectedButCommandUnavailable
                ? "Driver detected, command unavailable."
                : UnavailableMessage(conversation);
            return new ConversationOutcome(false, false, FeatureSource.Unavailable, message, CapabilityErrorKind(conversation));
        }

        // The flag is sent as the lowercase strings "true" or "false", not as bool.ToString(),
        // which would give "True".
        var response = await _commands.SendAsync(BridgeCommands.SetConversationAwareness, deviceId, new Dictionary<string, string?>
        {
            ["enabled"] = enabled ? "true" : "false"
        }, cancellationToken).ConfigureAwait(false);
        if (!response.Ok)
        {
            return new ConversationOutcome(false, false, FeatureSource.Unavailable, DriverErrorText(response.Response.ErrorKind), response.Response.ErrorKind);
        }

        var verify = await _commands.SendAsync(BridgeCommands.GetConversationAwareness, deviceId, cancellationToken: cancellationToken).ConfigureAwait(false);
        if (!verify.Ok)
        {
            // A failed verification read gets fixed text instead of DriverErrorText, but keeps the
            // verify call's error kind.
            return new ConversationOutcome(false, false, FeatureSource.Unavailable, "Command failed (could not verify).", verify.Response.ErrorKind);
        }

        // A missing result reads as false. A request to disable therefore counts as confirmed even
        // when nothing readable came back.
        var after = verify.Response.ReadResult<BridgeConversationResult>()?.Enabled ?? false;
        if (after != enabled)
        {
            return new ConversationOutcome(false, after, FeatureSource.AdvancedDriver, "Command failed (not applied).", "verify_mismatch");
        }

        return new ConversationOutcome(true, after, FeatureSource.AdvancedDriver, "Conversation Awareness updated.", "");
    }

    /// <summary>
    /// Only AvailableViaDriver queries the bridge. AvailableViaFallback returns bleFallback
    /// unchanged, and every other state returns BatterySnapshot.Unknown.
    /// </summary>
    public async Task<BatterySourceOutcome> GetBatteryAsync(CapabilityResolution battery, BatterySnapshot bleFallback, string deviceId, CancellationToken cancellationToken = default)
    {
        if (battery.State == CapabilityState.AvailableViaDriver)
        {
            var response = await _commands.SendAsync(BridgeCommands.GetBattery, deviceId, cancellationToken: cancellationToken).ConfigureAwait(false);
            var driver = response.Ok ? response.Response.ReadResult<BridgeBatteryResult>() : null;
            // A reply counts only if at least one part has a percent. Otherwise the call falls
            // back to the BLE estimate rather than showing empty driver data.
            if (driver != null && HasDriverBatteryValues(driver))
            {
                return new BatterySourceOutcome(ToSnapshot(driver), FeatureSource.AdvancedDriver, true, FeatureSourceLabels.Describe(FeatureSource.AdvancedDriver));
            }

            // Any error kind other than "driver_command_not_implemented" gets the "getting ready"
            // wording, on the assumption that the driver may answer later.
            var statusMessage = response.Response.ErrorKind == "driver_command_not_implemented"
                ? "Not available from this driver build. Battery: BLE estimate."
                : "AirPods controls are getting ready. Battery: BLE estimate.";
            return new BatterySourceOutcome(bleFallback, FeatureSource.Fallback, false, statusMessage);
        }

        if (battery.State == CapabilityState.AvailableViaFallback)
        {
            return new BatterySourceOutcome(bleFallback, FeatureSource.Fallback, false, "Source: BLE estimate");
        }

        return new BatterySourceOutcome(BatterySnapshot.Unknown, FeatureSource.Unavailable, false, FeatureSourceLabels.Describe(FeatureSource.Unavailable));
    }

    /// <summary>
    /// A driver reply of Unknown is treated like a failure. Both boolean flags are true only when
    /// the driver gave a known wear state.
    /// </summary>
    public async Task<WearSourceOutcome> GetWearStateAsync(CapabilityResolution wear, string deviceId, CancellationToken cancellationToken = default)
    {
        if (wear.State == CapabilityState.AvailableViaDriver)
        {
            var response = await _commands.SendAsync(BridgeCommands.GetWearState, deviceId, cancellationToken: cancellationToken).ConfigureAwait(false);
            var driver = response.Ok ? response.Response.ReadResult<BridgeWearResult>() : null;
            if (driver != null && driver.State != BridgeWearState.Unknown)
            {
                return new WearSourceOutcome(driver.State, FeatureSource.AdvancedDriver, true, true, FeatureSourceLabels.Describe(FeatureSource.AdvancedDriver));
            }

            var statusMessage = response.Response.ErrorKind == "driver_command_not_implemented"
                ? "Wear detection: Beta fallback."
                : "AirPods controls are getting ready. Wear detection: Beta fallback.";
            return new WearSourceOutcome(BridgeWearState.Unknown, FeatureSource.Fallback, false, false, statusMessage);
        }

        if (wear.State == CapabilityState.AvailableViaFallback)
        {
            return new WearSourceOutcome(BridgeWearState.Unknown, FeatureSource.Fallback, false, false, "Smart Pause Beta (no reliable wear signal).");
        }

        return new WearSourceOutcome(BridgeWearState.Unknown, FeatureSource.Unavailable, false, false, FeatureSourceLabels.Describe(FeatureSource.Unavailable));
    }

    /// <summary>
    /// Case state follows the same shape as wear state, with an extra early branch for error kinds
    /// saying the driver does not expose case data.
    /// </summary>
    public async Task<CaseSourceOutcome> GetCaseStateAsync(CapabilityResolution caseState, string deviceId, CancellationToken cancellationToken = default)
    {
        if (caseState.State == CapabilityState.AvailableViaDriver)
        {
            var response = await _commands.SendAsync(BridgeCommands.GetCaseState, deviceId, cancellationToken: cancellationToken).ConfigureAwait(false);
            var driver = response.Ok ? response.Response.ReadResult<BridgeCaseResult>() : null;
            if (driver != null && driver.State != BridgeCaseState.Unknown)
            {
                return new CaseSourceOutcome(driver.State, FeatureSource.AdvancedDriver, true, FeatureSourceLabels.Describe(FeatureSource.AdvancedDriver));
            }

            // These kinds mean the driver cannot supply the field, so the "getting ready" wording
            // is left out.
            if (response.Response.ErrorKind is "case_not_exposed_by_driver" or "field_not_exposed_by_driver")
            {
                return new CaseSourceOutcome(BridgeCaseState.Unknown, FeatureSource.Fallback, false, "Case: BLE fallback.");
            }

            var statusMessage = response.Response.ErrorKind == "driver_command_not_implemented"
                ? "Case: BLE fallback."
                : "AirPods controls are getting ready. Case: BLE fallback.";
            return new CaseSourceOutcome(BridgeCaseState.Unknown, FeatureSource.Fallback, false, statusMessage);
        }

        if (caseState.State == CapabilityState.AvailableViaFallback)
        {
            return new CaseSourceOutcome(BridgeCaseState.Unknown, FeatureSource.Fallback, false, "Case: BLE fallback.");
        }

        return new CaseSourceOutcome(BridgeCaseState.Unknown, FeatureSource.Unavailable, false, FeatureSourceLabels.Describe(FeatureSource.Unavailable));
    }

    /// <summary>A driver battery reading is usable when at least one part has a percent.</summary>
    private static bool HasDriverBatteryValues(BridgeBatteryResult result) =>
        result.LeftPercent is not null || result.RightPercent is not null || result.CasePercent is not null;

    /// <summary>
    /// All three parts and the snapshot share one timestamp taken at conversion. Percents are
    /// clamped, so 105 becomes 100 and -3 becomes 0. A null percent gives an unknown part still
    /// tagged "advanced_driver".
    /// </summary>
    private static BatterySnapshot ToSnapshot(BridgeBatteryResult result)
    {
        var now = DateTimeOffset.UtcNow;
        BatteryPart Part(int? percent, bool? charging)
        {
            if (percent is null)
            {
                return BatteryPart.Unknown("advanced_driver");
            }

            return new BatteryPart(Math.Clamp(percent.Value, 0, 100), charging, "advanced_driver", result.Accuracy, now);
        }

        return new BatterySnapshot(Part(result.LeftPercent, result.LeftCharging), Part(result.RightPercent, result.RightCharging), Part(result.CasePercent, result.CaseCharging), now);
    }

    /// <summary>
    /// Any state not listed, including AvailableViaFallback and AvailableViaDriver, maps to
    /// "Feature unavailable."
    /// </summary>
    private static string UnavailableMessage(CapabilityResolution resolution) =>
        resolution.State switch
        {
            CapabilityState.Blocked => "Driver setup required.",
            CapabilityState.UnsupportedByDevice => "Unsupported by this driver build.",
            CapabilityState.DriverDetectedButCommandUnavailable => "Not supported in this driver build.",
            _ => "Feature unavailable."
        };

    /// <summary>Machine-readable error kind attached to unavailable outcomes when the capability itself decided the answer.</summary>
    private static string CapabilityErrorKind(CapabilityResolution resolution) =>
        resolution.State switch
        {
            CapabilityState.UnsupportedByDevice => "device_unsupported",
            CapabilityState.Blocked => "incompatible_version",
            _ => "bridge_not_installed"
        };

    /// <summary>
    /// A null or unrecognised kind falls through to the same advice text as "command_failed".
    /// </summary>
    public static string DriverErrorText(string? errorKind)
    {
        return errorKind switch
        {
            "bridge_not_installed" or "bridge_not_running" or "bridge_unavailable" => "NoKernel fallback active.",
            "incompatible_version" => "Driver setup required.",
            "device_unsupported" => "Unsupported by this driver build.",
            "capability_unavailable" => "Feature unavailable.",
            "driver_command_not_implemented" => "Not supported in this driver build.",
            "field_not_exposed_by_driver" or "case_not_exposed_by_driver" => "Not available from current AirPods controls.",
            "timeout" or "bridge_not_responding" => "AirPods controls did not respond.",
            "no_ready_aap_interface" or "aap_session_not_ready" => "AirPods controls are still starting. Try again in a moment.",
            "bridge_command_failed" or "command_failed" => "AirPods controls did not answer. Play something through the AirPods for a second, then try again.",
            _ => "AirPods controls did not answer. Play something through the AirPods for a second, then try again."
        };
    }
}
