/*
 * Declares the result record and the contract for attaching an audio effects module path to an
 * endpoint and detaching it, with every call reporting its outcome, identifiers, restart need and
 * failure details in one record.
 */
using System.Collections.Generic;

namespace AirPods.NoKernel.Core;

public sealed record AudioEffectsAttachResult(
    bool Ok,
    string EndpointId,
    string PnpInstanceId,
    IReadOnlyList<string> Interfaces,
    string ApoPath,
    string Message)
{
    public bool RestartRequired { get; init; }

    public int FailureStage { get; init; }
    public int NativeErrorCode { get; init; }
}

public interface IAudioEffectsAttachment
{
    AudioEffectsAttachResult Attach(string endpointId, string apoPath);

    AudioEffectsAttachResult Attach(
        string endpointId,
        string verifiedSourceApoPath,
        string registrationApoPath,
        bool restartDevice);

    AudioEffectsAttachResult Detach(string endpointId);

    /// <summary>
    /// An implementation that does not override this falls back to the one-argument Detach, so the
    /// expected PnP instance id goes unchecked there.
    /// </summary>
    AudioEffectsAttachResult Detach(string endpointId, string expectedPnpInstanceId)
        => Detach(endpointId);
}
