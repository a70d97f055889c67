/*
 * Every external tool call passes through RunAsync. RunAsync treats exit code 0 as Ok and merges
 * both output streams, so each method decides from Ok, from exit code 3010, or by parsing that
 * text. Package files move through three sibling folders built from InstallRoot: the ".staging"
 * copy, the live folder and the ".backup" folder. StagePackageAsync fills staging,
 * CommitPackageAsync swaps it in, and then RollbackPackageAsync or FinalizePackageAsync ends the
 * run. The StagedBridgePackage.Committed flag carries the swap state between these calls. The
 * TestModeEnabledByInstaller registry value links EnableTestModeAsync, RemoveRegistrationAsync and
 * RestoreTestModeAsync.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using AirPods.NoKernel.Audio;
using AirPods.NoKernel.Core;

namespace AirPods.NoKernel.DriverBridge.Installer;

/// <summary>
/// The installer's Windows platform. File work (staging, commit, rollback, the manifest) is done
/// directly; everything Windows owns goes through its tools: bcdedit for Test Mode, certutil for
/// the catalog signer and certificate stores, pnputil for the driver, reg for the registration
/// keys and schtasks for sign-in start.
/// </summary>
public sealed partial class WindowsBridgeInstallerPlatform : IBridgeInstallerPlatform
{
    /// <summary>
    /// One scheduled-task name is shared by the register, remove and start-at-sign-in methods.
    /// </summary>
    public const string AutostartTaskName = "EvnoTix Bridge";
    /// <summary>
    /// This key holds both the PackageRoot value and the Test Mode marker value.
    /// </summary>
    private const string RegistrationKey = @"HKLM\" + BridgeInstallPaths.RegistryKeyPath;
    private const string UninstallKey = @"HKLM\" + BridgeInstallPaths.UninstallKeyPath;
    /// <summary>
    /// This name is matched against pnputil's "Original Name" to find the name Windows published
    /// the driver under.
    /// </summary>
    private const string DriverInfName = "airpodsaapbridge.inf";
    private readonly IProcessCommandRunner _runner;
    private readonly IAudioEffectsEndpointInspector _audioEffects;

    /// <summary>
    /// The runner and the audio-effects inspector fall back to Windows implementations when the
    /// caller supplies none.
    /// </summary>
    public WindowsBridgeInstallerPlatform(BridgeInstallPaths paths, IProcessCommandRunner? runner = null, IAudioEffectsEndpointInspector? audioEffects = null)
    {
        Paths = paths;
        _runner = runner ?? new ShellProcessCommandRunner();
        _audioEffects = audioEffects ?? new WindowsAudioEffectsEndpointInspector();
    }

    public BridgeInstallPaths Paths { get; }

    public async Task<BridgeInstallerEnvironment> InspectAsync(BridgePackageLayout package, CancellationToken cancellationToken)
    {
        var boot = await RunAsync("bcdedit.exe", "/enum {current}", cancellationToken).ConfigureAwait(false);
        var testSigning = TestSigningPattern().Match(boot.Output);
        // testMode stays null when bcdedit fails or prints no testsigning line, and the
        // description then shows "unknown".
        bool? testMode = boot.Ok && testSigning.Success ? testSigning.Groups[1].Value.Equals("Yes", StringComparison.OrdinalIgnoreCase) : null;
        var secureBoot = await RunAsync("reg.exe", @"query HKLM\SYSTEM\CurrentControlSet\Control\SecureBoot\State /v UEFISecureBootEnabled", cancellationToken).ConfigureAwait(false);
        // Secure Boot counts as on only when the query succeeds and the DWORD reads 1, with
        // leading zeros allowed, as in 0x00000001. Any failure reads as off.
        var secureBootOn = secureBoot.Ok && Regex.IsMatch(secureBoot.Output, @"UEFISecureBootEnabled\s+REG_DWORD\s+0x0*1\b", RegexOptions.IgnoreCase);

        // The catalog dump yields the signer's SHA-1 hash and subject. The signer counts as
        // trusted only if the thumbprint is in both Root and TrustedPublisher.
        var catalog = await RunAsync("certutil.exe", $"-dump \"{package.DriverCatalog}\"", cancellationToken).ConfigureAwait(false);
        var thumbprint = Thumbprint(catalog.Output);
        var subject = SubjectPattern().Match(catalog.Output) is { Success: true } match ? match.Groups[1].Value.Trim() : "";
        var trusted = thumbprint.Length > 0 && await IsTrustedAsync(thumbprint, cancellationToken).ConfigureAwait(false);
        var catalogValid = catalog.Ok && thumbprint.Length > 0;
        // The final status string is "Valid" when the catalog is signed and trusted,
        // "UnknownError" when it is signed but not trusted, and "NotSigned" when certutil failed
        // or no thumbprint was read. The second-to-last argument only records whether a thumbprint
        // was read, even if certutil failed.
        return new BridgeInstallerEnvironment(
            testMode,
            secureBootOn,
            catalogValid && trusted,
            trusted,
            thumbprint,
            subject,
            $"Test Mode: {(testMode is null ? "unknown" : testMode.Value ? "on" : "off")}; catalog: {(catalogValid ? "signed" : "unreadable")}; signer trusted: {trusted}",
            thumbprint.Length > 0,
            catalogValid ? trusted ? "Valid" : "UnknownError" : "NotSigned");
    }

    public async Task<InstallerPlatformResult> EnableTestModeAsync(CancellationToken cancellationToken)
    {
        // If bcdedit fails, the marker is not written. On success the result always asks for a
        // restart, because testsigning takes effect at the next boot.
        var run = await RunAsync("bcdedit.exe", "/set testsigning on", cancellationToken).ConfigureAwait(false);
        if (!run.Ok) return new InstallerPlatformResult(false, run.ExitCode, run.Output);
        // Remembered so uninstall turns Test Mode off only when this product turned it on.
        await RunAsync("reg.exe", $"add \"{RegistrationKey}\" /v TestModeEnabledByInstaller /t REG_DWORD /d 1 /f", cancellationToken).ConfigureAwait(false);
        return new InstallerPlatformResult(true, 0, "Test Mode was turned on.", RestartRequired: true);
    }

    public async Task<InstallerPlatformResult> RestoreTestModeAsync(CancellationToken cancellationToken)
    {
        var marker = await RunAsync("reg.exe", $"query \"{RegistrationKey}\" /v TestModeEnabledByInstaller", cancellationToken).ConfigureAwait(false);
        // Test Mode is left alone unless the marker query succeeds and shows 0x1, so a machine
        // where Test Mode was already on stays unchanged.
        if (!marker.Ok || !marker.Output.Contains("0x1", StringComparison.OrdinalIgnoreCase))
            return InstallerPlatformResult.Success("Test Mode was not changed by EvnoTix.");
        var run = await RunAsync("bcdedit.exe", "/set testsigning off", cancellationToken).ConfigureAwait(false);
        // The marker is deleted only after bcdedit succeeds, so a failed attempt can be retried by
        // a later call.
        if (run.Ok) await DeleteKeyAsync(RegistrationKey, "", cancellationToken, "TestModeEnabledByInstaller").ConfigureAwait(false);
        return run.Ok
            ? new InstallerPlatformResult(true, 0, "Test Mode was turned off.", RestartRequired: true)
            : new InstallerPlatformResult(false, run.ExitCode, run.Output);
    }

    /// <summary>The package certificate goes to Root and TrustedPublisher, only when it is the catalog's signer.</summary>
    public async Task<InstallerPlatformResult> TrustCertificateAsync(BridgePackageLayout package, string expectedThumbprint, CancellationToken cancellationToken)
    {
        var certificate = await RunAsync("certutil.exe", $"-dump \"{package.DriverCertificate}\"", cancellationToken).ConfigureAwait(false);
        var thumbprint = Thumbprint(certificate.Output);
        // The certificate file's SHA-1 thumbprint must equal the expected catalog signer
        // thumbprint, compared case-insensitively. A mismatch returns before any store is touched.
        if (!certificate.Ok || thumbprint.Length == 0 || !thumbprint.Equals(expectedThumbprint, StringComparison.OrdinalIgnoreCase))
            return new InstallerPlatformResult(false, certificate.ExitCode, "The package certificate is not the catalog's signer.");
        // Root is written before TrustedPublisher, and the method returns the output of the first
        // store that fails.
        foreach (var store in new[] { "Root", "TrustedPublisher" })
        {
            var add = await RunAsync("certutil.exe", $"-addstore {store} \"{package.DriverCertificate}\"", cancellationToken).ConfigureAwait(false);
            if (!add.Ok) return new InstallerPlatformResult(false, add.ExitCode, add.Output);
        }
        return InstallerPlatformResult.Success($"Trusted {thumbprint}.");
    }

    public async Task<InstallerPlatformResult> RemoveCertificateAsync(string thumbprint, CancellationToken cancellationToken)
    {
        foreach (var store in new[] { "Root", "TrustedPublisher" })
        {
            var present = await RunAsync("certutil.exe", $"-store {store} {thumbprint}", cancellationToken).ConfigureAwait(false);
            // A store where the thumbprint is not found is skipped, so removing a certificate that
            // is absent still succeeds.
            if (!present.Ok) continue;
            var delete = await RunAsync("certutil.exe", $"-delstore {store} {thumbprint}", cancellationToken).ConfigureAwait(false);
            if (!delete.Ok) return new InstallerPlatformResult(false, delete.ExitCode, delete.Output);
        }
        return InstallerPlatformResult.Success($"Removed {thumbprint}.");
    }

    /// <summary>Ends every Bridge process started from the given folder.</summary>
    public Task<InstallerPlatformResult> StopBridgeAsync(string packageRoot, CancellationToken cancellationToken)
    {
        // The root ends in exactly one separator, so a process under C:\Bridge2\ does not match
        // the root C:\Bridge\.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(packageRoot)) + Path.DirectorySeparatorChar;
        var stopped = 0;
        foreach (var process in Process.GetProcessesByName("AirPods.NoKernel.DriverBridge"))
        {
            using (process)
            {
                try
                {
                    // Processes started from outside the root are skipped. The first
                    // Win32Exception or InvalidOperationException returns failure at once;
                    // processes already killed stay stopped, and the remaining ones are not
                    // examined.
                    if (process.MainModule?.FileName is not { } image || !image.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;
                    process.Kill();
                    // The process is counted after a wait of up to 5000 ms, whether or not it
                    // exited in that time.
                    process.WaitForExit(5000);
                    stopped++;
                }
                catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
                {
                    return Task.FromResult(new InstallerPlatformResult(false, -1, ex.Message));
                }
            }
        }
        return Task.FromResult(InstallerPlatformResult.Success(stopped == 0 ? "No Bridge was running." : $"Stopped {stopped} Bridge process(es)."));
    }

    public async Task<InstallerPlatformResult> RegisterAutostartAsync(string bridgeExecutable, CancellationToken cancellationToken)
    {
        // The executable path is wrapped in escaped quotes so a path with spaces stays one
        // command. /RL HIGHEST runs it at the highest privilege level, and /F replaces an existing
        // task with the same name.
        var run = await RunAsync("schtasks.exe", $"/Create /TN \"{AutostartTaskName}\" /TR \"\\\"{bridgeExecutable}\\\"\" /SC ONLOGON /RL HIGHEST /F", cancellationToken).ConfigureAwait(false);
        return new InstallerPlatformResult(run.Ok, run.ExitCode, run.Ok ? "Bridge starts at sign-in." : run.Output);
    }

    public async Task<InstallerPlatformResult> RemoveAutostartAsync(CancellationToken cancellationToken)
    {
        var query = await RunAsync("schtasks.exe", $"/Query /TN \"{AutostartTaskName}\"", cancellationToken).ConfigureAwait(false);
        // A task that does not exist counts as already removed, so a repeated uninstall still
        // succeeds.
        if (!query.Ok) return InstallerPlatformResult.Success("Bridge was not registered at sign-in.");
        var run = await RunAsync("schtasks.exe", $"/Delete /TN \"{AutostartTaskName}\" /F", cancellationToken).ConfigureAwait(false);
        return new InstallerPlatformResult(run.Ok, run.ExitCode, run.Ok ? "Bridge no longer starts at sign-in." : run.Output);
    }

    public async Task<InstallerPlatformResult> StartBridgeForSignedInUserAsync(string bridgeExecutable, CancellationToken cancellationToken)
    {
        var run = await RunAsync("schtasks.exe", $"/Run /TN \"{AutostartTaskName}\"", cancellationToken).ConfigureAwait(false);
        // A failed /Run still returns Ok false, but the message tells the user the Bridge starts
        // at the next sign-in.
        return new InstallerPlatformResult(run.Ok, run.ExitCode, run.Ok ? "Bridge was started." : "Bridge starts at the next sign-in.");
    }

    /// <summary>The entry runs a copy of this installer kept beside the install, so uninstall does not need the download.</summary>
    public async Task<InstallerPlatformResult> RegisterUninstallEntryAsync(BridgeInstallManifest manifest, CancellationToken cancellationToken)
    {
        try
        {
            // Both paths are compared as full paths, ignoring case. The copy overwrites an older
            // cached installer.
            Directory.CreateDirectory(Paths.SetupCacheRoot);
            // A repair started from the entry already runs the copy.
            if (Environment.ProcessPath is { } running && !Path.GetFullPath(running).Equals(Path.GetFullPath(Paths.CachedInstallerPath), StringComparison.OrdinalIgnoreCase))
                File.Copy(running, Paths.CachedInstallerPath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new InstallerPlatformResult(false, -1, ex.Message);
        }
        // The escaped quotes survive reg.exe's quoted /d argument, so the stored UninstallString
        // quotes the cached path and then runs the "uninstall" command.
        var uninstall = $"\\\"{Paths.CachedInstallerPath}\\\" uninstall";
        // Each value is a separate reg add. The first failure returns, and any values written
        // before it stay in place.
        foreach (var (name, value) in new[] { ("DisplayName", "EvnoTix Bridge"), ("DisplayVersion", manifest.ProductVersion), ("Publisher", "EvnoTix"), ("InstallLocation", manifest.PackageRoot), ("UninstallString", uninstall) })
        {
            var run = await RunAsync("reg.exe", $"add \"{UninstallKey}\" /v {name} /t REG_SZ /d \"{value}\" /f", cancellationToken).ConfigureAwait(false);
            if (!run.Ok) return new InstallerPlatformResult(false, run.ExitCode, run.Output);
        }
        return InstallerPlatformResult.Success("Listed in Settings > Apps.");
    }

    public async Task<InstallerPlatformResult> RemoveUninstallEntryAsync(CancellationToken cancellationToken)
    {
        // The key result is returned only if deleting the cached installer succeeds; a file error
        // replaces a successful key removal.
        var removed = await DeleteKeyAsync(UninstallKey, "Settings > Apps entry removed.", cancellationToken).ConfigureAwait(false);
        try
        {
            if (File.Exists(Paths.CachedInstallerPath)) File.Delete(Paths.CachedInstallerPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new InstallerPlatformResult(false, -1, ex.Message);
        }
        return removed;
    }

    public async Task<StagedBridgePackage> StagePackageAsync(BridgePackageLayout package, CancellationToken cancellationToken)
    {
        var destination = Path.GetFullPath(Paths.InstallRoot);
        var staging = destination + ".staging";
        // A staging folder left over from an earlier run is deleted first, so the copy starts from
        // an empty folder.
        if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
        var staged = await new FolderPayloadSource().StageAsync(package, staging, cancellationToken).ConfigureAwait(false);
        // A driver the user left out is not installed, so its files are not carried either.
        if (package.NoiseControlExcluded && Directory.Exists(staged.DriverDirectory)) Directory.Delete(staged.DriverDirectory, recursive: true);
        // HadExistingInstall is read before any commit. The backup folder does not exist yet;
        // CommitPackageAsync creates it by moving the live folder.
        return new StagedBridgePackage
        {
            SourceRoot = package.Root,
            StagingRoot = staging,
            DestinationRoot = destination,
            BackupRoot = destination + ".backup",
            HadExistingInstall = Directory.Exists(destination)
        };
    }

    public Task<InstallerPlatformResult> CommitPackageAsync(StagedBridgePackage staged, CancellationToken cancellationToken)
    {
        try
        {
            // The order is: clear the old backup, move the live folder to the backup, then move
            // staging to the live path. Committed is set only after both moves succeed.
            if (Directory.Exists(staged.BackupRoot)) Directory.Delete(staged.BackupRoot, recursive: true);
            if (Directory.Exists(staged.DestinationRoot)) Directory.Move(staged.DestinationRoot, staged.BackupRoot);
            Directory.Move(staged.StagingRoot, staged.DestinationRoot);
            staged.Committed = true;
            return Task.FromResult(InstallerPlatformResult.Success("Bridge files activated."));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Task.FromResult(new InstallerPlatformResult(false, -1, ex.Message));
        }
    }

    /// <summary>Puts the previous files back and removes what this run staged.</summary>
    public Task<InstallerPlatformResult> RollbackPackageAsync(StagedBridgePackage staged, CancellationToken cancellationToken)
    {
        try
        {
            // A committed run removes the new files and moves the backup back. After a first
            // install there is no backup, so the destination is simply gone.
            if (staged.Committed)
            {
                if (Directory.Exists(staged.DestinationRoot)) Directory.Delete(staged.DestinationRoot, recursive: true);
                if (Directory.Exists(staged.BackupRoot)) Directory.Move(staged.BackupRoot, staged.DestinationRoot);
                staged.Committed = false;
            }
            // Staging is deleted whether or not the run was committed.
            if (Directory.Exists(staged.StagingRoot)) Directory.Delete(staged.StagingRoot, recursive: true);
            return Task.FromResult(InstallerPlatformResult.Success("Previous Bridge files restored."));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Task.FromResult(new InstallerPlatformResult(false, -1, ex.Message));
        }
    }

    public Task FinalizePackageAsync(StagedBridgePackage staged, CancellationToken cancellationToken)
    {
        // After a successful run the backup and any staging are discarded. Exceptions from these
        // deletes propagate to the caller.
        if (Directory.Exists(staged.BackupRoot)) Directory.Delete(staged.BackupRoot, recursive: true);
        if (Directory.Exists(staged.StagingRoot)) Directory.Delete(staged.StagingRoot, recursive: true);
        return Task.CompletedTask;
    }

    public async Task<InstalledDriverAssessment> AssessInstalledDriverAsync(BridgePackageLayout package, CancellationToken cancellationToken)
    {
        var installed = BridgePackageLayout.ResolveRoot(Paths.InstallRoot);
        // The INF, SYS and catalog must each exist in the installed copy and have the same SHA-256
        // hash as the package file.
        var matches = new (string Package, string Installed)[] { (package.DriverInf, installed.DriverInf), (package.DriverSys, installed.DriverSys), (package.DriverCatalog, installed.DriverCatalog) }
            .All(pair => File.Exists(pair.Installed) && Hash(pair.Package) == Hash(pair.Installed));
        var published = await PublishedDriverNameAsync(cancellationToken).ConfigureAwait(false);
        var problems = await RunAsync("pnputil.exe", "/enum-devices /problem /class Bluetooth /drivers", cancellationToken).ConfigureAwait(false);
        // A driver counts as healthy when its published name is found and does not appear in
        // pnputil's list of Bluetooth devices with problems.
        var healthy = published is not null && !problems.Output.Contains(published, StringComparison.OrdinalIgnoreCase);
        return new InstalledDriverAssessment(matches, published is not null, healthy,
            published is null ? "The driver is not installed." : healthy ? $"{published} is installed and working." : $"{published} reports a problem.");
    }

    public async Task<InstallerPlatformResult> InstallDriverAsync(BridgePackageLayout package, bool repair, CancellationToken cancellationToken)
    {
        var run = await RunAsync("pnputil.exe", $"/add-driver \"{package.DriverInf}\" /install", cancellationToken).ConfigureAwait(false);
        // pnputil exit code 3010 means success pending a reboot. It counts as success and sets the
        // restart flag.
        var restart = run.ExitCode == 3010;
        return new InstallerPlatformResult(run.Ok || restart, run.ExitCode, run.Output, restart);
    }

    public async Task<InstallerPlatformResult> VerifyDriverInstalledAsync(CancellationToken cancellationToken)
    {
        // The check relies only on pnputil listing a driver whose original INF is this driver's
        // INF.
        var published = await PublishedDriverNameAsync(cancellationToken).ConfigureAwait(false);
        return published is null
            ? new InstallerPlatformResult(false, -1, "Windows does not list the EvnoTix Bridge driver.")
            : InstallerPlatformResult.Success($"Driver {published} is installed.");
    }

    public async Task<InstallerPlatformResult> UninstallDriverAsync(CancellationToken cancellationToken)
    {
        var published = await PublishedDriverNameAsync(cancellationToken).ConfigureAwait(false);
        if (published is null) return InstallerPlatformResult.Success("No driver was installed.");
        // The driver is removed by its published oem name. Exit code 3010 counts as success with a
        // restart, as in InstallDriverAsync.
        var run = await RunAsync("pnputil.exe", $"/delete-driver {published} /uninstall /force", cancellationToken).ConfigureAwait(false);
        var restart = run.ExitCode == 3010;
        return new InstallerPlatformResult(run.Ok || restart, run.ExitCode, run.Ok || restart ? $"Removed {published}." : run.Output, restart);
    }

    public async Task<InstallerPlatformResult> WriteRegistrationAsync(BridgeInstallManifest manifest, CancellationToken cancellationToken)
    {
        try
        {
            // The manifest file is written first. The PackageRoot registry value is written only
            // after that file write succeeds.
            await BridgeInstallManifestSerializer.WriteAtomicAsync(Paths.ManifestPath, manifest, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new InstallerPlatformResult(false, -1, ex.Message);
        }
        // The same key DriverPackageDiscovery reads back.
        var run = await RunAsync("reg.exe", $"add \"{RegistrationKey}\" /v PackageRoot /t REG_SZ /d \"{manifest.PackageRoot}\" /f", cancellationToken).ConfigureAwait(false);
        return new InstallerPlatformResult(run.Ok, run.ExitCode, run.Ok ? "Bridge registered." : run.Output);
    }

    public Task<BridgeInstallManifestReadResult> ReadRegistrationAsync(CancellationToken cancellationToken) =>
        Task.FromResult(BridgeInstallManifestSerializer.Read(Paths.ManifestPath));

    public async Task<InstallerPlatformResult> RemoveRegistrationAsync(CancellationToken cancellationToken)
    {
        try
        {
            if (File.Exists(Paths.ManifestPath)) File.Delete(Paths.ManifestPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new InstallerPlatformResult(false, -1, ex.Message);
        }
        // The Test Mode marker outlives a removed registration (a rollback), so uninstall can still
        // turn Test Mode off; RestoreTestModeAsync clears it.
        var marker = await RunAsync("reg.exe", $"query \"{RegistrationKey}\" /v TestModeEnabledByInstaller", cancellationToken).ConfigureAwait(false);
        // When the marker query succeeds, only the PackageRoot value is deleted and the key
        // holding the marker stays. Otherwise the whole key is deleted.
        return await DeleteKeyAsync(RegistrationKey, "Bridge registration removed.", cancellationToken, marker.Ok ? "PackageRoot" : null).ConfigureAwait(false);
    }

    public Task<InstallerPlatformResult> RemoveInstalledFilesAsync(CancellationToken cancellationToken)
    {
        try
        {
            // An install folder that is already gone counts as success.
            if (Directory.Exists(Paths.InstallRoot)) Directory.Delete(Paths.InstallRoot, recursive: true);
            return Task.FromResult(InstallerPlatformResult.Success("Bridge files removed."));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Task.FromResult(new InstallerPlatformResult(false, -1, ex.Message));
        }
    }

    /// <summary>Legacy effects are live while Windows still carries the component on the recorded output.</summary>
    public Task<LegacyAudioEffectsAssessment> AssessLegacyAudioEffectsAsync(BridgeAudioEffectsManifest? effects, CancellationToken cancellationToken)
    {
        // A null manifest or an empty EndpointId means no live effects. The inspector must report
        // the association as available and carrying the ApoClsid component.
        var live = effects is { EndpointId.Length: > 0 }
            && _audioEffects.InspectAssociation(effects.EndpointId) is { Available: true } association
            && association.Carries(effects.ApoClsid);
        return Task.FromResult(new LegacyAudioEffectsAssessment(live, live ? "Sound Enhancements are still attached." : "No legacy Sound Enhancements are attached."));
    }

    /// <summary>Deletes the legacy component file, only inside the Bridge's own install folder.</summary>
    public Task<InstallerPlatformResult> RemoveLegacyAudioEffectsPayloadAsync(BridgeAudioEffectsManifest? effects, CancellationToken cancellationToken)
    {
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Paths.InstallRoot)) + Path.DirectorySeparatorChar;
        // This uses the same one-separator prefix check as StopBridgeAsync. A path that is empty
        // or lies outside InstallRoot is reported as nothing to remove, and nothing is deleted.
        if (effects is not { ApoDllPath.Length: > 0 } || !Path.GetFullPath(effects.ApoDllPath).StartsWith(root, StringComparison.OrdinalIgnoreCase))
            return Task.FromResult(InstallerPlatformResult.Success("No legacy files to remove."));
        try
        {
            File.Delete(effects.ApoDllPath);
            return Task.FromResult(InstallerPlatformResult.Success("Legacy Sound Enhancements files removed."));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Task.FromResult(new InstallerPlatformResult(false, -1, ex.Message));
        }
    }

    private async Task<bool> IsTrustedAsync(string thumbprint, CancellationToken cancellationToken)
    {
        // The thumbprint must be found in both stores. The first store where it is missing returns
        // false without checking the other.
        foreach (var store in new[] { "Root", "TrustedPublisher" })
        {
            if (!(await RunAsync("certutil.exe", $"-store {store} {thumbprint}", cancellationToken).ConfigureAwait(false)).Ok) return false;
        }
        return true;
    }

    /// <summary>The oemNN.inf name Windows gave the driver, from pnputil's driver list.</summary>
    private async Task<string?> PublishedDriverNameAsync(CancellationToken cancellationToken)
    {
        // pnputil prints each driver as a block where "Published Name" comes before "Original
        // Name". For example, "Published Name: oem42.inf" followed by "Original Name:
        // airpodsaapbridge.inf" returns "oem42.inf".
        var run = await RunAsync("pnputil.exe", "/enum-drivers", cancellationToken).ConfigureAwait(false);
        string? published = null;
        foreach (var line in run.Output.Split('\n'))
        {
            // Splitting at the first colon only keeps any later colons in the value.
            var pair = line.Split(':', 2, StringSplitOptions.TrimEntries);
            if (pair.Length != 2) continue;
            if (pair[0].Equals("Published Name", StringComparison.OrdinalIgnoreCase)) published = pair[1];
            else if (pair[0].Equals("Original Name", StringComparison.OrdinalIgnoreCase) && pair[1].Equals(DriverInfName, StringComparison.OrdinalIgnoreCase)) return published;
        }
        // The result is null when pnputil fails or lists no matching driver.
        return null;
    }

    /// <summary>Deletes the key, or only its named value.</summary>
    private async Task<InstallerPlatformResult> DeleteKeyAsync(string key, string detail, CancellationToken cancellationToken, string? value = null)
    {
        var target = value is null ? $"\"{key}\"" : $"\"{key}\" /v {value}";
        // A key or value that is already missing returns success with the given detail. /f skips
        // reg.exe's confirmation prompt.
        if (!(await RunAsync("reg.exe", $"query {target}", cancellationToken).ConfigureAwait(false)).Ok) return InstallerPlatformResult.Success(detail);
        var run = await RunAsync("reg.exe", $"delete {target} /f", cancellationToken).ConfigureAwait(false);
        return new InstallerPlatformResult(run.Ok, run.ExitCode, run.Ok ? detail : run.Output);
    }

    /// <summary>A tool that cannot start or times out reads as a failed run.</summary>
    private async Task<(bool Ok, int ExitCode, string Output)> RunAsync(string tool, string arguments, CancellationToken cancellationToken)
    {
        try
        {
            var result = await _runner.RunAsync(tool, arguments, cancellationToken: cancellationToken).ConfigureAwait(false);
            // Ok means exactly exit code 0, so callers must check 3010 themselves. Output is
            // standard output followed by standard error, trimmed.
            return (result.ExitCode == 0, result.ExitCode, (result.StandardOutput + result.StandardError).Trim());
        }
        catch (Exception ex) when (ex is InvalidOperationException or TimeoutException)
        {
            // Exit code -1 marks a tool that never produced an exit code.
            return (false, -1, ex.Message);
        }
    }

    private static string Thumbprint(string output) =>
        CertHashPattern().Match(output) is { Success: true } match ? match.Groups[1].Value.Replace(" ", "").ToUpperInvariant() : "";

    /// <summary>
    /// A missing file hashes to an empty string.
    /// </summary>
    private static string Hash(string path) => File.Exists(path) ? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))) : "";

    [GeneratedRegex(@"testsigning\s+(Yes|No)", RegexOptions.IgnoreCase)]
    private static partial Regex TestSigningPattern();

    [GeneratedRegex(@"Cert Hash\(sha1\):\s*([0-9a-fA-F ]{40,59})")]
    private static partial Regex CertHashPattern();

    /// <summary>
    /// The capture runs to the end of the line and can include a carriage return, which
    /// InspectAsync trims.
    /// </summary>
    [GeneratedRegex(@"Subject:\s*(.+)")]
    private static partial Regex SubjectPattern();
}
