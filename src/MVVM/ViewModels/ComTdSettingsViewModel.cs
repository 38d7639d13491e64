/*
 * Edits and writes the selected unit's output settings and its network address. LoadFromStatus
 * unpacks the host's mode byte into flags and selections, and ComposeMode packs them back.
 * SetModeAsync then sends that byte together with the filtration and flag values. Tank table,
 * thermal compensation and angle transmit have no editor here and are carried from the last read
 * into each write. Every write is bracketed by IsBusy and BeginSave/EndSave, and a successful mode
 * save re-reads the unit and reloads the form.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using ValraDor.Modules;

namespace ValraDor.MVVM.ViewModels;

/// <summary>
/// Write-only TD-600/ST/MB/DR settings: operating range, output mode, median
/// (data) filter, filtration level, percent output, thermal compensation (kept as
/// read, not editable) and the address change.
/// </summary>
public sealed class ComTdSettingsViewModel : ViewModelBase, ILocalizedPane, IDisposable
{
    private readonly ComConfiguratorViewModel _host;
    private readonly ComTdCommands _commands;
    private BleSettingChoice<string>? _selectedOutputMode;
    private BleSettingChoice<int>? _selectedFiltration;
    /// <summary>
    /// The format argument is kept alongside _statusKey so RefreshTexts can rebuild the same
    /// message in the new language.
    /// </summary>
    private object? _statusArgument;
    private bool _busy;
    private bool _wideRange;
    /// <summary>
    /// Thermal compensation, angle transmit and tank-table mode are only read from status and
    /// passed back on save. No property here edits them.
    /// </summary>
    private bool _thermalCompensation;
    private bool _transmitAngle;
    private bool _medianFiltration;
    private bool _tankTableMode;
    private bool _percentOutput;
    /// <summary>
    /// Stays false until the operator edits NewAddress, so a freshly loaded address shows no
    /// validation error.
    /// </summary>
    private bool _newAddressTouched;
    private string _newAddress = string.Empty;
    private string _status = string.Empty;
    private string _statusKey = string.Empty;

    public ObservableCollection<BleSettingChoice<string>> OutputModes { get; } = new();
    public ObservableCollection<BleSettingChoice<int>> FiltrationLevels { get; } = new();

    public ComTdSettingsViewModel(ComConfiguratorViewModel host)
    {
        _host = host;
        _commands = host.Commands;
        OutputModes.Add(new BleSettingChoice<string>("passive", "ComTdModePassive"));
        OutputModes.Add(new BleSettingChoice<string>("active", "ComTdModeActive"));
        OutputModes.Add(new BleSettingChoice<string>("frequency", "ComTdModeFrequency"));
        OutputModes.Add(new BleSettingChoice<string>("analog", "ComTdModeAnalog"));
        OutputModes.Add(new BleSettingChoice<string>("rs232", "ComTdModeRs232"));
        // Codes 0..15.
        for (var i = 0; i <= 15; i++)
            FiltrationLevels.Add(new BleSettingChoice<int>(i, i.ToString(CultureInfo.InvariantCulture)));

        SaveModeCommand = new AsyncRelayCommand(SaveModeAsync);
        ChangeAddressCommand = new AsyncRelayCommand(ChangeAddressAsync);
        BackCommand = new RelayCommand(_host.ClosePane);
        LoadFromStatus();
    }

    public System.Windows.Input.ICommand SaveModeCommand { get; }
    public System.Windows.Input.ICommand ChangeAddressCommand { get; }
    public System.Windows.Input.ICommand BackCommand { get; }

    public string Title => LanguageManager.GetString("CardGeneralSettings");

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
            if (SetProperty(ref _busy, value))
                RefreshCanRun();
        }
    }

    public bool SupportsTankTable => _host.SupportsTankTable;
    public bool SupportsRs232 => _host.SupportsTd600Features;
    public string CurrentAddress => _host.SelectedSensor?.Address.ToString(CultureInfo.InvariantCulture) ?? "—";

    public BleSettingChoice<string>? SelectedOutputMode
    {
        get => _selectedOutputMode;
        set => SetProperty(ref _selectedOutputMode, value);
    }

    public BleSettingChoice<int>? SelectedFiltration
    {
        get => _selectedFiltration;
        set => SetProperty(ref _selectedFiltration, value);
    }

    public bool WideRange
    {
        get => _wideRange;
        set
        {
            // RangeIndex is derived from WideRange, so it is notified as well.
            if (SetProperty(ref _wideRange, value))
                OnPropertyChanged(nameof(RangeIndex));
        }
    }

    public int RangeIndex
    {
        // Maps the two-item range selector: index 1 means wide, and any other index means narrow.
        get => WideRange ? 1 : 0;
        set => WideRange = value == 1;
    }

    public bool MedianFiltration
    {
        get => _medianFiltration;
        set => SetProperty(ref _medianFiltration, value);
    }

    public bool PercentOutput
    {
        get => _percentOutput;
        set => SetProperty(ref _percentOutput, value);
    }

    public string NewAddress
    {
        get => _newAddress;
        set
        {
            // Only a real change of value marks the box as edited.
            if (!SetProperty(ref _newAddress, value))
                return;
            _newAddressTouched = true;
            RefreshCanRun();
        }
    }

    /// <summary>Validation for the new-address entry; true only once the operator
    /// has edited the box and the entry is not a valid byte.</summary>
    public bool IsNewAddressInvalid
        => _newAddressTouched && !FieldValidation.Byte(NewAddress).IsValid;

    /// <summary>Message for the new-address entry; empty while untouched.</summary>
    public string NewAddressError
        => _newAddressTouched ? FieldValidation.Byte(NewAddress).Message : string.Empty;

    /// <summary>
    /// Accepts 0 to 255 after trimming. Entries such as "256", "-1" or an empty box keep the
    /// command disabled.
    /// </summary>
    public bool CanChangeAddress => !IsBusy
                                    && byte.TryParse(NewAddress.Trim(), NumberStyles.Integer,
                                        CultureInfo.InvariantCulture, out _);
    public bool CanSaveMode => !IsBusy;

    private void LoadFromStatus()
    {
        var status = _host.CurrentStatus;
        var mode = status?.ModeByte ?? 0;
        // Mode byte bits: 0x80 is wide range, 0x40 is tank table and 0x20 is percent output. The
        // low bits hold the output mode read by ModeKey. With no status the mode is 0, which gives
        // narrow range and passive output.
        _wideRange = (mode & 0x80) != 0;
        _tankTableMode = (mode & 0x40) != 0;
        _percentOutput = (mode & 0x20) != 0;
        // Thermal compensation defaults to on when there is no status.
        _thermalCompensation = status?.ThermalCompensation ?? true;
        _transmitAngle = status?.SmoothingByte is { } sm && (sm & 0x10) != 0;
        _medianFiltration = status?.MedianFiltration ?? false;
        // A level outside 0 to 15 matches no choice and leaves the selection null. A save then
        // sends 0.
        _selectedFiltration = FiltrationLevels.FirstOrDefault(f => f.Value == (status?.FiltrationLevel ?? 0));
        _selectedOutputMode = OutputModes.FirstOrDefault(o => o.Value == ModeKey(mode)) ?? OutputModes[0];
        // Set through the field so that reloading does not mark the address as edited. The
        // notifications follow below.
        _newAddress = _host.SelectedSensor?.Address.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        _newAddressTouched = false;

        OnPropertyChanged(nameof(WideRange));
        OnPropertyChanged(nameof(RangeIndex));
        OnPropertyChanged(nameof(PercentOutput));
        OnPropertyChanged(nameof(MedianFiltration));
        OnPropertyChanged(nameof(SelectedFiltration));
        OnPropertyChanged(nameof(SelectedOutputMode));
        OnPropertyChanged(nameof(NewAddress));
        OnPropertyChanged(nameof(CurrentAddress));
        RefreshCanRun();
    }

    private async Task ChangeAddressAsync()
    {
        // Applies the same byte rule as CanChangeAddress before anything is sent.
        if (!byte.TryParse(NewAddress.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var address))
        {
            SetStatus("Invalid input");
            return;
        }
        if (!await _host.EnsureUnlockedAsync()) return;
        IsBusy = true;
        BeginSave();
        var saved = false;
        try
        {
            // A change the unit did not confirm at the new address is reported
            // as no answer.
            var outcome = await _host.ChangeSelectedAddressAsync(address);
            // EndSave gets true whenever the command succeeded, even if the unit did not confirm
            // at its new address.
            saved = outcome.CommandResult == ComTdCommandResult.Success;
            // The new address is passed as the format argument for whichever status key is chosen.
            SetStatus(outcome.CommandResult == ComTdCommandResult.Success && !outcome.Confirmed
                ? "FlsAddressNoAnswer"
                : KeyFor(outcome.CommandResult, "ComTdAddressChanged"), address);
            // Reloads from whatever status the host now holds. Unlike RunAsync, no extra re-read
            // is made here.
            if (outcome.CommandResult == ComTdCommandResult.Success)
                LoadFromStatus();
        }
        finally
        {
            IsBusy = false;
            EndSave(saved);
        }
    }

    private async Task SaveModeAsync()
    {
        // Unlock is checked here because RunAsync does not check it.
        if (!await _host.EnsureUnlockedAsync()) return;
        var mode = ComposeMode();
        // The uneditable flags go out as last read, and a null filtration selection is sent as 0.
        await RunAsync(() => _commands.SetModeAsync(mode, _thermalCompensation,
            MedianFiltration, SelectedFiltration?.Value ?? 0, _transmitAngle), "BleSettingsSaved");
    }

    private async Task RunAsync(Func<Task<ComTdCommandResult>> action, string successKey)
    {
        IsBusy = true;
        BeginSave();
        var saved = false;
        try
        {
            var result = await action();
            saved = result == ComTdCommandResult.Success;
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
            EndSave(saved);
        }
    }

    /// <summary>
    /// Example: wide range, percent output and active output give 0x80 | 0x20 | 0x10 = 0xB0. RS-232
    /// sets 0x12 only when the unit supports it. Otherwise no output bits are set, and ModeKey
    /// reads that back as passive.
    /// </summary>
    private byte ComposeMode()
    {
        byte mode = 0;
        if (WideRange) mode |= 0x80;
        if (_tankTableMode) mode |= 0x40;
        if (PercentOutput) mode |= 0x20;
        switch (SelectedOutputMode?.Value)
        {
            case "active": mode |= 0x10; break;
            case "frequency": mode |= 0x04; break;
            case "analog": mode |= 0x02; break;
            case "rs232":
                if (SupportsRs232) mode |= 0x12; // RS485 + RS232
                break;
        }
        return mode;
    }

    /// <summary>
    /// The inverse of ComposeMode's low bits. The tests run in order, so 0x12 reads as rs232 rather
    /// than active.
    /// </summary>
    private static string ModeKey(byte mode)
        => (mode & 0x10) != 0 && (mode & 0x02) != 0 ? "rs232"
            : (mode & 0x10) != 0 ? "active"
            : (mode & 0x04) != 0 ? "frequency"
            : (mode & 0x02) != 0 ? "analog"
            : "passive";

    private static string KeyFor(ComTdCommandResult result, string successKey) => result switch
    {
        ComTdCommandResult.Success => successKey,
        ComTdCommandResult.NoAnswer => "BleSettingsNoAnswer",
        ComTdCommandResult.NotSent => "Invalid input",
        _ => "BleSettingsRefused"
    };

    private void SetStatus(string key, object? argument = null)
    {
        _statusKey = key;
        _statusArgument = argument;
        var text = LanguageManager.GetString(key);
        // With an argument, the localized text is used as a format string.
        Status = argument is null ? text : string.Format(text, argument);
    }

    private void RefreshCanRun()
    {
        OnPropertyChanged(nameof(CanChangeAddress));
        OnPropertyChanged(nameof(CanSaveMode));
        OnPropertyChanged(nameof(IsNewAddressInvalid));
        OnPropertyChanged(nameof(NewAddressError));
    }

    public void RefreshTexts()
    {
        OnPropertyChanged(nameof(Title));
        // The output-mode labels are localization keys and are refreshed here. The filtration
        // labels are plain numbers and need no refresh.
        foreach (var mode in OutputModes)
            mode.RefreshLabel();
        if (_statusKey.Length > 0)
        {
            var text = LanguageManager.GetString(_statusKey);
            Status = _statusArgument is null ? text : string.Format(text, _statusArgument);
        }
    }

    public void Dispose() => DisposeSaveFeedback();
}
