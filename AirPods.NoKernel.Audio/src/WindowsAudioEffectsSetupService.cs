/*
 * Decides and drives setup of an audio effects component for one Windows output endpoint.
 * WindowsAudioEffectsSetupService first checks that the endpoint is still present. It then asks
 * SoundEnhancementsPayloadInspector to verify the shipped files against a JSON manifest of SHA-256
 * hashes, and only with a verified payload does it ask the installed-state inspector for the real
 * state. Install, repair and removal go to an elevator, after which the service re-inspects or
 * tries to activate the attached graph, with one semaphore serialising these changing calls.
 * ReadyAudioEffectsSetupService answers every call with a fixed ready or removed result and
 * touches nothing.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AirPods.NoKernel.Core;
using Microsoft.Win32;

namespace AirPods.NoKernel.Audio;

public sealed class WindowsAudioEffectsSetupService : IAudioEffectsSetupService
{
    private readonly IAudioEffectsEndpointInspector _endpoints;
    private readonly SoundEnhancementsPayloadInspector _payload;
    private readonly IAudioEffectsInstalledStateInspector _installed;
    private readonly IAudioEffectsSetupElevator _elevator;
    private readonly IProtectedAudioDgCompatibility _protectedAudio;
    private readonly IAudioEffectsGraphActivation _activation;
    /// <summary>
    /// Single-slot semaphore held by EnsureInstalledAsync, ResumePendingActivationAsync and
    /// RemoveAsync, so only one elevation or activation runs at a time. InspectAsync takes no lock,
    /// which lets the gated methods call it while holding the gate.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Every dependency is optional and falls back to a Windows implementation, except activation.
    /// Positional callers must note that elevator comes before installed in this list.
    /// </summary>
    public WindowsAudioEffectsSetupService(
        IAudioEffectsEndpointInspector? endpoints = null,
        SoundEnhancementsPayloadInspector? payload = null,
        IAudioEffectsSetupElevator? elevator = null,
        IAudioEffectsInstalledStateInspector? installed = null,
        IProtectedAudioDgCompatibility? protectedAudio = null,
        IAudioEffectsGraphActivation? activation = null)
    {
        _endpoints = endpoints ?? new WindowsAudioEffectsEndpointInspector();
        // There is no default here. A null activation means ActivateAttachedAsync never activates
        // and always reports RestartRequired.
        _activation = activation;
        _payload = payload
            ?? new SoundEnhancementsPayloadInspector(null, null);
        _elevator = elevator
            ?? new WindowsAudioEffectsSetupElevator(null);
        _installed = installed ?? new WindowsAudioEffectsInstalledStateInspector(null, null, null);
        _protectedAudio = protectedAudio ?? new WindowsProtectedAudioDgCompatibility();
    }

    public async Task<AudioEffectsSetupInspection> InspectAsync(string endpointId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Blank or whitespace ids return before any endpoint lookup, with an empty endpoint id in
        // the result.
        if (string.IsNullOrWhiteSpace(endpointId))
        {
            return new AudioEffectsSetupInspection(
                AudioEffectsInstallState.Broken,
                "",
                "Select an active Windows audio output first.");
        }
        var association = _endpoints.InspectAssociation(endpointId);
        // The association must be available and name the same endpoint, compared
        // case-insensitively. A mismatch is treated like a vanished output.
        if (!association.Available
            || !association.EndpointId.Equals(endpointId, StringComparison.OrdinalIgnoreCase))
        {
            return new AudioEffectsSetupInspection(
                AudioEffectsInstallState.Broken,
                endpointId,
                "This Windows audio output is no longer available.");
        }
        // Off Windows the protected-audio check is skipped, using a snapshot built from two false
        // values and an empty list.
        var protectedAudio = OperatingSystem.IsWindows()
            ? _protectedAudio.Inspect()
            : new ProtectedAudioDgCompatibilitySnapshot(false, false, []);
        var payload = await _payload.InspectAsync(cancellationToken).ConfigureAwait(false);
        // Only a verified, not-yet-installed payload continues. If the endpoint already carries
        // the bridge effect CLSID, the result is forced to Broken, because Windows points at a
        // component whose files cannot be verified; otherwise the payload's own state and message
        // pass through with no version.
        if (payload.State != AudioEffectsInstallState.NotInstalled || payload.VerifiedPayload is null)
        {
            return Inspection(
                association.Carries(BridgeAudioEffectsManifest.EndpointEffectClsid) ? AudioEffectsInstallState.Broken : payload.State,
                association.Carries(BridgeAudioEffectsManifest.EndpointEffectClsid)
                    ? "Windows references EvnoTix Sound Enhancements, but the signed app payload cannot verify that installation."
                    : payload.Message,
                "");
        }
        // The installed-state check compares the endpoint association against the verified
        // payload, so it never runs on unverified files.
        var installed = await _installed.InspectAsync(
            association,
            payload.VerifiedPayload,
            cancellationToken).ConfigureAwait(false);
        return Inspection(installed.State, installed.Message, payload.VerifiedPayload.ComponentVersion);

        // Every inspection built here requires the protected-audio opt-in and reports ownership
        // when either the snapshot says so or the endpoint carries the effect CLSID. RemoveAsync
        // relies on this combined flag. The early returns above do not use this helper.
        AudioEffectsSetupInspection Inspection(
            AudioEffectsInstallState state,
            string message,
            string version = "") => new(
                state,
                endpointId,
                message)
            {
                RequiresProtectedAudioOptIn = true,
                InstalledComponentVersion = version,
                ProtectedAudioOwnedByEvnoTix = protectedAudio.OwnedByEvnoTix
                    || association.Carries(BridgeAudioEffectsManifest.EndpointEffectClsid),
                AttachedEndpointIds = protectedAudio.AttachedEndpointIds,
            };
    }

    public async Task<AudioEffectsSetupResult> EnsureInstalledAsync(string endpointId, CancellationToken cancellationToken = default)
    {
        // A cancelled wait throws before the semaphore is taken, so the finally block that
        // releases it is never entered.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var inspection = await InspectAsync(endpointId, cancellationToken).ConfigureAwait(false);
            if (inspection.State == AudioEffectsInstallState.Ready)
            {
                return new AudioEffectsSetupResult(
                    AudioEffectsSetupOutcome.AlreadyReady,
                    inspection.State,
                    endpointId,
                    inspection.Message);
            }
            // States the inspection marks as not installable end here with their own message, and
            // no elevation is attempted.
            if (!inspection.CanInstall)
            {
                return new AudioEffectsSetupResult(
                    AudioEffectsSetupOutcome.Failed,
                    inspection.State,
                    endpointId,
                    inspection.Message);
            }
            // Only NotInstalled maps to Install; every other installable state is run as a repair.
            var action = inspection.State == AudioEffectsInstallState.NotInstalled
                ? AudioEffectsSetupAction.Install
                : AudioEffectsSetupAction.Repair;
            var outcome = await _elevator.ExecuteAsync(action, endpointId, cancellationToken).ConfigureAwait(false);
            // A declined elevation keeps the pre-setup state so the caller can offer Retry.
            if (outcome == AudioEffectsSetupOutcome.Declined)
            {
                return new AudioEffectsSetupResult(
                    outcome,
                    inspection.State,
                    endpointId,
                    "Sound Enhancements setup was cancelled. Select Retry when ready.");
            }
            // When the elevator reports a needed restart or a pending graph, the service tries
            // activation at once in AfterSetup mode instead of returning that outcome.
            if (outcome is AudioEffectsSetupOutcome.RestartRequired
                or AudioEffectsSetupOutcome.AttachedGraphPending)
            {
                return await ActivateAttachedAsync(
                    action,
                    endpointId,
                    AudioEffectsActivationMode.AfterSetup,
                    cancellationToken).ConfigureAwait(false);
            }
            if (outcome is AudioEffectsSetupOutcome.Installed or AudioEffectsSetupOutcome.Repaired)
            {
                // The elevator's success only counts if a fresh inspection now reports Ready;
                // otherwise the call reports Failed with Broken.
                inspection = await InspectAsync(endpointId, cancellationToken).ConfigureAwait(false);
                return inspection.State == AudioEffectsInstallState.Ready
                    ? new AudioEffectsSetupResult(outcome, inspection.State, endpointId, inspection.Message)
                    : new AudioEffectsSetupResult(
                        AudioEffectsSetupOutcome.Failed,
                        AudioEffectsInstallState.Broken,
                        endpointId,
                        "Windows did not activate Sound Enhancements. The equalizer remains off.");
            }
            // Any other elevator outcome is a failure, preferring the elevator's own message when
            // it has one.
            return new AudioEffectsSetupResult(
                AudioEffectsSetupOutcome.Failed,
                AudioEffectsInstallState.Broken,
                endpointId,
                _elevator.FailureMessage ?? "Sound Enhancements setup failed. Select Retry to try again.");
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Identical to EnsureInstalledAsync: install versus repair is chosen from the inspected state,
    /// not from which method was called.
    /// </summary>
    public Task<AudioEffectsSetupResult> RepairAsync(string endpointId, CancellationToken cancellationToken = default) =>
        EnsureInstalledAsync(endpointId, cancellationToken);

    /// <summary>
    /// Finishes a setup left pending earlier. It always assumes Repair, so success reports
    /// Repaired, and activates in Passive mode under the same gate.
    /// </summary>
    public async Task<AudioEffectsSetupResult> ResumePendingActivationAsync(
        string endpointId,
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await ActivateAttachedAsync(
                AudioEffectsSetupAction.Repair,
                endpointId,
                AudioEffectsActivationMode.Passive,
                cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// If the endpoint now inspects as Ready and an activation service exists, activation is
    /// attempted. Success returns Installed or Repaired to match the action, with state Ready.
    /// Every other case, including a failed activation, returns RestartRequired. Its message says
    /// the component is in place when the state was Ready, and otherwise asks for a Windows
    /// restart.
    /// </summary>
    private async Task<AudioEffectsSetupResult> ActivateAttachedAsync(
        AudioEffectsSetupAction action,
        string endpointId,
        AudioEffectsActivationMode mode,
        CancellationToken cancellationToken)
    {
        var success = action == AudioEffectsSetupAction.Install
            ? AudioEffectsSetupOutcome.Installed
            : AudioEffectsSetupOutcome.Repaired;
        var attached = await InspectAsync(endpointId, cancellationToken).ConfigureAwait(false);
        if (attached.State == AudioEffectsInstallState.Ready && _activation is not null)
        {
            var result = await _activation
                .ActivateAsync(endpointId, mode, cancellationToken)
                .ConfigureAwait(false);
            // Recorded even when activation fails, so a caller can inspect the failure after a
            // RestartRequired result.
            LastActivation = result;
            if (result.Ok)
            {
                return new AudioEffectsSetupResult(
                    success,
                    AudioEffectsInstallState.Ready,
                    endpointId,
                    attached.Message);
            }
        }
        return new AudioEffectsSetupResult(
            AudioEffectsSetupOutcome.RestartRequired,
            AudioEffectsInstallState.RestartRequired,
            endpointId,
            attached.State == AudioEffectsInstallState.Ready
                ? "Sound Enhancements are installed. EvnoTix turns the equalizer on as soon as Windows reloads this output."
                : "Restart Windows to finish Sound Enhancements setup.");
    }

    /// <summary>
    /// Holds the result of the latest attempted activation. It is unchanged when none was attempted
    /// and holds its default until the first.
    /// </summary>
    public AudioEffectsGraphActivationResult LastActivation { get; private set; }

    public async Task<AudioEffectsSetupResult> RemoveAsync(string endpointId, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var inspection = await InspectAsync(endpointId, cancellationToken).ConfigureAwait(false);
            // The association is read again to test the effect CLSID on its own, since the
            // inspection folds it into the ownership flag.
            var association = _endpoints.InspectAssociation(endpointId);
            // Removal proceeds only if the endpoint carries the effect CLSID, or protected audio
            // is owned and lists this endpoint. Otherwise nothing is touched and Removed is
            // reported, so a repeated removal does not elevate again.
            if (!association.Carries(BridgeAudioEffectsManifest.EndpointEffectClsid)
                && !(inspection.ProtectedAudioOwnedByEvnoTix
                    && inspection.AttachedEndpointIds.Contains(endpointId, StringComparer.OrdinalIgnoreCase)))
            {
                return new AudioEffectsSetupResult(
                    AudioEffectsSetupOutcome.Removed,
                    inspection.State,
                    endpointId,
                    "EvnoTix Sound Enhancements are not attached to this output.");
            }
            var outcome = await _elevator.ExecuteAsync(AudioEffectsSetupAction.Remove, endpointId, cancellationToken).ConfigureAwait(false);
            // Removed always reports NotInstalled and Declined keeps the inspected state. Any
            // outcome other than these or RestartRequired becomes Failed with Broken.
            return outcome switch
            {
                AudioEffectsSetupOutcome.Removed => new AudioEffectsSetupResult(
                    outcome,
                    AudioEffectsInstallState.NotInstalled,
                    endpointId,
                    "Sound Enhancements were removed. Local EQ presets were kept."),
                AudioEffectsSetupOutcome.Declined => new AudioEffectsSetupResult(
                    outcome,
                    inspection.State,
                    endpointId,
                    "Removal was cancelled."),
                AudioEffectsSetupOutcome.RestartRequired => new AudioEffectsSetupResult(
                    outcome,
                    AudioEffectsInstallState.RestartRequired,
                    endpointId,
                    "Restart Windows to finish removing Sound Enhancements."),
                _ => new AudioEffectsSetupResult(
                    AudioEffectsSetupOutcome.Failed,
                    AudioEffectsInstallState.Broken,
                    endpointId,
                    "Sound Enhancements could not be removed safely."),
            };
        }
        finally
        {
            _gate.Release();
        }
    }
}

/// <summary>
/// Same interface with no side effects: every call completes synchronously with Ready, AlreadyReady
/// or Removed. Repair and resume both return the ensure result.
/// </summary>
public sealed class ReadyAudioEffectsSetupService : IAudioEffectsSetupService
{
    private ReadyAudioEffectsSetupService()
    {
    }

    /// <summary>
    /// The private constructor makes this shared instance the only one.
    /// </summary>
    public static ReadyAudioEffectsSetupService Instance { get; } = new();

    public Task<AudioEffectsSetupInspection> InspectAsync(string endpointId, CancellationToken cancellationToken = default) =>
        Task.FromResult(new AudioEffectsSetupInspection(
            AudioEffectsInstallState.Ready,
            endpointId,
            "Sound Enhancements are ready."));

    public Task<AudioEffectsSetupResult> EnsureInstalledAsync(string endpointId, CancellationToken cancellationToken = default) =>
        Task.FromResult(new AudioEffectsSetupResult(
            AudioEffectsSetupOutcome.AlreadyReady,
            AudioEffectsInstallState.Ready,
            endpointId,
            "Sound Enhancements are ready."));

    public Task<AudioEffectsSetupResult> RemoveAsync(string endpointId, CancellationToken cancellationToken = default) =>
        Task.FromResult(new AudioEffectsSetupResult(
            AudioEffectsSetupOutcome.Removed,
            AudioEffectsInstallState.NotInstalled,
            endpointId,
            "Sound Enhancements were removed."));

    public Task<AudioEffectsSetupResult> RepairAsync(string endpointId, CancellationToken cancellationToken = default) =>
        EnsureInstalledAsync(endpointId, cancellationToken);

    public Task<AudioEffectsSetupResult> ResumePendingActivationAsync(string endpointId, CancellationToken cancellationToken = default) =>
        EnsureInstalledAsync(endpointId, cancellationToken);
}

/// <summary>
/// VerifiedPayload is set only on success, paired with NotInstalled. Here that state means the
/// files are verified and ready to install.
/// </summary>
public sealed record SoundEnhancementsPayloadInspection(
    AudioEffectsInstallState State,
    string Message,
    VerifiedSoundEnhancementsPayload? VerifiedPayload = null);

/// <summary>
/// Root and ApoPath are full paths. ApoSha256 is the hash text copied from the manifest after the
/// file matched it.
/// </summary>
public sealed record VerifiedSoundEnhancementsPayload(
    string Root,
    string ApoPath,
    string ApoSha256,
    string SignerThumbprint)
{
    public string ComponentVersion { get; init; } = "";
}

/// <summary>
/// Checks a payload folder against its sound-package.json manifest before anything is installed
/// from it. InspectAsync is virtual so another inspector can replace the check.
/// </summary>
public class SoundEnhancementsPayloadInspector
{
    /// <summary>
    /// Manifest profiles must equal these values, ignoring case, or the payload is Broken.
    /// </summary>
    private const string SigningProfile = "unsigned-protected-audio-opt-in";
    private const string TargetingProfile = "selected-endpoint-registry";
    /// <summary>
    /// Keys use the manifest's forward-slash form and must appear in the manifest's file list.
    /// </summary>
    private static readonly string[] RequiredFiles = ["component/EvnoTix.AudioEffects.Apo.dll"];
    private readonly string _root;
    private readonly SoundPayloadRootRule _rootRule;

    private SoundEnhancementsPayloadInspector(string? root, SoundPayloadRootRule rootRule)
    {
        _rootRule = rootRule;
        // The root is made a full path once, so ResolveOwnedPath can compare prefixes against it.
        _root = Path.GetFullPath(root ?? Path.Combine(AppContext.BaseDirectory, "sound-enhancements"));
    }

    /// <summary>A payload at root, or next to the app when root is null.</summary>
    public SoundEnhancementsPayloadInspector(string? root)
        : this(root, SoundPayloadRootRule.Any)
    {
    }

    /// <summary>
    /// The app's default: a payload inside an installed package folder when one is given, else the
    /// root (or the folder next to the app).
    /// </summary>
    public SoundEnhancementsPayloadInspector(string? root, string? packageRoot)
        : this(packageRoot is null ? root : Path.Combine(packageRoot, "sound-enhancements"),
            packageRoot is null ? SoundPayloadRootRule.Any : SoundPayloadRootRule.PackageInstall)
    {
    }

    /// <summary>
    /// Builds an inspector with the EvnoTixInstall root rule for the given root.
    /// </summary>
    public static SoundEnhancementsPayloadInspector ForBridgeInstall(string? root) =>
        new(root, SoundPayloadRootRule.EvnoTixInstall);

    /// <summary>
    /// Any exception ends in one generic Broken result, including a cancelled read, a missing
    /// manifest, bad JSON, an escaping path or a reparse point. Callers therefore only ever see a
    /// state and a message.
    /// </summary>
    public virtual async Task<SoundEnhancementsPayloadInspection> InspectAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var manifestPath = ResolveOwnedPath("sound-package.json");
            SoundPayloadManifest manifest;
            await using (var stream = File.OpenRead(manifestPath))
            {
                // Default serializer options match property names case-sensitively. A JSON null
                // document throws and lands in the catch below.
                manifest = await JsonSerializer.DeserializeAsync<SoundPayloadManifest>(
                        stream,
                        cancellationToken: cancellationToken)
                    .ConfigureAwait(false) ?? throw new InvalidDataException("Manifest was empty.");
            }
            if (manifest.SchemaVersion != 1)
            {
                return Broken("The Sound Enhancements package format is not supported. No change was made.");
            }
            if (!manifest.SigningProfile.Equals(SigningProfile, StringComparison.OrdinalIgnoreCase)
                || !manifest.TargetingProfile.Equals(TargetingProfile, StringComparison.OrdinalIgnoreCase))
            {
                return Broken("The Sound Enhancements package is not classified as an unsigned protected-audio opt-in payload.");
            }
            // A missing required key stops verification before any file is hashed.
            foreach (var required in RequiredFiles)
            {
                if (!manifest.Files.ContainsKey(required))
                {
                    return Broken("The Sound Enhancements package is missing required files.");
                }
            }
            foreach (var pair in manifest.Files)
            {
                // Each key must start with component/, contain no backslash and contain no ..
                // anywhere. For example, component/x.dll passes, but component/../x.dll,
                // component\x.dll and docs/x.dll return Broken.
                if (!pair.Key.StartsWith("component/", StringComparison.Ordinal)
                    || pair.Key.Contains("\\", StringComparison.Ordinal)
                    || pair.Key.Contains("..", StringComparison.Ordinal))
                {
                    return Broken("The Sound Enhancements package contains an unsupported file path.");
                }
                var path = ResolveOwnedPath(pair.Key);
                // Every listed file must exist and match its hash. Files in the folder that the
                // manifest does not list are not examined.
                if (!File.Exists(path) || !HashMatches(path, pair.Value))
                {
                    return Broken("A Sound Enhancements package file failed verification.");
                }
            }
            // Resolving again applies the same root and reparse-point checks to the path handed to
            // the installer.
            var apoPath = Path.GetFullPath(ResolveOwnedPath("component/EvnoTix.AudioEffects.Apo.dll"));
            var verified = new VerifiedSoundEnhancementsPayload(
                _root,
                apoPath,
                manifest.Files["component/EvnoTix.AudioEffects.Apo.dll"],
                "");
            return new SoundEnhancementsPayloadInspection(
                AudioEffectsInstallState.NotInstalled,
                "Sound Enhancements are available.",
                verified with { ComponentVersion = manifest.ComponentVersion });
        }
#pragma warning disable CA1031
        catch (Exception)
        {
            return Broken("The Sound Enhancements package could not be verified.");
        }
#pragma warning restore CA1031
    }

    /// <summary>
    /// Joins a manifest path to the root and rejects it unless it stays inside, ignoring case. The
    /// prefix is the root plus one separator, so with root ...\se a sibling ...\se2\x is rejected.
    /// </summary>
    private string ResolveOwnedPath(string relative)
    {
        var resolved = Path.GetFullPath(Path.Combine(
            _root,
            relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!resolved.StartsWith(
                _root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Sound package path escaped its root.");
        }
        EnsureNoReparsePoints(resolved);
        return resolved;
    }

    /// <summary>
    /// Checks the target and every ancestor directory up to the volume root. Entries that do not
    /// exist are skipped, so only existing links cause a throw.
    /// </summary>
    private static void EnsureNoReparsePoints(string path)
    {
        var file = new FileInfo(Path.GetFullPath(path));
        if (file.Exists && file.Attributes.HasFlag(FileAttributes.ReparsePoint))
        {
            throw new InvalidDataException("Sound package contains a reparse point.");
        }
        for (DirectoryInfo? directory = file.Directory; directory is not null; directory = directory.Parent)
        {
            if (directory.Exists && directory.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                throw new InvalidDataException("Sound package path contains a reparse point.");
            }
        }
    }

    /// <summary>
    /// The hash is computed as uppercase hex and compared with the upper-cased manifest value, so
    /// the manifest may use either case. FixedTimeEquals returns false on different lengths.
    /// </summary>
    private static bool HashMatches(string path, string expectedHash)
    {
        try
        {
            using var stream = File.OpenRead(path);
            var actual = Convert.ToHexString(SHA256.HashData(stream));
            return CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(actual),
                Encoding.ASCII.GetBytes(expectedHash.ToUpperInvariant()));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static SoundEnhancementsPayloadInspection Broken(string message) =>
        new(AudioEffectsInstallState.Broken, message);

    /// <summary>
    /// Shape of sound-package.json; absent properties keep these defaults and then fail the profile
    /// or required-file checks.
    /// </summary>
    private sealed class SoundPayloadManifest
    {
        public int SchemaVersion { get; init; }
        public string SigningProfile { get; init; } = "";
        public string TargetingProfile { get; init; } = "";
        public string ComponentVersion { get; init; } = "";
        /// <summary>
        /// Lookups are case-sensitive, so the required key must match exactly.
        /// </summary>
        public Dictionary<string, string> Files { get; init; } = new(StringComparer.Ordinal);
    }

    private enum SoundPayloadRootRule { Any, PackageInstall, EvnoTixInstall }
}
