/*
 * Installs, repairs, checks, verifies and removes the Bridge. The injected platform carries out
 * the Windows-side actions, while this class sets the order of steps, the fallbacks and the result
 * messages. ExecuteAsync dispatches a command, and install and repair share InstallAsync.
 * InstallAsync migrates leftover legacy sound state and runs PreflightAsync. It then takes either
 * the sound-only path, or the Test Mode, catalog and certificate checks followed by staging,
 * driver install, commit and registration. Failures after staging go through RollbackFailureAsync,
 * which undoes files, driver and registration. After the Test Mode restart,
 * FinalizeAfterDriverRestartAsync re-verifies the driver and marks the registration installed.
 */
using System.Reflection;
using AirPods.NoKernel.Core;

namespace AirPods.NoKernel.DriverBridge.Installer;

/// <summary>
/// Its only fields are the readonly platform and clock, so nothing carries over between calls; each
/// command reads the registration afresh through the platform.
/// </summary>
public sealed class BridgeInstallerEngine
{
    /// <summary>
    /// Written into every manifest this class builds, and also used as the installer version when
    /// the executing assembly has no version.
    /// </summary>
    public const string ProductVersion = "0.1.0-alpha.1";

    /// <summary>
    /// Stage name that WithNoiseControlNote puts on a successful result whose package skipped Noise
    /// Control, so callers can tell a partial install from the plain "complete" stage.
    /// </summary>
    public const string CompleteWithoutNoiseControlStage = "complete_without_noise_control";

    /// <summary>
    /// Used by PreflightAsync when inspection reports Secure Boot on; the package is then carried
    /// forward without Noise Control.
    /// </summary>
    internal const string SecureBootSkippedNoiseControl =
        "Noise Control was not added: Windows only loads its driver with Secure Boot off. " +
        "Turn Secure Boot off in your PC's UEFI/BIOS settings (the guide shows how), then run this installer again.";

    /// <summary>
    /// Chosen when the Test Mode failure detail contains the exact text "BitLocker"; the match is
    /// ordinal, so a different casing falls back to the generic Test Mode note.
    /// </summary>
    internal const string BitLockerSkippedNoiseControl =
        "Noise Control was not added: Windows could not suspend BitLocker for the restart Test Mode needs. " +
        "Suspend BitLocker in Control Panel > BitLocker Drive Encryption, then run this installer again.";

    /// <summary>
    /// Fallback note for any Test Mode failure whose detail does not mention BitLocker.
    /// </summary>
    internal const string TestModeSkippedNoiseControl =
        "Noise Control was not added: Windows did not allow Test Mode on this PC. " +
        "Run this installer again as an administrator to add it.";

    /// <summary>
    /// Carries out the driver, certificate, registration, file, autostart and process actions; this
    /// class only sequences those calls and interprets their results.
    /// </summary>
    private readonly IBridgeInstallerPlatform _platform;
    /// <summary>
    /// Source of InstalledAtUtc in new manifests; it can be replaced through the constructor and
    /// otherwise reads the system UTC clock.
    /// </summary>
    private readonly Func<DateTimeOffset> _utcNow;

    public BridgeInstallerEngine(IBridgeInstallerPlatform platform, Func<DateTimeOffset>? utcNow = null)
    {
        _platform = platform;
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Each command maps to one handler. Install and Repair differ only in the repair flag passed
    /// to InstallAsync. Resume is refused with InvalidPackage, because a saved session must be
    /// opened by the installer host. Any command not listed, help included, yields a plain success
    /// with stage "help". Verify and both refusals complete synchronously and are wrapped in
    /// completed tasks.
    /// </summary>
    public Task<BridgeInstallResult> ExecuteAsync(
        InstallerCommandLineOptions options,
        CancellationToken cancellationToken = default,
        IProgress<InstallerProgress>? progress = null) =>
        options.Command switch
        {
            BridgeInstallerCommand.Install => InstallAsync(options, false, cancellationToken, progress),
            BridgeInstallerCommand.Repair => InstallAsync(options, true, cancellationToken, progress),
            BridgeInstallerCommand.Status => StatusAsync(cancellationToken),
            BridgeInstallerCommand.Verify => Task.FromResult(VerifyPackage(options)),
            BridgeInstallerCommand.Uninstall => UninstallAsync(options, cancellationToken),
            BridgeInstallerCommand.Resume => Task.FromResult(Failure(
                BridgeInstallExitCode.InvalidPackage,
                "resume",
                "The saved installation session must be opened by the installer.",
                "Resume was sent directly to the engine.",
                "Open EvnoTix Bridge Installer normally.")),
            _ => Task.FromResult(Success("help", "Help requested.")),
        };

    // Resolves and checks the package and inspects Windows security, without
    // installing anything. With Secure Boot on, the package continues without
    // Noise Control.
    public async Task<BridgeInstallPreflightResult> PreflightAsync(
        InstallerCommandLineOptions options,
        CancellationToken cancellationToken = default,
        IProgress<InstallerProgress>? progress = null)
    {
        // Progress is reported only when a sink is passed; FinalizeAfterDriverRestartAsync calls
        // this method without one, so its own percentages are not interrupted.
        Report(progress, InstallerStage.CheckingPackage, "Checking installation files", 8);
        BridgePackageLayout package;
        // Only path-shape errors from resolving the package root become a package_validation
        // failure; any other exception propagates to the caller.
        try
        {
            package = BridgePackageLayout.Resolve(options.PackageRoot).For(options);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return new BridgeInstallPreflightResult(null, null, Failure(
                BridgeInstallExitCode.InvalidPackage,
                "package_validation",
                "Bridge package path is invalid.",
                ex.Message,
                "Download the installer again, then retry."));
        }
        // Missing files stop preflight before Windows is inspected; MissingDetail turns the list
        // into file names and may prefix the payload extractor's error.
        var missing = package.MissingFiles();
        if (missing.Count > 0)
            return new BridgeInstallPreflightResult(null, null, Failure(
                BridgeInstallExitCode.InvalidPackage,
                "package_validation",
                "Bridge package is incomplete.",
                MissingDetail(options, missing),
                "Download the installer again, then retry."));
        // A sound-only package needs no driver, so Windows security is not inspected at all and
        // the fixed WithoutDriver environment is returned with no failure.
        if (package.IsSoundOnly)
            return new BridgeInstallPreflightResult(package, BridgeInstallerEnvironment.WithoutDriver, null);

        Report(progress, InstallerStage.CheckingWindows, "Checking Windows security", 16);
        try
        {
            // The inspection result supplies every value the install path later checks: Secure
            // Boot, Test Mode, catalog validity and status, signer presence, certificate trust,
            // signer subject and thumbprint.
            var probed = await _platform.InspectAsync(package, cancellationToken).ConfigureAwait(false);
            // With Secure Boot on, the inspected values are discarded and replaced by
            // WithoutDriver, so Test Mode and catalog results from this probe never reach the
            // install path.
            if (probed.SecureBootEnabled)
                return new BridgeInstallPreflightResult(
                    package.SkippingNoiseControl(SecureBootSkippedNoiseControl),
                    BridgeInstallerEnvironment.WithoutDriver,
                    null);
            return new BridgeInstallPreflightResult(package, probed, null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is rethrown. Any other inspection error becomes a preflight failure
            // that still carries the resolved package, but no environment.
            return new BridgeInstallPreflightResult(package, null, Failure(
                BridgeInstallExitCode.InvalidPackage,
                "preflight",
                "Windows driver prerequisites could not be inspected.",
                ex.Message,
                "Review the installer log, then run repair from an Administrator account."));
        }
    }

    // Run by the installer only after Windows restarted for Test Mode. Registration remains
    // normally "restart_required" until the complete catalog and driver validate after reboot.
    public async Task<BridgeInstallResult> FinalizeAfterDriverRestartAsync(
        InstallerCommandLineOptions options,
        CancellationToken cancellationToken = default,
        IProgress<InstallerProgress>? progress = null)
    {
        Report(progress, InstallerStage.Verifying, "Verifying the restarted driver", 88);
        // The full preflight runs again so that package resolution and Windows inspection reflect
        // the state after the restart, not the values saved before it.
        var preflight = await PreflightAsync(options, cancellationToken).ConfigureAwait(false);
        // A failed preflight's result is returned unchanged, so package and inspection failures
        // read the same here as during install.
        if (!preflight.Ok) return preflight.Failure!;
        var probed = preflight.Environment!;

        // A null Test Mode reading counts as off. The result is still Ok, with RestartRequired
        // set, so the host waits for another restart instead of reporting an error.
        if (!probed.TestModeEnabled.GetValueOrDefault())
            return new BridgeInstallResult(
                true,
                BridgeInstallExitCode.RestartRequired,
                "test_mode",
                "Windows still needs to restart before installation can continue.",
                probed.Detail,
                "Restart Windows, then sign in to continue automatically.",
                _platform.Paths.LogPath,
                true);
        // Both checks must pass here; the UnknownError allowance that InstallAsync makes for a
        // not-yet-trusted signer does not apply after the restart.
        if (!probed.CatalogValid || !probed.CertificateTrusted)
            return Failure(
                BridgeInstallExitCode.InvalidCatalogSignature,
                "catalog_signature",
                "The installed driver package could not be verified after restart.",
                probed.Detail,
                "Do not start Bridge. Run repair from the latest EvnoTix Bridge installer.");

        // The driver's own status is checked separately from the catalog, and its detail becomes
        // the detail of the success result.
        var driver = await _platform.VerifyDriverInstalledAsync(cancellationToken).ConfigureAwait(false);
        if (!driver.Ok)
            return Failure(
                BridgeInstallExitCode.DriverInstallationFailed,
                "driver_verify",
                "Windows did not finish installing EvnoTix Bridge.",
                driver.Detail,
                "Open the installer log, then run repair.");

        // The registration written by InstallAsync, normally in state restart_required, must still
        // be readable and compatible before it can be marked installed.
        var readResult = await _platform.ReadRegistrationAsync(cancellationToken).ConfigureAwait(false);
        if (!readResult.IsCompatible || readResult.Manifest is null)
            return Failure(
                BridgeInstallExitCode.BridgeHealthCheckFailed,
                "registration",
                "EvnoTix Bridge registration is missing after restart.",
                readResult.Error,
                "Run repair from the latest EvnoTix Bridge installer.");

        var manifest = readResult.Manifest!;
        // Legacy sound state is cleared before the location check, so the check and any rewrite
        // below use the migrated manifest; a live legacy install stops finalization here.
        var legacyMigration = await MigrateLegacyAudioEffectsAsync(manifest, cancellationToken)
            .ConfigureAwait(false);
        if (legacyMigration.Failure is not null)
            return legacyMigration.Failure;
        // A null migrated manifest means nothing needed migrating, and the manifest just read is
        // kept.
        manifest = legacyMigration.Manifest ?? manifest;
        // A registration that points at another root is refused rather than rewritten; the
        // comparison ignores case, as Windows paths do.
        if (!manifest.PackageRoot.Equals(_platform.Paths.InstallRoot, StringComparison.OrdinalIgnoreCase))
            return Failure(
                BridgeInstallExitCode.BridgeHealthCheckFailed,
                "registration",
                "EvnoTix Bridge registration points to an unexpected location.",
                manifest.PackageRoot,
                "Run repair from the latest EvnoTix Bridge installer.");
        // Only a state other than installed is rewritten, so a second finalize call on an already
        // installed registration writes nothing.
        if (!manifest.InstallState.Equals("installed", StringComparison.OrdinalIgnoreCase))
        {
            manifest = manifest with { InstallState = "installed" };
            var registered = await _platform.WriteRegistrationAsync(manifest, cancellationToken).ConfigureAwait(false);
            if (!registered.Ok)
                return Failure(
                    BridgeInstallExitCode.BridgeHealthCheckFailed,
                    "registration",
                    "EvnoTix could not finish Bridge registration.",
                    registered.Detail,
                    "Run repair from the latest EvnoTix Bridge installer.");
        }
        Report(progress, InstallerStage.Complete, "EvnoTix Bridge is ready", 100);
        return new BridgeInstallResult(
            true,
            BridgeInstallExitCode.Success,
            "complete",
            "EvnoTix Bridge is installed and ready.",
            driver.Detail,
            "Open EvnoTix to activate enhanced controls.",
            _platform.Paths.LogPath,
            Manifest: manifest);
    }

    /// <summary>
    /// Shared by install and repair. The repair flag only allows reuse of an already installed
    /// driver and is passed on to InstallDriverAsync. The earlier registration is read first so
    /// rollback can restore it and its components can be kept.
    /// </summary>
    private async Task<BridgeInstallResult> InstallAsync(
        InstallerCommandLineOptions options,
        bool repair,
        CancellationToken cancellationToken,
        IProgress<InstallerProgress>? progress)
    {
        // The earlier registration is read even when it is incompatible; IsCompatible is checked
        // separately at each place that reuses it.
        var previousManifest = await _platform.ReadRegistrationAsync(cancellationToken).ConfigureAwait(false);
        if (previousManifest.Manifest is not null)
        {
            // Migration can refuse when legacy Sound Enhancements are still live, which stops
            // install or repair before anything has been changed.
            var legacyMigration = await MigrateLegacyAudioEffectsAsync(previousManifest.Manifest, cancellationToken)
                .ConfigureAwait(false);
            if (legacyMigration.Failure is not null) return legacyMigration.Failure;
            // The read result is copied with the migrated manifest, so a later rollback restores
            // the post-migration registration and not the legacy one.
            if (legacyMigration.Manifest is not null)
                previousManifest = previousManifest with { Manifest = legacyMigration.Manifest };
        }
        var preflight = await PreflightAsync(options, cancellationToken, progress).ConfigureAwait(false);
        if (!preflight.Ok) return preflight.Failure!;
        var package = preflight.Package!;
        var environment = preflight.Environment!;

        // Sound-only packages skip every driver, Test Mode and certificate step;
        // WithNoiseControlNote adds the package's skip note to a successful result.
        if (package.IsSoundOnly)
            return WithNoiseControlNote(
                await InstallSoundAsync(package, previousManifest, cancellationToken, progress).ConfigureAwait(false),
                package);

        // Passes only when Test Mode is known to be on; a null reading goes through this branch as
        // well.
        if (environment.TestModeEnabled != true)
        {
            // Turning Test Mode on needs explicit consent on the command line. Without it, install
            // fails with TestModeDisabled rather than falling back to sound-only.
            if (!options.EnableTestMode)
                return Failure(
                    BridgeInstallExitCode.TestModeDisabled,
                    "test_mode",
                    "Windows Test Mode is disabled.",
                    environment.Detail,
                    "Rerun with --enable-test-mode only if you explicitly accept the security tradeoff.");
            Report(progress, InstallerStage.EnablingTestMode, "Enabling Windows Test Mode", 28);
            var testMode = await _platform.EnableTestModeAsync(cancellationToken).ConfigureAwait(false);
            if (!testMode.Ok)
            {
                // Without Test Mode, install the sound components only; a
                // BitLocker refusal gets its own note.
                var skipNote = testMode.Detail.Contains("BitLocker", StringComparison.Ordinal)
                    ? BitLockerSkippedNoiseControl
                    : TestModeSkippedNoiseControl;
                // The sound-only install runs with the downgraded package and the same earlier
                // registration, so kept components and rollback behave as on the plain sound-only
                // path.
                var skipped = package.SkippingNoiseControl(skipNote);
                return WithNoiseControlNote(
                    await InstallSoundAsync(skipped, previousManifest, cancellationToken, progress).ConfigureAwait(false),
                    skipped);
            }

            // Returns Ok with RestartRequired before anything is staged or registered, so after
            // the restart the install runs again from the start.
            return new BridgeInstallResult(
                true,
                BridgeInstallExitCode.RestartRequired,
                "test_mode",
                "Windows Test Mode was enabled. Restart Windows before continuing installation.",
                testMode.Detail,
                "Restart Windows, then run EvnoTix Bridge Installer again.",
                _platform.Paths.LogPath,
                true);
        }

        // A catalog that has a signer but reports UnknownError while that signer is not yet
        // trusted may continue to the trust step, which re-checks it; any other invalid
        // catalog is fatal.
        var catalogUnverifiedButSigned = !environment.CatalogValid
            && !environment.CertificateTrusted
            && environment.CatalogHasSigner
            && environment.CatalogStatus.Equals("UnknownError", StringComparison.OrdinalIgnoreCase);
        // Example: CatalogValid false, CertificateTrusted false, a signer present and status
        // "UnknownError" make catalogUnverifiedButSigned true, so this check passes and the trust
        // step decides. Any other status, a missing signer, or a certificate that is already
        // trusted stops the install here.
        if (!environment.CatalogValid && !catalogUnverifiedButSigned)
            return Failure(
                BridgeInstallExitCode.InvalidCatalogSignature,
                "catalog_signature",
                "Driver catalog signature is invalid.",
                environment.Detail,
                "Do not install this package. Download the installer again from evnotix.example/bridge.");

        if (!environment.CertificateTrusted)
        {
            // Trusting the certificate needs explicit consent too. The failure detail shows the
            // signer and thumbprint so the user can check them before rerunning.
            if (!options.AcceptCertificateTrust)
                return Failure(
                    BridgeInstallExitCode.CertificateNotTrusted,
                    "certificate_trust",
                    "The EvnoTix test certificate is not trusted.",
                    $"Signer: {environment.SignerSubject}; thumbprint: {environment.Thumbprint}",
                    "Verify the signer, then rerun with --accept-certificate to trust this exact certificate.");
            Report(progress, InstallerStage.TrustingCertificate, "Trusting the EvnoTix test certificate", 42);
            // Only the thumbprint from the inspection is passed, so trust is added for that one
            // certificate.
            var trusted = await _platform.TrustCertificateAsync(package, environment.Thumbprint, cancellationToken).ConfigureAwait(false);
            if (!trusted.Ok)
                return Failure(
                    BridgeInstallExitCode.CertificateNotTrusted,
                    "certificate_trust",
                    "The EvnoTix test certificate could not be trusted.",
                    trusted.Detail,
                    "Review the certificate thumbprint and installer log, then retry.");
            // The fresh environment replaces the earlier one, so the signer subject and thumbprint
            // saved in the manifest come from this second inspection.
            environment = await _platform.InspectAsync(package, cancellationToken).ConfigureAwait(false);
            if (!environment.CatalogValid || !environment.CertificateTrusted)
                return Failure(
                    BridgeInstallExitCode.InvalidCatalogSignature,
                    "catalog_signature",
                    "Driver catalog did not validate after trusting its exact signer.",
                    environment.Detail,
                    "Do not install this package. Download the installer again from evnotix.example/bridge.");
        }

        Report(progress, InstallerStage.StoppingBridge, "Preparing existing Bridge", 50);
        // Reuse is considered only on repair, and only when CanAssessInstalledDriver finds the
        // same thumbprint registered at this root; otherwise the driver is always installed again.
        var reuseInstalledDriver = false;
        InstalledDriverAssessment? installedDriver = null;
        if (repair && CanAssessInstalledDriver(previousManifest, environment))
        {
            Report(progress, InstallerStage.Verifying, "Checking the existing driver", 54);
            // The platform's CanReuse decides. Its Detail later stands in for the driver install
            // result when the driver is kept.
            installedDriver = await _platform.AssessInstalledDriverAsync(package, cancellationToken).ConfigureAwait(false);
            reuseInstalledDriver = installedDriver.CanReuse;
        }
        // A compatible registration at a different root has its Bridge stopped there before the
        // Bridge at the current install root is stopped.
        if (previousManifest.IsCompatible && previousManifest.Manifest is not null &&
            !previousManifest.Manifest.PackageRoot.Equals(_platform.Paths.InstallRoot, StringComparison.OrdinalIgnoreCase))
        {
            var stoppedPrevious = await _platform.StopBridgeAsync(previousManifest.Manifest.PackageRoot, cancellationToken).ConfigureAwait(false);
            if (!stoppedPrevious.Ok)
                return Failure(
                    BridgeInstallExitCode.BridgeHealthCheckFailed,
                    "stop_bridge",
                    "Previous EvnoTix Bridge could not be stopped.",
                    stoppedPrevious.Detail,
                    "Close EvnoTix and retry install.");
        }
        // The current root is stopped on every install, including a fresh one where nothing may be
        // running there yet.
        var stopped = await _platform.StopBridgeAsync(_platform.Paths.InstallRoot, cancellationToken).ConfigureAwait(false);
        if (!stopped.Ok)
            return Failure(
                BridgeInstallExitCode.BridgeHealthCheckFailed,
                "stop_bridge",
                "Existing EvnoTix Bridge could not be stopped.",
                stopped.Detail,
                "Close EvnoTix and retry repair.");

        // Declared outside the try so the catch can tell whether staging finished; only a staged
        // package needs rollback.
        StagedBridgePackage? staged = null;
        // Set only after a fresh driver install succeeds, so rollback uninstalls a driver only
        // when this run put it there.
        var driverInstalledThisRun = false;
        try
        {
            Report(progress, InstallerStage.StagingFiles, "Preparing Bridge files", 62);
            staged = await _platform.StagePackageAsync(package, cancellationToken).ConfigureAwait(false);
            // Components the old install has but this package lacks are copied into staging before
            // the driver step; a failure here rolls back with no driver to undo.
            var keptComponents = await KeepInstalledComponentsAsync(staged, package, previousManifest, cancellationToken)
                .ConfigureAwait(false);
            if (!keptComponents.Installation.Ok)
            {
                return await RollbackFailureAsync(
                        staged,
                        previousManifest,
                        "components",
                        "The components already installed could not be kept.",
                        keptComponents.Installation.Detail,
                        false,
                        cancellationToken)
                    .ConfigureAwait(false);
            }

            Report(
                progress,
                InstallerStage.InstallingDriver,
                reuseInstalledDriver ? "Keeping the current driver" : "Installing enhanced controls",
                74);
            // A reused driver skips InstallDriverAsync and is treated as a successful install
            // carrying the assessment detail.
            var driver = reuseInstalledDriver
                ? InstallerPlatformResult.Success(installedDriver!.Detail)
                : await _platform.InstallDriverAsync(
                        package,
                        repair,
                        cancellationToken)
                    .ConfigureAwait(false);
            // A driver failure rolls back only the staged files here, not through
            // RollbackFailureAsync, so the registration is neither rewritten nor removed.
            if (!driver.Ok)
            {
                Report(progress, InstallerStage.RollingBack, "Restoring the previous installation", 78);
                // CancellationToken.None keeps the rollback from being cancelled by the token that
                // may have stopped the install.
                var rollback = await _platform.RollbackPackageAsync(staged, CancellationToken.None).ConfigureAwait(false);
                return rollback.Ok
                    ? Failure(
                        BridgeInstallExitCode.DriverInstallationFailed,
                        "driver_install",
                        "Windows rejected the EvnoTix Bridge driver.",
                        driver.Detail,
                        "Review the installer log and Windows Device Manager, then run repair.")
                    : Failure(
                        BridgeInstallExitCode.RollbackFailed,
                        "rollback",
                        "Driver installation failed and staged files could not be cleaned up.",
                        rollback.Detail,
                        "Remove the staging folder shown in the log, then rerun repair.");
            }
            driverInstalledThisRun = !reuseInstalledDriver;

            // Commit activates the staged files; a failure from here on passes
            // driverInstalledThisRun to rollback, so a newly installed driver can be removed.
            var committed = await _platform.CommitPackageAsync(staged, cancellationToken).ConfigureAwait(false);
            if (!committed.Ok)
                return await RollbackFailureAsync(
                        staged,
                        previousManifest,
                        "install_files",
                        "EvnoTix Bridge files could not be activated.",
                        committed.Detail,
                        driverInstalledThisRun,
                        cancellationToken)
                    .ConfigureAwait(false);

            // The driver's restart flag decides the manifest state: restart_required stays until
            // FinalizeAfterDriverRestartAsync confirms the driver after the reboot.
            var restartRequired = driver.RestartRequired;
            // Driver paths are rebuilt under the install root's driver folder from the package
            // file names. For example, a package INF named bridge.inf is recorded as
            // InstallRoot\driver\bridge.inf. AudioEffects is always null here, so no legacy sound
            // state is carried forward.
            var manifest = new BridgeInstallManifest
            {
                ProductVersion = ProductVersion,
                InstallerVersion = ResolveInstallerVersion(),
                PackageRoot = _platform.Paths.InstallRoot,
                BridgeExecutablePath = Path.Combine(_platform.Paths.InstallRoot, "AirPods.NoKernel.DriverBridge.exe"),
                ProtocolVersion = BridgeCommandProtocol.ProtocolVersion,
                InstallState = restartRequired ? "restart_required" : "installed",
                InstalledAtUtc = _utcNow(),
                DriverInf = Path.Combine(
                    _platform.Paths.InstallRoot,
                    "driver",
                    Path.GetFileName(package.DriverInf)),
                CatalogPath = Path.Combine(
                    _platform.Paths.InstallRoot,
                    "driver",
                    Path.GetFileName(package.DriverCatalog)),
                SignerSubject = environment.SignerSubject,
                Thumbprint = environment.Thumbprint,
                AudioEffects = null,
                Components = keptComponents.Components,
            };
            Report(progress, InstallerStage.Registering, "Registering EvnoTix Bridge", 90);
            // A registration failure goes through full rollback, which also restores or removes
            // the registration.
            var registered = await _platform.WriteRegistrationAsync(manifest, cancellationToken).ConfigureAwait(false);
            if (!registered.Ok)
                return await RollbackFailureAsync(
                        staged,
                        previousManifest,
                        "registration",
                        "EvnoTix could not register the Bridge installation.",
                        registered.Detail,
                        driverInstalledThisRun,
                        cancellationToken)
                    .ConfigureAwait(false);

            // Registration is committed: finish the staged package and register sign-in
            // autostart and the Installed apps entry. Bridge is started now only when no
            // restart is pending.
            await _platform.FinalizePackageAsync(staged, cancellationToken).ConfigureAwait(false);
            await StartWithWindowsAsync(manifest, !restartRequired, cancellationToken).ConfigureAwait(false);

            Report(
                progress,
                restartRequired ? InstallerStage.RestartRequired : InstallerStage.Complete,
                restartRequired ? "One more restart is required" : "EvnoTix Bridge is ready",
                restartRequired ? 96 : 100);
            // Exit code and stage follow the driver's restart flag, and the detail is the
            // driver's; the autostart text returned by StartWithWindowsAsync is not part of this
            // result.
            return new BridgeInstallResult(
                true,
                restartRequired ? BridgeInstallExitCode.RestartRequired : BridgeInstallExitCode.Success,
                "complete",
                restartRequired
                    ? "EvnoTix Bridge is installed. Windows must restart before advanced controls can start."
                    : "EvnoTix Bridge is installed. Sound Enhancements are managed separately by the app.",
                driver.Detail,
                restartRequired
                    ? "Restart Windows, then open EvnoTix."
                    : "Open EvnoTix. It will detect and start Bridge without reinstalling the app.",
                _platform.Paths.LogPath,
                restartRequired,
                manifest);
        }
        catch (Exception ex)
        {
            // An exception before staging completes needs no rollback and is reported as a staging
            // failure. After staging, rollback runs with CancellationToken.None, which also covers
            // a cancellation raised partway through.
            if (staged is not null)
                return await RollbackFailureAsync(
                        staged,
                        previousManifest,
                        "install",
                        "EvnoTix Bridge installation failed.",
                        ex.Message,
                        driverInstalledThisRun,
                        CancellationToken.None)
                    .ConfigureAwait(false);
            return Failure(
                BridgeInstallExitCode.InvalidPackage,
                "staging",
                "EvnoTix Bridge files could not be staged.",
                ex.Message,
                "Check free disk space and permissions, then retry.");
        }
    }

    /// <summary>
    /// Changes only successful results whose package has a non-empty NoiseControlSkipped note. The
    /// note replaces the recommended action, and the stage becomes complete_without_noise_control.
    /// </summary>
    private static BridgeInstallResult WithNoiseControlNote(BridgeInstallResult result, BridgePackageLayout package)
    {
        if (!result.Ok || package.NoiseControlSkipped is not { Length: > 0 } note)
            return result;
        return result with
        {
            Stage = CompleteWithoutNoiseControlStage,
            Message = "EvnoTix Bridge is installed with Sound Enhancements and starts with Windows.",
            RecommendedAction = note,
        };
    }

    /// <summary>
    /// Follows the same order of stop, stage, keep, commit, register and autostart as InstallAsync,
    /// without driver, Test Mode or certificate steps. Every rollback here passes false for
    /// driverInstalledThisRun.
    /// </summary>
    private async Task<BridgeInstallResult> InstallSoundAsync(
        BridgePackageLayout package,
        BridgeInstallManifestReadResult previousManifest,
        CancellationToken cancellationToken,
        IProgress<InstallerProgress>? progress)
    {
        Report(progress, InstallerStage.StoppingBridge, "Preparing existing Bridge", 30);
        // Same rule as in InstallAsync: an old Bridge at another root is stopped first, and only
        // when its registration is compatible.
        if (previousManifest is { IsCompatible: true, Manifest: { } previous} &&
            !previous.PackageRoot.Equals(_platform.Paths.InstallRoot, StringComparison.OrdinalIgnoreCase))
        {
            var stoppedPrevious = await _platform.StopBridgeAsync(previous.PackageRoot, cancellationToken).ConfigureAwait(false);
            if (!stoppedPrevious.Ok)
                return Failure(
                    BridgeInstallExitCode.BridgeHealthCheckFailed,
                    "stop_bridge",
                    "Previous EvnoTix Bridge could not be stopped.",
                    stoppedPrevious.Detail,
                    "Close EvnoTix and retry install.");
        }

        var stopped = await _platform.StopBridgeAsync(_platform.Paths.InstallRoot, cancellationToken).ConfigureAwait(false);
        if (!stopped.Ok)
            return Failure(
                BridgeInstallExitCode.BridgeHealthCheckFailed,
                "stop_bridge",
                "Existing EvnoTix Bridge could not be stopped.",
                stopped.Detail,
                "Close EvnoTix and retry.");

        // Declared outside the try so the catch rolls back only once staging has returned.
        StagedBridgePackage? staged = null;
        try
        {
            Report(progress, InstallerStage.StagingFiles, "Preparing Bridge files", 55);
            staged = await _platform.StagePackageAsync(package, cancellationToken).ConfigureAwait(false);
            var keptComponents = await KeepInstalledComponentsAsync(staged, package, previousManifest, cancellationToken)
                .ConfigureAwait(false);
            if (!keptComponents.Installation.Ok)
            {
                return await RollbackFailureAsync(
                        staged,
                        previousManifest,
                        "components",
                        "The components already installed could not be kept.",
                        keptComponents.Installation.Detail,
                        false,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            // Commit failure rolls back files and registration; there is never a driver to
            // uninstall on this path.
            var committed = await _platform.CommitPackageAsync(staged, cancellationToken).ConfigureAwait(false);
            if (!committed.Ok)
                return await RollbackFailureAsync(
                        staged,
                        previousManifest,
                        "install_files",
                        "EvnoTix Bridge files could not be activated.",
                        committed.Detail,
                        false,
                        cancellationToken)
                    .ConfigureAwait(false);

            // State is installed at once, since no driver restart can be pending on this path.
            var manifest = new BridgeInstallManifest
            {
                ProductVersion = ProductVersion,
                InstallerVersion = ResolveInstallerVersion(),
                PackageRoot = _platform.Paths.InstallRoot,
                BridgeExecutablePath = Path.Combine(_platform.Paths.InstallRoot, "AirPods.NoKernel.DriverBridge.exe"),
                ProtocolVersion = BridgeCommandProtocol.ProtocolVersion,
                InstallState = "installed",
                InstalledAtUtc = _utcNow(),
                Components = keptComponents.Components,
            };
            // When the old driver folder was kept as noiseControl, its INF, catalog, signer and
            // thumbprint are copied into the new registration, so it still describes the kept
            // driver, including for a later CanAssessInstalledDriver thumbprint match.
            if (keptComponents.Previous is { HasDriver: true } previousWithDriver &&
                keptComponents.Components.Contains("noiseControl", StringComparer.OrdinalIgnoreCase))
            {
                manifest = manifest with
                {
                    DriverInf = previousWithDriver.DriverInf,
                    CatalogPath = previousWithDriver.CatalogPath,
                    SignerSubject = previousWithDriver.SignerSubject,
                    Thumbprint = previousWithDriver.Thumbprint,
                };
            }
            Report(progress, InstallerStage.Registering, "Registering EvnoTix Bridge", 85);
            // Registration failure rolls back staging and restores or removes the registration.
            var registered = await _platform.WriteRegistrationAsync(manifest, cancellationToken).ConfigureAwait(false);
            if (!registered.Ok)
                return await RollbackFailureAsync(
                        staged,
                        previousManifest,
                        "registration",
                        "EvnoTix could not register the Bridge installation.",
                        registered.Detail,
                        false,
                        cancellationToken)
                    .ConfigureAwait(false);

            // As in the driver branch: registration is committed, so finish the staged
            // package and register sign-in autostart.
            await _platform.FinalizePackageAsync(staged, cancellationToken).ConfigureAwait(false);
            // Bridge is always started now on this path, and the combined autostart, Installed
            // apps and start details become the result detail.
            var autostartDetail = await StartWithWindowsAsync(manifest, true, cancellationToken).ConfigureAwait(false);
            Report(progress, InstallerStage.Complete, "EvnoTix Bridge is ready", 100);
            return new BridgeInstallResult(
                true,
                BridgeInstallExitCode.Success,
                "complete",
                "EvnoTix Bridge is installed and starts with Windows.",
                autostartDetail,
                "Open EvnoTix. Sound Enhancements appear on the Sound page.",
                _platform.Paths.LogPath,
                Manifest: manifest);
        }
        catch (Exception ex)
        {
            // Exceptions are handled as in InstallAsync: rollback with CancellationToken.None
            // after staging, and a staging failure before it.
            if (staged is not null)
                return await RollbackFailureAsync(
                        staged,
                        previousManifest,
                        "install",
                        "EvnoTix Bridge installation failed.",
                        ex.Message,
                        false,
                        CancellationToken.None)
                    .ConfigureAwait(false);
            return Failure(
                BridgeInstallExitCode.InvalidPackage,
                "staging",
                "EvnoTix Bridge files could not be staged.",
                ex.Message,
                "Check free disk space and permissions, then retry.");
        }
    }

    // Components the current installation has but the new package lacks are
    // copied into the staging folder so the update does not drop them.
    private async Task<(string[] Components, BridgeInstallManifest? Previous, InstallerPlatformResult Installation)>
        KeepInstalledComponentsAsync(
            StagedBridgePackage staged,
            BridgePackageLayout package,
            BridgeInstallManifestReadResult previousManifest,
            CancellationToken cancellationToken)
    {
        // Starts from the package's own components; kept ones are appended below.
        var components = package.Components.ToList();
        // Nothing is kept unless a compatible registration exists at this same install root; a
        // registration at another root is stopped, not merged.
        if (previousManifest is not { IsCompatible: true, Manifest: { } previous } ||
            !previous.PackageRoot.Equals(_platform.Paths.InstallRoot, StringComparison.OrdinalIgnoreCase))
            return (components.ToArray(), null, InstallerPlatformResult.Success("Nothing installed to keep."));

        var keep = new List<(string Folder, string Component)>();
        // The old driver folder is kept only when the new package has no driver, and it is
        // recorded as component noiseControl.
        if (previous.HasDriver && !package.HasDriver)
            keep.Add(("driver", "noiseControl"));
        // The sound folder is kept only when the old registration lists "sound", ignoring case,
        // and the new package has none.
        if (previous.Components.Contains("sound", StringComparer.OrdinalIgnoreCase) && !package.HasSound)
            keep.Add((BridgePackageLayout.SoundDirectoryName, "sound"));

        foreach (var (folder, component) in keep)
        {
            // The loop stops at the first folder that cannot be kept and returns that failure;
            // callers then roll back the staging, discarding folders already copied.
            var kept = await _platform.KeepInstalledFolderAsync(folder, staged, cancellationToken).ConfigureAwait(false);
            if (!kept.Ok)
                return (components.ToArray(), previous, kept);
            components.Add(component);
        }

        // Example: package components [sound], an old install with a driver and a package without
        // one give keep = [(driver, noiseControl)], the result [noiseControl, sound] and the
        // detail "Kept: noiseControl." Duplicates are removed ignoring case, then names are sorted
        // ordinally.
        return (
            components
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name, StringComparer.Ordinal)
                .ToArray(),
            previous,
            InstallerPlatformResult.Success(keep.Count == 0
                ? "Nothing installed to keep."
                : $"Kept: {string.Join(", ", keep.Select(item => item.Component))}."));
    }

    // Registers sign-in autostart and the Installed apps entry, and starts Bridge
    // now when asked. Their details are combined for the result card.
    private async Task<string> StartWithWindowsAsync(BridgeInstallManifest manifest, bool startNow, CancellationToken cancellationToken)
    {
        // Results of autostart and Installed apps registration are not checked, so their failures
        // appear only in the combined detail text.
        var autostart = await _platform.RegisterAutostartAsync(manifest.BridgeExecutablePath, cancellationToken).ConfigureAwait(false);
        var listed = await _platform.RegisterUninstallEntryAsync(manifest, cancellationToken).ConfigureAwait(false);
        if (!startNow)
            return $"{autostart.Detail} {listed.Detail}";
        var started = await _platform.StartBridgeForSignedInUserAsync(manifest.BridgeExecutablePath, cancellationToken).ConfigureAwait(false);
        return $"{autostart.Detail} {listed.Detail} {started.Detail}";
    }

    /// <summary>
    /// Runs the same resolution and missing-file checks as PreflightAsync, without Windows
    /// inspection or progress; failures carry an empty recommended action.
    /// </summary>
    private BridgeInstallResult VerifyPackage(InstallerCommandLineOptions options)
    {
        BridgePackageLayout package;
        try
        {
            package = BridgePackageLayout.Resolve(options.PackageRoot).For(options);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return Failure(BridgeInstallExitCode.InvalidPackage, "verify", "Bridge package path is invalid.", ex.Message, "");
        }
        var missing = package.MissingFiles();
        if (missing.Count > 0)
            return Failure(
                BridgeInstallExitCode.InvalidPackage,
                "verify",
                "Bridge package is incomplete.",
                MissingDetail(options, missing),
                "");
        return Success(
            "verify",
            $"Bridge package is complete. Components: {string.Join(", ", package.Components)}.");
    }

    // For the embedded payload (no package folder given), the extractor's
    // last error is put in front of the list of missing files.
    private static string MissingDetail(InstallerCommandLineOptions options, IReadOnlyList<string> missing)
    {
        // Only file names are listed: missing paths a\x.sys and b\y.cat give "Missing: x.sys,
        // y.cat".
        var named = $"Missing: {string.Join(", ", missing.Select(Path.GetFileName))}";
        // When a package root was given, or the payload extractor reports no error, only the list
        // is returned.
        if (!string.IsNullOrWhiteSpace(options.PackageRoot) || EmbeddedBridgePayload.LastError.Length <= 0)
            return named;
        return $"{EmbeddedBridgePayload.LastError} {named}";
    }

    /// <summary>
    /// Reuse requires a compatible registration in state installed or restart_required at this
    /// install root, with a non-blank thumbprint equal, ignoring case, to the one just inspected. A
    /// changed signer therefore always forces a fresh driver install.
    /// </summary>
    private bool CanAssessInstalledDriver(BridgeInstallManifestReadResult previous, BridgeInstallerEnvironment environment)
    {
        var manifest = previous.Manifest;
        return previous.IsCompatible &&
               manifest is not null &&
               (manifest.InstallState.Equals("installed", StringComparison.OrdinalIgnoreCase) ||
                   manifest.InstallState.Equals("restart_required", StringComparison.OrdinalIgnoreCase)) &&
               manifest.PackageRoot.Equals(_platform.Paths.InstallRoot, StringComparison.OrdinalIgnoreCase) &&
               !string.IsNullOrWhiteSpace(manifest.Thumbprint) &&
               manifest.Thumbprint.Equals(environment.Thumbprint, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reads the registration and checks only that the Bridge executable exists on disk; it neither
    /// inspects the driver nor contacts Windows security.
    /// </summary>
    private async Task<BridgeInstallResult> StatusAsync(CancellationToken cancellationToken)
    {
        var readResult = await _platform.ReadRegistrationAsync(cancellationToken).ConfigureAwait(false);
        if (!readResult.IsCompatible || readResult.Manifest is null)
            return Failure(
                BridgeInstallExitCode.InvalidPackage,
                "status",
                "EvnoTix Bridge is not installed correctly.",
                readResult.Error,
                "Run repair from the latest EvnoTix Bridge installer.");
        if (!File.Exists(readResult.Manifest.BridgeExecutablePath))
            return Failure(
                BridgeInstallExitCode.BridgeHealthCheckFailed,
                "status",
                "EvnoTix Bridge registration exists, but its executable is missing.",
                readResult.Manifest.BridgeExecutablePath,
                "Run repair from the latest EvnoTix Bridge installer.");
        // A restart_required manifest gives a successful result with the RestartRequired exit code
        // and the restart flag set.
        var restartRequired = readResult.Manifest.InstallState.Equals("restart_required", StringComparison.OrdinalIgnoreCase);
        return new BridgeInstallResult(
            true,
            restartRequired ? BridgeInstallExitCode.RestartRequired : BridgeInstallExitCode.Success,
            "status",
            restartRequired
                ? "EvnoTix Bridge is installed and waiting for a Windows restart."
                : "EvnoTix Bridge is installed and registered.",
            $"Root: {readResult.Manifest.PackageRoot}; protocol: {readResult.Manifest.ProtocolVersion}",
            "Open EvnoTix to start Bridge and verify device capabilities.",
            _platform.Paths.LogPath,
            restartRequired,
            readResult.Manifest);
    }

    /// <summary>
    /// Autostart is removed and Bridge stopped before the sound and driver removal. Registration,
    /// files and the Installed apps entry go last, after the optional certificate removal and Test
    /// Mode restore.
    /// </summary>
    private async Task<BridgeInstallResult> UninstallAsync(
        InstallerCommandLineOptions options,
        CancellationToken cancellationToken)
    {
        var read = await _platform.ReadRegistrationAsync(cancellationToken).ConfigureAwait(false);
        // Legacy migration runs first, so live legacy Sound Enhancements stop the uninstall before
        // anything is removed.
        if (read.Manifest is not null)
        {
            var legacyMigration = await MigrateLegacyAudioEffectsAsync(read.Manifest, cancellationToken)
                .ConfigureAwait(false);
            if (legacyMigration.Failure is not null) return legacyMigration.Failure;
            if (legacyMigration.Manifest is not null)
                read = read with { Manifest = legacyMigration.Manifest };
        }
        if (read is { IsCompatible: true, Manifest: { } previous } &&
            !previous.PackageRoot.Equals(_platform.Paths.InstallRoot, StringComparison.OrdinalIgnoreCase))
        {
            var stoppedPrevious = await _platform.StopBridgeAsync(previous.PackageRoot, cancellationToken).ConfigureAwait(false);
            if (!stoppedPrevious.Ok)
                return Failure(
                    BridgeInstallExitCode.BridgeHealthCheckFailed,
                    "stop_bridge",
                    "Previous EvnoTix Bridge could not be stopped.",
                    stoppedPrevious.Detail,
                    "Close EvnoTix and retry uninstall.");
        }
        // A failure to remove autostart ends the uninstall with AccessDenied before the current
        // Bridge is stopped or anything is removed.
        var autostart = await _platform.RemoveAutostartAsync(cancellationToken).ConfigureAwait(false);
        if (!autostart.Ok)
            return Failure(
                BridgeInstallExitCode.AccessDenied,
                "autostart",
                "EvnoTix Bridge could not be removed from Windows sign-in.",
                autostart.Detail,
                "Run uninstall again as Administrator.");
        var stopped = await _platform.StopBridgeAsync(_platform.Paths.InstallRoot, cancellationToken).ConfigureAwait(false);
        if (!stopped.Ok)
            return Failure(
                BridgeInstallExitCode.BridgeHealthCheckFailed,
                "stop_bridge",
                "EvnoTix Bridge could not be stopped.",
                stopped.Detail,
                "Close EvnoTix and retry uninstall.");
        // A sound removal failure does not stop the uninstall; it only changes the recommended
        // action at the end.
        var sound = await _platform.RemoveSoundEnhancementsAsync(cancellationToken).ConfigureAwait(false);
        // A Bridge registered without a driver has no driver to remove;
        // without a registration the driver removal still runs.
        var driver = read.Manifest is { HasDriver: false }
            ? InstallerPlatformResult.Success("This Bridge carried no driver.")
            : await _platform.UninstallDriverAsync(cancellationToken).ConfigureAwait(false);
        if (!driver.Ok)
            return Failure(
                BridgeInstallExitCode.DriverInstallationFailed,
                "driver_uninstall",
                "Windows could not remove the EvnoTix Bridge driver.",
                driver.Detail,
                "Review the installer log and retry after closing Bluetooth tools.");
        // The certificate is removed only on request, and only for the thumbprint recorded in the
        // registration; without a registration no certificate is removed.
        if (options.RemoveCertificate && !string.IsNullOrWhiteSpace(read.Manifest?.Thumbprint))
        {
            var certificate = await _platform.RemoveCertificateAsync(read.Manifest!.Thumbprint, cancellationToken).ConfigureAwait(false);
            if (!certificate.Ok)
                return Failure(
                    BridgeInstallExitCode.CertificateNotTrusted,
                    "certificate_remove",
                    "Driver was removed, but its exact test certificate could not be removed.",
                    certificate.Detail,
                    "Use status/log details to remove only the recorded certificate thumbprint.");
        }
        // Test Mode restore, registration removal and file removal each run whatever the others
        // return; only registration or file failures fail the uninstall.
        var testMode = await _platform.RestoreTestModeAsync(cancellationToken).ConfigureAwait(false);
        var registration = await _platform.RemoveRegistrationAsync(cancellationToken).ConfigureAwait(false);
        var files = await _platform.RemoveInstalledFilesAsync(cancellationToken).ConfigureAwait(false);
        // After every other step, so a failure earlier in the order
        // above leaves Installed apps pointing at an install that
        // still exists to repair from rather than at nothing; an incomplete cleanup keeps it too.
        if (registration.Ok && files.Ok)
            await _platform.RemoveUninstallEntryAsync(cancellationToken).ConfigureAwait(false);
        if (!registration.Ok || !files.Ok)
            return Failure(
                BridgeInstallExitCode.RollbackFailed,
                "cleanup",
                "Driver was removed, but Bridge cleanup is incomplete.",
                $"Registration: {registration.Detail}; files: {files.Detail}",
                "Run uninstall again after closing EvnoTix.");

        // A restart request from any of driver, sound or Test Mode makes the whole uninstall
        // report RestartRequired.
        var restartRequired = driver.RestartRequired || sound.RestartRequired || testMode.RestartRequired;
        // Actions in order of priority: a sound failure first, then a Test Mode failure, then a
        // pending restart, and otherwise nothing further.
        var action = !sound.Ok
            ? "EvnoTix Sound Enhancements are still attached to headphones that are not connected. Connect them, then remove EvnoTix Sound Enhancements in Settings > Apps > Installed apps."
            : !testMode.Ok
                ? "Windows Test Mode is still on. To turn it off, run \"bcdedit /set testsigning off\" in an administrator Command Prompt, then restart Windows."
                : restartRequired
                    ? "Restart Windows before reinstalling Bridge."
                    : "No further action is required.";
        return new BridgeInstallResult(
            true,
            restartRequired ? BridgeInstallExitCode.RestartRequired : BridgeInstallExitCode.Success,
            "complete",
            restartRequired
                ? "EvnoTix Bridge was removed. Restart Windows to finish."
                : "EvnoTix Bridge was removed.",
            $"Driver: {driver.Detail} Sound: {sound.Detail} Test Mode: {testMode.Detail}",
            action,
            _platform.Paths.LogPath,
            restartRequired);
    }

    /// <summary>
    /// All three undo steps run before any of their results is checked, so one failing undo does
    /// not skip the others. File and driver undo ignore cancellation, but the registration restore
    /// uses the caller's token.
    /// </summary>
    private async Task<BridgeInstallResult> RollbackFailureAsync(
        StagedBridgePackage staged,
        BridgeInstallManifestReadResult previousManifest,
        string stage,
        string message,
        string detail,
        bool driverInstalledThisRun,
        CancellationToken cancellationToken)
    {
        var rollback = await _platform.RollbackPackageAsync(staged, CancellationToken.None).ConfigureAwait(false);
        // The driver is uninstalled only when this run installed it and no compatible earlier
        // registration records a driver; a reused driver, or one a previous registration still
        // records, is left in place.
        var driverRollback = driverInstalledThisRun &&
                             !(previousManifest is { IsCompatible: true, Manifest.HasDriver: true })
            ? await _platform.UninstallDriverAsync(CancellationToken.None).ConfigureAwait(false)
            : InstallerPlatformResult.Success("Driver rollback was not required.");
        // Restore the EARLIER registration (repair case) or remove ours (fresh-install case, where
        // RemoveRegistrationAsync is itself expected to be a no-op, nothing existed before this run).
        var restore = previousManifest is { IsCompatible: true, Manifest: not null }
            ? await _platform.WriteRegistrationAsync(previousManifest.Manifest!, cancellationToken).ConfigureAwait(false)
            : await _platform.RemoveRegistrationAsync(cancellationToken).ConfigureAwait(false);
        // If any undo step failed, the result is RollbackFailed with every detail joined.
        // Otherwise the caller's stage and message are reported as BridgeHealthCheckFailed with a
        // note that the earlier install was restored.
        if (!rollback.Ok || !driverRollback.Ok || !restore.Ok)
            return Failure(
                BridgeInstallExitCode.RollbackFailed,
                "rollback",
                "Installation failed and the previous Bridge installation could not be fully restored.",
                $"Failure: {detail}; files: {rollback.Detail}; driver: {driverRollback.Detail}; " +
                    $"registration: {restore.Detail}",
                "Do not start Bridge. Review the installer log and run repair.");
        return Failure(
            BridgeInstallExitCode.BridgeHealthCheckFailed,
            stage,
            message,
            detail,
            "The previous installation was restored. Fix the reported problem, then retry.");
    }

    /// <summary>
    /// Returns (null, null) when nothing needed migrating, (migrated, null) after cleanup and
    /// rewrite, or (null, failure). Callers check Failure first.
    /// </summary>
    private async Task<(BridgeInstallManifest? Manifest, BridgeInstallResult? Failure)>
        MigrateLegacyAudioEffectsAsync(BridgeInstallManifest manifest, CancellationToken cancellationToken)
    {
        var effects = manifest.AudioEffects;
        // A manifest without AudioEffects, or with AudioEffects that hold no leftover state, needs
        // no migration.
        if (effects is null || !HasLegacyAudioEffectsCleanupState(manifest))
            return (null, null);

        // A live endpoint, PnP instance, or registry listener belongs to a
        // Sound Enhancements build that still recognizes this layout.
        // Refuse to replace DriverBridge underneath it.
        var assessment = await _platform.AssessLegacyAudioEffectsAsync(effects, cancellationToken)
            .ConfigureAwait(false);
        // A live legacy install refuses with a fixed message that tells the user to remove or
        // migrate Sound Enhancements in the app first.
        if (assessment.Live)
            return (null, LegacyAudioEffectsMigrationRequired());

        // Cleanup runs only when nothing is live, and a failure leaves the manifest unchanged.
        var cleanup = await _platform.RemoveLegacyAudioEffectsPayloadAsync(effects, cancellationToken)
            .ConfigureAwait(false);
        if (!cleanup.Ok)
            return (
                null,
                Failure(
                    BridgeInstallExitCode.LegacyAudioEffectsMigrationRequired,
                    "legacy_sound_migration",
                    "Leftover Sound Enhancements files could not be removed.",
                    cleanup.Detail,
                    "Close EvnoTix, then retry Bridge setup."));

        // The cleared AudioEffects is written at once. Callers swap in this manifest, so later
        // rollbacks in the same run restore the migrated registration rather than the legacy one.
        var migrated = manifest with { AudioEffects = null };
        var registered = await _platform.WriteRegistrationAsync(migrated, cancellationToken)
            .ConfigureAwait(false);
        if (!registered.Ok)
            return (
                null,
                Failure(
                    BridgeInstallExitCode.LegacyAudioEffectsMigrationRequired,
                    "legacy_sound_migration",
                    "The Bridge manifest could not be updated after removing legacy Sound Enhancements.",
                    registered.Detail,
                    "Close EvnoTix, then retry Bridge setup."));
        return (migrated, null);
    }

    private BridgeInstallResult LegacyAudioEffectsMigrationRequired() =>
        Failure(
            BridgeInstallExitCode.LegacyAudioEffectsMigrationRequired,
            "legacy_sound_migration",
            "Legacy EvnoTix Sound Enhancements must be migrated before changing DriverBridge.",
            "The existing Bridge manifest still contains Sound Enhancements rollback state.",
            "Open EvnoTix and complete Remove or Migrate Sound Enhancements, then retry Bridge setup.");

    /// <summary>
    /// Any installed flag, the protected-audio compatibility flag, or any non-blank endpoint,
    /// instance, DLL or published name counts as leftover state. A record with false flags and all
    /// fields blank needs no migration.
    /// </summary>
    private static bool HasLegacyAudioEffectsCleanupState(BridgeInstallManifest manifest) =>
        manifest.AudioEffects is { } effects &&
        (effects.IsInstalled ||
         effects.ProtectedAudioDgCompatibility ||
         !string.IsNullOrWhiteSpace(effects.EndpointId) ||
         !string.IsNullOrWhiteSpace(effects.PnpInstanceId) ||
         !string.IsNullOrWhiteSpace(effects.ApoDllPath) ||
         !string.IsNullOrWhiteSpace(effects.ComponentPublishedName) ||
         !string.IsNullOrWhiteSpace(effects.ExtensionPublishedName));

    /// <summary>
    /// Success results have an empty detail and action, no restart flag and no manifest, and carry
    /// the log path.
    /// </summary>
    private BridgeInstallResult Success(string stage, string message) =>
        new(true, BridgeInstallExitCode.Success, stage, message, "", "", _platform.Paths.LogPath, false, null);

    /// <summary>
    /// Failures never request a restart and carry no manifest; each includes the platform log path.
    /// </summary>
    private BridgeInstallResult Failure(
        BridgeInstallExitCode code,
        string stage,
        string message,
        string detail,
        string action) =>
        new(false, code, stage, message, detail, action, _platform.Paths.LogPath, false, null);

    // The assembly version, or the product version when none is stamped.
    private static string ResolveInstallerVersion() =>
        Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? ProductVersion;

    /// <summary>
    /// A null progress sink makes every report a no-op; the detail defaults to empty.
    /// </summary>
    private static void Report(IProgress<InstallerProgress>? progress, InstallerStage stage, string label, int percent, string detail = "") =>
        progress?.Report(new InstallerProgress(stage, label, percent, detail));
}
