/*
 * Defines data only: an enum naming the steps of a smart-pause cycle, and immutable positional
 * records for readiness flags, runtime inputs, status and decisions, three of them stamped with a
 * time. No methods run here.
 */
using System;
using System.Collections.Concurrent;

namespace AirPods.NoKernel.Core;

/// <summary>
/// Members take default values from zero in declaration order, so reordering them changes their
/// integer values.
/// </summary>
public enum SmartPauseCycleState
{
    Disabled,
    AwaitingReady,
    Armed,
    PlaybackAllowed,
    WaitingForRemovalSignal,
    ValidatingPreviewRemoval,
    SentPause,
    PausedVerified,
    WaitingForReturnSignal,
    SentResume,
    ReleaseLockout,
    Fallback
}

public sealed record SmartPauseReadinessSnapshot(
    bool BleReady,
    bool AudioEndpointReady,
    bool MediaControlReady,
    bool PrivacyMode,
    string FinalReadiness,
    string Reason,
    DateTimeOffset Timestamp);

public sealed record SmartPauseRuntimeContext(
    bool ReliableWearSignal,
    bool AirPodsOutputActive,
    MediaCapabilitySnapshot Media,
    bool ReleaseLockoutActive);

public sealed record SmartPauseStatusSnapshot(
    SmartPauseCycleState State,
    string Readiness,
    string Reason,
    bool LastActionSent,
    string LastAction,
    DateTimeOffset UpdatedAt);

public sealed record SmartPauseDecision(
    bool ActionSent,
    string Action,
    string Reason,
    SmartPauseCycleState State,
    DateTimeOffset Timestamp);
