/*
 * Runs a page of at most six BLE telemetry cards: advertising-only sensors, connected sensors and
 * ECB driver data cards. All cards share one ordered TelemetryCards list that the view binds to. A
 * picker lists scanned devices and refreshes each second from a timer, and again whenever a
 * filter, search or sort setting changes. Picking a device builds the matching card, subscribes to
 * its remove and move events and starts any connection in the background. Activate starts scanning
 * and reconnects offline connected sensors. Deactivate stops scanning, suspends connected sensors
 * and tears down every ECB driver card.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using ValraDor.Modules;

namespace ValraDor.MVVM.ViewModels;

public sealed class BleTelemetryViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// The limit counts sensors and ECB drivers together, as CanAdd shows.
    /// </summary>
    public const int MaxSensors = 6;

    private readonly Action _close;
    /// <summary>
    /// Started by Activate or OpenPicker and stopped only in Deactivate, so it keeps refreshing
    /// advertising cards after the picker is cancelled.
    /// </summary>
    private readonly DispatcherTimer _scanTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private bool _pickerOpen;
    /// <summary>
    /// ECB mode also sets connection mode, so PickDeviceAsync must test _ecbMode before
    /// _connectionMode.
    /// </summary>
    private bool _connectionMode;
    private bool _ecbMode;
    private string _status = string.Empty;
    private string _searchText = string.Empty;

    public ObservableCollection<BleTelemetrySensorViewModel> Sensors { get; } = [];
    public ObservableCollection<EcbDriverDataViewModel> EcbDrivers { get; } = [];
    /// <summary>
    /// Holds sensor and driver view models mixed, in display order; this order is what MoveCard
    /// changes and what RefreshMoveAvailability reads.
    /// </summary>
    public ObservableCollection<object> TelemetryCards { get; } = [];
    public ObservableCollection<BleDeviceInfo> PickerDevices { get; } = [];

    public BleTelemetryViewModel(Action close)
    {
        _close = close;
        // All three add commands share the same CanAdd limit.
        AddAdvertisingCommand = new RelayCommand(OpenAdvertisingPicker, () => CanAdd);
        AddConnectionCommand = new RelayCommand(OpenConnectionPicker, () => CanAdd);
        AddEcbDriverDataCommand = new RelayCommand(OpenEcbPicker, () => CanAdd);
        PickDeviceCommand = new AsyncRelayCommand<BleDeviceInfo>(PickDeviceAsync);
        CancelPickerCommand = new RelayCommand(() => IsPickerOpen = false);
        ScanCommand = new RelayCommand(StartScan);
        StopScanCommand = new RelayCommand(StopScan);
        RemoveSensorCommand = new RelayCommand<BleTelemetrySensorViewModel>(RemoveSensor);
        BackCommand = new RelayCommand(_close);
        _scanTimer.Tick += (_, _) => RefreshPicker();
        // Fills the picker at once if a BLE transport already exists; RefreshPicker returns early
        // when Ble.Instance is null.
        RefreshPicker();
    }

    public System.Windows.Input.ICommand AddAdvertisingCommand { get; }
    public System.Windows.Input.ICommand AddConnectionCommand { get; }
    public System.Windows.Input.ICommand AddEcbDriverDataCommand { get; }
    public System.Windows.Input.ICommand PickDeviceCommand { get; }
    public System.Windows.Input.ICommand CancelPickerCommand { get; }
    public System.Windows.Input.ICommand ScanCommand { get; }
    public System.Windows.Input.ICommand StopScanCommand { get; }
    public System.Windows.Input.ICommand RemoveSensorCommand { get; }
    public System.Windows.Input.ICommand BackCommand { get; }

    /// <summary>
    /// With 4 sensors and 2 drivers, 6 &lt; 6 is false, so adding is blocked.
    /// </summary>
    public bool CanAdd => Sensors.Count + EcbDrivers.Count < MaxSensors;
    public bool IsPickerOpen { get => _pickerOpen; private set => SetProperty(ref _pickerOpen, value); }
    public bool IsConnectionPicker => _connectionMode;
    public bool IsEcbPicker => _ecbMode;
    /// <summary>
    /// ECB mode takes precedence over connection mode when choosing the description key.
    /// </summary>
    public string PickerDescription => LanguageManager.GetString(_ecbMode ? "EcbDriverPickerDescription" : _connectionMode ? "BleTelemetryConnectDescription" : "BleTelemetryAdvertisingDescription");
    public string Status { get => _status; private set => SetProperty(ref _status, value); }
    private bool _isScanning;
    public bool IsScanning { get => _isScanning; private set => SetProperty(ref _isScanning, value); }
    /// <summary>
    /// Like the filter setters below, this refreshes the picker only when SetProperty reports an
    /// actual change.
    /// </summary>
    public string SearchText { get => _searchText; set { if (SetProperty(ref _searchText, value)) RefreshPicker(); } }
    /// <summary>
    /// All type filters start enabled; OnlyNearby starts off.
    /// </summary>
    private bool _filterTd = true, _filterTw = true, _filterDu = true, _filterTh = true, _filterTq = true, _onlyNearby;
    private bool _sortByName;

    public bool FilterTd { get => _filterTd; set { if (SetProperty(ref _filterTd, value)) RefreshPicker(); } }
    public bool FilterTw { get => _filterTw; set { if (SetProperty(ref _filterTw, value)) RefreshPicker(); } }
    public bool FilterDu { get => _filterDu; set { if (SetProperty(ref _filterDu, value)) RefreshPicker(); } }
    public bool FilterTh { get => _filterTh; set { if (SetProperty(ref _filterTh, value)) RefreshPicker(); } }
    public bool FilterTq { get => _filterTq; set { if (SetProperty(ref _filterTq, value)) RefreshPicker(); } }
    public bool OnlyNearby { get => _onlyNearby; set { if (SetProperty(ref _onlyNearby, value)) RefreshPicker(); } }
    public bool SortByName { get => _sortByName; set { if (SetProperty(ref _sortByName, value)) RefreshPicker(); } }
    /// <summary>
    /// Depends on PickerDevices.Count, so RefreshPicker raises its change notification by hand.
    /// </summary>
    public string FoundCountText => string.Format(CultureInfo.CurrentCulture, LanguageManager.GetString("BleFoundCount"), PickerDevices.Count);

    public void Activate()
    {
        Ble.Instance?.StartScan();
        IsScanning = true;
        _scanTimer.Start();
        RefreshPicker();
        // Reconnection runs without being awaited, so Activate returns while sensors are still
        // connecting.
        _ = ReconnectSavedSensorsAsync();
    }

    public void Deactivate()
    {
        _scanTimer.Stop();
        IsPickerOpen = false;
        Ble.Instance?.StopScan();
        IsScanning = false;
        // Advertising sensors have no link to suspend; connected sensors stay in Sensors so
        // Activate can reconnect them later.
        foreach (BleTelemetrySensorViewModel sensor in Sensors.Where(sensor => !sensor.IsAdvertising))
            sensor.SuspendConnection();
        // Unlike sensors, ECB driver cards are not kept across deactivation: each is unsubscribed,
        // disposed and removed from the card list.
        foreach (EcbDriverDataViewModel driver in EcbDrivers.ToList())
        {
            driver.RemoveRequested -= RemoveEcbDriver;
            driver.MoveRequested -= MoveEcbDriver;
            driver.Dispose();
            TelemetryCards.Remove(driver);
        }
        EcbDrivers.Clear();
        RefreshMoveAvailability();
        OnPropertyChanged(nameof(CanAdd));
    }

    /// <summary>
    /// Deactivate runs first, so scanning stops and drivers are already torn down before the
    /// sensors are disposed.
    /// </summary>
    public void Dispose()
    {
        Deactivate();
        foreach (BleTelemetrySensorViewModel sensor in Sensors)
            sensor.Dispose();
        foreach (EcbDriverDataViewModel driver in EcbDrivers)
            driver.Dispose();
    }

    private void OpenAdvertisingPicker() { _ecbMode = false; OpenPicker(false); }
    private void OpenConnectionPicker() { _ecbMode = false; OpenPicker(true); }
    /// <summary>
    /// The ECB picker also opens in connection mode.
    /// </summary>
    private void OpenEcbPicker() { _ecbMode = true; OpenPicker(true); }

    /// <summary>
    /// Unlike Activate and OpenPicker, this does not start the refresh timer.
    /// </summary>
    private void StartScan()
    {
        Ble.Instance?.StartScan();
        IsScanning = true;
        RefreshPicker();
    }

    private void StopScan()
    {
        Ble.Instance?.StopScan();
        IsScanning = false;
    }

    private void OpenPicker(bool connection)
    {
        // At the limit, the picker stays closed and only a status message is shown.
        if (!CanAdd)
        {
            Status = LanguageManager.GetString("BleTelemetryLimitReached");
            return;
        }
        // The caller sets _ecbMode beforehand; these notifications let the view switch its layout
        // and description.
        _connectionMode = connection;
        OnPropertyChanged(nameof(IsConnectionPicker));
        OnPropertyChanged(nameof(IsEcbPicker));
        OnPropertyChanged(nameof(PickerDescription));
        IsPickerOpen = true;
        Ble.Instance?.StartScan();
        IsScanning = true;
        _scanTimer.Start();
        RefreshPicker();
    }

    private Task PickDeviceAsync(BleDeviceInfo? device)
    {
        // Checks the limit again at pick time; a null device or a full page is silently ignored.
        if (device == null || !CanAdd) return Task.CompletedTask;
        IsPickerOpen = false;
        if (_ecbMode)
        {
            // Resets ECB mode so the next picker opens in the mode its command sets.
            _ecbMode = false;
            // Each ECB card gets its own link; if none can be created, no card is added and the
            // failure shows in Status.
            IBleTransport? link = Ble.CreateLink();
            if (link == null)
            {
                Status = LanguageManager.GetString("BleTelemetryConnectionFailed");
                return Task.CompletedTask;
            }

            EcbDriverDataViewModel driver = new(device, link);
            driver.RemoveRequested += RemoveEcbDriver;
            driver.MoveRequested += MoveEcbDriver;
            EcbDrivers.Add(driver);
            TelemetryCards.Add(driver);
            RefreshMoveAvailability();
            OnPropertyChanged(nameof(CanAdd));
            // The card is shown before its connection completes.
            _ = driver.ConnectAsync();
        }
        else if (!_connectionMode)
        {
            // Advertising sensors need no link; RefreshPicker keeps them updated from scan
            // results.
            AddSensor(new BleTelemetrySensorViewModel(device));
        }
        else
        {
            IBleTransport? link = Ble.CreateLink();
            if (link == null)
            {
                Status = LanguageManager.GetString("BleTelemetryConnectionFailed");
                return Task.CompletedTask;
            }
            // A connected sensor wraps a configurator over a fresh link, with the picked device
            // preselected.
            BleConfiguratorViewModel manager = new(link, BleConfiguratorViewModel.LocalGaInterval, null, false, null, true, true, false);
            manager.SelectedDevice = device;
            BleTelemetrySensorViewModel sensor = new(device, manager);
            AddSensor(sensor);
            // Runs in the background; a failed connect only sets Status and leaves the card in
            // place.
            _ = ConnectAddedSensorAsync(sensor);
        }
        return Task.CompletedTask;
    }

    private async Task ConnectAddedSensorAsync(BleTelemetrySensorViewModel sensor)
    {
        // ConnectAsync returns false on failure.
        if (!await sensor.ConnectAsync())
            Status = LanguageManager.GetString("BleTelemetryConnectionFailed");
    }

    private void AddSensor(BleTelemetrySensorViewModel sensor)
    {
        // These subscriptions let the card ask this view model to remove or reorder it.
        sensor.RemoveRequested += RemoveSensor;
        sensor.MoveRequested += MoveSensor;
        Sensors.Add(sensor);
        TelemetryCards.Add(sensor);
        RefreshMoveAvailability();
        OnPropertyChanged(nameof(CanAdd));
    }

    private void RemoveSensor(BleTelemetrySensorViewModel? sensor)
    {
        // Remove returns false for a card not in the list, so a repeated request does nothing.
        if (sensor == null || !Sensors.Remove(sensor)) return;
        sensor.RemoveRequested -= RemoveSensor;
        sensor.MoveRequested -= MoveSensor;
        sensor.Dispose();
        TelemetryCards.Remove(sensor);
        RefreshMoveAvailability();
        OnPropertyChanged(nameof(CanAdd));
    }

    private void RemoveEcbDriver(EcbDriverDataViewModel? driver)
    {
        if (driver == null || !EcbDrivers.Remove(driver)) return;
        driver.RemoveRequested -= RemoveEcbDriver;
        driver.MoveRequested -= MoveEcbDriver;
        driver.Dispose();
        TelemetryCards.Remove(driver);
        RefreshMoveAvailability();
        OnPropertyChanged(nameof(CanAdd));
    }

    private void RefreshPicker()
    {
        IBleTransport? ble = Ble.Instance;
        if (ble == null) return;
        // Case-insensitive set of already added device IDs, used to hide those devices from the
        // picker.
        HashSet<string> existing = new(Sensors.Select(s => s.DeviceId).Concat(EcbDrivers.Select(s => s.DeviceId)), StringComparer.OrdinalIgnoreCase);
        IReadOnlyList<BleDeviceInfo> devices = ble.GetDevices();
        // Advertising cards take the latest scan entry when their device is present; otherwise
        // only their age display is refreshed.
        foreach (BleTelemetrySensorViewModel sensor in Sensors.Where(sensor => sensor.IsAdvertising))
        {
            BleDeviceInfo? current = devices.FirstOrDefault(device => string.Equals(device.DeviceId, sensor.DeviceId, StringComparison.OrdinalIgnoreCase));
            if (current != null)
                sensor.RefreshAdvertising(current);
            else
                sensor.RefreshAdvertisingAge();
        }
        // Drivers absent from the scan are left unchanged.
        foreach (EcbDriverDataViewModel driver in EcbDrivers)
        {
            BleDeviceInfo? current = devices.FirstOrDefault(device => string.Equals(device.DeviceId, driver.DeviceId, StringComparison.OrdinalIgnoreCase));
            if (current != null) driver.RefreshAdvertisement(current);
        }
        IReadOnlyCollection<string> types = ActiveTypes();
        // In ECB mode, only ECB devices are kept and the type filters are ignored. Otherwise,
        // Tordarix packets must match an active type, so with every type filter off nothing is
        // listed. OnlyNearby drops null RSSI. RSSI -50, -80 and null sort as -50, -80, then null,
        // after the optional name order. Results are copies with a combined display line.
        List<BleDeviceInfo> filtered = devices.Where(d => _ecbMode ? EcbDriverDataParser.IsEcbDevice(d) : d.Advertising?.IsTordarixPacket == true).Where(d => _ecbMode || types.Count > 0 && BleDeviceFilter.MatchesType(d, types))
            .Where(d => !OnlyNearby || d.Rssi is >= -70).Where(d => string.IsNullOrWhiteSpace(SearchText) ||
                d.CardName.Contains(SearchText.Trim(), StringComparison.OrdinalIgnoreCase) ||
                d.CardMac.Contains(SearchText.Trim(), StringComparison.OrdinalIgnoreCase) ||
                d.CardType.Contains(SearchText.Trim(), StringComparison.OrdinalIgnoreCase))
            .Where(d => !existing.Contains(d.DeviceId)).OrderBy(d => SortByName ? d.CardName : string.Empty).ThenByDescending(d => d.Rssi ?? int.MinValue)
            .Select(d => new BleDeviceInfo { DeviceId = d.DeviceId, Name = d.Name, DisplayName = $"{d.CardName}   {d.CardMac}   {d.CardRssi}   {d.CardType}", Rssi = d.Rssi, Advertising = d.Advertising, Seen = d.Seen })
            .ToList();
        BleDeviceFilter.Merge(PickerDevices, filtered);
        // Drops any already added device that the merge left in the bound list.
        foreach (BleDeviceInfo existingDevice in PickerDevices.Where(d => existing.Contains(d.DeviceId)).ToList()) PickerDevices.Remove(existingDevice);
        // PickerDevices changes do not notify FoundCountText by themselves.
        OnPropertyChanged(nameof(FoundCountText));
    }

    private void MoveSensor(BleTelemetrySensorViewModel sensor, int offset)
    {
        MoveCard(sensor, offset);
    }

    private void MoveEcbDriver(EcbDriverDataViewModel driver, int offset)
    {
        MoveCard(driver, offset);
    }

    private void MoveCard(object card, int offset)
    {
        // With 3 cards, moving index 2 by +1 gives target 3, which is out of range, so the move is
        // ignored.
        int current = TelemetryCards.IndexOf(card), target = current + offset;
        // A card not in the list has index -1 and is also ignored.
        if (current < 0 || target < 0 || target >= TelemetryCards.Count) return;
        TelemetryCards.Move(current, target);
        RefreshMoveAvailability();
    }

    /// <summary>
    /// With 3 cards, index 0 can move only down, index 1 either way and index 2 only up.
    /// </summary>
    private void RefreshMoveAvailability()
    {
        for (int i = 0; i < TelemetryCards.Count; i++)
        {
            switch (TelemetryCards[i])
            {
                case BleTelemetrySensorViewModel sensor:
                    sensor.SetMoveAvailability(i > 0, i < TelemetryCards.Count - 1);
                    break;
                case EcbDriverDataViewModel driver:
                    driver.SetMoveAvailability(i > 0, i < TelemetryCards.Count - 1);
                    break;
            }
        }
    }

    /// <summary>
    /// Union of type names for each enabled filter group, compared case-insensitively.
    /// </summary>
    private IReadOnlyCollection<string> ActiveTypes()
    {
        HashSet<string> types = new(StringComparer.OrdinalIgnoreCase);
        if (FilterTd) foreach (string type in BleDeviceFilter.TypeNamesFor("TD")) types.Add(type);
        if (FilterTw) foreach (string type in BleDeviceFilter.TypeNamesFor("TW")) types.Add(type);
        if (FilterDu) foreach (string type in BleDeviceFilter.TypeNamesFor("DU")) types.Add(type);
        if (FilterTh) foreach (string type in BleDeviceFilter.TypeNamesFor("TH")) types.Add(type);
        if (FilterTq) foreach (string type in BleDeviceFilter.TypeNamesFor("TQ")) types.Add(type);
        return types;
    }

    private async Task ReconnectSavedSensorsAsync()
    {
        // Takes a snapshot with ToList because the collection can change between awaits; only
        // offline connected sensors are retried, one at a time.
        foreach (BleTelemetrySensorViewModel sensor in Sensors.Where(sensor => !sensor.IsAdvertising && sensor.IsOffline).ToList())
            await sensor.ConnectAsync();
    }
}
