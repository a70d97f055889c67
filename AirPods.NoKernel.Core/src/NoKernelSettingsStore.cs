/*
 * Loads and saves settings as indented JSON at a single file path. LoadAsync returns fresh
 * defaults when the file is missing or fails to read or parse, copying a bad file aside first, and
 * passes loaded settings through Normalize. SaveAsync writes the normalised settings to a uniquely
 * named temporary file beside the target and then swaps it into place, with a semaphore allowing
 * one save at a time per instance. ReadThemePreference reads just one field without that fallback
 * or backup.
 */
using System.Text.Json;

namespace AirPods.NoKernel.Core;

public sealed class NoKernelSettingsStore
{
    /// <summary>
    /// One-slot gate so concurrent SaveAsync calls on this instance never race on the
    /// temporary-to-target swap; loads and other instances are not coordinated by it.
    /// </summary>
    private readonly SemaphoreSlim _saveGate = new(1, 1);

    public NoKernelSettingsStore(string? settingsPath = null)
    {
        NoKernelPaths.EnsureRoamingToLocalMigration();
        // A null argument selects settings.json under NoKernelPaths.LocalRoot.
        SettingsPath = settingsPath ?? Path.Combine(NoKernelPaths.LocalRoot, "settings.json");
    }

    public string SettingsPath { get; }

    /// <summary>
    /// Lightweight theme preload that reads only the appTheme field — no full
    /// NoKernelSettings deserialise, no backup-on-failure side effect.
    /// Returns "system" by default or when the stored value is empty.
    /// </summary>
    public string ReadThemePreference()
    {
        try
        {
            if (!File.Exists(SettingsPath)) return "system";
            using var document = JsonDocument.Parse(File.ReadAllBytes(SettingsPath));
            return document.RootElement.TryGetProperty("appTheme", out var themeElement) &&
                   themeElement.ValueKind == JsonValueKind.String &&
                   themeElement.GetString() is { Length: > 0 } theme
                ? theme
                : "system";
        }
        catch (Exception exc) when (exc is IOException or JsonException or UnauthorizedAccessException or ArgumentException)
        {
            // Only the listed exception types fall back to "system"; any other exception
            // propagates to the caller.
            return "system";
        }
    }


    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reads, matching the
    /// "appTheme" key read above.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    public async Task<NoKernelSettings> LoadAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(SettingsPath))
        {
            return new NoKernelSettings();
        }

        try
        {
            await using var stream = File.OpenRead(SettingsPath);
            var settings = await JsonSerializer
                .DeserializeAsync<NoKernelSettings>(stream, JsonOptions, cancellationToken)
                .ConfigureAwait(false);
            // A file holding a JSON null literal deserialises to null, so defaults are substituted
            // before normalising.
            return (settings ?? new NoKernelSettings()).Normalize();
        }
        catch (Exception exc) when (exc is IOException or JsonException or UnauthorizedAccessException)
        {
            // The unreadable file is copied, not moved, so it stays at SettingsPath until a later
            // save replaces it.
            BackupCorruptedSettings();
            return new NoKernelSettings();
        }
    }

    public async Task SaveAsync(
        NoKernelSettings settings,
        CancellationToken cancellationToken = default)
    {
        // Waiting happens before the try, so a wait cancelled here never reaches the Release in
        // finally.
        await _saveGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        string? temporaryPath = null;
        try
        {
            var directory = Path.GetDirectoryName(SettingsPath)!;
            Directory.CreateDirectory(directory);
            // A leading dot plus a fresh GUID gives each save its own file in the target's
            // directory, and FileMode.CreateNew throws rather than reuse an existing file.
            temporaryPath = Path.Combine(
                directory,
                $".{Path.GetFileName(SettingsPath)}.{Guid.NewGuid():N}.tmp");

            await using (var stream = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 4096,
                FileOptions.Asynchronous | FileOptions.WriteThrough))
            {
                await JsonSerializer
                    .SerializeAsync(stream, settings.Normalize(), JsonOptions, cancellationToken)
                    .ConfigureAwait(false);

                // Flush the managed buffer first, then ask the OS to persist
                // the written bytes to disk.
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                stream.Flush(flushToDisk: true);
            }

            // File.Replace needs an existing destination, so the first save uses File.Move;
            // Replace keeps the previous file as SettingsPath plus ".bak".
            if (File.Exists(SettingsPath))
            {
                File.Replace(temporaryPath, SettingsPath, SettingsPath + ".bak", ignoreMetadataErrors: true);
            }
            else
            {
                File.Move(temporaryPath, SettingsPath);
            }

            // Clearing the path marks success, so finally does not delete what is now the settings
            // file.
            temporaryPath = null;
        }
        finally
        {
            // If promotion failed, the previously committed settings file is
            // left untouched. Never delete it as cleanup for a failed write.
            if (!string.IsNullOrWhiteSpace(temporaryPath))
            {
                try { File.Delete(temporaryPath); }
                catch (Exception cleanupError) when (cleanupError is IOException or UnauthorizedAccessException or SystemException) { }
            }

            // Released in finally so a failed or cancelled write does not block later saves.
            _saveGate.Release();
        }
    }

    private void BackupCorruptedSettings()
    {
        try
        {
            if (!File.Exists(SettingsPath))
            {
                return;
            }

            // The stamp has second resolution; with overwrite false, a second copy in the same
            // second throws IOException, which is swallowed and keeps the first copy.
            var stamp = DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmss");
            File.Copy(SettingsPath, $"{SettingsPath}.corrupt-{stamp}.bak", overwrite: false);
        }
        catch (Exception cleanupError) when (cleanupError is IOException or UnauthorizedAccessException or SystemException) { }
    }
}
