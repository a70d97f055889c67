/*
 * Talks to a kernel bridge device through device I/O control calls, made via an INativeInterop, to
 * read battery, case, wear and noise-control state for a selected device and to set its noise
 * mode. Most reads and commands re-enumerate the bridge interfaces with AapInterfaceProbe, choose
 * one with AapInterfaceSelector or the looser SelectForCommands fallback, and open that exact path
 * for the one call. Driver-wide capability flags are cached by RefreshDriverVersion under
 * _stateGate, while device commands are serialized by _commandGate, which notification sessions
 * also receive. When the probed version offers the notification transport, battery, wear and noise
 * reads come from per-device AapNotificationSession objects instead of direct queries. A transfer
 * timeout triggers one recovery pass: sessions are dropped, a transport config carrying the
 * reported PSM is written, and after a short settle delay the command is retried once.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using AirPods.NoKernel.Audio;
using AirPods.NoKernel.Core;
using Microsoft.Win32.SafeHandles;

namespace AirPods.NoKernel.DriverBridge;

/// <summary>
/// Construction probes the driver at once, and disposal writes a default transport config back to
/// every probed interface path, so one instance is meant to span the transport's working life.
/// </summary>
public sealed class DeviceIoControlTransport : IDriverTransport, IDisposable
{
    private const string LegacyDevicePath = "\\\\.\\AirPodsAapBridge";
    /// <summary>
    /// PSM written by Dispose to each interface it can open; timeout recovery instead uses the PSM
    /// reported in the interface status.
    /// </summary>
    private const uint DefaultAapPsm = 0x1001;
    /// <summary>
    /// Wait between resetting the channel and re-probing for a command interface during timeout
    /// recovery, taken through the injectable _delayAsync.
    /// </summary>
    private static readonly TimeSpan AapRecoverySettleDelay = TimeSpan.FromMilliseconds(150);
    /// <summary>
    /// This flag and the cached capability fields below are written only by RefreshDriverVersion
    /// and its helpers, all under _stateGate.
    /// </summary>
    private bool _driverLoaded;
    /// <summary>
    /// Binary gate allowing one device command, readiness probe or recovery at a time; each
    /// notification session is given this same instance.
    /// </summary>
    private readonly SemaphoreSlim _commandGate = new(1, 1);
    /// <summary>
    /// Forces NoiseControl on whatever the driver's capability bits or version report.
    /// </summary>
    private readonly bool _noiseCommandsOverride;
    private readonly INativeInterop _interop;
    private readonly object _stateGate = new();
    private IReadOnlyList<string> _capabilities = Array.Empty<string>();
    private readonly Func<TimeSpan, CancellationToken, Task> _delayAsync;
    private bool _supportsBatteryStatus;
    private bool _noiseCommandsSupported;
    /// <summary>
    /// Reset to default when the driver is unavailable; a default version has zero capabilities, so
    /// SupportsWearNotifications then reads false.
    /// </summary>
    private AapBridgeVersion _probeVersion;
    /// <summary>
    /// Kept as an int so Dispose can flip it with Interlocked.Exchange; 0 means live, 1 means
    /// disposed.
    /// </summary>
    private int _disposed;
    private string _lastError = "";
    private readonly object _notificationGate = new();
    /// <summary>
    /// Keyed by DeviceIdentityOwnership.PhysicalKey and compared case-insensitively, so device ids
    /// that reduce to the same key share one session.
    /// </summary>
    private readonly Dictionary<string, AapNotificationSession> _notificationSessions = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Environment.TickCount64 of the last session-creation attempt per key, used to allow at most
    /// one attempt per second.
    /// </summary>
    private readonly Dictionary<string, long> _notificationAttempts = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The refresh runs synchronously here so the capability properties hold real values before the
    /// first command; a missing driver is recorded in LastError rather than thrown by the refresh.
    /// </summary>
    public DeviceIoControlTransport(INativeInterop? interop = null, bool noiseCommandsSupported = false, Func<TimeSpan, CancellationToken, Task>? delayAsync = null)
    {
        _interop = interop ?? new DefaultNativeInterop();
        _noiseCommandsOverride = noiseCommandsSupported;
        _delayAsync = delayAsync ?? Task.Delay;
        RefreshDriverVersion();
    }

    public bool SupportsBatteryStatus => _supportsBatteryStatus;

    public bool SupportsNoiseControlCommands => _noiseCommandsSupported;

    /// <summary>
    /// Computed from _probeVersion on each read, so it follows the most recent refresh without
    /// triggering a new one.
    /// </summary>
    public bool SupportsWearNotifications => SupportsNotificationTransport(_probeVersion);

    public bool DriverLoaded
    {
        get
        {
            // Each read re-probes all interfaces and reopens the chosen one, so DriverLoaded and
            // DeviceOpened are not cheap and can flip between reads.
            RefreshDriverVersion();
            return _driverLoaded;
        }
    }

    public bool DeviceOpened => DriverLoaded;

    public string LastError => _lastError;

    /// <summary>
    /// With a device id this probes afresh and leaves the cached fields untouched; without one it
    /// refreshes and returns the driver-wide list. An empty array means no usable interface matched
    /// the device.
    /// </summary>
    public IReadOnlyList<string> QueryCapabilities(string? selectedDeviceId)
    {
        // When no specific device was selected we keep the cached,
        // driver-load-derived caps.
        if (string.IsNullOrWhiteSpace(selectedDeviceId))
        {
            RefreshDriverVersion();
            return _capabilities;
        }

        // Probes are scoped to the selected device, and the ready interface wins over the fallback
        // below.
        var probes = AapInterfaceProbe.ProbeAll(_interop, selectedDeviceId);
        var selected = new AapInterfaceSelector(_interop, probes).SelectReadyInterface(selectedDeviceId);
        selected ??= probes.FirstOrDefault(item => CanOpenForCommands(item)
            // Notification-session ABIs advertise selected-device caps; prefer
            // such an interface, falling back to a path match.
            && SupportsNotificationTransport(item.Version)
            && (item.IsLikelySelectedDevice || AapInterfacePathMatching.PathMatchesSelectedDevice(item.Path, selectedDeviceId)));
        if (selected is null) return Array.Empty<string>();
        // MapCapabilities already adds NoiseControl when the capability bit is set; the Contains
        // check stops a duplicate when the override or version rule also applies.
        var mappedCaps = MapCapabilities(selected.Version.Capabilities);
        return (_noiseCommandsOverride || IsNoiseControlDriverVersion(selected.Version)) && !mappedCaps.Contains("NoiseControl")
            ? mappedCaps.Concat(new[] { "NoiseControl" }).ToArray()
            : mappedCaps;
    }

    /// <summary>
    /// Every failure path goes through MarkDriverUnavailable, and only a successful version read
    /// repopulates the caches.
    /// </summary>
    private void RefreshDriverVersion()
    {
        // Serialize the whole read-modify-write refresh so a concurrent Dispose
        // cannot observe or reopen the transport after teardown has cleared state.
        lock (_stateGate)
        {
            if (Volatile.Read(ref _disposed) != 0)
            {
                MarkDriverUnavailable("driver_transport_disposed");
                return;
            }

            var probes = AapInterfaceProbe.ProbeAll(_interop);
            var selected = new AapInterfaceSelector(_interop, probes).SelectProbeInterface();
            if (selected is null)
            {
                MarkDriverUnavailable(DescribeProbeFailure(probes));
                return;
            }

            // The handle is only needed for the version read and is closed when the refresh
            // returns.
            using var handle = _interop.OpenDeviceExact(selected.Path, out var openError);
            if (handle.IsInvalid)
            {
                // Open error 2 maps to driver_transport_not_available; any other code is embedded,
                // so error 5 yields create_file_failed_5.
                MarkDriverUnavailable(openError == 2
                    ? "driver_transport_not_available"
                    : $"create_file_failed_{openError}");
                return;
            }

            if (!_interop.GetVersion(handle, out var versionInfo, out var lastError))
            {
                MarkDriverUnavailable($"ioctl_get_version_failed_{lastError}");
                return;
            }

            // A successful read clears LastError, so an error from an earlier failed refresh does
            // not linger.
            _probeVersion = versionInfo;
            _driverLoaded = true;
            _lastError = "";
            ApplyVersionCaps(versionInfo);
        }
    }

    /// <summary>
    /// Resets every cached field together so a failed refresh never leaves capabilities from an
    /// earlier successful one.
    /// </summary>
    private void MarkDriverUnavailable(string error)
    {
        _driverLoaded = false;
        _lastError = error;
        _capabilities = Array.Empty<string>();
        _supportsBatteryStatus = false;
        _noiseCommandsSupported = false;
        _probeVersion = default;
    }

    /// <summary>
    /// Noise control is on if any of three sources says so: the constructor override, the
    /// capability bit, or the driver version rule.
    /// </summary>
    private void ApplyVersionCaps(AapBridgeVersion versionInfo)
    {
        _supportsBatteryStatus = (versionInfo.Capabilities & AapBridgeBatteryConstants.CapBatteryStatus) != 0;
        _noiseCommandsSupported = _noiseCommandsOverride || ((versionInfo.Capabilities & AapBridgeBatteryConstants.CapNoiseControl) != 0) || IsNoiseControlDriverVersion(versionInfo);
        _capabilities = MapCapabilities(versionInfo.Capabilities);
        if (_noiseCommandsSupported && !_capabilities.Contains("NoiseControl"))
        {
            _capabilities = _capabilities.Concat(new[] { "NoiseControl" }).ToArray();
        }
    }

    /// <summary>
    /// Driver versions from 0.10.1 upward count as noise-capable: 0.10.1 and 0.11.0 pass, 0.10.0
    /// and 0.9.9 fail, and any major above 0 passes.
    /// </summary>
    private static bool IsNoiseControlDriverVersion(AapBridgeVersion version)
    {
        return version.DriverVersionMajor > 0
            || version.DriverVersionMinor > 10
            || (version.DriverVersionMinor == 10 && version.DriverVersionPatch >= 1);
    }

    /// <summary>
    /// Always probes afresh and converts each probe to its public form; the cached driver state is
    /// not read or changed.
    /// </summary>
    public IReadOnlyList<BridgeAapInterfaceInfo> ProbeAapInterfaces(string? selectedDeviceId, bool probeBattery = true)
    {
        return AapInterfaceProbe.ProbeAll(_interop, selectedDeviceId).Select(AapInterfaceProbe.ToPublic).ToArray();
    }

    /// <summary>
    /// Blocks synchronously on _commandGate rather than awaiting it, so it waits out any in-flight
    /// command. BridgeConnected is always reported true.
    /// </summary>
    public BridgeAapReadinessResult GetReadiness(string selectedDeviceId)
    {
        _commandGate.Wait();
        try
        {
            var probes = AapInterfaceProbe.ProbeAll(_interop, selectedDeviceId);
            var selector = new AapInterfaceSelector(_interop, probes);
            var readyInterfaceCount = selector.ReadyInterfaceCount;
            var selectedInterfaceReady = selector.SelectedInterfaceReady(selectedDeviceId);

            // Falling back to the probe interface still yields a status when the selected device
            // has no ready interface; with neither, the status is uint.MaxValue.
            var chosen = selector.SelectReadyInterface(selectedDeviceId) ?? selector.SelectProbeInterface();
            // Modern-ABI interfaces already carry the settled status from the
            // batch probe; legacy ABIs need a dedicated last-error readback.
            var lastAclStatus = chosen is null
                ? uint.MaxValue
                : SupportsNotificationTransport(chosen.Version)
                    ? chosen.Status.LastAclTransferStatus
                    : AapInterfaceProbe.ProbeOne(_interop, chosen.Path, selectedDeviceId, readLastAclError: true).LastTransferStatus;
            // A session counts as ready only when the selected interface is ready and the status
            // is 0, or when a notification-transport interface reports the I/O timeout status,
            // which is accepted for that ABI alone.
            var canHandleCommands = selectedInterfaceReady
                && (lastAclStatus == 0
                    || (chosen is not null && SupportsNotificationTransport(chosen.Version) && lastAclStatus == AapTransferStatusMapper.NtStatusIoTimeout));

            return new BridgeAapReadinessResult(
                DriverLoaded: _driverLoaded,
                BridgeConnected: true,
                InterfaceCount: probes.Count,
                ReadyInterfaceCount: readyInterfaceCount,
                SelectedInterfaceReady: selectedInterfaceReady,
                AapSessionReady: canHandleCommands,
                LastTransferStatus: lastAclStatus,
                LastTransferStatusName: AapTransferStatusMapper.DescribeName(lastAclStatus),
                RecommendedAction: AapInterfaceProbe.RecommendAction(probes, selectedDeviceId, lastAclStatus)
            );
        }
        finally
        {
            _commandGate.Release();
        }
    }

    public Task<TransportCommandResult<BridgeBatteryResult>> GetBatteryAsync(
        string selectedDeviceId, CancellationToken cancellationToken = default)
    {
        // Notification-capable drivers serve battery from the session cache; older ones use a
        // direct battery query with one timeout recovery.
        if (SupportsWearNotifications)
        {
            return ReadNotificationBatteryAsync(selectedDeviceId, cancellationToken);
        }

        // The direct result is rejected as invalid_response unless at least one of left, right or
        // case percent is present.
        return QueryBatteryAsync(selectedDeviceId, AapBatteryStatusMapper.ToBatteryResult, result =>
            HasBatteryValues(result) ? "" : "invalid_response", cancellationToken);
    }

    public Task<TransportCommandResult<BridgeWearResult>> GetWearStateAsync(
        string selectedDeviceId, CancellationToken cancellationToken = default)
    {
        // Wear state is only available from notification sessions; without that transport the
        // reader returns unsupported_capability.
        return ReadNotificationWearAsync(selectedDeviceId, cancellationToken);
    }

    public Task<TransportCommandResult<BridgeCaseResult>> GetCaseStateAsync(
        string selectedDeviceId, CancellationToken cancellationToken = default)
    {
        // Notification transports do not expose the case lid state; do not
        // synthesize closed/open/removed from battery charging state.
        if (SupportsWearNotifications)
        {
            return Task.FromResult(new TransportCommandResult<BridgeCaseResult>(
                false, null, "case_not_exposed_by_driver",
                "Battery charging state does not identify the case lid."));
        }
        return QueryCaseWithRecoveryAsync(selectedDeviceId, cancellationToken);
    }

    public async Task<(bool Supported, BridgeNoiseMode Mode, string Error)> GetNoiseModeAsync(string selectedDeviceId, CancellationToken cancellationToken = default)
    {
        // A noise mode already reported by the device's notification session is returned without
        // touching the device; this lookup may itself create a session.
        if (SupportsWearNotifications && GetNotificationSession(selectedDeviceId)?.Noise is { } notifiedMode)
        {
            return (true, notifiedMode, "");
        }
        if (!SupportsNoiseControlCommands)
        {
            return (false, BridgeNoiseMode.Off, "unsupported_capability");
        }
        // Both checks come from the same refresh; the second guards the capability list itself
        // before any device I/O.
        if (!_capabilities.Contains("NoiseControl"))
        {
            return (false, BridgeNoiseMode.Off, "unsupported_capability");
        }

        await _commandGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Requires a ready interface, unlike SetNoiseModeAsync, which accepts the looser
            // command fallback.
            var selected = SelectReadyForCommands(selectedDeviceId);
            if (selected is null)
            {
                return (false, BridgeNoiseMode.Off, "no_ready_aap_interface");
            }

            using var handle = _interop.OpenDeviceExact(selected.Path, out var openError);
            if (handle.IsInvalid)
            {
                // Open error 5 is reported as access_denied; every other failure is reported as
                // driver_not_found.
                return (false, BridgeNoiseMode.Off, openError == 5 ? "access_denied" : "driver_not_found");
            }

            if (!_interop.GetStatusExtended(handle, out var extended, out var lastError))
            {
                return (false, BridgeNoiseMode.Off, "ioctl_failed");
            }

            // Native values outside the four known modes map to Unknown and are reported as the
            // session not being ready.
            var mode = MapNoiseMode((AapNoiseMode)extended.ActiveNoiseMode);
            return mode == BridgeNoiseMode.Unknown
                ? (false, BridgeNoiseMode.Off, "aap_session_not_ready")
                : (true, mode, "");
        }
        finally
        {
            _commandGate.Release();
        }
    }

    /// <summary>
    /// Sends the mode, then reads extended status to confirm the link transfer; on the I/O timeout
    /// status it recovers the session and retries once on the newly selected interface.
    /// </summary>
    public async Task<(bool Supported, BridgeNoiseMode Mode, string Error)> SetNoiseModeAsync(BridgeNoiseMode mode, string selectedDeviceId, CancellationToken cancellationToken = default)
    {
        if (!SupportsNoiseControlCommands)
        {
            return (false, BridgeNoiseMode.Off, "driver_command_not_implemented");
        }
        if (!_capabilities.Contains("NoiseControl"))
        {
            return (false, BridgeNoiseMode.Off, "unsupported_capability");
        }

        await _commandGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var selected = SelectForCommands(selectedDeviceId);
            if (selected is null)
            {
                return (false, BridgeNoiseMode.Off, "no_ready_aap_interface");
            }
            using var handle = _interop.OpenDeviceExact(selected.Path, out var openError);
            if (handle.IsInvalid)
            {
                return (false, BridgeNoiseMode.Off, openError == 5 ? "access_denied" : "driver_not_found");
            }

            var request = new AapBridgeSetNoiseMode
            {
                AbiVersion = AapBridgeBatteryConstants.AbiVersion,
                Mode = MapToNativeNoiseMode(mode),
                Flags = 0,
                Reserved = 0,
            };

            var ok = _interop.SetNoiseMode(handle, request, out var lastError);
            // Status is read even when the set call failed, because its transfer status decides
            // whether recovery runs and its PSM drives the reset.
            var hasStatus = _interop.GetStatusExtended(handle, out var extended, out lastError);

            if (ok)
            {
                // A true set result counts as success when no status can be read, or when the
                // status shows a zero transfer result.
                if (!hasStatus || extended.LastAclTransferStatus == 0)
                {
                    RecordCommandedNoiseMode(selectedDeviceId, mode);
                    return (true, mode, "");
                }
            }

            var lastAclStatus = hasStatus ? (int)extended.LastAclTransferStatus : -1;
            // Both sides are compared as int through unchecked casts, so the match is on the raw
            // status bits.
            if (lastAclStatus == unchecked((int)AapTransferStatusMapper.NtStatusIoTimeout))
            {
                // The original handle stays open while recovery writes its transport config and
                // re-probes for an interface.
                var recovered = await RecoverAapSessionAsync(handle, extended.Psm, selectedDeviceId, cancellationToken).ConfigureAwait(false);
                if (recovered is not null)
                {
                    // The retry opens whatever interface was selected after recovery, which need
                    // not be the original path.
                    using var retryHandle = _interop.OpenDeviceExact(recovered.Path, out _);
                    if (!retryHandle.IsInvalid)
                    {
                        var retryOk = _interop.SetNoiseMode(retryHandle, request, out _);
                        var retryHasStatus = _interop.GetStatusExtended(retryHandle, out var retryExtended, out _);
                        if (retryOk && (!retryHasStatus || retryExtended.LastAclTransferStatus == 0))
                        {
                            RecordCommandedNoiseMode(selectedDeviceId, mode);
                            return (true, mode, "");
                        }
                    }
                }

                // Any failure in recovery or the retry is reported as aap_session_not_ready rather
                // than the raw ioctl error.
                return (false, BridgeNoiseMode.Off, "aap_session_not_ready");
            }

            // A set call that returned true with a nonzero transfer status yields command_failed;
            // a false set call yields ioctl_failed.
            return (false, BridgeNoiseMode.Off, ok ? "command_failed" : "ioctl_failed");
        }
        finally
        {
            _commandGate.Release();
        }
    }

    /// <summary>
    /// Resets the channel by writing a transport config with the given PSM; a PSM of 0 is skipped
    /// and returns false, which ends recovery with no retry.
    /// </summary>
    private bool ForceCloseAapChannel(SafeFileHandle handle, uint psm)
    {
        if (psm == 0)
        {
            return false;
        }

        var config = new AapBridgeTransportConfig
        {
            AbiVersion = AapBridgeBatteryConstants.AbiVersion,
            Psm = psm,
            Flags = 0,
            Reserved = 0
        };
        return _interop.SetTransportConfig(handle, config, out _);
    }

    /// <summary>
    /// Sessions are dropped and the attempt throttle cleared before the reset, even if the reset
    /// then fails. Cancellation during or after the settle delay throws instead of returning null.
    /// </summary>
    private async Task<AapProbedInterface?> RecoverAapSessionAsync(SafeFileHandle handle, uint psm, string selectedDeviceId, CancellationToken cancellationToken)
    {
        InvalidateNotificationSessions();
        if (!ForceCloseAapChannel(handle, psm))
        {
            return null;
        }

        await _delayAsync(AapRecoverySettleDelay, cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        return SelectForCommands(selectedDeviceId);
    }

    /// <summary>
    /// Runs one query and retries only when the failure's diagnostics carry the I/O timeout status;
    /// successful results have null diagnostics, so they return at once. _commandGate is held
    /// across the first try, recovery and retry, and the retry's result is returned even if it
    /// fails too.
    /// </summary>
    private async Task<TransportCommandResult<T>> QueryBatteryAsync<T>(
        string selectedDeviceId,
        Func<AapBridgeBatteryStatus, T> map,
        Func<T, string>? validate,
        CancellationToken cancellationToken)
    {
        await _commandGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var result = QueryBatteryOnce(selectedDeviceId, map, validate);
            if (result.Diagnostics?.TransferStatus != AapTransferStatusMapper.NtStatusIoTimeout)
            {
                return result;
            }

            // Re-selects to obtain the PSM from a fresh status; without a nonzero PSM the reset
            // cannot run, so the first result stands.
            var selected = SelectForCommands(selectedDeviceId);
            if (selected is null || selected.Status.Psm == 0)
            {
                return result;
            }

            using var handle = _interop.OpenDeviceExact(selected.Path, out _);
            if (handle.IsInvalid)
            {
                return result;
            }

            if (await RecoverAapSessionAsync(handle, selected.Status.Psm, selectedDeviceId, cancellationToken).ConfigureAwait(false) is null)
            {
                return result;
            }

            return QueryBatteryOnce(selectedDeviceId, map, validate);
        }
        finally
        {
            _commandGate.Release();
        }
    }

    /// <summary>
    /// Called only with _commandGate held. Checks run in order: capability, interface selection,
    /// open, ioctl, response size, transfer status, valid mask, then the optional validator; each
    /// failure after selection includes diagnostics with the elapsed time.
    /// </summary>
    private TransportCommandResult<T> QueryBatteryOnce<T>(
        string selectedDeviceId,
        Func<AapBridgeBatteryStatus, T> map,
        Func<T, string>? validate = null)
    {
        if (!_supportsBatteryStatus)
        {
            return new TransportCommandResult<T>(false, default, "unsupported_capability", "Capability is not supported by this driver transport.");
        }

        var selected = SelectForCommands(selectedDeviceId);
        if (selected is null)
        {
            return new TransportCommandResult<T>(false, default, "no_ready_aap_interface", "No ready AAP interface is available for battery commands.",
                BuildDiagnostics(selectedDeviceId, iface: null, transferStatus: uint.MaxValue, durationMs: 0, connectionState: "no_ready_interface"));
        }

        var sw = Stopwatch.StartNew();
        using var handle = _interop.OpenDeviceExact(selected.Path, out var openError);
        if (handle.IsInvalid)
        {
            sw.Stop();
            return new TransportCommandResult<T>(false, default, openError == 5 ? "access_denied" : "driver_not_found",
                "Driver device was not found.",
                BuildDiagnostics(selectedDeviceId, selected, transferStatus: uint.MaxValue, durationMs: sw.ElapsedMilliseconds, connectionState: "open_failed"));
        }

        var status = new AapBridgeBatteryStatus
        {
            AbiVersion = AapBridgeBatteryConstants.AbiVersion,
            TimeoutMs = AapBridgeBatteryConstants.DefaultTimeoutMs,
            RawData = new byte[64]
        };

        if (!_interop.GetBatteryStatus(handle, ref status, out var lastError, out var bytesReturned))
        {
            sw.Stop();
            return new TransportCommandResult<T>(false, default, "ioctl_failed", "Driver IOCTL failed.",
                BuildDiagnostics(selectedDeviceId, selected, status.TransferStatus, sw.ElapsedMilliseconds, AapInterfaceProbe.DescribeReadiness(selected.Status)));
        }

        // A call that succeeds but returns fewer bytes than the full struct is treated as
        // incomplete rather than partly decoded.
        if (bytesReturned < (uint)Marshal.SizeOf<AapBridgeBatteryStatus>())
        {
            sw.Stop();
            return new TransportCommandResult<T>(false, default, "invalid_response", "Driver returned an invalid or incomplete response.",
                BuildDiagnostics(selectedDeviceId, selected, status.TransferStatus, sw.ElapsedMilliseconds, AapInterfaceProbe.DescribeReadiness(selected.Status)));
        }

        // The transfer status is carried into diagnostics here, which is what lets
        // QueryBatteryAsync recognise a timeout and recover.
        if (status.TransferStatus != 0)
        {
            sw.Stop();
            var errorKind = AapTransferStatusMapper.MapToErrorKind(status.TransferStatus);
            return new TransportCommandResult<T>(false, default, errorKind, $"Driver transfer failed: {AapTransferStatusMapper.DescribeName(status.TransferStatus)}.",
                BuildDiagnostics(selectedDeviceId, selected, status.TransferStatus, sw.ElapsedMilliseconds, AapInterfaceProbe.DescribeReadiness(selected.Status)));
        }

        // A zero valid mask means no battery component was read, so the result is reported as
        // session not ready.
        if (status.ValidMask == 0)
        {
            sw.Stop();
            return new TransportCommandResult<T>(false, default, "aap_session_not_ready", "Driver returned no valid battery components.",
                BuildDiagnostics(selectedDeviceId, selected, status.TransferStatus, sw.ElapsedMilliseconds, AapInterfaceProbe.DescribeReadiness(selected.Status)));
        }

        var mapped = map(status);
        // A null validator yields an empty error, so any mapped value is accepted.
        var validationError = validate?.Invoke(mapped) ?? "";
        sw.Stop();
        if (!string.IsNullOrEmpty(validationError))
        {
            return new TransportCommandResult<T>(false, default, validationError, "Driver returned an invalid or incomplete response.",
                BuildDiagnostics(selectedDeviceId, selected, status.TransferStatus, sw.ElapsedMilliseconds, AapInterfaceProbe.DescribeReadiness(selected.Status)));
        }

        return new TransportCommandResult<T>(true, mapped, "", "", null);
    }

    /// <summary>
    /// Same shape as QueryBatteryAsync: one attempt, then one recovery and retry only for the I/O
    /// timeout status, all under _commandGate.
    /// </summary>
    private async Task<TransportCommandResult<BridgeCaseResult>> QueryCaseWithRecoveryAsync(
        string selectedDeviceId, CancellationToken cancellationToken)
    {
        await _commandGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var result = QueryCaseOnce(selectedDeviceId);
            if (result.Diagnostics?.TransferStatus != AapTransferStatusMapper.NtStatusIoTimeout)
            {
                return result;
            }

            var selected = SelectForCommands(selectedDeviceId);
            if (selected is null || selected.Status.Psm == 0)
            {
                return result;
            }

            using var handle = _interop.OpenDeviceExact(selected.Path, out _);
            if (handle.IsInvalid)
            {
                return result;
            }

            if (await RecoverAapSessionAsync(handle, selected.Status.Psm, selectedDeviceId, cancellationToken).ConfigureAwait(false) is null)
            {
                return result;
            }

            return QueryCaseOnce(selectedDeviceId);
        }
        finally
        {
            _commandGate.Release();
        }
    }

    /// <summary>
    /// Uses the battery status ioctl and reads the case fields from it, so it is gated on the
    /// battery capability and follows the same check order as QueryBatteryOnce.
    /// </summary>
    private TransportCommandResult<BridgeCaseResult> QueryCaseOnce(string selectedDeviceId)
    {
        if (!_supportsBatteryStatus)
        {
            return new TransportCommandResult<BridgeCaseResult>(false, null, "unsupported_capability", "Capability is not supported by this driver transport.");
        }

        var selected = SelectForCommands(selectedDeviceId);
        if (selected is null)
        {
            return new TransportCommandResult<BridgeCaseResult>(false, null, "no_ready_aap_interface", "No ready AAP interface is available for case commands.",
                BuildDiagnostics(selectedDeviceId, iface: null, transferStatus: uint.MaxValue, durationMs: 0, connectionState: "no_ready_interface"));
        }

        var sw = Stopwatch.StartNew();
        using var handle = _interop.OpenDeviceExact(selected.Path, out var openError);
        if (handle.IsInvalid)
        {
            sw.Stop();
            return new TransportCommandResult<BridgeCaseResult>(false, null, openError == 5 ? "access_denied" : "driver_not_found",
                "Driver device was not found.",
                BuildDiagnostics(selectedDeviceId, selected, transferStatus: uint.MaxValue, durationMs: sw.ElapsedMilliseconds, connectionState: "open_failed"));
        }

        var status = new AapBridgeBatteryStatus
        {
            AbiVersion = AapBridgeBatteryConstants.AbiVersion,
            TimeoutMs = AapBridgeBatteryConstants.DefaultTimeoutMs,
            RawData = new byte[64]
        };

        if (!_interop.GetBatteryStatus(handle, ref status, out var lastError, out var bytesReturned))
        {
            sw.Stop();
            return new TransportCommandResult<BridgeCaseResult>(false, null, "ioctl_failed", "Driver IOCTL failed.",
                BuildDiagnostics(selectedDeviceId, selected, status.TransferStatus, sw.ElapsedMilliseconds, AapInterfaceProbe.DescribeReadiness(selected.Status)));
        }

        if (bytesReturned < (uint)Marshal.SizeOf<AapBridgeBatteryStatus>())
        {
            sw.Stop();
            return new TransportCommandResult<BridgeCaseResult>(false, null, "invalid_response", "Driver returned an invalid or incomplete response.",
                BuildDiagnostics(selectedDeviceId, selected, status.TransferStatus, sw.ElapsedMilliseconds, AapInterfaceProbe.DescribeReadiness(selected.Status)));
        }

        if (status.TransferStatus != 0)
        {
            sw.Stop();
            var errorKind = AapTransferStatusMapper.MapToErrorKind(status.TransferStatus);
            return new TransportCommandResult<BridgeCaseResult>(false, null, errorKind, $"Driver transfer failed: {AapTransferStatusMapper.DescribeName(status.TransferStatus)}.",
                BuildDiagnostics(selectedDeviceId, selected, status.TransferStatus, sw.ElapsedMilliseconds, AapInterfaceProbe.DescribeReadiness(selected.Status)));
        }

        // Unlike the earlier failures, this one returns a payload with an Unknown state alongside
        // the error.
        if ((status.ValidMask & AapBridgeBatteryConstants.BatteryComponentCase) == 0)
        {
            sw.Stop();
            var result = new BridgeCaseResult(BridgeCaseState.Unknown, "driver_unavailable");
            return new TransportCommandResult<BridgeCaseResult>(false, result, "case_not_exposed_by_driver",
                "Case state is not exposed by the driver battery notification.",
                BuildDiagnostics(selectedDeviceId, selected, status.TransferStatus, sw.ElapsedMilliseconds, AapInterfaceProbe.DescribeReadiness(selected.Status)));
        }

        // The mapper sees the valid mask too; a reading it cannot interpret as a state comes back
        // as Unknown and is reported below as field_not_exposed_by_driver.
        var caseState = AapBatteryStatusMapper.MapCaseState(status.ValidMask, status.CaseState);
        sw.Stop();
        if (caseState == BridgeCaseState.Unknown)
        {
            var result = new BridgeCaseResult(BridgeCaseState.Unknown, "driver_unavailable");
            return new TransportCommandResult<BridgeCaseResult>(false, result, "field_not_exposed_by_driver",
                "Driver returned case state without a readable value.",
                BuildDiagnostics(selectedDeviceId, selected, status.TransferStatus, sw.ElapsedMilliseconds, AapInterfaceProbe.DescribeReadiness(selected.Status)));
        }

        var success = new BridgeCaseResult(caseState, "driver");
        return new TransportCommandResult<BridgeCaseResult>(true, success, "", "", null);
    }

    /// <summary>
    /// The interface path is redacted and the device id sanitized, or null when blank; without an
    /// interface, version and capabilities fall back to the last refreshed driver version.
    /// </summary>
    private BridgeAapCommandDiagnostics BuildDiagnostics(string selectedDeviceId, AapProbedInterface? iface, uint transferStatus, long durationMs, string? connectionState)
    {
        return new BridgeAapCommandDiagnostics(
            transferStatus,
            AapTransferStatusMapper.DescribeName(transferStatus),
            AapInterfacePathMatching.RedactPath(iface?.Path ?? ""),
            string.IsNullOrWhiteSpace(selectedDeviceId) ? null : PrivacySanitizer.SanitizeIdentifier(selectedDeviceId, true),
            iface is null ? AapInterfaceProbe.FormatDriverVersion(_probeVersion) : AapInterfaceProbe.FormatDriverVersion(iface.Version),
            iface?.Version.Capabilities ?? _probeVersion.Capabilities,
            connectionState,
            false,
            false,
            durationMs);
    }

    /// <summary>
    /// Strict selection: only an interface the selector reports as ready for this device.
    /// </summary>
    private AapProbedInterface? SelectReadyForCommands(string selectedDeviceId)
    {
        var probes = AapInterfaceProbe.ProbeAll(_interop, selectedDeviceId);
        return new AapInterfaceSelector(_interop, probes).SelectReadyInterface(selectedDeviceId);
    }

    /// <summary>
    /// Prefers the selector's ready interface, then an openable interface tied to the device, with
    /// likely-selected ones first and higher state as the tie-break. For example, with a blank id
    /// and two openable interfaces that both fail the match, this returns null; with exactly one it
    /// returns that one.
    /// </summary>
    private AapProbedInterface? SelectForCommands(string selectedDeviceId)
    {
        var probes = AapInterfaceProbe.ProbeAll(_interop, selectedDeviceId);
        var selected = new AapInterfaceSelector(_interop, probes).SelectReadyInterface(selectedDeviceId);
        if (selected is not null)
        {
            return selected;
        }

        var openable = probes.Where(CanOpenForCommands).ToList();
        var selectedCommandInterface = openable
            .Where(item => item.IsLikelySelectedDevice || AapInterfacePathMatching.PathMatchesSelectedDevice(item.Path, selectedDeviceId))
            .OrderByDescending(item => item.IsLikelySelectedDevice)
            .ThenByDescending(item => item.Status.State)
            .FirstOrDefault();
        if (selectedCommandInterface is not null)
        {
            return selectedCommandInterface;
        }
        // A non-blank id never falls back to an unmatched interface, and a blank id only does so
        // when exactly one interface is openable.
        if (!string.IsNullOrWhiteSpace(selectedDeviceId) || openable.Count != 1)
        {
            return null;
        }

        return openable[0];
    }

    /// <summary>
    /// At least one of left, right or case percent must be present.
    /// </summary>
    private static bool HasBatteryValues(BridgeBatteryResult result) =>
        result.LeftPercent is not null || result.RightPercent is not null || result.CasePercent is not null;

    /// <summary>
    /// An interface needs CanOpen and an attached transport, plus either an available link
    /// interface or, for notification-transport versions only, State 1 with a zero last
    /// link-interface status.
    /// </summary>
    private static bool CanOpenForCommands(AapProbedInterface item) =>
        item.CanOpen && item.Status.TransportAttached == 1 && (item.Status.BthInterfaceAvailable == 1 ||
            // Notification-session ABIs keep their own AAP channel while the
            // symlink is torn down (Ready=0, TransportAttached=1), so the
            // session race should not hide an otherwise valid interface.
            (SupportsNotificationTransport(item.Version) && item.Status.State == 1 && item.Status.LastBthInterfaceStatus == 0));

    /// <summary>
    /// Notification sessions are dropped before probing, then each reachable interface is reset to
    /// the default PSM; errors from the probe or from each reset are swallowed, and paths that
    /// cannot be opened are skipped.
    /// </summary>
    public void Dispose()
    {
        // Idempotent: RefreshDriverVersion (called from the public DriverLoaded
        // accessor) can still run concurrently and consult _disposed under the
        // state gate, so we must not let a disposed transport reopen cleanly.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;

        InvalidateNotificationSessions();
        IReadOnlyList<AapProbedInterface> probes;
        try
        {
            // A probe failure ends disposal quietly; sessions have already been invalidated by
            // this point.
            probes = AapInterfaceProbe.ProbeAll(_interop);
        }
        catch
        {
            return;
        }

        // Paths are deduplicated case-insensitively so each interface is reset once even if
        // several probes report it.
        foreach (var path in probes.Select(item => item.Path).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            using var handle = _interop.OpenDeviceExact(path, out _);
            if (handle.IsInvalid)
            {
                continue;
            }

            _interop.SetTransportConfig(
                handle,
                new AapBridgeTransportConfig
                {
                    AbiVersion = AapBridgeBatteryConstants.AbiVersion,
                    Psm = DefaultAapPsm
                },
                out _);
        }
    }

    /// <summary>
    /// No probes gives driver_transport_not_available, as does a single unopenable probe with error
    /// 2. If every unopenable probe failed with error 5 the result is create_file_failed_5; for
    /// example, two probes both with error 5 give that code, while one openable but unselected
    /// probe gives no_openable_aap_interface.
    /// </summary>
    private static string DescribeProbeFailure(IReadOnlyList<AapProbedInterface> probes)
    {
        if (probes.Count == 0)
        {
            return "driver_transport_not_available";
        }

        var unopenable = probes.Where(item => !item.CanOpen).ToList();
        if (unopenable.Count == 1 && unopenable[0].OpenError == 2)
        {
            return "driver_transport_not_available";
        }

        if (unopenable.Count > 0 && unopenable.All(item => item.OpenError == 5))
        {
            return "create_file_failed_5";
        }

        return "no_openable_aap_interface";
    }

    /// <summary>
    /// For example, the battery bit set without both 0x0088 bits gives ExactBattery and
    /// ExactCaseState; the battery bit with both 0x0088 bits gives ExactBattery and
    /// ExactWearDetection but drops ExactCaseState.
    /// </summary>
    private static IReadOnlyList<string> MapCapabilities(uint capabilities)
    {
        var result = new List<string>();
        if ((capabilities & AapBridgeBatteryConstants.CapNoiseControl) != 0)
        {
            result.Add("NoiseControl");
        }

        if ((capabilities & AapBridgeBatteryConstants.CapBatteryStatus) != 0)
        {
            result.Add("ExactBattery");
            if ((capabilities & 0x0088) != 0x0088)
            {
                result.Add("ExactCaseState");
            }
        }

        if ((capabilities & 0x0088) == 0x0088)
        {
            result.Add("ExactWearDetection");
        }

        return result;
    }

    /// <summary>
    /// Any native value other than the four known modes becomes Unknown, which GetNoiseModeAsync
    /// reports as not ready.
    /// </summary>
    private static BridgeNoiseMode MapNoiseMode(AapNoiseMode nativeMode)
    {
        return nativeMode switch
        {
            AapNoiseMode.Off => BridgeNoiseMode.Off,
            AapNoiseMode.Transparency => BridgeNoiseMode.Transparency,
            AapNoiseMode.Adaptive => BridgeNoiseMode.Adaptive,
            AapNoiseMode.NoiseCancellation => BridgeNoiseMode.NoiseCancellation,
            _ => BridgeNoiseMode.Unknown
        };
    }

    /// <summary>
    /// Modes other than the four known ones are sent as the native Unknown value.
    /// </summary>
    private static AapNoiseMode MapToNativeNoiseMode(BridgeNoiseMode mode)
    {
        return mode switch
        {
            BridgeNoiseMode.Off => AapNoiseMode.Off,
            BridgeNoiseMode.Transparency => AapNoiseMode.Transparency,
            BridgeNoiseMode.Adaptive => AapNoiseMode.Adaptive,
            BridgeNoiseMode.NoiseCancellation => AapNoiseMode.NoiseCancellation,
            _ => AapNoiseMode.Unknown
        };
    }

    /// <summary>
    /// Both the exact ABI version and both 0x0088 bits are required; a default version fails
    /// because its capabilities are zero.
    /// </summary>
    private static bool SupportsNotificationTransport(AapBridgeVersion version)
    {
        return version.AbiVersion == AapBridgeBatteryConstants.AbiVersion
            && (version.Capabilities & 0x0088) == 0x0088;
    }

    /// <summary>
    /// Only updates a live session; it never creates one, and does nothing when notifications are
    /// unsupported or the id is blank.
    /// </summary>
    private void RecordCommandedNoiseMode(string selectedDeviceId, BridgeNoiseMode mode)
    {
        if (!SupportsWearNotifications || string.IsNullOrWhiteSpace(selectedDeviceId)) return;
        var key = DeviceIdentityOwnership.PhysicalKey(selectedDeviceId);
        lock (_notificationGate)
        {
            if (_notificationSessions.TryGetValue(key, out var session) && !session.IsCompleted)
            {
                session.RecordCommandedNoise(mode);
            }
        }
    }

    /// <summary>
    /// Returns a live session after touching it, or disposes a completed one and tries to create a
    /// replacement. Selection runs under _notificationGate, and the new session receives the shared
    /// _commandGate and the chosen path.
    /// </summary>
    private AapNotificationSession? GetNotificationSession(string selectedDeviceId)
    {
        if (!SupportsWearNotifications || string.IsNullOrWhiteSpace(selectedDeviceId) || Volatile.Read(ref _disposed) != 0)
            return null;

        var key = DeviceIdentityOwnership.PhysicalKey(selectedDeviceId);
        lock (_notificationGate)
        {
            if (_notificationSessions.TryGetValue(key, out var existing))
            {
                if (!existing.IsCompleted)
                {
                    existing.Touch();
                    return existing;
                }

                existing.Dispose();
                _notificationSessions.Remove(key);
            }

            var now = Environment.TickCount64;
            // The attempt time is stored before selection, so failed attempts are throttled too:
            // after a failure at tick 5000, a call at 5600 returns null without probing and one at
            // 6000 tries again.
            if (_notificationAttempts.TryGetValue(key, out var lastAttempt) && now - lastAttempt < 1000)
            {
                return null;
            }
            _notificationAttempts[key] = now;

            var selected = SelectForCommands(selectedDeviceId);
            if (selected is null || !SupportsNotificationTransport(selected.Version)) return null;
            var session = new AapNotificationSession(_interop, _commandGate, selected.Path);
            _notificationSessions[key] = session;
            return session;
        }
    }

    /// <summary>
    /// Clearing the attempt times as well lets a new session be created at once after recovery or
    /// disposal.
    /// </summary>
    private void InvalidateNotificationSessions()
    {
        lock (_notificationGate)
        {
            foreach (var session in _notificationSessions.Values)
            {
                session.Dispose();
            }
            _notificationSessions.Clear();
            _notificationAttempts.Clear();
        }
    }

    /// <summary>
    /// Completes synchronously with whatever wear state the session holds; a null id becomes blank,
    /// which yields no session and a not-ready result.
    /// </summary>
    private Task<TransportCommandResult<BridgeWearResult>> ReadNotificationWearAsync(string? deviceId, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!SupportsWearNotifications)
        {
            return Task.FromResult(new TransportCommandResult<BridgeWearResult>(
                false, null, "unsupported_capability", "Driver does not support ear notification transport."));
        }
        var wear = GetNotificationSession(deviceId ?? "")?.Wear;
        return Task.FromResult(wear is null
            ? new TransportCommandResult<BridgeWearResult>(
                false, null, "aap_session_not_ready", "Waiting for an ear detection notification.")
            : new TransportCommandResult<BridgeWearResult>(true, wear, ""));
    }

    /// <summary>
    /// Polls the session's cached battery up to 10 times at 50 ms intervals, about half a second in
    /// all, stopping early if the session completes; cancellation throws rather than returning a
    /// result.
    /// </summary>
    private async Task<TransportCommandResult<BridgeBatteryResult>> ReadNotificationBatteryAsync(
        string deviceId, CancellationToken cancellationToken)
    {
        var session = GetNotificationSession(deviceId);
        if (session is null)
        {
            return new TransportCommandResult<BridgeBatteryResult>(
                false, null, "no_ready_aap_interface", "No matching AAP notification transport.");
        }
        for (var attempt = 0; attempt < 10; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (session.Battery is { } battery)
            {
                return new TransportCommandResult<BridgeBatteryResult>(true, battery, "");
            }
            if (session.IsCompleted) break;
            await Task.Delay(50, cancellationToken).ConfigureAwait(false);
        }
        return new TransportCommandResult<BridgeBatteryResult>(
            false, null, "aap_session_not_ready", "Waiting for a battery notification.");
    }
}
