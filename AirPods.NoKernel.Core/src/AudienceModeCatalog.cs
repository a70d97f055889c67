/*
 * Lists the opt-in audience modes and maps each to a display title, a summary, extra EQ bands and
 * default processing switches. Normalize turns any mode outside the selectable list into Listener,
 * and the title and summary switches fall back to Listener's text. SuggestForApp matches a
 * lowercased process name against a fixed substring table and returns a suggested mode or null. It
 * applies nothing itself.
 */
namespace AirPods.NoKernel.Core;

/// <summary>
/// Opt-in loudspeaker-style voicing layer. These are audible and are never selected automatically.
/// </summary>
public static class AudienceModeCatalog
{
    /// <summary>
    /// Normalize uses this list to decide which modes are allowed.
    /// </summary>
    public static IReadOnlyList<AudienceMode> Selectable { get; } =
    [
        AudienceMode.Listener,
        AudienceMode.Competitive,
        AudienceMode.Cinema,
        AudienceMode.Studio
    ];

    public static string Title(AudienceMode mode) => mode switch
    {
        AudienceMode.Competitive => "Competitive",
        AudienceMode.Cinema => "Cinema",
        AudienceMode.Studio => "Studio",
        _ => "Listener"
    };

    public static string Summary(AudienceMode mode) => mode switch
    {
        AudienceMode.Competitive => "A focused presentation for gaming, with optional narrower stereo. Look-ahead limiting is off.",
        AudienceMode.Cinema => "Dialogue-focused tuning for movies and shows, with optional Night Balance for quieter listening.",
        AudienceMode.Studio => "Model correction without added mode EQ, with optional true-peak protection.",
        _ => "Model-specific tuning with optional crossfeed for music and everyday listening."
    };

    public static AudienceMode Normalize(AudienceMode mode) => Selectable.Contains(mode) ? mode : AudienceMode.Listener;

    /// <summary>
    /// Only Competitive and Cinema add bands; every other mode gets an empty array, so Studio adds
    /// no mode EQ, as its summary says. Each call builds a new array.
    /// </summary>
    public static ParametricEqBand[] OverlayBands(AudienceMode mode) => mode switch
    {
        // Low mud cut + 2.5–4.5 kHz directness + gentle air.
        AudienceMode.Competitive => new[]
        {
            new ParametricEqBand("comp-ls", EqFilterType.LowShelf, 80, -4.0, 0.7, true),
            new ParametricEqBand("comp-mud", EqFilterType.Peaking, 250, -2.0, 1.0, true),
            new ParametricEqBand("comp-step-a", EqFilterType.Peaking, 2500, 4.0, 2.4, true),
            new ParametricEqBand("comp-step-b", EqFilterType.Peaking, 4500, 5.0, 2.1, true),
            new ParametricEqBand("comp-air", EqFilterType.Peaking, 8000, 1.5, 1.2, true)
        },
        // Dialogue focus + body support, moderate rolloff.
        AudienceMode.Cinema => new[]
        {
            new ParametricEqBand("cin-hp", EqFilterType.HighPass, 70, 0.0, 0.7, true),
            new ParametricEqBand("cin-mud", EqFilterType.Peaking, 280, -2.5, 1.1, true),
            new ParametricEqBand("cin-voice", EqFilterType.Peaking, 1600, 3.0, 1.2, true),
            new ParametricEqBand("cin-presence", EqFilterType.Peaking, 3500, 3.5, 1.3, true),
            new ParametricEqBand("cin-lfe", EqFilterType.LowShelf, 55, 2.0, 0.7, true)
        },
        _ => Array.Empty<ParametricEqBand>()
    };

    /// <summary>
    /// Competitive is the only mode that turns look-ahead off. Crossfeed defaults on only for
    /// Listener, true-peak only for Studio, and night balance never defaults on.
    /// </summary>
    public static bool AllowsLookAhead(AudienceMode mode) => mode != AudienceMode.Competitive;
    public static bool DefaultCrossfeed(AudienceMode mode) => mode == AudienceMode.Listener;
    public static bool DefaultTruePeak(AudienceMode mode) => mode == AudienceMode.Studio;
    public static bool DefaultNight(AudienceMode mode) => false;
    /// <summary>
    /// Shared starting values that do not vary by mode.
    /// </summary>
    public const double DefaultCrossfeedPercent = 8.0;
    public const double DefaultSideAttenuationDb = 3.0;

    /// <summary>Suggest a mode from a process name. Never auto-applied without consent.</summary>
    public static AudienceMode? SuggestForApp(string? appKey)
    {
        // Null, empty or whitespace input gives no suggestion. The key is lowercased and each
        // pattern is tested as an ordinal substring in table order, so the first match wins:
        // "c:\games\cs2.exe" hits the Competitive entry. A key that matches nothing returns null.
        if (string.IsNullOrWhiteSpace(appKey)) return null;
        var key = appKey.ToLowerInvariant();
        foreach (var (pattern, mode) in Suggestions)
            if (key.Contains(pattern, StringComparison.Ordinal)) return mode;
        return null;
    }

    /// <summary>
    /// Patterns are lowercase to match the lowercased key. Those with a space or an extension must
    /// appear exactly that way, and order matters only when a key contains more than one pattern.
    /// </summary>
    private static readonly (string Pattern, AudienceMode Mode)[] Suggestions =
    {
        ("cs2.exe", AudienceMode.Competitive),
        ("csgo.exe", AudienceMode.Competitive),
        ("valorant", AudienceMode.Competitive),
        ("r5apex", AudienceMode.Competitive),
        ("overwatch", AudienceMode.Competitive),
        ("huntgame", AudienceMode.Competitive),
        ("netflix", AudienceMode.Cinema),
        ("plex", AudienceMode.Cinema),
        ("disney", AudienceMode.Cinema),
        ("prime video", AudienceMode.Cinema),
        ("vlc", AudienceMode.Cinema),
        ("mpv", AudienceMode.Cinema),
        ("mpc-hc", AudienceMode.Cinema),
        ("spotify", AudienceMode.Listener),
        ("applemusic", AudienceMode.Listener),
        ("foobar", AudienceMode.Listener),
        ("ableton", AudienceMode.Studio),
        ("reaper", AudienceMode.Studio),
        ("cubase", AudienceMode.Studio),
        ("fl64", AudienceMode.Studio),
        ("studio one", AudienceMode.Studio)
    };
}
