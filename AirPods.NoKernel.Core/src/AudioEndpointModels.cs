/*
 * Records that describe the audio endpoints seen at one moment. AudioEndpointSnapshot holds the
 * current output and input devices, detection flags and lists of AirPods candidates.
 * AudioEndpointIdentity describes one endpoint, with its ids, names, match flags and properties.
 * Some of its members are kept out of JSON.
 */
using System.Text.Json.Serialization;

namespace AirPods.NoKernel.Core;

public sealed record AudioEndpointSnapshot(
    string? OutputDevice,
    string? InputDevice,
    bool AirPodsOutputDetected,
    bool HandsFreeInputDetected,
    DateTimeOffset UpdatedAt,
    string Notes,
    AudioEndpointIdentity? OutputIdentity = null,
    AudioEndpointIdentity? InputIdentity = null,
    AudioEndpointIdentity[]? AirPodsOutputCandidates = null,
    AudioEndpointIdentity[]? AirPodsInputCandidates = null)
{
    /// <summary>
    /// This property takes over the positional parameter's name and turns a null argument into an
    /// empty array, so readers can loop over it without a null check.
    /// </summary>
    public AudioEndpointIdentity[] AirPodsOutputCandidates { get; init; } =
        AirPodsOutputCandidates ?? [];

    public AudioEndpointIdentity[] AirPodsInputCandidates { get; init; } =
        AirPodsInputCandidates ?? [];
}

public sealed record AudioEndpointIdentity(
    string EndpointId,
    string DataFlow,
    int State,
    bool IsDefault,
    string EndpointDisplayName,
    string EndpointFriendlyName,
    string BackingDeviceFriendlyName,
    string ContainerId,
    string PnpInstanceId,
    string BluetoothAddress,
    bool IsAirPodsCandidate,
    bool IsSelectedDeviceMatch,
    bool IsSavedDeviceMatch,
    string Confidence,
    string[] MatchBasis,
    string SanitizedDisplayName,
    string[] DiscoveredNames,
    IReadOnlyDictionary<string, string> Properties,
    bool IsDefaultForCommunications = false)
{
    /// <summary>
    /// Not written to JSON. It equals EndpointId unless an init sets it to something else.
    /// </summary>
    [JsonIgnore]
    public string RuntimeEndpointId { get; init; } = EndpointId;

    [JsonIgnore]
    public string OwnerDeviceId { get; init; } = "";

    /// <summary>
    /// Unlike the members around it, this one is serialized. It is empty unless set.
    /// </summary>
    public string OwnershipBasis { get; init; } = "";

    [JsonIgnore]
    public string RuntimeBluetoothAddress { get; init; } = "";
}
