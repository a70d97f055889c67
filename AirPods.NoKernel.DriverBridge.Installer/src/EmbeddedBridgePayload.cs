using System.IO.Compression;
using System.Reflection;

namespace AirPods.NoKernel.DriverBridge.Installer;

/// <summary>
/// The self-contained installer's carried bits. The published single-file executable embeds
/// the Bridge payload archive as a manifest resource at build time; this type unpacks it into
/// a process-owned directory so the rest of the installer — which reads the layout from a
/// directory — runs unchanged. Nothing here writes the payload outside its own extraction
/// directory, and the directory is removed when the process exits.
/// </summary>
internal static class EmbeddedBridgePayload
{
    internal const string ResourceName = "EvnoTix.Bridge.Payload.zip";
    internal const int MaximumEntryCount = 1024;
    /// <summary>
    /// 512 MiB (536,870,912 bytes) is the limit on the summed uncompressed length of all entries,
    /// not on each entry alone.
    /// </summary>
    internal const long MaximumUncompressedBytes = 536_870_912L;

    /// <summary>
    /// Set only by MaterializeCore when it returns null. It explains why there is no root, and it
    /// stays empty until a failure occurs.
    /// </summary>
    public static string? LastError { get; private set; } = "";

    /// <summary>Whether this executable carries a payload. A development build does not.</summary>
    public static bool HasPayload { get; } = DetectPayload();

    private static bool DetectPayload()
    {
        using Stream? resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName);
        return resource is not null;
    }

    /// <summary>
    /// ExecutionAndPublication runs the extraction at most once per process, even when several
    /// threads ask at once. Every caller then gets the same root or the same null.
    /// </summary>
    private static readonly Lazy<string?> MaterializedRoot = new(
        MaterializeCore, LazyThreadSafetyMode.ExecutionAndPublication);

    public static string? TryMaterialize() => MaterializedRoot.Value;

    /// <summary>
    /// The extraction directory for the current elevation. The Administrator process cannot
    /// safely read a package the user profile owns — LocalApplicationData there is a different
    /// identity's — so its package is staged under C:\Program Files, which requires the same
    /// elevation to write and that an attacker without it cannot pre-create an entry in.
    /// </summary>
    internal static string ExtractionParent(bool elevated) => elevated
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "EvnoTix", "Bridge.payload")
        : Path.Combine(Path.GetTempPath(), "EvnoTix", "BridgeInstaller");

    /// <summary>
    /// Extracts an archive stream into <paramref name="destinationRoot"/>, refusing any entry
    /// that would resolve outside it. A payload with a valid archive but a path-traversal entry
    /// must not be able to write elsewhere, even though the survivable expected result is only
    /// an <see cref="InvalidDataException"/>.
    /// </summary>
    internal static void ExtractArchive(Stream payload, string destinationRoot)
    {
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationRoot);

        string destination = Path.GetFullPath(destinationRoot);
        // A trailing separator is needed for the prefix test. Without it, a sibling such as
        // "payload-1x" would pass a StartsWith check against "payload-1".
        string containment = destination.EndsWith(Path.DirectorySeparatorChar)
            ? destination
            : destination + Path.DirectorySeparatorChar;
        Directory.CreateDirectory(destination);

        using ZipArchive archive = new(payload, ZipArchiveMode.Read, leaveOpen: true);
        // An empty archive is rejected as well as an oversized one, so a payload without entries
        // cannot look like a successful extraction.
        if (archive.Entries.Count > MaximumEntryCount || archive.Entries.Count == 0)
        {
            throw new InvalidDataException("Embedded Bridge payload has an invalid file count.");
        }
        long total = 0;
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            if (string.IsNullOrWhiteSpace(entry.FullName) || Path.IsPathRooted(entry.FullName)
                || entry.FullName.Contains('\0'))
            {
                throw new InvalidDataException("Embedded Bridge payload contains an invalid path.");
            }
            // The upper 16 bits of ExternalAttributes carry the Unix file mode, and 0xA000 is its
            // symbolic-link type. Such entries are refused outright instead of being written as
            // plain files.
            if ((entry.ExternalAttributes >> 16 & 0xF000) == 0xA000)
            {
                throw new InvalidDataException("Embedded Bridge payload cannot contain symbolic links.");
            }
            // The test is written as a subtraction so the running sum cannot overflow. For
            // example, with total = 500 MiB, a 20 MiB entry fails because 500 > 512 − 20.
            if (entry.Length > MaximumUncompressedBytes || total > MaximumUncompressedBytes - entry.Length)
            {
                throw new InvalidDataException("Embedded Bridge payload exceeds its size limit.");
            }
            total += entry.Length;
            // GetFullPath collapses "..", so the containment test below sees where the entry
            // really lands, not how its name is spelled.
            string target = Path.GetFullPath(Path.Combine(destination, entry.FullName));
            // The comparison ignores case because Windows paths are case-insensitive.
            if (!target.StartsWith(containment, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Embedded Bridge payload attempts to leave its extraction directory.");
            }

            // An entry with an empty Name ends in a separator and stands for a directory. It has
            // no content to copy.
            if (entry.Name.Length == 0)
            {
                Directory.CreateDirectory(target);
                continue;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            using Stream source = entry.Open();
            using FileStream output = new(target, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            source.CopyTo(output);
        }
    }

    private static string? MaterializeCore()
    {
        try
        {
            using Stream? resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName);
            if (resource is null)
            {
                LastError = "This installer carries no embedded Bridge package.";
                return null;
            }

            // The process id plus a fresh GUID gives each run its own directory, so concurrent or
            // earlier installers never share or reuse one.
            string root = Path.Combine(
                ExtractionParent(WindowsElevation.IsAdministrator()),
                $"payload-{Environment.ProcessId}-{Guid.NewGuid():N}");
            try
            {
                ExtractArchive(resource, root);
                // A well-formed archive can still lack files the layout requires. Such a payload
                // is treated as invalid data and takes the same cleanup path.
                IReadOnlyList<string> missing = BridgePackageLayout.ResolveRoot(root).MissingFiles();
                if (missing.Count > 0)
                {
                    throw new InvalidDataException(
                        "Embedded Bridge payload is incomplete: " + string.Join(", ", missing.Select(Path.GetFileName)));
                }
                // The exit hook is registered only after validation succeeds. A failed extraction
                // is deleted right away in the catch block instead.
                AppDomain.CurrentDomain.ProcessExit += (_, _) => DeleteBestEffort(root);
                return root;
            }
            catch
            {
                DeleteBestEffort(root);
                throw;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            LastError = "The embedded Bridge package could not be unpacked: " + exception.Message;
            return null;
        }
    }

    private static void DeleteBestEffort(string root)
    {
        try
        {
            if (Directory.Exists(root))
            {
                Directory.Delete(root, recursive: true);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Failing to delete the extraction directory is survivable.
        }
    }
}
