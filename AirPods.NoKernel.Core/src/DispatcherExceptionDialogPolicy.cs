/*
 * Decides whether an unhandled exception should open a dialog. Cancellations never do. Any other
 * exception does only when no dialog has been allowed yet, or when at least the minimum interval
 * has passed since the last one; that time is then recorded.
 */
using System;
using System.Linq;

namespace AirPods.NoKernel.Core;

internal sealed class DispatcherExceptionDialogPolicy
{
    private readonly TimeSpan _minimumInterval;
    private DateTimeOffset? _lastDialogShownUtc;

    public DispatcherExceptionDialogPolicy(TimeSpan minimumInterval)
    {
        _minimumInterval = minimumInterval;
    }

    public bool ShouldShowDialog(Exception exception, DateTimeOffset nowUtc)
    {
        if (IsExpectedCancellation(exception))
        {
            return false;
        }
        if (_lastDialogShownUtc is { } lastShownUtc && nowUtc - lastShownUtc < _minimumInterval)
        {
            return false;
        }
        _lastDialogShownUtc = nowUtc;
        return true;
    }

    /// <summary>
    /// An AggregateException counts as a cancellation only when it is non-empty and every inner
    /// exception, checked recursively, is one. A single other inner exception lets the dialog show.
    /// </summary>
    private static bool IsExpectedCancellation(Exception exception) =>
        exception is OperationCanceledException ||
        exception is AggregateException aggregate &&
        aggregate.InnerExceptions.Count > 0 &&
        aggregate.InnerExceptions.All(IsExpectedCancellation);
}
