/*
 * Exercises the bridge installer end to end against shell scripts kept in a stubs folder rather
 * than real Windows tools. StandInRunner runs each requested tool name as a script under bash. It
 * gives every runner its own state folder, where the scripts record registry, certificate, driver
 * store and test-signing state, and it lets a test force chosen commands to fail. Each test builds
 * a fresh target with Installer() and a throwaway package with Package(). It then drives the
 * engine through parsed command lines and checks the results, the installed files and that state
 * folder.
 */
using System.Diagnostics;
using System.IO.Compression;
using AirPods.NoKernel.Core;
using AirPods.NoKernel.DriverBridge.Installer;
using Xunit;

namespace AirPods.NoKernel.Tests;

/// <summary>Runs the repository's Windows tool stand-ins (stubs/) on a private state folder.</summary>
internal sealed class StandInRunner : IProcessCommandRunner
{
    /// <summary>
    /// Resolved once, when the type is first used, so every runner shares one script folder while
    /// State differs per instance.
    /// </summary>
    private static readonly string Stubs = FindStubs();
    /// <summary>
    /// Each runner gets a new folder, so tests with separate runners never see each other's
    /// recorded tool state.
    /// </summary>
    public readonly string State = TestSupport.NewFolder();
    /// <summary>
    /// Checked before anything is launched; returning true makes RunAsync report exit code 1
    /// without running the script.
    /// </summary>
    public Func<string, string, bool>? Fail;

    /// <summary>
    /// Walks up from the test binary's folder toward the filesystem root and takes the first
    /// ancestor whose stubs folder holds pnputil.exe.
    /// </summary>
    private static string FindStubs()
    {
        for (var folder = new DirectoryInfo(AppContext.BaseDirectory); folder is not null; folder = folder.Parent)
        {
            if (File.Exists(Path.Combine(folder.FullName, "stubs", "pnputil.exe"))) return Path.Combine(folder.FullName, "stubs");
        }
        // Throwing here fails the static field's initialization, so every use of StandInRunner in
        // the run fails.
        throw new DirectoryNotFoundException("stubs/ not found");
    }

    public async Task<ProcessCommandResult> RunAsync(string fileName, string arguments, TimeSpan? timeout = null, CancellationToken cancellationToken = default)
    {
        // The hook sees the same tool name and raw argument string the script would; a null hook
        // or a false answer runs the script normally.
        if (Fail?.Invoke(fileName, arguments) == true) return new ProcessCommandResult(1, "", "failed by test");
        var start = new ProcessStartInfo("bash") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add("-c");
        // Under bash -c the script path becomes $0 and the argument string is spliced in unquoted,
        // so bash splits it and honours embedded quotes; for example, a quoted HKLM key stays one
        // word in the reg.exe query below.
        start.ArgumentList.Add($"\"$0\" {arguments}");
        start.ArgumentList.Add(Path.Combine(Stubs, fileName));
        // The scripts find their state folder through this variable.
        start.Environment["WINDOWS_STANDIN_STATE"] = State;
        using var process = Process.Start(start)!;
        var output = await process.StandardOutput.ReadToEndAsync(cancellationToken);
        var error = await process.StandardError.ReadToEndAsync(cancellationToken);
        // Waiting after both streams are drained means ExitCode is set when the result is built.
        await process.WaitForExitAsync(cancellationToken);
        return new ProcessCommandResult(process.ExitCode, output, error);
    }
}

public sealed class InstallerTests
{
    /// <summary>
    /// Every package gets these files, each containing the version string, so a test can read back
    /// which package's files are installed.
    /// </summary>
    private static readonly string[] BridgeFiles =
    [
        "AirPods.NoKernel.DriverBridge.exe", "AirPods.NoKernel.DriverBridge.dll", "AirPods.NoKernel.DriverBridge.deps.json",
        "AirPods.NoKernel.DriverBridge.runtimeconfig.json", "AirPods.NoKernel.Core.dll", "AirPods.NoKernel.Audio.dll",
    ];

    /// <summary>
    /// Always writes the bridge files, adds the sound-enhancements payload plus a setup executable
    /// when sound is true, and adds a driver folder with inf, sys, cat and certificate files when
    /// driver is true; the defaults give a sound-only package.
    /// </summary>
    private static string Package(bool sound = true, bool driver = false, string version = "1")
    {
        var root = TestSupport.NewFolder();
        foreach (var file in BridgeFiles) File.WriteAllText(Path.Combine(root, file), version);
        if (sound)
        {
            AudioTests.WritePayload(Path.Combine(root, "sound-enhancements"));
            Directory.CreateDirectory(Path.Combine(root, "sound-enhancements", "setup"));
            File.WriteAllText(Path.Combine(root, "sound-enhancements", "setup", "EvnoTix.Sound.Setup.exe"), "setup");
        }
        if (driver)
        {
            var folder = Directory.CreateDirectory(Path.Combine(root, "driver")).FullName;
            File.WriteAllText(Path.Combine(folder, "AirPodsAapBridge.inf"), "[Version]");
            File.WriteAllText(Path.Combine(folder, "AirPodsAapBridge.sys"), "sys");
            File.WriteAllText(Path.Combine(folder, "AirPodsAapBridge.cat"), "CN=EvnoTix Test");
            File.WriteAllText(Path.Combine(folder, "AirPodsAapBridgeTestCertificate.cer"), "CN=EvnoTix Test");
        }
        return root;
    }

    /// <summary>
    /// The install folder sits under a fresh root, beside a ProgramData folder that holds the
    /// manifest, status file and log, and a new runner isolates tool state per call.
    /// </summary>
    private static (BridgeInstallerEngine Engine, BridgeInstallPaths Paths, StandInRunner Runner) Installer()
    {
        var root = TestSupport.NewFolder();
        var data = Path.Combine(root, "ProgramData");
        var paths = new BridgeInstallPaths(Path.Combine(root, "EvnoTix", "Bridge"), data, Path.Combine(data, "install.json"),
            Path.Combine(data, "install-status.json"), Path.Combine(data, "installer.log"));
        var runner = new StandInRunner();
        return (new BridgeInstallerEngine(new WindowsBridgeInstallerPlatform(paths, runner)), paths, runner);
    }

    /// <summary>
    /// Arguments go through the real parser, so every test also covers command-line parsing.
    /// </summary>
    private static Task<BridgeInstallResult> Run(BridgeInstallerEngine engine, params string[] args) =>
        engine.ExecuteAsync(InstallerCommandLine.Parse(args));

    [Fact]
    public async Task SoundPackageInstallsReportsRepairsAndUninstalls()
    {
        var (engine, paths, runner) = Installer();
        var package = Package();
        var installed = await Run(engine, "install", "--package", package);
        Assert.Equal((true, 0, "complete"), (installed.Ok, installed.NumericExitCode, installed.Stage));
        Assert.True(File.Exists(Path.Combine(paths.InstallRoot, "sound-enhancements", "sound-package.json")));
        Assert.Equal(["sound"], BridgeInstallManifestSerializer.Read(paths.ManifestPath).Manifest!.Components);
        // Querying through the installer's own runner reads back the uninstall entry the install
        // recorded in the state folder.
        var entry = await runner.RunAsync("reg.exe", $"query \"HKLM\\{BridgeInstallPaths.UninstallKeyPath}\" /v UninstallString");
        Assert.Contains(paths.CachedInstallerPath, entry.StandardOutput);
        Assert.True(File.Exists(paths.CachedInstallerPath));
        // A trailing separator on InstallRoot must not change CachedInstallerPath.
        Assert.Equal(paths.CachedInstallerPath, (paths with { InstallRoot = paths.InstallRoot + Path.DirectorySeparatorChar }).CachedInstallerPath);
        // The persisted status file must carry the symbolic exit code name, here success.
        await InstallerResultWriter.PersistAsync(installed, paths);
        Assert.Contains("\"exitCode\": \"success\"", File.ReadAllText(paths.StatusPath));

        Assert.Equal("status", (await Run(engine, "status")).Stage);
        // Repair with version 2 must replace the files; the Core dll's content shows which version
        // is on disk.
        Assert.True((await Run(engine, "repair", "--package", Package(version: "2"))).Ok);
        Assert.Equal("2", File.ReadAllText(Path.Combine(paths.InstallRoot, "AirPods.NoKernel.Core.dll")));

        var removed = await Run(engine, "uninstall");
        Assert.True(removed.Ok);
        // After uninstall, no install folder, manifest or cached installer may remain, and the
        // scripts' state folder must hold no files at all.
        Assert.False(Directory.Exists(paths.InstallRoot) || File.Exists(paths.ManifestPath) || File.Exists(paths.CachedInstallerPath));
        Assert.Empty(Directory.EnumerateFiles(runner.State, "*", SearchOption.AllDirectories));
        Assert.False((await Run(engine, "status")).Ok);
    }

    [Fact]
    public async Task VerifyAndCommandLineRejectIncompletePackagesAndBadOptions()
    {
        var (engine, _, _) = Installer();
        // A package with both sound and driver parts verifies.
        Assert.True((await Run(engine, "verify", "--package", Package(driver: true))).Ok);
        var broken = Package(sound: false, driver: true);
        // Removing one driver file must make verify fail as InvalidPackage, naming that file.
        File.Delete(Path.Combine(broken, "driver", "AirPodsAapBridge.sys"));
        var incomplete = await Run(engine, "verify", "--package", broken);
        Assert.Equal((BridgeInstallExitCode.InvalidPackage, "Missing: AirPodsAapBridge.sys"), (incomplete.ExitCode, incomplete.TechnicalDetail));

        // Parse collects problems in Errors instead of throwing.
        Assert.Contains("Unknown option '--bogus'.", InstallerCommandLine.Parse(["install", "--bogus"]).Errors);
        Assert.Contains("resume requires --token.", InstallerCommandLine.Parse(["resume"]).Errors);
        Assert.Equal(BridgeInstallerCommand.Help, InstallerCommandLine.Parse(["help"]).Command);
    }

    [Fact]
    public void PayloadArchiveUnpacksInsideItsFolderAndRefusesToLeaveIt()
    {
        // Builds a one-entry zip in memory; leaveOpen keeps the stream usable after the archive is
        // disposed, and rewinding lets extraction read it from the start.
        static MemoryStream Zip(string entry)
        {
            var stream = new MemoryStream();
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
            using (var writer = new StreamWriter(archive.CreateEntry(entry).Open())) writer.Write("x");
            stream.Position = 0;
            return stream;
        }
        var folder = TestSupport.NewFolder();
        EmbeddedBridgePayload.ExtractArchive(Zip("sound-enhancements/sound-package.json"), Path.Combine(folder, "payload"));
        Assert.Equal("x", File.ReadAllText(Path.Combine(folder, "payload", "sound-enhancements", "sound-package.json")));

        // An entry named ../x would resolve outside the target, so extraction must throw and must
        // not have written x into the parent folder.
        Assert.Throws<InvalidDataException>(() => EmbeddedBridgePayload.ExtractArchive(Zip("../x"), Path.Combine(folder, "escaping")));
        Assert.False(File.Exists(Path.Combine(folder, "x")));
    }

    [Fact]
    public async Task DriverPackageNeedsTestModeThenTrustThenReachesPnputil()
    {
        var (engine, paths, runner) = Installer();
        var package = Package(sound: false, driver: true);
        // A driver install without test mode stops with TestModeDisabled.
        Assert.Equal(BridgeInstallExitCode.TestModeDisabled, (await Run(engine, "install", "--package", package)).ExitCode);

        // Enabling test mode ends the run at stage test_mode with a restart request.
        var enabled = await Run(engine, "install", "--package", package, "--enable-test-mode");
        Assert.Equal((BridgeInstallExitCode.RestartRequired, "test_mode"), (enabled.ExitCode, enabled.Stage));
        // Once test mode is on, the next step is refused until the certificate is accepted.
        Assert.Equal(BridgeInstallExitCode.CertificateNotTrusted, (await Run(engine, "install", "--package", package)).ExitCode);

        // With the certificate accepted the install must succeed, its detail must contain
        // oem10.inf, and the manifest lists only noiseControl because this package has no sound
        // part.
        var installed = await Run(engine, "install", "--package", package, "--accept-certificate");
        Assert.True(installed.Ok, installed.TechnicalDetail);
        Assert.Contains("oem10.inf", installed.TechnicalDetail);
        Assert.Equal(["noiseControl"], installed.Manifest!.Components);

        // Removing the certificate on uninstall must request a restart, turn test signing off,
        // leave the Root certificate folder empty and empty the driver store folder.
        var removed = await Run(engine, "uninstall", "--remove-certificate");
        Assert.True(removed.RestartRequired);
        Assert.Equal("off", File.ReadAllText(Path.Combine(runner.State, "testsigning")));
        Assert.False(Directory.Exists(Path.Combine(runner.State, "certificates", "Root")) && Directory.EnumerateFiles(Path.Combine(runner.State, "certificates", "Root")).Any());
        Assert.Empty(Directory.EnumerateFiles(Path.Combine(runner.State, "driverstore")));
    }

    [Fact]
    public async Task UninstallTurnsOffTheTestModeARolledBackInstallTurnedOn()
    {
        var (engine, paths, runner) = Installer();
        var package = Package(sound: false, driver: true);
        await Run(engine, "install", "--package", package, "--enable-test-mode");
        Directory.CreateDirectory(Path.GetDirectoryName(paths.InstallRoot)!);
        // A file occupying the install folder's path makes the next install fail at install_files,
        // so that install is rolled back.
        File.WriteAllText(paths.InstallRoot, "not a folder");
        Assert.Equal("install_files", (await Run(engine, "install", "--package", package, "--accept-certificate")).Stage);
        File.Delete(paths.InstallRoot);

        // Uninstall must still turn test signing off, even though the install that enabled it was
        // rolled back.
        Assert.True((await Run(engine, "uninstall")).Ok);
        Assert.Equal("off", File.ReadAllText(Path.Combine(runner.State, "testsigning")));
    }

    [Fact]
    public async Task FailedRegistrationRestoresThePreviousInstall()
    {
        var (engine, paths, runner) = Installer();
        Assert.True((await Run(engine, "install", "--package", Package(version: "1"))).Ok);
        var failures = 0;
        // failures++ == 0 is true only on the first matching call, so just one reg.exe call
        // mentioning PackageRoot fails and later ones pass.
        runner.Fail = (tool, arguments) => tool == "reg.exe" && arguments.Contains("PackageRoot") && failures++ == 0;

        var failed = await Run(engine, "repair", "--package", Package(version: "2"));

        // The repair fails at registration, so the rollback must bring back the version 1 files
        // and a compatible manifest, with no .staging or .backup folder left beside the install
        // root.
        Assert.Equal((false, "registration"), (failed.Ok, failed.Stage));
        Assert.Equal("1", File.ReadAllText(Path.Combine(paths.InstallRoot, "AirPods.NoKernel.Core.dll")));
        Assert.True(BridgeInstallManifestSerializer.Read(paths.ManifestPath).IsCompatible);
        Assert.False(Directory.Exists(paths.InstallRoot + ".staging") || Directory.Exists(paths.InstallRoot + ".backup"));

        var driverPackage = Package(driver: true, version: "3");
        await Run(engine, "install", "--package", driverPackage, "--enable-test-mode");
        // Resetting the counter arms the hook again, and a driver install failing at registration
        // must leave the driver store folder empty.
        failures = 0;
        Assert.Equal("registration", (await Run(engine, "install", "--package", driverPackage, "--accept-certificate")).Stage);
        Assert.Empty(Directory.EnumerateFiles(Path.Combine(runner.State, "driverstore")));
    }

    /// <summary>
    /// One object serves all three roles: protection returns the bytes unchanged, task calls always
    /// succeed and every file is reported as signed.
    /// </summary>
    private sealed class ResumeDoubles : IResumeStateProtector, IResumeTaskService, IAuthenticodeInspector
    {
        public byte[] Protect(byte[] data) => data;
        public byte[] Unprotect(byte[] data) => data;
        public Task<InstallerPlatformResult> CreateAsync(string n, string s, string e, string a, string w, CancellationToken c) => Task.FromResult(InstallerPlatformResult.Success());
        public Task<InstallerPlatformResult> DeleteAsync(string n, CancellationToken c) => Task.FromResult(InstallerPlatformResult.Success());
        public AuthenticodeIdentity Inspect(string path) => new(true, "AB:CD");
    }

    [Fact]
    public async Task ResumeSessionRefusesTamperedFilesAndExpiredSessions()
    {
        var (_, paths, _) = Installer();
        var installer = Path.Combine(TestSupport.NewFolder(), "EvnoTix.Bridge.Installer.exe");
        File.WriteAllText(installer, "installer");
        var now = DateTimeOffset.UtcNow;
        var doubles = new ResumeDoubles();
        // The clock, account identifier and installer path are delegates, so changing now moves
        // the coordinator's time.
        var coordinator = new WindowsResumeCoordinator(paths, null, doubles, doubles, new WindowsResumeAccessControl(), doubles,
            () => now, () => "S-1-5-21-1", () => installer);
        var environment = new BridgeInstallerEnvironment(false, false, true, true, "AB", "CN=T", "");
        // Prepare places the package payload under PayloadRoot and returns the token that every
        // load below uses.
        var session = await coordinator.PrepareAsync(BridgePackageLayout.Resolve(Package(driver: true)), BridgeInstallerCommand.Install, environment, default);

        Assert.True((await coordinator.LoadAsync(session.Token, default)).Ok);
        // Eight days later the same token is reported expired; moving the clock back makes it
        // valid again for the next check.
        now = now.AddDays(8);
        Assert.Contains("expired", (await coordinator.LoadAsync(session.Token, default)).Error);
        now = now.AddDays(-8);
        // Appending one character to a payload file must make the load report the session as
        // modified.
        File.AppendAllText(Path.Combine(session.PayloadRoot, "AirPods.NoKernel.Core.dll"), "!");
        Assert.Contains("modified", (await coordinator.LoadAsync(session.Token, default)).Error);
        // A token shaped like a relative path is rejected as invalid.
        Assert.Contains("invalid", (await coordinator.LoadAsync("../x", default)).Error);
    }
}
