/*
 * Carries one default-output switch attempt's success, method used and error details.
 */
namespace AirPods.NoKernel.Audio;

public sealed record DefaultAudioOutputSwitchAttempt(bool Success, string MethodUsed, string ErrorKind, string ErrorMessage);
