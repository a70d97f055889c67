using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Versioning;
using AirPods.NoKernel.Core;
using Microsoft.Win32;

namespace AirPods.NoKernel.Audio;

/// <summary>Registry locations of one render endpoint's effect settings.</summary>
internal static class AudioEffectsRegistry
{
    public const string RenderPrefix = "{0.0.0.00000000}.";
    public const string EvnoTixContext = "{13C7B738-A50A-40BE-8D22-02F1598C957A}";
    public const string ModeEffectKey = "{d04e05a6-594b-4fb6-a80d-01af5eed7d1d},6";
    public const string EndpointEffectKey = "{d04e05a6-594b-4fb6-a80d-01af5eed7d1d},7";
    public const string NotWindows = "Sound Enhancements are available only on Windows.";

    /// <summary>The endpoint's key under MMDevices, or null for an id that is not a render endpoint id.</summary>
    public static string? EndpointKey(string endpointId) =>
        endpointId.StartsWith(RenderPrefix, StringComparison.OrdinalIgnoreCase)
        && Guid.TryParse(endpointId[RenderPrefix.Length..], out var guid)
            ? $@"SOFTWARE\Microsoft\Windows\CurrentVersion\MMDevices\Audio\Render\{guid:B}"
            : null;
}

/// <summary>Reads which effect components Windows has attached to a render endpoint.</summary>
public sealed class WindowsAudioEffectsEndpointInspector : IAudioEffectsEndpointInspector
{
    public AudioEffectsEndpointAssociation InspectAssociation(string endpointId)
    {
        if (!OperatingSystem.IsWindows()) return new(false, endpointId, "", "", "not_windows");
        var key = AudioEffectsRegistry.EndpointKey(endpointId);
        if (key is null) return new(false, endpointId, "", "", "invalid_endpoint_id");
        using var endpoint = Registry.LocalMachine.OpenSubKey(key);
        if (endpoint is null) return new(false, endpointId, "", "", "endpoint_not_found");
        using var fx = endpoint.OpenSubKey("FxProperties");
        using var properties = endpoint.OpenSubKey("Properties");
        return new AudioEffectsEndpointAssociation(
            true,
            endpointId,
            properties?.GetValue(AudioDeviceIdentityResolver.InstanceIdKey) as string ?? "",
            fx?.GetValue(AudioEffectsRegistry.EndpointEffectKey) as string ?? "",
            "")
        {
            ModeEffectClsid = fx?.GetValue(AudioEffectsRegistry.ModeEffectKey) as string ?? ""
        };
    }
}

/// <summary>Restarts the Windows audio service so every endpoint's effect graph is rebuilt.</summary>
public sealed class WindowsAudioEffectsGraphReset(IProcessCommandRunner? runner = null) : IAudioEffectsGraphReset
{
    private readonly IProcessCommandRunner _runner = runner ?? new ShellProcessCommandRunner();

    public AudioEffectsGraphResetResult Reset(string endpointId)
    {
        if (!OperatingSystem.IsWindows()) return new(false, "not_windows");
        try
        {
            var result = _runner.RunAsync("powershell.exe", "-NoProfile -Command \"Restart-Service -Name Audiosrv -Force\"",
                TimeSpan.FromSeconds(30)).GetAwaiter().GetResult();
            return new(result.ExitCode == 0, "audiosrv_restart");
        }
        catch (Exception ex) when (ex is InvalidOperationException or TimeoutException)
        {
            return new(false, "audiosrv_restart");
        }
    }
}

/// <summary>
/// Reloads the effect graph after setup, or in Passive mode only looks at the endpoint again, and
/// reports whether the component is then attached. Off Windows the reset and the inspector answer
/// "not on Windows".
/// </summary>
public sealed class AudioEffectsGraphActivation(
    IAudioEffectsGraphReset? reset = null,
    IAudioEffectsEndpointInspector? inspector = null) : IAudioEffectsGraphActivation
{
    private readonly IAudioEffectsGraphReset _reset = reset ?? new WindowsAudioEffectsGraphReset();
    private readonly IAudioEffectsEndpointInspector _inspector = inspector ?? new WindowsAudioEffectsEndpointInspector();

    public Task<AudioEffectsGraphActivationResult> ActivateAsync(string endpointId, AudioEffectsActivationMode mode, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var reset = mode == AudioEffectsActivationMode.Passive ? new AudioEffectsGraphResetResult(true, "passive") : _reset.Reset(endpointId);
        var attached = _inspector.InspectAssociation(endpointId) is { Available: true } association
            && association.Carries(BridgeAudioEffectsManifest.EndpointEffectClsid);
        return Task.FromResult(new AudioEffectsGraphActivationResult(
            reset.Ok && attached,
            reset.Method,
            attached ? "Sound Enhancements are active." : "Windows has not loaded Sound Enhancements for this output yet."));
    }
}

/// <summary>
/// Runs the Sound Enhancements setup program elevated: "install", "repair" or "remove" and the
/// endpoint id. Exit code 0 is success, 3010 a pending restart, 3011 an attached graph that still
/// has to load; a refused elevation prompt is Declined.
/// </summary>
public sealed class WindowsAudioEffectsSetupElevator(string? setupExecutablePath) : IAudioEffectsSetupElevator
{
    private readonly string _setupPath = setupExecutablePath
        ?? Path.Combine(AppContext.BaseDirectory, "sound-enhancements", "setup", "EvnoTix.Sound.Setup.exe");

    public string? FailureMessage { get; private set; }

    public static WindowsAudioEffectsSetupElevator ForBridgeInstall(string root) =>
        new(Path.Combine(root, "setup", "EvnoTix.Sound.Setup.exe"));

    public async Task<AudioEffectsSetupOutcome> ExecuteAsync(AudioEffectsSetupAction action, string endpointId, CancellationToken cancellationToken = default)
    {
        FailureMessage = null;
        if (!OperatingSystem.IsWindows()) return Fail(AudioEffectsRegistry.NotWindows);
        if (!File.Exists(_setupPath)) return Fail("The Sound Enhancements setup program is missing.");
        try
        {
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = _setupPath,
                Arguments = $"{action.ToString().ToLowerInvariant()} \"{endpointId}\"",
                Verb = "runas",
                UseShellExecute = true
            });
            if (process is null) return Fail("Sound Enhancements setup did not start.");
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            return process.ExitCode switch
            {
                0 => action switch
                {
                    AudioEffectsSetupAction.Install => AudioEffectsSetupOutcome.Installed,
                    AudioEffectsSetupAction.Repair => AudioEffectsSetupOutcome.Repaired,
                    _ => AudioEffectsSetupOutcome.Removed
                },
                3010 => AudioEffectsSetupOutcome.RestartRequired,
                3011 => AudioEffectsSetupOutcome.AttachedGraphPending,
                _ => Fail($"Sound Enhancements setup ended with code {process.ExitCode}.")
            };
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            return AudioEffectsSetupOutcome.Declined;
        }
        catch (Win32Exception ex)
        {
            return Fail(PrivacySanitizer.SanitizeExceptionMessage(ex));
        }
    }

    private AudioEffectsSetupOutcome Fail(string message)
    {
        FailureMessage = message;
        return AudioEffectsSetupOutcome.Failed;
    }
}

/// <summary>
/// Drives the equalizer of one bound output through the endpoint's effect settings: the encoded
/// profile goes to the User context, an override to the Volatile context, which the component reads
/// first.
/// </summary>
public sealed class WindowsAudioEffectsClient(IAudioEffectsEndpointInspector? inspector) : IAudioEffectsClient
{
    private readonly IAudioEffectsEndpointInspector _inspector = inspector ?? new WindowsAudioEffectsEndpointInspector();
    private string _boundEndpointId = "";
    private ulong _revision;

    public Task<AudioEffectsStatusResult> GetStatusAsync(string? endpointId, CancellationToken cancellationToken = default) =>
        Task.FromResult(Status(endpointId ?? _boundEndpointId, "Sound Enhancements status read."));

    public Task<AudioEffectsStatusResult> BindEndpointAsync(string endpointId, CancellationToken cancellationToken = default)
    {
        var status = Status(endpointId, "Sound Enhancements bound to this output.");
        if (status.Installed) _boundEndpointId = endpointId;
        return Task.FromResult(status with { EndpointBound = status.Installed, State = status.Installed ? AudioEffectsApplyState.ReservedNotActive : status.State });
    }

    public Task<AudioEffectsStatusResult> ApplyProfileAsync(string endpointId, KtapConfiguration configuration, bool volatileOverride, CancellationToken cancellationToken = default) =>
        Write(endpointId, volatileOverride ? "Volatile" : "User", "ktap", KtapCodec.Encode(configuration), RegistryValueKind.Binary,
            configuration.Revision, "Equalizer profile applied.");

    public Task<AudioEffectsStatusResult> ClearOverrideAsync(string endpointId, CancellationToken cancellationToken = default) =>
        Write(endpointId, "Volatile", "ktap", null, RegistryValueKind.Binary, _revision, "Temporary equalizer override cleared.");

    public Task<AudioEffectsStatusResult> SetBypassAsync(string endpointId, bool bypass, CancellationToken cancellationToken = default) =>
        Write(endpointId, "User", "bypass", bypass ? 1 : 0, RegistryValueKind.DWord, _revision,
            bypass ? "Equalizer bypassed." : "Equalizer on.");

    private AudioEffectsStatusResult Status(string endpointId, string message)
    {
        if (!OperatingSystem.IsWindows())
            return AudioEffectsStatusResult.NotInstalled with { EndpointId = endpointId, Message = AudioEffectsRegistry.NotWindows };
        var installed = _inspector.InspectAssociation(endpointId) is { Available: true } association
            && association.Carries(BridgeAudioEffectsManifest.EndpointEffectClsid);
        if (!installed) return AudioEffectsStatusResult.NotInstalled with { EndpointId = endpointId };
        var bound = endpointId.Equals(_boundEndpointId, StringComparison.OrdinalIgnoreCase) && endpointId.Length > 0;
        var bypassed = bound && ReadBypass(endpointId);
        return new AudioEffectsStatusResult(
            bound ? bypassed ? AudioEffectsApplyState.Suspended : AudioEffectsApplyState.Active : AudioEffectsApplyState.ReservedNotActive,
            true, bound, bound && !bypassed, endpointId, message, _revision, null);
    }

    private Task<AudioEffectsStatusResult> Write(string endpointId, string context, string name, object? value,
        RegistryValueKind kind, ulong revision, string message)
    {
        var status = Status(endpointId, message);
        if (!OperatingSystem.IsWindows() || !status.EndpointBound)
            return Task.FromResult(status.Installed ? status with { Message = "Bind this output before changing its equalizer." } : status);
        try
        {
            using var key = Registry.LocalMachine.CreateSubKey(
                $@"{AudioEffectsRegistry.EndpointKey(endpointId)}\FxProperties\{AudioEffectsRegistry.EvnoTixContext}\{context}");
            if (value is null) key.DeleteValue(name, throwOnMissingValue: false);
            else key.SetValue(name, value, kind);
            _revision = revision;
            return Task.FromResult(Status(endpointId, message));
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            return Task.FromResult(status with { State = AudioEffectsApplyState.Error, Message = "The equalizer settings could not be written." });
        }
    }

    [SupportedOSPlatform("windows")]
    private static bool ReadBypass(string endpointId)
    {
        using var key = Registry.LocalMachine.OpenSubKey(
            $@"{AudioEffectsRegistry.EndpointKey(endpointId)}\FxProperties\{AudioEffectsRegistry.EvnoTixContext}\User");
        return key?.GetValue("bypass") is int value && value != 0;
    }
}
