/*
 * Keeps one snapshot per device ID, matched case-insensitively, with every access behind one lock.
 * Each created or invalidated session gets a token carrying a new generation number. Update
 * applies a change only while the caller's token still matches, so holders of pre-Invalidate
 * tokens are rejected.
 */
namespace AirPods.NoKernel.Core;

public sealed class DeviceSessionRegistry
{
    private readonly object _gate = new();
    private readonly Dictionary<string, DeviceRuntimeSnapshot> _sessions = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One counter shared by all devices; for example, Ensure("A") issues 1, Ensure("B") issues 2,
    /// then Invalidate("A") issues 3.
    /// </summary>
    private long _generation;

    public DeviceRuntimeSnapshot Ensure(string deviceId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceId);
        lock (_gate)
        {
            if (_sessions.TryGetValue(deviceId, out var existing)) return existing;
            var snapshot = new DeviceRuntimeSnapshot(
                new DeviceSessionToken(deviceId, ++_generation),
                new ConnectionLiveInputs(),
                BatterySnapshot.Unknown,
                DriverBridgeStatus.NotInstalled(DateTimeOffset.MinValue));
            _sessions.Add(deviceId, snapshot);
            return snapshot;
        }
    }

    public DeviceRuntimeSnapshot? Find(string deviceId)
    {
        lock (_gate) return _sessions.GetValueOrDefault(deviceId);
    }

    public DeviceRuntimeSnapshot[] All()
    {
        lock (_gate) return _sessions.Values.ToArray();
    }

    public bool Update(DeviceSessionToken token, Func<DeviceRuntimeSnapshot, DeviceRuntimeSnapshot> update)
    {
        lock (_gate)
        {
            // A stale token is a no-op that returns false; for example, a generation 1 token is
            // rejected after Invalidate has issued 3.
            if (!_sessions.TryGetValue(token.DeviceId, out var current) || current.Token != token) return false;
            // The token is reassigned after the callback, so an update cannot change the session's
            // identity.
            _sessions[token.DeviceId] = update(current) with { Token = token };
            return true;
        }
    }

    public DeviceSessionToken Invalidate(string deviceId)
    {
        lock (_gate)
        {
            // The lock is reentrant, so Ensure can take it again here; an unknown device is
            // created first and then immediately receives a newer token.
            var current = Ensure(deviceId);
            var token = new DeviceSessionToken(deviceId, ++_generation);
            _sessions[deviceId] = current with
            {
                Token = token,
                StartedUtc = DateTimeOffset.UtcNow,
                ConnectionInputs = new ConnectionLiveInputs(),
                Bridge = DriverBridgeStatus.NotInstalled(DateTimeOffset.MinValue),
                Wear = null,
                Operation = null
            };
            return token;
        }
    }

    public void Remove(string deviceId)
    {
        lock (_gate) _sessions.Remove(deviceId);
    }

    public string? CurrentOutputDeviceId(DateTimeOffset now)
    {
        var current = All().Where(s => s.Connection(now).IsCurrentOutput).ToArray();
        // This also returns null when no session is the current output.
        return current.Length == 1 ? current[0].Token.DeviceId : null; // two candidates are ambiguous, not random
    }
}
