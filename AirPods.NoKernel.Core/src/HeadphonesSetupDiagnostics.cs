/*
 * Writes two JSON snapshots, one about headphone setup and one about device selection, each
 * replacing its whole file on every call. The documents hold counts, state names, action tokens
 * passed through ReleaseDiagnosticsPolicy.SafeToken, and yes/no flags. The error text and the
 * selected display name are not written, only whether they are present. The shared writer checks
 * the policy, creates the log folder, sanitizes the JSON and writes it.
 */
using System.Text.Json;
using System.Threading;

namespace AirPods.NoKernel.Core;

public static class HeadphonesSetupDiagnostics
{
    /// <summary>
    /// Web defaults plus indentation, so each snapshot is written as readable multi-line JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    public static async Task WriteSetupAsync(
        HeadphonesSetupState state,
        int savedCount,
        int pairedCount,
        int nearbyCount,
        int endpointCount,
        string lastAction,
        string lastError,
        bool privacyMode,
        CancellationToken cancellationToken = default)
    {
        var document = new
        {
            checkedUtc = DateTimeOffset.UtcNow,
            state = state.ToString(),
            counts = new
            {
                savedCount,
                pairedCount,
                nearbyCount,
                endpointCount
            },
            lastAction = ReleaseDiagnosticsPolicy.SafeToken(lastAction, "none"),
            hasLastError = !string.IsNullOrWhiteSpace(lastError)
        };
        await WriteAsync(NoKernelLogPaths.HeadphonesSetup, document, privacyMode, cancellationToken).ConfigureAwait(false);
    }

    public static async Task WriteSelectionAsync(
        string selectedDisplayName,
        string selectedSource,
        HeadphonesSetupState state,
        string lastAction,
        bool privacyMode,
        CancellationToken cancellationToken = default)
    {
        var document = new
        {
            checkedUtc = DateTimeOffset.UtcNow,
            hasSelection = !string.IsNullOrWhiteSpace(selectedDisplayName),
            selectedSource = ReleaseDiagnosticsPolicy.SafeToken(selectedSource, "unknown"),
            state = state.ToString(),
            lastAction = ReleaseDiagnosticsPolicy.SafeToken(lastAction, "none")
        };
        await WriteAsync(NoKernelLogPaths.DeviceSelection, document, privacyMode, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns without writing when the policy rejects the path. Input/output and access errors are
    /// swallowed, so a failed write does not surface from here, but cancellation and serialization
    /// errors are not caught.
    /// </summary>
    private static async Task WriteAsync(string path, object document, bool privacyMode, CancellationToken cancellationToken)
    {
        if (!ReleaseDiagnosticsPolicy.ShouldWrite(path))
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(NoKernelLogPaths.Root);
            var text = PrivacySanitizer.SanitizeJson(JsonSerializer.Serialize(document, JsonOptions), true);
            await File.WriteAllTextAsync(path, text, cancellationToken).ConfigureAwait(false);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
