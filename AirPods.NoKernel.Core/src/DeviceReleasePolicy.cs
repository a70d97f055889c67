/*
 * Reports whether a device is suppressed by a saved device marked manually disconnected, and
 * whether a connection operation counts as explicit.
 */
namespace AirPods.NoKernel.Core;

public static class DeviceReleasePolicy
{
    public static bool IsSuppressed(IEnumerable<SavedNoKernelDevice> devices, string? deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            // With a blank id, any manually disconnected saved device suppresses.
            return devices.Any(d => d.ManuallyDisconnected);
        }
        var key = DeviceIdentityOwnership.PhysicalKey(deviceId);
        // A saved device matches when its id, or its non-blank endpoint hint, gives the same
        // physical key as deviceId.
        return devices.Any(d =>
            d.ManuallyDisconnected
            && (DeviceIdentityOwnership.PhysicalKey(d.Id) == key
                || (!string.IsNullOrWhiteSpace(d.WindowsEndpointHint)
                    && DeviceIdentityOwnership.PhysicalKey(d.WindowsEndpointHint) == key)));
    }

    /// <summary>
    /// Only foreground ConnectToThisPc or SwitchOutput requests count as explicit.
    /// </summary>
    public static bool IsExplicitConnect(ConnectionOperationAction action, bool background) =>
        !background
        && action is ConnectionOperationAction.ConnectToThisPc or ConnectionOperationAction.SwitchOutput;
}
