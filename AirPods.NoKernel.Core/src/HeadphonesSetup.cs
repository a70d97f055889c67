/*
 * Derives one setup step from Bluetooth, selection and scan flags plus candidate counts, and maps
 * each step to a title and a body for the setup screen. Resolve checks its conditions in a fixed
 * priority order. The text class only maps states to strings.
 */
namespace AirPods.NoKernel.Core;

public enum HeadphonesSetupState
{
    SetupNeeded,
    NoDeviceSelected,
    BluetoothOff,
    NoDeviceFound,
    Scanning,
    FoundOneRecommended,
    MultipleDevicesFound,
    SelectedDeviceReady,
    PairedButNotConnected,
    NearbyButNotPaired,
    WindowsBluetoothSettingsNeeded,
    SetupComplete,
    SetupSkipped
}

/// <summary>
/// Resolve never reads DriverReady, which defaults to false.
/// </summary>
public sealed record HeadphonesSetupInputs(
    bool BluetoothOn,
    bool HasSelectedDevice,
    bool SelectedDeviceConnected,
    bool SelectedDevicePaired,
    bool SelectedDeviceNearby,
    bool Scanning,
    bool ScanCompleted,
    int StrongCandidateCount,
    int TotalCandidateCount,
    bool SetupSkipped,
    bool DriverReady = false);

public static class HeadphonesSetupStateMachine
{
    /// <summary>
    /// Bluetooth off beats everything. A selected device is then judged by connected, then paired,
    /// then nearby, and otherwise sends the user to Bluetooth Settings. Resolve never returns
    /// SetupNeeded or SetupComplete.
    /// </summary>
    public static HeadphonesSetupState Resolve(HeadphonesSetupInputs inputs)
    {
        ArgumentNullException.ThrowIfNull(inputs);

        if (!inputs.BluetoothOn)
            return HeadphonesSetupState.BluetoothOff;

        if (inputs.HasSelectedDevice)
        {
            if (inputs.SelectedDeviceConnected)
                return HeadphonesSetupState.SelectedDeviceReady;
            if (inputs.SelectedDevicePaired)
                return HeadphonesSetupState.PairedButNotConnected;
            if (inputs.SelectedDeviceNearby)
                return HeadphonesSetupState.NearbyButNotPaired;
            return HeadphonesSetupState.WindowsBluetoothSettingsNeeded;
        }

        // Scanning is checked before the skip flag, so a scan in progress shows even after setup
        // was skipped.
        if (inputs.Scanning)
            return HeadphonesSetupState.Scanning;

        if (inputs.SetupSkipped)
            return HeadphonesSetupState.SetupSkipped;

        // With no selection, no skip and no finished scan, the user is still asked to select a
        // device.
        if (!inputs.ScanCompleted)
            return HeadphonesSetupState.NoDeviceSelected;

        if (inputs.TotalCandidateCount == 0)
            return HeadphonesSetupState.NoDeviceFound;

        // Only one candidate that is also strong counts as a recommendation. Example: 1 strong of
        // 2 total, or 0 strong of 1 total, both give MultipleDevicesFound.
        if (inputs.StrongCandidateCount == 1 && inputs.TotalCandidateCount == 1)
            return HeadphonesSetupState.FoundOneRecommended;

        return HeadphonesSetupState.MultipleDevicesFound;
    }
}

public static class HeadphonesSetupText
{
    /// <summary>
    /// SetupNeeded and NoDeviceSelected have no case of their own and get the default title.
    /// </summary>
    public static string Title(HeadphonesSetupState state)
        => state switch
        {
            HeadphonesSetupState.BluetoothOff => "Bluetooth is off.",
            HeadphonesSetupState.NoDeviceFound => "No headphones found nearby.",
            HeadphonesSetupState.Scanning => "Looking for headphones...",
            HeadphonesSetupState.FoundOneRecommended => "We found your headphones.",
            HeadphonesSetupState.MultipleDevicesFound => "Select your headphones.",
            HeadphonesSetupState.SelectedDeviceReady => "Your headphones are ready.",
            HeadphonesSetupState.PairedButNotConnected => "Paired, but not connected.",
            HeadphonesSetupState.NearbyButNotPaired => "Headphones are nearby, but not paired.",
            HeadphonesSetupState.WindowsBluetoothSettingsNeeded => "Finish setup in Bluetooth Settings.",
            HeadphonesSetupState.SetupComplete => "Setup complete.",
            HeadphonesSetupState.SetupSkipped => "Setup skipped.",
            _ => "Set up your headphones"
        };

    /// <summary>
    /// SetupComplete, SetupNeeded and NoDeviceSelected get the default body. NearbyButNotPaired and
    /// WindowsBluetoothSettingsNeeded share the same text.
    /// </summary>
    public static string Body(HeadphonesSetupState state)
        => state switch
        {
            HeadphonesSetupState.BluetoothOff => "Turn on Bluetooth in Windows Settings, then try again.",
            HeadphonesSetupState.NoDeviceFound => "Open your headphones case near this PC, or pair them in Windows Bluetooth Settings, then come back.",
            HeadphonesSetupState.Scanning => "Keep your headphones near this PC.",
            HeadphonesSetupState.FoundOneRecommended => "Click Use this device to finish setup.",
            HeadphonesSetupState.MultipleDevicesFound => "Pick the headphones you want this app to manage.",
            HeadphonesSetupState.SelectedDeviceReady => "Connected and ready to use.",
            HeadphonesSetupState.PairedButNotConnected => "Press Connect to bring them to this PC.",
            HeadphonesSetupState.NearbyButNotPaired => "Pair your headphones in Windows Bluetooth Settings, then come back.",
            HeadphonesSetupState.WindowsBluetoothSettingsNeeded => "Pair your headphones in Windows Bluetooth Settings, then come back.",
            HeadphonesSetupState.SetupSkipped => "You can set up headphones anytime from the Device tab.",
            _ => "Open your AirPods case near this PC and make sure Bluetooth is on."
        };
}
