/*
 * Runs a named-pipe server that answers one JSON request line per connection with one JSON
 * response line. RunAsync accepts clients up to a fixed limit and hands each connection to
 * ServeAsync, which reads and parses the request and checks the client verdict. HandleRequestAsync
 * then routes the request: version check first, then shutdown, hello and sound commands, which run
 * concurrently, and finally driver commands, which pass one at a time through a shared lane.
 * Driver commands are gated on a fresh backend probe snapshot. Backend results are turned into
 * wire responses by DispatchAsync.
 */
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using AirPods.NoKernel.Core;

namespace AirPods.NoKernel.DriverBridge;

/// <summary>
/// Versioned JSON named-pipe server fronting one host-owned backend.
/// </summary>
public sealed class BridgeCommandServer
{
    /// <summary>
    /// Counts the listening pipe instance as well as the ones being served, because a slot is taken
    /// before each instance is created.
    /// </summary>
    public const int MaximumConcurrentConnections = 8;

    /// <summary>Semantic version of this bridge, without build metadata.</summary>
    public static string BridgeVersion { get; } = ReadBridgeVersion();

    /// <summary>
    /// Prefers the informational version, then the assembly version, then "0.0.0", and cuts any
    /// build metadata after '+'. For example, "1.2.3+abc" becomes "1.2.3".
    /// </summary>
    private static string ReadBridgeVersion()
    {
        var assembly = typeof(BridgeCommandServer).Assembly;
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        var value = informational ?? assembly.GetName().Version?.ToString() ?? "0.0.0";
        var metadataMarker = value.IndexOf('+');
        return metadataMarker < 0 ? value : value[..metadataMarker];
    }

    private readonly IDriverBackend _backend;
    private readonly string _protocolVersion;
    private readonly string _pipeName;
    private readonly Action? _shutdownRequested;
    private readonly SoundCommandHost? _sound;
    private readonly IBridgeClientVerifier? _clientVerifier;
    /// <summary>
    /// Single-permit semaphore shared by all connections, so at most one driver command reaches the
    /// backend at a time.
    /// </summary>
    private readonly SemaphoreSlim _driverLane = new(1, 1);

    public BridgeCommandServer(
        IDriverBackend backend,
        string protocolVersion,
        string? pipeName = null,
        Action? shutdownRequested = null,
        SoundCommandHost? sound = null,
        IBridgeClientVerifier? clientVerifier = null)
    {
        _backend = backend;
        _protocolVersion = protocolVersion;
        // When no pipe name is supplied, the protocol's default name is used.
        _pipeName = pipeName ?? BridgeCommandProtocol.PipeName;
        _shutdownRequested = shutdownRequested;
        _sound = sound;
        _clientVerifier = clientVerifier;
    }

    public string PipeName => _pipeName;

    /// <summary>
    /// Accepts independent clients. Driver requests are serialized through a single lane,
    /// while hello, shutdown and sound requests are handled outside it.
    /// </summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        using var activeConnections = new SemaphoreSlim(MaximumConcurrentConnections, MaximumConcurrentConnections);
        var active = new List<Task>();
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // Waits here while all slots are taken. At the limit, no new pipe instance exists
                // until a connection finishes.
                try { await activeConnections.WaitAsync(cancellationToken).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }

                NamedPipeServerStream? server = null;
                try
                {
                    server = CreateServer();
                    await server.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { server?.Dispose(); activeConnections.Release(); break; }
                catch (Exception exception) when (exception is IOException or InvalidOperationException)
                {
                    server?.Dispose();
                    activeConnections.Release();
                    await Task.Delay(50, CancellationToken.None).ConfigureAwait(false);
                    continue;
                }

                // Prunes finished connections so the list stays proportional to live clients.
                active.RemoveAll(task => task.IsCompleted);
                // Each acquired slot is released exactly once: either on a failure path above or
                // in ServeAsync's finally.
                active.Add(ServeAsync(server, activeConnections, cancellationToken));
                // Ownership of the stream passes to ServeAsync, which disposes it.
                server = null;
            }
        }
        finally
        {
            // On exit, waits for in-flight connections to finish. Their failures are ignored so
            // shutdown completes.
            try { await Task.WhenAll(active).ConfigureAwait(false); }
            catch (Exception) { }
        }
    }

    private async Task ServeAsync(
        NamedPipeServerStream connection,
        SemaphoreSlim activeConnections,
        CancellationToken cancellationToken)
    {
        // Yields so ServeAsync returns to the accept loop before doing any handler work, such as
        // client verification, synchronously.
        await Task.Yield();
        // Cancellation and pipe I/O errors end the connection silently. The finally block disposes
        // the stream and frees the slot.
        try { await HandleConnectionAsync(connection, cancellationToken).ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        catch (Exception exception) when (exception is IOException or InvalidOperationException) { }
        finally
        {
            connection.Dispose();
            activeConnections.Release();
        }
    }

    private NamedPipeServerStream CreateServer()
    {
        // Off Windows, the pipe uses default access control.
        if (!OperatingSystem.IsWindows())
        {
            return new NamedPipeServerStream(
                _pipeName,
                PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous);
        }

        // On Windows, the pipe grants access to the user running the bridge and to LocalSystem,
        // and denies network logons.
        using var identity = WindowsIdentity.GetCurrent();
        var security = CreatePipeSecurity(identity.User ?? throw new InvalidOperationException("Current Bridge user has no Windows SID."));
        return NamedPipeServerStreamAcl.Create(
            _pipeName,
            PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous,
            4096,
            4096,
            security,
            HandleInheritability.None);
    }

    [SupportedOSPlatform("windows")]
    internal static PipeSecurity CreatePipeSecurity(SecurityIdentifier userSid)
    {
        ArgumentNullException.ThrowIfNull(userSid);
        var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        var network = new SecurityIdentifier(WellKnownSidType.NetworkSid, null);
        var security = new PipeSecurity();
        // Turns off inheritance and discards inherited rules, so only the three rules below apply.
        security.SetAccessRuleProtection(true, false);
        // Denies clients that reach the pipe through a network logon, even when they run as the
        // allowed user.
        security.AddAccessRule(new PipeAccessRule(
            network,
            PipeAccessRights.FullControl,
            AccessControlType.Deny));
        security.AddAccessRule(new PipeAccessRule(
            userSid,
            PipeAccessRights.FullControl,
            AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            system,
            PipeAccessRights.FullControl,
            AccessControlType.Allow));
        return security;
    }

    private async Task HandleConnectionAsync(NamedPipeServerStream server, CancellationToken cancellationToken)
    {
        // Without a verifier every client counts as allowed, with the reason "not_checked". The
        // verdict is taken before the request is read.
        var verdict = _clientVerifier?.Verify(server) ?? BridgeClientVerdict.Allowed("not_checked");
        using var reader = new StreamReader(server, Encoding.UTF8, detectEncodingFromByteOrderMarks: false, bufferSize: 4096, leaveOpen: true);
        // AutoFlush pushes each written line to the pipe without an explicit flush. Omitting the
        // BOM keeps the response starting with JSON.
        var writer = new StreamWriter(server, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)) { AutoFlush = true };

        BridgeCommandRequest? request = null;
        BridgeCommandResponse response;
        try
        {
            var line = await ReadBoundedLineAsync(reader, cancellationToken).ConfigureAwait(false);
            // A client that closes without sending anything gets no response.
            if (line == null)
            {
                return;
            }

            request = JsonSerializer.Deserialize<BridgeCommandRequest>(line, BridgeCommandProtocol.JsonOptions);
            // An untrusted client's request is still parsed, so its id and command can be echoed
            // back in the client_not_trusted failure.
            response = request == null
                ? BridgeCommandResponse.Failure(string.Empty, string.Empty, "malformed_request", "Empty request.")
                : verdict.Trusted
                    ? await HandleRequestAsync(request, cancellationToken).ConfigureAwait(false)
                    : BridgeCommandResponse.Failure(
                        request.RequestId,
                        request.Command,
                        "client_not_trusted",
                        "EvnoTix Bridge accepts requests only from EvnoTix.");
        }
        catch (InvalidDataException invalid)
        {
            // Raised by ReadBoundedLineAsync when a request line is too long.
            response = BridgeCommandResponse.Failure(string.Empty, string.Empty, "malformed_request", invalid.Message);
        }
        catch (JsonException jsonError)
        {
            response = BridgeCommandResponse.Failure(string.Empty, string.Empty, "malformed_request", jsonError.Message);
        }
        catch (Exception exception)
        {
            // Failures outside request handling carry no request id or command, because the
            // request may not have been parsed yet.
            response = BridgeCommandResponse.Failure(
                string.Empty,
                string.Empty,
                "bridge_command_failed",
                PrivacySanitizer.SanitizeExceptionMessage(exception, includeType: true));
        }

        var json = JsonSerializer.Serialize(response, BridgeCommandProtocol.JsonOptions);
        await writer.WriteLineAsync(json.AsMemory(), cancellationToken).ConfigureAwait(false);
        // The shutdown callback runs only after the success response is written, so the client
        // gets its reply before the host begins stopping.
        if (response.Ok && request?.Command.Equals(BridgeCommands.Shutdown, StringComparison.OrdinalIgnoreCase) == true)
        {
            _shutdownRequested?.Invoke();
        }
    }

    /// <summary>
    /// Turns every exception, including cancellation while waiting for the driver lane, into a
    /// bridge_command_failed response instead of throwing. The protocol version is checked before
    /// anything else, so even shutdown and hello fail on an incompatible version.
    /// </summary>
    public async Task<BridgeCommandResponse> HandleRequestAsync(
        BridgeCommandRequest request,
        CancellationToken cancellationToken = default)
    {
        try
        {
            if (!DriverBridgeClient.IsProtocolCompatible(request.ProtocolVersion))
            {
                return BridgeCommandResponse.Failure(
                    request.RequestId,
                    request.Command,
                    "incompatible_version",
                    $"Protocol {request.ProtocolVersion} is not supported by this bridge.");
            }

            // Shutdown only answers success here. The actual shutdown is triggered by
            // HandleConnectionAsync after the reply is sent. This match ignores case, while hello
            // matches exactly.
            if (request.Command.Equals(BridgeCommands.Shutdown, StringComparison.OrdinalIgnoreCase))
            {
                return BridgeCommandResponse.Success(request.RequestId, request.Command, new { ok = true });
            }

            if (request.Command.Equals(BridgeCommands.Hello, StringComparison.Ordinal))
            {
                return await HelloAsync(request, cancellationToken).ConfigureAwait(false);
            }

            // Sound commands skip the driver lane, so they are not held up by a slow driver
            // command.
            if (BridgeCommands.IsSound(request.Command))
            {
                return _sound == null
                    ? BridgeCommandResponse.Failure(
                        request.RequestId,
                        request.Command,
                        "sound_unavailable",
                        "This EvnoTix Bridge does not host Sound Enhancements.")
                    : await _sound.HandleAsync(request, cancellationToken).ConfigureAwait(false);
            }

            // Driver commands queue here. If two clients send a battery request together, the
            // second waits until the first's backend call returns.
            await _driverLane.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                return await HandleDriverRequestAsync(request, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _driverLane.Release();
            }
        }
        catch (Exception exception)
        {
            return BridgeCommandResponse.Failure(
                request.RequestId,
                request.Command,
                "bridge_command_failed",
                PrivacySanitizer.SanitizeExceptionMessage(exception, includeType: true));
        }
    }

    private async Task<BridgeCommandResponse> HelloAsync(BridgeCommandRequest request, CancellationToken cancellationToken)
    {
        // Sound features come first, and "driverCommands" is always appended last.
        var features = new List<string>();
        if (_sound != null) features.AddRange(await _sound.GetFeaturesAsync(cancellationToken).ConfigureAwait(false));
        features.Add("driverCommands");
        return BridgeCommandResponse.Success(
            request.RequestId,
            request.Command,
            new BridgeHelloResult(BridgeVersion, _protocolVersion, _backend.Name, features.ToArray()));
    }

    private async Task<BridgeCommandResponse> HandleDriverRequestAsync(
        BridgeCommandRequest request,
        CancellationToken cancellationToken)
    {
        // Probes the backend once per request. Every capability check below uses this snapshot.
        var snapshot = _backend.Probe(request.SelectedDeviceId);

        switch (request.Command)
        {
            case BridgeCommands.GetBattery:
                // Exact battery, wear and case readings require the capability in the detected
                // list.
                if (!HasDetectedCapability(snapshot, NoKernelCapability.ExactBattery))
                {
                    return CapabilityUnavailable(request, snapshot, NoKernelCapability.ExactBattery);
                }

                {
                    var result = await _backend.GetBatteryAsync(
                        request.SelectedDeviceId,
                        cancellationToken).ConfigureAwait(false);
                    return await DispatchAsync(request, result).ConfigureAwait(false);
                }

            case BridgeCommands.GetWearState:
                if (!HasDetectedCapability(snapshot, NoKernelCapability.ExactWearDetection))
                {
                    return CapabilityUnavailable(request, snapshot, NoKernelCapability.ExactWearDetection);
                }

                {
                    var result = await _backend.GetWearStateAsync(
                        request.SelectedDeviceId,
                        cancellationToken).ConfigureAwait(false);
                    return await DispatchAsync(request, result).ConfigureAwait(false);
                }

            case BridgeCommands.GetCaseState:
                if (!HasDetectedCapability(snapshot, NoKernelCapability.ExactCaseState))
                {
                    return CapabilityUnavailable(request, snapshot, NoKernelCapability.ExactCaseState);
                }

                {
                    var result = await _backend.GetCaseStateAsync(
                        request.SelectedDeviceId,
                        cancellationToken).ConfigureAwait(false);
                    return await DispatchAsync(request, result).ConfigureAwait(false);
                }

            case BridgeCommands.GetNoiseMode:
                // Together with the next check, noise control proceeds only when the capability is
                // in the advertised Capabilities list. Being detected alone is not enough.
                if (!HasCapability(snapshot, NoKernelCapability.NoiseControl)
                    && !HasDetectedCapability(snapshot, NoKernelCapability.NoiseControl))
                {
                    return CapabilityUnavailable(request, snapshot, NoKernelCapability.NoiseControl);
                }

                if (!HasCapability(snapshot, NoKernelCapability.NoiseControl))
                {
                    return CapabilityUnavailable(request, snapshot, NoKernelCapability.NoiseControl);
                }

                {
                    var result = await _backend.GetNoiseModeAsync(
                        request.SelectedDeviceId,
                        cancellationToken).ConfigureAwait(false);
                    return await DispatchAsync(request, result).ConfigureAwait(false);
                }

            case BridgeCommands.SetNoiseMode:
                if (!HasCapability(snapshot, NoKernelCapability.NoiseControl)
                    && !HasDetectedCapability(snapshot, NoKernelCapability.NoiseControl))
                {
                    return CapabilityUnavailable(request, snapshot, NoKernelCapability.NoiseControl);
                }

                if (!HasCapability(snapshot, NoKernelCapability.NoiseControl))
                {
                    return CapabilityUnavailable(request, snapshot, NoKernelCapability.NoiseControl);
                }

                // The mode text is parsed by BridgeEnumParsing. Text that is missing or
                // unrecognized gets an invalid_payload reply before the backend is called.
                if (!BridgeEnumParsing.TryParseNoiseMode(request.GetPayload("mode"), out var noiseMode))
                {
                    return BridgeCommandResponse.Failure(
                        request.RequestId,
                        request.Command,
                        "invalid_payload",
                        "Missing or invalid 'mode' (off|transparency|adaptive|noiseCancellation).");
                }

                {
                    var result = await _backend.SetNoiseModeAsync(
                        noiseMode,
                        request.SelectedDeviceId,
                        cancellationToken).ConfigureAwait(false);
                    return await DispatchAsync(request, result).ConfigureAwait(false);
                }

            case BridgeCommands.GetConversationAwareness:
                if (!HasDetectedCapability(snapshot, NoKernelCapability.ConversationAwareness))
                {
                    return CapabilityUnavailable(request, snapshot, NoKernelCapability.ConversationAwareness);
                }

                {
                    var result = await _backend.GetConversationAwarenessAsync(
                        request.SelectedDeviceId,
                        cancellationToken).ConfigureAwait(false);
                    return await DispatchAsync(request, result).ConfigureAwait(false);
                }

            case BridgeCommands.SetConversationAwareness:
                if (!HasDetectedCapability(snapshot, NoKernelCapability.ConversationAwareness))
                {
                    return CapabilityUnavailable(request, snapshot, NoKernelCapability.ConversationAwareness);
                }

                // bool.TryParse accepts "true" or "false" in any letter case. Anything else, or a
                // missing value, is rejected.
                if (!bool.TryParse(request.GetPayload("enabled"), out var enabled))
                {
                    return BridgeCommandResponse.Failure(
                        request.RequestId,
                        request.Command,
                        "invalid_payload",
                        "Missing or invalid 'enabled' (true|false).");
                }

                {
                    var result = await _backend.SetConversationAwarenessAsync(
                        enabled,
                        request.SelectedDeviceId,
                        cancellationToken).ConfigureAwait(false);
                    return await DispatchAsync(request, result).ConfigureAwait(false);
                }

            case BridgeCommands.GetCapabilities:
                // Reports the advertised capabilities, not the detected ones.
                return BridgeCommandResponse.Success(
                    request.RequestId,
                    request.Command,
                    new BridgeCapabilitiesResult(snapshot.Capabilities.ToArray()));

            case BridgeCommands.GetStatus:
                return BridgeCommandResponse.Success(
                    request.RequestId,
                    request.Command,
                    new BridgeStatusResult(
                        _backend.Name,
                        _protocolVersion,
                        snapshot.DriverLoaded,
                        snapshot.SelectedDeviceSupported,
                        snapshot.Capabilities.ToArray()));


            // AAP interfaces and readiness have no capability gate and go straight to the backend.
            case BridgeCommands.GetAapInterfaces:
            {
                var result = await _backend.GetAapInterfacesAsync(
                    request.SelectedDeviceId,
                    cancellationToken).ConfigureAwait(false);
                return await DispatchAsync(request, result).ConfigureAwait(false);
            }

            case BridgeCommands.GetReadiness:
            {
                var result = await _backend.GetReadinessAsync(
                    request.SelectedDeviceId,
                    cancellationToken).ConfigureAwait(false);
                return await DispatchAsync(request, result).ConfigureAwait(false);
            }

            default:
                // Unknown commands reach this branch only after waiting for the driver lane and
                // probing the backend.
                return BridgeCommandResponse.Failure(
                    request.RequestId,
                    request.Command,
                    "unsupported_command",
                    $"Unsupported command: {request.Command}");
        }
    }

    /// <summary>
    /// Reads in 512-character chunks until the first '\n'. Anything after that newline is
    /// discarded, because each connection carries one request. At end of stream, it returns the
    /// text read so far, or null if there was none.
    /// </summary>
    private static async Task<string?> ReadBoundedLineAsync(StreamReader reader, CancellationToken cancellationToken)
    {
        // The initial capacity is capped at 4096 so small requests do not allocate the full
        // maximum up front.
        var result = new StringBuilder(Math.Min(4096, BridgeCommandProtocol.MaximumRequestCharacters));
        var buffer = new char[512];
        while (true)
        {
            var read = await reader.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                return result.Length == 0 ? null : result.ToString();
            }

            for (var index = 0; index < read; index++)
            {
                var character = buffer[index];
                if (character == '\n')
                {
                    // Strips a CRLF ending. The newline itself is never counted toward the limit.
                    return result.ToString().TrimEnd('\r');
                }

                // Checked before appending, so a line of exactly the maximum length is accepted.
                // With a limit of N, the first character after N characters throws.
                if (result.Length >= BridgeCommandProtocol.MaximumRequestCharacters)
                {
                    throw new InvalidDataException("Bridge request exceeds the 16 KB limit.");
                }

                result.Append(character);
            }
        }
    }

    /// <summary>
    /// Completes synchronously and only wraps the mapped response in a task.
    /// </summary>
    private static Task<BridgeCommandResponse> DispatchAsync<T>(
        BridgeCommandRequest request,
        BridgeBackendResult<T> result)
    {
        if (!result.Ok)
        {
            // Both value and diagnostics are sent as an object with those two fields. Otherwise
            // whichever one is present is sent, or null if neither is.
            object? failurePayload = result.Value is not null && result.Diagnostics is not null
                ? new { value = result.Value, diagnostics = result.Diagnostics }
                : result.Value is not null ? (object)result.Value
                : result.Diagnostics;
            return Task.FromResult(BridgeCommandResponse.Failure(
                request.RequestId,
                request.Command,
                string.IsNullOrWhiteSpace(result.ErrorKind) ? "command_failed" : result.ErrorKind!,
                result.ErrorMessage,
                failurePayload));
        }

        return Task.FromResult(BridgeCommandResponse.Success(request.RequestId, request.Command, result.Value));
    }

    private static bool HasCapability(DriverBackendSnapshot snapshot, NoKernelCapability capability) =>
        snapshot.Capabilities.Any(item => item.Equals(capability.ToString(), StringComparison.OrdinalIgnoreCase));

    private static bool HasDetectedCapability(DriverBackendSnapshot snapshot, NoKernelCapability capability) =>
        snapshot.DetectedCapabilities.Any(item => item.Equals(capability.ToString(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Checks the driver before the capability, so a missing transport is reported as such rather
    /// than as an absent feature.
    /// </summary>
    private static BridgeCommandResponse CapabilityUnavailable(
        BridgeCommandRequest request,
        DriverBackendSnapshot snapshot,
        NoKernelCapability capability)
    {
        if (!snapshot.DriverLoaded)
        {
            // When the driver is not loaded, the probe's last error text becomes the error kind. A
            // fixed kind is used only when that text is empty.
            var kind = string.IsNullOrEmpty(snapshot.LastError)
                ? "driver_transport_not_available"
                : snapshot.LastError;

            return BridgeCommandResponse.Failure(
                request.RequestId,
                request.Command,
                kind,
                "Driver transport is not available.");
        }

        // The message names the capability by its enum member name.
        return BridgeCommandResponse.Failure(
            request.RequestId,
            request.Command,
            "capability_unavailable",
            $"{capability} is not available on this device/bridge.");
    }
}
