/*
 * Pairs a device id with a generation number; record equality compares both.
 */
namespace AirPods.NoKernel.Core;

public readonly record struct DeviceSessionToken(string DeviceId, long Generation);
