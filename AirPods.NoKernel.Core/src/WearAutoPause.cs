/*
 * Holds earbud wear samples and the transitions and status built from them, plus a check that a
 * newer sample is backed by ear-detection evidence. A WearObservation carries per-bud and
 * pair-level wear state with a validity window. Callers can test freshness against a clock, ask
 * whether the state is known, and match a sample to the Bridge poll that produced it by request
 * flag, sample id and connection generation.
 */
using System;

namespace AirPods.NoKernel.Core;

public sealed record WearObservation(EarbudWearState Left, EarbudWearState Right, WearObservationSource Source, bool Reliable, string DeviceKey, DateTimeOffset Timestamp, DateTimeOffset FreshUntil, string Reason = "", bool LeftCharging = false, bool RightCharging = false, bool BothInCase = false)
{
    public WearPairState PairState { get; init; }

    public bool? CurrentIsLeft { get; init; }

    public bool IdentityVerified { get; init; }

    public bool ResumeConfirmed { get; init; } = true;

    public string ConnectionGeneration { get; init; } = "";

    public long SampleId { get; init; }

    public TimeSpan ConfirmationSpan { get; init; }

    /// <summary>Whether the Bridge was asked to read wear for this sample.</summary>
    public bool DesiredPreferred { get; init; }

    public string Evidence { get; init; } = "";

    public DriverBridgeCommandAction Action { get; init; }

    public int Attempt { get; init; }

    public string Outcome { get; init; } = "";

    public string OutcomeCode { get; init; } = "";

    /// <summary>
    /// A sample agrees with the poll that produced it: same request, and for a read the same sample
    /// and generation, never older than the newest sample already seen.
    /// </summary>
    public bool IsConsistentWith(bool desired, BridgeWearResult? state, long lastSampleId) =>
        DesiredPreferred == desired && (desired
            ? state is not null && state.SampleId == SampleId && SampleId >= lastSampleId
                && state.ConnectionGeneration == ConnectionGeneration
            : state is null);

    /// <summary>
    /// Fresh only inside the closed window from Timestamp to FreshUntil, both ends included; a
    /// sample stamped later than now counts as stale.
    /// </summary>
    public bool IsFresh(DateTimeOffset now)
    {
        if (!(Timestamp <= now))
        {
            return false;
        }
        return now <= FreshUntil;
    }

    /// <summary>
    /// A known PairState settles the question alone; otherwise both buds need a known state, so
    /// Left InEar with Right Unknown is still unknown.
    /// </summary>
    public bool IsKnown
    {
        get
        {
            if (PairState != WearPairState.Unknown)
            {
                return true;
            }
            if (Left != EarbudWearState.Unknown)
            {
                return Right != EarbudWearState.Unknown;
            }
            return false;
        }
    }

    /// <summary>
    /// PairState wins when it is known: any known value other than BothInEar gives false even if
    /// both buds read InEar. The per-bud states are used only when PairState is Unknown, and then
    /// both must be InEar.
    /// </summary>
    public bool BothInEar
    {
        get
        {
            if (PairState != WearPairState.BothInEar)
            {
                if (PairState == WearPairState.Unknown && Left == EarbudWearState.InEar)
                {
                    return Right == EarbudWearState.InEar;
                }
                return false;
            }
            return true;
        }
    }
}

public static class WearObservationFreshness
{
    /// <summary>
    /// A newer sample counts only when an ear-detection message backs it, not a repeated poll.
    /// </summary>
    public static bool HasPostCommandEvidence(WearObservation candidate, BridgeWearResult? state, bool desired) =>
        desired == candidate.DesiredPreferred && state is not null && state.SampleId == candidate.SampleId
        && state.EvidenceKind == BridgeWearResult.EarDetectionEvidence;
}

public sealed record WearTransition(SmartPauseSignal Signal, WearObservation Previous, WearObservation Current, DateTimeOffset Timestamp);

public sealed record WearTransitionStatus(WearObservation LastObservation, WearObservationSource ActiveSource, bool Armed, string Reason, DateTimeOffset UpdatedAt);

public sealed record DeviceCandidate(string Id, string Name, bool IsAirPodsCandidate, string Source, string Notes);
