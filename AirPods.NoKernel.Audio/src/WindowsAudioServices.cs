using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using AirPods.NoKernel.Core;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace AirPods.NoKernel.Audio;

/// <summary>Turns the resolver's report into the endpoint snapshot the link logic reads.</summary>
public sealed class AudioEndpointHelper(IAudioDeviceIdentityResolver? resolver = null)
{
    private readonly IAudioDeviceIdentityResolver _resolver = resolver ?? new AudioDeviceIdentityResolver();

    public async Task<AudioEndpointSnapshot> GetSnapshotAsync(NoKernelSettings settings, CancellationToken cancellationToken = default)
    {
        var report = await _resolver.ResolveAsync(settings, false, cancellationToken).ConfigureAwait(false);
        return new AudioEndpointSnapshot(
            report.DefaultOutput.SanitizedDisplayName,
            report.DefaultInput.SanitizedDisplayName,
            report.AirPodsOutputCandidates.Any(endpoint => endpoint.State == EndpointState.Active
                && AudioDeviceIdentityResolver.IsStrongAirPodsMatch(endpoint)),
            report.AirPodsInputCandidates.Any(endpoint => endpoint.IsDefault && endpoint.State == EndpointState.Active
                && AudioDeviceIdentityResolver.IsHandsFreeEndpoint(endpoint)),
            report.GeneratedAt,
            report.DefaultOutputSource,
            report.DefaultOutput,
            report.DefaultInput,
            report.AirPodsOutputCandidates,
            report.AirPodsInputCandidates);
    }
}

public sealed record AudioVolumeSnapshot(bool Ok, int Percent, bool Muted, string Error);

/// <summary>Volume and mute of the default output through Core Audio.</summary>
public sealed class AudioVolumeService
{
    public Task<AudioVolumeSnapshot> GetDefaultOutputVolumeAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(WithVolume(volume => { }));

    public Task<AudioVolumeSnapshot> ToggleMuteAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(WithVolume(volume => volume.Mute = !volume.Mute));

    public Task<AudioVolumeSnapshot> SetDefaultOutputVolumeAsync(int percent, CancellationToken cancellationToken = default) =>
        Task.FromResult(WithVolume(volume => volume.MasterVolumeLevelScalar = Math.Clamp(percent, 0, 100) / 100f));

    private static AudioVolumeSnapshot WithVolume(Action<AudioEndpointVolume> change)
    {
        if (!OperatingSystem.IsWindows()) return new(false, 0, false, "not_windows");
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            if (!enumerator.TryGetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia, out var device))
                return new(false, 0, false, "no_default_output");
            using (device)
            {
                var volume = device.AudioEndpointVolume;
                change(volume);
                return new(true, (int)Math.Round(volume.MasterVolumeLevelScalar * 100), volume.Mute, "");
            }
        }
        catch (COMException ex)
        {
            return new(false, 0, false, PrivacySanitizer.SanitizeExceptionMessage(ex));
        }
    }
}

/// <summary>
/// Wakes a sleeping Bluetooth stereo link by playing silence to its render endpoint, found by
/// endpoint id or by its device interface path.
/// </summary>
public sealed class AapSessionWakeService
{
    private const string InterfacePathKey = "{9c119480-ddc2-4954-a150-5bd240d454ad},9";
    public static readonly TimeSpan DefaultDuration = TimeSpan.FromSeconds(5);

    public async Task<bool> TryWakeAsync(string renderId, CancellationToken cancellationToken = default, TimeSpan? duration = null)
    {
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(renderId)) return false;
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            var device = enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active).FirstOrDefault(candidate =>
                candidate.ID.Equals(renderId, StringComparison.OrdinalIgnoreCase)
                || (AudioDeviceIdentityResolver.ReadProperties(candidate).TryGetValue(InterfacePathKey, out var path)
                    && path.Equals(renderId, StringComparison.OrdinalIgnoreCase)));
            if (device is null) return false;
            using var output = new WasapiOut(device, AudioClientShareMode.Shared, true, 100);
            output.Init(new SilenceProvider(new WaveFormat(48000, 16, 2)));
            output.Play();
            try
            {
                await Task.Delay(duration ?? DefaultDuration, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                output.Stop();
            }
            return true;
        }
        catch (COMException)
        {
            return false;
        }
    }
}

/// <summary>
/// Sets the Windows default endpoint through the undocumented IPolicyConfig interface, which Core
/// Audio libraries do not wrap; every role is switched so media and calls follow.
/// </summary>
public sealed class PolicyConfigDefaultAudioOutputSwitcher : IDefaultAudioOutputSwitcher
{
    public Task<DefaultAudioOutputSwitchAttempt> SetDefaultAsync(string endpointId, bool isInput = false, CancellationToken cancellationToken = default)
    {
        if (!OperatingSystem.IsWindows())
            return Task.FromResult(new DefaultAudioOutputSwitchAttempt(false, "", "NotWindows", "Changing the default endpoint needs Windows."));
        try
        {
            var config = (IPolicyConfig)new PolicyConfigClient();
            try
            {
                foreach (var role in new[] { Role.Console, Role.Multimedia, Role.Communications })
                {
                    Marshal.ThrowExceptionForHR(config.SetDefaultEndpoint(endpointId, role));
                }
            }
            finally
            {
                Marshal.ReleaseComObject(config);
            }
            return Task.FromResult(new DefaultAudioOutputSwitchAttempt(true, "IPolicyConfig.SetDefaultEndpoint", "", ""));
        }
        catch (Exception ex) when (ex is COMException or InvalidCastException)
        {
            return Task.FromResult(new DefaultAudioOutputSwitchAttempt(false, "IPolicyConfig.SetDefaultEndpoint", "SwitchFailed", ex.Message));
        }
    }

    [ComImport, Guid("870af99c-171d-4f9e-af0d-e63df40c2bc9")]
    private class PolicyConfigClient;

    /// <summary>Only SetDefaultEndpoint is called; the slots before it keep the vtable order.</summary>
    [ComImport, Guid("f8679f50-850a-41cf-9c72-430f290290c8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPolicyConfig
    {
        int GetMixFormat();
        int GetDeviceFormat();
        int ResetDeviceFormat();
        int SetDeviceFormat();
        int GetProcessingPeriod();
        int SetProcessingPeriod();
        int GetShareMode();
        int SetShareMode();
        int GetPropertyValue();
        int SetPropertyValue();
        [PreserveSig]
        int SetDefaultEndpoint([MarshalAs(UnmanagedType.LPWStr)] string deviceId, Role role);
    }
}

/// <summary>Audio sessions of the default output through Core Audio.</summary>
public sealed class CoreAudioSessionProbe : IAudioSessionProbe
{
    public IReadOnlyList<RawAudioSession> Enumerate()
    {
        if (!OperatingSystem.IsWindows()) return [];
        var result = new List<RawAudioSession>();
        WithSessions(session =>
        {
            var processId = (int)session.GetProcessID;
            result.Add(new RawAudioSession(
                session.GetSessionInstanceIdentifier,
                processId,
                session.DisplayName,
                ProcessName(processId),
                (int)session.State,
                session.IsSystemSoundsSession,
                session.SimpleAudioVolume.Volume,
                session.SimpleAudioVolume.Mute));
            return false;
        });
        return result;
    }

    public bool TrySetVolume(string instanceIdentifier, float volume) =>
        OperatingSystem.IsWindows() && WithSessions(session =>
        {
            if (!Matches(session, instanceIdentifier)) return false;
            session.SimpleAudioVolume.Volume = Math.Clamp(volume, 0f, 1f);
            return true;
        });

    public bool TrySetMute(string instanceIdentifier, bool mute) =>
        OperatingSystem.IsWindows() && WithSessions(session =>
        {
            if (!Matches(session, instanceIdentifier)) return false;
            session.SimpleAudioVolume.Mute = mute;
            return true;
        });

    [SupportedOSPlatform("windows")]
    private static bool Matches(AudioSessionControl session, string instanceIdentifier) =>
        session.GetSessionInstanceIdentifier.Equals(instanceIdentifier, StringComparison.Ordinal);

    /// <summary>Visits each session until the visitor returns true; the result says whether one did.</summary>
    [SupportedOSPlatform("windows")]
    private static bool WithSessions(Func<AudioSessionControl, bool> visit)
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            if (!enumerator.TryGetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia, out var device)) return false;
            using (device)
            {
                var sessions = device.AudioSessionManager.Sessions;
                for (var index = 0; index < sessions.Count; index++)
                {
                    if (visit(sessions[index])) return true;
                }
            }
        }
        catch (COMException)
        {
        }

        return false;
    }

    private static string ProcessName(int processId)
    {
        try
        {
            using var process = System.Diagnostics.Process.GetProcessById(processId);
            return process.ProcessName;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            return "";
        }
    }
}
