/*
 * Kinds of issue the devices page mapper returns; None means no issue.
 */
namespace AirPods.NoKernel.Core;

public enum DevicesPageIssueKind
{
    None,
    BluetoothOff,
    DeviceUnavailable,
    ConnectFailed,
    CallQualityAudio,
    AudioOnAnotherOutput
}
