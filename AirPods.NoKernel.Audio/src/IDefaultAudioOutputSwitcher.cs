namespace AirPods.NoKernel.Audio;

/// <summary>
/// Makes the given endpoint the default output.
/// </summary>
public interface IDefaultAudioOutputSwitcher
{
    /// <summary>
    /// Result is an attempt record, not a bool. isInput makes the endpoint the default input instead.
    /// </summary>
    Task<DefaultAudioOutputSwitchAttempt> SetDefaultAsync(
        string endpointId,
        bool isInput = false,
        CancellationToken cancellationToken = default);
}
