/*
 * Two immutable records carry audio-link data: one is a snapshot of the detected link state and
 * its flags, the other is a recovery request with the conditions for deciding it.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;


namespace AirPods.NoKernel.Audio;



/// <summary>
/// As a positional record, two detections are equal only when every flag and both strings match.
/// </summary>
public sealed record AudioLinkDetection(

	    AudioLinkState State,

	    bool StereoOutputExists,

	    bool StereoOutputSelected,

	    bool StereoEndpointActive,

	    bool HandsFreeActive,

	    bool AirPodsMicActive,

	    bool BleNearby,

	    bool DriverBridgeReady,

	    bool DriverModeActive,

	    bool ReconnectSuppressed,

	    bool RecentReleaseSuppression,

	    bool RecentOutputChange,

	    string CurrentOutputKind,

	    string StereoRenderId);



/// <summary>
/// Callers that omit the trailing arguments get no Windows Bluetooth connection, no matched or
/// freshly nearby device, and elapsed startup grace and cooldown.
/// </summary>
public sealed record AudioLinkRecoveryRequest(

	    AudioLinkRecoveryTrigger Trigger,

	    bool BleNearby,

	    bool DriverBridgeReady,

	    bool DriverModeActive,

	    DateTimeOffset LastOutputChangeUtc,

	    bool ReconnectSuppressed,

	    bool RecentReleaseSuppression,

	    bool AllowControlledReconnect,

	    bool WindowsBluetoothConnected = false,

	    bool SelectedDeviceMatched = false,

	    bool StartupGraceElapsed = true,

	    bool RecoveryCooldownElapsed = true,

	    bool FreshSelectedDeviceNearby = false);
