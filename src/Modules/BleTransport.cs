/*
 * Runs a single Windows BLE transport that scans advertisements into a per-address cache and hands
 * out connection links. The watcher callback merges each packet into the cache, and GetDevices
 * prunes stale entries and returns the rest sorted by signal strength. A primary BleLink serves
 * the transport's own connect, send and disconnect calls, and its text and status events are
 * forwarded to the transport's events. Every link, including those from CreateLink, gets the same
 * one-slot semaphore and is tracked until it removes itself. Dispose and ShutdownAsync stop
 * scanning and then reach every link still tracked.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Devices.Bluetooth.Advertisement;

namespace ValraDor.Modules;

[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041.0")]
public sealed class BleTransport : IBleTransport, IDisposable, BleLink.IScanSource
{
    /// <summary>
    /// The update path in OnAdvertisementReceived replaces an entry with a new instance instead of
    /// mutating it, which lets GetDevices remove an entry only if it is still the same one.
    /// </summary>
    private sealed class AdvEntry
    {
        public string? Name { get; set; }
        public short Rssi { get; set; }
        public DateTimeOffset Seen { get; set; }
        public BleAdvertisingParseResult? Advertising { get; set; }
        /// <summary>
        /// Capped at 2; a device is reported as having a service UUID while this stays below 2, so
        /// one packet without UUIDs is tolerated and two in a row are not.
        /// </summary>
        public int ConsecutivePacketsWithoutServiceUuid { get; set; }
    }

    /// <summary>
    /// Advertisement watcher results older than this are dropped from the device list.
    /// </summary>
    private static readonly TimeSpan DeviceTtl = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Process-wide gate shared by all links created by this transport.
    /// </summary>
    private static readonly SemaphoreSlim SharedConnectGate = new(1, 1);

    /// <summary>
    /// The private constructor makes this the only instance.
    /// </summary>
    public static BleTransport Instance { get; } = new();

    private readonly BleLink _primary;
    /// <summary>
    /// Active scanning also collects scan responses, which can carry a local name missing from the
    /// main advertisement.
    /// </summary>
    private readonly BluetoothLEAdvertisementWatcher _watcher = new()
    {
        ScanningMode = Windows.Devices.Bluetooth.Advertisement.BluetoothLEScanningMode.Active
    };
    /// <summary>
    /// Keyed by the 64-bit Bluetooth address.
    /// </summary>
    private readonly ConcurrentDictionary<ulong, AdvEntry> _adverts = new();
    /// <summary>
    /// Used as a concurrent set of live links; the byte value is never read.
    /// </summary>
    private readonly ConcurrentDictionary<BleLink, byte> _links = new();

    private BleTransport()
    {
        _watcher.Received += OnAdvertisementReceived;
        _primary = CreateTrackedLink();
        // Only the primary link's events are forwarded; links returned by CreateLink raise their
        // own events only.
        _primary.TextReceived += (text, bytes) => TextReceived?.Invoke(text, bytes);
        _primary.StatusChanged += status => StatusChanged?.Invoke(status);
    }

    public IBleTransport CreateLink()
        => CreateTrackedLink();

    private BleLink CreateTrackedLink()
    {
        BleLink? link = null;
        // The variable is declared first so the removal callback can capture it; the callback runs
        // only after the assignment, so link! is the constructed instance.
        link = new BleLink(this, SharedConnectGate, () => _links.TryRemove(link!, out _));
        _links.TryAdd(link, 0);
        return link;
    }

    public static async Task<BleAvailabilityResult> GetBluetoothAvailabilityAsync()
    {
        try
        {
            var radios = (await Windows.Devices.Radios.Radio.GetRadiosAsync())
                .Where(radio => radio.Kind == Windows.Devices.Radios.RadioKind.Bluetooth)
                .ToArray();
            var radioPresent = radios.Length > 0;
            // A radio counts as enabled in any state other than Disabled.
            var radioEnabled = radios.Any(radio => radio.State != Windows.Devices.Radios.RadioState.Disabled);
            // The adapter and low-energy checks are skipped when no radio is enabled, so they
            // count as absent.
            var adapter = radioEnabled
                ? await Windows.Devices.Bluetooth.BluetoothAdapter.GetDefaultAsync()
                : null;
            var lowEnergyAvailable = radioEnabled && await InTheHand.Bluetooth.Bluetooth.GetAvailabilityAsync();

            return BleAvailabilityClassifier.FromFacts(
                radioPresent,
                radioEnabled,
                adapter != null,
                adapter?.IsLowEnergySupported == true,
                lowEnergyAvailable);
        }
        catch
        {
            // Any failure during the checks is reported as Unavailable instead of thrown.
            return new BleAvailabilityResult(BleAvailability.Unavailable);
        }
    }

    public void StartScan()
    {
        try
        {
            _watcher.Start();
            StatusChanged?.Invoke("Scanning");
        }
        catch
        {
            // Start errors are reported only through StatusChanged; callers get no exception.
            StatusChanged?.Invoke("Scan failed");
        }
    }

    public void StopScan()
    {
        try
        {
            _watcher.Stop();
        }
        catch
        {
            // ignored
        }

        // After stopping, the status reflects the primary link's connection state, even if Stop
        // failed.
        StatusChanged?.Invoke(IsConnected ? "Connected" : "Disconnected");
    }

    public IReadOnlyList<BleDeviceInfo> GetDevices()
    {
        var cutoff = DateTimeOffset.UtcNow - DeviceTtl;
        foreach (var item in _adverts)
        {
            var key = item.Key;
            var value = item.Value;
            if (value.Seen < cutoff)
            {
                // The key-value overload removes the entry only if it is still the stale instance,
                // so a fresh packet stored concurrently is not thrown away.
                _adverts.TryRemove(new KeyValuePair<ulong, AdvEntry>(key, value));
            }
        }

        // Filters again with the same cutoff, since the cache can change between the pruning loop
        // and this query.
        return _adverts
            .Where(item => item.Value.Seen >= cutoff)
            .Select(item => new BleDeviceInfo
            {
                DeviceId = item.Key.ToString("X", CultureInfo.InvariantCulture),
                Name = string.IsNullOrWhiteSpace(item.Value.Name) ? "(unnamed)" : item.Value.Name,
                Rssi = item.Value.Rssi,
                Advertising = item.Value.Advertising,
                HasServiceUuid = item.Value.ConsecutivePacketsWithoutServiceUuid < 2,
                Seen = item.Value.Seen
            })
            .OrderByDescending(x => x.Rssi ?? short.MinValue)
            .ToList();
    }

    public event Action<string, byte[]>? TextReceived;
    public event Action<string>? StatusChanged;

    public bool IsConnected => _primary.IsConnected;

    /// <summary>
    /// The shared BLE transport supports foreground discovery advertisements.
    /// </summary>
    public bool SupportsScan => true;

    public Task<bool> ConnectAsync(string deviceId)
        => _primary.ConnectAsync(deviceId);

    public void CancelConnectAttempt() => _primary.CancelConnectAttempt();

    public void Disconnect() => _primary.Disconnect();

    public Task<bool> SendTextAsync(string text, bool appendCrLf)
        => _primary.SendTextAsync(text, appendCrLf);

    private void OnAdvertisementReceived(
        BluetoothLEAdvertisementWatcher sender,
        BluetoothLEAdvertisementReceivedEventArgs args)
    {
        var name = args.Advertisement?.LocalName;
        var advertising = ParseAdvertising(args.Advertisement);
        // When Advertisement is null the lifted comparison is false, so the packet counts as
        // having no service UUID.
        var hasServiceUuid = args.Advertisement?.ServiceUuids.Count > 0;
        var receivedAt = DateTimeOffset.UtcNow;

        // RSSI and time are always refreshed, while a blank name or failed parse keeps the earlier
        // value; the UUID counter runs 0, 1, 2, 2 over packets without UUIDs and resets to 0 on
        // one with them.
        _adverts.AddOrUpdate(
            args.BluetoothAddress,
            _ => new AdvEntry
            {
                Name = name,
                Rssi = args.RawSignalStrengthInDBm,
                Seen = receivedAt,
                Advertising = advertising,
                ConsecutivePacketsWithoutServiceUuid = hasServiceUuid ? 0 : 1
            },
            (_, entry) => new AdvEntry
            {
                Name = string.IsNullOrWhiteSpace(name) ? entry.Name : name,
                Rssi = args.RawSignalStrengthInDBm,
                Seen = receivedAt,
                Advertising = advertising ?? entry.Advertising,
                ConsecutivePacketsWithoutServiceUuid = hasServiceUuid
                    ? 0
                    : Math.Min(entry.ConsecutivePacketsWithoutServiceUuid + 1, 2)
            });
    }

    private static BleAdvertisingParseResult? ParseAdvertising(BluetoothLEAdvertisement? advertisement)
    {
        if (advertisement == null)
        {
            return null;
        }

        // Parsed manufacturer data is tried first, and the first non-null parse wins.
        foreach (var manufacturerData in advertisement.ManufacturerData)
        {
            var data = manufacturerData.Data?.ToArray() ?? [];
            var parsed = BleAdvertisingParser.ParseManufacturerData(manufacturerData.CompanyId, data);
            if (parsed != null)
            {
                return parsed;
            }
        }

        foreach (var section in advertisement.DataSections)
        {
            // Falls back to raw sections of type 0xFF, the Manufacturer Specific Data type in the
            // Bluetooth advertising format.
            if (section.DataType != 0xFF)
            {
                continue;
            }

            var data = section.Data?.ToArray() ?? [];
            var parsed = BleAdvertisingParser.ParseAdvertisementSection(data);
            if (parsed != null)
            {
                return parsed;
            }
        }

        return null;
    }

    public void Dispose()
    {
        StopScan();
        // Iterates a snapshot because disposing a link can run its callback, which removes it from
        // _links.
        foreach (var link in _links.Keys.ToArray())
        {
            link.Dispose();
        }

        try
        {
            _watcher.Received -= OnAdvertisementReceived;
        }
        catch
        {
            // ignored
        }
    }

    public async Task ShutdownAsync()
    {
        StopScan();
        // Stops scanning and shuts down every tracked link in parallel; unlike Dispose it leaves
        // the watcher subscription in place.
        await Task.WhenAll(_links.Keys.ToArray().Select(link => link.ShutdownAsync())).ConfigureAwait(false);
    }
}
