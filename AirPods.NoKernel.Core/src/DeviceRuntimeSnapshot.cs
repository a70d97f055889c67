/*
 * Holds one device's runtime state as an immutable record. Connection status is never stored:
 * Connection recomputes it from the stored inputs and a caller-supplied time through
 * ConnectionLiveStateEvaluator.
 */
namespace AirPods.NoKernel.Core;

public sealed record DeviceRuntimeSnapshot(
    DeviceSessionToken Token,
    ConnectionLiveInputs ConnectionInputs,
    BatterySnapshot Battery,
    DriverBridgeStatus Bridge,
    BridgeNoiseMode NoiseMode = BridgeNoiseMode.Unknown,
    WearObservation? Wear = null,
    DateTimeOffset? ExactBatteryUtc = null,
    DateTimeOffset? LastSeenUtc = null,
    DateTimeOffset? ReconnectSuppressedUntilUtc = null,
    ConnectionOperationSnapshot? Operation = null,
    ConnectionOperationResult? LastOperation = null)
{
    /// <summary>
    /// Set when the record is created; copies made with `with` keep this value unless they assign
    /// it again.
    /// </summary>
    public DateTimeOffset StartedUtc { get; init; } = DateTimeOffset.UtcNow;
    public BridgeCaseState CaseState { get; init; } = BridgeCaseState.Unknown;
    public bool? ConversationAwareness { get; init; }
    public ConnectionLiveResult Connection(DateTimeOffset now)
        => ConnectionLiveStateEvaluator.Evaluate(ConnectionInputs, now);
}
