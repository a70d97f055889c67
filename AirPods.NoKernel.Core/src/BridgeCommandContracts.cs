/*
 * Defines the JSON-shaped messages of a bridge command protocol: one response envelope that
 * carries either a serialized result or error details, plus typed payloads for status,
 * capabilities, handshake and battery. Results are stored as a JsonNode using
 * BridgeCommandProtocol.JsonOptions and read back through ReadResult with the same options.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AirPods.NoKernel.Core;

public sealed record BridgeCommandResponse(
    string RequestId,
    bool Ok,
    string Command,
    JsonNode? Result,
    string ErrorKind,
    string ErrorMessage,
    DateTimeOffset TimestampUtc)
{
    /// <summary>
    /// Returns default when Result is null; on a failure carrying diagnostics it deserializes those
    /// diagnostics, so check Ok first.
    /// </summary>
    public T? ReadResult<T>() => Result is null ? default : JsonSerializer.Deserialize<T>(Result, BridgeCommandProtocol.JsonOptions);

    /// <summary>
    /// Serializes by the runtime type, keeping derived-type properties; result must be non-null
    /// because GetType is called on it.
    /// </summary>
    public static BridgeCommandResponse Success(string requestId, string command, object result) => new(
        requestId,
        true,
        command,
        JsonSerializer.SerializeToNode(result, result.GetType(), BridgeCommandProtocol.JsonOptions),
        "",
        "",
        DateTimeOffset.UtcNow);

    public static BridgeCommandResponse Failure(
        string requestId,
        string command,
        string errorKind,
        string errorMessage) => Failure(requestId, command, errorKind, errorMessage, null);

    /// <summary>
    /// Diagnostics, when given, are placed in Result, so a failed response can still carry a
    /// payload.
    /// </summary>
    public static BridgeCommandResponse Failure(
        string requestId,
        string command,
        string errorKind,
        string errorMessage,
        object? diagnostics) => new(
        requestId,
        false,
        command,
        diagnostics is null ? null : JsonSerializer.SerializeToNode(diagnostics, diagnostics.GetType(), BridgeCommandProtocol.JsonOptions),
        errorKind,
        errorMessage,
        DateTimeOffset.UtcNow);
}

public sealed record BridgeStatusResult(
    string Backend,
    string ProtocolVersion,
    bool DriverLoaded,
    bool SelectedDeviceSupported,
    string[] Capabilities)
{
    /// <summary>
    /// Turns a null array into an empty one so callers can enumerate without null checks.
    /// </summary>
    public string[] Capabilities { get; init; } = Capabilities ?? Array.Empty<string>();
}

public sealed record BridgeCapabilitiesResult(string[] Capabilities);

public sealed record BridgeHelloResult(
    string BridgeVersion,
    string ProtocolVersion,
    string Backend,
    string[] Features)
{
    public string[] Features { get; init; } = Features ?? Array.Empty<string>();

    /// <summary>
    /// Matching ignores case, so "Battery" matches a listed "battery".
    /// </summary>
    public bool Has(string feature) => Features.Contains(feature, StringComparer.OrdinalIgnoreCase);
}

public sealed record BridgeBatteryResult(
    int? LeftPercent,
    int? RightPercent,
    int? CasePercent,
    bool? LeftCharging,
    bool? RightCharging,
    bool? CaseCharging,
    string Accuracy,
    string Source);
