/*
 * Checks whether the certificate that signed a driver catalog is installed in both the
 * LocalMachine Root and TrustedPublisher stores. It matches on the thumbprint from a
 * DriverCatalogSignatureStatus. A PowerShell script run through the injected command runner
 * searches each store and prints both answers as JSON. Only when both are true is the state
 * Trusted, and runner failures or unparseable output become Unknown.
 */
using System.Text.Json;

namespace AirPods.NoKernel.Core;

public sealed class DriverCertificateTrustService
{
    readonly IProcessCommandRunner _runner;
    public DriverCertificateTrustService(IProcessCommandRunner? runner = null) =>
        _runner = runner ?? new ShellProcessCommandRunner();
    public async Task<DriverCertificateTrustStatus> InspectAsync(DriverCatalogSignatureStatus signature, CancellationToken cancellationToken = default)
    {
        // Without a thumbprint there is nothing to match in the stores, so no process is started.
        if (string.IsNullOrWhiteSpace(signature.Thumbprint)) return new DriverCertificateTrustStatus(DriverCertificateTrustState.Unknown, false, false, signature.SignerSubject, null, "Signer certificate not found.");
        if (!OperatingSystem.IsWindows()) return new DriverCertificateTrustStatus(DriverCertificateTrustState.Unknown, false, false, signature.SignerSubject, signature.Thumbprint, "not_windows");
        try
        {
            // Doubles single quotes so the thumbprint stays inside the PowerShell single-quoted
            // literal.
            var thumbprint = signature.Thumbprint.Replace("'", "''", StringComparison.Ordinal);
            // SilentlyContinue makes an unreadable store count as not found instead of failing the
            // script; @(...) forces an array so Count works when zero or one certificate matches.
            var script = "$thumbprint = '" + thumbprint + "'; $root = @(Get-ChildItem Cert:\\LocalMachine\\Root -ErrorAction SilentlyContinue | Where-Object { $_.Thumbprint -eq $thumbprint }).Count -gt 0; $publisher = @(Get-ChildItem Cert:\\LocalMachine\\TrustedPublisher -ErrorAction SilentlyContinue | Where-Object { $_.Thumbprint -eq $thumbprint }).Count -gt 0; [pscustomobject]@{ trustedRoot = $root; trustedPublisher = $publisher } | ConvertTo-Json -Compress";
            var result = await _runner.RunAsync("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -Command \"" + script + "\"", cancellationToken: cancellationToken).ConfigureAwait(false);
            // Output that is not JSON throws JsonException, which the catch below turns into
            // Unknown.
            using var document = JsonDocument.Parse(result.StandardOutput.Trim());
            var root = document.RootElement;
            // Only a JSON true counts; a missing property, null or the string "True" reads as
            // false.
            var trustedRoot = root.TryGetProperty("trustedRoot", out var rootElement) && rootElement.ValueKind == JsonValueKind.True;
            var trustedPublisher = root.TryGetProperty("trustedPublisher", out var publisherElement) && publisherElement.ValueKind == JsonValueKind.True;
            // For example, trustedRoot true with trustedPublisher false gives Invalid; there is no
            // partial state.
            var state = trustedRoot && trustedPublisher ? DriverCertificateTrustState.Trusted : DriverCertificateTrustState.Invalid;
            return new DriverCertificateTrustStatus(state, trustedRoot, trustedPublisher, signature.SignerSubject, signature.Thumbprint, state == DriverCertificateTrustState.Trusted ? "Trusted in LocalMachine Root and TrustedPublisher." : "Test certificate is not trusted in both LocalMachine Root and TrustedPublisher.");
        }
        catch (Exception ex) when (ex is InvalidOperationException or TimeoutException or JsonException) { return new DriverCertificateTrustStatus(DriverCertificateTrustState.Unknown, false, false, signature.SignerSubject, signature.Thumbprint, PrivacySanitizer.SanitizeExceptionMessage(ex, true)); }
    }
}
