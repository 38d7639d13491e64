/*
 * Backs the calibration pane of a BLE level sensor, which offers calibration without fuel,
 * calibration with fuel at empty and full points, and manual entry of both levels, plus a reduced
 * TDQ mode. The host configurator supplies the last received parameter message, the unlock step
 * and fresh message requests. The pane reads its current values from that message and requests it
 * again after each successful write. Every write first asks the host to unlock, then runs under
 * IsBusy and leaves a translated status whose key is kept for language changes. BleSettingChoice
 * wraps one option with a label that is looked up again when the language changes.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ValraDor.Modules;

namespace ValraDor.MVVM.ViewModels;

public sealed class BleTdCalibrationViewModel : ViewModelBase, ILocalizedPane
{
    private readonly BleTdCommands _commands;
    private readonly BleConfiguratorViewModel _host;
    private BleSettingChoice<TdCalibrationType>? _selectedType;
    private bool _busy;
    private string _manualEmpty = string.Empty;
    private string _manualFull = string.Empty;
    private string _status = string.Empty;
    private string _statusKey = string.Empty;

    /// <summary>
    /// Filled once in the constructor; the order of its entries decides the default choice.
    /// </summary>
    public ObservableCollection<BleSettingChoice<TdCalibrationType>> Types { get; } = [];

    public BleTdCalibrationViewModel(
        BleTdCommands commands,
        BleConfiguratorViewModel host,
        bool allowWithoutFuel = true,
        bool isTdq = false)
    {
        _commands = commands;
        _host = host;
        IsTdq = isTdq;
        SupportsWithoutFuel = allowWithoutFuel;
        // The order is WithoutFuel (when allowed), then WithFuel, then Manual (outside TDQ mode).
        // So Types[0] is WithoutFuel when supported and WithFuel otherwise, and a TDQ pane without
        // the no-fuel option holds only WithFuel.
        if (SupportsWithoutFuel)
            Types.Add(new BleSettingChoice<TdCalibrationType>(TdCalibrationType.WithoutFuel, "BleCalibrationWithoutFuel"));

        Types.Add(new BleSettingChoice<TdCalibrationType>(TdCalibrationType.WithFuel, "BleCalibrationWithFuel"));
        if (!IsTdq)
            Types.Add(new BleSettingChoice<TdCalibrationType>(TdCalibrationType.Manual, "BleCalibrationManual"));

        // Assigned to the field rather than the property, so no change notifications run during
        // construction.
        _selectedType = Types[0];
        CalibrateEmptyCommand = new AsyncRelayCommand(CalibrateEmptyAsync);
        CalibrateFullCommand = new AsyncRelayCommand(CalibrateFullAsync);
        CalibrateWithoutFuelCommand = new AsyncRelayCommand(CalibrateWithoutFuelAsync);
        SaveManualCommand = new AsyncRelayCommand(SaveManualAsync);
        SelectWithoutFuelCommand = new RelayCommand(() => SelectType(TdCalibrationType.WithoutFuel));
        SelectWithFuelCommand = new RelayCommand(() => SelectType(TdCalibrationType.WithFuel));
        SelectManualCommand = new RelayCommand(() => SelectType(TdCalibrationType.Manual));
        BackCommand = new RelayCommand(() => _host.ClosePane());
        // Copies the sensor's stored levels into the manual fields and raises the read-only values
        // before any view binds.
        LoadFromSensor();
    }

    public bool SupportsWithoutFuel { get; }

    public bool IsTdq { get; }

    public bool ShowsCalibrationTypePicker => !IsTdq;

    public ICommand CalibrateEmptyCommand { get; }

    public ICommand CalibrateFullCommand { get; }

    public ICommand CalibrateWithoutFuelCommand { get; }

    public ICommand SaveManualCommand { get; }

    public ICommand SelectWithoutFuelCommand { get; }

    public ICommand SelectWithFuelCommand { get; }

    public ICommand SelectManualCommand { get; }

    public ICommand BackCommand { get; }

    public string TitleKey => "CardCalibration";

    public string Title => LanguageManager.GetString(TitleKey);

    public string Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    public string CurrentEmpty => _host.EmptyText;

    public string CurrentFull => _host.FullText;

    /// <summary>
    /// TDQ values are read from the host's last message on every get; a missing or blank field
    /// shows a dash.
    /// </summary>
    public string TdqMeasuringPart => ValueOrDash(_host.LastGa?.GetString("US"));

    public string TdqFillingSensor => ValueOrDash(_host.LastGa?.GetString("UZ"));

    public string TdqFillingEmpty => ValueOrDash(_host.LastGa?.GetString("ZLK"));

    public string TdqFillingFull => ValueOrDash(_host.LastGa?.GetString("ZHK"));

    /// <summary>
    /// ZUL is used only when UL is absent (null); a UL that is present but blank shows a dash
    /// without trying ZUL.
    /// </summary>
    public string TdqCorrection => ValueOrDash(_host.LastGa?.GetString("UL")
                                           ?? _host.LastGa?.GetString("ZUL"));

    public string TdqStatus => ValueOrDash(_host.LastGa?.GetString("UCS")
                                           ?? _host.LastGa?.GetString("ZUCS"));

    public BleSettingChoice<TdCalibrationType>? SelectedType
    {
        get => _selectedType;
        set
        {
            // Changing the choice raises the three type flags, the with-fuel section flag and the
            // can-run gates again, since all of them derive from it.
            if (SetProperty(ref _selectedType, value))
            {
                OnPropertyChanged(nameof(IsWithoutFuel));
                OnPropertyChanged(nameof(IsWithFuel));
                OnPropertyChanged(nameof(IsManual));
                OnPropertyChanged(nameof(ShowStandardWithFuel));
                RefreshCanRun();
            }
        }
    }

    public bool IsWithoutFuel => SelectedType?.Value == TdCalibrationType.WithoutFuel;

    public bool IsWithFuel => SelectedType?.Value == TdCalibrationType.WithFuel;

    public bool IsManual => SelectedType?.Value == TdCalibrationType.Manual;

    public bool ShowStandardWithFuel => !IsTdq && IsWithFuel;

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

    public bool IsBusy
    {
        get => _busy;
        private set
        {
            if (SetProperty(ref _busy, value))
                RefreshCanRun();
        }
    }

    public bool CanCalibrateWithoutFuel => !IsBusy && IsWithoutFuel;

    /// <summary>
    /// Outside TDQ mode, an idle pane with the with-fuel choice is enough. In TDQ mode the current
    /// LK and HK must also read above zero, because those values are what the point commands send.
    /// </summary>
    public bool CanCalibratePoint =>
        !IsBusy && IsWithFuel && (!IsTdq || (ReadTdqCurrentValue("LK") > 0 && ReadTdqCurrentValue("HK") > 0));

    public bool IsStable => _host.IsStable;

    /// <summary>
    /// Both levels must be whole numbers of zero or more, with empty strictly below full: "100" and
    /// "4000" pass, "4000" and "100" fail, and "-5" fails.
    /// </summary>
    public bool CanSaveManual =>
        !IsBusy && IsManual && TryParseLevel(ManualEmpty, out int empty)
        && TryParseLevel(ManualFull, out int full) && empty < full;

    private void LoadFromSensor()
    {
        // Writes the fields directly to skip their setters, then raises all changes together; this
        // also replaces whatever the user had typed with the sensor's values.
        _manualEmpty = _host.LastGa?.GetString("LK") ?? string.Empty;
        _manualFull = _host.LastGa?.GetString("HK") ?? string.Empty;
        OnPropertyChanged(nameof(ManualEmpty));
        OnPropertyChanged(nameof(ManualFull));
        OnPropertyChanged(nameof(CurrentEmpty));
        OnPropertyChanged(nameof(CurrentFull));
        OnPropertyChanged(nameof(TdqMeasuringPart));
        OnPropertyChanged(nameof(TdqFillingSensor));
        OnPropertyChanged(nameof(TdqFillingEmpty));
        OnPropertyChanged(nameof(TdqFillingFull));
        OnPropertyChanged(nameof(TdqCorrection));
        OnPropertyChanged(nameof(TdqStatus));
        OnPropertyChanged(nameof(IsStable));
        RefreshCanRun();
    }

    /// <summary>
    /// In TDQ mode the current LK from the last message is sent (0 when it is missing); otherwise
    /// the sensor is asked to calibrate empty without a value.
    /// </summary>
    private Task CalibrateEmptyAsync()
        => IsTdq
            ? RunAsync(() => _commands.CalibrateTdqEmptyAsync(ReadTdqCurrentValue("LK")), "BleCalibrationEmptyDone")
            : RunAsync(_commands.CalibrateEmptyAsync, "BleCalibrationEmptyDone");

    private Task CalibrateFullAsync()
        => IsTdq
            ? RunAsync(() => _commands.CalibrateTdqFullAsync(ReadTdqCurrentValue("HK")), "BleCalibrationFullDone")
            : RunAsync(_commands.CalibrateFullAsync, "BleCalibrationFullDone");

    private void SelectType(TdCalibrationType type)
    {
        // A type that is not in Types, such as Manual on a TDQ pane or WithoutFuel when
        // unsupported, leaves the selection unchanged.
        foreach (var choice in Types)
        {
            if (choice.Value == type)
            {
                SelectedType = choice;
                return;
            }
        }
    }

    private async Task CalibrateWithoutFuelAsync()
    {
        // Unlocking comes first; if it fails, nothing is sent and the status keeps its last value.
        if (!await _host.EnsureUnlockedAsync(false))
            return;
        IsBusy = true;
        try
        {
            BleCommandResult empty = await _commands.CalibrateEmptyAsync();
            if (!empty.IsSuccess)
            {
                SetStatus(empty.IsRefusal ? "BleSettingsRefused" : "BleSettingsNoAnswer");
                return;
            }

            // LK and UT are taken from the calibration reply when it carries them.
            int? lk = empty.Message?.GetInteger("LK");
            int? temp = empty.Message?.GetInteger("UT");
            if (lk is null || temp is null)
            {
                // Only missing values are filled from a fresh parameter message; ??= keeps any
                // value the reply already gave.
                await _host.RequestGaAsync();
                lk ??= _host.LastGa?.GetInteger("LK");
                temp ??= _host.LastGa?.GetInteger("UT");
            }

            // Without a positive LK there is no empty level to derive the full level from, so the
            // pane reports no answer.
            if (lk is null or <= 0)
            {
                SetStatus("BleSettingsNoAnswer");
                return;
            }

            // The full level is computed from the measured empty level and the temperature. A
            // missing temperature becomes 0, and the unsigned result is cast to int for sending.
            uint high = new AutoCalibrationData().GetHighCal(9, temp.GetValueOrDefault(), (uint)lk.Value);
            BleCommandResult set = await _commands.SetHighCalibrationAsync((int)high);
            SetStatus(set.IsSuccess ? "BleCalibrationSaved"
                : set.IsRefusal ? "BleSettingsRefused" : "BleSettingsNoAnswer");
            if (set.IsSuccess)
            {
                await _host.RequestGaAsync();
                LoadFromSensor();
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    private Task SaveManualAsync()
    {
        // Only parsing is checked here; the empty-below-full rule is applied only in
        // CanSaveManual.
        if (!TryParseLevel(ManualEmpty, out int empty) || !TryParseLevel(ManualFull, out int full))
            return Task.CompletedTask;

        return RunAsync(() => _commands.SetCalibrationAsync(empty, full), "BleCalibrationSaved");
    }

    private async Task RunAsync(Func<Task<BleCommandResult>> write, string successKey)
    {
        if (!await _host.EnsureUnlockedAsync(false))
            return;
        IsBusy = true;
        try
        {
            BleCommandResult result = await write();
            // A failed result reads as refused when the device refused it, and as no answer
            // otherwise.
            SetStatus(result.IsSuccess ? successKey
                : result.IsRefusal ? "BleSettingsRefused" : "BleSettingsNoAnswer");
            if (result.IsSuccess)
            {
                // After success, a fresh message is requested and loaded so the current values and
                // manual fields show what the device now holds.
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
        _statusKey = key;
        Status = LanguageManager.GetString(key);
    }

    private void RefreshCanRun()
    {
        OnPropertyChanged(nameof(CanCalibratePoint));
        OnPropertyChanged(nameof(CanSaveManual));
        OnPropertyChanged(nameof(CanCalibrateWithoutFuel));
    }

    private static bool TryParseLevel(string text, out int value)
    {
        // Negative numbers are rejected; whitespace around the number is allowed by
        // NumberStyles.Integer.
        return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) && value >= 0;
    }

    private static string ValueOrDash(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? "—" : value;
    }

    private int ReadTdqCurrentValue(string field)
    {
        // A missing message, a missing field or non-numeric text all give 0, which
        // CanCalibratePoint treats as not ready.
        return int.TryParse(
            _host.LastGa?.GetString(field),
            NumberStyles.Integer,
            CultureInfo.InvariantCulture,
            out int value)
                ? value
                : 0;
    }

    public void RefreshTexts()
    {
        OnPropertyChanged(nameof(Title));

        // Choice labels are looked up on every get, so raising their change is enough to translate
        // the picker.
        foreach (var choice in Types)
            choice.RefreshLabel();

        if (_statusKey.Length > 0)
            Status = LanguageManager.GetString(_statusKey);
    }
}

/// <summary>
/// Pairs one option value with a localization key; Label is looked up on every read, so
/// RefreshLabel is all a language change needs.
/// </summary>
public sealed class BleSettingChoice<T> : ObservableObject
{
    private readonly string _labelKey;

    public BleSettingChoice(T value, string labelKey)
    {
        _labelKey = labelKey;
        Value = value;
    }

    public T Value { get; }

    public string Label => LanguageManager.GetString(_labelKey);

    public void RefreshLabel() => OnPropertyChanged(nameof(Label));
}
