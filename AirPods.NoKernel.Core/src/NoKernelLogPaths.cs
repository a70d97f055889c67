/*
 * Names each log and status file as a path in one logs folder. Each property is recomputed on
 * every read and goes through Root. So every read also calls
 * NoKernelPaths.EnsureRoamingToLocalMigration before combining LocalRoot with "logs". Nothing here
 * creates folders or files: HeadphonesSetupDiagnostics creates Root before writing, and JsonlLog
 * creates the folder of its own file.
 */
namespace AirPods.NoKernel.Core;

public static class NoKernelLogPaths
{
    /// <summary>
    /// The migration call runs before LocalRoot is read on every access, not just the first; a
    /// caller that keeps a path string does not trigger it again.
    /// </summary>
    public static string Root
    {
        get
        {
            NoKernelPaths.EnsureRoamingToLocalMigration();
            return Path.Combine(NoKernelPaths.LocalRoot, "logs");
        }
    }

    /// <summary>
    /// Names ending in ".jsonl" match the "*.jsonl.*" pattern of JsonlLog.CleanupLegacyRotations,
    /// so numbered copies such as "ble-events.jsonl.2" in this folder are removed by it, while ".1"
    /// copies stay.
    /// </summary>
    public static string BleEvents => Path.Combine(Root, "ble-events.jsonl");
    public static string MediaEvents => Path.Combine(Root, "media-events.jsonl");
    public static string MediaCommandHistory => Path.Combine(Root, "media-command-history.jsonl");
    public static string MediaErrors => Path.Combine(Root, "media-errors.jsonl");
    public static string AudioEvents => Path.Combine(Root, "audio-events.jsonl");
    public static string ReconnectEvents => Path.Combine(Root, "reconnect-events.jsonl");
    public static string ConnectionOperations => Path.Combine(Root, "connection-operations.jsonl");
    public static string HeadphonesOrchestrator => Path.Combine(Root, "headphones-orchestrator.jsonl");
    public static string ConnectionDoctor => Path.Combine(Root, "connection-doctor.json");
    public static string TakeoverAttempts => Path.Combine(Root, "takeover-attempts.jsonl");
    public static string StaleStateEvents => Path.Combine(Root, "stale-state-events.jsonl");
    public static string BluetoothServiceState => Path.Combine(Root, "bluetooth-service-state.json");
    public static string ServiceToggleAttempts => Path.Combine(Root, "service-toggle-attempts.jsonl");
    public static string AppEvents => Path.Combine(Root, "app-events.jsonl");
    /// <summary>
    /// The ".csv", ".json" and ".log" names fall outside the "*.jsonl.*" cleanup pattern, so that
    /// cleanup removes no numbered copies of them.
    /// </summary>
    public static string BatteryHistory => Path.Combine(Root, "battery-history.csv");
    public static string RssiHistory => Path.Combine(Root, "rssi-history.csv");
    public static string OutputChangeHistory => Path.Combine(Root, "output-change-history.jsonl");
    public static string ConnectionQualityEvents => Path.Combine(Root, "connection-quality-events.jsonl");
    public static string AudioOutputSwitchHistory => Path.Combine(Root, "audio-output-switch-history.jsonl");
    public static string AudioOutputSwitchStatus => Path.Combine(Root, "audio-output-switch-status.json");
    public static string AudioLinkRecovery => Path.Combine(Root, "audio-link-recovery.jsonl");
    public static string BluetoothAudioReceiver => Path.Combine(Root, "bluetooth-audio-receiver.jsonl");
    public static string LowBatteryNotificationState => Path.Combine(Root, "low-battery-notification-state.json");
    public static string RefreshCounts => Path.Combine(Root, "refresh-counts.json");
    public static string RefreshLatency => Path.Combine(Root, "refresh-latency.json");
    public static string SmartPauseEvents => Path.Combine(Root, "smart-pause-events.jsonl");
    public static string SmartPauseStatus => Path.Combine(Root, "smart-pause-status.json");
    public static string WearDetectionStatus => Path.Combine(Root, "wear-detection-status.json");
    public static string AutoPlayEvents => Path.Combine(Root, "auto-play-events.jsonl");
    public static string NotificationReaderStatus => Path.Combine(Root, "notification-reader-status.json");
    public static string NotificationReaderEvents => Path.Combine(Root, "notification-reader-events.jsonl");
    public static string DriverBridgeCommandStatus => Path.Combine(Root, "driver-bridge-command-status.json");
    public static string DriverBridgeCommandHistory => Path.Combine(Root, "driver-bridge-command-history.jsonl");
    /// <summary>
    /// This file is named "driverbridge-startup.log", without the hyphen used in the other
    /// driver-bridge names, so match it exactly.
    /// </summary>
    public static string DriverBridgeStartupLog => Path.Combine(Root, "driverbridge-startup.log");
    public static string DriverBridgeLifecycle => Path.Combine(Root, "driverbridge-lifecycle.json");
    public static string DriverInstallStatus => Path.Combine(Root, "driver-install-status.json");
    public static string AdvancedDriverSetup => Path.Combine(Root, "advanced-driver-setup.json");
    public static string AdvancedDriverStartup => Path.Combine(Root, "advanced-driver-startup.json");
    public static string AdvancedDriverRepair => Path.Combine(Root, "advanced-driver-repair.jsonl");
    public static string TestModeStatus => Path.Combine(Root, "test-mode-status.json");
    public static string DriverSignatureStatus => Path.Combine(Root, "driver-signature-status.json");
    /// <summary>
    /// HeadphonesSetupDiagnostics writes these two with File.WriteAllTextAsync, which replaces the
    /// whole file each time instead of appending.
    /// </summary>
    public static string HeadphonesSetup => Path.Combine(Root, "headphones-setup.json");
    public static string DeviceSelection => Path.Combine(Root, "device-selection.json");
    public static string ConnectionStateRefresh => Path.Combine(Root, "connection-state-refresh.jsonl");
    public static string NoiseControlState => Path.Combine(Root, "noise-control-state.jsonl");
}
