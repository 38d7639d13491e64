/*
 * Drives a Bluetooth LE screen with three panels, shown through the ShowScan, ShowConsole and
 * ShowAdvertising flags, which SetPanels switches together: scanning with filters, a text console
 * for a connected device, and a live view of one device's advertising data. A one-second timer
 * calls RefreshDevices, which pulls the device list from the Ble singleton, filters and RSSI-sorts
 * it, merges it into Devices, and refreshes the console header and advertising monitor. Ble events
 * may arrive on another thread, so the handlers post their work to the UI dispatcher. The
 * _disconnectExpected flag separates user-driven disconnects from dropped links, and only dropped
 * links go to ConnectionRecovery.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using ValraDor.Modules;

namespace ValraDor.MVVM.ViewModels;

public class BleViewModel : ViewModelBase
{
    /// <summary>
    /// Line cap passed to TerminalScrollback.Append, so LogText stays bounded however much data
    /// streams in.
    /// </summary>
    private const int MaxLogLines = 2000;
    /// <summary>
    /// Scanning, a successful connect and opening the advertising monitor start this timer; only
    /// StopScan stops it.
    /// </summary>
    private readonly DispatcherTimer _devicesTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Set before a connect attempt and cleared on failure or disconnect. RefreshDevices swaps it
    /// for the latest snapshot so the header RSSI stays current.
    /// </summary>
    private BleDeviceInfo? _connectedDevice;
    /// <summary>
    /// Device shown in the advertising panel; while null, UpdateAdvertisingMonitor does nothing.
    /// </summary>
    private BleDeviceInfo? _advertisingMonitorDevice;
    /// <summary>
    /// Written in OnStatusChanged before the dispatcher post and read later on the UI thread;
    /// volatile makes those reads see the latest write.
    /// </summary>
    private volatile string _lastStatus = string.Empty;
    /// <summary>
    /// True while a connect or disconnect is under way. OnStatusChanged clears it once the link
    /// reports connected, and while it is true a non-connected status raises no recovery prompt.
    /// </summary>
    private bool _disconnectExpected;

    private bool _showScan = true;
    private bool _showConsole;
    private bool _showAdvertising;

    private BleDeviceInfo? _selectedDevice;
    private string _nameFilter = string.Empty;
    private string _macFilter = string.Empty;
    /// <summary>
    /// The default matches the initial RssiLabel text of "-100 dBm".
    /// </summary>
    private double _minRssi = -100;
    private string _commandText = string.Empty;
    private bool _appendCrLf = true;
    private string _logText = string.Empty;
    private string _scanStatus = string.Empty;
    private string _connectedName = string.Empty;
    private string _connectedStatus = string.Empty;
    private string _rssiText = string.Empty;
    private string _advTitle = string.Empty;
    private string _advSubtitle = string.Empty;
    private string _advRssi = string.Empty;
    private string _advSensorType = string.Empty;
    private string _advLastSeen = string.Empty;
    private string _advStatus = string.Empty;
    private string _advRaw = string.Empty;

    /// <summary>
    /// Ble events are wired up only if Ble.Instance exists when the view model is built; otherwise
    /// no received text or status ever reaches this view model.
    /// </summary>
    public BleViewModel()
    {
        ScanCommand = new RelayCommand(StartScan);
        StopScanCommand = new RelayCommand(StopScan);
        ConnectCommand = new RelayCommand(async () => await ConnectAsync());
        DisconnectCommand = new RelayCommand(Disconnect);
        SendCommand = new RelayCommand(async () => await SendAsync());
        ClearCommand = new RelayCommand(() => LogText = string.Empty);
        CheckAdvertisingCommand = new RelayCommand<object?>(CheckAdvertising);
        AdvertisingBackCommand = new RelayCommand(AdvertisingBack);
        // Sets the backing field directly, because no view is bound yet to need a change
        // notification.
        _scanStatus = T("BleIdleStatus");

        _devicesTimer.Tick += (_, _) => RefreshDevices();
        UpdateRssiLabel();

        var ble = Ble.Instance;
        if (ble != null)
        {
            ble.TextReceived += OnTextReceived;
            ble.StatusChanged += OnStatusChanged;
        }
        AppBus.LanguageChanged += LangChange;

        RefreshDevices();
    }

    public bool IsSupported => Ble.IsSupported;

    public bool ShowScan
    {
        get => _showScan;
        set => SetProperty(ref _showScan, value);
    }

    public bool ShowConsole
    {
        get => _showConsole;
        set => SetProperty(ref _showConsole, value);
    }

    public bool ShowAdvertising
    {
        get => _showAdvertising;
        set => SetProperty(ref _showAdvertising, value);
    }

    public BleDeviceInfo? SelectedDevice
    {
        get => _selectedDevice;
        set => SetProperty(ref _selectedDevice, value);
    }

    public string NameFilter
    {
        get => _nameFilter;
        set
        {
            // Changing a filter also reorders the list, since merging alone may leave rows in
            // their previous order.
            if (SetProperty(ref _nameFilter, value))
                RefreshDevices(reorder: true);
        }
    }

    public string MacFilter
    {
        get => _macFilter;
        set
        {
            if (SetProperty(ref _macFilter, value))
                RefreshDevices(reorder: true);
        }
    }

    public double MinRssi
    {
        get => _minRssi;
        set
        {
            if (SetProperty(ref _minRssi, value))
            {
                UpdateRssiLabel();
                RefreshDevices(reorder: true);
            }
        }
    }

    public string CommandText
    {
        get => _commandText;
        set => SetProperty(ref _commandText, value);
    }

    public bool AppendCrLf
    {
        get => _appendCrLf;
        set => SetProperty(ref _appendCrLf, value);
    }

    public string LogText
    {
        get => _logText;
        set => SetProperty(ref _logText, value);
    }

    public string ScanStatus
    {
        get => _scanStatus;
        set => SetProperty(ref _scanStatus, value);
    }

    public string ConnectedName
    {
        get => _connectedName;
        set => SetProperty(ref _connectedName, value);
    }

    public string ConnectedStatus
    {
        get => _connectedStatus;
        set => SetProperty(ref _connectedStatus, value);
    }

    public string RssiText
    {
        get => _rssiText;
        set => SetProperty(ref _rssiText, value);
    }

    public string AdvTitle
    {
        get => _advTitle;
        set => SetProperty(ref _advTitle, value);
    }

    public string AdvSubtitle
    {
        get => _advSubtitle;
        set => SetProperty(ref _advSubtitle, value);
    }

    public string AdvRssi
    {
        get => _advRssi;
        set => SetProperty(ref _advRssi, value);
    }

    public string AdvSensorType
    {
        get => _advSensorType;
        set => SetProperty(ref _advSensorType, value);
    }

    public string AdvLastSeen
    {
        get => _advLastSeen;
        set => SetProperty(ref _advLastSeen, value);
    }

    public string AdvStatus
    {
        get => _advStatus;
        set => SetProperty(ref _advStatus, value);
    }

    public string AdvRaw
    {
        get => _advRaw;
        set => SetProperty(ref _advRaw, value);
    }

    public ObservableCollection<BleDeviceInfo> Devices { get; } = new();

    public ObservableCollection<BleAdvertisingField> AdvertisingFields { get; } = new();

    public ICommand ScanCommand { get; }
    public ICommand StopScanCommand { get; }
    public ICommand ConnectCommand { get; }
    public ICommand DisconnectCommand { get; }
    public ICommand SendCommand { get; }
    public ICommand ClearCommand { get; }
    public ICommand CheckAdvertisingCommand { get; }
    public ICommand AdvertisingBackCommand { get; }
    /// <summary>
    /// The setter is private, so UpdateRssiLabel raises the change notification by hand.
    /// </summary>
    public string RssiLabel { get; private set; } = "-100 dBm";

    private void StartScan()
    {
        Ble.Instance?.StartScan();
        _devicesTimer.Start();
        ScanStatus = T("BleScanningStatus");
        RefreshDevices(reorder: true);
    }

    private void StopScan()
    {
        Ble.Instance?.StopScan();
        _devicesTimer.Stop();
        ScanStatus = T("BleStoppedStatus");
        RefreshDevices();
    }

    /// <summary>
    /// Does nothing without a Ble instance or a selected device. A failed attempt goes back to the
    /// scan panel and is reported with wasConnected false.
    /// </summary>
    private async Task ConnectAsync()
    {
        if (Ble.Instance == null || SelectedDevice == null)
            return;

        _connectedDevice = SelectedDevice;
        // Raised before awaiting, so a disconnected status during the attempt does not also prompt
        // recovery; this method reports the failure itself.
        _disconnectExpected = true;
        var ok = await Ble.Instance.ConnectAsync(SelectedDevice.DeviceId);
        if (ok)
        {
            SetPanels(scan: false, console: true, advertising: false);
            AppendLog(Encoding.ASCII.GetBytes(T("BleConnectedLog") + " " + _connectedDevice.Name), sent: false);
            _devicesTimer.Start();
            UpdateConnectedHeader();
            return;
        }

        // Captured before the field is cleared so the failure report can still name the device and
        // reconnect to it.
        var failedDevice = _connectedDevice;
        _connectedDevice = null;
        SetPanels(scan: true, console: false, advertising: false);
        ReportConnectionFailure(failedDevice, wasConnected: false);
    }

    private void Disconnect()
    {
        _disconnectExpected = true;
        Ble.Instance?.Disconnect();
        _connectedDevice = null;
        SetPanels(scan: true, console: false, advertising: false);
    }

    /// <summary>
    /// An empty status or the raw "Disconnected" gives the generic dropped-connection reason; any
    /// other status is translated. A retry action is offered only when a device is known, and it
    /// runs ReconnectAsync on the UI thread.
    /// </summary>
    private void ReportConnectionFailure(BleDeviceInfo? device, bool wasConnected)
    {
        var reason = string.IsNullOrWhiteSpace(_lastStatus) || _lastStatus == "Disconnected"
            ? T("BleConnectionDroppedReason")
            : TranslateStatus(_lastStatus);

        ConnectionRecovery.Report(
            new ConnectionFailure(string.IsNullOrWhiteSpace(device?.Name) ? T("BleSensor") : device!.Name, reason, wasConnected),
            device == null ? null : () => OnUiThreadAsync(() => ReconnectAsync(device)),
            onGiveUp: null);
    }

    /// <summary>
    /// Prefers the current list entry with the same DeviceId (case-insensitive) so the retry uses
    /// fresh data, and falls back to the stored device if it is no longer listed.
    /// </summary>
    private Task ReconnectAsync(BleDeviceInfo device)
    {
        SelectedDevice = Devices.FirstOrDefault(d =>
            string.Equals(d.DeviceId, device.DeviceId, StringComparison.OrdinalIgnoreCase)) ?? device;
        return ConnectAsync();
    }

    /// <summary>
    /// AppendCrLf is read into a local first, so the logged text matches what was sent even if the
    /// toggle changes during the await. The log is written and the input cleared only if the send
    /// reports success.
    /// </summary>
    private async Task SendAsync()
    {
        if (Ble.Instance == null || string.IsNullOrEmpty(CommandText))
            return;

        var appendCrLf = AppendCrLf;
        if (await Ble.Instance.SendTextAsync(CommandText, appendCrLf))
        {
            var text = CommandText + (appendCrLf ? "\r\n" : string.Empty);
            AppendLog(Encoding.ASCII.GetBytes(text), sent: true);
            CommandText = string.Empty;
        }
    }

    /// <summary>
    /// The parameter comes from the view; anything that is not a BleDeviceInfo is ignored. Scanning
    /// and the timer are started so advertising packets keep refreshing the panel.
    /// </summary>
    private void CheckAdvertising(object? parameter)
    {
        if (parameter is not BleDeviceInfo device)
            return;

        _advertisingMonitorDevice = device;
        Ble.Instance?.StartScan();
        _devicesTimer.Start();
        SetPanels(scan: false, console: false, advertising: true);
        UpdateAdvertisingMonitor();
    }

    /// <summary>
    /// Returns to the console if a link is still up, otherwise to the scan panel.
    /// </summary>
    private void AdvertisingBack()
    {
        _advertisingMonitorDevice = null;
        var connected = Ble.Instance?.IsConnected == true;
        SetPanels(scan: !connected, console: connected, advertising: false);
    }

    /// <summary>
    /// Each result is copied into a new BleDeviceInfo whose DisplayName is the formatted row
    /// header, sorted by RSSI descending, with null RSSI sorting last as -32768. For example, RSSI
    /// values -40 and -70 give the order -40 then -70.
    /// </summary>
    private void RefreshDevices(bool reorder = false)
    {
        if (Ble.Instance == null)
            return;

        var src = ApplyFilters(Ble.Instance.GetDevices())
            .OrderByDescending(d => d.Rssi ?? -32768)
            .Select(d => new BleDeviceInfo
            {
                DeviceId = d.DeviceId,
                Name = d.Name,
                DisplayName = FormatSearchRowHeader(d),
                Rssi = d.Rssi,
                Advertising = d.Advertising,
                Seen = d.Seen
            })
            .ToList();

        // Merging updates the bound collection in place rather than replacing it. A separate
        // Reorder runs only when asked, so timer ticks do not reshuffle rows under the user.
        BleDeviceFilter.Merge(Devices, src);
        if (reorder)
            BleDeviceFilter.Reorder(Devices, Devices.OrderByDescending(d => d.Rssi ?? -32768).ToList());

        // Matched by DeviceId with plain == here, unlike the case-insensitive matches elsewhere in
        // this class.
        if (_connectedDevice != null)
        {
            var refreshed = Ble.Instance.GetDevices()
                .FirstOrDefault(d => d.DeviceId == _connectedDevice.DeviceId);
            if (refreshed != null)
                _connectedDevice = refreshed;
        }

        UpdateConnectedHeader();
        UpdateAdvertisingMonitor();
    }

    /// <summary>
    /// Incoming data is logged only in technician mode; in any other mode it is dropped.
    /// </summary>
    private void OnTextReceived(string text, byte[] bytes)
    {
        if (GlobalData.Mode != "technician")
            return;

        Dispatcher.UIThread.Post(() => AppendLog(bytes, false));
    }

    /// <summary>
    /// The status is stored at once so ReportConnectionFailure and the header can read it, and the
    /// UI work is posted to the dispatcher.
    /// </summary>
    private void OnStatusChanged(string status)
    {
        _lastStatus = status;
        Dispatcher.UIThread.Post(() =>
        {
            AppBus.RaiseBleConnectionChanged();

            if (Ble.Instance?.IsConnected == true)
            {
                _disconnectExpected = false;
                // The advertising flag keeps its current value, so a connect does not close an
                // open advertising monitor.
                SetPanels(scan: false, console: true, advertising: ShowAdvertising);
                UpdateConnectedHeader();
                return;
            }

            // Read before SetPanels below, which would clear ShowConsole and hide that the user
            // was in the console.
            var wasInConsole = ShowConsole && _connectedDevice != null;
            var failedDevice = _connectedDevice;
            ScanStatus = TranslateStatus(status);
            // While the advertising monitor is open, the panels are left alone.
            if (!ShowAdvertising)
                SetPanels(scan: true, console: false, advertising: false);

            // Only an unexpected loss of a link the user was using in the console prompts
            // recovery.
            if (wasInConsole && !_disconnectExpected)
                ReportConnectionFailure(failedDevice, wasConnected: true);
        });
    }

    private void SetPanels(bool scan, bool console, bool advertising)
    {
        ShowScan = scan;
        ShowConsole = console;
        ShowAdvertising = advertising;
    }

    /// <summary>
    /// Formats the bytes as a terminal line (format 2, no CRC check or parsing), timed from the
    /// shared COM stopwatch, then appends it with the MaxLogLines cap.
    /// </summary>
    private void AppendLog(byte[] bytes, bool sent)
    {
        var line = FormatCRC.FormatInput(bytes,
            checkCRC: false,
            checkTime: GlobalData._CheckTime,
            sent: sent,
            parse: false,
            format: 2,
            elapsed: COM._stopwatch.Elapsed);

        LogText = TerminalScrollback.Append(LogText, line, MaxLogLines);
    }

    /// <summary>
    /// Runs only while the console is visible; a blank status shows the generic connected text.
    /// </summary>
    private void UpdateConnectedHeader()
    {
        if (!ShowConsole)
            return;

        ConnectedName = _connectedDevice?.Name ?? T("BleConnectedDevice");
        ConnectedStatus = string.IsNullOrWhiteSpace(_lastStatus) ? T("BleConnectedStatus") : TranslateStatus(_lastStatus);
        RssiText = T("BleRssi") + ": " + FormatRssi(_connectedDevice?.Rssi);
    }

    /// <summary>
    /// Looks the device up again case-insensitively. If it has left the list, the last snapshot
    /// stays on screen. The field list is cleared and refilled on each call, so every timer tick
    /// while the panel is open.
    /// </summary>
    private void UpdateAdvertisingMonitor()
    {
        if (!ShowAdvertising || _advertisingMonitorDevice == null || Ble.Instance == null)
            return;

        var refreshed = Ble.Instance.GetDevices()
            .FirstOrDefault(d => string.Equals(d.DeviceId, _advertisingMonitorDevice.DeviceId, StringComparison.OrdinalIgnoreCase));
        if (refreshed != null)
            _advertisingMonitorDevice = refreshed;

        var d = _advertisingMonitorDevice;
        var parse = d.Advertising;

        AdvTitle = d.Name;
        AdvSubtitle = FormatDeviceId(d.DeviceId);
        AdvRssi = FormatRssi(d.Rssi);
        // Without parsed advertising data, the type and last-seen fields show "n/a" and the status
        // falls back to the no-packet text.
        AdvSensorType = parse == null ? "n/a" : $"{parse.SensorTypeName} ({parse.SensorTypeCode})";
        AdvLastSeen = d.Seen?.ToLocalTime().ToString("HH:mm:ss") ?? "n/a";
        AdvStatus = parse?.Status ?? T("BleAdvertisingNoPacket");
        AdvRaw = parse?.RawHex ?? string.Empty;

        AdvertisingFields.Clear();
        foreach (var field in parse?.Fields ?? Array.Empty<BleAdvertisingField>())
            AdvertisingFields.Add(field);
    }

    /// <summary>
    /// A lazy iterator: filter values are read when enumeration starts, which RefreshDevices forces
    /// with ToList.
    /// </summary>
    private IEnumerable<BleDeviceInfo> ApplyFilters(IEnumerable<BleDeviceInfo> devices)
    {
        // Trimmed; an empty or whitespace filter matches every name.
        var nameFilter = NameFilter.Trim();
        var macFilter = NormalizeMac(MacFilter);
        var minRssi = (int)MinRssi;

        foreach (var d in devices)
        {
            if (!string.IsNullOrWhiteSpace(nameFilter) &&
                d.Name.Contains(nameFilter, StringComparison.OrdinalIgnoreCase) == false)
                continue;

            // A device passes if the filter appears in either its normalized raw id or its
            // normalized formatted id, so either form the user types can match.
            if (!string.IsNullOrWhiteSpace(macFilter) &&
                NormalizeMac(d.DeviceId).Contains(macFilter, StringComparison.OrdinalIgnoreCase) == false &&
                NormalizeMac(FormatDeviceId(d.DeviceId)).Contains(macFilter, StringComparison.OrdinalIgnoreCase) == false)
                continue;

            // The cast truncates toward zero, so a slider value of -70.6 becomes -70. A device
            // with no RSSI is compared as int.MinValue and is dropped at any threshold above that,
            // including the default -100.
            if ((d.Rssi ?? int.MinValue) < minRssi)
                continue;

            yield return d;
        }
    }

    /// <summary>
    /// Truncates like ApplyFilters, so the label shows the threshold the filter actually uses.
    /// </summary>
    private void UpdateRssiLabel()
    {
        RssiLabel = $"{(int)MinRssi} dBm";
        OnPropertyChanged(nameof(RssiLabel));
    }

    /// <summary>
    /// Called on AppBus.LanguageChanged; it re-translates the last status, or shows the idle text
    /// if none has arrived.
    /// </summary>
    public void LangChange()
    {
        ScanStatus = string.IsNullOrWhiteSpace(_lastStatus) ? T("BleIdleStatus") : TranslateStatus(_lastStatus);
        UpdateConnectedHeader();
    }

    private static string FormatDeviceId(string deviceId) => BleDeviceFilter.FormatDeviceId(deviceId);

    private static string FormatRssi(int? rssi) => BleDeviceFilter.FormatRssi(rssi);

    private static string NormalizeMac(string? value) => BleDeviceFilter.NormalizeMac(value);

    /// <summary>
    /// The row text shows the name, formatted id, RSSI and advertised sensor type, or an
    /// unavailable note when no advertising data was parsed.
    /// </summary>
    private static string FormatSearchRowHeader(BleDeviceInfo device)
    {
        var type = device.Advertising == null
            ? T("BleAdvertisingUnavailable")
            : $"{T("BleAdvertisingTypeLabel")}: {device.Advertising.SensorTypeName} ({device.Advertising.SensorTypeCode})";

        return $"{device.Name}   {FormatDeviceId(device.DeviceId)}   {FormatRssi(device.Rssi)}   {type}";
    }

    private static string TranslateStatus(string? status) => BleDeviceFilter.TranslateStatus(status);

    /// <summary>
    /// Looks up the localized string for a key through LanguageManager.
    /// </summary>
    private static string T(string key) => LanguageManager.GetString(key);
}
