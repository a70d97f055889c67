/*
 * Reports which hotkey actions were registered, plus any conflicts, as of UpdatedAt.
 */
namespace AirPods.NoKernel.Core;

public sealed record HotkeyStatusSnapshot(
    bool Enabled,
    int RegisteredCount,
    string[] RegisteredActions,
    string[] Conflicts,
    DateTimeOffset UpdatedAt);
