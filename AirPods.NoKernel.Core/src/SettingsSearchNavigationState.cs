/*
 * Holds the normalized search query and which result to restore, plus a counter that every begin
 * or cancel call increments; callers keep the returned number and check it with IsCurrent, so any
 * later call makes it stale.
 */
namespace AirPods.NoKernel.Core;

internal sealed class SettingsSearchNavigationState
{
    internal string Query { get; private set; } = "";

    internal string? RestoreResultId { get; private set; }

    internal bool ReturnToResults { get; private set; }

    internal int ActivationVersion { get; private set; }

    internal void SetQuery(string query)
    {
        Query = SettingsLandingPresentation.NormalizeQuery(query);
        if (Query.Length == 0)
        {
            RestoreResultId = null;
            ReturnToResults = false;
        }
    }

    internal int BeginResultActivation(string resultId)
    {
        RestoreResultId = resultId;
        // An empty query leaves ReturnToResults false even though the result id is still recorded.
        ReturnToResults = Query.Length > 0;
        return ++ActivationVersion;
    }

    internal int BeginCategoryNavigation()
    {
        RestoreResultId = null;
        ReturnToResults = false;
        return ++ActivationVersion;
    }

    internal int CancelPendingActivation()
    {
        return ++ActivationVersion;
    }

    internal bool IsCurrent(int version)
    {
        return version == ActivationVersion;
    }
}
