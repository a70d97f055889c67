/*
 * Immutable record reporting whether a configuration store opened, its payload details, validity
 * flags, revision and a message.
 */
using AirPods.NoKernel.Core;
using Microsoft.Win32;

namespace AirPods.NoKernel.Audio;

public sealed record AudioEffectsConfigurationDiagnostic(
    bool StoreOpened,
    uint PropertyCount,
    bool PayloadPresent,
    string StorageType,
    int StoredLength,
    bool TransportValid,
    bool KtapValid,
    ulong Revision,
    string Message);
