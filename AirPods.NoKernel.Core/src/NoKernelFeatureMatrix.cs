/*
 * Two fixed catalogues of descriptive feature text, with no logic of their own. Availability gives
 * each feature a name, a short free-text status label and a description. Current gives each
 * feature a FeatureStatus value, the data source it relies on, a confidence wording and notes.
 * Nothing here consults FeatureCapabilityRouter or any bridge state, so an entry such as ANC /
 * Transparency keeps its stated status whatever the live capability resolution says.
 */
namespace AirPods.NoKernel.Core;

/// <summary>
/// The two lists overlap but do not match one to one. Current names one feature Media controller
/// where Availability says Media control, and only Current has a Low battery notifications entry. A
/// lookup by name from one list into the other misses those entries, and the two lists also order
/// their features differently.
/// </summary>
public static class NoKernelFeatureMatrix
{
    /// <summary>
    /// Each entry reads, in order: feature name, status label, description. The label is plain text
    /// rather than an enum, so combined wordings such as Active / Estimated or Beta / gated carry
    /// no structure beyond the string. The property is set by its static initializer and returns
    /// the same instance on every read.
    /// </summary>
    public static IReadOnlyList<FeatureAvailability> Availability { get; } =
    [
        new FeatureAvailability(
            "Battery preview",
            "Active / Estimated",
            "Estimated via Apple BLE advertisements when visible."),
        new FeatureAvailability(
            "Case nearby / case-open signal",
            "Beta",
            "BLE signal; not a confirmed case state."),
        new FeatureAvailability(
            "Detection sensitivity / calibration",
            "Active",
            "User-mode BLE RSSI thresholds and calibration; exact range depends on adapter quality."),
        new FeatureAvailability(
            "Tray battery icon",
            "Active",
            "WPF desktop tray icon with battery preview, connection state, and quick actions."),
        new FeatureAvailability(
            "Popup customization",
            "Active",
            "No-focus popup with working size, position, theme, duration, estimated battery, media, signal, reconnect, and volume options."),
        new FeatureAvailability(
            "Output changed popup",
            "Active",
            "Polls default Windows output endpoint and can show AirPods-only or all output changes."),
        new FeatureAvailability(
            "Volume control",
            "Active",
            "Uses Core Audio endpoint volume APIs for current default output."),
        new FeatureAvailability(
            "Global hotkeys",
            "Active",
            "RegisterHotKey-based WPF runtime hotkeys; conflicts are reported, not fatal."),
        new FeatureAvailability(
            "Media control",
            "Capability-aware",
            "Uses Windows media controls when available; reports Limited/Unavailable cleanly when the Windows media service or active session is missing."),
        new FeatureAvailability(
            "Smart Pause Beta",
            "Beta / limited",
            "State machine and diagnostics are active, but automatic actions remain blocked when Windows exposes no reliable wear signal."),
        new FeatureAvailability(
            "Auto play after reconnect",
            "Beta / gated",
            "Disabled by default and blocked when media capability is unavailable."),
        new FeatureAvailability(
            "Reconnect Assistant",
            "Partial",
            "Public Windows Bluetooth APIs do not guarantee direct reconnect."),
        new FeatureAvailability(
            "Audio Quality Guard",
            "Active",
            "Continuously monitors AirPods endpoint and Hands-Free risk state; does not force routing or codecs."),
        new FeatureAvailability(
            "Advanced output switching",
            "Advanced / optional",
            "Disabled by default. Uses unsupported Windows PolicyConfig behavior and reports success only after resolver verification."),
        new FeatureAvailability(
            "Multi-device saved list",
            "Active",
            "Selected/favorite device and per-device popup, sensitivity, battery threshold, image, and last-seen settings are used."),
        new FeatureAvailability(
            "Custom device image",
            "Active",
            "User-selected PNG/JPG renders on Home and popup; invalid paths fall back safely."),
        new FeatureAvailability(
            "Windows widget",
            "Research",
            "Documented as future MSIX/package feature path, not an MVP blocker."),
        new FeatureAvailability(
            "Phone Audio receiver",
            "Beta",
            "Public AudioPlaybackConnection path; manual start, one saved source, and current Windows output routing."),
        new FeatureAvailability(
            "ANC / Transparency",
            "Unsupported by this driver build",
            "Requires a supported advanced driver build."),
        new FeatureAvailability(
            "Conversation Awareness",
            "Unsupported by this driver build",
            "Requires a supported advanced driver build."),
        new FeatureAvailability(
            "Exact in-ear state",
            "Unavailable",
            "Requires the optional advanced driver."),
        new FeatureAvailability(
            "Diagnostics export",
            "Active",
            "Exports local logs and status with privacy gates."),
        new FeatureAvailability(
            "Notification Reader (Labs)",
            "Experimental / opt-in",
            "Disabled by default and gated to Labs. Uses the Windows UserNotificationListener available to a packaged full-trust app; reports Active/Limited/Blocked and never fakes support when notification access is unavailable.")
    ];

    /// <summary>
    /// Each entry reads, in order: feature name, FeatureStatus, source, confidence, notes. Unlike
    /// Availability, the status here is an enum value (Working, Partial, Experimental, NeedsTesting
    /// or NotAvailableWithoutDriver), while confidence stays free text. The three driver-dependent
    /// features all use NotAvailableWithoutDriver with source None and confidence Unavailable. The
    /// property is set by its static initializer and returns the same instance on every read.
    /// </summary>
    public static IReadOnlyList<FeatureCapability> Current { get; } =
    [
        new FeatureCapability(
            "Case nearby / case-open signal",
            FeatureStatus.NeedsTesting,
            "BluetoothLEAdvertisementWatcher",
            "Medium",
            "Detects Apple/AirPods-like advertisements and case-open signals when Windows exposes BLE scanning."),
        new FeatureCapability(
            "Battery preview",
            FeatureStatus.Partial,
            "Apple BLE manufacturer data",
            "Bucketed",
            "BLE advertisements expose bucketed/inferred values; exact battery requires advanced driver support."),
        new FeatureCapability(
            "Detection sensitivity / calibration",
            FeatureStatus.Working,
            "BluetoothLEAdvertisementWatcher RSSI",
            "Medium",
            "Close/Balanced/Far/Custom threshold settings plus a local calibration flow."),
        new FeatureCapability(
            "Tray battery icon",
            FeatureStatus.Working,
            "Windows Forms NotifyIcon",
            "High for runtime state, battery depends on source",
            "Desktop tray UI is Store-safe for WPF full-trust packaging; tooltip uses estimated wording."),
        new FeatureCapability(
            "Popup customization",
            FeatureStatus.Working,
            "WPF popup window",
            "High",
            "Unknown battery is explicit; top-right, bottom-right, center, themes, field visibility, reconnect button, and output volume slider are wired."),
        new FeatureCapability(
            "Output changed popup",
            FeatureStatus.Working,
            "Core Audio endpoint polling",
            "Medium",
            "Shows feedback when the default output changes; does not force routing."),
        new FeatureCapability(
            "Volume control",
            FeatureStatus.Working,
            "Core Audio endpoint volume COM",
            "High when endpoint exposes volume",
            "Current default output only; failures are shown cleanly."),
        new FeatureCapability(
            "Global hotkeys",
            FeatureStatus.Working,
            "RegisterHotKey",
            "High when registration succeeds",
            "Configurable in settings; conflicts do not crash the app."),
        new FeatureCapability(
            "Smart Pause Beta",
            FeatureStatus.Experimental,
            "Windows media controls + guarded state machine",
            "Beta",
            "Automatic actions remain Limited with reason no_reliable_wear_signal unless a reliable public signal is available or CLI simulation is used."),
        new FeatureCapability(
            "Auto play after reconnect",
            FeatureStatus.Experimental,
            "Windows media capability + local reconnect state",
            "Beta",
            "Disabled by default and safe-gated to avoid unexpected playback."),
        new FeatureCapability(
            "Media controller",
            FeatureStatus.Partial,
            "GlobalSystemMediaTransportControlsSessionManager",
            "High when GSMTC is available and the player supports it",
            "Capability-aware: reports unavailable/no-session/unsupported states instead of fake success."),
        new FeatureCapability(
            "Audio Quality Guard",
            FeatureStatus.Working,
            "Windows MMDevice/Core Audio endpoint inspection",
            "Medium",
            "Polls every three seconds, logs state changes, and warns about Hands-Free risk without codec/routing claims."),
        new FeatureCapability(
            "Advanced output switching",
            FeatureStatus.Experimental,
            "Windows-internal PolicyConfig COM + resolver verification",
            "Best effort",
            "Disabled by default; no admin or driver. Windows may reject it on unsupported builds, and success requires verified default output."),
        new FeatureCapability(
            "Reconnect Assistant",
            FeatureStatus.Partial,
            "Windows device enumeration + Bluetooth settings fallback",
            "Medium",
            "Direct reconnect is limited by Windows public APIs."),
        new FeatureCapability(
            "Multi-device saved list",
            FeatureStatus.Working,
            "Local settings + Windows device enumeration",
            "High for saved settings",
            "Selected/favorite device and per-device runtime settings are applied without mixing unknown BLE battery."),
        new FeatureCapability(
            "Custom device image",
            FeatureStatus.Working,
            "Local file picker + WPF image rendering",
            "High",
            "User-selected images render on Home and popup; invalid paths fall back to default art."),
        new FeatureCapability(
            "Windows widget",
            FeatureStatus.NeedsTesting,
            "Windows App SDK widget research",
            "Research",
            "Documented for future packaged app work; not part of current runtime."),
        new FeatureCapability(
            "Phone Audio receiver",
            FeatureStatus.Experimental,
            "Windows.Media.Audio.AudioPlaybackConnection",
            "Live-validated / OS-dependent",
            "Visible Beta on Windows 10 build 19041+. Manual start only; live connection state is authoritative and Windows routes to the current output."),
        new FeatureCapability(
            "Low battery notifications",
            FeatureStatus.Working,
            "Windows toast + tray fallback",
            "Depends on estimated battery source",
            "Per-component cooldown is enforced; packaged runs use toast and unpackaged runs use an in-app tray notification."),
        new FeatureCapability(
            "Diagnostics export",
            FeatureStatus.Working,
            "File/zip logging",
            "High",
            "Exports sanitized NoKernel logs and state."),
        new FeatureCapability(
            "ANC / Transparency",
            FeatureStatus.NotAvailableWithoutDriver,
            "None",
            "Unavailable",
            "Unsupported by this driver build."),
        new FeatureCapability(
            "Conversation Awareness",
            FeatureStatus.NotAvailableWithoutDriver,
            "None",
            "Unavailable",
            "Unsupported by this driver build."),
        new FeatureCapability(
            "Exact in-ear state",
            FeatureStatus.NotAvailableWithoutDriver,
            "None",
            "Unavailable",
            "Requires the optional advanced driver."),
        new FeatureCapability(
            "Notification Reader (Labs)",
            FeatureStatus.Experimental,
            "Windows.UI.Notifications.Management.UserNotificationListener",
            "Packaged + user-granted",
            "Opt-in and disabled by default; no notification text is logged by default. Blocked cleanly when the listener is unavailable or access is denied, and read-time gated by AirPods output active, release lockout, call/quiet hours, and an app allowlist.")
    ];
}
