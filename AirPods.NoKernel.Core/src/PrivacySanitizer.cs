using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace AirPods.NoKernel.Core;

/// <summary>
/// Removes personal data from text bound for logs: Bluetooth addresses, user folder names and
/// e-mail addresses. With privacy mode off text passes through unchanged.
/// </summary>
public static partial class PrivacySanitizer
{
    /// <summary>
    /// A colon or dash separated address, or twelve hex digits after a device path separator as in
    /// "&amp;0&amp;AABBCCDDEEFF" (in JSON "\u00260\u0026AABBCCDDEEFF") or "Dev_aabbccddeeff"; GUID parts
    /// and stable identifiers stay.
    /// </summary>
    [GeneratedRegex(@"\b([0-9A-Fa-f]{2}[:-]){5}[0-9A-Fa-f]{2}\b|(?<=[&_\\#]|\\u0026)[0-9A-Fa-f]{12}(?![0-9A-Fa-f])")]
    private static partial Regex BluetoothAddress();

    [GeneratedRegex(@"(?i)(\\+Users\\+|/home/|/Users/)[^\\/""\s]+")]
    private static partial Regex UserFolder();

    [GeneratedRegex(@"[\w.+-]+@[\w-]+\.[\w.-]+")]
    private static partial Regex EmailAddress();

    public static string SanitizeText(string? text, bool privacyMode = true)
    {
        if (string.IsNullOrEmpty(text) || !privacyMode)
        {
            return text ?? "";
        }

        var result = BluetoothAddress().Replace(text, "[address]");
        result = UserFolder().Replace(result, match => match.Groups[1].Value + "[user]");
        return EmailAddress().Replace(result, "[email]");
    }

    /// <summary>The JSON stays valid: only the contents of its strings can match.</summary>
    public static string SanitizeJson(string json, bool privacyMode) => SanitizeText(json, privacyMode);

    public static string SanitizeExceptionMessage(Exception exception, bool privacyMode = true, bool includeType = false)
    {
        var message = SanitizeText(exception.Message, privacyMode);
        return includeType ? exception.GetType().Name + ": " + message : message;
    }

    /// <summary>A short hash that names the same device in every log without revealing it.</summary>
    public static string StableIdentifier(string? identifier)
    {
        var normalized = (identifier ?? "").Trim().ToUpperInvariant();
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(normalized));
        return "device-" + Convert.ToHexString(hash, 0, 6).ToLowerInvariant();
    }

    public static string SanitizeIdentifier(string? identifier, bool privacyMode) =>
        string.IsNullOrWhiteSpace(identifier) ? "" : privacyMode ? StableIdentifier(identifier) : identifier;
}
