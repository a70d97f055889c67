namespace AirPods.NoKernel.Core;

/// <summary>
/// Picks one candidate AirPods address from repeated nearby Bluetooth LE advertisements.
/// The lock is intentionally sticky: a stronger nearby unit must prove sustained dominance
/// before it takes over the lock.
/// </summary>
public sealed class NearbyCandidateLock
{
    public const string StableBasis = "stable_ble_candidate";
    public const int DefaultMinSightings = 3;
    public const int DefaultTakeoverMarginDb = 12;
    public static readonly TimeSpan DefaultCandidateTtl = TimeSpan.FromSeconds(20);

    private readonly TimeSpan _candidateTtl;
    private readonly int _minSightings;
    private readonly int _takeoverMarginDb;
    /// <summary>
    /// Addresses compare case-insensitively here and in every lock comparison, so "AA:BB" and
    /// "aa:bb" are one candidate.
    /// </summary>
    private readonly Dictionary<string, Candidate> _candidates = new(StringComparer.OrdinalIgnoreCase);
    private string _lockedAddress = "";

    public NearbyCandidateLock(
        TimeSpan? candidateTtl = null,
        int minSightings = DefaultMinSightings,
        int takeoverMarginDb = DefaultTakeoverMarginDb)
    {
        _candidateTtl = candidateTtl ?? DefaultCandidateTtl;
        // Clamped so that one sighting is the smallest possible requirement; a zero or negative
        // argument would otherwise make every candidate steady at once.
        _minSightings = Math.Max(1, minSightings);
        // A negative margin is clamped to 0, so takeover needs at least an equal-or-stronger
        // signal.
        _takeoverMarginDb = Math.Max(0, takeoverMarginDb);
    }

    public string LockedAddress => _lockedAddress;

    public string Observe(string address, short rssi, DateTimeOffset timestamp)
    {
        if (string.IsNullOrWhiteSpace(address))
            return "";

        // Pruning runs before the lookup, so an entry expired by this timestamp is already gone
        // and an expired lock is cleared before election.
        Prune(timestamp);

        // A sighting after a gap longer than the TTL restarts the count at zero and drops the
        // smoothed value, so a returning unit must earn its minimum sightings again.
        if (!_candidates.TryGetValue(address, out var candidate) ||
            timestamp - candidate.LastSeen > _candidateTtl)
        {
            candidate = new Candidate(timestamp, 0, rssi);
        }

        _candidates[address] = candidate with
        {
            LastSeen = timestamp,
            Count = candidate.Count + 1,
            SmoothedRssi = Smooth(candidate.SmoothedRssi, rssi),
        };

        Elect(timestamp);
        // Only the locked address reports the stable basis; every other sighting, including one
        // that just lost the lock, returns an empty string.
        return string.Equals(address, _lockedAddress, StringComparison.OrdinalIgnoreCase)
            ? StableBasis
            : "";
    }

    public void Reset()
    {
        _candidates.Clear();
        _lockedAddress = "";
    }

    private void Elect(DateTimeOffset timestamp)
    {
        var strongest = _candidates
            .Where(item => IsSteady(item.Value, timestamp))
            .OrderByDescending(item => item.Value.SmoothedRssi)
            .Select(item => (Address: item.Key, Rssi: item.Value.SmoothedRssi))
            .FirstOrDefault();

        // No candidate is steady yet, so the current lock, even an empty one, is left unchanged.
        if (string.IsNullOrEmpty(strongest.Address))
            return;

        // The lock is lost outright when its address was pruned, was never set, or has too few
        // sightings; then the strongest steady candidate takes it with no margin.
        if (!_candidates.TryGetValue(_lockedAddress, out var locked) ||
            !IsSteady(locked, timestamp))
        {
            _lockedAddress = strongest.Address;
            return;
        }

        // A steady rival replaces a steady lock only when its smoothed RSSI beats the lock by at
        // least the margin; with the default 12 dB, a lock at -70 yields to -58 but not to -59.
        // Ties and smaller leads keep the current lock.
        if (strongest.Rssi >= locked.SmoothedRssi + _takeoverMarginDb)
            _lockedAddress = strongest.Address;
    }

    private bool IsSteady(Candidate candidate, DateTimeOffset timestamp)
    {
        return timestamp - candidate.LastSeen <= _candidateTtl &&
               candidate.Count >= _minSightings;
    }

    private void Prune(DateTimeOffset timestamp)
    {
        foreach (var expired in _candidates
            .Where(item => timestamp - item.Value.LastSeen > _candidateTtl)
            .Select(item => item.Key)
            .ToArray())
        {
            _candidates.Remove(expired);
            if (string.Equals(expired, _lockedAddress, StringComparison.OrdinalIgnoreCase))
                _lockedAddress = "";
        }
    }

    /// <summary>
    /// Example: current -60 with a new sample of -72 gives (-120 - 72) / 3 = -64. A sample of
    /// exactly 0 leaves the next call treating the value as unset.
    /// </summary>
    private static double Smooth(double current, short rssi)
    {
        // A zero current value takes the new sample as is; otherwise the previous
        // signal weighs 2/3 and the new sample 1/3.
        return current == 0 ? rssi : ((current * 2) + rssi) / 3;
    }

    private sealed record Candidate(DateTimeOffset LastSeen, int Count, double SmoothedRssi);
}

/// <summary>
/// Answers whether the active Noise Control control may be shown enabled. When a
/// ready state is only being held through a transient outage, callers see
/// <see cref="NoiseControlGateResult.Held"/> set.
/// </summary>
public readonly record struct NoiseControlGateResult(
    bool Available,
    string Status,
    NoiseControlLockReason Reason,
    bool Held)
{
    /// <summary>
    /// True only when exposure or firmware genuinely cannot support noise control
    /// here.
    /// </summary>
    public bool ShowInstall => !Available
        && (Reason is NoiseControlLockReason.UnsupportedByExposure
            or NoiseControlLockReason.NoiseControlDisabled
            or NoiseControlLockReason.FirmwareTooOld);
}

/// <summary>
/// Gates the Active Noise Control affordance on driver evidence, and holds the last
/// ready state for a short grace window so a brief restart does not flicker it off.
/// </summary>
public sealed class NoiseControlAvailabilityGate
{
    public static readonly TimeSpan DefaultGrace = TimeSpan.FromSeconds(20);

    private readonly TimeSpan _grace;
    private string _deviceId;
    private DateTimeOffset? _lastReadyUtc;
    private readonly HashSet<string> _readySeenThisConnection;

    public NoiseControlAvailabilityGate(TimeSpan? grace = null)
    {
        _grace = grace ?? DefaultGrace;
        _deviceId = "";
        _readySeenThisConnection = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <param name="available">Driver says noise control is usable right now.</param>
    /// <param name="status">Driver status; surfaced as-is when not available.</param>
    /// <param name="reason">Driver lock reason as-is.</param>
    /// <param name="now">Current time, UTC, injected for testability.</param>
    public NoiseControlGateResult Evaluate(
        string deviceId,
        bool available,
        string status,
        NoiseControlLockReason reason,
        DateTimeOffset now)
    {
        var normalized = DeviceIdentityOwnership.BluetoothKey(deviceId);
        // Falls back to the raw ID when no Bluetooth key can be derived, with null treated as
        // empty.
        if (normalized.Length == 0) normalized = deviceId ?? "";
        // Switching devices drops the ready timestamp, so the grace window never carries from one
        // device to another; the per-connection set is kept per device.
        if (!normalized.Equals(_deviceId, StringComparison.OrdinalIgnoreCase))
        {
            _deviceId = normalized;
            _lastReadyUtc = null;
        }

        if (available)
        {
            _lastReadyUtc = now;
            _readySeenThisConnection.Add(normalized);
            return new NoiseControlGateResult(true, "Ready", NoiseControlLockReason.None, Held: false);
        }

        // Warming up is the normal beat right after connect and after a driver
        // restart. If this connection already saw the driver ready, hold instead
        // of showing a loading state.
        if (reason == NoiseControlLockReason.WarmingUp &&
            _readySeenThisConnection.Contains(normalized))
        {
            return new NoiseControlGateResult(true, "Ready", NoiseControlLockReason.None, Held: true);
        }

        // Other transient reasons are held only within the grace window from the last ready
        // report; with the default 20 seconds, ready at t=0 holds until just before t=20.
        if (IsTransient(reason) &&
            _lastReadyUtc is { } readyAt &&
            now - readyAt < _grace)
        {
            return new NoiseControlGateResult(
                Available: true,
                Status: "Ready",
                Reason: NoiseControlLockReason.None,
                Held: true);
        }

        // A confirmed-unavailable state clears the hold memory below; a transient
        // one does not.
        if (!IsTransient(reason))
        {
            _lastReadyUtc = null;
            _readySeenThisConnection.Remove(normalized);
        }
        return new NoiseControlGateResult(false, status ?? "", reason, Held: false);
    }

    public void Reset()
    {
        _deviceId = "";
        _lastReadyUtc = null;
        _readySeenThisConnection.Clear();
    }

    /// <summary>
    /// Drops connection-readiness memory for one device without disturbing others.
    /// </summary>
    public void Forget(string deviceId)
    {
        var normalized = DeviceIdentityOwnership.BluetoothKey(deviceId);
        // Uses the same key fallback as Evaluate, so Forget removes the entry Evaluate added.
        _readySeenThisConnection.Remove(normalized.Length == 0 ? deviceId ?? "" : normalized);
    }

    public static bool IsTransient(NoiseControlLockReason reason)
    {
        return reason is NoiseControlLockReason.WarmingUp
            or NoiseControlLockReason.DriverNotReady
            or NoiseControlLockReason.NoReadyBridge;
    }
}

/// <summary>
/// Per-device persisted state for Noise Control:
///
/// 1. RequestedMode — what the user last asked for.
/// 2. ConfirmedMode — what was last confirmed.
/// 3. LastCommandUtc / LastResult — when the last command ran and how it ended.
/// </summary>
public sealed record NoiseControlDeviceState(
    string RequestedMode,
    string ConfirmedMode,
    DateTimeOffset? LastCommandUtc,
    string LastResult);

/// <summary>
/// Pure mutations over per-device Noise Control state held in the settings.
/// Callers own file I/O.
/// </summary>
public static class NoiseControlStateStore
{
    public static NoiseControlDeviceState Get(NoKernelSettings settings, string deviceId)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var entry = settings.SavedDevices.FirstOrDefault(item =>
            item.Id.Equals(deviceId, StringComparison.OrdinalIgnoreCase));
        return new NoiseControlDeviceState(
            RequestedMode: entry?.LastRequestedNoiseMode ?? "",
            ConfirmedMode: entry?.LastConfirmedNoiseMode ?? "",
            LastCommandUtc: entry?.LastNoiseCommandUtc,
            LastResult: entry?.LastNoiseCommandResult ?? "");
    }

    public static NoKernelSettings RecordRequested(
        NoKernelSettings settings,
        string deviceId,
        string mode,
        DateTimeOffset nowUtc)
    {
        return Map(settings, deviceId, device => device with
        {
            LastRequestedNoiseMode = mode,
            LastNoiseCommandUtc = nowUtc,
            LastNoiseCommandResult = "pending",
        });
    }

    public static NoKernelSettings RecordConfirmed(
        NoKernelSettings settings,
        string deviceId,
        string mode,
        DateTimeOffset nowUtc)
    {
        // Confirming also overwrites the requested mode, so a pending request for another mode is
        // replaced.
        return Map(settings, deviceId, device => device with
        {
            LastConfirmedNoiseMode = mode,
            LastRequestedNoiseMode = mode,
            LastNoiseCommandUtc = nowUtc,
            LastNoiseCommandResult = "confirmed",
        });
    }

    /// <summary>
    /// Only the result and time change; the requested and confirmed modes stay as they were.
    /// </summary>
    public static NoKernelSettings RecordFailed(
        NoKernelSettings settings,
        string deviceId,
        string errorType,
        DateTimeOffset nowUtc)
    {
        return Map(settings, deviceId, device => device with
        {
            LastNoiseCommandUtc = nowUtc,
            LastNoiseCommandResult = string.IsNullOrWhiteSpace(errorType)
                ? "failed"
                : $"failed:{errorType}",
        });
    }

    /// <summary>
    /// Stores the observed mode as confirmed while leaving the requested mode untouched, so the two
    /// can differ afterwards.
    /// </summary>
    public static NoKernelSettings RecordNotApplied(
        NoKernelSettings settings,
        string deviceId,
        string observedMode,
        string errorType,
        DateTimeOffset nowUtc)
    {
        return Map(settings, deviceId, device => device with
        {
            LastConfirmedNoiseMode = observedMode,
            LastNoiseCommandUtc = nowUtc,
            LastNoiseCommandResult = string.IsNullOrWhiteSpace(errorType)
                ? "failed"
                : $"failed:{errorType}",
        });
    }

    private static NoKernelSettings Map(
        NoKernelSettings settings,
        string deviceId,
        Func<SavedNoKernelDevice, SavedNoKernelDevice> update)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // A blank ID returns the same settings instance with no change; an unknown ID returns a
        // copy with identical devices.
        if (string.IsNullOrWhiteSpace(deviceId))
            return settings;

        // Every saved device with a matching ID is updated, not just the first; Get reads only the
        // first match.
        var devices = settings.SavedDevices
            .Select(item => item.Id.Equals(deviceId, StringComparison.OrdinalIgnoreCase)
                ? update(item)
                : item)
            .ToArray();
        return settings with { SavedDevices = devices };
    }
}

/// <summary>
/// Decides, at most once per device per process, whether to automatically restore a
/// non-default Noise Control mode after a driver restart.
/// </summary>
public sealed class NoiseControlRestorePolicy
{
    private readonly HashSet<string> _restoredDeviceIds = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the mode to restore, or null when a restore should not be attempted
    /// (unknown device, unsupported device, already restored this process lifetime,
    /// no previously confirmed mode, default mode, or a driver that is not ready).
    /// </summary>
    public string? TryBeginRestore(
        string deviceId,
        bool supportsNoiseControl,
        bool driverReady,
        NoiseControlDeviceState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Rejections here do not mark the device, so a call once the driver is ready can still
        // restore.
        if (string.IsNullOrWhiteSpace(deviceId) ||
            !supportsNoiseControl ||
            !driverReady ||
            _restoredDeviceIds.Contains(deviceId))
        {
            return null;
        }

        // Prefer the confirmed mode; fall back to the requested one only when nothing has
        // been confirmed yet.
        var candidate = !string.IsNullOrWhiteSpace(state.ConfirmedMode)
            ? state.ConfirmedMode
            : state.RequestedMode;
        // The device is marked as attempted even when nothing is restored, so a blank, unparsable
        // or Off mode is not re-examined on later calls this process.
        if (string.IsNullOrWhiteSpace(candidate) ||
            !BridgeEnumParsing.TryParseNoiseMode(candidate, out var parsed) ||
            parsed == BridgeNoiseMode.Off)
        {
            _restoredDeviceIds.Add(deviceId);
            return null;
        }

        _restoredDeviceIds.Add(deviceId);
        return candidate;
    }

    public void Reset()
    {
        _restoredDeviceIds.Clear();
    }

    /// <summary>
    /// Forgets one device's restore-attempt memory, so a later same-process reconnect
    /// may restore the remembered mode again.
    /// </summary>
    public void Forget(string deviceId)
    {
        _restoredDeviceIds.Remove(deviceId ?? "");
    }

    /// <summary>True once a restore has been attempted for this device this process.</summary>
    public bool HasRestored(string deviceId)
    {
        return _restoredDeviceIds.Contains(deviceId ?? "");
    }
}

/// <summary>
/// Turns a raw driver error type / status string into a sentence a user can act on.
/// Deliberately conservative: any status that looks like a protocol token (no spaces,
/// an underscore, a hex prefix, or fewer than three words) is replaced rather than
/// shown verbatim.
/// </summary>
public static class NoiseControlFriendlyText
{
    public static string Reason(string? errorType, string? statusMessage)
    {
        var token = (errorType ?? "").Trim();
        var status = DriverUserFacingText.Clean(statusMessage ?? "");

        // Readiness tokens are checked before unsupported tokens, so a token matching both gets
        // the getting-ready text.
        if (token.Contains("DriverNotReady", StringComparison.OrdinalIgnoreCase) ||
            token.Contains("no_ready_aap", StringComparison.OrdinalIgnoreCase) ||
            token.Contains("warming", StringComparison.OrdinalIgnoreCase))
            return "AirPods controls are getting ready. Put AirPods in your ears, play audio, then try again.";
        if (token.Contains("not_implemented", StringComparison.OrdinalIgnoreCase) ||
            token.Contains("unsupported", StringComparison.OrdinalIgnoreCase))
            return "Not supported by this driver build.";
        // Driver status is shown only when it is non-blank, does not mention "command failed" and
        // passes the readability test; otherwise the generic sentence is used.
        if (!string.IsNullOrWhiteSpace(status) &&
            !status.Contains("command failed", StringComparison.OrdinalIgnoreCase) &&
            LooksHumanReadable(status))
        {
            return status;
        }
        return "Could not change Noise Control. Make sure AirPods are connected and playing audio.";
    }

    private static bool LooksHumanReadable(string text)
    {
        // Example: "Device is busy" passes with three words; "busy now", "ERR_TIMEOUT" and "0x1F
        // failed here" are rejected.
        if (!text.Contains(' ') || text.Contains('_') || text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            return false;
        return text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length >= 3;
    }
}

/// <summary>
/// Local diagnostic record for a noise-control command. The device ID passes through
/// the privacy sanitizer before it reaches the log.
/// </summary>
public static class NoiseControlDiagnostics
{
    public static Task WriteAsync(
        string deviceId,
        string requestedMode,
        string confirmedMode,
        NoiseControlPhase phase,
        string result,
        string errorType,
        bool privacyMode,
        CancellationToken cancellationToken = default)
    {
        // A new log object is created on each call, using the given privacy mode.
        var log = new JsonlLog(NoKernelLogPaths.NoiseControlState) { PrivacyMode = privacyMode };
        return log.WriteAsync(new
        {
            timestampUtc = DateTimeOffset.UtcNow,
            deviceId = PrivacySanitizer.SanitizeIdentifier(deviceId, true),
            requestedMode,
            confirmedMode,
            phase = phase.ToString(),
            result,
            errorType,
        }, cancellationToken);
    }
}
