/*
 * Records carrying an audio endpoint's inspection results and effect association, with
 * case-insensitive checks for an A2DP-style endpoint and for whether a given CLSID is attached.
 */
namespace AirPods.NoKernel.Core;

public sealed record AudioEffectsEndpointInspection(
    bool Available,
    string EndpointId,
    string PnpInstanceId,
    string Service,
    IReadOnlyList<string> CompatibleIds,
    string EndpointEffectClsid,
    string Error)
{
    public const string ClassicA2dpCompatibleId = "BTHENUM\\{0000110b-0000-1000-8000-00805f9b34fb}";

    /// <summary>
    /// True only when the service matches one of the two names and some compatible ID contains the
    /// constant as a substring.
    /// </summary>
    public bool IsClassicA2dp =>
        (Service.Equals("BthA2dp", StringComparison.OrdinalIgnoreCase)
         || Service.Equals("BthA2dpSrc", StringComparison.OrdinalIgnoreCase))
        && CompatibleIds.Any(value => value.Contains(ClassicA2dpCompatibleId, StringComparison.OrdinalIgnoreCase));
}

// Does the endpoint carry the clsid, either as the endpoint effect or as the mode effect.
public sealed record AudioEffectsEndpointAssociation(
    bool Available,
    string EndpointId,
    string PnpInstanceId,
    string EndpointEffectClsid,
    string Error)
{
    /// <summary>
    /// Empty by default, so it matches nothing unless set.
    /// </summary>
    public string ModeEffectClsid { get; init; } = "";

    /// <summary>
    /// Since &amp;&amp; binds tighter than ||, either field can match on its own, and blank fields
    /// never match, not even a blank clsid.
    /// </summary>
    public bool Carries(string clsid) =>
        !string.IsNullOrWhiteSpace(EndpointEffectClsid) &&
        EndpointEffectClsid.Equals(clsid, StringComparison.OrdinalIgnoreCase)
        || !string.IsNullOrWhiteSpace(ModeEffectClsid) &&
        ModeEffectClsid.Equals(clsid, StringComparison.OrdinalIgnoreCase);
}
