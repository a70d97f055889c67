/*
 * Declares the numeric constants and fixed-layout records that are marshalled byte for byte across
 * a native boundary. Every record starts with an AbiVersion field, and the constants include an
 * AbiVersion of 7. Fixed-size arrays are marshalled inline, so each record has a constant size.
 */
using System.Runtime.InteropServices;

namespace AirPods.NoKernel.DriverBridge;

/// <summary>
/// Backed by uint so the records that embed it keep four bytes per field, like their other uint
/// fields.
/// </summary>
public enum AapNoiseMode : uint
{
    Off = 0,
    Transparency = 1,
    Adaptive = 2,
    NoiseCancellation = 3,
    Unknown = 4,
}

public static class AapBridgeBatteryConstants
{
    public const uint AbiVersion = 7;
    /// <summary>
    /// All 32 bits set, a value that no percentage stored in the uint level fields can reach.
    /// </summary>
    public const uint BatteryLevelUnknown = 0xffffffff;
    /// <summary>
    /// The three component values are separate bits, so they can be combined: Left | Case gives
    /// 0x5.
    /// </summary>
    public const uint BatteryComponentLeft = 0x00000001;
    public const uint BatteryComponentRight = 0x00000002;
    public const uint BatteryComponentCase = 0x00000004;
    public const uint BatterySourceAapL2Cap = 1;
    public const uint BatteryStateNotPresent = 4;
    public const uint CapBatteryStatus = 0x00000400;
    public const uint CapNoiseControl = 0x00000002;
    public const uint NtStatusSuccess = 0x00000000;
    public const uint DefaultTimeoutMs = 1500;
    public const uint IoctlGetBatteryStatus = 0x8000E020;
}

[StructLayout(LayoutKind.Sequential, Pack = 8)]
public struct AapBridgeStatusInfo
{
    public uint AbiVersion;
    public uint State;
    public AapNoiseMode ActiveNoiseMode;
    public uint LastError;

    /// <summary>
    /// 36 * 4 = 144 bytes follow the four 4-byte fields, so the record is 160 bytes.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36 * 4)]
    public byte[] Padding;
}

[StructLayout(LayoutKind.Sequential)]
public struct AapBridgeBatteryStatus
{
    public uint AbiVersion;
    public uint TimeoutMs;
    public uint TransferStatus;
    public uint BthStatus;
    public uint ValidMask;
    public uint Source;
    public uint Psm;
    public uint ChannelOpen;
    public uint LeftPercent;
    public uint RightPercent;
    public uint CasePercent;
    public uint LeftState;
    public uint RightState;
    public uint CaseState;
    public uint LeftStatus;
    public uint RightStatus;
    public uint CaseStatus;
    public uint RawBytesRead;

    /// <summary>
    /// Marshalled inline as exactly 64 bytes after the 18 uint fields (72 bytes), so the record is
    /// 136 bytes.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
    public byte[] RawData;
}

[StructLayout(LayoutKind.Sequential, Pack = 8)]
public struct AapBridgeStatusInfoExtended
{
    public uint AbiVersion;
    public uint State;
    /// <summary>
    /// A raw uint here, unlike the AapNoiseMode field in AapBridgeStatusInfo, so any value is
    /// carried as is.
    /// </summary>
    public uint ActiveNoiseMode;
    public uint LastError;
    public uint TransportAttached;
    public uint BthInterfaceAvailable;
    public uint LastBthInterfaceStatus;
    public uint LastEnumInfoStatus;
    public uint LastDevInfoStatus;
    public uint LastOpenChannelStatus;
    public uint LastAclTransferStatus;
    public uint LastBthStatus;
    /// <summary>
    /// The twelve uints before it take 48 bytes, so this 8-byte field already sits on an 8-byte
    /// boundary.
    /// </summary>
    public ulong BtAddress;
    public uint Psm;
    public uint ChannelOpen;
    /// <summary>
    /// The fixed fields end at 64 bytes. Adding 92 gives 156, which the 8-byte packing rounds up to
    /// 160, the same size as AapBridgeStatusInfo.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 92)]
    public byte[] Padding;
}

[StructLayout(LayoutKind.Sequential)]
public struct AapBridgeSetNoiseMode
{
    public uint AbiVersion;
    public AapNoiseMode Mode;
    public uint Flags;
    public uint Reserved;
}

[StructLayout(LayoutKind.Sequential)]
public struct AapBridgeTransportConfig
{
    public uint AbiVersion;
    public uint Psm;
    public uint Flags;
    public uint Reserved;
}

[StructLayout(LayoutKind.Sequential)]
public struct AapBridgeReadFrame
{
    public uint AbiVersion;
    public uint TimeoutMs;
    public uint TransferStatus;
    public uint BthStatus;
    public uint BytesRead;
    public uint Psm;
    public uint ChannelOpen;

    /// <summary>
    /// A 256-byte inline buffer after seven uints (28 bytes), so the record is 284 bytes.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
    public byte[] Data;
}

[StructLayout(LayoutKind.Sequential)]
public struct AapBridgeVersion
{
    public uint AbiVersion;
    public uint DriverVersionMajor;
    public uint DriverVersionMinor;
    public uint DriverVersionPatch;
    public uint Capabilities;
}
