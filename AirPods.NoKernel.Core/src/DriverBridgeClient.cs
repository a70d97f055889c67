namespace AirPods.NoKernel.Core;

public interface IDriverBridgeProbe
{
    Task<DriverBridgeProbeResult?> ProbeAsync(string selectedDeviceId, CancellationToken cancellationToken = default);
}

/// <summary>
/// What one status document says. DetectedCapabilities may be null when the file could not be
/// read.
/// </summary>
public sealed record DriverBridgeProbeResult(
    bool Installed,
    bool Running,
    string ProtocolVersion,
    bool DriverLoaded,
    bool SelectedDeviceSupported,
    IReadOnlyList<string> Capabilities,
    string LastError,
    IReadOnlyList<string>? DetectedCapabilities);

/// <summary>
/// The driver layer as the app sees it: one connection state plus the advertised capabilities.
/// </summary>
public sealed record DriverBridgeStatus(
    DriverBridgeConnectionState ConnectionState,
    bool BridgeInstalled,
    bool BridgeRunning,
    bool DriverLoaded,
    bool SelectedDeviceSupported,
    string ProtocolVersion,
    bool ProtocolCompatible,
    IReadOnlyList<string> Capabilities,
    IReadOnlyList<string> DetectedCapabilities,
    string LastError,
    DateTimeOffset CheckedAt)
{
    public bool IsConnected => ConnectionState == DriverBridgeConnectionState.Connected;

    public string DisplayStatus => ConnectionState switch
    {
        DriverBridgeConnectionState.Connected => "Connected",
        DriverBridgeConnectionState.DeviceUnsupported => "Device not supported by the driver",
        DriverBridgeConnectionState.IncompatibleVersion => "Incompatible Bridge version",
        DriverBridgeConnectionState.InstalledNotRunning => "Installed, not running",
        _ => "Not installed"
    };

    /// <summary>Capability names match the enum's spelling, ignoring case.</summary>
    public bool HasCapability(NoKernelCapability capability) =>
        Capabilities.Contains(capability.ToString(), StringComparer.OrdinalIgnoreCase);

    public bool HasDetectedCapability(NoKernelCapability capability) =>
        DetectedCapabilities.Contains(capability.ToString(), StringComparer.OrdinalIgnoreCase);

    public static DriverBridgeStatus NotInstalled(DateTimeOffset checkedAt, string lastError = "") => new(
        DriverBridgeConnectionState.NotInstalled, false, false, false, false, "", false, [], [], lastError, checkedAt);
}

public static class DriverBridgeClient
{
    /// <summary>
    /// Checks run in order: installed, running with its driver loaded, a compatible protocol, then
    /// the selected device. Only a status that passes all of them is Connected.
    /// </summary>
    public static DriverBridgeStatus Interpret(DriverBridgeProbeResult? probe, DateTimeOffset now)
    {
        if (probe is null || !probe.Installed)
        {
            return DriverBridgeStatus.NotInstalled(now, probe?.LastError ?? "");
        }

        var compatible = IsProtocolCompatible(probe.ProtocolVersion);
        var state = !probe.Running || !probe.DriverLoaded ? DriverBridgeConnectionState.InstalledNotRunning
            : !compatible ? DriverBridgeConnectionState.IncompatibleVersion
            : !probe.SelectedDeviceSupported ? DriverBridgeConnectionState.DeviceUnsupported
            : DriverBridgeConnectionState.Connected;
        return new DriverBridgeStatus(
            state,
            true,
            probe.Running,
            probe.DriverLoaded,
            probe.SelectedDeviceSupported,
            probe.ProtocolVersion,
            compatible,
            probe.Capabilities,
            probe.DetectedCapabilities ?? probe.Capabilities,
            probe.LastError,
            now);
    }

    /// <summary>
    /// A version is compatible when its major number equals the protocol's own, so "1.3" talks to
    /// "1.0" while "2.0" or a blank version does not.
    /// </summary>
    public static bool IsProtocolCompatible(string? version) =>
        Version.TryParse(version?.Trim(), out var parsed)
        && Version.TryParse(BridgeCommandProtocol.ProtocolVersion, out var own)
        && parsed.Major == own.Major;
}

/// <summary>
/// Where the Bridge advertises its status: the machine-wide file first, then the per-user one
/// that a Bridge without write access to ProgramData falls back to.
/// </summary>
public static class DriverBridgeStatusPaths
{
    public static string MachineStatusPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "AirPodsControlCenter", "DriverBridge", "status.json");

    public static string UserStatusPath => Path.Combine(NoKernelPaths.LocalRoot, "DriverBridge", "status.json");

    public static IReadOnlyList<string> ProbeStatusPaths => [MachineStatusPath, UserStatusPath];

    public static string ResolveWritableDefaultPath()
    {
        try
        {
            var folder = Path.GetDirectoryName(MachineStatusPath)!;
            Directory.CreateDirectory(folder);
            var probe = Path.Combine(folder, ".write-test");
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return MachineStatusPath;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return UserStatusPath;
        }
    }
}
