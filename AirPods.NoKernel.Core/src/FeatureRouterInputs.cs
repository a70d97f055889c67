namespace AirPods.NoKernel.Core;

/// <summary>
/// Feature router input: the driver bridge status plus the availability flags
/// used to set each feature's state.
/// </summary>
public sealed record FeatureRouterInputs(
    DriverBridgeStatus Bridge,
    bool BleBatteryAvailable,
    bool BleCaseCandidateAvailable,
    bool SmartPauseBetaAvailable,
    bool WindowsEffectsReadable)
{
    /// <summary>
    /// Defaults every availability flag to true; callers must build the record directly to mark any
    /// feature unavailable.
    /// </summary>
    public static FeatureRouterInputs ForBridge(DriverBridgeStatus bridge) => new(
        Bridge: bridge,
        BleBatteryAvailable: true,
        BleCaseCandidateAvailable: true,
        SmartPauseBetaAvailable: true,
        WindowsEffectsReadable: true);
}
