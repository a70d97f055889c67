/*
 * Holds fixed step timeouts, the overall budgets for long actions, and the snapshot record shown
 * to the UI. RunPhaseAsync clips each step timeout to the run's deadline, and the coordinator
 * fills every snapshot with IsActive and CanCancel set to the same value.
 */
namespace AirPods.NoKernel.Core;

/// <summary>Bounded timeouts for connection / recovery IPC and worker steps.</summary>
public static class ConnectionOperationTimeouts
{
    public static readonly TimeSpan QuickDisconnect = TimeSpan.FromSeconds(3);
    public static readonly TimeSpan ConnectToThisPc = TimeSpan.FromSeconds(15);
    public static readonly TimeSpan Reconnect = TimeSpan.FromSeconds(25);
    public static readonly TimeSpan ReleaseToIphone = TimeSpan.FromSeconds(20);
    public static readonly TimeSpan OutputSwitch = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan DriverBridgeStart = TimeSpan.FromSeconds(20);
    public static readonly TimeSpan AapReadinessWait = TimeSpan.FromSeconds(10);
    public static readonly TimeSpan WakeAudio = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan RestoreNoiseMode = TimeSpan.FromSeconds(3);
    public static readonly TimeSpan AudioResolverRefresh = TimeSpan.FromSeconds(3);
    public static readonly TimeSpan DeviceEnumeration = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan BluetoothServiceToggle = TimeSpan.FromSeconds(10);
    public static readonly TimeSpan ManualDoctorRun = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Overall deadline for ConnectToThisPc and RepairAudio; each phase's step timeout is clipped
    /// to whatever remains of it.
    /// </summary>
    public static readonly TimeSpan ConnectOperationBudget = TimeSpan.FromSeconds(80);
    /// <summary>
    /// Overall deadline for Reconnect only; actions with no budget get no deadline at all.
    /// </summary>
    public static readonly TimeSpan ReconnectOperationBudget = TimeSpan.FromSeconds(60);
    /// <summary>
    /// How long a timed-out phase may still wind down after it is cancelled.
    /// </summary>
    public static readonly TimeSpan FinalCleanupGrace = TimeSpan.FromSeconds(1);
}

/// <summary>GUI-visible connection operation snapshot (display, not liveness proof).</summary>
public sealed record ConnectionOperationSnapshot(
    Guid OperationId,
    ConnectionOperationAction Action,
    ConnectionOperationState State,
    string Phase,
    string Message,
    DateTimeOffset StartedUtc,
    bool IsActive,
    bool CanCancel);
