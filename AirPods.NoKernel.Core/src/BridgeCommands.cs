/*
 * Names the wire command strings sent over the bridge, with the sound commands grouped under a
 * shared prefix.
 */
using System;

namespace AirPods.NoKernel.Core;

public static class BridgeCommands
{
    public const string Shutdown = "shutdown";
    public const string GetStatus = "getStatus";
    public const string GetCapabilities = "getCapabilities";
    public const string GetBattery = "getBattery";
    public const string GetWearState = "getWearState";
    public const string GetCaseState = "getCaseState";
    public const string GetNoiseMode = "getNoiseMode";
    public const string SetNoiseMode = "setNoiseMode";
    public const string GetConversationAwareness = "getConversationAwareness";
    public const string SetConversationAwareness = "setConversationAwareness";
    public const string GetAapInterfaces = "getAapInterfaces";
    public const string GetReadiness = "getReadiness";

    public const string Hello = "hello";

    public const string SoundStatus = "sound.status";
    public const string SoundBind = "sound.bind";
    public const string SoundApply = "sound.apply";
    public const string SoundClearOverride = "sound.clearOverride";
    public const string SoundBypass = "sound.bypass";
    public const string SoundInspect = "sound.inspect";
    public const string SoundInstall = "sound.install";
    public const string SoundRepair = "sound.repair";
    public const string SoundRemove = "sound.remove";
    public const string SoundResume = "sound.resume";
    public const string SoundPrefix = "sound.";
    /// <summary>
    /// The test is ordinal and case-sensitive, and null gives false, so "Sound.status" is not
    /// treated as a sound command. Any new "sound." command gets SoundCommandTimeout from
    /// RequestTimeoutFor unless it is listed there.
    /// </summary>
    public static bool IsSound(string? command) =>
        command?.StartsWith(SoundPrefix, StringComparison.Ordinal) == true;
}
