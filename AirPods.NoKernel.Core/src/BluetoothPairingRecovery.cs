using System;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace AirPods.NoKernel.Core;

public static class BluetoothPairingRecovery
{
    public const string ErrorKind = "BluetoothAuthenticationFailed";
    public const string Title = "Pair your AirPods again";
    public const string Instructions =
        "Windows rejected the saved pairing, often after they were paired with " +
        "another PC or virtual machine. Select Pair again.";

    /// <summary>Parse only a complete 48-bit address. Never truncate a
    /// malformed identifier into some other device's address.</summary>
    public static bool TryGetAddress(string? deviceId, out ulong address)
    {
        if (ulong.TryParse(
                DeviceIdentityOwnership.BluetoothKey(deviceId),
                NumberStyles.HexNumber,
                CultureInfo.InvariantCulture,
                out address))
        {
            // Zero and anything above 48 bits are rejected. Example: the 13-digit value
            // 0x1000000000000 parses but fails.
            return address is > 0 and <= 0x00FFFFFFFFFFFF;
        }
        return false;
    }

    public static bool ShouldShow(
        ConnectionOperationResult? operation,
        bool connected,
        bool busy) =>
        !connected && !busy && operation is
        {
            // Only a failed, non-canceled attempt whose kind is the authentication failure shows
            // the prompt.
            Success: false,
            UserCanceled: false,
            ErrorKind: ErrorKind,
        };

    /// <summary>Once connected the live evidence/verified audio state
    /// decides; while still disconnected, keep advising a device that just
    /// proved its address rejects the local key even if a later connection
    /// merely timed out before authentication.</summary>
    public static bool ShouldShow(
        ConnectionOperationResult? operation,
        bool connected,
        bool busy,
        bool rememberedRejection) =>
        ShouldShow(operation, connected, busy) ||
        (rememberedRejection &&
         !connected &&
         !busy &&
         operation is not { UserCanceled: true });

    /// <summary>BTHUSB Warning 16 is the exact "local authentication did
    /// not match" failure. A LocalMiniport error for every mismatched-key
    /// connection attempt is far noisier; selecting Pair once fixes that
    /// class.</summary>
    public static bool MatchesAuthenticationFailure(
        string xml,
        ulong address,
        DateTimeOffset attemptStartedUtc,
        DateTimeOffset observedUntilUtc)
    {
        // Returns false when the address is outside 48 bits or the window is inverted.
        if (address is 0 or > 0x00FFFFFFFFFFFF ||
            observedUntilUtc < attemptStartedUtc)
        {
            return false;
        }

        try
        {
            var evt = XElement.Parse(xml);
            XNamespace ns = "http://schemas.microsoft.com/win/2004/08/events/event";
            var system = evt.Element(ns + "System");
            if (evt.Name != ns + "Event" ||
                !string.Equals(
                    (string?)system?.Element(ns + "Provider")?.Attribute("Name"),
                    "BTHUSB", StringComparison.OrdinalIgnoreCase) ||
                (string?)system?.Element(ns + "EventID") != "16" ||
                !DateTimeOffset.TryParse(
                    (string?)system?.Element(ns + "TimeCreated")?.Attribute("SystemTime"),
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal,
                    out var loggedAt) ||
                loggedAt < attemptStartedUtc || loggedAt > observedUntilUtc)
            {
                return false;
            }

            // Twelve uppercase hex digits with zero padding. Example: 0xA1B2C3 becomes
            // 000000A1B2C3.
            var expected = address.ToString("X12", CultureInfo.InvariantCulture);
            var data = evt.Element(ns + "EventData");
            return data is not null && data.Elements(ns + "Data").Any(d =>
            {
                // Parentheses, colons and dashes are stripped, so "(AA:BB:CC:DD:EE:FF)" and
                // "AA-BB-CC-DD-EE-FF" compare as the same 12 digits.
                var candidate = d.Value.Trim().Trim('(', ')')
                    .Replace(":", "", StringComparison.Ordinal)
                    .Replace("-", "", StringComparison.Ordinal);
                return candidate.Length == 12 &&
                       candidate.Equals(expected, StringComparison.OrdinalIgnoreCase);
            });
        }
        catch (XmlException)
        {
            return false;
        }
    }
}
