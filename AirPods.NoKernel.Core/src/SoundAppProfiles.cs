/*
 * Immutable records: one stamps an app key with the time it became active; the other bundles
 * device, preset, foreground-app and active-app state with a clock.
 */
namespace AirPods.NoKernel.Core;

public sealed record SoundAppActivity(string AppKey, DateTimeOffset BecameActiveAtUtc);

public sealed record SoundProfileResolutionContext(
    string DeviceKey,
    string ManualPresetId,
    string ForegroundAppKey,
    IReadOnlyList<SoundAppActivity> ActiveApps,
    string CurrentPresetId,
    SoundProfileSource? CurrentSource,
    DateTimeOffset? LastSwitchedAtUtc,
    DateTimeOffset NowUtc);
