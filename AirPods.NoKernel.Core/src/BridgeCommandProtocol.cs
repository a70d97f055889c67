/*
 * Holds the driver bridge's pipe name, limits and JSON settings, and picks a per-command request
 * deadline.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AirPods.NoKernel.Core;

public static class BridgeCommandProtocol
{
    public const string PipeName = "AirPodsControlCenter.DriverBridge";
    public const int ConnectTimeoutMs = 1000;
    public const int RequestTimeoutMs = 2000;
    public const int MaximumRequestCharacters = 16 * 1024;

    // Setup/activation commands are started after the response, so the
    // ordinary status deadline must never truncate package installation,
    // driver/service recovery or backend start.
    public static readonly TimeSpan SoundSetupTimeout = TimeSpan.FromMinutes(10);
    public static readonly TimeSpan SoundActivationTimeout = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan SoundInspectTimeout = TimeSpan.FromSeconds(15);
    public static readonly TimeSpan SoundCommandTimeout = TimeSpan.FromSeconds(5);

    public static TimeSpan RequestTimeoutFor(string command, TimeSpan configured)
    {
        // The specific sound commands must precede the IsSound arm, or they would get only the
        // generic five seconds.
        var extended = command switch
        {
            BridgeCommands.SoundInstall or BridgeCommands.SoundRepair or
                BridgeCommands.SoundRemove
                => SoundSetupTimeout,
            BridgeCommands.SoundResume => SoundActivationTimeout,
            BridgeCommands.SoundInspect => SoundInspectTimeout,
            _ when BridgeCommands.IsSound(command) => SoundCommandTimeout,
            _ => configured,
        };
        // Never shortens the configured value: e.g. with 2 s configured, sound.status gets 5 s,
        // and with 30 s configured, sound.inspect keeps 30 s.
        return extended > configured ? extended : configured;
    }

    public static string ProtocolVersion => "1.0";
    public static readonly JsonSerializerOptions JsonOptions = CreateOptions();

    private static JsonSerializerOptions CreateOptions()
    {
        // Web defaults give camelCase property names and case-insensitive reading, and the
        // converter writes enums as camelCase strings.
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        options.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.CamelCase));
        return options;
    }
}
