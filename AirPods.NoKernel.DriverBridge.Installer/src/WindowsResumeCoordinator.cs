/*
 * Keeps an install or repair run alive across a restart by copying the running installer and a
 * staged payload into a fresh per-session folder under the resume root, recording their SHA-256
 * hashes and signer thumbprints in an encrypted state file, and registering one fixed-name task
 * that relaunches the copied installer with the session token. PrepareAsync builds the session.
 * LoadAsync later checks that the token, paths, user, age, consent flags, hashes and signers still
 * match before handing the session back. MarkStageAsync rewrites the state as the install moves
 * on. CompleteAsync or AbandonAsync removes the task and the folder, and deletes that cannot
 * finish at once are scheduled for reboot.
 */
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace AirPods.NoKernel.DriverBridge.Installer;

public sealed class WindowsResumeCoordinator : IResumeCoordinator
{
    /// <summary>
    /// All sessions share this one task name, so registering a new session replaces the old task,
    /// and LoadAsync rejects any state that names a different task.
    /// </summary>
    public const string ResumeTaskName = "EvnoTix Bridge Installer Resume";

    /// <summary>
    /// Matches exactly 32 lowercase hex digits, which is the shape Guid.ToString("N") produces.
    /// Callers lowercase first, so mixed-case tokens also pass.
    /// </summary>
    private static readonly Regex TokenPattern = new("^[0-9a-f]{32}$", RegexOptions.CultureInvariant | RegexOptions.Compiled);
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// State older than this is refused by LoadAsync as expired.
    /// </summary>
    private static readonly TimeSpan MaximumResumeAge = TimeSpan.FromDays(7);

    private readonly BridgeInstallPaths _paths;
    private readonly IPayloadSource _payloadSource;
    private readonly IResumeStateProtector _protector;
    private readonly IResumeTaskService _tasks;
    private readonly IResumeAccessControl _accessControl;
    private readonly IAuthenticodeInspector _authenticode;
    /// <summary>
    /// The clock, user SID and process path are injected as delegates so they can be replaced.
    /// Their defaults read the real UTC time, the Windows identity SID and Environment.ProcessPath.
    /// </summary>
    private readonly Func<DateTimeOffset> _utcNow;
    private readonly Func<string> _currentUserSid;
    private readonly Func<string?> _currentProcessPath;

    /// <summary>
    /// Every service left null falls back to its Windows implementation, so callers only need to
    /// pass the install paths.
    /// </summary>
    public WindowsResumeCoordinator(
        BridgeInstallPaths paths,
        IPayloadSource? payloadSource = null,
        IResumeStateProtector? protector = null,
        IResumeTaskService? tasks = null,
        IResumeAccessControl? accessControl = null,
        IAuthenticodeInspector? authenticode = null,
        Func<DateTimeOffset>? utcNow = null,
        Func<string>? currentUserSid = null,
        Func<string?>? currentProcessPath = null)
    {
        _paths = paths;
        _payloadSource = payloadSource ?? new FolderPayloadSource();
        _protector = protector ?? new WindowsDpapiResumeStateProtector();
        _tasks = tasks ?? new WindowsResumeTaskService(null);
        _accessControl = accessControl ?? new WindowsResumeAccessControl();
        _authenticode = authenticode ?? new WindowsAuthenticodeInspector();
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
        _currentUserSid = currentUserSid ?? CurrentUserSid;
        _currentProcessPath = currentProcessPath ?? (() => Environment.ProcessPath);
    }

    /// <summary>
    /// Install and repair are the only commands accepted. The method throws on any failure after
    /// first deleting the half-built session folder and task, so no partial session is left for
    /// LoadAsync to find.
    /// </summary>
    public async Task<InstallerResumeSession> PrepareAsync(
        BridgePackageLayout package,
        BridgeInstallerCommand command,
        BridgeInstallerEnvironment environment,
        CancellationToken cancellationToken)
    {
        if (command is not BridgeInstallerCommand.Install and not BridgeInstallerCommand.Repair)
            throw new InvalidOperationException("Only install or repair can create a resume session.");

        string? processPath = _currentProcessPath();
        if (string.IsNullOrWhiteSpace(processPath) || !File.Exists(processPath))
            throw new InvalidOperationException("Installer executable path is unavailable.");

        using IDisposable rootGuard = _accessControl.OpenDirectory(_paths.ResumeRoot, create: true);
        // The old task is removed and every earlier token folder is cleared before a new one is
        // created, so at most one session exists under the resume root.
        await _tasks.DeleteAsync(ResumeTaskName, cancellationToken).ConfigureAwait(false);
        CleanupSupersededSessions();

        // The "N" format gives 32 lowercase hex digits, which passes IsValidToken and makes a name
        // that cannot leave the resume root.
        string nonce = Guid.NewGuid().ToString("N");
        string sessionRoot = ResolveSessionRoot(nonce);
        string payloadRoot = Path.Combine(sessionRoot, "payload");
        string installerPath = Path.Combine(sessionRoot, "EvnoTix.Bridge.Installer.exe");
        try
        {
            using IDisposable sessionGuard = _accessControl.OpenDirectory(sessionRoot, create: true);
            BridgePackageLayout stagedPackage = await _payloadSource
                .StageAsync(package, payloadRoot, cancellationToken)
                .ConfigureAwait(false);
            // The folder is brand new, so a file already sitting at this path means something else
            // wrote there first, and the copy throws instead of replacing it.
            File.Copy(processPath, installerPath, overwrite: false);
            _accessControl.ValidateTree(sessionRoot);

            // Thumbprints are read from the staged copies, not the originals, so they describe
            // exactly the files LoadAsync will check after the restart.
            AuthenticodeIdentity installerSigner = _authenticode.Inspect(installerPath);
            AuthenticodeIdentity bridgeSigner = _authenticode.Inspect(stagedPackage.BridgeExecutable);
            var state = new InstallerResumeState
            {
                Nonce = nonce,
                UserSid = _currentUserSid(),
                Command = command,
                Stage = InstallerResumeStage.Prepared,
                CreatedAtUtc = _utcNow(),
                SessionRoot = sessionRoot,
                InstallerPath = installerPath,
                PayloadRoot = payloadRoot,
                TaskName = ResumeTaskName,
                ExpectedInstallerSignerThumbprint = NormalizeThumbprint(installerSigner.Thumbprint),
                ExpectedBridgeSignerThumbprint = NormalizeThumbprint(bridgeSigner.Thumbprint),
                ExpectedCatalogSignerThumbprint = NormalizeThumbprint(environment.Thumbprint),
                Files = HashSessionFiles(sessionRoot),
                TestModeConsent = true,
                CertificateTrustConsent = true
            };

            // The hash list is taken before the state is written, and HashSessionFiles skips names
            // starting with "resume.bin", so the state file and its temp files never appear in
            // their own digest list.
            await WriteStateAsync(state, cancellationToken).ConfigureAwait(false);
            _accessControl.ValidateTree(sessionRoot);

            // The task runs the copied installer, not the original, with the token as its
            // argument, and uses the session folder as its working directory.
            InstallerPlatformResult taskResult = await _tasks
                .CreateAsync(
                    state.TaskName,
                    state.UserSid,
                    state.InstallerPath,
                    $"resume --token {state.Nonce} --gui --elevated",
                    state.SessionRoot,
                    cancellationToken)
                .ConfigureAwait(false);
            if (!taskResult.Ok)
                throw new InvalidOperationException("Automatic continuation could not be registered: " + taskResult.Detail);

            return new InstallerResumeSession(state);
        }
        catch
        {
            // CancellationToken.None keeps this cleanup running even when the failure was itself a
            // cancellation.
            await _tasks.DeleteAsync(ResumeTaskName, CancellationToken.None).ConfigureAwait(false);
            DeleteSessionDirectory(sessionRoot);
            throw;
        }
    }

    /// <summary>
    /// This method reports problems as a Failure result instead of throwing, and only the listed
    /// I/O, access, crypto, JSON, argument and Win32 exceptions are turned into failures. The
    /// checks run from cheapest to most costly: token, state file, paths, user, age, consent,
    /// hashes, signers, package completeness.
    /// </summary>
    public async Task<InstallerResumeLoadResult> LoadAsync(string token, CancellationToken cancellationToken)
    {
        // Validating before ResolveSessionRoot means a token such as "..\\x" is refused before any
        // path is built from it.
        if (!IsValidToken(token))
            return InstallerResumeLoadResult.Failure("The saved installation token is invalid.");

        try
        {
            string sessionRoot = ResolveSessionRoot(token);
            using IDisposable sessionGuard = _accessControl.OpenDirectory(sessionRoot, create: false);
            _accessControl.ValidateTree(sessionRoot);

            string statePath = StatePath(sessionRoot);
            if (!File.Exists(statePath))
                return InstallerResumeLoadResult.Failure("The saved installation session no longer exists.");

            byte[] encrypted = await File.ReadAllBytesAsync(statePath, cancellationToken).ConfigureAwait(false);
            // Unprotect reverses the Protect call in WriteStateAsync. A file that was altered or
            // made under another protection context surfaces here as a caught exception, such as a
            // CryptographicException.
            byte[] decrypted = _protector.Unprotect(encrypted);
            InstallerResumeState? state = JsonSerializer.Deserialize<InstallerResumeState>(decrypted, JsonOptions);
            if (state is null || state.SchemaVersion != InstallerResumeState.CurrentSchemaVersion)
                return InstallerResumeLoadResult.Failure("The saved installation session is not compatible.");
            // The state stores absolute paths, so each one is rebuilt from the token and compared.
            // A state that points its installer or payload outside this session folder is rejected
            // even if it decrypted correctly.
            if (!state.Nonce.Equals(token, StringComparison.OrdinalIgnoreCase) ||
                !PathEquals(state.SessionRoot, sessionRoot) ||
                !PathEquals(state.PayloadRoot, Path.Combine(sessionRoot, "payload")) ||
                !PathEquals(state.InstallerPath, Path.Combine(sessionRoot, "EvnoTix.Bridge.Installer.exe")) ||
                !state.TaskName.Equals(ResumeTaskName, StringComparison.Ordinal))
            {
                return InstallerResumeLoadResult.Failure("The saved installation paths were modified.");
            }

            string sid = _currentUserSid();
            if (!state.UserSid.Equals(sid, StringComparison.OrdinalIgnoreCase))
            {
                return InstallerResumeLoadResult.Failure(
                    "This installation session belongs to a different Windows user.");
            }

            // A state dated up to five minutes in the future is accepted to allow for clock skew.
            // For example, an age of -3 minutes passes, while -6 minutes or 7 days and 1 minute
            // fails.
            TimeSpan age = _utcNow() - state.CreatedAtUtc;
            if (age < -TimeSpan.FromMinutes(5) || age > MaximumResumeAge)
                return InstallerResumeLoadResult.Failure("The saved installation session has expired.");
            if (state.Command is not BridgeInstallerCommand.Install and not BridgeInstallerCommand.Repair ||
                !state.TestModeConsent ||
                !state.CertificateTrustConsent)
            {
                return InstallerResumeLoadResult.Failure("The saved installation consent is invalid.");
            }

            // This runs before the signer check, so a file swapped after preparation is reported
            // as modified rather than as a signer change.
            string? hashFailure = VerifySessionHashes(state);
            if (hashFailure is not null)
                return InstallerResumeLoadResult.Failure(hashFailure);

            AuthenticodeIdentity installerSigner = _authenticode.Inspect(state.InstallerPath);
            // Only the file name of the bridge executable is taken from the resolved layout and
            // rejoined to the stored payload root, so the path that is inspected always sits
            // directly inside the payload folder.
            string bridgeRelativePath = Path.GetFileName(
                BridgePackageLayout.Resolve(state.PayloadRoot).BridgeExecutable);
            string stagedBridgePath = Path.Combine(state.PayloadRoot, bridgeRelativePath);
            AuthenticodeIdentity bridgeSigner = _authenticode.Inspect(stagedBridgePath);
            if (!NormalizeThumbprint(installerSigner.Thumbprint)
                    .Equals(state.ExpectedInstallerSignerThumbprint, StringComparison.OrdinalIgnoreCase) ||
                !NormalizeThumbprint(bridgeSigner.Thumbprint)
                    .Equals(state.ExpectedBridgeSignerThumbprint, StringComparison.OrdinalIgnoreCase))
            {
                return InstallerResumeLoadResult.Failure("An executable signer changed after restart.");
            }

            // Passing every recorded hash does not prove that no file is missing. This separate
            // layout check fails when a required package file is absent.
            BridgePackageLayout staged = BridgePackageLayout.Resolve(state.PayloadRoot);
            if (staged.MissingFiles().Count > 0)
                return InstallerResumeLoadResult.Failure("The saved Bridge package is incomplete.");

            return new InstallerResumeLoadResult(new InstallerResumeSession(state), "");
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or CryptographicException or
            JsonException or ArgumentException or System.ComponentModel.Win32Exception)
        {
            return InstallerResumeLoadResult.Failure("The saved installation session could not be verified: " + exception.Message);
        }
    }

    /// <summary>
    /// The record is copied with a new stage and saved. The returned session carries the new stage,
    /// while the session passed in still holds the old one.
    /// </summary>
    public async Task<InstallerResumeSession> MarkStageAsync(
        InstallerResumeSession session,
        InstallerResumeStage stage,
        CancellationToken cancellationToken)
    {
        InstallerResumeState next = session.State with { Stage = stage };
        await WriteStateAsync(next, cancellationToken).ConfigureAwait(false);
        return new InstallerResumeSession(next);
    }

    /// <summary>
    /// The folder is deleted only after the task is removed. If the task deletion fails, the method
    /// throws with the session still on disk, so the restart path can still load it.
    /// </summary>
    public async Task CompleteAsync(InstallerResumeSession session, CancellationToken cancellationToken)
    {
        InstallerPlatformResult taskResult = await _tasks.DeleteAsync(session.State.TaskName, cancellationToken)
            .ConfigureAwait(false);
        if (!taskResult.Ok)
            throw new InvalidOperationException("Automatic continuation task could not be removed: " + taskResult.Detail);
        DeleteSessionDirectory(session.State.SessionRoot);
    }

    /// <summary>
    /// The result of the task deletion is ignored here. A malformed token still removes the task
    /// but leaves every folder in place.
    /// </summary>
    public async Task AbandonAsync(string token, CancellationToken cancellationToken)
    {
        await _tasks.DeleteAsync(ResumeTaskName, cancellationToken).ConfigureAwait(false);
        if (IsValidToken(token))
            DeleteSessionDirectory(ResolveSessionRoot(token));
    }

    private async Task WriteStateAsync(InstallerResumeState state, CancellationToken cancellationToken)
    {
        // The state's session root must equal the one rebuilt from its own nonce, so a state
        // cannot be written into a folder outside the resume root.
        if (!IsValidToken(state.Nonce) || !PathEquals(state.SessionRoot, ResolveSessionRoot(state.Nonce)))
            throw new UnauthorizedAccessException("Resume state is outside its protected session.");

        using IDisposable sessionGuard = _accessControl.OpenDirectory(state.SessionRoot, create: false);
        _accessControl.ValidateTree(state.SessionRoot);
        byte[] decrypted = JsonSerializer.SerializeToUtf8Bytes(state, JsonOptions);
        byte[] encrypted = _protector.Protect(decrypted);
        string statePath = StatePath(state.SessionRoot);
        // The temporary name starts with "resume.bin", so HashSessionFiles skips it even if it is
        // left behind after a failed write.
        string temp = statePath + ".tmp-" + Guid.NewGuid().ToString("N");
        await File.WriteAllBytesAsync(temp, encrypted, cancellationToken).ConfigureAwait(false);
        // Writing to a temp file and then moving it over the target means a write that fails
        // partway leaves the previous state file whole rather than truncated.
        File.Move(temp, statePath, overwrite: true);
    }

    /// <summary>
    /// Returns the first failing file's message, or null when every file matches. An empty list
    /// counts as a failure, so a state with no digests cannot pass.
    /// </summary>
    private string? VerifySessionHashes(InstallerResumeState state)
    {
        if (state.Files.Count == 0)
            return "The saved installation file list is empty.";

        foreach (ResumeFileDigest file in state.Files)
        {
            // GetFullPath collapses any ".." in the stored relative path before the containment
            // check, so an entry such as "..\\other.exe" is reported as missing instead of being
            // read.
            string path = Path.GetFullPath(Path.Combine(state.SessionRoot, file.RelativePath));
            if (!IsChildPath(state.SessionRoot, path) || !File.Exists(path))
                return "A saved installation file is missing: " + file.RelativePath;
            if (!HashFile(path).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
                return "A saved installation file was modified: " + file.RelativePath;
        }

        return null;
    }

    /// <summary>
    /// Sorting ignores case and paths are relative to the session root, for example
    /// "payload\\bridge.exe" with its 64-character uppercase hex digest.
    /// </summary>
    private static IReadOnlyList<ResumeFileDigest> HashSessionFiles(string sessionRoot)
        => Directory.EnumerateFiles(sessionRoot, "*", SearchOption.AllDirectories)
            .Where(path => !Path.GetFileName(path).StartsWith("resume.bin", StringComparison.OrdinalIgnoreCase))
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .Select(path => new ResumeFileDigest(Path.GetRelativePath(sessionRoot, path), HashFile(path)))
            .ToArray();

    /// <summary>
    /// Convert.ToHexString produces uppercase hex. Comparisons against stored values ignore case.
    /// </summary>
    private static string HashFile(string path)
    {
        using FileStream stream = File.OpenRead(path);
        using SHA256 sha256 = SHA256.Create();
        return Convert.ToHexString(sha256.ComputeHash(stream));
    }

    /// <summary>
    /// Only folders named like tokens are removed, so any other folder under the resume root is
    /// left alone.
    /// </summary>
    private void CleanupSupersededSessions()
    {
        if (!Directory.Exists(_paths.ResumeRoot))
            return;

        foreach (string directory in Directory.EnumerateDirectories(_paths.ResumeRoot))
        {
            if (IsValidToken(Path.GetFileName(directory)))
                DeleteSessionDirectory(directory);
        }
    }

    /// <summary>
    /// The path must lie strictly inside the resume root and end in a token-shaped name. Anything
    /// else, or a folder that no longer exists, returns without action.
    /// </summary>
    private void DeleteSessionDirectory(string sessionRoot)
    {
        if (!IsChildPath(_paths.ResumeRoot, sessionRoot) ||
            !IsValidToken(Path.GetFileName(Path.TrimEndingDirectorySeparator(sessionRoot))))
        {
            return;
        }

        if (!Directory.Exists(sessionRoot))
            return;

        using IDisposable rootGuard = _accessControl.OpenDirectory(_paths.ResumeRoot, create: false);
        // The tree is validated before the recursive delete so the deletion stays within the
        // checked folder.
        _accessControl.ValidateTree(sessionRoot);
        try
        {
            Directory.Delete(sessionRoot, recursive: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // When an immediate delete fails, every remaining file is scheduled for reboot
            // deletion first, then the folders, then the session root itself.
            foreach (string file in Directory.Exists(sessionRoot)
                ? Directory.EnumerateFiles(sessionRoot, "*", SearchOption.AllDirectories)
                : Array.Empty<string>())
                _accessControl.ScheduleDeleteOnReboot(file);
            // A child path is always longer than its parent, so sorting by length, longest first,
            // registers each folder after all of its subfolders.
            foreach (string directory in Directory.Exists(sessionRoot)
                ? Directory.EnumerateDirectories(sessionRoot, "*", SearchOption.AllDirectories)
                    .OrderByDescending(path => path.Length)
                : Enumerable.Empty<string>())
                _accessControl.ScheduleDeleteOnReboot(directory);
            _accessControl.ScheduleDeleteOnReboot(sessionRoot);
        }
    }

    /// <summary>
    /// The token is lowercased so "ABC…" and "abc…" map to the same folder. The containment check
    /// throws if the combined path resolves outside the root.
    /// </summary>
    private string ResolveSessionRoot(string token)
    {
        string root = Path.GetFullPath(_paths.ResumeRoot);
        string session = Path.GetFullPath(Path.Combine(root, token.ToLowerInvariant()));
        if (!IsChildPath(root, session))
            throw new InvalidOperationException("Resume session path escaped its protected root.");
        return session;
    }

    private static string StatePath(string sessionRoot) => Path.Combine(sessionRoot, "resume.bin");

    private static bool IsValidToken(string? token)
        => token is not null && TokenPattern.IsMatch(token.ToLowerInvariant());

    private static bool IsChildPath(string root, string candidate)
    {
        // A trailing separator is added so that a root such as "C:\\R" does not count "C:\\R2\\x"
        // as a child, and the root itself is never its own child.
        string normalizedRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(candidate).StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase);
    }

    private static bool PathEquals(string left, string right)
        => Path.GetFullPath(left).Equals(Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Keeps only the hex digits and uppercases them. For example, "ab:cd 12" becomes "ABCD12",
    /// while null, empty or whitespace input becomes an empty string.
    /// </summary>
    private static string NormalizeThumbprint(string value)
        => string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : new string(value.Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant();

    /// <summary>
    /// Throws instead of returning null, so a session is never recorded or matched against a
    /// missing SID.
    /// </summary>
    private static string CurrentUserSid()
    {
        using WindowsIdentity identity = WindowsIdentity.GetCurrent();
        return identity.User?.Value ??
            throw new InvalidOperationException("Current Windows user SID is unavailable.");
    }
}
