/*
 * Outcome of a headphone recovery attempt, with flags for steps used or still needed.
 */
namespace AirPods.NoKernel.Core;

public sealed record HeadphonesRecoverySummary(
    HeadphonesRecoveryResultState State,
    bool Success,
    bool ControlledReconnectUsed,
    bool RepairRequired,
    bool HandsFreeGuardRequired,
    string Message = "")
{
    /// <summary>
    /// Default meaning no recovery: None state, all flags false.
    /// </summary>
    public static HeadphonesRecoverySummary None { get; } = new(
        HeadphonesRecoveryResultState.None,
        false,
        false,
        false,
        false);
}
