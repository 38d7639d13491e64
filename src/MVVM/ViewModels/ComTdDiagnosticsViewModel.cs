/*
 * Shows a read-only list of label and value rows. The rows are built from the host's status for
 * the selected unit, plus its address, firmware and serial. Refresh asks the host to re-read the
 * unit and rebuilds the rows only when that succeeds; otherwise the old rows stay and a no-answer
 * status is shown. Labels are translated when the rows are built, so a language change rebuilds
 * the whole list.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using ValraDor.Modules;

namespace ValraDor.MVVM.ViewModels;

/// <summary>
/// TD-600 diagnostic readout: the measured level, temperature, CNT with the
/// empty/full thresholds, network address, firmware, serial number, model,
/// operating mode, filtration level, the thermal-compensation flag, the
/// emergency-lamp percentage and slave polling. Refresh re-reads every value.
/// </summary>
public sealed class ComTdDiagnosticsViewModel : ViewModelBase, ILocalizedPane
{
    private readonly ComConfiguratorViewModel _host;
    private bool _busy;
    private string _status = string.Empty;
    private string _statusKey = string.Empty;

    public ObservableCollection<BleDashboardField> Fields { get; } = new();

    public ComTdDiagnosticsViewModel(ComConfiguratorViewModel host)
    {
        _host = host;
        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
        BackCommand = new RelayCommand(_host.ClosePane);
        RebuildFields();
    }

    public System.Windows.Input.ICommand RefreshCommand { get; }
    public System.Windows.Input.ICommand BackCommand { get; }

    public string Title => LanguageManager.GetString("CardDiagnostics");

    public string Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    public bool IsBusy
    {
        get => _busy;
        private set => SetProperty(ref _busy, value);
    }

    private async Task RefreshAsync()
    {
        // IsBusy here only flags the read for the view. This pane does not call
        // EnsureUnlockedAsync before reading.
        IsBusy = true;
        try
        {
            if (await _host.RefreshSelectedSensorAsync())
            {
                RebuildFields();
                SetStatus("BleTankTableReadDone");
            }
            else
            {
                SetStatus("BleSettingsNoAnswer");
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void RebuildFields()
    {
        // The list is cleared first, so it stays empty when there is no status.
        Fields.Clear();
        var s = _host.CurrentStatus;
        if (s is null)
            return;
        Add("FlsLevel", s.Level.ToString(CultureInfo.InvariantCulture));
        Add("FlsTemperature", $"{s.Temperature} °C");
        // CNT is an English protocol-readout label, left untranslated.
        AddRaw("CNT", s.Cnt.ToString(CultureInfo.InvariantCulture));
        Add("Empty", s.Empty.ToString(CultureInfo.InvariantCulture));
        Add("Full", s.Full.ToString(CultureInfo.InvariantCulture));
        Add("FlsNetworkAddress", _host.SelectedAddress);
        Add("FlsFirmware", _host.SelectedFirmware);
        Add("FlsSerial", _host.SelectedSerial);
        Add("Sensor_Model", s.ModelName);
        Add("BleFieldMode", ModeText(s.ModeByte));
        Add("BleFiltrationLabel", s.FiltrationLevel.ToString(CultureInfo.InvariantCulture));
        Add("BleThermalCompensationLabel", s.ThermalCompensation ? "ON" : "OFF");
        Add("ComTdEmergencyLamp", s.EmergencyLampPercent.ToString(CultureInfo.InvariantCulture));
        // Slave polling appears only for units with TD-600 features. Each slave address is shown
        // when the active flag at the same index is nonzero, otherwise a dash is shown. A missing
        // flag defaults to zero and so also shows a dash.
        if (s.SupportsTd600Features)
            Add("ComTdSlavePolling", string.Join(", ", s.SlaveAddresses.Select((a, i) =>
                s.ActiveSlaves.ElementAtOrDefault(i) != 0 ? a.ToString() : "-")));
    }

    private void Add(string labelKey, string value)
        => AddRaw(LanguageManager.GetString(labelKey), value);

    private void AddRaw(string label, string value)
        => Fields.Add(new BleDashboardField { Label = label, Value = value });

    /// <summary>
    /// The bit tests run in order, so 0x12 reads as RS-232 before 0x10 alone reads as active, and
    /// 0x14 shows RS-485 active. A byte with none of 0x10, 0x04 or 0x02 set shows passive.
    /// </summary>
    private static string ModeText(byte mode)
        => (mode & 0x10) != 0 && (mode & 0x02) != 0 ? "RS-232"
            : (mode & 0x10) != 0 ? "RS-485 active"
            : (mode & 0x04) != 0 ? "Frequency"
            : (mode & 0x02) != 0 ? "Analog" : "RS-485 passive";

    private void SetStatus(string key)
    {
        _statusKey = key;
        Status = LanguageManager.GetString(key);
    }

    public void RefreshTexts()
    {
        OnPropertyChanged(nameof(Title));
        // Rebuilt because the labels were translated at the moment the rows were added.
        RebuildFields();
        if (_statusKey.Length > 0)
            Status = LanguageManager.GetString(_statusKey);
    }
}
