/*
 * Immutable records carry headphone actions: a decision holds the requested actions with the UI
 * state and reason, each action yields a result, and a run result pairs the decision with those
 * results and the final UI state.
 */
namespace AirPods.NoKernel.Core;

public sealed record HeadphonesActionRequest(
    HeadphonesActionKind Kind,
    string Phase,
    string Reason,
    bool AllowControlledReconnect = false,
    TimeSpan Duration = default);

public sealed record HeadphonesActionResult(
    bool Success,
    string Message = "",
    bool FallbackUsed = false,
    bool ControlledReconnectUsed = false,
    bool RepairRequired = false)
{
    /// <summary>
    /// Ok leaves FallbackUsed, ControlledReconnectUsed and RepairRequired false.
    /// </summary>
    public static HeadphonesActionResult Ok(string message = "") => new(true, message);
    /// <summary>
    /// A plain Fail("x") gives Success false and FallbackUsed true unless the caller passes false.
    /// </summary>
    public static HeadphonesActionResult Fail(string message, bool fallbackUsed = true, bool repairRequired = false) =>
        new(false, message, fallbackUsed, RepairRequired: repairRequired);
}

public sealed record HeadphonesOrchestratorDecision(
    HeadphonesEventKind EventKind,
    HeadphonesUiState UiState,
    IReadOnlyList<HeadphonesActionRequest> Actions,
    string Reason,
    bool FallbackUsed,
    bool SuppressionActive);

public sealed record HeadphonesOrchestratorRunResult(
    HeadphonesOrchestratorDecision Decision,
    bool Success,
    bool FallbackUsed,
    HeadphonesUiState FinalUiState,
    IReadOnlyList<HeadphonesActionResult> ActionResults);
