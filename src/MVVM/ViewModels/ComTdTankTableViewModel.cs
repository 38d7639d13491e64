/*
 * Backs a pane that edits a fixed 20-row tank calibration table over a wired connection. Rows can
 * be read from and written to the device through the host's command object, or imported from and
 * exported to a CSV file. Every path that loads rows goes through ReplaceRows, which trims or pads
 * to WiredRowCount, renumbers Index from 1 and subscribes to each row so the Can* flags are
 * re-raised when rows are edited. IsBusy guards device reads and writes. The status is kept as a
 * localization key so RefreshTexts can re-translate it, and Dispose detaches the row handlers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using ValraDor.Modules;

namespace ValraDor.MVVM.ViewModels;

public sealed class ComTdTankTableViewModel : ViewModelBase, ILocalizedPane, IDisposable
{
    /// <summary>
    /// Fixed table length: longer imports are rejected, and shorter row lists are padded with blank
    /// rows.
    /// </summary>
    public const int WiredRowCount = 20;

    private readonly ComConfiguratorViewModel _host;
    private readonly ComTdCommands _commands;
    private bool _busy;
    private string _status = string.Empty;
    /// <summary>
    /// Last status localization key; while it is empty, RefreshTexts leaves Status alone.
    /// </summary>
    private string _statusKey = string.Empty;

    public ObservableCollection<TdTankTableRow> Rows { get; } = [];

    public ComTdTankTableViewModel(ComConfiguratorViewModel host)
    {
        _host = host;
        _commands = host.Commands;
        ReadCommand = new AsyncRelayCommand(ReadAsync);
        SaveCommand = new AsyncRelayCommand(SaveAsync);
        ImportCommand = new AsyncRelayCommand(ImportAsync);
        ExportCommand = new AsyncRelayCommand(ExportAsync);
        BackCommand = new RelayCommand(() => _host.ClosePane());
        // Seeds 20 blank rows numbered 1..20, so the grid is full before any read or import.
        ReplaceRows(Enumerable.Range(1, WiredRowCount)
            .Select(index => new TdTankTableRow { Index = index })
            .ToList());
    }

    public ICommand ReadCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand ImportCommand { get; }
    public ICommand ExportCommand { get; }
    public ICommand BackCommand { get; }
    public string Title => LanguageManager.GetString("BleTankCalibrationTable");
    public string Status { get => _status; private set => SetProperty(ref _status, value); }
    public bool IsBusy
    {
        get => _busy;
        private set
        {
            // SetProperty returns true only on an actual change, so the Can* notifications fire
            // once per busy transition.
            if (SetProperty(ref _busy, value))
                RefreshCanRun();
        }
    }

    public bool SupportsSensorMemory => _host.SupportsTankTable;
    public bool CanRead => !IsBusy && SupportsSensorMemory;
    /// <summary>
    /// Saving also needs TdTankTable.HasUsableRows to accept the rows; edits to a row re-raise this
    /// through OnRowPropertyChanged.
    /// </summary>
    public bool CanSave => !IsBusy && SupportsSensorMemory && TdTankTable.HasUsableRows(Rows);
    public bool CanImport => !IsBusy;
    /// <summary>
    /// Import and export only touch local rows, so they do not depend on sensor-memory support;
    /// export needs at least one row with input.
    /// </summary>
    public bool CanExport => !IsBusy && Rows.Any(r => r.HasInput);

    private async Task ReadAsync()
    {
        if (!SupportsSensorMemory)
        {
            SetStatus("ComTdTankTableUnsupported");
            return;
        }

        IsBusy = true;
        try
        {
            (ComTdCommandResult result, IReadOnlyList<TdTankTableRow>? rows) =
                await _commands.ReadTankTableAsync();
            // On a non-success result or a missing row list, the current rows stay as they are and
            // only the status changes.
            if (result != ComTdCommandResult.Success || rows is null)
            {
                SetStatus(KeyFor(result, "BleTankTableReadDone"));
                return;
            }

            ReplaceRows(rows);
            SetStatus("BleTankTableReadDone");
        }
        finally
        {
            // The finally block clears busy even if the command throws, which re-enables the
            // buttons.
            IsBusy = false;
        }
    }

    private async Task SaveAsync()
    {
        if (!SupportsSensorMemory)
        {
            SetStatus("ComTdTankTableUnsupported");
            return;
        }

        IsBusy = true;
        try
        {
            ComTdCommandResult result = await _commands.WriteTankTableAsync(Rows);
            SetStatus(KeyFor(result, "BleTankTableSaved"));
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task ImportAsync()
    {
        string? path = await AppBus.RequestTankTableImportFileAsync();
        // An empty or whitespace path means no file was chosen, so nothing changes and no status
        // is set.
        if (string.IsNullOrWhiteSpace(path)) return;
        try
        {
            string text = await File.ReadAllTextAsync(path, Encoding.UTF8);
            if (!TryParseWiredCsv(text, out IReadOnlyList<TdTankTableRow> rows, out string error))
            {
                SetStatus(error);
                return;
            }

            ReplaceRows(rows);
            SetStatus("BleTankTableImported");
        }
        catch
        {
            // Any exception from reading the file lands here and gets the generic invalid-import
            // key. The rows are left untouched.
            SetStatus("BleTankTableImportInvalid");
        }
    }

    private async Task ExportAsync()
    {
        string? path = await AppBus.RequestTankTableExportFileAsync();
        if (string.IsNullOrWhiteSpace(path)) return;
        try
        {
            await File.WriteAllTextAsync(path, TdTankTable.ToCsv(Rows), Encoding.UTF8);
            SetStatus("BleTankTableExported");
        }
        catch
        {
            SetStatus("BleTankTableExportInvalid");
        }
    }

    private void ReplaceRows(IReadOnlyList<TdTankTableRow> rows)
    {
        // Detaches the old rows first so that discarded rows no longer trigger refreshes.
        foreach (TdTankTableRow row in Rows) row.PropertyChanged -= OnRowPropertyChanged;
        Rows.Clear();
        // Incoming Index values are overwritten. Example: a 5-row list becomes rows 1..5 and the
        // loop below adds blanks 6..20, while a 25-row list keeps only its first 20.
        foreach (TdTankTableRow row in rows.Take(WiredRowCount))
        {
            row.PropertyChanged += OnRowPropertyChanged;
            row.Index = Rows.Count + 1;
            Rows.Add(row);
        }
        while (Rows.Count < WiredRowCount)
        {
            TdTankTableRow blank = new() { Index = Rows.Count + 1 };
            blank.PropertyChanged += OnRowPropertyChanged;
            Rows.Add(blank);
        }
        RefreshCanRun();
    }

    private void OnRowPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only value and validity changes can change CanSave or CanExport, so other row properties
        // are ignored.
        if (e.PropertyName is nameof(TdTankTableRow.Level) or nameof(TdTankTableRow.Liters) or nameof(TdTankTableRow.IsValid))
            RefreshCanRun();
    }

    private static bool TryParseWiredCsv(
        string text,
        out IReadOnlyList<TdTankTableRow> rows,
        out string errorKey)
    {
        // On a parse failure the session parser supplies its own error key. Example: a valid
        // 21-row file passes parsing but fails the count check below with
        // BleTankTableImportRowCount instead of being trimmed.
        if (!TdTankTable.TryParseSessionCsv(text, out rows, out errorKey))
            return false;
        if (rows.Count > WiredRowCount)
        {
            errorKey = "BleTankTableImportRowCount";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Success uses the caller's key; any result not listed here falls through to the refused key.
    /// </summary>
    private static string KeyFor(ComTdCommandResult result, string successKey) => result switch
    {
        ComTdCommandResult.Success => successKey,
        ComTdCommandResult.NoAnswer => "BleSettingsNoAnswer",
        ComTdCommandResult.NotSent => "Invalid input",
        _ => "BleSettingsRefused"
    };

    private void SetStatus(string key)
    {
        _statusKey = key;
        Status = LanguageManager.GetString(key);
    }

    /// <summary>
    /// Raises all availability flags together. SupportsSensorMemory is included because it reads
    /// the host's value, which no field here tracks.
    /// </summary>
    private void RefreshCanRun()
    {
        OnPropertyChanged(nameof(SupportsSensorMemory));
        OnPropertyChanged(nameof(CanRead));
        OnPropertyChanged(nameof(CanSave));
        OnPropertyChanged(nameof(CanImport));
        OnPropertyChanged(nameof(CanExport));
    }

    public void RefreshTexts()
    {
        OnPropertyChanged(nameof(Title));
        // Re-translates the stored key so a language switch updates the status without repeating
        // the action.
        if (_statusKey.Length > 0) Status = LanguageManager.GetString(_statusKey);
    }

    public void Dispose()
    {
        foreach (TdTankTableRow row in Rows) row.PropertyChanged -= OnRowPropertyChanged;
    }
}
