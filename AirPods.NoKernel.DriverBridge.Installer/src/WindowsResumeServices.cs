/*
 * Windows-side services the installer uses to resume work after a sign-in: an elevation check,
 * per-user DPAPI protection of the saved state, a logon task registered through schtasks, link
 * checks on the resume folder and reading a file's Authenticode signer. The classes share no
 * state, and each stands alone behind its interface. Off Windows they behave differently from one
 * another: DPAPI throws, the signer reads as absent and the reboot deletion does nothing, while
 * the elevation and folder checks still run.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using AirPods.NoKernel.Core;

namespace AirPods.NoKernel.DriverBridge.Installer;

public static class WindowsElevation
{
    /// <summary>An Administrator on Windows, root elsewhere.</summary>
    public static bool IsAdministrator() => Environment.IsPrivilegedProcess;
}

/// <summary>DPAPI (current user) through crypt32; there is no DPAPI off Windows.</summary>
public sealed class WindowsDpapiResumeStateProtector : IResumeStateProtector
{
    public byte[] Protect(byte[] data) => Transform(data, protect: true);

    public byte[] Unprotect(byte[] data) => Transform(data, protect: false);

    /// <summary>
    /// Copies the managed bytes into unmanaged memory and hands that blob to crypt32 with no
    /// description, entropy or prompt, then copies the reply into a new array. Flags 1 is
    /// CRYPTPROTECT_UI_FORBIDDEN, so the call fails instead of showing a dialog.
    /// </summary>
    private static byte[] Transform(byte[] data, bool protect)
    {
        if (!OperatingSystem.IsWindows()) throw new CryptographicException("The resume state is protected with DPAPI, which needs Windows.");
        var input = new DataBlob { Size = data.Length, Data = Marshal.AllocHGlobal(data.Length) };
        try
        {
            Marshal.Copy(data, 0, input.Data, data.Length);
            var ok = protect
                ? CryptProtectData(ref input, null, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 1, out var output)
                : CryptUnprotectData(ref input, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 1, out output);
            // The Win32 error of the failed call becomes the exception's code.
            if (!ok) throw new CryptographicException(Marshal.GetLastWin32Error());
            var result = new byte[output.Size];
            Marshal.Copy(output.Data, result, 0, output.Size);
            // The output buffer is crypt32's allocation, so it is released with LocalFree, and
            // only after its bytes are copied out.
            LocalFree(output.Data);
            return result;
        }
        finally
        {
            // The input copy is freed even when the call fails or throws.
            Marshal.FreeHGlobal(input.Data);
        }
    }

    /// <summary>
    /// Matches the Win32 DATA_BLOB layout: a byte count, then a pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DataBlob
    {
        public int Size;
        public IntPtr Data;
    }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref DataBlob input, string? description, IntPtr entropy, IntPtr reserved, IntPtr prompt, int flags, out DataBlob output);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(ref DataBlob input, IntPtr description, IntPtr entropy, IntPtr reserved, IntPtr prompt, int flags, out DataBlob output);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr memory);
}

/// <summary>The resume task through schtasks: at the user's next sign-in, with highest rights.</summary>
public sealed class WindowsResumeTaskService(IProcessCommandRunner? runner) : IResumeTaskService
{
    private readonly IProcessCommandRunner _runner = runner ?? new ShellProcessCommandRunner();

    public async Task<InstallerPlatformResult> CreateAsync(string taskName, string userSid, string executable, string arguments,
        string workingDirectory, CancellationToken cancellationToken)
    {
        // ONLOGON with /RU set to the SID runs the task at that account's sign-in, and /F replaces
        // a task of the same name. The executable sits in escaped quotes inside /TR so that a path
        // with spaces stays one program, while the arguments follow unquoted.
        var run = await _runner.RunAsync("schtasks.exe",
            $"/Create /TN \"{taskName}\" /TR \"\\\"{executable}\\\" {arguments}\" /SC ONLOGON /RU \"{userSid}\" /RL HIGHEST /F",
            cancellationToken: cancellationToken).ConfigureAwait(false);
        // Exit code 0 is success; the message joins standard output and error, trimmed.
        return new InstallerPlatformResult(run.ExitCode == 0, run.ExitCode, (run.StandardOutput + run.StandardError).Trim());
    }

    /// <summary>A task that does not exist counts as deleted.</summary>
    public async Task<InstallerPlatformResult> DeleteAsync(string taskName, CancellationToken cancellationToken)
    {
        var query = await _runner.RunAsync("schtasks.exe", $"/Query /TN \"{taskName}\"", cancellationToken: cancellationToken).ConfigureAwait(false);
        // Any nonzero query exit, not only a missing task, is read as nothing to delete.
        if (query.ExitCode != 0) return InstallerPlatformResult.Success("No resume task was registered.");
        var run = await _runner.RunAsync("schtasks.exe", $"/Delete /TN \"{taskName}\" /F", cancellationToken: cancellationToken).ConfigureAwait(false);
        return new InstallerPlatformResult(run.ExitCode == 0, run.ExitCode, (run.StandardOutput + run.StandardError).Trim());
    }
}

/// <summary>Refuses links anywhere in a resume folder; on Windows leftovers are removed at the next restart.</summary>
public sealed class WindowsResumeAccessControl : IResumeAccessControl
{
    public IDisposable OpenDirectory(string path, bool create)
    {
        // Creating a folder that already exists is not an error.
        if (create) Directory.CreateDirectory(path);
        if (!Directory.Exists(path)) throw new DirectoryNotFoundException("The resume folder does not exist.");
        // Only the folder itself is checked here; ValidateTree checks its contents.
        if (new DirectoryInfo(path).Attributes.HasFlag(FileAttributes.ReparsePoint))
            throw new UnauthorizedAccessException("The resume folder is a link.");
        // The lease holds nothing, and its Dispose does nothing.
        return new DirectoryLease();
    }

    public void ValidateTree(string path)
    {
        // Walks every file and folder below path; the first reparse point throws, so a normal
        // return means none was seen.
        foreach (var entry in new DirectoryInfo(path).EnumerateFileSystemInfos("*", SearchOption.AllDirectories))
        {
            if (entry.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new UnauthorizedAccessException("The resume folder contains a link.");
        }
    }

    public void ScheduleDeleteOnReboot(string path)
    {
        // Flag 4 is MOVEFILE_DELAY_UNTIL_REBOOT; with a null target the path is queued for
        // deletion at the next restart. The result is not checked.
        if (OperatingSystem.IsWindows()) MoveFileExW(path, null, 4);
    }

    private sealed class DirectoryLease : IDisposable
    {
        public void Dispose()
        {
        }
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool MoveFileExW(string existing, string? replacement, int flags);
}

/// <summary>The Authenticode signer of a file; unsigned, unreadable or off Windows reads as no signature.</summary>
public sealed class WindowsAuthenticodeInspector : IAuthenticodeInspector
{
    public AuthenticodeIdentity Inspect(string path)
    {
        if (!OperatingSystem.IsWindows()) return new AuthenticodeIdentity(false, null);
        try
        {
#pragma warning disable SYSLIB0057
            using var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
#pragma warning restore SYSLIB0057
            return new AuthenticodeIdentity(true, certificate.Thumbprint);
        }
        catch (CryptographicException)
        {
            // An unsigned or unreadable file surfaces here as a CryptographicException.
            return new AuthenticodeIdentity(false, null);
        }
    }
}
