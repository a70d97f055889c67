namespace AirPods.NoKernel.Core;

public static class ConnectionActionGate
{
    public static ConnectionClickOutcome Decide(
        bool operationRunning,
        bool runningInBackground,
        bool isCancelControl)
    {
        // A click with nothing running always starts an operation.
        if (!operationRunning) return ConnectionClickOutcome.Start;
        // A background operation is taken over whatever control was clicked.
        if (runningInBackground) return ConnectionClickOutcome.TakeOver;
        return isCancelControl
            ? ConnectionClickOutcome.Cancel
            : ConnectionClickOutcome.Ignore;
    }

    // An operation's final report can land after its task has settled; it is
    // still accepted so its outcome shows. A report that still claims to be
    // active is accepted only while an operation runs, and only when it
    // belongs to the current operation.
    public static bool AcceptsProgress(
        ConnectionOperationSnapshot report,
        ConnectionOperationSnapshot current,
        bool operationRunning)
    {
        // A report from another operation is always rejected, even a final one.
        return report.OperationId == current.OperationId
            && (!report.IsActive || operationRunning);
    }
}
