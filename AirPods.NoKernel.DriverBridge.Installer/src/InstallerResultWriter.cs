/*
 * Records and reports an installation outcome. PersistAsync stamps the result with the current UTC
 * time and writes it as indented JSON to the status file, using a temporary file and a move. It
 * then appends the same record as one compact line to the log. Print sends the result to standard
 * output, either as JSON or as labelled text.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AirPods.NoKernel.DriverBridge.Installer;

public static class InstallerResultWriter
{
    /// <summary>
    /// Web defaults give camelCase property names. Enums are written as camelCase strings, and
    /// numeric enum values are still accepted when reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) }
    };

    public static async Task PersistAsync(BridgeInstallResult result, BridgeInstallPaths paths, CancellationToken cancellationToken = default)
    {
        try
        {
            Directory.CreateDirectory(paths.ProgramDataRoot);
            var envelope = new { utcTimestamp = DateTimeOffset.UtcNow, result };
            string json = JsonSerializer.Serialize(envelope, JsonOptions);
            await WriteAtomicAsync(paths.StatusPath, json, cancellationToken).ConfigureAwait(false);
            await File.AppendAllTextAsync(
                paths.LogPath,
                JsonSerializer.Serialize(envelope, new JsonSerializerOptions(JsonOptions) { WriteIndented = false }) + Environment.NewLine,
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors are swallowed here; cancellation and any other exception
            // still reach the caller.
            Console.Error.WriteLine("Installer result could not be persisted: " + exception.Message);
        }
    }

    public static void Print(BridgeInstallResult result, bool json)
    {
        if (json)
        {
            Console.WriteLine(JsonSerializer.Serialize(result, JsonOptions));
            return;
        }

        Console.WriteLine();
        Console.WriteLine(result.Ok ? "SUCCESS" : "INSTALLATION FAILED");
        Console.WriteLine("Stage: " + result.Stage);
        Console.WriteLine(result.Message);
        if (!string.IsNullOrWhiteSpace(result.TechnicalDetail))
        {
            Console.WriteLine("Details: " + result.TechnicalDetail);
        }

        if (!string.IsNullOrWhiteSpace(result.RecommendedAction))
        {
            Console.WriteLine("Next: " + result.RecommendedAction);
        }

        Console.WriteLine($"Exit code: {result.NumericExitCode}");
        Console.WriteLine("Log: " + result.LogPath);
    }

    private static async Task WriteAtomicAsync(string path, string content, CancellationToken cancellationToken)
    {
        string? directory = Path.GetDirectoryName(path);
        // The temporary file sits in the target's own folder, for example status.json becomes
        // .status.json.<32 hex digits>.tmp, so the move is only a rename within one folder.
        string temporary = Path.Combine(directory!, $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        try
        {
            await File.WriteAllTextAsync(temporary, content, cancellationToken).ConfigureAwait(false);
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            // The temporary file is still present at this point only when writing or moving
            // failed.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }
}
