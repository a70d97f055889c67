/*
 * Adapts a driver transport to the backend interface. Probe reports load, open and capability
 * state. The battery, wear and case reads wrap the transport's async results through
 * ToBackendResult, which fills in default error kinds and messages. Noise-mode calls turn the
 * transport's (ok, value, error) tuples into success or a "command_failed" failure, the interface
 * and readiness probes run synchronously, and conversation awareness answers NotImplemented. The
 * advertised capability list is the detected list filtered by the transport's support flags, and
 * disposing the backend disposes the transport it holds.
 */
using AirPods.NoKernel.Core;

namespace AirPods.NoKernel.DriverBridge;

public sealed class RealDriverBackend : IDriverBackend, IDisposable
{
    /// <summary>
    /// Every call goes through this transport, and it is never null because the constructor
    /// substitutes a NullDriverTransport when none is given.
    /// </summary>
    private readonly IDriverTransport _transport;

    public RealDriverBackend(IDriverTransport? transport = null)
    {
        _transport = transport ?? new NullDriverTransport();
    }

    public string Name => "real";

    /// <summary>
    /// Probe stops at the first missing prerequisite: with no driver loaded, or with a loaded
    /// driver but no opened device, it returns empty capability lists and carries the transport's
    /// LastError. Only when both hold does it query capabilities for the selected id.
    /// </summary>
    public DriverBackendSnapshot Probe(string? selectedDeviceId)
    {
        if (!_transport.DriverLoaded)
        {
            return new DriverBackendSnapshot(
                DriverLoaded: false,
                SelectedDeviceSupported: false,
                Capabilities: [],
                LastError: _transport.LastError,
                DetectedCapabilities: []);
        }

        if (!_transport.DeviceOpened)
        {
            return new DriverBackendSnapshot(
                DriverLoaded: true,
                SelectedDeviceSupported: false,
                Capabilities: [],
                LastError: _transport.LastError,
                DetectedCapabilities: []);
        }

        var detected = _transport.QueryCapabilities(selectedDeviceId);
        var commandReady = FilterCommandReady(detected);

        // The selected device counts as supported when at least one capability came back, not just
        // when the transport opened the device. Capabilities keeps only what the transport can
        // actually command, while DetectedCapabilities keeps the raw list.
        return new DriverBackendSnapshot(
            DriverLoaded: true,
            SelectedDeviceSupported: detected.Count > 0,
            Capabilities: commandReady,
            LastError: _transport.LastError,
            DetectedCapabilities: detected);
    }

    /// <summary>
    /// The continuation reads task.Result, so a faulted transport task surfaces as a faulted result
    /// task with the exception wrapped in an AggregateException. Because the token is passed to
    /// ContinueWith, a cancellation before the continuation runs leaves the returned task
    /// cancelled. The wear and case reads below follow the same shape.
    /// </summary>
    public Task<BridgeBackendResult<BridgeBatteryResult>> GetBatteryAsync(string? selectedDeviceId, CancellationToken cancellationToken = default)
    {
        return _transport.GetBatteryAsync(selectedDeviceId, cancellationToken)
            .ContinueWith(static task => ToBackendResult(task.Result), cancellationToken);
    }

    public Task<BridgeBackendResult<BridgeWearResult>> GetWearStateAsync(string? selectedDeviceId, CancellationToken cancellationToken = default)
    {
        return _transport.GetWearStateAsync(selectedDeviceId, cancellationToken)
            .ContinueWith(static task => ToBackendResult(task.Result), cancellationToken);
    }

    public Task<BridgeBackendResult<BridgeCaseResult>> GetCaseStateAsync(string? selectedDeviceId, CancellationToken cancellationToken = default)
    {
        return _transport.GetCaseStateAsync(selectedDeviceId, cancellationToken)
            .ContinueWith(static task => ToBackendResult(task.Result), cancellationToken);
    }

    public Task<BridgeBackendResult<BridgeAapInterfacesResult>> GetAapInterfacesAsync(string? selectedDeviceId, CancellationToken cancellationToken = default)
    {
        // The probe runs synchronously with probeBattery set, and this method has no Failure path,
        // so whatever list comes back is reported as Success in an already-completed task.
        var interfaces = _transport.ProbeAapInterfaces(selectedDeviceId, probeBattery: true);
        return Task.FromResult(BridgeBackendResult<BridgeAapInterfacesResult>.Success(new BridgeAapInterfacesResult(interfaces)));
    }

    public Task<BridgeBackendResult<BridgeAapReadinessResult>> GetReadinessAsync(string? selectedDeviceId, CancellationToken cancellationToken = default)
    {
        var readiness = _transport.GetReadiness(selectedDeviceId);
        return Task.FromResult(BridgeBackendResult<BridgeAapReadinessResult>.Success(readiness));
    }

    public async Task<BridgeBackendResult<BridgeNoiseModeResult>> GetNoiseModeAsync(string? selectedDeviceId, CancellationToken cancellationToken = default)
    {
        // When ok is false the mode value is ignored, and a blank or whitespace error is replaced
        // by "driver_command_failed".
        var (ok, mode, error) = await _transport.GetNoiseModeAsync(selectedDeviceId, cancellationToken)
            .ConfigureAwait(false);
        if (!ok)
        {
            return BridgeBackendResult<BridgeNoiseModeResult>.Failure(
                "command_failed",
                string.IsNullOrWhiteSpace(error) ? "driver_command_failed" : error!,
                diagnostics: null);
        }

        return BridgeBackendResult<BridgeNoiseModeResult>.Success(new BridgeNoiseModeResult(mode, Name));
    }

    public async Task<BridgeBackendResult<BridgeNoiseModeResult>> SetNoiseModeAsync(BridgeNoiseMode mode, string? selectedDeviceId, CancellationToken cancellationToken = default)
    {
        var (ok, verified, error) = await _transport.SetNoiseModeAsync(mode, selectedDeviceId, cancellationToken)
            .ConfigureAwait(false);
        if (!ok)
        {
            return BridgeBackendResult<BridgeNoiseModeResult>.Failure(
                "command_failed",
                string.IsNullOrWhiteSpace(error) ? "driver_command_failed" : error!,
                diagnostics: null);
        }

        // The success result carries the verified mode returned by the transport rather than the
        // requested one, tagged with this backend's Name "real".
        return BridgeBackendResult<BridgeNoiseModeResult>.Success(new BridgeNoiseModeResult(verified, Name));
    }

    public Task<BridgeBackendResult<BridgeConversationResult>> GetConversationAwarenessAsync(
        string? selectedDeviceId,
        CancellationToken cancellationToken = default)
    {
        // Answers NotImplemented without consulting the transport; the discards only keep the
        // parameters referenced.
        _ = selectedDeviceId;
        _ = cancellationToken;
        return Task.FromResult(
            BridgeBackendResult<BridgeConversationResult>.NotImplemented());
    }

    public Task<BridgeBackendResult<BridgeConversationResult>> SetConversationAwarenessAsync(
        bool enabled,
        string? selectedDeviceId,
        CancellationToken cancellationToken = default)
    {
        _ = enabled;
        _ = selectedDeviceId;
        _ = cancellationToken;
        return Task.FromResult(
            BridgeBackendResult<BridgeConversationResult>.NotImplemented());
    }

    /// <summary>
    /// Chooses among three outcomes. Ok with a value is Success, a value without Ok is
    /// FailureWithPartial so callers keep the partial reading, and no value is Failure even when Ok
    /// is true. A blank ErrorKind becomes "command_failed", and a blank ErrorMessage is replaced by
    /// DescribeError of the raw kind. Example: Ok=false, Value set, ErrorKind "" and ErrorMessage
    /// null give FailureWithPartial with kind "command_failed" and message "Driver command
    /// failed.", since "" reaches the default arm.
    /// </summary>
    private static BridgeBackendResult<T> ToBackendResult<T>(TransportCommandResult<T> outcome)
    {
        if (outcome.Ok && outcome.Value is not null)
        {
            return BridgeBackendResult<T>.Success(outcome.Value);
        }

        if (outcome.Value is not null)
        {
            return BridgeBackendResult<T>.FailureWithPartial(
                outcome.Value,
                string.IsNullOrWhiteSpace(outcome.ErrorKind) ? "command_failed" : outcome.ErrorKind,
                string.IsNullOrWhiteSpace(outcome.ErrorMessage) ? DescribeError(outcome.ErrorKind) : outcome.ErrorMessage!,
                outcome.Diagnostics);
        }

        return BridgeBackendResult<T>.Failure(
            string.IsNullOrWhiteSpace(outcome.ErrorKind) ? "command_failed" : outcome.ErrorKind,
            string.IsNullOrWhiteSpace(outcome.ErrorMessage) ? DescribeError(outcome.ErrorKind) : outcome.ErrorMessage!,
            outcome.Diagnostics);
    }

    /// <summary>
    /// Any kind not listed, including an empty one, gets the generic fallback message.
    /// </summary>
    private static string DescribeError(string errorKind) => errorKind switch
    {
        "driver_not_found" => "Driver device was not found.",
        "access_denied" => "Access to the driver device was denied.",
        "ioctl_failed" => "Driver IOCTL failed.",
        "ioctl_transfer_failed" => "Driver transfer failed.",
        "aap_session_not_ready" => "AAP session is not ready.",
        "no_ready_aap_interface" => "No ready AAP interface is available.",
        "invalid_response" => "Driver returned an invalid or incomplete response.",
        "case_not_exposed_by_driver" => "Case state is not exposed by the driver.",
        "field_not_exposed_by_driver" => "Driver field is not exposed.",
        "unsupported_capability" => "Capability is not supported by this driver transport.",
        _ => "Driver command failed.",
    };

    /// <summary>
    /// Keeps only capabilities the transport can command, then removes case-insensitive duplicates,
    /// keeping the first spelling. Example: detected ["ExactBattery", "exactbattery",
    /// "NoiseControl"] with battery support on and noise-control support off yields
    /// ["ExactBattery"].
    /// </summary>
    private IReadOnlyList<string> FilterCommandReady(IReadOnlyList<string> detected)
    {
        return detected
            .Where(IsCommandReady)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Each check pairs a transport support flag with the names it enables, compared
    /// case-insensitively. Wear notifications enable ExactWearDetection, battery status enables
    /// both names in BatteryCommandCapabilities, and noise-control commands enable NoiseControl;
    /// any other name is dropped.
    /// </summary>
    private bool IsCommandReady(string capability)
    {
        if (_transport.SupportsWearNotifications
            && capability.Equals(
                "ExactWearDetection",
                StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (_transport.SupportsBatteryStatus
            && BatteryCommandCapabilities.Any(item => item.Equals(capability, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        return _transport.SupportsNoiseControlCommands
            && capability.Equals("NoiseControl", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The transport is disposed only when it implements IDisposable. Since the constructor accepts
    /// an external transport, disposing this backend also disposes that one.
    /// </summary>
    public void Dispose()
    {
        (_transport as IDisposable)?.Dispose();
    }

    private static readonly string[] BatteryCommandCapabilities =
    [
        "ExactBattery",
        "ExactCaseState",
    ];
}
