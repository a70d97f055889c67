/*
 * Extracts a 12-hex-digit Bluetooth address from an interface path, matches a path to the selected
 * device by DeviceIdentityOwnership address keys, and masks the extracted address before the path
 * goes to the sanitizer for logging.
 */
namespace AirPods.NoKernel.Core;

public static class AapInterfacePathMatching
{
    public static string? TryExtractBluetoothAddress(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        // Uppercasing makes the marker search case-insensitive and lets IsHexDigit accept only
        // A-F.
        var normalized = path.ToUpperInvariant();
        const string marker = "&0&";
        var markerIndex = normalized.LastIndexOf(marker, StringComparison.Ordinal);
        if (markerIndex < 0)
        {
            return null;
        }

        var start = markerIndex + marker.Length;
        // Twelve characters must follow the last marker: for example, "X&0&0123456789ABCDEF"
        // yields "0123456789AB", and any text after them is ignored.
        if (start + 12 > normalized.Length)
        {
            return null;
        }

        var candidate = normalized.Substring(start, 12);
        return candidate.All(IsHexDigit) ? candidate : null;
    }

    public static bool PathMatchesSelectedDevice(string? path, string? selectedDeviceId)
    {
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(selectedDeviceId))
        {
            return false;
        }

        // Devcache-matched IDs often carry no .X1 suffix while the live
        // interface does (or vice versa); interface ownership is decided by
        // the address key, not by exact string equality.
        var pathKey = DeviceIdentityOwnership.BluetoothKey(path);
        var selectedKey = DeviceIdentityOwnership.BluetoothKey(selectedDeviceId);
        if (pathKey.Length > 0 && selectedKey.Length > 0)
            return pathKey == selectedKey;
        // Falls back to case-insensitive whole-string equality when either key is empty.
        return path.Equals(selectedDeviceId, StringComparison.OrdinalIgnoreCase);
    }

    public static string RedactPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return "";
        }

        var extracted = TryExtractBluetoothAddress(path);
        if (!string.IsNullOrEmpty(extracted))
        {
            // The extracted address is uppercase, so the replacement ignores case to also match a
            // lowercase original.
            path = path.Replace(extracted, "[REDACTED]", StringComparison.OrdinalIgnoreCase);
        }

        return PrivacySanitizer.SanitizeText(path, true);
    }

    private static bool IsHexDigit(char value) =>
        value is >= '0' and <= '9' or >= 'A' and <= 'F';
}
