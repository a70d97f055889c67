/*
 * Turns timestamped connection evidence for the selected device into one UI state and display
 * label. A caller fills a ConnectionLiveInputs with each reading and the time it was taken, then
 * passes it with the current time to ConnectionLiveStateEvaluator.Evaluate, which returns a
 * ConnectionLiveResult. Evaluate ignores any reading older than the freshness window (five seconds
 * by default) and checks sources in a fixed priority order, falling back to Checking when nothing
 * decisive is fresh. The result record derives button flags and can be downgraded after a manual
 * disconnect.
 */
namespace AirPods.NoKernel.Core;

/// <summary>Explicit UX state (SGR-AIRPODS-PRIORITY-ACTION-RECENTERING).</summary>
public enum LiveConnectionUiState
{
    NotSelected,
    Checking,
    Connected,
    ConnectedNoAudio,
    Nearby,
    Paired,
    NotConnected,
    AudioUnavailable,
    EngineUnavailable,
    Connecting,
    Reconnecting,
    Disconnecting,
    OperationFailed,
    Unknown,
}

/// <summary>Timestamped transport evidence for one live-state evaluation.</summary>
public sealed record ConnectionLiveInputs(
    bool HasSelectedDevice,
    string HomeState,
    DateTimeOffset HomeStateAsOf,
    bool StereoEndpointActive,
    DateTimeOffset StereoEndpointAsOf,
    bool DefaultOutputMatch,
    DateTimeOffset DefaultOutputAsOf,
    bool WindowsBluetoothConnected,
    DateTimeOffset WindowsBluetoothAsOf)
{
    /// <summary>No evidence yet: no device selected and every reading as old as it can be.</summary>
    public ConnectionLiveInputs()
        : this(false, "", DateTimeOffset.MinValue, false, DateTimeOffset.MinValue, false, DateTimeOffset.MinValue, false, DateTimeOffset.MinValue)
    {
    }
}

/// <summary>Result of one authoritative evaluation pass.</summary>
public sealed record ConnectionLiveResult(
    LiveConnectionUiState State,
    string Label,
    string SourceUsed,
    long StateAgeMs,
    bool LiveConnected,
    string Reason,
    bool IsCurrentOutput = false)
{
    /// <summary>
    /// Only the Connected state offers a disconnect; ConnectedNoAudio does not.
    /// </summary>
    public bool ShowDisconnect => State is LiveConnectionUiState.Connected;

    /// <summary>
    /// For results built by Evaluate, this is true exactly when Connected came from the stereo
    /// endpoint alone, because IsCurrentOutput is set from the fresh default-output match.
    /// </summary>
    public bool HasVerifiedNonDefaultAudio =>
        State is LiveConnectionUiState.Connected && LiveConnected && !IsCurrentOutput;

    /// <summary>
    /// Only ConnectedNoAudio is rewritten; any other state, or a false argument, returns this same
    /// instance. SourceUsed, StateAgeMs, LiveConnected and IsCurrentOutput are carried over, so
    /// LiveConnected can stay true on the rewritten result.
    /// </summary>
    public ConnectionLiveResult AfterManualDisconnect(bool manuallyDisconnected) =>
        manuallyDisconnected && State is LiveConnectionUiState.ConnectedNoAudio
            ? this with
            {
                State = LiveConnectionUiState.NotConnected,
                Label = "Disconnected",
                Reason = "manually_disconnected",
            }
            : this;
}

/// <summary>
/// Authoritative desired-live-state: fresh inputs → one display label (fail
/// closed on stale). Single product decision point.
/// </summary>
public static class ConnectionLiveStateEvaluator
{
    public static readonly TimeSpan DefaultTtl = TimeSpan.FromSeconds(5);

    public static ConnectionLiveResult Evaluate(
        ConnectionLiveInputs inputs,
        DateTimeOffset nowUtc,
        TimeSpan? ttl = null)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        var window = ttl ?? DefaultTtl;

        // Selection is checked before any freshness test, so with no device selected even fresh
        // evidence is ignored and the reported age is 0.
        if (!inputs.HasSelectedDevice)
        {
            return new ConnectionLiveResult(
                LiveConnectionUiState.NotSelected,
                "Not selected",
                "none",
                0,
                false,
                "no_selected_device");
        }

        // Fresh means a non-default timestamp, not in the future, and at most the window old; with
        // a 5 s window and now at 12 s, a reading from 7 s is fresh, one from 6.9 s is stale, and
        // one from 13 s is rejected.
        static bool IsFresh(DateTimeOffset asOf, DateTimeOffset now, TimeSpan freshnessWindow) =>
            asOf != default && now - asOf <= freshnessWindow && now >= asOf;

        // A default timestamp reports long.MaxValue so a never-read source looks infinitely old; a
        // future timestamp clamps to 0.
        static long AgeMs(DateTimeOffset asOf, DateTimeOffset now) =>
            asOf == default ? long.MaxValue : (long)Math.Max(0, (now - asOf).TotalMilliseconds);

        var freshHome = IsFresh(inputs.HomeStateAsOf, nowUtc, window);
        // A null HomeState becomes empty so the Equals and Contains calls below do not throw.
        var state = inputs.HomeState ?? "";
        var homeAge = AgeMs(inputs.HomeStateAsOf, nowUtc);

        // CORE-DEFAULT-OUTPUT-OWNERSHIP: match is only trusted with fresh own-output-path evidence.
        var freshStereoAsOf = IsFresh(inputs.StereoEndpointAsOf, nowUtc, window);
        // Each flag counts only when its own timestamp is fresh; a stale true is treated as false.
        var freshOutputAsOf = IsFresh(inputs.DefaultOutputAsOf, nowUtc, window);
        var defaultAudio = freshOutputAsOf && inputs.DefaultOutputMatch;
        var stereoActive = freshStereoAsOf && inputs.StereoEndpointActive;

        // Authoritative current output may be fresh even when HomeState is a
        // transient scan/pair symptom ("AirPods Pro 3 nearby").
        var isCurrentOutput = defaultAudio;

        // A fresh radio problem reads as unavailable audio, never as a disconnect.
        if (freshHome && state.Equals(ConnectionDoctorClassifier.BluetoothUnavailable, StringComparison.OrdinalIgnoreCase))
        {
            // Checked first, so this fresh home state overrides even fresh audio evidence.
            return new ConnectionLiveResult(
                LiveConnectionUiState.AudioUnavailable,
                "Audio unavailable",
                "bluetooth_radio",
                homeAge,
                false,
                "bluetooth_unavailable");
        }

        if (defaultAudio || stereoActive)
        {
            // When both are fresh, the default output supplies the age and source; Reason repeats
            // the source.
            return BuildConnected(
                defaultAudio ? AgeMs(inputs.DefaultOutputAsOf, nowUtc) : AgeMs(inputs.StereoEndpointAsOf, nowUtc),
                defaultAudio ? "default_output_active" : "stereo_endpoint_active",
                isCurrentOutput);
        }

        // Reached only without fresh audio evidence, so isCurrentOutput is always false from here
        // on.
        if (freshHome && state.Equals(ConnectionDoctorClassifier.ConnectedToThisPc, StringComparison.OrdinalIgnoreCase))
        {
            return new ConnectionLiveResult(
                LiveConnectionUiState.ConnectedNoAudio,
                "Connected · no audio",
                "home_state_connected_no_audio",
                homeAge,
                true,
                "home_state_connected_without_audio",
                isCurrentOutput);
        }

        // Uses its own timestamp, so it applies whether or not the home state is fresh.
        if (IsFresh(inputs.WindowsBluetoothAsOf, nowUtc, window) && inputs.WindowsBluetoothConnected)
        {
            return new ConnectionLiveResult(
                LiveConnectionUiState.ConnectedNoAudio,
                "Connected · no audio",
                "bluetooth_connected",
                AgeMs(inputs.WindowsBluetoothAsOf, nowUtc),
                true,
                "bluetooth_connected_no_audio",
                isCurrentOutput);
        }

        if (freshHome)
        {
            // Matches are case-insensitive substrings, and "nearby" is tested first, so text
            // containing both it and "stale" reads as Nearby.
            if (state.Contains("nearby", StringComparison.OrdinalIgnoreCase))
            {
                return new ConnectionLiveResult(
                    LiveConnectionUiState.Nearby, "Nearby", "home_state", homeAge, false,
                    "nearby_not_connected");
            }

            if (state.Contains("another device", StringComparison.OrdinalIgnoreCase) ||
                state.Contains("stale", StringComparison.OrdinalIgnoreCase))
            {
                return new ConnectionLiveResult(
                    LiveConnectionUiState.Paired, "Paired", "home_state", homeAge, false,
                    "paired_or_elsewhere");
            }

            // Any other fresh home-state text, including an empty one, maps to Not connected.
            return new ConnectionLiveResult(
                LiveConnectionUiState.NotConnected, "Not connected", "home_state", homeAge, false,
                "no_live_connection");
        }

        // Nothing decisive is fresh, so the label fails closed; the age comes from the home-state
        // timestamp even if another source has a stale reading.
        return new ConnectionLiveResult(
            LiveConnectionUiState.Checking,
            "Checking…",
            "stale",
            homeAge,
            false,
            "state_stale_ttl_expired");
    }

    /// <summary>
    /// Every Connected result reports LiveConnected as true and uses the source string as its
    /// Reason.
    /// </summary>
    private static ConnectionLiveResult BuildConnected(
        long ageMs, string source, bool isCurrentOutput = false) =>
        new(
            LiveConnectionUiState.Connected,
            "Connected",
            source,
            ageMs,
            true,
            source,
            isCurrentOutput);
}
