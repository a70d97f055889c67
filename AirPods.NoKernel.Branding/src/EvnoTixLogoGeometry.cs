using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace AirPods.NoKernel.Branding;

/// <summary>One stroked logo path and the colour it is drawn in.</summary>
public sealed record EvnoTixLogoPath(string ColorHex, Geometry Geometry);

/// <summary>
/// Placeholder for the logo's path data, which is artwork kept outside this code: every path is a
/// zero-length line at the centre of a 64-unit view box, so the renderer runs and draws only the
/// centre dot. The chromatic list has one entry per petal colour.
/// </summary>
public static class EvnoTixLogoGeometry
{
    public static Rect ClassicDarkViewBox { get; } = new(0, 0, 64, 64);
    public static Rect ClassicLightViewBox { get; } = new(0, 0, 64, 64);
    public static Rect ChromaticViewBox { get; } = new(0, 0, 64, 64);
    public static Point ClassicDarkCenter { get; } = new(32, 32);
    public static Point ClassicLightCenter { get; } = new(32, 32);
    public static Point ChromaticCenter { get; } = new(32, 32);

    public static IReadOnlyList<EvnoTixLogoPath> ClassicDarkPaths { get; } = [];
    public static IReadOnlyList<EvnoTixLogoPath> ClassicLightPaths { get; } = [];

    public static IReadOnlyList<EvnoTixLogoPath> ChromaticClockwisePaths { get; } =
        EvnoTixLogoMotion.ClockwisePetalColors.Select(color => new EvnoTixLogoPath(color, Blank())).ToArray();

    private static Geometry Blank()
    {
        var geometry = new LineGeometry(ChromaticCenter, ChromaticCenter);
        geometry.Freeze();
        return geometry;
    }
}
