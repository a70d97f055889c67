/*
 * Edits NoKernelSettings without touching the input: each method returns a changed copy made with
 * a with-expression, so callers must keep the returned value. Device ids are compared ignoring
 * case.
 */
namespace AirPods.NoKernel.Core;

public static class HeadphonesDeviceStore
{
    public const int CurrentDeviceStateOwnershipVersion = 1;

    /// <summary>
    /// Selecting a device also clears HeadphonesSetupSkipped, and the id and name are stored
    /// trimmed.
    /// </summary>
    public static NoKernelSettings Select(NoKernelSettings settings, string deviceId, string deviceName)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return settings with
        {
            SelectedDeviceId = deviceId.Trim(),
            SelectedDeviceName = deviceName.Trim(),
            HeadphonesSetupSkipped = false
        };
    }

    /// <summary>
    /// At or above the current version, the input comes back unchanged and changed is false.
    /// Otherwise, when more than one device is saved, every device's last-seen, last-connected and
    /// battery fields are cleared; with zero or one device they are kept. In both cases the version
    /// is raised and changed is true.
    /// </summary>
    public static NoKernelSettings MigrateDeviceStateOwnership(NoKernelSettings settings, out bool changed)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (settings.DeviceStateOwnershipVersion >= CurrentDeviceStateOwnershipVersion)
        {
            changed = false;
            return settings;
        }

        var devices = settings.SavedDevices;
        if (devices.Length > 1)
        {
            devices = devices.Select(device => device with
            {
                LastSeenUtc = null,
                LastConnectedUtc = null,
                LastBatteryLeftPercent = null,
                LastBatteryRightPercent = null,
                LastBatteryCasePercent = null,
                LastBatteryUtc = null
            }).ToArray();
        }

        changed = true;
        return settings with
        {
            DeviceStateOwnershipVersion = CurrentDeviceStateOwnershipVersion,
            SavedDevices = devices
        };
    }

    /// <summary>
    /// A blank id changes nothing. Otherwise every saved device with a matching id is removed, and
    /// the selection is cleared only when it points at that id.
    /// </summary>
    public static NoKernelSettings Forget(NoKernelSettings settings, string deviceId)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            return settings;
        }

        var devices = settings.SavedDevices
            .Where(item => !item.Id.Equals(deviceId, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        var clearSelection = settings.SelectedDeviceId.Equals(deviceId, StringComparison.OrdinalIgnoreCase);
        return settings with
        {
            SavedDevices = devices,
            SelectedDeviceId = clearSelection ? "" : settings.SelectedDeviceId,
            SelectedDeviceName = clearSelection ? "" : settings.SelectedDeviceName
        };
    }

    /// <summary>
    /// Gives matching devices the same time for both LastConnectedUtc and LastSeenUtc; when no
    /// device matches, the saved devices keep their values.
    /// </summary>
    public static NoKernelSettings MarkConfirmedConnected(NoKernelSettings settings, string deviceId, DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return settings with
        {
            SavedDevices = settings.SavedDevices.Select(item =>
            {
                if (!item.Id.Equals(deviceId, StringComparison.OrdinalIgnoreCase))
                {
                    return item;
                }

                return item with
                {
                    LastConnectedUtc = nowUtc,
                    LastSeenUtc = nowUtc
                };
            }).ToArray()
        };
    }
}
