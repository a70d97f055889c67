/*
 * Resolves the logo's stroke and centre colours for the current surface. In high contrast, a
 * caller-supplied system colour is used for both; otherwise fixed dark-surface or light-surface
 * colours are returned.
 */
using System.Windows.Media;

namespace AirPods.NoKernel.Branding;

public readonly record struct EvnoTixResolvedPalette(
    Color Neutral,
    Color Center,
    bool UseChromaticAccents);

public static class EvnoTixLogoPalette
{
    public static readonly Color Ink = Color.FromRgb(0x0F, 0x10, 0x15);
    public static readonly Color Paper = Color.FromRgb(0xFA, 0xFA, 0xFA);
    public static readonly Color White = Colors.White;
    public static readonly Color Purple = Color.FromRgb(0xA7, 0x8B, 0xFA);
    public static readonly Color Cyan = Color.FromRgb(0x67, 0xE8, 0xF9);

    public static EvnoTixResolvedPalette Resolve(
        bool isDarkSurface,
        bool highContrast,
        Color highContrastWindowText,
        Color highContrastHighlightText)
    {
        if (highContrast)
        {
            // On a dark surface the highlight-text colour is used, otherwise the window-text
            // colour.
            var contrast = isDarkSurface ? highContrastHighlightText : highContrastWindowText;
            return new EvnoTixResolvedPalette(contrast, contrast, UseChromaticAccents: false);
        }

        // A dark surface gets white strokes with a paper-coloured centre; a light surface uses ink
        // for both.
        return new EvnoTixResolvedPalette(
            isDarkSurface ? White : Ink,
            isDarkSurface ? Paper : Ink,
            UseChromaticAccents: true);
    }
}
