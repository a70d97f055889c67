/*
 * Derives comparable identity keys from Bluetooth addresses and Windows device ids, and picks
 * which saved device an endpoint or BLE advertisement belongs to. BluetoothKey normalizes either a
 * bare 12-hex-digit address or one embedded in a device-id string, and PhysicalKey builds on it
 * with a fallback to the trimmed id. Both resolvers name an owner only when exactly one saved
 * device matches. They return null on zero or several matches rather than guessing.
 */
using System.Text.RegularExpressions;

namespace AirPods.NoKernel.Core;

public static class DeviceIdentityOwnership {
    /// <summary>
    /// Captures twelve hex digits right after one of three id markers, and requires a non-hex
    /// character or end of text after them so a longer hex run is not cut short.
    /// </summary>
    private static readonly Regex Address = new(
        "(?:DEV_|&0&|BLUETOOTH#BLUETOOTH)([0-9A-F]{12})(?:[^0-9A-F]|$)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static string BluetoothKey(string? value) {
        var text = value?.Trim() ?? "";
        // Colons and hyphens are removed first, so "aa:bb:cc:dd:ee:ff" becomes "AABBCCDDEEFF".
        // Anything else falls back to the embedded-address pattern, and no match yields an empty
        // string.
        var hex = text.Replace(":", "", StringComparison.Ordinal).Replace("-", "", StringComparison.Ordinal);
        if (hex.Length == 12 && hex.All(Uri.IsHexDigit))
            return hex.ToUpperInvariant();
        var match = Address.Match(text);
        return match.Success ? match.Groups[1].Value.ToUpperInvariant() : "";
    }

    public static string PhysicalKey(string id) {
        var key = BluetoothKey(id);
        // The prefixes keep the two key kinds apart: "bt:" plus the address when one is found,
        // otherwise "id:" plus the uppercased trimmed id.
        return string.IsNullOrEmpty(key) ? "id:" + id.Trim().ToUpperInvariant() : "bt:" + key;
    }

    public static string? ResolveBleTarget(SavedNoKernelDevice[] devices, string[] connectedIds,
        string? address, string? modelTemplateId) {
        var key = BluetoothKey(address);
        // An address match wins outright when the advertised address parses, and two saved devices
        // sharing that address give null instead of falling through to model matching.
        var bluetooth = devices
            .Where(d => key.Length > 0 && BluetoothKey(d.Id) == key)
            .ToArray();
        if (bluetooth.Length > 0)
            return bluetooth.Length == 1 ? bluetooth[0].Id : null;
        if (string.IsNullOrWhiteSpace(modelTemplateId)) return null;
        // Without an address match, the candidates are saved devices whose detected template id
        // equals the advertised one. Among them a currently connected device is preferred, and a
        // tie at either stage gives null.
        var candidates = devices.Where(d => DeviceProfileDetector
            .Detect(d.Name, d.Model, d.Id, d.ModelTemplateId)
            .ModelTemplate.Id.Equals(modelTemplateId, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        var connected = candidates.Where(d => connectedIds
            .Contains(d.Id, StringComparer.OrdinalIgnoreCase)).ToArray();
        if (connected.Length > 0)
            return connected.Length == 1 ? connected[0].Id : null;
        return candidates.Length == 1 ? candidates[0].Id : null;
    }

    public static DeviceOwnership? Resolve(
        IEnumerable<SavedNoKernelDevice> devices,
        string endpointId,
        string pnpId,
        string bluetoothAddress,
        string containerId = "") {
        // The explicit address is tried first, and if it does not parse, an address embedded in
        // the PnP id is used instead.
        var address = BluetoothKey(bluetoothAddress);
        if (address.Length == 0) address = BluetoothKey(pnpId);
        var matches = devices.Select(device => {
            var reported = new[] { device.Id, device.WindowsEndpointHint };
            // Trust persisted endpoint identity, not user-visible names. Renaming must not
            // create a second saved device for the same Windows PnP/BLE node.
            var endpoint = reported.Any(id => !string.IsNullOrWhiteSpace(id) &&
                (id.Equals(endpointId, StringComparison.OrdinalIgnoreCase) ||
                 id.Equals(pnpId, StringComparison.OrdinalIgnoreCase) ||
                 (!string.IsNullOrWhiteSpace(endpointId) &&
                  (id.EndsWith("\\" + endpointId, StringComparison.OrdinalIgnoreCase) ||
                   (Guid.TryParse(endpointId, out var guid) &&
                    id.EndsWith("{" + guid.ToString("D") + "}", StringComparison.OrdinalIgnoreCase)))) ||
                 (!string.IsNullOrWhiteSpace(containerId) &&
                  id.Equals(containerId, StringComparison.OrdinalIgnoreCase))));
            var bluetooth = address.Length > 0 && reported.Any(id =>
                BluetoothKey(id) == address);
            // Endpoint identity takes precedence over Bluetooth identity for the same device, and
            // devices matching neither get an empty reason and are filtered out.
            return (Id: device.Id, Reason: endpoint ? "endpoint_identity" :
                bluetooth ? "bluetooth_identity" : "");
        }).Where(m => m.Reason.Length > 0).Distinct().ToArray();
        // Distinct folds saved entries that share both id and reason into one, so duplicates of a
        // single record still resolve while two different owners give null.
        return matches.Length == 1 ? new DeviceOwnership(matches[0].Id, matches[0].Reason) : null;
    }
}
