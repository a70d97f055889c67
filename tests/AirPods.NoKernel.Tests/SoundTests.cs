/*
 * Checks the command host that routes sound requests from the bridge protocol to an audio effects
 * client and a setup service. FakeAudio implements both and records one tag per call, so a test
 * can compare the exact sequence the host reached. Malformed requests must fail with
 * invalid_payload before anything is recorded. Setup availability comes from a probe delegate and
 * a clock handed to the host. The last test runs the Windows wiring through a running bridge pipe.
 */
using AirPods.NoKernel.Audio;
using AirPods.NoKernel.Core;
using AirPods.NoKernel.DriverBridge;
using Xunit;

namespace AirPods.NoKernel.Tests;

public sealed class SoundTests
{
    /// <summary>
    /// An endpoint id the host accepts; the malformed test changes its parts to get ids the host
    /// refuses.
    /// </summary>
    private const string Endpoint = "{0.0.0.00000000}.{11111111-1111-1111-1111-111111111111}";

    /// <summary>Records which Audio call each command reached.</summary>
    private sealed class FakeAudio : IAudioEffectsClient, IAudioEffectsSetupService
    {
        public List<string> Calls { get; } = [];
        /// <summary>
        /// Status calls return the not-installed result, carrying the endpoint id (empty when null)
        /// and the call tag as the message.
        /// </summary>
        private Task<AudioEffectsStatusResult> Status(string call, string? id)
        {
            Calls.Add(call);
            return Task.FromResult(AudioEffectsStatusResult.NotInstalled with { EndpointId = id ?? "", Message = call });
        }
        /// <summary>
        /// Setup calls always report Installed and Ready for the given endpoint.
        /// </summary>
        private Task<AudioEffectsSetupResult> Setup(string call, string id)
        {
            Calls.Add(call);
            return Task.FromResult(new AudioEffectsSetupResult(AudioEffectsSetupOutcome.Installed, AudioEffectsInstallState.Ready, id, call));
        }
        public Task<AudioEffectsStatusResult> GetStatusAsync(string? endpointId, CancellationToken c = default) => Status("status", endpointId);
        public Task<AudioEffectsStatusResult> BindEndpointAsync(string endpointId, CancellationToken c = default) => Status("bind", endpointId);
        /// <summary>
        /// The tag includes the decoded revision and override flag, so revision 9 with
        /// volatileOverride true records apply:9:True, which proves the payload was decoded.
        /// </summary>
        public Task<AudioEffectsStatusResult> ApplyProfileAsync(string endpointId, KtapConfiguration configuration, bool volatileOverride, CancellationToken c = default) =>
            Status($"apply:{configuration.Revision}:{volatileOverride}", endpointId);
        public Task<AudioEffectsStatusResult> ClearOverrideAsync(string endpointId, CancellationToken c = default) => Status("clear", endpointId);
        public Task<AudioEffectsStatusResult> SetBypassAsync(string endpointId, bool bypass, CancellationToken c = default) => Status($"bypass:{bypass}", endpointId);
        public Task<AudioEffectsSetupInspection> InspectAsync(string endpointId, CancellationToken c = default)
        {
            Calls.Add("inspect");
            return Task.FromResult(new AudioEffectsSetupInspection(AudioEffectsInstallState.NotInstalled, endpointId, "inspect"));
        }
        public Task<AudioEffectsSetupResult> EnsureInstalledAsync(string endpointId, CancellationToken c = default) => Setup("install", endpointId);
        public Task<AudioEffectsSetupResult> RepairAsync(string endpointId, CancellationToken c = default) => Setup("repair", endpointId);
        public Task<AudioEffectsSetupResult> RemoveAsync(string endpointId, CancellationToken c = default) => Setup("remove", endpointId);
        public Task<AudioEffectsSetupResult> ResumePendingActivationAsync(string endpointId, CancellationToken c = default) => Setup("resume", endpointId);
    }

    /// <summary>
    /// Every request gets the same constant fields and the current protocol version; ToDictionary
    /// would throw on duplicate payload keys.
    /// </summary>
    private static BridgeCommandRequest Request(string command, params (string Key, string Value)[] payload) =>
        new("r", command, "D", payload.ToDictionary(item => item.Key, item => item.Value), BridgeCommandProtocol.ProtocolVersion);

    /// <summary>
    /// Base64 of an encoded configuration with revision 9, the equalizer enabled and the flat
    /// preset.
    /// </summary>
    private static readonly string Ktap = Convert.ToBase64String(KtapCodec.Encode(new KtapConfiguration(9, KtapFlags.EqualizerEnabled, SoundPresetCatalog.Flat)));

    [Fact]
    public async Task EverySoundCommandReachesItsAudioCall()
    {
        var audio = new FakeAudio();
        // The probe always answers true, so the setup commands are available.
        var host = new SoundCommandHost(audio, audio, _ => Task.FromResult(true));
        var e = ("endpointId", Endpoint);
        BridgeCommandRequest[] requests =
        [
            Request(BridgeCommands.SoundStatus), Request(BridgeCommands.SoundBind, e),
            Request(BridgeCommands.SoundApply, e, ("ktap", Ktap), ("volatileOverride", "true")),
            Request(BridgeCommands.SoundClearOverride, e), Request(BridgeCommands.SoundBypass, e, ("bypass", "false")),
            Request(BridgeCommands.SoundInspect, e), Request(BridgeCommands.SoundInstall, e), Request(BridgeCommands.SoundRepair, e),
            Request(BridgeCommands.SoundRemove, e), Request(BridgeCommands.SoundResume, e),
        ];
        foreach (var request in requests)
        {
            // Passing the command as the message identifies which request failed.
            Assert.True((await host.HandleAsync(request, default)).Ok, request.Command);
        }
        Assert.Equal(["status", "bind", "apply:9:True", "clear", "bypass:False", "inspect", "install", "repair", "remove", "resume"], audio.Calls);
        // With setup available, both sound and soundSetup are advertised.
        Assert.Equal(["sound", "soundSetup"], await host.GetFeaturesAsync(default));
    }

    [Fact]
    public async Task MalformedSoundPayloadsAreRefusedBeforeAudio()
    {
        var audio = new FakeAudio();
        var host = new SoundCommandHost(audio, audio, _ => Task.FromResult(true));
        var e = ("endpointId", Endpoint);
        // Covers text that is not base64, base64 strings the host does not accept, a bypass
        // without its flag, and two endpoint ids that differ from the accepted form.
        BridgeCommandRequest[] bad =
        [
            Request(BridgeCommands.SoundApply, e, ("ktap", "not base64!")),
            Request(BridgeCommands.SoundApply, e, ("ktap", new string('A', 428))),
            Request(BridgeCommands.SoundApply, e, ("ktap", Convert.ToBase64String(new byte[60]))),
            Request(BridgeCommands.SoundBypass, e),
            Request(BridgeCommands.SoundBind, ("endpointId", "{0.0.0.00000000}.not-a-guid")),
            Request(BridgeCommands.SoundInstall, ("endpointId", "{0.0.1.00000000}.{11111111-1111-1111-1111-111111111111}")),
        ];
        foreach (var request in bad)
        {
            Assert.Equal("invalid_payload", (await host.HandleAsync(request, default)).ErrorKind);
        }
        // None of them may reach the fake.
        Assert.Empty(audio.Calls);
    }

    [Fact]
    public async Task SetupAvailabilityFollowsThePayloadAndIsCachedForThirtySeconds()
    {
        var root = AudioTests.WritePayload(TestSupport.NewFolder());
        var now = DateTimeOffset.UtcNow;
        var probes = 0;
        var audio = new FakeAudio();
        // Each probe is counted and checks the payload folder, and the clock delegate lets the
        // test move time.
        var host = new SoundCommandHost(audio, audio, async token =>
        {
            probes++;
            return (await new SoundEnhancementsPayloadInspector(root).InspectAsync(token)).VerifiedPayload is not null;
        }, () => now);
        Assert.Contains("soundSetup", await host.GetFeaturesAsync(default));

        // The tampering is not seen at 10 seconds because the earlier probe result is cached; at
        // 41 seconds the cache has expired and the new probe fails.
        File.AppendAllText(Path.Combine(root, "component", "EvnoTix.AudioEffects.Apo.dll"), "tampered");
        now = now.AddSeconds(10);
        Assert.Contains("soundSetup", await host.GetFeaturesAsync(default));
        now = now.AddSeconds(31);
        // soundSetup drops out and install is refused as sound_unavailable; only two probes ran,
        // so the install reused the fresh result.
        Assert.Equal(["sound"], await host.GetFeaturesAsync(default));
        Assert.Equal("sound_unavailable", (await host.HandleAsync(Request(BridgeCommands.SoundInstall, ("endpointId", Endpoint)), default)).ErrorKind);
        Assert.Equal(2, probes);
    }

    [Fact]
    public async Task WindowsWiringAnswersNotOnWindowsThroughThePipe()
    {
        var root = AudioTests.WritePayload(TestSupport.NewFolder());
        // protectedInstall is false here, and the running bridge is disposed when the test ends.
        await using var bridge = new RunningBridge(sound: SoundCommandHost.CreateForWindows(root, protectedInstall: false));
        var hello = (await bridge.SendAsync(BridgeCommands.Hello)).Response.ReadResult<BridgeHelloResult>()!;
        // Hello advertises soundSetup because the payload verifies, even though the client itself
        // cannot act here.
        Assert.True(hello.Has("soundSetup"));
        var status = await bridge.SendAsync(BridgeCommands.SoundStatus, new() { ["endpointId"] = Endpoint });
        // Status comes back with a message that the client works only on Windows, and install
        // reports Failed.
        Assert.Contains("only on Windows", status.Response.ReadResult<AudioEffectsStatusResult>()!.Message);
        var install = await bridge.SendAsync(BridgeCommands.SoundInstall, new() { ["endpointId"] = Endpoint });
        Assert.Equal(AudioEffectsSetupOutcome.Failed, install.Response.ReadResult<AudioEffectsSetupResult>()!.Outcome);
    }
}
