/*
 * Manages navigation for the configurator. CurrentPage holds the page view model on screen, and
 * every Show*, Can* and IsHome flag is worked out by comparing it by reference with the known
 * pages. Home, Rcs and Log exist from construction, while the COM, BLE and telemetry pages are
 * built on first access. AppBus events for port open/close and language change are posted to the
 * UI thread, where they update _isPortOpen and the connect button text. Back navigation first lets
 * the current page step back inside itself, and only then returns Home, possibly closing the port.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using ValraDor.Modules;
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ValraDor.MVVM.ViewModels;

public class ConfiguratorShellViewModel : ViewModelBase
{
    /// <summary>
    /// Starts as Home and changes only through the CurrentPage setter, so the dependent flags are
    /// always raised together.
    /// </summary>
    private object _currentPage;
    private string _connectButtonText;
    /// <summary>
    /// Mirrors the port state reported by AppBus events and is written only on the UI thread. Other
    /// members query COM.IsOpen directly instead.
    /// </summary>
    private bool _isPortOpen;
    /// <summary>
    /// These lazy pages stay null until their property is first read. The flag getters compare
    /// against the fields so that evaluating a flag does not create a page.
    /// </summary>
    private ComConfiguratorViewModel? _com;
    private BleConfiguratorViewModel? _ble;
    private BleTelemetryViewModel? _bleTelemetry;

    public RootViewModel Root { get; }
    public ConfiguratorHomeViewModel Home { get; }
    public RcsConfiguratorViewModel Rcs { get; }
    public ConfiguratorLogViewModel Log { get; } = new();

    public ComConfiguratorViewModel Com
    {
        get
        {
            if (_com is null)
            {
                _com = new ComConfiguratorViewModel(TransportKind.Com);
                // Subscribed once, when the page is created, so ShowConnectButton is re-evaluated
                // whenever the COM port selection appears or disappears.
                _com.PropertyChanged += (_, args) =>
                {
                    if (args.PropertyName == nameof(ComConfiguratorViewModel.HasSelection))
                        OnPropertyChanged(nameof(ShowConnectButton));
                };
            }
            return _com;
        }
    }

    public BleConfiguratorViewModel Ble
    {
        get
        {
            if (_ble is null)
            {
                _ble = new BleConfiguratorViewModel();
                // A firmware update in progress both disables Back and locks navigation, so both
                // bindings are refreshed when it starts or ends.
                _ble.PropertyChanged += (_, args) =>
                {
                    if (args.PropertyName == nameof(BleConfiguratorViewModel.IsFirmwareUpdateInProgress))
                    {
                        OnPropertyChanged(nameof(CanNavigateBack));
                        OnPropertyChanged(nameof(IsNavigationLocked));
                    }
                };
            }
            return _ble;
        }
    }

    /// <summary>
    /// The telemetry page receives ReturnFromTelemetry as its way back to the BLE page.
    /// </summary>
    public BleTelemetryViewModel BleTelemetry => _bleTelemetry ??= new BleTelemetryViewModel(ReturnFromTelemetry);

    public ICommand BackCommand { get; }
    public ICommand ToggleConnectionCommand { get; }
    public ICommand ShowLogCommand { get; }
    public ICommand ShowTelemetryCommand { get; }
    public event Action<object> LogRequested;

    public ConfiguratorShellViewModel(RootViewModel root)
    {
        Root = root;
        Home = new ConfiguratorHomeViewModel(this);
        Rcs = new RcsConfiguratorViewModel(root);
        _currentPage = Home;
        // The text depends on GlobalData.Transport as it stands at construction.
        _connectButtonText = GetConnectionButtonText(false);

        BackCommand = new AsyncRelayCommand(BackAsync);
        ToggleConnectionCommand = new AsyncRelayCommand(ToggleConnectionAsync);
        ShowLogCommand = new RelayCommand(() => LogRequested?.Invoke(Log));
        ShowTelemetryCommand = new RelayCommand(OpenTelemetry);

        AppBus.PortOpened += OnPortOpened;
        AppBus.PortClosed += OnPortClosed;
        AppBus.LanguageChanged += OnLanguageChanged;
    }

    // Bindings.
    public object CurrentPage
    {
        get => _currentPage;
        private set
        {
            // SetProperty returns true only when the page reference actually changes, so
            // reassigning the same page raises nothing.
            if (SetProperty(ref _currentPage, value))
            {
                OnPropertyChanged(nameof(IsHome));
                OnPropertyChanged(nameof(ShowComPort));
                OnPropertyChanged(nameof(ShowConnectButton));
                OnPropertyChanged(nameof(ShowLogButton));
                OnPropertyChanged(nameof(ShowTelemetryButton));
                OnPropertyChanged(nameof(ShowConnectedPort));
                OnPropertyChanged(nameof(ShowRcsStatus));
                OnPropertyChanged(nameof(CanNavigateBack));
            }
        }
    }

    public bool IsHome => _currentPage == Home;

    public bool ShowComPort => _com is not null && _currentPage == _com;

    /// <summary>
    /// On the COM page the button needs a selection. On the RCS page it always shows. On any other
    /// page it is hidden.
    /// </summary>
    public bool ShowConnectButton =>
        (_currentPage == Rcs || _currentPage == _com) &&
        (_currentPage != _com || _com.HasSelection);

    public bool ShowLogButton =>
        _currentPage == Rcs || _currentPage == _com || _currentPage == _ble;

    public bool ShowTelemetryButton => _currentPage == _ble;

    /// <summary>
    /// All three conditions must hold. For example, an open port shows nothing while the Rcs page
    /// is current.
    /// </summary>
    public bool ShowConnectedPort =>
        _isPortOpen && GlobalData.Transport == TransportKind.Com && _currentPage == _com;

    public bool ShowRcsStatus => _currentPage == Rcs;

    public string ConnectedPortName => _com?.SelectedPort?.DisplayName ?? string.Empty;

    /// <summary>
    /// Ble is read only when the current page already is _ble, so the short-circuit never creates
    /// the BLE page here.
    /// </summary>
    public bool CanNavigateBack =>
        _currentPage != _ble || !Ble.IsFirmwareUpdateInProgress;

    public bool IsNavigationLocked => _ble?.IsFirmwareUpdateInProgress == true;

    public bool IsConfigEnabled => !_isPortOpen;

    public string ConnectButtonText
    {
        get => _connectButtonText;
        set => SetProperty(ref _connectButtonText, value);
    }

    // Switches the visible configurator for the chosen connection method.
    public void OpenTransport(TransportKind transport)
    {
        // Transport is set first because GetConnectionButtonText below reads it to pick between
        // session and port wording.
        GlobalData.Transport = transport;
        GlobalData.format = 0;
        CurrentPage = transport switch
        {
            TransportKind.Ble => Ble,
            TransportKind.Rcs => Rcs,
            _ => Com
        };

        ConnectButtonText = GetConnectionButtonText(COM.IsOpen);

        // BLE activation is started without being awaited, so OpenTransport returns before it
        // completes.
        if (transport == TransportKind.Com)
            Com.OnActivated();
        else if (transport == TransportKind.Ble)
            Ble.OnActivatedAsync();
        else if (transport == TransportKind.Rcs)
            Rcs.OnActivated();
    }

    // Opens the offline tank calibration choice.
    public void OpenOfflineMath()
    {
        OpenOfflineCalibrationChoice();
    }

    private void OpenOfflineCalibrationChoice()
    {
        (_currentPage as IDisposable)?.Dispose();
        // The choice page gets three callbacks: mathematical calibration, 3D calibration, and a
        // return Home that disposes the page.
        CurrentPage = new TankCalibrationWorkflowChoiceViewModel(
            OpenOfflineMathematicalCalibration,
            OpenOfflineThreeDimensionalCalibration,
            GoHomeWithoutConnection);
    }

    private void OpenOfflineMathematicalCalibration()
    {
        (_currentPage as IDisposable)?.Dispose();
        CurrentPage = new MathTankCalibrationViewModel(
            GoHomeWithoutConnection,
            OpenOfflineCalibrationChoice);
    }

    private void OpenOfflineThreeDimensionalCalibration()
    {
        (_currentPage as IDisposable)?.Dispose();
        CurrentPage = new ThreeDimensionalTankCalibrationViewModel(
            GoHomeWithoutConnection,
            OpenOfflineCalibrationChoice);
    }

    public void OpenOfflineBlackBox()
    {
        CurrentPage = new OfflineBlackBoxViewModel(GoHomeWithoutConnection);
    }

    public async Task OpenImportedWialonAnalysisAsync(Uri exportUrl)
    {
        var analysis = new OfflineBlackBoxViewModel(GoHomeWithoutConnection);
        // The page is shown before loading starts, so it is on screen while the URL content loads.
        CurrentPage = analysis;
        await analysis.LoadFromUrlAsync(exportUrl);
    }

    // Back navigation that asks for confirmation when an RCS session would be closed.
    private async Task BackAsync()
    {
        // Back does nothing while a BLE firmware update runs on the BLE page.
        if (!CanNavigateBack)
            return;

        // Each page gets a chance to handle Back internally first. Only when none does does
        // control reach the go-Home logic at the end.
        if (_currentPage == Rcs && Rcs.TryGoBack())
            return;
        if (_currentPage == _com && _com is { HasOpenPane: true })
        {
            _com.ClosePane();
            return;
        }
        if (_currentPage == _ble && _ble?.TryGoBack() == true)
            return;
        if (_currentPage == _bleTelemetry)
        {
            ReturnFromTelemetry();
            return;
        }
        if (_currentPage is MathTankCalibrationViewModel tankCalibration &&
            tankCalibration.TryGoBack())
        {
            return;
        }
        if (_currentPage is ThreeDimensionalTankCalibrationViewModel threeDimensionalCalibration &&
            threeDimensionalCalibration.TryGoBack())
        {
            return;
        }
        if (_currentPage is TankCalibrationWorkflowChoiceViewModel)
        {
            GoHomeWithoutConnection();
            return;
        }
        if (_currentPage is OfflineBlackBoxViewModel)
        {
            GoHomeWithoutConnection();
            return;
        }

        // Only the RCS page with an open port asks for confirmation. On the COM page an open port
        // is closed without asking.
        bool closeConnection = ShouldConfirmRcsConnectionCloseOnBack();
        if (closeConnection &&
            !await AppBus.RequestConfiguratorBackConfirmationAsync())
        {
            return;
        }

        // For example, on the COM page with the port open, GoHome(true) stops COM activity and
        // then closes the port. On the BLE page it passes false.
        GoHome(ShouldCloseConnectionOnBack());
    }

    private bool ShouldConfirmRcsConnectionCloseOnBack() =>
        COM.IsOpen && _currentPage == Rcs;

    private bool ShouldCloseConnectionOnBack() =>
        COM.IsOpen && (_currentPage == Rcs || _currentPage == _com);

    private void GoHome(bool closeConnection)
    {
        // Only the activity of the page being left is stopped. Telemetry disconnects BLE too,
        // because telemetry was entered from the BLE page.
        if (_currentPage == _ble)
            _ble?.StopAndDisconnect();
        else if (_currentPage == _bleTelemetry)
        {
            _bleTelemetry?.Deactivate();
            _ble?.StopAndDisconnect();
        }
        else if (_currentPage == Rcs)
            Rcs.StopActivity();
        else
            _com?.StopActivity();
        // The port is closed after the page's activity has been stopped.
        if (closeConnection)
            COM.Instance?.ClosePort();
        CurrentPage = Home;
    }

    private void GoHomeWithoutConnection()
    {
        (_currentPage as IDisposable)?.Dispose();
        CurrentPage = Home;
    }

    public void OnActivated()
    {
        CurrentPage = Home;
    }

    public void OnDeactivated()
    {
        _com?.OnDeactivated();
        Rcs.OnDeactivated();
        _bleTelemetry?.Deactivate();
        // Of the offline pages, only the 3D calibration page is disposed and dropped on
        // deactivation. Others stay current.
        if (_currentPage is ThreeDimensionalTankCalibrationViewModel)
        {
            (_currentPage as IDisposable)?.Dispose();
            CurrentPage = Home;
        }
    }

    /// <summary>
    /// Transports are stopped first, then the RCS shutdown is awaited, and finally the current page
    /// is disposed and Home is restored.
    /// </summary>
    public async Task ShutdownAsync()
    {
        _com?.StopActivity();
        _ble?.StopAndDisconnect();
        _bleTelemetry?.Dispose();
        await Rcs.ShutdownAsync();
        (_currentPage as IDisposable)?.Dispose();
        CurrentPage = Home;
    }

    private void OpenTelemetry()
    {
        // Telemetry can only be opened from the BLE configurator page.
        if (_currentPage != _ble)
            return;

        // The BLE configurator's connection is dropped before telemetry activates.
        Ble.StopAndDisconnect();
        BleTelemetry.Activate();
        CurrentPage = BleTelemetry;
    }

    private void ReturnFromTelemetry()
    {
        // This guard makes repeated calls from the telemetry page harmless once Back or the page
        // has already left telemetry.
        if (_currentPage != _bleTelemetry)
            return;

        BleTelemetry.Deactivate();
        CurrentPage = Ble;
        Ble.OnActivatedAsync();
    }

    // Opens or closes the port of the selected transport.
    private async Task ToggleConnectionAsync()
    {
        // With the port open, the RCS page under the RCS transport closes its session and any
        // other case closes the port. With the port closed, RCS reopens its session and any other
        // case connects over COM.
        if (COM.IsOpen)
        {
            if (_currentPage == Rcs && GlobalData.Transport == TransportKind.Rcs)
                await Rcs.CloseSessionAsync();
            else
                COM.Instance?.ClosePort();
        }
        else
        {
            if (_currentPage == Rcs)
                Rcs.ReopenSession();
            else
                Com.Connect();
        }
    }

    // AppBus handlers: transport open/closed state and UI language.
    private void OnPortOpened()
    {
        // AppBus may raise this off the UI thread, so the state change and notifications are
        // posted to the dispatcher.
        Dispatcher.UIThread.Post(() =>
        {
            _isPortOpen = true;
            OnPropertyChanged(nameof(IsConfigEnabled));
            OnPropertyChanged(nameof(ShowConnectedPort));
            OnPropertyChanged(nameof(ConnectedPortName));
            ConnectButtonText = GetConnectionButtonText(true);
        });
    }

    private void OnPortClosed()
    {
        Dispatcher.UIThread.Post(() =>
        {
            _isPortOpen = false;
            OnPropertyChanged(nameof(IsConfigEnabled));
            OnPropertyChanged(nameof(ShowConnectedPort));
            OnPropertyChanged(nameof(ConnectedPortName));
            ConnectButtonText = GetConnectionButtonText(false);
        });
    }

    private void OnLanguageChanged()
    {
        Dispatcher.UIThread.Post(() =>
        {
            // Uses COM.IsOpen rather than _isPortOpen to choose open or closed wording.
            ConnectButtonText = GetConnectionButtonText(COM.IsOpen);
            Home.RefreshTitles();
            (_currentPage as ILocalizedPane)?.RefreshTexts();
        });
    }

    private static string GetConnectionButtonText(bool isOpen)
    {
        // The RCS transport uses session wording and every other transport uses port wording. The
        // text is padded with a space on each side.
        if (GlobalData.Transport == TransportKind.Rcs)
        {
            return isOpen
                ? " " + LanguageManager.GetString("RcsCloseSession") + " "
                : " " + LanguageManager.GetString("RcsOpenSession") + " ";
        }

        return isOpen ? " " + LanguageManager.GetString("Close port") + " " : " " + LanguageManager.GetString("Open port") + " ";
    }
}
