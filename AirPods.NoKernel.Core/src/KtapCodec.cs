/*
 * Serializes a configuration (revision, flags, preset, balance and three extra float settings)
 * into a checksummed little-endian binary payload with an ASCII "KTAP" tag, and parses it back.
 * Encode always writes version 2: a 56-byte header, up to 16 band records of 16 bytes each, and a
 * 4-byte CRC-32 footer over everything before it. TryDecode accepts version 1 and version 2. It
 * checks tag, total length, checksum, the version/header-length pair, band count, value ranges and
 * flag bits before building a preset. Any failure returns false with a null configuration, and
 * Crc32 is the checksum shared by both directions.
 */
using System.Buffers.Binary;
using System.Text;
namespace AirPods.NoKernel.Core;

/// <summary>
/// Encode requires BalancePercent in -100..100; TryDecode additionally rejects crossfeed outside
/// 0..15, side attenuation outside 0..12 and night outside 0..1.
/// </summary>
public sealed record KtapConfiguration(ulong Revision, KtapFlags Flags,
    EqPreset Preset, int BalancePercent = 0, float CrossfeedPercent = 0,
    float SideAttenuationDb = 0, float NightAmount = 0);
public static class KtapCodec
{
    // Version 1 was the legacy 40-byte/16-band table. Version 2 adds exactly
    // four little-endian IEEE-754 floats after stereo balance.
    public const int Version1HeaderLength = 40;
    /// <summary>
    /// 56 = the 40-byte version 1 header plus four 4-byte floats.
    /// </summary>
    public const int Version2HeaderLength = 56;
    private const int BandLength = 16;
    private const int FooterLength = 4;
    /// <summary>
    /// 316 = 56-byte header + 16 bands × 16 bytes + 4-byte footer, the largest version 2 payload.
    /// </summary>
    public const int MaximumPayloadLength = 316;
    public const ushort Version1 = 1;
    public const ushort Version2 = 2;
    public const ushort SchemaVersion = 2;
    /// <summary>
    /// Encode masks outgoing flags with this set, and TryDecode rejects version 2 payloads carrying
    /// any bit outside it.
    /// </summary>
    public static KtapFlags KnownFlags { get; } = KtapFlags.EqualizerEnabled |
        KtapFlags.LimiterEnabled | KtapFlags.VolatileOverride | KtapFlags.StudioPrecision |
        KtapFlags.PremiumLookAhead | KtapFlags.Crossfeed | KtapFlags.MidSideNarrow |
        KtapFlags.TruePeakLimiter | KtapFlags.Night | KtapFlags.PunchLoud;
    public static KtapFlags PremiumOverlayFlags { get; } = KtapFlags.StudioPrecision |
        KtapFlags.PremiumLookAhead | KtapFlags.Crossfeed | KtapFlags.MidSideNarrow |
        KtapFlags.TruePeakLimiter | KtapFlags.Night | KtapFlags.PunchLoud;


    public static byte[] Encode(KtapConfiguration configuration, double sampleRate = 48000)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        if (configuration.BalancePercent is < -100 or > 100)
            throw new ArgumentOutOfRangeException(nameof(configuration), configuration.BalancePercent,
                "Balance must be between -100 and 100 percent.");
        var preset = SoundDspValidation.NormalizeForSampleRate(configuration.Preset, sampleRate);
        // Bands beyond the sixteenth are dropped silently rather than rejected.
        var bandCount = Math.Min(preset.Bands.Length, 16);
        // For example, 5 bands give 56 + 5×16 + 4 = 140 bytes.
        var length = Version2HeaderLength + bandCount * BandLength + FooterLength;
        var bytes = new byte[length];
        var span = bytes.AsSpan(); Encoding.ASCII.GetBytes("KTAP", span);
        BinaryPrimitives.WriteUInt16LittleEndian(span[4..], SchemaVersion);
        BinaryPrimitives.WriteUInt16LittleEndian(span[6..], Version2HeaderLength);
        // The stored length includes the footer; TryDecode requires it to equal the exact payload
        // size.
        BinaryPrimitives.WriteUInt32LittleEndian(span[8..], (uint)length);
        BinaryPrimitives.WriteUInt64LittleEndian(span[12..], configuration.Revision);
        // Unknown flag bits are cleared here rather than causing an error.
        BinaryPrimitives.WriteUInt32LittleEndian(span[20..], (uint)configuration.Flags & (uint)KnownFlags);
        WriteSingle(span[24..], (float)preset.PreampDb);
        WriteSingle(span[28..], (float)preset.Limiter.CeilingDb);
        WriteSingle(span[32..], (float)preset.Limiter.ReleaseMilliseconds);
        BinaryPrimitives.WriteUInt16LittleEndian(span[36..], (ushort)bandCount);
        BinaryPrimitives.WriteInt16LittleEndian(span[38..], (short)configuration.BalancePercent);
        // Offset 40 is where the version 2 extension starts; a version 1 payload places band
        // records here instead.
        WriteSingle(span[Version1HeaderLength..], configuration.CrossfeedPercent);
        WriteSingle(span[44..], configuration.SideAttenuationDb);
        WriteSingle(span[48..], configuration.NightAmount);
        WriteSingle(span[52..], 0); // Reserved; must remain a true +0.0 float.
        for (var i = 0; i < bandCount; i++)
        {
            var band = preset.Bands[i];
            var offset = Version2HeaderLength + i * BandLength;
            // The type is stored as one byte; TryDecode only accepts values 0..4.
            bytes[offset] = (byte)band.FilterType;
            bytes[offset + 1] = band.Enabled ? (byte)1 : (byte)0;
            BinaryPrimitives.WriteUInt16LittleEndian(span[(offset + 2)..], 0); // Reserved; preserves 4-byte alignment.
            WriteSingle(span[(offset + 4)..], (float)band.FrequencyHz);
            WriteSingle(span[(offset + 8)..], (float)band.GainDb);
            WriteSingle(span[(offset + 12)..], (float)band.Q);
        }

        var destination = span[^FooterLength..];
        // The checksum covers the header and all band records but not its own four bytes.
        BinaryPrimitives.WriteUInt32LittleEndian(destination, Crc32.Compute(span[..^FooterLength]));
        return bytes;
    }

    public static bool TryDecode(ReadOnlySpan<byte> payload, out KtapConfiguration? configuration)
    {
        configuration = null;
        // 44 bytes is a version 1 header with zero bands plus the footer; anything shorter cannot
        // hold the fields read below.
        if (payload.Length < Version1HeaderLength + FooterLength || payload.Length > MaximumPayloadLength ||
            !payload[..4].SequenceEqual("KTAP"u8)) return false;
        var version = BinaryPrimitives.ReadUInt16LittleEndian(payload[4..]);
        var headerLength = BinaryPrimitives.ReadUInt16LittleEndian(payload[6..]);
        // The length field and checksum are verified before any version-specific field is trusted.
        if (BinaryPrimitives.ReadUInt32LittleEndian(payload[8..]) != payload.Length ||
            BinaryPrimitives.ReadUInt32LittleEndian(payload[^FooterLength..]) != Crc32.Compute(payload[..^FooterLength]))
            return false;
        var isVersion2 = version == Version2 && headerLength == Version2HeaderLength;
        if (!(version == Version1 && headerLength == Version1HeaderLength) && !isVersion2) return false;
        var bandCount = BinaryPrimitives.ReadUInt16LittleEndian(payload[36..]);
        // The payload must be exactly header + bands + footer; a version 1 payload with 3 bands
        // must be 40 + 48 + 4 = 92 bytes.
        if (bandCount > 16 || payload.Length != headerLength + bandCount * BandLength + FooterLength) return false;
        var flags = (KtapFlags)BinaryPrimitives.ReadUInt32LittleEndian(payload[20..]);
        var preamp = ReadSingle(payload[24..]);
        var ceiling = ReadSingle(payload[28..]);
        var release = ReadSingle(payload[32..]);
        var balance = BinaryPrimitives.ReadInt16LittleEndian(payload[38..]);
        const float maximumBoost = 12;
        const float minimumVersion2Boost = -18;
        // Version 2 allows preamp and band gain down to -18 dB, while version 1 only allows down
        // to -12 dB.
        var minimumBoost = isVersion2 ? minimumVersion2Boost : -12;
        if (!float.IsFinite(preamp) || !float.IsFinite(ceiling) || !float.IsFinite(release) ||
            preamp < minimumBoost || preamp > maximumBoost ||
            ceiling is < -6 or > 0 || release is < 10 or > 500 || balance is < -100 or > 100) return false;
        float crossfeed = 0, sideAttenuation = 0, night = 0;
        if (isVersion2)
        {
            crossfeed = ReadSingle(payload[Version1HeaderLength..]);
            sideAttenuation = ReadSingle(payload[44..]);
            night = ReadSingle(payload[48..]);
            // Version 1 payloads keep these three values at 0.
            if (!float.IsFinite(crossfeed) || !float.IsFinite(sideAttenuation) ||
                !float.IsFinite(night) ||
                crossfeed is < 0 or > 15 || sideAttenuation is < 0 or > 12 ||
                night is < 0 or > 1) return false;
        }
        var bands = new ParametricEqBand[bandCount];
        for (var i = 0; i < bandCount; i++)
        {
            var offset = headerLength + i * BandLength;
            var type = payload[offset];
            var enabled = payload[offset + 1];
            // payload[offset + 2] is reserved and deliberately ignored.
            var frequency = ReadSingle(payload[(offset + 4)..]);
            var gain = ReadSingle(payload[(offset + 8)..]);
            var q = ReadSingle(payload[(offset + 12)..]);
            // Any single out-of-range band rejects the whole payload.
            if (type > 4 || enabled > 1 || !float.IsFinite(frequency) || !float.IsFinite(gain) ||
                !float.IsFinite(q) || frequency is < 20 or > 20000 || gain < minimumBoost || gain > maximumBoost ||
                q is < 0.1f or > 10) return false;
            // Band ids are not stored in the payload, so they are regenerated by position as
            // "band-1", "band-2" and so on.
            bands[i] = new ParametricEqBand($"band-{i + 1}", (EqFilterType)type,
                frequency, gain, q, enabled == 1);
        }
        // Version 1 payloads may only use the lowest five flag bits.
        var knownFlags = isVersion2 ? KnownFlags : (KtapFlags)0b1_1111;
        if (((uint)flags & ~(uint)knownFlags) != 0) return false;
        // The look-ahead flag is only accepted together with the studio precision flag.
        if (flags.HasFlag(KtapFlags.PremiumLookAhead) && !flags.HasFlag(KtapFlags.StudioPrecision)) return false;
        // Id and name are fixed because the payload does not carry them; the limiter's enabled
        // state comes from the flags.
        var preset = new EqPreset { Id = "decoded", Name = "Decoded profile", Mode = EqualizerMode.Parametric,
            PreampDb = preamp, Limiter = new LimiterSettings(flags.HasFlag(KtapFlags.LimiterEnabled),
                ceiling, release), Bands = bands };
        configuration = new KtapConfiguration(BinaryPrimitives.ReadUInt64LittleEndian(payload[12..]),
            flags, preset, balance, crossfeed, sideAttenuation, night); return true;
    }
    /// <summary>
    /// Writing the raw bit pattern as an int keeps floats exact across the round trip, including
    /// the sign of zero in the reserved field.
    /// </summary>
    private static void WriteSingle(Span<byte> destination, float value) =>
        BinaryPrimitives.WriteInt32LittleEndian(destination, BitConverter.SingleToInt32Bits(value));
    private static float ReadSingle(ReadOnlySpan<byte> source) =>
        BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32LittleEndian(source));
}
public static class Crc32
{
    /// <summary>
    /// Reflected CRC-32 with polynomial 0xEDB88320, an all-ones start value and a final inversion,
    /// processed bit by bit without a lookup table.
    /// </summary>
    public static uint Compute(ReadOnlySpan<byte> data)
    {
        var crc = uint.MaxValue;
        foreach (var value in data)
        {
            crc ^= value;
            // -(int)(crc & 1) is all ones when the low bit is set and zero otherwise, so the
            // polynomial is XORed in only for odd values, without a branch.
            for (var bit = 0; bit < 8; bit++) crc = (crc >> 1) ^ (uint)(unchecked((int)0xEDB88320) & -(int)(crc & 1));
        }
        return ~crc;
    }
}
