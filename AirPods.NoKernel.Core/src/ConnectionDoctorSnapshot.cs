/*
 * Immutable record of one connection diagnosis: pairing, BLE and audio endpoint flags, the
 * resulting state, message and advice, and the evidence strings behind them.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AirPods.NoKernel.Core;

public sealed record ConnectionDoctorSnapshot(
    bool Paired,
    bool BleNearby,
    bool BluetoothAudioEndpointPresent,
    bool ActiveDefaultOutput,
    bool WindowsBluetoothStateStale,
    string HomeState,
    string Message,
    string RecommendedAction,
    string? SelectedDeviceName,
    string? SelectedDeviceId,
    string? BleEvidence,
    string? AudioEvidence,
    string? PairingEvidence,
    string[] SafeFixFlow,
    DateTimeOffset GeneratedAt,
    bool? SelectedDeviceBluetoothConnected = null)
{
    /// <summary>
    /// Redeclared so that a null SafeFixFlow passed to the constructor becomes an empty array,
    /// letting readers enumerate it without a null check.
    /// </summary>
    public string[] SafeFixFlow { get; init; } = SafeFixFlow ?? Array.Empty<string>();
}
