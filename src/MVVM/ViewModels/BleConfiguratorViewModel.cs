/*
 * Runs a Bluetooth LE sensor configurator page. It scans for peripherals, filters them and splits
 * them into nearby and other groups, connects to one, and then polls its GA reading to drive a
 * dashboard, a set of configuration cards and one open side pane. Transport and channel callbacks
 * are posted to the UI dispatcher before they change view state, and ApplyStatus and ApplyGa are
 * the two places where a link status or a reading updates _isConnected, _connectedDevice and
 * _lastGa. Every connect increments _connectAttemptId so that a superseded or cancelled attempt
 * throws its result away. _disconnectExpected tells a deliberate disconnect apart from a dropped
 * link, and only a dropped link goes to ReportConnectionFailure. Most display properties are
 * computed on read, so OnDashboardChanged and RefreshIdentity must raise their names after any
 * change to the reading or the device.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using ValraDor.Modules;
using ValraDor.MVVM.Views;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ValraDor.MVVM.ViewModels
{
    /// <summary>
    /// Most public properties below have no backing field and are recomputed from _lastGa and
    /// _connectedDevice on each read. The view only sees new values when OnDashboardChanged,
    /// RefreshIdentity or RaiseBusyOverlay raises their names, so a new computed property must be
    /// added to one of those lists.
    /// </summary>
    public class BleConfiguratorViewModel : ViewModelBase
    {
        /// <summary>
        /// Shared cadence of the background level read.
        /// </summary>
        public static readonly TimeSpan LocalGaInterval = TimeSpan.FromSeconds(5);
        public static readonly TimeSpan RcsGaInterval = TimeSpan.FromSeconds(15);

        /// <summary>
        /// Line limit passed to TerminalScrollback.Append each time a received frame is logged, so
        /// LogText is bounded by this count rather than by session length.
        /// </summary>
        private const int MaxLogLines = 2000;

        /// <summary>
        /// Null in advertising preview, and every path that needs the radio checks this first, so a
        /// preview instance never scans or connects.
        /// </summary>
        private readonly IBleTransport? _transport;
        /// <summary>
        /// Created only when a transport exists. Its events feed the log, unsolicited GA messages
        /// and the save overlay.
        /// </summary>
        private readonly BleCommandChannel? _channel;
        private readonly BleTdCommands? _commands;
        private readonly BleDuCommands? _duCommands;
        /// <summary>
        /// Firmware update is offered only when requested by the caller and the transport can scan,
        /// because ReconnectAfterFirmwareAsync finds the rebooted device by scanning.
        /// </summary>
        private readonly bool _enableFirmwareUpdate;
        private readonly BleFirmwareCatalog _firmwareCatalog = new();
        /// <summary>
        /// True when this instance owns the platform radio. Only then is the availability check run
        /// and the availability panel shown.
        /// </summary>
        private readonly bool _usesLocalRadio;
        /// <summary>
        /// When set, ReportConnectionFailure raises ConnectionFailureReported for the host to show
        /// instead of going through ConnectionRecovery.
        /// </summary>
        private readonly bool _inlineConnectionRecovery;
        private readonly bool _advertisingPreview;
        /// <summary>
        /// Defaults to Ble.GetAvailabilityAsync. It can be replaced so that the check can be driven
        /// without a real adapter.
        /// </summary>
        private readonly Func<Task<BleAvailabilityResult>> _localAvailabilityCheck;
        /// <summary>
        /// Re-reads the transport's device list once a second while scanning or connected, without
        /// reordering rows.
        /// </summary>
        private readonly DispatcherTimer _devicesTimer = new() { Interval = TimeSpan.FromSeconds(1) };
        /// <summary>
        /// Re-renders the "seconds ago" text each second between readings.
        /// </summary>
        private readonly DispatcherTimer _lastUpdateTimer = new() { Interval = TimeSpan.FromSeconds(1) };
        /// <summary>
        /// Fires RequestGaAsync on the interval given to the constructor. It runs only while a link
        /// is up and is stopped by disconnect, deactivation and SuspendGaRefresh.
        /// </summary>
        private readonly DispatcherTimer _gaRefreshTimer;
        private BleDeviceInfo? _connectedDevice;
        /// <summary>
        /// Written by OnStatusChanged on the transport's calling thread before the post to the UI,
        /// then read on the UI thread by ReportConnectionFailure and OnLanguageChanged, hence
        /// volatile.
        /// </summary>
        private volatile string _lastStatus = string.Empty;
        private string _scanStatus = string.Empty;
        private string _logText = string.Empty;
        private BleDeviceInfo? _selectedDevice;
        private string _gaStatus = string.Empty;
        private BleGaMessage? _lastGa;
        private DateTimeOffset? _lastUpdate;
        private string _lastUpdatedText = "—";
        private bool _isConnected;
        private bool _isConnecting;
        /// <summary>
        /// Drives the save overlay shown for settings commands: Hidden, InProgress, Success or
        /// Failed.
        /// </summary>
        private BleCommandOverlayState _commandOverlayState;
        /// <summary>
        /// Translation key shown when the overlay is in the Failed state. OnBleCommandCompleted
        /// sets it to the refused or the no-answer text.
        /// </summary>
        private string _commandOverlayResultKey = "BleSettingsNoAnswer";
        /// <summary>
        /// Keeps a success or failure result on screen for 1.5 s before HideCommandOverlay clears
        /// it.
        /// </summary>
        private readonly DispatcherTimer _commandOverlayTimer = new() { Interval = TimeSpan.FromSeconds(1.5) };
        /// <summary>
        /// Incremented by each ConnectAsync and by CancelConnectAttempt. A RunConnectAsync whose id
        /// no longer matches discards its outcome.
        /// </summary>
        private int _connectAttemptId;
        /// <summary>
        /// Set before any intentional disconnect, cleared by ApplyStatus once the link reports
        /// connected. A drop seen while it is false is reported as a failure.
        /// </summary>
        private bool _disconnectExpected;
        /// <summary>
        /// The last connect task. A new attempt waits for it so that two native connects never
        /// overlap.
        /// </summary>
        private Task<bool>? _connectInFlight;
        /// <summary>
        /// Keeps timer ticks, manual refreshes and post-command refreshes from sending overlapping
        /// GA requests.
        /// </summary>
        private bool _gaRequestInFlight;
        /// <summary>
        /// Set once an RCS device reports a type this client cannot show. ApplyGa then ignores any
        /// readings still queued.
        /// </summary>
        private bool _rcsIdentityRejected;
        /// <summary>
        /// Per-connection flag. Once the user dismisses the set-password prompt, it is not shown
        /// again until ResetGa clears this flag.
        /// </summary>
        private bool _passwordSetupDismissedThisConnection;
        private bool _passwordSetupPromptInFlight;
        private BleFirmwareUpdateStatus _firmwareUpdateStatus = BleFirmwareUpdateStatus.Hidden;
        /// <summary>
        /// Holds whichever pane view model is open. ClosePane disposes it if it implements
        /// IDisposable.
        /// </summary>
        private object? _openPane;
        private bool _isOpenPaneFullscreen;
        /// <summary>
        /// Type plus firmware text of the last started check. It stops every new reading from
        /// restarting the same catalogue lookup.
        /// </summary>
        private string? _firmwareCheckKey;
        /// <summary>
        /// Incremented on each new check and on reset. A finishing check applies its result only if
        /// the generation is still the same.
        /// </summary>
        private int _firmwareCheckGeneration;
        private CancellationTokenSource? _firmwareCheckCts;
        private bool _isUnlocked;
        private bool _passwordPromptInFlight;
        /// <summary>
        /// Remembers that fast tank calibration was turned on in this session, so
        /// RestoreSessionAfterReconnectAsync can turn it back on after a reconnect. Disconnect
        /// clears it.
        /// </summary>
        private bool _fastTankCalibrationRequestedThisSession;
        private bool _isFirmwareUpdateInProgress;
        private bool _isCheckingAvailability;
        /// <summary>
        /// Session password captured before a reconnect, kept together with the device id it
        /// belongs to so that it is never tried on another sensor.
        /// </summary>
        private string? _rememberedPassword;
        private string? _rememberedPasswordDeviceId;
        private bool _sessionRestoreInFlight;

        /// <summary>
        /// Starts with a 10 s measurement cadence and a 34 s stability window. RefreshLevelHealth
        /// overwrites both on every reading, using 5 s and 20 s while fast tank calibration is
        /// active.
        /// </summary>
        private readonly LevelStabilityTracker _stabilityTracker = new(
            TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(34));
        private FuelLevelStatus _levelHealth = FuelLevelStatus.FromLevel(null, false);
        private CalibrationRangeHint _calibrationRangeHint = CalibrationRangeHint.None;

        /// <summary>
        /// Assumed available until CheckLocalAvailabilityAsync runs, so the availability panel
        /// stays hidden before the first check.
        /// </summary>
        private BleAvailabilityResult _localAvailability = new(BleAvailability.Available);
        /// <summary>
        /// Type filters start with every family enabled. Turning one off removes that family's type
        /// names in ActiveTypes.
        /// </summary>
        private bool _filterTd = true;
        private bool _filterTw = true;
        private bool _filterDu = true;
        private bool _filterTh = true;
        private bool _filterTq = true;
        private string _searchText = string.Empty;
        /// <summary>
        /// Hysteresis for the nearby group. A device seen for the first time is nearby at -70 dBm
        /// or stronger. An already nearby device stays nearby until it drops to -74 or weaker. An
        /// already distant device must reach -66 to join. For example, -72 on first sight puts it
        /// in the other group, and it then needs -66 to move up.
        /// </summary>
        private const int NearbyThresholdDbm = -70;
        private const int NearbyEnterThresholdDbm = -66;
        private const int NearbyLeaveThresholdDbm = -74;
        /// <summary>
        /// Last nearby decision for each device id, compared case-insensitively. SyncDeviceGroups
        /// uses it to pick the threshold and prunes ids no longer listed.
        /// </summary>
        private readonly Dictionary<string, bool> _nearbyByDeviceId = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Both group instances are created once and reused, and SetGroupVisible inserts them into
        /// or removes them from DeviceGroups.
        /// </summary>
        private readonly BleDeviceGroup _nearbyGroup;
        private readonly BleDeviceGroup _otherGroup;
        private bool _onlyNearby;
        private bool _sortByName;
        /// <summary>
        /// When set, Dashboard returns the connection host instead of this instance.
        /// SetDashboardSource sets it to null when pointed at this instance.
        /// </summary>
        private BleConfiguratorViewModel? _dashboardOverride;
        private bool _isScanning;
        private bool _isSyncingTime;

        /// <summary>
        /// Called when a link that was up closes without the user asking. A handler that
        /// takes ownership of the reconnect (see <see cref="ConnectionRecovery"/>) should
        /// be assigned before this view model connects; leaving it null keeps the pane's
        /// own retry prompt, which is what the other links rely on.
        /// </summary>
        public Func<Task>? ReconnectHandler { get; set; }

        /// <summary>
        /// Raised when the device identifies itself with a readout this client does not
        /// implement, so the host can hand the radio back instead of prompting to retry
        /// a link that reconnects identically.
        /// </summary>
        public event Action? UnsupportedRcsSensorDetected;

        /// <summary>
        /// Commands are created once in the constructor. Relay commands that wrap async lambdas
        /// start the work without the command awaiting it.
        /// </summary>
        public ICommand ScanCommand { get; }
        public ICommand StopScanCommand { get; }
        public ICommand ToggleScanCommand { get; }
        public ICommand ConnectCommand { get; }
        public ICommand SelectDeviceCommand { get; }
        public ICommand ConnectDeviceCommand { get; }
        public ICommand CancelConnectCommand { get; }
        public ICommand DisconnectCommand { get; }
        public ICommand RefreshGaCommand { get; }
        public ICommand ClearCommand { get; }
        public ICommand SynchronizeTimeCommand { get; }
        public ICommand SetDuZeroCommand { get; }
        public ICommand OpenLockPromptCommand { get; }
        public ICommand ClosePaneCommand { get; }
        public ICommand OpenFirmwareUpdateCommand { get; }
        public ICommand RetryAvailabilityCommand { get; }

        /// <summary>
        /// Filtered and sorted scan rows. RefreshDevices merges fresh copies into this list rather
        /// than replacing it, so existing row objects and selection survive refreshes.
        /// </summary>
        public ObservableCollection<BleDeviceInfo> Devices { get; } = new();
        public ObservableCollection<BleDeviceGroup> DeviceGroups { get; } = new();
        /// <summary>
        /// Every card built in the constructor. Cards is the filtered subset shown for the current
        /// sensor family and is rebuilt by RefreshCardAvailability.
        /// </summary>
        private readonly List<ConfiguratorCard> _allCards = new();
        public ObservableCollection<ConfiguratorCard> Cards { get; } = new();
        /// <summary>
        /// Rebuilt from scratch by RefreshSensorFields on every dashboard change. Empty or dash
        /// values are left out.
        /// </summary>
        public ObservableCollection<BleDashboardField> SensorFields { get; } = new();

        /// <summary>
        /// Wiring order matters here: _transport is set before _enableFirmwareUpdate reads its scan
        /// support, and both device groups exist before the final RefreshDevices call.
        /// </summary>
        public BleConfiguratorViewModel(
            IBleTransport? transport = null,
            TimeSpan? gaInterval = null,
            TimeSpan? commandTimeout = null,
            bool enableFirmwareUpdate = true,
            Func<Task<BleAvailabilityResult>>? localAvailabilityCheck = null,
            bool usesLocalRadio = false,
            bool inlineConnectionRecovery = false,
            bool advertisingPreview = false)
        {
            _advertisingPreview = advertisingPreview;
            // The conditional binds loosest, so preview always gets null, and otherwise the given
            // transport or else the shared Ble.Instance is used.
            _transport = advertisingPreview ? null : transport ?? Ble.Instance;
            // A caller-supplied transport counts as the local radio only when usesLocalRadio is
            // passed. The default Ble.Instance always does, and preview never does.
            _usesLocalRadio = !advertisingPreview && (transport == null || usesLocalRadio);
            _inlineConnectionRecovery = inlineConnectionRecovery;
            _localAvailabilityCheck = localAvailabilityCheck ?? Ble.GetAvailabilityAsync;
            _nearbyGroup = new BleDeviceGroup(T("BleNearby"));
            _otherGroup = new BleDeviceGroup(T("BleOtherDevices"));
            _enableFirmwareUpdate = enableFirmwareUpdate && _transport?.SupportsScan == true;
            // With no gaInterval, polling uses LocalGaInterval (5 s).
            _gaRefreshTimer = new DispatcherTimer { Interval = gaInterval ?? LocalGaInterval };
            ScanCommand = new AsyncRelayCommand(StartScanAsync);
            StopScanCommand = new RelayCommand(StopScan);
            // One button for both actions: stops an active scan, or otherwise runs the
            // availability-checked start.
            ToggleScanCommand = new AsyncRelayCommand(async () =>
            {
                if (IsScanning)
                    StopScan();
                else
                    await StartScanAsync();
            });
            ConnectCommand = new RelayCommand(async () => await ConnectAsync());
            SelectDeviceCommand = new RelayCommand<BleDeviceInfo?>(device =>
            {
                if (device != null)
                    SelectedDevice = device;
            });
            // ConnectAsync reads SelectedDevice, so the row is selected first.
            ConnectDeviceCommand = new RelayCommand<BleDeviceInfo?>(async device =>
            {
                if (device == null)
                    return;
                SelectedDevice = device;
                await ConnectAsync();
            });
            CancelConnectCommand = new RelayCommand(CancelConnectAttempt);
            DisconnectCommand = new RelayCommand(Disconnect);
            RefreshGaCommand = new RelayCommand(async () => await RequestGaAsync());
            ClearCommand = new RelayCommand(() => LogText = string.Empty);
            SynchronizeTimeCommand = new AsyncRelayCommand(SynchronizeTimeAsync);
            SetDuZeroCommand = new AsyncRelayCommand(SetDuZeroAsync);
            // Passing true skips the silent probe and the remembered password, so the password
            // dialog opens straight away.
            OpenLockPromptCommand = new RelayCommand(() => _ = EnsureUnlockedAsync(true));
            ClosePaneCommand = new RelayCommand(ClosePane);
            OpenFirmwareUpdateCommand = new RelayCommand(() => OpenCard("CardFirmwareUpdate"));
            RetryAvailabilityCommand = new AsyncRelayCommand(RetryAvailabilityAsync);
            // All cards share one command, and the card's key is the parameter that OpenCard
            // switches on.
            var openCard = new RelayCommand<string>(OpenCard);
            AddCard(new ConfiguratorCard("CardGeneralSettings", "CardGeneralSettingsSubtitle", "⚙", openCard, "IconSettings"));
            AddCard(new ConfiguratorCard("CardCalibration", "CardCalibrationSubtitle", "↔", openCard, "IconCalibration"));
            AddCard(new ConfiguratorCard("CardTankCalibration", null, "◎", openCard, "IconTank"));
            AddCard(new ConfiguratorCard("CardAdditionalFeatures", "CardAdditionalFeaturesSubtitle", "⊕", openCard, "IconAdditional"));
            AddCard(new ConfiguratorCard("CardBlackBox", "CardBlackBoxSubtitle", "▤", openCard, "IconBlackBox"));
            // The firmware card is added only when updates are enabled. OpenCard also rejects its
            // key otherwise.
            if (_enableFirmwareUpdate)
                AddCard(new ConfiguratorCard("CardFirmwareUpdate", "CardFirmwareUpdateSubtitle", "⭳", openCard, "IconFirmware"));
            _scanStatus = T("BleIdleStatus");
            _gaStatus = T("FlsStatusWaiting");

            // Timer ticks run on the UI thread. The GA tick discards the task, and
            // RequestGaAsync's in-flight flag drops ticks that arrive while a request is pending.
            _devicesTimer.Tick += (_, _) => RefreshDevices();
            _lastUpdateTimer.Tick += (_, _) => RefreshLastUpdatedText();
            _gaRefreshTimer.Tick += (_, _) => _ = RequestGaAsync();

            // Without a transport there is no channel, no command objects and no status
            // subscription, so command paths see null _commands and return early.
            if (_transport != null)
            {
                _channel = new BleCommandChannel(_transport, commandTimeout);
                _channel.RawReceived += OnRawReceived;
                _channel.MessageReceived += OnMessageReceived;
                _channel.CommandStarted += OnBleCommandStarted;
                _channel.CommandCompleted += OnBleCommandCompleted;
                _commands = new BleTdCommands(_channel);
                _duCommands = new BleDuCommands(_channel);
                _transport.StatusChanged += OnStatusChanged;
            }

            _commandOverlayTimer.Tick += (_, _) => HideCommandOverlay();
            // Subscribes to language changes so that already rendered status text can be
            // retranslated.
            AppBus.LanguageChanged += OnLanguageChanged;
            // Builds the initial list. It returns at once when there is no transport.
            RefreshDevices();
        }

        public BleConfiguratorViewModel Dashboard => _dashboardOverride ?? this;

        /// <summary>
        /// Directs the dashboard at the connection host when this page owns only the
        /// radio.
        /// </summary>
        public void SetDashboardSource(BleConfiguratorViewModel host)
        {
            // Pointing at itself stores null, so Dashboard falls back to this instance instead of
            // holding a self-reference.
            BleConfiguratorViewModel? source = ReferenceEquals(host, this) ? null : host;
            if (!ReferenceEquals(_dashboardOverride, source))
            {
                _dashboardOverride = source;
                OnPropertyChanged(nameof(Dashboard));
            }
        }
        public BleTdCommands? Commands => _commands;
        public BleDuCommands? DuCommands => _duCommands;
        public BleGaMessage? LastGa => _lastGa;

        public bool IsSupported => _transport != null;
        public bool SupportsScan => _transport?.SupportsScan ?? false;
        public bool IsCheckingAvailability
        {
            get => _isCheckingAvailability;
            private set => SetProperty(ref _isCheckingAvailability, value);
        }
        /// <summary>
        /// Only shown for the local radio, either during a check or after a check found the radio
        /// unavailable.
        /// </summary>
        public bool ShowAvailabilityPanel => _usesLocalRadio && (IsCheckingAvailability || !_localAvailability.IsAvailable);
        public bool IsAvailabilityError => ShowAvailabilityPanel && !IsCheckingAvailability;
        public string AvailabilityTitle => T(IsCheckingAvailability
            ? "BleAvailabilityCheckingTitle"
            : "BleAvailabilityUnavailableTitle");
        public string AvailabilityMessage
        {
            get
            {
                // Any status without its own text, including Unavailable from a failed check, maps
                // to the generic unavailable message.
                string key = _localAvailability.Status switch
                {
                    BleAvailability.NoBluetoothAdapter => "BleAvailabilityNoAdapter",
                    BleAvailability.BluetoothDisabled => "BleAvailabilityDisabled",
                    BleAvailability.BleNotSupported => "BleAvailabilityUnsupported",
                    _ => "BleAvailabilityUnavailable"
                };
                return T(key);
            }
        }
        public bool IsScanning
        {
            get => _isScanning;
            private set => SetProperty(ref _isScanning, value);
        }
        /// <summary>
        /// The scan list is hidden during the availability panel, while connected, without scan
        /// support, or while a pane covers the page.
        /// </summary>
        public bool ShowScan => !ShowAvailabilityPanel && !_isConnected && SupportsScan && !HasOpenPane;
        /// <summary>
        /// Backed by _isConnected. A change also re-raises the scan and configuration visibility
        /// that depend on it.
        /// </summary>
        public bool ShowConsole
        {
            get => _isConnected;
            private set
            {
                if (SetProperty(ref _isConnected, value))
                {
                    OnPropertyChanged(nameof(ShowScan));
                    OnPropertyChanged(nameof(ShowConfigurationArea));
                }
            }
        }
        public bool ShowConfigurationArea => _isConnected || HasOpenPane;

        public BleDeviceInfo? SelectedDevice
        {
            get => _selectedDevice;
            set
            {
                // The previous item is captured before SetProperty so that its IsSelected flag can
                // be cleared. Only one listed row is ever marked.
                BleDeviceInfo? previous = _selectedDevice;
                if (!SetProperty(ref _selectedDevice, value))
                    return;
                // Mirror the highlight into the listed item.
                if (previous != null)
                    previous.IsSelected = false;
                if (value != null)
                    value.IsSelected = true;
                OnPropertyChanged(nameof(HasSelection));
            }
        }
        public bool HasSelection => _selectedDevice != null;
        /// <summary>
        /// Changing it re-raises the overlay properties, because BusyText and CanCancelBusy depend
        /// on it.
        /// </summary>
        public bool IsConnecting
        {
            get => _isConnecting;
            private set
            {
                if (SetProperty(ref _isConnecting, value))
                    RaiseBusyOverlay();
            }
        }

        public bool IsSyncingTime
        {
            get => _isSyncingTime;
            private set
            {
                if (SetProperty(ref _isSyncingTime, value))
                    RaiseBusyOverlay();
            }
        }

        public bool IsCommandOverlayVisible => _commandOverlayState != BleCommandOverlayState.Hidden;
        public bool IsCommandOverlayInProgress => _commandOverlayState == BleCommandOverlayState.InProgress;
        public bool IsCommandOverlaySuccessful => _commandOverlayState == BleCommandOverlayState.Success;
        public bool IsCommandOverlayFailed => _commandOverlayState == BleCommandOverlayState.Failed;
        public bool IsCommandOverlaySpinnerVisible => !IsCommandOverlaySuccessful && !IsCommandOverlayFailed;
        public bool IsBusyOverlay => _isConnecting || _isSyncingTime || IsCommandOverlayVisible;
        /// <summary>
        /// One overlay serves three states. Connecting text wins, then time sync, then the
        /// settings-command state. When none is active the text is empty.
        /// </summary>
        public string BusyText => _isConnecting ? T("BleConnectingStatus")
            : _isSyncingTime ? T("BleSyncingTime")
            : _commandOverlayState switch
            {
                BleCommandOverlayState.InProgress => T("BleSavingStatus"),
                BleCommandOverlayState.Success => T("BleSettingsSaved"),
                BleCommandOverlayState.Failed => T(_commandOverlayResultKey),
                _ => string.Empty
            };

        /// <summary>
        /// Only a connect attempt can be cancelled from the overlay. Saves and time sync run to
        /// completion.
        /// </summary>
        public bool CanCancelBusy => _isConnecting;

        /// <summary>
        /// Raises every property derived from the connect, sync and command flags together, because
        /// they are all computed from the same three fields.
        /// </summary>
        private void RaiseBusyOverlay()
        {
            OnPropertyChanged(nameof(IsBusyOverlay));
            OnPropertyChanged(nameof(BusyText));
            OnPropertyChanged(nameof(CanCancelBusy));
            OnPropertyChanged(nameof(IsCommandOverlayVisible));
            OnPropertyChanged(nameof(IsCommandOverlayInProgress));
            OnPropertyChanged(nameof(IsCommandOverlaySuccessful));
            OnPropertyChanged(nameof(IsCommandOverlayFailed));
            OnPropertyChanged(nameof(IsCommandOverlaySpinnerVisible));
        }

        /// <summary>
        /// Every command except the GA poll counts as a settings write. Routine polling therefore
        /// never brings up the save overlay.
        /// </summary>
        private static bool IsSettingsCommand(string command) => command != "GA";

        /// <summary>
        /// The channel may raise this off the UI thread, so the change is posted. Stopping the
        /// timer keeps a previous result's countdown from hiding the new progress state.
        /// </summary>
        private void OnBleCommandStarted(string command)
        {
            if (!IsSettingsCommand(command))
                return;
            Dispatcher.UIThread.Post(() =>
            {
                _commandOverlayTimer.Stop();
                _commandOverlayState = BleCommandOverlayState.InProgress;
                RaiseBusyOverlay();
            });
        }

        /// <summary>
        /// A refusal shows the refused text and any other failure the no-answer text. The timer is
        /// restarted so the result stays up for a full 1.5 s even if a previous countdown was
        /// running.
        /// </summary>
        private void OnBleCommandCompleted(string command, BleCommandResult result)
        {
            if (!IsSettingsCommand(command))
                return;
            Dispatcher.UIThread.Post(() =>
            {
                _commandOverlayState = result.IsSuccess ? BleCommandOverlayState.Success : BleCommandOverlayState.Failed;
                _commandOverlayResultKey = result.IsRefusal ? "BleSettingsRefused" : "BleSettingsNoAnswer";
                RaiseBusyOverlay();
                _commandOverlayTimer.Stop();
                _commandOverlayTimer.Start();
            });
        }

        /// <summary>
        /// Stops the timer first so that a tick cannot fire again, and skips the raise when the
        /// overlay is already hidden.
        /// </summary>
        private void HideCommandOverlay()
        {
            _commandOverlayTimer.Stop();
            if (_commandOverlayState == BleCommandOverlayState.Hidden)
                return;
            _commandOverlayState = BleCommandOverlayState.Hidden;
            RaiseBusyOverlay();
        }
        public string ScanStatus
        {
            get => _scanStatus;
            private set => SetProperty(ref _scanStatus, value);
        }
        public string LogText
        {
            get => _logText;
            private set => SetProperty(ref _logText, value);
        }
        public string GaStatus
        {
            get => _gaStatus;
            private set => SetProperty(ref _gaStatus, value);
        }

        /// <summary>The traffic light's lens colour: green while the level is
        /// measurable and steady, red as soon as it moves or reads off-scale.</summary>
        public IBrush StabilityBrush => _levelHealth.Severity == FuelLevelSeverity.Normal
            ? new SolidColorBrush(Color.FromRgb(0x1D, 0xA8, 0x37))
            : new SolidColorBrush(Color.FromRgb(0xDE, 0x2A, 0x2B));

        /// <summary>
        /// Anything other than Normal severity, including an error or an off-scale reading, is
        /// shown as changing.
        /// </summary>
        public string StabilityStatusText => T(_levelHealth.Severity == FuelLevelSeverity.Normal
            ? "FlsStatusStable"
            : "FlsStatusChanging");

        public string LastUpdatedText
        {
            get => _lastUpdatedText;
            private set => SetProperty(ref _lastUpdatedText, value);
        }
        /// <summary>
        /// Non-local links take their title from the GA identity, so an RCS dashboard names the
        /// sensor type and serial rather than the advertised peripheral.
        /// </summary>
        public string ConnectedName
        {
            get
            {
                // The dashboard title describes the readout this client implements, not what
                // happens to be broadcasting. Local links keep naming the peripheral.
                if (!_usesLocalRadio && RcsGaIdentityName is { } identity)
                    return identity;
                // A blank name falls back to the formatted device id. With no device at all the
                // generic connected-device label is used.
                return string.IsNullOrWhiteSpace(_connectedDevice?.Name)
                    ? _connectedDevice == null ? T("BleConnectedDevice") : BleDeviceFilter.FormatDeviceId(_connectedDevice.DeviceId)
                    : _connectedDevice.Name;
            }
        }
        public string ConnectedType => SensorFamilyTitle;
        /// <summary>
        /// Drives the dashboard from a peripheral found in a scan rather than a
        /// connection. The radio never connects, so the page can show what a sensor
        /// broadcasts before anyone commits to linking.
        /// </summary>
        public void SetAdvertisingPreview(BleDeviceInfo? device)
        {
            // Ignored unless the instance was built for preview, so a live view model is never
            // repointed at an advertisement.
            if (!_advertisingPreview)
                return;
            // With _lastGa cleared, every Field lookup is null and the dashboard falls back to
            // advertised values such as Level, Mode and Battery.
            _connectedDevice = device;
            _lastGa = null;
            RefreshLevelHealth();
            OnDashboardChanged();
        }

        public string? ConnectedDeviceId => _connectedDevice?.DeviceId;
        public bool IsFlsView => SensorFamily == "FLS";
        public bool IsTdqView => SensorFamily == "TQ";
        public bool IsDuView => SensorFamily == "DU";
        public bool IsThView => SensorFamily == "TH";
        public bool IsGenericSensorView => !IsFlsView && !IsTdqView && !IsDuView && !IsThView;
        /// <summary>
        /// Wired FLS means the FLS family whose type name is TW. It switches mode decoding to
        /// TwMode and hides the black box card.
        /// </summary>
        public bool IsWiredFls => IsFlsView && string.Equals(KnownSensorTypeName, "TW", StringComparison.OrdinalIgnoreCase);
        public bool UseCompactActionBar => IsDuView || IsWiredFls;

        /// <summary>
        /// The FLS label depends on whether the level is converted to volume. Families without a
        /// metric of their own use the generic reading label.
        /// </summary>
        public string PrimaryMetricLabel => SensorFamily switch
        {
            "DU" => T("BleFieldAngle"),
            "TH" => T("BleFieldTemperature"),
            "TQ" => T("BleFieldCorrection"),
            "FLS" => LevelLabel,
            _ => T("BleFieldReading")
        };

        /// <summary>
        /// The GA field wins over the advertised value. DU tries angle and then roll, and every
        /// family not listed falls through to the FLS level text.
        /// </summary>
        public string PrimaryMetricValue => SensorFamily switch
        {
            "DU" => ValueOrDash(Field("UN") ?? AdvertisingValue("Angle") ?? AdvertisingValue("Roll")),
            "TH" => FormatTemperature(Field("UT") ?? AdvertisingValue("Temperature")),
            "TQ" => FormatTdqCorrection(Field("ZUL") ?? AdvertisingValue("Correction rate")),
            _ => LevelText
        };
        public string RssiText => BleDeviceFilter.FormatRssi(_connectedDevice?.Rssi);
        public string SignalIconKey => _connectedDevice?.SignalIconKey ?? "IconSignal0";
        public string MacText => _connectedDevice == null ? "—" : BleDeviceFilter.FormatDeviceId(_connectedDevice.DeviceId);
        /// <summary>
        /// Built from the SQ field. The text is empty when SQ is missing or unparsable, which also
        /// clears HasManufactureDate.
        /// </summary>
        public string ManufactureDateText => FormatManufactureDate(Field("SQ"));
        public bool HasManufactureDate => !string.IsNullOrWhiteSpace(ManufactureDateText);
        /// <summary>
        /// TW reads its conversion flag from its own mode word. TD converts when its algorithm is
        /// the tank table.
        /// </summary>
        public bool UsesConversionToLitres => IsWiredFls
            ? TwMode.ConvertToLitres
            : Mode.Algorithm == TdCalcAlgorithm.TankTable;
        public string LevelLabel => UsesConversionToLitres
            ? T("BleFieldLitersGallons")
            : T("BleFieldLevel");
        public string LevelText => LevelStatusForDisplay.LevelText;
        /// <summary>
        /// A level error takes precedence over the calibration hint in the warning text, but either
        /// one shows the warning area.
        /// </summary>
        public bool HasLevelErrorOrCalibrationWarning => _levelHealth.IsError || _calibrationRangeHint.IsVisible;
        public string LevelErrorOrCalibrationWarningText => _levelHealth.IsError
            ? T(_levelHealth.DescriptionKey)
            : CalibrationRangeHintText;
        public bool ShowTdQReadings => IsFlsView && BleTdParameters.HasTdQCorrectionMode(_lastGa);
        /// <summary>
        /// The TdQ block is drawn in one of two places: beside the level when there is no warning,
        /// or under the warning when there is one.
        /// </summary>
        public bool ShowTdQInDashboardColumn => ShowTdQReadings && !HasLevelErrorOrCalibrationWarning;
        public bool ShowTdQBelowWarning => ShowTdQReadings && HasLevelErrorOrCalibrationWarning;
        public bool HasTdQParameters => BleTdParameters.HasTdQParameters(_lastGa);
        public bool HasLevelBeforeCorrection => ShowTdQReadings && BleTdParameters.HasLevelBeforeCorrection(_lastGa);
        public string LevelBeforeCorrectionText => ValueOrDash(BleTdParameters.ReadLevelBeforeCorrection(_lastGa));
        public double FuelLevelFraction => LevelFraction;
        /// <summary>
        /// Scales the fill to a 390-unit gauge, so a fraction of 0.5 gives 195, and the 0.015 floor
        /// in LevelFraction gives 5.85.
        /// </summary>
        public double LevelFillHeight => 390 * LevelFraction;
        public string TemperatureText => FormatTemperature(Field("UT") ?? AdvertisingValue("Temperature"));
        /// <summary>
        /// Takes the first present of US, CNT and UC, then the advertised CNT.
        /// </summary>
        public string CntText => ValueOrDash(Field("US") ?? Field("CNT") ?? Field("UC") ?? AdvertisingValue("CNT"));
        public string CalibrationRangeHintText => _calibrationRangeHint.IsVisible
            ? T(_calibrationRangeHint.TextKey)
            : string.Empty;
        public bool HasCalibrationRangeHint => _calibrationRangeHint.IsVisible;
        /// <summary>
        /// Firmware text comes from VV or else the advertised FW, with FormatFirmware inserting
        /// dots into bare digit strings.
        /// </summary>
        public string FirmwareText => ValueOrDash(FormatFirmware(
            Field("VV") ?? AdvertisingValue("FW")));
        public BleFirmwareUpdateStatus FirmwareUpdateStatus => _firmwareUpdateStatus;
        public bool ShowFirmwareRecent => _enableFirmwareUpdate &&
            _firmwareUpdateStatus.State == BleFirmwareUpdateState.Recent;
        public bool ShowFirmwareUpdateWarning => _enableFirmwareUpdate &&
            _firmwareUpdateStatus.State == BleFirmwareUpdateState.UpdateAvailable;
        /// <summary>
        /// The update-available text is used only when the status carries a latest version. Every
        /// other state, including Hidden, shows nothing.
        /// </summary>
        public string FirmwareStatusText => _firmwareUpdateStatus.State switch
        {
            BleFirmwareUpdateState.Checking => T("BleFwAutoChecking"),
            BleFirmwareUpdateState.Recent => T("BleFwRecentShort"),
            BleFirmwareUpdateState.UpdateAvailable
                when _firmwareUpdateStatus.LatestVersion is { } latest =>
                    string.Format(CultureInfo.CurrentCulture, T("BleFwUpdateAvailableShort"), latest),
            _ => string.Empty
        };
        /// <summary>
        /// Uses the SE field, or else the text after the last underscore of the device name.
        /// </summary>
        public string SerialText => ValueOrDash(Field("SE") ?? SerialFromName());
        public string BatteryText => FormatBattery(Field("VB") ?? AdvertisingBattery());
        /// <summary>
        /// The icon key ends in the bar count that BatteryCharge.Bars returns for the same battery
        /// value as BatteryText.
        /// </summary>
        public string BatteryIconKey => $"IconBattery{BatteryCharge.Bars(Field("VB") ?? AdvertisingBattery())}";
        public string NetworkAddressText => ValueOrDash(Field("NA"));
        public string FrequencyText => ValueOrDash(Field("UF") ?? AdvertisingValue("Frequency"));
        public string OutputVoltageText => BleTwParameters.FormatOutputVoltage(_lastGa);
        public string EmptyText => ValueOrDash(Field("LK"));
        public string FullText => ValueOrDash(Field("HK"));
        public string ModeText => SensorFamily == "DU"
            ? FormatDuMode(Field("WM") ?? AdvertisingValue("Mode"))
            : ValueOrDash(Field("WM") ?? AdvertisingValue("Mode"));

        /// <summary>
        /// Mirrors the command layer's lock state for the view. IsLocked is raised along with it.
        /// </summary>
        public bool IsUnlocked
        {
            get => _isUnlocked;
            private set
            {
                if (SetProperty(ref _isUnlocked, value))
                    OnPropertyChanged(nameof(IsLocked));
            }
        }

        public bool IsLocked => !_isUnlocked;
        public string TdQMultiplierText => BleTdParameters.FormatTdQMultiplier(BleTdParameters.ReadTdQMultiplier(_lastGa));
        public string TdQStatusText => BleTdParameters.ReadTdQStatus(_lastGa) switch
        {
            TdQStatus.CorrectionOff => T("BleTdQCorrectionDisabled"),
            TdQStatus.CorrectionOn => T("BleTdQCorrectionEnabled"),
            _ => "—"
        };

        /// <summary>
        /// Sensor time is shown in local time, or as a placeholder before any reading that carries
        /// a time.
        /// </summary>
        public string SensorTimeText => BleTdParameters.ReadSensorTime(_lastGa)?.ToLocalTime()
            .ToString("HH:mm:ss", CultureInfo.CurrentCulture) ?? "--:--";

        /// <summary>
        /// Drift is sensor time minus now. Under 60 s either way counts as in sync, from 60 s up to
        /// an hour it is shown as signed whole minutes, and from an hour on as signed over an hour.
        /// For example, a sensor 150 s ahead gives "+" and 2 minutes, and 40 s behind gives in
        /// sync.
        /// </summary>
        public string TimeDriftText
        {
            get
            {
                if (BleTdParameters.ReadSensorTime(_lastGa) is not { } sensorTime)
                    return string.Empty;
                TimeSpan drift = sensorTime - DateTimeOffset.UtcNow;
                string sign = drift.Ticks < 0 ? "−" : "+";
                double seconds = Math.Abs(drift.TotalSeconds);
                if (seconds < 60)
                    return T("BleTimeInSync");
                return sign + (seconds >= 3600
                    ? T("BleTimeDriftOverHour")
                    : string.Format(CultureInfo.CurrentCulture, T("BleTimeDriftMinutes"), (int)(seconds / 60)));
            }
        }

        public bool HasSensorTime => BleTdParameters.ReadSensorTime(_lastGa) != null;
        /// <summary>
        /// Depends only on the live link. The unlock happens inside SynchronizeTimeAsync.
        /// </summary>
        public bool CanSynchronizeTime => _transport?.IsConnected == true;
        public bool IsFastTankCalibrationActive => BleTdParameters.ReadFastTankCalibrationMode(_lastGa) == true;
        public string FastTankCalibrationStatusText => T("BleFastTankCalibrationActive");
        public bool IsFirmwareUpdateInProgress
        {
            get => _isFirmwareUpdateInProgress;
            private set => SetProperty(ref _isFirmwareUpdateInProgress, value);
        }
        /// <summary>
        /// Opening or closing a pane also changes scan and configuration-area visibility, so those
        /// are raised together with HasOpenPane.
        /// </summary>
        public object? OpenPane
        {
            get => _openPane;
            private set
            {
                if (SetProperty(ref _openPane, value))
                {
                    OnPropertyChanged(nameof(HasOpenPane));
                    OnPropertyChanged(nameof(ShowScan));
                    OnPropertyChanged(nameof(ShowConfigurationArea));
                }
            }
        }
        public bool HasOpenPane => _openPane != null;
        public bool IsOpenPaneFullscreen
        {
            get => _isOpenPaneFullscreen;
            private set
            {
                if (SetProperty(ref _isOpenPaneFullscreen, value))
                {
                    OnPropertyChanged(nameof(OpenPaneColumn));
                    OnPropertyChanged(nameof(OpenPaneColumnSpan));
                    OnPropertyChanged(nameof(OpenPanePadding));
                }
            }
        }
        /// <summary>
        /// The pane normally sits in column 1 beside the dashboard. Fullscreen moves it to column
        /// 0, spans both columns and drops the left gap.
        /// </summary>
        public int OpenPaneColumn => IsOpenPaneFullscreen ? 0 : 1;
        public int OpenPaneColumnSpan => IsOpenPaneFullscreen ? 2 : 1;
        public Thickness OpenPanePadding => IsOpenPaneFullscreen ? new Thickness(0) : new Thickness(4, 0, 0, 0);

        /// <summary>
        /// Pauses the level poll while a long operation owns the link. Disposing resumes
        /// it, so a failed set does not leave the dashboard frozen.
        /// </summary>
        public IDisposable SuspendGaRefresh()
        {
            // Records whether the timer was running, so that disposing restarts polling only if it
            // was on before. A suspend taken while polling was already stopped leaves it stopped.
            bool resume = _gaRefreshTimer.IsEnabled;
            if (resume)
                _gaRefreshTimer.Stop();
            return new GaRefreshLease(this, resume);
        }

        /// <summary>
        /// Returned by SuspendGaRefresh. Disposal is idempotent, so a second Dispose cannot restart
        /// a timer that something else stopped in the meantime.
        /// </summary>
        private sealed class GaRefreshLease : IDisposable
        {
            private readonly BleConfiguratorViewModel _owner;
            private readonly bool _resume;
            private bool _disposed;

            public GaRefreshLease(BleConfiguratorViewModel owner, bool resume)
            {
                _owner = owner;
                _resume = resume;
            }

            public void Dispose()
            {
                if (_disposed)
                    return;
                _disposed = true;
                // Polling resumes only if the link is still up. A lease released after a
                // disconnect does not start polling an empty connection.
                if (_resume && _owner.ShowConsole)
                    _owner._gaRefreshTimer.Start();
            }
        }

        /// <summary>
        /// Ignored during a firmware update, so neither back navigation nor a new card can tear
        /// down the update pane. CloseFirmwareUpdatePane is the way out.
        /// </summary>
        public void ClosePane()
        {
            if (IsFirmwareUpdateInProgress)
                return;
            (_openPane as IDisposable)?.Dispose();
            IsOpenPaneFullscreen = false;
            OpenPane = null;
        }

        public void SetFirmwareUpdateInProgress(bool isInProgress)
            => IsFirmwareUpdateInProgress = isInProgress;

        /// <summary>
        /// Closes the update pane even while an update is in progress, and clears the in-progress
        /// flag so later ClosePane calls work again.
        /// </summary>
        public void CloseFirmwareUpdatePane()
        {
            (_openPane as IDisposable)?.Dispose();
            IsFirmwareUpdateInProgress = false;
            IsOpenPaneFullscreen = false;
            OpenPane = null;
        }

        /// <summary>
        /// Fullscreen is only kept while a pane is open. Asking for it with no pane sets it to
        /// false.
        /// </summary>
        public void SetOpenPaneFullscreen(bool isFullscreen)
            => IsOpenPaneFullscreen = isFullscreen && HasOpenPane;

        /// <summary>
        /// With updates disabled this resolves to null without touching the catalogue. Otherwise it
        /// passes the current status, including the latest version found by the check.
        /// </summary>
        public Task<string?> GetOrDownloadFirmwarePackageAsync(CancellationToken cancellationToken)
            => _enableFirmwareUpdate
                ? _firmwareCatalog.GetOrDownloadPackageAsync(_firmwareUpdateStatus, cancellationToken)
                : Task.FromResult<string?>(null);

        /// <summary>
        /// ClosePane first disposes the current pane. It does nothing during a firmware update, in
        /// which case the new pane still replaces the update pane without disposing it.
        /// </summary>
        public void OpenTankTablePane(BleTdCommands commands)
        {
            ClosePane();
            OpenPane = new BleTdTankTableViewModel(commands, this);
        }

        public void OpenAdvancedThermalCompensationPane(BleTdAdvancedThermalCommands commands)
            => ReplaceOpenPane(new BleTdAdvancedThermalCompensationViewModel(commands, this));

        public void OpenDuConfiguration(BleDuCommands commands, int mode)
        {
            ClosePane();
            OpenPane = new BleDuSettingsViewModel(
                commands, this, BleDuPaneMode.Configuration, mode);
        }

        public void OpenDuModes(BleDuCommands commands)
        {
            ClosePane();
            OpenPane = new BleDuSettingsViewModel(commands, this, BleDuPaneMode.Modes);
        }

        /// <summary>
        /// Only runs for a DU with command support once unlocked. Without a session password the
        /// literal "0" is sent. A successful write is followed by a fresh reading so the angle
        /// updates.
        /// </summary>
        private async Task SetDuZeroAsync()
        {
            if (SensorFamily != "DU" || _duCommands == null || !await EnsureUnlockedAsync())
                return;
            BleCommandResult result = await _duCommands.SetZeroAsync(_commands?.SessionPassword ?? "0");
            GaStatus = T(result.IsSuccess ? "BleSettingsSaved"
                : result.IsRefusal ? "BleSettingsRefused"
                : "BleSettingsNoAnswer");
            if (result.IsSuccess)
                await RequestGaAsync();
        }

        /// <summary>
        /// Every card click lands here. The current pane is closed first, then a pane is chosen
        /// from the card key and the sensor type.
        /// </summary>
        private void OpenCard(string? key)
        {
            if (key == null || IsFirmwareUpdateInProgress)
                return;
            if (!_enableFirmwareUpdate && key == "CardFirmwareUpdate")
                return;
            ClosePane();
            // Type flags come from KnownSensorTypeName, which is the advertised type, then the
            // name prefix, then the GA code. This can differ from the family used for the card
            // list.
            bool isTd = string.Equals(KnownSensorTypeName, "TD", StringComparison.OrdinalIgnoreCase);
            bool isTw = string.Equals(KnownSensorTypeName, "TW", StringComparison.OrdinalIgnoreCase);
            bool isTdq = string.Equals(KnownSensorTypeName, "TQ", StringComparison.OrdinalIgnoreCase);
            bool isDu = string.Equals(KnownSensorTypeName, "DU", StringComparison.OrdinalIgnoreCase);
            bool isTh = string.Equals(KnownSensorTypeName, "TH", StringComparison.OrdinalIgnoreCase);
            // The first matching arm wins. TH general settings is the only arm that needs no
            // command object. Any key with no matching pane, such as calibration on a DU, opens a
            // placeholder titled with the key.
            object? pane = key switch
            {
                "CardGeneralSettings" when isTd && _commands != null => new BleTdSettingsViewModel(_commands, this, false),
                "CardGeneralSettings" when isTdq && _commands != null => new BleTdSettingsViewModel(_commands, this, true),
                "CardGeneralSettings" when isTw && _commands != null => new BleTwSettingsViewModel(_commands, this),
                "CardCalibration" when isTd && _commands != null => new BleTdCalibrationViewModel(_commands, this, true, false),
                "CardCalibration" when isTdq && _commands != null => new BleTdCalibrationViewModel(_commands, this, false, true),
                "CardCalibration" when isTw && _commands != null => new BleTdCalibrationViewModel(_commands, this, true, false),
                "CardTankCalibration" when isTd && _commands != null => CreateTankCalibrationMethod(_commands),
                "CardTankCalibration" when isTw && _commands != null => CreateTankCalibrationMethod(_commands),
                "CardAdditionalFeatures" when isTd && _commands != null => new BleTdAdditionalFeaturesViewModel(_commands, this),
                "CardAdditionalFeatures" when isTw && _commands != null => new BleTwAdditionalFeaturesViewModel(_commands, this),
                "CardGeneralSettings" when isDu && _duCommands != null =>
                    new BleDuSettingsViewModel(_duCommands, this, BleDuPaneMode.Modes),
                "CardAdditionalFeatures" when isDu && _commands != null =>
                    new BleDuPasswordViewModel(_commands, this),
                "CardGeneralSettings" when isTh => new BleThSettingsViewModel(this),
                "CardBlackBox" when isTd && _commands != null => new BleBlackBoxViewModel(_commands, this),
                "CardBlackBox" when isTh && _commands != null => new BleBlackBoxViewModel(_commands, this),
                "CardFirmwareUpdate" when _commands != null => new BleFirmwareUpdateViewModel(this),
                _ => new PlaceholderViewModel { TitleKey = key }
            };
            OpenPane = pane;
        }

        /// <summary>
        /// The method chooser gets three callbacks: the measured calibration pane, the calculated
        /// calibration pane and close. The calculated pane's back action rebuilds this chooser, so
        /// the user can move between them repeatedly.
        /// </summary>
        private TankCalibrationMethodViewModel CreateTankCalibrationMethod(BleTdCommands commands)
            => new(
                () => ReplaceOpenPane(new BleTdTankCalibrationViewModel(commands, this)),
                () => ReplaceOpenPane(new MathTankCalibrationViewModel(
                    ClosePane,
                    () => ReplaceOpenPane(CreateTankCalibrationMethod(commands)),
                    new BleTankCalibrationWriteTarget(commands, this))),
                ClosePane);

        /// <summary>
        /// Goes through ClosePane so that the outgoing pane is disposed before the new one takes
        /// its place.
        /// </summary>
        private void ReplaceOpenPane(object pane)
        {
            ClosePane();
            OpenPane = pane;
        }

        /// <summary>
        /// Each filter or search change refreshes with reorder set, so the list is re-sorted
        /// immediately instead of waiting for a timer tick.
        /// </summary>
        public bool FilterTd
        {
            get => _filterTd;
            set { if (SetProperty(ref _filterTd, value)) RefreshDevices(true); }
        }
        public bool FilterTw
        {
            get => _filterTw;
            set { if (SetProperty(ref _filterTw, value)) RefreshDevices(true); }
        }
        public bool FilterDu
        {
            get => _filterDu;
            set { if (SetProperty(ref _filterDu, value)) RefreshDevices(true); }
        }
        public bool FilterTh
        {
            get => _filterTh;
            set { if (SetProperty(ref _filterTh, value)) RefreshDevices(true); }
        }
        public bool FilterTq
        {
            get => _filterTq;
            set { if (SetProperty(ref _filterTq, value)) RefreshDevices(true); }
        }
        public string SearchText
        {
            get => _searchText;
            set { if (SetProperty(ref _searchText, value)) RefreshDevices(true); }
        }
        public bool OnlyNearby
        {
            get => _onlyNearby;
            set { if (SetProperty(ref _onlyNearby, value)) RefreshDevices(true); }
        }
        public bool SortByName
        {
            get => _sortByName;
            set { if (SetProperty(ref _sortByName, value)) RefreshDevices(true); }
        }
        public int FoundCount => Devices.Count;
        public string FoundCountText => string.Format(CultureInfo.CurrentCulture, T("BleFoundCount"), Devices.Count);

        /// <summary>
        /// Collects the type names of every enabled family. An empty set makes RefreshDevices show
        /// no rows at all rather than every row.
        /// </summary>
        private IReadOnlyCollection<string> ActiveTypes()
        {
            var types = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (_filterTd)
                foreach (string name in BleDeviceFilter.TypeNamesFor("TD"))
                    types.Add(name);
            if (_filterTw)
                foreach (string name in BleDeviceFilter.TypeNamesFor("TW"))
                    types.Add(name);
            if (_filterDu)
                foreach (string name in BleDeviceFilter.TypeNamesFor("DU"))
                    types.Add(name);
            if (_filterTh)
                foreach (string name in BleDeviceFilter.TypeNamesFor("TH"))
                    types.Add(name);
            if (_filterTq)
                foreach (string name in BleDeviceFilter.TypeNamesFor("TQ"))
                    types.Add(name);
            return types;
        }

        /// <summary>
        /// Non-local radios skip the check entirely. For the local radio, the panel is shown as
        /// checking while the probe runs, and an exception from the probe is recorded as
        /// Unavailable.
        /// </summary>
        private async Task<bool> CheckLocalAvailabilityAsync()
        {
            if (!_usesLocalRadio)
                return true;
            IsCheckingAvailability = true;
            RaiseAvailabilityState();
            try
            {
                _localAvailability = await _localAvailabilityCheck();
            }
            catch
            {
                _localAvailability = new BleAvailabilityResult(BleAvailability.Unavailable);
            }
            finally
            {
                IsCheckingAvailability = false;
                RaiseAvailabilityState();
            }

            // An unavailable radio also stops scanning and empties every list, so no stale devices
            // remain behind the availability panel.
            if (_localAvailability.IsAvailable)
                return true;
            _transport?.StopScan();
            _devicesTimer.Stop();
            IsScanning = false;
            ClearScanResults();
            return false;
        }

        private void RaiseAvailabilityState()
        {
            OnPropertyChanged(nameof(ShowAvailabilityPanel));
            OnPropertyChanged(nameof(IsAvailabilityError));
            OnPropertyChanged(nameof(AvailabilityTitle));
            OnPropertyChanged(nameof(AvailabilityMessage));
            OnPropertyChanged(nameof(ShowScan));
        }

        /// <summary>
        /// Clears selection first so that the old row's IsSelected flag is reset, then empties the
        /// flat list, the nearby memory and both groups, and removes the groups from view.
        /// </summary>
        private void ClearScanResults()
        {
            SelectedDevice = null;
            Devices.Clear();
            _nearbyByDeviceId.Clear();
            _nearbyGroup.Devices.Clear();
            _otherGroup.Devices.Clear();
            DeviceGroups.Clear();
            OnPropertyChanged(nameof(FoundCount));
            OnPropertyChanged(nameof(FoundCountText));
        }

        /// <summary>
        /// Every user-visible scan start goes through the availability check. BeginScan is the
        /// unchecked path for callers that have just checked.
        /// </summary>
        private async Task StartScanAsync()
        {
            if (!await CheckLocalAvailabilityAsync())
                return;
            BeginScan();
        }

        /// <summary>
        /// The list is refreshed with reorder at once, so rows already known to the transport
        /// appear sorted before the first timer tick.
        /// </summary>
        private void BeginScan()
        {
            _transport?.StartScan();
            _devicesTimer.Start();
            IsScanning = true;
            RefreshDevices(true);
        }

        /// <summary>
        /// Runs when this page becomes the visible one. Retries the scan when it is still
        /// waiting to start, restarts the dashboard polls that OnDeactivated stopped while a
        /// sensor stays connected, and re-checks the radio when the last attempt found it closed,
        /// so returning from system settings does not leave the page stuck.
        /// </summary>
        public async Task OnActivatedAsync()
        {
            // Returns right after starting a scan, because StartScanAsync has already re-checked
            // availability and nothing is connected to resume.
            if (ShowScan && !IsScanning)
            {
                await StartScanAsync();
                return;
            }
            // Restarts the polls that OnDeactivated stopped, but only while a sensor is still
            // connected.
            if (_isConnected)
            {
                _lastUpdateTimer.Start();
                _gaRefreshTimer.Start();
            }
            if (_usesLocalRadio)
                await CheckLocalAvailabilityAsync();
        }

        /// <summary>
        /// BeginScan is used after a successful check so that availability is not probed twice. No
        /// scan is started while already scanning or connected.
        /// </summary>
        private async Task RetryAvailabilityAsync()
        {
            if (await CheckLocalAvailabilityAsync() && !IsScanning && !ShowConsole)
                BeginScan();
        }

        /// <summary>
        /// Unlike OnDeactivated, this also updates the status text and refreshes the list once so
        /// the last rows stay visible.
        /// </summary>
        private void StopScan()
        {
            _transport?.StopScan();
            _devicesTimer.Stop();
            IsScanning = false;
            ScanStatus = T("BleStoppedStatus");
            RefreshDevices();
        }

        /// <summary>
        /// The scanner is not restarted while a pane is open, because the scan list is hidden
        /// behind it then.
        /// </summary>
        private async Task EnsureScannerRunningAsync()
        {
            if (!SupportsScan || HasOpenPane)
                return;
            await StartScanAsync();
        }

        /// <summary>
        /// Pipeline: read the transport list, apply type filters when scanning is supported, apply
        /// the search text, sort, copy into fresh row objects with a formatted display name, then
        /// merge into Devices. Rows are only re-sorted in place when reorder is set, so a timer
        /// tick does not move rows under the pointer.
        /// </summary>
        private void RefreshDevices(bool reorder = false)
        {
            if (_transport == null)
                return;
            IReadOnlyList<BleDeviceInfo> discovered = _transport.GetDevices().ToList();
            if (SupportsScan)
            {
                IReadOnlyCollection<string> types = ActiveTypes();
                // With every family filter off, no device is listed rather than every device.
                discovered = types.Count == 0
                    ? new List<BleDeviceInfo>()
                    : discovered.Where(d => BleDeviceFilter.MatchesType(d, types)).ToList();
            }
            string query = SearchText.Trim();
            if (query.Length > 0)
                discovered = discovered.Where(d => MatchesSearch(d, query)).ToList();
            // Rows are copied rather than shared with the transport. IsSelected and grouping
            // therefore live only on the copies that Devices keeps.
            var fresh = Sort(discovered)
                .Select(d => new BleDeviceInfo
                {
                    DeviceId = d.DeviceId,
                    Name = d.Name,
                    DisplayName = FormatRow(d),
                    Rssi = d.Rssi,
                    Advertising = d.Advertising,
                    HasServiceUuid = d.HasServiceUuid,
                    Seen = d.Seen
                })
                .ToList();

            BleDeviceFilter.Merge(Devices, fresh);
            if (reorder)
                BleDeviceFilter.Reorder(Devices, Sort(Devices).ToList());
            // A selected row that filtering or the transport dropped is unselected so that Connect
            // cannot target a device no longer listed.
            if (SelectedDevice != null && !Devices.Contains(SelectedDevice))
                SelectedDevice = null;
            SyncDeviceGroups(reorder);
            OnPropertyChanged(nameof(FoundCount));
            OnPropertyChanged(nameof(FoundCountText));
        }

        /// <summary>
        /// Titles are re-read each time so a language change also reaches the group headers.
        /// Membership is decided per device, then items are moved between groups before each group
        /// is reconciled.
        /// </summary>
        private void SyncDeviceGroups(bool reorder)
        {
            _nearbyGroup.Title = T("BleNearby");
            _otherGroup.Title = T("BleOtherDevices");
            var nearby = new List<BleDeviceInfo>();
            var other = new List<BleDeviceInfo>();
            var liveIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (BleDeviceInfo d in Devices)
            {
                liveIds.Add(d.DeviceId);
                bool previous = _nearbyByDeviceId.TryGetValue(d.DeviceId, out bool wasNearby);
                // previous records whether the id was seen before and wasNearby records its last
                // state, which selects one of three thresholds. A device without RSSI always goes
                // to the other group.
                bool isNearby = d.Rssi is { } rssi
                    ? (previous ? wasNearby ? rssi > NearbyLeaveThresholdDbm : rssi >= NearbyEnterThresholdDbm : rssi >= NearbyThresholdDbm)
                    : false;
                _nearbyByDeviceId[d.DeviceId] = isNearby;
                (isNearby ? nearby : other).Add(d);
            }

            // Forgets devices that are no longer listed, so a device that returns is judged again
            // against the first-sighting threshold.
            foreach (string id in _nearbyByDeviceId.Keys.Where(id => !liveIds.Contains(id)).ToList())
                _nearbyByDeviceId.Remove(id);
            // Items changing groups are removed from their old group first, so a row is never
            // shown in both groups at the same moment.
            MoveOutOfGroup(_nearbyGroup.Devices, other);
            MoveOutOfGroup(_otherGroup.Devices, nearby);
            ReconcileGroup(_nearbyGroup.Devices, nearby, reorder);
            ReconcileGroup(_otherGroup.Devices, other, reorder);
            // Nearby is always inserted first. Other is inserted after it and is hidden entirely
            // when only nearby devices are wanted.
            SetGroupVisible(_nearbyGroup, nearby.Count > 0, 0);
            SetGroupVisible(_otherGroup, other.Count > 0 && !OnlyNearby, DeviceGroups.Count);
        }

        /// <summary>
        /// Removes from group every item that appears in destination, building a hash set so each
        /// check is constant time.
        /// </summary>
        private static void MoveOutOfGroup(
            ObservableCollection<BleDeviceInfo> group,
            IEnumerable<BleDeviceInfo> destination)
        {
            HashSet<BleDeviceInfo> moving = destination.ToHashSet();
            foreach (BleDeviceInfo device in group.Where(moving.Contains).ToList())
                group.Remove(device);
        }

        /// <summary>
        /// Without reorder, existing positions are kept: extras are removed and missing items
        /// appended at the end. With reorder, the group is made to match desired exactly.
        /// </summary>
        private static void ReconcileGroup(
            ObservableCollection<BleDeviceInfo> group,
            IReadOnlyList<BleDeviceInfo> desired,
            bool reorder)
        {
            if (!reorder)
            {
                HashSet<BleDeviceInfo> desiredItems = desired.ToHashSet();
                foreach (BleDeviceInfo device in group.Where(device => !desiredItems.Contains(device)).ToList())
                    group.Remove(device);
                foreach (BleDeviceInfo device in desired.Where(device => !group.Contains(device)))
                    group.Add(device);
                return;
            }

            // Each desired item is placed at index i by insert or move, so after the loop the
            // first desired.Count slots are correct and anything left is surplus at the end. For
            // example, group B, A, C with desired A, B moves A to 0, leaves B, then trims C.
            for (int i = 0; i < desired.Count; i++)
            {
                BleDeviceInfo device = desired[i];
                int current = group.IndexOf(device);
                if (current < 0)
                    group.Insert(i, device);
                else if (current != i)
                    group.Move(current, i);
            }
            while (group.Count > desired.Count)
                group.RemoveAt(group.Count - 1);
        }

        /// <summary>
        /// The insert index is clamped, because other's target index is the current group count and
        /// nearby may have just been removed.
        /// </summary>
        private void SetGroupVisible(BleDeviceGroup group, bool visible, int index)
        {
            int current = DeviceGroups.IndexOf(group);
            if (visible && current < 0)
                DeviceGroups.Insert(Math.Min(index, DeviceGroups.Count), group);
            else if (!visible && current >= 0)
                DeviceGroups.RemoveAt(current);
        }

        /// <summary>
        /// Missing RSSI is replaced with short.MinValue, so silent devices sort last in signal
        /// order and last among equal names in name order.
        /// </summary>
        private IEnumerable<BleDeviceInfo> Sort(IEnumerable<BleDeviceInfo> devices)
            => SortByName
                ? devices.OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase).ThenByDescending(d => d.Rssi ?? short.MinValue)
                : devices.OrderByDescending(d => d.Rssi ?? short.MinValue)
                    .ThenBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase);

        /// <summary>
        /// Matches the trimmed query case-insensitively against names, ids in raw and formatted
        /// form, card text, the advertised type and every advertised field label and value. Blank
        /// candidates never match.
        /// </summary>
        private static bool MatchesSearch(BleDeviceInfo device, string query)
        {
            bool Contains(string? value) =>
                !string.IsNullOrWhiteSpace(value) && value.Contains(query, StringComparison.CurrentCultureIgnoreCase);

            return Contains(device.Name) ||
                   Contains(device.DisplayName) ||
                   Contains(device.CardName) ||
                   Contains(device.DeviceId) ||
                   Contains(BleDeviceFilter.FormatDeviceId(device.DeviceId)) ||
                   Contains(device.CardLevelLine) ||
                   Contains(device.Advertising?.SensorTypeName) ||
                   (device.Advertising?.Fields.Any(f => Contains(f.Label) || Contains(f.Value)) ?? false);
        }

        /// <summary>
        /// Refreshes first so that the lookup sees the transport's current list. An id not listed
        /// leaves nothing selected.
        /// </summary>
        public void SelectDeviceById(string deviceId)
        {
            RefreshDevices();
            SelectedDevice = Devices.FirstOrDefault(d => string.Equals(d.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Runs on the UI thread and returns false at once without a transport, without a selection
        /// or while a connect is already shown as in progress. State is reset before the attempt so
        /// no reading from the previous device survives.
        /// </summary>
        public async Task<bool> ConnectAsync(bool reportFailure = true)
        {
            BleDeviceInfo? device = SelectedDevice;
            if (_transport == null || device == null || IsConnecting)
                return false;
            if (!await CheckLocalAvailabilityAsync())
                return false;
            IsConnecting = true;
            ScanStatus = T("BleConnectingStatus");
            // The password is captured before ResetGa calls _commands.Forget, so a reconnect to
            // the same device can still unlock with it.
            RememberSessionPassword();
            _connectedDevice = device;
            _rcsIdentityRejected = false;
            // Status events raised while the old link is torn down and the new one forms are
            // treated as intentional. ApplyStatus clears the flag once connected.
            _disconnectExpected = true;
            ResetGa();
            string deviceId = device.DeviceId;
            // The previous task is captured before it is overwritten. A connect started right
            // after a cancel therefore waits for the cancelled native call.
            Task<bool> task = RunConnectAsync(deviceId, ++_connectAttemptId, _connectInFlight, reportFailure);
            _connectInFlight = task;
            return await task;
        }

        /// <summary>
        /// Waits out any earlier attempt, connects, and after every await checks whether a newer
        /// attempt or a cancel has replaced this one. A connection made by a superseded attempt is
        /// closed again instead of being kept.
        /// </summary>
        private async Task<bool> RunConnectAsync(string deviceId, int attemptId, Task<bool>? previous, bool reportFailure)
        {
            try
            {
                // Failures of the earlier attempt are swallowed here. They belong to that attempt,
                // and this attempt only needs it to have finished.
                if (previous is { IsCompleted: false })
                {
                    try
                    {
                        await previous;
                    }
                    catch
                    {
                    }
                }
                if (attemptId != _connectAttemptId)
                    return false;

                bool connected = await _transport!.ConnectAsync(deviceId);
                // Cancel may have arrived during the native connect. A link that came up anyway is
                // disconnected so it cannot linger unseen.
                if (attemptId != _connectAttemptId)
                {
                    if (connected)
                        _transport.Disconnect();
                    return false;
                }
                if (connected)
                {
                    // The RCS transport reports the id it actually reached, which may differ from
                    // the row that was picked, so the selection and connected device are moved to
                    // match it.
                    if (_transport is RcsBleTransport rcs && !string.IsNullOrWhiteSpace(rcs.ConnectedDeviceId))
                    {
                        SelectDeviceById(rcs.ConnectedDeviceId);
                        _connectedDevice = SelectedDevice;
                    }
                    // Scanning is kept or started while connected so that the device list and RSSI
                    // keep updating.
                    if (!IsScanning)
                        await StartScanAsync();
                    ScanStatus = T("BleConnectedStatus");
                    // An RCS client stays on the scan screen until the device's own GA
                    // message names the sensor type. A sensor type this client does not
                    // support is then recorded and the link released.
                    if (_transport is not RcsBleTransport)
                    {
                        ShowConsole = true;
                        OnDashboardChanged();
                    }
                    // Adds a local connected entry to the same log as received frames.
                    AppendLog(Encoding.ASCII.GetBytes(T("BleConnectedLog") + " " + _connectedDevice?.Name), false);
                    _devicesTimer.Start();
                    _lastUpdateTimer.Start();
                    // All three timers start before the first GA request, so polling continues
                    // even if that first request gets no answer.
                    _gaRefreshTimer.Start();
                    await RequestGaAsync();
                    // The setup prompt runs after the first reading so that command support is
                    // already confirmed when it appears.
                    await PromptToSetPasswordIfRequiredAsync();
                    return true;
                }

                // _connectedDevice is read before it is cleared so that the failure report can
                // still name the sensor.
                BleDeviceInfo? failedDevice = _connectedDevice ?? SelectedDevice;
                ScanStatus = T("BleCnctAttemptFailed");
                _connectedDevice = null;
                ShowConsole = false;
                if (reportFailure)
                    ReportConnectionFailure(failedDevice, false);
                return false;
            }
            finally
            {
                // Only the current attempt clears the busy flag. A superseded attempt finishing
                // late must not hide the overlay of a newer one.
                if (attemptId == _connectAttemptId)
                    IsConnecting = false;
            }
        }

        private void CancelConnectAttempt()
        {
            if (!IsConnecting)
                return;

            // The native connect call may block until the platform finishes its own
            // timeout. Mark the user's request cancelled immediately; the background
            // cleanup below is only responsible for releasing the stale GATT object.
            _connectAttemptId++;
            IBleTransport? transport = _transport;
            _connectedDevice = null;
            ShowConsole = false;
            ScanStatus = T("BleIdleStatus");
            IsConnecting = false;
            _disconnectExpected = true;
            // The transport call runs on a worker thread so that a blocking platform cancel does
            // not freeze the UI. The transport is captured in a local before the lambda.
            Task.Run(() => transport?.CancelConnectAttempt());
        }

        /// <summary>
        /// Builds the failure text from the last raw status. A blank status or plain "Disconnected"
        /// gets the generic dropped reason, and anything else is translated.
        /// </summary>
        private void ReportConnectionFailure(BleDeviceInfo? device, bool wasConnected)
        {
            string reason = string.IsNullOrWhiteSpace(_lastStatus) || _lastStatus == "Disconnected"
                ? T("BleConnectionDroppedReason")
                : BleDeviceFilter.TranslateStatus(_lastStatus);
            string sensor = string.IsNullOrWhiteSpace(device?.Name) ? T("BleSensor") : device.Name;
            // Give the host first refusal; without one the pane keeps its own retry prompt.
            Func<Task>? reconnect = ReconnectHandler
                                    ?? (device == null ? null : () => ReconnectAsync(device));

            // In inline mode the host renders the failure itself. The reconnect delegate built
            // above is not passed on in that path.
            if (_inlineConnectionRecovery)
            {
                var failure = new ConnectionFailure(sensor, reason, wasConnected);
                Dispatcher.UIThread.Post(() => ConnectionFailureReported?.Invoke(failure));
                return;
            }

            // The reconnect callback is wrapped so that it runs on the UI thread, and abandoning
            // recovery raises ConnectionAbandoned on the UI thread. With no device and no handler,
            // no reconnect is offered.
            ConnectionRecovery.Report(new ConnectionFailure(sensor, reason, wasConnected),
                reconnect == null ? null : () => OnUiThreadAsync(reconnect),
                () => Dispatcher.UIThread.Post(() => ConnectionAbandoned?.Invoke()));
        }

        public event Action? ConnectionAbandoned;
        public event Action<ConnectionFailure>? ConnectionFailureReported;

        /// <summary>
        /// Prefers the live row for the same id, which carries current RSSI and advertising, and
        /// falls back to the stale object when the device is no longer listed.
        /// </summary>
        private Task<bool> ReconnectAsync(BleDeviceInfo device)
        {
            SelectedDevice = Devices.FirstOrDefault(d =>
                string.Equals(d.DeviceId, device.DeviceId, StringComparison.OrdinalIgnoreCase)) ?? device;
            return ConnectAsync();
        }

        /// <summary>Reads with the current password remembered by the device. Missing or
        /// incorrect passwords prompt until either a read succeeds or the link closes.</summary>
        public async Task<bool> EnsureUnlockedAsync(bool promptImmediately = false)
        {
            // Needs both command support and a live link. Without them the caller is told the
            // sensor is locked.
            if (_commands == null || _transport?.IsConnected != true)
                return false;

            // The command layer already holds an unlock from an earlier password, so this only
            // syncs the view flag.
            if (_commands.IsUnlocked)
            {
                IsUnlocked = true;
                return true;
            }
            // A second caller while a dialog or probe is running gets false rather than a second
            // prompt.
            if (_passwordPromptInFlight)
                return false;

            _passwordPromptInFlight = true;
            try
            {
                // Tries the silent routes first: a probe read that succeeds without a password,
                // then the password remembered for this device id.
                if (!promptImmediately && await _commands.ProbeUnlockedAsync())
                {
                    IsUnlocked = true;
                    OnPropertyChanged(nameof(CanSynchronizeTime));
                    return true;
                }
                if (!promptImmediately && await TryRememberedPasswordAsync())
                {
                    IsUnlocked = true;
                    OnPropertyChanged(nameof(CanSynchronizeTime));
                    return true;
                }
                bool showIncorrect = false;
                // Prompts until a password is accepted, the user cancels with null, or the link
                // drops. After the first wrong entry the dialog shows the incorrect-password
                // state.
                while (_transport?.IsConnected == true)
                {
                    string? password = await AppBus.RequestBleSensorPasswordAsync(showIncorrect);
                    if (password == null)
                        break;
                    if (await _commands.TryPasswordAsync(password, true))
                    {
                        IsUnlocked = true;
                        return true;
                    }
                    showIncorrect = true;
                }
                return false;
            }
            finally
            {
                _passwordPromptInFlight = false;
                OnPropertyChanged(nameof(CanSynchronizeTime));
            }
        }

        /// <summary>Applies the sensor-password policy once command support is confirmed for this session.</summary>
        private async Task PromptToSetPasswordIfRequiredAsync()
        {
            // Runs only when the global policy requires a sensor password, at most once per
            // connection after a dismissal, and never concurrently.
            if (!GlobalData.RequireBleSensorPassword || _passwordSetupDismissedThisConnection ||
                _passwordSetupPromptInFlight || _commands == null || _transport?.IsConnected != true)
                return;

            _passwordSetupPromptInFlight = true;
            try
            {
                // The prompt is shown only when the probe reports the sensor as unlocked, and not
                // if the link dropped while probing.
                if (!await _commands.ProbeUnlockedAsync() || _transport?.IsConnected != true)
                    return;
                string? password = await AppBus.RequestBleSensorPasswordSetupAsync();
                if (password == null)
                {
                    // A dismissal is remembered until ResetGa, so polls and reconnect paths do not
                    // reopen the dialog on the same connection.
                    _passwordSetupDismissedThisConnection = true;
                    return;
                }
                // On success the new password is also stored for this device id, so a later
                // reconnect can unlock without asking.
                if ((await _commands.ChangePasswordAsync(password)).IsSuccess)
                {
                    IsUnlocked = true;
                    RememberSessionPassword();
                    return;
                }
                AppBus.RaiseError(T("BleSettingsNoAnswer"));
            }
            finally
            {
                _passwordSetupPromptInFlight = false;
            }
        }

        public async Task<BleCommandResult> EnableFastTankCalibrationForSessionAsync()
        {
            // Returns NotSent when the sensor cannot be unlocked, so callers can tell that no
            // command went out apart from a refusal or a timeout.
            if (_commands == null || !await EnsureUnlockedAsync())
                return BleCommandResult.NotSent;
            BleCommandResult result = await _commands.EnableFastTankCalibrationAsync();
            if (result.IsSuccess)
                _fastTankCalibrationRequestedThisSession = true;
            return result;
        }

        /// <summary>
        /// Captures the command layer's session password together with the connected device id.
        /// Without either one, any earlier remembered pair is left as it was.
        /// </summary>
        private void RememberSessionPassword()
        {
            if (_commands?.SessionPassword is not { } password || _connectedDevice is not { } device)
                return;
            _rememberedPassword = password;
            _rememberedPasswordDeviceId = device.DeviceId;
        }

        /// <summary>
        /// Only tried when the connected id matches the stored one, ignoring case. The literal "0"
        /// is never sent as a remembered password.
        /// </summary>
        private async Task<bool> TryRememberedPasswordAsync()
        {
            if (_commands == null || _rememberedPassword is not { } password ||
                _connectedDevice?.DeviceId is not { } deviceId ||
                !string.Equals(deviceId, _rememberedPasswordDeviceId, StringComparison.OrdinalIgnoreCase))
                return false;
            return password != "0" && await _commands.TryPasswordAsync(password, true);
        }

        /// <summary>Restores the password and Fast tank calibration after re-establishing
        /// the link.</summary>
        private async Task RestoreSessionAfterReconnectAsync()
        {
            // Guarded against overlap because ApplyGa starts it on every reading while a
            // remembered password or fast calibration request exists.
            if (_commands == null || _sessionRestoreInFlight)
                return;
            _sessionRestoreInFlight = true;
            try
            {
                bool restored = false;
                // A probe or the remembered password is tried only when the command layer is still
                // locked. An existing unlock is kept as it is.
                if (!_commands.IsUnlocked)
                    restored = await _commands.ProbeUnlockedAsync() || await TryRememberedPasswordAsync();
                if (restored)
                {
                    IsUnlocked = true;
                    OnPropertyChanged(nameof(CanSynchronizeTime));
                }
                // Fast calibration is re-enabled only when it was requested this session, the
                // sensor is unlocked and the latest reading shows it off. A fresh reading follows
                // so the dashboard shows the mode.
                if (_fastTankCalibrationRequestedThisSession && _commands.IsUnlocked &&
                    BleTdParameters.ReadFastTankCalibrationMode(_lastGa) != true &&
                    (await _commands.EnableFastTankCalibrationAsync()).IsSuccess)
                    await RequestGaAsync();
            }
            finally
            {
                _sessionRestoreInFlight = false;
            }
        }

        /// <summary>
        /// Sends the current UTC time once unlocked. On success a fresh reading replaces the drift
        /// text straight away rather than on the next poll.
        /// </summary>
        private async Task SynchronizeTimeAsync()
        {
            if (_commands == null || !await EnsureUnlockedAsync())
                return;

            IsSyncingTime = true;
            try
            {
                BleCommandResult result = await _commands.SetTimeAsync(DateTimeOffset.UtcNow);
                GaStatus = result.IsSuccess ? T("BleTimeSyncDone") : T("BleTimeSyncFailed");
                if (result.IsSuccess)
                    await RequestGaAsync();
            }
            finally
            {
                IsSyncingTime = false;
            }
        }

        /// <summary>
        /// Marks the disconnect as expected before the reboot command, so the DFU reboot's link
        /// loss is not reported as a failure. The flag is reset if the sensor does not accept the
        /// command.
        /// </summary>
        public async Task<bool> BeginFirmwareRebootAsync()
        {
            if (_commands == null || _transport?.IsConnected != true || !await EnsureUnlockedAsync())
                return false;
            _disconnectExpected = true;
            if (!(await _commands.RebootToDfuAsync()).IsSuccess)
            {
                _disconnectExpected = false;
                return false;
            }
            // Polls stop before the local disconnect so that no GA request is sent to a sensor
            // that is restarting.
            _lastUpdateTimer.Stop();
            _gaRefreshTimer.Stop();
            _transport.Disconnect();
            return true;
        }

        /// <summary>
        /// The deadline counts from the moment before the scan starts, so scanner start-up time is
        /// part of the timeout.
        /// </summary>
        public async Task<bool> ReconnectAfterFirmwareAsync(string? deviceId, TimeSpan timeout)
        {
            if (_transport == null || string.IsNullOrEmpty(deviceId))
                return false;

            DateTimeOffset rebootMoment = DateTimeOffset.UtcNow;
            if (SupportsScan)
                await StartScanAsync();
            DateTimeOffset deadline = rebootMoment + timeout;
            while (DateTimeOffset.UtcNow < deadline)
            {
                SelectDeviceById(deviceId);
                // Requiring an observation after the reboot keeps a stale row from
                // being connected.
                if (SelectedDevice?.Seen >= rebootMoment)
                    return await ConnectAsync();
                // Polls every 500 ms, so a 30 s timeout gives roughly 60 lookups before giving up.
                await Task.Delay(500);
            }
            return false;
        }

        /// <summary>
        /// Ignored during a firmware update. Otherwise session-level state is cleared, any pending
        /// connect is cancelled, the link is closed, the dashboard reset, and the scanner restarted
        /// where the page can show it.
        /// </summary>
        private void Disconnect()
        {
            if (IsFirmwareUpdateInProgress)
                return;
            _fastTankCalibrationRequestedThisSession = false;
            _disconnectExpected = true;
            _rememberedPassword = null;
            _rememberedPasswordDeviceId = null;
            // Does nothing unless a connect is in progress. Otherwise it invalidates that attempt
            // so that it cannot reopen the console after this disconnect.
            CancelConnectAttempt();
            _transport?.Disconnect();
            _connectedDevice = null;
            ShowConsole = false;
            _lastUpdateTimer.Stop();
            _gaRefreshTimer.Stop();
            ClosePane();
            ResetGa();
            _ = EnsureScannerRunningAsync();
        }

        /// <summary>
        /// Returns true when the back press was used: blocked during an update, closing a pane, or
        /// leaving a connected sensor for the scan list. False lets the host navigate away.
        /// </summary>
        public bool TryGoBack()
        {
            if (IsFirmwareUpdateInProgress)
                return true;

            if (HasOpenPane)
            {
                ClosePane();
                return true;
            }
            if (_isConnected && SupportsScan)
            {
                Disconnect();
                _devicesTimer.Start();
                RefreshDevices(true);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Stops every timer and the scan but keeps the link. OnActivatedAsync restarts the polls
        /// if still connected.
        /// </summary>
        public void OnDeactivated()
        {
            _devicesTimer.Stop();
            _lastUpdateTimer.Stop();
            _gaRefreshTimer.Stop();
            _transport?.StopScan();
            IsScanning = false;
        }

        /// <summary>Marks imminent peripheral power-loss or mode changes as intentional.</summary>
        public void ExpectDisconnect()
        {
            // Call before a command that reboots or powers off the sensor, so ApplyStatus does not
            // offer a reconnect for the resulting drop.
            _disconnectExpected = true;
        }

        /// <summary>Stops every poll and closes the link.</summary>
        public void StopAndDisconnect()
        {
            // Scanning and polls stop first, then Disconnect closes the link and resets state.
            OnDeactivated();
            Disconnect();
        }

        /// <summary>
        /// Skips when a request is pending or the command link is down. A missing or failed answer
        /// only updates the status text and leaves the previous reading on screen.
        /// </summary>
        public async Task RequestGaAsync()
        {
            if (_gaRequestInFlight || _commands == null || !_commands.IsConnected)
                return;
            _gaRequestInFlight = true;
            try
            {
                GaStatus = T("BleGaRequesting");
                BleCommandResult result = await _commands.RequestGaAsync();
                if (result is { IsSuccess: true, Message: { } message })
                    ApplyGa(message);
                else
                    GaStatus = T("FlsStatusNoAnswer");
            }
            finally
            {
                _gaRequestInFlight = false;
            }
        }

        /// <summary>
        /// Every received frame is logged on the UI thread as incoming.
        /// </summary>
        private void OnRawReceived(string text, byte[] bytes) => Dispatcher.UIThread.Post(() => AppendLog(bytes, false));

        /// <summary>
        /// Unsolicited readings from the channel go through the same ApplyGa as polled ones.
        /// Unsuccessful messages are dropped.
        /// </summary>
        private void OnMessageReceived(BleGaMessage message) => Dispatcher.UIThread.Post(() =>
        {
            if (message.IsSuccess)
                ApplyGa(message);
        });

        /// <summary>
        /// Central handler for each new reading: it stores the message and timestamp, updates level
        /// health and the last-update text, and on the first reading of a session settles the
        /// identity, opens an RCS console and refreshes an open sensor-backed pane.
        /// </summary>
        private void ApplyGa(BleGaMessage message)
        {
            // A refused identity ends in a disconnect. Any GA already queued when it
            // arrived must not return the pane to the live dashboard.
            if (_rcsIdentityRejected)
                return;

            // An RCS device reports its own model. An unlisted reading is an identity
            // failure, so the link is released instead of guessing which shape it has.
            if (_transport is RcsBleTransport && _lastGa == null && ResolveGaSensorType(message) == null)
            {
                RejectUnsupportedRcsSensor();
                return;
            }

            // First means the first reading since ResetGa, which is called on connect and
            // disconnect.
            bool firstMessage = _lastGa == null;
            _lastGa = message;
            _lastUpdate = DateTimeOffset.Now;
            OnPropertyChanged(nameof(ConnectedName));
            RefreshLevelHealth();
            RefreshLastUpdatedText();
            if (firstMessage)
            {
                RefreshIdentity();
                if (_transport is RcsBleTransport)
                    ShowConsole = true;
            }
            OnDashboardChanged();
            // Only a new session's first reading refills a pane: later polls would undo unsaved edits.
            if (firstMessage && _openPane is ISensorBackedPane sensorPane)
                sensorPane.RefreshFromSensor();
            // Session restore runs in the background on every reading while there is something to
            // restore. Its own flag prevents overlapping runs.
            if (_rememberedPassword != null || _fastTankCalibrationRequestedThisSession)
                _ = RestoreSessionAfterReconnectAsync();
        }

        /// <summary>
        /// The rejected flag is set before the disconnect so that readings already queued are
        /// ignored. The disconnect is marked expected so no reconnect is offered. The host is then
        /// told to take the radio back.
        /// </summary>
        private void RejectUnsupportedRcsSensor()
        {
            _rcsIdentityRejected = true;
            _gaRefreshTimer.Stop();
            _lastUpdateTimer.Stop();
            GaStatus = T("RcsBleUnsupportedSensor");
            _disconnectExpected = true;
            _transport?.Disconnect();
            _connectedDevice = null;
            ShowConsole = false;
            ClosePane();
            UnsupportedRcsSensorDetected?.Invoke();
        }

        /// <summary>
        /// The tracker's cadence and window are set before each sample, so switching fast
        /// calibration on or off takes effect on the next reading. The level comes from UL or the
        /// advertised Level. The calibration hint is evaluated only from GA fields.
        /// </summary>
        private void RefreshLevelHealth()
        {
            _stabilityTracker.MeasurementCadence = IsFastTankCalibrationActive ? TimeSpan.FromSeconds(5) : TimeSpan.FromSeconds(10);
            _stabilityTracker.StabilityWindow = IsFastTankCalibrationActive ? TimeSpan.FromSeconds(20) : TimeSpan.FromSeconds(34);
            int? level = ReadInt(Field("UL") ?? AdvertisingValue("Level"));
            // Add feeds the stability tracker. RefreshLiveHealthText then recomputes _levelHealth
            // from the same level and the tracker's stable flag.
            _levelHealth = _stabilityTracker.Add(level, MaxLevel, DateTimeOffset.Now);
            _calibrationRangeHint = CalibrationRangeHint.Evaluate(
                9u,
                ReadInt(Field("UT")),
                ReadUInt(Field("US") ?? Field("CNT") ?? Field("UC")),
                ReadUInt(Field("LK")),
                ReadUInt(Field("HK")));
            RefreshLiveHealthText();
        }

        /// <summary>
        /// Stable requires both the tracker's verdict and a level that is not an error.
        /// </summary>
        public bool IsStable => _stabilityTracker.IsStable && !_levelHealth.IsError;

        /// <summary>
        /// The raw status is stored at once so failure reports see it, and the handling is posted
        /// to the UI thread.
        /// </summary>
        private void OnStatusChanged(string status)
        {
            _lastStatus = status;
            Dispatcher.UIThread.Post(() => ApplyStatus(status));
        }

        /// <summary>
        /// Every status change is broadcast on AppBus first. A connected status clears the
        /// expected-disconnect flag. Any other status hides the console and decides whether the
        /// loss counts as a failure.
        /// </summary>
        private void ApplyStatus(string status)
        {
            AppBus.RaiseBleConnectionChanged();
            if (_transport?.IsConnected == true)
            {
                _disconnectExpected = false;
                // An RCS link opens the console on the device's own reading instead.
                if (_transport is not RcsBleTransport || _lastGa != null)
                {
                    ShowConsole = true;
                    OnDashboardChanged();
                }
            }
            else
            {
                // Captured before ShowConsole is cleared. Only a link whose dashboard was actually
                // showing can count as dropped.
                bool observedActiveConsole = ShowConsole && _connectedDevice != null;
                BleDeviceInfo? failedDevice = _connectedDevice;
                ShowConsole = false;
                ScanStatus = TranslateStatus(status);
                // A failed scan on the local radio triggers an availability recheck, so a disabled
                // adapter shows its panel instead of an empty list.
                if (status == "Scan failed" && _usesLocalRadio)
                    _ = CheckLocalAvailabilityAsync();
                // Unexpected loss of a showing dashboard is reported for recovery and the scanner
                // restarted. Expected drops only change the status text.
                if (observedActiveConsole && !_disconnectExpected)
                {
                    ReportConnectionFailure(failedDevice, true);
                    _ = EnsureScannerRunningAsync();
                }
            }
        }

        /// <summary>
        /// Formats the bytes with the shared terminal formatter, which uses the global time flag
        /// and serial stopwatch, then appends the entry within the MaxLogLines limit.
        /// </summary>
        private void AppendLog(byte[] bytes, bool sent)
        {
            string entry = FormatCRC.FormatInput(
                bytes,
                false,
                GlobalData._CheckTime,
                sent,
                false,
                2,
                COM._stopwatch.Elapsed);
            LogText = TerminalScrollback.Append(LogText, entry, MaxLogLines);
        }

        /// <summary>
        /// Returns every per-connection value to its starting state: reading, stability, channel
        /// and command session, lock state, the password-setup flags and the firmware check. The
        /// dashboard is then raised so the view clears too.
        /// </summary>
        private void ResetGa()
        {
            _lastGa = null;
            _lastUpdate = null;
            _gaRequestInFlight = false;
            _stabilityTracker.Reset();
            _levelHealth = FuelLevelStatus.FromLevel(null, false);
            _calibrationRangeHint = CalibrationRangeHint.None;
            _channel?.Reset();
            _commands?.Forget();
            _passwordSetupDismissedThisConnection = false;
            _passwordSetupPromptInFlight = false;
            IsUnlocked = false;
            GaStatus = T("FlsStatusWaiting");
            ResetFirmwareStatus();
            RefreshLastUpdatedText();
            OnPropertyChanged(nameof(FoundCountText));
            OnDashboardChanged();
        }

        /// <summary>
        /// Under one second the text reads just now, otherwise whole seconds with a minimum of 1.
        /// For example, 0.4 s gives just now and 7.9 s gives 7.
        /// </summary>
        private void RefreshLastUpdatedText()
        {
            if (_lastUpdate is not { } updated)
            {
                LastUpdatedText = "—";
                return;
            }
            TimeSpan age = DateTimeOffset.Now - updated;
            LastUpdatedText = age.TotalSeconds < 1
                ? T("BleGaJustNow")
                : string.Format(CultureInfo.InvariantCulture, T("BleGaSecondsAgo"), Math.Max(1, (int)age.TotalSeconds));
        }

        /// <summary>
        /// Raises every reading-derived property in one place, then rebuilds the field list and
        /// re-evaluates the firmware check. It is called after any change to _lastGa or
        /// _connectedDevice.
        /// </summary>
        private void OnDashboardChanged()
        {
            RefreshIdentity();
            OnPropertyChanged(nameof(PrimaryMetricLabel));
            OnPropertyChanged(nameof(PrimaryMetricValue));
            OnPropertyChanged(nameof(RssiText));
            OnPropertyChanged(nameof(SignalIconKey));
            OnPropertyChanged(nameof(MacText));
            OnPropertyChanged(nameof(ManufactureDateText));
            OnPropertyChanged(nameof(HasManufactureDate));
            OnPropertyChanged(nameof(LevelLabel));
            OnPropertyChanged(nameof(LevelText));
            OnPropertyChanged(nameof(UsesConversionToLitres));
            OnPropertyChanged(nameof(HasLevelErrorOrCalibrationWarning));
            OnPropertyChanged(nameof(LevelErrorOrCalibrationWarningText));
            OnPropertyChanged(nameof(ShowTdQInDashboardColumn));
            OnPropertyChanged(nameof(ShowTdQBelowWarning));
            OnPropertyChanged(nameof(ShowTdQReadings));
            OnPropertyChanged(nameof(HasTdQParameters));
            OnPropertyChanged(nameof(HasLevelBeforeCorrection));
            OnPropertyChanged(nameof(LevelBeforeCorrectionText));
            OnPropertyChanged(nameof(FuelLevelFraction));
            OnPropertyChanged(nameof(LevelFillHeight));
            OnPropertyChanged(nameof(TemperatureText));
            OnPropertyChanged(nameof(CntText));
            OnPropertyChanged(nameof(CalibrationRangeHintText));
            OnPropertyChanged(nameof(HasCalibrationRangeHint));
            OnPropertyChanged(nameof(FirmwareText));
            OnPropertyChanged(nameof(FirmwareUpdateStatus));
            OnPropertyChanged(nameof(ShowFirmwareRecent));
            OnPropertyChanged(nameof(ShowFirmwareUpdateWarning));
            OnPropertyChanged(nameof(FirmwareStatusText));
            OnPropertyChanged(nameof(SerialText));
            OnPropertyChanged(nameof(BatteryText));
            OnPropertyChanged(nameof(BatteryIconKey));
            OnPropertyChanged(nameof(NetworkAddressText));
            OnPropertyChanged(nameof(FrequencyText));
            OnPropertyChanged(nameof(OutputVoltageText));
            OnPropertyChanged(nameof(EmptyText));
            OnPropertyChanged(nameof(FullText));
            OnPropertyChanged(nameof(ModeText));
            OnPropertyChanged(nameof(Mode));
            OnPropertyChanged(nameof(ScaleMaxText));
            OnPropertyChanged(nameof(ScaleMidText));
            OnPropertyChanged(nameof(TdQMultiplierText));
            OnPropertyChanged(nameof(TdQStatusText));
            OnPropertyChanged(nameof(SensorTimeText));
            OnPropertyChanged(nameof(TimeDriftText));
            OnPropertyChanged(nameof(HasSensorTime));
            OnPropertyChanged(nameof(CanSynchronizeTime));
            OnPropertyChanged(nameof(IsFastTankCalibrationActive));
            OnPropertyChanged(nameof(FastTankCalibrationStatusText));
            OnPropertyChanged(nameof(IsStable));
            OnPropertyChanged(nameof(StabilityBrush));
            OnPropertyChanged(nameof(StabilityStatusText));
            RefreshSensorFields();
            RefreshFirmwareUpdateCheck();
        }

        /// <summary>
        /// Runs on every dashboard change but only starts a lookup when the TD firmware text
        /// changes. For example, type TD with firmware 1.2.3 gives the key "TD:1.2.3", and repeated
        /// readings with that key return early. Non-TD sensors or an unknown firmware hide the
        /// status.
        /// </summary>
        private void RefreshFirmwareUpdateCheck()
        {
            if (!_enableFirmwareUpdate)
            {
                ResetFirmwareStatus();
                return;
            }

            string firmware = FirmwareText;
            string type = KnownSensorTypeName;
            string? key = string.Equals(type, "TD", StringComparison.OrdinalIgnoreCase) && firmware != "—"
                ? type + ":" + firmware
                : null;
            if (key == null)
            {
                ResetFirmwareStatus();
                return;
            }
            if (string.Equals(_firmwareCheckKey, key, StringComparison.Ordinal))
                return;

            _firmwareCheckKey = key;
            // The generation increment and cancellation come before the Checking state, so a
            // result from an earlier key cannot overwrite the new check.
            int generation = ++_firmwareCheckGeneration;
            _firmwareCheckCts?.Cancel();
            _firmwareCheckCts?.Dispose();
            _firmwareCheckCts = new CancellationTokenSource();
            CancellationToken token = _firmwareCheckCts.Token;
            SetFirmwareUpdateStatus(BleFirmwareUpdateStatus.Checking);
            _ = CheckFirmwareAsync(firmware, generation, token);
        }

        /// <summary>
        /// The generation is checked twice: after the lookup, and again once on the UI thread,
        /// since a reset may happen between those two points.
        /// </summary>
        private async Task CheckFirmwareAsync(string firmware, int generation, CancellationToken token)
        {
            var status = await _firmwareCatalog.CheckTdAsync(firmware, token);
            if (token.IsCancellationRequested || generation != _firmwareCheckGeneration)
                return;
            await OnUiThreadAsync(() =>
            {
                if (generation == _firmwareCheckGeneration)
                    SetFirmwareUpdateStatus(status);
                return Task.CompletedTask;
            });
        }

        /// <summary>
        /// The generation increment invalidates any lookup still running, and clearing the key lets
        /// the same firmware be checked again later.
        /// </summary>
        private void ResetFirmwareStatus()
        {
            _firmwareCheckKey = null;
            _firmwareCheckGeneration++;
            _firmwareCheckCts?.Cancel();
            _firmwareCheckCts?.Dispose();
            _firmwareCheckCts = null;
            SetFirmwareUpdateStatus(BleFirmwareUpdateStatus.Hidden);
        }

        /// <summary>
        /// Unchanged statuses are ignored. Otherwise the dependent properties are raised and an
        /// open firmware pane is told to refresh.
        /// </summary>
        private void SetFirmwareUpdateStatus(BleFirmwareUpdateStatus status)
        {
            if (_firmwareUpdateStatus == status)
                return;
            _firmwareUpdateStatus = status;
            OnPropertyChanged(nameof(FirmwareUpdateStatus));
            OnPropertyChanged(nameof(ShowFirmwareRecent));
            OnPropertyChanged(nameof(ShowFirmwareUpdateWarning));
            OnPropertyChanged(nameof(FirmwareStatusText));
            (_openPane as BleFirmwareUpdateViewModel)?.RefreshFirmwareStatus();
        }

        /// <summary>Rebuilds the translated strings on display the moment the user picks a
        /// new language, instead of waiting for the next GA frame to do it.</summary>
        private void OnLanguageChanged() => Dispatcher.UIThread.Post(() =>
        {
            // The status text is rebuilt from the stored raw status. If none was seen yet, the
            // idle text is used.
            ScanStatus = string.IsNullOrWhiteSpace(_lastStatus) ? T("BleIdleStatus") : TranslateStatus(_lastStatus);
            RaiseAvailabilityState();
            RefreshLiveHealthText();
            RefreshLastUpdatedText();
            OnDashboardChanged();
            RefreshDevices();
            RaiseBusyOverlay();
            foreach (ConfiguratorCard card in Cards)
                card.RefreshTitle();
            (_openPane as PlaceholderViewModel)?.RefreshTitle();
            (_openPane as ILocalizedPane)?.RefreshTexts();
        });

        /// <summary>
        /// Null when there is no reading or the field is absent, which lets callers chain fallbacks
        /// with ??.
        /// </summary>
        private string? Field(string name) => _lastGa?.GetString(name);

        /// <summary>
        /// Used only when no type name is known. The checks run in order: LK or HK means FLS, then
        /// correction fields mean TQ, angle fields DU and TH-specific fields TH, and a bare UL is
        /// treated as FLS last.
        /// </summary>
        private string InferFamilyFromGa()
        {
            if (_lastGa == null)
                return string.Empty;
            if (HasAnyField("LK", "HK")) return "FLS";
            if (HasAnyField("ZUL", "ZUCS")) return "TQ";
            if (HasAnyField("URO", "UPT", "UN")) return "DU";
            if (HasAnyField("UH", "LM", "UP", "HS")) return "TH";
            if (HasAnyField("UL")) return "FLS";
            return string.Empty;
        }

        private bool HasAnyField(params string[] names)
            => _lastGa != null && names.Any(n => _lastGa.TryGetField(n, out _));

        /// <summary>
        /// The type comes from the advertisement, else the device name prefix, else the GA code. TD
        /// and TW are grouped as FLS, DU, TH and TQ match by prefix, and any other name is Generic.
        /// </summary>
        private string SensorFamily
        {
            get
            {
                string type = _connectedDevice?.Advertising?.SensorTypeName ?? SensorTypeFromName() ?? SensorTypeFromGa();
                if (string.IsNullOrEmpty(type))
                {
                    string fallback = InferFamilyFromGa();
                    return fallback.Length > 0 ? fallback : "Generic";
                }
                if (type.Equals("TD", StringComparison.OrdinalIgnoreCase) ||
                    type.Equals("TW", StringComparison.OrdinalIgnoreCase))
                    return "FLS";
                if (type.StartsWith("DU", StringComparison.OrdinalIgnoreCase)) return "DU";
                if (type.StartsWith("TH", StringComparison.OrdinalIgnoreCase)) return "TH";
                if (type.StartsWith("TQ", StringComparison.OrdinalIgnoreCase)) return "TQ";
                return "Generic";
            }
        }

        /// <summary>
        /// FLS and TH titles carry the known type name. DU and TQ use fixed prefixes, and an
        /// unknown family shows the raw type name or the generic label.
        /// </summary>
        private string SensorFamilyTitle
        {
            get
            {
                return SensorFamily switch
                {
                    "FLS" => (KnownSensorTypeName ?? "TD") + "-BLE — " + T("BleFamilyFls"),
                    "DU" => "DU-BLE — " + T("BleFamilyDu"),
                    "TH" => (KnownSensorTypeName ?? "TH") + "-BLE — " + T("BleFamilyTh"),
                    "TQ" => "TDQ-BLE — " + T("BleFamilyTq"),
                    _ => KnownSensorTypeName ?? T("BleFamilyGeneric")
                };
            }
        }

        /// <summary>
        /// Identity-dependent flags are raised together, then the card list is brought in line with
        /// the family.
        /// </summary>
        private void RefreshIdentity()
        {
            OnPropertyChanged(nameof(ConnectedName));
            OnPropertyChanged(nameof(ConnectedType));
            OnPropertyChanged(nameof(IsFlsView));
            OnPropertyChanged(nameof(IsWiredFls));
            OnPropertyChanged(nameof(UseCompactActionBar));
            OnPropertyChanged(nameof(IsTdqView));
            OnPropertyChanged(nameof(IsDuView));
            OnPropertyChanged(nameof(IsThView));
            OnPropertyChanged(nameof(IsGenericSensorView));
            RefreshCardAvailability();
        }

        /// <summary>
        /// Every card goes into both lists, so _allCards keeps the constructor order that
        /// RefreshCardAvailability filters.
        /// </summary>
        private void AddCard(ConfiguratorCard card)
        {
            _allCards.Add(card);
            Cards.Add(card);
        }

        /// <summary>
        /// Card copy is rewritten for the family, then the visible set is chosen: TQ shows general,
        /// calibration and firmware. DU shows general, additional and firmware. TH shows general,
        /// black box and firmware. TW shows every card except black box, TD shows every card, and
        /// any other type only the firmware card, if it exists.
        /// </summary>
        private void RefreshCardAvailability()
        {
            bool isTd = string.Equals(KnownSensorTypeName, "TD", StringComparison.OrdinalIgnoreCase);
            bool isTw = IsWiredFls;
            bool isTdq = SensorFamily == "TQ";
            bool isDu = SensorFamily == "DU";
            bool isTh = SensorFamily == "TH";
            ApplyFamilyCardCopy(isTd, isTw, isTdq, isDu, isTh);
            IReadOnlyList<ConfiguratorCard> desired = isTdq
                ? _allCards.Where(card => card.ActionKey is "CardGeneralSettings" or "CardCalibration" or "CardFirmwareUpdate").ToList()
                : isDu
                    ? _allCards.Where(card => card.ActionKey is "CardGeneralSettings" or "CardAdditionalFeatures" or "CardFirmwareUpdate").ToList()
                    : isTh
                        ? _allCards.Where(card => card.ActionKey is "CardGeneralSettings" or "CardBlackBox" or "CardFirmwareUpdate").ToList()
                    : isTw
                        ? _allCards.Where(card => card.ActionKey != "CardBlackBox").ToList()
                        : isTd
                            ? _allCards
                            : _allCards.Where(card => card.ActionKey == "CardFirmwareUpdate").ToList();
            // Most readings leave the family unchanged, so the collection is rebuilt only when the
            // set actually differs.
            if (Cards.SequenceEqual(desired))
                return;
            Cards.Clear();
            foreach (ConfiguratorCard card in desired)
                Cards.Add(card);
        }

        /// <summary>
        /// Only general settings, and additional features on a DU, get family-specific text. Every
        /// other card goes back to its default keys.
        /// </summary>
        private void ApplyFamilyCardCopy(bool isTd, bool isTw, bool isTdq, bool isDu, bool isTh)
        {
            foreach (ConfiguratorCard card in _allCards)
            {
                (string title, string? subtitle) = card.ActionKey switch
                {
                    "CardGeneralSettings" when isTd => ("BleTdSettingsTitle", "BleTdSettingsSubtitle"),
                    "CardGeneralSettings" when isTw => ("CardGeneralSettings", "CardGeneralSettingsSubtitle"),
                    "CardGeneralSettings" when isTdq => ("BleTqSecuritySettings", "BleTqSecuritySettingsSubtitle"),
                    "CardGeneralSettings" when isDu => ("BleDuOperatingMode", "BleDuOperatingModeSubtitle"),
                    "CardGeneralSettings" when isTh => ("BleThSettingsTitle", "BleThSettingsSubtitle"),
                    "CardAdditionalFeatures" when isDu => ("BleDuPasswordSettings", "BleDuPasswordSettingsSubtitle"),
                    _ => DefaultCardCopy(card.ActionKey)
                };
                card.TitleKey = title;
                card.SubtitleKey = subtitle;
            }
        }

        private static (string Title, string? Subtitle) DefaultCardCopy(string actionKey) => actionKey switch
        {
            "CardGeneralSettings" => ("CardGeneralSettings", "CardGeneralSettingsSubtitle"),
            "CardCalibration" => ("CardCalibration", "CardCalibrationSubtitle"),
            "CardTankCalibration" => ("CardTankCalibration", null),
            "CardAdditionalFeatures" => ("CardAdditionalFeatures", "CardAdditionalFeaturesSubtitle"),
            "CardBlackBox" => ("CardBlackBox", "CardBlackBoxSubtitle"),
            "CardFirmwareUpdate" => ("CardFirmwareUpdate", "CardFirmwareUpdateSubtitle"),
            _ => (actionKey, null)
        };

        /// <summary>
        /// Same precedence as SensorFamily without the field-presence inference, so it stays null
        /// until a type name is actually known.
        /// </summary>
        private string? KnownSensorTypeName
            => _connectedDevice?.Advertising?.SensorTypeName ?? SensorTypeFromName() ?? SensorTypeFromGa();

        private string? SensorTypeFromGa()
            => ResolveGaSensorType(_lastGa);

        /// <summary>
        /// Names the sensor a GA reading belongs to from the code in its <c>VD</c>
        /// field. Code 1 is shared, so the correction-coefficient fields mark a TQ and
        /// the <c>FM</c> and <c>TF</c> fields a DU.
        /// </summary>
        internal static string? ResolveGaSensorType(BleGaMessage? message)
        {
            if (message == null)
                return null;
            // Without a VD code nothing is resolved. Code 1 is checked for TQ first and then DU
            // before the catalogue lookup.
            int? code = message.GetInteger("VD");
            if (code == null)
                return null;
            if (code == 1)
            {
                if (HasGaField(message, "ZHK", "ZLK"))
                    return "TQ";
                if (HasAllGaFields(message, "FM", "TF"))
                    return "DU";
            }
            return BleSensorTypeCatalog.NameFromCode(code.Value);
        }

        private static bool HasGaField(BleGaMessage message, params string[] names)
            => names.Any(name => message.TryGetField(name, out _));

        private static bool HasAllGaFields(BleGaMessage message, params string[] names)
            => names.All(name => message.TryGetField(name, out _));

        /// <summary>
        /// The type from VD joined to the SE serial. For example, type TD and serial 123 give
        /// "TD_123". An unresolved type with serial 123 gives "BLE_123", and with neither the
        /// result is null.
        /// </summary>
        private string? RcsGaIdentityName
        {
            get
            {
                string? type = SensorTypeFromGa();
                string? serial = Field("SE");
                if (string.IsNullOrWhiteSpace(type) && string.IsNullOrWhiteSpace(serial))
                    return null;
                string prefix = string.IsNullOrWhiteSpace(type) ? "BLE" : type;
                return string.IsNullOrWhiteSpace(serial) ? prefix : $"{prefix}_{serial}";
            }
        }

        /// <summary>
        /// Uses the text before the first underscore, or the whole name without one. For example,
        /// "td_0042" gives TD, while "TDX_1" or an empty name gives null.
        /// </summary>
        private string? SensorTypeFromName()
        {
            string name = _connectedDevice?.Name ?? string.Empty;
            int separator = name.IndexOf('_', StringComparison.Ordinal);
            string prefix = separator > 0 ? name[..separator] : name;
            return prefix.ToUpperInvariant() switch
            {
                "TD" => "TD",
                "TW" => "TW",
                "DU" => "DU",
                "TH" => "TH",
                "TQ" => "TQ",
                _ => null
            };
        }

        /// <summary>
        /// The list is cleared and refilled on every dashboard change, with fields chosen per
        /// family. AddRawField skips blanks, so absent values simply do not appear.
        /// </summary>
        private void RefreshSensorFields()
        {
            SensorFields.Clear();
            switch (SensorFamily)
            {
                case "FLS":
                    AddRawField(LevelLabel, LevelText);
                    AddField("BleFieldStatus", StabilityStatusText);
                    AddField("FlsCalibrationHintLabel", CalibrationRangeHintText);
                    AddField("BleFieldTemperature", TemperatureText);
                    AddField("BleFieldCnt", CntText);
                    AddField("BleFieldManufactured", ManufactureDateText);
                    AddField("BleFieldFirmware", FirmwareText);
                    AddField("BleFieldSerial", SerialText);
                    AddField("BleLevelBeforeCorrection", LevelBeforeCorrectionText);
                    AddField("BleFieldTdQStatus", TdQStatusText);
                    AddField("BleFieldTdQMultiplier", TdQMultiplierText);
                    break;
                case "DU":
                    // The DU mode comes from WM or the advertised Mode. A missing mode is shown as
                    // mode 0.
                    int? mode = _lastGa?.GetInteger("WM") ?? ReadInt(AdvertisingValue("Mode"));
                    AddRawField(T("BleFieldMode"), FormatDuMode((mode ?? 0).ToString(CultureInfo.InvariantCulture)));
                    // The UL field holds the DU value. Without it, the advertised RPM is used for
                    // modes 4 and 5 and the advertised Event for other modes.
                    string? value = Field("UL") ??
                        AdvertisingValue(mode is <= 5 and >= 4 ? "RPM" : "Event");
                    if (mode is <= 5 and >= 4)
                    {
                        // When XC is zero only the direction row is shown, using the 1-or-other
                        // reading. Otherwise magnitude, signed direction and count are shown.
                        if ((_lastGa?.GetInteger("XC") ?? 0) == 0)
                        {
                            AddRawField(T("DuDirection"), DuRotationDirection(value, true));
                        }
                        else
                        {
                            AddRawField(T(""), DuRpmMagnitude(value));
                            AddRawField(T("DuDirection"), DuRotationDirection(value, false));
                            AddField("BleFieldCnt", Field("US") ?? Field("CNT") ?? Field("UC") ?? AdvertisingValue("CNT"));
                        }
                    }
                    else
                    {
                        AddRawField(T("DuEvent"), FormatDuEvent(value), DuEventBrush(mode, value));
                        AddField("BleFieldAngle", Field("UN") ?? AdvertisingValue("Angle"));
                    }
                    // Roll and pitch rows are added only for modes 11 and 12.
                    if (mode is 11 or 12)
                    {
                        AddField("BleFieldRoll", Field("URO") ?? AdvertisingValue("Roll"));
                        AddField("BleFieldPitch", Field("UPT") ?? AdvertisingValue("Pitch"));
                    }
                    AddField("BleFieldFirmware", FirmwareText);
                    AddField("BleFieldSerial", SerialText);
                    AddField("BleFieldManufactured", ManufactureDateText);
                    break;
                case "TH":
                    AddField("BleFieldTemperature", TemperatureText);
                    AddField("BleFieldHumidity", FormatTenths(Field("UH") ?? AdvertisingValue("Humidity"), "%"));
                    AddField("BleFieldLuminosity", WithUnit(Field("LM") ?? AdvertisingValue("Lux"), T("BleUnitLux")));
                    AddField("BleFieldHallSensor", FormatThActivity(Field("HS")));
                    AddField("BleThInputOne", FormatThCircuit(Field("DI1")));
                    AddField("BleThInputTwo", FormatThCircuit(Field("DI2")));
                    AddField("BleFieldFirmware", FirmwareText);
                    AddField("BleFieldManufactured", ManufactureDateText);
                    break;
                case "TQ":
                    AddField("BleTdqCorrectionFactor", FormatTdqCorrection(Field("UL") ?? Field("ZUL") ?? AdvertisingValue("Correction rate")));
                    // The status row is coloured green for "1" and red for any other value,
                    // including a missing one.
                    string? status = Field("UCS") ?? Field("ZUCS") ?? AdvertisingValue("Status");
                    AddField("BleTdqCorrectionStatus", FormatTdqStatus(status),
                        status == "1" ? new SolidColorBrush(Color.FromRgb(0x1D, 0xA8, 0x37)) : new SolidColorBrush(Color.FromRgb(0xDE, 0x2A, 0x2B)));
                    AddField("BleFieldTemperature", TemperatureText);
                    AddField("BleFieldMeasuringPart", Field("US"));
                    AddField("BleFieldFillingSensor", Field("UZ"));
                    AddField("BleFieldFirmware", FirmwareText);
                    AddField("BleFieldSerial", SerialText);
                    AddField("BleFieldMac", MacText);
                    AddField("BleFieldManufactured", ManufactureDateText);
                    break;
                default:
                    AddField("BleFieldTemperature", TemperatureText);
                    AddField("BleFieldBattery", BatteryText);
                    AddField("BleFieldFirmware", FirmwareText);
                    AddField("BleFieldSerial", SerialText);
                    AddField("BleFieldMac", MacText);
                    AddField("BleFieldManufactured", ManufactureDateText);
                    // Generic sensors also list every raw GA field by name, after the standard
                    // rows.
                    foreach (BleGaField field in _lastGa?.Fields.Values ?? Enumerable.Empty<BleGaField>())
                        AddRawField(field.Name, field.DisplayValue);
                    break;
            }
        }

        private void AddField(string labelKey, string value, IBrush? valueBrush = null)
            => AddRawField(T(labelKey), value, valueBrush);

        /// <summary>
        /// Modes 4, 5 and 7 and non-numeric values get no colour. Otherwise 1 is green and any
        /// other number red.
        /// </summary>
        private static IBrush? DuEventBrush(int? mode, string value)
            => mode is 4 or 5 or 7 || !int.TryParse(value, out int state)
                ? null
                : new SolidColorBrush(state == 1
                    ? Color.FromRgb(0x1D, 0xA8, 0x37)
                    : Color.FromRgb(0xDE, 0x2A, 0x2B));

        /// <summary>
        /// Active and inactive states are followed by the XT or XF field respectively in
        /// parentheses. Any other value is shown as is.
        /// </summary>
        private string FormatDuEvent(string value) => value switch
        {
            "1" => T("DuStatusActive") + "(" + ValueOrDash(Field("XT")) + ")",
            "0" => T("DuStatusInactive") + "(" + ValueOrDash(Field("XF")) + ")",
            _ => ValueOrDash(value)
        };

        /// <summary>
        /// Shows the absolute RPM, so -120 becomes 120. The sign is rendered separately as
        /// direction.
        /// </summary>
        private static string DuRpmMagnitude(string? value) =>
            int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int rpm)
                ? Math.Abs(rpm).ToString(CultureInfo.InvariantCulture)
                : ValueOrDash(value);

        /// <summary>
        /// Two encodings: with directionFormat, 1 means clockwise and any other non-zero value
        /// counterclockwise. Without it, the sign decides, so 150 is clockwise and -150
        /// counterclockwise. Zero or unparsable input gives a dash.
        /// </summary>
        private static string DuRotationDirection(string? value, bool directionFormat)
        {
            if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int rpm) || rpm == 0)
                // Neither "Reverse" nor another possibly wrong direction is implied by a stationary sample.
                return "—";
            return (directionFormat ? rpm == 1 : rpm > 0)
                ? T("DuClockwise") : T("DuCounterclockwise");
        }

        /// <summary>
        /// Static, so it calls LanguageManager directly. Unlisted mode numbers are shown raw.
        /// </summary>
        private static string FormatDuMode(string? value) => value switch
        {
            "0" => LanguageManager.GetString("DuModeTransport"),
            "4" => LanguageManager.GetString("DuModeVerticalRotation"),
            "5" => LanguageManager.GetString("DuModeHorizontalRotation"),
            "6" => LanguageManager.GetString("DuModeAngle"),
            "7" => LanguageManager.GetString("DuModeContainer"),
            "9" => LanguageManager.GetString("DuModeBucket"),
            "10" => LanguageManager.GetString("DuModePlow"),
            "11" => LanguageManager.GetString("DuModeHorizontalInclinometer"),
            "12" => LanguageManager.GetString("DuModeVerticalInclinometer"),
            _ => ValueOrDash(value)
        };

        /// <summary>
        /// Blank values and the dash placeholder are left out, so every formatter that returns a
        /// dash for missing data drops that row.
        /// </summary>
        private void AddRawField(string label, string value, IBrush? valueBrush = null)
        {
            if (string.IsNullOrWhiteSpace(value) || value == "—")
                return;
            SensorFields.Add(new BleDashboardField { Label = label, Value = value, ValueBrush = valueBrush });
        }

        // Mode is decoded from WM, or else from the advertised mode and filtration bytes.
        public TdMode Mode
        {
            get
            {
                // The WM field wins. Otherwise both advertised bytes must parse as 0 to 255 for a
                // mode to be built from the advertisement, and anything else falls back to the
                // default.
                if (_lastGa?.GetInteger("WM") is int wm)
                    return TdMode.FromWm(wm);

                if (AdvertisingValue("Mode") is { } modeText
                    && byte.TryParse(modeText, NumberStyles.Integer, CultureInfo.InvariantCulture, out byte modeByte)
                    && AdvertisingValue("Filtration/Therm") is { } filterText
                    && byte.TryParse(filterText, NumberStyles.Integer, CultureInfo.InvariantCulture, out byte filterByte))
                    return TdMode.FromAdvertisingBytes(modeByte, filterByte);

                return TdMode.Default;
            }
        }

        internal TwMode TwMode
        {
            get
            {
                // Same decoding order as Mode but through TwMode, used when the sensor is wired
                // FLS.
                if (_lastGa?.GetInteger("WM") is int wm)
                    return TwMode.FromWm(wm);
                if (AdvertisingValue("Mode") is { } mode
                    && byte.TryParse(mode, NumberStyles.Integer, CultureInfo.InvariantCulture, out byte modeByte)
                    && AdvertisingValue("Filtration/Therm") is { } therm
                    && byte.TryParse(therm, NumberStyles.Integer, CultureInfo.InvariantCulture, out byte thermByte))
                    return TwMode.FromAdvertisingBytes(modeByte, thermByte);
                return TwMode.Default;
            }
        }

        /// <summary>TW keeps its range in its own mode word.</summary>
        private int MaxLevel => IsWiredFls ? TwMode.MaxLevel : Mode.MaxLevel;

        /// <summary>
        /// Gauge scale labels. The middle mark uses integer division, so a maximum of 1001 gives
        /// 500.
        /// </summary>
        public string ScaleMaxText => MaxLevel.ToString(CultureInfo.CurrentCulture);
        public string ScaleMidText => (MaxLevel / 2).ToString(CultureInfo.CurrentCulture);

        /// <summary>
        /// Prefers the current level when its status allows drawing the gauge, and falls back to
        /// the tracker's last valid level for an error reading. With neither the result is 0. Any
        /// usable level is drawn at least at 0.015 so that a near-empty tank still shows a sliver.
        /// </summary>
        private double LevelFraction
        {
            get
            {
                int? level = ReadInt(Field("UL") ?? AdvertisingValue("Level"));
                int? usable = FuelLevelStatus.FromLevel(level, false).AllowsGauge ? level : _stabilityTracker.LastValidLevel;
                if (usable is not { } value)
                    return 0;
                return Math.Max(0.015, LevelStabilityTracker.FractionForLevel(usable, MaxLevel));
            }
        }

        /// <summary>
        /// Display status combines the current level with the stable verdict, so LevelText follows
        /// the same reading as the traffic light.
        /// </summary>
        private FuelLevelStatus LevelStatusForDisplay => FuelLevelStatus.FromLevel(
            ReadInt(Field("UL") ?? AdvertisingValue("Level")),
            IsStable);

        /// <summary>
        /// Recomputes health from the current level and the tracker's stability, and mirrors the
        /// status text into GaStatus. It is also called on a language change so that the text is
        /// retranslated.
        /// </summary>
        private void RefreshLiveHealthText()
        {
            int? level = ReadInt(Field("UL") ?? AdvertisingValue("Level"));
            _levelHealth = FuelLevelStatus.FromLevel(level, _stabilityTracker.IsStable);
            GaStatus = StabilityStatusText;
            OnPropertyChanged(nameof(CalibrationRangeHintText));
            OnPropertyChanged(nameof(HasCalibrationRangeHint));
        }

        /// <summary>
        /// Invariant culture and integer style only, so "12.5" or a localised digit group gives
        /// null rather than a wrong number.
        /// </summary>
        private static int? ReadInt(string? value)
            => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int result)
                ? result
                : null;

        private static uint? ReadUInt(string? value)
            => uint.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out uint result)
                ? result
                : null;

        /// <summary>
        /// Looks up an advertised field by label, ignoring case. The first match wins, and no
        /// device or no advertising gives null.
        /// </summary>
        private string? AdvertisingValue(string label)
            => _connectedDevice?.Advertising?.Fields
                .FirstOrDefault(f => string.Equals(f.Label, label, StringComparison.OrdinalIgnoreCase))?.Value;

        /// <summary>
        /// The advertised battery is divided by 10 and shown to one decimal, so 36 becomes "3.6".
        /// Unparsable values give null.
        /// </summary>
        private string? AdvertisingBattery()
            => AdvertisingValue("Battery") is { } battery && double.TryParse(
                battery,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out double value)
                ? (value / 10).ToString("0.0", CultureInfo.InvariantCulture)
                : null;

        /// <summary>
        /// Uses the text after the last underscore. For example, "TD_0042" gives "0042", while a
        /// name ending in an underscore or without one gives null.
        /// </summary>
        private string? SerialFromName()
        {
            string? name = _connectedDevice?.Name;
            int separator = name?.LastIndexOf('_') ?? -1;
            return separator >= 0 && separator + 1 < name!.Length
                ? name[(separator + 1)..]
                : null;
        }

        private static string ValueOrDash(string? value) => string.IsNullOrWhiteSpace(value) ? "—" : value;

        /// <summary>
        /// The raw value is divided by 10000 and shown with four decimals, so 12345 gives "1.2345".
        /// Values 65001 to 65003 are shown unchanged, and non-numbers pass through ValueOrDash.
        /// </summary>
        private static string FormatTdqCorrection(string? value)
        {
            if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int raw))
                return ValueOrDash(value);
            return raw >= 65001 && raw <= 65003
                ? raw.ToString(CultureInfo.InvariantCulture)
                : (raw / 10000d).ToString("0.0000", CultureInfo.InvariantCulture);
        }

        private string FormatTdqStatus(string? value) => value switch
        {
            "1" => T("BleTdqStatusOn"),
            "0" => T("BleTdqStatusOff"),
            _ => ValueOrDash(value)
        };

        private string FormatThActivity(string? value) => value switch
        {
            "1" => T("BleThActive"),
            "0" => T("BleThNotActive"),
            _ => ValueOrDash(value)
        };

        private string FormatThCircuit(string? value) => value switch
        {
            "0" => T("BleThCircuitOpen"),
            "1" => T("BleThCircuitClosed"),
            _ => ValueOrDash(value)
        };

        /// <summary>
        /// Appends " V" unless the text already contains a V, so "3.6" becomes "3.6 V" and "3.6V"
        /// is kept as it is.
        /// </summary>
        private static string FormatBattery(string? value)
            => string.IsNullOrWhiteSpace(value) ? "—" : value.Contains('V', StringComparison.OrdinalIgnoreCase) ? value : value + " V";

        /// <summary>
        /// Appends " °C" unless a degree sign is already present.
        /// </summary>
        private static string FormatTemperature(string? value)
            => string.IsNullOrWhiteSpace(value) ? "—" : value.Contains('°', StringComparison.OrdinalIgnoreCase) ? value : value + " °C";

        private static string WithUnit(string? value, string unit)
            => string.IsNullOrWhiteSpace(value) ? "—" : value.Contains(unit, StringComparison.OrdinalIgnoreCase) ? value : value + " " + unit;

        /// <summary>
        /// Numeric input is divided by 10 and shown with at most one decimal, so 455 gives "45.5 %"
        /// and 450 gives "45 %". Non-numeric text just gets the unit.
        /// </summary>
        private static string FormatTenths(string? value, string unit)
            => string.IsNullOrWhiteSpace(value)
                ? "—"
                : double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double number)
                    ? (number / 10).ToString("0.#", CultureInfo.InvariantCulture) + " " + unit
                    : WithUnit(value, unit);

        /// <summary>
        /// The first two digits are added to 2000 and the next two must be a month from 1 to 12.
        /// For example, "1507" gives month 7 of 2015, rendered as the culture's month name and
        /// year. Short or invalid input yields an empty string.
        /// </summary>
        private static string FormatManufactureDate(string? value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length < 4)
                return string.Empty;
            if (!int.TryParse(value[..2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int yearInEra) ||
                !int.TryParse(value.Substring(2, 2), NumberStyles.Integer, CultureInfo.InvariantCulture, out int month) ||
                month is < 1 or > 12)
                return string.Empty;
            int year = 2000 + yearInEra;
            string monthName = CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(month);
            return $"{monthName} {year}";
        }

        /// <summary>
        /// A value without a dot is rewritten as its digits joined by dots, so "123" and "v123"
        /// both give "1.2.3". Dotted values and single-digit values are kept as they are.
        /// </summary>
        private static string? FormatFirmware(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;
            string digits = new(value.Where(char.IsDigit).ToArray());
            return digits.Length > 1 && !value.Contains('.', StringComparison.Ordinal)
                ? string.Join(".", digits.ToCharArray())
                : value;
        }

        /// <summary>
        /// The row text is name, formatted id, RSSI and advertised type separated by wide gaps.
        /// Devices without advertising get the unavailable label.
        /// </summary>
        private static string FormatRow(BleDeviceInfo device)
        {
            string type = device.Advertising?.SensorTypeName ?? T("BleAdvertisingUnavailable");
            return $"{device.Name}   {BleDeviceFilter.FormatDeviceId(device.DeviceId)}   {BleDeviceFilter.FormatRssi(device.Rssi)}   {type}";
        }

        private static string TranslateStatus(string status) => BleDeviceFilter.TranslateStatus(status);

        /// <summary>
        /// Every translated string in this class comes from LanguageManager, so OnLanguageChanged
        /// only has to raise properties for new text to appear.
        /// </summary>
        private static string T(string key) => LanguageManager.GetString(key);
    }
}
