/*
 * Holds the bridge's result and request records.
 */
using System.Collections.Generic;

namespace AirPods.NoKernel.Core;

public sealed record BridgeBackendResult<T>(
    bool Ok,
    T? Value,
    string ErrorKind,
    string ErrorMessage,
    BridgeAapCommandDiagnostics? Diagnostics = null)
{
    /// <summary>
    /// Success leaves both error strings empty.
    /// </summary>
    public static BridgeBackendResult<T> Success(T value) =>
        new(true, value, "", "");

    public static BridgeBackendResult<T> NotImplemented() =>
        new(false, default, "driver_command_not_implemented",
            "Command is not implemented by this bridge build.");

    public static BridgeBackendResult<T> Failure(
        string errorKind,
        string errorMessage,
        BridgeAapCommandDiagnostics? diagnostics = null) =>
        new(false, default, errorKind, errorMessage, diagnostics);

    /// <summary>
    /// The value is kept although Ok is false, so callers must check Ok rather than a null Value.
    /// </summary>
    public static BridgeBackendResult<T> FailureWithPartial(
        T partialValue,
        string errorKind,
        string errorMessage,
        BridgeAapCommandDiagnostics? diagnostics = null) =>
        new(false, partialValue, errorKind, errorMessage, diagnostics);
}

public sealed record BridgeCommandRequest(
    string RequestId,
    string Command,
    string? SelectedDeviceId,
    IReadOnlyDictionary<string, string>? Payload,
    string ProtocolVersion)
{
    /// <summary>
    /// A null payload and a missing key both return null.
    /// </summary>
    public string? GetPayload(string key) =>
        Payload is not null && Payload.TryGetValue(key, out var value) ? value : null;
}
