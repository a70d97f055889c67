/*
 * Classifies the installed EvnoTix Sound Enhancements for one output as NotInstalled, Broken,
 * UpdateRequired or Ready. InspectAsync reads the COM server path registered for the APO CLSID and
 * requires the expected file name under Program Files\EvnoTix\Audio, with no reparse points on the
 * way. It then hashes the file with SHA-256 and compares the digest with the payload's digest. It
 * also checks that the endpoint carries the CLSID, has its FxProperties contexts in the registry,
 * and is on the Protected Audio opt-in list. Checks run in a fixed order, and the first failure
 * decides the result.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32;
using AirPods.NoKernel.Core;

namespace AirPods.NoKernel.Audio;

public sealed class WindowsAudioEffectsInstalledStateInspector : IAudioEffectsInstalledStateInspector
{
    private const string ApoFileName = "EvnoTix.AudioEffects.Apo.dll", ApoClsid = BridgeAudioEffectsManifest.EndpointEffectClsid;
    private readonly Func<string> _registeredServerPath;
    private readonly Func<ProtectedAudioDgCompatibilitySnapshot> _protectedAudio;

    public WindowsAudioEffectsInstalledStateInspector(IProcessCommandRunner? runner = null, Func<string>? registeredServerPath = null, Func<ProtectedAudioDgCompatibilitySnapshot>? protectedAudio = null)
    {
        _registeredServerPath = registeredServerPath ?? ReadRegisteredServerPath;
        // Off Windows the fallback snapshot has both flags false and no endpoints, so the
        // Protected Audio check can never pass there.
        _protectedAudio = protectedAudio ?? (() => OperatingSystem.IsWindows() ? new WindowsProtectedAudioDgCompatibility().Inspect() : new ProtectedAudioDgCompatibilitySnapshot(false, false, Array.Empty<string>()));
    }

    public async Task<AudioEffectsInstalledStateInspection> InspectAsync(
        AudioEffectsEndpointAssociation association,
        VerifiedSoundEnhancementsPayload payload,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var registeredPath = NormalizePath(_registeredServerPath());
        // An empty path means no readable registration, or a path NormalizePath rejected. It is
        // Broken if the endpoint still references the CLSID, otherwise NotInstalled.
        if (registeredPath.Length == 0)
        {
            return association.Carries(ApoClsid)
                ? Broken("Windows references EvnoTix Sound Enhancements, but COM registration is missing.")
                : NotInstalled();
        }
        // Any failure among the name, location, existence and reparse checks gives Broken, not
        // UpdateRequired.
        if (!Path.GetFileName(registeredPath).Equals(ApoFileName, StringComparison.OrdinalIgnoreCase) ||
            !IsProtectedInstallPath(registeredPath) ||
            !File.Exists(registeredPath) ||
            HasReparsePoint(registeredPath))
        {
            return Broken("Installed Sound Enhancements are missing or outside the protected EvnoTix path.");
        }

        string installedHash;
        try
        {
            await using var stream = File.OpenRead(registeredPath);
            installedHash = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Broken("Installed Sound Enhancements could not be read safely.");
        }
        // A digest mismatch means a different build of the APO file, so the result is
        // UpdateRequired rather than Broken.
        if (!FixedTimeHashEquals(installedHash, payload.ApoSha256))
        {
            return new(AudioEffectsInstallState.UpdateRequired, "Sound Enhancements require an update before EQ can be enabled.");
        }
        if (!association.Carries(ApoClsid))
        {
            return new(AudioEffectsInstallState.UpdateRequired, "Sound Enhancements are installed but not attached to this output. Repair setup to continue.");
        }
        if (!HasPropertyStoreContext(association.EndpointId))
        {
            return new(AudioEffectsInstallState.UpdateRequired, "Sound Enhancements settings storage is missing. Repair setup to continue.");
        }
        var protectedAudio = _protectedAudio();
        // All three must hold: opt-in enabled, owned by EvnoTix, and this endpoint id listed,
        // compared without regard to case.
        if (!protectedAudio.Enabled || !protectedAudio.OwnedByEvnoTix ||
            !protectedAudio.AttachedEndpointIds.Contains(association.EndpointId, StringComparer.OrdinalIgnoreCase))
        {
            return new(AudioEffectsInstallState.UpdateRequired, "Protected Audio opt-in is missing for this output. Repair setup to continue.");
        }
        return new(AudioEffectsInstallState.Ready, "Sound Enhancements are ready for this output.");
    }

    /// <summary>
    /// Applies InspectAsync's ordering to plain flags: no registration, then path, file or
    /// signature failures, then hash or attachment mismatches. The later InspectAsync checks are
    /// folded into a single "require repair" message.
    /// </summary>
    internal static AudioEffectsInstalledStateInspection EvaluateForTest(
        AudioEffectsEndpointAssociation association,
        bool registrationPresent,
        bool protectedPath,
        bool filePresent,
        bool signatureMatches,
        bool hashMatches)
    {
        if (!registrationPresent)
        {
            return association.Carries(ApoClsid)
                ? Broken("Windows references EvnoTix Sound Enhancements, but COM registration is missing.")
                : NotInstalled();
        }
        if (!protectedPath || !filePresent || !signatureMatches)
        {
            return Broken("The installed Sound component failed verification.");
        }
        if (!hashMatches || !association.Carries(ApoClsid))
        {
            return new(AudioEffectsInstallState.UpdateRequired, "Sound Enhancements require repair.");
        }
        return new(AudioEffectsInstallState.Ready, "Sound Enhancements are ready for this output.");
    }

    private static bool HasPropertyStoreContext(string endpointId)
    {
        // Only ids of the form "{0.0.0.00000000}.{guid}" are accepted; the GUID after the prefix
        // names the Render registry key.
        if (!OperatingSystem.IsWindows() ||
            !endpointId.StartsWith("{0.0.0.00000000}.", StringComparison.OrdinalIgnoreCase) ||
            !Guid.TryParse(endpointId["{0.0.0.00000000}.".Length..], out var endpointGuid))
        {
            return false;
        }
        const string fmtid = "{13C7B738-A50A-40BE-8D22-02F1598C957A}";
        try
        {
            using var endpoint = Registry.LocalMachine.OpenSubKey(
                $@"SOFTWARE\Microsoft\Windows\CurrentVersion\MMDevices\Audio\Render\{endpointGuid:B}\FxProperties\{fmtid}");
            if (endpoint is null)
            {
                return false;
            }
            // All three contexts, Default, User and Volatile, must exist; the first missing one
            // returns false.
            foreach (var contextName in new[] { "Default", "User", "Volatile" })
            {
                using var context = endpoint.OpenSubKey(contextName);
                if (context is null)
                {
                    return false;
                }
            }
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return false;
        }
    }

    private static string ReadRegisteredServerPath()
    {
        if (!OperatingSystem.IsWindows()) return "";
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(
                $@"SOFTWARE\Classes\CLSID\{ApoClsid}\InProcServer32", false);
            // DoNotExpandEnvironmentNames keeps %VAR% text as stored, and NormalizePath expands it
            // later. A missing key, or a default value that is not a string, gives "".
            return key?.GetValue(null, string.Empty, RegistryValueOptions.DoNotExpandEnvironmentNames) as string ?? "";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return "";
        }
    }

    private static string NormalizePath(string value)
    {
        try
        {
            // Surrounding whitespace and double quotes are stripped before expansion, so a stored
            // "\"%ProgramFiles%\\EvnoTix\\Audio\\x.dll\"" resolves to a full path; a path
            // GetFullPath rejects becomes "".
            var expanded = Environment.ExpandEnvironmentVariables(value.Trim().Trim('"'));
            return expanded.Length == 0 ? "" : Path.GetFullPath(expanded);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return "";
        }
    }

    private static bool IsProtectedInstallPath(string path)
    {
        var root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "EvnoTix",
            "Audio");
        if (string.IsNullOrWhiteSpace(root))
        {
            return false;
        }
        // The trailing separator stops look-alike folders from matching. For example,
        // ...\EvnoTix\AudioX\a.dll fails because it does not start with ...\EvnoTix\Audio\.
        return Path.GetFullPath(path).StartsWith(
            Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase);
    }

    private static bool HasReparsePoint(string path)
    {
        try
        {
            var file = new FileInfo(path);
            if (file.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                return true;
            }
            var programFilesRoot = Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles))
                .TrimEnd(Path.DirectorySeparatorChar);
            // Walks from the file's folder up through its parents, checking each for a reparse
            // point, and stops once a parent no longer starts with the Program Files path.
            for (var directory = file.Directory; directory is not null &&
                 directory.FullName.StartsWith(programFilesRoot, StringComparison.OrdinalIgnoreCase);
                 directory = directory.Parent)
            {
                if (directory.Attributes.HasFlag(FileAttributes.ReparsePoint))
                {
                    return true;
                }
            }
            return false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // A failure reading attributes counts as a reparse point, so InspectAsync reports
            // Broken.
            return true;
        }
    }

    private static bool FixedTimeHashEquals(string left, string right)
    {
        // Upper-casing makes hex case irrelevant, so "ab12" matches the "AB12" form that
        // Convert.ToHexString produces. FixedTimeEquals then compares the ASCII bytes in time that
        // does not depend on where they differ.
        var normalizedLeft = left.ToUpperInvariant();
        var normalizedRight = right.ToUpperInvariant();
        return normalizedLeft.Length == normalizedRight.Length &&
               CryptographicOperations.FixedTimeEquals(
                   System.Text.Encoding.ASCII.GetBytes(normalizedLeft),
                   System.Text.Encoding.ASCII.GetBytes(normalizedRight));
    }

    private static AudioEffectsInstalledStateInspection NotInstalled() =>
        new(AudioEffectsInstallState.NotInstalled, "Sound Enhancements need one-time Windows setup for this output.");

    private static AudioEffectsInstalledStateInspection Broken(string message) =>
        new(AudioEffectsInstallState.Broken, message);
}
