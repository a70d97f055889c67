/*
 * Builds one snapshot per application from its audio sessions. Expired sessions are dropped and
 * the rest are grouped by AppKey, ignoring case. Each group is reduced to one AudioAppSnapshot,
 * and the results are sorted active first, then most recent, then by display name.
 */
namespace AirPods.NoKernel.Audio;

public static class AudioAppSnapshotAggregator
{
    public static IReadOnlyList<AudioAppSnapshot> Group(IEnumerable<MonitoredAudioSession> sessions) =>
        sessions
            .Where(session => session.State != AudioSessionActivityState.Expired)
            .GroupBy(session => session.AppKey, StringComparer.OrdinalIgnoreCase)
            .Select(group =>
            {
                // Active sessions sort first, newest first, so the name, icon and EndpointId below
                // favour the active, most recent session.
                MonitoredAudioSession[] orderedSessions = group
                    .OrderByDescending(session => session.State == AudioSessionActivityState.Active)
                    .ThenByDescending(session => session.LastActiveAtUtc)
                    .ToArray();

                // Volume is clamped to 0–1 before scaling, so 0.456 becomes 46 and 1.2 becomes
                // 100.
                var percentages = orderedSessions
                    .Select(session => (int)Math.Round(Math.Clamp(session.Volume, 0f, 1f) * 100))
                    .ToArray();
                var mutes = orderedSessions.Select(session => session.Muted).ToArray();
                // Math.Round rounds halves to even, so percentages 40 and 45 average 42.5 and give
                // 42.
                int percentage = percentages.Length == 0 ? 0 : (int)Math.Round(percentages.Average());
                bool muted = mutes.All(value => value);

                // The two flags after muted are true when sessions differ in percentage or in mute
                // state.
                return new AudioAppSnapshot(
                    group.Key,
                    orderedSessions.Select(session => session.DisplayName).FirstOrDefault(name => !string.IsNullOrWhiteSpace(name)) ?? "Application",
                    orderedSessions.Select(session => session.Icon).FirstOrDefault(icon => !icon.IsGeneric) ?? orderedSessions[0].Icon,
                    orderedSessions.Any(session => session.State == AudioSessionActivityState.Active) ? AudioSessionActivityState.Active : AudioSessionActivityState.Inactive,
                    percentage,
                    muted,
                    percentages.Distinct().Skip(1).Any(),
                    mutes.Distinct().Skip(1).Any(),
                    orderedSessions[0].EndpointId,
                    orderedSessions.Select(session => session.SessionId).ToArray(),
                    orderedSessions.Max(session => session.LastActiveAtUtc));
            })
            .OrderByDescending(app => app.State == AudioSessionActivityState.Active)
            .ThenByDescending(app => app.LastActiveAtUtc)
            .ThenBy(app => app.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
}
