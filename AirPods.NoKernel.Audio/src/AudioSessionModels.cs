/*
 * Turns raw sessions from an audio session probe into display records, and changes a session's
 * volume or mute state by a hashed session id. List maps every enumerated session, hiding process
 * ids and names in privacy mode. SetVolumeAsync and SetMuteAsync enumerate the probe again to
 * resolve the id, call the probe, then hand the outcome to LogAsync. LogAsync writes a JSON line
 * when logging is enabled and returns the same result. No ids are stored, so an action only
 * succeeds while its session is still enumerated.
 */
using AirPods.NoKernel.Core;
using System.Security.Cryptography;
using System.Text;

namespace AirPods.NoKernel.Audio;

public sealed record AudioSessionInfo(string Id, string DisplayName, int ProcessId, string State, int VolumePercent, bool Muted, bool IsSystemSounds);
public sealed record AudioSessionActionResult(bool Ok, string Id, string Action, int? VolumePercent, bool? Muted, string Error);
public sealed record RawAudioSession(string InstanceIdentifier, int ProcessId, string DisplayName, string ProcessName, int State, bool IsSystemSounds, float Volume, bool Muted);

public sealed class AudioSessionService
{
    private readonly IAudioSessionProbe _probe;
    private readonly bool _enableLogging;
    private readonly JsonlLog _log = new(NoKernelLogPaths.AudioEvents);

    public AudioSessionService(IAudioSessionProbe? probe = null, bool enableLogging = true)
    {
        // When no probe is passed, a CoreAudioSessionProbe is created here.
        _probe = probe ?? new CoreAudioSessionProbe();
        _enableLogging = enableLogging;
    }

    public IReadOnlyList<AudioSessionInfo> List(bool privacyMode)
        => _probe.Enumerate()
            .Select(session => new AudioSessionInfo(
                StableId(session.InstanceIdentifier),
                DisplayName(session, privacyMode),
                privacyMode ? 0 : session.ProcessId,
                StateName(session.State),
                (int)Math.Round(Math.Clamp(session.Volume, 0f, 1f) * 100f),
                session.Muted,
                session.IsSystemSounds))
            .ToList();

    public async Task<AudioSessionActionResult> SetVolumeAsync(string id, int volumePercent, CancellationToken cancellationToken = default)
    {
        // Out-of-range requests are clamped rather than rejected: 150 becomes 100 and -5 becomes
        // 0. The probe then receives the fraction, so 40 is sent as 0.4.
        var clamped = Math.Clamp(volumePercent, 0, 100);
        var session = Find(id);
        if (session is null)
        {
            return await LogAsync(new AudioSessionActionResult(false, id, "set_volume", null, null, "session_not_found"), cancellationToken).ConfigureAwait(false);
        }

        var ok = _probe.TrySetVolume(session.InstanceIdentifier, clamped / 100f);
        // An empty Error marks success; on failure VolumePercent stays null.
        return await LogAsync(new AudioSessionActionResult(ok, id, "set_volume", ok ? clamped : null, null, ok ? "" : "set_volume_failed"), cancellationToken).ConfigureAwait(false);
    }

    public async Task<AudioSessionActionResult> SetMuteAsync(string id, bool mute, CancellationToken cancellationToken = default)
    {
        var action = mute ? "mute" : "unmute";
        var session = Find(id);
        if (session is null)
        {
            return await LogAsync(new AudioSessionActionResult(false, id, action, null, null, "session_not_found"), cancellationToken).ConfigureAwait(false);
        }

        var ok = _probe.TrySetMute(session.InstanceIdentifier, mute);
        return await LogAsync(new AudioSessionActionResult(ok, id, action, null, ok ? mute : null, ok ? "" : "set_mute_failed"), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Each lookup enumerates the probe afresh and compares hashed ids case-insensitively. If two
    /// identifiers share the same hash prefix, the first match wins.
    /// </summary>
    private RawAudioSession? Find(string id)
        => _probe.Enumerate().FirstOrDefault(session => StableId(session.InstanceIdentifier).Equals(id, StringComparison.OrdinalIgnoreCase));

    private async Task<AudioSessionActionResult> LogAsync(AudioSessionActionResult result, CancellationToken cancellationToken)
    {
        if (!_enableLogging)
        {
            return result;
        }

        await _log.WriteAsync(new
        {
            timestamp = DateTimeOffset.UtcNow,
            kind = "audio_session_action",
            result.Ok,
            result.Action,
            result.Id,
            result.VolumePercent,
            result.Muted,
            result.Error
        }, cancellationToken).ConfigureAwait(false);

        return result;
    }

    /// <summary>
    /// Gives the same id for the same identifier on every call: "session-" plus the first five
    /// SHA-256 bytes as ten lowercase hex characters. Blank identifiers all share
    /// "session-unknown".
    /// </summary>
    private static string StableId(string instanceIdentifier)
    {
        if (string.IsNullOrWhiteSpace(instanceIdentifier))
        {
            return "session-unknown";
        }

        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(instanceIdentifier));
        return "session-" + Convert.ToHexString(hash.AsSpan(0, 5)).ToLowerInvariant();
    }

    private static string DisplayName(RawAudioSession session, bool privacyMode)
    {
        // Privacy mode replaces every real name with one of two generic labels.
        if (privacyMode)
        {
            return session.IsSystemSounds ? "System Sounds" : "Application";
        }

        if (session.IsSystemSounds)
        {
            return "System Sounds";
        }

        // Names beginning with '@' are not shown; the process name is used instead.
        if (!string.IsNullOrWhiteSpace(session.DisplayName) && !session.DisplayName.StartsWith('@'))
        {
            return session.DisplayName;
        }

        return string.IsNullOrWhiteSpace(session.ProcessName) ? "Unknown" : session.ProcessName;
    }

    /// <summary>
    /// State codes other than 0, 1 and 2 map to "unknown".
    /// </summary>
    private static string StateName(int state)
        => state switch
        {
            0 => "inactive",
            1 => "active",
            2 => "expired",
            _ => "unknown"
        };
}
