/*
 * Handles the "sound.*" bridge commands. HandleAsync validates each request's payload (endpoint
 * id, Base64 equalizer configuration, true/false flags) and returns an "invalid_payload" failure
 * before any work is done. Effects commands then run one at a time behind a semaphore against the
 * effects client. Setup commands go through SetupAsync, which also requires the setup-availability
 * check to pass and otherwise answers "sound_unavailable". That check is shared with
 * GetFeaturesAsync and cached for thirty seconds against the injected clock. Exceptions from the
 * effects client or setup service are not turned into failure responses and propagate to the
 * caller.
 */
using AirPods.NoKernel.Audio;
using AirPods.NoKernel.Core;

namespace AirPods.NoKernel.DriverBridge;

/// <summary>
/// Owns the sound-effects ("sound.*") command family. Every payload
/// endpoint id must be a well-formed Windows render endpoint id; the
/// setup commands fail typed whenever setup is unavailable on this build,
/// and the <c>soundSetup</c> feature is only advertised while it is.
/// </summary>
public sealed class SoundCommandHost
{
    /// <summary>How long one setup-availability probe stays current before
    /// the next request re-runs it.
    /// </summary>
    private static readonly TimeSpan SetupAvailabilityLifetime = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Fixed prefix that IsRenderEndpointId requires, matched case-insensitively, ahead of the
    /// braced GUID.
    /// </summary>
    private const string RenderEndpointPrefix = "{0.0.0.00000000}.";

    private readonly IAudioEffectsClient _effects;
    private readonly IAudioEffectsSetupService _setup;
    /// <summary>
    /// Called only when the cached availability verdict is missing or expired.
    /// </summary>
    private readonly Func<CancellationToken, Task<bool>> _setupAvailable;
    /// <summary>
    /// Time source read only by the availability cache.
    /// </summary>
    private readonly Func<DateTimeOffset> _clock;

    /// <summary>
    /// Serializes the effects commands (status, bind, apply, clearOverride,
    /// bypass).
    /// </summary>
    private readonly SemaphoreSlim _effectsGate = new(1, 1);

    /// <summary>
    /// Caches the setup-availability verdict for
    /// <see cref="SetupAvailabilityLifetime"/>.
    /// </summary>
    private readonly object _availabilityLock = new();
    /// <summary>
    /// Last probe result. Before any probe the MinValue timestamp makes the cache look expired, so
    /// the first call always probes.
    /// </summary>
    private bool _availabilityCached;
    private DateTimeOffset _availabilityCheckedUtc = DateTimeOffset.MinValue;

    /// <summary>
    /// Test seam.
    /// </summary>
    /// <param name="effects">The endpoint-bound effects client.</param>
    /// <param name="setup">The setup service.</param>
    /// <param name="setupAvailable">Whether the verified setup payload is
    /// present — the <c>soundSetup</c> capability and every setup command
    /// gate on this.</param>
    /// <param name="clock">Injectable time source for the availability
    /// cache; defaults to <see cref="DateTimeOffset.UtcNow"/>.</param>
    public SoundCommandHost(
        IAudioEffectsClient effects,
        IAudioEffectsSetupService setup,
        Func<CancellationToken, Task<bool>> setupAvailable,
        Func<DateTimeOffset>? clock = null)
    {
        _effects = effects;
        _setup = setup;
        _setupAvailable = setupAvailable;
        // The default clock reads real UTC time; callers may supply a clock to control when the
        // cache expires.
        _clock = clock ?? (static () => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Production wiring: the real Windows setup service and effects client.
    /// </summary>
    public static SoundCommandHost CreateForWindows(string payloadRoot, bool protectedInstall)
    {
        // protectedInstall selects the ForBridgeInstall factories for both the payload inspector
        // and the elevator. Otherwise both are built directly from payloadRoot, with the elevator
        // pointed at an executable in the payload root's setup folder.
        var payload = protectedInstall
            ? SoundEnhancementsPayloadInspector.ForBridgeInstall(payloadRoot)
            : new SoundEnhancementsPayloadInspector(payloadRoot);
        IAudioEffectsSetupElevator elevator = protectedInstall
            ? WindowsAudioEffectsSetupElevator.ForBridgeInstall(payloadRoot)
            : new WindowsAudioEffectsSetupElevator(
                Path.Combine(payloadRoot, "setup", "EvnoTix.Sound.Setup.exe"));
        var setup = new WindowsAudioEffectsSetupService(
            null,
            payload,
            elevator,
            null,
            null,
            new AudioEffectsGraphActivation());
        var effects = new WindowsAudioEffectsClient(null);
        // The availability delegate reuses the payload inspector given to the setup service. It
        // re-inspects on each uncached probe and reports available only when a verified payload
        // comes back.
        return new SoundCommandHost(
            effects,
            setup,
            async cancellationToken =>
            {
                var verified = (await payload.InspectAsync(cancellationToken).ConfigureAwait(false))
                    .VerifiedPayload;
                return verified is not null;
            });
    }

    /// <summary>
    /// The <c>features</c> list for this host: <c>sound</c> always, plus
    /// <c>soundSetup</c> while setup is available.
    /// </summary>
    public async Task<string[]> GetFeaturesAsync(CancellationToken cancellationToken)
    {
        // Uses the same cache as the setup commands, so advertising soundSetup costs a probe only
        // when the cached verdict has expired.
        return await IsSetupAvailableAsync(cancellationToken).ConfigureAwait(false)
            ? ["sound", "soundSetup"]
            : ["sound"];
    }

    /// <summary>
    /// Runs the availability probe at most once per <see cref="SetupAvailabilityLifetime"/>; a
    /// verdict younger than that is answered from the cache.
    /// </summary>
    private async Task<bool> IsSetupAvailableAsync(CancellationToken cancellationToken)
    {
        // The time is taken before the probe and stored as its check time, so the window starts
        // when the probe began. The comparison is strict: after a probe at t=0, a call at t=29s is
        // served from cache and a call at t=30s probes again.
        var now = _clock();
        lock (_availabilityLock)
        {
            if (now - _availabilityCheckedUtc < SetupAvailabilityLifetime)
            {
                return _availabilityCached;
            }
        }

        // The probe runs outside the lock because a lock cannot span an await. The verdict and its
        // timestamp are then written together under the lock, so readers never see one without the
        // other.
        var available = await _setupAvailable(cancellationToken).ConfigureAwait(false);
        lock (_availabilityLock)
        {
            _availabilityCached = available;
            _availabilityCheckedUtc = now;
        }

        return available;
    }

    public async Task<BridgeCommandResponse> HandleAsync(BridgeCommandRequest request, CancellationToken cancellationToken)
    {
        switch (request.Command)
        {
            case BridgeCommands.SoundStatus:
            {
                // The endpoint is optional for status: a missing or empty value passes null to
                // GetStatusAsync. Any non-empty value must be valid, so whitespace-only input
                // trims to empty and is rejected.
                var rawEndpointId = request.GetPayload("endpointId");
                string? endpointId = null;
                if (!string.IsNullOrEmpty(rawEndpointId)
                    && !TryReadEndpointId(request, out endpointId, out var endpointInvalid))
                {
                    return endpointInvalid!;
                }

                return await EffectsAsync(
                    request,
                    () => _effects.GetStatusAsync(endpointId, cancellationToken),
                    cancellationToken).ConfigureAwait(false);
            }

            case BridgeCommands.SoundBind:
            {
                if (!TryReadEndpointId(request, out var endpointId, out var invalid))
                {
                    return invalid!;
                }

                return await EffectsAsync(
                    request,
                    () => _effects.BindEndpointAsync(endpointId, cancellationToken),
                    cancellationToken).ConfigureAwait(false);
            }

            case BridgeCommands.SoundApply:
            {
                // Validation short-circuits in the order endpoint, configuration,
                // volatileOverride, so the response names only the first bad field. Each helper
                // sets invalid when it fails, which is why the shared out variable is non-null at
                // the return. volatileOverride defaults to false when absent.
                if (!TryReadEndpointId(request, out var endpointId, out var invalid)
                    || !TryReadConfiguration(request, out var configuration, out invalid)
                    || !TryReadBool(request, "volatileOverride", required: false, out var volatileOverride, out invalid))
                {
                    return invalid!;
                }

                return await EffectsAsync(
                    request,
                    () => _effects.ApplyProfileAsync(endpointId, configuration!, volatileOverride, cancellationToken),
                    cancellationToken)
                    .ConfigureAwait(false);
            }

            case BridgeCommands.SoundClearOverride:
            {
                if (!TryReadEndpointId(request, out var endpointId, out var invalid))
                {
                    return invalid!;
                }

                return await EffectsAsync(
                    request,
                    () => _effects.ClearOverrideAsync(endpointId, cancellationToken),
                    cancellationToken).ConfigureAwait(false);
            }

            case BridgeCommands.SoundBypass:
            {
                // Unlike volatileOverride, bypass is required, so a missing value is rejected
                // rather than defaulting to false.
                if (!TryReadEndpointId(request, out var endpointId, out var invalid)
                    || !TryReadBool(request, "bypass", required: true, out var bypass, out invalid))
                {
                    return invalid!;
                }

                return await EffectsAsync(
                    request,
                    () => _effects.SetBypassAsync(endpointId, bypass, cancellationToken),
                    cancellationToken).ConfigureAwait(false);
            }

            // Setup commands bypass the effects gate. SetupAsync validates the endpoint id before
            // checking availability, so a malformed id yields invalid_payload even where setup is
            // unavailable.
            case BridgeCommands.SoundInspect:
                return await SetupAsync(
                    request,
                    (service, endpointId) => service.InspectAsync(endpointId, cancellationToken),
                    cancellationToken)
                    .ConfigureAwait(false);

            case BridgeCommands.SoundInstall:
                return await SetupAsync(
                    request,
                    (service, endpointId) => service.EnsureInstalledAsync(endpointId, cancellationToken),
                    cancellationToken)
                    .ConfigureAwait(false);

            case BridgeCommands.SoundRepair:
                return await SetupAsync(
                    request,
                    (service, endpointId) => service.RepairAsync(endpointId, cancellationToken),
                    cancellationToken)
                    .ConfigureAwait(false);

            case BridgeCommands.SoundRemove:
                return await SetupAsync(
                    request,
                    (service, endpointId) => service.RemoveAsync(endpointId, cancellationToken),
                    cancellationToken)
                    .ConfigureAwait(false);

            case BridgeCommands.SoundResume:
                return await SetupAsync(
                    request,
                    (service, endpointId) => service.ResumePendingActivationAsync(endpointId, cancellationToken),
                    cancellationToken)
                    .ConfigureAwait(false);

            // Any other command name gets "unsupported_command" with the name echoed in the
            // message.
            default:
                return BridgeCommandResponse.Failure(
                    request.RequestId,
                    request.Command,
                    "unsupported_command",
                    $"Unsupported command: {request.Command}");
        }
    }

    /// <summary>
    /// Whether <paramref name="endpointId"/> is a Windows render endpoint id:
    /// the render prefix followed by a braced GUID.
    /// </summary>
    public static bool IsRenderEndpointId(string? endpointId)
    {
        // Format "B" requires 32 hex digits in hyphenated groups inside braces. The prefix
        // followed by a braced GUID passes, while the same GUID without braces or with trailing
        // text fails.
        return !string.IsNullOrEmpty(endpointId)
            && endpointId.StartsWith(RenderEndpointPrefix, StringComparison.OrdinalIgnoreCase)
            && Guid.TryParseExact(endpointId.Substring(RenderEndpointPrefix.Length), "B", out _);
    }

    private async Task<BridgeCommandResponse> EffectsAsync(
        BridgeCommandRequest request,
        Func<Task<AudioEffectsStatusResult>> action,
        CancellationToken cancellationToken)
    {
        // Waiting honours cancellation, and a cancelled wait throws before the try, so no release
        // runs for a gate that was never taken. Once the gate is held, the finally releases it
        // even when the action throws, so one failed command does not block the next.
        await _effectsGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var result = await action().ConfigureAwait(false);
            return BridgeCommandResponse.Success(request.RequestId, request.Command, result);
        }
        finally
        {
            _effectsGate.Release();
        }
    }

    private async Task<BridgeCommandResponse> SetupAsync<T>(
        BridgeCommandRequest request,
        Func<IAudioEffectsSetupService, string, Task<T>> action,
        CancellationToken cancellationToken)
    {
        if (!TryReadEndpointId(request, out var endpointId, out var invalid))
        {
            return invalid!;
        }

        if (!await IsSetupAvailableAsync(cancellationToken).ConfigureAwait(false))
        {
            return BridgeCommandResponse.Failure(
                request.RequestId,
                request.Command,
                "sound_unavailable",
                "This EvnoTix Bridge does not include Sound Enhancements setup.");
        }

        // The availability check has already passed, using the cached verdict when it is still
        // current.
        var result = await action(_setup, endpointId).ConfigureAwait(false);
        return BridgeCommandResponse.Success(request.RequestId, request.Command, result);
    }

    /// <summary>
    /// Reads a required Windows render endpoint id.
    /// </summary>
    private static bool TryReadEndpointId(
        BridgeCommandRequest request, out string endpointId, out BridgeCommandResponse? invalid)
    {
        // A missing payload becomes an empty string, so endpointId is never null even on failure.
        // Leading and trailing spaces are trimmed before validation.
        endpointId = request.GetPayload("endpointId")?.Trim() ?? "";
        if (IsRenderEndpointId(endpointId))
        {
            invalid = null;
            return true;
        }

        invalid = Invalid(request, "Missing or invalid 'endpointId' (a Windows output id).");
        return false;
    }

    /// <summary>
    /// Reads the <c>ktap</c> Base64 payload into a
    /// <see cref="KtapConfiguration"/>. Fails closed on empty/oversized
    /// input, invalid Base64, or an undecodable configuration.
    /// </summary>
    private static bool TryReadConfiguration(
        BridgeCommandRequest request, out KtapConfiguration? configuration, out BridgeCommandResponse? invalid)
    {
        configuration = null;
        var raw = request.GetPayload("ktap");

        // Reject oversized input before decoding into the fixed-size buffer.
        var buffer = new byte[KtapCodec.MaximumPayloadLength];
        // Convert.TryFromBase64String returns false both for malformed Base64 and for decoded
        // bytes that exceed the buffer, so both end as the same invalid_payload. The decoder then
        // sees only the bytes actually written.
        if (string.IsNullOrEmpty(raw)
            || raw.Length > 424
            || !Convert.TryFromBase64String(raw, buffer, out var length)
            || !KtapCodec.TryDecode(buffer.AsSpan(0, length), out var decoded)
            || decoded == null)
        {
            invalid = Invalid(request, "Missing or invalid 'ktap' (an encoded equalizer configuration).");
            return false;
        }

        configuration = decoded;
        invalid = null;
        return true;
    }

    private static bool TryReadBool(
        BridgeCommandRequest request, string key, bool required, out bool value, out BridgeCommandResponse? invalid)
    {
        var raw = request.GetPayload(key);
        // Only an absent key takes the default; an empty or whitespace value for an optional flag
        // still reaches bool.TryParse and is rejected.
        if (raw == null && !required)
        {
            value = false;
            invalid = null;
            return true;
        }

        // bool.TryParse accepts "true" and "false" in any letter case, so "TRUE" passes while "1"
        // or "yes" fails.
        if (bool.TryParse(raw, out value))
        {
            invalid = null;
            return true;
        }

        invalid = Invalid(request, $"Missing or invalid '{key}' (true|false).");
        return false;
    }

    /// <summary>
    /// All payload validation failures share the "invalid_payload" kind and echo the request id and
    /// command.
    /// </summary>
    private static BridgeCommandResponse Invalid(BridgeCommandRequest request, string message) =>
        BridgeCommandResponse.Failure(request.RequestId, request.Command, "invalid_payload", message);
}
