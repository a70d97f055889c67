/*
 * Read-only view of headphone connection and audio state, with two derived checks.
 */
namespace AirPods.NoKernel.Core;

public sealed record HeadphonesStateSnapshot(
    bool Nearby,
    bool WindowsConnected,
    bool StereoEndpointExists,
    bool StereoOutputSelected,
    bool StereoOutputActive,
    bool HandsFreeActive,
    bool DriverBridgeRunning,
    bool DriverReady,
    string BatterySource,
    string WearSource,
    bool ReleaseSuppressionActive,
    HeadphonesUserIntent LastUserIntent,
    HeadphonesRecoverySummary LastRecoveryResult)
{
    /// <summary>
    /// The stereo endpoint exists but is not selected. AudioBroken is then true too.
    /// </summary>
    public bool WrongOutput => WindowsConnected && StereoEndpointExists && !StereoOutputSelected;
    /// <summary>
    /// Never true while Windows is disconnected.
    /// </summary>
    public bool AudioBroken => WindowsConnected && (!StereoEndpointExists || !StereoOutputSelected || !StereoOutputActive);
}
