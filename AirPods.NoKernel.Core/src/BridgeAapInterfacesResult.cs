/*
 * Wraps the bridge's interface list; the property initializer replaces a null list with an empty
 * array.
 */
namespace AirPods.NoKernel.Core;

public sealed record BridgeAapInterfacesResult(
    IReadOnlyList<BridgeAapInterfaceInfo> Interfaces)
{
    public IReadOnlyList<BridgeAapInterfaceInfo> Interfaces { get; init; } =
        Interfaces ?? Array.Empty<BridgeAapInterfaceInfo>();
}
