/*
 * Publishes a bridge status document to a file path. Each write probes the backend for the
 * selected device, combines the snapshot with the host's fixed protocol version, device IDs and
 * backend name plus a UTC timestamp, and passes it to BridgeStatusWriter. RunAsync repeats this on
 * an interval until cancelled. A failed write is recorded in LastRefreshError rather than ending
 * the loop, and a final status with Running false is written on exit. Clear deletes the status
 * file.
 */
using AirPods.NoKernel.Core;

namespace AirPods.NoKernel.DriverBridge;

public sealed class DriverBridgeHost
{
    private readonly IDriverBackend _backend;
    private readonly string _statusPath;
    private readonly string _protocolVersion;
    private readonly string[] _supportedDeviceIds;

    public DriverBridgeHost(IDriverBackend backend, string statusPath, string protocolVersion, IReadOnlyList<string>? supportedDeviceIds = null)
    {
        _backend = backend;
        _statusPath = statusPath;
        _protocolVersion = protocolVersion;
        // Copied into a new array so later changes to the caller's list do not alter the published
        // IDs.
        _supportedDeviceIds = (supportedDeviceIds ?? Array.Empty<string>()).ToArray();
    }

    public string StatusPath => _statusPath;

    public BridgeStatusDocument BuildStatus(string selectedDeviceId, bool running)
    {
        // The probe runs on every build, so each document reflects the backend state at the moment
        // it is written.
        var snapshot = _backend.Probe(selectedDeviceId);
        return new BridgeStatusDocument
        {
            Installed = true,
            Running = running,
            ProtocolVersion = _protocolVersion,
            DriverLoaded = snapshot.DriverLoaded,
            SelectedDeviceSupported = snapshot.SelectedDeviceSupported,
            SupportedDeviceIds = _supportedDeviceIds,
            Capabilities = snapshot.Capabilities.ToArray(),
            DetectedCapabilities = snapshot.DetectedCapabilities.ToArray(),
            LastError = snapshot.LastError,
            Backend = _backend.Name,
            UpdatedUtc = DateTimeOffset.UtcNow,
        };
    }

    public Task WriteAsync(string selectedDeviceId, bool running, CancellationToken cancellationToken = default)
    {
        return BridgeStatusWriter.WriteAsync(_statusPath, BuildStatus(selectedDeviceId, running), cancellationToken);
    }

    public bool Clear() => BridgeStatusWriter.Delete(_statusPath);

    public async Task RunAsync(string selectedDeviceId, TimeSpan refreshInterval, CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    await WriteAsync(selectedDeviceId, running: true, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Rethrown so that cancellation leaves the loop through the outer catch
                    // instead of being stored as a refresh error.
                    throw;
                }
                catch (Exception exception)
                {
                    // The failure is remembered and the loop keeps running, so a later refresh can
                    // still succeed.
                    LastRefreshError = exception;
                }
                // Pauses between refreshes with the same token before the loop checks for
                // cancellation again.
                await AapDeviceInterfaceGate.WaitAsync(refreshInterval, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            try
            {
                // Uses CancellationToken.None because on a normal exit the caller's token is
                // already cancelled, and the final Running false status must still be written.
                await WriteAsync(selectedDeviceId, running: false, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                LastRefreshError = exception;
            }
        }
    }

    /// <summary>
    /// Holds the latest exception from a loop write or the final write, and keeps that value after
    /// later successful writes.
    /// </summary>
    public Exception? LastRefreshError { get; private set; }
}
