/*
 * Edits extra sensor settings over Bluetooth and shows values from the host's cached sensor data,
 * LastGa. LoadFromSensor copies that data into a saved mode snapshot and local fields. Each write
 * goes through RunAsync, which checks unlock, marks the pane busy and reports a localized result.
 * On success it requests fresh sensor data and reloads. Every Can property requires IsBusy to be
 * false, and RefreshCanRun re-raises them after each change. Advanced thermal compensation instead
 * opens a separate pane after a master-password exchange.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using ValraDor.Modules;

namespace ValraDor.MVVM.ViewModels
{
    /// <summary>
    /// Drill-down card for additional TD controls: fast tank calibration, thermal
    /// compensation and angle output.
    /// </summary>
    public sealed class BleTdAdditionalFeaturesViewModel : ViewModelBase, ILocalizedPane, ISensorBackedPane
    {
        private readonly BleTdCommands _commands;
        private readonly BleConfiguratorViewModel _host;
        /// <summary>
        /// Last mode read from the sensor, used for the unsaved-change check and to keep range,
        /// algorithm and filtration when writing thermal compensation.
        /// </summary>
        private TdMode _savedMode;

        private bool _thermalCompensation;
        private bool _transmitAngleAsBattery;
        private bool _busy;
        private string _status = string.Empty;
        private string _statusKey = string.Empty;

        public BleTdAdditionalFeaturesViewModel(BleTdCommands commands, BleConfiguratorViewModel host)
        {
            _commands = commands;
            _host = host;
            BackCommand = new RelayCommand(() => _host.ClosePane());
            EnableFastTankCalibrationCommand = new AsyncRelayCommand(EnableFastTankCalibrationAsync);
            SaveThermalCompensationCommand = new AsyncRelayCommand(SaveThermalCompensationAsync);
            SaveAngleTransmitModeCommand = new AsyncRelayCommand<bool?>(SaveAngleTransmitModeAsync);
            SetZeroAngleCommand = new AsyncRelayCommand(SetZeroAngleAsync);
            OpenAdvancedThermalCompensationCommand = new AsyncRelayCommand(OpenAdvancedThermalCompensationAsync);
            // Fills the initial values from the host's cached data.
            LoadFromSensor();
        }

        public ICommand BackCommand { get; }
        public ICommand EnableFastTankCalibrationCommand { get; }
        public ICommand SaveThermalCompensationCommand { get; }
        public ICommand SaveAngleTransmitModeCommand { get; }
        public ICommand SetZeroAngleCommand { get; }
        public ICommand OpenAdvancedThermalCompensationCommand { get; }

        public string TitleKey => "CardAdditionalFeatures";
        public string Title => LanguageManager.GetString(TitleKey);

        public string Status
        {
            get => _status;
            private set => SetProperty(ref _status, value);
        }

        public bool IsBusy
        {
            get => _busy;
            private set
            {
                // Busy gates every Can property, so they are raised on each change.
                if (SetProperty(ref _busy, value)) RefreshCanRun();
            }
        }

        public bool IsFastTankCalibrationActive => _host.IsFastTankCalibrationActive;
        public string FastTankCalibrationState => LanguageManager.GetString(IsFastTankCalibrationActive
            ? "BleFastTankCalibrationActive"
            : "BleFastTankCalibrationInactive");
        public bool CanEnableFastTankCalibration => !IsBusy;

        public bool HasAdvancedThermalCompensation =>
            BleTdParameters.SupportsAdvancedThermalCompensation(_host.LastGa);

        public bool ThermalCompensation
        {
            get => _thermalCompensation;
            set { if (SetProperty(ref _thermalCompensation, value)) RefreshCanRun(); }
        }

        /// <summary>
        /// Enabled only when the toggle differs from the sensor's value, e.g. saved off and toggled
        /// on.
        /// </summary>
        public bool CanSaveThermalCompensation => !IsBusy && ThermalCompensation != _savedMode.ThermalCompensation;

        /// <summary>
        /// The angle is read from cached data on each access; a missing angle disables save and
        /// zero and shows a dash.
        /// </summary>
        public bool HasAngle => BleTdParameters.ReadAngle(_host.LastGa) != null;
        public string AngleText => BleTdParameters.ReadAngle(_host.LastGa) ?? "—";

        public bool TransmitAngleAsBattery
        {
            get => _transmitAngleAsBattery;
            set { if (SetProperty(ref _transmitAngleAsBattery, value)) RefreshCanRun(); }
        }

        public bool CanSaveAngleTransmitMode => !IsBusy && HasAngle;
        public bool CanSetZeroAngle => !IsBusy && HasAngle;

        public void RefreshFromSensor()
        {
            LoadFromSensor();
        }

        private void LoadFromSensor()
        {
            // Fields are written directly so the setters' refresh does not run partway through;
            // all notifications follow afterwards.
            _savedMode = BleTdParameters.ReadMode(_host.LastGa);
            _thermalCompensation = _savedMode.ThermalCompensation;
            // True only when BO reads exactly 1; missing data or any other value gives false.
            _transmitAngleAsBattery = _host.LastGa?.GetInteger("BO") == 1;
            OnPropertyChanged(nameof(ThermalCompensation));
            OnPropertyChanged(nameof(TransmitAngleAsBattery));
            OnPropertyChanged(nameof(IsFastTankCalibrationActive));
            OnPropertyChanged(nameof(FastTankCalibrationState));
            OnPropertyChanged(nameof(HasAdvancedThermalCompensation));
            OnPropertyChanged(nameof(HasAngle));
            OnPropertyChanged(nameof(AngleText));
            RefreshCanRun();
        }

        private Task EnableFastTankCalibrationAsync()
        {
            return RunAsync(() => _host.EnableFastTankCalibrationForSessionAsync(), "BleFastTankCalibrationStarted");
        }

        private Task SaveThermalCompensationAsync()
        {
            // Only thermal compensation changes; the other three mode values come from the
            // snapshot.
            return RunAsync(() => _commands.SetModeAsync(new TdMode(
                _savedMode.Range, _savedMode.Algorithm, ThermalCompensation, _savedMode.Filtration)), "BleSettingsSaved");
        }

        private Task SaveAngleTransmitModeAsync(bool? enabled)
        {
            // A null argument saves the current toggle value; a given value updates the toggle
            // first.
            if (enabled.HasValue) TransmitAngleAsBattery = enabled.Value;
            return RunAsync(() => _commands.SetBoModeAsync(TransmitAngleAsBattery ? 1 : 0), "BleSettingsSaved");
        }

        private Task SetZeroAngleAsync()
        {
            return RunAsync(_commands.SetZeroAngleAsync, "BleAngleZeroSet");
        }

        private async Task OpenAdvancedThermalCompensationAsync()
        {
            if (IsBusy || !HasAdvancedThermalCompensation) return;
            BleTdAdvancedThermalCommands advanced = _commands.CreateAdvancedThermalCompensationSession();
            IsBusy = true;
            try
            {
                // Passed as false on the first prompt and true after each refusal.
                bool first = false;
                while (true)
                {
                    string? password = await AppBus.RequestBleMasterPasswordAsync(first);
                    // Null means the prompt was dismissed; the finally block clears busy.
                    if (password == null) return;
                    BleCommandResult probe = await advanced.TryMasterPasswordAsync(password);
                    if (probe.IsSuccess)
                    {
                        // The session that accepted the password is handed to the new pane.
                        _host.OpenAdvancedThermalCompensationPane(advanced);
                        return;
                    }
                    // A refusal loops back to ask again; a timeout or other outcome ends with a
                    // status.
                    if (!probe.IsRefusal)
                    {
                        SetStatus(probe.Outcome == BleCommandOutcome.Timeout ? "BleSettingsNoAnswer" : "BleSettingsRefused");
                        return;
                    }
                    first = true;
                }
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async Task RunAsync(Func<Task<BleCommandResult>> write, string successKey)
        {
            // Nothing is written or shown if the host stays locked.
            if (!await _host.EnsureUnlockedAsync()) return;
            IsBusy = true;
            try
            {
                BleCommandResult result = await write();
                // Success shows the caller's key, a refusal shows the refused message and any
                // other outcome the no-answer message.
                SetStatus(result.IsSuccess ? successKey : result.IsRefusal ? "BleSettingsRefused" : "BleSettingsNoAnswer");
                if (result.IsSuccess)
                {
                    // Re-reads sensor data so the snapshot and toggles reflect what the device
                    // stored.
                    await _host.RequestGaAsync();
                    LoadFromSensor();
                }
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void SetStatus(string key)
        {
            // The key is kept so RefreshTexts can translate it again.
            _statusKey = key;
            Status = LanguageManager.GetString(key);
        }

        private void RefreshCanRun()
        {
            OnPropertyChanged(nameof(CanEnableFastTankCalibration));
            OnPropertyChanged(nameof(CanSaveThermalCompensation));
            OnPropertyChanged(nameof(CanSaveAngleTransmitMode));
            OnPropertyChanged(nameof(CanSetZeroAngle));
            OnPropertyChanged(nameof(HasAdvancedThermalCompensation));
        }

        public void RefreshTexts()
        {
            OnPropertyChanged(nameof(Title));
            // An empty key means no status yet, so the status stays blank.
            if (_statusKey.Length > 0) Status = LanguageManager.GetString(_statusKey);
            OnPropertyChanged(nameof(FastTankCalibrationState));
        }
    }
}
