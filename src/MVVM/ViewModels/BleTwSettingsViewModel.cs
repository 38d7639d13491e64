/*
 * Reads the sensor's last GA snapshot from the host into saved values and copies them into
 * editable properties bound to the settings pane. Each editable setter raises its own change
 * notification and then RefreshCanSave, which re-evaluates every per-block Save flag and
 * validation message against the saved values. Every save goes through RunAsync: it unlocks the
 * sensor via the host, marks the pane busy, writes through BleTdCommands and shows a localized
 * status. On success it re-requests GA and reloads, so the saved values catch up and the Save
 * buttons disable again. RefreshTexts re-localizes labels and the current status after a language
 * switch.
 */
using CommunityToolkit.Mvvm.Input;
using ValraDor.Modules;
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ValraDor.MVVM.ViewModels;

/// <summary>
/// Настройка датчика по Bluetooth: интерфейс RS-485, диапазон измерения,
/// режим частотомера, пересчёт в литры, фильтрация, сетевой адрес,
/// пароль доступа и запрос данных в зашифрованном виде.
///
/// Каждый блок настроек сохраняется собственной кнопкой «Сохранить»,
/// которая доступна только при отличии значения от сохранённого.
/// </summary>
public sealed class BleTwSettingsViewModel : ViewModelBase, ILocalizedPane, IDisposable
{
    /// <summary>
    /// Sensor command channel; besides the writes it supplies SessionPassword and IsUnlocked for
    /// the password buttons, and it is handed on to the tank table pane.
    /// </summary>
    private readonly BleTdCommands _commands;
    /// <summary>
    /// Owner pane that supplies the GA snapshot (LastGa), unlocking, GA re-requests and pane
    /// navigation.
    /// </summary>
    private readonly BleConfiguratorViewModel _host;

    /// <summary>
    /// Saved values are the last ones read from GA, and every Can* flag compares the editors
    /// against them. _savedMode also carries ThermalCompensation, which has no editor here and is
    /// written back unchanged through CurrentMode.
    /// </summary>
    private TwMode _savedMode;
    private bool _savedEncryption;
    /// <summary>
    /// Null when GA holds no value; the matching text field then shows empty, and any valid entry
    /// counts as a change.
    /// </summary>
    private int? _savedNetworkAddress;
    private double? _savedUpperLimit;
    private double? _savedLowerLimit;
    private TdQCorrectionMode _savedTdQMode;

    public BleTwSettingsViewModel(BleTdCommands commands, BleConfiguratorViewModel host)
    {
        _commands = commands;
        _host = host;

        // The insertion order here is the dropdown order. LoadFromSensor finds the selection by
        // Value, so a saved value missing from a list leaves that selection null.
        Ranges.Add(new BleSettingChoice<TdRange>(TdRange.Range4095, "BleRange4095"));
        Ranges.Add(new BleSettingChoice<TdRange>(TdRange.Range1023, "BleRange1023"));

        Rs485Modes.Add(new BleSettingChoice<TwRs485Mode>(TwRs485Mode.Rs485Active, "BleModeRs485Active"));
        Rs485Modes.Add(new BleSettingChoice<TwRs485Mode>(TwRs485Mode.Rs485Passive, "BleModeRs485Passive"));
        Rs485Modes.Add(new BleSettingChoice<TwRs485Mode>(TwRs485Mode.Frequency, "BleModeFrequency"));

        FiltrationTypes.Add(new BleSettingChoice<TwFiltrationType>(TwFiltrationType.Median, "BleFiltrationTypeMedian"));
        FiltrationTypes.Add(new BleSettingChoice<TwFiltrationType>(TwFiltrationType.Smart, "BleFiltrationTypeSmart"));

        // Sixteen levels, 0 to 15, labelled with invariant digits; RefreshTexts does not go
        // through this list.
        for (var value = 0; value <= 15; value++)
        {
            FiltrationLevels.Add(new BleSettingChoice<int>(value, value.ToString(CultureInfo.InvariantCulture)));
        }

        TdQModes.Add(new BleSettingChoice<TdQCorrectionMode>(TdQCorrectionMode.Disabled, "BleTdQModeDisabled"));
        TdQModes.Add(new BleSettingChoice<TdQCorrectionMode>(TdQCorrectionMode.Enabled, "BleTdQModeEnabled"));
        TdQModes.Add(new BleSettingChoice<TdQCorrectionMode>(TdQCorrectionMode.EnabledWithRefuelDetection, "BleTdQModeEnabledRefuel"));

        ChangePasswordCommand = new AsyncRelayCommand(ChangePasswordAsync);
        DeletePasswordCommand = new AsyncRelayCommand(DeletePasswordAsync);
        SaveModeCommand = new AsyncRelayCommand(SaveModeAsync);
        SaveNetworkAddressCommand = new AsyncRelayCommand(SaveNetworkAddressAsync);
        SaveFrequencyLimitsCommand = new AsyncRelayCommand(SaveFrequencyLimitsAsync);
        // Пересчёт в литры записывается той же командой, что и режим.
        SaveConvertUnitsCommand = new AsyncRelayCommand(SaveModeAsync);
        SaveTdQCommand = new AsyncRelayCommand(SaveTdQAsync);
        SaveEncryptionCommand = new AsyncRelayCommand(SaveEncryptionAsync);
        // The tank table pane gets the same command channel, so it works with the same unlocked
        // session.
        OpenTankTableCommand = new RelayCommand(() => _host.OpenTankTablePane(_commands));
        BackCommand = new RelayCommand(_host.ClosePane);

        // Must run after every choice list is filled, because LoadFromSensor looks the current
        // selections up in them.
        LoadFromSensor();
    }

    public ObservableCollection<BleSettingChoice<TdRange>> Ranges { get; } = new();
    public ObservableCollection<BleSettingChoice<TwRs485Mode>> Rs485Modes { get; } = new();
    public ObservableCollection<BleSettingChoice<TwFiltrationType>> FiltrationTypes { get; } = new();
    public ObservableCollection<BleSettingChoice<int>> FiltrationLevels { get; } = new();
    public ObservableCollection<BleSettingChoice<TdQCorrectionMode>> TdQModes { get; } = new();
    public ICommand ChangePasswordCommand { get; }
    public ICommand DeletePasswordCommand { get; }
    public ICommand SaveModeCommand { get; }
    public ICommand SaveNetworkAddressCommand { get; }
    public ICommand SaveFrequencyLimitsCommand { get; }
    public ICommand SaveConvertUnitsCommand { get; }
    public ICommand SaveTdQCommand { get; }
    public ICommand SaveEncryptionCommand { get; }
    public ICommand OpenTankTableCommand { get; }
    public ICommand BackCommand { get; }

    /// <summary>Ключ заголовка вкладки «Общие настройки».</summary>
    public string TitleKey => "CardGeneralSettings";
    public string Title => LanguageManager.GetString(TitleKey);

    private string _status = string.Empty;
    public string Status { get => _status; private set => SetProperty(ref _status, value); }

    private bool _busy;
    /// <summary>
    /// Every Can* flag starts with !IsBusy, so a change here has to re-raise them all to enable or
    /// disable the buttons.
    /// </summary>
    public bool IsBusy { get => _busy; private set { if (SetProperty(ref _busy, value)) RefreshCanSave(); } }

    /// <summary>
    /// The password "0" counts as no password, the same value DeletePasswordAsync writes; a null
    /// session password also gives false.
    /// </summary>
    public bool HasPassword => _commands.SessionPassword is { } password && password != "0";

    private string _newPassword = string.Empty;
    public string NewPassword
    {
        get => _newPassword;
        // The touched flag is set only on a real change made through the setter. LoadFromSensor
        // writes the backing fields directly, so loading alone never shows an error.
        set { if (SetProperty(ref _newPassword, value)) { _newPasswordTouched = true; RefreshCanSave(); } }
    }

    private string _repeatPassword = string.Empty;
    public string RepeatPassword
    {
        get => _repeatPassword;
        set
        {
            if (SetProperty(ref _repeatPassword, value))
            {
                _repeatPasswordTouched = true;
                RefreshCanSave();
            }
        }
    }

    private BleSettingChoice<TdRange>? _selectedRange;
    public BleSettingChoice<TdRange>? SelectedRange { get => _selectedRange; set { if (SetProperty(ref _selectedRange, value)) RefreshCanSave(); } }

    private BleSettingChoice<TwRs485Mode>? _selectedRs485Mode;
    public BleSettingChoice<TwRs485Mode>? SelectedRs485Mode { get => _selectedRs485Mode; set { if (SetProperty(ref _selectedRs485Mode, value)) RefreshCanSave(); } }

    private BleSettingChoice<TwFiltrationType>? _selectedFiltrationType;
    public BleSettingChoice<TwFiltrationType>? SelectedFiltrationType { get => _selectedFiltrationType; set { if (SetProperty(ref _selectedFiltrationType, value)) RefreshCanSave(); } }

    private BleSettingChoice<int>? _selectedFiltration;
    public BleSettingChoice<int>? SelectedFiltration { get => _selectedFiltration; set { if (SetProperty(ref _selectedFiltration, value)) RefreshCanSave(); } }

    private bool _convertUnits;
    public bool ConvertUnits { get => _convertUnits; set { if (SetProperty(ref _convertUnits, value)) RefreshCanSave(); } }

    private bool _encryption;
    public bool Encryption { get => _encryption; set { if (SetProperty(ref _encryption, value)) RefreshCanSave(); } }

    private bool _supportsConversion;
    public bool SupportsConversion => _supportsConversion;

    private bool _networkAddressTouched;
    private bool _upperLimitTouched;
    private bool _lowerLimitTouched;
    private bool _newPasswordTouched;
    private bool _repeatPasswordTouched;
    private bool _tdQMacTouched;

    private string _tdQMac = string.Empty;
    /// <summary>
    /// TdQPassword has no touched flag or format check; only the MAC gets an inline error.
    /// </summary>
    public string TdQMac { get => _tdQMac; set { if (SetProperty(ref _tdQMac, value)) { _tdQMacTouched = true; RefreshCanSave(); } } }

    private string _tdQPassword = string.Empty;
    public string TdQPassword { get => _tdQPassword; set { if (SetProperty(ref _tdQPassword, value)) RefreshCanSave(); } }

    private string _savedTdQMac = string.Empty;
    private string _savedTdQPassword = string.Empty;

    private BleSettingChoice<TdQCorrectionMode>? _selectedTdQMode;
    public BleSettingChoice<TdQCorrectionMode>? SelectedTdQMode { get => _selectedTdQMode; set { if (SetProperty(ref _selectedTdQMode, value)) RefreshCanSave(); } }

    private string _networkAddress = string.Empty;
    public string NetworkAddress
    {
        get => _networkAddress;
        set { if (SetProperty(ref _networkAddress, value)) { _networkAddressTouched = true; RefreshCanSave(); } }
    }

    private string _upperLimit = string.Empty;
    public string UpperLimit
    {
        get => _upperLimit;
        set { if (SetProperty(ref _upperLimit, value)) { _upperLimitTouched = true; RefreshCanSave(); } }
    }

    private string _lowerLimit = string.Empty;
    public string LowerLimit
    {
        get => _lowerLimit;
        set { if (SetProperty(ref _lowerLimit, value)) { _lowerLimitTouched = true; RefreshCanSave(); } }
    }

    /// <summary>Проверка сетевого адреса.</summary>
    private FieldValidation NetworkAddressCheck => FieldValidation.Byte(NetworkAddress);

    /// <summary>
    /// Верхний предел частотного режима (1–20), строго выше нижнего.
    /// </summary>
    private FieldValidation UpperLimitCheck
    {
        get
        {
            // The 1–20 range check comes first, and the order check only replaces a passing range
            // result. For example, Upper "5" with Lower "5" gives ValidationRangeOrder, while
            // Upper "25" gives the range message whatever Lower holds. An unparsable Lower skips
            // the order check.
            var numeric = FieldValidation.Number(UpperLimit, 1.0, 20.0);
            if (numeric.IsValid
                && TryParseVolts(UpperLimit, out var upper)
                && TryParseVolts(LowerLimit, out var lower)
                && upper <= lower)
            {
                return FieldValidation.Invalid("ValidationRangeOrder");
            }

            return numeric;
        }
    }

    /// <summary>Нижний предел частотного режима (0–19).</summary>
    private FieldValidation LowerLimitCheck => FieldValidation.Number(LowerLimit, 0.0, 19.0);

    /// <summary>Проверка нового пароля датчика.</summary>
    private FieldValidation NewPasswordCheck => FieldValidation.Password(NewPassword);

    /// <summary>Повтор должен совпадать с паролем.</summary>
    private FieldValidation RepeatPasswordCheck => RepeatPassword == NewPassword
        ? FieldValidation.Valid
        : FieldValidation.Invalid("ValidationPasswordMismatch");

    /// <summary>Проверка MAC-адреса.</summary>
    private FieldValidation TdQMacCheck => FieldValidation.Mac(TdQMac);

    /// <summary>
    /// Errors for address and limits appear only after the user edits the field. The password and
    /// MAC errors are also hidden while the field is empty.
    /// </summary>
    public bool IsNetworkAddressInvalid => _networkAddressTouched && !NetworkAddressCheck.IsValid;
    public string NetworkAddressError => _networkAddressTouched ? NetworkAddressCheck.Message : string.Empty;
    public bool IsUpperLimitInvalid => _upperLimitTouched && !UpperLimitCheck.IsValid;
    public string UpperLimitError => _upperLimitTouched ? UpperLimitCheck.Message : string.Empty;
    public bool IsLowerLimitInvalid => _lowerLimitTouched && !LowerLimitCheck.IsValid;
    public string LowerLimitError => _lowerLimitTouched ? LowerLimitCheck.Message : string.Empty;
    public bool IsNewPasswordInvalid => _newPasswordTouched && NewPassword.Length > 0 && !NewPasswordCheck.IsValid;
    public string NewPasswordError => IsNewPasswordInvalid ? NewPasswordCheck.Message : string.Empty;
    public bool IsRepeatPasswordInvalid => _repeatPasswordTouched && RepeatPassword.Length > 0 && !RepeatPasswordCheck.IsValid;
    public string RepeatPasswordError => IsRepeatPasswordInvalid ? RepeatPasswordCheck.Message : string.Empty;
    public bool IsTdQMacInvalid => _tdQMacTouched && TdQMac.Length > 0 && !TdQMacCheck.IsValid;
    public string TdQMacError => IsTdQMacInvalid ? TdQMacCheck.Message : string.Empty;
    public bool HasTdQParameters => BleTdParameters.HasTdQParameters(_host.LastGa);

    /// <summary>
    /// Empty or mismatched entries never enable the button, and the text must also parse as a
    /// sensor password.
    /// </summary>
    public bool CanChangePassword => !IsBusy && NewPassword.Length > 0 && NewPassword == RepeatPassword
        && BleTdCommands.TryParsePassword(NewPassword, out _);

    /// <summary>
    /// Delete stays available while the sensor is still locked, when whether a password is set
    /// cannot be told; once unlocked, it needs a password other than "0".
    /// </summary>
    public bool CanDeletePassword => !IsBusy && (!_commands.IsUnlocked || HasPassword);

    /// <summary>
    /// Кнопка каждого блока разблокируется только при отличии выбранного
    /// значения от сохранённого: иначе получается бессмысленная запись.
    /// </summary>
    public bool CanSaveMode
    {
        get
        {
            if (IsBusy)
            {
                return false;
            }

            // ConvertUnits is left out of this comparison, so toggling litres alone does not
            // enable this button. The write in SaveModeAsync still sends the whole CurrentMode,
            // including the current ConvertUnits.
            var current = CurrentModeWithoutConversion;
            var saved = SavedModeWithoutConversion;

            return current.Rs485 != saved.Rs485
                || current.Range != saved.Range
                || current.FiltrationType != saved.FiltrationType
                || current.Filtration != saved.Filtration;
        }
    }

    /// <summary>Переключатель пересчёта показаний в литры.</summary>
    public bool CanSaveConvertUnits => !IsBusy && SupportsConversion && ConvertUnits != _savedMode.ConvertToLitres;

    public bool CanSaveEncryption => !IsBusy && Encryption != _savedEncryption;
    public bool CanConvertUnits => !IsBusy && SupportsConversion;
    public bool CanOpenTankTable => !IsBusy;

    /// <summary>
    /// Only addresses 0–255 enable saving. An int compared with a null _savedNetworkAddress is
    /// never equal, so with no saved address any valid entry counts as a change.
    /// </summary>
    public bool CanSaveNetworkAddress
        => !IsBusy && TryParseNetworkAddress(NetworkAddress, out var address) && address != _savedNetworkAddress;

    /// <summary>
    /// Only parsing and difference are checked here; ranges and order are checked when the command
    /// runs. For example, Upper "25" enables the button, and pressing it sets
    /// BleFreqLimitsUpperRange. The doubles compare exactly, so "12.0" against a saved 12 is no
    /// change.
    /// </summary>
    public bool CanSaveFrequencyLimits
        => !IsBusy && TryParseVolts(UpperLimit, out var upper) && TryParseVolts(LowerLimit, out var lower)
           && (upper != _savedUpperLimit || lower != _savedLowerLimit);

    /// <summary>
    /// Text is compared after trimming, so trailing spaces alone do not enable saving. A null mode
    /// selection falls back to the saved mode and counts as no change.
    /// </summary>
    public bool CanSaveTdQ
        => !IsBusy && HasTdQParameters
           && (TdQMac.Trim() != _savedTdQMac || TdQPassword.Trim() != _savedTdQPassword
               || (SelectedTdQMode?.Value ?? _savedTdQMode) != _savedTdQMode);

    /// <summary>
    /// Full mode sent by both SaveModeCommand and SaveConvertUnitsCommand, so pending edits in
    /// either block are written together. Null selections fall back to the saved values.
    /// </summary>
    private TwMode CurrentMode => new(
        SelectedRs485Mode?.Value ?? _savedMode.Rs485Mode,
        SelectedRange?.Value ?? _savedMode.Range,
        ConvertUnits,
        _savedMode.ThermalCompensation,
        SelectedFiltrationType?.Value ?? _savedMode.FiltrationType,
        SelectedFiltration?.Value ?? _savedMode.Filtration);

    private (TwRs485Mode Rs485, TdRange Range, TwFiltrationType FiltrationType, int Filtration) CurrentModeWithoutConversion
        => (SelectedRs485Mode?.Value ?? _savedMode.Rs485Mode, SelectedRange?.Value ?? _savedMode.Range,
            SelectedFiltrationType?.Value ?? _savedMode.FiltrationType, SelectedFiltration?.Value ?? _savedMode.Filtration);

    private (TwRs485Mode Rs485, TdRange Range, TwFiltrationType FiltrationType, int Filtration) SavedModeWithoutConversion
        => (_savedMode.Rs485Mode, _savedMode.Range, _savedMode.FiltrationType, _savedMode.Filtration);

    /// <summary>Заполняет поля значениями из прочитанного GA.</summary>
    private void LoadFromSensor()
    {
        // ReadEncryption is compared with true, so an unknown value loads as off. An unknown TdQ
        // mode loads as the enum default.
        var ga = _host.LastGa;
        _savedMode = BleTwParameters.ReadMode(ga);
        _savedEncryption = BleTdParameters.ReadEncryption(ga) == true;
        _savedNetworkAddress = BleTwParameters.ReadNetworkAddress(ga);
        _savedUpperLimit = BleTwParameters.ReadUpperLimit(ga);
        _savedLowerLimit = BleTwParameters.ReadLowerLimit(ga);
        _savedTdQMac = BleTdParameters.ReadTdQMac(ga) ?? string.Empty;
        _savedTdQPassword = BleTdParameters.ReadTdQPassword(ga) ?? string.Empty;
        _savedTdQMode = BleTdParameters.ReadTdQCorrectionMode(ga).GetValueOrDefault();
        _supportsConversion = BleTwParameters.SupportsConversionToLitres(ga);

        // Backing fields are written directly so that loading does not mark fields touched or run
        // RefreshCanSave for every field. The notifications below then announce everything at
        // once. The password entry fields and their touched flags are left as they are.
        _selectedRange = Ranges.FirstOrDefault(r => r.Value == _savedMode.Range);
        _selectedRs485Mode = Rs485Modes.FirstOrDefault(m => m.Value == _savedMode.Rs485Mode);
        _selectedFiltrationType = FiltrationTypes.FirstOrDefault(f => f.Value == _savedMode.FiltrationType);
        _selectedFiltration = FiltrationLevels.FirstOrDefault(f => f.Value == _savedMode.Filtration);
        _selectedTdQMode = TdQModes.FirstOrDefault(m => m.Value == _savedTdQMode);
        _convertUnits = _savedMode.ConvertToLitres;
        _encryption = _savedEncryption;
        _networkAddress = _savedNetworkAddress?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        // Missing limits load as empty text, which disables Save until both are typed.
        _upperLimit = _savedUpperLimit is { } upper ? BleTwParameters.FormatVolts(upper) : string.Empty;
        _lowerLimit = _savedLowerLimit is { } lower ? BleTwParameters.FormatVolts(lower) : string.Empty;
        _tdQMac = _savedTdQMac;
        _tdQPassword = _savedTdQPassword;
        // Touched flags are reset so that a reload after a successful save hides the old error
        // messages.
        _networkAddressTouched = false;
        _upperLimitTouched = false;
        _lowerLimitTouched = false;
        _tdQMacTouched = false;

        OnPropertyChanged(nameof(SelectedRange));
        OnPropertyChanged(nameof(SelectedRs485Mode));
        OnPropertyChanged(nameof(SelectedFiltrationType));
        OnPropertyChanged(nameof(SelectedFiltration));
        OnPropertyChanged(nameof(SelectedTdQMode));
        OnPropertyChanged(nameof(ConvertUnits));
        OnPropertyChanged(nameof(Encryption));
        OnPropertyChanged(nameof(NetworkAddress));
        OnPropertyChanged(nameof(UpperLimit));
        OnPropertyChanged(nameof(LowerLimit));
        OnPropertyChanged(nameof(SupportsConversion));
        OnPropertyChanged(nameof(HasTdQParameters));
        OnPropertyChanged(nameof(TdQMac));
        OnPropertyChanged(nameof(TdQPassword));
        OnPropertyChanged(nameof(HasPassword));
        // Run once, after all values are in place, so the Can* flags are evaluated against the new
        // saved values.
        RefreshCanSave();
    }

    private async Task ChangePasswordAsync()
    {
        // The entries are cleared whatever RunAsync did, including when unlocking was declined.
        // Clearing marks the fields touched, but empty fields show no error. HasPassword is
        // re-raised because the session password may have changed.
        await RunAsync(() => _commands.ChangePasswordAsync(NewPassword), "BlePasswordChanged");
        NewPassword = string.Empty;
        RepeatPassword = string.Empty;
        OnPropertyChanged(nameof(HasPassword));
    }

    private async Task DeletePasswordAsync()
    {
        // Writing "0" is how deletion is expressed; HasPassword treats "0" as no password.
        await RunAsync(() => _commands.ChangePasswordAsync("0"), "BlePasswordDeleted");
        NewPassword = string.Empty;
        RepeatPassword = string.Empty;
        OnPropertyChanged(nameof(HasPassword));
    }

    private Task SaveModeAsync() => RunAsync(() => _commands.SetTwModeAsync(CurrentMode), "BleSettingsSaved");

    private Task SaveEncryptionAsync() => RunAsync(() => _commands.SetEncryptionAsync(Encryption), "BleSettingsSaved");

    private Task SaveNetworkAddressAsync()
    {
        // The command has no can-execute predicate, so the address is parsed again here instead of
        // relying on CanSaveNetworkAddress.
        if (!TryParseNetworkAddress(NetworkAddress, out var address))
        {
            SetStatus("BleSettingsRefused");
            return Task.CompletedTask;
        }

        return RunAsync(() => _commands.SetNetworkAddressAsync(address), "BleSettingsSaved");
    }

    private Task SaveFrequencyLimitsAsync()
    {
        // ValidateFrequencyLimits has already set its own status message when it fails.
        if (!ValidateFrequencyLimits(out var upper, out var lower))
        {
            return Task.CompletedTask;
        }

        return RunAsync(() => _commands.SetFrequencyLimitsAsync(upper, lower), "BleSettingsSaved");
    }

    private Task SaveTdQAsync()
        => RunAsync(() => _commands.SetTdQAsync(TdQMac, TdQPassword, SelectedTdQMode?.Value ?? _savedTdQMode), "BleSettingsSaved");

    /// <summary>
    /// Общая цепочка блока настроек: разблокировка датчика, запись,
    /// указание результата в строке состояния, перезапрос GA для
    /// обновления полей.
    /// </summary>
    private async Task RunAsync(Func<Task<BleCommandResult>> write, string successKey)
    {
        // If unlocking fails, the method returns before IsBusy, BeginSave or any status change.
        if (!await _host.EnsureUnlockedAsync(false))
        {
            return;
        }

        // Busy is set before the write so every button disables during it. The committed flag
        // tells EndSave whether the write was accepted.
        IsBusy = true;
        BeginSave();
        var committed = false;

        try
        {
            // If write throws, the exception passes on after the finally block, with committed
            // still false.
            var result = await write();
            committed = result.IsSuccess;
            // Three outcomes: success shows the caller's key; a refusal or no answer each get
            // their own message.
            SetStatus(result.IsSuccess ? successKey
                : result.IsRefusal ? "BleSettingsRefused" : "BleSettingsNoAnswer");

            if (result.IsSuccess)
            {
                // GA is reloaded only on success. After a refusal or timeout the user's edits stay
                // in place for another try.
                await _host.RequestGaAsync();
                LoadFromSensor();
            }
        }
        finally
        {
            IsBusy = false;
            EndSave(committed);
        }
    }

    /// <summary>Пределы: Min 0–19, Max 1–20, Max &gt; Min.</summary>
    private bool ValidateFrequencyLimits(out double upper, out double lower)
    {
        // The order of the checks picks the message. For example, upper 3 with lower 5 reports
        // BleFreqLimitsMaxHigher before any range check. Lower -1 with upper 10 reports
        // BleFreqLimitsLowerRange.
        var upperOk = TryParseVolts(UpperLimit, out upper);
        var lowerOk = TryParseVolts(LowerLimit, out lower);

        if (!upperOk || !lowerOk)
        {
            SetStatus("BleFreqLimitsInvalid");
            return false;
        }

        if (upper <= lower)
        {
            SetStatus("BleFreqLimitsMaxHigher");
            return false;
        }

        if (lower < 0 || lower > 19)
        {
            SetStatus("BleFreqLimitsLowerRange");
            return false;
        }

        if (upper < 1 || upper > 20)
        {
            SetStatus("BleFreqLimitsUpperRange");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Trims first and uses invariant integer parsing, which allows a sign. For example, " 255 "
    /// passes, while "256" and "0x10" fail.
    /// </summary>
    private static bool TryParseNetworkAddress(string text, out int address)
        => int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out address)
           && address is >= 0 and <= 0xFF;

    /// <summary>
    /// Invariant float parsing: "12.5" parses, "12,5" does not. Exponent notation such as "1e1" is
    /// accepted.
    /// </summary>
    private static bool TryParseVolts(string text, out double volts)
        => double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out volts);

    /// <summary>
    /// Kept so RefreshTexts can show the same status in the new language; empty means no status has
    /// been set yet.
    /// </summary>
    private string _statusKey = string.Empty;

    private void SetStatus(string key)
    {
        _statusKey = key;
        Status = LanguageManager.GetString(key);
    }

    /// <summary>
    /// Computed properties have no setters of their own, so every input change has to re-raise all
    /// of them here.
    /// </summary>
    private void RefreshCanSave()
    {
        OnPropertyChanged(nameof(CanChangePassword));
        OnPropertyChanged(nameof(CanDeletePassword));
        OnPropertyChanged(nameof(CanSaveMode));
        OnPropertyChanged(nameof(CanSaveConvertUnits));
        OnPropertyChanged(nameof(CanSaveEncryption));
        OnPropertyChanged(nameof(CanConvertUnits));
        OnPropertyChanged(nameof(CanOpenTankTable));
        OnPropertyChanged(nameof(CanSaveNetworkAddress));
        OnPropertyChanged(nameof(CanSaveFrequencyLimits));
        OnPropertyChanged(nameof(CanSaveTdQ));
        OnPropertyChanged(nameof(IsNetworkAddressInvalid));
        OnPropertyChanged(nameof(NetworkAddressError));
        OnPropertyChanged(nameof(IsUpperLimitInvalid));
        OnPropertyChanged(nameof(UpperLimitError));
        OnPropertyChanged(nameof(IsLowerLimitInvalid));
        OnPropertyChanged(nameof(LowerLimitError));
        OnPropertyChanged(nameof(IsNewPasswordInvalid));
        OnPropertyChanged(nameof(NewPasswordError));
        OnPropertyChanged(nameof(IsRepeatPasswordInvalid));
        OnPropertyChanged(nameof(RepeatPasswordError));
        OnPropertyChanged(nameof(IsTdQMacInvalid));
        OnPropertyChanged(nameof(TdQMacError));
    }

    public void RefreshTexts()
    {
        OnPropertyChanged(nameof(Title));

        // The Ranges, Rs485Modes, FiltrationTypes and TdQModes labels are refreshed;
        // FiltrationLevels is not.
        foreach (var choice in Ranges)
        {
            choice.RefreshLabel();
        }

        foreach (var choice in Rs485Modes)
        {
            choice.RefreshLabel();
        }

        foreach (var choice in FiltrationTypes)
        {
            choice.RefreshLabel();
        }

        foreach (var choice in TdQModes)
        {
            choice.RefreshLabel();
        }

        // An empty key means no status has been shown yet, so there is nothing to translate.
        if (_statusKey.Length > 0)
        {
            Status = LanguageManager.GetString(_statusKey);
        }
    }

    public void Dispose() => DisposeSaveFeedback();
}
