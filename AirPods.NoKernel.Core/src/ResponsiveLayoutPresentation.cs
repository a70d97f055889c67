/*
 * Turns window and content sizes into compact or expanded modes, then derives sidebar widths,
 * content insets and the grid placement of the overview feature cards. Each size is compared with
 * its own breakpoint, and unusable sizes are always treated as compact.
 */
namespace AirPods.NoKernel.Core;

internal readonly record struct OverviewFeatureCardsLayout(
    bool ShowAutomaticEarDetection,
    bool Stacked,
    double HorizontalGap,
    double VerticalGap,
    int AutomaticEarDetectionRow,
    int AutomaticEarDetectionColumn,
    int AutomaticEarDetectionColumnSpan,
    int LowBatteryRow,
    int LowBatteryColumn,
    int LowBatteryColumnSpan);

internal static class ResponsiveLayoutPresentation
{
    internal const double ShellBreakpoint = 1120.0;
    internal const double ContentBreakpoint = 760.0;
    internal const double ContentHeightBreakpoint = 460.0;
    internal const double ExpandedSidebarWidth = 276.0;
    internal const double CompactSidebarWidth = 88.0;
    internal const double ReferenceCardOuterFrame = 10.0;
    internal const double SettingsLandingHorizontalMargin = 10.0;
    internal const double SettingsDetailHorizontalMargin = 0.0;

    /// <summary>
    /// A width of exactly 1120 is expanded; NaN, infinite, zero or negative widths are compact.
    /// </summary>
    internal static ResponsiveLayoutMode ShellMode(double windowWidth)
    {
        return IsUsableWidth(windowWidth) && windowWidth >= ShellBreakpoint
            ? ResponsiveLayoutMode.Expanded
            : ResponsiveLayoutMode.Compact;
    }

    internal static ResponsiveLayoutMode ContentMode(double contentWidth)
    {
        return IsUsableWidth(contentWidth) && contentWidth >= ContentBreakpoint
            ? ResponsiveLayoutMode.Expanded
            : ResponsiveLayoutMode.Compact;
    }

    internal static ResponsiveLayoutMode ContentHeightMode(double contentHeight)
    {
        // Height reuses the width check, so an invalid or non-positive height is compact.
        return IsUsableWidth(contentHeight) && contentHeight >= ContentHeightBreakpoint
            ? ResponsiveLayoutMode.Expanded
            : ResponsiveLayoutMode.Compact;
    }

    internal static double SidebarWidth(ResponsiveLayoutMode mode)
    {
        return mode == ResponsiveLayoutMode.Compact ? CompactSidebarWidth : ExpandedSidebarWidth;
    }

    internal static double VisibleContentInset(double pageMargin, bool usesReferenceCard)
    {
        // A negative margin is clamped to zero before the card frame is added, so 12 with a card
        // gives 22 and -5 with a card gives 10.
        return Math.Max(0.0, pageMargin) + (usesReferenceCard ? ReferenceCardOuterFrame : 0.0);
    }

    internal static OverviewFeatureCardsLayout OverviewFeatureCards(
        ResponsiveLayoutMode mode,
        bool showAutomaticEarDetection)
    {
        // With ear detection hidden, the flag is false and the low-battery card sits in row 0
        // across all three columns, with no gaps.
        if (!showAutomaticEarDetection)
        {
            return new OverviewFeatureCardsLayout(
                ShowAutomaticEarDetection: false,
                Stacked: false,
                HorizontalGap: 0.0,
                VerticalGap: 0.0,
                AutomaticEarDetectionRow: 0,
                AutomaticEarDetectionColumn: 0,
                AutomaticEarDetectionColumnSpan: 3,
                LowBatteryRow: 0,
                LowBatteryColumn: 0,
                LowBatteryColumnSpan: 3);
        }

        // Compact mode stacks the two cards in rows 0 and 1, each spanning all three columns, with
        // a vertical gap of 8.
        if (mode == ResponsiveLayoutMode.Compact)
        {
            return new OverviewFeatureCardsLayout(
                ShowAutomaticEarDetection: true,
                Stacked: true,
                HorizontalGap: 0.0,
                VerticalGap: 8.0,
                AutomaticEarDetectionRow: 0,
                AutomaticEarDetectionColumn: 0,
                AutomaticEarDetectionColumnSpan: 3,
                LowBatteryRow: 1,
                LowBatteryColumn: 0,
                LowBatteryColumnSpan: 3);
        }

        // Expanded mode puts the cards side by side in columns 0 and 2, each with span 1,
        // separated by a horizontal gap of 18.
        return new OverviewFeatureCardsLayout(
            ShowAutomaticEarDetection: true,
            Stacked: false,
            HorizontalGap: 18.0,
            VerticalGap: 0.0,
            AutomaticEarDetectionRow: 0,
            AutomaticEarDetectionColumn: 0,
            AutomaticEarDetectionColumnSpan: 1,
            LowBatteryRow: 0,
            LowBatteryColumn: 2,
            LowBatteryColumnSpan: 1);
    }

    private static bool IsUsableWidth(double width)
    {
        return !double.IsNaN(width) && !double.IsInfinity(width) && width > 0.0;
    }
}
