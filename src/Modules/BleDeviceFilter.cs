/*
 * Formats BLE device ids and signal strength for display, maps transport status strings to
 * localized text, filters devices by sensor type, and keeps an observable device list in step with
 * fresh scan results by updating, removing, adding and moving items rather than replacing the
 * list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace ValraDor.Modules;

public static class BleDeviceFilter
{
    /// <summary>
    /// Exactly 12 hex digits become colon-separated pairs, so "aabbccddeeff" becomes
    /// "aa:bb:cc:dd:ee:ff"; any other input is returned unchanged, and letter case is kept.
    /// </summary>
    public static string FormatDeviceId(string deviceId)
    {
        var compact = new string(deviceId.Where(Uri.IsHexDigit).ToArray());
        return compact.Length != 12 ? deviceId : string.Join(":", Enumerable.Range(0, 6).Select(i => compact.Substring(i * 2, 2)));
    }

    public static string FormatRssi(int? rssi) => rssi is null ? "n/a" : $"{rssi.Value} dBm";

    public static string NormalizeMac(string value) => new(value.Where(Uri.IsHexDigit).ToArray());

    /// <summary>
    /// Unknown status strings pass through untranslated.
    /// </summary>
    public static string TranslateStatus(string status) => status switch
    {
        "Scanning" => LanguageManager.GetString("BleScanningStatus"),
        "Connected" => LanguageManager.GetString("BleConnectedStatus"),
        "Connecting" => LanguageManager.GetString("BleConnectingStatus"),
        "Disconnected" => LanguageManager.GetString("BleDisconnectedStatus"),
        "Scan failed" => LanguageManager.GetString("BleScanFailedStatus"),
        "Device not found" => LanguageManager.GetString("BleDeviceNotFoundStatus"),
        "Connect timed out" => LanguageManager.GetString("BleConnectTimeoutStatus"),
        "Radio busy" => LanguageManager.GetString("BleRadioBusyStatus"),
        "UART characteristics not found" => LanguageManager.GetString("BleUartNotFoundStatus"),
        _ => status,
    };

    public static bool MatchesType(BleDeviceInfo device, IReadOnlyCollection<string> types)
    {
        // An empty type set means no filter. The "TH" type also accepts hardware ids 5 and 9,
        // whatever their sensor name.
        if (types.Count == 0)
            return true;
        var sensorType = device.Advertising?.SensorTypeName;
        if (sensorType is not null && types.Contains(sensorType))
            return true;
        return types.Contains("TH") && device.Advertising?.HardwareId is (byte)5 or (byte)9;
    }

    public static void Merge(ObservableCollection<BleDeviceInfo> target, IReadOnlyList<BleDeviceInfo> source)
    {
        // Devices are matched by case-insensitive DeviceId, and existing instances are updated in
        // place so bound items survive a refresh.
        var live = new Dictionary<string, BleDeviceInfo>(StringComparer.OrdinalIgnoreCase);
        foreach (var device in source)
            live[device.DeviceId] = device;
        // Walking backwards keeps RemoveAt from shifting entries that have not been visited yet.
        for (var i = target.Count - 1; i >= 0; i--)
        {
            if (live.TryGetValue(target[i].DeviceId, out var fresh))
            {
                target[i].ApplyLiveValues(fresh);
                live.Remove(target[i].DeviceId);
            }
            else
            {
                target.RemoveAt(i);
            }
        }
        // Devices left in the dictionary are new and are appended in source order.
        foreach (var device in source.Where(d => live.ContainsKey(d.DeviceId)))
            target.Add(device);
    }

    // Brings `target` into the order of `order` by moving items in place instead of rebuilding the list.
    public static void Reorder(ObservableCollection<BleDeviceInfo> target, IReadOnlyList<BleDeviceInfo> order)
    {
        // pos marks the end of the prefix already in order. Entries missing from target, or
        // already placed, are skipped. Example: [A,B,C] ordered as [C,A,B] moves C to 0, then A
        // and B are already in place.
        var pos = 0;
        for (var i = 0; i < order.Count; i++)
        {
            var from = target.IndexOf(order[i]);
            if (from >= pos)
            {
                if (from != pos)
                    target.Move(from, pos);
                pos++;
            }
        }
    }

    /// <summary>
    /// An unknown filter gives an empty list, which MatchesType treats as matching every device.
    /// </summary>
    public static IReadOnlyList<string> TypeNamesFor(string filter) =>
        filter switch
        {
            "TD" => ["TD"],
            "TW" => ["TW"],
            "DU" => ["DU"],
            "TH" => ["TH"],
            "TQ" => ["TQ"],
            _ => [],
        };
}
