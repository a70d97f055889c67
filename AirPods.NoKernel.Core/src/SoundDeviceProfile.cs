/*
 * Holds per-device sound settings, and Normalize returns a cleaned copy checked against the
 * caller's known preset ids.
 */
using System;
using System.Collections.Generic;

namespace AirPods.NoKernel.Core;

public sealed record SoundDeviceProfile
{
    public string DeviceKey { get; init; } = "";
    public string DeviceName { get; init; } = "";
    public string DefaultPresetId { get; init; } = "flat";
    public bool EqualizerEnabled { get; init; }
    public int BalancePercent { get; init; }
    public AudienceMode AudienceMode { get; init; }
    public DateTimeOffset UpdatedAtUtc { get; init; }

    /// <summary>
    /// An unknown default preset id falls back to "flat". Balance is clamped to -100..100, so 150
    /// becomes 100. Unspecified audience mode is kept, and a default UpdatedAtUtc is stamped with
    /// the current time.
    /// </summary>
    public SoundDeviceProfile Normalize(IReadOnlySet<string> presetIds) =>
        this with
        {
            DeviceKey = DeviceKey.Trim(),
            DeviceName = DeviceName.Trim(),
            DefaultPresetId = presetIds.Contains(DefaultPresetId.Trim()) ? DefaultPresetId.Trim() : "flat",
            AudienceMode = AudienceMode is AudienceMode.Unspecified
                ? AudienceMode.Unspecified
                : AudienceModeCatalog.Normalize(AudienceMode),
            BalancePercent = Math.Clamp(BalancePercent, -100, 100),
            UpdatedAtUtc = UpdatedAtUtc == default ? DateTimeOffset.UtcNow : UpdatedAtUtc
        };
}
