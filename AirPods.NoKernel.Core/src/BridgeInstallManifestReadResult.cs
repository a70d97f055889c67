/*
 * Holds the manifest that was read, whether it passed validation, and the first error found.
 */
namespace AirPods.NoKernel.Core;

public sealed record BridgeInstallManifestReadResult(
    BridgeInstallManifest? Manifest,
    bool IsCompatible,
    string? Error)
{
    public static BridgeInstallManifestReadResult Missing(string error) =>
        new(null, false, error);
}
