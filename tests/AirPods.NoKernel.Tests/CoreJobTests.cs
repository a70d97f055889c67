/*
 * Unit tests for the core's pure policies, evaluators and coordinators, from driver setup and
 * bridge startup through connection handling, device presentation, wear, settings and privacy.
 * Each test builds its inputs inline or through a small fake declared next to it. Time-based
 * policies are driven by explicit offsets from the shared Now instead of by real waiting, so the
 * outcomes do not depend on timing. Coordinators that write logs get a fresh temporary file each
 * time, so no state leaks between tests except the static lockout, which its test clears.
 */
using AirPods.NoKernel.Core;
using Xunit;

namespace AirPods.NoKernel.Tests;

public sealed class CoreJobTests
{
    /// <summary>
    /// Captured once when the class is initialised, so every offset in these tests is relative to
    /// one fixed instant.
    /// </summary>
    private static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;

    /// <summary>
    /// The fourth value is the sys flag; passing false makes the evaluator report
    /// DriverBridgeMissing.
    /// </summary>
    private static DriverPackageInfo Package(bool sys = true) => new("/pkg", "test", true, sys, true, null, true, true);

    [Fact]
    public void SetupEvaluationStopsAtTheFirstFailingCheck()
    {
        var connected = DriverBridgeStatus.NotInstalled(Now) with { ConnectionState = DriverBridgeConnectionState.Connected, BridgeInstalled = true, BridgeRunning = true };
        var signed = new DriverCatalogSignatureStatus(DriverCatalogSignatureState.Valid, "/c.cat", "Valid", "CN=T", "AB", "Valid");
        var kernel = new AdvancedDriverKernelStatus(false, 0, false);
        // Every other input is held passing, with a valid signature and a connected bridge, so
        // each assertion isolates which failing check the evaluator reports.
        AdvancedDriverSetupState Resolve(DriverPackageInfo? package, WindowsTestModeStatus testMode, AdvancedDriverKernelStatus k) =>
            AdvancedDriverSetupEvaluator.ResolveState(package!, testMode, signed, k, connected, null!, false, false, true, true);

        // A null package decides the state before test mode is even considered.
        Assert.Equal(AdvancedDriverSetupState.DriverPackageMissing, Resolve(null, new(true, false), kernel));
        Assert.Equal(AdvancedDriverSetupState.DriverBridgeMissing, Resolve(Package(sys: false), new(true, false), kernel));
        // With the package present and test mode on, this kernel problem code is expected to give
        // RestartRequired.
        Assert.Equal(AdvancedDriverSetupState.RestartRequired, Resolve(Package(), new(true, false), kernel with { ProblemCode = 38 }));
        Assert.Equal(AdvancedDriverSetupState.TestModeOff, Resolve(Package(), new(false, false), kernel));
        // A null test-mode reading is reported separately from test mode off.
        Assert.Equal(AdvancedDriverSetupState.TestModeUnknown, Resolve(Package(), new(null, false), kernel));
    }

    /// <summary>
    /// Running flips to startOk on every StartBridge call. It drives both the interpreted status
    /// and the pipe wait, so the orchestrator sees the effect of its own start attempts. Readiness
    /// always reports the given ready flag.
    /// </summary>
    private sealed class StartupHost(bool startOk, bool ready) : IAdvancedDriverStartupHost
    {
        public bool Running;
        public int Starts;
        public Task<DriverBridgeStatus> QueryBridgeStatusAsync(CancellationToken c) => Task.FromResult(
            DriverBridgeClient.Interpret(new DriverBridgeProbeResult(true, Running, "1.0", true, true, [], "", null), Now));
        public Task<BridgeAapReadinessResult?> QueryReadinessAsync(CancellationToken c) =>
            Task.FromResult<BridgeAapReadinessResult?>(new(true, true, 1, 1, true, ready, 0, "success", ""));
        public Task<DriverBridgeCommandOutcome> SendCommandAsync(string command, CancellationToken c) =>
            new FakeBridgeCommands().SendAsync(command, "dev", null, c);
        /// <summary>
        /// Starts counts attempts, so a test can check how many times the orchestrator retried.
        /// </summary>
        public DriverBridgeStartResult StartBridge() { Starts++; Running = startOk; return new(startOk, startOk ? "" : "start failed"); }
        public bool IsAirPodsStereoActive() => true;
        public Task<bool> SwitchToAirPodsStereoAsync(CancellationToken c) => Task.FromResult(true);
        public void ClearBridgeStatus() { }
        public void StopOwnedBridge() => Running = false;
        public Task<bool> WaitForBridgePipeAsync(TimeSpan t, CancellationToken c) => Task.FromResult(Running);
    }

    /// <summary>
    /// Every span is zero except a single 50 ms one, so orchestration runs without real delays.
    /// </summary>
    private static readonly DriverBridgeAutoStartupTimings Quick = new(TimeSpan.Zero, TimeSpan.Zero, TimeSpan.Zero, TimeSpan.Zero, TimeSpan.Zero, TimeSpan.FromMilliseconds(50), TimeSpan.Zero);

    [Fact]
    public async Task StartupOrchestrationStartsTheBridgeAndReportsReadiness()
    {
        var host = new StartupHost(startOk: true, ready: true);
        var report = await new AdvancedDriverStartupOrchestrator(Quick).RunStartupAsync(new NoKernelSettings(), host, AdvancedDriverPrecheck.Unknown);
        Assert.Equal("ready", report.Result);
        Assert.Equal(DriverBridgeAutoPhase.AapSessionReady, report.Phase);

        var failing = new StartupHost(startOk: false, ready: false);
        var failed = await new AdvancedDriverStartupOrchestrator(Quick).RunStartupAsync(new NoKernelSettings(), failing, AdvancedDriverPrecheck.Unknown);
        // A failing start is retried once: two attempts, a retry count of 1, and the run ends in
        // DriverUnavailable.
        Assert.Equal((DriverBridgeAutoPhase.DriverUnavailable, 1, 2), (failed.Phase, failed.RetryCount, failing.Starts));

        // Only the test-mode precheck changes, and it is enough to turn the result into
        // setup_required.
        var precheck = AdvancedDriverPrecheck.Unknown with { TestModeOn = false };
        var setup = await new AdvancedDriverStartupOrchestrator(Quick).RunStartupAsync(new NoKernelSettings(), new StartupHost(true, true), precheck);
        Assert.Equal("setup_required", setup.Result);
    }

    [Fact]
    public void RecoveryLadderWakesThenCoolsDownWithoutAnOpenedSession()
    {
        // With two wakes allowed per burst, four evaluations at the same instant give wake, wake,
        // cool-down and then hold.
        var ladder = new AapRecoveryLadder(TimeSpan.Zero, TimeSpan.FromMinutes(1), wakesPerBurst: 2);
        var inputs = new AapRecoveryInputs(true, true, true, false, false, true, false, false);
        Assert.Equal(AapRecoveryStep.Wake, ladder.Evaluate(inputs, Now).Step);
        Assert.Equal(AapRecoveryStep.Wake, ladder.Evaluate(inputs, Now).Step);
        Assert.Equal(AapRecoveryStep.CoolDown, ladder.Evaluate(inputs, Now).Step);
        Assert.Equal(AapRecoveryStep.Hold, ladder.Evaluate(inputs, Now).Step);
    }

    [Fact]
    public async Task InstallManifestIsWrittenReadAndValidated()
    {
        var path = Path.Combine(TestSupport.NewFolder(), "install.json");
        var manifest = new BridgeInstallManifest
        {
            PackageRoot = "/opt/bridge", BridgeExecutablePath = "/opt/bridge/AirPods.NoKernel.DriverBridge.exe",
            ProtocolVersion = BridgeCommandProtocol.ProtocolVersion, InstallState = "installed", DriverInf = "oem12.inf"
        };
        // Written through the atomic writer and then read back. The read's Error text doubles as
        // the assertion message.
        await BridgeInstallManifestSerializer.WriteAtomicAsync(path, manifest);
        var read = BridgeInstallManifestSerializer.Read(path);
        Assert.True(read.IsCompatible, read.Error);
        Assert.Equal("oem12.inf", read.Manifest!.DriverInf);

        // Validation must flag an unknown protocol version, a driver INF name without an .inf
        // extension and an unknown schema version.
        Assert.NotEmpty(BridgeInstallManifestSerializer.Validate(manifest with { ProtocolVersion = "9.0" }));
        Assert.NotEmpty(BridgeInstallManifestSerializer.Validate(manifest with { DriverInf = "driver.txt" }));
        Assert.NotEmpty(BridgeInstallManifestSerializer.Validate(manifest with { SchemaVersion = 3 }));
        // An absent manifest file reads as not compatible instead of throwing.
        Assert.False(BridgeInstallManifestSerializer.Read(Path.Combine(TestSupport.NewFolder(), "none.json")).IsCompatible);
    }

    /// <summary>
    /// A single low-shelf band at 105 Hz, shared by the codec and response tests.
    /// </summary>
    private static readonly EqPreset Bass = new() { Id = "bass", Name = "Bass", Bands = [new ParametricEqBand("band-1", EqFilterType.LowShelf, 105, 6, 0.7)] };

    [Fact]
    public void KtapRoundTripsAndRejectsABadCrc()
    {
        // Revision 7 and balance 10 are the values checked after the round trip.
        var configuration = new KtapConfiguration(7, KtapFlags.EqualizerEnabled | KtapFlags.Crossfeed, Bass, 10, 12);
        var bytes = KtapCodec.Encode(configuration);
        Assert.True(KtapCodec.TryDecode(bytes, out var decoded));
        Assert.Equal((7UL, configuration.Flags, 10), (decoded!.Revision, decoded.Flags, decoded.BalancePercent));
        // Compared to three decimal places, so encoding may round the frequency slightly.
        Assert.Equal(105, decoded.Preset.Bands.Single().FrequencyHz, 3);

        // Flipping every bit of the last byte must make TryDecode fail.
        bytes[^1] ^= 0xFF;
        Assert.False(KtapCodec.TryDecode(bytes, out _));
    }

    [Fact]
    public void EqDesignShapesTheResponseAndPresetsResolve()
    {
        // Below the shelf the boost exceeds 4 dB. Far above it the response stays within half a
        // decibel of flat.
        Assert.True(EqualizerResponseCalculator.CalculateDb(Bass, 40) > 4);
        Assert.InRange(EqualizerResponseCalculator.CalculateDb(Bass, 10000), -0.5, 0.5);
        // A disabled band designs to the identity filter, which leaves samples unchanged.
        Assert.Equal(BiquadCoefficients.Identity, BiquadDesigner.Design(new ParametricEqBand(Enabled: false), 48000));
        Assert.True(new EqPreset { Id = "flat" }.IsBuiltIn);
        // Normalize gives a preset that has a built-in id a custom- id, so edits do not overwrite
        // the built-in preset.
        Assert.StartsWith("custom-", new EqPreset { Id = "flat" }.Normalize().Id);
        // At a 16 kHz sample rate the Nyquist limit is 8 kHz, so a 20 kHz band has to be pulled
        // below it.
        var near = SoundDspValidation.NormalizeForSampleRate(new EqPreset { Bands = [new ParametricEqBand(FrequencyHz: 20000)] }, 16000);
        Assert.True(near.Bands[0].FrequencyHz < 8000);
        // Merging the model tune into the flat preset must not leave more error than the raw model
        // curve, within 1e-9.
        Assert.True(ModelTuneCatalog.CorrectedRmse("airpods-pro-2", false, ModelTuneCatalog.Merge(SoundPresetCatalog.Flat, "airpods-pro-2", true, false, AudienceMode.Studio)) <= ModelTuneCatalog.RawRmse("airpods-pro-2", false) + 1e-9);
    }

    [Fact]
    public void BatteryIsPersistedAndRestoredPerPart()
    {
        var part = new BatteryPart(55, false, "ble", "estimated", Now);
        var snapshot = new BatterySnapshot(part, part with { Percent = null }, BatteryPart.Unknown(), Now);
        // Saved per part: the left part keeps 55, while the right part, whose percent is null,
        // stays null.
        var device = BatteryPersistence.WithBattery(new SavedNoKernelDevice(), snapshot, Now);
        Assert.Equal((55, (int?)null), (device.LastBatteryLeftPercent, device.LastBatteryRightPercent));
        // The same snapshot ten seconds later needs no save.
        Assert.False(BatteryPersistence.ShouldPersist(device, snapshot, Now.AddSeconds(10)));
        // A minute later the left value is restored with RestoredSource, so the origin of the
        // reading stays visible.
        var restored = BatteryPersistence.RestoreSnapshot(device, Now.AddMinutes(1))!;
        Assert.Equal((55, BatteryPersistence.RestoredSource), (restored.Left.Percent, restored.Left.Source));
        // An hour after capture the displayed value counts as stale.
        Assert.True(BatteryDisplayPolicy.Evaluate(snapshot, Now.AddHours(1)).HasStaleValue);
    }

    [Fact]
    public async Task OperationsRunOneAtATimeAndTimeOut()
    {
        var coordinator = new ConnectionOperationCoordinator(Path.Combine(TestSupport.NewFolder(), "ops.jsonl"));
        var first = coordinator.RunAsync(ConnectionOperationAction.ConnectToThisPc, true, async context =>
        {
            // The work waits forever, so only the 300 ms phase timeout, acting through the token,
            // can end it.
            await context.RunPhaseAsync(ConnectionOperationState.Connecting, "connect", "Connecting.", TimeSpan.FromMilliseconds(300),
                async token => { await Task.Delay(Timeout.Infinite, token); return true; });
            return new ConnectionOperationResult(context.OperationId, context.Action, ConnectionOperationState.Success, true, false, false, null, "ok", 1, false);
        });
        // Started while the first operation is still running, so it is refused with
        // OperationAlreadyRunning.
        var second = await coordinator.RunAsync(ConnectionOperationAction.Reconnect, true, _ => throw new InvalidOperationException());
        Assert.Equal("OperationAlreadyRunning", second.ErrorKind);
        // The phase timeout surfaces as a TimedOut operation with its TimedOut flag set.
        var timedOut = await first;
        Assert.Equal((ConnectionOperationState.TimedOut, true), (timedOut.State, timedOut.TimedOut));
    }

    [Fact]
    public async Task FastConnectResetsOnceAndRetriesWhenOutputStaysInactive()
    {
        // Counters let the assertions see how many connect and A2DP reset steps the flow ran.
        var connects = 0;
        var resets = 0;
        async Task<FastConnectFlowResult> Run(Func<FastConnectStepResult> connect)
        {
            // Every service is a stub. Output switching always fails, and delays and endpoint
            // waits return at once.
            var services = new FastConnectFlowServices
            {
                ConnectAsync = _ => Task.FromResult(connect()),
                SwitchOutputAsync = _ => Task.FromResult(FastConnectStepResult.Fail("switch_failed")),
                ResetA2dpAsync = _ => { resets++; return Task.FromResult(FastConnectStepResult.Ok()); },
                DelayAsync = (_, _) => Task.CompletedTask,
                WaitForEndpointChangeAsync = (_, _) => Task.CompletedTask,
                WriteDiagnosticsAsync = (_, _) => Task.CompletedTask,
            };
            FastConnectFlowResult? result = null;
            // The flow needs an operation context, so it runs inside a coordinator operation, and
            // its result is captured through the closure.
            await new ConnectionOperationCoordinator(Path.Combine(TestSupport.NewFolder(), "ops.jsonl")).RunAsync(ConnectionOperationAction.ConnectToThisPc, true, async context =>
            {
                result = await new FastConnectFlow().RunAsync(context, services, new FastConnectFlowOptions(false, TimeSpan.Zero));
                return new ConnectionOperationResult(context.OperationId, context.Action, ConnectionOperationState.Success, result.Connected, false, false, null, "", 0, false);
            });
            return result!;
        }
        // The first connect reports output inactive and the second reports it active with an
        // endpoint. The flow resets A2DP once and connects again, ending with two connects and one
        // reset.
        Assert.True((await Run(() => ++connects == 1 ? FastConnectStepResult.Ok() : FastConnectStepResult.Ok(outputActive: true, outputEndpointId: "ep"))).OutputActive);
        Assert.Equal((2, 1), (connects, resets));

        // A failed connect ends the flow not connected and passes its reason through unchanged.
        var failed = await Run(() => FastConnectStepResult.Fail("bluetooth_failed"));
        Assert.Equal((false, "bluetooth_failed"), (failed.Connected, failed.FailureReason));
    }

    [Fact]
    public void QualityBannerAndDoctorClassifyWhatTheyAreShown()
    {
        // A zero endpoint debounce lets the observed context take effect immediately.
        var policy = new ConnectionQualityPolicy(endpointDebounce: TimeSpan.Zero);
        policy.ObserveContext(Now, true, true, true);
        // Three weak readings at -95 one second apart are enough to raise Suspected.
        for (var i = 0; i < 3; i++) policy.ObserveRssi(Now.AddSeconds(i), -95, true, true);
        Assert.Equal(ConnectionQualityState.Suspected, policy.Current(Now.AddSeconds(3)).State);
        Assert.True(ConnectionQualityBannerPresenter.Resolve(true, true, true, false, false).Visible);
        // Setting the last two flags hides the banner that the first combination shows.
        Assert.False(ConnectionQualityBannerPresenter.Resolve(true, true, true, true, true).Visible);

        var doctor = ConnectionDoctorClassifier.Evaluate(true, "Pods", "dev", true, false, false, false, false, "", "", "", Now);
        Assert.True(doctor.WindowsBluetoothStateStale);
    }

    [Fact]
    public void DeviceIdentityModelAndAggregatorAgree()
    {
        // A colon-separated address and a device instance path carrying the same hex digits map to
        // one physical key, whatever the letter case.
        Assert.Equal(DeviceIdentityOwnership.PhysicalKey("aa:bb:cc:dd:ee:ff"),
            DeviceIdentityOwnership.PhysicalKey("BTHLE\\Dev_aabbccddeeff\\8&2"));
        Assert.Equal(DeviceFamily.AirPodsPro, HeadphoneModelCatalog.Resolve("AirPods Pro").Family);

        // Five inputs are expected to give four cards. The first card must be recommended and
        // paired, and auto-selection must pick the card shown under the earbuds' model name.
        var cards = HeadphonesDeviceAggregator.Build([
            new HeadphoneDiscoveryInput("k1", "Kitchen speaker", IsPaired: true),
            new HeadphoneDiscoveryInput("k2", "AirPods Pro", IsNearby: true, IsAirPodsCandidate: true),
            new HeadphoneDiscoveryInput("K2", "AA:BB:CC:DD:EE:FF", IsPaired: true),
            new HeadphoneDiscoveryInput("", "Desk speaker"),
            new HeadphoneDiscoveryInput("", "Car kit")]);
        Assert.Equal(4, cards.Length);
        Assert.True(cards[0].Recommended && cards[0].IsPaired);
        Assert.Equal("AirPods Pro", HeadphonesDeviceAggregator.AutoSelectCandidate(cards)!.DisplayName);
        Assert.Equal(HeadphonesSetupState.PairedButNotConnected,
            HeadphonesSetupStateMachine.Resolve(new HeadphonesSetupInputs(true, true, false, true, false, false, false, 0, 0, false)));
    }

    [Fact]
    public void SessionStateMapsSelectionConnectionAndOperations()
    {
        var live = new ConnectionLiveResult(LiveConnectionUiState.Paired, "Paired", "test", 0, false, "");
        var idle = new ConnectionOperationCoordinator(Path.Combine(TestSupport.NewFolder(), "ops.jsonl")).Current;
        // Only the selected flag varies; with a paired live state, selection alone decides between
        // NotSelected and Paired.
        DeviceSessionInputs Inputs(bool selected) => new(selected, live, idle, true, false,
            DriverBridgeStatus.NotInstalled(Now), false, false, "", true, false, false, false);
        Assert.Equal(DeviceSessionPhase.NotSelected, DeviceSessionStateMapper.Map(Inputs(false)).Phase);
        Assert.Equal(DeviceSessionPhase.Paired, DeviceSessionStateMapper.Map(Inputs(true)).Phase);
    }

    [Fact]
    public void OverviewAndRowsFollowTheModelAndItsState()
    {
        // The second battery value is null. The overview must still report a battery available and
        // show a no-value cell for the absent reading.
        var overview = DeviceOverviewModelBuilder.Build(DeviceProfileDetector.Detect("AirPods Pro"), 80, null, 50);
        Assert.Equal((DeviceArtworkKey.AirPodsPro, DeviceBatteryLayout.LeftRightCase, true), (overview.Artwork, overview.BatteryLayout, overview.AnyBatteryAvailable));
        Assert.Contains(overview.BatteryCells, cell => cell.ValueText == DeviceOverviewModel.NoValue);

        // Only Bluetooth and output state vary; the same flag feeds two of the row inputs.
        DeviceRowModel Row(bool bluetooth, bool output) => DeviceRowStateMapper.MapHeadphones(new HeadphoneRowInputs(
            "k", "Pods", true, null!, bluetooth, false, output, "", "", output, DeviceRowStateMapper.BatterySegments(overview), false, "", false));
        // With neither Bluetooth nor output the row warns and offers no action, and its label
        // differs from the connected row's.
        Assert.Equal((DeviceRowTone.Warning, DeviceRowAction.None), (Row(false, false).StatusTone, Row(false, false).PrimaryActionCommand));
        Assert.NotEqual(Row(false, false).StatusLabel, Row(true, true).StatusLabel);
    }

    [Fact]
    public void CatalogueSupportReadsAsBridgeControlAndAvailableFeatures()
    {
        // A detected model that supports bridge noise control, including transparency, shows noise
        // control in the overview.
        var profile = DeviceProfileDetector.Detect("AirPods Pro 2");
        Assert.True(profile.SupportsEvnoTixNoiseControl && profile.SupportsNoiseMode(BridgeNoiseMode.Transparency));
        Assert.True(DeviceOverviewModelBuilder.Build(profile, 80, 80, 50).ShowNoiseControl);
        var features = HeadphoneFeaturePresentationBuilder.Build(profile).ToDictionary(feature => feature.Feature);
        // Noise cancellation is listed as available with a subtitle stating the bridge
        // requirement, while multipoint is listed as not available.
        Assert.Equal((HeadphoneFeaturePresentationKind.Available, "Requires EvnoTix Bridge."),
            (features[HeadphoneFeature.NoiseCancellation].Kind, features[HeadphoneFeature.NoiseCancellation].Subtitle));
        Assert.Equal(HeadphoneFeaturePresentationKind.Available, features[HeadphoneFeature.StandardAudio].Kind);
        Assert.Equal(HeadphoneFeaturePresentationKind.NotAvailable, features[HeadphoneFeature.Multipoint].Kind);
    }

    [Fact]
    public async Task HeadphonesOrchestratorRunsActionsInOrderAndStopsAtFailure()
    {
        var snapshot = new HeadphonesStateSnapshot(true, false, false, false, false, false, false, false, "", "", false,
            HeadphonesUserIntent.None, HeadphonesRecoverySummary.None);
        var host = new OrchestratorHost();
        // The fake host fails every action, so the orchestrator runs only the first planned action
        // and reports failure.
        var result = await new HeadphonesOrchestrator(Path.Combine(TestSupport.NewFolder(), "h.jsonl")).RunAsync(HeadphonesEventKind.UserConnect, snapshot, host);
        Assert.False(result.Success);
        Assert.Single(host.Ran);
        Assert.Equal(result.Decision.Actions[0].Kind, host.Ran[0]);

        // Connected but with hands-free active, a stale-audio event plans only the repair-audio
        // prompt.
        var handsFree = snapshot with { WindowsConnected = true, HandsFreeActive = true };
        Assert.Equal([HeadphonesActionKind.ShowRepairAudio], new HeadphonesOrchestrator(Path.Combine(TestSupport.NewFolder(), "h.jsonl"))
            .Decide(HeadphonesEventKind.AudioStale, handsFree).Actions.Select(action => action.Kind));
    }

    /// <summary>
    /// Records the kind of each action it is asked to run and fails every one.
    /// </summary>
    private sealed class OrchestratorHost : IHeadphonesOrchestratorHost
    {
        public List<HeadphonesActionKind> Ran { get; } = [];
        public Task<HeadphonesActionResult> ExecuteAsync(HeadphonesActionRequest action, CancellationToken cancellationToken)
        {
            Ran.Add(action.Kind);
            return Task.FromResult(HeadphonesActionResult.Fail("no radio"));
        }
    }

    [Fact]
    public void MicrophoneIsRoutedAwayOncePerConnection()
    {
        var policy = new MicrophoneRoutingPolicy();
        MicrophoneRoutingInput[] inputs = [new("pods", true, true, true), new("pc", false, false, false)];
        // The first evaluation routes input to the PC microphone endpoint.
        var decision = policy.Evaluate(true, inputs);
        Assert.Equal((MicrophoneRoutingAction.RouteToPcMicrophone, "pc"), (decision.Action, decision.TargetEndpointId));
        policy.Routed("pc", success: true);
        // After a successful route, the same connection is not rerouted, and the asserted reason
        // is given instead.
        Assert.Equal("user_chose_airpods_microphone", policy.Evaluate(true, inputs).Reason);
    }

    [Fact]
    public void NoiseControlGateHoldsTransientLocksWithinGrace()
    {
        // With a 20-second grace, a warming-up lock five seconds after the device was ready still
        // reads as available. An unsupported lock a second later is not held.
        var gate = new NoiseControlAvailabilityGate(TimeSpan.FromSeconds(20));
        Assert.True(gate.Evaluate("dev", true, "ready", NoiseControlLockReason.None, Now).Available);
        Assert.True(gate.Evaluate("dev", false, "warming", NoiseControlLockReason.WarmingUp, Now.AddSeconds(5)).Available);
        Assert.False(gate.Evaluate("dev", false, "unsupported", NoiseControlLockReason.Unsupported, Now.AddSeconds(6)).Available);
    }

    [Fact]
    public async Task BridgeWearSourcePublishesTheBridgeReading()
    {
        var client = new WearClient();
        // The source queries the fake client, which always answers both in ear with generation g1.
        // It publishes the answer as an observation, and the handler completes with the first one.
        await using var source = new BridgeWearStateSource(client, () => (true, true, true, "dev"));
        var published = new TaskCompletionSource<WearObservation>();
        source.ObservationReceived += (_, observation) => published.TrySetResult(observation);
        await source.StartAsync();
        // Waits at most five seconds for the first published observation.
        var observation = await published.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.True(observation.BothInEar && observation.Reliable);
        Assert.Equal(("dev", "g1"), (observation.DeviceKey, observation.ConnectionGeneration));
    }

    private sealed class WearClient : IDriverBridgeCommandClient
    {
        public Task<DriverBridgeCommandOutcome> SendAsync(string command, string? selectedDeviceId,
            IReadOnlyDictionary<string, string?>? payload = null, CancellationToken cancellationToken = default) =>
            Task.FromResult(new DriverBridgeCommandOutcome(true, true, 1, BridgeCommandResponse.Success("r", command,
                new BridgeWearResult(BridgeWearState.BothInEar, "test") { SampleId = 1, ConnectionGeneration = "g1", CapturedAtUtc = DateTimeOffset.UtcNow })));
    }

    [Fact]
    public async Task WearTransitionNeedsABaselineThenADebouncedChange()
    {
        var coordinator = new WearTransitionCoordinator();
        WearObservation Sample(EarbudWearState state, DateTimeOffset at) =>
            new(state, state, WearObservationSource.Bluetooth, true, "dev", at, at.AddSeconds(5));
        // The first sample only sets the baseline, so no transition is reported.
        Assert.Null(await coordinator.ObserveAsync(Sample(EarbudWearState.InEar, Now), "ctx", true, Now));
        // A change 10 ms later is not yet debounced.
        Assert.Null(await coordinator.ObserveAsync(Sample(EarbudWearState.OutOfEar, Now.AddMilliseconds(10)), "ctx", true, Now.AddMilliseconds(10)));
        // Still out of ear at 300 ms, the change is confirmed and reported as Removed.
        var transition = await coordinator.ObserveAsync(Sample(EarbudWearState.OutOfEar, Now.AddMilliseconds(300)), "ctx", true, Now.AddMilliseconds(300));
        Assert.Equal(SmartPauseSignal.Removed, transition!.Signal);
    }

    [Fact]
    public async Task SettingsAreNormalisedSavedAndLoaded()
    {
        var store = new NoKernelSettingsStore(Path.Combine(TestSupport.NewFolder(), "settings.json"));
        // Saves out-of-range values: a padded theme, an unknown popup size, a threshold of 500, an
        // old version 3 and the full-text reader mode.
        await store.SaveAsync(new NoKernelSettings { AppTheme = " Dark ", PopupSize = "huge", LowBatteryThreshold = 500, Version = 3, NotificationReaderMode = Notification.ModeFullText });
        var loaded = await store.LoadAsync();
        // Loading trims the theme, falls back to the medium popup size and caps the threshold at
        // 80.
        Assert.Equal(("Dark", "medium", 80), (loaded.AppTheme, loaded.PopupSize, loaded.LowBatteryThreshold));
        // An old version is upgraded to the current schema and treated as migrated, so the
        // first-run experience is not shown automatically.
        Assert.Equal((NoKernelStateSchema.SettingsVersion, FirstRunExperience.LegacyMigratedOutcome), (loaded.Version, loaded.FirstRunOutcome));
        Assert.False(FirstRunExperience.ShouldAutoShow(loaded));

        // A corrupt settings file loads as defaults, starting from the system theme, instead of
        // throwing.
        await File.WriteAllTextAsync(store.SettingsPath, "{ not json");
        Assert.Equal(AppThemeSettings.System, (await store.LoadAsync()).AppTheme);
    }

    [Fact]
    public async Task ConsentGivenForThePolicyVersionIsKept()
    {
        var store = new NoKernelSettingsStore(Path.Combine(TestSupport.NewFolder(), "settings.json"));
        // Consent recorded for the current policy version has to survive the save and load cycle
        // unchanged.
        await store.SaveAsync(new NoKernelSettings { Version = NoKernelStateSchema.SettingsVersion, CollectLogsAndData = true,
            DataCollectionConsentVersion = ReleaseDiagnosticsPolicy.ConsentVersion, DataCollectionConsentAtUtc = Now });
        var loaded = await store.LoadAsync();
        Assert.Equal((true, ReleaseDiagnosticsPolicy.ConsentVersion), (loaded.CollectLogsAndData, loaded.DataCollectionConsentVersion));
    }

    [Fact]
    public async Task LogsAreSanitisedAndLockoutSuppressesReconnect()
    {
        var folder = TestSupport.NewFolder();
        var path = Path.Combine(folder, "app-events.jsonl");
        // The event carries a hardware address, a home-folder path, a device instance path and a
        // stable identifier; only the identifier may survive sanitising.
        await new JsonlLog(path).WriteAsync(new { device = "AA:BB:CC:DD:EE:FF", file = "/home/alice/x", path = "BTHENUM\\7&1&0&AABBCCDDEEFF_C", id = PrivacySanitizer.StableIdentifier("dev") });
        // A log named raw-trace is expected not to be written at all.
        await new JsonlLog(Path.Combine(folder, "raw-trace.jsonl")).WriteAsync(new { x = 1 });
        Assert.False(File.Exists(Path.Combine(folder, "raw-trace.jsonl")));
        var text = await File.ReadAllTextAsync(path);
        Assert.DoesNotContain("AA:BB", text);
        Assert.DoesNotContain("alice", text);
        Assert.DoesNotContain("AABBCC", text);
        Assert.Contains(PrivacySanitizer.StableIdentifier("dev"), text);
        // Padding and letter case do not change the sanitised identifier.
        Assert.Equal(PrivacySanitizer.StableIdentifier("dev"), PrivacySanitizer.SanitizeIdentifier("DEV ", true));
        Assert.Equal("under_100ms", ReleaseDiagnosticsPolicy.DurationBucket(20));

        // These are static calls, so the lockout is shared process state, and it is cleared before
        // the test ends. Suppression blocks app reconnects unless the user forces a manual
        // connect.
        ReleaseLockoutManager.StartReleaseSuppression("dev");
        Assert.True(ReleaseLockoutManager.ShouldSuppressAppReconnect());
        Assert.False(ReleaseLockoutManager.ShouldSuppressAppReconnect(manualConnectOverride: true));
        ReleaseLockoutManager.ClearLockout();
        Assert.False(ReleaseLockoutManager.IsLockoutActive());
    }
}
