/*
 * Serializes an AdvancedDriverStartupReport into a reduced payload and records it in one of two
 * ways. A startup snapshot overwrites a single JSON file, while repairs go through a JsonlLog that
 * carries a privacy flag. Both share ToPayload, so retry and duration values are bucketed and the
 * error text is reduced to a yes/no flag.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AirPods.NoKernel.Core;

public static class AdvancedDriverDiagnostics
{
    private static readonly JsonSerializerOptions JsonOptions = BuildOptions();

    public static async Task WriteStartupAsync(
        AdvancedDriverStartupReport report,
        CancellationToken cancellationToken = default)
    {
        // Nothing is written when the release policy rejects the startup path.
        if (!ReleaseDiagnosticsPolicy.ShouldWrite(NoKernelLogPaths.AdvancedDriverStartup))
        {
            return;
        }
        try
        {
            // The folder is created first so the write below does not fail on a missing directory;
            // an existing folder is left as is.
            Directory.CreateDirectory(NoKernelLogPaths.Root);
            // Only IO and permission errors are swallowed below, so a failed write does not fail
            // startup; cancellation and other exceptions still propagate.
            await File.WriteAllTextAsync(
                    NoKernelLogPaths.AdvancedDriverStartup,
                    JsonSerializer.Serialize(ToPayload(report, "startup"), JsonOptions),
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    public static Task AppendRepairAsync(
        AdvancedDriverStartupReport report,
        bool privacyMode,
        CancellationToken cancellationToken = default)
    {
        var log = new JsonlLog(NoKernelLogPaths.AdvancedDriverRepair) { PrivacyMode = privacyMode };
        return log.WriteAsync(ToPayload(report, "repair"), cancellationToken);
    }

    /// <summary>
    /// The timestamp is taken when the payload is built. Result mirrors readinessPassed as text.
    /// Only whether LastFriendlyError has non-whitespace text is kept, never the text itself.
    /// </summary>
    private static object ToPayload(AdvancedDriverStartupReport report, string kind) =>
        new
        {
            kind,
            atUtc = DateTimeOffset.UtcNow,
            phase = report.Phase.ToString(),
            result = report.ReadinessPassed ? "success" : "failure",
            readinessPassed = report.ReadinessPassed,
            fallbackUsed = report.FallbackUsed,
            retryBucket = ReleaseDiagnosticsPolicy.RetryBucket(report.RetryCount),
            durationBucket = ReleaseDiagnosticsPolicy.DurationBucket(report.DurationMs),
            elevatedReason = report.ElevatedReason.ToString(),
            hadError = !string.IsNullOrWhiteSpace(report.LastFriendlyError)
        };

    private static JsonSerializerOptions BuildOptions()
    {
        // Web defaults give camelCase property names in the indented output.
        return new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() }
        };
    }
}
