/*
 * Turns five flags into banner content. The banner is hidden when the assistant is off, stereo
 * output is inactive or the user dismissed it. Otherwise a failed reconnect takes priority over a
 * suspicion, and with neither the banner stays hidden.
 */
namespace AirPods.NoKernel.Core;

public sealed record ConnectionQualityBannerPresentation(
    bool Visible,
    bool Expanded,
    string Title,
    string Body,
    string ReconnectLabel,
    bool ShowDismiss);

/// <summary>
/// Pure presentation for the breakup banner: maps the quality state to the visible copy.
/// </summary>
public static class ConnectionQualityBannerPresenter
{
    public static ConnectionQualityBannerPresentation Resolve(
        bool assistantEnabled,
        bool stereoOutputActive,
        bool suspected,
        bool dismissed,
        bool reconnectFailed)
    {
        // Dismissal is checked before reconnectFailed, so a dismissed banner stays hidden even
        // after a failed reconnect.
        if (!assistantEnabled || !stereoOutputActive || dismissed)
        {
            // Hidden results still carry "Reconnect" as the label, so callers never get an empty
            // button text.
            return new ConnectionQualityBannerPresentation(false, false, "", "", "Reconnect", false);
        }

        // This is checked before suspected, so the retry copy shows even when both flags are true.
        if (reconnectFailed)
        {
            return new ConnectionQualityBannerPresentation(
                true,
                true,
                "Sound still unstable?",
                "Reconnect failed. Move closer to your PC, then try again.",
                "Try again",
                true);
        }

        if (suspected)
        {
            return new ConnectionQualityBannerPresentation(
                true,
                true,
                "Sound breaking up?",
                "AirPods audio is unstable.\nTry reconnecting your headphones.",
                "Reconnect",
                true);
        }

        return new ConnectionQualityBannerPresentation(
            false,
            false,
            "",
            "",
            "Reconnect",
            false);
    }
}
