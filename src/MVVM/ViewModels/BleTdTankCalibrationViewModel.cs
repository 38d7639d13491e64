/*
 * Manages up to four tank-calibration sessions, each bound to a Bluetooth configurator. The first
 * session reuses the owning configurator passed in. Each further session gets its own link and
 * configurator, created when a device is picked. While the picker is open, a one-second timer
 * fills it with scanned TD devices that no session has connected yet. A picked device is connected
 * and prepared, and it is added only if preparation returns Ready. The active session drives the
 * owner's dashboard. Removing a session or disposing disconnects only the extra configurators, and
 * removing the last session closes the pane.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using ValraDor.Modules;

namespace ValraDor.MVVM.ViewModels;

public sealed class BleTdTankCalibrationViewModel : ViewModelBase, ILocalizedPane, IDisposable
{
    // Tank-Kalibrierung unterstützt maximal vier TD-Sensoren.
    private const int MaxSensors = 4;

    private readonly BleConfiguratorViewModel _ownerHost;
    /// <summary>
    /// Runs only while the picker is open and no add is in progress. Each tick rebuilds the picker
    /// list from the current scan results.
    /// </summary>
    private readonly DispatcherTimer _pickerTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private TankCalibrationSession? _activeSession;
    private bool _isPickerOpen;
    private bool _pickerBusy;
    private string _pickerStatus = string.Empty;
    /// <summary>
    /// Keeps the localization key behind PickerStatus so RefreshTexts can translate it again. An
    /// empty key means no status is set.
    /// </summary>
    private string _pickerStatusKey = string.Empty;

    public ObservableCollection<TankCalibrationSession> Sessions { get; } = [];

    public ObservableCollection<BleDeviceInfo> PickerDevices { get; } = [];

    public BleTdTankCalibrationViewModel(BleTdCommands commands, BleConfiguratorViewModel host)
    {
        _ownerHost = host;
        BackCommand = new RelayCommand(() => _ownerHost.ClosePane());
        AddSensorCommand = new AsyncRelayCommand(OpenPickerAsync);
        // Fire-and-forget: AddSensorAsync reports its own failures through PickerStatus, and a
        // null selection is ignored.
        ConnectPickedSensorCommand = new RelayCommand<BleDeviceInfo?>(device =>
        {
            if (device is not null)
                _ = AddSensorAsync(device);
        });
        ClosePickerCommand = new RelayCommand(ClosePicker);
        _pickerTimer.Tick += (_, _) => RefreshPicker();

        // The first session uses the owner configurator itself. This makes it the shared host that
        // RemoveSession and Dispose never disconnect.
        var first = new TankCalibrationSession(host);
        first.RemoveRequested += OnSessionRemoveRequested;
        Sessions.Add(first);
        _activeSession = first;
        // Not awaited, so the constructor returns before preparation finishes.
        _ = InitializeAsync(first);
    }

    private async Task InitializeAsync(TankCalibrationSession session)
    {
        // Only an Aborted result closes the pane. Any other result leaves the first session in
        // place.
        if (await session.PrepareAsync() == TankCalibrationPrepareResult.Aborted)
            _ownerHost.ClosePane();
    }

    public ICommand BackCommand { get; }

    public ICommand AddSensorCommand { get; }

    public ICommand ConnectPickedSensorCommand { get; }

    public ICommand ClosePickerCommand { get; }

    public string TitleKey => "CardTankCalibration";

    public string Title => LanguageManager.GetString(TitleKey);

    public string AddSensorText => LanguageManager.GetString("BleTankCalibrationAddSensor");

    public string PickerTitle => LanguageManager.GetString("BleTankCalibrationPickSensorTitle");

    public string PickerEmptyText => LanguageManager.GetString("BleTankCalibrationPickSensorEmpty");

    public TankCalibrationSession? ActiveSession
    {
        get => _activeSession;
        set
        {
            // Null and the current session are ignored. The setter therefore cannot clear the
            // active session, and the dashboard is not switched to the session it already shows.
            if (value is null || ReferenceEquals(value, _activeSession)) return;
            if (SetProperty(ref _activeSession, value))
            {
                OnPropertyChanged(nameof(HasActiveSession));
                // Points the owner's dashboard at the chosen session's configurator. For added
                // sensors, this is a different instance from the owner.
                _ownerHost.SetDashboardSource(value.Host);
            }
        }
    }

    public bool HasActiveSession => _activeSession is not null;

    public bool ShowSensorSwitcher => _ownerHost.SupportsScan;

    /// <summary>
    /// With MaxSensors at 4, this turns false once the fourth session is added, and both
    /// OpenPickerAsync and AddSensorAsync then return early.
    /// </summary>
    public bool CanAddSensor => ShowSensorSwitcher && Sessions.Count < MaxSensors;

    public bool IsPickerOpen
    {
        get => _isPickerOpen;
        private set => SetProperty(ref _isPickerOpen, value);
    }

    public bool PickerBusy
    {
        get => _pickerBusy;
        private set => SetProperty(ref _pickerBusy, value);
    }

    public string PickerStatus
    {
        get => _pickerStatus;
        private set => SetProperty(ref _pickerStatus, value);
    }

    private async Task OpenPickerAsync()
    {
        if (!_ownerHost.SupportsScan || !CanAddSensor || IsPickerOpen) return;
        ClearPickerStatus();
        PickerDevices.Clear();

        var link = Ble.Instance;
        // Uses the shared Ble instance. If it is null, the picker still opens, but RefreshPicker
        // lists nothing.
        link?.StartScan();
        IsPickerOpen = true;
        RefreshPicker();
        _pickerTimer.Start();

        // Waits for the picker UI request to complete. If the picker is still open at that point,
        // it is closed here so scanning and the timer stop.
        await AppBus.RequestTankCalibrationSensorPickerAsync(this);
        if (IsPickerOpen)
            ClosePicker();
    }

    private void ClosePicker()
    {
        _pickerTimer.Stop();
        // Stops the scan only if the picker was open, matching the StartScan in OpenPickerAsync.
        if (IsPickerOpen)
            Ble.Instance?.StopScan();
        IsPickerOpen = false;
        PickerBusy = false;
        ClearPickerStatus();
        PickerDevices.Clear();
    }

    private void RefreshPicker()
    {
        var link = Ble.Instance;
        if (link is null) return;

        // Nur TD-Sensoren kommen in Frage.
        var tdTypes = BleDeviceFilter.TypeNamesFor("TD");
        // Bereits in einer Session verbundene Sensoren überspringen.
        var connected = Sessions
            .Select(s => s.Host.ConnectedDeviceId)
            .Where(id => !string.IsNullOrEmpty(id))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Connected IDs are compared case-insensitively, so a connected sensor stays hidden even
        // if the scan reports its ID in different case.
        var found = link.GetDevices()
            .Where(d => BleDeviceFilter.MatchesType(d, tdTypes))
            .Where(d => !connected.Contains(d.DeviceId))
            .ToList();
        BleDeviceFilter.Merge(PickerDevices, found);
        // Raised by hand because the value is derived from PickerDevices.Count.
        OnPropertyChanged(nameof(PickerHasDevices));
    }

    public bool PickerHasDevices => PickerDevices.Count > 0;

    private async Task AddSensorAsync(BleDeviceInfo device)
    {
        // PickerBusy blocks a second selection until the first add completes.
        if (!_ownerHost.SupportsScan || !CanAddSensor || PickerBusy) return;
        PickerBusy = true;
        // Pauses list refreshes during the connect. The finally block restarts them only if the
        // picker is still open.
        _pickerTimer.Stop();
        ClearPickerStatus();

        try
        {
            // Jeder Sensor bekommt einen eigenen Transport-Link und Configurator,
            // mit LocalGaInterval wie beim Hauptsensor.
            var link = Ble.CreateLink();
            if (link is null)
            {
                SetPickerStatus("BleTankCalibrationAddSensorFailed");
                return;
            }
            var newHost = new BleConfiguratorViewModel(link, BleConfiguratorViewModel.LocalGaInterval);
            newHost.SelectDeviceById(device.DeviceId);

            // On a failed connect, the new configurator is disconnected and the picker stays open
            // so another device can be tried.
            if (!await newHost.ConnectAsync(true))
            {
                newHost.StopAndDisconnect();
                SetPickerStatus("BleTankCalibrationAddSensorFailed");
                return;
            }

            var session = new TankCalibrationSession(newHost);
            session.RemoveRequested += OnSessionRemoveRequested;
            var result = await session.PrepareAsync();
            // Only Ready keeps the session. Otherwise the session is unsubscribed, disposed and
            // its configurator disconnected. Failed then leaves the picker open with a message,
            // while any other result closes the picker silently.
            if (result == TankCalibrationPrepareResult.Ready)
            {
                Sessions.Add(session);
                OnPropertyChanged(nameof(CanAddSensor));
                // Set after adding, so the dashboard switches to the new sensor.
                ActiveSession = session;
                ClosePicker();
            }
            else
            {
                session.RemoveRequested -= OnSessionRemoveRequested;
                session.Dispose();
                newHost.StopAndDisconnect();
                if (result == TankCalibrationPrepareResult.Failed)
                    SetPickerStatus("BleTankCalibrationAddSensorFailed");
                else
                    ClosePicker();
            }
        }
        finally
        {
            PickerBusy = false;
            // A successful add or a non-Failed result has already closed the picker, so the timer
            // resumes only after a failure.
            if (IsPickerOpen)
                _pickerTimer.Start();
        }
    }

    private void OnSessionRemoveRequested(TankCalibrationSession session) => RemoveSession(session);

    // Entfernt eine Session samt Verbindung. Zeigte das Dashboard darauf, fällt die Ansicht
    // auf die benachbarte Session zurück; der Configurator des Hauptsensors wird nie
    // getrennt - der Betrieb verwendet ihn weiter.
    private void RemoveSession(TankCalibrationSession session)
    {
        if (!Sessions.Contains(session)) return;
        // These values are captured before removal because the index is needed to pick a neighbour
        // afterwards.
        var wasActive = ReferenceEquals(session, _activeSession);
        var sharedHost = ReferenceEquals(session.Host, _ownerHost);
        var index = Sessions.IndexOf(session);
        session.RemoveRequested -= OnSessionRemoveRequested;
        Sessions.Remove(session);
        OnPropertyChanged(nameof(CanAddSensor));
        // With no session left there is no neighbour to switch to. The removed host is
        // disconnected unless it is the shared one, and the pane is closed.
        if (Sessions.Count == 0)
        {
            if (!sharedHost)
                session.Host.StopAndDisconnect();
            session.Dispose();
            _ownerHost.ClosePane();
            return;
        }
        if (wasActive)
            ActiveSession = Sessions[Math.Min(index, Sessions.Count - 1)];
        if (!sharedHost)
            session.Host.StopAndDisconnect();
        session.Dispose();
    }

    private void SetPickerStatus(string key)
    {
        _pickerStatusKey = key;
        PickerStatus = LanguageManager.GetString(key);
    }

    private void ClearPickerStatus()
    {
        _pickerStatusKey = string.Empty;
        PickerStatus = string.Empty;
    }

    public void RefreshTexts()
    {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(AddSensorText));
        OnPropertyChanged(nameof(PickerTitle));
        OnPropertyChanged(nameof(PickerEmptyText));
        foreach (var session in Sessions)
            session.RefreshTexts();
        // Translates the status again only when it was set from a key.
        if (_pickerStatusKey.Length > 0)
            PickerStatus = LanguageManager.GetString(_pickerStatusKey);
    }

    public void Dispose()
    {
        _pickerTimer.Stop();
        if (IsPickerOpen)
            Ble.Instance?.StopScan();
        // Detaches the dashboard from every session before the sessions are torn down.
        _ownerHost.SetDashboardSource(null);
        // Geteilter Configurator bleibt für den Betrieb verbunden; eigene Configurators
        // der weiteren Sensoren werden getrennt.
        foreach (var session in Sessions)
        {
            session.RemoveRequested -= OnSessionRemoveRequested;
            if (!ReferenceEquals(session.Host, _ownerHost))
                session.Host.StopAndDisconnect();
            session.Dispose();
        }
        Sessions.Clear();
    }
}
