namespace AirPods.NoKernel.Core;

/// <summary>
/// Interprets Windows audio-routing observations as a Hands-Free Call impact
/// assessment. The caller supplies raw observations: whether the default
/// render endpoint is a Hands-Free endpoint, whether a Hands-Free capture
/// endpoint is active, and whether a Hands-Free capture audio session remains
/// open. This class does not inspect live devices.
/// </summary>
public static class HandsFreeAudioAssessment
{
    /// <summary>
    /// Playback counts as degraded when output goes to a Hands-Free endpoint, or when an active
    /// Hands-Free capture endpoint also has a session held open; either capture condition alone is
    /// not enough.
    /// </summary>
    public static bool IsPlaybackDegraded(bool outputIsHandsFreeEndpoint, bool handsFreeCaptureEndpointActive, bool handsFreeCaptureSessionHeld) =>
        outputIsHandsFreeEndpoint || (handsFreeCaptureEndpointActive && handsFreeCaptureSessionHeld);
}
