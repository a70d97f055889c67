namespace AirPods.NoKernel.DriverBridge.Installer;

/// <summary>
/// A short, constant-time environment probe. The expensive signature verification is
/// deliberately outside this type, so constructing one never processes a hostile driver
/// catalog.
/// </summary>
public sealed record BridgeInstallerEnvironment(
    bool? TestModeEnabled,
    bool SecureBootEnabled,
    bool CatalogValid,
    bool CertificateTrusted,
    string Thumbprint,
    string SignerSubject,
    string Detail,
    bool CatalogHasSigner = false,
    string CatalogStatus = "")
{
    /// <summary>The environment reported for a package that carries no driver.</summary>
    public static BridgeInstallerEnvironment WithoutDriver { get; } =
        new(null, false, true, true, "", "", "This package carries no driver.");
}

/// <summary>
/// The outcome of one platform operation, with the endpoint it resolved when there is one.
/// </summary>
public sealed record InstallerPlatformResult(
    bool Ok,
    int ExitCode,
    string Detail,
    bool RestartRequired = false,
    string ResolvedEndpointId = "")
{
    /// <summary>
    /// Always succeeds with exit code zero and no restart. The endpoint is left empty unless the
    /// caller supplies the one the operation resolved.
    /// </summary>
    public static InstallerPlatformResult Success(string detail = "", string resolvedEndpointId = "")
        => new(true, 0, detail, false, resolvedEndpointId);
}

/// <summary>
/// The result of comparing what is already installed against the package about to be installed.
/// </summary>
public sealed record InstalledDriverAssessment(
    bool PayloadMatches,
    bool DriverPresent,
    bool DriverHealthy,
    string Detail)
{
    /// <summary>
    /// Reuse requires all three checks. A matching payload whose driver is missing or unhealthy
    /// still goes through a fresh install.
    /// </summary>
    public bool CanReuse => PayloadMatches && DriverPresent && DriverHealthy;
}

/// <summary>
/// A completed staging transaction. Keeping every identity in the returned object prevents
/// commit, rollback, finalization, and manifest reporting from independently inferring paths.
/// </summary>
public sealed class StagedBridgePackage
{
    public required string SourceRoot { get; init; }
    public required string StagingRoot { get; init; }
    public required string DestinationRoot { get; init; }
    public required string BackupRoot { get; init; }
    public bool HadExistingInstall { get; init; }
    /// <summary>
    /// This is the only mutable member. Everything else is fixed when staging completes, so later
    /// steps read the same roots rather than recomputing them.
    /// </summary>
    public bool Committed { get; set; }
}
