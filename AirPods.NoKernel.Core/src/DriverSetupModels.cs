namespace AirPods.NoKernel.Core;

/// <summary>
/// A discovered Bridge package: the executable is required, the driver files are flags so a
/// partial install can be shown.
/// </summary>
public sealed record DriverPackageInfo(
    string PackageRoot,
    string Source,
    bool HasBridgeExe,
    bool HasDriverSys,
    bool HasCatalog,
    string? InstallJsonPath,
    bool InfExists,
    bool TestCertificatePresent);

/// <summary>
/// Windows test signing as bcdedit reports it; null means it could not be read.
/// </summary>
public sealed record WindowsTestModeStatus(bool? TestSigningEnabled, bool RequiresRestart, string StatusMessage = "");

/// <summary>
/// Authenticode status of the package catalog.
/// </summary>
public sealed record DriverCatalogSignatureStatus(
    DriverCatalogSignatureState State,
    string? CatalogPath,
    string StatusMessage,
    string? SignerSubject,
    string? Thumbprint,
    string? RawStatus);

public interface IAdvancedDriverKernelProbe
{
    Task<AdvancedDriverKernelStatus> ProbeAsync(CancellationToken cancellationToken = default);
}

public interface IElevatedCommandRunner
{
    Task<ElevatedScriptResult> RunAsync(string fileName, string arguments, CancellationToken cancellationToken = default);
}

public sealed record ProcessCommandResult(int ExitCode, string StandardOutput, string StandardError);

/// <summary>
/// Runs a system tool and captures its output. A run that outlives the timeout is killed and
/// reported as a TimeoutException.
/// </summary>
public interface IProcessCommandRunner
{
    Task<ProcessCommandResult> RunAsync(
        string fileName,
        string arguments,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default);
}
