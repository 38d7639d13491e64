/*
 * Connection settings for the shell live here: transport, serial port, baud rate, parity, IP and
 * RCS endpoints, and data format. Each change is mirrored into GlobalData, and the view model
 * decides which page fills the main area. The constructor reads GlobalData, fills the option lists
 * and navigation items, and subscribes to AppBus events. Those events are re-posted to the UI
 * thread and update the port list, connect-button text, config-enabled state and RCS status.
 * ToggleConnection validates the current inputs and asks COM.Instance to open or close. Open and
 * close results come back only through the PortOpened and PortClosed events.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using ValraDor.Modules;
using ValraDor.Res.Languages;

namespace ValraDor.MVVM.ViewModels
{
    public class ShellViewModel : ViewModelBase
    {
        /// <summary>
        /// Index 7 is "Custom". ShowCustomBitrate and ResolveBaudRate test the literal index 7, so
        /// reordering or adding entries changes which index means custom.
        /// </summary>
        private static readonly string[] BaudRates =
        {
            "4800",
            "9600",
            "14400",
            "19200",
            "38400",
            "57600",
            "115200",
            "Custom"
        };

        private object _currentView;
        private NavItem _selectedNav;
        /// <summary>
        /// Kept as fields so the telemetry entry can be removed for RCS and later reinserted, and
        /// so code can jump back to the terminal entry.
        /// </summary>
        private NavItem _terminalNav;
        private NavItem _telemetryNav;
        private string _selectedTransportKey;
        private string _selectedPort;
        private string _ipHost;
        private string _ipPort;
        private string _rcsHost;
        private string _rcsPort;
        private string _rcsSessionId;
        private string _rcsStatus;
        private string _rcsTrackerStatus;
        private int _selectedBaudIndex;
        private string _customBitrate;
        private System.IO.Ports.Parity _selectedParity;
        private string _selectedFormatKey = "lls";
        private string _connectButtonText;
        /// <summary>
        /// Set only from the PortOpened and PortClosed handlers; it drives IsConfigEnabled.
        /// </summary>
        private bool _isPortOpen;

        public string[] BaudRateOptions { get { return BaudRates; } }

        public ICommand ToggleConnectionCommand { get; }
        public ICommand RcsRebootCommand { get; }

        public RootViewModel Root { get; }
        public TerminalViewModel Terminal { get; } = new TerminalViewModel();
        public TelemetryViewModel Telemetry { get; } = new TelemetryViewModel();
        public GenerateViewModel Generate { get; } = new GenerateViewModel();
        public ParseViewModel ParseVm { get; } = new ParseViewModel();
        public BaseViewModel Base { get; } = new BaseViewModel();
        public BleViewModel Ble { get; } = new BleViewModel();
        public BleLogDecoderViewModel BleLogDecoder { get; } = new BleLogDecoderViewModel();
        public EcargoConfigurationViewModel EcargoConfiguration { get; } =
            new EcargoConfigurationViewModel();
        public RcsTerminalViewModel RcsTerminal { get; } = new RcsTerminalViewModel();

        public ObservableCollection<NavItem> NavItems { get; } = new ObservableCollection<NavItem>();
        public ObservableCollection<ComboOption> Transports { get; } = new ObservableCollection<ComboOption>();
        public ObservableCollection<string> ComPorts { get; } = new ObservableCollection<string>();
        public ObservableCollection<ComboOption> DataFormats { get; } = new ObservableCollection<ComboOption>();
        public System.IO.Ports.Parity[] Parities { get; } = (System.IO.Ports.Parity[])Enum.GetValues(typeof(System.IO.Ports.Parity));

        public ShellViewModel(RootViewModel root)
        {
            Root = root;

            // Any transport other than Ip, Ble or Rcs maps to "com". The SelectedTransportKey
            // setter and ReassertTransport apply the inverse mapping.
            _selectedTransportKey = GlobalData.Transport switch
            {
                TransportKind.Ip => "ip",
                TransportKind.Ble => "ble",
                TransportKind.Rcs => "rcs",
                _ => "com"
            };
            _ipHost = GlobalData.IpHost;
            _ipPort = GlobalData.IpPort.ToString();
            _rcsHost = GlobalData.RcsHost;
            _rcsPort = GlobalData.RcsPort.ToString();
            _rcsSessionId = GlobalData.RcsSessionId;
            _rcsStatus = GlobalData.RcsStatus;
            _rcsTrackerStatus = GlobalData.RcsTrackerStatus;
            // Clamping keeps a stored index usable as a BaudRates index in ResolveBaudRate. For
            // example, a stored 12 becomes 7 (Custom) and -1 becomes 0 (4800).
            _selectedBaudIndex = Math.Clamp(GlobalData.Baudrateindex, 0, BaudRates.Length - 1);
            _customBitrate = GlobalData.Baundrate.ToString();
            _selectedParity = GlobalData._Parity;
            // Format codes 1 and 2 map to modbus and ascii, and every other code falls back to
            // lls. The SelectedFormatKey setter writes the inverse: modbus 1, ascii 2, else 0.
            _selectedFormatKey = GlobalData.format switch
            {
                1 => "modbus",
                2 => "ascii",
                _ => "lls"
            };
            // Computed before any port event arrives, so it shows the closed-state text for the
            // transport restored from GlobalData.
            _connectButtonText = GetConnectionButtonText(false);

            Transports.Add(new ComboOption("com", "COM"));
            Transports.Add(new ComboOption("ip", "IP"));
            Transports.Add(new ComboOption("rcs", "RCS"));
            // BLE is offered only when the platform reports support, although a stored Ble
            // transport is still honoured below.
            if (Modules.Ble.IsSupported)
                Transports.Add(new ComboOption("ble", "BLE"));

            DataFormats.Add(new ComboOption("lls", "LLS"));
            DataFormats.Add(new ComboOption("modbus", "MODBUS"));
            DataFormats.Add(new ComboOption("ascii", "ASCII"));

            // Both entries are created before NavItems is filled so the same instances can be
            // removed, reinserted and compared by reference later.
            _terminalNav = new NavItem("_TerminalView", "Terminal", Terminal);
            _telemetryNav = new NavItem("_TelemetryView", "Telemetry", Telemetry);
            NavItems.Add(_terminalNav);
            NavItems.Add(_telemetryNav);
            NavItems.Add(new NavItem("_GenerateView", "Generate", Generate));
            NavItems.Add(new NavItem("_ParseView", "Parse", ParseVm));
            NavItems.Add(new NavItem("_BleLogDecoderView", "BleLogDecoder", BleLogDecoder));
            NavItems.Add(new NavItem("_EcargoConfigurationView", "Configurations", EcargoConfiguration));

            ToggleConnectionCommand = new RelayCommand(ToggleConnection);
            // The reboot command sends the fixed string through COM.SendRcsCommand and does not
            // check transport or connection state here.
            RcsRebootCommand = new RelayCommand(() => COM.SendRcsCommand("*!DEV_RESET"));

            // Each handler may run on whichever thread raises the event, so each one posts its
            // work to the Avalonia UI thread.
            AppBus.PortOpened += OnPortOpened;
            AppBus.PortClosed += OnPortClosed;
            AppBus.PortsListChanged += OnPortsListChanged;
            AppBus.LanguageChanged += OnLanguageChanged;
            AppBus.RcsStateChanged += OnRcsStateChanged;

            // Restores the last page by its view key. An unknown or missing key falls back to the
            // first entry, the terminal.
            _selectedNav = NavItems.FirstOrDefault(n => n.ViewKey == GlobalData.CurrentView)
                           ?? NavItems[0];
            // Telemetry is hidden under RCS, so a restored telemetry page is redirected to the
            // terminal before the key is written back.
            if (GlobalData.Transport == TransportKind.Rcs && _selectedNav == _telemetryNav)
                _selectedNav = _terminalNav;
            GlobalData.CurrentView = _selectedNav.ViewKey;
            // Backing fields are assigned directly, so no change notifications or GlobalData
            // writes from the property setters happen during construction.
            _currentView = ResolveViewModelFor(_selectedNav);

            // BLE replaces the whole page area and hides the navigation rail, so no nav entry is
            // selected.
            if (GlobalData.Transport == TransportKind.Ble)
            {
                _currentView = Ble;
                _selectedNav = null;
            }
            else if (GlobalData.Transport == TransportKind.Rcs && _telemetryNav != null)
            {
                // Mirrors what SyncTelemetryNav does later on a transport change, here without
                // touching the selection.
                NavItems.Remove(_telemetryNav);
            }
        }

        // Returns the view-model that should back the current terminal slot based on transport.
        public object ResolveTerminalVm()
        {
            return GlobalData.Transport == TransportKind.Rcs ? (object)RcsTerminal : Terminal;
        }

        private object ResolveViewModelFor(NavItem nav)
        {
            // The terminal entry resolves by transport, giving RcsTerminal under RCS and Terminal
            // otherwise. Other entries use their own view model.
            return nav.ViewKey == "_TerminalView" ? ResolveTerminalVm() : nav.ViewModel;
        }

        private void SyncTelemetryNav()
        {
            // When telemetry must hide, the selection moves to the terminal first so the current
            // view never stays on a removed entry. Reinsertion at index 1 puts it back after the
            // terminal, the position the constructor gave it.
            if (_telemetryNav == null) return;
            var shouldHide = GlobalData.Transport == TransportKind.Rcs;
            if (shouldHide && NavItems.Contains(_telemetryNav))
            {
                if (SelectedNav == _telemetryNav) SelectedNav = _terminalNav;
                NavItems.Remove(_telemetryNav);
            }
            else if (!shouldHide && !NavItems.Contains(_telemetryNav))
            {
                NavItems.Insert(1, _telemetryNav);
            }
        }

        public object CurrentView { get => _currentView; set => SetProperty(ref _currentView, value); }

        public NavItem SelectedNav
        {
            get => _selectedNav;
            set
            {
                // SetProperty returns true only when the value changed. Null, used for BLE, is
                // stored but leaves CurrentView and GlobalData.CurrentView unchanged.
                if (SetProperty(ref _selectedNav, value) && value != null)
                {
                    CurrentView = ResolveViewModelFor(value);
                    GlobalData.CurrentView = value.ViewKey;
                }
            }
        }

        public string SelectedTransportKey
        {
            get => _selectedTransportKey;
            set
            {
                // An unchanged key returns early, so no visibility updates, view switching or
                // TransportChanged event follow.
                if (!SetProperty(ref _selectedTransportKey, value)) return;
                GlobalData.Transport = value switch
                {
                    "ip" => TransportKind.Ip,
                    "ble" => TransportKind.Ble,
                    "rcs" => TransportKind.Rcs,
                    _ => TransportKind.Com
                };
                // All visibility flags derive from _selectedTransportKey, so each one is
                // re-announced on every change.
                OnPropertyChanged(nameof(ShowComPort));
                OnPropertyChanged(nameof(ShowIp));
                OnPropertyChanged(nameof(ShowRcs));
                OnPropertyChanged(nameof(ShowBaud));
                OnPropertyChanged(nameof(ShowParity));
                OnPropertyChanged(nameof(ShowCustomBitrate));
                OnPropertyChanged(nameof(ShowConnectButton));
                OnPropertyChanged(nameof(ShowNavigationRail));
                // The text also depends on transport, because RCS uses session wording.
                ConnectButtonText = GetConnectionButtonText(COM.IsOpen);
                // Telemetry visibility is synced before the view switch, so a telemetry page left
                // under RCS is already moved to the terminal.
                SyncTelemetryNav();
                if (GlobalData.Transport == TransportKind.Ble)
                {
                    CurrentView = Ble;
                    // Writes the backing field through SetProperty by name, bypassing the
                    // SelectedNav setter, so CurrentView stays on the BLE page.
                    SetProperty(ref _selectedNav, null, nameof(SelectedNav));
                }
                else if (CurrentView is BleViewModel)
                {
                    // Leaving BLE goes through the setter, which resolves the terminal entry to
                    // RcsTerminal when the new transport is RCS.
                    SelectedNav = _terminalNav;
                }
                else if (CurrentView is TerminalViewModel || CurrentView is RcsTerminalViewModel)
                {
                    // Swap the terminal view-model when crossing the RCS boundary.
                    CurrentView = ResolveTerminalVm();
                }
                // Raised last, so listeners see GlobalData.Transport and this view model's state
                // already updated.
                AppBus.RaiseTransportChanged();
            }
        }

        public string SelectedPort { get => _selectedPort; set => SetProperty(ref _selectedPort, value); }

        public string IpHost
        {
            get => _ipHost;
            // The host is written to GlobalData on every edit. IpPort is stored only after
            // ToggleConnection validates it.
            set { if (SetProperty(ref _ipHost, value)) GlobalData.IpHost = value; }
        }

        public string IpPort { get => _ipPort; set => SetProperty(ref _ipPort, value); }

        public string RcsHost
        {
            get => _rcsHost;
            // RcsConnectionCommand reads GlobalData.RcsHost, so GlobalData is updated before the
            // notification is raised.
            set { if (SetProperty(ref _rcsHost, value)) { GlobalData.RcsHost = value; OnPropertyChanged(nameof(RcsConnectionCommand)); } }
        }

        public string RcsPort
        {
            get => _rcsPort;
            set { if (SetProperty(ref _rcsPort, value)) OnPropertyChanged(nameof(RcsConnectionCommand)); }
        }

        public string RcsSessionId
        {
            get => _rcsSessionId;
            set
            {
                if (SetProperty(ref _rcsSessionId, value))
                {
                    OnPropertyChanged(nameof(HasRcsSession));
                    OnPropertyChanged(nameof(RcsConnectionCommand));
                }
            }
        }

        public string RcsStatus { get => _rcsStatus; set => SetProperty(ref _rcsStatus, value); }
        public string RcsTrackerStatus { get => _rcsTrackerStatus; set => SetProperty(ref _rcsTrackerStatus, value); }
        /// <summary>
        /// An id that is null, empty or only whitespace counts as no session.
        /// </summary>
        public bool HasRcsSession => !string.IsNullOrWhiteSpace(RcsSessionId);
        public string RcsConnectionCommand => RcsProtocol.FormatConnectCommand(GlobalData.RcsHost, GlobalData.RcsPort, RcsSessionId);

        public int SelectedBaudIndex
        {
            get => _selectedBaudIndex;
            set
            {
                if (SetProperty(ref _selectedBaudIndex, value))
                {
                    // Custom bitrate visibility depends on the index, so it is re-announced. The
                    // custom text itself reaches GlobalData only on connect or SaveSettings.
                    GlobalData.Baudrateindex = value;
                    OnPropertyChanged(nameof(ShowCustomBitrate));
                }
            }
        }

        public string CustomBitrate { get => _customBitrate; set => SetProperty(ref _customBitrate, value); }

        public System.IO.Ports.Parity SelectedParity
        {
            get => _selectedParity;
            set { if (SetProperty(ref _selectedParity, value)) GlobalData._Parity = value; }
        }

        public string SelectedFormatKey
        {
            get => _selectedFormatKey;
            set
            {
                if (!SetProperty(ref _selectedFormatKey, value)) return;
                // "lls" and any unrecognised key both map to 0.
                GlobalData.format = value switch { "modbus" => 1, "ascii" => 2, _ => 0 };
                AppBus.RaiseDataFormatChanged();
            }
        }

        public string ConnectButtonText { get => _connectButtonText; set => SetProperty(ref _connectButtonText, value); }
        /// <summary>
        /// Settings are editable only while the connection is closed, as reported by the port
        /// events.
        /// </summary>
        public bool IsConfigEnabled => !_isPortOpen;

        // Re-applies the selected transport and data format to GlobalData.
        public void ReassertTransport()
        {
            GlobalData.Transport = _selectedTransportKey switch
            {
                "ip" => TransportKind.Ip,
                "ble" => TransportKind.Ble,
                "rcs" => TransportKind.Rcs,
                _ => TransportKind.Com
            };
            GlobalData.format = _selectedFormatKey switch { "modbus" => 1, "ascii" => 2, _ => 0 };
        }

        /// <summary>
        /// Goes through the property setters, so GlobalData.RcsHost and the connection-command
        /// notification are updated too. The port is kept only as text here.
        /// </summary>
        public void UpdateRcsSettings(string host, int port)
        {
            RcsHost = host;
            RcsPort = port.ToString();
        }

        public bool ShowComPort => _selectedTransportKey == "com";
        public bool ShowIp => _selectedTransportKey == "ip";
        public bool ShowRcs => _selectedTransportKey == "rcs";
        public bool ShowBaud => _selectedTransportKey == "com";
        public bool ShowParity => _selectedTransportKey == "com";
        /// <summary>
        /// Index 7 is the "Custom" entry of BaudRates.
        /// </summary>
        public bool ShowCustomBitrate => _selectedTransportKey == "com" && _selectedBaudIndex == 7;
        public bool ShowConnectButton => _selectedTransportKey != "ble";
        public bool ShowNavigationRail => _selectedTransportKey != "ble";

        private void ToggleConnection()
        {
            // An open connection is closed whatever transport is selected now. UI state changes
            // later, when PortClosed arrives.
            if (COM.IsOpen)
            {
                COM.Instance?.ClosePort();
                return;
            }

            if (GlobalData.Transport == TransportKind.Ip)
            {
                var host = IpHost.Trim();
                if (string.IsNullOrWhiteSpace(host) || !int.TryParse(IpPort, out int port) || port < 1 || port > 65535)
                {
                    SetError.Error(Lang.Invalid_input);
                    return;
                }

                GlobalData.IpHost = host;
                GlobalData.IpPort = port;
                // GlobalData is updated before the open is requested. Button text and
                // IsConfigEnabled change only when PortOpened is raised.
                COM.Instance?.OpenIpAsync(host, port);
                return;
            }

            if (GlobalData.Transport == TransportKind.Rcs)
            {
                var host = RcsHost.Trim();
                if (string.IsNullOrWhiteSpace(host) || !int.TryParse(RcsPort, out int port) || port < 1 || port > 65535)
                {
                    SetError.Error(Lang.Invalid_input);
                    return;
                }

                GlobalData.RcsHost = host;
                GlobalData.RcsPort = port;
                COM.Instance?.OpenRcsAsync(host, port);
                return;
            }

            // The serial path needs a selected port. An empty list leaves SelectedPort null and
            // ends here.
            if (string.IsNullOrWhiteSpace(SelectedPort))
            {
                SetError.Error(Lang.Error_opening);
                return;
            }

            var baudRate = ResolveBaudRate();
            // ResolveBaudRate falls back to GlobalData.Baundrate, so this fails only when that
            // stored value is itself below 1.
            if (baudRate < 1)
            {
                SetError.Error(Lang.Invalid_custom_bitrate);
                return;
            }

            // Settings are stored only after validation passed and just before the open request.
            GlobalData.Baundrate = baudRate;
            GlobalData.Baudrateindex = SelectedBaudIndex;
            GlobalData._Parity = SelectedParity;
            COM.Instance?.OpenPort(
                SelectedPort,
                baudRate,
                SelectedParity,
                GlobalData.Databits,
                GlobalData._StopBits);
        }

        private int ResolveBaudRate()
        {
            // Custom text that parses to a positive number wins, for example "250000". Text such
            // as "abc" or "0" falls back to the stored GlobalData.Baundrate.
            if (SelectedBaudIndex == 7)
            {
                return int.TryParse(CustomBitrate, out int custom) && custom > 0
                    ? custom
                    : GlobalData.Baundrate;
            }

            // Preset entries parse directly, for example index 6 gives 115200.
            return int.TryParse(BaudRates[SelectedBaudIndex], out int preset)
                ? preset
                : GlobalData.Baundrate;
        }

        private void OnPortOpened()
        {
            Dispatcher.UIThread.Post(() =>
            {
                _isPortOpen = true;
                OnPropertyChanged(nameof(IsConfigEnabled));
                ConnectButtonText = GetConnectionButtonText(true);
            });
        }

        private void OnPortClosed()
        {
            Dispatcher.UIThread.Post(() =>
            {
                _isPortOpen = false;
                OnPropertyChanged(nameof(IsConfigEnabled));
                ConnectButtonText = GetConnectionButtonText(false);
            });
        }

        private void OnPortsListChanged(string[] ports, bool preferLastPort)
        {
            Dispatcher.UIThread.Post(() =>
            {
                // The previous selection is captured before the list is cleared and rebuilt.
                var previous = SelectedPort;
                ComPorts.Clear();
                foreach (var port in ports) ComPorts.Add(port);

                // Choice order is the last used port (when preferLastPort is set), then the
                // previous selection, then the last listed port, then none. Matching ignores case,
                // so "com3" in the list matches a stored "COM3".
                if (preferLastPort &&
                    !string.IsNullOrWhiteSpace(GlobalData.LastPort) &&
                    ports.Contains(GlobalData.LastPort, StringComparer.OrdinalIgnoreCase))
                {
                    SelectedPort = GlobalData.LastPort;
                }
                else if (!string.IsNullOrWhiteSpace(previous) &&
                         ports.Contains(previous, StringComparer.OrdinalIgnoreCase))
                {
                    SelectedPort = previous;
                }
                else if (ports.Length > 0)
                {
                    // ports[^1] is the final entry of the reported list.
                    SelectedPort = ports[^1];
                }
                else
                {
                    SelectedPort = null;
                }
            });
        }

        private void OnLanguageChanged()
        {
            Dispatcher.UIThread.Post(() =>
            {
                // Titles and RCS status strings are re-formatted in the new language. The status
                // strings are written back to GlobalData before being copied into the properties.
                foreach (var item in NavItems) item.RefreshTitle();
                GlobalData.RcsStatus = GlobalData.FormatRcsStatus();
                GlobalData.RcsTrackerStatus = GlobalData.FormatRcsTrackerStatus();
                RcsStatus = GlobalData.RcsStatus;
                RcsTrackerStatus = GlobalData.RcsTrackerStatus;
                ConnectButtonText = GetConnectionButtonText(COM.IsOpen);
            });
        }

        private string GetConnectionButtonText(bool isOpen)
        {
            // RCS labels come from LanguageManager keys and other transports from Lang. Both are
            // padded with one space on each side.
            if (GlobalData.Transport == TransportKind.Rcs)
                return isOpen
                    ? " " + LanguageManager.GetString("RcsCloseSession") + " "
                    : " " + LanguageManager.GetString("RcsOpenSession") + " ";

            return isOpen
                ? " " + Lang.Close_port + " "
                : " " + Lang.Open_port + " ";
        }

        private void OnRcsStateChanged()
        {
            Dispatcher.UIThread.Post(() =>
            {
                // The RcsSessionId setter raises these two notifications only when the id changes.
                // The explicit raises cover host or port changes in GlobalData that leave the id
                // unchanged.
                RcsSessionId = GlobalData.RcsSessionId;
                RcsStatus = GlobalData.RcsStatus;
                RcsTrackerStatus = GlobalData.RcsTrackerStatus;
                OnPropertyChanged(nameof(HasRcsSession));
                OnPropertyChanged(nameof(RcsConnectionCommand));
            });
        }

        public void SaveSettings()
        {
            // Stores the baud rate ResolveBaudRate gives, so invalid custom text leaves the
            // previous stored rate. Then it persists the terminal command and telemetry elements.
            GlobalData.Baundrate = ResolveBaudRate();
            GlobalData.Baudrateindex = SelectedBaudIndex;
            GlobalData._Parity = SelectedParity;
            Persistence.Save(Terminal.CommandElements, Telemetry.TelemetryElements);
        }
    }
}
