namespace AirPods.NoKernel.Core;

/// <summary>
/// Limits wake attempts per device to a maximum count, spaced at least one interval apart.
/// </summary>
public sealed class DeviceAapWakePolicy
{
    public static readonly TimeSpan DefaultInterval = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Device ids match without regard to case. Each entry holds the attempt count and the time of
    /// the latest allowed attempt.
    /// </summary>
    private readonly Dictionary<string, (int Attempts, DateTimeOffset FirstAttempt)> _attempts = new(StringComparer.OrdinalIgnoreCase);

    public DeviceAapWakePolicy(TimeSpan? interval = null, int maxAttempts = 3)
    {
        Interval = interval ?? DefaultInterval;
        // A value below 1 is raised to 1, so at least one wake is always possible.
        MaxAttempts = Math.Max(1, maxAttempts);
    }

    public TimeSpan Interval { get; }

    public int MaxAttempts { get; }

    /// <summary>Returns true (and counts the attempt) if this wake call is allowed for the device.</summary>
    public bool TryBeginWake(string deviceId, DateTimeOffset now)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            return false;
        }

        if (_attempts.TryGetValue(deviceId, out var state))
        {
            // Spacing is measured from the last allowed attempt. With the defaults, attempts at 0
            // s, 20 s and 40 s pass and a fourth is refused.
            if (state.Attempts >= MaxAttempts || (now - state.FirstAttempt) < Interval)
            {
                return false;
            }
        }

        // For a new device, state is the default, so the count starts at 1.
        _attempts[deviceId] = (state.Attempts + 1, now);
        return true;
    }

    /// <summary>No further wakes needed this episode.</summary>
    public void MarkReady(string deviceId)
    {
        if (!string.IsNullOrWhiteSpace(deviceId))
        {
            // The count at the maximum blocks further wakes. MaxValue also makes the elapsed time
            // negative, which keeps the entry blocked until Forget.
            _attempts[deviceId] = (MaxAttempts, DateTimeOffset.MaxValue);
        }
    }

    /// <summary>Clears prior attempts so the next episode can wake again.</summary>
    public void Forget(string deviceId) => _attempts.Remove(deviceId ?? "");
}
