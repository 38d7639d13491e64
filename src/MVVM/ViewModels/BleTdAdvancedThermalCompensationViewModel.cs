/*
 * Backs a pane that reads and writes a sensor's fuel coefficient and its PCP/PCN correction
 * factors over BLE. It can also start an automatic calibration from two fuel-signal values and two
 * temperature values. User entries are kept as strings and checked as whole numbers each time a
 * validation property is read; they are parsed to long only when a command runs. Every device call
 * goes through the injected command object, and the IsBusy flag keeps two operations from
 * overlapping. After a successful write, the readings are read again within the same busy period.
 * Status holds a translated message whose key is kept so a language change can translate it again,
 * and disposing the pane drops the stored master password.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using ValraDor.Modules;

namespace ValraDor.MVVM.ViewModels;

public sealed class BleTdAdvancedThermalCompensationViewModel : ViewModelBase, ILocalizedPane, IDisposable
{
    /// <summary>
    /// Every read and write goes to this object; it also exposes the IsAuthorized flag that
    /// RefreshAsync checks and the master password that Dispose drops.
    /// </summary>
    private readonly BleTdAdvancedThermalCommands _commands;
    private readonly BleConfiguratorViewModel _host;
    private bool _busy;
    private bool _disposed;
    /// <summary>
    /// Readings start as a dash and show a dash again whenever Display can't find the field in a
    /// reply; user entries start empty.
    /// </summary>
    private string _fuelCoefficientReading = "—";
    private string _pcpReading = "—";
    private string _pcnReading = "—";
    private string _fuelCoefficient = string.Empty;
    private string _pcp = string.Empty;
    private string _pcn = string.Empty;
    private string _fuelSignal1 = string.Empty;
    private string _fuelSignal2 = string.Empty;
    private string _temperature1 = string.Empty;
    private string _temperature2 = string.Empty;
    private string _status = string.Empty;
    /// <summary>
    /// Key of the current status message, kept so RefreshTexts can look it up again in a new
    /// language; it stays empty until the first status is set.
    /// </summary>
    private string _statusKey = string.Empty;

    public BleTdAdvancedThermalCompensationViewModel(
        BleTdAdvancedThermalCommands commands,
        BleConfiguratorViewModel host)
    {
        _commands = commands;
        _host = host;

        BackCommand = new RelayCommand(_host.ClosePane);
        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
        SaveFuelCoefficientCommand = new AsyncRelayCommand(SaveFuelCoefficientAsync);
        SaveCorrectionFactorsCommand = new AsyncRelayCommand(SaveCorrectionFactorsAsync);
        RunAutomaticCalibrationCommand = new AsyncRelayCommand(RunAutomaticCalibrationAsync);

        // Starts the first read as soon as the pane is built. The task isn't awaited, so the
        // constructor returns while the read runs, and RefreshAsync does nothing if the command
        // object is not yet authorized.
        RefreshAsync();
    }

    public ICommand BackCommand { get; }

    public ICommand RefreshCommand { get; }

    public ICommand SaveFuelCoefficientCommand { get; }

    public ICommand SaveCorrectionFactorsCommand { get; }

    public ICommand RunAutomaticCalibrationCommand { get; }

    public string TitleKey => "BleAdvancedThermalCompensation";

    public string Title => LanguageManager.GetString(TitleKey);

    public string Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    public string FuelCoefficientReading
    {
        get => _fuelCoefficientReading;
        private set => SetProperty(ref _fuelCoefficientReading, value);
    }

    public string PcpReading
    {
        get => _pcpReading;
        private set => SetProperty(ref _pcpReading, value);
    }

    public string PcnReading
    {
        get => _pcnReading;
        private set => SetProperty(ref _pcnReading, value);
    }

    public string FuelCoefficient
    {
        get => _fuelCoefficient;
        set
        {
            // Each editable field notifies through RefreshCanRun only on a real change, because
            // the validation, invalid and can-run properties below are computed and raise no
            // change of their own.
            if (SetProperty(ref _fuelCoefficient, value))
                RefreshCanRun();
        }
    }

    public string Pcp
    {
        get => _pcp;
        set
        {
            if (SetProperty(ref _pcp, value))
                RefreshCanRun();
        }
    }

    public string Pcn
    {
        get => _pcn;
        set
        {
            if (SetProperty(ref _pcn, value))
                RefreshCanRun();
        }
    }

    public string FuelSignal1
    {
        get => _fuelSignal1;
        set
        {
            if (SetProperty(ref _fuelSignal1, value))
                RefreshCanRun();
        }
    }

    public string FuelSignal2
    {
        get => _fuelSignal2;
        set
        {
            if (SetProperty(ref _fuelSignal2, value))
                RefreshCanRun();
        }
    }

    public string Temperature1
    {
        get => _temperature1;
        set
        {
            if (SetProperty(ref _temperature1, value))
                RefreshCanRun();
        }
    }

    public string Temperature2
    {
        get => _temperature2;
        set
        {
            if (SetProperty(ref _temperature2, value))
                RefreshCanRun();
        }
    }

    public bool IsBusy
    {
        get => _busy;
        private set
        {
            // Busy is part of every Can… property, so toggling it must raise them again.
            if (SetProperty(ref _busy, value))
                RefreshCanRun();
        }
    }

    /// <summary>
    /// Validation is recomputed on each get over the full long range, so the only rule is that the
    /// text is a whole number that fits a long.
    /// </summary>
    public FieldValidation FuelCoefficientValidation => Integer(FuelCoefficient);

    public FieldValidation PcpValidation => Integer(Pcp);

    public FieldValidation PcnValidation => Integer(Pcn);

    public FieldValidation FuelSignal1Validation => Integer(FuelSignal1);

    public FieldValidation FuelSignal2Validation => Integer(FuelSignal2);

    public FieldValidation Temperature1Validation => Integer(Temperature1);

    public FieldValidation Temperature2Validation => Integer(Temperature2);

    /// <summary>
    /// An empty field is never flagged as invalid, so a blank box shows no error whatever its
    /// validation result is.
    /// </summary>
    public bool IsFuelCoefficientInvalid => FuelCoefficient.Length > 0 && !FuelCoefficientValidation.IsValid;

    public bool IsPcpInvalid => Pcp.Length > 0 && !PcpValidation.IsValid;

    public bool IsPcnInvalid => Pcn.Length > 0 && !PcnValidation.IsValid;

    public bool IsFuelSignal1Invalid => FuelSignal1.Length > 0 && !FuelSignal1Validation.IsValid;

    public bool IsFuelSignal2Invalid => FuelSignal2.Length > 0 && !FuelSignal2Validation.IsValid;

    public bool IsTemperature1Invalid => Temperature1.Length > 0 && !Temperature1Validation.IsValid;

    public bool IsTemperature2Invalid => Temperature2.Length > 0 && !Temperature2Validation.IsValid;

    /// <summary>
    /// These properties are not wired into the commands, which are built without a canExecute, so
    /// the Save and Run methods parse the text again themselves.
    /// </summary>
    public bool CanSaveFuelCoefficient => !IsBusy && FuelCoefficientValidation.IsValid;

    public bool CanSaveCorrectionFactors => !IsBusy && PcpValidation.IsValid && PcnValidation.IsValid;

    public bool CanRunAutomaticCalibration => !IsBusy
        && FuelSignal1Validation.IsValid
        && FuelSignal2Validation.IsValid
        && Temperature1Validation.IsValid
        && Temperature2Validation.IsValid;

    private async Task RefreshAsync()
    {
        // Skipped while another operation runs or before authorization, leaving the previous
        // readings and status as they were.
        if (IsBusy || !_commands.IsAuthorized)
            return;

        IsBusy = true;
        try
        {
            BleCommandResult fuel = await _commands.ReadFuelCoefficientAsync();
            // A failed coefficient read stops here, so the correction factors are not read and
            // keep their old display.
            if (!fuel.IsSuccess)
            {
                SetStatusFor(fuel);
                return;
            }

            FuelCoefficientReading = Display(fuel.Message, "FC");

            BleCommandResult correction = await _commands.ReadBoardCorrectionAsync();
            if (!correction.IsSuccess)
            {
                SetStatusFor(correction);
                return;
            }

            // PCP and PCN both come from the one board-correction reply.
            PcpReading = Display(correction.Message, "PCP");
            PcnReading = Display(correction.Message, "PCN");
            SetStatus("BleTechnicalReadCompleted");
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task SaveFuelCoefficientAsync()
    {
        // Unparsable text makes the command do nothing and leaves the status unchanged; TryInteger
        // trims spaces first, so " 42 " saves 42.
        if (!TryInteger(FuelCoefficient, out long value))
            return;

        await RunWriteAsync(() => _commands.SetFuelCoefficientAsync(value), "BleSettingsSaved");
    }

    private async Task SaveCorrectionFactorsAsync()
    {
        if (!TryInteger(Pcp, out long pcp) || !TryInteger(Pcn, out long pcn))
            return;

        await RunWriteAsync(() => _commands.SetBoardCorrectionAsync(pcp, pcn), "BleSettingsSaved");
    }

    private async Task RunAutomaticCalibrationAsync()
    {
        // All four values must parse; the first failure ends the check and nothing is sent.
        if (!TryInteger(FuelSignal1, out long f1)
            || !TryInteger(FuelSignal2, out long f2)
            || !TryInteger(Temperature1, out long t1)
            || !TryInteger(Temperature2, out long t2))
            return;

        await RunWriteAsync(() => _commands.RunAutomaticCalibrationAsync(f1, f2, t1, t2),
            "BleTechnicalCalibrationCompleted");
    }

    private async Task RunWriteAsync(
        Func<Task<BleCommandResult>> write,
        string successKey)
    {
        // The busy check lives here rather than in the Save methods, so a second click during a
        // write or its follow-up read returns quietly.
        if (IsBusy)
            return;

        IsBusy = true;
        try
        {
            BleCommandResult result = await write();
            if (!result.IsSuccess)
            {
                SetStatusFor(result);
                return;
            }

            SetStatus(successKey);
            // Readings are refreshed through a method with no busy check, because RefreshAsync
            // would return at once while IsBusy is still true; the success status set just before
            // stays in place.
            await RefreshReadingsWhileBusyAsync();
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task RefreshReadingsWhileBusyAsync()
    {
        // Failures are ignored here: a failed read keeps the previous reading, and the status
        // still reports the successful write.
        BleCommandResult fuel = await _commands.ReadFuelCoefficientAsync();
        if (fuel.IsSuccess)
            FuelCoefficientReading = Display(fuel.Message, "FC");

        BleCommandResult correction = await _commands.ReadBoardCorrectionAsync();
        if (correction.IsSuccess)
        {
            PcpReading = Display(correction.Message, "PCP");
            PcnReading = Display(correction.Message, "PCN");
        }
    }

    private void SetStatusFor(BleCommandResult result)
    {
        // Unauthorized maps to the rejected-password message, NoResponse and Timeout share the
        // no-answer message, and every other failed outcome reads as refused.
        SetStatus(result.Outcome switch
        {
            BleCommandOutcome.Unauthorized => "BleMasterPasswordRejected",
            BleCommandOutcome.NoResponse or BleCommandOutcome.Timeout => "BleSettingsNoAnswer",
            _ => "BleSettingsRefused"
        });
    }

    private void SetStatus(string key)
    {
        _statusKey = key;
        Status = LanguageManager.GetString(key);
    }

    private static FieldValidation Integer(string value)
    {
        return FieldValidation.Integer(value, long.MinValue, long.MaxValue);
    }

    private static bool TryInteger(string value, out long result)
    {
        // Invariant culture with NumberStyles.Integer accepts a leading sign and surrounding
        // whitespace but no group separators, so "-12" parses while "1,000" and values beyond the
        // long range fail.
        return long.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out result);
    }

    private static string Display(BleGaMessage? message, string name)
    {
        // Returns the field's raw text as received, for example the "FC" field of the coefficient
        // reply; a null message or a missing field gives a dash.
        return message is not null && message.TryGetField(name, out BleGaField field)
            ? field.RawValue
            : "—";
    }

    private void RefreshCanRun()
    {
        // Raises all 17 computed properties whichever input changed; a new computed property must
        // be added to this list, or bindings to it will not update.
        foreach (string notify in new[]
                 {
                     nameof(FuelCoefficientValidation), nameof(PcpValidation),
                     nameof(PcnValidation), nameof(FuelSignal1Validation),
                     nameof(FuelSignal2Validation), nameof(Temperature1Validation),
                     nameof(Temperature2Validation),
                     nameof(IsFuelCoefficientInvalid), nameof(IsPcpInvalid),
                     nameof(IsPcnInvalid), nameof(IsFuelSignal1Invalid),
                     nameof(IsFuelSignal2Invalid), nameof(IsTemperature1Invalid),
                     nameof(IsTemperature2Invalid),
                     nameof(CanSaveFuelCoefficient), nameof(CanSaveCorrectionFactors),
                     nameof(CanRunAutomaticCalibration)
                 })
        {
            OnPropertyChanged(notify);
        }
    }

    public void RefreshTexts()
    {
        OnPropertyChanged(nameof(Title));

        // Only a status that was actually set is translated again; before the first operation
        // Status stays empty.
        if (_statusKey.Length > 0)
            Status = LanguageManager.GetString(_statusKey);
    }

    public void Dispose()
    {
        // Later calls return here, so the password is forgotten only once.
        if (_disposed)
            return;

        _disposed = true;
        _commands.ForgetMasterPassword();
    }
}
