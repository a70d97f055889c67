/*
 * Turns one Bridge command into a DriverBridgeCommandOutcome, whatever happens along the way.
 * Probe states, a pipe that will not connect, timeouts, I/O errors and unreadable JSON each map to
 * a local failure response with its own kind string. Caller cancellation is not mapped and
 * propagates as OperationCanceledException.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace AirPods.NoKernel.Core;

/// <summary>What the wear source asks of the Bridge on each poll.</summary>
public enum DriverBridgeCommandAction
{
    Disable,
    UseAndStart
}

/// <summary>
/// One command round trip. Sent is false when nothing reached the pipe; Response always holds an
/// answer, a local failure when the Bridge gave none.
/// </summary>
public sealed record DriverBridgeCommandOutcome(bool Ok, bool Sent, long DurationMs, BridgeCommandResponse Response)
{
    /// <summary>The wear reading of a successful getWearState; null for anything else.</summary>
    public BridgeWearResult? State => Ok && Response.Command == BridgeCommands.GetWearState
        ? Response.ReadResult<BridgeWearResult>()
        : null;
}

public interface IDriverBridgeCommandClient
{
    Task<DriverBridgeCommandOutcome> SendAsync(
        string command,
        string? selectedDeviceId,
        IReadOnlyDictionary<string, string?>? payload = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// UseAndStart reads the wear state; Disable sends nothing and answers at once, since the
    /// Bridge keeps no wear subscription to stop.
    /// </summary>
    Task<DriverBridgeCommandOutcome> SendAsync(
        DriverBridgeCommandAction action,
        CancellationToken cancellationToken,
        string selectedDeviceId) =>
        action == DriverBridgeCommandAction.UseAndStart
            ? SendAsync(BridgeCommands.GetWearState, selectedDeviceId, null, cancellationToken)
            : Task.FromResult(new DriverBridgeCommandOutcome(true, false, 0,
                new BridgeCommandResponse("", true, "disable", null, "", "", DateTimeOffset.UtcNow)));
}

/// <summary>
/// Named-pipe client for the Bridge: one JSON request line and one JSON response line per
/// connection. The status probe is asked first, so a Bridge that advertises nothing running is not
/// waited for.
/// </summary>
public sealed class DriverBridgeCommandClient : IDriverBridgeCommandClient
{
    /// <summary>
    /// Asked before every send; the pipe is not opened unless it reports the Bridge installed and
    /// running.
    /// </summary>
    private readonly IDriverBridgeProbe _probe;
    private readonly string _pipeName;
    private readonly TimeSpan _connectTimeout;
    private readonly TimeSpan _requestTimeout;

    public DriverBridgeCommandClient()
        : this(new FileDriverBridgeProbe(), BridgeCommandProtocol.PipeName,
            TimeSpan.FromMilliseconds(BridgeCommandProtocol.ConnectTimeoutMs),
            TimeSpan.FromMilliseconds(BridgeCommandProtocol.RequestTimeoutMs))
    {
    }

    /// <summary>
    /// Null timeouts fall back to the same protocol defaults the parameterless constructor uses.
    /// </summary>
    public DriverBridgeCommandClient(IDriverBridgeProbe probe, string pipeName, TimeSpan? connectTimeout = null, TimeSpan? requestTimeout = null)
    {
        _probe = probe;
        _pipeName = pipeName;
        _connectTimeout = connectTimeout ?? TimeSpan.FromMilliseconds(BridgeCommandProtocol.ConnectTimeoutMs);
        _requestTimeout = requestTimeout ?? TimeSpan.FromMilliseconds(BridgeCommandProtocol.RequestTimeoutMs);
    }

    public async Task<DriverBridgeCommandOutcome> SendAsync(
        string command,
        string? selectedDeviceId,
        IReadOnlyDictionary<string, string?>? payload = null,
        CancellationToken cancellationToken = default)
    {
        // Started before the probe, so DurationMs counts the probe as well as the pipe round trip.
        var stopwatch = Stopwatch.StartNew();
        // Sent in the request and reused in local failures, so every outcome carries the same id.
        var requestId = Guid.NewGuid().ToString("N");
        DriverBridgeCommandOutcome Fail(string kind, string message, bool sent) =>
            new(false, sent, stopwatch.ElapsedMilliseconds, BridgeCommandResponse.Failure(requestId, command, kind, message));

        var probe = await _probe.ProbeAsync(selectedDeviceId ?? "", cancellationToken).ConfigureAwait(false);
        if (probe is null || !probe.Installed)
        {
            // Sent is false here and on the next failure because the pipe was never opened.
            return Fail("bridge_not_installed", "No Bridge status is advertised.", false);
        }
        if (!probe.Running)
        {
            return Fail("bridge_not_running", "The Bridge is not running.", false);
        }

        // The probe gets "" for a null device id, but the request keeps null; null payload values
        // are sent as "".
        var request = new BridgeCommandRequest(
            requestId,
            command,
            selectedDeviceId,
            payload?.ToDictionary(item => item.Key, item => item.Value ?? ""),
            BridgeCommandProtocol.ProtocolVersion);
        // Set only after the flush, so failures while connecting or writing report Sent false and
        // later ones report true.
        var sent = false;
        try
        {
            await using var pipe = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            // Its own linked source, disposed after connecting, so the connect timeout cannot cut
            // short the request that follows.
            using (var connect = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                connect.CancelAfter(_connectTimeout);
                // With no server listening, this waits until the connect timeout cancels it, which
                // the first catch reports as "timeout".
                await pipe.ConnectAsync(connect.Token).ConfigureAwait(false);
            }

            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The request deadline depends on the command; _requestTimeout is passed to
            // RequestTimeoutFor with the command.
            deadline.CancelAfter(BridgeCommandProtocol.RequestTimeoutFor(command, _requestTimeout));
            // The trailing newline ends the request, because each side reads exactly one line.
            var line = JsonSerializer.Serialize(request, BridgeCommandProtocol.JsonOptions) + "\n";
            await pipe.WriteAsync(Encoding.UTF8.GetBytes(line), deadline.Token).ConfigureAwait(false);
            await pipe.FlushAsync(deadline.Token).ConfigureAwait(false);
            sent = true;
            // No BOM is written or detected, and leaveOpen leaves closing the pipe to its await
            // using.
            using var reader = new StreamReader(pipe, new UTF8Encoding(false), false, 4096, leaveOpen: true);
            var answer = await reader.ReadLineAsync(deadline.Token).ConfigureAwait(false);
            var response = string.IsNullOrWhiteSpace(answer)
                ? null
                : JsonSerializer.Deserialize<BridgeCommandResponse>(answer, BridgeCommandProtocol.JsonOptions);
            if (response is null)
            {
                // ReadLineAsync gives null when the Bridge closes the pipe; a blank line is
                // treated the same.
                return Fail("bridge_not_responding", "The Bridge closed the pipe without an answer.", sent);
            }

            // Ok comes from the Bridge's own answer, so a delivered command can still fail.
            return new DriverBridgeCommandOutcome(response.Ok, true, stopwatch.ElapsedMilliseconds, response);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Only timeouts from the connect or request deadline land here, because the filter
            // lets caller cancellation propagate.
            return Fail("timeout", "The Bridge did not answer in time.", sent);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or TimeoutException)
        {
            // The exception text is passed through PrivacySanitizer before it goes into the
            // outcome.
            return Fail("bridge_not_responding", PrivacySanitizer.SanitizeExceptionMessage(ex, true), sent);
        }
        catch (JsonException)
        {
            // A line that is not valid JSON for a response is reported without its contents.
            return Fail("bridge_command_failed", "The Bridge answer could not be read.", sent);
        }
    }
}
