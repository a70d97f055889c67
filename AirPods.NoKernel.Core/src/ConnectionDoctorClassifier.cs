/*
 * Turns Bluetooth, nearby-advertisement and audio-endpoint observations about the selected AirPods
 * into a diagnostic snapshot. Evaluate first derives a stale flag. HomeStateFor then picks one
 * home-state label by testing conditions in priority order. That label keys MessageFor,
 * RecommendedActionFor and SafeFixFlowFor, which supply the user-facing text and steps. Names, ids
 * and evidence strings pass through unchanged, and nothing is kept between calls.
 */
namespace AirPods.NoKernel.Core;

public static class ConnectionDoctorClassifier
{
    /// <summary>
    /// These labels are const so the switch expressions below can match on them, and the same text
    /// is stored as the snapshot's home state.
    /// </summary>
    public const string ConnectedToThisPc = "Connected to this PC";
    public const string NearbyNotConnected = "Nearby, not connected";
    public const string LikelyConnectedToAnotherDevice = "Likely connected to another device";
    public const string WindowsBluetoothStateStale = "Windows Bluetooth state stale";
    public const string NoAirPodsSelected = "No AirPods selected";
    public const string BluetoothUnavailable = "Bluetooth unavailable";
    public const string Unknown = "Unknown";

    /// <summary>
    /// The defaults assume Bluetooth is on and the direct connection state is unknown; null skips
    /// the disconnected branch of HomeStateFor entirely.
    /// </summary>
    public static ConnectionDoctorSnapshot Evaluate(
        bool selectedDeviceConfigured,
        string? selectedDeviceName,
        string? selectedDeviceId,
        bool paired,
        bool bleNearby,
        bool bluetoothAudioEndpointPresent,
        bool bluetoothAudioEndpointActive,
        bool activeDefaultOutput,
        string bleEvidence,
        string audioEvidence,
        string pairingEvidence,
        DateTimeOffset generatedAt,
        bool bluetoothAvailable = true,
        bool? selectedDeviceBluetoothConnected = null)
    {
        // Stale means Windows reports the device disconnected while audio still routes to it, or a
        // configured, paired device shows no nearby signal, no endpoint and no default output.
        // E.g. connected=false with activeDefaultOutput=true gives stale=true and the
        // WindowsBluetoothStateStale label.
        var stale = (selectedDeviceBluetoothConnected == false && (bluetoothAudioEndpointActive || activeDefaultOutput))
            ||
            (selectedDeviceConfigured
                && paired
                && !bleNearby
                && !bluetoothAudioEndpointPresent
                && !activeDefaultOutput);

        var homeState = HomeStateFor(
            selectedDeviceConfigured,
            paired,
            bleNearby,
            bluetoothAudioEndpointPresent,
            bluetoothAudioEndpointActive,
            activeDefaultOutput,
            stale,
            bluetoothAvailable,
            selectedDeviceBluetoothConnected);
        return new ConnectionDoctorSnapshot(
            paired,
            bleNearby,
            bluetoothAudioEndpointPresent,
            activeDefaultOutput,
            stale,
            homeState,
            MessageFor(homeState, bluetoothAudioEndpointPresent, activeDefaultOutput),
            RecommendedActionFor(homeState),
            selectedDeviceName,
            selectedDeviceId,
            bleEvidence,
            audioEvidence,
            pairingEvidence,
            SafeFixFlowFor(homeState),
            generatedAt,
            selectedDeviceBluetoothConnected);
    }

    /// <summary>
    /// The first matching check wins: Bluetooth being off outranks having no selection, and an
    /// explicit disconnected report is settled before any other evidence is weighed.
    /// </summary>
    private static string HomeStateFor(
        bool selectedDeviceConfigured,
        bool paired,
        bool bleNearby,
        bool bluetoothAudioEndpointPresent,
        bool bluetoothAudioEndpointActive,
        bool activeDefaultOutput,
        bool stale,
        bool bluetoothAvailable,
        bool? selectedDeviceBluetoothConnected)
    {
        if (!bluetoothAvailable)
        {
            return BluetoothUnavailable;
        }

        if (!selectedDeviceConfigured)
        {
            return NoAirPodsSelected;
        }

        if (selectedDeviceBluetoothConnected == false)
        {
            // Any endpoint sign yields the stale label here, even one that is merely present,
            // although the stale flag itself ignores a present-only endpoint.
            if (bluetoothAudioEndpointActive || activeDefaultOutput || bluetoothAudioEndpointPresent)
            {
                return WindowsBluetoothStateStale;
            }

            // Being out of range or unpaired both read as the AirPods being held by another
            // device.
            if (!bleNearby)
            {
                return LikelyConnectedToAnotherDevice;
            }

            if (!paired)
            {
                return LikelyConnectedToAnotherDevice;
            }

            return NearbyNotConnected;
        }

        // With the connection unknown or true, active audio routing alone counts as connected.
        if (activeDefaultOutput || bluetoothAudioEndpointActive)
        {
            return ConnectedToThisPc;
        }

        // Advertising nearby without a pairing suggests another device owns the AirPods.
        if (bleNearby)
        {
            if (!paired)
            {
                return LikelyConnectedToAnotherDevice;
            }

            return NearbyNotConnected;
        }

        // This is reached only when the AirPods are not nearby: they are paired and have an
        // endpoint but no active route.
        if (paired && bluetoothAudioEndpointPresent)
        {
            return LikelyConnectedToAnotherDevice;
        }

        // Only the second stale clause can hold here, because the first one needs connected=false,
        // which already returned above.
        if (stale)
        {
            return WindowsBluetoothStateStale;
        }

        return Unknown;
    }

    /// <summary>
    /// ConnectedToThisPc prefers the default-output wording. When that state came only from an
    /// active endpoint with the present flag false, both guards fail and the default text is
    /// returned.
    /// </summary>
    private static string MessageFor(string homeState, bool bluetoothAudioEndpointPresent, bool activeDefaultOutput)
    {
        return homeState switch
        {
            ConnectedToThisPc when activeDefaultOutput => "AirPods are connected and selected as this PC's audio output.",
            ConnectedToThisPc when bluetoothAudioEndpointPresent => "AirPods audio endpoint is present on this PC, but it is not the active default output.",
            NearbyNotConnected => "AirPods are nearby but not connected to this PC.",
            LikelyConnectedToAnotherDevice => "AirPods are not connected to this PC and may be connected to another device, such as your phone.",
            WindowsBluetoothStateStale => "Windows Bluetooth state may be stale.",
            NoAirPodsSelected => "No AirPods are selected.",
            BluetoothUnavailable => "Bluetooth is unavailable or turned off.",
            _ => "Select your AirPods or refresh device detection.",
        };
    }

    private static string RecommendedActionFor(string homeState)
    {
        return homeState switch
        {
            ConnectedToThisPc => "Use Windows Sound settings if you want to make AirPods the active output.",
            NearbyNotConnected => "Use Connect to this PC, then choose AirPods in Windows Bluetooth or Sound settings if prompted.",
            LikelyConnectedToAnotherDevice => "Release from the other device or connect from Windows Bluetooth settings.",
            WindowsBluetoothStateStale => "Run the safe fix flow: refresh devices, restart nearby detection, refresh audio endpoints, then open Bluetooth settings.",
            NoAirPodsSelected => "Find devices and select your AirPods.",
            BluetoothUnavailable => "Turn on Bluetooth in Windows Settings.",
            _ => "Find devices and select your AirPods.",
        };
    }

    /// <summary>
    /// Every state gets the four refresh steps; only the stale state adds re-pairing as the last
    /// step.
    /// </summary>
    private static string[] SafeFixFlowFor(string homeState)
    {
        return homeState is WindowsBluetoothStateStale
            ? ["Refresh device list", "Restart nearby detection", "Refresh audio endpoints", "Open Bluetooth settings", "Remove and re-pair only as a last step"]
            : ["Refresh device list", "Restart nearby detection", "Refresh audio endpoints", "Open Bluetooth settings"];
    }
}
