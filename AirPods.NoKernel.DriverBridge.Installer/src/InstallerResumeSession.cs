/*
 * Describes the saved state of a resumable installer session and stages a folder package for
 * installation. InstallerResumeState holds the session nonce, user SID, command, stage, paths,
 * expected signer thumbprints, a SHA-256 manifest of files and two consent flags.
 * InstallerResumeSession exposes a few of those values, and InstallerResumeLoadResult carries
 * either a session or an error. FolderPayloadSource copies a package tree into a destination
 * folder and then resolves the layout from that copy.
 */
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AirPods.NoKernel.DriverBridge.Installer;

/// <summary>
/// Relative path and SHA-256 digest of one file in the installer artifact manifest.
/// </summary>
public sealed record ResumeFileDigest(string RelativePath, string Sha256);

/// <summary>
/// Adoption envelope: token, one artifact manifest and per-step consents.
/// </summary>
public sealed record InstallerResumeState
{
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// Starts at the current schema version; a value read from saved state replaces it.
    /// </summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    public string ProductVersion { get; init; } = BridgeInstallerEngine.ProductVersion;
    public required string Nonce { get; init; }
    public required string UserSid { get; init; }
    public required BridgeInstallerCommand Command { get; init; }
    public required InstallerResumeStage Stage { get; init; }
    public required DateTimeOffset CreatedAtUtc { get; init; }
    public required string SessionRoot { get; init; }
    public required string InstallerPath { get; init; }
    public required string PayloadRoot { get; init; }
    public required string TaskName { get; init; }
    public required string ExpectedInstallerSignerThumbprint { get; init; }
    public required string ExpectedBridgeSignerThumbprint { get; init; }
    public required string ExpectedCatalogSignerThumbprint { get; init; }
    public required IReadOnlyList<ResumeFileDigest> Files { get; init; }
    /// <summary>
    /// Both consent flags stay false unless they are set explicitly.
    /// </summary>
    public bool TestModeConsent { get; init; }
    public bool CertificateTrustConsent { get; init; }
}

/// <summary>
/// Read-only view of a resumed installer session over its saved state.
/// </summary>
public sealed record InstallerResumeSession(InstallerResumeState State)
{
    public string Token => State.Nonce;
    public string PayloadRoot => State.PayloadRoot;
    public InstallerResumeStage Stage => State.Stage;
}

public sealed record InstallerResumeLoadResult(InstallerResumeSession? Session, string? Error)
{
    /// <summary>
    /// A session paired with a non-blank error still counts as a failure.
    /// </summary>
    public bool Ok => Session is not null && string.IsNullOrWhiteSpace(Error);

    public static InstallerResumeLoadResult Failure(string error) => new(null, error);
}

public sealed record AuthenticodeIdentity(bool HasSignature, string? Thumbprint);

/// <summary>
/// Copies a folder package into the destination, skipping links' targets,
/// the installer itself and symbol files, then resolves the staged layout.
/// </summary>
public sealed class FolderPayloadSource : IPayloadSource
{
    public Task<BridgePackageLayout> StageAsync(BridgePackageLayout source, string destination, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        string sourceRoot = Path.GetFullPath(source.Root);
        foreach (string file in Directory.EnumerateFiles(sourceRoot, "*", SearchOption.AllDirectories))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Any file carrying a reparse point, such as a symbolic link, stops staging with an
            // exception instead of being copied.
            if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidDataException("The Bridge package contains a link.");
            }

            string relative = Path.GetRelativePath(sourceRoot, file);
            // A relative path that starts with ".." or is rooted, for example one on another
            // drive, lies outside the source root and is skipped.
            if (relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative))
            {
                continue;
            }

            if (Path.GetFileName(file).Equals("EvnoTix.Bridge.Installer.exe", StringComparison.OrdinalIgnoreCase)
                || Path.GetExtension(file).Equals(".pdb", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Files keep their relative path under the destination, for example bin\x.dll lands at
            // destination\bin\x.dll.
            CopyPayloadFile(file, Path.Combine(destination, relative));
        }

        // All copying runs synchronously, and the layout is resolved from the copied files rather
        // than from the source.
        return Task.FromResult(BridgePackageLayout.Resolve(destination));
    }

    internal static void CopyPayloadFile(string sourcePath, string destinationPath)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
        // Overwrite is off, so a file already present at the destination makes File.Copy throw an
        // IOException.
        File.Copy(sourcePath, destinationPath, overwrite: false);
    }
}
