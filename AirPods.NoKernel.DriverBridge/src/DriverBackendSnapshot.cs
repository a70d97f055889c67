/*
 * Immutable record holding one backend probe result, with null capability lists and null error
 * text turned into empty values.
 */
namespace AirPods.NoKernel.DriverBridge;

public sealed record DriverBackendSnapshot(
    bool DriverLoaded,
    bool SelectedDeviceSupported,
    IReadOnlyList<string> Capabilities,
    string LastError,
    IReadOnlyList<string>? DetectedCapabilities = null)
{
    public IReadOnlyList<string> Capabilities { get; init; } = Capabilities ?? Array.Empty<string>();
    /// <summary>
    /// Falls back to Capabilities when no detected list is given, so a single list fills both
    /// properties.
    /// </summary>
    public IReadOnlyList<string> DetectedCapabilities { get; init; } = DetectedCapabilities ?? Capabilities ?? Array.Empty<string>();
    public string LastError { get; init; } = LastError ?? "";
}
