/*
 * Saves battery readings onto a stored device record and later rebuilds a snapshot from it.
 * WithBattery merges a live snapshot into the record, and ShouldPersist decides whether that write
 * is worth making. RestoreSnapshot turns saved values back into parts tagged with RestoredSource
 * and StaleAccuracy, so display code can mark them as not live. A missing per-part timestamp falls
 * back to the record-wide LastBatteryUtc.
 */
namespace AirPods.NoKernel.Core;

public static class BatteryPersistence
{
    public static readonly TimeSpan DefaultMaxAge = TimeSpan.FromHours(12);
    public static readonly TimeSpan DefaultMinPersistInterval = TimeSpan.FromMinutes(2);
    public const string RestoredSource = "restored";
    public const string StaleAccuracy = "stale";

    public static SavedNoKernelDevice WithBattery(SavedNoKernelDevice device, BatterySnapshot snapshot, DateTimeOffset nowUtc)
    {
        // A part with no percent keeps its old percent and timestamp; LastBatteryUtc moves to now
        // only when at least one part reported a value.
        return device with
        {
            LastBatteryLeftPercent = snapshot.Left.Percent ?? device.LastBatteryLeftPercent,
            LastBatteryRightPercent = snapshot.Right.Percent ?? device.LastBatteryRightPercent,
            LastBatteryCasePercent = snapshot.Case.Percent ?? device.LastBatteryCasePercent,
            LastBatteryLeftUtc = PartTimestamp(snapshot.Left, snapshot.UpdatedAt, nowUtc, device.LastBatteryLeftUtc ?? device.LastBatteryUtc),
            LastBatteryRightUtc = PartTimestamp(snapshot.Right, snapshot.UpdatedAt, nowUtc, device.LastBatteryRightUtc ?? device.LastBatteryUtc),
            LastBatteryCaseUtc = PartTimestamp(snapshot.Case, snapshot.UpdatedAt, nowUtc, device.LastBatteryCaseUtc ?? device.LastBatteryUtc),
            LastBatteryUtc = HasAnyPercent(snapshot) ? nowUtc : device.LastBatteryUtc
        };
    }

    private static DateTimeOffset? PartTimestamp(
        BatteryPart part,
        DateTimeOffset? snapshotAt,
        DateTimeOffset nowUtc,
        DateTimeOffset? previous)
    {
        if (part.Percent is null) return previous;
        // Timestamp precedence: the part's own time, then the snapshot's time, then the current
        // time.
        return part.UpdatedAt ?? snapshotAt ?? nowUtc;
    }

    public static bool ShouldPersist(
        SavedNoKernelDevice device,
        BatterySnapshot snapshot,
        DateTimeOffset nowUtc,
        TimeSpan? minInterval = null)
    {
        if (!HasAnyPercent(snapshot)) return false;
        if (snapshot.Left.Percent is { } left && left != device.LastBatteryLeftPercent) return true;
        if (snapshot.Right.Percent is { } right && right != device.LastBatteryRightPercent) return true;
        if (snapshot.Case.Percent is { } caseGen && caseGen != device.LastBatteryCasePercent) return true;
        // With no changed percent, write only once the interval has passed since the last write. A
        // record never written uses MinValue, so it qualifies. For example, a last write 90 s ago
        // against the 2-minute default returns false.
        var previous = device.LastBatteryUtc ?? DateTimeOffset.MinValue;
        return nowUtc - previous >= (minInterval ?? DefaultMinPersistInterval);
    }

    public static BatterySnapshot? RestoreSnapshot(
        SavedNoKernelDevice device,
        DateTimeOffset nowUtc,
        TimeSpan? maxAge = null)
    {
        if (device.LastBatteryUtc is not { } storedAt) return null;
        // The whole record is dropped when its newest write is older than the max age. The parts
        // are then checked against the same age by their own timestamps, so one old part becomes
        // Unknown while the others survive.
        if (nowUtc - storedAt > (maxAge ?? DefaultMaxAge)) return null;
        if (device.LastBatteryLeftPercent is null
            && device.LastBatteryRightPercent is null
            && device.LastBatteryCasePercent is null) return null;

        var partMaxAge = maxAge ?? DefaultMaxAge;
        var left = RestorePart(device.LastBatteryLeftPercent, device.LastBatteryLeftUtc ?? storedAt, nowUtc, partMaxAge);
        var right = RestorePart(device.LastBatteryRightPercent, device.LastBatteryRightUtc ?? storedAt, nowUtc, partMaxAge);
        var caseGen = RestorePart(device.LastBatteryCasePercent, device.LastBatteryCaseUtc ?? storedAt, nowUtc, partMaxAge);

        var snapshot = new BatterySnapshot(
            left,
            right,
            caseGen,
            new[] { left.UpdatedAt, right.UpdatedAt, caseGen.UpdatedAt }.Max());
        // If every part aged out, null is returned rather than an all-unknown snapshot.
        return HasAnyPercent(snapshot) ? snapshot : null;
    }

    private static BatteryPart RestorePart(int? percent, DateTimeOffset storedUtc, DateTimeOffset nowUtc, TimeSpan maxAge)
    {
        if (percent is null || nowUtc - storedUtc > maxAge) return BatteryPart.Unknown(RestoredSource);
        // Charging state is not stored, so restored parts report it as null.
        return new BatteryPart(
            Percent: percent,
            Charging: null,
            Source: RestoredSource,
            Accuracy: StaleAccuracy,
            UpdatedAt: storedUtc);
    }

    private static bool HasAnyPercent(BatterySnapshot snapshot) =>
        snapshot.Left.Percent is not null
        || snapshot.Right.Percent is not null
        || snapshot.Case.Percent is not null;
}
