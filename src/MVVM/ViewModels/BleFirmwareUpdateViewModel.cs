/*
 * Drives a Bluetooth firmware update through its steps: a chosen or downloaded package, a reboot
 * into the bootloader, a bootloader search, the transfer and a reconnect. Each step is exposed as
 * bindable state. The current DfuStage decides busy, spinner, progress and button visibility.
 * Every stage change runs RefreshState, which re-raises those properties, tells the host whether
 * an update is in progress and re-queries each command's CanExecute. A CancellationTokenSource and
 * an IDfuSession are created per operation and disposed on exit, so CancelCommand only reaches the
 * operation that is running. Texts are stored as localization keys and resolved when read.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using ValraDor.Modules;

namespace ValraDor.MVVM.ViewModels
{
    /// <summary>
    /// Device firmware update pane. Owns the bootloader discovery, DFU session
    /// and progress reporting so the connection view model only has to ask it to do the flow.
    /// </summary>
    public sealed class BleFirmwareUpdateViewModel : ViewModelBase, ILocalizedPane, IDisposable
    {
        /// <summary>
        /// Limits passed to the session's bootloader wait and to the host's reconnect after a
        /// successful transfer.
        /// </summary>
        private static readonly TimeSpan BootloaderSearchTimeout = TimeSpan.FromSeconds(40);
        private static readonly TimeSpan ReconnectTimeout = TimeSpan.FromSeconds(45);

        /// <summary>
        /// Host connection view model: it provides unlock state, the connected device id and
        /// firmware status, and receives pane and busy notifications.
        /// </summary>
        private readonly BleConfiguratorViewModel _host;
        /// <summary>
        /// Null means no usable package is loaded, which hides retry and blocks StartCommand.
        /// </summary>
        private DfuPackage? _package;
        private string? _fileName;
        /// <summary>
        /// Only PickFile and Failed allow StartCommand; Done requires a new file selection first.
        /// </summary>
        private DfuStage _stage = DfuStage.PickFile;
        private double _progressPercent;
        /// <summary>
        /// Session and cancellation source exist only while an operation runs and are null
        /// otherwise; Cancel reaches the run through _cts.
        /// </summary>
        private IDfuSession? _session;
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Makes the open-time unlock prompt run only once per instance.
        /// </summary>
        private bool _promptedOnOpen;
        /// <summary>
        /// A key rather than text, so RefreshTexts can translate it again after a language change;
        /// empty means no message.
        /// </summary>
        private string _statusKey = string.Empty;

        public BleFirmwareUpdateViewModel(BleConfiguratorViewModel host)
        {
            _host = host;
            // Each CanExecute lambda reads the same computed properties the view binds to; they
            // are re-evaluated only when RefreshState or RefreshFirmwareStatus calls
            // NotifyCanExecuteChanged.
            StartAutomaticCommand = new AsyncRelayCommand(
                StartAutomaticAsync,
                () => CanStartAutomatic);
            SelectFileCommand = new AsyncRelayCommand(SelectFileAsync, () => CanSelectFile);
            StartCommand = new AsyncRelayCommand(StartAsync, () => CanStart);
            CancelCommand = new RelayCommand(Cancel, () => IsBusy);
            BackCommand = new RelayCommand(() =>
            {
                // Back is ignored while busy even if invoked directly.
                if (!IsBusy)
                {
                    _host.ClosePane();
                }
            });
            // Posting defers the unlock prompt until construction has returned and runs it on the
            // UI thread; the task is discarded, so its exceptions are not observed here.
            Dispatcher.UIThread.Post(
                () => _ = EnsureUnlockedOnOpenAsync());
        }

        /// <summary>
        /// Opening the update card always asks for the password again.
        /// </summary>
        public async Task EnsureUnlockedOnOpenAsync()
        {
            if (_promptedOnOpen)
            {
                return;
            }

            _promptedOnOpen = true;
            await _host.EnsureUnlockedAsync(true);
            // Unlocking changes CanSelectFile, CanStart and the unlock message, so all derived
            // state is raised again.
            RefreshState();
        }
        public ICommand SelectFileCommand { get; }
        public ICommand StartAutomaticCommand { get; }
        public ICommand StartCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand BackCommand { get; }

        public string TitleKey => "CardFirmwareUpdate";
        public string Title => LanguageManager.GetString(TitleKey);

        public DfuStage Stage
        {
            get { return _stage; }
            // A real stage change refreshes all derived state; assigning the same stage does
            // nothing.
            private set { if (SetProperty(ref _stage, value)) RefreshState(); }
        }
        public string? FileName
        {
            get { return _fileName; }
            // FileInfoText is built from the name, so it is raised together with it.
            private set { if (SetProperty(ref _fileName, value)) { OnPropertyChanged(nameof(HasPackage)); OnPropertyChanged(nameof(FileInfoText)); } }
        }
        public bool HasPackage => _package != null;
        public string FileInfoText
        {
            get
            {
                if (_package == null || _fileName == null) return string.Empty;
                // Example: FirmwareSize 153600 bytes gives 150.0 KiB, shown as "name  ·  150.0
                // KiB" with the current culture's decimal separator.
                double kib = _package.FirmwareSize / 1024.0;
                return _fileName + "  ·  " + kib.ToString("0.0", CultureInfo.CurrentCulture) + " KiB";
            }
        }
        public string StatusText
        {
            get
            {
                // While locked and idle the unlock message replaces any stored status; a running
                // update keeps its own status.
                string pre = (!IsUnlockedForUpdate && !IsBusy)
                    ? LanguageManager.GetString("BleFwUnlockRequired")
                    : (string.IsNullOrEmpty(_statusKey) ? string.Empty : LanguageManager.GetString(_statusKey));
                // During Updating the percent is appended once progress is above zero, e.g. status
                // text followed by "42%".
                return Stage == DfuStage.Updating && _progressPercent > 0
                    ? pre + "  " + ProgressPercentText
                    : pre;
            }
        }
        public double ProgressPercent
        {
            get { return _progressPercent; }
            private set
            {
                if (SetProperty(ref _progressPercent, value))
                {
                    OnPropertyChanged(nameof(ProgressPercentText));
                    OnPropertyChanged(nameof(StatusText));
                }
            }
        }
        /// <summary>
        /// Format "0" shows whole percent only.
        /// </summary>
        public string ProgressPercentText => _progressPercent.ToString("0", CultureInfo.CurrentCulture) + "%";
        public bool IsProgressVisible => Stage == DfuStage.Updating;
        public bool IsBusy
        {
            // PickFile, Failed and Done count as idle; these five stages are the steps of a
            // running operation.
            get { return Stage == DfuStage.Downloading || Stage == DfuStage.Rebooting || Stage == DfuStage.Searching || Stage == DfuStage.Updating || Stage == DfuStage.Reconnecting; }
        }
        public bool CanNavigateBack { get { return !IsBusy; } }

        public bool IsUnlockedForUpdate
        {
            get { return _host.IsUnlocked; }
        }

        public bool CanSelectFile
        {
            get { return IsUnlockedForUpdate && !IsBusy; }
        }

        /// <summary>
        /// Automatic start also needs the host to report an available update, DFU support on this
        /// platform and a connected device.
        /// </summary>
        public bool CanStartAutomatic => IsUnlockedForUpdate
            && _host.FirmwareUpdateStatus.State == BleFirmwareUpdateState.UpdateAvailable
            && !IsBusy
            && Dfu.IsSupported
            && _host.ConnectedDeviceId != null;
        public bool CanStart
        {
            get
            {
                bool can = IsUnlockedForUpdate && HasPackage && !IsBusy && Dfu.IsSupported && _host.ConnectedDeviceId != null;
                if (can)
                {
                    DfuStage stage = Stage;
                    // Failed allows a retry with the same package; Done keeps StartCommand
                    // disabled until SelectFileAsync resets the stage.
                    can = stage == DfuStage.PickFile || stage == DfuStage.Failed;
                }
                return can;
            }
        }
        /// <summary>
        /// Retry is offered only while a valid package is still loaded; a failed load clears it.
        /// </summary>
        public bool ShowRetry { get { return Stage == DfuStage.Failed && HasPackage; } }
        public bool ShowStart { get { return Stage == DfuStage.PickFile; } }
        public bool ShowAutomaticStatus => _host.FirmwareUpdateStatus.State != BleFirmwareUpdateState.Unknown;

        public bool ShowAutomaticUpdate => _host.FirmwareUpdateStatus.State == BleFirmwareUpdateState.UpdateAvailable && !IsBusy;

        public string AutomaticStatusText
        {
            get
            {
                switch (_host.FirmwareUpdateStatus.State)
                {
                    case BleFirmwareUpdateState.Checking: return LanguageManager.GetString("BleFwAutoChecking");
                    case BleFirmwareUpdateState.Recent: return LanguageManager.GetString("BleFwAutoRecent");
                    case BleFirmwareUpdateState.UpdateAvailable:
                        BleFirmwareUpdateStatus s = _host.FirmwareUpdateStatus;
                        // Missing versions give an empty text instead of a partly filled format
                        // string.
                        if (s?.CurrentVersion != null && s.LatestVersion != null)
                        {
                            return string.Format(CultureInfo.CurrentCulture, LanguageManager.GetString("BleFwAutoUpdateAvailable"), s.CurrentVersion, s.LatestVersion);
                        }
                        return string.Empty;
                    default: return string.Empty;
                }
            }
        }
        public bool ShowSpinner
        {
            // Updating shows the progress bar instead of the spinner.
            get { return Stage == DfuStage.Downloading || Stage == DfuStage.Rebooting || Stage == DfuStage.Searching || Stage == DfuStage.Reconnecting; }
        }

        private async Task StartAutomaticAsync()
        {
            if (!CanStartAutomatic)
            {
                return;
            }

            // Cancelling this source during the download is detected through the copied token
            // after the finally block.
            _cts = new CancellationTokenSource();
            CancellationToken token = _cts.Token;
            string? packagePath;
            try
            {
                // Drops any previous package first, so a failed download cannot leave the old one
                // startable.
                _package = null;
                FileName = null;
                SetStatus(DfuStage.Downloading, "BleFwDownloading");
                packagePath = await _host.GetOrDownloadFirmwarePackageAsync(token);
            }
            finally
            {
                // The source is released before StartAsync creates its own.
                _cts?.Dispose();
                _cts = null;
            }
            // A cancelled download counts as a general failure even if a path came back.
            if (token.IsCancellationRequested)
            {
                Fail("BleFwFailed");
                return;
            }

            if (packagePath == null)
            {
                Fail("BleFwDownloadFailed");
                return;
            }

            // Only the package element of the returned tuple is used; null means the file could
            // not be loaded.
            DfuPackage? package = DfuPackage.Load(packagePath).Item1;
            if (package == null)
            {
                _package = null;
                // Keeps the failed file's name visible while _package stays null.
                FileName = Path.GetFileName(packagePath);
                Fail("BleFwDownloadFailed");
                return;
            }

            _package = package;
            FileName = Path.GetFileName(packagePath);
            _statusKey = string.Empty;
            // Writes the field directly and raises everything through one RefreshState call, then
            // hands over to the normal update flow.
            _stage = DfuStage.PickFile;
            RefreshState();
            // StartAsync repeats its own checks; if they fail it returns and the stage stays
            // PickFile.
            await StartAsync();
        }

        private async Task SelectFileAsync()
        {
            // A null or empty path means the picker was dismissed, and the current state is left
            // unchanged.
            string? path = await AppBus.RequestFirmwareFileAsync();
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            DfuPackage? package = DfuPackage.Load(path).Item1;
            if (package == null)
            {
                _package = null;
                FileName = Path.GetFileName(path);
                // Stage becomes Failed with no package, so ShowRetry stays false.
                Fail("BleFwInvalidPackage");
                return;
            }

            _package = package;
            FileName = Path.GetFileName(path);
            _statusKey = string.Empty;
            // Resets Failed or Done back to PickFile so StartCommand becomes available for the new
            // package.
            _stage = DfuStage.PickFile;
            RefreshState();
        }

        private async Task StartAsync()
        {
            DfuPackage? package = _package;
            // Also guards the call from StartAutomaticAsync.
            if (package == null || IsBusy)
            {
                return;
            }

            string? deviceId = _host.ConnectedDeviceId;
            // The device id must parse as hexadecimal text; anything else fails before any reboot.
            if (deviceId == null || !ulong.TryParse(deviceId, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ulong address))
            {
                Fail("BleFwFailed");
                return;
            }

            // The bootloader is looked for at the next address: id "A1B2" parses to 0xA1B2, so the
            // search uses 0xA1B3.
            ulong bootloaderAddress = address + 1;

            _cts = new CancellationTokenSource();
            CancellationToken token = _cts.Token;
            ProgressPercent = 0;
            _host.SetOpenPaneFullscreen(true);

            try
            {
                SetStatus(DfuStage.Rebooting, "BleFwRebooting");
                // The host triggers the reboot; a false result stops the run before any session
                // exists.
                if (!await _host.BeginFirmwareRebootAsync())
                {
                    Fail("BleFwRebootFailed");
                    return;
                }

                SetStatus(DfuStage.Searching, "BleFwSearching");
                _session = Dfu.CreateSession();
                if (_session == null)
                {
                    Fail("BleFwFailed");
                    return;
                }

                // A null result ends the run with the not-found message.
                string? bootloaderDevice = await _session.WaitForBootloaderAsync(bootloaderAddress, BootloaderSearchTimeout, token);
                if (bootloaderDevice == null)
                {
                    Fail("BleFwBootloaderNotFound");
                    return;
                }

                SetStatus(DfuStage.Updating, "BleFwUpdating");
                // Progress<T> captures the current synchronization context when created, so
                // ApplyProgress runs there and can raise property notifications.
                IProgress<DfuProgress> progress = new Progress<DfuProgress>(ApplyProgress);
                bool ok = await _session.UpdateAsync(bootloaderDevice, package, progress, token);
                if (ok)
                {
                    // Forces the bar to 100 even if the last report was lower.
                    ProgressPercent = 100;
                    SetStatus(DfuStage.Reconnecting, "BleFwReconnecting");
                    // Reconnect uses the original device id, not the bootloader address; on
                    // success the pane closes and the finally block still disposes the session.
                    if (await _host.ReconnectAfterFirmwareAsync(deviceId, ReconnectTimeout))
                    {
                        _host.CloseFirmwareUpdatePane();
                        return;
                    }

                    // Done means the transfer succeeded but the reconnect did not.
                    SetStatus(DfuStage.Done, "BleFwDone");
                }
                else
                {
                    Fail("BleFwFailed");
                }
            }
            catch (OperationCanceledException)
            {
                Fail("BleFwFailed");
            }
            finally
            {
                // Runs on every exit, including the early returns above, so neither object
                // outlives the run.
                _session?.Dispose();
                _session = null;
                _cts?.Dispose();
                _cts = null;
            }
        }

        private void ApplyProgress(DfuProgress progress)
        {
            // Only firmware-phase reports move the bar; a Fraction of 0.42 gives 42.
            if (progress.Phase == DfuPhase.Firmware)
            {
                ProgressPercent = progress.Fraction * 100;
            }
        }

        private void Cancel()
        {
            try
            {
                // No source means nothing is running; exceptions from cancelling are swallowed so
                // the command never throws.
                _cts?.Cancel();
            }
            catch
            {
            }
        }

        private void SetStatus(DfuStage stage, string statusKey)
        {
            // The key is stored before Stage changes because the setter's RefreshState reads
            // StatusText; the explicit raise covers a repeated stage, where the setter does
            // nothing.
            _statusKey = statusKey;
            Stage = stage;
            OnPropertyChanged(nameof(StatusText));
        }

        private void Fail(string statusKey)
        {
            SetStatus(DfuStage.Failed, statusKey);
        }

        private void RefreshState()
        {
            OnPropertyChanged(nameof(IsBusy));
            OnPropertyChanged(nameof(CanNavigateBack));
            // Keeps the host's in-progress flag matched to IsBusy on every refresh.
            _host.SetFirmwareUpdateInProgress(IsBusy);
            OnPropertyChanged(nameof(IsUnlockedForUpdate));
            OnPropertyChanged(nameof(CanSelectFile));
            OnPropertyChanged(nameof(CanStartAutomatic));
            OnPropertyChanged(nameof(CanStart));
            OnPropertyChanged(nameof(ShowRetry));
            OnPropertyChanged(nameof(ShowStart));
            OnPropertyChanged(nameof(ShowAutomaticStatus));
            OnPropertyChanged(nameof(ShowAutomaticUpdate));
            OnPropertyChanged(nameof(AutomaticStatusText));
            OnPropertyChanged(nameof(ShowSpinner));
            OnPropertyChanged(nameof(IsProgressVisible));
            OnPropertyChanged(nameof(StatusText));
            (StartAutomaticCommand as AsyncRelayCommand)?.NotifyCanExecuteChanged();
            (SelectFileCommand as AsyncRelayCommand)?.NotifyCanExecuteChanged();
            (StartCommand as AsyncRelayCommand)?.NotifyCanExecuteChanged();
            (CancelCommand as RelayCommand)?.NotifyCanExecuteChanged();
            (BackCommand as RelayCommand)?.NotifyCanExecuteChanged();
        }

        public void RefreshTexts()
        {
            // Re-resolves every localized text after a language change.
            OnPropertyChanged(nameof(Title));
            OnPropertyChanged(nameof(StatusText));
            OnPropertyChanged(nameof(FileInfoText));
            RefreshFirmwareStatus();
        }

        public void RefreshFirmwareStatus()
        {
            // Re-raises only the properties derived from host firmware status and unlock state,
            // leaving the stage untouched.
            OnPropertyChanged(nameof(CanStartAutomatic));
            OnPropertyChanged(nameof(IsUnlockedForUpdate));
            OnPropertyChanged(nameof(ShowAutomaticStatus));
            OnPropertyChanged(nameof(ShowAutomaticUpdate));
            OnPropertyChanged(nameof(AutomaticStatusText));
            (StartAutomaticCommand as AsyncRelayCommand)?.NotifyCanExecuteChanged();
        }

        public void Dispose()
        {
            // Cancels any running operation and clears the host flag directly, because
            // RefreshState may not run again.
            Cancel();
            _host.SetFirmwareUpdateInProgress(false);
            _session?.Dispose();
            _session = null;
            _cts?.Dispose();
            _cts = null;
        }
    }
}
