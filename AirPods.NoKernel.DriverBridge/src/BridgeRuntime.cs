using System.Runtime.InteropServices;
using System.Text.Json;
using AirPods.NoKernel.Core;

namespace AirPods.NoKernel.DriverBridge;

public static class BridgeProtocol
{
    public static string DefaultProtocolVersion => BridgeCommandProtocol.ProtocolVersion;
}

public static class SoundInstallLocations
{
    /// <summary>The Sound Enhancements payload the installer places beside the installed Bridge.</summary>
    public static string BridgePayloadRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "EvnoTix", "Bridge", "sound-enhancements");
}

public static class BridgeRuntime
{
    public static readonly TimeSpan RestartDelay = TimeSpan.FromSeconds(1);

    /// <summary>On Windows, a Bridge started without a console of its own writes to its parent's.</summary>
    public static void AttachToParentConsole()
    {
        if (OperatingSystem.IsWindows() && GetConsoleWindow() == IntPtr.Zero)
        {
            AttachConsole(-1);
        }
    }

    /// <summary>
    /// Runs the loop again after a fault, a second later, until it returns or the token is
    /// cancelled.
    /// </summary>
    public static async Task RunWithRestartsAsync(Func<CancellationToken, Task> run, Action<Exception> onFailure, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await run(cancellationToken).ConfigureAwait(false);
                return;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception exception)
            {
                onFailure(exception);
            }

            try
            {
                await Task.Delay(RestartDelay, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetConsoleWindow();

    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int processId);
}

/// <summary>
/// The Bridge's own log: each line goes to standard error, and to the startup log file when the
/// diagnostics policy lets that file be written.
/// </summary>
public sealed class BridgeLog(string? path = null)
{
    private readonly string _path = path ?? NoKernelLogPaths.DriverBridgeStartupLog;
    private readonly object _gate = new();

    public void Write(string message)
    {
        var line = $"{DateTimeOffset.UtcNow:O} {PrivacySanitizer.SanitizeText(message)}";
        lock (_gate)
        {
            Console.Error.WriteLine(line);
            if (!ReleaseDiagnosticsPolicy.ShouldWrite(_path)) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                File.AppendAllText(_path, line + Environment.NewLine);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The console line stands when the file cannot be written.
            }
        }
    }
}

/// <summary>
/// Records why the Bridge stops: the first reason wins. The lifecycle snapshot says running on
/// start and stopped, with the reason, on dispose.
/// </summary>
public sealed class BridgeLifetime : IDisposable
{
    private readonly BridgeLog _log;
    private readonly string _path;
    private readonly DateTimeOffset _startedUtc = DateTimeOffset.UtcNow;
    private string? _stopReason;

    public BridgeLifetime(BridgeLog log, string? path = null)
    {
        _log = log;
        _path = path ?? NoKernelLogPaths.DriverBridgeLifecycle;
        Save("running");
    }

    public void RequestStop(string reason)
    {
        if (Interlocked.CompareExchange(ref _stopReason, reason, null) is null)
        {
            _log.Write("stop requested reason=" + reason);
        }
    }

    public void Dispose() => Save("stopped");

    private void Save(string state)
    {
        if (!ReleaseDiagnosticsPolicy.ShouldWrite(_path)) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(new
            {
                state,
                processId = Environment.ProcessId,
                startedUtc = _startedUtc,
                updatedUtc = DateTimeOffset.UtcNow,
                stopReason = _stopReason
            }, BridgeCommandProtocol.JsonOptions));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}

/// <summary>
/// Device-interface changes of the driver: a removal or an arrival ends the status loop's wait at
/// once, so the advertised status follows the device without waiting a whole interval.
/// </summary>
public static class AapDeviceInterfaceGate
{
    private static TaskCompletionSource _changed = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public static void MarkRemoving() => Signal();

    public static void MarkArrived() => Signal();

    public static async Task WaitAsync(TimeSpan interval, CancellationToken cancellationToken)
    {
        var changed = Volatile.Read(ref _changed).Task;
        await Task.WhenAny(Task.Delay(interval, cancellationToken), changed).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
    }

    private static void Signal() =>
        Interlocked.Exchange(ref _changed, new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously)).TrySetResult();
}

/// <summary>
/// Listens for the driver's device interface coming and going (cfgmgr32 notifications). Off
/// Windows, or when registration fails, there is nothing to watch and TryStart returns null.
/// </summary>
public sealed class AapDeviceNotificationWatcher : IDisposable
{
    private readonly IntPtr _registration;
    private readonly NotificationCallback _callback;

    private AapDeviceNotificationWatcher(IntPtr registration, NotificationCallback callback)
    {
        _registration = registration;
        _callback = callback;
    }

    public static AapDeviceNotificationWatcher? TryStart(Action onRemoving, Action onArrived)
    {
        if (!OperatingSystem.IsWindows()) return null;
        var filter = new NotifyFilter
        {
            Size = Marshal.SizeOf<NotifyFilter>(),
            FilterType = 0,
            InterfaceClass = Guid.Parse(PnputilAdvancedDriverKernelProbe.AapInterfaceGuid),
            Reserved = new byte[400 - 16]
        };
        NotificationCallback callback = (_, _, action, _, _) =>
        {
            // 0 is an interface arrival, 1 its removal.
            if (action == 0) onArrived();
            else if (action == 1) onRemoving();
            return 0;
        };
        try
        {
            return CM_Register_Notification(ref filter, IntPtr.Zero, callback, out var registration) == 0
                ? new AapDeviceNotificationWatcher(registration, callback)
                : null;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }

    public void Dispose()
    {
        CM_Unregister_Notification(_registration);
        GC.KeepAlive(_callback);
    }

    private delegate int NotificationCallback(IntPtr notify, IntPtr context, int action, IntPtr eventData, int eventDataSize);

    [StructLayout(LayoutKind.Sequential)]
    private struct NotifyFilter
    {
        public int Size;
        public int Flags;
        public int FilterType;
        public int Reserved0;
        public Guid InterfaceClass;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 400 - 16)]
        public byte[] Reserved;
    }

    [DllImport("cfgmgr32.dll")]
    private static extern int CM_Register_Notification(ref NotifyFilter filter, IntPtr context, NotificationCallback callback, out IntPtr registration);

    [DllImport("cfgmgr32.dll")]
    private static extern int CM_Unregister_Notification(IntPtr registration);
}

/// <summary>Reads, writes (atomically) and removes the Bridge status document.</summary>
public static class BridgeStatusWriter
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public static BridgeStatusDocument? Read(string path)
    {
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<BridgeStatusDocument>(File.ReadAllText(path), JsonOptions) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    public static async Task WriteAsync(string path, BridgeStatusDocument document, CancellationToken cancellationToken = default)
    {
        var full = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        var temporary = full + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(document, JsonOptions), cancellationToken).ConfigureAwait(false);
            File.Move(temporary, full, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    public static bool Delete(string path)
    {
        if (!File.Exists(path)) return false;
        File.Delete(path);
        return true;
    }
}
