/*
 * Runs one tank calibration session against the connected sensor. PrepareAsync unlocks the sensor,
 * switches it to a plain measuring setup and turns on fast calibration, then moves to a file
 * choice. The user then starts a new CSV file or continues an existing one, and adds rows that
 * pair the sensor's current level with a litre count. Every edit to a row's level, litres or
 * validity rewrites the session file through a single coalescing writer, so the file on disk
 * follows the table. Finish either writes the table to the sensor or just closes. Closing always
 * goes through RemoveRequested, which is also raised when the host abandons the connection, and
 * Dispose unhooks every handler.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ValraDor.Modules;

namespace ValraDor.MVVM.ViewModels;

/// <summary>
/// The owner is expected to listen to RemoveRequested and call Dispose, because the constructor
/// subscribes to a Host event.
/// </summary>
public sealed class TankCalibrationSession : ViewModelBase, IDisposable
{
    private readonly BleTdCommands _commands;
    private string? _filePath;
    private bool _busy;
    /// <summary>
    /// The next two flags make QueueLiveWriteAsync run at most one file write at a time and fold
    /// any requests that arrive during it into one follow-up write.
    /// </summary>
    private bool _liveWriteInFlight;
    private bool _pendingLiveWrite;
    /// <summary>
    /// Set only while ReplaceRows rebuilds the collection, so row change events raised then do not
    /// start file writes.
    /// </summary>
    private bool _suppressLiveWrite;
    private TankCalibrationStage _stage;
    private TankCalibrationMode _selectedMode;
    private TankCalibrationTab _selectedTab;
    private string _status = string.Empty;
    /// <summary>
    /// The key behind Status is kept so RefreshTexts can translate the current message again after
    /// a language change.
    /// </summary>
    private string _statusKey = string.Empty;
    /// <summary>
    /// An empty key means BusyText holds formatted progress text, which RefreshTexts must not
    /// overwrite.
    /// </summary>
    private string _busyTextKey = "BleSavingStatus";
    private string _busyText = string.Empty;
    private string _portionSize = "5";
    private string _startingVolume = string.Empty;

    public ObservableCollection<TdTankTableRow> Rows { get; } = [];

    public TankCalibrationSession(BleConfiguratorViewModel host)
    {
        Host = host;
        _commands = host.Commands;
        StartNewCommand = new AsyncRelayCommand(StartNewAsync);
        ContinueCommand = new AsyncRelayCommand(ContinueAsync);
        AddPortionCommand = new AsyncRelayCommand(AddPortionAsync);
        DeleteRowCommand = new RelayCommand<TdTankTableRow>(DeleteRow);
        FinishCommand = new AsyncRelayCommand(FinishAsync);
        SelectTableCommand = new RelayCommand(() => SelectedTab = TankCalibrationTab.Table);
        SelectChartCommand = new RelayCommand(() => SelectedTab = TankCalibrationTab.Chart);
        // Dispose removes this handler again.
        Host.ConnectionAbandoned += OnHostConnectionAbandoned;
        BusyText = LanguageManager.GetString(_busyTextKey);
    }

    public BleConfiguratorViewModel Host { get; }
    public event Action<TankCalibrationSession>? RemoveRequested;
    public ICommand StartNewCommand { get; }
    public ICommand ContinueCommand { get; }
    public ICommand AddPortionCommand { get; }
    public ICommand DeleteRowCommand { get; }
    public ICommand FinishCommand { get; }
    public ICommand SelectTableCommand { get; }
    public ICommand SelectChartCommand { get; }
    public string DisplayName => Host.ConnectedName;
    public string Status { get => _status; private set => SetProperty(ref _status, value); }
    public string BusyText { get => _busyText; private set => SetProperty(ref _busyText, value); }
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
    public bool ShowFastModeNote => Stage != TankCalibrationStage.Preparing;
    public string FastModeText => LanguageManager.GetString("BleFastTankCalibrationActive");
    public string SensorSaveLimitText => LanguageManager.GetString("BleTankCalibrationSensorLimit");
    /// <summary>
    /// Example: 50 valid rows allow a sensor save, but 51 rows, or any row that fails the session
    /// check, do not.
    /// </summary>
    public bool CanSaveToSensor => Rows.Count is > 0 and <= 50 && TdTankTable.AllRowsValidForSession(Rows);
    public bool CanFinish => !IsBusy && HasRows;
    /// <summary>
    /// PortionSize is trimmed and parsed as an invariant integer, so " 5 " enables adding, while
    /// "0", "-2" or "5.5" do not.
    /// </summary>
    public bool CanAddPortion => !IsBusy && HasFile && TryParsePortion(out var portion) && portion > 0;

    public TankCalibrationStage Stage
    {
        get => _stage;
        private set
        {
            // SetProperty returns false when the value is unchanged, which skips the dependent
            // notifications.
            if (!SetProperty(ref _stage, value)) return;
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
            if (!SetProperty(ref _selectedMode, value)) return;
            OnPropertyChanged(nameof(IsFilling));
            OnPropertyChanged(nameof(IsDraining));
            OnPropertyChanged(nameof(ModeIndex));
        }
    }

    /// <summary>
    /// Maps the mode to 0 (Filling) or 1 (Draining) for a two-item selector, and any value other
    /// than 1 means Filling. Before a session exists the mode changes at once. During a session the
    /// change waits for a confirmation, because accepting it discards the current table.
    /// </summary>
    public int ModeIndex
    {
        get => SelectedMode == TankCalibrationMode.Draining ? 1 : 0;
        set
        {
            var requested = value == 1 ? TankCalibrationMode.Draining : TankCalibrationMode.Filling;
            if (requested == SelectedMode) return;
            if (Stage != TankCalibrationStage.Session)
            {
                SelectedMode = requested;
                return;
            }

            // The setter returns without changing SelectedMode, so a bound selector keeps showing
            // the new index until ConfirmModeChangeAsync either applies it or re-raises ModeIndex.
            _ = ConfirmModeChangeAsync(requested);
        }
    }

    public TankCalibrationTab SelectedTab
    {
        get => _selectedTab;
        set
        {
            if (!SetProperty(ref _selectedTab, value)) return;
            OnPropertyChanged(nameof(IsTableTab));
            OnPropertyChanged(nameof(IsChartTab));
        }
    }

    public bool IsBusy { get => _busy; private set { if (SetProperty(ref _busy, value)) RefreshCanRun(); } }

    public string PortionSize
    {
        get => _portionSize;
        set { if (SetProperty(ref _portionSize, value)) RefreshCanRun(); }
    }

    public string StartingVolume
    {
        get => _startingVolume;
        set => SetProperty(ref _startingVolume, value);
    }

    /// <summary>
    /// Exposes the litres of the last row. With no rows the getter returns an empty string and the
    /// setter does nothing. The ordinal check avoids setting an equal value, which would raise a
    /// row change and start a file write.
    /// </summary>
    public string AddedVolume
    {
        get => Rows.LastOrDefault()?.Liters ?? string.Empty;
        set
        {
            var current = Rows.LastOrDefault();
            if (current != null && !string.Equals(current.Liters, value, StringComparison.Ordinal))
                current.Liters = value;
        }
    }

    /// <summary>
    /// The steps run in order: unlock, user confirmation, mode write, fast calibration, then a
    /// Host.RequestGaAsync call, and only after all of them does the stage become FileChoice. A
    /// declined unlock or confirmation returns Aborted with no status. A failed sensor write
    /// returns Failed with a refused or no-answer status. IsBusy is reset in every case.
    /// </summary>
    public async Task<TankCalibrationPrepareResult> PrepareAsync()
    {
        IsBusy = true;
        _busyTextKey = "BleTankCalibrationPreparing";
        BusyText = LanguageManager.GetString(_busyTextKey);
        try
        {
            if (!await Host.EnsureUnlockedAsync(false)) return TankCalibrationPrepareResult.Aborted;
            if (!await AppBus.RequestTankCalibrationSetupConfirmationAsync()) return TankCalibrationPrepareResult.Aborted;

            // TW keeps its own mode word: only its litres flag and filtration change.
            var result = Host.IsWiredFls
                ? await _commands.SetTwModeAsync(Host.TwMode with { ConvertToLitres = false, Filtration = 0 })
                : await _commands.SetModeAsync(Host.Mode with { Algorithm = TdCalcAlgorithm.Standard, Filtration = 0 });
            if (!result.IsSuccess)
            {
                SetStatus(result.IsRefusal ? "BleSettingsRefused" : "BleSettingsNoAnswer");
                return TankCalibrationPrepareResult.Failed;
            }

            // Fast calibration is enabled only after the mode write succeeded.
            result = await Host.EnableFastTankCalibrationForSessionAsync();
            if (!result.IsSuccess)
            {
                SetStatus(result.IsRefusal ? "BleSettingsRefused" : "BleSettingsNoAnswer");
                return TankCalibrationPrepareResult.Failed;
            }

            await Host.RequestGaAsync();
            Stage = TankCalibrationStage.FileChoice;
            ClearStatus();
            return TankCalibrationPrepareResult.Ready;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// If the user declines, re-raising ModeIndex makes the bound selector read the unchanged mode
    /// and snap back. If the user accepts, the session restarts empty in the new mode.
    /// </summary>
    private async Task ConfirmModeChangeAsync(TankCalibrationMode requested)
    {
        if (!await AppBus.RequestTankCalibrationModeChangeConfirmationAsync())
        {
            OnPropertyChanged(nameof(ModeIndex));
            return;
        }
        SelectedMode = requested;
        RestartSession();
    }

    /// <summary>
    /// Clearing the path stops live writes to the previous file, and that file is left on disk as
    /// it is.
    /// </summary>
    private void RestartSession()
    {
        ReplaceRows([]);
        _filePath = null;
        RefreshFile();
        StartingVolume = string.Empty;
        Stage = TankCalibrationStage.FileChoice;
        ClearStatus();
    }

    /// <summary>
    /// In Draining mode the starting volume must be a non-negative integer before the save dialog
    /// opens. The first row takes the sensor's current level, with the starting volume as litres in
    /// Draining mode or 0 otherwise. Example: Draining, starting volume 120, level 345 gives row 1
    /// with Level "345" and Liters "120". The file is written at once, so it exists even with this
    /// one row. A cancelled dialog returns an empty path and leaves the session unchanged.
    /// </summary>
    private async Task StartNewAsync()
    {
        if (SelectedMode == TankCalibrationMode.Draining &&
            !TryParseStartingVolume(out _))
        {
            SetStatus("BleTankCalibrationInvalidNumber");
            return;
        }

        var path = await AppBus.RequestTankCalibrationNewFileAsync(DefaultSessionFileName());
        if (string.IsNullOrWhiteSpace(path)) return;

        _filePath = path;
        RefreshFile();
        ReplaceRows([]);
        if (SelectedMode == TankCalibrationMode.Draining &&
            TryParseStartingVolume(out var startingVolume))
            AddRow(CurrentLevelText(), startingVolume);
        else
            AddRow(CurrentLevelText(), 0);

        Stage = TankCalibrationStage.Session;
        await WriteLiveFileAsync();
        ClearStatus();
    }

    /// <summary>
    /// Accepts only .csv or .txt, compared case-insensitively. A parse failure shows the parser's
    /// error string as a status key. Any exception while reading or loading also ends in the
    /// invalid-import status. After a successful load the file is written back in session format.
    /// </summary>
    private async Task ContinueAsync()
    {
        var path = await AppBus.RequestTankCalibrationContinueFileAsync();
        if (string.IsNullOrWhiteSpace(path)) return;
        var extension = Path.GetExtension(path);
        if (!string.Equals(extension, ".csv", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(extension, ".txt", StringComparison.OrdinalIgnoreCase))
        {
            SetStatus("BleTankTableImportInvalid");
            return;
        }

        try
        {
            var csv = await File.ReadAllTextAsync(path, Encoding.UTF8);
            if (!TdTankTable.TryParseSessionCsv(csv, out var rows, out var error))
            {
                SetStatus(error);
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
    /// Litres come from the previous row. Filling adds the portion, and Draining subtracts it with
    /// a floor of 0. Example: with 12 previous litres and a portion of 5, Filling gives 17 and
    /// Draining gives 7, while 3 previous litres in Draining gives 0. If there is no readable
    /// previous row, Draining uses the starting volume and Filling uses the portion. Otherwise the
    /// litres stay 0.
    /// </summary>
    private async Task AddPortionAsync()
    {
        if (!TryParsePortion(out var portion) || portion <= 0)
        {
            SetStatus("BleTankCalibrationInvalidNumber");
            return;
        }
        var nextLiters = 0;
        var previous = Rows.LastOrDefault();
        if (previous != null && previous.TryRead(out _, out var previousLiters))
            nextLiters = SelectedMode == TankCalibrationMode.Filling ? previousLiters + portion : Math.Max(0, previousLiters - portion);
        else if (SelectedMode == TankCalibrationMode.Draining &&
                 TryParseStartingVolume(out var startingVolume))
            nextLiters = startingVolume;
        else if (SelectedMode == TankCalibrationMode.Filling)
            nextLiters = portion;
        AddRow(CurrentLevelText(), nextLiters);
        await QueueLiveWriteAsync();
    }

    /// <summary>
    /// Remaining rows are renumbered from 1, so indices stay contiguous after a deletion.
    /// </summary>
    private void DeleteRow(TdTankTableRow? row)
    {
        if (row == null || !Rows.Remove(row)) return;
        row.PropertyChanged -= OnRowPropertyChanged;
        ReindexRows();
        RefreshRowsChanged();
        _ = QueueLiveWriteAsync();
    }

    /// <summary>
    /// Cancel does nothing. CloseOnly removes the session without touching the sensor, and the
    /// session file stays as written. A save checks the row limit again and unlocks the sensor. It
    /// then writes the padded table while Host.SuspendGaRefresh is held, and calls
    /// Host.RequestGaAsync only after that scope is disposed. On failure the session stays open
    /// with a status. On success RemoveRequested is raised after IsBusy has returned to false.
    /// </summary>
    private async Task FinishAsync()
    {
        var choice = await AppBus.RequestTankCalibrationFinishChoiceAsync(CanSaveToSensor);
        if (choice == TankCalibrationFinishChoice.Cancel) return;
        if (choice == TankCalibrationFinishChoice.CloseOnly)
        {
            RemoveRequested?.Invoke(this);
            return;
        }
        if (!CanSaveToSensor)
        {
            SetStatus("BleTankCalibrationTooManyRows");
            return;
        }
        if (!await Host.EnsureUnlockedAsync(false)) return;

        var saved = false;
        IsBusy = true;
        try
        {
            using (Host.SuspendGaRefresh())
            {
                var result = await _commands.WriteTankTableAsync(TdTankTable.PadForSensor(Rows), (segment, total) =>
                {
                    // Clearing the key stops RefreshTexts from replacing the segment progress with
                    // a fixed text.
                    _busyTextKey = string.Empty;
                    BusyText = string.Format(CultureInfo.CurrentCulture,
                        LanguageManager.GetString("BleTankTableSavingSegment"), segment, total);
                });
                if (!result.IsSuccess)
                {
                    SetStatus(result.IsRefusal ? "BleSettingsRefused" : "BleSettingsNoAnswer");
                    return;
                }
            }
            await Host.RequestGaAsync();
            SetStatus("BleTankTableSaved");
            saved = true;
        }
        finally { IsBusy = false; }
        if (saved) RemoveRequested?.Invoke(this);
    }

    /// <summary>
    /// Normalises Host.LevelText to an invariant integer string. Text that does not parse as an
    /// integer, such as "12.5" or an empty string, becomes "0".
    /// </summary>
    private string CurrentLevelText()
    {
        return int.TryParse(Host.LevelText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var level)
            ? level.ToString(CultureInfo.InvariantCulture)
            : "0";
    }

    /// <summary>
    /// Characters that are invalid in file names become '_', and runs of spaces collapse into a
    /// single '_'. Example: "Tank  A" becomes "Tank_A", followed by '_', the local time in
    /// yyyy-MM-dd_HH-mm-ss form and ".csv". With no connected name, the localized card title is
    /// used instead.
    /// </summary>
    private string DefaultSessionFileName()
    {
        var name = string.IsNullOrWhiteSpace(Host.ConnectedName) ? LanguageManager.GetString("CardTankCalibration") : Host.ConnectedName;
        foreach (var invalid in Path.GetInvalidFileNameChars()) name = name.Replace(invalid, '_');
        name = string.Join("_", name.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        var timestamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture);
        return name + "_" + timestamp + ".csv";
    }

    /// <summary>
    /// Indices are 1-based and follow the current row count. The handler is attached before the row
    /// is added, so later edits trigger file writes.
    /// </summary>
    private void AddRow(string level, int liters)
    {
        var row = new TdTankTableRow { Index = Rows.Count + 1, Level = level, Liters = liters.ToString(CultureInfo.InvariantCulture) };
        row.PropertyChanged += OnRowPropertyChanged;
        Rows.Add(row);
        RefreshRowsChanged();
    }

    /// <summary>
    /// Builds fresh row instances with sequential indices, so any index in the source is ignored.
    /// The old rows are unhooked first, so they can no longer trigger writes. Callers that keep a
    /// file write it themselves afterwards.
    /// </summary>
    private void ReplaceRows(IReadOnlyList<TdTankTableRow> rows)
    {
        foreach (var row in Rows) row.PropertyChanged -= OnRowPropertyChanged;
        _suppressLiveWrite = true;
        Rows.Clear();
        foreach (var source in rows)
        {
            var row = new TdTankTableRow { Index = Rows.Count + 1, Level = source.Level, Liters = source.Liters };
            row.PropertyChanged += OnRowPropertyChanged;
            Rows.Add(row);
        }
        _suppressLiveWrite = false;
        RefreshRowsChanged();
    }

    private void ReindexRows()
    {
        for (var i = 0; i < Rows.Count; i++) Rows[i].Index = i + 1;
    }

    /// <summary>
    /// Only the last row is flagged as current, and an empty table flags nothing.
    /// </summary>
    private void MarkCurrentRow()
    {
        for (var i = 0; i < Rows.Count; i++)
            Rows[i].IsCurrent = i == Rows.Count - 1;
    }

    /// <summary>
    /// Only level, litres and validity changes count. Changes to Index or IsCurrent, which
    /// ReindexRows and MarkCurrentRow set, therefore never start a write or a refresh loop.
    /// </summary>
    private void OnRowPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(TdTankTableRow.Level) or nameof(TdTankTableRow.Liters) or nameof(TdTankTableRow.IsValid))
        {
            RefreshRowsChanged();
            if (!_suppressLiveWrite) _ = QueueLiveWriteAsync();
        }
    }

    /// <summary>
    /// If a write is already running, the request only sets the pending flag. The running loop then
    /// writes once more with the latest rows. Example: three edits during one write lead to one
    /// extra write, not three.
    /// </summary>
    private async Task QueueLiveWriteAsync()
    {
        if (string.IsNullOrWhiteSpace(_filePath)) return;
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
            } while (_pendingLiveWrite);
        }
        finally { _liveWriteInFlight = false; }
    }

    /// <summary>
    /// The whole file is rewritten from Rows each time. A failure only sets a status, and the rows
    /// in memory are kept.
    /// </summary>
    private async Task WriteLiveFileAsync()
    {
        if (string.IsNullOrWhiteSpace(_filePath)) return;
        try { await File.WriteAllTextAsync(_filePath, TdTankTable.ToSessionCsv(Rows), Encoding.UTF8); }
        catch { SetStatus("TankCalibrationSaveFailed"); }
    }

    /// <summary>
    /// Signs are accepted here, so callers reject values of zero or below.
    /// </summary>
    private bool TryParsePortion(out int portion) =>
        int.TryParse(PortionSize.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out portion);

    /// <summary>
    /// Negative volumes count as invalid, so an empty or negative starting volume blocks starting a
    /// new Draining session.
    /// </summary>
    private bool TryParseStartingVolume(out int startingVolume) =>
        int.TryParse(StartingVolume.Trim(), NumberStyles.Integer,
            CultureInfo.InvariantCulture, out startingVolume) && startingVolume >= 0;

    /// <summary>
    /// The key is stored so RefreshTexts can translate the status again.
    /// </summary>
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
    /// Only non-empty keys are translated again, so cleared statuses and formatted progress text
    /// stay as they are.
    /// </summary>
    public void RefreshTexts()
    {
        OnPropertyChanged(nameof(DisplayName));
        OnPropertyChanged(nameof(SensorSaveLimitText));
        OnPropertyChanged(nameof(FastModeText));
        if (_statusKey.Length > 0) Status = LanguageManager.GetString(_statusKey);
        if (_busyTextKey.Length > 0) BusyText = LanguageManager.GetString(_busyTextKey);
    }

    private void OnHostConnectionAbandoned() => RemoveRequested?.Invoke(this);

    /// <summary>
    /// Row handlers are removed so the rows no longer call back into this session.
    /// </summary>
    public void Dispose()
    {
        Host.ConnectionAbandoned -= OnHostConnectionAbandoned;
        foreach (var row in Rows) row.PropertyChanged -= OnRowPropertyChanged;
    }

}
