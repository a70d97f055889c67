/*
 * Holds the key, group, title, subtitle and keywords for one settings landing category.
 */
namespace AirPods.NoKernel.Core;

internal sealed record SettingsLandingCategoryMetadata(
    string Key,
    string Group,
    string Title,
    string Subtitle,
    string Keywords);
