using System;

namespace AirPods.NoKernel.Core;

public sealed record WearObservation(EarbudWearState Left, EarbudWearState Right, WearObservationSource Source, bool Reliable, string DeviceKey, DateTimeOffset Timestamp, DateTimeOffset FreshUntil, string Reason = "", bool LeftCharging = false, bool RightCharging = false, bool BothInCase = false)
{
    public WearPairState PairState { get; init; }

    public bool? CurrentIsLeft { get; init; }

    public bool IdentityVerified { get; init; }

    /// <summary>
    /// Defaults to true, so a reading counts as confirmed unless a producer sets otherwise.
    /// </summary>
    public bool ResumeConfirmed { get; init; } = true;

    public string ConnectionGeneration { get; init; } = "";

    public long SampleId { get; init; }

    public TimeSpan ConfirmationSpan { get; init; }

    public bool IsFresh(DateTimeOffset now)
    {
        // Fresh only inside the closed window Timestamp..FreshUntil; a reading stamped after now
        // is treated as stale rather than trusted early.
        if (!(Timestamp <= now))
        {
            return false;
        }
        return now <= FreshUntil;
    }

    /// <summary>
    /// An explicit pair state settles it; otherwise both earbuds must be known, so one unknown side
    /// makes the whole reading unknown.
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
    /// A non-Unknown pair state overrides the per-earbud values; they are consulted only when the
    /// pair state is Unknown.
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

public sealed record WearTransition(SmartPauseSignal Signal, WearObservation Previous, WearObservation Current, DateTimeOffset Timestamp);

public sealed record WearTransitionStatus(WearObservation LastObservation, WearObservationSource ActiveSource, bool Armed, string Reason, DateTimeOffset UpdatedAt);

public sealed record DeviceCandidate(string Id, string Name, bool IsAirPodsCandidate, string Source, string Notes);
