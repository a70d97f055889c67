/*
 * A search hit: the matched item, its score, and title character ranges given as start and length.
 */
using System.Collections.Generic;

namespace AirPods.NoKernel.Core;

internal readonly record struct SettingsSearchTextRange(int Start, int Length);

internal sealed record SettingsSearchMatch(
    SettingsSearchItemMetadata Item,
    int Score,
    IReadOnlyList<SettingsSearchTextRange> TitleMatches);
