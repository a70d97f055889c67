/*
 * Decides which diagnostic files may be written and prunes the log folder so that what stays on
 * disk matches the current collection setting. A volatile flag set through Configure chooses
 * between writing only the fixed minimal event logs and also writing extended logs and snapshots.
 * Three name sets classify files, and rotated names such as app-events.jsonl.1 are mapped back to
 * their base name. RunMaintenance is forced by Configure and otherwise throttled to once per five
 * minutes. Each pass deletes banned, expired or no-longer-allowed files, then trims the minimal
 * and extended groups to their byte budgets, keeping the newest files first.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;

namespace AirPods.NoKernel.Core;

/// <summary>
/// Centralises the release diagnostics contract: consent is needed before creating extended
/// diagnostic logs, while local budgets keep an enabled collection useful but bounded.
/// </summary>
public static class ReleaseDiagnosticsPolicy
{
    public const string ConsentVersion = "2026-08-24-1";

    /// <summary>Minimal records ordinarily fit well inside four megabytes.</summary>
    public const long MinimalLogBudgetBytes = 4L * 1024 * 1024;

    /// <summary>Extended support records, including advanced snapshots, total sixteen megabytes.</summary>
    public const long ExtendedLogBudgetBytes = 16L * 1024 * 1024;

    public static readonly TimeSpan Retention = TimeSpan.FromDays(7);

    private static readonly object MaintenanceGate = new();
    private static readonly HashSet<string> MinimalFileNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "app-events.jsonl",
        "connection-quality-events.jsonl",
        "connection-operations.jsonl",
        "media-errors.jsonl",
        "reconnect-events.jsonl",
        "stale-state-events.jsonl"
    };

    /// <summary>
    /// ShouldWrite refuses these names and RunMaintenance deletes them while
    /// AllowRawDeveloperDiagnostics is false, and here it always returns false.
    /// </summary>
    private static readonly HashSet<string> NeverPersistFileNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "battery-history.csv",
        "rssi-history.csv",
        "ble-events.jsonl",
        "notification-reader-events.jsonl",
        "driver-bridge-command-history.jsonl",
        "driverbridge-startup.log"
    };

    /// <summary>
    /// These .json snapshots count as diagnostic artifacts only by exact name, so other .json files
    /// in the log root are never touched by maintenance.
    /// </summary>
    private static readonly HashSet<string> ExtendedSnapshotFileNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "advanced-driver-setup.json",
        "advanced-driver-startup.json",
        "audio-output-switch-status.json",
        "bluetooth-connect-result.json",
        "bluetooth-service-state.json",
        "connection-doctor.json",
        "device-selection.json",
        "driver-bridge-command-status.json",
        "driver-install-status.json",
        "driver-signature-status.json",
        "driverbridge-lifecycle.json",
        "headphones-setup.json",
        "notification-reader-status.json",
        "refresh-counts.json",
        "refresh-latency.json",
        "smart-pause-status.json",
        "test-mode-status.json",
        "wear-detection-status.json"
    };

    /// <summary>
    /// Earliest time a non-forced maintenance pass may run, guarded by MaintenanceGate; MinValue
    /// lets the first call through.
    /// </summary>
    private static DateTimeOffset _nextMaintenanceUtc = DateTimeOffset.MinValue;
    /// <summary>
    /// 1 means extended collection is on; an int is used so Volatile can publish the value across
    /// threads.
    /// </summary>
    private static int _collectLogsAndData;

    public static bool CollectLogsAndData => Volatile.Read(ref _collectLogsAndData) == 1;

    /// <summary>Raw Nearby, Driver Bridge, and UI Automation traces are development-only.</summary>
    public static bool AllowRawDeveloperDiagnostics => false;

    public static void Configure(bool collectLogsAndData)
    {
        Volatile.Write(ref _collectLogsAndData, collectLogsAndData ? 1 : 0);
        // Forcing maintenance right after the flag changes removes extended files at once when
        // collection is turned off, rather than after the five-minute throttle.
        RunMaintenance(force: true);
    }

    public static bool ShouldWrite(string path)
    {
        var fileName = Path.GetFileName(path);
        if (NeverPersistFileNames.Contains(fileName) && !AllowRawDeveloperDiagnostics)
        {
            return false;
        }

        // Minimal logs are always allowed, and any other name is written only while extended
        // collection is on. The check uses the exact file name, not the rotation base name.
        return MinimalFileNames.Contains(fileName) || CollectLogsAndData;
    }

    public static bool IsMinimal(string path) => MinimalFileNames.Contains(Path.GetFileName(path));

    /// <summary>
    /// Returns the value only if it is non-blank, at most 48 characters and made solely of ASCII
    /// letters, digits, '-' and '_'. For example, "pro_2" is kept, while "a b" or a 49-character
    /// value returns the fallback.
    /// </summary>
    public static string SafeToken(string? value, string fallback = "unknown")
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 48)
        {
            return fallback;
        }

        return value.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_')
            ? value
            : fallback;
    }

    /// <summary>
    /// Upper bounds are exclusive, so 1500 gives "500_1999ms" and exactly 2000 gives "2_9s". NaN
    /// fails every comparison and lands in "10s_plus".
    /// </summary>
    public static string DurationBucket(double durationMs)
    {
        if (durationMs < 0) return "unknown";
        if (durationMs < 100) return "under_100ms";
        if (durationMs < 500) return "100_499ms";
        if (durationMs < 2000) return "500_1999ms";
        if (durationMs < 10000) return "2_9s";
        return "10s_plus";
    }

    public static string RetryBucket(long retries)
    {
        // Negative retry counts also fall into "zero".
        if (retries <= 0) return "zero";
        if (retries == 1) return "one";
        if (retries is >= 2 and <= 3) return "two_three";
        return "four_plus";
    }

    /// <summary>
    /// Upper bounds are inclusive and fractional counts are accepted, so 2.5 gives "three_five";
    /// NaN fails every test and returns "twenty_plus".
    /// </summary>
    public static string CountBucket(double count)
    {
        if (count < 0) return "unknown";
        if (count == 0) return "zero";
        if (count <= 2) return "one_two";
        if (count <= 5) return "three_five";
        if (count <= 20) return "six_twenty";
        return "twenty_plus";
    }

    public static void RunMaintenance(bool force = false)
    {
        lock (MaintenanceGate)
        {
            var now = DateTimeOffset.UtcNow;
            if (!force && now < _nextMaintenanceUtc) return;
            // The next deadline is set before any work, so a pass that throws still waits five
            // minutes before a non-forced retry.
            _nextMaintenanceUtc = now.AddMinutes(5);

            try
            {
                var root = NoKernelLogPaths.Root;
                if (!Directory.Exists(root)) return;

                var files = new DirectoryInfo(root)
                    .EnumerateFiles("*", SearchOption.TopDirectoryOnly)
                    .Where(file => IsDiagnosticArtifact(file.Name))
                    .ToArray();

                // Banned names are deleted first; otherwise a file goes if it is older than seven
                // days or, while collection is off, if it is not a minimal log.
                foreach (var file in files)
                {
                    if (NeverPersistFileNames.Contains(BaseFileName(file.Name)) && !AllowRawDeveloperDiagnostics)
                    {
                        TryDelete(file.FullName);
                    }
                    else if (now - file.LastWriteTimeUtc > Retention ||
                             (!CollectLogsAndData && !MinimalFileNames.Contains(BaseFileName(file.Name))))
                    {
                        TryDelete(file.FullName);
                    }
                }

                // The folder is listed again so the budget pass sees only the files that survived
                // the deletions above.
                var refreshed = new DirectoryInfo(root)
                    .EnumerateFiles("*", SearchOption.TopDirectoryOnly)
                    .Where(file => IsDiagnosticArtifact(file.Name))
                    .ToArray();
                EnforceBudget(refreshed.Where(file => MinimalFileNames.Contains(BaseFileName(file.Name))), MinimalLogBudgetBytes);
                // With collection off the extended budget is zero, so every remaining non-empty
                // extended file is deleted.
                EnforceBudget(refreshed.Where(file => !MinimalFileNames.Contains(BaseFileName(file.Name))), CollectLogsAndData ? ExtendedLogBudgetBytes : 0);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SystemException)
            {
                // Diagnostic maintenance must never break the communication path.
            }
        }
    }

    private static bool IsDiagnosticArtifact(string fileName)
    {
        return fileName.EndsWith(".jsonl", StringComparison.OrdinalIgnoreCase) ||
               fileName.Contains(".jsonl.", StringComparison.OrdinalIgnoreCase) ||
               fileName.EndsWith(".log", StringComparison.OrdinalIgnoreCase) ||
               fileName.EndsWith(".csv", StringComparison.OrdinalIgnoreCase) ||
               ExtendedSnapshotFileNames.Contains(BaseFileName(fileName));
    }

    /// <summary>
    /// Cuts everything after ".jsonl", so "media-errors.jsonl.2" becomes "media-errors.jsonl" and
    /// rotated copies are classified like their base log; other names are returned unchanged.
    /// </summary>
    private static string BaseFileName(string fileName)
    {
        var rotationIndex = fileName.IndexOf(".jsonl.", StringComparison.OrdinalIgnoreCase);
        return rotationIndex >= 0 ? fileName[..(rotationIndex + ".jsonl".Length)] : fileName;
    }

    /// <summary>
    /// Walks files newest first, keeping each one that still fits in the running total and deleting
    /// the rest. It skips rather than stops, so with a 4 MB budget and files of 3, 2 and 0.5 MB,
    /// the 2 MB file is deleted and the 0.5 MB file is kept at 3.5 MB total.
    /// </summary>
    private static void EnforceBudget(IEnumerable<FileInfo> candidates, long budgetBytes)
    {
        long total = 0;

        foreach (var file in candidates.OrderByDescending(file => file.LastWriteTimeUtc).ToArray())
        {
            if (total + file.Length <= budgetBytes)
            {
                total += file.Length;
            }
            else
            {
                TryDelete(file.FullName);
            }
        }
    }

    /// <summary>
    /// Swallows per-file failures so that one locked or vanished file does not end the rest of the
    /// pass.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SystemException)
        {
        }
    }
}
