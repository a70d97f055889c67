/*
 * Turns raw package, Test Mode, signing, certificate, kernel and bridge status into one
 * AdvancedDriverSetupState, plus the snapshot, action text and badge built from it. Evaluate
 * resolves the state through ResolveState and takes a blocker from the bridge error or the
 * readiness transfer status. It then builds the action text for that state and packs everything
 * into an AdvancedDriverSetupSnapshot. The overloads without a certificate-trust argument derive
 * trust from the signature through DefaultCertificateTrust, which treats any valid signature as
 * trusted. BuildOverviewBadge later maps a snapshot's state to a short badge.
 */
namespace AirPods.NoKernel.Core;

public static class AdvancedDriverSetupEvaluator
{
    /// <summary>
    /// Fills in certificate trust from DefaultCertificateTrust, so a Valid signature can never lead
    /// to CertificateNotTrusted through this overload.
    /// </summary>
    public static AdvancedDriverSetupSnapshot Evaluate(
        DriverPackageInfo package,
        WindowsTestModeStatus testMode,
        DriverCatalogSignatureStatus signature,
        AdvancedDriverKernelStatus kernel,
        DriverBridgeStatus bridge,
        BridgeAapReadinessResult readiness,
        bool readinessPassed,
        bool bridgeStarting,
        bool airPodsStereoActive,
        bool autoConnectEnabled,
        ElevatedScriptResult lastScriptResult,
        DateTimeOffset generatedAtUtc)
    {
        return Evaluate(package, testMode, signature, DefaultCertificateTrust(signature), kernel, bridge, readiness,
            readinessPassed, bridgeStarting, airPodsStereoActive, autoConnectEnabled, lastScriptResult, generatedAtUtc);
    }

    public static AdvancedDriverSetupSnapshot Evaluate(
        DriverPackageInfo package,
        WindowsTestModeStatus testMode,
        DriverCatalogSignatureStatus signature,
        DriverCertificateTrustStatus certificateTrust,
        AdvancedDriverKernelStatus kernel,
        DriverBridgeStatus bridge,
        BridgeAapReadinessResult readiness,
        bool readinessPassed,
        bool bridgeStarting,
        bool airPodsStereoActive,
        bool autoConnectEnabled,
        ElevatedScriptResult lastScriptResult,
        DateTimeOffset generatedAtUtc)
    {
        // The blocker starts as the bridge's last error, or as an empty string when the bridge or
        // its error is null.
        var blocker = bridge?.LastError ?? "";
        // An unfinished AAP session overrides the bridge error, and the cleaned name of the last
        // transfer status becomes the blocker.
        if (readiness is not null && !readiness.AapSessionReady)
        {
            blocker = DriverUserFacingText.Clean(readiness.LastTransferStatusName);
        }

        var state = ResolveState(package, testMode, signature, certificateTrust, kernel, bridge, readiness,
            readinessPassed, bridgeStarting, airPodsStereoActive, autoConnectEnabled);
        // The action text depends on the resolved state, the Test Mode restart flag and the
        // readiness recommendation, not on the blocker above.
        var action = BuildBlockerMessage(state, testMode, readiness);
        return new AdvancedDriverSetupSnapshot(
            state, testMode, package, signature, certificateTrust, kernel, bridge, readiness,
            readinessPassed, blocker, action, lastScriptResult, generatedAtUtc);
    }

    /// <summary>
    /// Same as the full ResolveState, with trust derived from the signature by
    /// DefaultCertificateTrust.
    /// </summary>
    public static AdvancedDriverSetupState ResolveState(
        DriverPackageInfo package,
        WindowsTestModeStatus testMode,
        DriverCatalogSignatureStatus signature,
        AdvancedDriverKernelStatus kernel,
        DriverBridgeStatus bridge,
        BridgeAapReadinessResult readiness,
        bool readinessPassed,
        bool bridgeStarting,
        bool airPodsStereoActive,
        bool autoConnectEnabled)
    {
        return ResolveState(package, testMode, signature, DefaultCertificateTrust(signature), kernel, bridge,
            readiness, readinessPassed, bridgeStarting, airPodsStereoActive, autoConnectEnabled);
    }

    /// <summary>
    /// Checks run top to bottom and the first match wins, so package, restart, Test Mode and
    /// signing problems come before bridge and AAP progress. Example: auto-connect on, complete
    /// package, kernel installed, bridge running with the driver loaded, readinessPassed false, AAP
    /// session not ready and AirPods output active. The checks then fall through to AapWarmingUp if
    /// the bridge is connected, else to DriverLoaded.
    /// </summary>
    public static AdvancedDriverSetupState ResolveState(
        DriverPackageInfo package,
        WindowsTestModeStatus testMode,
        DriverCatalogSignatureStatus signature,
        DriverCertificateTrustStatus certificateTrust,
        AdvancedDriverKernelStatus kernel,
        DriverBridgeStatus bridge,
        BridgeAapReadinessResult readiness,
        bool readinessPassed,
        bool bridgeStarting,
        bool airPodsStereoActive,
        bool autoConnectEnabled)
    {
        // With auto-connect off the state is NoKernelOnly, whatever the other inputs are.
        if (!autoConnectEnabled)
            return AdvancedDriverSetupState.NoKernelOnly;
        // A null package and a package without the bridge executable both give
        // DriverPackageMissing. A package lacking only the driver file gives DriverBridgeMissing.
        if (package is null || !package.HasBridgeExe)
            return AdvancedDriverSetupState.DriverPackageMissing;

        if (!package.HasDriverSys)
            return AdvancedDriverSetupState.DriverBridgeMissing;

        // A pending kernel restart outranks every Test Mode and signing result.
        if (kernel.RestartRequired)
            return AdvancedDriverSetupState.RestartRequired;

        // Test signing explicitly off and a kernel signature block both map to TestModeOff; an
        // unknown (null) Test Mode status falls through to the next checks.
        if (testMode.TestSigningEnabled == false || kernel.SignatureBlocked)
            return AdvancedDriverSetupState.TestModeOff;

        // The driver counts as ready if the kernel reports it installed or the bridge reports it
        // loaded; a null bridge counts as not loaded.
        var driverReady = kernel.Installed || (bridge?.DriverLoaded ?? false);
        // Unknown Test Mode status blocks only while the driver is not ready; once the driver is
        // ready it is ignored.
        if (testMode.TestSigningEnabled is null && !driverReady)
            return AdvancedDriverSetupState.TestModeUnknown;

        // Test Mode that is on but waiting for a restart also reports TestModeOff, and
        // BuildBlockerMessage then shows the restart text for it.
        if (testMode.RequiresRestart)
            return AdvancedDriverSetupState.TestModeOff;

        // While the driver is not ready, the signature and trust results choose which install step
        // to report.
        if (!driverReady)
        {
            if (signature.State is DriverCatalogSignatureState.NotSigned or DriverCatalogSignatureState.Invalid)
                return AdvancedDriverSetupState.DriverUnsigned;
            // A valid signature still needs a trusted certificate; when trust comes from
            // DefaultCertificateTrust a valid signature is always trusted, so only a
            // caller-supplied trust status can stop here.
            if (signature.State == DriverCatalogSignatureState.Valid && !certificateTrust.IsTrusted)
                return AdvancedDriverSetupState.CertificateNotTrusted;
            if (signature.State != DriverCatalogSignatureState.Valid)
            {
                // Unknown / status check failed: still allow install path.
                return AdvancedDriverSetupState.DriverSigned;
            }

            // Reached only with a Valid signature and a trusted certificate.
            return AdvancedDriverSetupState.DriverNotInstalled;
        }

        // From here the driver is ready, and the remaining checks follow bridge start-up and AAP
        // session progress.
        if (bridgeStarting)
            return AdvancedDriverSetupState.DriverBridgeStarting;

        if (bridge is null || !bridge.BridgeRunning)
            return AdvancedDriverSetupState.DriverBridgeStopped;

        // Reachable when driverReady came from kernel.Installed alone: the bridge runs but has not
        // loaded the driver.
        if (!bridge.DriverLoaded)
            return AdvancedDriverSetupState.DriverBridgeRunning;

        // The caller's readinessPassed result outranks the raw AAP session flag.
        if (readinessPassed)
            return AdvancedDriverSetupState.Ready;

        if (readiness?.AapSessionReady == true)
            return AdvancedDriverSetupState.AapReady;

        // AirPodsOutputRequired needs AirPods stereo to be inactive and the orchestrator's
        // ShouldRetryAfterOutputSwitch to agree for this readiness result.
        if (!airPodsStereoActive && AdvancedDriverAutoStartupOrchestrator.ShouldRetryAfterOutputSwitch(readiness, airPodsStereoActive))
            return AdvancedDriverSetupState.AirPodsOutputRequired;

        if (bridge.IsConnected && bridge.DriverLoaded)
            return AdvancedDriverSetupState.AapWarmingUp;

        if (bridge.DriverLoaded)
            return AdvancedDriverSetupState.DriverLoaded;

        return AdvancedDriverSetupState.Failed;
    }

    /// <summary>
    /// Without a Valid signature, trust stays Unknown with both boolean flags false. With one,
    /// trust is assumed and both flags are true, without inspecting any certificate store. Either
    /// way the signer subject and thumbprint are passed through from the signature.
    /// </summary>
    public static DriverCertificateTrustStatus DefaultCertificateTrust(DriverCatalogSignatureStatus signature)
    {
        if (signature.State != DriverCatalogSignatureState.Valid)
        {
            return new DriverCertificateTrustStatus(
                DriverCertificateTrustState.Unknown,
                false,
                false,
                signature.SignerSubject,
                signature.Thumbprint,
                "Trust not inspected.");
        }

        return new DriverCertificateTrustStatus(
            DriverCertificateTrustState.Trusted,
            true,
            true,
            signature.SignerSubject,
            signature.Thumbprint,
            "Assumed trusted by compatibility overload.");
    }

    /// <summary>
    /// Many states share one of four badges: connected, getting ready, fallback or setup required.
    /// Unlisted states such as AirPodsOutputRequired and Failed reach the default arm, where
    /// ReadinessPassed chooses between connected and fallback.
    /// </summary>
    public static string BuildOverviewBadge(AdvancedDriverSetupSnapshot snapshot)
    {
        return snapshot.State switch
        {
            AdvancedDriverSetupState.AapReady => "Advanced driver connected",
            AdvancedDriverSetupState.Ready => "Advanced driver connected",
            AdvancedDriverSetupState.DriverInstalled => "AirPods controls getting ready",
            AdvancedDriverSetupState.DriverBridgeStarting => "AirPods controls getting ready",
            AdvancedDriverSetupState.DriverBridgeRunning => "AirPods controls getting ready",
            AdvancedDriverSetupState.DriverLoaded => "AirPods controls getting ready",
            AdvancedDriverSetupState.AapWarmingUp => "AirPods controls getting ready",
            AdvancedDriverSetupState.NoKernelOnly => "Fallback mode",
            AdvancedDriverSetupState.FallbackActive => "Fallback mode",
            AdvancedDriverSetupState.DriverPackageMissing => "Driver setup required",
            AdvancedDriverSetupState.TestModeOff => "Driver setup required",
            AdvancedDriverSetupState.TestModeUnknown => "Driver setup required",
            AdvancedDriverSetupState.DriverUnsigned => "Driver setup required",
            AdvancedDriverSetupState.CertificateNotTrusted => "Driver setup required",
            AdvancedDriverSetupState.DriverSigned => "Driver setup required",
            AdvancedDriverSetupState.DriverNotInstalled => "Driver setup required",
            AdvancedDriverSetupState.RestartRequired => "Driver setup required",
            AdvancedDriverSetupState.DriverBridgeMissing => "Driver setup required",
            AdvancedDriverSetupState.DriverBridgeStopped => "Driver setup required",
            _ => snapshot.ReadinessPassed ? "Advanced driver connected" : "Fallback mode"
        };
    }

    /// <summary>
    /// TestModeOff gets the restart wording when Test Mode waits for a restart, matching the
    /// RequiresRestart branch of ResolveState. Failed and unlisted states such as AapReady,
    /// DriverLoaded and DriverBridgeRunning use the readiness recommendation. When that is missing,
    /// Failed falls back to "Driver unavailable" and the unlisted states to an empty string.
    /// </summary>
    private static string BuildBlockerMessage(
        AdvancedDriverSetupState state,
        WindowsTestModeStatus testMode,
        BridgeAapReadinessResult readiness)
    {
        switch (state)
        {
            case AdvancedDriverSetupState.NoKernelOnly:
                return "NoKernel mode (advanced driver disabled).";
            case AdvancedDriverSetupState.DriverPackageMissing:
                return "Advanced driver package is not installed.";
            case AdvancedDriverSetupState.TestModeOff:
                return testMode.RequiresRestart
                    ? "Test Mode enabled. Restart Windows to continue."
                    : "Noise Control needs Windows Test Mode, which is off.";
            case AdvancedDriverSetupState.TestModeUnknown:
                return "Could not determine Windows Test Mode status.";
            case AdvancedDriverSetupState.DriverUnsigned:
                return "Driver catalog is not signed.";
            case AdvancedDriverSetupState.CertificateNotTrusted:
                return "Trust the test certificate before installing the driver.";
            case AdvancedDriverSetupState.DriverSigned:
                return "Driver catalog is signed. Install the test driver to continue.";
            case AdvancedDriverSetupState.DriverNotInstalled:
                return "Advanced driver is not installed.";
            case AdvancedDriverSetupState.RestartRequired:
                return "Windows still holds the previous AirPods driver in memory. Restart Windows before reconnecting or reinstalling.";
            case AdvancedDriverSetupState.DriverInstalled:
                return "Driver installed.";
            case AdvancedDriverSetupState.DriverBridgeMissing:
                return "DriverBridge package is incomplete.";
            case AdvancedDriverSetupState.DriverBridgeStopped:
                return "DriverBridge is not running.";
            case AdvancedDriverSetupState.AirPodsOutputRequired:
                return "Use AirPods as Windows output to enable advanced driver features.";
            case AdvancedDriverSetupState.AapWarmingUp:
                return "Getting AirPods controls ready...";
            case AdvancedDriverSetupState.Ready:
                return "Ready";
            case AdvancedDriverSetupState.FallbackActive:
                return "NoKernel fallback active";
            case AdvancedDriverSetupState.Failed:
                return readiness?.RecommendedAction ?? "Driver unavailable";
            default:
                return readiness?.RecommendedAction ?? "";
        }
    }
}
