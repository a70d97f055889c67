using System;
using System.IO;

namespace AirPods.NoKernel.DriverBridge.Installer;

public sealed record BridgeInstallPaths(
    string InstallRoot,
    string ProgramDataRoot,
    string ManifestPath,
    string StatusPath,
    string LogPath)
{
    public const string RegistryKeyPath = @"SOFTWARE\AirPodsControlCenter\DriverBridge";
    public const string UninstallKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\EvnoTix.Bridge";

    /// <summary>
    /// Resume and setup cache folders sit beside the install root, not inside it, so they survive
    /// replacing the install folder. GetFullPath and a trimmed trailing separator first, so a
    /// relative or trailing-separator root still yields a real parent.
    /// </summary>
    public string ResumeRoot =>
        Path.Combine(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(InstallRoot)))!, "Bridge.Resume");

    public string SetupCacheRoot =>
        Path.Combine(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(InstallRoot)))!, "Setup");

    public string CachedInstallerPath => Path.Combine(SetupCacheRoot, "EvnoTix.Bridge.Installer.exe");

    public static BridgeInstallPaths CreateDefault()
    {
        var installRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "EvnoTix",
            "Bridge");
        var programData = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "AirPodsControlCenter",
            "DriverBridge");
        // Manifest, status and log all live under the shared program-data folder rather than the
        // install root.
        return new BridgeInstallPaths(
            installRoot,
            programData,
            Path.Combine(programData, "install.json"),
            Path.Combine(programData, "install-status.json"),
            Path.Combine(programData, "installer.log"));
    }
}
