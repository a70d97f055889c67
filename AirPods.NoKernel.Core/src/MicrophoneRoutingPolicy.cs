/*
 * Decides, on each poll of the active input devices, whether to move the default microphone off an
 * AirPods input onto a PC microphone. Evaluate returns a decision, and the caller reports the
 * outcome through Routed. After a successful route, if AirPods is still the default on a later
 * Evaluate, the policy takes that as the user's choice. It then stops routing until the AirPods
 * input disappears and comes back.
 */
namespace AirPods.NoKernel.Core;

public sealed record MicrophoneRoutingDecision(MicrophoneRoutingAction Action, string TargetEndpointId, string Reason)
{
    public static MicrophoneRoutingDecision Nothing(string reason) => new(MicrophoneRoutingAction.None, "", reason);
}

public sealed class MicrophoneRoutingPolicy
{
    private bool _airPodsInputPresent;
    private bool _routedThisConnection;
    private bool _userOverride;
    private string _lastTargetEndpointId = "";

    public bool UserOverride => _userOverride;

    public MicrophoneRoutingDecision Evaluate(bool enabled, IReadOnlyList<MicrophoneRoutingInput> activeInputs)
    {
        var airPodsInput = activeInputs.FirstOrDefault(input => input.IsAirPods);
        var airPodsNowPresent = airPodsInput is not null;
        // AirPods input is present now but was absent on the previous call, so this is a new
        // connection: clear the per-connection flags so routing can happen again.
        if (airPodsNowPresent && _airPodsInputPresent == false)
        {
            _routedThisConnection = false;
            _userOverride = false;
        }
        _airPodsInputPresent = airPodsNowPresent;

        if (!enabled)
        {
            return MicrophoneRoutingDecision.Nothing("disabled");
        }
        if (airPodsInput is null)
        {
            return MicrophoneRoutingDecision.Nothing("no_airpods_microphone");
        }
        if (!airPodsInput.IsDefault && !airPodsInput.IsDefaultForCommunications)
        {
            return MicrophoneRoutingDecision.Nothing("airpods_not_default");
        }
        if (_userOverride)
        {
            return MicrophoneRoutingDecision.Nothing("user_override");
        }
        // AirPods is the default again after a successful route, so the user switched back;
        // remember that and stop acting for this connection.
        if (_routedThisConnection)
        {
            _userOverride = true;
            return MicrophoneRoutingDecision.Nothing("user_chose_airpods_microphone");
        }

        // Prefer the endpoint last routed to, matched case-insensitively, and otherwise fall back
        // to the first non-AirPods input.
        var target = activeInputs.FirstOrDefault(input => !input.IsAirPods && input.EndpointId.Equals(_lastTargetEndpointId, StringComparison.OrdinalIgnoreCase))
                     ?? activeInputs.FirstOrDefault(input => !input.IsAirPods);
        if (target is null)
        {
            return MicrophoneRoutingDecision.Nothing("no_pc_microphone");
        }

        return new MicrophoneRoutingDecision(MicrophoneRoutingAction.RouteToPcMicrophone, target.EndpointId, "airpods_default_microphone");
    }

    public void Routed(string targetEndpointId, bool success)
    {
        // A failed route leaves the state unchanged, so the next Evaluate tries again.
        if (!success)
        {
            return;
        }
        _routedThisConnection = true;
        _lastTargetEndpointId = targetEndpointId;
    }
}
