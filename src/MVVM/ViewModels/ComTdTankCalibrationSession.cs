/*
 * Runs a tank calibration for one sensor. PrepareAsync selects the sensor on the host, unlocks it,
 * gets user confirmation and rewrites its mode settings. The user then starts or reopens a CSV
 * session file and adds level/liter rows, and FinishAsync can write the table to the sensor. Stage
 * moves from Preparing to FileChoice to Session, and a confirmed mode change inside Session drops
 * back to FileChoice. Row edits go through OnRowPropertyChanged into QueueLiveWriteAsync, which
 * rewrites the file. RemoveRequested asks the owner to drop the session after a refusal, a failed
 * setup, close-only or a successful save.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using ValraDor.Modules;

namespace ValraDor.MVVM.ViewModels;

public sealed class ComTdTankCalibrationSession : ViewModelBase, IDisposable
{
    private readonly ComConfiguratorViewModel _host;
    private readonly ComTdCommands _commands;
    /// <summary>
    /// Null until StartNewAsync or ContinueAsync picks a file. While it is null or blank, file
    /// writes are skipped and CanAddPortion is false.
    /// </summary>
    private string? _filePath;
    private bool _busy;
    /// <summary>
    /// Together with _pendingLiveWrite, this makes QueueLiveWriteAsync collapse overlapping write
    /// requests into one running loop.
    /// </summary>
    private bool _liveWriteInFlight;
    private bool _pendingLiveWrite;
    /// <summary>
    /// True only while ReplaceRows rebuilds Rows; OnRowPropertyChanged queues no file write while
    /// it is set.
    /// </summary>
    private bool _suppressLiveWrite;
    /// <summary>
    /// Set before the first await in EnsurePreparedAsync, so a second call made during preparation
    /// returns at once instead of preparing twice.
    /// </summary>
    private bool _prepared;
    private TankCalibrationStage _stage;
    private TankCalibrationMode _selectedMode;
    private TankCalibrationTab _selectedTab;
    private string _status = string.Empty;
    /// <summary>
    /// Keeps the resource key behind Status so RefreshTexts can look the text up again.
    /// </summary>
    private string _statusKey = string.Empty;
    private string _busyTextKey = "BleSavingStatus";
    private string _busyText = string.Empty;
    private string _portionSize = "5";
    private string _startingVolume = string.Empty;

    public ComTdTankCalibrationSession(
        ComConfiguratorViewModel host,
        Sensor sensor)
    {
        _host = host;
        Address = sensor.Address;
        ModelName = sensor.ModelName;
        SerialText = sensor.SerialText;
        // The model checks use case-sensitive Contains, so a model name written as "td-500" does
        // not match; a status reporting tank table support counts either way.
        SupportsSensorMemory = sensor.Status?.SupportsTankTable == true
            || sensor.ModelName.Contains("TD-500")
            || sensor.ModelName.Contains("TD-600");
        // The lambda reads Address on each command and narrows it to a byte.
        _commands = new ComTdCommands(() => (byte)Address);

        StartNewCommand = new AsyncRelayCommand(StartNewAsync);
        ContinueCommand = new AsyncRelayCommand(ContinueAsync);
        AddPortionCommand = new AsyncRelayCommand(AddPortionAsync);
        DeleteRowCommand = new RelayCommand<TdTankTableRow>(DeleteRow);
        FinishCommand = new AsyncRelayCommand(FinishAsync);
        SelectTableCommand = new RelayCommand(() => SelectedTab = TankCalibrationTab.Table);
        SelectChartCommand = new RelayCommand(() => SelectedTab = TankCalibrationTab.Chart);
        BusyText = LanguageManager.GetString(_busyTextKey);
    }

    /// <summary>
    /// Raised with this session as argument; the session never removes itself.
    /// </summary>
    public event Action<ComTdTankCalibrationSession>? RemoveRequested;

    public ICommand StartNewCommand { get; }
    public ICommand ContinueCommand { get; }
    public ICommand AddPortionCommand { get; }
    public ICommand DeleteRowCommand { get; }
    public ICommand FinishCommand { get; }
    public ICommand SelectTableCommand { get; }
    public ICommand SelectChartCommand { get; }

    public ObservableCollection<TdTankTableRow> Rows { get; } = new();

    public int Address { get; }
    public string ModelName { get; }
    public string SerialText { get; }
    public bool SupportsSensorMemory { get; }
    public string DisplayName => $"{ModelName} #{Address}";

    public string Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    public string BusyText
    {
        get => _busyText;
        private set => SetProperty(ref _busyText, value);
    }

    public bool IsPreparing => Stage == TankCalibrationStage.Preparing;
    public bool ShowFileChoice => Stage == TankCalibrationStage.FileChoice;
    public bool ShowSession => Stage == TankCalibrationStage.Session;
    public bool IsTableTab => SelectedTab == TankCalibrationTab.Table;
    public bool IsChartTab => SelectedTab == TankCalibrationTab.Chart;
    public bool IsFilling => SelectedMode == TankCalibrationMode.Filling;
    public bool IsDraining => SelectedMode == TankCalibrationMode.Draining;
    public bool HasRows => Rows.Count > 0;
    public bool HasFile => !string.IsNullOrWhiteSpace(_filePath);
    public string FileName => string.IsNullOrWhiteSpace(_filePath) ? string.Empty : Path.GetFileName(_filePath);
    public string FileFolder => string.IsNullOrWhiteSpace(_filePath) ? string.Empty : Path.GetDirectoryName(_filePath) ?? string.Empty;
    public bool ShowFastModeNote => false;
    public string FastModeText => string.Empty;

    public string SensorSaveLimitText => SupportsSensorMemory
        ? LanguageManager.GetString("ComTdTankCalibrationSensorLimit")
        : LanguageManager.GetString("ComTdTankTableUnsupported");

    /// <summary>
    /// Needs sensor memory, 1 to 20 rows, and every row readable by TryRead. For example, 21 valid
    /// rows give false, and FinishAsync then reports the too-many-rows key.
    /// </summary>
    public bool CanSaveToSensor =>
        SupportsSensorMemory
        && Rows.Count is > 0 and <= 20
        && Rows.All(row => row.TryRead(out _, out _));

    public bool CanFinish => !IsBusy && HasRows;

    /// <summary>
    /// A PortionSize of "0", "-5" or "abc" makes this false, because the portion must parse and be
    /// positive.
    /// </summary>
    public bool CanAddPortion =>
        !IsBusy
        && HasFile
        && TryParsePortion(out var portion)
        && portion > 0;

    public TankCalibrationStage Stage
    {
        get => _stage;
        private set
        {
            // Derived flags are raised only when the stage actually changes.
            if (!SetProperty(ref _stage, value))
                return;

            OnPropertyChanged(nameof(IsPreparing));
            OnPropertyChanged(nameof(ShowFileChoice));
            OnPropertyChanged(nameof(ShowSession));
            OnPropertyChanged(nameof(ShowFastModeNote));
        }
    }

    public TankCalibrationMode SelectedMode
    {
        get => _selectedMode;
        set
        {
            if (!SetProperty(ref _selectedMode, value))
                return;

            OnPropertyChanged(nameof(IsFilling));
            OnPropertyChanged(nameof(IsDraining));
            OnPropertyChanged(nameof(ModeIndex));
        }
    }

    /// <summary>
    /// Maps Draining to 1 and everything else to 0. Any value other than 1 written by the view
    /// selects Filling.
    /// </summary>
    public int ModeIndex
    {
        get => SelectedMode == TankCalibrationMode.Draining ? 1 : 0;
        set
        {
            var requested = value == 1
                ? TankCalibrationMode.Draining
                : TankCalibrationMode.Filling;

            if (requested == SelectedMode)
                return;

            // Outside a session the mode switches at once; inside one the change needs
            // confirmation.
            if (Stage != TankCalibrationStage.Session)
            {
                SelectedMode = requested;
                return;
            }

            // Fire-and-forget, so the setter returns before the user answers and SelectedMode
            // keeps its old value until then.
            _ = ConfirmModeChangeAsync(requested);
        }
    }

    public TankCalibrationTab SelectedTab
    {
        get => _selectedTab;
        set
        {
            if (!SetProperty(ref _selectedTab, value))
                return;

            OnPropertyChanged(nameof(IsTableTab));
            OnPropertyChanged(nameof(IsChartTab));
        }
    }

    public bool IsBusy
    {
        get => _busy;
        private set
        {
            if (!SetProperty(ref _busy, value))
                return;

            RefreshCanRun();
        }
    }

    public string PortionSize
    {
        get => _portionSize;
        set
        {
            if (!SetProperty(ref _portionSize, value))
                return;

            RefreshCanRun();
        }
    }

    public string StartingVolume
    {
        get => _startingVolume;
        set => SetProperty(ref _startingVolume, value);
    }

    /// <summary>
    /// Proxies the last row's Liters. With no rows the getter yields an empty string and the setter
    /// does nothing; the ordinal check avoids a redundant row change and file write.
    /// </summary>
    public string AddedVolume
    {
        get => Rows.LastOrDefault()?.Liters ?? string.Empty;
        set
        {
            var row = Rows.LastOrDefault();
            if (row is not null && !string.Equals(row.Liters, value, StringComparison.Ordinal))
                row.Liters = value;
        }
    }

    private async Task ConfirmModeChangeAsync(TankCalibrationMode requested)
    {
        var confirmed = await AppBus.RequestTankCalibrationModeChangeConfirmationAsync();
        if (!confirmed)
        {
            // Raising ModeIndex with the mode unchanged lets the bound control read the old index
            // back and revert.
            OnPropertyChanged(nameof(ModeIndex));
            return;
        }

        // Accepting discards the current rows and forgets the file path before returning to
        // FileChoice; the file on disk is left as written.
        SelectedMode = requested;
        RestartSession();
    }

    private void RestartSession()
    {
        ReplaceRows(Array.Empty<TdTankTableRow>());
        _filePath = null;
        RefreshFile();
        StartingVolume = string.Empty;
        Stage = TankCalibrationStage.FileChoice;
        ClearStatus();
    }

    /// <summary>
    /// Only the first call prepares; later calls, including ones after a failed preparation, return
    /// without doing anything.
    /// </summary>
    public async Task EnsurePreparedAsync()
    {
        if (_prepared)
            return;

        _prepared = true;
        await PrepareAsync();
    }

    private async Task PrepareAsync()
    {
        Stage = TankCalibrationStage.Preparing;
        IsBusy = true;
        try
        {
            // The host is pointed at this sensor first, so the unlock and the status read below
            // apply to it.
            if (_host.SelectedSensor?.Address != Address)
            {
                var sensor = _host.Sensors.FirstOrDefault(s => s.Address == Address);
                if (sensor is not null)
                    _host.SelectedSensor = sensor;
            }

            if (!await _host.EnsureUnlockedAsync())
            {
                RemoveRequested?.Invoke(this);
                return;
            }

            // Copies the host's session password after unlocking so this session's commands carry
            // the same value.
            _commands.SessionPassword = _host.Commands.SessionPassword;
            if (!await AppBus.RequestComTankCalibrationSetupConfirmationAsync())
            {
                RemoveRequested?.Invoke(this);
                return;
            }

            var status = _host.CurrentStatus;
            // Clears bit 0x40 of the current mode byte, e.g. 0x45 becomes 0x05. With no status the
            // byte is 0, thermal compensation defaults on, median filtering off and smoothing off.
            // The fourth argument passed to SetModeAsync is 0.
            var modeByte = (byte)((status?.ModeByte ?? 0) & ~0x40);
            var thermal = status?.ThermalCompensation ?? true;
            var median = status?.MedianFiltration ?? false;
            var smoothness = status is not null && (status.SmoothingByte & 0x10) != 0;
            var result = await _commands.SetModeAsync(modeByte, thermal, median, 0, smoothness);
            // NoAnswer and every other failure map to different status keys, and the session then
            // asks to be removed.
            if (result != ComTdCommandResult.Succeeded)
            {
                SetStatus(result == ComTdCommandResult.NoAnswer
                    ? "BleSettingsNoAnswer"
                    : "BleSettingsRefused");
                RemoveRequested?.Invoke(this);
                return;
            }

            // Re-reads the host's status so it reflects the mode just written.
            await _host.RefreshSelectedSensorAsync();
            Stage = TankCalibrationStage.FileChoice;
            ClearStatus();
        }
        finally
        {
            // Runs on every path, including the early returns after refusals.
            IsBusy = false;
        }
    }

    private async Task StartNewAsync()
    {
        // Draining needs a non-negative integer starting volume before any file is chosen; Filling
        // ignores StartingVolume here.
        if (SelectedMode == TankCalibrationMode.Draining && !TryParseStartingVolume(out var startingVolume))
        {
            SetStatus("BleTankCalibrationInvalidNumber");
            return;
        }

        var path = await AppBus.RequestTankCalibrationNewFileAsync(DefaultSessionFileName());
        // A cancelled file dialog leaves the stage, rows and path unchanged.
        if (string.IsNullOrWhiteSpace(path))
            return;

        _filePath = path;
        RefreshFile();
        ReplaceRows(Array.Empty<TdTankTableRow>());
        // May set a no-answer status and return "0", but ClearStatus below erases that message.
        var level = await CurrentLevelTextAsync();
        const int zero = 0;
        // The first row pairs the current level with the starting volume when draining, or 0
        // liters when filling.
        if (SelectedMode == TankCalibrationMode.Draining && TryParseStartingVolume(out var startLiters))
            AddRow(level, startLiters);
        else
            AddRow(level, zero);

        Stage = TankCalibrationStage.Session;
        // Writes directly instead of through the queue, creating the file with its first row.
        await WriteLiveFileAsync();
        ClearStatus();
    }

    private async Task ContinueAsync()
    {
        var path = await AppBus.RequestTankCalibrationContinueFileAsync();
        if (string.IsNullOrWhiteSpace(path))
            return;

        var extension = Path.GetExtension(path);
        // Only .csv and .txt extensions are accepted, compared case-insensitively.
        if (!string.Equals(extension, ".csv", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(extension, ".txt", StringComparison.OrdinalIgnoreCase))
        {
            SetStatus("BleTankTableImportInvalid");
            return;
        }

        try
        {
            var text = await File.ReadAllTextAsync(path, Encoding.UTF8);
            if (!TdTankTable.TryParseSessionCsv(
                    text,
                    out var rows,
                    out var errorKey))
            {
                // The parser supplies the resource key of its own error.
                SetStatus(errorKey);
                return;
            }

            _filePath = path;
            RefreshFile();
            ReplaceRows(rows);
            Stage = TankCalibrationStage.Session;
            await WriteLiveFileAsync();
            SetStatus("BleTankTableImported");
        }
        catch
        {
            SetStatus("BleTankTableImportInvalid");
        }
    }

    /// <summary>
    /// Works out the next liters value from the last readable row. Filling with a last row of 15
    /// and portion 5 gives 20. Draining with 3 and portion 5 clamps to 0. With no readable last
    /// row, draining uses the starting volume (or 0 if it is invalid) and filling uses the portion
    /// itself.
    /// </summary>
    private async Task AddPortionAsync()
    {
        if (!TryParsePortion(out var portion) || portion <= 0)
        {
            SetStatus("BleTankCalibrationInvalidNumber");
            return;
        }

        var liters = 0;
        var last = Rows.LastOrDefault();
        if (last is not null && last.TryRead(out _, out var previousLiters))
        {
            liters = SelectedMode == TankCalibrationMode.Filling
                ? previousLiters + portion
                : Math.Max(0, previousLiters - portion);
        }
        else
        {
            if (SelectedMode == TankCalibrationMode.Draining && TryParseStartingVolume(out var initial))
                liters = initial;
            else if (SelectedMode == TankCalibrationMode.Filling)
                liters = portion;
        }

        // The level is read after the liters value is computed, so the row pairs the current level
        // with the new total.
        AddRow(await CurrentLevelTextAsync(), liters);
        await QueueLiveWriteAsync();
    }

    /// <summary>
    /// Ignores null and rows no longer in the collection. After a removal the remaining rows are
    /// renumbered from 1 and the file is rewritten in the background.
    /// </summary>
    private void DeleteRow(TdTankTableRow? row)
    {
        if (row is null || !Rows.Remove(row))
            return;

        row.PropertyChanged -= OnRowPropertyChanged;
        ReindexRows();
        RefreshRowsChanged();
        _ = QueueLiveWriteAsync();
    }

    private async Task FinishAsync()
    {
        // The dialog is told whether saving to the sensor is possible; None means the user
        // cancelled.
        var choice = await AppBus.RequestTankCalibrationFinishChoiceAsync(CanSaveToSensor);
        if (choice == TankCalibrationFinishChoice.None)
            return;

        if (choice == TankCalibrationFinishChoice.CloseOnly)
        {
            RemoveRequested?.Invoke(this);
            return;
        }

        // Covers a save request made while saving is not possible. The key depends on whether the
        // sensor has tank-table memory at all.
        if (!CanSaveToSensor)
        {
            SetStatus(SupportsSensorMemory
                ? "BleTankCalibrationTooManyRows"
                : "ComTdTankTableUnsupported");
            return;
        }

        // The flag delays RemoveRequested until after finally has cleared IsBusy, and failures
        // keep the session open with their status shown.
        var saved = false;
        IsBusy = true;
        try
        {
            var result = await _commands.WriteTankTableAsync(Rows);
            if (result != ComTdCommandResult.Succeeded)
            {
                SetStatus(result == ComTdCommandResult.NoAnswer
                    ? "BleSettingsNoAnswer"
                    : "BleSettingsRefused");
                return;
            }

            SetStatus("BleTankTableSaved");
            saved = true;
        }
        finally
        {
            IsBusy = false;
        }

        if (saved)
            RemoveRequested?.Invoke(this);
    }

    /// <summary>
    /// Prefers the host's live level when the host is showing this sensor and that text parses as
    /// an integer. Otherwise it reads the status from the sensor, and on no answer it sets a status
    /// and returns "0".
    /// </summary>
    private async Task<string> CurrentLevelTextAsync()
    {
        if (_host.SelectedSensor?.Address == Address
            && int.TryParse(_host.LiveLevel, NumberStyles.Integer, CultureInfo.InvariantCulture, out var shown))
        {
            return shown.ToString(CultureInfo.InvariantCulture);
        }

        var status = await _commands.ReadStatusAsync();
        if (status is null)
        {
            SetStatus("BleSettingsNoAnswer");
            return "0";
        }

        return status.Level.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Replaces invalid file name characters with '_' and joins space-separated parts with single
    /// underscores, so "TD-500  #3" becomes "TD-500_#3". A local-time stamp and ".csv" are then
    /// appended.
    /// </summary>
    private string DefaultSessionFileName()
    {
        var safeModel = string.IsNullOrWhiteSpace(DisplayName)
            ? LanguageManager.GetString("CardTankCalibration")
            : DisplayName;
        foreach (var invalid in Path.GetInvalidFileNameChars())
            safeModel = safeModel.Replace(invalid, '_');
        safeModel = string.Join("_", safeModel.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        var timestamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture);
        return safeModel + "_" + timestamp + ".csv";
    }

    private void AddRow(string level, int liters)
    {
        // Indexes are 1-based and follow the current count; the handler is attached after the
        // initializer, so setting these properties raises nothing through it.
        var row = new TdTankTableRow
        {
            Index = Rows.Count + 1,
            Level = level,
            Liters = liters.ToString(CultureInfo.InvariantCulture)
        };
        row.PropertyChanged += OnRowPropertyChanged;
        Rows.Add(row);
        RefreshRowsChanged();
    }

    /// <summary>
    /// Builds fresh row objects instead of adopting the given ones, so only rows this session
    /// created carry its handler. Source indexes are ignored and numbering restarts at 1.
    /// </summary>
    private void ReplaceRows(IReadOnlyList<TdTankTableRow> rows)
    {
        foreach (var row in Rows)
            row.PropertyChanged -= OnRowPropertyChanged;

        _suppressLiveWrite = true;
        Rows.Clear();
        foreach (var source in rows)
        {
            var row = new TdTankTableRow
            {
                Index = Rows.Count + 1,
                Level = source.Level,
                Liters = source.Liters
            };
            row.PropertyChanged += OnRowPropertyChanged;
            Rows.Add(row);
        }
        _suppressLiveWrite = false;
        RefreshRowsChanged();
    }

    private void ReindexRows()
    {
        for (var index = 0; index < Rows.Count; index++)
            Rows[index].Index = index + 1;
    }

    /// <summary>
    /// Only the last row is flagged, so a removal or a rebuild moves the flag to the new tail.
    /// </summary>
    private void MarkCurrentRow()
    {
        for (var index = 0; index < Rows.Count; index++)
            Rows[index].IsCurrent = index == Rows.Count - 1;
    }

    private void OnRowPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Index and IsCurrent changes are filtered out, so renumbering and MarkCurrentRow do not
        // trigger file writes.
        if (e.PropertyName is nameof(TdTankTableRow.Level) or nameof(TdTankTableRow.Liters) or nameof(TdTankTableRow.IsValid))
        {
            RefreshRowsChanged();
            if (!_suppressLiveWrite)
                _ = QueueLiveWriteAsync();
        }
    }

    /// <summary>
    /// If a write is already running, this call only sets the pending flag. The running loop then
    /// writes once more from the latest Rows, so a burst of edits costs at most one extra write
    /// after the current one.
    /// </summary>
    private async Task QueueLiveWriteAsync()
    {
        if (string.IsNullOrWhiteSpace(_filePath))
            return;

        if (_liveWriteInFlight)
        {
            _pendingLiveWrite = true;
            return;
        }

        _liveWriteInFlight = true;
        try
        {
            do
            {
                _pendingLiveWrite = false;
                await WriteLiveFileAsync();
            }
            while (_pendingLiveWrite);
        }
        finally
        {
            _liveWriteInFlight = false;
        }
    }

    private async Task WriteLiveFileAsync()
    {
        if (string.IsNullOrWhiteSpace(_filePath))
            return;

        try
        {
            // Each write replaces the whole file with the CSV form of all rows.
            await File.WriteAllTextAsync(
                _filePath,
                TdTankTable.ToSessionCsv(Rows),
                Encoding.UTF8);
        }
        catch
        {
            SetStatus("TankCalibrationSaveFailed");
        }
    }

    /// <summary>
    /// The Integer style allows a leading sign, so "-5" parses; callers then reject values of zero
    /// or below.
    /// </summary>
    private bool TryParsePortion(out int portion) =>
        int.TryParse(PortionSize.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out portion);

    /// <summary>
    /// Decimals such as "12.5" fail, as do negative values.
    /// </summary>
    private bool TryParseStartingVolume(out int startingVolume) =>
        int.TryParse(StartingVolume.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out startingVolume)
        && startingVolume >= 0;

    private void SetStatus(string key)
    {
        _statusKey = key;
        Status = LanguageManager.GetString(key);
    }

    private void ClearStatus()
    {
        _statusKey = string.Empty;
        Status = string.Empty;
    }

    private void RefreshFile()
    {
        OnPropertyChanged(nameof(HasFile));
        OnPropertyChanged(nameof(FileName));
        OnPropertyChanged(nameof(FileFolder));
        RefreshCanRun();
    }

    /// <summary>
    /// MarkCurrentRow runs first so the tail flag is correct before the dependent properties are
    /// raised.
    /// </summary>
    private void RefreshRowsChanged()
    {
        MarkCurrentRow();
        OnPropertyChanged(nameof(AddedVolume));
        OnPropertyChanged(nameof(HasRows));
        OnPropertyChanged(nameof(CanSaveToSensor));
        OnPropertyChanged(nameof(CanFinish));
        OnPropertyChanged(nameof(SensorSaveLimitText));
    }

    private void RefreshCanRun()
    {
        OnPropertyChanged(nameof(CanAddPortion));
        OnPropertyChanged(nameof(CanFinish));
    }

    /// <summary>
    /// Looks the stored keys up again so Status and BusyText follow the current language; an empty
    /// status key leaves Status as it is.
    /// </summary>
    public void RefreshTexts()
    {
        OnPropertyChanged(nameof(DisplayName));
        OnPropertyChanged(nameof(SensorSaveLimitText));
        OnPropertyChanged(nameof(FastModeText));
        if (_statusKey.Length > 0)
            Status = LanguageManager.GetString(_statusKey);
        if (_busyTextKey.Length > 0)
            BusyText = LanguageManager.GetString(_busyTextKey);
    }

    /// <summary>
    /// Only detaches the row handlers; the session file and subscribers to RemoveRequested are left
    /// alone.
    /// </summary>
    public void Dispose()
    {
        foreach (var row in Rows)
            row.PropertyChanged -= OnRowPropertyChanged;
    }
}
