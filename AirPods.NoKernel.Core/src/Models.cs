/*
 * Immutable records for the battery levels of the left bud, right bud and case, and for the result
 * of parsing a Bluetooth LE advertisement, which bundles flags, a model guess, a confidence score
 * and a battery snapshot.
 */
namespace AirPods.NoKernel.Core;

public sealed record BatterySnapshot(
    BatteryPart Left,
    BatteryPart Right,
    BatteryPart Case,
    DateTimeOffset? UpdatedAt)
{
    /// <summary>
    /// Shared instance with each part unknown and a null UpdatedAt, for use before any reading
    /// exists.
    /// </summary>
    public static BatterySnapshot Unknown { get; } = new(
        BatteryPart.Unknown("unknown"),
        BatteryPart.Unknown("unknown"),
        BatteryPart.Unknown("unknown"),
        null);
}

/// <summary>
/// Wear, ModelCode and ModelTemplateId are optional and default to null or an empty string, so
/// callers can leave them out.
/// </summary>
public sealed record AirPodsBleParseResult(
    string ParserVersion,
    bool IsApple,
    bool IsAirPodsCandidate,
    bool IsMalformed,
    bool IsShortPacket,
    string MalformedStatus,
    string ModelCandidate,
    BatterySnapshot Battery,
    int Confidence,
    string ConfidenceLabel,
    string SelectedDeviceMatchBasis,
    string SavedDeviceMatchBasis,
    string BleInferredState,
    string SanitizedPayloadShape,
    bool RawPayloadAvailable,
    WearObservation? Wear = null,
    ushort? ModelCode = null,
    string ModelTemplateId = "")
{
    /// <summary>
    /// Within-process correlator for the same BLE observation. It carries
    /// hardware-identifying data, so it is excluded from serialization.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string WearContinuityFingerprint { get; init; } = string.Empty;
}
