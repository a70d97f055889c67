/*
 * Decides when stereo playback is probably breaking up by counting weak RSSI readings, debounced
 * endpoint changes and specific transport errors in sliding time windows, each with its own
 * threshold. The RSSI, endpoint and transport observers take the lock, drop timestamps older than
 * their windows, record the event and call Evaluate. Evaluate enters Suspected once that signal's
 * count reaches its threshold and any post-reconnect cooldown has passed. Suspected then stays
 * until ObserveContext, MarkReconnectSucceeded or Reset clears the episode. Every call returns a
 * snapshot decision.
 */
namespace AirPods.NoKernel.Core;

/// <summary>
/// The three counts are the current queue lengths, and TimestampUtc is the caller's nowUtc rather
/// than a clock read.
/// </summary>
public sealed record ConnectionQualityDecision(
    ConnectionQualityState State,
    string Reason,
    bool NewlySuspected,
    int WeakRssiCount,
    int EndpointChangeCount,
    int TransportErrorCount,
    DateTimeOffset TimestampUtc);

/// <summary>
/// Deterministic evidence for audible audio breakup during stereo playback.
/// This policy classifies RSSI, endpoint and transport context within time windows.
/// </summary>
public sealed class ConnectionQualityPolicy
{
    /// <summary>
    /// A reading at or below this value counts as weak, so -85 counts and -84 does not.
    /// </summary>
    public const int DefaultWeakRssiThreshold = -85;
    public const int DefaultWeakRssiCount = 3;
    public const int DefaultEndpointChangeCount = 3;
    public const int DefaultTransportErrorCount = 2;

    public static readonly TimeSpan DefaultRssiWindow = TimeSpan.FromSeconds(10);
    public static readonly TimeSpan DefaultEndpointWindow = TimeSpan.FromSeconds(15);
    public static readonly TimeSpan DefaultTransportWindow = TimeSpan.FromSeconds(10);
    public static readonly TimeSpan DefaultEndpointDebounce = TimeSpan.FromMilliseconds(750);
    /// <summary>
    /// After a successful reconnect, no new suspicion is raised until this much time has passed,
    /// though events keep being counted.
    /// </summary>
    public static readonly TimeSpan DefaultReconnectCooldown = TimeSpan.FromSeconds(90);

    /// <summary>
    /// Guards the queues and state fields below; every public instance method takes it before
    /// reading or changing them.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Timestamps are queued in arrival order, and pruning stops at the first one still inside the
    /// window, so an earlier nowUtc queued behind a later one is kept until the later one expires.
    /// </summary>
    private readonly Queue<DateTimeOffset> _weakRssiEvents = [];
    private readonly Queue<DateTimeOffset> _endpointChangeEvents = [];
    private readonly Queue<DateTimeOffset> _transportErrorEvents = [];
    private readonly int _weakRssiThreshold;
    private readonly int _weakRssiCount;
    private readonly int _endpointChangeCount;
    private readonly int _transportErrorCount;
    private readonly TimeSpan _rssiWindow;
    private readonly TimeSpan _endpointWindow;
    private readonly TimeSpan _transportWindow;
    private readonly TimeSpan _endpointDebounce;
    private readonly TimeSpan _reconnectCooldown;

    private ConnectionQualityState _state;
    private string _reason = "";
    /// <summary>
    /// MinValue means no cooldown and no counted endpoint change, so the first cooldown and
    /// debounce comparisons pass.
    /// </summary>
    private DateTimeOffset _cooldownUntilUtc = DateTimeOffset.MinValue;
    private DateTimeOffset _lastEndpointChangeUtc = DateTimeOffset.MinValue;

    public ConnectionQualityPolicy(
        int weakRssiThreshold = DefaultWeakRssiThreshold,
        int weakRssiCount = DefaultWeakRssiCount,
        int endpointChangeCount = DefaultEndpointChangeCount,
        int transportErrorCount = DefaultTransportErrorCount,
        TimeSpan? rssiWindow = null,
        TimeSpan? endpointWindow = null,
        TimeSpan? transportWindow = null,
        TimeSpan? endpointDebounce = null,
        TimeSpan? reconnectCooldown = null)
    {
        // The threshold accepts any integer, while counts and the three windows must be greater
        // than zero or the constructor throws.
        _weakRssiThreshold = weakRssiThreshold;
        _weakRssiCount = Positive(weakRssiCount, nameof(weakRssiCount));
        _endpointChangeCount = Positive(endpointChangeCount, nameof(endpointChangeCount));
        _transportErrorCount = Positive(transportErrorCount, nameof(transportErrorCount));
        _rssiWindow = Positive(rssiWindow ?? DefaultRssiWindow, nameof(rssiWindow));
        _endpointWindow = Positive(endpointWindow ?? DefaultEndpointWindow, nameof(endpointWindow));
        _transportWindow = Positive(transportWindow ?? DefaultTransportWindow, nameof(transportWindow));
        _endpointDebounce = NonNegative(endpointDebounce ?? DefaultEndpointDebounce, nameof(endpointDebounce));
        _reconnectCooldown = NonNegative(reconnectCooldown ?? DefaultReconnectCooldown, nameof(reconnectCooldown));
    }

    public ConnectionQualityDecision ObserveContext(
        DateTimeOffset nowUtc,
        bool assistantEnabled,
        bool selectedStereoOutputActive,
        bool playbackActive)
    {
        lock (_gate)
        {
            Prune(nowUtc);
            if (!assistantEnabled)
            {
                // With the assistant off, the whole episode is cleared, including a Suspected
                // state.
                ResetEpisodeCore(ConnectionQualityState.Unknown);
            }
            else if (!playbackActive)
            {
                // Leaving playback also clears the episode; with stereo output selected the state
                // becomes Healthy, otherwise Unknown.
                ResetEpisodeCore(selectedStereoOutputActive ? ConnectionQualityState.Healthy : ConnectionQualityState.Unknown);
            }
            else if (selectedStereoOutputActive && _state == ConnectionQualityState.Unknown)
            {
                // During playback this only promotes Unknown to Healthy, so an existing Suspected
                // is left untouched.
                _state = ConnectionQualityState.Healthy;
            }
            return Snapshot(nowUtc, false);
        }
    }

    public ConnectionQualityDecision ObserveRssi(
        DateTimeOffset nowUtc,
        int rssi,
        bool selectedDeviceMatch,
        bool activeStereoPlayback)
    {
        lock (_gate)
        {
            // Outside stereo playback, readings are ignored without pruning, so the returned
            // counts may include expired entries.
            if (!activeStereoPlayback)
            {
                return Snapshot(nowUtc, false);
            }
            Prune(nowUtc);
            // Readings from another device are not counted but still reach Evaluate, which can
            // turn Unknown into Healthy.
            if (selectedDeviceMatch && rssi <= _weakRssiThreshold)
            {
                _weakRssiEvents.Enqueue(nowUtc);
                Prune(_weakRssiEvents, nowUtc - _rssiWindow);
            }
            // Example with defaults: readings of -90 at 0 s, 4 s and 8 s give a count of 3 and
            // Suspected at 8 s; if the third comes at 12 s instead, the 0 s entry is pruned and
            // the count is 2.
            return Evaluate(nowUtc, "weak_rssi", _weakRssiEvents.Count >= _weakRssiCount);
        }
    }

    public ConnectionQualityDecision ObserveEndpointChange(
        DateTimeOffset nowUtc,
        bool selectedAirPodsEndpointRelevant,
        bool playbackActive)
    {
        lock (_gate)
        {
            if (!selectedAirPodsEndpointRelevant || !playbackActive)
            {
                return Snapshot(nowUtc, false);
            }
            Prune(nowUtc);
            // A change closer than the debounce to the last counted one is dropped and does not
            // move the marker, so with 750 ms a burst at 0, 0.5 and 1.0 s counts only 0 and 1.0 s.
            if (nowUtc - _lastEndpointChangeUtc < _endpointDebounce)
            {
                return Snapshot(nowUtc, false);
            }
            _lastEndpointChangeUtc = nowUtc;
            _endpointChangeEvents.Enqueue(nowUtc);
            Prune(_endpointChangeEvents, nowUtc - _endpointWindow);
            // With defaults, three counted changes within 15 s raise endpoint_flapping.
            return Evaluate(nowUtc, "endpoint_flapping", _endpointChangeEvents.Count >= _endpointChangeCount);
        }
    }

    public ConnectionQualityDecision ObserveTransport(
        DateTimeOffset nowUtc,
        string? transportErrorKind,
        bool activeStereoPlayback)
    {
        lock (_gate)
        {
            if (!activeStereoPlayback)
            {
                return Snapshot(nowUtc, false);
            }
            Prune(nowUtc);
            if (IsDegradedTransportError(transportErrorKind))
            {
                _transportErrorEvents.Enqueue(nowUtc);
                Prune(_transportErrorEvents, nowUtc - _transportWindow);
            }
            else
            {
                // Any other outcome, including null, breaks the streak, so the count tracks
                // consecutive degraded errors inside the window.
                _transportErrorEvents.Clear();
            }
            return Evaluate(nowUtc, "aap_transport_failure", _transportErrorEvents.Count >= _transportErrorCount);
        }
    }

    /// <summary>
    /// Clears the episode to Healthy and starts the cooldown; during it, Evaluate reports Healthy
    /// even when a threshold is reached.
    /// </summary>
    public ConnectionQualityDecision MarkReconnectSucceeded(DateTimeOffset nowUtc)
    {
        lock (_gate)
        {
            ResetEpisodeCore(ConnectionQualityState.Healthy);
            _cooldownUntilUtc = nowUtc + _reconnectCooldown;
            return Snapshot(nowUtc, false);
        }
    }

    public ConnectionQualityDecision Reset(DateTimeOffset nowUtc)
    {
        lock (_gate)
        {
            ResetEpisodeCore(ConnectionQualityState.Unknown);
            return Snapshot(nowUtc, false);
        }
    }

    public ConnectionQualityDecision Current(DateTimeOffset nowUtc)
    {
        lock (_gate)
        {
            Prune(nowUtc);
            return Snapshot(nowUtc, false);
        }
    }

    /// <summary>
    /// Only these two kinds, compared case-insensitively, count as degraded.
    /// </summary>
    public static bool IsDegradedTransportError(string? errorKind) =>
        string.Equals(errorKind, "STATUS_IO_TIMEOUT", StringComparison.OrdinalIgnoreCase)
        || string.Equals(errorKind, "STATUS_INVALID_DEVICE_STATE", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only the just-observed signal's count is checked, and reason names that signal. Once
    /// Suspected, state and reason are kept and NewlySuspected is false, so only the first crossing
    /// reports true. Any other case sets Healthy, which also turns Unknown into Healthy.
    /// </summary>
    private ConnectionQualityDecision Evaluate(DateTimeOffset nowUtc, string reason, bool thresholdReached)
    {
        if (_state == ConnectionQualityState.Suspected)
        {
            return Snapshot(nowUtc, false);
        }
        if (thresholdReached && nowUtc >= _cooldownUntilUtc)
        {
            _state = ConnectionQualityState.Suspected;
            _reason = reason;
            return Snapshot(nowUtc, true);
        }
        _state = ConnectionQualityState.Healthy;
        _reason = "";
        return Snapshot(nowUtc, false);
    }

    private void Prune(DateTimeOffset nowUtc)
    {
        Prune(_weakRssiEvents, nowUtc - _rssiWindow);
        Prune(_endpointChangeEvents, nowUtc - _endpointWindow);
        Prune(_transportErrorEvents, nowUtc - _transportWindow);
    }

    private static void Prune(Queue<DateTimeOffset> events, DateTimeOffset cutoffUtc)
    {
        // Strict less-than keeps an event exactly at the cutoff, so a 10 s window still counts one
        // from exactly 10 s ago.
        while (events.TryPeek(out var timestamp) && timestamp < cutoffUtc)
        {
            events.Dequeue();
        }
    }

    /// <summary>
    /// Clears all evidence and the debounce marker but not the cooldown, so a reset right after a
    /// reconnect still honours it.
    /// </summary>
    private void ResetEpisodeCore(ConnectionQualityState state)
    {
        _weakRssiEvents.Clear();
        _endpointChangeEvents.Clear();
        _transportErrorEvents.Clear();
        _lastEndpointChangeUtc = DateTimeOffset.MinValue;
        _state = state;
        _reason = "";
    }

    private ConnectionQualityDecision Snapshot(DateTimeOffset nowUtc, bool newlySuspected) =>
        new(
            _state,
            _reason,
            newlySuspected,
            _weakRssiEvents.Count,
            _endpointChangeEvents.Count,
            _transportErrorEvents.Count,
            nowUtc);

    private static int Positive(int value, string parameterName)
    {
        if (value <= 0)
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
        return value;
    }

    private static TimeSpan Positive(TimeSpan value, string parameterName)
    {
        if (value <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
        return value;
    }

    /// <summary>
    /// Zero is allowed here, which turns off the debounce or the cooldown.
    /// </summary>
    private static TimeSpan NonNegative(TimeSpan value, string parameterName)
    {
        if (value < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
        return value;
    }
}
