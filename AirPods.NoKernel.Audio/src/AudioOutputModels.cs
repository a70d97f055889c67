/*
 * Holds records describing an audio output endpoint and the outcome of switching the default
 * output, and maps a default endpoint's identity to a logical string key.
 */
using AirPods.NoKernel.Core;

namespace AirPods.NoKernel.Audio;

public sealed record AudioOutputEndpoint(
    string EndpointId,
    string DisplayName,
    bool IsDefault,
    bool IsAirPodsCandidate,
    string Confidence,
    string[] MatchBasis,
    bool IsSelectedDeviceMatch,
    int State,
    bool IsDefaultForCommunications = false);

public sealed record AudioOutputSwitchResult(
    bool Success,
    string MethodUsed,
    string TargetEndpointId,
    string TargetDisplayNameSanitized,
    string PreviousDefaultOutput,
    string NewDefaultOutput,
    bool VerifiedByResolver,
    string ErrorKind,
    string ErrorMessageSanitized,
    DateTimeOffset Timestamp,
    string PreviousDefaultEndpointId = "");

public static class AudioOutputChangePolicy
{
    public static string LogicalOutputKey(AudioEndpointIdentity identity)
    {
        // Null, non-default or id-less identities all yield an empty key.
        if (identity is null || !identity.IsDefault || string.IsNullOrWhiteSpace(identity.EndpointId))
        {
            return string.Empty;
        }

        if (!AudioDeviceIdentityResolver.IsStrongAirPodsMatch(identity))
        {
            return "endpoint:" + identity.EndpointId.Trim();
        }

        // Strong AirPods matches are keyed by selected-device match, then Bluetooth address, then
        // container id, so their key never depends on the endpoint id.
        if (identity.IsSelectedDeviceMatch)
        {
            return "airpods:selected";
        }

        if (!string.IsNullOrWhiteSpace(identity.BluetoothAddress))
        {
            return "airpods:bluetooth:" + identity.BluetoothAddress.Trim();
        }

        if (!string.IsNullOrWhiteSpace(identity.ContainerId))
        {
            return "airpods:container:" + identity.ContainerId.Trim();
        }

        // A strong match with none of these identifiers still gets one shared fallback key.
        return "airpods:unresolved";
    }
}
