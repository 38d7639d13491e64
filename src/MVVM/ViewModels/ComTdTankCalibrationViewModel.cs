/*
 * Manages up to eight tank calibration sessions for the configurator host, one per sensor address.
 * The constructor seeds a session from the host's selected sensor. The picker scans with
 * FlsScanner and lists only addresses without a session; picking one adds it to the host's sensor
 * list, creates or reuses its session and makes that session active. Setting ActiveSession keeps
 * the host's SelectedSensor in step and starts the session's preparation. Removing a session
 * unhooks and disposes it, moves focus to a neighbour and closes the pane once none remain.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using ValraDor.Modules;

namespace ValraDor.MVVM.ViewModels;

public sealed class ComTdTankCalibrationViewModel : ViewModelBase, ILocalizedPane
{
    /// <summary>
    /// Enforced through CanAddSensor, which both OpenPicker and AddSensor check.
    /// </summary>
    private const int MaxSensors = 8;

    private readonly ComConfiguratorViewModel _host;
    private ComTdTankCalibrationSession? _activeSession;
    private bool _isPickerOpen;
    private bool _pickerBusy;
    private string _pickerStatus = string.Empty;
    /// <summary>
    /// The key is kept beside the translated text so RefreshTexts can translate the status again
    /// after a language change; an empty key means no status is shown.
    /// </summary>
    private string _pickerStatusKey = string.Empty;

    public ObservableCollection<ComTdTankCalibrationSession> Sessions { get; } = new();
    public ObservableCollection<Sensor> PickerDevices { get; } = new();

    public ComTdTankCalibrationViewModel(ComConfiguratorViewModel host)
    {
        _host = host;
        BackCommand = new RelayCommand(() => _host.ClosePane());
        AddSensorCommand = new RelayCommand(OpenPicker);
        ConnectPickedSensorCommand = new RelayCommand<Sensor?>(sensor =>
        {
            if (sensor != null) AddSensor(sensor);
        });
        ClosePickerCommand = new RelayCommand(ClosePicker);

        if (host.SelectedSensor != null)
        {
            AddSession(host.SelectedSensor);
            // The field is set directly, bypassing the setter, so the host's SelectedSensor is not
            // written back to the sensor it already holds.
            _activeSession = Sessions.FirstOrDefault();
            // Preparation is started without being awaited, so the constructor returns
            // immediately.
            _activeSession?.EnsurePreparedAsync();
        }
    }

    public ICommand BackCommand { get; }
    public ICommand AddSensorCommand { get; }
    public ICommand ConnectPickedSensorCommand { get; }
    public ICommand ClosePickerCommand { get; }

    public string Title => LanguageManager.GetString("CardTankCalibration");
    public string AddSensorText => LanguageManager.GetString("BleTankCalibrationAddSensor");
    public string PickerTitle => LanguageManager.GetString("ComTdAddFoundSensors");
    public string PickerEmptyText => LanguageManager.GetString("FlsNoSensors");

    public ComTdTankCalibrationSession? ActiveSession
    {
        get => _activeSession;
        set
        {
            // Null and reselection are ignored, so the active session can never be cleared here
            // and preparation is not started again for the current session.
            if (value == null || value == _activeSession)
                return;

            if (SetProperty(ref _activeSession, value))
            {
                // The host's selection is matched by address; if the host list has no sensor with
                // that address, SelectedSensor stays unchanged.
                var matching = _host.Sensors.FirstOrDefault(s => s.Address == value.Address);
                if (matching != null)
                    _host.SelectedSensor = matching;

                OnPropertyChanged(nameof(HasActiveSession));
                value.EnsurePreparedAsync();
            }
        }
    }

    public bool HasActiveSession => _activeSession != null;
    public bool ShowSensorSwitcher => true;
    public bool CanAddSensor => Sessions.Count < MaxSensors;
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
    public bool PickerHasDevices => PickerDevices.Count > 0;
    public string PickerStatus
    {
        get => _pickerStatus;
        private set => SetProperty(ref _pickerStatus, value);
    }

    private void OpenPicker()
    {
        if (!CanAddSensor || IsPickerOpen)
            return;

        ClearPickerStatus();
        PickerDevices.Clear();
        IsPickerOpen = true;
        // The scan runs without being awaited; PickerBusy reports its progress while the picker is
        // open.
        _ = RefreshPickerAsync();
    }

    private void ClosePicker()
    {
        IsPickerOpen = false;
        PickerBusy = false;
        ClearPickerStatus();
        PickerDevices.Clear();
        OnPropertyChanged(nameof(PickerHasDevices));
    }

    private async Task RefreshPickerAsync()
    {
        PickerBusy = true;
        try
        {
            var result = await FlsScanner.ScanAsync();
            if (result.Outcome != FlsScanOutcome.Success)
            {
                SetPickerStatus("FlsScanFailed");
                return;
            }

            PickerDevices.Clear();
            // Duplicates are removed first, keeping the first entry for each address, and then
            // addresses that already have a session are dropped. For example, a scan returning A,
            // A and B while B has a session lists a single A.
            foreach (var sensor in result.Sensors
                                        .GroupBy(sensor => sensor.Address)
                                        .Select(group => group.First())
                                        .Where(sensor => Sessions.All(session => session.Address != sensor.Address)))
            {
                PickerDevices.Add(sensor);
            }
            OnPropertyChanged(nameof(PickerHasDevices));

            if (PickerDevices.Count == 0)
                SetPickerStatus("ComTdTankCalibrationNoNewSensors");
        }
        finally
        {
            // Runs on every exit, including the early return after a failed scan, so the busy
            // state is always cleared.
            PickerBusy = false;
        }
    }

    private void AddSensor(Sensor sensor)
    {
        // The limit is checked again here, and hitting it shows a status message instead of adding
        // the sensor.
        if (!CanAddSensor)
        {
            SetPickerStatus("ComTdTankCalibrationSensorLimit");
            return;
        }

        if (!_host.Sensors.Any(existing => existing.Address == sensor.Address))
            _host.Sensors.Add(sensor);

        // An existing session for the address is reused, so one address never gets two sessions.
        var session = Sessions.FirstOrDefault(existing => existing.Address == sensor.Address)
                      ?? AddSession(sensor);
        // Assigning through the setter syncs the host's selection and starts preparation of the
        // session.
        ActiveSession = session;
        ClosePicker();
    }

    private ComTdTankCalibrationSession AddSession(Sensor sensor)
    {
        var session = new ComTdTankCalibrationSession(_host, sensor);
        session.RemoveRequested += OnSessionRemoveRequested;
        Sessions.Add(session);
        OnPropertyChanged(nameof(CanAddSensor));
        OnPropertyChanged(nameof(HasActiveSession));
        return session;
    }

    private void OnSessionRemoveRequested(ComTdTankCalibrationSession session)
    {
        RemoveSession(session);
    }

    private void RemoveSession(ComTdTankCalibrationSession session)
    {
        if (!Sessions.Contains(session))
            return;

        var wasActive = session == _activeSession;
        // The position is captured before removal so a neighbouring session can be chosen
        // afterwards.
        var index = Sessions.IndexOf(session);
        session.RemoveRequested -= OnSessionRemoveRequested;
        Sessions.Remove(session);
        session.Dispose();
        OnPropertyChanged(nameof(CanAddSensor));
        OnPropertyChanged(nameof(HasActiveSession));

        if (Sessions.Count == 0)
        {
            // Removing the last session leaves nothing to show, so the whole pane is closed.
            _host.ClosePane();
            return;
        }

        // The next session takes the removed one's position, or the last session if the removed
        // one was at the end. With A, B and C, removing C at index 2 gives Min(2, 1) = 1, which
        // selects B; removing A at index 0 selects B, which now sits at index 0.
        if (wasActive)
            ActiveSession = Sessions[Math.Min(index, Sessions.Count - 1)];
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
        // Only a status that has a key is translated again, so a cleared status stays empty.
        if (_pickerStatusKey.Length > 0)
            PickerStatus = LanguageManager.GetString(_pickerStatusKey);
    }
}
