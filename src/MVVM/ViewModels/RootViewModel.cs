/*
 * Root view model that holds the technician and configurator shells and switches between them. It
 * stores mode, language and the BLE sensor password flag in ApplicationSettingsState; RCS host and
 * port are stored when ApplyRcsSettings runs. A mode change is gated by CanSwitchMode, which is
 * raised again whenever the configurator's navigation state changes or the port or BLE connection
 * changes. AppBus events for errors, update downloads and connection changes are posted to the UI
 * thread before they touch properties. ShutdownAsync tears down the configurator, then BLE, then
 * the port, and each step runs even if an earlier one throws.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ValraDor.Modules;

namespace ValraDor.MVVM.ViewModels;

public class RootViewModel : ObservableObject
{
    /// <summary>
    /// Clears ErrorText five seconds after the latest error; each new error restarts the interval.
    /// </summary>
    private readonly DispatcherTimer _errorTimer;
    private readonly ApplicationShutdownCoordinator _shutdown = new();
    private string _mode;
    private object _currentShell;
    private int _selectedLanguageIndex;
    private bool _requireBleSensorPassword;
    private string _rcsHost;
    private string _rcsPort;
    private string _errorText = string.Empty;
    private bool _isUpdateDownloading;
    private bool _isUpdateDownloadProgressKnown;
    private double _updateDownloadProgress;

    public ShellViewModel Technician { get; }
    public ConfiguratorShellViewModel Configurator { get; }
    public ObservableCollection<LanguageOption> Languages { get; } = new();
    public ICommand ShowTechnicianCommand { get; }
    public ICommand ShowConfiguratorCommand { get; }
    public ICommand ApplyRcsSettingsCommand { get; }
    public string Version { get; }
    public string AppDisplayName => LanguageManager.GetString("ProductName");
    public string KnowledgeBaseUrl => SupportLinks.GetKnowledgeBaseUrl(SelectedLanguage.Key);

    public RootViewModel()
    {
        Version version = Assembly.GetExecutingAssembly().GetName().Version;
        Version = version is null ? string.Empty : version.Build >= 0 ? $"{version.Major}.{version.Minor}.{version.Build}" : $"{version.Major}.{version.Minor}";

        Languages.Add(new LanguageOption("ru-RU", "RU", "IconFlagRu"));
        Languages.Add(new LanguageOption("en-US", "EN", "IconFlagEn"));
        Languages.Add(new LanguageOption("es-ES", "ES", "IconFlagEs"));
        Languages.Add(new LanguageOption("fr-FR", "FR", "IconFlagFr"));
        Languages.Add(new LanguageOption("zh-CN", "中文", "IconFlagZh"));
        Languages.Add(new LanguageOption("pt-BR", "PT-BR", "IconFlagPtBr"));

        string cultureCode = LanguageManager.GetCultureCode(ApplicationSettingsState.LanguageIndex);
        // Maps the stored language index to a culture key and finds its position in Languages. If
        // none matches, index 1 (en-US) is used.
        _selectedLanguageIndex = Math.Max(0, Languages
            .Select((language, index) => new { language, index })
            .FirstOrDefault(x => string.Equals(x.language.Key, cultureCode, StringComparison.OrdinalIgnoreCase))?.index ?? 1);
        UpdateSelectedLanguageStates();
        Technician = new ShellViewModel(this);
        Configurator = new ConfiguratorShellViewModel(this);
        // The editable RCS fields start from settings and are written back only by
        // ApplyRcsSettings.
        _requireBleSensorPassword = ApplicationSettingsState.RequireBleSensorPassword;
        _rcsHost = ApplicationSettingsState.RcsHost;
        _rcsPort = ApplicationSettingsState.RcsPort.ToString();

        // Состояние навигации конфигуратора влияет на доступность переключения режима.
        Configurator.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(ConfiguratorShellViewModel.IsNavigationLocked) ||
                args.PropertyName == nameof(ConfiguratorShellViewModel.IsHome) ||
                args.PropertyName == nameof(ConfiguratorShellViewModel.CurrentPage))
            {
                OnPropertyChanged(nameof(CanSwitchMode));
            }
        };

        AppBus.PortOpened += OnConnectionStateChanged;
        AppBus.PortClosed += OnConnectionStateChanged;
        AppBus.BleConnectionChanged += OnConnectionStateChanged;

        // Режим запоминается между перезапусками.
        _mode = AppMode.Normalize(ApplicationSettingsState.Mode);
        // Any mode other than "configurator" opens the technician shell, but ReassertTransport
        // runs only when the mode is exactly "technician".
        _currentShell = _mode == "configurator" ? Configurator : Technician;
        if (_mode == "technician")
        {
            Technician.ReassertTransport();
        }

        ShowTechnicianCommand = new RelayCommand(() => Mode = "technician");
        ShowConfiguratorCommand = new RelayCommand(() => Mode = "configurator");
        ApplyRcsSettingsCommand = new RelayCommand(ApplyRcsSettings);

        // The timer is created before ErrorRaised is subscribed, so OnErrorRaised always has a
        // timer to restart.
        _errorTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _errorTimer.Tick += (_, _) =>
        {
            _errorTimer.Stop();
            ErrorText = string.Empty;
        };

        AppBus.ErrorRaised += OnErrorRaised;
        AppBus.UpdateDownloadStarted += OnUpdateDownloadStarted;
        AppBus.UpdateDownloadProgressChanged += OnUpdateDownloadProgressChanged;
        AppBus.UpdateDownloadFinished += OnUpdateDownloadFinished;
    }

    /// <summary>Освобождает устройства и сессию RCS вкладки конфигуратора. Порт обрабатывает ShutdownAsync.</summary>
    public void DisposeTransports()
    {
        Configurator.Rcs.Dispose();
    }

    /// <summary>
    /// Путь завершения приложения: закрывает конфигуратор, BLE и порт.
    /// </summary>
    public Task ShutdownAsync()
    {
        return _shutdown.RunAsync(async () =>
        {
            try
            {
                // Nested finally blocks make BLE shutdown and port closing run even if an earlier
                // step throws. An exception from the configurator or BLE step still propagates
                // once the later steps finish.
                await Configurator.ShutdownAsync();
            }
            finally
            {
                try
                {
                    await Ble.ShutdownAsync();
                }
                finally
                {
                    try
                    {
                        COM.Instance?.ClosePort();
                    }
                    catch
                    {
                        // порт мог быть уже закрыт — игнорируем.
                    }
                }
            }
        });
    }

    public string Mode
    {
        get => _mode;
        set
        {
            string normalized = AppMode.Normalize(value);
            // A switch is refused while CanSwitchMode is false. Setting the current mode again
            // passes this check and then stops at SetProperty.
            if (!CanSwitchMode && normalized != _mode)
            {
                return;
            }

            if (!SetProperty(ref _mode, normalized))
            {
                return;
            }

            // The new mode is stored at once. On entering, the configurator becomes current before
            // OnActivated runs. On leaving, it is deactivated and the technician transport
            // reasserted before the technician shell is shown.
            ApplicationSettingsState.Mode = normalized;
            OnPropertyChanged(nameof(IsTechnician));
            OnPropertyChanged(nameof(IsConfigurator));

            if (normalized == "configurator")
            {
                CurrentShell = Configurator;
                Configurator.OnActivated();
            }
            else
            {
                Configurator.OnDeactivated();
                Technician.ReassertTransport();
                CurrentShell = Technician;
            }
        }
    }

    public bool IsTechnician => _mode == "technician";
    public bool IsConfigurator => _mode == "configurator";

    /// <summary>
    /// Переключение режимов разрешено, пока конфигуратор на главной, навигация не заблокирована,
    /// а порт и BLE не подключены.
    /// </summary>
    public bool CanSwitchMode => IsTechnicianViewSwitchAllowed(
        Configurator.IsHome, Configurator.IsNavigationLocked, COM.IsOpen, Ble.Instance?.IsConnected ?? false);

    /// <summary>
    /// Чистый предикат для проверки владельца: переключение представления разрешено только когда на главной, вне навигации и ни один из транспортов не подключен.
    /// </summary>
    public static bool IsTechnicianViewSwitchAllowed(bool isConfiguratorHome, bool isNavigationLocked, bool isPortOpen, bool isBleConnected)
        => isConfiguratorHome && !isNavigationLocked && !isPortOpen && !isBleConnected;

    public bool RequireBleSensorPassword
    {
        get => _requireBleSensorPassword;
        set
        {
            // Stored on every real change, unlike RcsHost and RcsPort, which wait for
            // ApplyRcsSettings.
            if (SetProperty(ref _requireBleSensorPassword, value))
            {
                ApplicationSettingsState.RequireBleSensorPassword = value;
            }
        }
    }

    public string RcsHost
    {
        get => _rcsHost;
        set => SetProperty(ref _rcsHost, value);
    }

    public string RcsPort
    {
        get => _rcsPort;
        set => SetProperty(ref _rcsPort, value);
    }

    public object CurrentShell
    {
        get => _currentShell;
        private set => SetProperty(ref _currentShell, value);
    }

    public int SelectedLanguageIndex
    {
        get => _selectedLanguageIndex;
        set
        {
            // The raw value is stored and only the lookup below is clamped. Example: index 9 is
            // stored as 9 but applies index 5, pt-BR.
            if (!SetProperty(ref _selectedLanguageIndex, value))
            {
                return;
            }

            int clampedIndex = Math.Clamp(value, 0, Languages.Count - 1);
            LanguageManager.ChangeLanguage(Languages[clampedIndex].Key);
            // Stores LanguageManager's own index for the key rather than the position in
            // Languages.
            ApplicationSettingsState.LanguageIndex = LanguageManager.GetLanguageIndex(Languages[clampedIndex].Key);
            OnPropertyChanged(nameof(SelectedLanguage));
            OnPropertyChanged(nameof(AppDisplayName));
            OnPropertyChanged(nameof(KnowledgeBaseUrl));
            UpdateSelectedLanguageStates();
        }
    }

    public LanguageOption SelectedLanguage => Languages[Math.Clamp(_selectedLanguageIndex, 0, Languages.Count - 1)];

    public void SelectLanguage(LanguageOption language)
    {
        // An option that is not in Languages is ignored.
        int index = Languages.IndexOf(language);
        if (index >= 0)
        {
            SelectedLanguageIndex = index;
        }
    }

    public string ErrorText
    {
        get => _errorText;
        set => SetProperty(ref _errorText, value);
    }

    public bool IsUpdateDownloading
    {
        get => _isUpdateDownloading;
        private set => SetProperty(ref _isUpdateDownloading, value);
    }

    public bool IsUpdateDownloadProgressKnown => _isUpdateDownloadProgressKnown;

    public double UpdateDownloadProgress
    {
        get => _updateDownloadProgress;
        private set => SetProperty(ref _updateDownloadProgress, value);
    }

    /// <summary>
    /// Shows a dash until the first progress event. Example: 42.6 is formatted as "43%".
    /// </summary>
    public string UpdateDownloadProgressText => _isUpdateDownloadProgressKnown
        ? UpdateDownloadProgress.ToString("0", CultureInfo.CurrentCulture) + "%"
        : "—";

    private void OnErrorRaised(string message)
    {
        Dispatcher.UIThread.Post(() =>
        {
            ErrorText = message;
            // Stop then Start restarts the countdown, so the newest message stays on screen for a
            // full five seconds.
            _errorTimer.Stop();
            _errorTimer.Start();
        });
    }

    private void OnConnectionStateChanged()
    {
        // CanSwitchMode reads the port and BLE state directly, so it is only raised again; no
        // value is stored.
        Dispatcher.UIThread.Post(() => OnPropertyChanged(nameof(CanSwitchMode)));
    }

    private void OnUpdateDownloadStarted()
    {
        Dispatcher.UIThread.Post(() =>
        {
            IsUpdateDownloading = true;
            // Progress is marked unknown until a progress event arrives. This field has no setter,
            // so its dependents are raised by hand.
            _isUpdateDownloadProgressKnown = false;
            UpdateDownloadProgress = 0;
            OnPropertyChanged(nameof(IsUpdateDownloadProgressKnown));
            OnPropertyChanged(nameof(UpdateDownloadProgressText));
        });
    }

    private void OnUpdateDownloadProgressChanged(double percent)
    {
        Dispatcher.UIThread.Post(() =>
        {
            _isUpdateDownloadProgressKnown = true;
            // Values outside 0 to 100 are clamped; for example, 120 shows as 100%.
            UpdateDownloadProgress = Math.Clamp(percent, 0, 100);
            OnPropertyChanged(nameof(IsUpdateDownloadProgressKnown));
            OnPropertyChanged(nameof(UpdateDownloadProgressText));
        });
    }

    private void OnUpdateDownloadFinished()
    {
        Dispatcher.UIThread.Post(() => IsUpdateDownloading = false);
    }

    private void UpdateSelectedLanguageStates()
    {
        for (int i = 0; i < Languages.Count; i++)
        {
            // Exactly one option is marked selected, the one at the clamped index.
            Languages[i].IsSelected = i == Math.Clamp(_selectedLanguageIndex, 0, Languages.Count - 1);
        }
    }

    /// <summary>Возвращает ViewModel терминала для текущего транспорта.</summary>
    public object ResolveTerminalVm()
    {
        return GlobalData.Transport == TransportKind.Rcs ? (object)Technician.RcsTerminal : Technician.Terminal;
    }

    public void SaveSettings()
    {
        ApplicationSettingsState.Mode = _mode;
        // The language index is saved in LanguageManager's numbering, looked up from the selected
        // key.
        ApplicationSettingsState.LanguageIndex = LanguageManager.GetLanguageIndex(SelectedLanguage.Key);
        Technician.SaveSettings();
    }

    private void ApplyRcsSettings()
    {
        string host = RcsHost.Trim();
        bool hostValid = !string.IsNullOrWhiteSpace(host);
        // The port must parse as an integer from 1 to 65535. For example, "0" or "70000" fails and
        // nothing is saved.
        bool portValid = int.TryParse(RcsPort, out int port) && port >= 1 && port <= 65535;

        if (!hostValid || !portValid)
        {
            SetError.Error(LanguageManager.GetString("Invalid_input"));
            return;
        }

        // The trimmed host is saved, while the RcsHost property keeps the text as typed.
        ApplicationSettingsState.RcsHost = host;
        ApplicationSettingsState.RcsPort = port;
        Technician.UpdateRcsSettings(host, port);

        OnPropertyChanged(nameof(RcsHost));
        OnPropertyChanged(nameof(RcsPort));

        // The cast to object makes this a reference comparison. The RCS session is reopened only
        // when its page is showing in configurator mode.
        if (IsConfigurator && Configurator.CurrentPage == (object)Configurator.Rcs)
        {
            Configurator.Rcs.ReopenSession();
        }
    }
}

/// <summary>
/// One language choice. Key is the culture code passed to LanguageManager, Code is the short label,
/// FlagKey is a flag resource name such as IconFlagRu, and
/// RootViewModel.UpdateSelectedLanguageStates sets IsSelected.
/// </summary>
public sealed class LanguageOption : ObservableObject
{
    private bool _isSelected;

    public LanguageOption(string key, string code, string flagKey)
    {
        Key = key;
        Code = code;
        FlagKey = flagKey;
    }

    public string Key { get; }
    public string Code { get; }
    public string FlagKey { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
}
