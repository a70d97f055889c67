/*
 * Decides from repeated observations of the output endpoint and its stereo state whether the
 * effects graph should be restarted. The first Observe call only records state. Each later call
 * compares against the previous observation and then replaces it. A caller that acts on a restart
 * should call MarkRestartAttempted, which sets a cooldown during which Observe returns no restart.
 * All state is guarded by one lock.
 */
namespace AirPods.NoKernel.Core;

public sealed record AudioEffectsReconnectDecision(bool RestartGraph, string Reason);

/// <summary>
/// Pure transition detector for route/render rebuilds.
/// </summary>
public sealed class AudioEffectsReconnectPolicy
{
    public static readonly TimeSpan DefaultCooldown = TimeSpan.FromSeconds(20);

    private readonly TimeSpan _cooldown;
    private readonly object _gate = new();
    private string _endpointId = "";
    private bool _primed;
    private bool _stereoActive;
    private DateTimeOffset _cooldownUntilUtc = DateTimeOffset.MinValue;

    public AudioEffectsReconnectPolicy(TimeSpan? cooldown = null)
    {
        // A zero or negative cooldown is rejected; null selects the 20-second default.
        if (cooldown is not null && cooldown.Value <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(cooldown));
        _cooldown = cooldown ?? DefaultCooldown;
    }

    public AudioEffectsReconnectDecision Observe(string endpointId, bool stereoActive, bool evnoTixAttached, DateTimeOffset nowUtc, bool graphMayBeStale = false)
    {
        lock (_gate)
        {
            // Blank or whitespace ids become an empty string, so they count as a missing endpoint.
            var current = string.IsNullOrWhiteSpace(endpointId) ? "" : endpointId.Trim();
            if (!_primed)
            {
                Remember(current, stereoActive);
                _primed = true;
                return new(false, "primed");
            }

            var previousEndpoint = _endpointId;
            var previousStereo = _stereoActive;
            // State is remembered before the early returns, so a change seen while detached,
            // stereo-inactive or cooling down is consumed and will not trigger a restart on a
            // later call.
            Remember(current, stereoActive);

            if (string.IsNullOrWhiteSpace(current)) return new(false, "endpoint_missing");
            if (!evnoTixAttached) return new(false, "not_attached");
            if (!stereoActive) return new(false, "stereo_inactive");
            if (nowUtc < _cooldownUntilUtc) return new(false, "cooldown");

            // Order matters: stereo coming back wins over an endpoint change, and an empty
            // previous endpoint is never treated as a rebuild.
            if (!previousStereo) return new(true, "stereo_returned");
            if (!string.IsNullOrWhiteSpace(previousEndpoint)
                && !previousEndpoint.Equals(current, StringComparison.OrdinalIgnoreCase))
                return new(true, "endpoint_rebuilt");
            if (graphMayBeStale) return new(true, "stale_graph");
            return new(false, "unchanged");
        }
    }

    public void MarkRestartAttempted(DateTimeOffset nowUtc)
    {
        lock (_gate) _cooldownUntilUtc = nowUtc + _cooldown;
    }

    private void Remember(string endpointId, bool stereoActive)
    {
        _endpointId = endpointId;
        _stereoActive = stereoActive;
    }
}
