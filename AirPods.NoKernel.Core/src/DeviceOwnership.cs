/*
 * Pairs a device ID with a basis string for its ownership.
 */
namespace AirPods.NoKernel.Core;

public sealed record DeviceOwnership(string DeviceId, string Basis);
