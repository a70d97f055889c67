using System;
using System.Collections.Generic;

namespace AirPods.NoKernel.Core;

/// <summary>
/// Per-device memory of whether the Bluetooth pairing key still works.
///
/// A rejected push button/profile connection means the host still has a
/// bond, but the headset no longer has the matching key, typically after it
/// was paired with another PC or virtual machine. The pair button is reserved
/// for that proven rejection case; a host Bluetooth-state failure elsewhere in
/// the same short window is work to do, not evidence that its key died.
/// </summary>
public sealed class BluetoothPairingHealth
{
    public static readonly TimeSpan EvidenceLookback = TimeSpan.FromMinutes(30);

    private readonly Dictionary<string, DateTimeOffset> _rejectedUtc =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DateTimeOffset> _audioVerifiedUtc =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A device counts as broken only after a recorded rejection, and stays so until audio is
    /// verified or it is forgotten.
    /// </summary>
    public bool HasBrokenPairing(string deviceId) =>
        !string.IsNullOrWhiteSpace(deviceId) && _rejectedUtc.ContainsKey(deviceId!);

    public DateTimeOffset EvidenceWindowStart(
        string? deviceId, DateTimeOffset attemptStartedUtc, DateTimeOffset now)
    {
        // The window reaches back at least 30 minutes, or further when the attempt started
        // earlier. Example: now 12:00 with the attempt at 11:50 gives start 11:30.
        var floor = now - EvidenceLookback;
        var start = attemptStartedUtc < floor ? attemptStartedUtc : floor;
        // A later audio verification moves the start forward, so log events from before the last
        // good connection are never re-read as a fresh rejection.
        return _audioVerifiedUtc.TryGetValue(deviceId ?? "", out var verified) && verified > start
            ? verified
            : start;
    }

    public void RecordRejected(string deviceId, DateTimeOffset now)
    {
        if (!string.IsNullOrWhiteSpace(deviceId))
            _rejectedUtc[deviceId] = now;
    }

    /// <returns>True when this is a newly repaired proven-rejection pair.</returns>
    public bool RecordAudioVerified(string deviceId, DateTimeOffset now)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
            return false;
        _audioVerifiedUtc[deviceId] = now;
        // Remove returns true only when a rejection was recorded, which reports a repair rather
        // than just a routine verification.
        return _rejectedUtc.Remove(deviceId);
    }

    public void Forget(string deviceId)
    {
        // Null maps to the empty key, which the record methods never store, so a null id removes
        // nothing.
        _rejectedUtc.Remove(deviceId ?? "");
        _audioVerifiedUtc.Remove(deviceId ?? "");
    }
}
