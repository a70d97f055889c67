/*
 * Prepares battery snapshots for display by classifying each part as live, stale or too old.
 * Evaluate runs every part through ForDisplay. ForDisplay hides readings older than
 * MaxLastKnownAge, keeps restored or stale-tagged readings as stale, and tags live readings older
 * than the freshness window with StaleAccuracy. The returned flags summarize the parts, and
 * PresentationKey builds a change key from percent and stale flag only.
 */
namespace AirPods.NoKernel.Core;

public sealed record BatteryDisplaySnapshot(BatterySnapshot Snapshot, bool HasFreshValue, bool HasStaleValue)
{
    public bool HasAnyValue =>
        Snapshot.Left.Percent is not null
        || Snapshot.Right.Percent is not null
        || Snapshot.Case.Percent is not null;
}

public static class BatteryDisplayPolicy
{
    /// <summary>Default freshness window for labeling live BLE values as "last measured".</summary>
    public static readonly TimeSpan DefaultFreshnessWindow = TimeSpan.FromMinutes(2);

    /// <summary>Oldest persisted/nonzero reading worth repainting into the UI.</summary>
    public static readonly TimeSpan MaxLastKnownAge = TimeSpan.FromMinutes(45);

    /// <summary>UI repaint key: percent + stale flag only, so age text refreshes do not thrash the tile.</summary>
    public static string PresentationKey(BatterySnapshot displayed) =>
        $"{PartKey(displayed.Left)}/{PartKey(displayed.Right)}/{PartKey(displayed.Case)}";

    /// <summary>
    /// Example: left 80 restored, right unknown, case 55 live gives "80:True/unknown/55:False".
    /// </summary>
    private static string PartKey(BatteryPart part) =>
        part.Percent is { } pct
            ? $"{pct}:{part.Source == "restored" || part.Accuracy == "stale"}"
            : "unknown";

    public static BatteryDisplaySnapshot Evaluate(BatterySnapshot snapshot, DateTimeOffset nowUtc, TimeSpan? freshnessWindow = null)
    {
        var maxAge = freshnessWindow ?? DefaultFreshnessWindow;
        var left = ForDisplay(snapshot.Left, snapshot.UpdatedAt, nowUtc, maxAge, out var leftStale, out var leftLive);
        var right = ForDisplay(snapshot.Right, snapshot.UpdatedAt, nowUtc, maxAge, out var rightStale, out var rightLive);
        var casePart = ForDisplay(snapshot.Case, snapshot.UpdatedAt, nowUtc, maxAge, out var caseStale, out var caseLive);
        var normalized = new BatterySnapshot(left, right, casePart, snapshot.UpdatedAt);
        return new BatteryDisplaySnapshot(
            normalized,
            HasFreshValue: leftLive || rightLive || caseLive,
            HasStaleValue: leftStale || rightStale || caseStale);
    }

    private static BatteryPart ForDisplay(
        BatteryPart part,
        DateTimeOffset? snapshotUpdatedAt,
        DateTimeOffset nowUtc,
        TimeSpan maxAge,
        out bool stale,
        out bool live)
    {
        if (part.Percent is null)
        {
            stale = false;
            live = false;
            return part;
        }

        // A part without its own time uses the snapshot's time; if both are null the reading skips
        // the age limit and counts as stale below.
        var at = part.UpdatedAt ?? snapshotUpdatedAt;
        // A reading older than 45 minutes is shown as unknown but still reported as stale, so
        // HasStaleValue can be true while HasAnyValue is false.
        if (at is not null && nowUtc - at.Value > MaxLastKnownAge)
        {
            stale = true;
            live = false;
            return BatteryPart.Unknown("updating");
        }

        if (string.Equals(part.Source, BatteryPersistence.RestoredSource, StringComparison.OrdinalIgnoreCase)
            || string.Equals(part.Accuracy, BatteryPersistence.StaleAccuracy, StringComparison.OrdinalIgnoreCase))
        {
            stale = true;
            live = false;
            return part;
        }

        // With the 2-minute default, a live reading 3 minutes old is stale and gets StaleAccuracy,
        // while one 90 seconds old is live and returned unchanged.
        stale = at is null || nowUtc - at.Value > maxAge;
        live = !stale;
        if (!stale) return part;

        // Aged live BLE reading: mark accuracy so the UI can show "last measured".
        return part with { Accuracy = BatteryPersistence.StaleAccuracy };
    }
}
