/*
 * A view model for one BLE telemetry sensor card. It works in one of two modes, chosen by the
 * constructor. An advertising row creates its own configurator host and fills it from scan data. A
 * connection row shares a host passed in and listens for its connection failures. In both modes,
 * host property changes run RefreshConnection, which copies the name, type, icon, readings,
 * offline flag and status onto the card. The move and remove commands only raise events for the
 * owner, and the owner supplies move availability through SetMoveAvailability. Dispose
 * unsubscribes from the host and disconnects it only for connection rows.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using ValraDor.Modules;

namespace ValraDor.MVVM.ViewModels;

public sealed class BleTelemetrySensorViewModel : ViewModelBase, IDisposable
{
    private readonly BleDeviceInfo _device;
    private readonly BleConfiguratorViewModel? _host;
    private bool _isOffline;
    private bool _isBusy;
    private bool _canMoveLeft;
    private bool _canMoveRight;
    private readonly RelayCommand _moveLeftCommand;
    private readonly RelayCommand _moveRightCommand;
    private string _status = string.Empty;
    private string _error = string.Empty;

    public event Action<BleTelemetrySensorViewModel>? RemoveRequested;
    public event Action<BleTelemetrySensorViewModel, int>? MoveRequested;
    public ICommand ReconnectCommand { get; }
    public ICommand RemoveCommand { get; }
    public ICommand MoveLeftCommand { get; }
    public ICommand MoveRightCommand { get; }
    public BleTelemetrySource Source { get; }
    public bool IsAdvertising => Source == BleTelemetrySource.Advertising;
    /// <summary>
    /// An advertising row always counts as connected. A connection row counts only when it is not
    /// offline and the host shows its console. A null host yields false.
    /// </summary>
    public bool IsConnected => Source == BleTelemetrySource.Advertising || (!_isOffline && (_host?.ShowConsole ?? false));
    public bool IsOffline { get => _isOffline; private set => SetProperty(ref _isOffline, value); }
    /// <summary>
    /// The state text, details dimming and reconnect button are computed from IsBusy, so each real
    /// change re-announces them.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (!SetProperty(ref _isBusy, value)) return;
            OnPropertyChanged(nameof(ConnectionStateText));
            OnPropertyChanged(nameof(IsDetailsInactive));
            OnPropertyChanged(nameof(DetailsOpacity));
            OnPropertyChanged(nameof(ShowReconnect));
        }
    }
    public string Name { get; private set; } = string.Empty;
    public string Type { get; private set; } = string.Empty;
    public string IconPath { get; private set; } = "avares://ValraDor/Res/Images/Figma/td-ble.png";
    public string Status { get => _status; private set => SetProperty(ref _status, value); }
    public string Error { get => _error; private set => SetProperty(ref _error, value); }
    public string DeviceId => _device.DeviceId;
    public ObservableCollection<BleDashboardField> Readings { get; } = new();
    public BleConfiguratorViewModel? Dashboard => _host;
    public string SourceText => LanguageManager.GetString(IsAdvertising ? "BleTelemetryBroadcastSource" : "BleTelemetryConnectionSource");
    public string ConnectionStateText => IsAdvertising
        ? string.Format(CultureInfo.CurrentCulture, LanguageManager.GetString("BleTelemetryBroadcastState"), AdvertisingAgeSeconds)
        : IsBusy ? LanguageManager.GetString("BleTelemetryConnecting")
        : IsConnected ? LanguageManager.GetString("BleTelemetryConnected")
        : LanguageManager.GetString("BleTelemetryInactive");
    /// <summary>
    /// Only connection rows can go inactive; advertising rows always show full details.
    /// </summary>
    public bool IsDetailsInactive => !IsAdvertising && (IsOffline || IsBusy);
    public double DetailsOpacity => IsDetailsInactive ? 0.42 : 1.0;
    public bool ShowReconnect => !IsAdvertising && IsOffline && !IsBusy;
    /// <summary>
    /// Whole seconds since the device was last seen, floored and clamped at zero so a future
    /// timestamp cannot go negative. For example, 12.8 seconds gives 12. With no Seen value it is
    /// 0.
    /// </summary>
    public int AdvertisingAgeSeconds => _device.Seen is { } seen
        ? Math.Max(0, (int)Math.Floor((DateTimeOffset.UtcNow - seen).TotalSeconds))
        : 0;
    /// <summary>
    /// Raising CanExecuteChanged makes bound move buttons re-query the command's predicate after
    /// the owner changes availability.
    /// </summary>
    public bool CanMoveLeft { get => _canMoveLeft; private set { if (SetProperty(ref _canMoveLeft, value)) _moveLeftCommand.NotifyCanExecuteChanged(); } }
    public bool CanMoveRight { get => _canMoveRight; private set { if (SetProperty(ref _canMoveRight, value)) _moveRightCommand.NotifyCanExecuteChanged(); } }

    public void SetMoveAvailability(bool canMoveLeft, bool canMoveRight)
    {
        CanMoveLeft = canMoveLeft;
        CanMoveRight = canMoveRight;
    }

    public BleTelemetrySensorViewModel(BleDeviceInfo device)
    {
        _device = device;
        // This host belongs to this row alone. Dispose unsubscribes from it but does not call
        // StopAndDisconnect, because Source is Advertising.
        _host = new BleConfiguratorViewModel(null, null, null, true, null, false, false, true);
        Source = BleTelemetrySource.Advertising;
        ReconnectCommand = new AsyncRelayCommand(ReconnectAsync);
        RemoveCommand = new RelayCommand(() => RemoveRequested?.Invoke(this));
        _moveLeftCommand = new RelayCommand(() => MoveRequested?.Invoke(this, -1), () => CanMoveLeft);
        _moveRightCommand = new RelayCommand(() => MoveRequested?.Invoke(this, 1), () => CanMoveRight);
        MoveLeftCommand = _moveLeftCommand;
        MoveRightCommand = _moveRightCommand;
        _host.SetAdvertisingPreview(device);
        _host.PropertyChanged += HostPropertyChanged;
        RefreshAdvertising(device);
    }

    public BleTelemetrySensorViewModel(BleDeviceInfo device, BleConfiguratorViewModel host)
    {
        _device = device;
        _host = host;
        Source = BleTelemetrySource.Connection;
        ReconnectCommand = new AsyncRelayCommand(ReconnectAsync);
        RemoveCommand = new RelayCommand(() => RemoveRequested?.Invoke(this));
        _moveLeftCommand = new RelayCommand(() => MoveRequested?.Invoke(this, -1), () => CanMoveLeft);
        _moveRightCommand = new RelayCommand(() => MoveRequested?.Invoke(this, 1), () => CanMoveRight);
        MoveLeftCommand = _moveLeftCommand;
        MoveRightCommand = _moveRightCommand;
        // The failure handler is attached before the first refresh, so failures reported during a
        // later ConnectAsync reach Error.
        host.ConnectionFailureReported += OnConnectionFailure;
        host.PropertyChanged += HostPropertyChanged;
        RefreshConnection();
    }

    /// <summary>Applies the latest scan values without replacing this row.</summary>
    public void RefreshAdvertising(BleDeviceInfo device)
    {
        // Live values are merged into the stored device instead of swapping it, so the card and
        // the host keep the same device instance.
        _device.ApplyLiveValues(device);
        _host?.SetAdvertisingPreview(_device);
        Name = _device.CardName;
        Type = _device.CardType;
        IconPath = IconFor(_device.Advertising?.SensorTypeName);
        // The host is non-null here, so RefreshConnection sets Name, Type and IconPath again from
        // the host's values. Status is then reset to the scan RSSI text.
        RefreshConnection();
        Status = _device.CardRssi;
        // An empty property name tells bindings that every property may have changed.
        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// Only the age-derived text changes here, so nothing is re-read. For connection rows the call
    /// does nothing.
    /// </summary>
    public void RefreshAdvertisingAge()
    {
        if (!IsAdvertising) return;
        OnPropertyChanged(nameof(AdvertisingAgeSeconds));
        OnPropertyChanged(nameof(ConnectionStateText));
    }

    /// <summary>
    /// Error is cleared first so only this attempt's failure shows. OnConnectionFailure may fill
    /// Error during the await, and then the generic message is not used. The finally block clears
    /// IsBusy even if the host throws.
    /// </summary>
    public async Task<bool> ConnectAsync()
    {
        if (_host is null) return false;
        IsBusy = true;
        Error = string.Empty;
        try
        {
            _host.SelectedDevice = _device;
            var connected = await _host.ConnectAsync(true);
            IsOffline = !connected;
            if (!connected && string.IsNullOrWhiteSpace(Error)) Error = LanguageManager.GetString("BleTelemetryConnectionFailed");
            RefreshConnection();
            OnPropertyChanged(nameof(ConnectionStateText));
            OnPropertyChanged(nameof(IsDetailsInactive));
            OnPropertyChanged(nameof(DetailsOpacity));
            OnPropertyChanged(nameof(ShowReconnect));
            return connected;
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// This marks the row offline without disposing it, so a reconnect can reuse the same host and
    /// subscriptions.
    /// </summary>
    public void SuspendConnection()
    {
        if (_host is null) return;
        _host.StopAndDisconnect();
        IsOffline = true;
        Status = LanguageManager.GetString("BleTelemetryInactive");
        OnPropertyChanged(nameof(ConnectionStateText));
        OnPropertyChanged(nameof(IsDetailsInactive));
        OnPropertyChanged(nameof(DetailsOpacity));
        OnPropertyChanged(nameof(ShowReconnect));
    }

    public void RefreshConnection()
    {
        if (_host is null) return;
        Name = _host.ConnectedName;
        Type = _host.ConnectedType;
        // The checks run in order: wired first, then DU, TH and TQ. A host matching none of these
        // gets the TD icon.
        IconPath = IconFor(_host.IsWiredFls ? "TW" : _host.IsDuView ? "DU" : _host.IsThView ? "TH" : _host.IsTdqView ? "TQ" : "TD");
        // Readings is rebuilt in full from the host's current fields, so fields the host dropped
        // also disappear here.
        Readings.Clear();
        foreach (var field in _host.SensorFields) Readings.Add(field);
        // Advertising rows are never marked offline, whatever the host's console state.
        IsOffline = Source == BleTelemetrySource.Connection && !_host.ShowConsole;
        // Advertising rows take RSSI from the scanned device; connection rows take it from the
        // host.
        Status = IsOffline ? LanguageManager.GetString("BleTelemetryOffline") : (Source == BleTelemetrySource.Advertising ? _device.CardRssi : _host.RssiText);
        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// A thin wrapper, so the reconnect command has a parameterless async method.
    /// </summary>
    private async Task ReconnectAsync()
    {
        if (_host is null) return;
        await ConnectAsync();
    }

    /// <summary>
    /// Storing the host's reason keeps ConnectAsync from replacing it with its generic failure
    /// text.
    /// </summary>
    private void OnConnectionFailure(ConnectionFailure failure)
    {
        IsOffline = true;
        Error = failure.Reason;
        Status = LanguageManager.GetString("BleTelemetryOffline");
        OnPropertyChanged(string.Empty);
    }

    private void HostPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null name means every host property changed. Besides that case, only these three names
        // trigger a refresh.
        if (e.PropertyName is null
            or nameof(BleConfiguratorViewModel.SensorFields)
            or nameof(BleConfiguratorViewModel.ShowConsole)
            or nameof(BleConfiguratorViewModel.ConnectedName))
            RefreshConnection();
    }

    /// <summary>
    /// The type code is matched case-insensitively, and a null or unknown code falls back to the TD
    /// icon.
    /// </summary>
    private static string IconFor(string? type) => type?.ToUpperInvariant() switch
    {
        "DU" => "avares://ValraDor/Res/Images/Figma/du-ble.png",
        "TH" => "avares://ValraDor/Res/Images/Figma/th-ble-full.png",
        "TQ" => "avares://ValraDor/Res/Images/Figma/tdq-ble.png",
        "TW" => "avares://ValraDor/Res/Images/Figma/td-wired.png",
        _ => "avares://ValraDor/Res/Images/Figma/td-ble.png",
    };

    /// <summary>
    /// Only connection rows disconnect on dispose; advertising rows just drop their handlers.
    /// </summary>
    public void Dispose()
    {
        if (_host is null) return;
        _host.ConnectionFailureReported -= OnConnectionFailure;
        _host.PropertyChanged -= HostPropertyChanged;
        if (Source == BleTelemetrySource.Connection) _host.StopAndDisconnect();
    }
}
