/*
 * Holds the result records for wear, case, noise-mode and conversation state, each pairing a value
 * with a source string, plus helpers that turn text into those enums. Every failed parse falls
 * back to that enum's Unknown member. It also holds a JSON install manifest that tracks its schema
 * version and derives a driver flag and an audio-effects view from its stored fields.
 */
using System.Text.Json.Serialization;

namespace AirPods.NoKernel.Core;

public sealed record BridgeWearResult(BridgeWearState State, string Source)
{
    public const string EarDetectionEvidence = "aap_06";

    public string EvidenceKind { get; init; } = "";

    public long SampleId { get; init; }

    public string ConnectionGeneration { get; init; } = "";

    public DateTimeOffset? CapturedAtUtc { get; init; }

    public DateTimeOffset? HealthCheckedAtUtc { get; init; }

    public byte? PrimaryState { get; init; }

    public byte? SecondaryState { get; init; }
}

public sealed record BridgeCaseResult(BridgeCaseState State, string Source);

public sealed record BridgeNoiseModeResult(BridgeNoiseMode Mode, string Source);

public sealed record BridgeConversationResult(bool Enabled, string Source);

public static class BridgeEnumParsing
{
    public static bool TryParseNoiseMode(string? value, out BridgeNoiseMode mode)
        => TryParseDefined(value, BridgeNoiseMode.Unknown, out mode);

    public static bool TryParseWearState(string? value, out BridgeWearState state)
        => TryParseDefined(value, BridgeWearState.Unknown, out state);

    public static bool TryParseCaseState(string? value, out BridgeCaseState state)
        => TryParseDefined(value, BridgeCaseState.Unknown, out state);

    /// <summary>
    /// Enum.TryParse also accepts numeric text, so "42" parses even when no member has that value,
    /// and IsDefined rejects it. Null, empty or unmatched text fails in the same way.
    /// </summary>
    private static bool TryParseDefined<TEnum>(string? value, TEnum fallback, out TEnum result)
        where TEnum : struct, Enum
    {
        if (Enum.TryParse(value, ignoreCase: true, out result) && Enum.IsDefined(result))
        {
            return true;
        }

        // Overwrites whatever the numeric parse left behind, so on failure callers always get the
        // Unknown member with false.
        result = fallback;
        return false;
    }
}

public sealed record BridgeInstallManifest
{
    /// <summary>
    /// Newly built manifests are stamped 2; 1 is the oldest schema still accepted.
    /// </summary>
    public const int CurrentSchemaVersion = 2;
    public const int MinimumSupportedSchemaVersion = 1;

    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    [JsonPropertyName("productVersion")]
    public string ProductVersion { get; init; } = "";

    [JsonPropertyName("installerVersion")]
    public string InstallerVersion { get; init; } = "";

    [JsonPropertyName("packageRoot")]
    public string PackageRoot { get; init; } = "";

    [JsonPropertyName("bridgeExecutablePath")]
    public string BridgeExecutablePath { get; init; } = "";

    [JsonPropertyName("protocolVersion")]
    public string ProtocolVersion { get; init; } = "";

    [JsonPropertyName("installState")]
    public string InstallState { get; init; } = "";

    [JsonPropertyName("installedAtUtc")]
    public DateTimeOffset InstalledAtUtc { get; init; }

    [JsonPropertyName("driverInf")]
    public string DriverInf { get; init; } = "";

    [JsonPropertyName("catalogPath")]
    public string CatalogPath { get; init; } = "";

    [JsonPropertyName("signerSubject")]
    public string SignerSubject { get; init; } = "";

    [JsonPropertyName("thumbprint")]
    public string Thumbprint { get; init; } = "";

    [JsonPropertyName("audioEffects")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public BridgeAudioEffectsManifest? AudioEffects { get; init; }

    [JsonPropertyName("components")]
    public string[] Components { get; init; } = Array.Empty<string>();

    /// <summary>
    /// An empty list counts as having the driver, which includes a manifest with no components key.
    /// Otherwise "noiseControl" must be listed in any letter case: ["NoiseControl"] gives true,
    /// ["audio"] gives false.
    /// </summary>
    [JsonIgnore]
    public bool HasDriver => Components.Length == 0
        || Components.Contains("noiseControl", StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Never returns null. A missing section becomes an Unavailable placeholder that carries an
    /// explanatory message.
    /// </summary>
    [JsonIgnore]
    public BridgeAudioEffectsManifest EffectiveAudioEffects =>
        AudioEffects ?? BridgeAudioEffectsManifest.Unavailable(
            "Sound Enhancements were not installed with this Bridge version.");
}
