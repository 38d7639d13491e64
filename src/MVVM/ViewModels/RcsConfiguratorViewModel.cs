/*
 * Runs the RCS configurator screen: it opens a tracker session through COM, copies the global
 * session and tracker state into bindable properties, and steps the view through the Session,
 * PickBus and Configuring stages before handing over to a wired or BLE configurator page. AppBus
 * and COM events arrive off the UI thread and are posted to the dispatcher, where they re-sync
 * state and can push the view back to an earlier stage. Two separate panels sign in to Axenta and
 * Wialon, load their objects or units, and send each one the session's connect command. Sign-in
 * tokens and the recently used hosts are kept in GlobalData, so they persist between instances.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Threading;
using ValraDor.MVVM.Views;
using ValraDor.Modules;

namespace ValraDor.MVVM.ViewModels;

/// <summary>
/// The stage, current page and BLE flags are read and written from UI-posted callbacks and command
/// handlers. Dispose must run once the instance is no longer needed, because it detaches every
/// AppBus, COM, reader and transport handler that the instance attached.
/// </summary>
public class RcsConfiguratorViewModel : ViewModelBase
{
    private readonly RootViewModel _root;
    private ComConfiguratorViewModel? _com;
    private BleConfiguratorViewModel? _ble;
    private RcsBleTransport? _bleTransport;
    private RcsBluetoothConfigurationReader? _bluetoothConfigurationReader;
    /// <summary>
    /// Upper bound that CloseSessionAsync waits for the tracker to confirm the BLE sensor
    /// disconnect before it closes the port anyway.
    /// </summary>
    private static readonly TimeSpan SensorDisconnectTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Current screen stage. It feeds ShowSessionDialog, ShowClosedSessionPrompt, ShowBusPicker and
    /// ShowPage, so it is changed through the Stage setter so that those four are re-notified.
    /// </summary>
    private RcsStage _stage;
    private object? _currentPage;
    private bool _isActive;
    private bool _sessionOpen;
    /// <summary>
    /// Set by CloseSessionAsync and cleared only by ReopenSession. While it is set, OnActivated
    /// shows the closed prompt instead of reopening, and OnRcsStateChanged skips the
    /// tracker-disconnected dialog.
    /// </summary>
    private bool _userClosedSession;
    private bool _closingSession;
    private bool _trackerConnected;
    private bool _ready;
    private RcsTrackerInfo? _trackerInfo;
    /// <summary>
    /// Makes sure the outdated-firmware warning is raised at most once per tracker connection. It
    /// is reset when the connected flag flips and when the tracker info is cleared.
    /// </summary>
    private bool _trackerFirmwareWarningShownForConnection;

    private bool _showBleConnect;
    private bool _bleConnecting;
    /// <summary>
    /// Polled by the connection-attempt loop in ConnectBleAsync. CancelBleConnect only sets it, so
    /// an attempt already in progress finishes before the loop sees it.
    /// </summary>
    private bool _bleConnectCancellationRequested;

    private string _sessionId = string.Empty;
    private string _status = string.Empty;
    private string _trackerStatus = string.Empty;
    private string _bleMac = string.Empty;
    private string _bleConnectStatus = string.Empty;
    private string _bleConnectAttemptText = string.Empty;

    private AxentaClient? _axenta;
    private readonly List<AxentaObject> _axentaObjects = new();
    private string _axentaHost = GlobalData.AxentaHost;
    private string _axentaLoginName = GlobalData.AxentaLoginName;
    private string _axentaPassword = string.Empty;
    private string _axentaSearch = string.Empty;
    /// <summary>
    /// The filter holds localized display text, and RefreshAxentaFilter compares it to the current
    /// translations, so OnLanguageChanged resets it to the new Online string.
    /// </summary>
    private string _axentaStatusFilter = LanguageManager.GetString("AxentaStatusOnline");
    private string _axentaStatus = string.Empty;
    private bool _axentaBusy;
    private bool _axentaLoggedIn;
    /// <summary>
    /// Filtered snapshot shown in the view. _axentaObjects holds the full list from the last load,
    /// and this array is rebuilt from it on every filter change.
    /// </summary>
    public IReadOnlyList<AxentaObject> AxentaObjects { get; private set; } = Array.Empty<AxentaObject>();
    private bool _axentaCommandSent;
    private bool _isAxentaPanelOpen;

    private WialonClient? _wialon;
    private readonly List<WialonUnit> _wialonUnits = new();
    private string _wialonHost = GlobalData.WialonHost;
    private string _wialonLoginName = GlobalData.WialonLoginName;
    private string _wialonSearch = string.Empty;
    private string _wialonStatusFilter = LanguageManager.GetString("WialonStatusOnline");
    /// <summary>
    /// Default device-type filter. RefreshWialonFilter keeps only units whose DeviceType contains
    /// this text.
    /// </summary>
    private string _wialonDeviceTypeFilter = "Navtelecom";
    private string _wialonStatus = string.Empty;
    public IReadOnlyList<WialonUnit> WialonUnits { get; private set; } = Array.Empty<WialonUnit>();
    private bool _wialonBusy;
    private bool _wialonLoggedIn;
    private bool _wialonCommandSent;
    private bool _isWialonPanelOpen;

    public ICommand OpenWiredCommand { get; }
    public ICommand OpenBleCommand { get; }
    public ICommand ConnectBleCommand { get; }
    public ICommand CancelBleConnectCommand { get; }
    public ICommand RefreshConfiguredBleSensorsCommand { get; }
    public ICommand SelectConfiguredBleSensorCommand { get; }
    public ICommand ReopenSessionCommand { get; }
    public ICommand SignInAxentaCommand { get; }
    public ICommand ForgetSavedAxentaLoginCommand { get; }
    public ICommand DisconnectAxentaCommand { get; }
    public ICommand RefreshAxentaObjectsCommand { get; }
    public ICommand SendAxentaConnectCommand { get; }
    public ICommand ToggleAxentaPanelCommand { get; }
    public ICommand SignInWialonCommand { get; }
    public ICommand DisconnectWialonCommand { get; }
    public ICommand RefreshWialonUnitsCommand { get; }
    public ICommand SendWialonConnectCommand { get; }
    public ICommand ToggleWialonPanelCommand { get; }

    /// <summary>
    /// Starts from a one-time snapshot of the global RCS state so the view shows the current
    /// session before any event arrives. The static AppBus handlers attached at the end keep this
    /// instance alive until Dispose detaches them.
    /// </summary>
    public RcsConfiguratorViewModel(RootViewModel root)
    {
        _root = root;
        var state = RcsConnectionState.Capture();
        _sessionId = state.SessionId;
        _status = state.Status;
        _trackerStatus = state.TrackerStatus;
        _trackerConnected = state.TrackerConnected;
        _ready = state.Ready;

        OpenWiredCommand = new RelayCommand(OpenWired);
        OpenBleCommand = new RelayCommand(OpenBle);
        // Async commands are started and their tasks discarded. Each async method catches its own
        // service errors and reports them through a status property.
        ConnectBleCommand = new RelayCommand(() => _ = ConnectBleAsync());
        CancelBleConnectCommand = new RelayCommand(CancelBleConnect);
        RefreshConfiguredBleSensorsCommand = new RelayCommand(() => _ = RefreshConfiguredBleSensorsAsync());
        SelectConfiguredBleSensorCommand = new RelayCommand<RcsConfiguredBleSensor?>(SelectConfiguredBleSensor);
        ReopenSessionCommand = new RelayCommand(ReopenSession);
        // HasSavedAxentaLoginForSelectedHost is read at click time, so the same button signs in
        // with the stored token when one matches the chosen host and with the typed credentials
        // otherwise.
        SignInAxentaCommand = new RelayCommand(() =>
            _ = SignInAxentaAsync(HasSavedAxentaLoginForSelectedHost));
        ForgetSavedAxentaLoginCommand = new RelayCommand(ClearSavedAxentaLogin);
        DisconnectAxentaCommand = new RelayCommand(() => _ = DisconnectAxentaAsync());
        RefreshAxentaObjectsCommand = new RelayCommand(() => _ = RefreshAxentaObjectsAsync());
        SendAxentaConnectCommand = new RelayCommand<AxentaObject?>(item => _ = SendAxentaConnectAsync(item));
        ToggleAxentaPanelCommand = new RelayCommand(() => IsAxentaPanelOpen = !IsAxentaPanelOpen);
        SignInWialonCommand = new RelayCommand(() => _ = SignInWialonAsync());
        DisconnectWialonCommand = new RelayCommand(() => _ = DisconnectWialonAsync());
        RefreshWialonUnitsCommand = new RelayCommand(() => _ = RefreshWialonUnitsAsync());
        SendWialonConnectCommand = new RelayCommand<WialonUnit?>(unit => _ = SendWialonConnectAsync(unit));
        ToggleWialonPanelCommand = new RelayCommand(() => IsWialonPanelOpen = !IsWialonPanelOpen);

        AppBus.RcsStateChanged += OnRcsStateChanged;
        AppBus.PortOpened += OnPortOpened;
        AppBus.PortClosed += OnPortClosed;
        AppBus.LanguageChanged += OnLanguageChanged;
    }

    /// <summary>
    /// The connect command, HasSession and both CanSend flags all depend on the session id, so they
    /// are re-notified together when it changes.
    /// </summary>
    public string SessionId
    {
        get => _sessionId;
        private set
        {
            if (SetProperty(ref _sessionId, value))
            {
                OnPropertyChanged(nameof(HasSession));
                OnPropertyChanged(nameof(ConnectionCommand));
                OnPropertyChanged(nameof(CanSendWialonConnect));
                OnPropertyChanged(nameof(CanSendAxentaConnect));
            }
        }
    }

    public string Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    public string TrackerStatus
    {
        get => _trackerStatus;
        private set => SetProperty(ref _trackerStatus, value);
    }

    /// <summary>
    /// Only ShowSessionDialog is re-notified here. ShowSessionDialog itself is computed from the
    /// stage, IsSessionOpen and Ready.
    /// </summary>
    public bool TrackerConnected
    {
        get => _trackerConnected;
        private set
        {
            if (SetProperty(ref _trackerConnected, value))
                OnPropertyChanged(nameof(ShowSessionDialog));
        }
    }

    /// <summary>
    /// A whitespace-only id counts as no session. That blocks both CanSend flags, so no connect
    /// command is sent without a usable session.
    /// </summary>
    public bool HasSession => !string.IsNullOrWhiteSpace(SessionId);

    /// <summary>
    /// Built fresh from the global RCS host and port and the current session id. This is the text
    /// sent to Axenta objects and Wialon units.
    /// </summary>
    public string ConnectionCommand =>
        RcsProtocol.FormatConnectCommand(GlobalData.RcsHost, GlobalData.RcsPort, SessionId);

    public bool HasTrackerInfo => _trackerInfo.HasValue;

    /// <summary>
    /// Chooses the supported or unsupported message template from the model check and inserts the
    /// model name. It is empty when no tracker info is known.
    /// </summary>
    public string TrackerModelStatusText => _trackerInfo is { } info
        ? string.Format(
            T(RcsTrackerCompatibility.IsSupportedModel(info.Model)
                ? "RcsTrackerModelSupported"
                : "RcsTrackerModelUnsupported"),
            info.Model)
        : string.Empty;

    /// <summary>
    /// Fills the current or update template with the firmware version and date text. Both are
    /// formatted, but a template may use only some of them.
    /// </summary>
    public string TrackerFirmwareStatusText => _trackerInfo is { } info
        ? string.Format(
            T(info.IsFirmwareCurrent ? "RcsTrackerFirmwareCurrent" : "RcsTrackerFirmwareUpdate"),
            info.FirmwareVersion, info.FirmwareDateText)
        : string.Empty;

    /// <summary>
    /// Resource keys for the text colour: success or warning for the model, success or error for
    /// the firmware, and muted when no tracker info is known.
    /// </summary>
    public string TrackerModelStatusBrushKey => _trackerInfo is { } info
        ? (RcsTrackerCompatibility.IsSupportedModel(info.Model) ? "SuccessBrush" : "WarningBrush")
        : "MutedTextBrush";

    public string TrackerFirmwareStatusBrushKey => _trackerInfo is { } info
        ? (info.IsFirmwareCurrent ? "SuccessBrush" : "ErrorBrush")
        : "MutedTextBrush";

    /// <summary>
    /// Editing the host writes it straight to GlobalData and re-notifies the host list. The list is
    /// filtered by this text, and whether a saved login applies depends on the host.
    /// </summary>
    public string AxentaHost
    {
        get => _axentaHost;
        set
        {
            if (!SetProperty(ref _axentaHost, value))
                return;

            GlobalData.AxentaHost = value;
            OnPropertyChanged(nameof(AxentaHostOptions));
            OnPropertyChanged(nameof(CanEditAxentaCredentials));
            OnPropertyChanged(nameof(ShowForgetSavedAxentaLogin));
        }
    }

    /// <summary>
    /// Mirrored to GlobalData on every change so the login name persists. The password is kept only
    /// in memory.
    /// </summary>
    public string AxentaLoginName
    {
        get => _axentaLoginName;
        set
        {
            if (SetProperty(ref _axentaLoginName, value))
                GlobalData.AxentaLoginName = value;
        }
    }

    public string AxentaPassword
    {
        get => _axentaPassword;
        set => SetProperty(ref _axentaPassword, value);
    }

    public string AxentaSearch
    {
        get => _axentaSearch;
        set
        {
            if (SetProperty(ref _axentaSearch, value))
                RefreshAxentaFilter();
        }
    }

    public string AxentaStatusFilter
    {
        get => _axentaStatusFilter;
        set
        {
            if (SetProperty(ref _axentaStatusFilter, value))
                RefreshAxentaFilter();
        }
    }

    public IReadOnlyList<string> AxentaHostOptions => new[] { "https://axenta.cloud/" }
        .Concat(GlobalData.AxentaSuccessfulHosts
            .Select(NormalizeCustomAxentaHost)
            .Where(host => host is not null && !AxentaClient.IsDefaultHost(host))
            .Select(host => host!))
        .Where(MatchesAxentaHostSearch)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToArray();

    /// <summary>
    /// Rebuilt on each read so the labels follow the current language. RefreshAxentaFilter matches
    /// against these same strings.
    /// </summary>
    public string[] AxentaStatusFilters =>
        [T("AxentaStatusOnline"), T("AxentaStatusOffline"), T("AxentaStatusAll")];

    public bool HasAxentaObjects => AxentaObjects.Count > 0;

    public bool IsAxentaBusy
    {
        get => _axentaBusy;
        private set
        {
            if (SetProperty(ref _axentaBusy, value))
                OnPropertyChanged(nameof(CanSendAxentaConnect));
        }
    }

    public bool IsAxentaLoggedIn
    {
        get => _axentaLoggedIn;
        private set
        {
            if (SetProperty(ref _axentaLoggedIn, value))
            {
                OnPropertyChanged(nameof(CanSendAxentaConnect));
                OnPropertyChanged(nameof(ShowAxentaObjects));
                OnPropertyChanged(nameof(CanEditAxentaCredentials));
                OnPropertyChanged(nameof(ShowForgetSavedAxentaLogin));
            }
        }
    }

    public bool ShowAxentaObjects => IsAxentaLoggedIn;

    /// <summary>
    /// Sending needs a signed-in client, a non-blank session id and no other Axenta call in
    /// progress.
    /// </summary>
    public bool CanSendAxentaConnect => IsAxentaLoggedIn && HasSession && !IsAxentaBusy;

    public string AxentaStatus
    {
        get => _axentaStatus;
        private set
        {
            if (SetProperty(ref _axentaStatus, value))
                OnPropertyChanged(nameof(ShowAxentaStatus));
        }
    }

    public bool AxentaCommandSent
    {
        get => _axentaCommandSent;
        private set
        {
            if (SetProperty(ref _axentaCommandSent, value))
                OnPropertyChanged(nameof(ShowAxentaStatus));
        }
    }

    /// <summary>
    /// The status line hides once a command has been sent. A later action resets AxentaCommandSent
    /// to false, and the line shows again.
    /// </summary>
    public bool ShowAxentaStatus => !AxentaCommandSent && !string.IsNullOrEmpty(AxentaStatus);

    public bool IsAxentaPanelOpen
    {
        get => _isAxentaPanelOpen;
        set
        {
            if (SetProperty(ref _isAxentaPanelOpen, value))
                OnPropertyChanged(nameof(AxentaMenuArrowAngle));
        }
    }

    public double AxentaMenuArrowAngle => IsAxentaPanelOpen ? 180 : 0;
    /// <summary>
    /// The two flags are opposites while logged out. A stored token for the selected host locks the
    /// credential fields and shows the forget option instead.
    /// </summary>
    public bool CanEditAxentaCredentials => !IsAxentaLoggedIn && !HasSavedAxentaLoginForSelectedHost;
    public bool ShowForgetSavedAxentaLogin => !IsAxentaLoggedIn && HasSavedAxentaLoginForSelectedHost;

    /// <summary>
    /// A saved login applies only when the stored token decrypts and the typed host, normalized to
    /// its authority, equals the stored token host ignoring case. A token saved for one host is
    /// therefore never offered for another.
    /// </summary>
    private bool HasSavedAxentaLoginForSelectedHost =>
        AxentaTokenProtection.TryUnprotect(GlobalData.AxentaTokenProtected, out _)
        && TryGetNormalizedAxentaHost(AxentaHost, out var host)
        && string.Equals(host, GlobalData.AxentaTokenHost, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The busy flag stops a second sign-in from starting. A failure is shown in AxentaStatus
    /// instead of being thrown, so the discarded task from the command never faults.
    /// </summary>
    private async Task SignInAxentaAsync(bool useSavedLogin = false)
    {
        if (IsAxentaBusy)
            return;

        AxentaCommandSent = false;
        IsAxentaBusy = true;
        try
        {
            // Validation failures are thrown as InvalidOperationException so the general catch
            // below shows their localized message.
            if (string.IsNullOrWhiteSpace(AxentaHost))
                throw new InvalidOperationException(T("AxentaEnterUrl"));

            // Each sign-in replaces the client, so a host change always takes effect.
            _axenta?.Dispose();
            _axenta = new AxentaClient(AxentaHost);
            if (useSavedLogin)
            {
                // The saved-login check is repeated here because the host or stored token may have
                // changed since the button was pressed.
                if (!HasSavedAxentaLoginForSelectedHost || !AxentaTokenProtection.TryUnprotect(GlobalData.AxentaTokenProtected, out var savedToken))
                    throw new InvalidOperationException(T("AxentaSavedLoginUnavailable"));
                _axenta.UseToken(savedToken);
            }
            else
            {
                if (string.IsNullOrWhiteSpace(AxentaLoginName) || string.IsNullOrWhiteSpace(AxentaPassword))
                    throw new InvalidOperationException(T("AxentaEnterCredentials"));
                AxentaStatus = T("AxentaSigningIn");
                await _axenta.LoginAsync(AxentaLoginName, AxentaPassword);
                // After a password login, the access token is stored encrypted together with its
                // normalized host. That is what later lets HasSavedAxentaLoginForSelectedHost
                // return true for this host.
                GlobalData.AxentaTokenProtected = AxentaTokenProtection.Protect(_axenta.AccessToken!);
                GlobalData.AxentaTokenHost = AxentaClient.NormalizeSite(AxentaHost).GetLeftPart(UriPartial.Authority);
                OnPropertyChanged(nameof(CanEditAxentaCredentials));
                OnPropertyChanged(nameof(ShowForgetSavedAxentaLogin));
            }

            // The logged-in flag is set before the refresh because RefreshAxentaObjectsAsync
            // returns at once while it is false.
            IsAxentaLoggedIn = true;
            RememberSuccessfulAxentaHost();
            AxentaStatus = T("AxentaConnected");
            await RefreshAxentaObjectsAsync();
        }
        catch (AxentaApiException ex) when (ex.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            ClearSavedAxentaLogin();
            IsAxentaLoggedIn = false;
            AxentaStatus = T("AxentaCredentialsRejected");
        }
        catch (Exception ex)
        {
            IsAxentaLoggedIn = false;
            AxentaStatus = ex.Message;
        }
        finally
        {
            IsAxentaBusy = false;
        }
    }

    /// <summary>
    /// Can run by itself or inside a sign-in. Failures other than authorization keep the logged-in
    /// state and only show the message.
    /// </summary>
    private async Task RefreshAxentaObjectsAsync()
    {
        if (_axenta is null || !IsAxentaLoggedIn)
            return;

        AxentaCommandSent = false;
        // When called from SignInAxentaAsync the busy flag is already set. Remembering that here
        // stops this method from clearing a flag the caller still owns, and the caller's finally
        // clears it.
        var wasBusy = IsAxentaBusy;
        IsAxentaBusy = true;
        try
        {
            _axentaObjects.Clear();
            // The full list is cleared first, so a failed load leaves it empty. The shown snapshot
            // keeps its old items until the next filter refresh.
            _axentaObjects.AddRange(await _axenta.GetObjectsAsync());
            RefreshAxentaFilter();
            AxentaStatus = string.Format(T("AxentaObjectsLoaded"), _axentaObjects.Count);
        }
        catch (AxentaApiException ex) when (ex.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            ClearSavedAxentaLogin();
            IsAxentaLoggedIn = false;
            AxentaStatus = T("AxentaCredentialsRejected");
        }
        catch (Exception ex)
        {
            AxentaStatus = ex.Message;
        }
        finally
        {
            if (!wasBusy)
                IsAxentaBusy = false;
        }
    }

    /// <summary>
    /// The guard checks CanSendAxentaConnect and the object's own CanSendCommands. A null item or a
    /// missing client returns quietly.
    /// </summary>
    private async Task SendAxentaConnectAsync(AxentaObject? item)
    {
        if (item is null || _axenta is null || !CanSendAxentaConnect || !item.CanSendCommands)
            return;

        AxentaCommandSent = false;
        IsAxentaBusy = true;
        try
        {
            await _axenta.SendConnectCommandAsync(item, ConnectionCommand);
            AxentaStatus = string.Format(T("AxentaCommandSent"), item.Name);
            AxentaCommandSent = true;
        }
        catch (AxentaApiException ex) when (ex.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            ClearSavedAxentaLogin();
            IsAxentaLoggedIn = false;
            AxentaStatus = T("AxentaCredentialsRejected");
        }
        catch (Exception ex)
        {
            AxentaStatus = ex.Message;
        }
        finally
        {
            IsAxentaBusy = false;
        }
    }

    /// <summary>
    /// Local only: it disposes the client and empties both lists but keeps the saved token, so the
    /// saved-login path is still available afterwards. It returns a completed task so it fits the
    /// async command pattern.
    /// </summary>
    private Task DisconnectAxentaAsync()
    {
        _axenta?.Dispose();
        _axenta = null;
        IsAxentaLoggedIn = false;
        AxentaCommandSent = false;
        _axentaObjects.Clear();
        AxentaObjects = Array.Empty<AxentaObject>();
        OnPropertyChanged(nameof(AxentaObjects));
        OnPropertyChanged(nameof(HasAxentaObjects));
        AxentaStatus = T("AxentaDisconnected");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Normalizes the entered host to its authority and writes it back into AxentaHost. A
    /// non-default host is moved to the front of the saved list, so the dropdown shows the most
    /// recent host first.
    /// </summary>
    private void RememberSuccessfulAxentaHost()
    {
        var normalized = AxentaClient.NormalizeSite(AxentaHost);
        var host = normalized.GetLeftPart(UriPartial.Authority);
        // The default host is put back as the fixed default string and is never added to the saved
        // list, because AxentaHostOptions already lists it first.
        if (AxentaClient.IsDefaultHost(host))
        {
            AxentaHost = "https://axenta.cloud/";
            return;
        }

        AxentaHost = host;
        // Removing any case-insensitive match before inserting keeps a single copy of each host.
        GlobalData.AxentaSuccessfulHosts.RemoveAll(existing =>
            string.Equals(existing, host, StringComparison.OrdinalIgnoreCase));
        GlobalData.AxentaSuccessfulHosts.Insert(0, host);
        OnPropertyChanged(nameof(AxentaHostOptions));
    }

    /// <summary>
    /// Used when building the dropdown: a saved entry that NormalizeSite rejects with
    /// ArgumentException becomes null and is filtered out.
    /// </summary>
    private static string? NormalizeCustomAxentaHost(string host)
    {
        try
        {
            return AxentaClient.NormalizeSite(host).GetLeftPart(UriPartial.Authority);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Same normalization as above, in Try form for the saved-login check, which must answer false
    /// rather than throw for a half-typed host.
    /// </summary>
    private static bool TryGetNormalizedAxentaHost(string host, out string normalized)
    {
        try
        {
            normalized = AxentaClient.NormalizeSite(host).GetLeftPart(UriPartial.Authority);
            return true;
        }
        catch (ArgumentException)
        {
            normalized = string.Empty;
            return false;
        }
    }

    /// <summary>
    /// Clears the stored token and its host together, then re-notifies both derived flags so the
    /// credential fields unlock.
    /// </summary>
    private void ClearSavedAxentaLogin()
    {
        GlobalData.AxentaTokenProtected = string.Empty;
        GlobalData.AxentaTokenHost = string.Empty;
        OnPropertyChanged(nameof(CanEditAxentaCredentials));
        OnPropertyChanged(nameof(ShowForgetSavedAxentaLogin));
    }

    /// <summary>
    /// Matching works both ways: a host that contains the typed text matches, and so does a typed
    /// URL that contains the host. An empty search matches everything.
    /// </summary>
    private bool MatchesAxentaHostSearch(string host)
    {
        var search = AxentaHost.Trim();
        return search.Length == 0
            || host.Contains(search, StringComparison.OrdinalIgnoreCase)
            || search.Contains(host, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The status filter is applied first, then the name search. "All", or any text matching
    /// neither Online nor Offline, keeps every object. Both filters are checked against the current
    /// translations.
    /// </summary>
    private void RefreshAxentaFilter()
    {
        IEnumerable<AxentaObject> filtered = _axentaObjects;
        if (AxentaStatusFilter == T("AxentaStatusOnline"))
            filtered = filtered.Where(x => x.IsOnline);
        else if (AxentaStatusFilter == T("AxentaStatusOffline"))
            filtered = filtered.Where(x => !x.IsOnline);

        if (!string.IsNullOrWhiteSpace(AxentaSearch))
            filtered = filtered.Where(x => x.Name.Contains(AxentaSearch.Trim(), StringComparison.OrdinalIgnoreCase));

        AxentaObjects = filtered.ToArray();
        OnPropertyChanged(nameof(AxentaObjects));
        OnPropertyChanged(nameof(HasAxentaObjects));
    }

    /// <summary>
    /// Unlike AxentaHost, changing this host does not touch any saved token state. It only persists
    /// the host and refreshes the options.
    /// </summary>
    public string WialonHost
    {
        get => _wialonHost;
        set
        {
            if (!SetProperty(ref _wialonHost, value))
                return;

            GlobalData.WialonHost = value;
            OnPropertyChanged(nameof(WialonHostOptions));
        }
    }

    public string WialonLoginName
    {
        get => _wialonLoginName;
        set
        {
            if (SetProperty(ref _wialonLoginName, value))
                GlobalData.WialonLoginName = value;
        }
    }

    public string WialonSearch
    {
        get => _wialonSearch;
        set
        {
            if (SetProperty(ref _wialonSearch, value))
                RefreshWialonFilter();
        }
    }

    public string WialonStatusFilter
    {
        get => _wialonStatusFilter;
        set
        {
            if (SetProperty(ref _wialonStatusFilter, value))
                RefreshWialonFilter();
        }
    }

    public string WialonDeviceTypeFilter
    {
        get => _wialonDeviceTypeFilter;
        set
        {
            if (SetProperty(ref _wialonDeviceTypeFilter, value))
                RefreshWialonFilter();
        }
    }

    /// <summary>
    /// Same pattern as the Axenta list, except that every default hosting host from WialonClient is
    /// listed before the normalized saved hosts.
    /// </summary>
    public IReadOnlyList<string> WialonHostOptions => WialonClient.DefaultHostingHosts
        .Concat(GlobalData.WialonSuccessfulHosts
            .Select(NormalizeCustomWialonHost)
            .Where(host => host is not null && !WialonClient.IsDefaultHostingHost(host))
            .Select(host => host!))
        .Where(MatchesWialonHostSearch)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToArray();

    public string[] WialonStatusFilters =>
        [T("WialonStatusOnline"), T("WialonStatusOffline"), T("WialonStatusAll")];

    public bool HasWialonUnits => WialonUnits.Count > 0;

    public bool IsWialonBusy
    {
        get => _wialonBusy;
        private set
        {
            if (SetProperty(ref _wialonBusy, value))
                OnPropertyChanged(nameof(CanSendWialonConnect));
        }
    }

    public bool IsWialonLoggedIn
    {
        get => _wialonLoggedIn;
        private set
        {
            if (SetProperty(ref _wialonLoggedIn, value))
            {
                OnPropertyChanged(nameof(CanSendWialonConnect));
                OnPropertyChanged(nameof(ShowWialonUnits));
            }
        }
    }

    public bool ShowWialonUnits => IsWialonLoggedIn;

    /// <summary>
    /// Same rule as Axenta: a signed-in client, a non-blank session and no Wialon call in progress.
    /// </summary>
    public bool CanSendWialonConnect => IsWialonLoggedIn && HasSession && !IsWialonBusy;

    public string WialonStatus
    {
        get => _wialonStatus;
        private set
        {
            if (SetProperty(ref _wialonStatus, value))
                OnPropertyChanged(nameof(ShowWialonStatus));
        }
    }

    public bool WialonCommandSent
    {
        get => _wialonCommandSent;
        private set
        {
            if (SetProperty(ref _wialonCommandSent, value))
                OnPropertyChanged(nameof(ShowWialonStatus));
        }
    }

    public bool ShowWialonStatus => !WialonCommandSent && !string.IsNullOrEmpty(WialonStatus);

    public bool IsWialonPanelOpen
    {
        get => _isWialonPanelOpen;
        set
        {
            if (SetProperty(ref _isWialonPanelOpen, value))
            {
                OnPropertyChanged(nameof(WialonMenuTitle));
                OnPropertyChanged(nameof(WialonMenuArrowAngle));
            }
        }
    }

    /// <summary>
    /// Fixed English titles. This text is not localized, and OnLanguageChanged does not re-notify
    /// it.
    /// </summary>
    public string WialonMenuTitle => IsWialonPanelOpen
        ? "Wialon connection ▲"
        : "Wialon connection ▼";

    public double WialonMenuArrowAngle => IsWialonPanelOpen ? 180 : 0;

    /// <summary>
    /// Accepts either a bare token or a URL. A trimmed value of exactly 72 characters is stored as
    /// a token, marked with access type 9984, and nothing else happens. Any other value is parsed
    /// as a URL whose authority becomes the host.
    /// </summary>
    public void AcceptPastedWialonUrl(string value)
    {
        var text = value?.Trim() ?? string.Empty;
        if (text.Length == 72)
        {
            GlobalData.WialonTokenProtected = AxentaTokenProtection.Protect(text);
            GlobalData.WialonTokenAccessType = 9984;
            WialonStatus = T("WialonTokenPasted");
            return;
        }
        if (!text.Contains("://", StringComparison.Ordinal))
            text = "https://" + text;
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri))
        {
            WialonStatus = T("WialonInvalidUrl");
            return;
        }

        // Reads the first access_token query parameter, ignoring case and URL-unescaping it.
        // Parameters without an "=" are skipped.
        var pasted = uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(part => part.Split('=', 2))
            .Where(pair => pair.Length == 2 && string.Equals(pair[0], "access_token", StringComparison.OrdinalIgnoreCase))
            .Select(pair => Uri.UnescapeDataString(pair[1]))
            .FirstOrDefault();
        // A pasted token is kept only if it also has exactly 72 characters. A token of another
        // length is ignored without a message.
        if (!string.IsNullOrWhiteSpace(pasted) && pasted.Length == 72)
        {
            GlobalData.WialonTokenProtected = AxentaTokenProtection.Protect(pasted);
            GlobalData.WialonTokenAccessType = 9984;
            WialonStatus = T("WialonTokenPasted");
        }

        // The host is updated even when no token was found in the query.
        WialonHost = uri.GetLeftPart(UriPartial.Authority);
    }

    /// <summary>
    /// Uses the stored token when it carries the 9984 marker and decrypts. Otherwise it runs the
    /// browser sign-in. Any failure wipes the stored token and marker, so the next attempt starts a
    /// fresh browser sign-in.
    /// </summary>
    private async Task SignInWialonAsync()
    {
        if (IsWialonBusy)
            return;

        WialonCommandSent = false;
        IsWialonBusy = true;
        try
        {
            if (string.IsNullOrWhiteSpace(WialonHost))
                throw new InvalidOperationException(T("WialonEnterUrl"));

            _wialon?.Dispose();
            _wialon = new WialonClient(WialonHost);
            if (GlobalData.WialonTokenAccessType != 9984 ||
                !AxentaTokenProtection.TryUnprotect(GlobalData.WialonTokenProtected, out var token))
            {
                // The old token is cleared before the browser flow, so an abandoned or timed-out
                // flow leaves nothing stale behind.
                GlobalData.WialonTokenProtected = string.Empty;
                WialonStatus = T("WialonSigningIn");
                token = await AcquireWialonTokenAsync(_wialon);
                GlobalData.WialonTokenProtected = AxentaTokenProtection.Protect(token);
                GlobalData.WialonTokenAccessType = 9984;
            }

            // The logged-in flag is set before the refresh because RefreshWialonUnitsAsync returns
            // at once while it is false.
            var session = await _wialon.LoginAsync(token);
            IsWialonLoggedIn = true;
            RememberSuccessfulWialonHost();
            WialonStatus = string.IsNullOrEmpty(session.UserName)
                ? T("WialonConnected")
                : string.Format(T("WialonConnectedAs"), session.UserName);
            await RefreshWialonUnitsAsync();
        }
        catch (Exception ex)
        {
            GlobalData.WialonTokenProtected = string.Empty;
            GlobalData.WialonTokenAccessType = 0;
            IsWialonLoggedIn = false;
            WialonStatus = ex.Message;
        }
        finally
        {
            IsWialonBusy = false;
        }
    }

    /// <summary>
    /// Gets a token through a loopback redirect. It briefly binds port 0 to get a free local port
    /// number, listens on that port's callback path, opens the login page in the system browser and
    /// waits for the single redirect that carries the token.
    /// </summary>
    private static async Task<string> AcquireWialonTokenAsync(WialonClient client)
    {
        using var listener = new HttpListener();
        // Binding to port 0 makes the OS choose a free port. The probe is stopped at once so
        // HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        listener.Prefixes.Add($"http://127.0.0.1:{port}/wialon-callback/");
        listener.Start();
        // UseShellExecute lets the OS open the login URL in the user's default browser.
        Process.Start(new ProcessStartInfo(client.LoginUri(port,
            GlobalData.WialonLoginName).ToString())
        { UseShellExecute = true });

        // If no redirect arrives within three minutes, WaitAsync throws. SignInWialonAsync catches
        // the exception and shows its message.
        using var timeout = new System.Threading.CancellationTokenSource(TimeSpan.FromMinutes(3));
        var context = await listener.GetContextAsync().WaitAsync(timeout.Token);
        var token = context.Request.QueryString["access_token"];
        // The browser always gets the completion page, even when the token check below then fails.
        var response = System.Text.Encoding.UTF8.GetBytes(
            "<html><body>Wialon authorization completed. You may return to ValraDor.</body></html>");
        context.Response.ContentType = "text/html; charset=utf-8";
        context.Response.ContentLength64 = response.Length;
        await context.Response.OutputStream.WriteAsync(response);
        context.Response.Close();
        // A missing token, or one whose length is not 72, is treated as a failed sign-in.
        if (string.IsNullOrWhiteSpace(token) || token.Length != 72)
            throw new InvalidOperationException("Wialon sign-in did not return an access token.");
        return token;
    }

    /// <summary>
    /// Same busy ownership as RefreshAxentaObjectsAsync: only the call that set the busy flag
    /// clears it. All failures, including authorization errors, only update the status.
    /// </summary>
    private async Task RefreshWialonUnitsAsync()
    {
        if (_wialon is null || !IsWialonLoggedIn)
            return;

        WialonCommandSent = false;
        var wasBusy = IsWialonBusy;
        IsWialonBusy = true;
        try
        {
            _wialonUnits.Clear();
            _wialonUnits.AddRange(await _wialon.GetUnitsAsync());
            RefreshWialonFilter();
            WialonStatus = string.Format(T("WialonUnitsLoaded"), _wialonUnits.Count);
        }
        catch (Exception ex)
        {
            WialonStatus = ex.Message;
        }
        finally
        {
            if (!wasBusy)
                IsWialonBusy = false;
        }
    }

    /// <summary>
    /// On success the status shows the queued message, and WialonCommandSent then hides the status
    /// line.
    /// </summary>
    private async Task SendWialonConnectAsync(WialonUnit? unit)
    {
        if (unit is null || _wialon is null || !CanSendWialonConnect)
            return;

        WialonCommandSent = false;
        IsWialonBusy = true;
        try
        {
            await _wialon.ConfigureAndSendConnectCommandAsync(unit, ConnectionCommand);
            WialonStatus = string.Format(T("WialonCommandQueued"), unit.Name);
            WialonCommandSent = true;
        }
        catch (Exception ex)
        {
            WialonStatus = ex.Message;
        }
        finally
        {
            IsWialonBusy = false;
        }
    }

    /// <summary>
    /// Logs out on the server before disposing the client, then resets the logged-in flag, the
    /// command flag and both unit lists. The stored token is left in place.
    /// </summary>
    private async Task DisconnectWialonAsync()
    {
        if (_wialon is not null)
        {
            await _wialon.LogoutAsync();
            _wialon.Dispose();
            _wialon = null;
        }

        IsWialonLoggedIn = false;
        WialonCommandSent = false;
        _wialonUnits.Clear();
        WialonUnits = Array.Empty<WialonUnit>();
        OnPropertyChanged(nameof(WialonUnits));
        OnPropertyChanged(nameof(HasWialonUnits));
        WialonStatus = T("WialonDisconnected");
    }

    /// <summary>
    /// Default hosting hosts are neither rewritten nor saved, because WialonHostOptions already
    /// lists them. Other hosts are normalized, written back and moved to the front of the saved
    /// list.
    /// </summary>
    private void RememberSuccessfulWialonHost()
    {
        var normalized = WialonClient.NormalizeSite(WialonHost);
        var host = normalized.GetLeftPart(UriPartial.Authority);
        if (WialonClient.IsDefaultHostingHost(host))
            return;

        WialonHost = host;
        GlobalData.WialonSuccessfulHosts.RemoveAll(existing =>
            string.Equals(existing, host, StringComparison.OrdinalIgnoreCase));
        GlobalData.WialonSuccessfulHosts.Insert(0, host);
        OnPropertyChanged(nameof(WialonHostOptions));
    }

    /// <summary>
    /// Returns null for saved entries that NormalizeSite rejects with ArgumentException, and
    /// WialonHostOptions drops those entries.
    /// </summary>
    private static string? NormalizeCustomWialonHost(string host)
    {
        try
        {
            var normalized = WialonClient.NormalizeSite(host);
            return normalized.GetLeftPart(UriPartial.Authority);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Empty text matches every host. Otherwise either string may contain the other, ignoring case.
    /// </summary>
    private bool MatchesWialonHostSearch(string host)
    {
        var search = WialonHost.Trim();
        if (search.Length == 0)
            return true;

        return host.Contains(search, StringComparison.OrdinalIgnoreCase)
            || search.Contains(host, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Three filters in sequence: online status against the localized labels, then the device-type
    /// substring, then the name substring. For example, Online plus the default device-type text
    /// plus the search "12" keeps online units of that device type whose name contains "12".
    /// </summary>
    private void RefreshWialonFilter()
    {
        IEnumerable<WialonUnit> filtered = _wialonUnits;
        if (WialonStatusFilter == T("WialonStatusOnline"))
            filtered = filtered.Where(x => x.IsOnline);
        else if (WialonStatusFilter == T("WialonStatusOffline"))
            filtered = filtered.Where(x => !x.IsOnline);

        if (!string.IsNullOrWhiteSpace(WialonDeviceTypeFilter))
            filtered = filtered.Where(x => x.DeviceType.Contains(WialonDeviceTypeFilter.Trim(), StringComparison.OrdinalIgnoreCase));

        if (!string.IsNullOrWhiteSpace(WialonSearch))
            filtered = filtered.Where(x => x.Name.Contains(WialonSearch.Trim(), StringComparison.OrdinalIgnoreCase));

        WialonUnits = filtered.ToArray();
        OnPropertyChanged(nameof(WialonUnits));
        OnPropertyChanged(nameof(HasWialonUnits));
    }

    /// <summary>
    /// Open means a COM session on the RCS transport exists or is being opened. It controls the
    /// waiting dialog and the closed-session prompt.
    /// </summary>
    public bool IsSessionOpen
    {
        get => _sessionOpen;
        private set
        {
            if (SetProperty(ref _sessionOpen, value))
            {
                OnPropertyChanged(nameof(ShowSessionDialog));
                OnPropertyChanged(nameof(ShowClosedSessionPrompt));
            }
        }
    }

    public bool IsClosingSession
    {
        get => _closingSession;
        private set => SetProperty(ref _closingSession, value);
    }

    /// <summary>Tracker waiting screen. Becomes false once the tracker responds.</summary>
    public bool ShowSessionDialog => RcsSessionPresentation.ShowsTrackerWaiting(_stage, IsSessionOpen, Ready);

    /// <summary>Closed-session view with its reopen button (or server error).</summary>
    public bool ShowClosedSessionPrompt => RcsSessionPresentation.ShowsOpenPrompt(_stage, IsSessionOpen);

    /// <summary>
    /// All stage-driven visibility flags are re-notified here, so the stage must be changed through
    /// this setter and not through _stage.
    /// </summary>
    public RcsStage Stage
    {
        get => _stage;
        private set
        {
            if (SetProperty(ref _stage, value))
            {
                OnPropertyChanged(nameof(ShowSessionDialog));
                OnPropertyChanged(nameof(ShowClosedSessionPrompt));
                OnPropertyChanged(nameof(ShowBusPicker));
                OnPropertyChanged(nameof(ShowPage));
            }
        }
    }

    /// <summary>
    /// The bus picker appears only in PickBus, and a configurator page only in Configuring.
    /// </summary>
    public bool ShowBusPicker => _stage == RcsStage.PickBus;

    public bool ShowPage => _stage == RcsStage.Configuring;

    /// <summary>
    /// Holds either the wired or the BLE view model, or null. TryGoBack and the event handlers
    /// compare it by reference with _com and _ble.
    /// </summary>
    public object? CurrentPage
    {
        get => _currentPage;
        private set => SetProperty(ref _currentPage, value);
    }

    /// <summary>
    /// Source of the host and port fields that OpenSession reads at click time.
    /// </summary>
    public ShellViewModel Shell => _root.Technician;

    // ------------------------------------------------------------------
    // Lifecycle

    public void OnActivated()
    {
        // Each activation first shows the Session stage and creates the Bluetooth reader if
        // needed, then opens or reuses a session.
        _isActive = true;
        EnsureBluetoothConfigurationReader();
        Stage = RcsStage.Session;
        // After an explicit close, activation does not reconnect. ReopenSession clears the flag.
        if (_userClosedSession)
        {
            // User pressed "End Connection" — respect that, show the prompt
            IsSessionOpen = false;
            return;
        }
        // With force false, an already open RCS port is reused and only synced. Any other case
        // opens a new connection.
        OpenSession(force: false);
        // Ready is true only when the sync above found the tracker ready, so the bus picker
        // appears at once and the configured sensors are loaded.
        if (Ready)
        {
            Stage = RcsStage.PickBus;
            _ = RefreshConfiguredBleSensorsAsync();
        }
    }

    /// <summary>
    /// Only pauses the child pages. Unlike StopActivity, it keeps the BLE link and the current
    /// page.
    /// </summary>
    public void OnDeactivated()
    {
        _isActive = false;
        _com?.OnDeactivated();
        // BLE stays connected while the user is anywhere in the RCS flow.
        _ble?.OnDeactivated();
    }

    /// <summary>Stop anything that should not keep running when leaving RCS.</summary>
    public void StopActivity()
    {
        _isActive = false;
        _com?.StopActivity();
        _ble?.StopAndDisconnect();
        CurrentPage = null;
        ShowBleConnect = false;
        Stage = RcsStage.Session;
    }

    /// <summary>
    /// The early exit stops both a second close during a close and a close with nothing open.
    /// COM.IsOpen is also checked because the port can be open while IsSessionOpen is false.
    /// </summary>
    public async Task CloseSessionAsync()
    {
        if (IsClosingSession || (!IsSessionOpen && !COM.IsOpen))
            return;

        IsClosingSession = true;
        // Set before anything else so the events fired while closing see a user-initiated close
        // and raise no disconnect dialog.
        _userClosedSession = true;
        try
        {
            _com?.StopActivity();
            _ble?.OnDeactivated();
            // When the transport needs it, the BLE view model is told to expect the drop and the
            // tracker gets up to SensorDisconnectTimeout to confirm. A timeout is only recorded,
            // and the close continues.
            if (_bleTransport is { RequiresDisconnect: true })
            {
                _ble?.ExpectDisconnect();
                if (!await _bleTransport.DisconnectAndWaitAsync(SensorDisconnectTimeout))
                    ApplicationDiagnostics.Record("RCS", "Tracker did not confirm BLE sensor disconnect before session close.");
            }
            CurrentPage = null;
            ShowBleConnect = false;
            BleConnectStatus = string.Empty;
            Stage = RcsStage.Session;
            _bluetoothConfigurationReader?.Clear();
            // The port is closed only after the view is reset and the sensor list cleared, so
            // OnPortClosed finds the state already reset.
            COM.Instance?.ClosePort();
            _ble?.StopAndDisconnect();
            IsSessionOpen = false;

            // Pulls the post-close global state into the bound properties right away instead of
            // waiting for a state event.
            SyncFromGlobal();
        }
        finally
        {
            IsClosingSession = false;
        }
    }

    /// <summary>
    /// Stops BLE first, then detaches every handler this instance attached to AppBus, COM and its
    /// own objects, then disposes the clients. The static COM event is detached only if the reader
    /// exists, because it was attached with the reader.
    /// </summary>
    public void Dispose()
    {
        _ble?.StopAndDisconnect();
        _bleTransport?.Disconnect();
        AppBus.RcsStateChanged -= OnRcsStateChanged;
        AppBus.PortOpened -= OnPortOpened;
        AppBus.PortClosed -= OnPortClosed;
        AppBus.LanguageChanged -= OnLanguageChanged;
        _axenta?.Dispose();
        _axenta = null;
        _wialon?.Dispose();
        _wialon = null;
        if (_ble is not null)
            _ble.UnsupportedRcsSensorDetected -= OnUnsupportedRcsBleSensorDetected;
        if (_bluetoothConfigurationReader is not null)
        {
            _bluetoothConfigurationReader.Changed -= OnBluetoothConfigurationChanged;
            COM.RcsTrackerAuthenticated -= OnTrackerAuthenticated;
            _bluetoothConfigurationReader.Dispose();
            _bluetoothConfigurationReader = null;
        }
        if (_bleTransport is not null)
        {
            _bleTransport.StatusChanged -= OnBleStatusChanged;
            _bleTransport.Dispose();
            _bleTransport = null;
        }
    }

    // ------------------------------------------------------------------
    // Busmaster picker → configurator pages

    /// <summary>Back inside the RCS flow: busmaster closes first, then the page closes.</summary>
    public bool TryGoBack()
    {
        // A pane open in the wired page is closed first, so Back peels off one layer at a time.
        if (CurrentPage == _com && _com?.HasOpenPane == true)
        {
            _com.ClosePane();
            return true;
        }

        if (_showBleConnect)
        {
            // During a BLE connect attempt, Back is consumed without doing anything, so the dialog
            // stays until the attempt ends or is cancelled.
            if (BleConnecting)
                return true;
            ShowBleConnect = false;
            return true;
        }

        // The BLE page gets a chance to handle Back itself before this view leaves it.
        if (CurrentPage == _ble && _ble?.TryGoBack() == true)
            return true;

        // Leaving a configurator page stops that page's transport activity and returns to the bus
        // picker. Back from the picker or session stages returns false so the caller can handle
        // it.
        if (_stage == RcsStage.Configuring)
        {
            if (CurrentPage == _com)
                _com?.StopActivity();
            else if (CurrentPage == _ble)
                _ble?.StopAndDisconnect();
            CurrentPage = null;
            Stage = RcsStage.PickBus;
            return true;
        }

        return false;
    }

    // ------------------------------------------------------------------
    // Session start

    public void ReopenSession()
    {
        // Clears the user-closed flag and forces a fresh connection, even if a port is already
        // open.
        _userClosedSession = false;
        OpenSession(force: true);
    }

    private void OpenSession(bool force)
    {
        // An RCS port that is already open is reused without reconnecting, so returning to the
        // screen does not break a live session.
        if (!force && COM.IsOpen && GlobalData.Transport == TransportKind.Rcs)
        {
            IsSessionOpen = true;
            SyncFromGlobal();
            return;
        }

        // Debug mode edits these directly; read them at click time.
        var host = Shell.RcsHost.Trim();
        // Rejects an empty host, or a port that is not an integer from 1 to 65535. For example,
        // "0" or "70000" both show the invalid-input error and leave the session closed.
        if (string.IsNullOrWhiteSpace(host)
            || !int.TryParse(Shell.RcsPort, out var port) || port is < 1 or > 65535)
        {
            SetError.Error(LanguageManager.GetString("Invalid input"));
            return;
        }

        // The validated values go to GlobalData before opening, and ConnectionCommand reads them
        // from there.
        GlobalData.RcsHost = host;
        GlobalData.RcsPort = port;
        IsSessionOpen = true;
        // The open runs in the background. Its result comes back through PortOpened and
        // RcsStateChanged.
        _ = COM.Instance?.OpenRcsAsync(host, port);
    }

    // ------------------------------------------------------------------
    // Entry points

    private void OpenWired()
    {
        // The wired view model is created once and then reused, so its state survives between
        // visits.
        _com ??= new ComConfiguratorViewModel(TransportKind.Rcs);
        CurrentPage = _com;
        Stage = RcsStage.Configuring;
        _com.OnActivated();
    }

    private void OpenBle()
    {
        // Only opens the MAC entry dialog and reloads the configured sensor list. The connect
        // itself waits for ConnectBleCommand.
        ShowBleConnect = true;
        BleConnectStatus = string.Empty;
        _ = RefreshConfiguredBleSensorsAsync();
    }

    /// <summary>
    /// Empty until the reader exists. All five sensor-list properties are re-notified together by
    /// OnBluetoothConfigurationChanged.
    /// </summary>
    public IReadOnlyList<RcsConfiguredBleSensor> ConfiguredBleSensors => _bluetoothConfigurationReader?.Sensors ?? Array.Empty<RcsConfiguredBleSensor>();
    public bool ConfiguredBleSensorsLoading => _bluetoothConfigurationReader?.IsLoading == true;
    public bool HasConfiguredBleSensors => ConfiguredBleSensors.Count > 0;
    /// <summary>
    /// The "none configured" message shows only after a finished load that returned no sensors and
    /// no error, so it does not flash while loading or after a failure.
    /// </summary>
    public bool HasNoConfiguredBleSensors => _bluetoothConfigurationReader?.HasLoaded == true && !ConfiguredBleSensorsLoading && !HasConfiguredBleSensors && string.IsNullOrEmpty(_bluetoothConfigurationReader.ErrorKey);
    public string ConfiguredBleSensorsError => !string.IsNullOrEmpty(_bluetoothConfigurationReader?.ErrorKey) ? T(_bluetoothConfigurationReader.ErrorKey) : string.Empty;

    public bool ShowBleConnect
    {
        get => _showBleConnect;
        private set => SetProperty(ref _showBleConnect, value);
    }

    public string BleMac
    {
        get => _bleMac;
        // Input is passed through MacFormat.Normalize before it is stored, so the stored value and
        // CanConnectBle always see the normalized form.
        set { if (SetProperty(ref _bleMac, MacFormat.Normalize(value))) OnPropertyChanged(nameof(CanConnectBle)); }
    }

    public string BleConnectStatus
    {
        get => _bleConnectStatus;
        private set => SetProperty(ref _bleConnectStatus, value);
    }

    public string BleConnectAttemptText
    {
        get => _bleConnectAttemptText;
        private set => SetProperty(ref _bleConnectAttemptText, value);
    }

    public bool BleConnecting
    {
        get => _bleConnecting;
        private set { if (SetProperty(ref _bleConnecting, value)) { OnPropertyChanged(nameof(CanConnectBle)); OnPropertyChanged(nameof(CanCancelBleConnect)); } }
    }

    /// <summary>
    /// The session is closed before Dispose because closing still needs the BLE transport and the
    /// COM handlers that Dispose removes.
    /// </summary>
    public async Task ShutdownAsync()
    {
        await CloseSessionAsync();
        Dispose();
    }

    /// <summary>
    /// A connect can start only when none is running and MacFormat reports a complete address.
    /// </summary>
    public bool CanConnectBle => !_bleConnecting && MacFormat.IsComplete(_bleMac);
    public bool CanCancelBleConnect => BleConnecting && !_bleConnectCancellationRequested;

    /// <summary>
    /// Creates the reader once per instance, and the static COM authentication handler is attached
    /// at the same time. Dispose detaches both under the same reader check.
    /// </summary>
    private void EnsureBluetoothConfigurationReader()
    {
        if (_bluetoothConfigurationReader is not null)
            return;

        _bluetoothConfigurationReader = new RcsBluetoothConfigurationReader();
        _bluetoothConfigurationReader.Changed += OnBluetoothConfigurationChanged;
        // Each new tracker authentication reloads the configured sensor list.
        COM.RcsTrackerAuthenticated += OnTrackerAuthenticated;
    }

    private void OnTrackerAuthenticated()
    {
        _ = RefreshConfiguredBleSensorsAsync();
    }

    /// <summary>
    /// Creates the reader if needed, so the method can be called before OnActivated.
    /// </summary>
    private async Task RefreshConfiguredBleSensorsAsync()
    {
        EnsureBluetoothConfigurationReader();
        await _bluetoothConfigurationReader!.RefreshAsync();
    }

    private void SelectConfiguredBleSensor(RcsConfiguredBleSensor? sensor)
    {
        // Picking a configured sensor only fills the MAC field. The user still starts the connect.
        if (sensor is not null)
            BleMac = sensor.Mac;
    }

    /// <summary>
    /// True when the tracker is ready for configuration. OnRcsStateChanged uses it to leave or
    /// enter the bus picker.
    /// </summary>
    public bool Ready
    {
        get => _ready;
        private set { if (SetProperty(ref _ready, value)) OnPropertyChanged(nameof(ShowSessionDialog)); }
    }

    /// <summary>
    /// The reader can raise Changed from a background thread, so the notifications are posted to
    /// the UI thread.
    /// </summary>
    private void OnBluetoothConfigurationChanged()
    {
        Dispatcher.UIThread.Post(() =>
        {
            OnPropertyChanged(nameof(ConfiguredBleSensors));
            OnPropertyChanged(nameof(ConfiguredBleSensorsLoading));
            OnPropertyChanged(nameof(HasConfiguredBleSensors));
            OnPropertyChanged(nameof(HasNoConfiguredBleSensors));
            OnPropertyChanged(nameof(ConfiguredBleSensorsError));
        });
    }

    /// <summary>
    /// The guard refuses while a close is running, with no open session, or when CanConnectBle
    /// fails. The transport and the BLE view model are created on first use and reused for later
    /// connects.
    /// </summary>
    private async Task ConnectBleAsync()
    {
        if (IsClosingSession || !IsSessionOpen || !CanConnectBle)
            return;

        if (_bleTransport is null)
        {
            _bleTransport = new RcsBleTransport();
            _bleTransport.StatusChanged += OnBleStatusChanged;
        }

        if (_ble is null)
        {
            _ble = new BleConfiguratorViewModel(
                _bleTransport, BleConfiguratorViewModel.RcsGaInterval, BleCommandChannel.RcsTimeout);
            // When the BLE page needs to reconnect, it comes back through this view so the connect
            // dialog and attempt counter are shown again.
            _ble.ReconnectHandler = ReconnectBleAsync;
            _ble.UnsupportedRcsSensorDetected += OnUnsupportedRcsBleSensorDetected;
        }

        // The cancel flag is reset for this run, and CanCancelBleConnect is re-notified because
        // the flag is a plain field with no setter.
        _bleConnectCancellationRequested = false;
        OnPropertyChanged(nameof(CanCancelBleConnect));

        BleConnecting = true;
        try
        {
            // The transport is pointed at the typed MAC before each run, and the BLE page selects
            // the matching device id.
            _bleTransport.SetTargetMac(_bleMac);
            _ble.SelectDeviceById(_bleTransport.TargetDeviceId);
            // Each attempt updates the status and an "n/10" counter. For example, the third
            // attempt shows "3/10". The cancel callback lets the loop stop between attempts.
            var attempt = await RcsBleConnectionAttempts.RunAsync(
                async number =>
                {
                    BleConnectStatus = T("RcsBleConnecting");
                    BleConnectAttemptText = $"{number}/{10}";
                    return await _ble.ConnectAsync(false);
                },
                () => _bleConnectCancellationRequested);
            if (!attempt.Connected)
            {
                // The failure message prefers cancellation, then the transport's last failure key,
                // then a generic failure.
                BleConnectStatus = attempt.Cancelled ? T("RcsBleConnectCancelled")
                    : string.IsNullOrEmpty(_bleTransport.LastFailureKey) ? T("RcsBleConnectFailed") : T(_bleTransport.LastFailureKey);
                return;
            }

            // On success the dialog closes and the BLE page opens in the Configuring stage.
            ShowBleConnect = false;
            CurrentPage = _ble;
            Stage = RcsStage.Configuring;
        }
        finally
        {
            // The flags are reset in finally so the UI unlocks even if an attempt throws.
            BleConnecting = false;
            BleConnectAttemptText = string.Empty;
        }
    }

    private void CancelBleConnect()
    {
        // Ignored when nothing is connecting or a cancel was already requested, so the status and
        // flags change only once.
        if (!BleConnecting || _bleConnectCancellationRequested)
            return;

        _bleConnectCancellationRequested = true;
        OnPropertyChanged(nameof(CanCancelBleConnect));
        BleConnectStatus = T("RcsBleConnectCancelling");
    }

    /// <summary>
    /// Shows the dialog first so the retry status is visible, then runs the normal connect path.
    /// </summary>
    private Task ReconnectBleAsync()
    {
        ShowBleConnect = true;
        return ConnectBleAsync();
    }

    private void OnBleStatusChanged(string status)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // While a connect attempt is managing the transport, let it report.
            if (_closingSession || _bleTransport is null || _bleConnecting)
                return;

            // A link that comes back while the dialog is open with a valid MAC connects again
            // automatically.
            if (_bleTransport.IsConnected)
            {
                if (ShowBleConnect && CanConnectBle)
                    _ = ConnectBleAsync();
                return;
            }

            // A drop during BLE configuration opens the dialog with a disconnected status but
            // keeps the page, so a reconnect can return to it.
            if (_stage == RcsStage.Configuring && CurrentPage == _ble)
            {
                ShowBleConnect = true;
                BleConnectStatus = T("RcsBleDisconnected");
            }
        });
    }

    /// <summary>
    /// Reacts only while the BLE page is shown: it leaves the page, returns to the bus picker and
    /// shows the unsupported-sensor message in the connect dialog.
    /// </summary>
    private void OnUnsupportedRcsBleSensorDetected()
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (CurrentPage != _ble)
                return;

            CurrentPage = null;
            Stage = RcsStage.PickBus;
            ShowBleConnect = true;
            BleConnectStatus = T("RcsBleUnsupportedSensor");
        });
    }

    // ------------------------------------------------------------------
    // Global state mirrors

    private void OnRcsStateChanged()
    {
        Dispatcher.UIThread.Post(() =>
        {
            // The connected flag is read before the sync so a change can be detected. A change in
            // either direction resets the once-per-connection firmware warning.
            var wasConnected = TrackerConnected;
            if (wasConnected != GlobalData.RcsTrackerConnected)
                _trackerFirmwareWarningShownForConnection = false;
            SyncFromGlobal();
            // Session openness is re-derived from the port and the transport, not kept from
            // earlier events.
            IsSessionOpen = COM.IsOpen && GlobalData.Transport == TransportKind.Rcs;

            // The disconnect dialog appears only on a connected-to-disconnected change while this
            // screen is active and the user did not close the session.
            if (_isActive && !_closingSession && !_userClosedSession && wasConnected && !TrackerConnected)
                _ = AppBus.RequestErrorDialogAsync(
                    "RcsTrackerDisconnectedDialogTitle", "RcsTrackerDisconnectedDialogMessage");

            if (GlobalData.RcsTrackerStatusKey == "RcsTrackerDisconnected")
                ClearTrackerInfo();

            // Tracker lost while we were configuring → back to the wait screen.
            if (!Ready && _stage != RcsStage.Session && _isActive)
            {
                _com?.OnDeactivated();
                _ble?.ExpectDisconnect();
                _ble?.StopAndDisconnect();
                CurrentPage = null;
                Stage = RcsStage.Session;
            }

            // Without a ready tracker the sensor list is cleared. Once readiness returns, the
            // stage moves from Session to PickBus.
            if (!Ready)
                _bluetoothConfigurationReader?.Clear();
            if (Ready && _stage == RcsStage.Session)
                Stage = RcsStage.PickBus;
        });
    }

    /// <summary>
    /// Re-reads a fresh global snapshot into every mirrored property, then updates the tracker
    /// info, which may raise the firmware warning. ConnectionCommand is re-notified because the
    /// host or port may have changed even when the session id did not.
    /// </summary>
    private void SyncFromGlobal()
    {
        var state = RcsConnectionState.Capture();
        SessionId = state.SessionId;
        Status = state.Status;
        TrackerStatus = state.TrackerStatus;
        TrackerConnected = state.TrackerConnected;
        Ready = state.Ready;
        SetTrackerInfo(GlobalData.RcsTrackerIdentity);
        OnPropertyChanged(nameof(ConnectionCommand));
    }

    /// <summary>
    /// Port events from other transports are ignored.
    /// </summary>
    private void OnPortOpened()
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (GlobalData.Transport == TransportKind.Rcs)
                IsSessionOpen = true;
        });
    }

    /// <summary>
    /// Returns early only when the transport is not RCS, the user did not close the session and no
    /// session is open. Otherwise it resets the tracker info, the page, the dialog and the stage.
    /// </summary>
    private void OnPortClosed()
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (GlobalData.Transport != TransportKind.Rcs && !_userClosedSession && !IsSessionOpen)
                return;

            ClearTrackerInfo();
            IsSessionOpen = false;
            CurrentPage = null;
            ShowBleConnect = false;
            BleConnectStatus = string.Empty;
            Stage = RcsStage.Session;
        });
    }

    /// <summary>
    /// Re-formats the status texts and re-notifies the localized properties. Both status filters
    /// are reset to the translated Online label because the old label would no longer match in the
    /// filter methods.
    /// </summary>
    private void OnLanguageChanged()
    {
        Dispatcher.UIThread.Post(() =>
        {
            Status = GlobalData.FormatRcsStatus();
            TrackerStatus = GlobalData.FormatRcsTrackerStatus();
            OnPropertyChanged(nameof(TrackerModelStatusText));
            OnPropertyChanged(nameof(TrackerFirmwareStatusText));
            OnPropertyChanged(nameof(ConfiguredBleSensors));
            OnPropertyChanged(nameof(WialonStatusFilters));
            WialonStatusFilter = T("WialonStatusOnline");
            OnPropertyChanged(nameof(AxentaStatusFilters));
            AxentaStatusFilter = T("AxentaStatusOnline");
            OnPropertyChanged(nameof(AxentaObjects));
        });
    }

    /// <summary>
    /// Also re-arms the firmware warning, so the next tracker that connects with outdated firmware
    /// warns again.
    /// </summary>
    private void ClearTrackerInfo()
    {
        _trackerFirmwareWarningShownForConnection = false;
        SetTrackerInfo(null);
    }

    /// <summary>
    /// Returns early when the info has not changed. Otherwise the five tracker display properties
    /// are re-notified, and outdated firmware requests one warning per connection, with the
    /// request's task discarded.
    /// </summary>
    private void SetTrackerInfo(RcsTrackerInfo? info)
    {
        if (_trackerInfo == info)
            return;

        _trackerInfo = info;
        OnPropertyChanged(nameof(HasTrackerInfo));
        OnPropertyChanged(nameof(TrackerModelStatusText));
        OnPropertyChanged(nameof(TrackerFirmwareStatusText));
        OnPropertyChanged(nameof(TrackerModelStatusBrushKey));
        OnPropertyChanged(nameof(TrackerFirmwareStatusBrushKey));
        if (info is { IsFirmwareCurrent: false } && !_trackerFirmwareWarningShownForConnection)
        {
            _trackerFirmwareWarningShownForConnection = true;
            AppBus.RequestRcsTrackerFirmwareWarningAsync();
        }
    }

    /// <summary>
    /// Shorthand for looking up a localized string by its resource key.
    /// </summary>
    private static string T(string key) => LanguageManager.GetString(key);
}
