/*
 * Appends payloads to one file, one JSON line each. It serializes and sanitizes before taking a
 * per-instance lock, so only the file work runs one call at a time. Under the lock it creates the
 * folder, rotates the file once it reaches the size limit, appends the line and runs policy
 * maintenance. Rotation keeps one older copy with a ".1" suffix and deletes higher numbers, and
 * CleanupLegacyRotations removes such numbers across a whole folder.
 */
using System.Text;
using System.Text.Json;
using System.Threading;

namespace AirPods.NoKernel.Core;

public sealed class JsonlLog
{
    /// <summary>
    /// 512 × 1024 = 524,288 bytes. The size is checked before appending, so the file can exceed
    /// this by up to one line.
    /// </summary>
    private const long MaxLogBytes = 512 * 1024;
    private const int MaxRotatedLogs = 1;

    private readonly SemaphoreSlim _gate = new(1, 1);

    public JsonlLog(string path)
    {
        Path = path;
    }

    public string Path { get; }
    public bool PrivacyMode { get; set; } = true;

    public async Task WriteAsync(object payload, CancellationToken cancellationToken = default)
    {
        if (!ReleaseDiagnosticsPolicy.ShouldWrite(Path)) return;

        var json = JsonSerializer.Serialize(payload, JsonOptions);
        // The sanitizer's second argument is false only when raw developer diagnostics are allowed
        // and PrivacyMode is off.
        var safeJson = PrivacySanitizer.SanitizeJson(json, !ReleaseDiagnosticsPolicy.AllowRawDeveloperDiagnostics || PrivacyMode);
        // The wait sits before the try, so a cancelled wait throws to the caller without a
        // Release. Once the lock is held, every error, including cancellation of the write, is
        // swallowed and the lock is always released.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var directory = System.IO.Path.GetDirectoryName(Path);
            Directory.CreateDirectory(directory!);
            RotateIfNeeded(Path);
            await using var stream = new FileStream(Path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite, 4096, true);
            var bytes = Encoding.UTF8.GetBytes(safeJson + Environment.NewLine);
            await stream.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
            ReleaseDiagnosticsPolicy.RunMaintenance(false);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
        catch (SystemException)
        {
        }
        finally
        {
            _gate.Release();
        }
    }

    public static void CleanupLegacyRotations(string directory)
    {
        try
        {
            if (!Directory.Exists(directory)) return;
            foreach (var file in Directory.EnumerateFiles(directory, "*.jsonl.*"))
            {
                // "ble-events.jsonl.3" has the extension ".3", which parses to 3, so it is
                // deleted; ".1" and non-numeric suffixes are kept.
                if (int.TryParse(System.IO.Path.GetExtension(file).TrimStart('.'), out var index) &&
                    index > MaxRotatedLogs)
                {
                    File.Delete(file);
                }
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
        catch (SystemException)
        {
        }
    }

    private static void DeleteRotationsBeyondLimit(string path)
    {
        for (var index = MaxRotatedLogs + 1; index <= 11; index++)
        {
            var oldPath = $"{path}.{index}";
            if (File.Exists(oldPath))
            {
                File.Delete(oldPath);
            }
        }
    }

    private static void RotateIfNeeded(string path)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.Length < MaxLogBytes)
            {
                return;
            }

            for (var index = MaxRotatedLogs - 1; index >= 1; index--)
            {
                var fromPath = $"{path}.{index}";
                var toPath = $"{path}.{index + 1}";
                if (File.Exists(fromPath))
                {
                    if (File.Exists(toPath))
                    {
                        File.Delete(toPath);
                    }

                    File.Move(fromPath, toPath);
                }
            }

            // An existing ".1" is deleted first because File.Move throws when the target already
            // exists.
            var firstPath = path + ".1";
            if (File.Exists(firstPath))
            {
                File.Delete(firstPath);
            }

            File.Move(path, firstPath);
            DeleteRotationsBeyondLimit(path);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
        catch (SystemException)
        {
        }
    }

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
}
