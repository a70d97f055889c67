/*
 * Command-line entry point for the bridge process: the first argument picks a command
 * (lower-cased, "start" when absent) and the rest are read as option/value pairs and flags.
 * "start" holds a per-session named mutex, builds one backend shared by the status host and the
 * named-pipe command server, and runs both until Ctrl+C or an IPC shutdown cancels a shared token.
 * The other commands run once and exit: they write or clear the status document, send pipe
 * requests, or print the status and routed capabilities. Command results are printed as JSON
 * through WriteJson.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using AirPods.NoKernel.Audio;
using AirPods.NoKernel.Core;
using AirPods.NoKernel.DriverBridge;

// Called first, ahead of every Console write below.
BridgeRuntime.AttachToParentConsole();

var json = new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true };
// Enums are written as camel-case names; allowIntegerValues also lets numeric values deserialize.
json.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true));

var command = args.Length == 0 ? "start" : args[0].ToLowerInvariant();
var statusPath = GetOption("--path") ?? DriverBridgeStatusPaths.ResolveWritableDefaultPath();
var pipeName = GetOption("--pipe") ?? BridgeCommandProtocol.PipeName;
var selectedDevice = GetOption("--device") ?? "";
var protocol = GetOption("--protocol") ?? BridgeProtocol.DefaultProtocolVersion;
var driverLoaded = !HasFlag("--no-driver");
var deviceSupported = !HasFlag("--unsupported-device");
// A blank --device gives an empty list instead of a list holding an empty id.
var supportedDeviceIds = string.IsNullOrWhiteSpace(selectedDevice) ? [] : new[] { selectedDevice };
// The default depends on whether any argument was given: a bare launch uses "real", while "start"
// alone uses "simulation" unless --backend overrides it.
var backendName = GetOption("--backend")?.ToLowerInvariant() ?? (args.Length == 0 ? "real" : "simulation");

switch (command)
{
    case "start":
        await RunAsync();
        break;
    case "write":
    case "advertise":
        // CreateHost builds a fresh backend, writes the document once as running, then echoes the
        // effective options.
        await CreateHost().WriteAsync(selectedDevice, running: true);
        WriteStatus("running");
        break;
    case "stop":
        await RequestShutdownAsync();
        break;
    case "clear":
    case "uninstall":
        // Reported as "clear" whether the user typed clear or uninstall.
        WriteJson(new { ok = true, command = "clear", removed = CreateHost().Clear(), statusPath });
        break;
    case "status":
        ShowStatus();
        break;
    case "wear-observe":
        await ObserveWearAsync();
        break;
    case "capabilities":
        WriteJson(new
        {
            ok = true,
            capabilities = SimulationDriverBackend.AllCapabilityNames()
        });
        break;
    default:
        PrintUsage();
        break;
}

async Task RunAsync()
{
    // The Local\ prefix scopes the mutex to this session, so a second start reports alreadyRunning
    // (still ok) and leaves the first instance untouched; the using keeps it held until RunAsync
    // returns.
    using var instance = new Mutex(initiallyOwned: true, @"Local\EvnoTix.Bridge.Instance", out var createdNew);
    if (!createdNew)
    {
        WriteJson(new { ok = true, command = "start", alreadyRunning = true });
        return;
    }

    var log = new BridgeLog();
    using var lifetime = new BridgeLifetime(log);
    log.Write($"start version={BridgeCommandServer.BridgeVersion} backend={backendName} sound={(ResolveSoundRoot() is null ? "off" : "on")}");

    // Seconds are clamped to 1..3600: --interval 0 gives 1 s, 10000 gives 3600 s, and a missing or
    // non-numeric value gives 5 s.
    var interval = TimeSpan.FromSeconds(Math.Clamp(GetInt("--interval", 5), 1, 3_600));
    using var cancellation = new CancellationTokenSource();
    Console.CancelKeyPress += (_, eventArgs) =>
    {
        // Cancelling the default termination keeps the process alive so the awaits below unwind,
        // the finally disposes the backend and "stop" is logged.
        eventArgs.Cancel = true;
        lifetime.RequestStop("console_cancel");
        cancellation.Cancel();
    };

    // This single backend serves both the status host and the command server and is disposed only
    // after both tasks finish.
    var backend = CreateBackend();
    var status = new DriverBridgeHost(backend, statusPath, protocol, supportedDeviceIds);
    // Device arrival and removal notifications are forwarded to the gate for as long as RunAsync
    // runs.
    using var deviceWatcher = AapDeviceNotificationWatcher.TryStart(
        AapDeviceInterfaceGate.MarkRemoving,
        AapDeviceInterfaceGate.MarkArrived);
    var trustAnyClient = HasFlag("--trust-any-client");
    // The policy is built from this executable's own path; --trust-any-client relaxes it for
    // development.
    var policy = new BridgeClientPolicy(Environment.ProcessPath, null, trustAnyClient);
    var server = new BridgeCommandServer(
        backend,
        protocol,
        pipeName,
        shutdownRequested: () =>
        {
            // An IPC shutdown follows the same path as Ctrl+C: record the reason, then cancel the
            // token both tasks share.
            lifetime.RequestStop("ipc_shutdown");
            cancellation.Cancel();
        },
        sound: CreateSoundHost(),
        clientVerifier: new WindowsBridgeClientVerifier(
            policy,
            onRefused: (verdict, client) => log.Write($"refused client={Path.GetFileName(client?.ImagePath ?? "unknown")} packaged={client?.IsPackaged ?? false} reason={verdict.Reason}")));

    Console.WriteLine("EvnoTix DriverBridge (" + backendName + ") " + BridgeCommandServer.BridgeVersion);
    Console.WriteLine("  status:   " + status.StatusPath);
    Console.WriteLine("  pipe:     " + server.PipeName);
    Console.WriteLine("  sound:    " + (ResolveSoundRoot() ?? "off"));
    if (trustAnyClient) Console.WriteLine("  WARNING: --trust-any-client accepts every process of this user (development only).");
    Console.WriteLine($"  protocol={protocol} driverLoaded={driverLoaded} deviceSupported={deviceSupported}");
    Console.WriteLine("  capabilities=" + string.Join(", ", ResolveCapabilities()));
    Console.WriteLine("Press Ctrl+C to stop (status will be marked not running).");

    try
    {
        // Both loops start before either is awaited, so they run concurrently on the same token.
        var statusTask = status.RunAsync(selectedDevice, interval, cancellation.Token);
        // Server failures are logged with a sanitized message and the server is restarted rather
        // than ending the run.
        var serverTask = BridgeRuntime.RunWithRestartsAsync(
            server.RunAsync,
            ex => log.Write("server failed, restarting: " + ex.GetType().Name + ": " + PrivacySanitizer.SanitizeExceptionMessage(ex, true)),
            cancellation.Token);
        await Task.WhenAll(statusTask, serverTask);
    }
    catch
    {
        // The fault is recorded as the stop reason and rethrown, so the "stop" log line and
        // message below are skipped.
        lifetime.RequestStop("run_faulted");
        throw;
    }
    finally
    {
        (backend as IDisposable)?.Dispose();
    }

    log.Write("stop");
    Console.WriteLine("DriverBridge stopped.");
}

async Task RequestShutdownAsync()
{
    // Uses two fixed timeouts, 750 ms and 1500 ms, instead of the client defaults used by
    // ObserveWearAsync.
    var outcome = await new DriverBridgeCommandClient(new FileDriverBridgeProbe(statusPath), pipeName, TimeSpan.FromMilliseconds(750), TimeSpan.FromMilliseconds(1500)).SendAsync(BridgeCommands.Shutdown, selectedDevice);
    if (outcome.Ok)
    {
        WriteJson(new { ok = true, command = "shutdown", sent = outcome.Sent, durationMs = outcome.DurationMs });
    }
    else
    {
        // If the shutdown request fails, the status document is removed and the result is still
        // ok, with the error kind as the reason.
        var removed = CreateHost().Clear();
        WriteJson(new { ok = true, command = "clear", removed, reason = outcome.Response.ErrorKind });
    }
}

async Task ObserveWearAsync()
{
    if (string.IsNullOrWhiteSpace(selectedDevice))
    {
        WriteJson(new { ok = false, reason = "device_required" });
        return;
    }

    var client = new DriverBridgeCommandClient(new FileDriverBridgeProbe(statusPath), pipeName);
    // The observation window is clamped to 1..120 s; the default is 10 s.
    var timing = TimeSpan.FromSeconds(Math.Clamp(GetInt("--seconds", 10), 1, 120));
    var startedAt = DateTimeOffset.UtcNow;
    var deadline = startedAt + timing;
    // Each pass sends one request and prints one line, then pauses 50 ms, so a slow request spaces
    // lines further apart. A request may begin just before the deadline and finish after it.
    while (DateTimeOffset.UtcNow < deadline)
    {
        var outcome = await client.SendAsync(BridgeCommands.GetWearState, selectedDevice);
        // Wear fields stay null on failure, and result then carries the error kind.
        var wear = outcome.Ok ? outcome.Response.ReadResult<BridgeWearResult>() : null;
        var payload = new
        {
            observedAt = DateTimeOffset.UtcNow,
            ok = outcome.Ok,
            result = outcome.Response.ErrorKind,
            durationMs = outcome.DurationMs,
            evidenceKind = wear?.EvidenceKind,
            state = wear?.State.ToString(),
            sampleId = wear?.SampleId,
            capturedAtUtc = wear?.CapturedAtUtc,
            healthCheckedAtUtc = wear?.HealthCheckedAtUtc,
            primaryState = wear?.PrimaryState,
            secondaryState = wear?.SecondaryState
        };
        // Serialized with the protocol's own options, not the indented settings used by WriteJson.
        Console.WriteLine(JsonSerializer.Serialize(payload, BridgeCommandProtocol.JsonOptions));
        await Task.Delay(50);
    }
}

IReadOnlyList<string> ResolveCapabilities()
{
    if (HasFlag("--all")) return SimulationDriverBackend.AllCapabilityNames();
    var raw = GetOption("--capabilities");
    // Without --all or --capabilities, every capability name is used.
    if (string.IsNullOrWhiteSpace(raw)) return SimulationDriverBackend.AllCapabilityNames();

    // Maps any casing of an enum name to its canonical spelling. Matches are kept once each in
    // input order; unknown tokens only produce a warning, so a list of only unknown names yields
    // an empty result, not all names.
    var map = Enum.GetValues<NoKernelCapability>().ToDictionary(item => item.ToString(), item => item.ToString(), StringComparer.OrdinalIgnoreCase);
    var result = new List<string>();
    foreach (var token in raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
    {
        if (map.TryGetValue(token, out var name))
        {
            if (!result.Contains(name)) result.Add(name);
        }
        else
        {
            Console.Error.WriteLine("Ignoring unknown capability: " + token);
        }
    }
    return result;
}

void ShowStatus()
{
    // A null result means there is no document to show, so no probe is run.
    var document = BridgeStatusWriter.Read(statusPath);
    if (document is null)
    {
        WriteJson(new
        {
            ok = true,
            present = false,
            statusPath,
            pipeName,
            note = "No bridge status advertised. NoKernel will treat the driver layer as Not installed."
        });
        return;
    }

    // The probe is awaited synchronously, and the result is interpreted against the current UTC
    // time.
    var interpretation = DriverBridgeClient.Interpret(new FileDriverBridgeProbe(statusPath).ProbeAsync(selectedDevice).GetAwaiter().GetResult(), DateTimeOffset.UtcNow);
    // Sorted by capability so repeated status calls print routes in a stable order.
    var routed = FeatureCapabilityRouter.Resolve(FeatureRouterInputs.ForBridge(interpretation))
        .Values
        .OrderBy(item => item.Capability)
        .ToArray();
    WriteJson(new
    {
        ok = true,
        statusPath,
        pipeName,
        document,
        diagnostics = new
        {
            connectionState = interpretation.ConnectionState,
            displayStatus = interpretation.DisplayStatus,
            protocolCompatible = interpretation.ProtocolCompatible,
            isConnected = interpretation.IsConnected,
            routedCapabilities = routed
        }
    });
}

// Echoes the effective command-line settings, not the contents of the written document.
void WriteStatus(string state) => WriteJson(new
{
    ok = true,
    state,
    statusPath,
    pipeName,
    protocol,
    driverLoaded,
    deviceSupported,
    capabilities = ResolveCapabilities()
});

void WriteJson(object payload) => Console.WriteLine(JsonSerializer.Serialize(payload, json));
string? GetOption(string name)
{
    // The scan stops before the last argument, so an option with no following value returns null.
    // The first match wins, and the next argument is taken as-is: "--device --no-driver" gives the
    // device "--no-driver".
    for (var i = 0; i < args.Length - 1; i++)
    {
        if (args[i].Equals(name, StringComparison.OrdinalIgnoreCase))
        {
            return args[i + 1];
        }
    }

    return null;
}
// Matches anywhere in args, including where the flag is itself the value of another option.
bool HasFlag(string name) => args.Contains(name, StringComparer.OrdinalIgnoreCase);
// A missing or unparsable value gives the fallback; the value is not range-checked here.
int GetInt(string name, int fallback) => int.TryParse(GetOption(name), out var value) ? value : fallback;

IDriverBackend CreateBackend()
{
    // The real backend ignores every simulation option below.
    if (backendName == "real") return new RealDriverBackend(new DeviceIoControlTransport(null, false, null));

    // Unparsable noise, wear or case values fall back to Off, BothInEar and Closed.
    var noiseMode = BridgeEnumParsing.TryParseNoiseMode(GetOption("--noise"), out var parsedNoise) ? parsedNoise : BridgeNoiseMode.Off;
    var wearState = BridgeEnumParsing.TryParseWearState(GetOption("--wear"), out var parsedWear) ? parsedWear : BridgeWearState.BothInEar;
    var caseState = BridgeEnumParsing.TryParseCaseState(GetOption("--case"), out var parsedCase) ? parsedCase : BridgeCaseState.Closed;
    return new SimulationDriverBackend(
        driverLoaded: driverLoaded,
        selectedDeviceSupported: deviceSupported,
        capabilities: ResolveCapabilities(),
        noiseMode: noiseMode,
        conversationAwareness: bool.TryParse(GetOption("--conversation"), out var conversation) && conversation,
        wearState: wearState,
        caseState: caseState,
        batteryLeft: GetInt("--battery-left", 80),
        batteryRight: GetInt("--battery-right", 80),
        batteryCase: GetInt("--battery-case", 90));
}

// Each call creates a new backend, so one-shot commands share no state.
DriverBridgeHost CreateHost() => new DriverBridgeHost(CreateBackend(), statusPath, protocol, supportedDeviceIds);

string? ResolveSoundRoot()
{
    if (HasFlag("--no-sound")) return null;
    // A relative --sound-root is resolved against the current directory.
    return Path.GetFullPath(GetOption("--sound-root") ?? SoundInstallLocations.BridgePayloadRoot);
}

SoundCommandHost? CreateSoundHost()
{
    var root = ResolveSoundRoot();
    return root is null
        ? null
        : SoundCommandHost.CreateForWindows(root, protectedInstall: GetOption("--sound-root") is null);
}

void PrintUsage()
{
    // In the raw string literal, the closing quotes' indentation is removed from every line.
    Console.WriteLine("""
    EvnoTix Bridge (optional, out-of-band: Sound Enhancements and advanced controls)

    This runtime is NOT part of the Store/MSIX app. It uses a simulation driver backend by
    default. The private DriverBeta package provides an adjacent test driver and a separate
    installer. Bridge serves local commands that only EvnoTix may send: Sound Enhancements
    (status, equalizer, setup through Bridge's own UAC prompt) and advanced controls.
    Removing it returns EvnoTix to standard Windows controls.

    Usage:
      (no arguments)             Run as the installed Bridge (start --backend real)
      start                      Advertise + serve commands until Ctrl+C
      write | advertise          Write the status once (running) and exit
      stop                       Mark the status not running and exit
      clear | uninstall          Remove the status document
      status                     Show the advertised document and how NoKernel reads it
      capabilities               List all advertisable capability names

    Options:
      --capabilities <a,b,c>     Capabilities to advertise (default: all)
      --all                      Advertise every capability
      --backend <name>           simulation (default) or real
      --device <id>              Selected device id this bridge supports
      --protocol <version>       Advertised protocol version (default: compatible)
      --no-driver                Report the driver as not loaded
      --unsupported-device       Report the selected device as unsupported
      --interval <seconds>       Status refresh interval for 'start' (default: 5)
      --path <file>              Override the status document path
      --pipe <name>              Override the command pipe name
      --no-sound                 Do not host Sound Enhancements
      --sound-root <dir>         Development: Sound Enhancements component folder
      --trust-any-client         Development: accept every process of this user

    Simulation state (for 'start'):
      --noise <mode>             off|transparency|adaptive|noiseCancellation (default: off)
      --conversation <bool>      true|false (default: false)
      --wear <state>             unknown|allNotInEar|oneInEar|bothInEar|inEar (default: bothInEar)
      --case <state>             open|closed (default: closed)
      --battery-left <0-100>     Simulated left battery (default: 80)
      --battery-right <0-100>    Simulated right battery (default: 80)
      --battery-case <0-100>     Simulated case battery (default: 90)
    """);
}
