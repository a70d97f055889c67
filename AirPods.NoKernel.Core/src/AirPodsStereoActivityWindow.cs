/*
 * Decides whether stereo playback counts as active. It stays true for a grace period, eight
 * seconds by default, after the last stereo observation, unless hands-free output ends it at once.
 */
namespace AirPods.NoKernel.Core;

public sealed class AirPodsStereoActivityWindow
{
    public static readonly TimeSpan DefaultGrace = TimeSpan.FromSeconds(8);

    private DateTimeOffset _lastStereoActiveUtc = DateTimeOffset.MinValue;
    private readonly TimeSpan _grace;

    public AirPodsStereoActivityWindow(TimeSpan? grace = null)
    {
        _grace = grace ?? DefaultGrace;
    }

    public bool Observe(bool stereoActive, bool handsFreeOutputActive, DateTimeOffset nowUtc)
    {
        if (stereoActive)
        {
            _lastStereoActiveUtc = nowUtc;
            return true;
        }

        // Hands-free output clears the window immediately instead of letting the grace period run
        // out.
        if (handsFreeOutputActive)
        {
            _lastStereoActiveUtc = DateTimeOffset.MinValue;
            return false;
        }

        return IsActive(nowUtc);
    }

    /// <summary>
    /// MinValue means stereo was never seen. With an 8 s grace and stereo last seen at 10:00:00,
    /// this stays true through 10:00:08 inclusive.
    /// </summary>
    public bool IsActive(DateTimeOffset nowUtc) =>
        _lastStereoActiveUtc != DateTimeOffset.MinValue &&
        nowUtc - _lastStereoActiveUtc <= _grace;

    public void Reset() => _lastStereoActiveUtc = DateTimeOffset.MinValue;
}
