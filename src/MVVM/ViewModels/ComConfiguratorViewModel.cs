/*
 * Drives the wired sensor configurator page over either a local COM port or an RCS-hosted link,
 * fixed once by the constructor's transport kind. Port, RCS and language events from AppBus are
 * posted to the UI thread, where they flip IsPortOpen, start an automatic scan on COM, or tear
 * down all sensor state when the port closes. Manual scans, single-address interrogations and
 * background sweeps pass their results through NormalizeSensors and ReconcileSensors, which keep
 * Sensors ordered by address and choose SelectedSensor. Selecting a sensor resets the live values,
 * and while CanPoll holds a DispatcherTimer polls its status, promotes an unidentified sensor once
 * it answers, and refreshes level health. Panes opened from Cards receive this view model and
 * share its Commands channel and lock state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using ValraDor.Modules;

namespace ValraDor.MVVM.ViewModels;

public class ComConfiguratorViewModel : ViewModelBase
{
    /// <summary>
    /// Serial settings that Connect passes to OpenPort; the RCS path never opens a port from here.
    /// </summary>
    private const int DefaultBaudRate = 19_200;
    private const Parity DefaultParity = Parity.None;
    private const int DefaultDataBits = 8;
    private const StopBits DefaultStopBits = StopBits.One;
    /// <summary>
    /// Fixed at construction; IsOverRcs and IsHostTransportLive compare against it, so one instance
    /// serves one transport for its whole life.
    /// </summary>
    private readonly TransportKind _hostTransport;
    /// <summary>
    /// Chosen once in the constructor: 1 s per status request over COM, 15 s over RCS.
    /// </summary>
    private readonly TimeSpan _pollTimeout;

    /// <summary>
    /// Poll intervals per transport. Over COM a 750 ms tick with a 1 s request timeout can fire
    /// while a request is still running; _pollInFlight makes such a tick return at once.
    /// </summary>
    private static readonly TimeSpan ComPollInterval = TimeSpan.FromMilliseconds(750);
    private static readonly TimeSpan ComPollTimeout = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan RcsPollInterval = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan RcsPollTimeout = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Address change timing: wait 1 s after the change command succeeds, then retry status reads
    /// every 200 ms until a 2 s window runs out.
    /// </summary>
    private static readonly TimeSpan AddressChangeSettleDelay = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan AddressChangeRetryWindow = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan AddressChangeRetryDelay = TimeSpan.FromMilliseconds(200);

    private readonly DispatcherTimer _pollTimer;
    /// <summary>
    /// Replaced by each manual scan or interrogation and cancelled by StopScan, StopActivity and
    /// OnPortClosed; background sweeps from RefreshSensorsFromBusAsync run without it and cannot be
    /// cancelled this way.
    /// </summary>
    private CancellationTokenSource? _scanCts;
    private Sensor? _selectedSensor;

    private bool _isScanning;
    /// <summary>
    /// The key and its format argument are kept apart from the rendered message so RefreshStatus
    /// can render it again after a language change; PortFinderStatus also tests the key itself.
    /// </summary>
    private string _statusKey = string.Empty;
    private object? _statusArgument;
    private string _statusMessage = string.Empty;

    private object? _openPane;
    private FlsStatus? _currentStatus;
    /// <summary>
    /// Address whose stability history is currently held. ResetLiveValues clears the tracker and
    /// rechecks the password only when the selected address differs from it, so swapping in a new
    /// record for the same address keeps the history.
    /// </summary>
    private int? _stableAddress;
    private string _liveLevel = "—";
    private string _liveTemperature = "—";
    private string _liveCnt = "—";
    private string _liveAngle = "—";
    private string _liveStatus = string.Empty;
    /// <summary>
    /// Collects one level per poll; FuelLevelFraction reads its last valid level and IsStable its
    /// stability flag.
    /// </summary>
    private readonly LevelStabilityTracker _stabilityTracker = new(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(20));
    private FuelLevelStatus _levelHealth = FuelLevelStatus.FromLevel(null, false);
    private CalibrationRangeHint _calibrationRangeHint = CalibrationRangeHint.None;
    /// <summary>
    /// Re-entrancy guards: a poll that finds _pollInFlight set returns; _initialStatusPending turns
    /// the first failed poll of an identified sensor into a rescan; _f0RequestsSinceScan counts
    /// successful polls toward a background sweep.
    /// </summary>
    private bool _pollInFlight;
    private bool _initialStatusPending;
    private int _f0RequestsSinceScan;
    /// <summary>
    /// Both flags keep the poll timer stopped while set; _autoScanInFlight also makes
    /// PortFinderStatus report searching.
    /// </summary>
    private bool _autoScanInFlight;
    private bool _addressChangeInFlight;
    /// <summary>
    /// Set by OnActivated and cleared by StopActivity; CanPoll, background sweeps and the automatic
    /// scan on port open all require it.
    /// </summary>
    private bool _isActive;
    private bool _passwordPromptInFlight;

    /// <summary>
    /// Runs when selection moves to a new address. Only COM-hosted, identified sensors on a ready
    /// transport are checked, and the result is not inspected; whether the check succeeds, times
    /// out or throws, the lock properties are re-raised on the UI thread afterwards.
    /// </summary>
    private async Task CheckPasswordOnConnectAsync()
    {
        // Skip RCS-hosted devices and any sensor the loaded model library doesn't recognise.
        if (IsOverRcs || _selectedSensor is not { IsIdentified: true } || !IsTransportReady)
            return;
        try
        {
            // No cancellation from here, so any time limit comes from Commands itself.
            await Commands.CheckPasswordAsync(CancellationToken.None);
        }
        catch
        {
            // Status/check timeouts are non-fatal; lock remains until user attempts an action.
        }
        finally
        {
            Dispatcher.UIThread.Post(RaiseLockState);
        }
    }

    /// <summary>
    /// Marshals to the UI thread before raising — panes bind to the lock state and would
    /// otherwise marshal back from the thread pool continuation that detected the rejection.
    /// </summary>
    private void OnPasswordRejected() => Dispatcher.UIThread.Post(() =>
    {
        // The padlock is re-raised as locked first, then the prompt starts; its task is discarded,
        // so its outcome only shows through the lock state it leaves behind.
        RaiseLockState();
        _ = EnsureUnlockedAsync();
    });

    private ComPortOption? _selectedPort;
    private bool _isPortOpen;
    private bool _showAddressFallback;

    public ObservableCollection<Sensor> Sensors { get; } = new();
    public ObservableCollection<ConfiguratorCard> Cards { get; } = new();

    public ObservableCollection<ComPortOption> ComPorts { get; } = new();

    private string _addressText = string.Empty;

    public ICommand ScanCommand { get; }
    public ICommand StopScanCommand { get; }
    public ICommand TogglePortCommand { get; }
    public ICommand ClosePaneCommand { get; }
    public ICommand InterrogateAddressCommand { get; }
    public ICommand OpenLockPromptCommand { get; }

    /// <summary>
    /// Command channel, shared with the open settings/calibration pane so the
    /// operator unlocks the sensor once and both see the same state.
    /// </summary>
    public ComTdCommands Commands { get; }

    /// <summary>The selected device enforces a session password.</summary>
    public bool HasPassword => Commands.HasPassword;

    /// <summary>Password enforced and not yet validated — the lock icon's state.</summary>
    public bool IsLocked => Commands.HasPassword && !Commands.IsUnlocked;

    /// <summary>Password enforced and validated — the unlocked padlock.</summary>
    public bool IsUnlocked => Commands.HasPassword && Commands.IsUnlocked;

    /// <summary>
    /// HasPassword, IsLocked and IsUnlocked are computed from Commands with no backing fields, so
    /// every change to the password state in Commands must be followed by this call or bindings
    /// keep stale values.
    /// </summary>
    private void RaiseLockState()
    {
        OnPropertyChanged(nameof(HasPassword));
        OnPropertyChanged(nameof(IsLocked));
        OnPropertyChanged(nameof(IsUnlocked));
    }

    /// <summary>
    /// Entry point for panes that share Commands and change its password state themselves.
    /// </summary>
    public void NotifyLockStateChanged() => RaiseLockState();

    /// <summary>
    /// Prompts for the session password on demand (card click / clicking the padlock) when
    /// one is enforced but not yet validated — so opening settings alone never prompts.
    /// Returns whether the pane may proceed; a rejected password is retried immediately.
    /// </summary>
    public async Task<bool> EnsureUnlockedAsync()
    {
        // No password enforced, or already unlocked: the caller may proceed without any prompt.
        if (!Commands.HasPassword || Commands.IsUnlocked)
            return true;
        // A second caller while a prompt is open gets false at once instead of a second dialog; it
        // does not wait for the first prompt's outcome.
        if (_passwordPromptInFlight)
            return false;

        _passwordPromptInFlight = true;
        try
        {
            var isRetry = false;
            // Re-prompts with isRetry set after every non-success result until the user cancels or
            // the transport stops being ready; transport readiness is checked only between
            // attempts.
            while (IsTransportReady)
            {
                var password = await AppBus.RequestComSensorPasswordAsync(isRetry);
                if (password is null)
                    return false; // cancelled

                var result = await Commands.EnterPasswordAsync(password);
                if (result == ComTdCommandResult.Success)
                {
                    RaiseLockState();
                    return true;
                }

                isRetry = true; // Timeout/NotSent = transport error, Error/Rejected = wrong or disabled password
            }

            return false; // transport went away while prompting
        }
        finally
        {
            // Cleared in finally so an exception from the prompt or from EnterPasswordAsync cannot
            // block every later prompt.
            _passwordPromptInFlight = false;
        }
    }

    public ComPortOption? SelectedPort
    {
        get => _selectedPort;
        set
        {
            // CanTogglePort depends on a selected port while the port is closed, so it is
            // re-raised only when the selection really changes.
            if (SetProperty(ref _selectedPort, value))
                OnPropertyChanged(nameof(CanTogglePort));
        }
    }
    public string AddressText
    {
        get => _addressText;
        set => SetProperty(ref _addressText, value);
    }
    public bool ShowAddressFallback
    {
        get => _showAddressFallback;
        private set => SetProperty(ref _showAddressFallback, value);
    }
    /// <summary>
    /// Over RCS the port controls are hidden, which also makes CanChangePort and CanTogglePort
    /// false and ShowNoComPorts false; the port finder shows only while nothing is selected.
    /// </summary>
    public bool ShowPortControls => !IsOverRcs;
    public bool ShowPortFinder => SelectedSensor is null;
    /// <summary>
    /// Computed from the collection, so RefreshPortOptions must raise this and the properties built
    /// on it after refilling ComPorts.
    /// </summary>
    public bool HasComPorts => ComPorts.Count > 0;
    public bool ShowNoComPorts => ShowPortControls && !HasComPorts;
    public bool IsPortOpen
    {
        get => _isPortOpen;
        private set
        {
            // Dependents are raised only on a real change; repeated open or close events do
            // nothing.
            if (!SetProperty(ref _isPortOpen, value))
                return;

            OnPropertyChanged(nameof(CanChangePort));
            OnPropertyChanged(nameof(CanTogglePort));
            OnPropertyChanged(nameof(CanScanSensors));
            OnPropertyChanged(nameof(PortActionText));
            OnPropertyChanged(nameof(PortFinderStatus));
        }
    }

    /// <summary>
    /// Example: on COM with COM1 listed and selected, both CanChangePort and CanTogglePort are
    /// true; once the port opens CanChangePort turns false while CanTogglePort stays true so the
    /// port can be closed.
    /// </summary>
    public bool CanChangePort => ShowPortControls && !IsPortOpen && HasComPorts;
    public bool CanTogglePort => ShowPortControls && (IsPortOpen || SelectedPort is not null);
    public bool CanScanSensors => IsPortOpen && CanScan;
    /// <summary>
    /// Only identified sensors may open configuration panes; OpenCard and OpenTankTable both check
    /// this.
    /// </summary>
    public bool CanConfigure => _selectedSensor?.IsIdentified == true;
    public string TransportTitle => IsOverRcs
        ? LanguageManager.GetString("FlsRs485Title")
        : "COM";

    public ComConfiguratorViewModel(TransportKind hostTransport = TransportKind.Com)
    {
        _hostTransport = hostTransport;
        // Picks the per-request poll timeout once; PollAsync uses it for every status request.
        _pollTimeout = IsOverRcs ? RcsPollTimeout : ComPollTimeout;
        ScanCommand = new RelayCommand(() => _ = ScanAsync());
        StopScanCommand = new RelayCommand(StopScan);
        TogglePortCommand = new RelayCommand(TogglePort);
        ClosePaneCommand = new RelayCommand(ClosePane);
        InterrogateAddressCommand = new RelayCommand(() => _ = InterrogateAddressAsync());
        OpenLockPromptCommand = new RelayCommand(() => _ = EnsureUnlockedAsync());
        // The address is read from SelectedSensor on each use, so Commands follows selection
        // changes; with no selection it gets 0.
        Commands = new ComTdCommands(() => (byte)(SelectedSensor?.Address ?? 0));
        Commands.PasswordRejected += OnPasswordRejected;

        // All cards share one command whose parameter is the card's title key, which OpenCard maps
        // to a pane.
        ICommand open = new RelayCommand<string>(OpenCard);
        Cards.Add(new ConfiguratorCard("CardGeneralSettings", "CardGeneralSettingsSubtitle", "⚙",
            open, "IconSettings"));
        Cards.Add(new ConfiguratorCard("CardCalibration", "CardCalibrationSubtitle", "↔", open,
            "IconCalibration"));
        Cards.Add(new ConfiguratorCard("CardTankCalibration", null, "◎", open, "IconTank"));
        Cards.Add(new ConfiguratorCard("CardAdditionalFeatures", "CardAdditionalFeaturesSubtitle",
            "🛠", open, "IconAdditional"));
        Cards.Add(new ConfiguratorCard("CardDiagnostics", null, "📊", open,
            "IconDiagnostics"));
        var diagnosticsCard = Cards.FirstOrDefault(card => card.TitleKey == "CardDiagnostics");
        if (diagnosticsCard is not null)
            Cards.Remove(diagnosticsCard);

        // Created stopped; only UpdatePollState starts it, and each tick fires a PollAsync without
        // awaiting it.
        _pollTimer = new DispatcherTimer
        {
            Interval = IsOverRcs ? RcsPollInterval : ComPollInterval
        };

        _pollTimer.Tick += (_, _) => _ = PollAsync();
        SetStatus(IsOverRcs ? "FlsRcsWaitingForTracker" : "FlsPortClosed");
        // Every handler posts its work to Dispatcher.UIThread before touching state or
        // collections.
        AppBus.PortsListChanged += OnPortsListChanged;
        AppBus.PortOpened += OnPortOpened;
        AppBus.PortClosed += OnPortClosed;
        AppBus.LanguageChanged += OnLanguageChanged;
        AppBus.RcsStateChanged += OnRcsStateChanged;
    }

    public Sensor? SelectedSensor
    {
        get => _selectedSensor;
        set
        {
            // On a real change, ResetLiveValues runs first so the dependent properties raised
            // afterwards already reflect the new sensor; UpdatePollState runs last to start or
            // stop polling for it.
            if (!SetProperty(ref _selectedSensor, value))
                return;

            ResetLiveValues();
            if (value is not null)
            {
                // An identified sensor gets one automatic rescan if its first poll fails;
                // unidentified sensors do not.
                _initialStatusPending = value.IsIdentified;
                ShowAddressFallback = false;
            }
            OnPropertyChanged(nameof(HasSelection));
            OnPropertyChanged(nameof(SelectedModel));
            OnPropertyChanged(nameof(SelectedSerial));
            OnPropertyChanged(nameof(SelectedFirmware));
            OnPropertyChanged(nameof(SelectedAddress));
            OnPropertyChanged(nameof(CurrentStatus));
            OnPropertyChanged(nameof(SupportsTankTable));
            OnPropertyChanged(nameof(SupportsTd600Features));
            OnPropertyChanged(nameof(ShowPortFinder));
            OnPropertyChanged(nameof(CanConfigure));
            UpdatePollState();
        }
    }

    public bool HasSelection => _selectedSensor is not null;

    public bool IsScanning
    {
        get => _isScanning;
        private set
        {
            if (!SetProperty(ref _isScanning, value))
                return;

            OnPropertyChanged(nameof(CanScan));
            OnPropertyChanged(nameof(CanScanSensors));
            OnPropertyChanged(nameof(PortFinderStatus));
        }
    }

    /// <summary>
    /// Scanning and interrogation share this flag, so neither can start while the other runs.
    /// </summary>
    public bool CanScan => !_isScanning;

    public string StatusMessage
    {
        get => _statusMessage;
        private set
        {
            if (SetProperty(ref _statusMessage, value))
                OnPropertyChanged(nameof(PortFinderStatus));
        }
    }

    /// <summary>
    /// An empty key clears the message; a non-null argument is substituted into the localized
    /// format.
    /// </summary>
    private void SetStatus(string key, object? argument = null)
    {
        _statusKey = key;
        _statusArgument = argument;
        RefreshStatus();
    }

    private void RefreshStatus()
    {
        // Example: SetStatus("FlsAddressNoAnswer", 17) stores both values, and this renders the
        // localized format with 17 at its placeholder; SetStatus(string.Empty) leaves the message
        // empty.
        if (string.IsNullOrEmpty(_statusKey))
        {
            StatusMessage = string.Empty;
            return;
        }

        var format = LanguageManager.GetString(_statusKey);
        StatusMessage = _statusArgument is null ? format : string.Format(format, _statusArgument);
    }

    public string PortActionText => _isPortOpen
        ? LanguageManager.GetString("Close port")
        : LanguageManager.GetString("Open port");

    public string PortFinderStatus
    {
        // Checked in priority order: port closed, a manual or background search running, the last
        // status was no sensors, otherwise idle.
        get
        {
            if (!IsPortOpen)
                return LanguageManager.GetString(IsOverRcs
                    ? "FlsRcsSessionClosed"
                    : "ComFinderPortClosed");

            if (IsScanning || _autoScanInFlight)
                return LanguageManager.GetString(IsOverRcs
                    ? "RcsFinderSearching"
                    : "ComFinderSearching");

            if (_statusKey == "FlsNoSensors")
                return LanguageManager.GetString("ComFinderNoSensors");

            return LanguageManager.GetString(IsOverRcs
                ? "RcsFinderSearchIdle"
                : "ComFinderSearchIdle");
        }
    }

    public string SelectedModel => _selectedSensor?.ModelName ?? "—";
    public string SelectedSerial => _selectedSensor?.SerialText ?? "—";
    /// <summary>
    /// An empty firmware string also shows the dash, not only a missing one.
    /// </summary>
    public string SelectedFirmware => _selectedSensor?.FirmwareVersion is { Length: > 0 } f ? f : "—";
    public string SelectedAddress => _selectedSensor?.Address.ToString() ?? "—";

    public string LiveLevel
    {
        get => _liveLevel;
        private set => SetProperty(ref _liveLevel, value);
    }

    public string LiveTemperature
    {
        get => _liveTemperature;
        private set => SetProperty(ref _liveTemperature, value);
    }

    public string LiveCnt
    {
        get => _liveCnt;
        private set => SetProperty(ref _liveCnt, value);
    }

    public string LiveAngle
    {
        get => _liveAngle;
        private set => SetProperty(ref _liveAngle, value);
    }

    public string LiveStatus
    {
        get => _liveStatus;
        private set => SetProperty(ref _liveStatus, value);
    }

    public FlsStatus? CurrentStatus => _currentStatus;
    /// <summary>
    /// The level label switches when the last status reports conversion to litres.
    /// </summary>
    public bool UsesConversionToLitres => _currentStatus?.ConvertsToLitres == true;
    public string LiveLevelLabel => LanguageManager.GetString(
        UsesConversionToLitres ? "BleFieldLitersGallons" : "FlsLevel");
    public bool SupportsTankTable => _currentStatus?.SupportsTankTable ?? false;
    public bool SupportsTd600Features => _currentStatus?.SupportsTd600Features ?? false;
    public string CalibrationRangeHintText => _calibrationRangeHint.IsVisible
        ? LanguageManager.GetString(_calibrationRangeHint.TextKey)
        : string.Empty;
    public bool HasCalibrationRangeHint => _calibrationRangeHint.IsVisible;
    /// <summary>
    /// A level error outranks the calibration hint: when both apply, only the error text is shown.
    /// </summary>
    public bool HasLevelErrorOrCalibrationWarning => _levelHealth.IsError || _calibrationRangeHint.IsVisible;
    public string LevelErrorOrCalibrationWarningText =>
        _levelHealth.IsError ? LanguageManager.GetString(_levelHealth.DescriptionKey) : CalibrationRangeHintText;

    /// <summary>
    /// The fraction uses the last valid level from the tracker and the range of the current status.
    /// </summary>
    public double FuelLevelFraction => LevelStabilityTracker.FractionForLevel(_stabilityTracker.LastValidLevel, CurrentMaxLevel);
    public bool IsStable => _stabilityTracker.IsStable && !_levelHealth.IsError;
    /// <summary>
    /// A new brush is built on every read; green only for Normal severity, red for anything else.
    /// </summary>
    public IBrush StabilityBrush => _levelHealth.Severity == FuelLevelSeverity.Normal
        ? new SolidColorBrush(Color.FromRgb(29, 168, 55)) // #1DA837
        : new SolidColorBrush(Color.FromRgb(222, 42, 43)); // #DE2A2B

    public object? OpenPane
    {
        get => _openPane;
        private set
        {
            if (SetProperty(ref _openPane, value))
                OnPropertyChanged(nameof(HasOpenPane));
        }
    }

    public bool HasOpenPane => _openPane is not null;

    /// <summary>
    /// A pane that implements IDisposable is disposed before it is cleared; any other pane is
    /// simply dropped.
    /// </summary>
    public void ClosePane()
    {
        (_openPane as IDisposable)?.Dispose();
        OpenPane = null;
    }

    public void OpenTankTable()
    {
        if (CanConfigure)
            OpenPane = new ComTdTankTableViewModel(this);
    }

    private void OpenCard(string? key)
    {
        if (key is null || !CanConfigure)
            return;

        // Unknown card keys open a placeholder pane titled with the key instead of failing.
        OpenPane = key switch
        {
            "CardGeneralSettings" => new ComTdSettingsViewModel(this),
            "CardCalibration" => new ComTdCalibrationViewModel(this),
            "CardTankCalibration" => CreateTankCalibrationMethod(),
            "CardAdditionalFeatures" => new ComTdAdditionalFeaturesViewModel(this),
            _ => new PlaceholderViewModel { TitleKey = key }
        };
    }

    /// <summary>
    /// A chooser pane: its first action opens the device-based tank calibration, its second opens
    /// the math calibration, whose back action rebuilds this chooser. Each swap goes through
    /// ReplaceOpenPane so the previous pane is disposed if it can be. The write target learns
    /// tank-table support from the selected sensor's Status, false when there is none.
    /// </summary>
    private TankCalibrationMethodViewModel CreateTankCalibrationMethod()
    {
        return new TankCalibrationMethodViewModel(() => ReplaceOpenPane(new ComTdTankCalibrationViewModel(this)),
            () => ReplaceOpenPane(new MathTankCalibrationViewModel(ClosePane,
                () => ReplaceOpenPane(CreateTankCalibrationMethod()),
                new ComTankCalibrationWriteTarget(this, SelectedSensor?.Status?.SupportsTankTable ?? false))), ClosePane);
    }

    /// <summary>
    /// Closing first disposes the old pane before the new one is shown.
    /// </summary>
    private void ReplaceOpenPane(object pane)
    {
        ClosePane();
        OpenPane = pane;
    }

    /// <summary>
    /// Polling is held off for the whole change through _addressChangeInFlight and restarted in
    /// finally. Only a successful command moves the list entry to the new address, and that move
    /// happens before confirmation, so an unconfirmed change still leaves the sensor listed at the
    /// new address with a no-answer status.
    /// </summary>
    public async Task<ComTdAddressChangeResult> ChangeSelectedAddressAsync(byte address)
    {
        if (SelectedSensor is null)
            return new ComTdAddressChangeResult(ComTdCommandResult.NotSent, false);

        _addressChangeInFlight = true;
        UpdatePollState();
        try
        {
            var commandResult = await Commands.ChangeAddressAsync(address);
            if (commandResult != ComTdCommandResult.Success)
                return new ComTdAddressChangeResult(commandResult, false);

            MoveSelectedSensorToAddress(address);
            // Gives the device time to adopt the new address before the first confirmation read.
            await Task.Delay(AddressChangeSettleDelay);

            var confirmed = await ConfirmSelectedAddressAsync(address);
            if (!confirmed)
                SetStatus("FlsAddressNoAnswer", address);

            return new ComTdAddressChangeResult(commandResult, confirmed);
        }
        finally
        {
            _addressChangeInFlight = false;
            UpdatePollState();
        }
    }

    /// <summary>
    /// Drops the current record and any other sensor already at the target address, appends a
    /// renamed copy, and reconciles with removal. Example: sensors at 1, 5 and 9 with 5 selected,
    /// changed to 9: the list becomes 1 and the renamed 9, and the old sensor at 9 is gone.
    /// </summary>
    private void MoveSelectedSensorToAddress(byte address)
    {
        var current = SelectedSensor!;
        var renamed = current with { Address = address };
        var sensors = Sensors
            .Where(sensor => sensor != current && sensor.Address != address)
            .Append(renamed)
            .ToList();

        ReplaceSensors(NormalizeSensors(sensors));
        // ReconcileSensors may first fall back to the first sensor when the old address
        // disappears; this selects the moved sensor again.
        SelectedSensor = Sensors.FirstOrDefault(sensor => sensor.Address == address) ?? renamed;
    }

    /// <summary>
    /// Reads status at the new address until the 2 s window ends, bounded both by the deadline
    /// check and by the token. The first supported reply is followed by an identity read and an
    /// updated record; a cancellation from the window's own token is swallowed and yields false.
    /// </summary>
    private async Task<bool> ConfirmSelectedAddressAsync(byte address)
    {
        var deadline = DateTime.UtcNow + AddressChangeRetryWindow;
        using var timeout = new CancellationTokenSource(AddressChangeRetryWindow);
        try
        {
            while (DateTime.UtcNow < deadline)
            {
                var status = await ComTdCommands.RequestStatusAsync(address, timeout.Token);
                // Replies that are missing or not a supported wired sensor count as no answer and
                // are retried.
                if (status is not null && status.IsSupportedWiredTd)
                {
                    var identity = await ComTdCommands.RequestIdentityAsync(address, timeout.Token);
                    // A missing identity reply keeps the previous serial and firmware.
                    var current = SelectedSensor!;
                    var updated = current with
                    {
                        Address = address,
                        Status = status,
                        ModelCode = status.ModelCode,
                        ModelName = status.ModelName,
                        Serial = identity?.Serial ?? current.Serial,
                        FirmwareVersion = identity?.FirmwareVersion ?? current.FirmwareVersion
                    };
                    // If the record was replaced meanwhile the index is -1 and only SelectedSensor
                    // is updated.
                    var index = Sensors.IndexOf(current);
                    if (index >= 0)
                        Sensors[index] = updated;
                    SelectedSensor = updated;
                    SetStatus(string.Empty);
                    return true;
                }

                // Skips the delay when the deadline has already passed, so the loop ends without
                // an extra wait.
                if (DateTime.UtcNow < deadline)
                    await Task.Delay(AddressChangeRetryDelay, timeout.Token);
            }
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested)
        {
        }

        return false;
    }

    /// <summary>
    /// Reads through Commands at the selected address and applies the result; false when nothing is
    /// selected or no status came back.
    /// </summary>
    public async Task<bool> RefreshSelectedSensorAsync()
    {
        if (SelectedSensor is null) return false;

        var status = await Commands.ReadStatusAsync();
        if (status is null)
            return false;

        ApplyStatus(status);
        return true;
    }

    /// <summary>
    /// COM: the port list is rebuilt preferring the last used port. Both paths derive IsPortOpen
    /// from the live host transport and COM state; on RCS, waiting or closed statuses are cleared
    /// once the transport is ready.
    /// </summary>
    public void OnActivated()
    {
        _isActive = true;
        if (!IsOverRcs)
        {
            RefreshPortOptions(ValraDor.Modules.COM.Instance?.GetAvailablePorts() ?? [], true);
            IsPortOpen = IsHostTransportLive && ValraDor.Modules.COM.IsOpen;
        }
        else
        {
            IsPortOpen = IsHostTransportLive && ValraDor.Modules.COM.IsOpen;
            if (IsTransportReady && _statusKey is "FlsRcsWaitingForTracker" or "FlsRcsSessionClosed" or "FlsPortClosed")
                SetStatus(string.Empty);
        }
        UpdatePollState();
    }

    public void OnDeactivated() => StopActivity();

    /// <summary>
    /// Cancels a manual scan and stops the timer but leaves the port, sensors and selection alone;
    /// with _isActive false, UpdatePollState cannot restart the timer until OnActivated.
    /// </summary>
    public void StopActivity()
    {
        _isActive = false;
        _scanCts?.Cancel();
        _pollTimer.Stop();
    }

    /// <summary>
    /// The previous port name is taken before the list is cleared so PickPort can keep it when it
    /// is still present.
    /// </summary>
    private void RefreshPortOptions(IEnumerable<string> ports, bool preferLastPort)
    {
        var previous = SelectedPort?.PortName;
        var options = ComPortOption.FromPorts(ports);
        ComPorts.Clear();
        foreach (var option in options)
            ComPorts.Add(option);
        SelectedPort = PickPort(options, previous, preferLastPort);
        OnPropertyChanged(nameof(HasComPorts));
        OnPropertyChanged(nameof(ShowNoComPorts));
        OnPropertyChanged(nameof(CanChangePort));
        OnPropertyChanged(nameof(CanTogglePort));
    }

    /// <summary>
    /// Preference order: the previous selection, then the last used port when asked, then the first
    /// recommended option, then the last option. Example: options COM1 and COM3, none recommended,
    /// previous COM1 and LastPort com3: COM1 stays; with no previous selection, COM3 wins by
    /// case-insensitive match.
    /// </summary>
    private static ComPortOption? PickPort(
        IReadOnlyList<ComPortOption> options,
        string? previous,
        bool preferLastPort)
    {
        if (options.Count == 0)
            return null;

        return Find(previous)
               ?? (preferLastPort ? Find(GlobalData.LastPort) : null)
               ?? options.FirstOrDefault(option => option.IsRecommended)
               ?? options[options.Count - 1];

        ComPortOption? Find(string? portName)
        {
            return string.IsNullOrWhiteSpace(portName)
                ? null
                : options.FirstOrDefault(option => option.PortName.Equals(portName, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// LastPort is stored before opening at 19200 baud, 8 data bits, no parity, one stop bit.
    /// IsPortOpen is not set here; it changes only in OnPortOpened or OnActivated.
    /// </summary>
    public void Connect()
    {
        if (IsOverRcs) return;
        if (SelectedPort is null)
        {
            ValraDor.Modules.SetError.Error(ValraDor.Modules.LanguageManager.GetString("Error opening"));
            return;
        }

        ValraDor.Modules.GlobalData.LastPort = SelectedPort.PortName;
        ValraDor.Modules.COM.Instance?.OpenPort(SelectedPort.PortName, DefaultBaudRate, DefaultParity, DefaultDataBits, DefaultStopBits);
    }

    private void TogglePort()
    {
        if (IsOverRcs) return;
        if (IsPortOpen)
            ValraDor.Modules.COM.Instance?.ClosePort();
        else
            Connect();
    }

    private async Task ScanAsync()
    {
        // One manual scan at a time; polling is stopped first so poll requests do not interleave
        // with the scan.
        if (IsScanning) return;

        _pollTimer.Stop();
        IsScanning = true;
        SetStatus("FlsScanning");
        ShowAddressFallback = false;
        _scanCts?.Dispose();
        _scanCts = new CancellationTokenSource();

        try
        {
            FlsScanResult result;
            // Over COM a completed scan with no sensors repeats every 100 ms until sensors answer,
            // another outcome arrives or StopScan cancels; over RCS one pass is made.
            while (true)
            {
                result = await FlsScanner.ScanAsync(cancellationToken: _scanCts.Token);
                if (IsOverRcs || result.Outcome != FlsScanOutcome.Completed || result.Sensors.Count > 0)
                    break;

                await Task.Delay(100, _scanCts.Token);
            }
            // Only completed scans touch the list, removing sensors that no longer answered and
            // refreshing the rest.
            if (result.Outcome == FlsScanOutcome.Completed)
                ReconcileSensors(NormalizeSensors(result.Sensors), true, true);
            // The count shown is the list size after reconciling, not the raw scan result.
            ApplyScanResult(result, Sensors.Count);
        }
        catch (OperationCanceledException)
        {
            SetStatus(string.Empty);
        }
        catch
        {
            SetStatus("FlsScanFailed");
        }
        finally
        {
            IsScanning = false;
            UpdatePollState();
        }
    }

    private void StopScan()
    {
        if (!IsScanning) return;
        _scanCts?.Cancel();
    }

    private void ApplyScanResult(
        FlsScanResult result,
        int? visibleSensorCount = null,
        bool showAddressFallback = true)
    {
        // The guarded Completed case must stay ahead of the general one so an empty result reports
        // no sensors instead of a zero count.
        switch (result.Outcome)
        {
            case FlsScanOutcome.PortClosed:
                SetStatus(IsOverRcs ? "FlsRcsSessionClosed" : "FlsPortClosed");
                return;
            case FlsScanOutcome.TrackerNotConnected:
                SetStatus("FlsRcsWaitingForTracker");
                return;
            case FlsScanOutcome.Completed when result.Sensors.Count == 0:
                SetStatus("FlsNoSensors");
                if (showAddressFallback)
                    ShowAddressFallback = true;
                return;
            case FlsScanOutcome.Completed:
                SetStatus("FlsSensorsFound", visibleSensorCount ?? result.Sensors.Count);
                return;
            // Any other outcome counts as a failure and offers manual address entry unless the
            // caller suppresses it.
            default:
                SetStatus("FlsScanFailed");
                if (showAddressFallback)
                    ShowAddressFallback = true;
                return;
        }
    }

    /// <summary>
    /// Background sweep that only adds new sensors and promotes newly identified ones, never
    /// removing or refreshing entries and never showing the address fallback.
    /// </summary>
    private async Task RefreshSensorsFromBusAsync(bool selectFirstWhenEmpty)
    {
        // Remount discovery is COM-only.
        if (IsOverRcs || !_isActive || _autoScanInFlight || IsScanning || !IsTransportReady) return;

        _autoScanInFlight = true;
        OnPropertyChanged(nameof(PortFinderStatus));
        _pollTimer.Stop();
        try
        {
            var result = await FlsScanner.ScanAsync();
            // A failed sweep only updates the status text and leaves the list as it was.
            if (result.Outcome != FlsScanOutcome.Completed)
            {
                ApplyScanResult(result, showAddressFallback: false);
                return;
            }

            var sensors = NormalizeSensors(result.Sensors);
            if (sensors.Count > 0)
                ReconcileSensors(sensors, removeMissing: false, refreshExisting: false);
            // Matters only when the sweep found nothing, since ReconcileSensors already selects
            // the first sensor whenever none is selected.
            if (SelectedSensor is null && selectFirstWhenEmpty)
                SelectedSensor = Sensors.FirstOrDefault();
        }
        catch
        {
            // Polling can retry, so a failed background sweep should not interrupt it.
        }
        finally
        {
            _autoScanInFlight = false;
            OnPropertyChanged(nameof(PortFinderStatus));
            UpdatePollState();
        }
    }

    /// <summary>
    /// Merges incoming sensors by address: new ones are inserted in address order; existing ones
    /// are replaced when refreshing or when the incoming copy is newly identified, except the
    /// selected identified sensor, which keeps its record. Example: selected sensor 3 unidentified,
    /// incoming 3 identified, no refresh: it is promoted and the selection follows the new record.
    /// </summary>
    private void ReconcileSensors(
        IReadOnlyList<Sensor> sensors,
        bool removeMissing,
        bool refreshExisting)
    {
        var incoming = NormalizeSensors(sensors);
        var selectedAddress = SelectedSensor?.Address;
        var seenAddresses = incoming.Select(sensor => sensor.Address).ToHashSet();
        foreach (var sensor in incoming)
        {
            var existing = Sensors.FirstOrDefault(current => current.Address == sensor.Address);
            if (existing is null)
            {
                var insertAt = 0;
                while (insertAt < Sensors.Count && Sensors[insertAt].Address < sensor.Address)
                    insertAt++;
                Sensors.Insert(insertAt, sensor);
                continue;
            }

            var promoted = !existing.IsIdentified && sensor.IsIdentified;
            // Keeping the selected identified record stops scans from replacing SelectedSensor and
            // resetting its live view.
            var selected = selectedAddress == sensor.Address &&
                           existing.IsIdentified && sensor.IsIdentified;
            if ((refreshExisting || promoted) && !selected)
            {
                var index = Sensors.IndexOf(existing);
                Sensors[index] = sensor;
                // The selection follows only when it is exactly the replaced instance.
                if (selectedAddress == sensor.Address && ReferenceEquals(SelectedSensor, existing))
                    SelectedSensor = sensor;
            }
        }

        if (removeMissing)
        {
            // Walks backwards so RemoveAt does not shift entries that have not been checked yet.
            for (var i = Sensors.Count - 1; i >= 0; i--)
            {
                if (!seenAddresses.Contains(Sensors[i].Address))
                    Sensors.RemoveAt(i);
            }
        }

        // Falls back to the first sensor, or to null when the list is empty, whenever the selected
        // address is gone.
        if (SelectedSensor is null || !Sensors.Any(sensor => sensor.Address == SelectedSensor.Address))
            SelectedSensor = Sensors.FirstOrDefault();
    }

    private void ReplaceSensors(IReadOnlyList<Sensor> sensors)
    {
        ReconcileSensors(sensors, removeMissing: true, refreshExisting: true);
    }

    /// <summary>
    /// The first record wins for each duplicate address. A TD600-capable sensor with bit 0x10 set
    /// in its smoothing byte marks the next address as its angle channel; example: sensor 10 with
    /// byte 0x15 marks sensor 11, while all others get false. The limit below 255 keeps the next
    /// address in range. The result is sorted by address.
    /// </summary>
    private static IReadOnlyList<Sensor> NormalizeSensors(IReadOnlyList<Sensor> sensors)
    {
        sensors = sensors.GroupBy(sensor => sensor.Address)
            .Select(group => group.First())
            .ToList();
        var angleAddresses = sensors
            .Where(sensor => sensor.Status is { SupportsTd600Features: true } &&
                             (sensor.Status.SmoothingByte & 0x10) != 0 &&
                             sensor.Address < 255)
            .Select(sensor => sensor.Address + 1)
            .ToHashSet();
        return sensors
            .OrderBy(sensor => sensor.Address)
            .Select(sensor => sensor with { IsAngleChannel = angleAddresses.Contains(sensor.Address) })
            .ToList();
    }

    private void UpsertSensor(Sensor sensor)
    {
        var existing = Sensors.FirstOrDefault(s => s.Address == sensor.Address);
        if (existing is not null)
        {
            var index = Sensors.IndexOf(existing);
            Sensors[index] = sensor;
        }
        else
        {
            Sensors.Add(sensor);
        }
    }

    private async Task InterrogateAddressAsync()
    {
        // The text must parse as a byte, 0 to 255 after trimming; an invalid value or a scan
        // already running reports invalid input.
        if (IsScanning || !byte.TryParse(AddressText?.Trim(), out var address))
        {
            ValraDor.Modules.SetError.Error(ValraDor.Modules.LanguageManager.GetString("Invalid input"));
            return;
        }

        _pollTimer.Stop();
        IsScanning = true;
        SetStatus("FlsScanning");
        // Any earlier token is cancelled before being replaced.
        _scanCts?.Cancel();
        _scanCts?.Dispose();
        _scanCts = new CancellationTokenSource();

        try
        {
            var result = await FlsScanner.InterrogateAddressAsync(address, _scanCts.Token);
            // With removal on, any listed sensor whose address is not in the completed result is
            // removed.
            if (result.Outcome == FlsScanOutcome.Completed)
                ReconcileSensors(NormalizeSensors(result.Sensors), true, true);
            // No answer names the queried address rather than the generic no-sensors status, and
            // the address fallback is not offered.
            if (result.Outcome == FlsScanOutcome.Completed && result.Sensors.Count == 0)
            {
                SetStatus("FlsAddressNoAnswer", address);
            }
            else
            {
                ApplyScanResult(result, Sensors.Count);
            }
        }
        catch (OperationCanceledException)
        {
            SetStatus(string.Empty);
        }
        catch
        {
            SetStatus("FlsScanFailed");
        }
        finally
        {
            IsScanning = false;
            UpdatePollState();
        }
    }

    private async Task PollAsync()
    {
        if (_pollInFlight) return;
        // Conditions may have lapsed since the timer started, so the timer is stopped here as
        // well.
        if (!CanPoll)
        {
            _pollTimer.Stop();
            return;
        }

        _pollInFlight = true;
        try
        {
            var address = (byte)_selectedSensor!.Address;
            var request = Gen.GenerateSimpleRequest(0, address);
            var receive = await ObteTec.RequestAsync(request, address, 240, _pollTimeout);
            // No reply and an unparsable reply both end as null.
            var status = receive is null ? null : Parse.TryParseF0(receive);
            if (status is null)
            {
                // For an identified sensor still waiting for its first status, a failed poll
                // starts a full scan; otherwise the tick is just skipped.
                if (_initialStatusPending && !IsScanning)
                    _ = ScanAsync();
                return;
            }

            _initialStatusPending = false;
            // Promotion comes first so the list record is identified before live values change;
            // the angle read comes after ApplyStatus because HasAngle depends on the new status.
            await PromoteSelectedSensorAsync(address, status);
            ApplyStatus(status);
            await PollAngleAsync();

            // Remount discovery is COM-only.
            _f0RequestsSinceScan++;
            // Every 8th successful poll starts a background sweep on COM, about every 6 s at 750
            // ms ticks plus request time.
            if (!IsOverRcs && _f0RequestsSinceScan >= 8)
            {
                _f0RequestsSinceScan = 0;
                _ = RefreshSensorsFromBusAsync(false);
            }
        }
        catch
        {
            // Polling continues after a failed read.
        }
        finally
        {
            _pollInFlight = false;
        }
    }

    private void ApplyStatus(FlsStatus status)
    {
        // The status is stored before the health refresh so derived properties such as
        // CurrentMaxLevel read the new values.
        _currentStatus = status;
        RefreshLevelHealth(status, DateTimeOffset.Now);

        LiveTemperature = $"{status.Temperature} °C";
        LiveCnt = status.Cnt.ToString();

        OnPropertyChanged(nameof(CurrentStatus));
        OnPropertyChanged(nameof(UsesConversionToLitres));
        OnPropertyChanged(nameof(LiveLevelLabel));
        OnPropertyChanged(nameof(SupportsTankTable));
        OnPropertyChanged(nameof(SupportsTd600Features));
        OnPropertyChanged(nameof(HasAngle));
        OnPropertyChanged(nameof(FuelLevelFraction));
        OnPropertyChanged(nameof(IsStable));
        OnPropertyChanged(nameof(StabilityBrush));
        OnPropertyChanged(nameof(CalibrationRangeHintText));
        OnPropertyChanged(nameof(HasCalibrationRangeHint));
        OnPropertyChanged(nameof(HasLevelErrorOrCalibrationWarning));
        OnPropertyChanged(nameof(LevelErrorOrCalibrationWarningText));
    }

    private async Task PromoteSelectedSensorAsync(byte address, FlsStatus status)
    {
        // Only an unidentified selected sensor at the polled address that answers as a supported
        // wired sensor is promoted.
        if (_selectedSensor is not { } current
            || current.Address != address || current.IsIdentified || !status.IsSupportedWiredTd)
            return;

        var identity = await FlsScanner.RequestIdentityAsync(address);
        // The selection is checked again after the identity request, since it may have changed
        // while awaiting.
        if (_selectedSensor is not { } selected || selected.Address != address)
            return;

        // A missing identity leaves the serial null and the firmware empty.
        var promoted = new Sensor(
            address,
            identity?.Serial,
            identity?.FirmwareVersion ?? "",
            status.ModelCode,
            status.ModelName,
            status);
        ReconcileSensors([promoted], removeMissing: false, refreshExisting: true);
    }

    /// <summary>
    /// The same flag NormalizeSensors uses to mark the next address as an angle channel.
    /// </summary>
    public bool HasAngle => _currentStatus is { SupportsTd600Features: true } status &&
                            (status.SmoothingByte & 0x10) != 0;

    private async Task PollAngleAsync()
    {
        if (!HasAngle)
            return;

        try
        {
            // Read through Commands, so it targets the selected sensor's address; a null result
            // leaves the previous angle shown.
            var angle = await Commands.ReadTiltAngleAsync();
            if (angle is { } value)
                LiveAngle = $"{value}°";
        }
        catch
        {
            // Background poll — any transport error is non-fatal; leave the previous reading.
        }
    }

    /// <summary>
    /// Full-scale level: 4095 for wide-range sensors, otherwise 1023.
    /// </summary>
    private int CurrentMaxLevel => _currentStatus?.WideRange == true ? 0x0FFF : 0x03FF;

    private void RefreshLevelHealth(FlsStatus status, DateTimeOffset observedAt)
    {
        // The tracker result is replaced by RefreshLiveHealthText whenever a sensor is selected;
        // it only remains when none is.
        _levelHealth = _stabilityTracker.Add(status.Level, status.WideRange ? 0x0FFF : 0x03FF, observedAt);
        _calibrationRangeHint = CalibrationRangeHint.Evaluate((uint?)status.ModelCode, status.Temperature,
            status.Cnt, status.Empty, status.Full);
        RefreshLiveHealthText();
    }

    private void ResetLiveValues()
    {
        // A new address clears the stability history, angle and hints and rechecks the password;
        // the same address keeps them.
        var address = _selectedSensor?.Address;
        if (address is not null && address != _stableAddress)
        {
            _stableAddress = address;
            _stabilityTracker.Reset();
            _levelHealth = FuelLevelStatus.FromLevel(null, false);
            _calibrationRangeHint = CalibrationRangeHint.None;
            LiveAngle = "—";
            OnPropertyChanged(nameof(HasAngle));
            RaiseLockState();
            _ = CheckPasswordOnConnectAsync();
        }

        // Seeds the page from the status captured during the scan, so values appear before the
        // first poll answers.
        var seeded = _selectedSensor?.Status;
        if (seeded is not null)
        {
            _currentStatus = seeded;
            RefreshLevelHealth(seeded, DateTimeOffset.Now);
            LiveTemperature = $"{seeded.Temperature} °C";
            LiveCnt = seeded.Cnt.ToString();
        }
        else
        {
            // Without a seeded status everything shows dashes and the changing state until a poll
            // succeeds.
            _currentStatus = null;
            _stabilityTracker.Reset();
            _levelHealth = FuelLevelStatus.FromLevel(null, false);
            _calibrationRangeHint = CalibrationRangeHint.None;
            LiveLevel = "—";
            LiveTemperature = "—";
            LiveCnt = "—";
            LiveStatus = LanguageManager.GetString("FlsStatusChanging");
        }

        OnPropertyChanged(nameof(CurrentStatus));
        OnPropertyChanged(nameof(UsesConversionToLitres));
        OnPropertyChanged(nameof(LiveLevelLabel));
        OnPropertyChanged(nameof(SupportsTankTable));
        OnPropertyChanged(nameof(SupportsTd600Features));
        OnPropertyChanged(nameof(FuelLevelFraction));
        OnPropertyChanged(nameof(IsStable));
        OnPropertyChanged(nameof(StabilityBrush));
        OnPropertyChanged(nameof(CalibrationRangeHintText));
        OnPropertyChanged(nameof(HasCalibrationRangeHint));
        OnPropertyChanged(nameof(HasLevelErrorOrCalibrationWarning));
        OnPropertyChanged(nameof(LevelErrorOrCalibrationWarningText));
    }

    private bool IsHostTransportLive => GlobalData.Transport == _hostTransport;
    private bool IsOverRcs => _hostTransport == TransportKind.Rcs;

    /// <summary>
    /// Ready means this instance's transport is the active one, the COM link is open and, over RCS,
    /// the RCS side reports ready.
    /// </summary>
    private bool IsTransportReady => IsHostTransportLive
        && COM.IsOpen
        && (!IsOverRcs || GlobalData.RcsReady);

    /// <summary>
    /// Every condition for the timer to run; UpdatePollState and PollAsync both check it.
    /// </summary>
    private bool CanPoll => _isActive
        && _selectedSensor is not null
        && !IsScanning
        && !_addressChangeInFlight
        && IsTransportReady;

    private void UpdatePollState()
    {
        if (CanPoll)
            _pollTimer.Start();
        else
            _pollTimer.Stop();
    }

    private void OnPortsListChanged(string[] ports, bool preferLastPort)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // RCS instances keep no port list, so port list updates are ignored.
            if (IsOverRcs)
                return;

            RefreshPortOptions(ports, preferLastPort);
        });
    }

    private void OnPortOpened()
    {
        Dispatcher.UIThread.Post(() =>
        {
            // Events for the other transport are ignored, so a COM instance and an RCS instance
            // can coexist.
            if (!IsHostTransportLive)
                return;

            IsPortOpen = true;
            // Only the waiting or closed statuses are cleared; others such as a scan result stay.
            if (_statusKey is "FlsPortClosed" or "FlsRcsWaitingForTracker" or "FlsRcsSessionClosed")
                SetStatus(string.Empty);
            UpdatePollState();

            // Opening a COM port starts discovery automatically while this page is shown; on RCS,
            // the user starts the scan.
            if (!IsOverRcs && _isActive)
                _ = ScanAsync();
        });
    }

    /// <summary>
    /// Full teardown on the UI thread: stops polling and scans, drops the pane, sensors and
    /// selection, resets health state, password state and every live field, and shows the closed
    /// status.
    /// </summary>
    private void OnPortClosed()
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (!IsHostTransportLive)
                return;

            _pollTimer.Stop();
            _scanCts?.Cancel();
            IsPortOpen = false;
            _f0RequestsSinceScan = 0;
            _initialStatusPending = false;
            OpenPane = null;
            Sensors.Clear();
            // Clearing the selection runs ResetLiveValues for the empty case before the explicit
            // resets below.
            SelectedSensor = null;
            ShowAddressFallback = false;

            _currentStatus = null;
            _stabilityTracker.Reset();
            _levelHealth = FuelLevelStatus.FromLevel(null, false);
            _calibrationRangeHint = CalibrationRangeHint.None;
            // Cleared so reconnecting to a sensor at the same address resets its history and
            // checks its password again.
            _stableAddress = null;
            _pollInFlight = false;
            LiveLevel = "—";
            LiveTemperature = "—";
            LiveCnt = "—";
            LiveAngle = "—";
            LiveStatus = string.Empty;
            AddressText = string.Empty;
            // Clears the shared command state; RaiseLockState then refreshes the padlock bindings.
            Commands.Reset();
            RaiseLockState();

            OnPropertyChanged(nameof(CurrentStatus));
            OnPropertyChanged(nameof(SupportsTankTable));
            OnPropertyChanged(nameof(SupportsTd600Features));
            OnPropertyChanged(nameof(HasAngle));
            OnPropertyChanged(nameof(FuelLevelFraction));
            OnPropertyChanged(nameof(IsStable));
            OnPropertyChanged(nameof(StabilityBrush));
            OnPropertyChanged(nameof(CalibrationRangeHintText));
            OnPropertyChanged(nameof(HasCalibrationRangeHint));
            OnPropertyChanged(nameof(HasLevelErrorOrCalibrationWarning));
            OnPropertyChanged(nameof(LevelErrorOrCalibrationWarningText));
            SetStatus(IsOverRcs ? "FlsRcsSessionClosed" : "FlsPortClosed");
        });
    }

    private void OnRcsStateChanged()
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (!IsOverRcs || !IsHostTransportLive)
                return;
            // The waiting status is cleared once RCS becomes ready; polling follows the new
            // readiness.
            if (_statusKey == "FlsRcsWaitingForTracker" && GlobalData.RcsReady)
                SetStatus(string.Empty);
            UpdatePollState();
        });
    }

    private void OnLanguageChanged()
    {
        Dispatcher.UIThread.Post(() =>
        {
            // Re-renders every localized text from stored keys, including card titles and the open
            // pane's texts.
            RefreshStatus();
            RefreshLiveHealthText();
            OnPropertyChanged(nameof(LiveLevelLabel));
            OnPropertyChanged(nameof(PortActionText));
            OnPropertyChanged(nameof(PortFinderStatus));
            OnPropertyChanged(nameof(TransportTitle));
            foreach (var card in Cards)
                card.RefreshTitle();
            (OpenPane as PlaceholderViewModel)?.RefreshTitle();
            (OpenPane as ILocalizedPane)?.RefreshTexts();
        });
    }

    private void RefreshLiveHealthText()
    {
        // Nothing to render until a sensor is selected.
        if (_selectedSensor is null)
            return;

        // Recomputes health from the current level and the tracker's stability flag, replacing the
        // tracker's own result.
        _levelHealth = FuelLevelStatus.FromLevel(_currentStatus?.Level, _stabilityTracker.IsStable);
        LiveLevel = _levelHealth.LevelText;
        LiveStatus = LanguageManager.GetString(_levelHealth.Severity == FuelLevelSeverity.Normal ? "FlsStatusStable" : "FlsStatusChanging");
        OnPropertyChanged(nameof(CalibrationRangeHintText));
        OnPropertyChanged(nameof(HasCalibrationRangeHint));
        OnPropertyChanged(nameof(HasLevelErrorOrCalibrationWarning));
        OnPropertyChanged(nameof(LevelErrorOrCalibrationWarningText));
    }
}
