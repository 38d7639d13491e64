/*
 * Edits three groups of TW-2311 settings against values taken from the host's last GA frame: RS485
 * baud rate and parity, the thermal-compensation bit of the TW mode, and the sensor password.
 * LoadFromSensor copies that frame into saved snapshots and into the bound selections, and each
 * Can* flag compares the user's edits with those snapshots. Every write goes through RunAsync,
 * which unlocks via the host, sends one BleTdCommands call and sets a localized status. On success
 * RunAsync re-requests GA and reloads, so the snapshots follow what the sensor reports after the
 * write.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using ValraDor.Modules;

namespace ValraDor.MVVM.ViewModels;

/// <summary>
/// Window "Additional features" of the TW-2311: RS485 parameters, TW-Mode with the
/// thermal-compensation switch, sensor password.
/// Reached through the pane menu "Additional features".
/// </summary>
public sealed class BleTwAdditionalFeaturesViewModel : ViewModelBase, ILocalizedPane, ISensorBackedPane
{
    /// <summary>Baud-rate list of the firmware RS485 command.</summary>
    private static readonly int[] BaudrateOptions = [2400, 4800, 9600, 19200, 38400, 57600, 115200];

    /// <summary>Parity modes accepted by the sensor CommandRS485 (odd parity leaves the list).</summary>
    private static readonly string[] ParityOptions = ["NONE", "EVEN"];

    private readonly BleTdCommands _commands;
    private readonly BleConfiguratorViewModel _host;
    /// <summary>
    /// These are snapshots of the last loaded frame. The Can* properties compare edits against
    /// them, and a thermal-compensation save reuses every other TW mode field from _savedMode.
    /// </summary>
    private TwMode _savedMode;
    private int? _savedBaudrate;
    private string _savedParity = string.Empty;
    private BleSettingChoice<int>? _selectedBaudrate;
    private BleSettingChoice<string>? _selectedParity;
    private string _newPassword = string.Empty;
    private string _repeatPassword = string.Empty;
    private bool _thermalCompensation;
    private bool _busy;
    private string _status = string.Empty;
    /// <summary>
    /// Holds the resource key of the current status so RefreshTexts can translate it again; it
    /// stays empty until a write returns a result.
    /// </summary>
    private string _statusKey = string.Empty;

    public BleTwAdditionalFeaturesViewModel(BleTdCommands commands, BleConfiguratorViewModel host)
    {
        _commands = commands;
        _host = host;
        // The choice lists must be filled before LoadFromSensor runs, because it looks up the
        // saved values in them to preselect the pickers.
        foreach (int baudrate in BaudrateOptions)
            Baudrates.Add(new BleSettingChoice<int>(baudrate, baudrate.ToString(CultureInfo.InvariantCulture)));
        foreach (string parity in ParityOptions)
            Parities.Add(new BleSettingChoice<string>(parity, parity));
        SaveRs485Command = new AsyncRelayCommand(SaveRs485Async);
        ChangePasswordCommand = new AsyncRelayCommand(ChangePasswordAsync);
        DeletePasswordCommand = new AsyncRelayCommand(DeletePasswordAsync);
        SaveThermalCompensationCommand = new AsyncRelayCommand(SaveThermalCompensationAsync);
        BackCommand = new RelayCommand(() => _host.ClosePane());
        LoadFromSensor();
    }

    public ObservableCollection<BleSettingChoice<int>> Baudrates { get; } = [];

    public ObservableCollection<BleSettingChoice<string>> Parities { get; } = [];

    public ICommand SaveRs485Command { get; }

    public ICommand ChangePasswordCommand { get; }

    public ICommand DeletePasswordCommand { get; }

    public ICommand SaveThermalCompensationCommand { get; }

    public ICommand BackCommand { get; }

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
            // Every Can* flag includes !IsBusy, so all four are announced again whenever the flag
            // flips.
            if (SetProperty(ref _busy, value))
                RefreshCanRun();
        }
    }

    /// <summary>false — the open session was password-free (the session password is "0"), the password group is hidden.</summary>
    public bool HasPassword
    {
        get
        {
            string? password = _commands.SessionPassword;
            // A null session password also counts as no password, which hides the password group.
            return password is not null && password != "0";
        }
    }

    public string NewPassword
    {
        get => _newPassword;
        set
        {
            if (SetProperty(ref _newPassword, value))
                RefreshCanRun();
        }
    }

    public string RepeatPassword
    {
        get => _repeatPassword;
        set
        {
            if (SetProperty(ref _repeatPassword, value))
                RefreshCanRun();
        }
    }

    public bool ThermalCompensation
    {
        get => _thermalCompensation;
        set
        {
            if (SetProperty(ref _thermalCompensation, value))
                RefreshCanRun();
        }
    }

    public BleSettingChoice<int>? SelectedBaudrate
    {
        get => _selectedBaudrate;
        set
        {
            if (SetProperty(ref _selectedBaudrate, value))
                RefreshCanRun();
        }
    }

    public BleSettingChoice<string>? SelectedParity
    {
        get => _selectedParity;
        set
        {
            if (SetProperty(ref _selectedParity, value))
                RefreshCanRun();
        }
    }

    /// <summary>The new password parses as a sensor password and the two entries match.</summary>
    public bool CanChangePassword =>
        !IsBusy && NewPassword.Length > 0 && NewPassword == RepeatPassword &&
        BleTdCommands.TryParsePassword(NewPassword, out _);

    /// <summary>Removing the password is the ordinary entry to the closed menu — allowed while still locked.</summary>
    public bool CanDeletePassword => !IsBusy && (!_commands.IsUnlocked || HasPassword);

    /// <summary>
    /// Saving is enabled only while the switch differs from the loaded bit, so flipping the switch
    /// twice disables saving again.
    /// </summary>
    public bool CanSaveThermalCompensation => !IsBusy && ThermalCompensation != _savedMode.ThermalCompensation;

    /// <summary>
    /// Example: with 9600 and NONE saved, picking 19200 enables saving, and picking 9600 again
    /// disables it.
    /// </summary>
    public bool CanSaveRs485 =>
        !IsBusy && SelectedBaudrate != null && SelectedParity != null &&
        (SelectedBaudrate.Value != _savedBaudrate || SelectedParity.Value != _savedParity);

    /// <summary>
    /// Re-read the settings — used on reconnect, when the freshly unlocked session reads the
    /// parameters for the first time (the constructor snapshot could be taken locked).
    /// </summary>
    public void RefreshFromSensor() => LoadFromSensor();

    /// <summary>Settings from the cached GA frame — RS485 parameters and the thermal-compensation bit.</summary>
    private void LoadFromSensor()
    {
        BleGaMessage? ga = _host.LastGa;
        _savedMode = BleTwParameters.ReadMode(ga);
        _savedBaudrate = BleTwParameters.ReadBaudrate(ga);
        _savedParity = BleTwParameters.ReadParity(ga) ?? string.Empty;
        // FirstOrDefault yields null when the saved value is not in the list, for example a null
        // baud rate or an empty parity. Saving then waits for an explicit pick. The backing fields
        // are set directly and the notifications raised together afterwards, so the setters'
        // RefreshCanRun does not fire once per field.
        _selectedBaudrate = Baudrates.FirstOrDefault(b => b.Value == _savedBaudrate);
        _selectedParity = Parities.FirstOrDefault(p => p.Value == _savedParity);
        _thermalCompensation = _savedMode.ThermalCompensation;
        OnPropertyChanged(nameof(SelectedBaudrate));
        OnPropertyChanged(nameof(SelectedParity));
        OnPropertyChanged(nameof(ThermalCompensation));
        // HasPassword follows the session password, which can differ after an unlock or a password
        // change.
        OnPropertyChanged(nameof(HasPassword));
        RefreshCanRun();
    }

    private Task SaveRs485Async()
    {
        // Either picker can be null; without both values there is nothing to send, and the command
        // ends without a status.
        if (SelectedBaudrate == null || SelectedParity == null)
            return Task.CompletedTask;
        return RunAsync(
            () => _commands.SetRs485ParamsAsync(SelectedBaudrate.Value, SelectedParity.Value),
            "BleSettingsSaved");
    }

    private async Task ChangePasswordAsync()
    {
        await RunAsync(() => _commands.ChangePasswordAsync(NewPassword), "BlePasswordChanged");
        // The entries are cleared after RunAsync returns, whatever its outcome, including when
        // unlocking failed.
        NewPassword = string.Empty;
        RepeatPassword = string.Empty;
        OnPropertyChanged(nameof(HasPassword));
    }

    private async Task DeletePasswordAsync()
    {
        // "0" is the value HasPassword treats as password-free, so deleting means writing it as
        // the new password.
        await RunAsync(() => _commands.ChangePasswordAsync("0"), "BlePasswordDeleted");
        NewPassword = string.Empty;
        RepeatPassword = string.Empty;
        OnPropertyChanged(nameof(HasPassword));
    }

    /// <summary>
    /// Builds a full TwMode from the saved snapshot and replaces only the compensation bit, so the
    /// other mode fields are written back exactly as last read.
    /// </summary>
    private Task SaveThermalCompensationAsync() => RunAsync(
        () => _commands.SetTwModeAsync(new TwMode(
            _savedMode.Rs485Mode,
            _savedMode.Range,
            _savedMode.ConvertToLitres,
            ThermalCompensation,
            _savedMode.FiltrationType,
            _savedMode.Filtration)),
        "BleSettingsSaved");

    private async Task RunAsync(System.Func<Task<BleCommandResult>> write, string successKey)
    {
        // A false unlock result returns before IsBusy is set or the status changes.
        if (!await _host.EnsureUnlockedAsync(false))
            return;
        IsBusy = true;
        try
        {
            BleCommandResult result = await write();
            // A success shows the caller's key. Refusal and no answer use the same two generic
            // keys for every write group.
            SetStatus(result.IsSuccess ? successKey : result.IsRefusal ? "BleSettingsRefused" : "BleSettingsNoAnswer");
            if (result.IsSuccess)
            {
                // Reloading resets the snapshots and selections to the new frame, which disables
                // any Save button whose edit now matches the stored value.
                await _host.RequestGaAsync(); // refresh the stored settings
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
        OnPropertyChanged(nameof(CanSaveRs485));
        OnPropertyChanged(nameof(CanChangePassword));
        OnPropertyChanged(nameof(CanDeletePassword));
        OnPropertyChanged(nameof(CanSaveThermalCompensation));
    }

    public void RefreshTexts()
    {
        OnPropertyChanged(nameof(Title));
        // Only a status set through SetStatus is translated again; an empty key means no status
        // has been shown yet.
        if (_statusKey.Length > 0)
            Status = LanguageManager.GetString(_statusKey);
    }
}
