/*
 * Talks to the driver's device interfaces and turns what they report into the Bridge's records.
 * DefaultNativeInterop lists the interfaces through cfgmgr32, opens one by path and runs each
 * IOCTL through a single Exchange helper that marshals one struct in and one struct back.
 * AapInterfaceProbe opens every listed path, reads its version and extended status, and builds
 * public summaries and a suggested next step; AapInterfaceSelector picks among those probes.
 * AapNotificationSession keeps its own handle open in a background loop and reads frames under a
 * gate it shares with its caller. Everything goes through INativeInterop, so a substitute can
 * stand in for the kernel.
 */
using System.Runtime.InteropServices;
using AirPods.NoKernel.Core;
using Microsoft.Win32.SafeHandles;

namespace AirPods.NoKernel.DriverBridge;

/// <summary>What one transport command gave: a value, or an error kind with optional diagnostics.</summary>
public sealed record TransportCommandResult<T>(
    bool Ok,
    T? Value,
    string ErrorKind,
    string ErrorMessage = "",
    BridgeAapCommandDiagnostics? Diagnostics = null);

/// <summary>
/// The driver's device interface: listing its interfaces, opening one and its IOCTLs. The default
/// goes to the kernel; tests hand in their own.
/// </summary>
public interface INativeInterop
{
    IReadOnlyList<string> GetInterfacePaths();
    /// <summary>
    /// openError is the Win32 error, or 0 when the open succeeded; callers test the handle's
    /// IsInvalid rather than the error.
    /// </summary>
    SafeFileHandle OpenDeviceExact(string path, out int openError);
    bool GetVersion(SafeFileHandle handle, out AapBridgeVersion version, out int lastError);
    bool GetStatusExtended(SafeFileHandle handle, out AapBridgeStatusInfoExtended status, out int lastError);
    bool SetNoiseMode(SafeFileHandle handle, AapBridgeSetNoiseMode request, out int lastError);
    bool SetTransportConfig(SafeFileHandle handle, AapBridgeTransportConfig config, out int lastError);
    /// <summary>
    /// The struct goes in as the request and comes back as the reply; bytesReturned tells how much
    /// of it the driver filled.
    /// </summary>
    bool GetBatteryStatus(SafeFileHandle handle, ref AapBridgeBatteryStatus status, out int lastError, out uint bytesReturned);
    bool ReadFrame(SafeFileHandle handle, ref AapBridgeReadFrame frame, out int lastError);
}

/// <summary>
/// The driver's IOCTL codes: device type 0x8000, buffered, read and write access, functions 0x800
/// upward; the battery code is the one AapBridgeBatteryConstants names.
/// </summary>
public static class AapBridgeIoctl
{
    /// <summary>
    /// CTL_CODE packing: (0x8000 &lt;&lt; 16) | (3 &lt;&lt; 14) | (0x800 &lt;&lt; 2) | 0 =
    /// 0x8000E000, where access 3 gives 0xC000 and method 0 is buffered.
    /// </summary>
    public const uint GetVersion = 0x8000E000;
    /// <summary>
    /// Function 0x805: 0x805 &lt;&lt; 2 = 0x2014, and adding 0xC000 gives E014.
    /// </summary>
    public const uint GetStatusExtended = 0x8000E014;
    /// <summary>
    /// Function 0x802, which shifts to 0x2008.
    /// </summary>
    public const uint SetNoiseMode = 0x8000E008;
    /// <summary>
    /// Function 0x806, which shifts to 0x2018.
    /// </summary>
    public const uint SetTransportConfig = 0x8000E018;
    /// <summary>
    /// Function 0x807, which shifts to 0x201C.
    /// </summary>
    public const uint ReadFrame = 0x8000E01C;
}

/// <summary>
/// kernel32 and cfgmgr32 access to the driver's device interfaces. Off Windows no interface exists,
/// so the driver reads as not loaded.
/// </summary>
public sealed class DefaultNativeInterop : INativeInterop
{
    /// <summary>
    /// Parsed once; listing interfaces and registering for their changes both use this class.
    /// </summary>
    private static readonly Guid InterfaceClass = Guid.Parse(PnputilAdvancedDriverKernelProbe.AapInterfaceGuid);

    public IReadOnlyList<string> GetInterfacePaths()
    {
        if (!OperatingSystem.IsWindows()) return [];
        var guid = InterfaceClass;
        // The size is in characters and counts the terminating nulls, so a length of 1 or less
        // means the list holds only its final terminator. Flags 0 asks only for interfaces that
        // are present now.
        if (CM_Get_Device_Interface_List_SizeW(out var length, ref guid, null, 0) != 0 || length <= 1) return [];
        var buffer = new char[length];
        // Any failure here, including a list that grew since the size call, gives an empty list
        // rather than an exception.
        if (CM_Get_Device_Interface_ListW(ref guid, null, buffer, length, 0) != 0) return [];
        // The buffer holds null-terminated paths followed by one extra null; splitting drops the
        // empty pieces.
        return new string(buffer).Split('\0', StringSplitOptions.RemoveEmptyEntries);
    }

    public SafeFileHandle OpenDeviceExact(string path, out int openError)
    {
        if (!OperatingSystem.IsWindows())
        {
            // 2 is ERROR_FILE_NOT_FOUND.
            openError = 2;
            // A zero handle reads as invalid, and with ownsHandle false nothing is closed when it
            // is disposed.
            return new SafeFileHandle(IntPtr.Zero, false);
        }

        // 0xC0000000 is GENERIC_READ | GENERIC_WRITE, share 3 lets others read and write, creation
        // 3 is OPEN_EXISTING, and flags 0 opens the device for synchronous IO.
        var handle = CreateFileW(path, 0xC0000000, 3, IntPtr.Zero, 3, 0, IntPtr.Zero);
        // The error is read straight after the call, before other interop can overwrite it.
        openError = handle.IsInvalid ? Marshal.GetLastWin32Error() : 0;
        return handle;
    }

    public bool GetVersion(SafeFileHandle handle, out AapBridgeVersion version, out int lastError)
    {
        version = default;
        // A null input sends no input buffer; if the call fails or returns no bytes, version stays
        // default with AbiVersion 0.
        return Exchange(handle, AapBridgeIoctl.GetVersion, (object?)null, ref version, out lastError, out _);
    }

    public bool GetStatusExtended(SafeFileHandle handle, out AapBridgeStatusInfoExtended status, out int lastError)
    {
        // The request carries the ABI version the Bridge speaks; the same struct is sent in, and
        // the driver's reply replaces it.
        status = new AapBridgeStatusInfoExtended { AbiVersion = AapBridgeBatteryConstants.AbiVersion, Padding = new byte[92] };
        return Exchange(handle, AapBridgeIoctl.GetStatusExtended, status, ref status, out lastError, out _);
    }

    public bool SetNoiseMode(SafeFileHandle handle, AapBridgeSetNoiseMode request, out int lastError)
    {
        // The driver returns nothing here, so an int stands in for the output, and expectOutput
        // false sends no output buffer.
        var ignored = 0;
        return Exchange(handle, AapBridgeIoctl.SetNoiseMode, request, ref ignored, out lastError, out _, expectOutput: false);
    }

    public bool SetTransportConfig(SafeFileHandle handle, AapBridgeTransportConfig config, out int lastError)
    {
        var ignored = 0;
        return Exchange(handle, AapBridgeIoctl.SetTransportConfig, config, ref ignored, out lastError, out _, expectOutput: false);
    }

    /// <summary>
    /// On failure or an empty reply, status keeps the values the caller put in.
    /// </summary>
    public bool GetBatteryStatus(SafeFileHandle handle, ref AapBridgeBatteryStatus status, out int lastError, out uint bytesReturned) =>
        Exchange(handle, AapBridgeBatteryConstants.IoctlGetBatteryStatus, status, ref status, out lastError, out bytesReturned);

    public bool ReadFrame(SafeFileHandle handle, ref AapBridgeReadFrame frame, out int lastError) =>
        Exchange(handle, AapBridgeIoctl.ReadFrame, frame, ref frame, out lastError, out _);

    /// <summary>Marshals the input struct in, runs the IOCTL and marshals the reply back.</summary>
    private static bool Exchange<TIn, TOut>(SafeFileHandle handle, uint code, TIn input, ref TOut output,
        out int lastError, out uint bytesReturned, bool expectOutput = true)
    {
        bytesReturned = 0;
        // No IOCTL is tried without Windows or an open handle; the caller sees error 2 and false.
        if (!OperatingSystem.IsWindows() || handle.IsInvalid)
        {
            lastError = 2;
            return false;
        }

        // The size comes from the runtime type of the boxed input, so any marshalable struct fits;
        // a null input means none.
        var inSize = input is null ? 0 : Marshal.SizeOf(input);
        var outSize = expectOutput ? Marshal.SizeOf<TOut>() : 0;
        var inBuffer = inSize > 0 ? Marshal.AllocHGlobal(inSize) : IntPtr.Zero;
        var outBuffer = outSize > 0 ? Marshal.AllocHGlobal(outSize) : IntPtr.Zero;
        try
        {
            if (inSize > 0) Marshal.StructureToPtr(input!, inBuffer, false);
            // Overlapped is zero, so the call blocks until the driver completes it.
            var ok = DeviceIoControl(handle, code, inBuffer, (uint)inSize, outBuffer, (uint)outSize, out bytesReturned, IntPtr.Zero);
            lastError = ok ? 0 : Marshal.GetLastWin32Error();
            // The output is replaced only on success with a nonempty reply; otherwise the caller's
            // value stays as it was.
            if (ok && outSize > 0 && bytesReturned > 0) output = Marshal.PtrToStructure<TOut>(outBuffer)!;
            return ok;
        }
        finally
        {
            // Both unmanaged buffers are freed whether or not the call succeeded.
            if (inBuffer != IntPtr.Zero) Marshal.FreeHGlobal(inBuffer);
            if (outBuffer != IntPtr.Zero) Marshal.FreeHGlobal(outBuffer);
        }
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFileW(string name, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle device, uint code, IntPtr inBuffer, uint inSize, IntPtr outBuffer, uint outSize, out uint returned, IntPtr overlapped);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Get_Device_Interface_List_SizeW(out int length, ref Guid interfaceClass, string? deviceId, int flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Get_Device_Interface_ListW(ref Guid interfaceClass, string? deviceId, char[] buffer, int length, int flags);
}

/// <summary>One driver interface as probed: whether it opens, its version and its extended status.</summary>
public sealed record AapProbedInterface(
    string Path,
    bool CanOpen,
    int OpenError,
    AapBridgeVersion Version,
    AapBridgeStatusInfoExtended Status,
    bool IsLikelySelectedDevice)
{
    /// <summary>
    /// Holds uint.MaxValue when the status was never read.
    /// </summary>
    public uint LastTransferStatus => Status.LastAclTransferStatus;
}

public static class AapInterfaceProbe
{
    /// <summary>
    /// Builds one probe per listed path, in list order, and each probe opens and closes its own
    /// handle.
    /// </summary>
    public static IReadOnlyList<AapProbedInterface> ProbeAll(INativeInterop interop, string? selectedDeviceId = null) =>
        interop.GetInterfacePaths().Select(path => ProbeOne(interop, path, selectedDeviceId)).ToArray();

    /// <summary>
    /// Notification ABIs (7) report their status in the probe; older ones are read only when
    /// readLastAclError asks, and otherwise carry an unset transfer status.
    /// </summary>
    public static AapProbedInterface ProbeOne(INativeInterop interop, string path, string? selectedDeviceId, bool readLastAclError = false)
    {
        using var handle = interop.OpenDeviceExact(path, out var openError);
        // uint.MaxValue marks a status that was never read. Its address is 0, so such a probe can
        // match only by path.
        var unset = new AapBridgeStatusInfoExtended { LastAclTransferStatus = uint.MaxValue };
        if (handle.IsInvalid)
        {
            // An interface that will not open keeps its open error and a default version.
            return new AapProbedInterface(path, false, openError, default, unset, Matches(path, unset, selectedDeviceId));
        }

        // The result is ignored: on failure version stays default, with AbiVersion 0.
        interop.GetVersion(handle, out var version, out _);
        // For example, ABI 7 reads the status, while ABI 6 or a failed version read does so only
        // with readLastAclError; a failed status read also falls back to unset.
        var status = (version.AbiVersion >= AapBridgeBatteryConstants.AbiVersion || readLastAclError)
            && interop.GetStatusExtended(handle, out var extended, out _)
                ? extended
                : unset;
        return new AapProbedInterface(path, true, 0, version, status, Matches(path, status, selectedDeviceId));
    }

    /// <summary>The interface belongs to the selected device by its path or by the address the driver reports.</summary>
    private static bool Matches(string path, AapBridgeStatusInfoExtended status, string? selectedDeviceId)
    {
        // With no device named, nothing counts as the selected device.
        if (string.IsNullOrWhiteSpace(selectedDeviceId)) return false;
        if (AapInterfacePathMatching.PathMatchesSelectedDevice(path, selectedDeviceId)) return true;
        var key = DeviceIdentityOwnership.BluetoothKey(selectedDeviceId);
        // The address is formatted as 12 uppercase hex digits, so 0x001122AABBCC becomes
        // 001122AABBCC, and must equal the key exactly; a zero address or an empty key never
        // matches.
        return status.BtAddress != 0 && key.Length > 0 && status.BtAddress.ToString("X12") == key;
    }

    /// <summary>
    /// All four conditions must hold, so a probe that could not open is never ready.
    /// </summary>
    public static bool IsReady(AapProbedInterface probe) =>
        probe.CanOpen && probe.Status.State == 2 && probe.Status.TransportAttached == 1 && probe.Status.BthInterfaceAvailable == 1;

    public static string DescribeReadiness(AapBridgeStatusInfoExtended status) => AapTransferStatusMapper.DescribeBridgeState(status.State);

    /// <summary>
    /// A version never read has AbiVersion 0 and gives an empty string; otherwise the result reads
    /// like 1.4.2.
    /// </summary>
    public static string FormatDriverVersion(AapBridgeVersion version) =>
        version.AbiVersion == 0 ? "" : $"{version.DriverVersionMajor}.{version.DriverVersionMinor}.{version.DriverVersionPatch}";

    /// <summary>The next step for the user, in the words the app's setup text recognises.</summary>
    public static string RecommendAction(IReadOnlyList<AapProbedInterface> probes, string? selectedDeviceId, uint lastAclStatus)
    {
        // The checks run in order: no interfaces, then none that opens, then a zero lastAclStatus,
        // which means nothing to do even when no interface is ready. Past those, any ready
        // interface points to playing audio and none ready points to reconnecting.
        if (probes.Count == 0) return "reinstall driver only if no interfaces found";
        if (!probes.Any(probe => probe.CanOpen)) return "restart DriverBridge";
        if (lastAclStatus == 0) return "none";
        return probes.Any(IsReady) ? "play audio on AirPods to open the AAP session" : "reconnect AirPods";
    }

    public static BridgeAapInterfaceInfo ToPublic(AapProbedInterface probe)
    {
        // The path is redacted before it leaves the Bridge. An interface that did not open reports
        // open_failed_ with its error in place of readiness, for example open_failed_5.
        var status = probe.Status;
        return new BridgeAapInterfaceInfo(
            AapInterfacePathMatching.RedactPath(probe.Path),
            probe.CanOpen,
            FormatDriverVersion(probe.Version),
            probe.Version.Capabilities,
            probe.LastTransferStatus,
            AapTransferStatusMapper.DescribeName(probe.LastTransferStatus),
            probe.IsLikelySelectedDevice,
            IsReady(probe),
            probe.CanOpen ? DescribeReadiness(status) : $"open_failed_{probe.OpenError}",
            new BridgeAapInterfaceDiagnostics(
                status.State, DescribeReadiness(status), status.Psm, status.ChannelOpen == 1,
                status.TransportAttached == 1, status.BthInterfaceAvailable == 1,
                status.LastOpenChannelStatus, AapTransferStatusMapper.DescribeName(status.LastOpenChannelStatus),
                status.LastAclTransferStatus, AapTransferStatusMapper.DescribeName(status.LastAclTransferStatus),
                status.LastBthStatus, status.LastBthInterfaceStatus, AapTransferStatusMapper.DescribeName(status.LastBthInterfaceStatus),
                status.LastEnumInfoStatus, AapTransferStatusMapper.DescribeName(status.LastEnumInfoStatus),
                status.LastDevInfoStatus, AapTransferStatusMapper.DescribeName(status.LastDevInfoStatus),
                status.BtAddress != 0));
    }
}

/// <summary>Chooses among probed interfaces: ready ones for the selected device first.</summary>
public sealed class AapInterfaceSelector
{
    private readonly IReadOnlyList<AapProbedInterface> _probes;

    /// <summary>The choice reads only the probes; the interop is taken as the transport passes it.</summary>
    public AapInterfaceSelector(INativeInterop interop, IReadOnlyList<AapProbedInterface> probes) => _probes = probes;

    /// <summary>
    /// Counts ready probes whatever device they belong to.
    /// </summary>
    public int ReadyInterfaceCount => _probes.Count(AapInterfaceProbe.IsReady);

    public bool SelectedInterfaceReady(string? selectedDeviceId) => SelectReadyInterface(selectedDeviceId) is not null;

    /// <summary>
    /// A ready interface of the selected device; with no device named, the only ready interface.
    /// </summary>
    public AapProbedInterface? SelectReadyInterface(string? selectedDeviceId)
    {
        var ready = _probes.Where(AapInterfaceProbe.IsReady).ToArray();
        // With no device named, zero or several ready interfaces are ambiguous and give null.
        if (string.IsNullOrWhiteSpace(selectedDeviceId)) return ready.Length == 1 ? ready[0] : null;
        // Takes the first ready probe flagged as the selected device, in probe order; gives null
        // if there is none.
        return ready.FirstOrDefault(probe => probe.IsLikelySelectedDevice);
    }

    /// <summary>Any openable interface to read the driver version from, ready ones first.</summary>
    public AapProbedInterface? SelectProbeInterface() =>
        _probes.Where(probe => probe.CanOpen)
            .OrderByDescending(AapInterfaceProbe.IsReady)
            .ThenByDescending(probe => probe.Status.State)
            .FirstOrDefault();
}

public static class AapBatteryStatusMapper
{
    /// <summary>State 1 or 5 is charging; a component whose bit is clear, or which is not present, has no level.</summary>
    public static BridgeBatteryResult ToBatteryResult(AapBridgeBatteryStatus status)
    {
        // A level survives only if its valid bit is set, the component is present, and the percent
        // is known and at most 100. For example, a ValidMask with the left bit, LeftPercent 80 and
        // LeftState 1 gives Left 80 with charging true.
        int? Level(uint bit, uint percent, uint state) =>
            (status.ValidMask & bit) == 0 || state == AapBridgeBatteryConstants.BatteryStateNotPresent
                || percent == AapBridgeBatteryConstants.BatteryLevelUnknown || percent > 100 ? null : (int)percent;
        // A component without a level also has no charging flag.
        bool? Charging(int? level, uint state) => level is null ? null : state is 1 or 5;
        var left = Level(AapBridgeBatteryConstants.BatteryComponentLeft, status.LeftPercent, status.LeftState);
        var right = Level(AapBridgeBatteryConstants.BatteryComponentRight, status.RightPercent, status.RightState);
        var @case = Level(AapBridgeBatteryConstants.BatteryComponentCase, status.CasePercent, status.CaseState);
        // Every result built here is labelled exact and driver.
        return new BridgeBatteryResult(left, right, @case,
            Charging(left, status.LeftState), Charging(right, status.RightState), Charging(@case, status.CaseState), "exact", "driver");
    }

    /// <summary>The case reports a battery only with its lid open; not present reads as closed.</summary>
    public static BridgeCaseState MapCaseState(uint validMask, uint caseState) =>
        (validMask & AapBridgeBatteryConstants.BatteryComponentCase) == 0 ? BridgeCaseState.Unknown
        : caseState == AapBridgeBatteryConstants.BatteryStateNotPresent ? BridgeCaseState.Closed
        : caseState is 1 or 2 or 5 ? BridgeCaseState.Open
        : BridgeCaseState.Unknown;
}

/// <summary>AAP frame layout: header, opcodes, battery components and noise modes on the wire.</summary>
public static class AapMessage
{
    public static ReadOnlySpan<byte> Header => [0x04, 0x00, 0x04, 0x00];
    public const byte NoiseCharacteristic = 0x0D;
    public const byte NoiseOff = 0x01;
    public const byte NoiseAnc = 0x02;
    public const byte NoiseTransparency = 0x03;
    public const byte NoiseAdaptive = 0x04;

    public static class Opcodes
    {
        public const byte BatteryInfo = 0x04;
        public const byte EarDetection = 0x06;
        public const byte NoiseControlStatus = 0x09;
    }

    /// <summary>
    /// Each value is a single bit, so several can combine in one mask.
    /// </summary>
    public static class BatteryComponents
    {
        public const byte Right = 0x02;
        public const byte Left = 0x04;
        public const byte Case = 0x08;
    }
}

/// <summary>
/// Reads the frames the earbuds push on one interface into an AapNotificationState, until it is
/// disposed, the channel fails or it has been idle for a minute.
/// </summary>
public sealed class AapNotificationSession : IDisposable
{
    /// <summary>
    /// Reading stops once no Touch has arrived for this long.
    /// </summary>
    private static readonly TimeSpan IdleLimit = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Each session's state gets a fresh id of its own.
    /// </summary>
    private readonly AapNotificationState _state = new(Guid.NewGuid().ToString("N"));
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _loop;
    /// <summary>
    /// Milliseconds of the last Touch; callers write it and the loop thread reads it, so both sides
    /// go through Interlocked.
    /// </summary>
    private long _lastTouch = Environment.TickCount64;

    public AapNotificationSession(INativeInterop interop, SemaphoreSlim commandGate, string path)
    {
        // The loop starts at construction on the thread pool; IsCompleted reports when it has
        // ended, for any reason.
        _loop = Task.Run(() => ReadLoopAsync(interop, commandGate, path, _stop.Token));
    }

    public bool IsCompleted => _loop.IsCompleted;
    public BridgeNoiseMode? Noise => _state.ReadNoise();
    public BridgeBatteryResult? Battery => _state.ReadBattery();
    /// <summary>
    /// Wear is judged against the current time on each read.
    /// </summary>
    public BridgeWearResult? Wear => _state.ReadWear(DateTimeOffset.UtcNow);

    public void Touch() => Interlocked.Exchange(ref _lastTouch, Environment.TickCount64);

    public void RecordCommandedNoise(BridgeNoiseMode mode) => _state.RecordCommandedNoise(mode);

    public void Dispose()
    {
        // A second Dispose returns early. Dispose only asks the loop to stop and does not wait for
        // it to finish.
        if (_stop.IsCancellationRequested) return;
        _stop.Cancel();
    }

    private async Task ReadLoopAsync(INativeInterop interop, SemaphoreSlim commandGate, string path, CancellationToken token)
    {
        // The loop opens a handle of its own and closes it when the loop ends; if the open fails,
        // the session ends at once.
        using var handle = interop.OpenDeviceExact(path, out _);
        if (handle.IsInvalid) return;
        // Example: a last Touch at 10,000 ms and a clock of 70,000 ms give 60,000, which is not
        // under 60,000, so the loop ends.
        while (!token.IsCancellationRequested
            && Environment.TickCount64 - Interlocked.Read(ref _lastTouch) < IdleLimit.TotalMilliseconds)
        {
            // Each pass builds a fresh frame that asks for up to 256 bytes with a 250 ms timeout,
            // so no earlier data carries over.
            var frame = new AapBridgeReadFrame { AbiVersion = AapBridgeBatteryConstants.AbiVersion, TimeoutMs = 250, Data = new byte[256] };
            bool ok;
            try
            {
                // The gate is held only around the one ReadFrame call, so others sharing it get
                // their turn between reads; cancellation while waiting ends the loop.
                await commandGate.WaitAsync(token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            try
            {
                ok = interop.ReadFrame(handle, ref frame, out _);
            }
            finally
            {
                commandGate.Release();
            }

            // A failed IOCTL ends the session, while a nonzero TransferStatus only skips that
            // frame.
            if (!ok) return;
            if (frame.TransferStatus == 0 && frame.BytesRead > 0)
            {
                // BytesRead is capped at the 256-byte buffer, so the span never runs past the
                // data.
                _state.Accept(frame.Data.AsSpan(0, (int)Math.Min(frame.BytesRead, 256u)), DateTimeOffset.UtcNow);
            }
            try
            {
                // The 10 ms pause comes after the gate is released; cancellation during the pause
                // ends the loop.
                await Task.Delay(10, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }
}
