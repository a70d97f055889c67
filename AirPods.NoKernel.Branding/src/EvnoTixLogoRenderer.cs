/*
 * Draws a brand mark into a WPF DrawingContext, either as a stroked logo or as an app icon with a
 * gradient rounded square behind a white mark. Draw picks the classic or chromatic routine. Each
 * routine maps the logo's own view box into the target rectangle with FitTransform, pushes that
 * transform, strokes the paths from EvnoTixLogoGeometry, fills a centre dot, and pops every push
 * before returning. Colours come from EvnoTixLogoPalette, which uses system text colours in
 * high-contrast mode. For a given elapsed time, the chromatic variant can take per-petal and
 * centre motion from EvnoTixLogoMotion.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace AirPods.NoKernel.Branding;

/// <summary>
/// Chooses which geometry set and drawing routine Draw uses; any value other than ChromaticBloom
/// falls through to the classic drawing.
/// </summary>
public enum EvnoTixLogoVariant
{
    Classic = 0,
    ChromaticBloom = 1,
}

internal static class EvnoTixLogoRenderer
{
    /// <summary>
    /// Stroke widths here are in view-box units, so they scale with the transform that FitTransform
    /// pushes.
    /// </summary>
    private const double ClassicStroke = 2.8;
    private const double ChromaticStroke = 4.2;
    /// <summary>
    /// Minimum on-screen stroke width: dividing it by the fit scale turns it back into view-box
    /// units, so thin strokes stay visible at small sizes.
    /// </summary>
    private const double MinimumOpticalStroke = 1.1;

    internal static void Draw(
        DrawingContext context,
        Rect bounds,
        EvnoTixLogoVariant variant,
        bool isDarkSurface,
        bool highContrast,
        bool animate,
        double elapsedMilliseconds)
    {
        // Empty or negative bounds draw nothing; this also keeps FitTransform from yielding a zero
        // scale that the stroke formulas would divide by.
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            return;
        }

        if (variant == EvnoTixLogoVariant.ChromaticBloom)
        {
            DrawChromatic(context, bounds, isDarkSurface, highContrast, animate, elapsedMilliseconds);
        }
        else
        {
            DrawClassic(context, bounds, isDarkSurface, highContrast);
        }
    }

    /// <summary>
    /// Builds the icon in three layers: a gradient rounded square, then a light wash and edge
    /// unless simplified, then a white classic mark centred on top.
    /// </summary>
    internal static void DrawAppIcon(
        DrawingContext context,
        Rect bounds,
        bool simplified)
    {
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            return;
        }

        var side = Math.Min(bounds.Width, bounds.Height);
        // The simplified icon is inset by one unit on each side, so a 16×16 target gives a 14×14
        // square.
        var inset = simplified ? 1.0 : 0.0;
        var squircleSide = Math.Max(0, side - (inset * 2));
        if (squircleSide <= 0)
        {
            return;
        }

        var squircle = new Rect(
            bounds.X + ((bounds.Width - squircleSide) / 2),
            bounds.Y + ((bounds.Height - squircleSide) / 2),
            squircleSide,
            squircleSide);
        // The corner radius keeps a fixed 38:238 ratio to the side; a 238-unit square gets radius
        // 38.
        var radius = squircleSide * (38.0 / 238.0);
        var gradient = new LinearGradientBrush(
            EvnoTixLogoPalette.Purple,
            EvnoTixLogoPalette.Cyan,
            new Point(0, 0),
            new Point(1, 1));
        // The constructor creates stops at offsets 0 and 1, so index 1 places this third stop
        // between them at 0.58.
        gradient.GradientStops.Insert(
            1,
            new GradientStop(ColorFromHex("#80B2FF"), 0.58));
        gradient.Freeze();
        context.DrawRoundedRectangle(gradient, null, squircle, radius, radius);

        if (!simplified)
        {
            var wash = new RadialGradientBrush(
                Color.FromArgb(0x44, 0xFF, 0xFF, 0xFF),
                Color.FromArgb(0x00, 0xFF, 0xFF, 0xFF))
            {
                Center = new Point(0.5, 0.43),
                GradientOrigin = new Point(0.5, 0.43),
                RadiusX = 0.34,
                RadiusY = 0.34,
            };
            wash.Freeze();
            context.DrawEllipse(
                wash,
                null,
                new Point(squircle.X + (squircle.Width * 0.5), squircle.Y + (squircle.Height * 0.43)),
                squircle.Width * 0.32,
                squircle.Height * 0.32);

            var edge = new Pen(
                new SolidColorBrush(Color.FromArgb(0x75, 0xFF, 0xFF, 0xFF)),
                Math.Max(1.0, squircleSide / 238.0));
            edge.Freeze();
            context.DrawRoundedRectangle(null, edge, squircle, radius, radius);
        }

        // In the simplified icon, the mark fills 70% of the square and has a thicker minimum
        // stroke (1.35), which keeps it legible when small.
        var mark = squircleSide * (simplified ? 0.70 : 0.66);
        var markBounds = new Rect(
            squircle.X + ((squircle.Width - mark) / 2),
            squircle.Y + ((squircle.Height - mark) / 2),
            mark,
            mark);
        DrawMonochromeClassic(
            context,
            markBounds,
            Brushes.White,
            simplified ? 1.35 : MinimumOpticalStroke);
    }

    private static void DrawClassic(
        DrawingContext context,
        Rect bounds,
        bool isDarkSurface,
        bool highContrast)
    {
        // The dark and light geometry sets each bring their own paths, view box, centre and centre
        // radius, so all four must be picked from the same flag.
        var paths = isDarkSurface ? EvnoTixLogoGeometry.ClassicDarkPaths : EvnoTixLogoGeometry.ClassicLightPaths;
        var viewBox = isDarkSurface ? EvnoTixLogoGeometry.ClassicDarkViewBox : EvnoTixLogoGeometry.ClassicLightViewBox;
        var center = isDarkSurface ? EvnoTixLogoGeometry.ClassicDarkCenter : EvnoTixLogoGeometry.ClassicLightCenter;
        var centerRadius = isDarkSurface ? 6.74699 : 6.40000;
        var transform = FitTransform(bounds, viewBox, out var scale);
        context.PushTransform(transform);
        // Example: at a fit scale of 0.25, 1.1 / 0.25 = 4.4 is wider than 2.8, so the stroke
        // renders 1.1 units wide on screen; at scale 1 the 2.8 base wins.
        var stroke = Math.Max(ClassicStroke, MinimumOpticalStroke / scale);
        var palette = EvnoTixLogoPalette.Resolve(
            isDarkSurface,
            highContrast,
            SystemColors.WindowTextColor,
            SystemColors.HighlightTextColor);

        foreach (var path in paths)
        {
            // In high contrast, every path is stroked with the single system colour instead of its
            // own colour.
            var pen = highContrast
                ? CreatePen(palette.Neutral, stroke)
                : CreatePen(path.ColorHex, stroke);
            context.DrawGeometry(null, pen, path.Geometry);
        }

        context.DrawEllipse(CreateBrush(palette.Center), null, center, centerRadius, centerRadius);
        // Matches the PushTransform above; without it, later drawing on the context would inherit
        // the fit transform.
        context.Pop();
    }

    /// <summary>
    /// Draws only the light geometry, in one brush, for the app icon; radius 6.4 matches the light
    /// centre radius used by DrawClassic.
    /// </summary>
    private static void DrawMonochromeClassic(
        DrawingContext context,
        Rect bounds,
        Brush brush,
        double minimumStroke)
    {
        var transform = FitTransform(bounds, EvnoTixLogoGeometry.ClassicLightViewBox, out var scale);
        context.PushTransform(transform);
        var stroke = Math.Max(ClassicStroke, minimumStroke / scale);
        var pen = new Pen(brush, stroke)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round,
        };
        // The caller's brush may not be freezable, so the pen is frozen only when WPF allows it.
        if (pen.CanFreeze)
        {
            pen.Freeze();
        }

        foreach (var path in EvnoTixLogoGeometry.ClassicLightPaths)
        {
            context.DrawGeometry(null, pen, path.Geometry);
        }

        context.DrawEllipse(
            brush,
            null,
            EvnoTixLogoGeometry.ClassicLightCenter,
            6.40000,
            6.40000);
        context.Pop();
    }

    private static void DrawChromatic(
        DrawingContext context,
        Rect bounds,
        bool isDarkSurface,
        bool highContrast,
        bool animate,
        double elapsedMilliseconds)
    {
        var transform = FitTransform(bounds, EvnoTixLogoGeometry.ChromaticViewBox, out var scale);
        context.PushTransform(transform);
        var stroke = Math.Max(ChromaticStroke, MinimumOpticalStroke / scale);
        var palette = EvnoTixLogoPalette.Resolve(
            isDarkSurface,
            highContrast,
            SystemColors.WindowTextColor,
            SystemColors.HighlightTextColor);

        // EvaluatePetal throws for index 12 or more, so when animating, this path list must not
        // exceed PetalCount entries.
        for (var index = 0; index < EvnoTixLogoGeometry.ChromaticClockwisePaths.Count; index++)
        {
            var path = EvnoTixLogoGeometry.ChromaticClockwisePaths[index];
            var motion = animate
                ? EvnoTixLogoMotion.EvaluatePetal(index, elapsedMilliseconds)
                : new EvnoTixPetalMotion(1, 1, 1);
            // Petals that are still effectively invisible are skipped entirely.
            if (motion.Opacity <= 0.001)
            {
                continue;
            }

            var pathBounds = path.Geometry.Bounds;
            var origin = new Point(
                pathBounds.X + (pathBounds.Width / 2),
                pathBounds.Y + (pathBounds.Height / 2));
            // Moves the petal toward the logo centre by (1 − RadialProgress): at progress 0 its
            // bounds centre sits on ChromaticCenter, and at 1 it is at its own place.
            var translation = new Vector(
                (EvnoTixLogoGeometry.ChromaticCenter.X - origin.X) * (1 - motion.RadialProgress),
                (EvnoTixLogoGeometry.ChromaticCenter.Y - origin.Y) * (1 - motion.RadialProgress));
            var transformGroup = new TransformGroup();
            // Scaling is around the petal's own bounds centre, applied before the radial
            // translation.
            transformGroup.Children.Add(new ScaleTransform(motion.Scale, motion.Scale, origin.X, origin.Y));
            transformGroup.Children.Add(new TranslateTransform(translation.X, translation.Y));

            context.PushOpacity(motion.Opacity);
            context.PushTransform(transformGroup);
            context.DrawGeometry(
                null,
                highContrast ? CreatePen(palette.Neutral, stroke) : CreatePen(path.ColorHex, stroke),
                path.Geometry);
            // These two pops undo the transform and opacity pushed for this petal, so each petal
            // starts from only the fit transform.
            context.Pop();
            context.Pop();
        }

        var center = animate
            ? EvnoTixLogoMotion.EvaluateCenter(elapsedMilliseconds)
            : new EvnoTixCenterMotion(1, 1);
        context.PushOpacity(center.Opacity);
        context.PushTransform(new ScaleTransform(
            center.Scale,
            center.Scale,
            EvnoTixLogoGeometry.ChromaticCenter.X,
            EvnoTixLogoGeometry.ChromaticCenter.Y));
        context.DrawEllipse(
            CreateBrush(palette.Center),
            null,
            EvnoTixLogoGeometry.ChromaticCenter,
            18.0,
            18.0);
        context.Pop();
        context.Pop();
        // The three pops undo, in order, the centre scale, the centre opacity and the fit
        // transform pushed at the start.
        context.Pop();
    }

    /// <summary>
    /// Scales uniformly to fit, centres the scaled view box in the bounds and cancels the view
    /// box's own origin. Example: bounds 100×50 at (0,0) with view box 200×200 at (0,0) gives scale
    /// min(0.5, 0.25) = 0.25, offsetX = (100 − 50) / 2 = 25 and offsetY = 0.
    /// </summary>
    private static MatrixTransform FitTransform(Rect bounds, Rect viewBox, out double scale)
    {
        scale = Math.Min(bounds.Width / viewBox.Width, bounds.Height / viewBox.Height);
        var offsetX = bounds.X + ((bounds.Width - (viewBox.Width * scale)) / 2) - (viewBox.X * scale);
        var offsetY = bounds.Y + ((bounds.Height - (viewBox.Height * scale)) / 2) - (viewBox.Y * scale);
        var transform = new MatrixTransform(scale, 0, 0, scale, offsetX, offsetY);
        transform.Freeze();
        return transform;
    }

    /// <summary>
    /// Each call returns a new frozen pen with round caps and joins, so pens built from hex strings
    /// and from colours look alike.
    /// </summary>
    private static Pen CreatePen(string colorHex, double thickness)
    {
        var pen = new Pen(CreateBrush(colorHex), thickness)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round,
        };
        pen.Freeze();
        return pen;
    }

    private static Pen CreatePen(Color color, double thickness)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        var pen = new Pen(brush, thickness)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round,
        };
        pen.Freeze();
        return pen;
    }

    private static SolidColorBrush CreateBrush(string colorHex)
    {
        var brush = new SolidColorBrush(ColorFromHex(colorHex));
        brush.Freeze();
        return brush;
    }

    private static SolidColorBrush CreateBrush(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// ConvertFromString returns object, so the result is cast to Color.
    /// </summary>
    private static Color ColorFromHex(string colorHex) =>
        (Color)ColorConverter.ConvertFromString(colorHex);
}
