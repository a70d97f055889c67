/*
 * Decides whether to restart the audio effects graph for an endpoint, and restarts it when the
 * policy asks for that. Reconcile trims the endpoint id and asks the inspector whether the EvnoTix
 * endpoint effect CLSID is attached. It passes that answer, the stereo flag, the time and the
 * staleness hint to the policy. On a restart decision it calls the graph reset and records the
 * attempt on the policy. A single-slot semaphore lets one reconcile run at a time, and an
 * overlapping caller gets a busy result instead of waiting.
 */
namespace AirPods.NoKernel.Audio;

using System.Runtime.InteropServices;
using AirPods.NoKernel.Core;

public sealed record AudioEffectsReconnectResult(
    bool Restarted,
    bool RestartSucceeded,
    string Reason,
    string Method,
    string EndpointId);

public sealed class AudioEffectsReconnectCoordinator
{
    private readonly AudioEffectsReconnectPolicy _policy;
    private readonly IAudioEffectsEndpointInspector _inspector;
    private readonly IAudioEffectsGraphReset _reset;
    private readonly SemaphoreSlim _gate = new(1, 1);
    public const string BusyReason = "busy";

    public AudioEffectsReconnectCoordinator(
        AudioEffectsReconnectPolicy? policy = null,
        IAudioEffectsEndpointInspector? inspector = null,
        IAudioEffectsGraphReset? reset = null)
    {
        _policy = policy ?? new();
        _inspector = inspector ?? new WindowsAudioEffectsEndpointInspector();
        _reset = reset ?? new WindowsAudioEffectsGraphReset();
    }

    public AudioEffectsReconnectResult Reconcile(
        string endpointId,
        bool stereoActive,
        DateTimeOffset nowUtc,
        bool graphMayBeStale = false)
    {
        // Wait(0) never blocks, so an overlapping call returns Restarted false with BusyReason at
        // once; it returns before the try, so it never releases a slot it did not take.
        if (!_gate.Wait(0))
        {
            return new AudioEffectsReconnectResult(
                false,
                false,
                BusyReason,
                "",
                endpointId?.Trim() ?? "");
        }

        try
        {
            // A null, empty or whitespace id becomes "", which IsEvnoTixAttached reports as not
            // attached without calling the inspector.
            var eligibleEndpointId = string.IsNullOrWhiteSpace(endpointId) ? "" : endpointId.Trim();
            var evnoTixAttached = IsEvnoTixAttached(eligibleEndpointId);
            var decision = _policy.Observe(
                eligibleEndpointId,
                stereoActive,
                evnoTixAttached,
                nowUtc,
                graphMayBeStale);
            if (!decision.RestartGraph)
            {
                return new AudioEffectsReconnectResult(
                    false,
                    false,
                    decision.Reason,
                    "",
                    eligibleEndpointId);
            }

            var restart = _reset.Reset(eligibleEndpointId);
            // The attempt is recorded once Reset returns, whether restart.Ok is true or false; if
            // Reset throws, the attempt is not recorded, but the finally still frees the gate.
            _policy.MarkRestartAttempted(nowUtc);
            return new AudioEffectsReconnectResult(
                true,
                restart.Ok,
                decision.Reason,
                restart.Method,
                eligibleEndpointId);
        }
        finally
        {
            _gate.Release();
        }
    }

    private bool IsEvnoTixAttached(string endpointId)
    {
        if (string.IsNullOrWhiteSpace(endpointId))
        {
            return false;
        }

        try
        {
            var association = _inspector.InspectAssociation(endpointId);
            return association.Available &&
                association.Carries(BridgeAudioEffectsManifest.EndpointEffectClsid);
        }
        catch (Exception ex) when (ex is COMException
            or InvalidOperationException
            or UnauthorizedAccessException
            or IOException
            or ArgumentException)
        {
            return false;
        }
    }
}
