/*
 * Turns raw discovery records into sorted, display-ready headphone cards and picks among them.
 * Build drops records with neither key nor name and groups the rest by a merge identity. It folds
 * each group into one record: the best-ranked record is the base, status flags are OR-ed together,
 * and key, model and battery text come from the first non-blank value. Each record then becomes a
 * card with a cleaned name and model, a status, a source label and a rank, sorted by rank and then
 * name. AddableCandidates and AutoSelectCandidate filter the cards that Build returns.
 */
using System.Text.RegularExpressions;

namespace AirPods.NoKernel.Core;

public static class HeadphonesDeviceAggregator
{
    /// <summary>
    /// Returns a new array, which is empty when no input has a usable key or name.
    /// </summary>
    public static HeadphoneDeviceCard[] Build(IEnumerable<HeadphoneDiscoveryInput> inputs)
    {
        ArgumentNullException.ThrowIfNull(inputs);

        // Grouping ignores case, so records whose identities differ only in letter case become one
        // card. Because rank follows the first true flag, OR-ing the flags gives the merged record
        // the best rank found in its group.
        var cards = inputs
            .Where(item => !string.IsNullOrWhiteSpace(item.Key) || !string.IsNullOrWhiteSpace(item.DisplayName))
            .GroupBy(item => MergeIdentity(item), StringComparer.OrdinalIgnoreCase)
            .Select(MergeGroup)
            .Select(item => new HeadphoneDeviceCard(
                item.Key,
                SafeDisplayName(DeviceNameNormalizer.CleanDisplayName(item.DisplayName)),
                SafeModel(item),
                StatusFor(item),
                item.BatteryText.Trim(),
                SourceLabelFor(item),
                false,
                IsStrongMatch(item),
                RankFor(item),
                item.IsSaved,
                item.IsPaired))
            .OrderBy(card => card.Rank)
            .ThenBy(card => card.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // Only the top card can be recommended. If a card that is not strong outranks every strong
        // one, for example an active output that is not an AirPods candidate (rank 0) above a
        // nearby candidate (rank 2), no card is recommended.
        if (cards.Length > 0 && cards[0].IsStrongMatch)
        {
            cards[0] = cards[0] with { Recommended = true };
        }

        return cards;
    }

    /// <summary>
    /// Offers paired, unsaved cards with a non-blank key, skipping any whose trimmed key equals a
    /// saved card's key ignoring case, so a device already saved under another card is not offered
    /// again.
    /// </summary>
    public static HeadphoneDeviceCard[] AddableCandidates(IEnumerable<HeadphoneDeviceCard> cards)
    {
        ArgumentNullException.ThrowIfNull(cards);

        var allCards = cards.ToArray();
        var savedDeviceIds = allCards
            .Where(card => card.IsSaved && !string.IsNullOrWhiteSpace(card.SelectionKey))
            .Select(card => card.SelectionKey.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        return allCards
            .Where(card =>
                card.IsPaired &&
                !card.IsSaved &&
                !string.IsNullOrWhiteSpace(card.SelectionKey) &&
                !savedDeviceIds.Contains(card.SelectionKey.Trim()))
            .OrderBy(card => card.Rank)
            .ThenBy(card => card.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Returns null when there are no strong matches and also when there are two or more.
    /// </summary>
    public static HeadphoneDeviceCard? AutoSelectCandidate(IReadOnlyList<HeadphoneDeviceCard> cards)
    {
        ArgumentNullException.ThrowIfNull(cards);

        var strong = cards.Where(card => card.IsStrongMatch).ToArray();
        return strong.Length == 1 ? strong[0] : null;
    }

    /// <summary>
    /// The "name:" prefix keeps name-only groups apart from keyed ones, and because grouping
    /// ignores case, keyless "Pods" and "pods" merge.
    /// </summary>
    private static string MergeIdentity(HeadphoneDiscoveryInput item)
    {
        // Inputs with no key are told apart by their name.
        return string.IsNullOrWhiteSpace(item.Key) ? "name:" + item.DisplayName.Trim() : DeviceIdentityOwnership.PhysicalKey(item.Key);
    }

    /// <summary>
    /// OrderBy is stable, so among equally ranked records the earliest in input order is the base
    /// and supplies DisplayName and every field not set here. Key, Model and BatteryText come from
    /// the first non-blank value in input order, which need not be the base record, and become an
    /// empty string when the group has none.
    /// </summary>
    private static HeadphoneDiscoveryInput MergeGroup(IGrouping<string, HeadphoneDiscoveryInput> group)
    {
        var items = group.ToArray();
        return items.OrderBy(RankFor).First() with
        {
            Key = items.Select(item => item.Key).FirstOrDefault(key => !string.IsNullOrWhiteSpace(key)) ?? "",
            IsActiveWindowsOutput = items.Any(item => item.IsActiveWindowsOutput),
            IsBluetoothConnected = items.Any(item => item.IsBluetoothConnected),
            IsNearby = items.Any(item => item.IsNearby),
            IsPaired = items.Any(item => item.IsPaired),
            IsSaved = items.Any(item => item.IsSaved),
            IsAirPodsCandidate = items.Any(item => item.IsAirPodsCandidate),
            LastUsedUtc = items.Max(item => item.LastUsedUtc),
            Model = items.Select(item => item.Model).FirstOrDefault(model => !string.IsNullOrWhiteSpace(model)) ?? "",
            BatteryText = items.Select(item => item.BatteryText).FirstOrDefault(text => !string.IsNullOrWhiteSpace(text)) ?? ""
        };
    }

    /// <summary>
    /// Lower is better and the first true flag decides: a record that is saved and paired but not
    /// nearby gets 3.
    /// </summary>
    private static int RankFor(HeadphoneDiscoveryInput item)
    {
        if (item.IsActiveWindowsOutput) return 0;
        if (item.IsBluetoothConnected) return 1;
        if (item.IsNearby) return 2;
        if (item.IsSaved) return 3;
        if (item.IsPaired) return 4;
        return 5;
    }

    /// <summary>
    /// A saved or paired AirPods candidate that is not the active output, not connected and not
    /// nearby is not strong.
    /// </summary>
    private static bool IsStrongMatch(HeadphoneDiscoveryInput item)
    {
        return item.IsAirPodsCandidate && (item.IsActiveWindowsOutput || item.IsBluetoothConnected || item.IsNearby);
    }

    /// <summary>
    /// A record with only IsSaved set, or with no flags at all, reads "Not found".
    /// </summary>
    private static string StatusFor(HeadphoneDiscoveryInput item)
    {
        if (item.IsActiveWindowsOutput || item.IsBluetoothConnected) return "Connected";
        if (item.IsNearby) return "Nearby";
        if (item.IsPaired) return "Paired";
        return "Not found";
    }

    /// <summary>
    /// Paired is checked before nearby here, unlike in RankFor and StatusFor, so a paired record
    /// seen nearby is labeled "Windows" but has the status "Nearby".
    /// </summary>
    private static string SourceLabelFor(HeadphoneDiscoveryInput item)
    {
        if (item.IsActiveWindowsOutput || item.IsBluetoothConnected || item.IsPaired) return "Windows";
        if (item.IsNearby) return "Nearby";
        return "Saved";
    }

    /// <summary>
    /// Any name containing "&amp;" counts as raw too, so such names are also shown as "Headphones".
    /// </summary>
    private static string SafeDisplayName(string name)
    {
        var value = name.Trim();
        return value.Length == 0 || LooksLikeRawIdentifier(value)
            ? "Headphones"
            : value;
    }

    private static string SafeModel(HeadphoneDiscoveryInput item)
    {
        var model = item.Model.Trim();
        if (model.Length > 0 && !LooksLikeRawIdentifier(model))
        {
            return model;
        }

        return item.IsAirPodsCandidate ? "AirPods" : "";
    }

    /// <summary>
    /// Matches a backslash, an ampersand, an opening brace, or at least three hex pairs in a row,
    /// each followed by ':' or '-', anywhere in the text: "AA:BB:CC:DD" matches on "AA:BB:CC:",
    /// while "AA:BB" does not.
    /// </summary>
    internal static bool LooksLikeRawIdentifier(string value)
    {
        return value.Contains('\\', StringComparison.Ordinal) ||
               value.Contains("&", StringComparison.Ordinal) ||
               value.Contains('{', StringComparison.Ordinal) ||
               Regex.IsMatch(value, @"([0-9A-Fa-f]{2}[:-]){3,}");
    }
}
