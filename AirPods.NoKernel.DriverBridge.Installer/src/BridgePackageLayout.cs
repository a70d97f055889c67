using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AirPods.NoKernel.DriverBridge.Installer;

public sealed record BridgePackageLayout(
    string Root,
    string BridgeExecutable,
    string DriverDirectory,
    string DriverInf,
    string DriverSys,
    string DriverCatalog,
    string DriverCertificate)
{
    public const string SoundDirectoryName = "sound-enhancements";

    public static string DefaultRoot
    {
        get
        {
            // A single self-contained installer file carries its package inside itself;
            // materialize that payload instead of reading siblings it never shipped.
            if (EmbeddedBridgePayload.HasPayload)
                return EmbeddedBridgePayload.TryMaterialize()
                    ?? Path.Combine(EmbeddedBridgePayload.ExtractionParent(false), "unavailable");

            var processPath = Environment.ProcessPath;
            if (!string.IsNullOrWhiteSpace(processPath))
            {
                var directory = Path.GetDirectoryName(Path.GetFullPath(processPath));
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    // Prefer the on-disk package beside the installer; fall back to an
                    // embedded payload when that layout is missing files.
                    return ResolveRoot(directory).MissingFiles().Count == 0
                        ? directory
                        : EmbeddedBridgePayload.TryMaterialize() ?? directory;
                }
            }

            // Reached only when the process path or its directory is blank.
            var baseDirectory = Path.GetFullPath(AppContext.BaseDirectory);
            return ResolveRoot(baseDirectory).MissingFiles().Count == 0
                ? baseDirectory
                : EmbeddedBridgePayload.TryMaterialize() ?? baseDirectory;
        }
    }

    /// <summary>
    /// Only marks the driver excluded when one is actually staged, so a package without a driver
    /// folder keeps its layout unchanged.
    /// </summary>
    public BridgePackageLayout For(InstallerCommandLineOptions options) =>
        options.WithoutNoiseControl && OffersNoiseControl
            ? this with { NoiseControlExcluded = true }
            : this;

    /// <summary>
    /// Blank or whitespace root means use DefaultRoot, which may extract the embedded payload.
    /// </summary>
    public static BridgePackageLayout Resolve(string root) => ResolveRoot(Path.GetFullPath(
        string.IsNullOrWhiteSpace(root) ? DefaultRoot : root));

    internal static BridgePackageLayout ResolveRoot(string root)
    {
        var full = Path.GetFullPath(root);
        var driver = Path.Combine(full, "driver");
        return new BridgePackageLayout(
            full,
            Path.Combine(full, "AirPods.NoKernel.DriverBridge.exe"),
            driver,
            Path.Combine(driver, "AirPodsAapBridge.inf"),
            Path.Combine(driver, "AirPodsAapBridge.sys"),
            Path.Combine(driver, "AirPodsAapBridge.cat"),
            Path.Combine(driver, "AirPodsAapBridgeTestCertificate.cer"));
    }

    public bool HasDriver
    {
        // Driver presence is judged only by the driver folder existing; its files are checked
        // later by MissingFiles.
        get { return !NoiseControlExcluded && OffersNoiseControl; }
    }

    /// <summary>
    /// Sound enhancements are the APO + Sound Center bundle staged beside the Bridge files.
    /// </summary>
    public string SoundRoot => Path.Combine(Root, SoundDirectoryName);
    public bool OffersNoiseControl => Directory.Exists(DriverDirectory);

    /// <summary>
    /// True when the user deliberately excluded the Noise Control driver, so a driver
    /// package still staged beside the Bridge is never installed.
    /// </summary>
    public bool NoiseControlExcluded { get; init; }

    /// <summary>
    /// Human-readable reason the driver component was left out; empty when not excluded.
    /// </summary>
    public string NoiseControlSkipped { get; init; } = "";

    /// <summary>
    /// A copy of this layout that treats the Noise Control driver as absent, keeping a
    /// human-readable note of why for the install report.
    /// </summary>
    public BridgePackageLayout SkippingNoiseControl(string reason) =>
        this with { NoiseControlExcluded = true, NoiseControlSkipped = reason };

    public bool HasSound => Directory.Exists(SoundRoot);
    /// <summary>
    /// True for a package with sound enhancements and no driver, whether the driver folder is
    /// absent or excluded.
    /// </summary>
    public bool IsSoundOnly => HasSound && !HasDriver;
    public string[] Components =>
    [
        .. (HasSound ? new[] { "sound" } : Array.Empty<string>()),
        .. (HasDriver ? new[] { "noiseControl" } : Array.Empty<string>()),
    ];

    public IReadOnlyList<string> MissingFiles()
    {
        var required = new List<string>
        {
            BridgeExecutable,
            Path.Combine(Root, "AirPods.NoKernel.DriverBridge.dll"),
            Path.Combine(Root, "AirPods.NoKernel.DriverBridge.deps.json"),
            Path.Combine(Root, "AirPods.NoKernel.DriverBridge.runtimeconfig.json"),
            Path.Combine(Root, "AirPods.NoKernel.Core.dll"),
            Path.Combine(Root, "AirPods.NoKernel.Audio.dll"),
        };
        // Driver files are required when the driver is in play, and also when no sound package
        // exists, so a package with neither component still reports the driver files as missing.
        // An excluded driver with sound present skips them.
        if (HasDriver || !HasSound)
        {
            required.AddRange(new[] { DriverInf, DriverSys, DriverCatalog, DriverCertificate });
        }

        if (HasSound)
        {
            required.AddRange(new[]
            {
                Path.Combine(SoundRoot, "sound-package.json"),
                Path.Combine(SoundRoot, "component", "EvnoTix.AudioEffects.Apo.dll"),
                Path.Combine(SoundRoot, "setup", "EvnoTix.Sound.Setup.exe"),
            });
        }

        // Returns only the paths that are absent; an empty list means the layout is complete.
        return required.Where(path => !File.Exists(path)).ToArray();
    }
}
