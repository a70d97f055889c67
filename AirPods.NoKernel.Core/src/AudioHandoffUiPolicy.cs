/*
 * Maps live connection state and wait time to a handoff outcome. Connected wins at once; otherwise
 * the outcome is Pending until elapsed reaches timeout, so 10 s of 10 s gives TimedOut.
 */
namespace AirPods.NoKernel.Core;

public static class AudioHandoffUiPolicy
{
    public static AudioHandoffUiResolution Resolve(
        LiveConnectionUiState liveState,
        TimeSpan elapsed,
        TimeSpan timeout)
    {
        if (timeout <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(timeout));
        if (liveState == LiveConnectionUiState.Connected) return AudioHandoffUiResolution.Connected;
        return elapsed >= timeout ? AudioHandoffUiResolution.TimedOut : AudioHandoffUiResolution.Pending;
    }
}
