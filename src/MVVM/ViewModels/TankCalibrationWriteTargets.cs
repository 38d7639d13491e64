/*
 * Provides two tank-table write targets, one over Bluetooth and one over a COM port, plus a small
 * menu for picking a calibration method. Each target reports its outcome as a success flag with a
 * language resource key. The Bluetooth target unlocks the sensor, holds a refresh suspension from
 * its host, pads the rows and forwards progress. The COM target writes only when the device
 * supports tables. Both map a failed command to a refused or no-answer key.
 */
using Avalonia.Controls;
using CommunityToolkit.Mvvm.Input;
using ValraDor.Modules;
using ValraDor.Res.Languages;
using System;
using System.Collections.Generic;
using System.Windows.Input;

namespace ValraDor.MVVM.ViewModels
{
    /// <summary>
    /// StatusKey names a language string rather than holding display text.
    /// </summary>
    public sealed record TankTableWriteResult(bool IsSuccess, string StatusKey);

    internal sealed class BleTankCalibrationWriteTarget : ITankCalibrationWriteTarget
    {
        private readonly BleTdCommands _commands;
        private readonly BleConfiguratorViewModel _host;

        public BleTankCalibrationWriteTarget(BleTdCommands commands, BleConfiguratorViewModel host)
        {
            _commands = commands;
            _host = host;
        }

        /// <summary>
        /// Up to 50 rows over Bluetooth, against 20 for the COM target.
        /// </summary>
        public int MaxRows => 50;
        public bool CanWrite => true;
        public string LimitText => LanguageManager.GetString("BleTankCalibrationSensorLimit");

        public async System.Threading.Tasks.Task<TankTableWriteResult> WriteAsync(System.Collections.Generic.IReadOnlyList<TdTankTableRow> rows, System.Action<int, int>? progress = null)
        {
            // A sensor that stays locked is reported as a refusal.
            if (!await _host.EnsureUnlockedAsync(false))
                return new TankTableWriteResult(false, "BleSettingsRefused");

            // The suspension is disposed when the method returns, so it covers the whole write.
            using var _ = _host.SuspendGaRefresh();
            // Rows are padded for the sensor here; the COM path sends them unpadded.
            var result = await _commands.WriteTankTableAsync(TdTankTable.PadForSensor(rows), progress);
            return result.IsSuccess
                ? new TankTableWriteResult(true, "BleTankTableSaved")
                : new TankTableWriteResult(false, result.IsRefusal
                    ? "BleSettingsRefused"
                    : "BleSettingsNoAnswer");
        }
    }

    internal sealed class ComTankCalibrationWriteTarget : ITankCalibrationWriteTarget
    {
        private readonly ComConfiguratorViewModel _host;
        private readonly bool _supportsTable;

        public ComTankCalibrationWriteTarget(ComConfiguratorViewModel host, bool supportsTable)
        {
            _host = host;
            _supportsTable = supportsTable;
        }

        public int MaxRows => 20;
        public bool CanWrite => _supportsTable;
        public string LimitText => _supportsTable
            ? LanguageManager.GetString("ComTdTankCalibrationSensorLimit")
            : LanguageManager.GetString("ComTdTankTableUnsupported");

        public async System.Threading.Tasks.Task<TankTableWriteResult> WriteAsync(System.Collections.Generic.IReadOnlyList<TdTankTableRow> rows, System.Action<int, int>? progress = null)
        {
            // When tables are unsupported, the condition short-circuits and no unlock is
            // attempted; a sensor that stays locked gives the refused key.
            if (!CanWrite || !await _host.EnsureUnlockedAsync())
                return new TankTableWriteResult(false, CanWrite ? "BleSettingsRefused" : "ComTdTankTableUnsupported");

            // Progress is reported once as 1 of 1 before the write, because the COM call takes no
            // progress callback.
            progress?.Invoke(1, 1);
            ComTdCommandResult outcome = await _host.Commands.WriteTankTableAsync(rows);
            // Any outcome other than Success or NoAnswer is reported as a refusal.
            return outcome == ComTdCommandResult.Success
                ? new TankTableWriteResult(true, "BleTankTableSaved")
                : new TankTableWriteResult(false, outcome == ComTdCommandResult.NoAnswer
                    ? "BleSettingsNoAnswer" : "BleSettingsRefused");
        }
    }

    /// <summary>Подменю выбора способа калибровки резервуара.</summary>
    public sealed class TankCalibrationMethodViewModel : ViewModelBase, ILocalizedPane
    {
        public TankCalibrationMethodViewModel(Action openSelfCalibration, Action openMathCalibration, Action close)
        {
            // Each command only runs the callback it was given; navigation is left to the caller.
            ManualCommand = new RelayCommand(openSelfCalibration);
            MathematicalCommand = new RelayCommand(openMathCalibration);
            BackCommand = new RelayCommand(close);
        }

        public ICommand ManualCommand { get; }
        public ICommand MathematicalCommand { get; }
        public ICommand BackCommand { get; }
        public string Title => LanguageManager.GetString("CardTankCalibration");

        /// <summary>
        /// Called on a language change so the bound title is read again from LanguageManager.
        /// </summary>
        public void RefreshTexts() => OnPropertyChanged(nameof(Title));
    }
}
