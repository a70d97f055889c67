/*
 * Starts an in-process bridge, made of a status file writer and a named-pipe command server over a
 * simulated or faked driver backend, and drives it through the same command client the app uses.
 * RunningBridge writes a running status before either loop starts, so the client's status probe
 * finds the bridge at once. The status loop, the pipe server and the Shutdown command all share
 * one cancellation source, and disposal cancels it too. The later tests run the real driver
 * backend against a fake native layer, and fold raw notification frames into wear, battery and
 * noise state.
 */
using System.Runtime.InteropServices;
using AirPods.NoKernel.Core;
using AirPods.NoKernel.DriverBridge;
using Microsoft.Win32.SafeHandles;
using Xunit;

namespace AirPods.NoKernel.Tests;

/// <summary>A running Bridge as Program starts it: status host and pipe server on a temp path and pipe.</summary>
internal sealed class RunningBridge : IAsyncDisposable
{
    /// <summary>
    /// Shared by the status loop, the pipe server and the server's shutdown callback. Cancelling it
    /// from any of them ends both loops and lets _run complete.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _run;
    public readonly string StatusPath = Path.Combine(TestSupport.NewFolder(), "status.json");
    /// <summary>
    /// Each instance gets a fresh pipe name from the first 12 hex digits of a new GUID, so bridges
    /// in tests running side by side never answer each other's clients.
    /// </summary>
    public readonly string Pipe = "nokernel-test-" + Guid.NewGuid().ToString("N")[..12];
    public readonly BridgeCommandServer Server;
    public readonly DriverBridgeCommandClient Client;

    public RunningBridge(IDriverBackend? backend = null, SoundCommandHost? sound = null, IBridgeClientVerifier? verifier = null)
    {
        // Default simulated state: the first flag reports the driver loaded, every capability is
        // on, noise mode is transparency, one bud is in ear and the left battery is at 41. The
        // first test reads these values back.
        backend ??= new SimulationDriverBackend(true, true, SimulationDriverBackend.AllCapabilityNames(), BridgeNoiseMode.Transparency,
            wearState: BridgeWearState.OneInEar, batteryLeft: 41);
        var host = new DriverBridgeHost(backend, StatusPath, BridgeProtocol.DefaultProtocolVersion, ["D"]);
        // The shutdown callback cancels the shared token, which is how a Shutdown command stops
        // both loops after it has answered. A null sound host or verifier is passed straight
        // through; a null sound host makes sound commands answer sound_unavailable.
        Server = new BridgeCommandServer(backend, BridgeProtocol.DefaultProtocolVersion, Pipe, () => _stop.Cancel(), sound, verifier);
        // A constructor cannot await, so the first running status is written synchronously.
        // Without it the client's probe could find no status file and refuse with
        // bridge_not_installed instead of sending.
        host.WriteAsync("D", running: true).GetAwaiter().GetResult();
        // _run completes only when both loops have returned, and it faults if either loop throws.
        _run = Task.WhenAll(host.RunAsync("D", TimeSpan.FromSeconds(1), _stop.Token), Server.RunAsync(_stop.Token));
        // The client reads the same status file to decide whether the bridge is up before it opens
        // the pipe. It is given two separate timeouts.
        Client = new DriverBridgeCommandClient(new FileDriverBridgeProbe(StatusPath), Pipe, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10));
    }

    /// <summary>
    /// Every command targets "D", the id the host was told to write its status for.
    /// </summary>
    public Task<DriverBridgeCommandOutcome> SendAsync(string command, Dictionary<string, string?>? payload = null) =>
        Client.SendAsync(command, "D", payload);

    /// <summary>
    /// Completes when both loops end. The shutdown test awaits it to prove that the Shutdown
    /// command alone stopped the bridge.
    /// </summary>
    public Task Stopped => _run;

    /// <summary>
    /// Cancels first and then awaits, so neither the pipe server nor the status writer outlives the
    /// test. An exception thrown by either loop surfaces here.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        await _run;
    }
}

public sealed class BridgeTests
{
    /// <summary>
    /// Reads every query command against the default simulated state, then checks that each set
    /// command changes what the following get returns.
    /// </summary>
    [Fact]
    public async Task DriverCommandsAnswerWithTheSimulatedState()
    {
        await using var bridge = new RunningBridge();
        var hello = (await bridge.SendAsync(BridgeCommands.Hello)).Response.ReadResult<BridgeHelloResult>()!;
        Assert.Equal("simulation", hello.Backend);
        Assert.Equal(["driverCommands"], hello.Features);
        Assert.True((await bridge.SendAsync(BridgeCommands.GetStatus)).Response.ReadResult<BridgeStatusResult>()!.DriverLoaded);
        Assert.Contains("ExactBattery", (await bridge.SendAsync(BridgeCommands.GetCapabilities)).Response.ReadResult<BridgeCapabilitiesResult>()!.Capabilities);
        Assert.Equal(41, (await bridge.SendAsync(BridgeCommands.GetBattery)).Response.ReadResult<BridgeBatteryResult>()!.LeftPercent);
        // Wear state comes from the outcome's parsed State, not through ReadResult like the other
        // answers.
        Assert.Equal(BridgeWearState.OneInEar, (await bridge.SendAsync(BridgeCommands.GetWearState)).State!.State);
        Assert.Equal(BridgeCaseState.Closed, (await bridge.SendAsync(BridgeCommands.GetCaseState)).Response.ReadResult<BridgeCaseResult>()!.State);
        Assert.True((await bridge.SendAsync(BridgeCommands.GetAapInterfaces)).Ok);
        Assert.True((await bridge.SendAsync(BridgeCommands.GetReadiness)).Response.ReadResult<BridgeAapReadinessResult>()!.AapSessionReady);

        Assert.Equal(BridgeNoiseMode.Transparency, (await bridge.SendAsync(BridgeCommands.GetNoiseMode)).Response.ReadResult<BridgeNoiseModeResult>()!.Mode);
        // Payload values travel as strings. "adaptive" must parse into BridgeNoiseMode.Adaptive
        // for the next read to match.
        Assert.True((await bridge.SendAsync(BridgeCommands.SetNoiseMode, new() { ["mode"] = "adaptive" })).Ok);
        Assert.Equal(BridgeNoiseMode.Adaptive, (await bridge.SendAsync(BridgeCommands.GetNoiseMode)).Response.ReadResult<BridgeNoiseModeResult>()!.Mode);
        Assert.True((await bridge.SendAsync(BridgeCommands.SetConversationAwareness, new() { ["enabled"] = "true" })).Ok);
        Assert.True((await bridge.SendAsync(BridgeCommands.GetConversationAwareness)).Response.ReadResult<BridgeConversationResult>()!.Enabled);
    }

    /// <summary>
    /// Each request the bridge cannot serve gets its own typed ErrorKind in the response rather
    /// than a transport failure.
    /// </summary>
    [Fact]
    public async Task BadRequestsGetTypedErrors()
    {
        await using var bridge = new RunningBridge();
        // SetNoiseMode with no payload at all counts as invalid_payload, and so does a boolean
        // field whose value is not a boolean.
        Assert.Equal("invalid_payload", (await bridge.SendAsync(BridgeCommands.SetNoiseMode)).Response.ErrorKind);
        Assert.Equal("invalid_payload", (await bridge.SendAsync(BridgeCommands.SetConversationAwareness, new() { ["enabled"] = "maybe" })).Response.ErrorKind);
        Assert.Equal("unsupported_command", (await bridge.SendAsync("dance")).Response.ErrorKind);
        // No SoundCommandHost was supplied, so sound commands answer sound_unavailable.
        Assert.Equal("sound_unavailable", (await bridge.SendAsync(BridgeCommands.SoundStatus)).Response.ErrorKind);
        // Calls HandleRequestAsync directly, bypassing the client, so the request can claim
        // protocol version 2.0, which the server refuses.
        var old = await bridge.Server.HandleRequestAsync(new BridgeCommandRequest("r", BridgeCommands.GetStatus, "D", null, "2.0"));
        Assert.Equal("incompatible_version", old.ErrorKind);

        // A backend whose first flag is false answers driver commands with driver_not_loaded.
        await using var unloaded = new RunningBridge(new SimulationDriverBackend(false, true, SimulationDriverBackend.AllCapabilityNames()));
        Assert.Equal("driver_not_loaded", (await unloaded.SendAsync(BridgeCommands.GetBattery)).Response.ErrorKind);
    }

    [Fact]
    public async Task ShutdownAnswersThenStopsAndMarksTheStatusNotRunning()
    {
        // Not wrapped in await using, because the Shutdown command itself is expected to stop both
        // loops.
        var bridge = new RunningBridge();
        Assert.True((await bridge.SendAsync(BridgeCommands.Shutdown)).Ok);
        await bridge.Stopped.WaitAsync(TimeSpan.FromSeconds(10));
        // After stopping, the status file must read not running.
        Assert.False((await new FileDriverBridgeProbe(bridge.StatusPath).ProbeAsync("D"))!.Running);
        // Because the status says not running, the client refuses before touching the pipe, so
        // Sent is false.
        var after = await bridge.SendAsync(BridgeCommands.GetStatus);
        Assert.Equal(("bridge_not_running", false), (after.Response.ErrorKind, after.Sent));
    }

    [Fact]
    public async Task UntrustedClientsAreRefusedUnlessAnyClientIsTrusted()
    {
        var refused = new List<string>();
        // The strict policy's executable path and folder match nothing this test process runs
        // from, so the verifier refuses the connection and reports its reason through the
        // callback.
        var strict = new WindowsBridgeClientVerifier(new BridgeClientPolicy("/opt/other/bridge", TestSupport.NewFolder()), (verdict, _) => refused.Add(verdict.Reason));
        await using (var bridge = new RunningBridge(verifier: strict))
        {
            Assert.Equal("client_not_trusted", (await bridge.SendAsync(BridgeCommands.GetStatus)).Response.ErrorKind);
            Assert.Equal(["unknown_client"], refused);
        }

        // trustAnyClient accepts the same test process even though its path still does not match.
        var open = new WindowsBridgeClientVerifier(new BridgeClientPolicy("/opt/other/bridge", null, trustAnyClient: true));
        await using var trusting = new RunningBridge(verifier: open);
        Assert.True((await trusting.SendAsync(BridgeCommands.GetStatus)).Ok);
        // Direct policy checks. An exact executable-path match is trusted. A peer flagged true
        // that carries the policy's package family name constant is trusted from any path. A
        // flagged peer under the second path with another family name is refused.
        var policy = new BridgeClientPolicy("/opt/b/bridge", "/pf");
        Assert.True(policy.Evaluate(new PipePeerIdentity(1, "/opt/b/bridge", false, "")).Trusted);
        Assert.True(policy.Evaluate(new PipePeerIdentity(1, "/x", true, BridgeClientPolicy.EvnoTixPackageFamilyName)).Trusted);
        Assert.False(policy.Evaluate(new PipePeerIdentity(1, "/pf/EvnoTix/app", true, "Other_1")).Trusted);
    }

    /// <summary>Two driver interfaces, one of them the selected earbuds', answering like the driver.</summary>
    private sealed class FakeDriver : INativeInterop
    {
        /// <summary>
        /// The two paths differ only in the embedded hardware address. Ours carries the selected
        /// earbuds' address as bare hex digits; Theirs carries another.
        /// </summary>
        public const string Ours = @"\\?\BTHENUM#{x}_LOCALMFG&0002#7&1&0&AABBCCDDEEFF_C00000000#{e2e7d79b}";
        public const string Theirs = @"\\?\BTHENUM#{x}_LOCALMFG&0002#7&1&0&112233445566_C00000000#{e2e7d79b}";
        /// <summary>
        /// Records the last noise mode sent, so a test can check that a set command reached the
        /// driver layer.
        /// </summary>
        public AapNoiseMode Mode = AapNoiseMode.Transparency;
        /// <summary>
        /// Reported through GetVersion. The backend derives the capability names asserted in the
        /// test from these bits together with the fake's other answers.
        /// </summary>
        public uint Capabilities = 0x0402;
        /// <summary>
        /// Theirs is listed first, so simply taking the first interface would choose the wrong
        /// device.
        /// </summary>
        public IReadOnlyList<string> GetInterfacePaths() => [Theirs, Ours];
        public SafeFileHandle OpenDeviceExact(string path, out int openError)
        {
            openError = 0;
            // Fake handle values 1 and 2 tell the interfaces apart in later calls. Passing
            // ownsHandle false keeps disposal from trying to close them as real handles.
            return new SafeFileHandle(path == Ours ? 1 : 2, false);
        }
        public bool GetVersion(SafeFileHandle handle, out AapBridgeVersion version, out int lastError)
        {
            version = new AapBridgeVersion { AbiVersion = 7, DriverVersionMinor = 10, DriverVersionPatch = 1, Capabilities = Capabilities };
            lastError = 0;
            return true;
        }
        public bool GetStatusExtended(SafeFileHandle handle, out AapBridgeStatusInfoExtended status, out int lastError)
        {
            // Only handle 1 reports its Bluetooth interface available, which makes it the single
            // ready interface the readiness check counts.
            var ours = handle.DangerousGetHandle() == 1;
            status = new AapBridgeStatusInfoExtended { State = 2, TransportAttached = 1, BthInterfaceAvailable = ours ? 1u : 0u, ActiveNoiseMode = (uint)Mode, Psm = 0x1001 };
            lastError = 0;
            return true;
        }
        public bool SetNoiseMode(SafeFileHandle handle, AapBridgeSetNoiseMode request, out int lastError)
        {
            // The mode is recorded whichever handle is used, but only handle 1 reports success.
            Mode = request.Mode;
            lastError = 0;
            return handle.DangerousGetHandle() == 1;
        }
        public bool SetTransportConfig(SafeFileHandle handle, AapBridgeTransportConfig config, out int lastError) { lastError = 0; return true; }
        public bool GetBatteryStatus(SafeFileHandle handle, ref AapBridgeBatteryStatus status, out int lastError, out uint bytesReturned)
        {
            status.ValidMask = 0b111;
            (status.LeftPercent, status.LeftState) = (50, 1);
            (status.RightPercent, status.RightState) = (60, 2);
            (status.CasePercent, status.CaseState) = (AapBridgeBatteryConstants.BatteryLevelUnknown, AapBridgeBatteryConstants.BatteryStateNotPresent);
            // bytesReturned equals the full struct size, so the reply is complete.
            bytesReturned = (uint)Marshal.SizeOf<AapBridgeBatteryStatus>();
            lastError = 0;
            return true;
        }
        /// <summary>
        /// No notification frame is ever available.
        /// </summary>
        public bool ReadFrame(SafeFileHandle handle, ref AapBridgeReadFrame frame, out int lastError) { lastError = 0; return false; }
    }

    [Fact]
    public async Task RealTransportPicksTheSelectedInterfaceAndMapsBatteryAndNoise()
    {
        var driver = new FakeDriver();
        using var backend = new RealDriverBackend(new DeviceIoControlTransport(driver));
        // The probe has to find the interface whose path embeds the given address.
        var snapshot = backend.Probe("AA:BB:CC:DD:EE:FF");
        Assert.True(snapshot.DriverLoaded && snapshot.SelectedDeviceSupported);
        Assert.Equal(["NoiseControl", "ExactBattery", "ExactCaseState"], snapshot.Capabilities);

        var battery = (await backend.GetBatteryAsync("AA:BB:CC:DD:EE:FF")).Value!;
        // Left state 1 must read as charging and right state 2 as not charging. The unknown case
        // level becomes null.
        Assert.Equal((50, true, 60, false, (int?)null), (battery.LeftPercent, battery.LeftCharging, battery.RightPercent, battery.RightCharging, battery.CasePercent));
        Assert.Equal(BridgeCaseState.Closed, (await backend.GetCaseStateAsync("AA:BB:CC:DD:EE:FF")).Value!.State);
        Assert.Equal(BridgeNoiseMode.Transparency, (await backend.GetNoiseModeAsync("AA:BB:CC:DD:EE:FF")).Value!.Mode);
        Assert.True((await backend.SetNoiseModeAsync(BridgeNoiseMode.NoiseCancellation, "AA:BB:CC:DD:EE:FF")).Ok);
        Assert.Equal(AapNoiseMode.NoiseCancellation, driver.Mode);
        // An address that matches neither path finds no ready interface.
        Assert.Equal("no_ready_aap_interface", (await backend.GetNoiseModeAsync("11:11:11:11:11:11")).ErrorMessage);

        var readiness = (await backend.GetReadinessAsync("AA:BB:CC:DD:EE:FF")).Value!;
        // Both interfaces are enumerated, but only handle 1 reports its interface available.
        Assert.Equal((2, 1, true), (readiness.InterfaceCount, readiness.ReadyInterfaceCount, readiness.AapSessionReady));
    }

    [Fact]
    public async Task NoDriverReadsAsNotLoaded()
    {
        // Uses the default native layer. On a machine with no driver interfaces, probing reports
        // not loaded and commands fail.
        using var backend = new RealDriverBackend(new DeviceIoControlTransport(new DefaultNativeInterop()));
        var snapshot = backend.Probe("D");
        Assert.Equal((false, "driver_transport_not_available"), (snapshot.DriverLoaded, snapshot.LastError));
        Assert.False((await backend.GetBatteryAsync("D")).Ok);
    }

    [Fact]
    public void NotificationFramesFoldIntoWearBatteryAndNoise()
    {
        var state = new AapNotificationState("g");
        // Prefixes each body with the same fixed four-byte header.
        byte[] Frame(params byte[] body) => [0x04, 0x00, 0x04, 0x00, .. body];
        Assert.True(state.Accept(Frame(AapMessage.Opcodes.EarDetection, 0, 1, 0), DateTimeOffset.UtcNow));
        Assert.Equal(BridgeWearState.OneInEar, state.ReadWear(DateTimeOffset.UtcNow)!.State);
        Assert.True(state.Accept(Frame(AapMessage.Opcodes.BatteryInfo, 0, 1, AapMessage.BatteryComponents.Left, 1, 77, 1, 1), DateTimeOffset.UtcNow));
        Assert.Equal((77, true), (state.ReadBattery()!.LeftPercent, state.ReadBattery()!.LeftCharging));
        Assert.True(state.Accept(Frame(AapMessage.Opcodes.NoiseControlStatus, 0, AapMessage.NoiseCharacteristic, AapMessage.NoiseAnc, 0, 0, 0), DateTimeOffset.UtcNow));
        Assert.Equal(BridgeNoiseMode.NoiseCancellation, state.ReadNoise());
        // A frame with an opcode outside those handled here is not accepted.
        Assert.False(state.Accept(Frame(0x99, 0), DateTimeOffset.UtcNow));
    }
}
