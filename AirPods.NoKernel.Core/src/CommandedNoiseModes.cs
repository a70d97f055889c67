/*
 * Remembers a commanded noise mode per device, with ids compared case-insensitively, so that
 * reports still showing the pre-command mode resolve to the commanded one.
 */
namespace AirPods.NoKernel.Core;

public sealed class CommandedNoiseModes
{
    private readonly object _gate = new();
    private readonly Dictionary<string, (BridgeNoiseMode Commanded, BridgeNoiseMode ReportedBefore)> _modes =
        new(StringComparer.OrdinalIgnoreCase);

    public void Record(string deviceId, BridgeNoiseMode commanded, BridgeNoiseMode reportedBefore)
    {
        lock (_gate)
        {
            _modes[Key(deviceId)] = (commanded, reportedBefore);
        }
    }

    public void Clear(string deviceId)
    {
        lock (_gate)
        {
            _modes.Remove(Key(deviceId));
        }
    }

    public BridgeNoiseMode Resolve(string deviceId, BridgeNoiseMode reported)
    {
        lock (_gate)
        {
            var key = Key(deviceId);
            // Commanded A over reported B: a report of B returns A, and a report of any other mode
            // C deletes the intent and returns C.
            if (!_modes.TryGetValue(key, out var intent)) return reported;
            if (reported == intent.ReportedBefore) return intent.Commanded;
            _modes.Remove(key);
            return reported;
        }
    }

    /// <summary>
    /// A null id shares the "" key.
    /// </summary>
    private static string Key(string? deviceId) => deviceId ?? "";
}
