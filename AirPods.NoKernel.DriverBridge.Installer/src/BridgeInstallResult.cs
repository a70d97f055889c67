/*
 * Holds the outcome of one bridge install run: whether it succeeded, its typed exit code, the
 * stage and message, and the log location.
 */
namespace AirPods.NoKernel.DriverBridge.Installer;

public sealed record BridgeInstallResult(
    bool Ok,
    BridgeInstallExitCode ExitCode,
    string Stage,
    string Message,
    string TechnicalDetail,
    string RecommendedAction,
    string LogPath,
    bool RestartRequired = false,
    AirPods.NoKernel.Core.BridgeInstallManifest? Manifest = null)
{
    /// <summary>
    /// Gives the exit code enum's underlying integer value.
    /// </summary>
    public int NumericExitCode => (int)ExitCode;
}
