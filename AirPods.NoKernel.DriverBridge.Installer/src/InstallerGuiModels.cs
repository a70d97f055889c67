/*
 * Turns installer arguments into an options record, builds the argument list for an elevated GUI
 * relaunch, and defines the progress and preflight records the GUI shows. Parse reads an optional
 * leading command word, then flags, then cross-option rules, and collects every problem in Errors
 * instead of throwing, so IsValid tells whether any were found. The elevation builder reads those
 * parsed options back to rebuild a matching install or repair command line for the new process.
 */
namespace AirPods.NoKernel.DriverBridge.Installer;

/// <summary>Explains whether legacy audio effects are live.</summary>
public sealed record LegacyAudioEffectsAssessment(bool Live, string Detail);

/// <summary>Parsed installer command-line request.</summary>
public sealed record InstallerCommandLineOptions(
    BridgeInstallerCommand Command,
    string? PackageRoot,
    bool AcceptCertificateTrust,
    bool EnableTestMode,
    bool RemoveCertificate,
    bool Json,
    bool Elevated,
    bool Gui,
    string? ResumeToken,
    IReadOnlyList<string> Errors)
{
    /// <summary>
    /// Parse fills Errors, so any unknown word, missing value or conflicting flag makes the options
    /// invalid.
    /// </summary>
    public bool IsValid => Errors.Count == 0;
    public bool WithoutNoiseControl { get; init; }

    /// <summary>Commands that mutate installation state must run with Administrator rights.</summary>
    public bool RequiresElevation => Command is
        BridgeInstallerCommand.Install or BridgeInstallerCommand.Repair or
        BridgeInstallerCommand.Uninstall or BridgeInstallerCommand.Resume;

    /// <summary>Commands that persist a launch or rollback recovery record.</summary>
    public bool PersistsResult => Command is
        BridgeInstallerCommand.Install or BridgeInstallerCommand.Repair or
        BridgeInstallerCommand.Uninstall or BridgeInstallerCommand.Resume;
}

/// <summary>Validates command-line input without deciding how to present failures.</summary>
public static class InstallerCommandLine
{
    public static InstallerCommandLineOptions Parse(IReadOnlyList<string> args)
    {
        List<string> errors = new();
        BridgeInstallerCommand command = BridgeInstallerCommand.Install;
        int index = 0;
        // Only a first argument not starting with "--" is read as a command; without one the
        // command stays Install, so "--json" alone means install. "-h" and "/?" pass this test and
        // map to Help.
        if (args.Count > 0 && !args[0].StartsWith("--", StringComparison.Ordinal))
        {
            command = args[0].ToLowerInvariant() switch
            {
                "install" => BridgeInstallerCommand.Install,
                "repair" => BridgeInstallerCommand.Repair,
                "status" => BridgeInstallerCommand.Status,
                "uninstall" => BridgeInstallerCommand.Uninstall,
                "resume" => BridgeInstallerCommand.Resume,
                "verify" => BridgeInstallerCommand.Verify,
                _ => BridgeInstallerCommand.Help,
            };
            // Help is also the fallback for unknown words, so it is reported as an error unless
            // the word was one of the accepted help spellings.
            if (command == BridgeInstallerCommand.Help &&
                !args[0].Equals("help", StringComparison.OrdinalIgnoreCase) &&
                !args[0].Equals("-h", StringComparison.OrdinalIgnoreCase) &&
                !args[0].Equals("/?", StringComparison.OrdinalIgnoreCase))
            {
                errors.Add($"Unknown command '{args[0]}'.");
            }
            // Options are scanned from index 1 when a command word was consumed, otherwise from
            // index 0.
            index = 1;
        }

        string? packageRoot = null;
        string? resumeToken = null;
        bool trust = false, testMode = false, removeCertificate = false, json = false, elevated = false, gui = false, withoutNoiseControl = false;
        for (; index < args.Count; index++)
        {
            string option = args[index];
            switch (option.ToLowerInvariant())
            {
                case "--package":
                    // The pre-increment moves to the value slot; for example ["repair",
                    // "--package", "C:\pkg"] sets packageRoot to "C:\pkg", while a trailing
                    // "--package" or one followed by another "--" option records an error instead.
                    if (++index >= args.Count || args[index].StartsWith("--", StringComparison.Ordinal))
                    { errors.Add("--package requires a directory path."); break; }
                    packageRoot = args[index];
                    break;
                case "--accept-certificate": trust = true; break;
                case "--enable-test-mode": testMode = true; break;
                case "--remove-certificate": removeCertificate = true; break;
                case "--json": json = true; break;
                // "--help" overrides any command word given earlier, so the later cross-option
                // checks run against Help.
                case "--help": command = BridgeInstallerCommand.Help; break;
                case "--elevated": elevated = true; break;
                case "--gui": gui = true; break;
                case "--without-noise-control": withoutNoiseControl = true; break;
                case "--token":
                    if (++index >= args.Count || args[index].StartsWith("--", StringComparison.Ordinal))
                    { errors.Add("--token requires a resume token."); break; }
                    resumeToken = args[index];
                    break;
                default:
                    errors.Add($"Unknown option '{option}'.");
                    break;
            }
        }

        // These checks run after every flag is read, so flag order does not matter; for example
        // "status --accept-certificate" gets the certificate error.
        if (removeCertificate && command != BridgeInstallerCommand.Uninstall)
        {
            errors.Add("--remove-certificate is only valid with uninstall.");
        }
        if ((trust || testMode) && command is not (BridgeInstallerCommand.Install or
                BridgeInstallerCommand.Repair))
        {
            errors.Add("Certificate and Test Mode options are only valid with install or repair.");
        }
        if (withoutNoiseControl && command is not (BridgeInstallerCommand.Install or
                BridgeInstallerCommand.Repair))
        {
            errors.Add("--without-noise-control is only valid with install or repair.");
        }
        // A whitespace-only token counts as missing for resume, yet any token given with another
        // command is an error.
        if (command == BridgeInstallerCommand.Resume && string.IsNullOrWhiteSpace(resumeToken))
        {
            errors.Add("resume requires --token.");
        }
        else if (command != BridgeInstallerCommand.Resume && resumeToken is not null)
        {
            errors.Add("--token is only valid with the internal resume command.");
        }

        return new InstallerCommandLineOptions(command, packageRoot, trust, testMode,
            removeCertificate, json, elevated, gui, resumeToken, errors)
        {
            WithoutNoiseControl = withoutNoiseControl
        };
    }
}

/// <summary>Builds one exact UAC relaunch request for the GUI.</summary>
public static class InstallerElevationArguments
{
    /// <summary>Carries explicit consent into the elevated process for either GUI install path.</summary>
    public static IReadOnlyList<string> CreateForGuiInstall(
        InstallerCommandLineOptions options)
    {
        // Every command other than Repair is sent as install.
        string command = options.Command == BridgeInstallerCommand.Repair ? "repair" : "install";
        List<string> arguments = new() { command, "--gui" };
        // When there is no embedded payload, or the caller named a package root, the elevated
        // process gets the resolved root through "--package".
        if (!EmbeddedBridgePayload.HasPayload ||
            !string.IsNullOrWhiteSpace(options.PackageRoot))
        {
            arguments.Add("--package");
            arguments.Add(BridgePackageLayout.Resolve(options.PackageRoot).Root);
        }
        // Without noise control the elevated run gets neither test mode nor certificate
        // acceptance, so it returns early.
        if (options.WithoutNoiseControl)
        {
            arguments.Add("--without-noise-control");
            return arguments;
        }
        arguments.Add("--enable-test-mode");
        arguments.Add("--accept-certificate");
        return arguments;
    }

    /// <summary>Uninstalls and removes the dedicated trust certificate after confirmation.</summary>
    public static IReadOnlyList<string> CreateForGuiUninstall() =>
        ["uninstall", "--gui", "--remove-certificate"];
}

/// <summary>One user-visible installer progress state.</summary>
public sealed record InstallerProgress(
    InstallerStage Stage,
    string Label,
    int Percent,
    string Detail = "")
{
    /// <summary>
    /// Keeps the shown value in range: 130 becomes 100 and -5 becomes 0, while Percent keeps the
    /// raw number.
    /// </summary>
    public int ClampedPercent => Math.Clamp(Percent, 0, 100);
}

/// <summary>The preflight package and environment, or the terminal failure that stopped them.</summary>
public sealed record BridgeInstallPreflightResult(
    BridgePackageLayout? Package,
    BridgeInstallerEnvironment? Environment,
    BridgeInstallResult? Failure)
{
    /// <summary>
    /// Success needs both a package and an environment and no failure; any missing part makes Ok
    /// false.
    /// </summary>
    public bool Ok => Package is not null && Environment is not null && Failure is null;
}
