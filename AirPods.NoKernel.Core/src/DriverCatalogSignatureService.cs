/*
 * Reports whether a driver package's catalog file has a valid Authenticode signature. It runs
 * Get-AuthenticodeSignature through the injected command runner and reads the one-line JSON the
 * script prints. A missing package, a missing catalog or a non-Windows host is answered without
 * starting a process. PowerShell's status text maps to Valid, NotSigned or Invalid, and runner
 * failures become Unknown. The signer thumbprint it returns is the input
 * DriverCertificateTrustService checks.
 */
using System.Text.Json;

namespace AirPods.NoKernel.Core;

public sealed class DriverCatalogSignatureService
{
    readonly IProcessCommandRunner _runner;
    public DriverCatalogSignatureService(IProcessCommandRunner? runner = null) =>
        _runner = runner ?? new ShellProcessCommandRunner();
    public async Task<DriverCatalogSignatureStatus> InspectAsync(DriverPackageInfo? package, CancellationToken cancellationToken = default)
    {
        // A null package gives Unknown; a package without a catalog gives NotSigned only when
        // HasDriverSys is true, otherwise Unknown.
        if (package is null || !package.HasCatalog) return new DriverCatalogSignatureStatus(package?.HasDriverSys == true ? DriverCatalogSignatureState.NotSigned : DriverCatalogSignatureState.Unknown, null, "Catalog file not found.", null, null, null);
        var catalogPath = Path.Combine(package.PackageRoot, "driver", "AirPodsAapBridge.cat");
        // Retries with an all-lowercase file name, which only finds a different file on
        // case-sensitive file systems.
        if (!File.Exists(catalogPath)) catalogPath = Path.Combine(package.PackageRoot, "driver", "airpodsaapbridge.cat");
        if (!File.Exists(catalogPath)) return new DriverCatalogSignatureStatus(DriverCatalogSignatureState.NotSigned, null, "Catalog file not found.", null, null, null);
        // Checked after the path is resolved so the Unknown result still names the catalog that
        // was found.
        if (!OperatingSystem.IsWindows()) return new DriverCatalogSignatureStatus(DriverCatalogSignatureState.Unknown, catalogPath, "not_windows", null, null, null);
        // Only InvalidOperationException and TimeoutException are turned into Unknown below; any
        // other exception propagates to the caller.
        try
        {
            // Doubles single quotes so a path containing one stays inside the PowerShell
            // single-quoted literal.
            var safePath = catalogPath.Replace("'", "''", StringComparison.Ordinal);
            var script = "$sig = Get-AuthenticodeSignature -LiteralPath '" + safePath + "'; $subject = ''; $thumbprint = ''; if ($sig.SignerCertificate) { $subject = $sig.SignerCertificate.Subject; $thumbprint = $sig.SignerCertificate.Thumbprint }; [pscustomobject]@{ status = $sig.Status.ToString(); statusMessage = $sig.StatusMessage; signerSubject = $subject; thumbprint = $thumbprint } | ConvertTo-Json -Compress";
            var result = await _runner.RunAsync("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -Command \"" + script + "\"", cancellationToken: cancellationToken).ConfigureAwait(false);
            var text = result.StandardOutput.Trim(); var status = text; string? statusMessage = null, subject = null, thumbprint = null;
            // If the output is not JSON, status falls back to the combined stdout and stderr text,
            // which the mapping below treats as Invalid.
            try { using var document = JsonDocument.Parse(text); var root = document.RootElement; status = root.TryGetProperty("status", out var statusElement) ? statusElement.GetString() ?? "" : ""; statusMessage = root.TryGetProperty("statusMessage", out var messageElement) ? messageElement.GetString() : null; subject = root.TryGetProperty("signerSubject", out var subjectElement) ? subjectElement.GetString() : null; thumbprint = root.TryGetProperty("thumbprint", out var thumbprintElement) ? thumbprintElement.GetString() : null; }
            catch (JsonException) { status = (result.StandardOutput + result.StandardError).Trim(); }
            // Any status besides Valid and NotSigned, such as HashMismatch or an empty string,
            // maps to Invalid.
            var state = status.Equals("Valid", StringComparison.OrdinalIgnoreCase) ? DriverCatalogSignatureState.Valid : status.Equals("NotSigned", StringComparison.OrdinalIgnoreCase) ? DriverCatalogSignatureState.NotSigned : DriverCatalogSignatureState.Invalid;
            // The message prefers PowerShell's status message and falls back to the raw status;
            // blank subject, thumbprint and status become null.
            return new DriverCatalogSignatureStatus(state, catalogPath, string.IsNullOrWhiteSpace(statusMessage) ? status : statusMessage, string.IsNullOrWhiteSpace(subject) ? null : subject, string.IsNullOrWhiteSpace(thumbprint) ? null : thumbprint, string.IsNullOrWhiteSpace(status) ? null : status);
        }
        catch (Exception ex) when (ex is InvalidOperationException or TimeoutException) { return new DriverCatalogSignatureStatus(DriverCatalogSignatureState.Unknown, catalogPath, PrivacySanitizer.SanitizeExceptionMessage(ex, true), null, null, null); }
    }
}
