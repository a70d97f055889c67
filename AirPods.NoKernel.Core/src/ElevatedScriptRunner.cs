/*
 * Runs a PowerShell script file elevated through the shell's "runas" verb, waits for it to exit,
 * and returns an ElevatedScriptResult. A missing script is reported without starting anything.
 * Once the process starts, the result flag is true and success depends on the exit code.
 * Cancelling the token ends the wait with OperationCanceledException, which propagates to the
 * caller.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace AirPods.NoKernel.Core;

public sealed class ElevatedScriptRunner
{
    public async Task<ElevatedScriptResult> RunAsync(string scriptPath, CancellationToken cancellationToken = default)
    {
        // The file check happens before elevation, so a missing script never triggers an elevation
        // prompt.
        if (!File.Exists(scriptPath))
        {
            return new ElevatedScriptResult(false, -1, Path.GetFileName(scriptPath), "Script not found.", DateTimeOffset.UtcNow);
        }

        try
        {
            // -NoProfile keeps user profile scripts out of the run, and the path is quoted so
            // folders with spaces still work. UseShellExecute is required for the runas verb.
            var startInfo = new ProcessStartInfo
            {
                FileName = WindowsSystemExecutable.Resolve("powershell.exe"),
                Arguments = $"-NoProfile -ExecutionPolicy Bypass -File \"{scriptPath}\"",
                Verb = "runas",
                UseShellExecute = true
            };

            using var process = new Process { StartInfo = startInfo };
            if (!process.Start())
            {
                return new ElevatedScriptResult(false, -1, Path.GetFileName(scriptPath), "Elevation was not started.", DateTimeOffset.UtcNow);
            }

            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            var message = process.ExitCode == 0
                ? "Completed successfully."
                : $"Exit code {process.ExitCode}.";

            // The result is true even for a nonzero exit code.
            return new ElevatedScriptResult(true, process.ExitCode, Path.GetFileName(scriptPath), message, DateTimeOffset.UtcNow);
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            return new ElevatedScriptResult(
                false,
                -1,
                Path.GetFileName(scriptPath),
                PrivacySanitizer.SanitizeExceptionMessage(ex, true),
                DateTimeOffset.UtcNow);
        }
    }
}
