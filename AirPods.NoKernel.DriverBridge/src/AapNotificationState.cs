using AirPods.NoKernel.Core;

namespace AirPods.NoKernel.DriverBridge;

/// <summary>
/// The service-side memory of the status packets the buds push. The
/// latest knowledge is the sum of the packets since connect, and only
/// that sum is handed out.
/// </summary>
public sealed class AapNotificationState
{
    private readonly string _generation;
    private BridgeWearResult? _wear;
    private BridgeBatteryResult? _battery;
    private BridgeNoiseMode? _noise;
    private long _sequence;
    private readonly object _gate = new();

    public AapNotificationState(string generation)
    {
        _generation = generation;
    }

    /// <summary>
    /// Folds one full AAP frame in. Returns true when the frame was a
    /// valid battery, wear, or noise-status packet and false for anything
    /// else.
    /// </summary>
    public bool Accept(ReadOnlySpan<byte> frame, DateTimeOffset receivedAt)
    {
        // Every frame needs the four header bytes, an opcode at index 4 and a zero at index 5, so
        // anything shorter than six bytes is rejected before it is indexed.
        if (frame.Length < 6 ||
            !frame[..4].SequenceEqual(AapMessage.Header) || frame[5] != 0x00)
        {
            return false;
        }

        lock (_gate)
        {
            // Each opcode has its own length rule. A noise frame is accepted only when the mode
            // byte maps to a known mode; an unmapped byte stores null and returns false.
            return frame[4] switch
            {
                AapMessage.Opcodes.EarDetection when frame.Length == 8 => AcceptWear(frame, receivedAt),
                AapMessage.Opcodes.BatteryInfo when frame.Length >= 7 => AcceptBattery(frame),
                AapMessage.Opcodes.NoiseControlStatus when frame.Length == 11 &&
                    frame[6] == AapMessage.NoiseCharacteristic &&
                    frame[8..11].SequenceEqual(new byte[] { 0x00, 0x00, 0x00 }) =>
                    (_noise = NoiseModeFromWire(frame[7])) is not null,
                _ => false
            };
        }
    }

    /// <summary>The stored wear reading stamped with a fresh proof time.</summary>
    public BridgeWearResult? ReadWear(DateTimeOffset healthCheckedAt)
    {
        lock (_gate)
        {
            // Only the proof time is renewed; the sample id, generation and capture time stay
            // those of the packet that produced the reading.
            return _wear is null ? null : _wear with { HealthCheckedAtUtc = healthCheckedAt };
        }
    }

    public BridgeBatteryResult? ReadBattery()
    {
        lock (_gate)
        {
            return _battery;
        }
    }

    public BridgeNoiseMode? ReadNoise()
    {
        lock (_gate)
        {
            return _noise;
        }
    }

    /// <summary>
    /// Records a mode the service just commanded itself, ahead of the
    /// buds' confirming status packet. An unknown mode is ignored.
    /// </summary>
    public void RecordCommandedNoise(BridgeNoiseMode mode)
    {
        if (mode is BridgeNoiseMode.Unknown)
        {
            return;
        }

        lock (_gate)
        {
            _noise = mode;
        }
    }

    private bool AcceptWear(ReadOnlySpan<byte> frame, DateTimeOffset receivedAt)
    {
        // Values above 4 are refused outright. Values 3 and 4 are kept but make the overall state
        // Unknown.
        if (frame[6] > 4 || frame[7] > 4)
        {
            return false;
        }

        var primary = frame[6];
        var secondary = frame[7];
        // For example, bytes 0 and 1 give OneInEar, 1 and 2 give BothInEar, and 0 and 3 give
        // Unknown.
        var state = primary >= 3 || secondary >= 3
            ? BridgeWearState.Unknown
            : primary == 0 && secondary == 0
                ? BridgeWearState.AllNotInEar
                : primary == 0 || secondary == 0
                    ? BridgeWearState.OneInEar
                    : BridgeWearState.BothInEar;
        _wear = new BridgeWearResult(state, "driver")
        {
            EvidenceKind = BridgeWearResult.EarDetectionEvidence,
            SampleId = ++_sequence,
            ConnectionGeneration = _generation,
            CapturedAtUtc = receivedAt,
            PrimaryState = primary,
            SecondaryState = secondary
        };
        return true;
    }

    /// <summary>
    /// Folds one battery packet into the knowledge. Components merge
    /// per-component: a component that is present replaces its level and
    /// charging flag, an absent one keeps what was known.
    /// </summary>
    private bool AcceptBattery(ReadOnlySpan<byte> frame)
    {
        var count = frame[6];
        // Each component entry takes five bytes after the count byte. For two components that
        // makes 7 + 2 * 5 = 17 bytes; any other length is rejected.
        if (count > 3 || frame.Length != 7 + count * 5)
        {
            return false;
        }

        // These start from the stored values so that a component missing from this packet keeps
        // its earlier level and charging flag.
        int? left = _battery?.LeftPercent, right = _battery?.RightPercent, casePercent = _battery?.CasePercent;
        bool? leftCharging = _battery?.LeftCharging;
        bool? rightCharging = _battery?.RightCharging;
        bool? caseCharging = _battery?.CaseCharging;
        var components = new HashSet<byte>();
        for (var offset = 7; offset < frame.Length; offset += 5)
        {
            var component = frame[offset];
            // A repeated component or a wrong marker byte rejects the whole packet, and since
            // nothing is stored before the loop finishes, an early return leaves the stored
            // battery unchanged.
            if (!components.Add(component) || frame[offset + 1] != 0x01 || frame[offset + 4] != 0x01)
            {
                return false;
            }

            var flag = frame[offset + 3];
            // Flag 0x04 or a level above 100 clears that component's level, and its charging flag
            // is cleared with it.
            var level = flag != 0x04 && frame[offset + 2] <= 100
                ? (int?)frame[offset + 2]
                : null;
            bool? charging = level is null
                ? null
                : flag is 0x01 or 0x05;
            switch (component)
            {
                case AapMessage.BatteryComponents.Right:
                    right = level;
                    rightCharging = charging;
                    break;
                case AapMessage.BatteryComponents.Left:
                    left = level;
                    leftCharging = charging;
                    break;
                case AapMessage.BatteryComponents.Case:
                    casePercent = level;
                    caseCharging = charging;
                    break;
                default:
                    return false;
            }
        }

        // The stored result is only replaced once every entry has been read and checked.
        _battery = new BridgeBatteryResult(
            left, right, casePercent, leftCharging, rightCharging, caseCharging, "exact", "driver");
        return true;
    }

    private static BridgeNoiseMode? NoiseModeFromWire(byte wire)
    {
        return wire switch
        {
            AapMessage.NoiseOff => BridgeNoiseMode.Off,
            AapMessage.NoiseAnc => BridgeNoiseMode.NoiseCancellation,
            AapMessage.NoiseTransparency => BridgeNoiseMode.Transparency,
            AapMessage.NoiseAdaptive => BridgeNoiseMode.Adaptive,
            _ => null
        };
    }
}
