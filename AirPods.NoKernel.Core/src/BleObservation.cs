/*
 * Immutable record of one Bluetooth LE advertisement as observed, combining raw fields with
 * derived battery, wear, model and matching results.
 */
#pragma warning disable IDE0130
namespace AirPods.NoKernel.Core;
#pragma warning restore IDE0130

using System.Text.Json.Serialization;

/// <summary>
/// Only the first ten parameters are required; the rest default to empty strings, false, zero,
/// "low" confidence, a null Wear and a null ModelCode.
/// </summary>
public sealed record BleObservation(
    DateTimeOffset Timestamp,
    string Address,
    short Rssi,
    string LocalName,
    ushort ManufacturerId,
    string ManufacturerDataHex,
    string[] ServiceUuids,
    bool IsApple,
    bool IsAirPodsCandidate,
    BatterySnapshot Battery,
    int Confidence = 0,
    string ConfidenceLabel = "low",
    bool IsSelectedDeviceMatch = false,
    bool IsSavedDeviceMatch = false,
    string ParserVersion = "ble-parser-v1",
    string ModelCandidate = "",
    string SelectedDeviceMatchBasis = "",
    string SavedDeviceMatchBasis = "",
    string MalformedStatus = "",
    string BleInferredState = "",
    string StableCandidateBasis = "",
    WearObservation Wear = null,
    ushort? ModelCode = null,
    string ModelTemplateId = "",
    string BatteryEvidenceBasis = "",
    bool BatteryEvidenceAmbiguous = false,
    string BatterySessionId = "",
    long BatteryEvidenceGeneration = 0,
    string WearIdentityBasis = "",
    bool WearEvidenceAmbiguous = false)
{
    /// <summary>
    /// Not a constructor parameter, so it stays empty unless set in an initializer or
    /// with-expression, and System.Text.Json leaves it out when serializing.
    /// </summary>
    [JsonIgnore]
    public string OwnerDeviceId { get; init; } = "";
}
