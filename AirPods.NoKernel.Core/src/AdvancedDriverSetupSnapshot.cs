namespace AirPods.NoKernel.Core;

/// <summary>
/// Certificate trust snapshot for the BootSentry package.
/// </summary>
public sealed record DriverCertificateTrustStatus(
    DriverCertificateTrustState State,
    bool TrustedRoot,
    bool TrustedPublisher,
    string? Subject,
    string? Thumbprint,
    string StatusMessage)
{
    /// <summary>
    /// True when both Root and TrustedPublisher trust the certificate.
    /// </summary>
    public bool IsTrusted => TrustedRoot && TrustedPublisher;
}

/// <summary>
/// Advanced kernel surface between install and runtime.
/// </summary>
public sealed record AdvancedDriverKernelStatus(
    bool SymlinkPresent,
    int InterfaceCount,
    bool Installed,
    int ProblemCode = 0)
{
    /// <summary>
    /// Windows CM_PROB_DRIVER_FAILED_PRIOR_UNLOAD; a restart clears it.
    /// </summary>
    public bool RestartRequired => ProblemCode == 38;

    /// <summary>
    /// Windows CM_PROB_UNSIGNED_DRIVER.
    /// </summary>
    public bool SignatureBlocked => ProblemCode == 52;
}

/// <summary>
/// Elevated script execution result.
/// </summary>
public sealed record ElevatedScriptResult(
    bool Started,
    int ExitCode,
    string ScriptName,
    string Message,
    DateTimeOffset CompletedAtUtc);

/// <summary>
/// Full snapshot for the advanced driver setup route.
/// </summary>
public sealed record AdvancedDriverSetupSnapshot(
    AdvancedDriverSetupState State,
    WindowsTestModeStatus TestMode,
    DriverPackageInfo Package,
    DriverCatalogSignatureStatus Signature,
    DriverCertificateTrustStatus CertificateTrust,
    AdvancedDriverKernelStatus Kernel,
    DriverBridgeStatus Bridge,
    BridgeAapReadinessResult Readiness,
    bool ReadinessPassed,
    string? LastError,
    string? BlockerMessage,
    ElevatedScriptResult? LastScriptResult,
    DateTimeOffset GeneratedAtUtc);
