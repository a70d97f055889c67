/*
 * Reads, checks and writes the Bridge install manifest as indented JSON with web defaults. Read
 * turns a missing file, a null result, or an IO, access or JSON failure into a Missing result.
 * Otherwise Read returns the manifest with IsCompatible taken from Validate, so a manifest that
 * fails validation still comes back with its error. WriteAtomicAsync lets only one write run at a
 * time for each full path, using a shared map of semaphores. It writes a uniquely named temporary
 * file beside the target and then moves it over the target.
 */
using System.Text.Json;

namespace AirPods.NoKernel.Core;

public static class BridgeInstallManifestSerializer
{
    public static string Serialize(BridgeInstallManifest manifest)
    {
        return JsonSerializer.Serialize(manifest, JsonOptions);
    }

    public static BridgeInstallManifestReadResult Read(string path)
    {
        // A blank path and a nonexistent file both give Missing without throwing.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return BridgeInstallManifestReadResult.Missing("Install manifest not found.");
        }

        try
        {
            var content = File.ReadAllText(path);
            var manifest = JsonSerializer.Deserialize<BridgeInstallManifest>(content, JsonOptions);
            // Deserialize returns null when the file's JSON is the literal null.
            if (manifest is null)
            {
                return BridgeInstallManifestReadResult.Missing("Install manifest is empty.");
            }

            var error = Validate(manifest);
            // The manifest is kept even when Validate reports a problem, and IsCompatible is true
            // only when the error is empty.
            return new BridgeInstallManifestReadResult(manifest, error.Length == 0, error);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return BridgeInstallManifestReadResult.Missing(
                "Install manifest could not be read: " + exception.Message);
        }
    }

    /// <summary>
    /// Returns an empty string for a usable manifest, else the first problem found. A driver INF is
    /// either a path to an .inf file or the bare oemNN.inf name Windows published it under.
    /// </summary>
    public static string Validate(BridgeInstallManifest manifest)
    {
        // Both bounds are inclusive.
        if (manifest.SchemaVersion < BridgeInstallManifest.MinimumSupportedSchemaVersion ||
            manifest.SchemaVersion > BridgeInstallManifest.CurrentSchemaVersion)
            return $"Install manifest schema version {manifest.SchemaVersion} is not supported.";
        if (string.IsNullOrWhiteSpace(manifest.PackageRoot))
            return "Install manifest has no package root.";
        if (string.IsNullOrWhiteSpace(manifest.BridgeExecutablePath))
            return "Install manifest has no Bridge executable.";
        if (!DriverBridgeClient.IsProtocolCompatible(manifest.ProtocolVersion))
            return $"Install manifest protocol version '{manifest.ProtocolVersion}' is not compatible.";
        // The INF is optional, so an empty or whitespace value skips this check. A bare
        // "oem12.inf" must match the published pattern. A path such as "C:\drivers\x.inf" only
        // needs the .inf ending. A bare "setup.inf" fails because it does not start with "oem".
        var inf = manifest.DriverInf.Trim();
        if (inf.Length > 0 && (Path.GetFileName(inf) == inf
                ? !IsPublishedInfName(inf)
                : !inf.EndsWith(".inf", StringComparison.OrdinalIgnoreCase)))
            return "Install manifest driver INF is not valid.";
        return "";
    }

    private static bool IsPublishedInfName(string value)
    {
        if (string.IsNullOrWhiteSpace(value) ||
            !value.StartsWith("oem", StringComparison.OrdinalIgnoreCase) ||
            !value.EndsWith(".inf", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The digits between "oem" and ".inf" are checked. For "oem12.inf" the length is 9, so
        // numberEnd is 5 and indices 3 and 4 are tested. "oem.inf" gives an empty range, and All
        // returns true for it.
        var numberStart = 3;
        var numberEnd = value.Length - 4;
        return Enumerable
            .Range(numberStart, numberEnd - numberStart)
            .All(index => char.IsAsciiDigit(value[index]));
    }

    public static async Task WriteAtomicAsync(
        string path,
        BridgeInstallManifest manifest,
        CancellationToken cancellationToken = default)
    {
        // The full path lets relative and absolute spellings of one file share a gate.
        var resolvedPath = Path.GetFullPath(path);
        // Semaphores are never removed, so one stays for each distinct path for the life of the
        // process.
        var gate = WriteGates.GetOrAdd(resolvedPath, static _ => new SemaphoreSlim(1, 1));
        // If cancellation happens while waiting, the exception is thrown before the try block, so
        // the finally block does not release a gate it never took.
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await WriteAtomicCoreAsync(resolvedPath, manifest, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    private static async Task WriteAtomicCoreAsync(
        string path,
        BridgeInstallManifest manifest,
        CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(path);
        // Path.GetDirectoryName returns null for a root path.
        if (string.IsNullOrWhiteSpace(directory))
        {
            throw new ArgumentException("Install manifest path has no directory.", nameof(path));
        }

        Directory.CreateDirectory(directory);
        // The dot prefix and GUID keep temporary names from colliding. Keeping the file in the
        // target's directory means the move replaces the target with complete content.
        var temporary = Path.Combine(
            directory,
            $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        try
        {
            await File.WriteAllTextAsync(temporary, Serialize(manifest), cancellationToken)
                .ConfigureAwait(false);
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file is gone, so this only cleans up after a
            // failed or cancelled write or move.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    /// <summary>
    /// Web defaults use camelCase names and match property names case-insensitively on read.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    /// <summary>
    /// The comparer ignores case, so paths that differ only in letter case share one semaphore.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, SemaphoreSlim> WriteGates =
        new(StringComparer.OrdinalIgnoreCase);
}
