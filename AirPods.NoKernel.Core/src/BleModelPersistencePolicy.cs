/*
 * Decides whether an observed BLE model template should be saved. The same device and template
 * must be seen at three distinct timestamps in a row, and the template must differ from the saved
 * one. The streak lives in instance fields and tracks one device at a time.
 */
using System;

namespace AirPods.NoKernel.Core;

public sealed class BleModelPersistencePolicy
{
    public const int RequiredConsecutiveObservations = 3;
    private string _deviceId = "";
    private string _templateId = "";
    private DateTimeOffset _lastObservedAt = DateTimeOffset.MinValue;
    private int _count;

    public bool ShouldPersist(
        string? deviceId,
        string? displayName,
        string? observedTemplateId,
        string? savedTemplateId,
        DateTimeOffset observedAt)
    {
        deviceId ??= "";
        var observed = (observedTemplateId ?? "").Trim();
        if (observed.Length == 0 ||
            !HeadphoneModelCatalog.IsConsistentWithIdentity(
                observed, displayName, deviceId))
            return false;

        // A new device or template restarts the count at 1. Invalid observations return earlier
        // and leave the streak intact.
        if (!deviceId.Equals(_deviceId, StringComparison.OrdinalIgnoreCase) ||
            !observed.Equals(_templateId, StringComparison.OrdinalIgnoreCase))
        {
            _deviceId = deviceId;
            _templateId = observed;
            _count = 1;
        }
        else if (observedAt != _lastObservedAt)
        {
            _count++;
        }
        _lastObservedAt = observedAt;

        return _count >= RequiredConsecutiveObservations &&
               !observed.Equals((savedTemplateId ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
    }
}
