/*
 * Runs a pane that downloads a black-box log from the connected BLE device and also charts log
 * entries that were saved or opened. A download creates a transfer coordinator, or reuses one
 * while the block count, device id and multi-column view still match, so a retry can resume it.
 * The transfer is dropped when the device changes, when the range is edited or when the device
 * reports a conflict. A finished download is kept until it is written to CSV, and then its entries
 * are charted. Opened files and tank-table imports go through the same SetEntries and LoadEntries
 * path, which rebuilds Segments. Status is stored as a localization key plus arguments, so
 * RefreshTexts can show it again in the new language.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using ValraDor.Modules;

namespace ValraDor.MVVM.ViewModels;

/// <summary>
/// Holds the state of one pane for its host; the host receives pane-close and fullscreen requests
/// and supplies the unlock check and connection details.
/// </summary>
public sealed class BleBlackBoxViewModel : ViewModelBase, ILocalizedPane, IDisposable
{
    private readonly BleTdCommands _commands;
    private readonly BleConfiguratorViewModel _host;
    /// <summary>
    /// Non-null only while a download runs; CanCancelDownload depends on that, and progress
    /// callbacks compare its token to reject reports from earlier runs.
    /// </summary>
    private CancellationTokenSource? _downloadCts;
    private string _status = string.Empty;
    private string _busyText = string.Empty;
    private bool _isBusy;
    private bool _downloadAll = true;
    private int _downloadDays = 1;
    private int _downloadHours;
    private bool _isAnalyzeMode;
    private bool _compareMode;
    private bool _zoomRangeMode;
    private bool _isAnalyzeFullscreen;
    /// <summary>
    /// Raw entries sorted by timestamp; the tank table is applied to a copy at load time, so a
    /// newly imported table is applied to these unmodified values.
    /// </summary>
    private IReadOnlyList<BlackBoxLogEntry> _loadedEntries = [];
    private bool _isWlnFile;
    private bool _shouldSegmentAtGaps = true;
    /// <summary>
    /// Null means no tank table is applied; a non-null value switches the chart value mode and
    /// IsTankTableApplied.
    /// </summary>
    private IReadOnlyList<TdTankTableRow>? _tankTableRows;
    private int _resetZoomToken;

    private const int MaximumAttempts = 5;
    private const int AllBlocks = 720;

    /// <summary>
    /// Kept between attempts so a retry with the same request can resume; the three request fields
    /// below record the request that created it.
    /// </summary>
    private BlackBoxTransferCoordinator? _transfer;
    private BlackBoxDownload? _completedDownload;
    private int _requestBlocks;
    private string? _requestSensor;
    private bool _requestMultiColumn;
    private bool _lastAll;
    /// <summary>
    /// Key and arguments of the last status, kept so RefreshTexts can format it again after a
    /// language change.
    /// </summary>
    private string _statusKey = string.Empty;
    private object?[] _statusArguments = [];
    private bool _canRetry;
    private bool _disposed;
    /// <summary>
    /// Set when the completed download came from recovery; it chooses the "recovered" status keys
    /// when saving.
    /// </summary>
    private bool _recovered;
    private BlackBoxTransferProgress? _progress;

    public BleBlackBoxViewModel(BleTdCommands commands, BleConfiguratorViewModel host)
    {
        _commands = commands;
        _host = host;
        // Detached again in Dispose; OnHostPropertyChanged watches for a change of connected
        // device.
        _host.PropertyChanged += OnHostPropertyChanged;
        BackCommand = new RelayCommand(() => _host.ClosePane());
        ShowDownloadCommand = new RelayCommand(() => IsAnalyzeMode = false);
        ShowAnalyzeCommand = new RelayCommand(() => IsAnalyzeMode = true);
        DownloadCommand = new AsyncRelayCommand(() => DownloadAsync(false));
        DownloadAllCommand = new AsyncRelayCommand(() => DownloadAsync(true));
        CancelDownloadCommand = new AsyncRelayCommand(CancelDownloadAsync);
        // Retry repeats the mode of the last attempt, either full or ranged.
        RetryDownloadCommand = new AsyncRelayCommand(() => DownloadAsync(_lastAll));
        SaveDownloadCommand = new AsyncRelayCommand(SaveDownloadAsync);
        // Dismissing only hides the retry option; the transfer stays in place, so a later download
        // with the same request still reuses it.
        DismissRetryCommand = new RelayCommand(() =>
        {
            _canRetry = false;
            RefreshCanRun();
        });
        OpenFileCommand = new AsyncRelayCommand(OpenFileAsync);
        ApplyTankTableCommand = new AsyncRelayCommand(ApplyTankTableAsync);
        // These go through the property setters, so the values are clamped and presses are ignored
        // while busy.
        IncrementDaysCommand = new RelayCommand(() => DownloadDays++);
        DecrementDaysCommand = new RelayCommand(() => DownloadDays--);
        IncrementHoursCommand = new RelayCommand(() => DownloadHours++);
        DecrementHoursCommand = new RelayCommand(() => DownloadHours--);
        ResetZoomCommand = new RelayCommand(() => { ResetZoomToken++; ResetZoomRequested?.Invoke(); });
        // Zoom-range mode and compare mode exclude each other: turning one on turns the other off.
        SelectZoomRangeCommand = new RelayCommand(() => { ZoomRangeMode = !ZoomRangeMode; if (ZoomRangeMode) CompareMode = false; });
        CompareCommand = new RelayCommand(() => { CompareMode = !CompareMode; if (CompareMode) ZoomRangeMode = false; });
        ToggleAnalyzeFullscreenCommand = new RelayCommand(() => IsAnalyzeFullscreen = !IsAnalyzeFullscreen);
        // Sets a status key at once, so RefreshTexts always has a key to format.
        SetStatus("BleBlackBoxReady");
    }

    public ObservableCollection<BlackBoxChartSegmentViewModel> Segments { get; } = [];
    public ICommand BackCommand { get; }
    public ICommand ShowDownloadCommand { get; }
    public ICommand ShowAnalyzeCommand { get; }
    public ICommand DownloadCommand { get; }
    public ICommand DownloadAllCommand { get; }
    public ICommand CancelDownloadCommand { get; }
    public ICommand RetryDownloadCommand { get; }
    public ICommand SaveDownloadCommand { get; }
    public ICommand DismissRetryCommand { get; }
    public ICommand OpenFileCommand { get; }
    public ICommand ApplyTankTableCommand { get; }
    public ICommand IncrementDaysCommand { get; }
    public ICommand DecrementDaysCommand { get; }
    public ICommand IncrementHoursCommand { get; }
    public ICommand DecrementHoursCommand { get; }
    public ICommand ResetZoomCommand { get; }
    public ICommand SelectZoomRangeCommand { get; }
    public ICommand CompareCommand { get; }
    public ICommand ToggleAnalyzeFullscreenCommand { get; }
    public event Action? ResetZoomRequested;

    public string Title => LanguageManager.GetString("CardBlackBox");
    public string Status { get => _status; private set => SetProperty(ref _status, value); }
    public string BusyText { get => _busyText; private set => SetProperty(ref _busyText, value); }
    public bool IsBusy
    {
        get => _isBusy;
        private set { if (SetProperty(ref _isBusy, value)) RefreshCanRun(); }
    }
    /// <summary>
    /// IsDownloadMode is derived, so its change must be raised by hand.
    /// </summary>
    public bool IsAnalyzeMode { get => _isAnalyzeMode; set { if (SetProperty(ref _isAnalyzeMode, value)) OnPropertyChanged(nameof(IsDownloadMode)); } }
    public bool IsDownloadMode => !IsAnalyzeMode;
    public bool HasSegments => Segments.Count > 0;
    public bool DownloadAll { get => _downloadAll; set { if (SetProperty(ref _downloadAll, value)) RefreshDownloadRange(); } }
    public int DownloadDays
    {
        get => _downloadDays;
        // Clamped to 0..30. At 30, incrementing gives 31, which clamps back to 30; SetProperty
        // then reports no change, so the range is not refreshed.
        set { if (!IsBusy && SetProperty(ref _downloadDays, Math.Clamp(value, 0, 30))) RefreshDownloadRange(); }
    }
    public int DownloadHours
    {
        get => _downloadHours;
        set { if (!IsBusy && SetProperty(ref _downloadHours, Math.Clamp(value, 0, 23))) RefreshDownloadRange(); }
    }
    /// <summary>
    /// Blocks for the chosen days and hours; a "download all" request uses AllBlocks instead.
    /// </summary>
    public int DownloadBlocks => BlackBoxLog.BlocksForRange(false, DownloadDays, DownloadHours);
    public string DownloadRangeText => string.Format(CultureInfo.CurrentCulture, LanguageManager.GetString("BleBlackBoxBlocks"), DownloadDays, DownloadHours);
    public bool CompareMode { get => _compareMode; private set => SetProperty(ref _compareMode, value); }
    public bool ZoomRangeMode { get => _zoomRangeMode; private set => SetProperty(ref _zoomRangeMode, value); }
    /// <summary>
    /// Mirrored to the host so the pane layout follows; Dispose resets the host to not fullscreen.
    /// </summary>
    public bool IsAnalyzeFullscreen { get => _isAnalyzeFullscreen; private set { if (SetProperty(ref _isAnalyzeFullscreen, value)) _host.SetOpenPaneFullscreen(value); } }
    public bool CanStartDownload => !IsBusy;
    public bool CanCancelDownload => IsBusy && _downloadCts is not null;
    public bool CanRetryDownload => !IsBusy && _canRetry;
    public bool CanSaveDownload => !IsBusy && _completedDownload is not null;
    public bool ShowLargeRangeHint => DownloadBlocks > 168;
    public bool CanOpenFile => !IsBusy;
    public bool CanUseGraph => HasSegments;
    public bool CanApplyTankTable => !IsBusy && _loadedEntries.Count > 0;
    public bool IsTankTableApplied => _tankTableRows is not null;
    public int ResetZoomToken { get => _resetZoomToken; private set => SetProperty(ref _resetZoomToken, value); }

    private async Task DownloadAsync(bool all)
    {
        // The checks run again after awaiting the unlock, because disposal or another download can
        // happen during that await.
        if (_disposed || IsBusy || !await _host.EnsureUnlockedAsync(false) || _disposed || IsBusy)
            return;
        _downloadCts?.Dispose();
        _downloadCts = new CancellationTokenSource();
        // This token identifies the current run. Callbacks and the auto-save check use it, not the
        // field, which is cleared in finally.
        var token = _downloadCts.Token;
        var requestBlocks = all ? AllBlocks : DownloadBlocks;
        // Example: a retry on the same device with the same range and view reuses the transfer;
        // changing days, device or view makes a new one.
        if (_transfer is null || requestBlocks != _requestBlocks ||
            _requestSensor != _host.ConnectedDeviceId || _requestMultiColumn != _host.IsThView)
        {
            ClearRecovery();
            _requestBlocks = requestBlocks;
            _requestSensor = _host.ConnectedDeviceId;
            _requestMultiColumn = _host.IsThView;
            _transfer = _commands.CreateBlackBoxTransfer(requestBlocks);
        }

        _lastAll = all;
        _canRetry = false;
        // Clearing the previous result keeps CanSaveDownload false for the whole attempt.
        _completedDownload = null;
        IsBusy = true;
        BusyText = LanguageManager.GetString("BleBlackBoxDownloading");
        SetStatus("BleBlackBoxDownloading");

        try
        {
            // Background refresh on the host is paused until this scope is disposed when the try
            // block exits.
            using var scope = _host.SuspendGaRefresh();
            var result = await _commands.DownloadBlackBoxWithRecoveryAsync(
                _transfer,
                requestBlocks,
                _host.IsThView,
                progress => Dispatcher.UIThread.Post(() =>
                {
                    // Progress is posted to the UI thread; reports that arrive after cancelling,
                    // disposal or the start of a newer run are dropped.
                    if (!_disposed && IsBusy && !token.IsCancellationRequested && _downloadCts is { } cts && cts.Token == token)
                    {
                        _progress = progress;
                        RefreshProgress();
                    }
                }),
                token);
            // Returning here still runs finally, but the auto-save below is skipped.
            if (_disposed)
                return;
            // A cancel that arrives after the call returns still reaches the Cancelled status
            // through the catch below.
            token.ThrowIfCancellationRequested();
            if (result.Outcome != BlackBoxTransferOutcome.Completed || result.Download is null)
            {
                // Retry is offered for every failure except a refusal or a user cancel.
                _canRetry = result.Outcome is not (BlackBoxTransferOutcome.Refused or BlackBoxTransferOutcome.Cancelled);
                // After a conflict the transfer is discarded, so the next attempt starts a fresh
                // one.
                if (result.Outcome == BlackBoxTransferOutcome.Conflict)
                    _transfer = null;
                SetStatus(OutcomeKey(result.Outcome), result.MissingBlocks);
                // The error dialog appears only after the attempt count reaches MaximumAttempts
                // and the result is still incomplete.
                if (result.Attempts >= MaximumAttempts
                    && result.Outcome is (BlackBoxTransferOutcome.IncompleteNoData or BlackBoxTransferOutcome.IncompleteMissingBlocks))
                    await AppBus.RequestErrorDialogAsync("BleBlackBoxDownloadErrorTitle", "BleBlackBoxDownloadErrorMessage");
                return;
            }

            _completedDownload = result.Download;
            _recovered = result.Recovered;
            SetStatus(_recovered ? "BleBlackBoxRecoveredReady" : "BleBlackBoxDownloadReadyToSave");
        }
        catch (OperationCanceledException)
        {
            SetStatus("BleBlackBoxCancelled");
        }
        catch
        {
            SetStatus("BleBlackBoxDownloadFailed");
        }
        finally
        {
            // Setting IsBusy to false raises RefreshCanRun, so the command states update.
            _downloadCts?.Dispose();
            _downloadCts = null;
            IsBusy = false;
        }
        // The auto-save runs only after IsBusy is cleared, because SaveDownloadAsync requires
        // CanSaveDownload, which requires not busy.
        if (!_disposed && !token.IsCancellationRequested && _completedDownload is not null)
            await SaveDownloadAsync();
    }

    /// <summary>
    /// Only signals cancellation; DownloadAsync clears the busy state and sets the status when the
    /// transfer stops.
    /// </summary>
    private Task CancelDownloadAsync()
    {
        _downloadCts?.Cancel();
        BusyText = LanguageManager.GetString("BleBlackBoxStopping");
        return Task.CompletedTask;
    }

    private async Task SaveDownloadAsync()
    {
        if (!CanSaveDownload || _disposed)
            return;
        // The download is captured before the dialog await, because the field can be cleared
        // during it, for example by a device change.
        var download = _completedDownload!;
        IsBusy = true;
        BusyText = LanguageManager.GetString("BleBlackBoxSaveFile");
        try
        {
            var filePath = await AppBus.RequestBlackBoxSaveFileAsync(SuggestedFileName());
            if (_disposed)
                return;
            // An empty path means the save dialog was dismissed; the download is kept and the
            // ready status comes back, so Save can be pressed again.
            if (string.IsNullOrWhiteSpace(filePath))
            {
                SetStatus(_recovered ? "BleBlackBoxRecoveredReady" : "BleBlackBoxDownloadReadyToSave");
                return;
            }
            await File.WriteAllTextAsync(filePath, BlackBoxLog.ToCsv(download.Entries), Encoding.UTF8);
            if (_disposed)
                return;
            // A saved download is charted with splits at time gaps and as a non-WLN file;
            // _completedDownload stays set, so it can be saved again.
            SetEntries(download.Entries, true, false);
            IsAnalyzeMode = true;
            SetStatus(_recovered ? "BleBlackBoxRecoveredSaved" : "BleBlackBoxSaved");
        }
        catch
        {
            SetStatus("BleBlackBoxSaveFailed");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Any outcome not listed, including both incomplete cases, uses the generic incomplete key;
    /// DownloadAsync passes the missing-block count as its argument.
    /// </summary>
    private static string OutcomeKey(BlackBoxTransferOutcome outcome) => outcome switch
    {
        BlackBoxTransferOutcome.TimedOut => "BleBlackBoxTimedOut",
        BlackBoxTransferOutcome.Refused => "BleSettingsRefused",
        BlackBoxTransferOutcome.Disconnected => "BleBlackBoxDisconnected",
        BlackBoxTransferOutcome.Cancelled => "BleBlackBoxCancelled",
        BlackBoxTransferOutcome.Conflict => "BleBlackBoxConflict",
        BlackBoxTransferOutcome.CleanupFailed => "BleBlackBoxCleanupFailed",
        _ => "BleBlackBoxIncomplete"
    };

    private void RefreshProgress()
    {
        if (_progress is not { } progress)
            return;
        // Percent stays at 99 or below until the transfer is complete, so 100 appears only when
        // done. Example: 719 of 720 blocks gives 71900/720 = 99; a zero or negative expected count
        // gives 0 rather than dividing by zero.
        var stagePercent = progress.State == BlackBoxTransferOutcome.Complete ? 100
            : progress.ExpectedBlocks <= 0 ? 0
            : Math.Clamp(progress.ReceivedBlocks * 100 / progress.ExpectedBlocks, 0, 99);
        BusyText = string.Format(CultureInfo.CurrentCulture,
            LanguageManager.GetString("BleBlackBoxAttemptProgress"), progress.Attempt, MaximumAttempts, stagePercent);
    }

    /// <summary>
    /// With the transfer cleared, the next download builds a new one even when the request fields
    /// still match.
    /// </summary>
    private void ClearRecovery()
    {
        _transfer = null;
        _completedDownload = null;
        _canRetry = false;
        _progress = null;
        RefreshCanRun();
    }

    /// <summary>
    /// Runs on every host property change, but it cancels and clears only when the connected device
    /// differs from the one the transfer was created for.
    /// </summary>
    private void OnHostPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        if ((_transfer is not null || _completedDownload is not null) && _requestSensor != _host.ConnectedDeviceId)
        {
            _downloadCts?.Cancel();
            ClearRecovery();
        }
    }

    private async Task OpenFileAsync()
    {
        var filePath = await AppBus.RequestBlackBoxOpenFileAsync();
        if (string.IsNullOrWhiteSpace(filePath))
            return;
        try
        {
            // The parser gets both the content and the file extension; on failure its own error
            // key becomes the status, and I/O or parse exceptions show the generic invalid-file
            // key.
            if (!BlackBoxAnalysisData.TryParse(await File.ReadAllTextAsync(filePath, Encoding.UTF8), Path.GetExtension(filePath), out var parsed, out var errorKey))
            {
                SetStatus(errorKey);
                return;
            }
            SetEntries(parsed.Entries, parsed.ShouldSegmentAtGaps, parsed.IsWlnFile);
            IsAnalyzeMode = true;
            SetStatus("BleBlackBoxLoaded");
        }
        catch
        {
            SetStatus("BleBlackBoxInvalidFile");
        }
    }

    private async Task ApplyTankTableAsync()
    {
        var filePath = await AppBus.RequestTankTableImportFileAsync();
        if (string.IsNullOrWhiteSpace(filePath))
            return;
        try
        {
            // A file that parses but has no usable rows is rejected too; an empty error key falls
            // back to the generic invalid-import message.
            if (!TdTankTable.TryParseSessionCsv(await File.ReadAllTextAsync(filePath, Encoding.UTF8), out var rows, out var errorKey)
                || !TdTankTable.HasUsableRows(rows))
            {
                SetStatus(errorKey.Length == 0 ? "BleTankTableImportInvalid" : errorKey);
                return;
            }
            _tankTableRows = rows;
            OnPropertyChanged(nameof(IsTankTableApplied));
            // The table is applied again to the raw loaded entries, which rebuilds every segment
            // with volume values.
            LoadEntries(_loadedEntries);
            SetStatus("BleBlackBoxTankTableApplied");
        }
        catch
        {
            SetStatus("BleTankTableImportInvalid");
        }
    }

    private void SetEntries(IEnumerable<BlackBoxLogEntry> entries, bool shouldSegmentAtGaps, bool isWlnFile)
    {
        _shouldSegmentAtGaps = shouldSegmentAtGaps;
        _isWlnFile = isWlnFile;
        // A sorted copy is stored, so later transformations and segment building see entries in
        // time order.
        _loadedEntries = entries.OrderBy(entry => entry.Timestamp).ToList();
        LoadEntries(_loadedEntries);
    }

    private void LoadEntries(IEnumerable<BlackBoxLogEntry> entries)
    {
        // Segments are rebuilt from scratch each time; the value mode key, and flags taken from
        // the WLN setting, configure each segment view model.
        Segments.Clear();
        var transformed = BlackBoxAnalysisData.ApplyTankTable(entries, _tankTableRows);
        var valueMode = IsTankTableApplied ? "BleFieldLitersGallons" : "BleFieldLevel";
        foreach (var segment in BlackBoxAnalysisData.BuildSegments(transformed, _shouldSegmentAtGaps))
            Segments.Add(new BlackBoxChartSegmentViewModel(segment, valueMode, !_isWlnFile, _isWlnFile));
        OnPropertyChanged(nameof(HasSegments));
        RefreshCanRun();
        // Increasing the token and raising the event makes bound charts reset their zoom for the
        // new data.
        ResetZoomToken++;
        ResetZoomRequested?.Invoke();
    }

    private string SuggestedFileName()
    {
        var name = _host.ConnectedName;
        // Characters not allowed in file names become underscores, for example "Tank/1" becomes
        // "Tank_1".
        foreach (var invalid in Path.GetInvalidFileNameChars())
            name = name.Replace(invalid, '_');
        return $"black box {name} {DateTime.Now:yyyy-MM-dd HH-mm-ss}.csv";
    }

    private void SetStatus(string key, params object?[] arguments)
    {
        _statusKey = key;
        _statusArguments = arguments;
        // LanguageManager supplies the format string for the key, filled with the arguments in the
        // current culture.
        Status = string.Format(CultureInfo.CurrentCulture, LanguageManager.GetString(key), arguments);
    }

    private void RefreshDownloadRange()
    {
        // Any range change drops the transfer and any unsaved download, because they belong to the
        // old block count.
        ClearRecovery();
        OnPropertyChanged(nameof(DownloadBlocks));
        OnPropertyChanged(nameof(DownloadRangeText));
        OnPropertyChanged(nameof(ShowLargeRangeHint));
    }

    private void RefreshCanRun()
    {
        OnPropertyChanged(nameof(CanStartDownload));
        OnPropertyChanged(nameof(CanCancelDownload));
        OnPropertyChanged(nameof(CanOpenFile));
        OnPropertyChanged(nameof(CanApplyTankTable));
        OnPropertyChanged(nameof(CanUseGraph));
        OnPropertyChanged(nameof(CanRetryDownload));
        OnPropertyChanged(nameof(CanSaveDownload));
    }

    /// <summary>
    /// Called after a language change to format the title, range, status, progress and segment
    /// texts again.
    /// </summary>
    public void RefreshTexts()
    {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(DownloadRangeText));
        SetStatus(_statusKey, _statusArguments);
        RefreshProgress();
        foreach (var segment in Segments)
            segment.RefreshTexts();
    }

    public void Dispose()
    {
        // The flag is set first, so pending awaits in the download and save paths stop when they
        // resume.
        _disposed = true;
        _host.PropertyChanged -= OnHostPropertyChanged;
        _host.SetOpenPaneFullscreen(false);
        _downloadCts?.Cancel();
        ClearRecovery();
    }
}

/// <summary>
/// A read-only label and value for a dashboard display, with an optional brush; HasValueBrush lets
/// bindings test whether a brush is set.
/// </summary>
public sealed class BleDashboardField
{
    public string Label { get; init; } = string.Empty;
    public string Value { get; init; } = string.Empty;
    public Avalonia.Media.IBrush? ValueBrush { get; init; }
    public bool HasValueBrush => ValueBrush is not null;
}

/// <summary>
/// A titled, observable list of discovered BLE devices; changing the title raises a property
/// change.
/// </summary>
public sealed class BleDeviceGroup : ViewModelBase
{
    private string _title;

    public BleDeviceGroup(string title)
    {
        _title = title;
        Devices = [];
    }

    public string Title { get => _title; set => SetProperty(ref _title, value); }
    public ObservableCollection<BleDeviceInfo> Devices { get; }
}
