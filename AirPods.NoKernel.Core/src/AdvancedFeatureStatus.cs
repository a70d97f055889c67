/*
 * Snapshot of the driver layer's connection and the resolved state of every capability, stamped
 * with a generation time. From runs FeatureCapabilityRouter over the inputs and sorts the results
 * by enum value, and the three name lists are rebuilt by filtering Capabilities on each read.
 */
namespace AirPods.NoKernel.Core;

public sealed record AdvancedFeatureStatus(
    DriverBridgeConnectionState DriverLayer,
    bool DriverConnected,
    IReadOnlyList<CapabilityResolution> Capabilities,
    DateTimeOffset GeneratedAt)
{
    /// <summary>
    /// A null Capabilities argument becomes an empty array, so the filtering properties below never
    /// throw.
    /// </summary>
    public IReadOnlyList<CapabilityResolution> Capabilities { get; init; } = Capabilities ?? Array.Empty<CapabilityResolution>();

    /// <summary>
    /// Capabilities in the Blocked or Unknown state appear in none of these three lists.
    /// </summary>
    public IReadOnlyList<string> BlockedFeatures => Capabilities
        .Where(item => item.State is CapabilityState.DriverMissing or CapabilityState.DriverDetectedButCommandUnavailable or
            CapabilityState.UnsupportedByDevice)
        .Select(item => item.CapabilityName)
        .ToArray();

    public IReadOnlyList<string> FallbackFeatures => Capabilities
        .Where(item => item.State == CapabilityState.AvailableViaFallback)
        .Select(item => item.CapabilityName)
        .ToArray();

    public IReadOnlyList<string> DriverFeatures => Capabilities
        .Where(item => item.State == CapabilityState.AvailableViaDriver)
        .Select(item => item.CapabilityName)
        .ToArray();

    /// <summary>
    /// The connection fields come from bridge, but the capability states come from inputs.Bridge,
    /// so the two agree only when the caller passes the same status in both.
    /// </summary>
    public static AdvancedFeatureStatus From(DriverBridgeStatus bridge, FeatureRouterInputs inputs, DateTimeOffset generatedAt)
    {
        var resolved = FeatureCapabilityRouter.Resolve(inputs);
        return new AdvancedFeatureStatus(
            bridge.ConnectionState,
            bridge.IsConnected,
            resolved.Values.OrderBy(item => (int)item.Capability).ToArray(),
            generatedAt);
    }
}
