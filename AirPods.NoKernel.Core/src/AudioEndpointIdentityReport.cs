/*
 * Immutable snapshot of one audio endpoint resolution: every render and capture endpoint, the
 * chosen defaults and the AirPods candidates.
 */
using Microsoft.Win32;

namespace AirPods.NoKernel.Core;

/// <summary>
/// When a caller passes only the positional values, the source strings fall back to "not_resolved"
/// and the communications defaults stay null.
/// </summary>
public sealed record AudioEndpointIdentityReport(
    string ResolverVersion,
    DateTimeOffset GeneratedAt,
    AudioEndpointIdentity[] RenderEndpoints,
    AudioEndpointIdentity[] CaptureEndpoints,
    AudioEndpointIdentity DefaultOutput,
    AudioEndpointIdentity DefaultInput,
    AudioEndpointIdentity[] AirPodsOutputCandidates,
    AudioEndpointIdentity[] AirPodsInputCandidates,
    string DefaultOutputSource = "not_resolved",
    string DefaultInputSource = "not_resolved",
    AudioEndpointIdentity? DefaultCommunicationsOutput = null,
    AudioEndpointIdentity? DefaultCommunicationsInput = null);
