/*
 * Test helpers that point user data folders at a per-process temp root and provide a scripted
 * command client. At module load, XDG data and config and HOME are redirected beneath Root, so
 * code under test writes there. Tests then create unique subfolders and write status.json into
 * them, usually with JSON from RunningStatus. FakeBridgeCommands records every command and returns
 * canned results or a forced failure.
 */
using System.Runtime.CompilerServices;
using AirPods.NoKernel.Core;

namespace AirPods.NoKernel.Tests;

/// <summary>Per-test temp folders; the user data folders point into a temp root for the whole run.</summary>
internal static class TestSupport
{
    /// <summary>
    /// The process id keeps separate test processes from sharing a root.
    /// </summary>
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "airpods-nokernel-tests-" + Environment.ProcessId);

    /// <summary>
    /// A module initializer runs before other code in this assembly, so the variables are set
    /// before any test reads user folders.
    /// </summary>
    [ModuleInitializer]
    internal static void RedirectUserFolders()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("HOME", Path.Combine(Root, "home"));
    }

    public static string NewFolder()
    {
        var path = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    public static string WriteStatus(string folder, string json)
    {
        var path = Path.Combine(folder, "status.json");
        File.WriteAllText(path, json);
        return path;
    }

    /// <summary>
    /// The capabilities text is spliced raw into a JSON array, so each name needs its own quotes.
    /// updatedUtc uses the current time in round-trip format.
    /// </summary>
    public static string RunningStatus(string protocol = "1.0", string capabilities = "\"NoiseControl\",\"ExactBattery\"") =>
        $$"""{"installed":true,"running":true,"protocolVersion":"{{protocol}}","driverLoaded":true,"selectedDeviceSupported":true,"capabilities":[{{capabilities}}],"updatedUtc":"{{DateTimeOffset.UtcNow:O}}"}""";
}

/// <summary>An in-memory device behind the command client interface.</summary>
internal sealed class FakeBridgeCommands : IDriverBridgeCommandClient
{
    /// <summary>
    /// SetNoiseMode updates Mode, and other unmatched commands report it back.
    /// </summary>
    public BridgeNoiseMode Mode = BridgeNoiseMode.Off;
    public string? FailWith;
    public List<string> Sent { get; } = [];

    public Task<DriverBridgeCommandOutcome> SendAsync(string command, string? selectedDeviceId,
        IReadOnlyDictionary<string, string?>? payload = null, CancellationToken cancellationToken = default)
    {
        Sent.Add(command);
        // When FailWith is set, every command is still recorded but fails with that message.
        if (FailWith is not null)
            return Task.FromResult(new DriverBridgeCommandOutcome(false, true, 1, BridgeCommandResponse.Failure("r", command, FailWith, "")));
        object result = command switch
        {
            BridgeCommands.SetNoiseMode => new BridgeNoiseModeResult(Mode = Enum.Parse<BridgeNoiseMode>(payload!["mode"]!), "test"),
            BridgeCommands.GetBattery => new BridgeBatteryResult(70, 60, null, false, false, null, "exact", "test"),
            _ => new BridgeNoiseModeResult(Mode, "test"),
        };
        return Task.FromResult(new DriverBridgeCommandOutcome(true, true, 1, BridgeCommandResponse.Success("r", command, result)));
    }
}
