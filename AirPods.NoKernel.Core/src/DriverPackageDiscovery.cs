/*
 * Finds a driver bridge package folder in three stages: the path from settings, then the root
 * named by the ProgramData install.json, then a scan of candidate roots. The scan keeps the
 * candidate whose driver .sys file was written most recently. Every root goes through
 * TryCreatePackageInfo, which accepts a folder only if it holds the bridge executable and records
 * which driver files exist. Setting the isolation variable to "1" skips the install.json stage and
 * limits the scan to the settings path and one environment variable. Setting the dev-mode variable
 * adds build-output folders found relative to the app's base directory.
 */
using System.Text.Json;

namespace AirPods.NoKernel.Core;

/// <summary>
/// Deterministic bridge package discovery order for advanced controls.
/// </summary>
public static class DriverPackageDiscovery
{
    public const string InstallJsonRelative = "AirPodsControlCenter/DriverBridge/install.json";
    public const string RegistryKeyPath = "SOFTWARE\\AirPodsControlCenter\\DriverBridge";
    public const string IsolateDiscoveryEnv = "AIRPODS_NOKERNEL_ISOLATE_PACKAGE_DISCOVERY";
    public const string DevModeEnv = "AIRPODS_NOKERNEL_DEV_MODE";

    public static string ProgramDataInstallJsonPath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "AirPodsControlCenter",
            "DriverBridge",
            "install.json");

    public static string UserRuntimePackageRoot =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "AirPodsControlCenter",
            "NoKernel",
            "DriverBridge",
            "RuntimePackage");

    /// <summary>
    /// Discovers a usable bridge package. Stale install_json / registry entries are skipped
    /// when required files are missing.
    /// </summary>
    public static DriverPackageInfo? Discover(NoKernelSettings settings)
    {
        // A settings path that fails validation is not an error; discovery falls through to the
        // later stages.
        if (!string.IsNullOrWhiteSpace(settings.AdvancedDriverPackagePath))
        {
            var candidate = TryCreatePackageInfo(settings.AdvancedDriverPackagePath.Trim(), "settings_path");
            if (candidate != null)
            {
                return candidate;
            }
        }

        // In isolated mode this stage is skipped, so only the settings path or the package
        // environment variable can supply a root.
        if (!IsDiscoveryIsolated)
        {
            var installed = TryDiscoverInstalledPackage(ProgramDataInstallJsonPath);
            if (installed != null)
            {
                return installed;
            }
        }

        // Candidates with no .sys file are ranked at DateTime.MinValue, so any package with a
        // driver file outranks one without it.
        DriverPackageInfo? best = null;
        var bestTicks = DateTime.MinValue;
        foreach (var (root, source) in EnumerateCandidates(settings))
        {
            var pkg = TryCreatePackageInfo(root, source);
            if (pkg == null)
            {
                continue;
            }

            var sys = Path.Combine(pkg.PackageRoot, "driver", "AirPodsAapBridge.sys");
            var ticks = File.Exists(sys) ? File.GetLastWriteTimeUtc(sys) : DateTime.MinValue;
            // Because the test is >=, a tie goes to the later candidate. For example, if no
            // candidate has a .sys file, every one ties at MinValue, and the last valid one wins:
            // the user runtime cache beats the settings path, and dev folders beat both.
            if (ticks >= bestTicks)
            {
                best = pkg;
                bestTicks = ticks;
            }
        }

        // Null only when no candidate validated in any stage.
        return best;
    }

    /// <summary>
    /// Validates one root + source label as a readable NoKernel package.
    /// </summary>
    private static DriverPackageInfo? TryCreatePackageInfo(string root, string source)
    {
        // A blank or missing directory yields null, so callers can pass an empty string to mean
        // "no root".
        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
        {
            return null;
        }

        // A relative root is resolved against the current working directory, and the returned
        // PackageRoot is always this absolute form.
        var fullRoot = Path.GetFullPath(root);
        if (!File.Exists(Path.Combine(fullRoot, "AirPods.NoKernel.DriverBridge.exe")))
        {
            return null;
        }

        var inf = Path.Combine(fullRoot, "driver", "AirPodsAapBridge.inf");
        var sys = Path.Combine(fullRoot, "driver", "AirPodsAapBridge.sys");
        var cat = Path.Combine(fullRoot, "driver", "AirPodsAapBridge.cat");
        var cert = Path.Combine(fullRoot, "driver", "AirPodsAapBridgeTestCertificate.cer");

        // HasBridgeExe is always true here because of the check above. InstallJsonPath reports the
        // ProgramData file whenever it exists, whichever source found this root.
        return new DriverPackageInfo(
            fullRoot,
            source,
            HasBridgeExe: true,
            HasDriverSys: File.Exists(sys),
            HasCatalog: File.Exists(cat),
            InstallJsonPath: File.Exists(ProgramDataInstallJsonPath) ? ProgramDataInstallJsonPath : null,
            InfExists: File.Exists(inf),
            TestCertificatePresent: File.Exists(cert));
    }

    /// <summary>
    /// Discovery from the ProgramData install.json only.
    /// </summary>
    internal static DriverPackageInfo? TryDiscoverInstalledPackage(string installJsonPath)
    {
        if (!File.Exists(installJsonPath))
        {
            return null;
        }

        // A root that is unreadable, incompatible or absent becomes "", which TryCreatePackageInfo
        // rejects as blank.
        var root = TryReadPackageRoot(installJsonPath);
        return TryCreatePackageInfo(root ?? "", "programdata_install_json");
    }

    public static string? ResolvePackageRoot(NoKernelSettings settings) =>
        Discover(settings)?.PackageRoot;

    /// <summary>
    /// Only the exact value "1" enables dev mode; values such as "true" do not.
    /// </summary>
    public static bool IsDevMode() =>
        string.Equals(
            Environment.GetEnvironmentVariable(DevModeEnv),
            "1",
            StringComparison.OrdinalIgnoreCase);

    private static bool IsDiscoveryIsolated =>
        string.Equals(
            Environment.GetEnvironmentVariable(IsolateDiscoveryEnv),
            "1",
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The sequence is lazy, so the install.json read, the reg.exe query and the dev paths run only
    /// when the scan reaches them. The yield order decides ties in Discover.
    /// </summary>
    private static IEnumerable<(string Root, string Source)> EnumerateCandidates(NoKernelSettings settings)
    {
        if (IsDiscoveryIsolated)
        {
            if (!string.IsNullOrWhiteSpace(settings.AdvancedDriverPackagePath))
            {
                yield return (settings.AdvancedDriverPackagePath.Trim(), "settings_path");
            }

            // This variable is read only in isolated mode and is not trimmed, unlike the settings
            // path.
            var isolatedEnv = Environment.GetEnvironmentVariable("AIRPODS_NOKERNEL_DRIVER_BRIDGE_PACKAGE");
            if (!string.IsNullOrWhiteSpace(isolatedEnv))
            {
                yield return (isolatedEnv, "environment");
            }

            yield break;
        }

        if (File.Exists(ProgramDataInstallJsonPath))
        {
            var installRoot = TryReadPackageRoot(ProgramDataInstallJsonPath);
            if (!string.IsNullOrWhiteSpace(installRoot))
            {
                yield return (installRoot, "programdata_install_json");
            }
        }

        var registryRoot = TryReadRegistryPackageRoot();
        if (!string.IsNullOrWhiteSpace(registryRoot))
        {
            yield return (registryRoot, "hklm_registry");
        }

        if (!string.IsNullOrWhiteSpace(settings.AdvancedDriverPackagePath))
        {
            yield return (settings.AdvancedDriverPackagePath.Trim(), "settings_path");
        }

        // Always yielded outside isolated mode, even if the folder does not exist; validation in
        // Discover drops it.
        yield return (UserRuntimePackageRoot, "user_runtime_cache");

        // Dev-only: enabled with AIRPODS_NOKERNEL_DEV_MODE=1.
        if (IsDevMode())
        {
            // Each build channel is tried at both five and six parent levels above the base
            // directory, giving four candidate folders.
            var baseDir = AppContext.BaseDirectory;
            yield return (
                Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "..", "..", "out", "release", "AirPods.DriverBridge")),
                "dev_release");
            yield return (
                Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "..", "..", "..", "out", "release", "AirPods.DriverBridge")),
                "dev_release_alt");
            yield return (
                Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "..", "..", "out", "beta", "AirPods.DriverBridge")),
                "dev_beta");
            yield return (
                Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "..", "..", "..", "out", "beta", "AirPods.DriverBridge")),
                "dev_beta_alt");
        }
    }

    /// <summary>
    /// If a schemaVersion property is present, the versioned manifest reader is used and an
    /// incompatible manifest yields null. Otherwise a top-level packageRoot string is used. Read or
    /// parse failures return null, so the caller moves on to the next source.
    /// </summary>
    internal static string? TryReadPackageRoot(string installJsonPath)
    {
        try
        {
            using var stream = File.OpenRead(installJsonPath);
            using var doc = JsonDocument.Parse(stream);
            if (doc.RootElement.TryGetProperty("schemaVersion", out _))
            {
                var versioned = BridgeInstallManifestSerializer.Read(installJsonPath);
                return versioned.IsCompatible ? versioned.Manifest?.PackageRoot : null;
            }

            if (doc.RootElement.TryGetProperty("packageRoot", out var prop))
            {
                return prop.GetString();
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // ignore: stale or unreadable install.json — try next source
        }

        return null;
    }

    private static string? TryReadRegistryPackageRoot()
    {
#pragma warning disable CA1416 // reg.exe fallback
        // Off Windows there is no registry, so this source is silently absent.
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            var runner = new ShellProcessCommandRunner();
            // The query blocks for up to five seconds because Discover is synchronous.
            var result = runner.RunAsync(
                "reg.exe",
                $"query \"HKLM\\{RegistryKeyPath}\" /v PackageRoot",
                TimeSpan.FromSeconds(5)).GetAwaiter().GetResult();
            // Standard output and standard error are searched together. For example, the line
            // "PackageRoot    REG_SZ    D:\Pkg" captures "D:\Pkg". Because .+ stops at a newline,
            // the Trim removes only the trailing carriage return and spaces.
            var match = System.Text.RegularExpressions.Regex.Match(
                result.StandardOutput + "\n" + result.StandardError,
                @"PackageRoot\s+REG_\w+\s+(.+)",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            return match.Success ? match.Groups[1].Value.Trim() : null;
        }
        catch (Exception ex) when (
            ex is UnauthorizedAccessException or
                TimeoutException or
                InvalidOperationException or
                System.ComponentModel.Win32Exception)
        {
            return null;
        }
#pragma warning restore CA1416
    }
}
