/*
 * Checks on Windows whether the AAP bridge driver stack is present or needs loading. It combines
 * three signals: whether the bridge device path exists, how many times the interface GUID appears
 * in pnputil's interface list, and a problem code read from pnputil's Bluetooth device listing.
 * Each probe catches its own expected failures and keeps its default, so a partial result is still
 * returned. On other platforms it returns false and zero for every field.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace AirPods.NoKernel.Core;

public sealed class PnputilAdvancedDriverKernelProbe : IAdvancedDriverKernelProbe
{
    /// <summary>
    /// Matched as plain text in pnputil output by CountOccurrences. The match is case-sensitive.
    /// </summary>
    public const string AapInterfaceGuid = "e2e7d79b-8e16-4c54-a95c-227f4ea3e4bb";
    private readonly IProcessCommandRunner _runner;

    public PnputilAdvancedDriverKernelProbe(IProcessCommandRunner? runner = null)
    {
        _runner = runner ?? new ShellProcessCommandRunner();
    }

    public async Task<AdvancedDriverKernelStatus> ProbeAsync(CancellationToken cancellationToken = default)
    {
        if (!OperatingSystem.IsWindows())
        {
            return new AdvancedDriverKernelStatus(false, 0, false, 0);
        }

        var symlink = false;
        try
        {
            // Any IOException or UnauthorizedAccessException leaves symlink false.
            symlink = Directory.Exists(@"\\.\AirPodsAapBridge");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }

        var interfaceCount = 0;
        try
        {
            var result = await _runner.RunAsync("pnputil.exe", "/enum-interfaces", cancellationToken: cancellationToken).ConfigureAwait(false);
            // Both streams are searched. The newline between them keeps a match from running
            // across the join.
            var text = result.StandardOutput + "\n" + result.StandardError;
            interfaceCount = CountOccurrences(text, AapInterfaceGuid);
        }
        catch (Exception ex) when (ex is InvalidOperationException or TimeoutException)
        {
        }

        var problemCode = 0;
        try
        {
            var result = await _runner.RunAsync("pnputil.exe", "/enum-devices /problem /class Bluetooth /drivers", cancellationToken: cancellationToken).ConfigureAwait(false);
            var text = result.StandardOutput + "\n" + result.StandardError;
            problemCode = ParseAapBridgeProblemCode(text);
        }
        catch (Exception ex) when (ex is InvalidOperationException or TimeoutException)
        {
        }

        // The problem code counts only when neither the device path nor the interface was found.
        var stackNeedsLoad = symlink || interfaceCount > 0;
        if (!stackNeedsLoad)
        {
            stackNeedsLoad = problemCode is 38 or 52;
        }

        return new AdvancedDriverKernelStatus(symlink, interfaceCount, stackNeedsLoad, problemCode);
    }

    internal static int CountOccurrences(string text, string value)
    {
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(value))
        {
            return 0;
        }

        // Counts non-overlapping matches. For "aXbXc" and "X" the split gives three parts, so the
        // count is 2.
        return text.Split(value, StringSplitOptions.None).Length - 1;
    }

    internal static int ParseAapBridgeProblemCode(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return 0;
        }

        var best = 0;
        // pnputil separates devices with blank lines. The pattern also accepts CRLF line endings
        // and whitespace-only lines.
        var blocks = Regex.Split(text, @"\r?\n\s*\r?\n");
        foreach (var block in blocks)
        {
            if (!HasFailedPriorUnload(block))
            {
                continue;
            }

            // Only the first Problem Code in each block is read.
            var match = Regex.Match(block, @"Problem Code:\s*(\d+)");
            if (!match.Success || !int.TryParse(match.Groups[1].Value, out var code))
            {
                continue;
            }

            // 38 wins at once over any 52 found earlier or later. Any other code is ignored, so
            // blocks with only code 10 give 0.
            if (code == 38)
            {
                return 38;
            }

            if (code == 52)
            {
                best = 52;
            }
        }

        return best;
    }

    internal static bool HasFailedPriorUnload(string text)
    {
        // Accepts either spelling of the bridge name, ignoring case.
        return !string.IsNullOrWhiteSpace(text)
            && (text.Contains("AirPodsAapBridge", StringComparison.OrdinalIgnoreCase)
                || text.Contains("AirPods AAP Bridge", StringComparison.OrdinalIgnoreCase));
    }
}
