/*
 * Drives the calibration pane for the selected unit. The host supplies the command set, the unlock
 * check, the unit's current status and the way to re-read it. Three select commands switch a
 * single mode field, and that field decides which action commands are enabled through the Can*
 * properties. Each write action checks unlock, sets IsBusy, sends its commands and turns the
 * result into a localized status key. On success it re-reads the unit and reloads the shown
 * endpoints. Status text is kept by key so a language change can translate it again.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using ValraDor.Modules;

namespace ValraDor.MVVM.ViewModels;

/// <summary>
/// TD-600 LCD calibration: three mutually exclusive modes — calibration without
/// fuel, calibration in empty and full, and plain manual entry of the two endpoints.
/// </summary>
public sealed class ComTdCalibrationViewModel : ViewModelBase, ILocalizedPane
{
    private readonly ComConfiguratorViewModel _host;
    private readonly ComTdCommands _commands;
    /// <summary>
    /// The current mode. Only SelectMode changes it, and every Is* and Can* property is derived
    /// from it.
    /// </summary>
    private TdCalibrationType _mode;
    private bool _busy;
    private string _manualEmpty = string.Empty;
    private string _manualFull = string.Empty;
    private string _status = string.Empty;
    /// <summary>
    /// The key behind Status, kept so RefreshTexts can translate it again. It stays empty until the
    /// first SetStatus, and while it is empty RefreshTexts leaves Status alone.
    /// </summary>
    private string _statusKey = string.Empty;

    public ComTdCalibrationViewModel(ComConfiguratorViewModel host)
    {
        _host = host;
        _commands = host.Commands;
        // Both point commands share RunAsync and differ only in their success key, so a failure
        // reports the same keys for either one.
        CalibrateEmptyCommand = new AsyncRelayCommand(() => RunAsync(_commands.CalibrateEmptyAsync, "BleCalibrationEmptyDone"));
        CalibrateFullCommand = new AsyncRelayCommand(() => RunAsync(_commands.CalibrateFullAsync, "BleCalibrationFullDone"));
        CalibrateWithoutFuelCommand = new AsyncRelayCommand(CalibrateWithoutFuelAsync);
        SaveManualCommand = new AsyncRelayCommand(SaveManualAsync);
        SelectWithoutFuelCommand = new RelayCommand(() => SelectMode(TdCalibrationType.WithoutFuel));
        SelectWithFuelCommand = new RelayCommand(() => SelectMode(TdCalibrationType.WithFuel));
        SelectManualCommand = new RelayCommand(() => SelectMode(TdCalibrationType.Manual));
        BackCommand = new RelayCommand(_host.ClosePane);
        // Seeds the manual boxes and the current readouts from whatever status the host already
        // holds.
        LoadFromStatus();
    }

    public System.Windows.Input.ICommand CalibrateEmptyCommand { get; }
    public System.Windows.Input.ICommand CalibrateFullCommand { get; }
    public System.Windows.Input.ICommand CalibrateWithoutFuelCommand { get; }
    public System.Windows.Input.ICommand SaveManualCommand { get; }
    public System.Windows.Input.ICommand SelectWithoutFuelCommand { get; }
    public System.Windows.Input.ICommand SelectWithFuelCommand { get; }
    public System.Windows.Input.ICommand SelectManualCommand { get; }
    public System.Windows.Input.ICommand BackCommand { get; }

    public string Title => LanguageManager.GetString("CardCalibration");
    /// <summary>
    /// Shows a dash while the host has no status.
    /// </summary>
    public string CurrentEmpty => _host.CurrentStatus?.Empty.ToString(CultureInfo.InvariantCulture) ?? "—";
    public string CurrentFull => _host.CurrentStatus?.Full.ToString(CultureInfo.InvariantCulture) ?? "—";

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
            // A change of busy raises every Can* flag, so all actions are disabled for the length
            // of a write.
            if (SetProperty(ref _busy, value))
                RefreshCanRun();
        }
    }

    public string ManualEmpty
    {
        get => _manualEmpty;
        set
        {
            if (SetProperty(ref _manualEmpty, value))
                RefreshCanRun();
        }
    }

    public string ManualFull
    {
        get => _manualFull;
        set
        {
            if (SetProperty(ref _manualFull, value))
                RefreshCanRun();
        }
    }

    public bool IsWithoutFuel => _mode == TdCalibrationType.WithoutFuel;
    public bool IsWithFuel => _mode == TdCalibrationType.WithFuel;
    public bool IsManual => _mode == TdCalibrationType.Manual;
    public bool IsStable => _host.IsStable;

    public bool CanCalibrateWithoutFuel => !IsBusy && IsWithoutFuel;
    public bool CanCalibratePoint => !IsBusy && IsWithFuel;
    /// <summary>
    /// Enabled only when both trimmed entries parse as unsigned integers and empty is strictly
    /// below full. For example "100" and "4000" pass, while "4000" and "100" fail, and so does
    /// "-1".
    /// </summary>
    public bool CanSaveManual => !IsBusy && IsManual
        && uint.TryParse(ManualEmpty.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var empty)
        && uint.TryParse(ManualFull.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var full)
        && empty < full;

    private void SelectMode(TdCalibrationType mode)
    {
        // Reselecting the current mode raises no notifications.
        if (_mode == mode)
            return;
        _mode = mode;
        OnPropertyChanged(nameof(IsWithoutFuel));
        OnPropertyChanged(nameof(IsWithFuel));
        OnPropertyChanged(nameof(IsManual));
        RefreshCanRun();
    }

    /// <summary>
    /// The calibration-without-fuel method: calibrates the empty point, re-reads the
    /// selected unit, computes the full threshold from its model, temperature and
    /// empty value, and writes it.
    /// </summary>
    private async Task CalibrateWithoutFuelAsync()
    {
        // If the host does not unlock, this returns quietly and sets no status.
        if (!await _host.EnsureUnlockedAsync()) return;
        IsBusy = true;
        try
        {
            var result = await _commands.CalibrateEmptyAsync(default);

            if (result != ComTdCommandResult.Success)
            {
                // The success key passed here is never used, because the result is not Success at
                // this point.
                SetStatus(KeyFor(result, "BleCalibrationEmptyDone"));
                return;
            }

            // Fresh selected-unit status: model, temperature and the measured level.
            if (!await _host.RefreshSelectedSensorAsync() || _host.CurrentStatus is not { } calibration)
            {
                SetStatus("BleSettingsNoAnswer");
                return;
            }

            // Without a model code, or with an empty value of zero, no full threshold is computed.
            // The case is reported as refused and nothing more is written.
            if (calibration.ModelCode is not { } model || calibration.Empty == 0)
            {
                SetStatus("BleSettingsRefused");
                return;
            }

            uint highCalibration;
            try
            {
                // The full threshold comes from the model, the temperature and the empty value
                // that was just measured. A NotImplementedException from this computation is
                // reported as refused.
                highCalibration = new AutoCalibrationData()
                    .GetHighCal(model, calibration.Temperature, calibration.Empty);
            }
            catch (NotImplementedException)
            {
                SetStatus("BleSettingsRefused");
                return;
            }

            var final = await _commands.SetFullAsync(highCalibration);
            SetStatus(KeyFor(final, "BleCalibrationSaved"));
            if (final == ComTdCommandResult.Success)
            {
                // Re-reads the unit so the shown endpoints match what it now stores.
                await _host.RefreshSelectedSensorAsync();
                LoadFromStatus();
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void LoadFromStatus()
    {
        // Writes the backing fields directly and raises the notifications itself. The device
        // values replace anything the operator typed.
        _manualEmpty = _host.CurrentStatus?.Empty.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        _manualFull = _host.CurrentStatus?.Full.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        OnPropertyChanged(nameof(ManualEmpty));
        OnPropertyChanged(nameof(ManualFull));
        OnPropertyChanged(nameof(CurrentEmpty));
        OnPropertyChanged(nameof(CurrentFull));
        OnPropertyChanged(nameof(IsStable));
        RefreshCanRun();
    }

    private async Task SaveManualAsync()
    {
        // Parses the entries again when the command runs. The empty-below-full order is checked
        // only by CanSaveManual, not here.
        if (!uint.TryParse(ManualEmpty.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var empty)
            || !uint.TryParse(ManualFull.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var full))
        {
            SetStatus("Invalid input");
            return;
        }
        if (!await _host.EnsureUnlockedAsync()) return;
        IsBusy = true;
        try
        {
            // Empty is written first. If that write fails, full is not sent and the failure status
            // is shown.
            var lowResult = await _commands.SetEmptyAsync(empty);
            if (lowResult != ComTdCommandResult.Success)
            {
                SetStatus(KeyFor(lowResult, "BleCalibrationSaved"));
                return;
            }
            var result = await _commands.SetFullAsync(full);
            SetStatus(KeyFor(result, "BleCalibrationSaved"));
            if (result == ComTdCommandResult.Success)
            {
                await _host.RefreshSelectedSensorAsync();
                LoadFromStatus();
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task RunAsync(Func<System.Threading.CancellationToken, Task<ComTdCommandResult>> action, string successKey)
    {
        if (!await _host.EnsureUnlockedAsync()) return;
        IsBusy = true;
        try
        {
            // The point commands run without a cancellation token.
            var result = await action(System.Threading.CancellationToken.None);
            SetStatus(KeyFor(result, successKey));
            if (result == ComTdCommandResult.Success)
            {
                await _host.RefreshSelectedSensorAsync();
                LoadFromStatus();
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Maps a result to a localization key. Success gives the caller's key, NoAnswer and NotSent
    /// each have their own key, and any other result reads as refused.
    /// </summary>
    private static string KeyFor(ComTdCommandResult result, string successKey) => result switch
    {
        ComTdCommandResult.Success => successKey,
        ComTdCommandResult.NoAnswer => "BleSettingsNoAnswer",
        ComTdCommandResult.NotSent => "Invalid input",
        _ => "BleSettingsRefused"
    };

    private void SetStatus(string key)
    {
        _statusKey = key;
        Status = LanguageManager.GetString(key);
    }

    /// <summary>
    /// Called after busy, mode or manual-entry changes so bound controls re-evaluate whether they
    /// are enabled.
    /// </summary>
    private void RefreshCanRun()
    {
        OnPropertyChanged(nameof(CanCalibratePoint));
        OnPropertyChanged(nameof(CanCalibrateWithoutFuel));
        OnPropertyChanged(nameof(CanSaveManual));
    }

    public void RefreshTexts()
    {
        OnPropertyChanged(nameof(Title));
        if (_statusKey.Length > 0)
            Status = LanguageManager.GetString(_statusKey);
    }
}
