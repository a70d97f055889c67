/*
 * Immutable records for an endpoint's effects runtime: how far endpoint, stream and manager setup
 * got, each effect's state, and a message.
 */
namespace AirPods.NoKernel.Audio;

public sealed record AudioEffectRuntimeEntry(Guid Id, bool CanSetState, bool Enabled);

public sealed record AudioEffectsRuntimeStatus(
    bool EndpointOpened,
    bool StreamInitialized,
    bool ManagerAvailable,
    bool EvnoTixDiscovered,
    bool EvnoTixEnabled,
    IReadOnlyList<AudioEffectRuntimeEntry> Effects,
    string Message);
