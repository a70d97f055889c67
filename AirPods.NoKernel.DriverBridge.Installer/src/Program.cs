/*
 * Top-level statements run one installer invocation, and every local function below shares the
 * parsed options. The paths, engine and resume coordinator are created only after the elevation
 * check, and PrepareResumeAsync and ResumeAsync both use them. Only a Test Mode restart result
 * from the engine opens a resume session. A Resume command reloads that session and runs the
 * engine again with the saved command, package copy and consents. Failures raised before the
 * engine exists build their result through Failure, which reads the log path from a fresh default
 * path set.
 */
using System.Diagnostics;
using AirPods.NoKernel.DriverBridge.Installer;

// The installer's start: parse, elevate when the command changes the machine, run the engine,
// carry an install across the Test Mode restart, then report and exit with the result's code.
var options = InstallerCommandLine.Parse(args);
// Help with valid options prints usage to standard output and exits 0. Invalid arguments print
// each error and then usage to standard error, and exit with InvalidArguments (1).
if (!options.IsValid || options.Command == BridgeInstallerCommand.Help)
{
    foreach (var error in options.Errors) Console.Error.WriteLine(error);
    PrintUsage(options.IsValid ? Console.Out : Console.Error);
    return options.IsValid ? (int)BridgeInstallExitCode.Success : (int)BridgeInstallExitCode.InvalidArguments;
}

if (options.RequiresElevation && !WindowsElevation.IsAdministrator())
{
    // A process that already carries --elevated but is still not an administrator, or that runs on
    // a non-Windows system, reports AccessDenied instead of relaunching again. Otherwise the
    // elevated child's exit code becomes this process's exit code.
    return options.Elevated || !OperatingSystem.IsWindows()
        ? Report(Failure(BridgeInstallExitCode.AccessDenied, "elevation", "Administrator rights are required.", "Run the installer as Administrator."))
        : await RelaunchElevatedAsync();
}

// The platform and the resume coordinator share one path set, so the session and the install work
// on the same layout.
var paths = BridgeInstallPaths.CreateDefault();
var engine = new BridgeInstallerEngine(new WindowsBridgeInstallerPlatform(paths));
var resume = new WindowsResumeCoordinator(paths);
BridgeInstallResult result;
if (options.Command == BridgeInstallerCommand.Resume)
{
    result = await ResumeAsync();
}
else
{
    result = await engine.ExecuteAsync(options);
    // Both the "test_mode" stage and RestartRequired must match. A restart requested by any other
    // stage, such as a driver install, prepares no session.
    if (result is { Stage: "test_mode", ExitCode: BridgeInstallExitCode.RestartRequired })
    {
        result = await PrepareResumeAsync(result);
    }
}

// The result is saved before Report prints it and returns its numeric exit code.
if (options.PersistsResult)
{
    await InstallerResultWriter.PersistAsync(result, paths);
}
return Report(result);

int Report(BridgeInstallResult outcome)
{
    InstallerResultWriter.Print(outcome, options.Json);
    return outcome.NumericExitCode;
}

// Early failures carry no technical detail and point to the default log path.
BridgeInstallResult Failure(BridgeInstallExitCode code, string stage, string message, string action) =>
    new(false, code, stage, message, "", action, BridgeInstallPaths.CreateDefault().LogPath);

// The session stages this package, so after the restart the install continues from a verified copy.
async Task<BridgeInstallResult> PrepareResumeAsync(BridgeInstallResult restart)
{
    // Preflight runs again to obtain the package and environment for the session. If it fails, the
    // plain restart result is returned with no session and no continuation message.
    var preflight = await engine.PreflightAsync(options);
    if (!preflight.Ok) return restart;
    try
    {
        await resume.PrepareAsync(preflight.Package!, options.Command, preflight.Environment!, CancellationToken.None);
        return restart with { RecommendedAction = "Restart Windows. Installation continues automatically after you sign in." };
    }
    catch (Exception exception) when (exception is InvalidOperationException or IOException or UnauthorizedAccessException
        or System.Security.Cryptography.CryptographicException or PlatformNotSupportedException)
    {
        // Only the listed exception types leave the restart result in place with the reason
        // appended to TechnicalDetail. Any other exception propagates.
        return restart with { TechnicalDetail = $"{restart.TechnicalDetail} Automatic continuation is unavailable: {exception.Message}" };
    }
}

async Task<BridgeInstallResult> ResumeAsync()
{
    var loaded = await resume.LoadAsync(options.ResumeToken!, CancellationToken.None);
    if (!loaded.Ok)
    {
        // A session that cannot be loaded is abandoned under the same token, then reported as
        // InvalidPackage at the "resume" stage.
        await resume.AbandonAsync(options.ResumeToken!, CancellationToken.None);
        return Failure(BridgeInstallExitCode.InvalidPackage, "resume", loaded.Error ?? "The saved installation could not be opened.",
            "Run EvnoTix Bridge Installer again.");
    }

    var session = await resume.MarkStageAsync(loaded.Session!, InstallerResumeStage.Resumed, CancellationToken.None);
    // The rerun takes the command, package root and both consents from the saved session. Other
    // options, such as Json, keep the values given on this command line.
    var resumed = await engine.ExecuteAsync(options with
    {
        Command = session.State.Command,
        PackageRoot = session.PayloadRoot,
        EnableTestMode = session.State.TestModeConsent,
        AcceptCertificateTrust = session.State.CertificateTrustConsent
    });
    // A session is kept only while Windows still has to restart for Test Mode.
    if (resumed is not { Stage: "test_mode", ExitCode: BridgeInstallExitCode.RestartRequired })
    {
        // Any other outcome, including a failed rerun, completes and ends the session.
        await resume.CompleteAsync(session, CancellationToken.None);
    }
    return resumed;
}

async Task<int> RelaunchElevatedAsync()
{
    // GUI install or repair and GUI uninstall get rebuilt argument lists. Every other case
    // forwards the original arguments unchanged.
    IReadOnlyList<string> arguments = options.Gui && options.Command is BridgeInstallerCommand.Install or BridgeInstallerCommand.Repair
        ? InstallerElevationArguments.CreateForGuiInstall(options)
        : options.Gui && options.Command == BridgeInstallerCommand.Uninstall
            ? InstallerElevationArguments.CreateForGuiUninstall()
            : args;
    var start = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true, Verb = "runas" };
    foreach (var argument in arguments) start.ArgumentList.Add(argument);
    // The child sees --elevated, so if it still lacks rights it reports AccessDenied rather than
    // relaunching.
    if (!arguments.Contains("--elevated")) start.ArgumentList.Add("--elevated");
    try
    {
        // The "runas" verb with shell execute brings up the administrator prompt. Declining it
        // throws Win32Exception, which is caught below.
        using var elevated = Process.Start(start);
        if (elevated is null) return Report(Failure(BridgeInstallExitCode.AccessDenied, "elevation", "The installer could not restart as Administrator.", "Run the installer as Administrator."));
        // The parent blocks until the elevated run ends, so it exits with that run's outcome.
        await elevated.WaitForExitAsync();
        return elevated.ExitCode;
    }
    catch (System.ComponentModel.Win32Exception)
    {
        return Report(Failure(BridgeInstallExitCode.AccessDenied, "elevation", "Administrator approval was declined.", "Run the installer again and approve the prompt."));
    }
}

static void PrintUsage(TextWriter writer) => writer.WriteLine("""
    EvnoTix Bridge Installer

    Usage: EvnoTix.Bridge.Installer [command] [options]

    Commands:
      install       Install EvnoTix Bridge (default)
      repair        Reinstall over an existing Bridge
      status        Report the installed Bridge
      uninstall     Remove the Bridge, its driver and its registration
      verify        Check that a package is complete
      help          Show this text

    Options:
      --package <dir>            Package folder (default: beside the installer)
      --enable-test-mode         Allow turning on Windows Test Mode (install, repair)
      --accept-certificate       Trust the package's test certificate (install, repair)
      --without-noise-control    Install without the Noise Control driver
      --remove-certificate       Also remove the trusted certificate (uninstall)
      --json                     Print the result as JSON
    """);
