/*
 * Edits a TD tank table made of rows with Level and Liters values. The table can be read from the
 * sensor, written back in segments, imported from a CSV or text file and exported to CSV. Rows
 * start from TdTankTable.EmptyRows and are always replaced as a whole. Each row's changes are
 * tracked so that Save and Export follow whether the rows are usable. Device operations first
 * require the host to be unlocked and then set IsBusy, which turns every Can flag off. Status and
 * busy texts keep their localization key so RefreshTexts can translate them again.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using ValraDor.Modules;

namespace ValraDor.MVVM.ViewModels;

public sealed class BleTdTankTableViewModel : ViewModelBase, ILocalizedPane, IDisposable
{
    private readonly BleTdCommands _commands;
    private readonly BleConfiguratorViewModel _host;
    private bool _busy;
    private string _status = string.Empty;
    private string _statusKey = string.Empty;
    // Ladetext kann ein Lokalisierungsschlüssel sein (Lesen) oder fertig formatiert
    // (Speichern-Segment), daher zweigleisig wie der Einstellungsdialog.
    private string _busyTextKey = "BleTankTableReading";
    private string _busyText = string.Empty;

    public ObservableCollection<TdTankTableRow> Rows { get; } = [];

    public BleTdTankTableViewModel(BleTdCommands commands, BleConfiguratorViewModel host)
    {
        _commands = commands;
        _host = host;
        ReadCommand = new AsyncRelayCommand(ReadAsync);
        SaveCommand = new AsyncRelayCommand(SaveAsync);
        ImportCommand = new AsyncRelayCommand(ImportAsync);
        ExportCommand = new AsyncRelayCommand(ExportAsync);
        CompleteCommand = new RelayCommand(() => _host.ClosePane());
        BackCommand = new RelayCommand(() => _host.ClosePane());
        ReplaceRows(TdTankTable.EmptyRows());
        // Starts with the reading text, because _busyTextKey is initialised to the reading key.
        BusyText = LanguageManager.GetString(_busyTextKey);
    }

    public ICommand ReadCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand ImportCommand { get; }
    public ICommand ExportCommand { get; }
    public ICommand CompleteCommand { get; }
    public ICommand BackCommand { get; }

    public string TitleKey => "BleTankCalibrationTable";
    public string Title => LanguageManager.GetString(TitleKey);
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

    public bool IsBusy
    {
        get => _busy;
        private set
        {
            // Every change of the busy state raises all four Can flags again.
            if (SetProperty(ref _busy, value))
                RefreshCanRun();
        }
    }
    public bool CanRead => !IsBusy;
    public bool CanImport => !IsBusy;
    /// <summary>
    /// Also depends on row contents, which is why OnRowPropertyChanged raises it again.
    /// </summary>
    public bool CanSave => !IsBusy && TdTankTable.HasUsableRows(Rows);
    public bool CanExport => !IsBusy && TdTankTable.HasUsableRows(Rows);

    private async Task ReadAsync()
    {
        // A refused unlock returns silently, without setting any status.
        if (!await _host.EnsureUnlockedAsync()) return;
        IsBusy = true;
        _busyTextKey = "BleTankTableReading";
        BusyText = LanguageManager.GetString(_busyTextKey);
        try
        {
            var result = await _commands.ReadTankTableAsync();
            if (!result.IsSuccess)
            {
                // A refusal by the sensor and a missing answer get different messages.
                SetStatus(result.IsRefusal ? "BleSettingsRefused" : "BleSettingsNoAnswer");
                return;
            }
            // A null result means the message could not be turned into rows, and the current table
            // is left unchanged.
            var rows = TdTankTable.FromMessage(result.Message);
            if (rows is null)
            {
                SetStatus("BleTankTableReadInvalid");
                return;
            }
            ReplaceRows(rows);
            SetStatus("BleTankTableReadDone");
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task SaveAsync()
    {
        // Checked before unlocking, so an unusable table never triggers an unlock request. It
        // reuses the import-invalid message.
        if (!TdTankTable.HasUsableRows(Rows))
        {
            SetStatus("BleTankTableImportInvalid");
            return;
        }
        if (!await _host.EnsureUnlockedAsync()) return;
        IsBusy = true;
        var saved = false;
        try
        {
            // Speicherabschnitte nicht von einer GA des Hauptliveblocks unterbrechen lassen.
            using (_host.SuspendGaRefresh())
            {
                // Rows are padded by PadForSensor before writing. The per-segment callback formats
                // segment and total into BusyText and empties _busyTextKey, so RefreshTexts cannot
                // replace the progress text with a stale key.
                var result = await _commands.WriteTankTableAsync(
                    TdTankTable.PadForSensor(Rows),
                    (segment, total) =>
                    {
                        // Fortschrittsmeldung: Text direkt formatieren.
                        _busyTextKey = string.Empty;
                        BusyText = string.Format(
                            CultureInfo.CurrentCulture,
                            LanguageManager.GetString("BleTankTableSavingSegment"),
                            segment, total);
                    });
                SetStatus(result.IsSuccess
                    ? "BleTankTableSaved"
                    : result.IsRefusal ? "BleSettingsRefused" : "BleSettingsNoAnswer");
                saved = result.IsSuccess;
            }
            // Runs after the using block has lifted the GA suspension, and only after a successful
            // write.
            if (saved) await _host.RequestGaAsync();
        }
        finally
        {
            // _busyTextKey stays empty after a save, and ReadAsync sets it again before reading.
            IsBusy = false;
        }
    }

    private async Task ImportAsync()
    {
        var path = await AppBus.RequestTankTableImportFileAsync();
        if (string.IsNullOrWhiteSpace(path)) return;
        var extension = Path.GetExtension(path);
        // The extension check ignores case, so a path ending in .CSV is accepted.
        if (!string.Equals(extension, ".csv", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(extension, ".txt", StringComparison.OrdinalIgnoreCase))
        {
            SetStatus("BleTankTableImportInvalid");
            return;
        }
        try
        {
            var content = await File.ReadAllTextAsync(path, Encoding.UTF8);
            // On failure, TryParseCsv supplies the status key that is shown.
            if (!TdTankTable.TryParseCsv(content, out var rows, out var status))
            {
                SetStatus(status);
                return;
            }
            ReplaceRows(rows);
            SetStatus("BleTankTableImported");
        }
        catch
        {
            // Any exception while reading or parsing the file is reported as an invalid import.
            SetStatus("BleTankTableImportInvalid");
        }
    }

    private async Task ExportAsync()
    {
        if (!TdTankTable.HasUsableRows(Rows))
        {
            SetStatus("BleTankTableImportInvalid");
            return;
        }
        var path = await AppBus.RequestTankTableExportFileAsync();
        if (string.IsNullOrWhiteSpace(path)) return;
        try
        {
            // Written as UTF-8 with a byte order mark, because UTF8Encoding(true) emits one.
            await File.WriteAllTextAsync(path, TdTankTable.ToCsv(Rows), new UTF8Encoding(true));
            SetStatus("BleTankTableExported");
        }
        catch
        {
            SetStatus("BleTankTableExportInvalid");
        }
    }

    private void ReplaceRows(System.Collections.Generic.IReadOnlyList<TdTankTableRow> rows)
    {
        // Detaches the old rows before clearing, so discarded rows no longer trigger
        // RefreshCanRun.
        foreach (var row in Rows)
            row.PropertyChanged -= OnRowPropertyChanged;
        Rows.Clear();
        foreach (var row in rows)
        {
            row.PropertyChanged += OnRowPropertyChanged;
            Rows.Add(row);
        }
        // Save and Export availability depends on the new rows, so all Can flags are raised again.
        RefreshCanRun();
    }

    private void OnRowPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only changes to Level, Liters or IsValid affect whether the table is usable.
        if (e.PropertyName is nameof(TdTankTableRow.Level) or nameof(TdTankTableRow.Liters) or nameof(TdTankTableRow.IsValid))
            RefreshCanRun();
    }

    private void SetStatus(string key)
    {
        _statusKey = key;
        Status = LanguageManager.GetString(key);
    }

    private void RefreshCanRun()
    {
        OnPropertyChanged(nameof(CanRead));
        OnPropertyChanged(nameof(CanImport));
        OnPropertyChanged(nameof(CanSave));
        OnPropertyChanged(nameof(CanExport));
    }

    public void RefreshTexts()
    {
        OnPropertyChanged(nameof(Title));
        // Translates the status again only when it was set from a key.
        if (_statusKey.Length > 0)
            Status = LanguageManager.GetString(_statusKey);
        if (_busyTextKey.Length > 0)
            BusyText = LanguageManager.GetString(_busyTextKey);
    }

    public void Dispose()
    {
        // Only detaches the row handlers; the host configurator is left untouched.
        foreach (var row in Rows)
            row.PropertyChanged -= OnRowPropertyChanged;
    }
}
