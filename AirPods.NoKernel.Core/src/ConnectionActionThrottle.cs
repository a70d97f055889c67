/*
 * Throttles connection actions per device, with ids compared case-insensitively, using only the
 * latest recorded completion. Any action within 1.5 s of it is ignored, and so is a Reconnect
 * within 10 s of a successful Reconnect.
 */
namespace AirPods.NoKernel.Core;

public sealed class ConnectionActionThrottle
{
    public static readonly TimeSpan SettleWindow = TimeSpan.FromMilliseconds(1500);
    public static readonly TimeSpan ReconnectAfterSuccessWindow = TimeSpan.FromSeconds(10);

    private readonly Dictionary<string, Completed> _lastCompleted = new(
        StringComparer.OrdinalIgnoreCase);

    public bool ShouldIgnore(
        string deviceId, ConnectionOperationAction action, DateTimeOffset nowUtc)
    {
        if (string.IsNullOrWhiteSpace(deviceId)
            || !_lastCompleted.TryGetValue(deviceId, out var completed))
        {
            return false;
        }

        var age = nowUtc - completed.AtUtc;
        // A completion time in the future, such as after a clock step back, never throttles.
        if (age < TimeSpan.Zero) return false;
        if (age < SettleWindow) return true;

        // For example, after a successful Reconnect at t, another Reconnect at t+4 s is ignored,
        // while any other action at t+4 s goes ahead.
        return action == ConnectionOperationAction.Reconnect
               && completed.Action == ConnectionOperationAction.Reconnect
               && completed.Succeeded
               && age < ReconnectAfterSuccessWindow;
    }

    public void Record(
        string deviceId,
        ConnectionOperationAction action,
        bool succeeded,
        DateTimeOffset completedUtc)
    {
        // Blank ids are never recorded, just as ShouldIgnore never throttles them.
        if (string.IsNullOrWhiteSpace(deviceId)) return;
        _lastCompleted[deviceId] = new Completed(action, succeeded, completedUtc);
    }

    private sealed record Completed(
        ConnectionOperationAction Action,
        bool Succeeded,
        DateTimeOffset AtUtc);
}
