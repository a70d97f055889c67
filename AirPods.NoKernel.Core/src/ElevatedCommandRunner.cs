/*
 * Runs an executable elevated through the shell's "runas" verb, waits for it to exit, and returns
 * an ElevatedScriptResult. The first flag means the process started, not that it succeeded; the
 * exit code and message carry the outcome. Cancelling the token ends the wait with
 * OperationCanceledException, which is not caught here.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace AirPods.NoKernel.Core;

public sealed class ElevatedCommandRunner : IElevatedCommandRunner
{
    public async Task<ElevatedScriptResult> RunAsync(
        string fileName,
        string arguments,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Verb only takes effect with UseShellExecute enabled, so no output can be redirected
            // and only the exit code comes back.
            var startInfo = new ProcessStartInfo
            {
                FileName = WindowsSystemExecutable.Resolve(fileName),
                Arguments = arguments,
                Verb = "runas",
                UseShellExecute = true
            };

            using var process = new Process { StartInfo = startInfo };
            // A false Start is reported as not started, with exit code -1.
            if (!process.Start())
            {
                return new ElevatedScriptResult(false, -1, Path.GetFileName(fileName), "Elevation was not started.", DateTimeOffset.UtcNow);
            }

            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            var message = process.ExitCode == 0
                ? "Completed successfully."
                : $"Exit code {process.ExitCode}.";

            // The result is true even for a nonzero exit code.
            return new ElevatedScriptResult(true, process.ExitCode, Path.GetFileName(fileName), message, DateTimeOffset.UtcNow);
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            return new ElevatedScriptResult(
                false,
                -1,
                Path.GetFileName(fileName),
                PrivacySanitizer.SanitizeExceptionMessage(ex, true),
                DateTimeOffset.UtcNow);
        }
    }
}
