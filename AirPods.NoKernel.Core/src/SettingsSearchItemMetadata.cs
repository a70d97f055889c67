/*
 * Immutable description of one searchable settings entry: identifiers, display text, keywords,
 * kind and order.
 */
namespace AirPods.NoKernel.Core;

internal sealed record SettingsSearchItemMetadata(
    string Id,
    string CategoryKey,
    string Section,
    string Title,
    string Subtitle,
    string Keywords,
    SettingsSearchItemKind Kind,
    int DisplayOrder);
