/*
 * Result and snapshot records and the contract for the Protected Audio toggle. Acquire, Release
 * and Inspect have default bodies that ignore the id and fall back to Enable, Restore and an
 * unowned snapshot, so an implementation of only the three required members gets single-owner
 * behaviour.
 */
namespace AirPods.NoKernel.Core;

public sealed record ProtectedAudioDgCompatibilityResult(
    bool Ok, bool Enabled, bool BackupCreated, string Message)
{
    public bool OwnedByEvnoTix { get; init; }

    public IReadOnlyList<string> AttachedEndpointIds { get; init; } = Array.Empty<string>();
}

public sealed record ProtectedAudioDgCompatibilitySnapshot(
    bool Enabled,
    bool OwnedByEvnoTix,
    IReadOnlyList<string> AttachedEndpointIds);

public interface IProtectedAudioDgCompatibility
{
    ProtectedAudioDgCompatibilityResult Enable();

    ProtectedAudioDgCompatibilityResult Restore();

    bool IsEnabled();

    ProtectedAudioDgCompatibilityResult Acquire(string endpointId)
        => Enable();

    ProtectedAudioDgCompatibilityResult Release(string endpointId)
        => Restore();

    ProtectedAudioDgCompatibilitySnapshot Inspect()
        => new(IsEnabled(), false, Array.Empty<string>());
}
