/*
 * Inputs for one phone-audio row; MapPhoneAudio switches on State.
 */
namespace AirPods.NoKernel.Core;

public sealed record PhoneRowInputs(
    string Key,
    string DisplayName,
    PhoneAudioRowState State,
    string Message);
