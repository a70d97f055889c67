namespace AirPods.NoKernel.Core;

/// <summary>Allowed app themes; the stored value is one of these names.</summary>
public static class AppThemeSettings
{
    public const string System = "system";
    public const string Light = "light";
    public const string Dark = "dark";
    public static readonly string[] Allowed = [System, Light, Dark];
}

/// <summary>Popup animation options.</summary>
public static class AppearancePolicy
{
    public const string PopupAnimationNone = "none";
    public const string PopupAnimationSubtle = "subtle";
    public static readonly string[] PopupAnimations = [PopupAnimationNone, PopupAnimationSubtle];
}

/// <summary>Notification reader modes, scopes and voice output options.</summary>
public static class Notification
{
    public const string ModeAppNameOnly = "app_name_only";
    public const string ModeSenderTitleOnly = "sender_title";
    public const string ModeFullText = "full_text";
    public const string ScopeAll = "all";
    public const string ScopeSelectedApps = "selected_apps";
    public const string VoiceOutputPreferAirPodsStereo = "prefer_airpods_stereo";
    public const string VoiceOutputDefaultDevice = "default_device";
    public static readonly string[] AllowedVoiceOutputModes = [VoiceOutputPreferAirPodsStereo, VoiceOutputDefaultDevice];
    public const int MaximumBluetoothWakeLeadInMs = 3000;
}

public static class NotificationVoices
{
    public const NotificationVoicePreference DefaultPreference = NotificationVoicePreference.Default;
}

public static class StorageConstants
{
    /// <summary>Stored consent counts only while it names this version.</summary>
    public const string DataCollectionConsentVersion = ReleaseDiagnosticsPolicy.ConsentVersion;
}

public static class NoKernelStateSchema
{
    public const int SettingsVersion = 6;
}

public static class SettingsWindowLayout
{
    public const double MinimumWidth = 720;
    public const double MinimumHeight = 520;
}

/// <summary>Smart Pause triggers; Normalize pins the settings to these values.</summary>
public static class AppSettings
{
    public const string PauseWhenEitherRemoved = "either_removed";
    public const string ResumeWhenBothInserted = "both_inserted";
}

/// <summary>
/// Roots the app's local files. Data from the older roaming folder is moved here once, on first
/// use, when the local folder does not exist yet.
/// </summary>
public static class NoKernelPaths
{
    private static readonly object MigrationGate = new();
    private static bool _migrationChecked;

    public static string LocalRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AirPodsControlCenter", "NoKernel");

    public static string RoamingRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AirPodsControlCenter", "NoKernel");

    public static void EnsureRoamingToLocalMigration()
    {
        lock (MigrationGate)
        {
            if (_migrationChecked) return;
            _migrationChecked = true;
            try
            {
                if (Directory.Exists(RoamingRoot) && !Directory.Exists(LocalRoot))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(LocalRoot)!);
                    Directory.Move(RoamingRoot, LocalRoot);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The roaming copy stays where it is and the local root starts empty.
            }
        }
    }
}
