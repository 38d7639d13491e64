/*
 * Shows live axle weights read from one ECB device over a BLE transport. ConnectAsync makes up to
 * three attempts one second apart. Each ConnectOnceAsync reads the truck and trailer
 * configurations, builds the vehicle label and image, polls once and starts a two-second timer.
 * PollAsync requests the weights and UpdateDisplay rebuilds the Axles rows and the total. When the
 * transport drops, the card goes offline and a single background reconnect is queued, while IsBusy
 * keeps polling and connecting from overlapping; the move and remove commands only raise events
 * for the owner, which also sets move availability.
 */
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using ValraDor.Modules;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ValraDor.MVVM.ViewModels;

public sealed record EcbAxleWeightRow(int Number, double Weight)
{
    /// <summary>
    /// The localized templates receive the axle number or the weight as their only argument and are
    /// formatted with the current culture.
    /// </summary>
    public string Label => string.Format(CultureInfo.CurrentCulture, LanguageManager.GetString("EcbDriverAxle"), Number);
    public string Value => string.Format(CultureInfo.CurrentCulture, LanguageManager.GetString("EcbDriverKilograms"), Weight);
}

public sealed class EcbDriverDataViewModel : ViewModelBase, IDisposable
{
    private readonly BleDeviceInfo _device;
    private readonly IBleTransport _transport;
    private readonly BleCommandChannel _channel;
    /// <summary>
    /// Started only at the end of a configured ConnectOnceAsync; SetOffline and Dispose stop it.
    /// </summary>
    private readonly DispatcherTimer _pollTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    private string _status = string.Empty;
    private string _vehicleLabel = string.Empty;
    /// <summary>
    /// _reconnectQueued keeps at most one drop-triggered reconnect running at a time.
    /// </summary>
    private bool _busy, _offline, _disposed, _hasTrailer, _reconnectQueued;
    private bool _canMoveLeft, _canMoveRight;
    private readonly RelayCommand _moveLeftCommand;
    private readonly RelayCommand _moveRightCommand;
    private Bitmap? _vehicleImage;
    /// <summary>
    /// Empty configurations with zero axles keep HasConfiguration false until a read succeeds.
    /// </summary>
    private EcbVehicleConfiguration _truck = new(string.Empty, 0, 0);
    private EcbVehicleConfiguration _trailer = new(string.Empty, 0, 0);
    private IReadOnlyList<double> _truckWeights = Array.Empty<double>();
    private IReadOnlyList<double> _trailerWeights = Array.Empty<double>();
    private double _totalWeight;

    public ObservableCollection<EcbAxleWeightRow> Axles { get; } = new();
    public event Action<EcbDriverDataViewModel>? RemoveRequested;
    public event Action<EcbDriverDataViewModel, int>? MoveRequested;

    public EcbDriverDataViewModel(BleDeviceInfo device, IBleTransport transport)
    {
        _device = device;
        _transport = transport;
        // Each command sent through the channel is given a ten-second timeout.
        _channel = new BleCommandChannel(transport, TimeSpan.FromSeconds(10));
        _transport.StatusChanged += OnStatusChanged;
        // Each tick awaits a poll; PollAsync returns early when busy, disconnected, unconfigured
        // or disposed.
        _pollTimer.Tick += async (_, _) => await PollAsync();
        ReconnectCommand = new AsyncRelayCommand(ConnectAsync);
        RemoveCommand = new RelayCommand(() => RemoveRequested?.Invoke(this));
        _moveLeftCommand = new RelayCommand(() => MoveRequested?.Invoke(this, -1), () => CanMoveLeft);
        _moveRightCommand = new RelayCommand(() => MoveRequested?.Invoke(this, 1), () => CanMoveRight);
        MoveLeftCommand = _moveLeftCommand;
        MoveRightCommand = _moveRightCommand;
    }

    public System.Windows.Input.ICommand ReconnectCommand { get; }
    public System.Windows.Input.ICommand RemoveCommand { get; }
    public System.Windows.Input.ICommand MoveLeftCommand { get; }
    public System.Windows.Input.ICommand MoveRightCommand { get; }
    public string DeviceName => _device.CardName;
    public string DeviceId => _device.DeviceId;
    public string SourceText => "ECB";
    public string RssiText => _device.CardRssi;
    public string SignalIconKey => _device.SignalIconKey;
    public string Status { get => _status; private set => SetProperty(ref _status, value); }
    public string VehicleLabel { get => _vehicleLabel; private set => SetProperty(ref _vehicleLabel, value); }
    public Bitmap? VehicleImage { get => _vehicleImage; private set => SetProperty(ref _vehicleImage, value); }
    public bool HasVehicleImage => VehicleImage is not null;
    public double TotalWeight { get => _totalWeight; private set => SetProperty(ref _totalWeight, value); }
    public string TotalWeightText => string.Format(CultureInfo.CurrentCulture, LanguageManager.GetString("EcbDriverKilograms"), TotalWeight);
    public bool IsBusy { get => _busy; private set => SetProperty(ref _busy, value); }
    public bool IsOffline { get => _offline; private set => SetProperty(ref _offline, value); }
    /// <summary>
    /// Only the truck configuration decides this; a trailer is optional.
    /// </summary>
    public bool HasConfiguration => _truck.IsTruck && _truck.TotalAxles > 0;
    /// <summary>
    /// These derived properties have no setters, so ConnectAsync and SetOffline raise their change
    /// notifications by hand.
    /// </summary>
    public bool ShowReconnect => IsOffline && !IsBusy;
    public bool CanMoveLeft
    {
        get => _canMoveLeft;
        // SetProperty returns true only when the value actually changes, so the command
        // re-evaluates CanExecute only then.
        private set { if (SetProperty(ref _canMoveLeft, value)) _moveLeftCommand.NotifyCanExecuteChanged(); }
    }
    public bool CanMoveRight
    {
        get => _canMoveRight;
        private set { if (SetProperty(ref _canMoveRight, value)) _moveRightCommand.NotifyCanExecuteChanged(); }
    }
    public string ConnectionStateText => IsBusy ? LanguageManager.GetString("EcbDriverConnecting") : IsOffline ? LanguageManager.GetString("EcbDriverDisconnected") : LanguageManager.GetString("EcbDriverConnected");
    public bool IsDetailsInactive => IsOffline || IsBusy;
    public double DetailsOpacity => IsDetailsInactive ? 0.42 : 1.0;

    public void RefreshAdvertisement(BleDeviceInfo device)
    {
        // Copies the live advertisement values into the held device and re-raises only the three
        // properties shown here; DeviceId is not refreshed.
        _device.ApplyLiveValues(device);
        OnPropertyChanged(nameof(DeviceName));
        OnPropertyChanged(nameof(RssiText));
        OnPropertyChanged(nameof(SignalIconKey));
    }

    public void SetMoveAvailability(bool canMoveLeft, bool canMoveRight)
    {
        CanMoveLeft = canMoveLeft;
        CanMoveRight = canMoveRight;
    }

    public async Task<bool> ConnectAsync()
    {
        // Returns false without trying while disposed or already connecting, so repeated reconnect
        // presses are ignored.
        if (_disposed || IsBusy) return false;
        IsBusy = true;
        OnPropertyChanged(nameof(ConnectionStateText));
        OnPropertyChanged(nameof(IsDetailsInactive));
        IsOffline = false;

        try
        {
            for (var attempt = 1; attempt <= 3; attempt++)
            {
                // Attempt 1 shows the connecting text; attempts 2 and 3 fill the retry template
                // with the attempt and the total, e.g. 2 and 3.
                Status = attempt == 1
                    ? LanguageManager.GetString("EcbDriverConnecting")
                    : string.Format(CultureInfo.CurrentCulture,
                        LanguageManager.GetString("EcbDriverRetrying"), attempt, 3);
                // Also true when the device has no configuration, because ConnectOnceAsync reports
                // success in that case.
                if (await ConnectOnceAsync())
                    return true;
                // Pauses between attempts but not after the last, so a full failure waits two
                // seconds in all.
                if (attempt < 3)
                    await Task.Delay(TimeSpan.FromSeconds(1));
            }
            SetOffline();
            return false;
        }
        catch { SetOffline(); return false; }
        finally
        {
            // Runs on every exit, including the early success return, so the busy state and the
            // derived texts are always refreshed.
            IsBusy = false;
            OnPropertyChanged(nameof(ConnectionStateText));
            OnPropertyChanged(nameof(IsDetailsInactive));
            OnPropertyChanged(nameof(DetailsOpacity));
            OnPropertyChanged(nameof(ShowReconnect));
        }
    }

    private async Task<bool> ConnectOnceAsync()
    {
        if (!await _transport.ConnectAsync(_device.DeviceId)) return false;
        // The truck configuration is read before the trailer's; reply success is not checked here,
        // and the parser receives whatever message came back.
        var truckCommand = await _channel.SendAsync("GMCFG", null, new[] { "AGCFGO" }, CancellationToken.None, reportProgress: true);
        var trailerCommand = await _channel.SendAsync("GACFG", null, new[] { "AGCFGO" }, CancellationToken.None, reportProgress: true);
        _truck = EcbDriverDataParser.ParseConfiguration(truckCommand.Message);
        _trailer = EcbDriverDataParser.ParseConfiguration(trailerCommand.Message);
        // Counts as connected without starting the poll timer, so no weights are shown and no
        // retry is made.
        if (!HasConfiguration)
        {
            Status = LanguageManager.GetString("EcbDriverNoConfiguration");
            OnPropertyChanged(nameof(HasConfiguration));
            return true;
        }
        // A trailer counts only if its reply parses as a trailer with at least one axle.
        _hasTrailer = _trailer.IsTrailer && _trailer.TotalAxles > 0;
        VehicleLabel = LabelFor(_truck.Kind) + (_hasTrailer ? " + " + LabelFor(_trailer.Kind) : string.Empty);
        // The old bitmap is released before it is replaced, so reconnects do not keep earlier
        // images alive.
        VehicleImage?.Dispose();
        VehicleImage = LoadVehicleImage(EcbDriverDataParser.ImagePath(_truck, _trailer));
        OnPropertyChanged(nameof(HasVehicleImage));
        Status = LanguageManager.GetString("EcbDriverConnected");
        OnPropertyChanged(nameof(HasConfiguration));
        // Cleared before polling because PollAsync returns early while IsBusy is set; without it
        // the first poll would be skipped.
        IsBusy = false;
        await PollAsync();
        _pollTimer.Start();
        return true;
    }

    private async Task PollAsync()
    {
        if (_disposed || !_transport.IsConnected || !HasConfiguration || IsBusy) return;
        var truckCommand = await _channel.SendAsync("GMAD", null, new[] { "AGADO" }, CancellationToken.None, reportProgress: false);
        // A failed reply keeps the previous weights rather than clearing them.
        if (truckCommand.IsSuccess)
            _truckWeights = EcbDriverDataParser.ParseWeights(truckCommand.Message, _truck.TotalAxles);
        if (_hasTrailer)
        {
            var trailerCommand = await _channel.SendAsync("GAAD", null, new[] { "AGADO" }, CancellationToken.None, reportProgress: false);
            if (trailerCommand.IsSuccess)
                _trailerWeights = EcbDriverDataParser.ParseWeights(trailerCommand.Message, _trailer.TotalAxles);
        }
        UpdateDisplay();
    }

    private void UpdateDisplay()
    {
        // Truck axles come first and trailer axles continue the numbering; e.g. 3 truck and 2
        // trailer weights give rows 1 to 5. Without a trailer, any trailer weights from an earlier
        // connection are left out.
        var weights = _truckWeights.Concat(_hasTrailer ? _trailerWeights : Array.Empty<double>()).ToArray();
        // The rows are rebuilt on every poll instead of updated in place.
        Axles.Clear();
        for (var i = 0; i < weights.Length; i++) Axles.Add(new(i + 1, weights[i]));
        TotalWeight = weights.Sum();
        OnPropertyChanged(nameof(TotalWeightText));
    }

    /// <summary>
    /// Maps the configuration's vehicle kind letter to a localized name; any other letter gets the
    /// generic vehicle text.
    /// </summary>
    private string LabelFor(char kind) => kind switch
    {
        'T' => LanguageManager.GetString("EcbDriverTractor"),
        'G' => LanguageManager.GetString("EcbDriverTruck"),
        'H' => LanguageManager.GetString("EcbDriverSemiTrailer"),
        'P' => LanguageManager.GetString("EcbDriverTrailer"),
        _ => LanguageManager.GetString("EcbDriverVehicle")
    };
    private void OnStatusChanged(string status)
    {
        // Ignored while a connect is running, because ConnectAsync handles its own failures, and
        // while the transport still reports a connection.
        if (_disposed || IsBusy || _transport.IsConnected) return;
        SetOffline();
        // The card goes offline even when a reconnect is already queued; only the second reconnect
        // is skipped.
        if (_reconnectQueued) return;
        _reconnectQueued = true;
        _ = ReconnectAfterDropAsync();
    }

    private async Task ReconnectAfterDropAsync()
    {
        // The flag is reset however ConnectAsync ends, so a later drop can queue a new reconnect.
        try { await ConnectAsync(); }
        finally { _reconnectQueued = false; }
    }

    private void SetOffline()
    {
        // Stopping the timer first ends polling before the state flips to offline.
        _pollTimer.Stop();
        IsOffline = true;
        Status = LanguageManager.GetString("EcbDriverDisconnected");
        OnPropertyChanged(nameof(ConnectionStateText));
        OnPropertyChanged(nameof(IsDetailsInactive));
        OnPropertyChanged(nameof(DetailsOpacity));
        OnPropertyChanged(nameof(ShowReconnect));
    }

    private static Bitmap? LoadVehicleImage(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        // The path is opened as an application asset URI; any failure yields no image, and the
        // card shows without one.
        try { return new Bitmap(AssetLoader.Open(new Uri(path))); }
        catch { return null; }
    }

    public void Dispose()
    {
        // A second call does nothing; the timer and event subscription go before the channel and
        // transport are torn down.
        if (_disposed) return;
        _disposed = true;
        _pollTimer.Stop();
        _transport.StatusChanged -= OnStatusChanged;
        _channel.Dispose();
        _transport.Disconnect();
        _transport.Dispose();
        VehicleImage?.Dispose();
    }
}
