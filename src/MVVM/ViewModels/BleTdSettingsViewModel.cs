/*
 * Loads a BLE sensor's general settings from the host's last GA reply into saved snapshot fields
 * and editable mirror fields, then exposes them for binding. Each save action is enabled only when
 * an edited value differs from its snapshot and no write is running. Every write, password changes
 * included, goes through RunAsync, which asks the host to unlock the sensor, marks the pane busy,
 * shows a localized status and, on success, re-requests GA and reloads so the form matches the
 * sensor. Each setter that changes a value calls RefreshCanSave so the bound Can* and validation
 * properties are re-evaluated.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using ValraDor.Modules;

namespace ValraDor.MVVM.ViewModels;

/// <summary>
/// General settings of a sensor connected over BLE.
/// </summary>
public sealed class BleTdSettingsViewModel : ViewModelBase, ILocalizedPane, IDisposable
{
    /// <summary>
    /// Performs the writes and holds the session password and unlock state read by HasPassword and
    /// CanDeletePassword; the same instance is handed to the tank table pane.
    /// </summary>
    private readonly BleTdCommands _commands;
    /// <summary>
    /// Supplies the last GA reply that every read property parses, the unlock step, GA re-requests
    /// and pane navigation.
    /// </summary>
    private readonly BleConfiguratorViewModel _host;

    // What the sensor reported on entry. "Save" is enabled only once a control differs
    // from this.
    private TdMode _savedMode;
    /// <summary>
    /// Falls back to false when the GA reply carries no readable encryption value.
    /// </summary>
    private bool _savedEncryption;
    private TdQCorrectionMode _savedTdQMode;
    private bool _savedTransmitLevelBeforeCorrection;

    /// <summary>
    /// A selection is null when the sensor's value matches no listed choice; CurrentMode and the
    /// Can* checks then fall back to the saved value, so a null choice counts as unchanged.
    /// </summary>
    private BleSettingChoice<TdRange>? _selectedRange;
    private BleSettingChoice<int>? _selectedFiltration;
    private BleSettingChoice<TdQCorrectionMode>? _selectedTdQMode;
    private bool _thermalCompensation;
    private bool _encryption;
    private bool _convertUnits;
    private bool _transmitLevelBeforeCorrection;
    private bool _busy;
    /// <summary>
    /// These flags keep validation errors hidden until the user has edited the field;
    /// LoadFromSensor resets only the TD-Q MAC flag.
    /// </summary>
    private bool _newPasswordTouched;
    private bool _repeatPasswordTouched;
    private bool _tdQMacTouched;
    /// <summary>
    /// Holds the value read from the sensor, which CanSaveTdQ and SaveTdQChangesAsync compare
    /// against the trimmed editor text.
    /// </summary>
    private string _savedTdQMac = string.Empty;
    private string _savedTdQPassword = string.Empty;

    private string _tdQMac = string.Empty;
    private string _tdQPassword = string.Empty;
    private string _newPassword = string.Empty;
    private string _repeatPassword = string.Empty;
    private string _status = string.Empty;
    /// <summary>
    /// Keeps the key of the last status so RefreshTexts can translate it again; empty means no
    /// status has been shown yet.
    /// </summary>
    private string _statusKey = string.Empty;

    /// <summary>When <c>true</c> this pane targets a TD-Q device.</summary>
    public bool IsTdq { get; }

    /// <summary>
    /// The choice lists are filled before LoadFromSensor runs, because loading matches the sensor's
    /// values against them; calling it earlier would leave every selection null.
    /// </summary>
    public BleTdSettingsViewModel(BleTdCommands commands, BleConfiguratorViewModel host, bool isTdq = false)
    {
        _commands = commands;
        _host = host;
        IsTdq = isTdq;

        Ranges.Add(new BleSettingChoice<TdRange>(TdRange.Range4095, "BleRange4095"));
        Ranges.Add(new BleSettingChoice<TdRange>(TdRange.Range1023, "BleRange1023"));

        // Builds 16 levels, 0 through 15, labelled with invariant digits rather than localization
        // keys.
        for (var i = 0; i <= 15; i++)
            FiltrationLevels.Add(new BleSettingChoice<int>(i, i.ToString(CultureInfo.InvariantCulture)));

        TdQModes.Add(new BleSettingChoice<TdQCorrectionMode>(TdQCorrectionMode.Disabled, "BleTdQModeDisabled"));
        TdQModes.Add(new BleSettingChoice<TdQCorrectionMode>(TdQCorrectionMode.Enabled, "BleTdQModeEnabled"));
        TdQModes.Add(new BleSettingChoice<TdQCorrectionMode>(TdQCorrectionMode.EnabledWithRefuelDetection, "BleTdQModeEnabledRefuel"));

        ChangePasswordCommand = new AsyncRelayCommand(ChangePasswordAsync);
        DeletePasswordCommand = new AsyncRelayCommand(DeletePasswordAsync);
        SaveModeCommand = new AsyncRelayCommand(SaveModeAsync);
        // Reuses SaveModeAsync because CurrentMode carries range, algorithm, thermal compensation
        // and filtration together, so either button writes the whole mode as currently shown.
        SaveConvertUnitsCommand = new AsyncRelayCommand(SaveModeAsync);
        SaveTdQCommand = new AsyncRelayCommand(SaveTdQAsync);
        SaveEncryptionCommand = new AsyncRelayCommand(SaveEncryptionAsync);
        OpenTankTableCommand = new RelayCommand(() => _host.OpenTankTablePane(_commands));
        BackCommand = new RelayCommand(() => _host.ClosePane());

        LoadFromSensor();
    }

    // --- ILocalizedPane -------------------------------------------------------

    public string TitleKey => "CardGeneralSettings";
    /// <summary>
    /// Looked up again on every read, so RefreshTexts only has to raise the change notification.
    /// </summary>
    public string Title => LanguageManager.GetString(TitleKey);

    public ObservableCollection<BleSettingChoice<TdRange>> Ranges { get; } = [];
    public ObservableCollection<BleSettingChoice<int>> FiltrationLevels { get; } = [];
    public ObservableCollection<BleSettingChoice<TdQCorrectionMode>> TdQModes { get; } = [];

    public ICommand ChangePasswordCommand { get; }
    public ICommand DeletePasswordCommand { get; }
    public ICommand SaveModeCommand { get; }
    public ICommand SaveConvertUnitsCommand { get; }
    public ICommand SaveTdQCommand { get; }
    public ICommand SaveEncryptionCommand { get; }
    public ICommand OpenTankTableCommand { get; }
    public ICommand BackCommand { get; }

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
            // Busy state feeds every Can* property, so a real change re-raises them all.
            if (SetProperty(ref _busy, value))
                RefreshCanSave();
        }
    }

    public bool HasPassword
    {
        get
        {
            // Null and "0" both count as no password; DeletePasswordAsync writes "0" to remove
            // one.
            var session = _commands.SessionPassword;
            return session is not null && session != "0";
        }
    }

    public string NewPassword
    {
        get => _newPassword;
        set { if (SetProperty(ref _newPassword, value)) { _newPasswordTouched = true; RefreshCanSave(); } }
    }

    public string RepeatPassword
    {
        get => _repeatPassword;
        set { if (SetProperty(ref _repeatPassword, value)) { _repeatPasswordTouched = true; RefreshCanSave(); } }
    }

    private FieldValidation NewPasswordCheck => FieldValidation.Password(NewPassword);
    /// <summary>
    /// Exact, case-sensitive comparison; the format rules are checked only on NewPassword.
    /// </summary>
    private FieldValidation RepeatPasswordCheck =>
        RepeatPassword == NewPassword ? FieldValidation.Valid : FieldValidation.Invalid("ValidationPasswordMismatch");

    /// <summary>
    /// An empty field never shows an error, and a field the user has not touched shows none either,
    /// even when its value is invalid.
    /// </summary>
    public bool IsNewPasswordInvalid => _newPasswordTouched && NewPassword.Length > 0 && !NewPasswordCheck.IsValid;
    public string NewPasswordError => IsNewPasswordInvalid ? NewPasswordCheck.Message : string.Empty;
    public bool IsRepeatPasswordInvalid => _repeatPasswordTouched && RepeatPassword.Length > 0 && !RepeatPasswordCheck.IsValid;
    public string RepeatPasswordError => IsRepeatPasswordInvalid ? RepeatPasswordCheck.Message : string.Empty;
    public bool IsTdQMacInvalid => _tdQMacTouched && TdQMac.Length > 0 && !TdQMacCheck.IsValid;
    public string TdQMacError => IsTdQMacInvalid ? TdQMacCheck.Message : string.Empty;

    public BleSettingChoice<TdRange>? SelectedRange
    {
        get => _selectedRange;
        set { if (SetProperty(ref _selectedRange, value)) RefreshCanSave(); }
    }

    public BleSettingChoice<int>? SelectedFiltration
    {
        get => _selectedFiltration;
        set { if (SetProperty(ref _selectedFiltration, value)) RefreshCanSave(); }
    }

    public bool ThermalCompensation
    {
        get => _thermalCompensation;
        set { if (SetProperty(ref _thermalCompensation, value)) RefreshCanSave(); }
    }

    public bool ConvertUnits
    {
        get => _convertUnits;
        set { if (SetProperty(ref _convertUnits, value)) RefreshCanSave(); }
    }

    public bool Encryption
    {
        get => _encryption;
        set { if (SetProperty(ref _encryption, value)) RefreshCanSave(); }
    }

    public bool TransmitLevelBeforeCorrection
    {
        get => _transmitLevelBeforeCorrection;
        set { if (SetProperty(ref _transmitLevelBeforeCorrection, value)) RefreshCanSave(); }
    }

    public string TdQMac
    {
        get => _tdQMac;
        set { if (SetProperty(ref _tdQMac, value)) { _tdQMacTouched = true; RefreshCanSave(); } }
    }

    public string TdQPassword
    {
        get => _tdQPassword;
        set { if (SetProperty(ref _tdQPassword, value)) RefreshCanSave(); }
    }

    public BleSettingChoice<TdQCorrectionMode>? SelectedTdQMode
    {
        get => _selectedTdQMode;
        set { if (SetProperty(ref _selectedTdQMode, value)) RefreshCanSave(); }
    }

    /// <summary>
    /// These three are parsed from LastGa on each read and carry no setter, so LoadFromSensor
    /// raises their changes by hand after a reload.
    /// </summary>
    public bool HasTdQParameters => BleTdParameters.HasTdQParameters(_host.LastGa);
    public bool HasLevelBeforeCorrection => BleTdParameters.HasLevelBeforeCorrection(_host.LastGa);
    /// <summary>
    /// Shows a dash when the reply carries no readable pre-correction level.
    /// </summary>
    public string LevelBeforeCorrectionText => BleTdParameters.ReadLevelBeforeCorrection(_host.LastGa) ?? "—";

    private FieldValidation TdQMacCheck => FieldValidation.Mac(TdQMac);

    // --- Can* -----------------------------------------------------------------

    public bool CanChangePassword =>
        !IsBusy && NewPassword.Length > 0 && NewPassword == RepeatPassword &&
        BleTdCommands.TryParsePassword(NewPassword, out _);

    /// <summary>
    /// While the sensor is unlocked the button is only live when a password is set.
    /// </summary>
    public bool CanDeletePassword => !IsBusy && (!_commands.IsUnlocked || HasPassword);

    /// <summary>
    /// The algorithm is left out on purpose: toggling ConvertUnits enables only SaveConvertUnits.
    /// For example, with saved range 4095 and filtration 5, picking 1023 makes this true, and
    /// picking 4095 again makes it false.
    /// </summary>
    public bool CanSaveMode
    {
        get
        {
            if (IsBusy)
                return false;

            var current = CurrentModeWithoutConversion;
            var saved = SavedModeWithoutConversion;
            return current.Range != saved.Range ||
                   current.ThermalCompensation != saved.ThermalCompensation ||
                   current.Filtration != saved.Filtration;
        }
    }

    /// <summary>
    /// Compares only the algorithm, which ConvertUnits maps to TankTable or Basic in CurrentMode.
    /// </summary>
    public bool CanSaveConvertUnits => !IsBusy && (CurrentMode.Algorithm != _savedMode.Algorithm);

    public bool CanSaveEncryption => !IsBusy && Encryption != _savedEncryption;

    /// <summary>
    /// Requires TD-Q parameters in the reply. The pre-correction flag is compared only when the
    /// reply reports that setting, and a null mode selection counts as unchanged.
    /// </summary>
    public bool CanSaveTdQ => !IsBusy && HasTdQParameters &&
        (TdQMac.Trim() != _savedTdQMac ||
         TdQPassword.Trim() != _savedTdQPassword ||
         ((SelectedTdQMode?.Value ?? _savedTdQMode) != _savedTdQMode) ||
         (HasLevelBeforeCorrection && TransmitLevelBeforeCorrection != _savedTransmitLevelBeforeCorrection));

    // The tank table has its own pane and is saved there, not here.
    public bool CanConvertUnits => !IsBusy;
    public bool CanOpenTankTable => !IsBusy;

    // --- load -----------------------------------------------------------------

    private void LoadFromSensor()
    {
        // The reply may be null; the readers then give nothing, and the fallbacks below leave
        // empty strings, false and default values.
        var ga = _host.LastGa;
        _savedMode = BleTdParameters.ReadMode(ga);
        _savedEncryption = BleTdParameters.ReadEncryption(ga) ?? false;
        _savedTdQMac = BleTdParameters.ReadTdQMac(ga) ?? string.Empty;
        _savedTdQPassword = BleTdParameters.ReadTdQPassword(ga) ?? string.Empty;
        // An unreadable mode becomes the enum's default value.
        _savedTdQMode = BleTdParameters.ReadTdQCorrectionMode(ga) ?? default;
        // Only a BO value of 2 counts as enabled; 0, any other number or a missing value gives
        // false. SaveTdQChangesAsync writes 2 or 0 to match.
        _savedTransmitLevelBeforeCorrection = ga?.GetInteger("BO") == 2;

        // FirstOrDefault yields null when no choice has the sensor's value.
        _selectedRange = Ranges.FirstOrDefault(r => r.Value == _savedMode.Range);
        _selectedFiltration = FiltrationLevels.FirstOrDefault(f => f.Value == _savedMode.Filtration);
        _selectedTdQMode = TdQModes.FirstOrDefault(m => m.Value == _savedTdQMode);

        _thermalCompensation = _savedMode.ThermalCompensation;
        _convertUnits = _savedMode.Algorithm == TdCalcAlgorithm.TankTable;
        _encryption = _savedEncryption;
        _transmitLevelBeforeCorrection = _savedTransmitLevelBeforeCorrection;
        _tdQMac = _savedTdQMac;
        _tdQPassword = _savedTdQPassword;
        // Reset so a freshly loaded MAC is not flagged as invalid.
        _tdQMacTouched = false;

        // Raw backing fields are assigned directly above, bypassing the setters' notifications.
        OnPropertyChanged(nameof(SelectedRange));
        OnPropertyChanged(nameof(SelectedFiltration));
        OnPropertyChanged(nameof(SelectedTdQMode));
        OnPropertyChanged(nameof(ThermalCompensation));
        OnPropertyChanged(nameof(ConvertUnits));
        OnPropertyChanged(nameof(Encryption));
        OnPropertyChanged(nameof(TransmitLevelBeforeCorrection));
        OnPropertyChanged(nameof(HasTdQParameters));
        OnPropertyChanged(nameof(HasLevelBeforeCorrection));
        OnPropertyChanged(nameof(LevelBeforeCorrectionText));
        OnPropertyChanged(nameof(TdQMac));
        OnPropertyChanged(nameof(TdQPassword));
        OnPropertyChanged(nameof(HasPassword));
        // The snapshots have just changed, so every Can* and validation property must be re-read.
        RefreshCanSave();
    }

    // --- commands -------------------------------------------------------------

    private async Task ChangePasswordAsync()
    {
        await RunAsync(() => _commands.ChangePasswordAsync(NewPassword), "BlePasswordChanged");
        // The fields are cleared after every attempt, including when the unlock step returned
        // early without writing.
        NewPassword = RepeatPassword = string.Empty;
        OnPropertyChanged(nameof(HasPassword));
    }

    private async Task DeletePasswordAsync()
    {
        // Writing "0" removes the password, which HasPassword then reports as none.
        await RunAsync(() => _commands.ChangePasswordAsync("0"), "BlePasswordDeleted");
        NewPassword = RepeatPassword = string.Empty;
        OnPropertyChanged(nameof(HasPassword));
    }

    private Task SaveModeAsync() => RunAsync(() => _commands.SetModeAsync(CurrentMode), "BleSettingsSaved");

    private Task SaveEncryptionAsync() => RunAsync(() => _commands.SetEncryptionAsync(Encryption), "BleSettingsSaved");

    private Task SaveTdQAsync() => RunAsync(SaveTdQChangesAsync, "BleSettingsSaved");

    private async Task<BleCommandResult> SaveTdQChangesAsync()
    {
        // The MAC, password and mode are sent together only when one of them differs; a failure
        // returns at once, so the BO write below is skipped.
        if (TdQMac.Trim() != _savedTdQMac ||
            TdQPassword.Trim() != _savedTdQPassword ||
            (SelectedTdQMode?.Value ?? _savedTdQMode) != _savedTdQMode)
        {
            var tdQ = await _commands.SetTdQAsync(
                TdQMac,
                TdQPassword,
                SelectedTdQMode?.Value ?? _savedTdQMode);
            if (!tdQ.IsSuccess)
                return tdQ;
        }

        // When nothing remains to write, a synthesized success lets RunAsync report success and
        // reload.
        return HasLevelBeforeCorrection && TransmitLevelBeforeCorrection != _savedTransmitLevelBeforeCorrection
            ? await _commands.SetBoModeAsync(TransmitLevelBeforeCorrection ? 2 : 0)
            : new BleCommandResult { Outcome = BleCommandOutcome.Success };
    }

    private async Task RunAsync(Func<Task<BleCommandResult>> write, string successKey)
    {
        // When unlocking fails the method returns before setting busy or status, so the form keeps
        // its edits and nothing is written.
        if (!await _host.EnsureUnlockedAsync(false))
            return;

        IsBusy = true;
        // BeginSave is paired with EndSave in the finally block, which receives false when the
        // write fails or throws.
        BeginSave();
        var success = false;
        try
        {
            var result = await write();
            success = result.IsSuccess;
            // A success shows the caller's key; a refusal and a missing answer each get their own
            // message.
            SetStatus(result.IsSuccess ? successKey :
                result.IsRefusal ? "BleSettingsRefused" : "BleSettingsNoAnswer");

            // Re-read so the form reflects what the sensor actually accepted.
            if (result.IsSuccess)
            {
                // The reload runs while IsBusy is still true, so the buttons stay disabled until
                // the form holds the sensor's new values.
                await _host.RequestGaAsync();
                LoadFromSensor();
            }
        }
        finally
        {
            // Runs even when the write throws, so the pane never stays locked as busy.
            IsBusy = false;
            EndSave(success);
        }
    }

    // --- status, language -----------------------------------------------------

    private (TdRange Range, bool ThermalCompensation, int Filtration) CurrentModeWithoutConversion =>
        (SelectedRange?.Value ?? _savedMode.Range,
         ThermalCompensation,
         SelectedFiltration?.Value ?? _savedMode.Filtration);

    /// <summary>
    /// Paired with CurrentModeWithoutConversion so CanSaveMode compares the same three parts on
    /// both sides.
    /// </summary>
    private (TdRange Range, bool ThermalCompensation, int Filtration) SavedModeWithoutConversion =>
        (_savedMode.Range, _savedMode.ThermalCompensation, _savedMode.Filtration);

    /// <summary>
    /// Null selections fall back to the saved range and filtration; ConvertUnits true maps to
    /// TankTable, false to Basic.
    /// </summary>
    private TdMode CurrentMode => new(
        SelectedRange?.Value ?? _savedMode.Range,
        ConvertUnits ? TdCalcAlgorithm.TankTable : TdCalcAlgorithm.Basic,
        ThermalCompensation,
        SelectedFiltration?.Value ?? _savedMode.Filtration);

    private void SetStatus(string key)
    {
        // The key is stored before translating so RefreshTexts can redo it in another language.
        _statusKey = key;
        Status = LanguageManager.GetString(key);
    }

    /// <summary>
    /// All Can* and validation properties are derived and have no setters, so each input change has
    /// to announce them explicitly.
    /// </summary>
    private void RefreshCanSave()
    {
        OnPropertyChanged(nameof(CanChangePassword));
        OnPropertyChanged(nameof(CanDeletePassword));
        OnPropertyChanged(nameof(CanSaveMode));
        OnPropertyChanged(nameof(CanSaveConvertUnits));
        OnPropertyChanged(nameof(CanSaveTdQ));
        OnPropertyChanged(nameof(CanSaveEncryption));
        OnPropertyChanged(nameof(CanConvertUnits));
        OnPropertyChanged(nameof(CanOpenTankTable));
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
        // Filtration labels are left alone because they are invariant digits.
        foreach (var r in Ranges) r.RefreshLabel();
        foreach (var m in TdQModes) m.RefreshLabel();
        // Only a status that has been set is translated again; an empty key leaves Status
        // unchanged.
        if (_statusKey.Length > 0)
            Status = LanguageManager.GetString(_statusKey);
    }

    /// <summary>
    /// Releases the save feedback started by BeginSave.
    /// </summary>
    public void Dispose() => DisposeSaveFeedback();
}
