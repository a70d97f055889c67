/*
 * Turns raw transfer status codes and bridge state numbers into strings for logs and error
 * categories. DescribeName gives a readable name. MapToErrorKind sorts a status into no error,
 * session not ready, or a general transfer failure. DescribeBridgeState names the bridge state.
 */
namespace AirPods.NoKernel.Core;

public static class AapTransferStatusMapper
{
    public const uint NtStatusSuccess = 0x00000000;
    public const uint NtStatusNotImplemented = 0xC0000002;
    public const uint NtStatusInvalidParameter = 0xC000000D;
    public const uint NtStatusNoMemory = 0xC0000017;
    public const uint NtStatusBufferTooSmall = 0xC0000023;
    public const uint NtStatusNotSupported = 0xC00000BB;
    public const uint NtStatusInvalidBufferSize = 0xC0000206;
    public const uint NtStatusRevisionMismatch = 0xC0000059;
    public const uint NtStatusInvalidDeviceState = 0xC0000184;
    public const uint NtStatusIoTimeout = 0xC00000B5;

    /// <summary>
    /// Also names some codes that have no public constant.
    /// </summary>
    private static readonly IReadOnlyDictionary<uint, string> KnownNames = new Dictionary<uint, string>
    {
        [NtStatusSuccess] = "STATUS_SUCCESS",
        [NtStatusNotImplemented] = "STATUS_NOT_IMPLEMENTED",
        [0xC000000B] = "STATUS_INVALID_CID",
        [NtStatusInvalidParameter] = "STATUS_INVALID_PARAMETER",
        [NtStatusNoMemory] = "STATUS_NO_MEMORY",
        [NtStatusBufferTooSmall] = "STATUS_BUFFER_TOO_SMALL",
        [NtStatusNotSupported] = "STATUS_NOT_SUPPORTED",
        [0xC00000E8] = "STATUS_INVALID_USER_BUFFER",
        [NtStatusInvalidBufferSize] = "STATUS_INVALID_BUFFER_SIZE",
        [NtStatusRevisionMismatch] = "STATUS_REVISION_MISMATCH",
        [NtStatusInvalidDeviceState] = "STATUS_INVALID_DEVICE_STATE",
        [NtStatusIoTimeout] = "STATUS_IO_TIMEOUT",
        [0xC000009D] = "STATUS_DEVICE_NOT_CONNECTED",
        [0xC00000D0] = "STATUS_REQUEST_NOT_ACCEPTED"
    };

    public static string DescribeName(uint transferStatus)
    {
        if (KnownNames.TryGetValue(transferStatus, out var name))
        {
            return name;
        }

        // uint.MaxValue is treated as a marker for no value. Any other unlisted code is shown as
        // eight hex digits, so 0x1234 becomes "NTSTATUS_0x00001234".
        return transferStatus == uint.MaxValue
            ? "unset_or_unknown"
            : $"NTSTATUS_0x{transferStatus:X8}";
    }

    public static string MapToErrorKind(uint transferStatus)
    {
        // An empty string means no error. Unknown codes, including uint.MaxValue, fall through to
        // ioctl_transfer_failed.
        return transferStatus switch
        {
            NtStatusSuccess => "",
            NtStatusNotImplemented or NtStatusIoTimeout or NtStatusNotSupported or NtStatusInvalidDeviceState => "aap_session_not_ready",
            _ => "ioctl_transfer_failed"
        };
    }

    public static string DescribeBridgeState(uint state)
    {
        return state switch
        {
            0 => "no_transport",
            1 => "transport_present",
            2 => "ready",
            _ => $"state_{state}"
        };
    }
}
