/*
 * Pairs a capability with its resolved state, source and detail; it is active when available
 * directly or through the driver.
 */
namespace AirPods.NoKernel.Core;

public sealed record CapabilityResolution(
    NoKernelCapability Capability,
    CapabilityState State,
    string Source,
    string Detail)
{
    public bool IsActive => State is CapabilityState.Available
        or CapabilityState.AvailableViaDriver;
    public bool IsDriverActive => State == CapabilityState.AvailableViaDriver;
    public string CapabilityName => Capability.ToString();
}
