using System.Text.Json;
using System.IO;

namespace AirPods.NoKernel.Core;

/// <summary>
/// Manages Release → Phone lockout state to prevent AirPods from being
/// immediately reconnected by Bluetooth while they are connected to the phone.
///
/// The lockout is stored in a file on disk so it persists across app restarts
/// (since the release command is issued before the app exits).
/// </summary>
public static class ReleaseLockoutManager
{
    public const int ReleaseSuppressionSeconds = 60;
    private static readonly object SyncRoot = new();
    private static AirPodsReleaseLockout? _currentLockout;

    private static string LockoutFilePath => Path.Combine(NoKernelLogPaths.Root, "release-lockout.json");
    private static string SuppressionLogPath => Path.Combine(NoKernelLogPaths.Root, "connect-suppression-events.jsonl");

    /// <summary>
    /// The lockout is read once on first use of the type, so one saved before a restart still
    /// applies until it expires.
    /// </summary>
    static ReleaseLockoutManager()
    {
        LoadLockout();
    }

    private static void LoadLockout()
    {
        try
        {
            if (File.Exists(LockoutFilePath))
            {
                var json = File.ReadAllText(LockoutFilePath);
                var lockout = JsonSerializer.Deserialize<AirPodsReleaseLockout>(json);
                // Expired or disabled lockouts on disk are ignored, leaving no lockout in memory.
                if (lockout is not null && lockout.Enabled && lockout.ExpiresAt > DateTimeOffset.UtcNow)
                {
                    _currentLockout = lockout;
                }
            }
        }
        catch
        {
            // Ignore errors during initial load
        }
    }

    private static void SaveLockout()
    {
        try
        {
            Directory.CreateDirectory(NoKernelLogPaths.Root);
            if (_currentLockout is not null)
            {
                // Only a stable identifier of the device is written to disk; the full selected
                // device id stays in memory.
                var sanitized = _currentLockout with
                {
                    SelectedDeviceId = PrivacySanitizer.StableIdentifier(_currentLockout.SelectedDeviceId)
                };
                var json = JsonSerializer.Serialize(sanitized, new JsonSerializerOptions
                {
                    WriteIndented = true
                });
                File.WriteAllText(LockoutFilePath, json);
            }
            else
            {
                // A null lockout deletes the file, so a later start cannot restore a cleared
                // lockout.
                if (File.Exists(LockoutFilePath))
                    File.Delete(LockoutFilePath);
            }
        }
        catch
        {
            // Ignore errors during save
        }
    }

    /// <summary>
    /// Starts a lockout period with the specified duration.
    /// </summary>
    public static void StartLockout(int durationSeconds, string selectedDeviceId)
    {
        lock (SyncRoot)
        {
            _currentLockout = new AirPodsReleaseLockout(
                Enabled: true,
                StartedAt: DateTimeOffset.UtcNow,
                ExpiresAt: DateTimeOffset.UtcNow.AddSeconds(durationSeconds),
                Reason: "ReleaseToPhone",
                SelectedDeviceId: selectedDeviceId,
                SuppressAutoReconnect: true,
                SuppressTakeover: true,
                SuppressAutoPlay: true,
                SuppressSmartPauseResume: true);

            SaveLockout();
        }
    }

    /// <summary>
    /// Starts a 60-second suppression window after an AirPods "Connect to This iPhone" action.
    /// This prevents the app from immediately reconnecting after release.
    /// </summary>
    public static void StartReleaseSuppression(string selectedDeviceId)
    {
        StartLockout(ReleaseSuppressionSeconds, selectedDeviceId);
    }

    /// <summary>
    /// Checks if reconnect should be suppressed due to an active lockout.
    /// </summary>
    public static bool ShouldSuppressAppReconnect(bool manualConnectOverride = false)
    {
        return !manualConnectOverride && IsLockoutActive();
    }

    /// <summary>
    /// Clears the lockout when the user manually starts a connect.
    /// Returns true if a lockout was active and cleared.
    /// </summary>
    public static bool ClearForManualConnect()
    {
        lock (SyncRoot)
        {
            // A missing, disabled or expired lockout is still cleared and saved, but returns false
            // because nothing was blocking the connect.
            if (_currentLockout is null || !_currentLockout.Enabled || _currentLockout.ExpiresAt <= DateTimeOffset.UtcNow)
            {
                _currentLockout = null;
                SaveLockout();
                return false;
            }

            _currentLockout = null;
            SaveLockout();
            return true;
        }
    }

    /// <summary>
    /// Clears the currently active lockout, regardless of who issued it.
    /// </summary>
    public static void ClearLockout()
    {
        lock (SyncRoot)
        {
            _currentLockout = null;
            SaveLockout();
        }
    }

    /// <summary>
    /// Gets the currently active lockout (if any).
    /// </summary>
    public static AirPodsReleaseLockout? GetActiveLockout()
    {
        lock (SyncRoot)
        {
            if (_currentLockout is not null && _currentLockout.Enabled)
            {
                // Expiry is checked lazily on read, and the file is removed on the first read
                // after the deadline.
                if (_currentLockout.ExpiresAt <= DateTimeOffset.UtcNow)
                {
                    _currentLockout = null;
                    SaveLockout();
                    return null;
                }
                return _currentLockout;
            }
            return null;
        }
    }

    /// <summary>
    /// Checks if a lockout is currently active.
    /// </summary>
    public static bool IsLockoutActive()
    {
        return GetActiveLockout() is not null;
    }

    /// <summary>
    /// Logs when connect/reconnect is suppressed due to lockout.
    /// </summary>
    public static async Task LogSuppressionAsync(string component, string reason, NoKernelSettings settings)
    {
        try
        {
            Directory.CreateDirectory(NoKernelLogPaths.Root);
            // Lockout state is read before the record is built, so the logged expiry matches the
            // lockout that caused the suppression.
            var lockout = GetActiveLockout();
            var record = new
            {
                timestampUtc = DateTimeOffset.UtcNow,
                component,
                reason,
                selectedDeviceId = PrivacySanitizer.SanitizeIdentifier(settings.SelectedDeviceId, settings.PrivacyMode),
                suppressionActive = lockout is not null,
                expiresAt = lockout?.ExpiresAt,
                privacyMode = settings.PrivacyMode
            };

            var log = new JsonlLog(SuppressionLogPath);
            log.PrivacyMode = settings.PrivacyMode;

            await log.WriteAsync(record).ConfigureAwait(false);
        }
        catch
        {
            // Ignore logging errors
        }
    }
}
