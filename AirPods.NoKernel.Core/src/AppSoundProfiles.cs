/*
 * Describes an audio application and a rule that assigns that application an equalizer preset and
 * audience mode. Both records offer Normalize methods that return cleaned copies through
 * with-expressions. AppProfileRule.Normalize also normalizes its nested App, so one call cleans
 * the whole rule against the caller's set of valid preset ids.
 */
using System;
using System.Collections.Generic;

namespace AirPods.NoKernel.Core;

public sealed record AudioAppIdentity
{
    public string Key { get; init; } = "";
    public string Kind { get; init; } = "unknown";
    public string DisplayName { get; init; } = "Application";
    public string ExecutablePath { get; init; } = "";
    public string AppUserModelId { get; init; } = "";
    public string IconPath { get; init; } = "";

    public AudioAppIdentity Normalize() =>
        this with
        {
            Key = Key.Trim(),
            Kind = NormalizeKind(Kind),
            DisplayName = string.IsNullOrWhiteSpace(DisplayName) ? "Application" : DisplayName.Trim(),
            ExecutablePath = ExecutablePath.Trim(),
            AppUserModelId = AppUserModelId.Trim(),
            IconPath = IconPath.Trim()
        };

    /// <summary>
    /// Matching ignores case after trimming, so " Win32 " becomes "win32". Any other value maps to
    /// "unknown".
    /// </summary>
    private static string NormalizeKind(string kind) =>
        kind.Trim().ToLowerInvariant() switch
        {
            "packaged" => "packaged",
            "win32" => "win32",
            "system" => "system",
            _ => "unknown"
        };
}

public sealed record AppProfileRule
{
    public string DeviceKey { get; init; } = "";
    public AudioAppIdentity App { get; init; } = new AudioAppIdentity();
    public string PresetId { get; init; } = "flat";
    public AudienceMode AudienceMode { get; init; }
    public bool Enabled { get; init; } = true;
    public DateTimeOffset CreatedAtUtc { get; init; }

    /// <summary>
    /// A blank device key becomes "*". A preset id whose trimmed form is not in presetIds, checked
    /// with that set's comparer, falls back to "flat". Unspecified audience mode is kept rather
    /// than passed to AudienceModeCatalog.Normalize. A default CreatedAtUtc is stamped with the
    /// current UTC time, so normalizing twice keeps the first stamp.
    /// </summary>
    public AppProfileRule Normalize(IReadOnlySet<string> presetIds) =>
        this with
        {
            DeviceKey = string.IsNullOrWhiteSpace(DeviceKey) ? "*" : DeviceKey.Trim(),
            App = (App ?? new AudioAppIdentity()).Normalize(),
            PresetId = presetIds.Contains(PresetId.Trim()) ? PresetId.Trim() : "flat",
            AudienceMode = AudienceMode is AudienceMode.Unspecified
                ? AudienceMode.Unspecified
                : AudienceModeCatalog.Normalize(AudienceMode),
            CreatedAtUtc = CreatedAtUtc == default ? DateTimeOffset.UtcNow : CreatedAtUtc
        };
}
