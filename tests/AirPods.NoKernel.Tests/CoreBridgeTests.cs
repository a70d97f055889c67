/*
 * Tests the app-side bridge plumbing. It reads and interprets the status file, routes capabilities
 * from the interpreted status, and sends commands through the named-pipe client to a hand-written
 * one-shot server. It also checks the coordinator that turns bridge answers into feature results
 * with fallbacks. Status files come from TestSupport, so the routed states asserted here follow
 * from its sample running status.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using AirPods.NoKernel.Core;
using Xunit;

namespace AirPods.NoKernel.Tests;

public sealed class CoreBridgeTests
{
    [Fact]
    public async Task StatusFileIsProbedInterpretedAndRouted()
    {
        var path = TestSupport.WriteStatus(TestSupport.NewFolder(), TestSupport.RunningStatus());
        var probe = await new FileDriverBridgeProbe(path).ProbeAsync("dev");
        var status = DriverBridgeClient.Interpret(probe, DateTimeOffset.UtcNow);
        // Routing uses only the interpreted bridge status, so capabilities the sample status omits
        // end up unsupported or served by fallback.
        var routed = FeatureCapabilityRouter.Resolve(FeatureRouterInputs.ForBridge(status));

        Assert.Equal(DriverBridgeConnectionState.Connected, status.ConnectionState);
        Assert.Equal(CapabilityState.AvailableViaDriver, routed[NoKernelCapability.NoiseControl].State);
        Assert.Equal(CapabilityState.UnsupportedByDevice, routed[NoKernelCapability.ConversationAwareness].State);
        Assert.Equal(CapabilityState.AvailableViaFallback, routed[NoKernelCapability.ExactCaseState].State);
    }

    [Fact]
    public async Task StaleMissingAndIncompatibleStatusesAreNotConnected()
    {
        var folder = TestSupport.NewFolder();
        // Replacing the current year's digits with an old year ages the status timestamps. The
        // probe then flags the status stale, and interpretation drops it to InstalledNotRunning.
        var stale = TestSupport.WriteStatus(folder, TestSupport.RunningStatus().Replace(DateTimeOffset.UtcNow.Year.ToString(), "2001"));
        var staleProbe = await new FileDriverBridgeProbe(stale).ProbeAsync("dev");
        Assert.Equal("bridge_status_stale", staleProbe!.LastError);
        Assert.Equal(DriverBridgeConnectionState.InstalledNotRunning, DriverBridgeClient.Interpret(staleProbe, DateTimeOffset.UtcNow).ConnectionState);

        // An absent status file reads as NotInstalled rather than as an error.
        var missing = await new FileDriverBridgeProbe(Path.Combine(folder, "none.json")).ProbeAsync("dev");
        Assert.Equal(DriverBridgeConnectionState.NotInstalled, DriverBridgeClient.Interpret(missing, DateTimeOffset.UtcNow).ConnectionState);

        // A status written with protocol 2.0 is interpreted as IncompatibleVersion, and the router
        // then blocks noise control.
        var newer = TestSupport.WriteStatus(TestSupport.NewFolder(), TestSupport.RunningStatus("2.0"));
        var status = DriverBridgeClient.Interpret(await new FileDriverBridgeProbe(newer).ProbeAsync("dev"), DateTimeOffset.UtcNow);
        Assert.Equal(DriverBridgeConnectionState.IncompatibleVersion, status.ConnectionState);
        Assert.Equal(CapabilityState.Blocked, FeatureCapabilityRouter.Resolve(NoKernelCapability.NoiseControl, FeatureRouterInputs.ForBridge(status)).State);
        Assert.True(DriverBridgeClient.IsProtocolCompatible("1.4"));
        Assert.False(DriverBridgeClient.IsProtocolCompatible(""));
    }

    [Fact]
    public async Task PipeClientSendsOneLineAndReadsTheAnswer()
    {
        var pipeName = "nokernel-test-" + Guid.NewGuid().ToString("N");
        var path = TestSupport.WriteStatus(TestSupport.NewFolder(), TestSupport.RunningStatus());
        string? received = null;
        var server = Task.Run(async () =>
        {
            // A single-instance, byte-mode pipe. The client must frame its request as one
            // newline-terminated line for ReadLineAsync to return it.
            await using var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            await pipe.WaitForConnectionAsync();
            // leaveOpen keeps the reader from owning the pipe, whose own await using disposes it.
            using var reader = new StreamReader(pipe, leaveOpen: true);
            received = await reader.ReadLineAsync();
            var request = JsonSerializer.Deserialize<BridgeCommandRequest>(received!, BridgeCommandProtocol.JsonOptions)!;
            var answer = BridgeCommandResponse.Success(request.RequestId, request.Command, new BridgeNoiseModeResult(BridgeNoiseMode.Transparency, "sim"));
            // The reply is also one JSON line, serialized with the protocol's shared options so
            // the client can parse it.
            await pipe.WriteAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(answer, BridgeCommandProtocol.JsonOptions) + "\n"));
        });
        var client = new DriverBridgeCommandClient(new FileDriverBridgeProbe(path), pipeName, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));

        var outcome = await client.SendAsync(BridgeCommands.GetNoiseMode, "dev");
        // Awaiting the server task surfaces any exception thrown on the server side.
        await server;

        Assert.True(outcome.Ok && outcome.Sent);
        // The raw line must carry the command's wire name under a camel-case command key.
        Assert.Contains("\"command\":\"getNoiseMode\"", received);
        Assert.Equal(BridgeNoiseMode.Transparency, outcome.Response.ReadResult<BridgeNoiseModeResult>()!.Mode);
    }

    [Fact]
    public async Task PipeClientDoesNotWaitForABridgeThatIsNotAdvertised()
    {
        // The status file does not exist, so the client never tries to reach the pipe named
        // "none".
        var client = new DriverBridgeCommandClient(new FileDriverBridgeProbe(Path.Combine(TestSupport.NewFolder(), "x.json")), "none");
        var outcome = await client.SendAsync(BridgeCommands.GetStatus, "dev");
        Assert.False(outcome.Ok || outcome.Sent);
        Assert.Equal("bridge_not_installed", outcome.Response.ErrorKind);
    }

    [Fact]
    public async Task CoordinatorSetsNoiseModeAndFallsBackForBattery()
    {
        // The fake answers bridge commands, and FailWith switches it to failing them.
        var commands = new FakeBridgeCommands();
        var coordinator = new DriverFeatureCoordinator(commands, (_, _) => Task.CompletedTask);
        var driver = new CapabilityResolution(NoKernelCapability.NoiseControl, CapabilityState.AvailableViaDriver, "driver", "");

        var set = await coordinator.SetNoiseModeAsync(driver, BridgeNoiseMode.Transparency, "dev");
        Assert.True(set.Ok);
        Assert.Equal(BridgeNoiseMode.Transparency, (await coordinator.GetNoiseModeAsync(driver, "dev")).Mode);

        // Left battery 70 comes from the fake's battery answer.
        var battery = await coordinator.GetBatteryAsync(driver with { Capability = NoKernelCapability.ExactBattery }, BatterySnapshot.Unknown, "dev");
        Assert.Equal(70, battery.Battery.Left.Percent);
        // Once the bridge reports the command as not implemented, the coordinator answers from the
        // supplied snapshot and marks the source Fallback.
        commands.FailWith = "driver_command_not_implemented";
        var fallback = await coordinator.GetBatteryAsync(driver, BatterySnapshot.Unknown, "dev");
        Assert.Equal(FeatureSource.Fallback, fallback.Source);

        // A capability resolved as DriverMissing blocks the set without a bridge call succeeding.
        var blocked = await coordinator.SetNoiseModeAsync(driver with { State = CapabilityState.DriverMissing }, BridgeNoiseMode.Off, "dev");
        Assert.False(blocked.Ok);
    }
}
