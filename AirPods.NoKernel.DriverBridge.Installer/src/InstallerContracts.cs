namespace AirPods.NoKernel.DriverBridge.Installer;

public enum BridgeInstallerCommand
{
    Install,
    Repair,
    Status,
    Uninstall,
    Resume,
    Verify,
    Help
}

/// <summary>The installer's process exit codes; 3010 is Windows' "success, restart required".</summary>
public enum BridgeInstallExitCode
{
    Success = 0,
    InvalidArguments = 1,
    InvalidPackage = 2,
    AccessDenied = 5,
    TestModeDisabled = 10,
    CertificateNotTrusted = 11,
    InvalidCatalogSignature = 12,
    DriverInstallationFailed = 13,
    BridgeHealthCheckFailed = 14,
    RollbackFailed = 15,
    LegacyAudioEffectsMigrationRequired = 16,
    RestartRequired = 3010
}

public enum InstallerStage
{
    CheckingPackage,
    CheckingWindows,
    EnablingTestMode,
    TrustingCertificate,
    StoppingBridge,
    StagingFiles,
    InstallingDriver,
    Registering,
    Verifying,
    RollingBack,
    RestartRequired,
    Complete
}

/// <summary>Prepared before the Test Mode restart; Resumed once the installer has picked the session up.</summary>
public enum InstallerResumeStage
{
    Prepared,
    Resumed
}

/// <summary>Copies a package into a destination folder and resolves the copy's layout.</summary>
public interface IPayloadSource
{
    Task<BridgePackageLayout> StageAsync(BridgePackageLayout source, string destination, CancellationToken cancellationToken);
}

/// <summary>Keeps an install going across the Test Mode restart.</summary>
public interface IResumeCoordinator
{
    Task<InstallerResumeSession> PrepareAsync(BridgePackageLayout package, BridgeInstallerCommand command, BridgeInstallerEnvironment environment, CancellationToken cancellationToken);
    Task<InstallerResumeLoadResult> LoadAsync(string token, CancellationToken cancellationToken);
    Task<InstallerResumeSession> MarkStageAsync(InstallerResumeSession session, InstallerResumeStage stage, CancellationToken cancellationToken);
    Task CompleteAsync(InstallerResumeSession session, CancellationToken cancellationToken);
    Task AbandonAsync(string token, CancellationToken cancellationToken);
}

/// <summary>Encrypts the resume state for the current user.</summary>
public interface IResumeStateProtector
{
    byte[] Protect(byte[] data);
    byte[] Unprotect(byte[] data);
}

/// <summary>The one-shot sign-in task that reopens the installer.</summary>
public interface IResumeTaskService
{
    Task<InstallerPlatformResult> CreateAsync(string taskName, string userSid, string executable, string arguments, string workingDirectory, CancellationToken cancellationToken);
    Task<InstallerPlatformResult> DeleteAsync(string taskName, CancellationToken cancellationToken);
}

/// <summary>Guards the resume folders against links and foreign writers.</summary>
public interface IResumeAccessControl
{
    IDisposable OpenDirectory(string path, bool create);
    void ValidateTree(string path);
    void ScheduleDeleteOnReboot(string path);
}

public interface IAuthenticodeInspector
{
    AuthenticodeIdentity Inspect(string path);
}
