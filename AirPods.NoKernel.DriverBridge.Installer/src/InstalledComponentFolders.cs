/*
 * Copies every file under an installed folder into the same relative place under a staging root
 * and reports the outcome as an InstallerPlatformResult instead of throwing. Source and
 * destination are made absolute first, and relative paths from the recursive file listing rebuild
 * the tree under the destination. Expected I/O, access, link and cancellation failures all become
 * a failed result carrying the exception message.
 */
using System.IO;

namespace AirPods.NoKernel.DriverBridge.Installer;

/// <summary>Copies an installed component folder into the staging root so it survives the update.</summary>
public static class InstalledComponentFolders
{
    public static InstallerPlatformResult Keep(
        string installRoot,
        string folderName,
        string stagingRoot,
        CancellationToken cancellationToken)
    {
        try
        {
            string source = Path.GetFullPath(Path.Combine(installRoot, folderName));
            string destination = Path.GetFullPath(Path.Combine(stagingRoot, folderName));
            // A missing source is a failure, but an empty source folder succeeds: the loop copies
            // nothing and no destination folder is created.
            if (!Directory.Exists(source))
            {
                return new InstallerPlatformResult(false, -1,
                    $"The installed '{folderName}' folder is missing.");
            }
            foreach (string file in Directory.EnumerateFiles(
                         source, "*", SearchOption.AllDirectories))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A reparse point stops the whole copy, and files already copied are left in the
                // staging folder.
                if (File.GetAttributes(file).HasFlag(FileAttributes.ReparsePoint))
                {
                    throw new InvalidDataException(
                        $"The installed '{folderName}' folder contains a link.");
                }
                string target = Path.Combine(destination,
                    Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // Overwrite is on, so running again over the same staging root replaces earlier
                // copies instead of failing.
                File.Copy(file, target, true);
            }
            return InstallerPlatformResult.Success(
                $"Kept the installed '{folderName}'.");
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or
            InvalidDataException or OperationCanceledException)
        {
            // Only the four listed exception types are turned into a result; any other exception
            // leaves this method.
            return new InstallerPlatformResult(false, -1, exception.Message);
        }
    }
}
