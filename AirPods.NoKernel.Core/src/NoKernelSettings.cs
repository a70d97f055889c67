/*
 * Holds the app's persisted settings as an immutable JSON-serialized record and turns whatever was
 * loaded into a consistent state. Normalize returns a new copy via a with-expression: it migrates
 * older schema versions, trims strings, snaps option strings to allowed lists, clamps numbers to
 * fixed ranges, forces privacy and logging flags to fixed values, and merges saved device entries
 * that share a physical key. The JsonIgnore properties at the end are computed on read and are not
 * stored. They derive effective per-device values from the saved entry whose id matches
 * SelectedDeviceId, falling back to the global settings.
 */
using System.Text.Json.Serialization;

namespace AirPods.NoKernel.Core;

public sealed record NoKernelSettings
{
    /// <summary>
    /// Never written to or read from JSON, so a freshly deserialized instance has false here.
    /// Normalize carries the current value through unchanged.
    /// </summary>
    [JsonIgnore]
    public bool RequireExactDeviceIdentity { get; init; }

    /// <summary>
    /// A file without a Version property deserializes with the initializer value 6, so it skips
    /// every migration branch in Normalize, which tests for versions below 2, 4, 5 and 6.
    /// </summary>
    public int Version { get; init; } = 6;
    /// <summary>
    /// Normalize does not touch this value; it passes through as loaded.
    /// </summary>
    public int DeviceStateOwnershipVersion { get; init; }
    public int FirstRunExperienceVersionSeen { get; init; }
    public string FirstRunOutcome { get; init; } = "";
    public DateTimeOffset? FirstRunFinishedAtUtc { get; init; }
    public string SelectedDeviceId { get; init; } = "";
    public string SelectedDeviceName { get; init; } = "";
    public SavedNoKernelDevice[] SavedDevices { get; init; } = [];
    public string PhoneAudioSourceId { get; init; } = "";
    public string PhoneAudioSourceName { get; init; } = "";
    public bool CollectLogsAndData { get; init; } = false;
    public string DataCollectionConsentVersion { get; init; } = "";
    public DateTimeOffset? DataCollectionConsentAtUtc { get; init; }
    public bool PrivacyMode { get; init; } = true;
    public bool LogMediaTitles { get; init; }
    public bool LogRawBlePayloads { get; init; }
    public bool IncludeRawPacketsInDiagnostics { get; init; }
    public bool StartWithWindows { get; init; }
    public bool StartMinimized { get; init; }
    public bool CloseToTray { get; init; } = true;
    public string AppTheme { get; init; } = AppThemeSettings.System;
    public double? MainWindowLeft { get; init; }
    public double? MainWindowTop { get; init; }
    public double? MainWindowWidth { get; init; }
    public double? MainWindowHeight { get; init; }
    public bool MainWindowMaximized { get; init; }
    public bool SmartPauseEnabled { get; init; } = true;
    public bool SmartResumeEnabled { get; init; } = true;
    public bool KeepAudioReadyEnabled { get; init; }
    /// <summary>
    /// Normalize overwrites this and ResumeWhen with fixed AppSettings constants, so stored values
    /// for either have no effect after normalizing.
    /// </summary>
    public string PauseWhen { get; init; } = "either_removed";
    public string ResumeWhen { get; init; } = "both_inserted";
    public int SmartResumeTimeoutSeconds { get; init; } = 120;
    public bool MediaKeyFallbackWhenUnknown { get; init; }
    public bool AutoPlayAfterReconnect { get; init; }
    public bool EnableAirPodsWakeSound { get; init; } = true;
    public bool CasePopupEnabled { get; init; } = true;
    public bool CasePopupAutoConnect { get; init; } = true;
    public string DetectionSensitivity { get; init; } = "balanced";
    /// <summary>
    /// Consulted by EffectiveRssiThreshold only when the effective sensitivity is "custom".
    /// Normalize clamps it to -100..-20.
    /// </summary>
    public int CustomRssiThreshold { get; init; } = -80;
    public int CasePopupCooldownSeconds { get; init; } = 20;
    public int CandidateDebounceMilliseconds { get; init; } = 750;
    public DetectionCalibrationSettings DetectionCalibration { get; init; } = DetectionCalibrationSettings.Disabled;
    public string PopupSize { get; init; } = "medium";
    public string PopupPosition { get; init; } = "top_center";
    public string PopupTheme { get; init; } = "system";
    public string PopupAnimation { get; init; } = AppearancePolicy.PopupAnimationSubtle;
    public int PopupDurationSeconds { get; init; } = 5;
    public bool PopupManualDismiss { get; init; }
    public bool PopupShowBattery { get; init; } = true;
    public bool PopupShowCase { get; init; } = true;
    public bool PopupShowRssi { get; init; }
    public bool PopupShowMedia { get; init; } = true;
    public bool PopupShowReconnectButton { get; init; } = true;
    public bool PopupShowVolumeSlider { get; init; } = true;
    public bool PopupDoNotDisturbFullscreen { get; init; } = true;
    public bool OutputPopupEnabled { get; init; } = true;
    public string OutputPopupScope { get; init; } = "airpods_only";
    public bool TrayEnabled { get; init; } = true;
    public string TrayIconStyle { get; init; } = "minimal";
    /// <summary>
    /// Normalize's only allowed value here is "warn_only", so this initializer and any other stored
    /// value become "warn_only" after normalizing.
    /// </summary>
    public string AudioQualityMode { get; init; } = "best_music_quality";
    public bool PreventHandsFree { get; init; } = true;
    public bool AutoRouteMicrophoneAwayFromAirPods { get; init; } = true;
    public bool PreferHighQualityOutputAssistant { get; init; } = true;
    public bool EnableAdvancedOutputSwitching { get; init; }
    /// <summary>
    /// Normalize keeps this true only when EnableAdvancedOutputSwitching is also true.
    /// </summary>
    public bool SwitchOutputAfterVerifiedConnect { get; init; }
    public bool HotkeysEnabled { get; init; } = true;
    public HotkeySettings Hotkeys { get; init; } = HotkeySettings.Default;
    public bool NotificationReaderEnabled { get; init; }
    public string NotificationReaderMode { get; init; } = Notification.ModeAppNameOnly;
    public string NotificationReaderScope { get; init; } = Notification.ScopeAll;
    public bool NotificationReaderReadAppName { get; init; } = true;
    public bool NotificationReaderReadTitle { get; init; } = true;
    public bool NotificationReaderReadFullText { get; init; }
    public string[] NotificationReaderAllowedApps { get; init; } = [];
    public string VoiceOutputMode { get; init; } = Notification.VoiceOutputPreferAirPodsStereo;
    public NotificationVoicePreference NotificationReaderVoice { get; init; } = NotificationVoices.DefaultPreference;
    public bool SuppressDuringMicUse { get; init; } = true;
    public bool AllowDuringMicUse { get; init; }
    public int BluetoothWakeLeadInMs { get; init; } = 800;
    public bool LogNotificationText { get; init; }
    public bool IncludeNotificationTextInDiagnostics { get; init; }
    /// <summary>
    /// In Normalize, NotificationReaderEnabled survives only when this is true, and the two
    /// visibility flags below are always reset to false.
    /// </summary>
    public bool LabsEnabled { get; init; } = false;
    public bool LabsPrivateControlsVisible { get; init; }
    public bool LabsAudioStreamingVisible { get; init; }

    /// <summary>
    /// Clamped to the same -100..-20 range as CustomRssiThreshold, but EffectiveRssiThreshold does
    /// not read it.
    /// </summary>
    public int BleRssiThreshold { get; init; } = -80;
    public int LowBatteryThreshold { get; init; } = 20;
    public int LowBatteryNotificationCooldownMinutes { get; init; } = 30;
    public bool LowBatteryNotifications { get; init; } = true;
    public int ReleaseLockoutDurationSeconds { get; init; } = 60;
    public bool UseStrongerWindowsDisconnectMethod { get; init; } = false;
    public bool EnableRangeDropRecovery { get; init; } = true;
    public bool AutoConnectAdvancedDriver { get; init; } = true;
    public bool HeadphonesSetupSkipped { get; init; } = false;
    public bool AutoSwitchToAirPodsForDriver { get; init; } = true;
    public string LastNoiseMode { get; init; } = "";
    public string AdvancedDriverPackagePath { get; init; } = "";
    /// <summary>
    /// Computes migrated and normalized local values first, because several later steps depend on
    /// them: the notification reader flags feed the final mode, and the normalized saved-device
    /// list feeds the selection fallback.
    /// </summary>
    public NoKernelSettings Normalize()
    {
        // Files older than schema 4 are treated as having already finished first run: the seen
        // version is set to the current one and the outcome to the legacy-migrated marker.
        var legacyMigration = Version < 4;
        // Before schema 2 the reader was configured only by a mode string, so scope and the
        // per-part read flags are rebuilt from that mode and the allowed-app list instead of from
        // the stored flags.
        var migratesNotifications = Version < 2;
        // Consent survives only when the file is schema 5 or newer, the flag is on, and the stored
        // consent version equals the current one exactly. For example, a version-4 file with
        // CollectLogsAndData true ends up false with an empty consent version and a null
        // timestamp.
        var consentAlreadyRecorded = Version >= 5
                                     && CollectLogsAndData
                                     && DataCollectionConsentVersion.Equals(StorageConstants.DataCollectionConsentVersion, StringComparison.Ordinal);
        // Files older than 6 get range-drop recovery switched on whatever they stored. From 6 on,
        // the stored choice is kept.
        var enableRangeDropRecovery = Version < 6 || EnableRangeDropRecovery;
        var selectedId = SelectedDeviceId.Trim();
        var selectedName = SelectedDeviceName.Trim();
        var savedDevices = NormalizeSavedDevices(SavedDevices, selectedId, selectedName);
        var readerApps = NormalizeAllowedApps(NotificationReaderAllowedApps);
        // Used only by the migration branches below. The mode that is finally saved is recomputed
        // from the read flags.
        var readerMode = NormalizeOption(NotificationReaderMode,
            [Notification.ModeAppNameOnly, Notification.ModeSenderTitleOnly, Notification.ModeFullText],
            Notification.ModeAppNameOnly);
        // When migrating, an empty allowed-app list means all apps; any listed app means only the
        // selected apps.
        var readerScope = migratesNotifications
            ? readerApps.Length == 0 ? Notification.ScopeAll : Notification.ScopeSelectedApps
            : NormalizeOption(NotificationReaderScope, [Notification.ScopeAll, Notification.ScopeSelectedApps],
                Notification.ScopeAll);
        // Migration always reads the app name. It reads the title for sender-title or full-text
        // modes, and full text only for full-text mode.
        var readAppName = migratesNotifications || NotificationReaderReadAppName;
        var readTitle = migratesNotifications
            ? readerMode is Notification.ModeSenderTitleOnly or Notification.ModeFullText
            : NotificationReaderReadTitle;
        var readFullText = migratesNotifications
            ? readerMode == Notification.ModeFullText
            : NotificationReaderReadFullText;
        // At least one part of a notification must be read, so an all-false combination falls back
        // to reading the app name.
        if (!readAppName && !readTitle && !readFullText)
        {
            readAppName = true;
        }

        // The stored mode follows the richest part enabled: full text wins over title, which wins
        // over app name. For example, readTitle true with readFullText false yields
        // ModeSenderTitleOnly.
        var selectedReaderMode = readFullText ? Notification.ModeFullText
            : readTitle ? Notification.ModeSenderTitleOnly
            : Notification.ModeAppNameOnly;

        // With no selected id, the first favorite in the normalized saved list becomes the
        // selection, including its name.
        if (string.IsNullOrWhiteSpace(selectedId))
        {
            var favorite = savedDevices.FirstOrDefault(item => item.IsFavorite);
            if (favorite is not null)
            {
                selectedId = favorite.Id;
                selectedName = favorite.Name;
            }
        }

        // Fills a missing name from the saved entry with a case-insensitive id match. The entry
        // NormalizeSavedDevices appends for an unknown selection has an empty name when none was
        // given, so the name can stay empty.
        if (!string.IsNullOrWhiteSpace(selectedId) && string.IsNullOrWhiteSpace(selectedName))
        {
            var saved = savedDevices.FirstOrDefault(item => item.Id.Equals(selectedId, StringComparison.OrdinalIgnoreCase));
            if (saved is not null)
            {
                selectedName = saved.Name;
            }
        }

        // Members not listed keep their loaded values. FirstRunFinishedAtUtc is kept only for
        // legacy files or when some first-run version was seen. Otherwise it is cleared. The
        // privacy hotkey is blanked alongside the forced privacy and logging flags. Several
        // options are pinned to fixed values regardless of input: the pause and resume rules, the
        // media-key fallback, the fullscreen do-not-disturb setting, the tray, and the Labs
        // visibility flags.
        return this with
        {
            Version = NoKernelStateSchema.SettingsVersion,
            FirstRunExperienceVersionSeen = legacyMigration
                ? FirstRunExperience.CurrentVersion
                : Math.Clamp(FirstRunExperienceVersionSeen, 0, FirstRunExperience.CurrentVersion),
            FirstRunOutcome = legacyMigration ? FirstRunExperience.LegacyMigratedOutcome : FirstRunExperience.NormalizeOutcome(FirstRunOutcome),
            FirstRunFinishedAtUtc = legacyMigration || FirstRunExperienceVersionSeen > 0 ? FirstRunFinishedAtUtc : null,
            EnableRangeDropRecovery = enableRangeDropRecovery,
            CollectLogsAndData = consentAlreadyRecorded,
            DataCollectionConsentVersion = consentAlreadyRecorded ? StorageConstants.DataCollectionConsentVersion : "",
            DataCollectionConsentAtUtc = consentAlreadyRecorded ? DataCollectionConsentAtUtc : null,
            PrivacyMode = true,
            LogMediaTitles = false,
            LogRawBlePayloads = false,
            IncludeRawPacketsInDiagnostics = false,
            LogNotificationText = false,
            IncludeNotificationTextInDiagnostics = false,
            Hotkeys = Hotkeys with { TogglePrivacyMode = "" },
            SelectedDeviceId = selectedId,
            SelectedDeviceName = selectedName,
            PhoneAudioSourceId = PhoneAudioSourceId.Trim(),
            PhoneAudioSourceName = PhoneAudioSourceName.Trim(),
            AdvancedDriverPackagePath = AdvancedDriverPackagePath.Trim(),
            SavedDevices = savedDevices,
            AppTheme = NormalizeOption(AppTheme, AppThemeSettings.Allowed, AppThemeSettings.System),
            MainWindowLeft = NormalizeWindowCoordinate(MainWindowLeft),
            MainWindowTop = NormalizeWindowCoordinate(MainWindowTop),
            MainWindowWidth = NormalizeWindowDimension(MainWindowWidth, SettingsWindowLayout.MinimumWidth),
            MainWindowHeight = NormalizeWindowDimension(MainWindowHeight, SettingsWindowLayout.MinimumHeight),
            PauseWhen = AppSettings.PauseWhenEitherRemoved,
            ResumeWhen = AppSettings.ResumeWhenBothInserted,
            SmartResumeTimeoutSeconds = Math.Clamp(SmartResumeTimeoutSeconds, 10, 3600),
            MediaKeyFallbackWhenUnknown = false,
            DetectionSensitivity = NormalizeOption(DetectionSensitivity,
                ["close", "balanced", "far", "custom"], "balanced"),
            CustomRssiThreshold = Math.Clamp(CustomRssiThreshold, -100, -20),
            CasePopupCooldownSeconds = Math.Clamp(CasePopupCooldownSeconds, 3, 600),
            CandidateDebounceMilliseconds = Math.Clamp(CandidateDebounceMilliseconds, 100, 10000),
            DetectionCalibration = DetectionCalibration.Normalize(),
            PopupSize = NormalizeOption(PopupSize, ["small", "medium", "large"], "medium"),
            PopupPosition = NormalizeOption(PopupPosition, ["top_center", "top_right", "bottom_right", "center"],
                "top_center"),
            PopupTheme = NormalizeOption(PopupTheme, ["system", "light", "dark", "glass"], "system"),
            PopupAnimation = NormalizeOption(PopupAnimation, AppearancePolicy.PopupAnimations,
                AppearancePolicy.PopupAnimationSubtle),
            PopupDurationSeconds = Math.Clamp(PopupDurationSeconds, 3, 60),
            PopupDoNotDisturbFullscreen = false,
            OutputPopupScope = NormalizeOption(OutputPopupScope, ["airpods_only", "all_outputs"], "airpods_only"),
            TrayEnabled = true,
            TrayIconStyle = NormalizeOption(TrayIconStyle, ["minimal"], "minimal"),
            AudioQualityMode = NormalizeOption(AudioQualityMode, ["warn_only"], "warn_only"),
            SwitchOutputAfterVerifiedConnect = EnableAdvancedOutputSwitching && SwitchOutputAfterVerifiedConnect,
            NotificationReaderEnabled = LabsEnabled && NotificationReaderEnabled,
            NotificationReaderMode = selectedReaderMode,
            NotificationReaderScope = readerScope,
            NotificationReaderReadAppName = readAppName,
            NotificationReaderReadTitle = readTitle,
            NotificationReaderReadFullText = readFullText,
            NotificationReaderAllowedApps = readerApps,
            VoiceOutputMode = NormalizeOption(VoiceOutputMode, Notification.AllowedVoiceOutputModes,
                Notification.VoiceOutputPreferAirPodsStereo),
            BluetoothWakeLeadInMs = Math.Clamp(BluetoothWakeLeadInMs, 0,
                Notification.MaximumBluetoothWakeLeadInMs),
            LabsPrivateControlsVisible = false,
            LabsAudioStreamingVisible = false,
            BleRssiThreshold = Math.Clamp(BleRssiThreshold, -100, -20),
            LowBatteryThreshold = Math.Clamp(LowBatteryThreshold, 1, 80),
            LowBatteryNotificationCooldownMinutes = Math.Clamp(LowBatteryNotificationCooldownMinutes, 1, 1440),
            ReleaseLockoutDurationSeconds = Math.Clamp(ReleaseLockoutDurationSeconds, 15, 300),
            LastNoiseMode = NormalizeNoiseMode(LastNoiseMode)
        };
    }

    /// <summary>
    /// Matching ignores case and surrounding whitespace, but the trimmed input is returned with its
    /// own casing rather than the allowed entry. For example, " Dark " becomes "Dark", while "neon"
    /// becomes the fallback.
    /// </summary>
    private static string NormalizeOption(string value, string[] allowed, string fallback)
    {
        string normalized = value.Trim();
        return allowed.Any(item => item.Equals(normalized, StringComparison.OrdinalIgnoreCase))
            ? normalized
            : fallback;
    }

    /// <summary>
    /// Null, NaN and infinities become null. Any finite value is clamped, so 250000 becomes 100000.
    /// </summary>
    private static double? NormalizeWindowCoordinate(double? value) =>
        value is not { } number || !double.IsFinite(number)
            ? null
            : Math.Clamp(number, -100000, 100000);

    /// <summary>
    /// Null, non-finite, zero and negative sizes become null. Other values are raised to the given
    /// minimum or capped at 10000.
    /// </summary>
    private static double? NormalizeWindowDimension(double? value, double minimum) =>
        value is not { } number || !double.IsFinite(number) || number <= 0
            ? null
            : Math.Clamp(number, minimum, 10000);

    /// <summary>
    /// Stores the enum's canonical name when the value parses to a known mode. Unparsable input and
    /// Unknown become an empty string.
    /// </summary>
    private static string NormalizeNoiseMode(string value) =>
        BridgeEnumParsing.TryParseNoiseMode(value, out var mode) && mode != BridgeNoiseMode.Unknown
            ? mode.ToString()
            : "";

    /// <summary>
    /// Tolerates a null array. Blank entries are dropped and the rest are trimmed, then
    /// de-duplicated ignoring case with the first spelling kept. Only the first 200 survive.
    /// </summary>
    private static string[] NormalizeAllowedApps(string[]? apps) =>
        (apps ?? [])
        .Where(app => !string.IsNullOrWhiteSpace(app))
        .Select(app => app.Trim())
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .Take(200)
        .ToArray();

    /// <summary>
    /// True when either the id or the name is non-blank, so a name-only selection counts.
    /// </summary>
    [JsonIgnore]
    public bool HasSelectedDevice => !string.IsNullOrWhiteSpace(SelectedDeviceId) || !string.IsNullOrWhiteSpace(SelectedDeviceName);

    /// <summary>
    /// Matches by id ignoring case. Returns null when no saved entry matches, such as with a
    /// name-only selection.
    /// </summary>
    [JsonIgnore]
    public SavedNoKernelDevice? SelectedSavedDevice =>
        SavedDevices.FirstOrDefault(item => item.Id.Equals(SelectedDeviceId, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A per-device sensitivity on the selected saved entry overrides the global one.
    /// </summary>
    [JsonIgnore]
    public string EffectiveDetectionSensitivity => SelectedSavedDevice?.DetectionSensitivity ?? DetectionSensitivity;

    /// <summary>
    /// Maps the effective sensitivity to a threshold. "balanced" and any unrecognised string give
    /// -80, and "custom" uses CustomRssiThreshold. The match here is case-sensitive.
    /// </summary>
    [JsonIgnore]
    public int EffectiveRssiThreshold => EffectiveDetectionSensitivity switch
    {
        "close" => -65,
        "far" => -90,
        "custom" => CustomRssiThreshold,
        _ => -80
    };

    /// <summary>
    /// A per-device threshold on the selected saved entry wins over the global LowBatteryThreshold.
    /// </summary>
    [JsonIgnore]
    public int EffectiveLowBatteryThreshold => SelectedSavedDevice?.LowBatteryThreshold ?? LowBatteryThreshold;

    /// <summary>
    /// Both the global switch and the device must allow it. A missing saved entry or a null
    /// per-device value counts as allowed.
    /// </summary>
    [JsonIgnore]
    public bool EffectivePopupEnabled => CasePopupEnabled && (SelectedSavedDevice?.PopupEnabled ?? true);

    [JsonIgnore]
    public string SelectedCustomImagePath => SelectedSavedDevice?.CustomImagePath ?? "";

    /// <summary>
    /// Each entry is normalized and blank ids are dropped. Exact ids are de-duplicated ignoring
    /// case, keeping the first. The rest are grouped by physical key, and each group is merged into
    /// one entry.
    /// </summary>
    private static SavedNoKernelDevice[] NormalizeSavedDevices(SavedNoKernelDevice[] devices, string selectedDeviceId, string selectedDeviceName)
    {
        var normalized = devices
            .Select(item => item.Normalize())
            .Where(item => !string.IsNullOrWhiteSpace(item.Id))
            .GroupBy(item => item.Id, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .GroupBy(item => DeviceIdentityOwnership.PhysicalKey(item.Id))
            .Select(group => MergeSavedDeviceVariants(group.ToArray(), selectedDeviceId))
            .ToList();
        // Ensures a non-blank selection always has a saved entry. If the id survives nowhere in
        // the list, a new entry with the trimmed id and name is appended at the end.
        if (!string.IsNullOrWhiteSpace(selectedDeviceId)
            && normalized.All(item => !item.Id.Equals(selectedDeviceId, StringComparison.OrdinalIgnoreCase)))
        {
            normalized.Add(new SavedNoKernelDevice(selectedDeviceId.Trim(), selectedDeviceName.Trim()));
        }

        return normalized.ToArray();
    }

    /// <summary>
    /// A single-entry group is returned unchanged. Otherwise one variant supplies the identity and
    /// the other fields are combined across the group.
    /// </summary>
    private static SavedNoKernelDevice MergeSavedDeviceVariants(SavedNoKernelDevice[] group, string selectedDeviceId)
    {
        if (group.Length == 1)
        {
            return group[0];
        }

        // Descending order puts true before false. The identity is therefore the selected id
        // first, then a favorite, then one with a custom image, then the most recently connected
        // or seen. An entry with neither timestamp sorts last.
        var identity = group
            .OrderByDescending(d => d.Id.Equals(selectedDeviceId, StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(d => d.IsFavorite)
            .ThenByDescending(d => !string.IsNullOrWhiteSpace(d.CustomImagePath))
            .ThenByDescending(d => d.LastConnectedUtc ?? d.LastSeenUtc ?? DateTimeOffset.MinValue)
            .First();
        // Noise-command fields and battery fields are each copied as a block from their own most
        // recent entry. This keeps left, right and case readings from a single snapshot instead of
        // mixing them across variants.
        var latestCommand = group.OrderByDescending(d => d.LastNoiseCommandUtc ?? DateTimeOffset.MinValue).First();
        var latestBattery = group.OrderByDescending(d => d.LastBatteryUtc ?? DateTimeOffset.MinValue).First();

        // The merged entry is a favorite if any variant was. Text fields prefer the identity's
        // value, then the first non-blank in group order. Max over the nullable timestamps ignores
        // nulls and is null only when every variant lacks one.
        return identity with
        {
            IsFavorite = group.Any(d => d.IsFavorite),
            CustomImagePath = FirstNonEmpty(identity.CustomImagePath, group.Select(d => d.CustomImagePath)),
            Model = FirstNonEmpty(identity.Model, group.Select(d => d.Model)),
            ModelTemplateId = FirstNonEmpty(identity.ModelTemplateId, group.Select(d => d.ModelTemplateId)),
            LastSeenUtc = group.Max(d => d.LastSeenUtc),
            LastConnectedUtc = group.Max(d => d.LastConnectedUtc),
            LastConfirmedNoiseMode = latestCommand.LastConfirmedNoiseMode,
            LastRequestedNoiseMode = latestCommand.LastRequestedNoiseMode,
            LastNoiseCommandUtc = latestCommand.LastNoiseCommandUtc,
            LastNoiseCommandResult = latestCommand.LastNoiseCommandResult,
            LastBatteryLeftPercent = latestBattery.LastBatteryLeftPercent,
            LastBatteryRightPercent = latestBattery.LastBatteryRightPercent,
            LastBatteryCasePercent = latestBattery.LastBatteryCasePercent,
            LastBatteryUtc = latestBattery.LastBatteryUtc,
            LastBatteryLeftUtc = latestBattery.LastBatteryLeftUtc,
            LastBatteryRightUtc = latestBattery.LastBatteryRightUtc,
            LastBatteryCaseUtc = latestBattery.LastBatteryCaseUtc
        };
    }

    /// <summary>
    /// Returns the preferred value unless it is blank. Otherwise it returns the first non-blank
    /// candidate, or an empty string when there is none.
    /// </summary>
    private static string FirstNonEmpty(string preferred, IEnumerable<string> rest) =>
        string.IsNullOrWhiteSpace(preferred) ? rest.FirstOrDefault(s => !string.IsNullOrWhiteSpace(s)) ?? "" : preferred;
}
