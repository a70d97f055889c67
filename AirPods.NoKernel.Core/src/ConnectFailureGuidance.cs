/*
 * Turns a manual connect failure into one fixed title and message. No failure reason gives None.
 * Evidence that the headphones are held elsewhere gives BusyElsewhere. A failure that left audio
 * off gives AudioNotHandedOver.
 */
namespace AirPods.NoKernel.Core;

// The text is Core-owned, per-kind, and in English — a caller can only
// choose which of these to show, never the words.
public sealed record ConnectFailureGuidance(
    ConnectFailureGuidanceKind Kind,
    string Title,
    string Message)
{
    /// <summary>
    /// Shared empty guidance, with no title or message.
    /// </summary>
    public static ConnectFailureGuidance None { get; } = new(
        ConnectFailureGuidanceKind.None, "", "");
}

public static class ConnectFailureGuidancePolicy
{
    internal const string BusyElsewhereTitle = "Busy on another device";

    internal const string BusyElsewhereMessage =
        "Your headphones are in use on another device, likely your phone. "
        + "Pause there (or disconnect them), then tap Connect.";

    internal const string NoAudioTitle = "No audio from your headphones";

    internal const string NoAudioMessage =
        "Your headphones did not start audio for this PC. "
        + "If they are playing on your phone or another device, "
        + "pause it there, then tap Connect.";

    // Two tells: evidence that the headphones are held elsewhere, or a
    // failure after which audio did not come back here.
    public static ConnectFailureGuidance ForManualConnect(
        string failureReason,
        AirPodsConnectionState? finalState,
        bool heldElsewhereEvidence)
    {
        if (string.IsNullOrWhiteSpace(failureReason))
        {
            return ConnectFailureGuidance.None;
        }
        // Checked before the audio test, so it wins even when the final state also shows no audio.
        if (heldElsewhereEvidence)
        {
            return new ConnectFailureGuidance(
                ConnectFailureGuidanceKind.BusyElsewhere,
                BusyElsewhereTitle,
                BusyElsewhereMessage);
        }
        if (!NoAudioCameBack(failureReason, finalState))
        {
            return ConnectFailureGuidance.None;
        }
        return new ConnectFailureGuidance(
            ConnectFailureGuidanceKind.AudioNotHandedOver,
            NoAudioTitle,
            NoAudioMessage);
    }

    private static bool NoAudioCameBack(
        string failureReason, AirPodsConnectionState? finalState)
    {
        // A known final state decides alone, so ConnectTimedOut with any other final state gives
        // None. Only when the state is null are the reason strings compared, exactly and
        // case-sensitively.
        return finalState.HasValue
            ? finalState is AirPodsConnectionState.AudioEndpointInactive
                or AirPodsConnectionState.AudioTransportClosed
                or AirPodsConnectionState.PairedOffline
                or AirPodsConnectionState.ReconnectInProgress
            : failureReason is "AudioEndpointInactive" or "ConnectTimedOut";
    }
}
