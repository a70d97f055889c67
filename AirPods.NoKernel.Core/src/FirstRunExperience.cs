/*
 * Holds the first-run rules: whether the setup flow appears, which step it resumes at, and how
 * finishing it or choosing preferences changes the settings. Each of these returns a normalized
 * copy rather than changing the record it was given. FirstRunPresentation supplies the fixed
 * user-facing texts. FirstRunScanCoordinator lets only one device scan run at a time, each with
 * its own timeout token.
 */
namespace AirPods.NoKernel.Core;

internal readonly record struct FirstRunPreferences(
    bool CasePopupAutoConnect,
    bool LowBatteryNotifications,
    bool StartWithWindows);

internal static class FirstRunExperience
{
    /// <summary>
    /// Settings whose seen version is lower than this value get the flow shown again automatically,
    /// and Finish stamps this value.
    /// </summary>
    public const int CurrentVersion = 1;
    public const string CompletedOutcome = "completed";
    public const string SkippedOutcome = "skipped";
    public const string LegacyMigratedOutcome = "legacy_migrated";

    public static bool ShouldAutoShow(NoKernelSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return settings.FirstRunExperienceVersionSeen < CurrentVersion;
    }

    public static bool ShouldShow(NoKernelSettings settings, bool manualRerun)
    {
        // When manualRerun is true the settings are never read, so a null settings object does not
        // throw in that case.
        return manualRerun || ShouldAutoShow(settings);
    }

    public static FirstRunStep ResumeStep(NoKernelSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return settings.HasSelectedDevice ? FirstRunStep.Success : FirstRunStep.Discover;
    }

    public static NoKernelSettings Finish(NoKernelSettings settings, bool skipped, DateTimeOffset finishedAtUtc)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return (settings with
        {
            FirstRunExperienceVersionSeen = CurrentVersion,
            FirstRunOutcome = skipped ? SkippedOutcome : CompletedOutcome,
            FirstRunFinishedAtUtc = finishedAtUtc,
            HeadphonesSetupSkipped = skipped
        }).Normalize();
    }

    /// <summary>
    /// StartWithWindows is kept only if startup registration also succeeded, so a failed
    /// registration stores false even when the user asked for it.
    /// </summary>
    public static NoKernelSettings ApplyPreferences(NoKernelSettings settings, FirstRunPreferences preferences, bool startupRegistrationSucceeded)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return (settings with
        {
            CasePopupAutoConnect = preferences.CasePopupAutoConnect,
            LowBatteryNotifications = preferences.LowBatteryNotifications,
            StartWithWindows = preferences.StartWithWindows && startupRegistrationSucceeded
        }).Normalize();
    }

    /// <summary>
    /// Trims, then matches case-sensitively. For example, " skipped " becomes skipped, while
    /// "Completed", null or any unknown text becomes an empty string.
    /// </summary>
    public static string NormalizeOutcome(string? outcome)
    {
        string value = outcome?.Trim() ?? "";
        return value switch
        {
            CompletedOutcome => CompletedOutcome,
            SkippedOutcome => SkippedOutcome,
            LegacyMigratedOutcome => LegacyMigratedOutcome,
            _ => ""
        };
    }
}

internal static class FirstRunPresentation
{
    public const string ScanTimeoutMessage = "Search took longer than expected. Keep the case open, then try again.";
    public const string ScanErrorMessage = "We couldn't search for headphones. Check Bluetooth and try again.";

    /// <summary>
    /// Example: left 80, right null and case 45 give "Left 80%  ·  Case 45%". When all three are
    /// null, the placeholder text is returned instead.
    /// </summary>
    public static string BatterySummary(int? left, int? right, int? @case)
    {
        var parts = new List<string>();
        if (left.HasValue) parts.Add($"Left {left}%");
        if (right.HasValue) parts.Add($"Right {right}%");
        if (@case.HasValue) parts.Add($"Case {@case}%");
        return parts.Count == 0 ? "Battery data will appear after use" : string.Join("  ·  ", parts);
    }
}

/// <summary>
/// Holds at most one CancellationTokenSource, and _current is read and replaced only under _sync.
/// </summary>
internal sealed class FirstRunScanCoordinator : IDisposable
{
    private readonly object _sync = new();
    private CancellationTokenSource? _current;

    public bool IsRunning
    {
        get
        {
            lock (_sync) return _current is not null;
        }
    }

    /// <summary>
    /// Returns false with a default token while a scan is already in flight. The token cancels
    /// itself once the timeout passes, but the source stays current, and IsRunning stays true,
    /// until Complete or Cancel is called.
    /// </summary>
    public bool TryBegin(TimeSpan timeout, out CancellationToken cancellationToken)
    {
        lock (_sync)
        {
            if (_current is not null)
            {
                cancellationToken = default;
                return false;
            }

            _current = new CancellationTokenSource(timeout);
            cancellationToken = _current.Token;
            return true;
        }
    }

    /// <summary>
    /// Clears the scan only if the token belongs to the current source. A late Complete from a scan
    /// that was cancelled and replaced therefore leaves the new scan running. Disposal happens
    /// after the lock is released.
    /// </summary>
    public void Complete(CancellationToken cancellationToken)
    {
        CancellationTokenSource? completed = null;
        lock (_sync)
        {
            if (_current is not null && _current.Token == cancellationToken)
            {
                completed = _current;
                _current = null;
            }
        }

        completed?.Dispose();
    }

    /// <summary>
    /// The source is detached under the lock and cancelled afterwards, so callbacks registered on
    /// the token run without _sync held. A second call finds nothing and returns.
    /// </summary>
    public void Cancel()
    {
        CancellationTokenSource? current;
        lock (_sync)
        {
            current = _current;
            _current = null;
        }

        if (current is null) return;
        current.Cancel();
        current.Dispose();
    }

    public void Dispose() => Cancel();
}
