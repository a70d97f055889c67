/*
 * Decides whether an audio endpoint belongs to the user's selected device or to one of the saved
 * devices. AudioResolverContext holds the selected name and id plus parallel arrays of saved names
 * and ids, and builds a Devices list from them. MatchesSelected and MatchesSaved both delegate to
 * Matches, which accepts either a name match or an id match.
 */
using System.Text.Json;
using AirPods.NoKernel.Core;

namespace AirPods.NoKernel.Audio;

public sealed record AudioEndpointRawEndpoint(
    string EndpointId,
    string DataFlow,
    int State,
    bool IsDefault,
    IReadOnlyDictionary<string, string> Properties,
    bool IsDefaultForCommunications = false);

public sealed record AudioResolverContext
{
    public AudioResolverContext(
        string SelectedDeviceName,
        string SelectedDeviceId,
        string[] SavedDeviceNames,
        string[] SavedDeviceIds)
    {
        this.SelectedDeviceName = SelectedDeviceName;
        this.SelectedDeviceId = SelectedDeviceId;
        this.SavedDeviceNames = SavedDeviceNames;
        this.SavedDeviceIds = SavedDeviceIds;
        // Names and ids are paired by position through ZipLongest; pairs with a blank id are
        // dropped and a missing name becomes "". Example: names ["A","B"] and ids ["x"] give one
        // device (x, "A"), because "B" pairs with a null id.
        Devices = SavedDeviceNames
            .ZipLongest(SavedDeviceIds)
            .Where(pair => !string.IsNullOrWhiteSpace(pair.Second))
            .Select(pair => new SavedNoKernelDevice(
                pair.Second!,
                pair.First ?? ""))
            .ToArray();
    }

    public string SelectedDeviceName { get; init; }

    public string SelectedDeviceId { get; init; }

    public string[] SavedDeviceNames { get; init; }

    public string[] SavedDeviceIds { get; init; }

    public SavedNoKernelDevice[] Devices { get; init; }

    public static AudioResolverContext FromSettings(NoKernelSettings settings)
    {
        // The Devices initializer replaces the array the constructor built with
        // settings.SavedDevices itself, so the constructor's blank-id filtering does not apply
        // here.
        return new AudioResolverContext(
            settings.SelectedDeviceName,
            settings.SelectedDeviceId,
            settings.SavedDevices.Select(item => item.Name).ToArray(),
            settings.SavedDevices.Select(item => item.Id).ToArray())
        {
            Devices = settings.SavedDevices
        };
    }

    public bool MatchesSelected(
        IEnumerable<string> names,
        string endpointId,
        string pnpInstanceId,
        string bluetoothAddress)
    {
        return Matches(SelectedDeviceName, SelectedDeviceId, names, endpointId, pnpInstanceId, bluetoothAddress);
    }

    public bool MatchesSaved(
        IEnumerable<string> names,
        string endpointId,
        string pnpInstanceId,
        string bluetoothAddress)
    {
        // Pairs the raw arrays rather than Devices, so a saved entry with a blank id can still
        // match by name. Empty arrays give false.
        return SavedDeviceNames
            .ZipLongest(SavedDeviceIds)
            .Any(pair => Matches(
                pair.First ?? "",
                pair.Second ?? "",
                names,
                endpointId,
                pnpInstanceId,
                bluetoothAddress));
    }

    /// <summary>
    /// Yields only the four constructor values; Devices is not part of it.
    /// </summary>
    public void Deconstruct(
        out string SelectedDeviceName,
        out string SelectedDeviceId,
        out string[] SavedDeviceNames,
        out string[] SavedDeviceIds)
    {
        SelectedDeviceName = this.SelectedDeviceName;
        SelectedDeviceId = this.SelectedDeviceId;
        SavedDeviceNames = this.SavedDeviceNames;
        SavedDeviceIds = this.SavedDeviceIds;
    }

    private static bool Matches(
        string name,
        string id,
        IEnumerable<string> endpointNames,
        string endpointId,
        string pnpInstanceId,
        string bluetoothAddress)
    {
        // Name containment is tested in both directions, ignoring case: the endpoint name "AirPods
        // Pro" matches the saved name "airpods pro", and the saved name "AirPods Pro Case" matches
        // the endpoint name "AirPods Pro". An empty endpoint name is contained in any non-blank
        // name.
        if (!string.IsNullOrWhiteSpace(name) && endpointNames.Any(endpointName =>
                endpointName.Contains(name, StringComparison.OrdinalIgnoreCase) ||
                name.Contains(endpointName, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        // Only letters and digits are kept, so "AA:BB-CC" becomes "AABBCC". An id with no such
        // characters cannot match.
        var normalizedId = NormalizeId(id);
        if (string.IsNullOrWhiteSpace(normalizedId))
        {
            return false;
        }

        // The endpoint and PnP ids are normalized and searched for the saved id. The Bluetooth
        // address works the other way round: the normalized saved id must contain the address
        // exactly as given.
        return NormalizeId(endpointId).Contains(normalizedId, StringComparison.OrdinalIgnoreCase) ||
               NormalizeId(pnpInstanceId).Contains(normalizedId, StringComparison.OrdinalIgnoreCase) ||
               (!string.IsNullOrWhiteSpace(bluetoothAddress) &&
                normalizedId.Contains(bluetoothAddress, StringComparison.OrdinalIgnoreCase));
    }

    private static string NormalizeId(string value)
    {
        return new string(value.Where(char.IsLetterOrDigit).ToArray());
    }
}

internal static class EnumerablePairingExtensions
{
    /// <summary>
    /// Both enumerators advance on every step, and iteration stops only when both are exhausted.
    /// The shorter side yields default, so lengths 3 and 1 give 3 pairs, the last two with a
    /// default Second.
    /// </summary>
    public static IEnumerable<(T? First, T? Second)> ZipLongest<T>(this IEnumerable<T> left, IEnumerable<T> right)
    {
        using var leftEnumerator = left.GetEnumerator();
        using var rightEnumerator = right.GetEnumerator();
        while (true)
        {
            var leftMoved = leftEnumerator.MoveNext();
            var rightMoved = rightEnumerator.MoveNext();
            if (!leftMoved && !rightMoved)
            {
                yield break;
            }

            yield return (leftMoved ? leftEnumerator.Current : default, rightMoved ? rightEnumerator.Current : default);
        }
    }
}
