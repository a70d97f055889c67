/*
 * Maps an executable name to a full path. A known Windows utility resolves under the system or
 * Windows folder by its bare file name; otherwise only a fully qualified, non-UNC .exe path is
 * accepted and normalised, and anything else throws.
 */
namespace AirPods.NoKernel.Core;

public static class WindowsSystemExecutable
{
    public static string Resolve(string fileName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
        string name = Path.GetFileName(fileName);
        // Only the file name is matched, case-insensitively, so "D:\tools\CMD.EXE" resolves to
        // cmd.exe in the system folder, not the given folder.
        string? resolved = name.ToLowerInvariant() switch
        {
            "powershell.exe" => Path.Combine(
                Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"),
            "explorer.exe" => Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"),
            "bcdedit.exe" or "pnputil.exe" or "certutil.exe" =>
                Path.Combine(Environment.SystemDirectory, name),
            "schtasks.exe" or "shutdown.exe" or "icacls.exe"
                or "reg.exe" or "cmd.exe" or "ping.exe" =>
                Path.Combine(Environment.SystemDirectory, name),
            _ => null
        };
        if (resolved is not null)
        {
            return resolved;
        }
        // Example: "tool.exe" (relative), "\\host\share\x.exe" (UNC) and "C:\x.bat" (wrong
        // extension) all reach the throw.
        if (Path.IsPathFullyQualified(fileName) &&
            !fileName.StartsWith(@"\\", StringComparison.Ordinal) &&
            Path.GetExtension(fileName).Equals(".exe", StringComparison.OrdinalIgnoreCase))
        {
            return Path.GetFullPath(fileName);
        }
        throw new InvalidOperationException(
            "An explicit executable path or recognized Windows utility is required.");
    }
}
