using AirPods.NoKernel.Core;

namespace AirPods.NoKernel.DriverBridge.Installer;

public interface IBridgeInstallerPlatform
{
    /// <summary>
    /// The default members below resolve their locations through these paths.
    /// </summary>
    BridgeInstallPaths Paths { get; }
    Task<BridgeInstallerEnvironment> InspectAsync(BridgePackageLayout package, CancellationToken cancellationToken);
    Task<InstallerPlatformResult> EnableTestModeAsync(CancellationToken cancellationToken);
    Task<InstallerPlatformResult> TrustCertificateAsync(BridgePackageLayout package, string expectedThumbprint, CancellationToken cancellationToken);
    Task<InstallerPlatformResult> StopBridgeAsync(string packageRoot, CancellationToken cancellationToken);
    /// <summary>
    /// Registers the Bridge to run at sign-in. A platform without such a registration keeps
    /// the default.
    /// </summary>
    /// <param name="bridgeExecutable">The Bridge's executable, in the new folder.</param>
    public virtual Task<InstallerPlatformResult> RegisterAutostartAsync(string bridgeExecutable, CancellationToken cancellationToken)
        => Task.FromResult(InstallerPlatformResult.Success("Autostart is not managed on this platform."));

    /// <summary>Removes the Bridge's own run-at-sign-in entry, and no more.</summary>
    public virtual Task<InstallerPlatformResult> RemoveAutostartAsync(CancellationToken cancellationToken)
        => Task.FromResult(InstallerPlatformResult.Success("Autostart is not managed on this platform."));

    /// <summary>
    /// Registers the program under Settings &gt; Apps &gt; Installed apps.
    /// </summary>
    public virtual Task<InstallerPlatformResult> RegisterUninstallEntryAsync(BridgeInstallManifest manifest, CancellationToken cancellationToken)
        => Task.FromResult(InstallerPlatformResult.Success("Settings > Apps is not managed on this platform."));

    /// <summary>Removes the Settings &gt; Apps entry, if this product wrote it.</summary>
    public virtual Task<InstallerPlatformResult> RemoveUninstallEntryAsync(CancellationToken cancellationToken)
        => Task.FromResult(InstallerPlatformResult.Success("Settings > Apps is not managed on this platform."));

    /// <summary>
    /// Returns Test Mode to whatever it was before this product turned it on.
    /// </summary>
    public virtual Task<InstallerPlatformResult> RestoreTestModeAsync(CancellationToken cancellationToken)
        => Task.FromResult(InstallerPlatformResult.Success("Test Mode is not managed on this platform."));

    /// <summary>
    /// Puts a component folder somewhere the next install can join, by moving the folder
    /// this installer staged.
    /// </summary>
    /// <param name="folderName">The folder's own name, never a path.</param>
    /// <param name="staged">The finished staging transaction from which the folder is moved.</param>
    /// <param name="cancellationToken">Cancels an in-flight task.</param>
    public Task<InstallerPlatformResult> KeepInstalledFolderAsync(string folderName, StagedBridgePackage staged, CancellationToken cancellationToken)
        => Task.FromResult(InstalledComponentFolders.Keep(Paths.InstallRoot, folderName, staged.StagingRoot, cancellationToken));

    /// <summary>
    /// Removes the Sound Enhancements, where the platform manages them.
    /// </summary>
    /// <param name="cancellationToken">Cancels an in-flight task.</param>
    public virtual Task<InstallerPlatformResult> RemoveSoundEnhancementsAsync(CancellationToken cancellationToken)
        => Task.FromResult(InstallerPlatformResult.Success("Sound Enhancements are not managed on this platform."));

    /// <summary>
    /// Starts the Bridge for the signed-in user once the install is done.
    /// </summary>
    public Task<InstallerPlatformResult> StartBridgeForSignedInUserAsync(string bridgeExecutable, CancellationToken cancellationToken)
        => Task.FromResult(InstallerPlatformResult.Success("Bridge starts at the next sign-in."));

    /// <summary>
    /// The returned package is the single source of the roots later passed to commit, rollback and
    /// finalize.
    /// </summary>
    Task<StagedBridgePackage> StagePackageAsync(BridgePackageLayout package, CancellationToken cancellationToken);
    Task<InstalledDriverAssessment> AssessInstalledDriverAsync(BridgePackageLayout package, CancellationToken cancellationToken);
    Task<InstallerPlatformResult> InstallDriverAsync(BridgePackageLayout package, bool repair, CancellationToken cancellationToken);
    /// <summary>
    /// Proves the newly installed endpoint is present before the installer advertises
    /// readiness. Some devices appear only after Windows has finished final setup.
    /// </summary>
    Task<InstallerPlatformResult> VerifyDriverInstalledAsync(CancellationToken cancellationToken);
    Task<InstallerPlatformResult> CommitPackageAsync(StagedBridgePackage staged, CancellationToken cancellationToken);
    Task<InstallerPlatformResult> RollbackPackageAsync(StagedBridgePackage staged, CancellationToken cancellationToken);
    /// <summary>
    /// Returns no result, unlike commit and rollback.
    /// </summary>
    Task FinalizePackageAsync(StagedBridgePackage staged, CancellationToken cancellationToken);
    Task<InstallerPlatformResult> WriteRegistrationAsync(BridgeInstallManifest manifest, CancellationToken cancellationToken);

    /// <summary>
    /// Reads the install manifest and reports its confidence, not merely whether a file
    /// exists (<see cref="BridgeInstallManifestReadResult"/>).
    /// </summary>
    /// <param name="cancellationToken">Cancels an in-flight task.</param>
    Task<BridgeInstallManifestReadResult> ReadRegistrationAsync(CancellationToken cancellationToken);
    /// <summary>
    /// The removal operations each report through their own result. Each one's detail and exit code
    /// identify its outcome separately.
    /// </summary>
    Task<InstallerPlatformResult> RemoveRegistrationAsync(CancellationToken cancellationToken);
    Task<InstallerPlatformResult> UninstallDriverAsync(CancellationToken cancellationToken);
    Task<InstallerPlatformResult> RemoveCertificateAsync(string thumbprint, CancellationToken cancellationToken);
    Task<InstallerPlatformResult> RemoveInstalledFilesAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Retired audio APO enhancement components. Their inert payload files remain by default,
    /// and active/pending state is never inferred from a stale manifest after a driver restore.
    /// </summary>
    Task<LegacyAudioEffectsAssessment> AssessLegacyAudioEffectsAsync(BridgeAudioEffectsManifest? effects, CancellationToken cancellationToken);

    Task<InstallerPlatformResult> RemoveLegacyAudioEffectsPayloadAsync(BridgeAudioEffectsManifest? effects, CancellationToken cancellationToken);
}
