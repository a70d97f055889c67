/*
 * Merges two battery snapshots part by part (left bud, right bud, case), keeping for each part the
 * newer reading. MergeNewer sends each pair of parts, with both snapshots' UpdatedAt, through
 * MergePart. It then stamps the result with the later snapshot time, via MaxTimestamp, only when
 * at least one part was taken from the incoming snapshot.
 */
using System;

namespace AirPods.NoKernel.Core;

internal static class BatterySnapshotMerger
{
    public static BatterySnapshot MergeNewer(BatterySnapshot current, BatterySnapshot incoming)
    {
        var (left, leftChanged) = MergePart(
            current.Left, incoming.Left, current.UpdatedAt, incoming.UpdatedAt);
        var (right, rightChanged) = MergePart(
            current.Right, incoming.Right, current.UpdatedAt, incoming.UpdatedAt);
        var (casePart, caseChanged) = MergePart(
            current.Case, incoming.Case, current.UpdatedAt, incoming.UpdatedAt);

        // When no part changed, the current UpdatedAt is kept even if the incoming one is later,
        // so the snapshot time still matches the data it holds.
        DateTimeOffset? updatedAt = leftChanged || rightChanged || caseChanged
            ? MaxTimestamp(current.UpdatedAt, incoming.UpdatedAt)
            : current.UpdatedAt;
        return new BatterySnapshot(left, right, casePart, updatedAt);
    }

    private static (BatteryPart Part, bool Changed) MergePart(
        BatteryPart current,
        BatteryPart incoming,
        DateTimeOffset? currentSnapshotUpdatedAt,
        DateTimeOffset? incomingSnapshotUpdatedAt)
    {
        // An explicit-value part without its own timestamp was read in the
        // snapshot that carries `UpdatedAt`; use that sample's timestamp
        // instead of treating an actual reading as stale input.
        if (current.Percent.HasValue && current.UpdatedAt is null)
            current = current with { UpdatedAt = currentSnapshotUpdatedAt };
        if (incoming.Percent.HasValue && incoming.UpdatedAt is null)
            incoming = incoming with { UpdatedAt = incomingSnapshotUpdatedAt };

        // An incoming part without a percent never replaces anything, so a missing reading cannot
        // erase a known one.
        if (!incoming.Percent.HasValue)
            return (current, false);

        if (!current.Percent.HasValue)
            return (incoming, true);

        var currentTime = current.UpdatedAt ?? currentSnapshotUpdatedAt;
        var incomingTime = incoming.UpdatedAt ?? incomingSnapshotUpdatedAt;
        // Equal times go to incoming, and a current part with no time loses to any incoming
        // reading; e.g. current 10:00 and incoming 09:59 keeps current, while incoming 10:00
        // replaces it.
        if (currentTime.HasValue && (!incomingTime.HasValue || incomingTime.Value < currentTime.Value))
            return (current, false);

        return (incoming, true);
    }

    private static DateTimeOffset? MaxTimestamp(
        DateTimeOffset? left,
        DateTimeOffset? right)
    {
        if (!left.HasValue)
            return right;
        if (!right.HasValue)
            return left;
        // Equal values return left; two nulls return null.
        return left.Value >= right.Value ? left : right;
    }
}
