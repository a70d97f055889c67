namespace AirPods.NoKernel.Audio;

/// <summary>
/// Makes the given endpoint the default output.
/// </summary>
public interface IDefaultAudioOutputSwitcher
{
    /// <summary>
    /// Result is an attempt record, not a bool.
    /// </summary>
    Task<DefaultAudioOutputSwitchAttempt> SetDefaultAsync(
        string endpointId,
        CancellationToken cancellationToken = default);
}
