namespace AirPods.NoKernel.Core;

/// <summary>One raw sighting of a headphone from Windows, BLE or the saved list.</summary>
public sealed record HeadphoneDiscoveryInput(
    string Key,
    string DisplayName,
    string Model = "",
    string BatteryText = "",
    bool IsActiveWindowsOutput = false,
    bool IsBluetoothConnected = false,
    bool IsNearby = false,
    bool IsPaired = false,
    bool IsSaved = false,
    bool IsAirPodsCandidate = false,
    DateTimeOffset? LastUsedUtc = null);

/// <summary>A merged, display-ready headphone entry; Rank 0 sorts first.</summary>
public sealed record HeadphoneDeviceCard(
    string SelectionKey,
    string DisplayName,
    string Model,
    string Status,
    string BatteryText,
    string SourceLabel,
    bool Recommended,
    bool IsStrongMatch,
    int Rank,
    bool IsSaved,
    bool IsPaired);

/// <summary>One active capture endpoint as the routing policy sees it.</summary>
public sealed record MicrophoneRoutingInput(
    string EndpointId,
    bool IsAirPods,
    bool IsDefault,
    bool IsDefaultForCommunications);

/// <summary>Biquad coefficients normalised so a0 is 1.</summary>
public readonly record struct BiquadCoefficients(double B0, double B1, double B2, double A1, double A2)
{
    public static BiquadCoefficients Identity { get; } = new(1, 0, 0, 0, 0);

    public bool IsFinite => double.IsFinite(B0) && double.IsFinite(B1) && double.IsFinite(B2)
        && double.IsFinite(A1) && double.IsFinite(A2);
}

public interface IWearStateSource
{
    event EventHandler<WearObservation>? ObservationReceived;
    Task StartAsync(CancellationToken cancellationToken = default);
    Task StopAsync(CancellationToken cancellationToken = default);
}

public interface IHeadphonesOrchestratorHost
{
    Task<HeadphonesActionResult> ExecuteAsync(HeadphonesActionRequest action, CancellationToken cancellationToken);
}
