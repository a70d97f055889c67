/*
 * Holds one hotkey string per action as an immutable record; Default is a shared instance built
 * from the parameter defaults, where several actions default to an empty string instead of a key
 * combination.
 */
namespace AirPods.NoKernel.Core;

public sealed record HotkeySettings(
    string OpenControlCenter = "Ctrl+Alt+A",
    string ShowPopup = "Ctrl+Alt+P",
    string PlayPause = "Ctrl+Alt+Space",
    string NextTrack = "",
    string PreviousTrack = "",
    string ReconnectAssistant = "Ctrl+Alt+R",
    string ToggleSmartPause = "",
    string SwitchToAirPodsOutput = "",
    string ExportDiagnostics = "",
    string TogglePrivacyMode = "",
    string ToggleNotificationReader = "",
    string SoundAbCompare = "Ctrl+Shift+B")
{
    public static HotkeySettings Default { get; } = new();
}
