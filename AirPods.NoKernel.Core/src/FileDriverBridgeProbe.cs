/*
 * Reads JSON bridge status files to report whether the driver bridge is installed, running and
 * able to serve the selected device. ProbeAsync walks the paths in order, using the constructor
 * override or else the default probe list, and returns the first conclusive result. A stale or
 * unreadable file yields a degraded result, which is kept only as a fallback in case no later path
 * answers. All work runs synchronously, and the returned task is already completed.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AirPods.NoKernel.Core;

public sealed class FileDriverBridgeProbe : IDriverBridgeProbe
{
    /// <summary>
    /// A running status older than this window counts as stale: an updatedUtc 40 s ago gives 40
    /// &gt; 30, so it is stale, while exactly 30 s is still fresh.
    /// </summary>
    private static readonly TimeSpan StatusFreshnessWindow = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Web defaults match property names case-insensitively, and allowing comments and trailing
    /// commas lets hand-edited status files still parse.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true
    };

    private readonly IReadOnlyList<string>? _statusPathOverride;

    public FileDriverBridgeProbe(string? statusPathOverride = null)
    {
        _statusPathOverride = string.IsNullOrWhiteSpace(statusPathOverride)
            ? null
            : [Path.GetFullPath(statusPathOverride)];
    }

    /// <summary>
    /// Blank entries are dropped, the rest are made absolute, and duplicates differing only by case
    /// are removed. If every entry is blank, the result is an empty array, which ProbeAsync treats
    /// like no override.
    /// </summary>
    public FileDriverBridgeProbe(IEnumerable<string> statusPathOverride)
    {
        _statusPathOverride = statusPathOverride
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(Path.GetFullPath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public static string DefaultStatusPath => DriverBridgeStatusPaths.MachineStatusPath;
    public static IReadOnlyList<string> DefaultStatusPaths => DriverBridgeStatusPaths.ProbeStatusPaths;

    public Task<DriverBridgeProbeResult?> ProbeAsync(
        string selectedDeviceId,
        CancellationToken cancellationToken = default)
    {
        var paths = _statusPathOverride is { Count: > 0 }
            ? _statusPathOverride
            : DriverBridgeStatusPaths.ProbeStatusPaths;
        // Holds the first degraded result seen, whether stale or unreadable, and is returned only
        // when no path gives a conclusive answer.
        DriverBridgeProbeResult? fallbackResult = null;

        foreach (var path in paths)
        {
            var result = ProbePath(path, selectedDeviceId, out var preferFallback);
            if (result is null)
            {
                continue;
            }

            // A fresh, parsed document wins at once, even over an earlier degraded result.
            if (!preferFallback)
            {
                return Task.FromResult<DriverBridgeProbeResult?>(result);
            }

            // ??= keeps the earliest degraded result, so path order decides which diagnostic is
            // reported.
            fallbackResult ??= result;
        }

        return Task.FromResult(fallbackResult);
    }

    private static DriverBridgeProbeResult? ProbePath(string path, string selectedDeviceId, out bool preferFallback)
    {
        preferFallback = false;
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            // These share flags let the writer keep updating, replacing or deleting the file while
            // it is read here.
            using var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            var document = JsonSerializer.Deserialize<BridgeStatusDocument>(stream, JsonOptions);
            if (document is null)
            {
                return null;
            }

            // Only a document claiming to be running can be stale. It is reported as not running
            // and not loaded with bridge_status_stale, and it is marked as a fallback.
            if (IsRunningStatusStale(document, path, DateTimeOffset.UtcNow))
            {
                preferFallback = true;
                return new DriverBridgeProbeResult(
                    Installed: document.Installed ?? true,
                    Running: false,
                    ProtocolVersion: document.ProtocolVersion ?? "",
                    DriverLoaded: false,
                    SelectedDeviceSupported: false,
                    Capabilities: [],
                    LastError: "bridge_status_stale",
                    DetectedCapabilities: []);
            }

            var supportedDeviceIds = document.SupportedDeviceIds ?? [];
            // An explicit selectedDeviceSupported wins. Otherwise the device must appear in
            // supportedDeviceIds, compared ignoring case: ["ABC"] with "abc" gives true, while an
            // empty list or a blank selection gives false.
            var selectedDeviceSupported = document.SelectedDeviceSupported
                ?? (supportedDeviceIds.Length > 0
                    && !string.IsNullOrWhiteSpace(selectedDeviceId)
                    && supportedDeviceIds.Any(id => id.Equals(selectedDeviceId, StringComparison.OrdinalIgnoreCase)));

            // Missing fields become installed, not running, not loaded, empty strings and empty
            // arrays. DetectedCapabilities falls back to Capabilities when it is absent or empty.
            return new DriverBridgeProbeResult(
                document.Installed ?? true,
                document.Running ?? false,
                document.ProtocolVersion ?? "",
                document.DriverLoaded ?? false,
                selectedDeviceSupported,
                document.Capabilities ?? [],
                document.LastError ?? "",
                document.DetectedCapabilities is { Length: > 0 }
                    ? document.DetectedCapabilities
                    : document.Capabilities ?? []);
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException
            or JsonException)
        {
            // Only these three exception types are caught; any other exception escapes from the
            // ProbeAsync call itself.
            preferFallback = true;
            // Keep fail-open: an installed-but-unreadable status file should not hide the
            // driver when the public no-kernel/user-mode path may still recover the device.
            return new DriverBridgeProbeResult(
                Installed: true,
                Running: false,
                ProtocolVersion: "",
                DriverLoaded: false,
                SelectedDeviceSupported: false,
                Capabilities: [],
                LastError: "bridge_status_unreadable",
                DetectedCapabilities: null);
        }
    }

    private static bool IsRunningStatusStale(
        BridgeStatusDocument document,
        string path,
        DateTimeOffset now)
    {
        if (document.Running != true)
        {
            return false;
        }

        var updateUtc = document.UpdatedUtc;
        // A default DateTimeOffset counts as missing, so a zeroed timestamp falls back to the
        // file's write time instead of looking ancient.
        if (updateUtc is null || updateUtc.Value == default)
        {
            try
            {
                updateUtc = File.GetLastWriteTimeUtc(path);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // The status file was ACL-hidden, temporarily locked, or replaced while
                // it was being read. Treat that as a readiness failure.
                return true;
            }
        }

        // A timestamp in the future gives a negative span and counts as fresh.
        return now - updateUtc.Value.ToUniversalTime() > StatusFreshnessWindow;
    }
}

/// <summary>
/// The status document the Bridge writes and the probe reads; Backend is written for diagnostics.
/// </summary>
public sealed class BridgeStatusDocument
{
    /// <summary>
    /// Every field is nullable so the probe can tell an absent value from false or empty and apply
    /// its own defaults.
    /// </summary>
    [JsonPropertyName("installed")]
    public bool? Installed { get; set; }

    [JsonPropertyName("running")]
    public bool? Running { get; set; }

    [JsonPropertyName("protocolVersion")]
    public string? ProtocolVersion { get; set; }

    [JsonPropertyName("driverLoaded")]
    public bool? DriverLoaded { get; set; }

    [JsonPropertyName("selectedDeviceSupported")]
    public bool? SelectedDeviceSupported { get; set; }

    [JsonPropertyName("supportedDeviceIds")]
    public string[]? SupportedDeviceIds { get; set; }

    [JsonPropertyName("capabilities")]
    public string[]? Capabilities { get; set; }

    [JsonPropertyName("detectedCapabilities")]
    public string[]? DetectedCapabilities { get; set; }

    [JsonPropertyName("lastError")]
    public string? LastError { get; set; }

    [JsonPropertyName("updatedUtc")]
    public DateTimeOffset? UpdatedUtc { get; set; }

    [JsonPropertyName("backend")]
    public string? Backend { get; set; }
}
