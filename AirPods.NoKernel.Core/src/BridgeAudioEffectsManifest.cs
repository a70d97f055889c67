/*
 * An immutable record, serialized to JSON under camelCase property names, that describes whether
 * an endpoint audio effect is installed. It carries the endpoint's identity, the effect's class
 * and effect identifiers, the INF paths and published names, and the attachment mode. Its defaults
 * describe an unavailable effect, so a default instance or one made by Unavailable reports State
 * "unavailable" and IsInstalled false. IsInstalled is computed from State and is not written to
 * JSON.
 */
using System.Text.Json.Serialization;

namespace AirPods.NoKernel.Core;

/// <summary>
/// Contract describing the state of the external endpoint audio effect.
/// </summary>
public sealed record BridgeAudioEffectsManifest
{
    /// <summary>
    /// State holds one of these strings, and IsInstalled counts both installed and restart_required
    /// as installed.
    /// </summary>
    public const string UnavailableState = "unavailable";
    public const string InstalledState = "installed";
    public const string RestartRequiredState = "restart_required";

    /// <summary>
    /// These fixed identifiers are the defaults for ApoClsid and AudioEffectId.
    /// </summary>
    public const string EndpointEffectClsid = "{F224AF94-A525-4587-AC39-4D8055BD8377}";
    public const string EffectId = "{F32D1EB5-035E-4D8A-A14F-EFBA33984BC5}";
    /// <summary>
    /// These are the values AttachmentMode can take, and it stays empty unless one is set.
    /// </summary>
    public const string LegacyMfxAttachment = "legacy_mfx";
    public const string ComponentizedAttachment = "componentized";

    [JsonPropertyName("state")]
    public string State { get; init; } = UnavailableState;

    [JsonPropertyName("message")]
    public string Message { get; init; } = "Sound Enhancements are unavailable for this output.";

    [JsonPropertyName("endpointId")]
    public string EndpointId { get; init; } = "";

    [JsonPropertyName("pnpInstanceId")]
    public string PnpInstanceId { get; init; } = "";

    [JsonPropertyName("apoClsid")]
    public string ApoClsid { get; init; } = EndpointEffectClsid;

    [JsonPropertyName("effectId")]
    public string AudioEffectId { get; init; } = EffectId;

    [JsonPropertyName("apoDllPath")]
    public string ApoDllPath { get; init; } = "";

    [JsonPropertyName("componentInfPath")]
    public string ComponentInfPath { get; init; } = "";

    [JsonPropertyName("extensionInfPath")]
    public string ExtensionInfPath { get; init; } = "";

    [JsonPropertyName("componentPublishedName")]
    public string ComponentPublishedName { get; init; } = "";

    [JsonPropertyName("extensionPublishedName")]
    public string ExtensionPublishedName { get; init; } = "";

    /// <summary>
    /// This flag is set on its own, and the record does not derive it from State or State from it.
    /// </summary>
    [JsonPropertyName("restartRequired")]
    public bool RestartRequired { get; init; }

    [JsonPropertyName("attachmentMode")]
    public string AttachmentMode { get; init; } = "";

    [JsonPropertyName("protectedAudioDgCompatibility")]
    public bool ProtectedAudioDgCompatibility { get; init; }

    /// <summary>
    /// The match is an ordinal, case-sensitive string comparison, so "Installed" or
    /// "RESTART_REQUIRED" gives false.
    /// </summary>
    [JsonIgnore]
    public bool IsInstalled =>
        State is InstalledState or RestartRequiredState;

    /// <summary>
    /// Only Message changes from the defaults, so State is "unavailable", the paths and IDs are
    /// empty, and ApoClsid and AudioEffectId keep their fixed values.
    /// </summary>
    public static BridgeAudioEffectsManifest Unavailable(string message) =>
        new()
        {
            Message = message
        };
}
