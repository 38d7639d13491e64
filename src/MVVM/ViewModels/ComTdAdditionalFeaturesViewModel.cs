using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ValraDor.Modules;

namespace ValraDor.MVVM.ViewModels
{
    /// <summary>
    /// Host avancé ComTD : code PS_TEST, lampe de secours, angle et esclaves.
    /// </summary>
    public sealed class ComTdAdditionalFeaturesViewModel : ViewModelBase, ILocalizedPane, IDisposable
    {
        /// <summary>
        /// Shared host that provides the current status, capability flags, unlock check, sensor
        /// refresh and pane navigation.
        /// </summary>
        private readonly ComConfiguratorViewModel _host;
        /// <summary>
        /// Command sender taken from the host once, at construction.
        /// </summary>
        private readonly ComTdCommands _commands;

        private string _newPassword = string.Empty;
        private string _repeatPassword = string.Empty;
        private string _emergencyLamp = string.Empty;
        private string _status = string.Empty;
        /// <summary>
        /// Localization key of the last status, kept so RefreshTexts can re-translate Status after
        /// a language change.
        /// </summary>
        private string _statusKey = string.Empty;
        private bool _busy;
        /// <summary>
        /// Defaults to true, the same fallback LoadFromStatus uses when there is no status.
        /// </summary>
        private bool _thermalCompensation = true;
        private bool _transmitAngleMode;
        private bool _masterMode;
        private bool _recalcMode;
        /// <summary>
        /// True only while LoadFromStatus runs; SaveModeBitsAsync returns without writing while it
        /// is set.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// The touched flags keep validation errors hidden until the user has edited the field;
        /// only the emergency lamp flag is reset by LoadFromStatus.
        /// </summary>
        private bool _newPasswordTouched;
        private bool _repeatPasswordTouched;
        private bool _emergencyLampTouched;

        public ComTdAdditionalFeaturesViewModel(ComConfiguratorViewModel host)
        {
            _host = host;
            _commands = host.Commands;
            // Always builds eight rows; ElementAtOrDefault gives 0 for a null status or a shorter
            // list, so with three entries rows 4 to 8 start inactive with address "0".
            for (int i = 0; i < 8; i++)
            {
                byte active = host.CurrentStatus?.ActiveSlaves.ElementAtOrDefault(i) ?? 0;
                byte address = host.CurrentStatus?.SlaveAddresses.ElementAtOrDefault(i) ?? 0;
                ComTdSlaveAddressRow row = new ComTdSlaveAddressRow(i + 1, active != 0,
                    address.ToString(CultureInfo.InvariantCulture));
                // Forwards each row's IsValid change so the Save button state is re-evaluated when
                // any single row changes.
                row.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(ComTdSlaveAddressRow.IsValid))
                    {
                        OnPropertyChanged(nameof(CanSaveSlavePolling));
                    }
                };
                SlaveRows.Add(row);
            }

            ChangePasswordCommand = new AsyncRelayCommand(ChangePasswordAsync);
            DeletePasswordCommand = new AsyncRelayCommand(DeletePasswordAsync);
            SaveEmergencyLampCommand = new AsyncRelayCommand(SaveEmergencyLampAsync);
            SaveModeBitsCommand = new AsyncRelayCommand(SaveModeBitsAsync);
            // Horizon calibration reuses the shared RunAsync path, so it also requires unlocking
            // and triggers a reload on success.
            CalibrateHorizonCommand = new AsyncRelayCommand(() => RunAsync(_commands.SetZeroAngleAsync, "BleAngleZeroSet"));
            OpenConversionTableCommand = new RelayCommand(() => _host.OpenTankTable());
            SaveSlavePollingCommand = new AsyncRelayCommand(SaveSlavePollingAsync);
            SetRs232IntervalCommand = new AsyncRelayCommand(SetRs232IntervalAsync);
            BackCommand = new RelayCommand(() => _host.ClosePane());
            // Runs last so the fields and the Can* notifications are set from the host status once
            // all commands exist.
            LoadFromStatus();
        }

        public ObservableCollection<ComTdSlaveAddressRow> SlaveRows { get; } = [];
        public ICommand ChangePasswordCommand { get; }
        public ICommand DeletePasswordCommand { get; }
        public ICommand SaveEmergencyLampCommand { get; }
        public ICommand SaveModeBitsCommand { get; }
        public ICommand CalibrateHorizonCommand { get; }
        public ICommand SaveSlavePollingCommand { get; }
        public ICommand SetRs232IntervalCommand { get; }
        public ICommand BackCommand { get; }

        public string Title => LanguageManager.GetString("CardAdditionalFeatures");
        public string Status { get => _status; private set => SetProperty(ref _status, value); }
        /// <summary>
        /// Any busy-state change re-raises every Can* property, disabling the actions while a write
        /// is in flight.
        /// </summary>
        public bool IsBusy { get => _busy; private set { if (SetProperty(ref _busy, value)) RefreshCanRun(); } }
        public bool SupportsTankTableExtras => _host.SupportsTankTable;
        public bool SupportsTd600Features => _host.SupportsTd600Features;

        public string NewPassword
        {
            get => _newPassword;
            set
            {
                if (SetProperty(ref _newPassword, value))
                {
                    _newPasswordTouched = true;
                    RefreshCanRun();
                }
            }
        }

        public string RepeatPassword
        {
            get => _repeatPassword;
            set
            {
                if (SetProperty(ref _repeatPassword, value))
                {
                    _repeatPasswordTouched = true;
                    RefreshCanRun();
                }
            }
        }

        /// <summary>
        /// An empty or whitespace-only entry is never flagged, so clearing the field hides the
        /// error.
        /// </summary>
        public bool IsNewPasswordInvalid => _newPasswordTouched
                                            && NewPassword.Trim().Length > 0
                                            && !FieldValidation.Password(NewPassword).IsValid;

        /// <summary>
        /// Compares trimmed text, so "1234 " and "1234" count as matching.
        /// </summary>
        public bool IsRepeatPasswordInvalid => _repeatPasswordTouched
                                               && RepeatPassword.Trim().Length > 0
                                               && NewPassword.Trim() != RepeatPassword.Trim();

        public bool HasPassword => _commands.HasPassword;

        public string PasswordActionText => LanguageManager.GetString(HasPassword
            ? "ComPasswordChange"
            : "ComPasswordSet");

        /// <summary>
        /// Returns no message until both fields contain text, then reports only a mismatch of the
        /// trimmed values.
        /// </summary>
        public string PasswordError
        {
            get
            {
                if (NewPassword.Trim().Length == 0 || RepeatPassword.Trim().Length == 0)
                {
                    return string.Empty;
                }

                return NewPassword.Trim() == RepeatPassword.Trim()
                    ? string.Empty
                    : LanguageManager.GetString("ComTdPasswordMismatch");
            }
        }

        /// <summary>
        /// Uses its own check that the trimmed text parses as an unsigned 32-bit integer: "1234"
        /// passes, "12a" and "-5" do not.
        /// </summary>
        public bool CanChangePassword
            => !IsBusy
               && uint.TryParse(NewPassword.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out _)
               && NewPassword.Trim() == RepeatPassword.Trim();

        public bool CanDeletePassword => !IsBusy && HasPassword;

        public bool ThermalCompensation
        {
            get => _thermalCompensation;
            set => SetProperty(ref _thermalCompensation, value);
        }

        public bool IndicatorInversion { get; set; }

        public bool SerialNumberTransmit { get; set; }

        public bool MasterMode
        {
            get => _masterMode;
            set => SetProperty(ref _masterMode, value);
        }

        /// <summary>
        /// Master mode is offered only when the host reports TD600 support.
        /// </summary>
        public bool CanUseMasterMode => SupportsTd600Features;

        public bool RecalcMode
        {
            get => _recalcMode;
            set => SetProperty(ref _recalcMode, value);
        }

        /// <summary>
        /// Recalculation is offered only when the host supports the tank table.
        /// </summary>
        public bool CanUseRecalc => SupportsTankTableExtras;

        public ICommand OpenConversionTableCommand { get; }

        public string EmergencyLamp
        {
            get => _emergencyLamp;
            set
            {
                if (SetProperty(ref _emergencyLamp, value))
                {
                    _emergencyLampTouched = true;
                    RefreshCanRun();
                }
            }
        }

        /// <summary>
        /// Requires a byte that is also at most 100: "150" parses but is refused, and "300" does
        /// not parse.
        /// </summary>
        public bool CanSaveEmergencyLamp => !IsBusy && SupportsTankTableExtras
                                                    && byte.TryParse(EmergencyLamp.Trim(),
                                                        out byte lamp)
                                                    && lamp <= 100;

        /// <summary>
        /// Flags the field only after an edit, using the 0–100 integer rule that also produces
        /// EmergencyLampError.
        /// </summary>
        public bool IsEmergencyLampInvalid => _emergencyLampTouched
                                              && !FieldValidation.Integer(EmergencyLamp, 0, 100).IsValid;

        public string EmergencyLampError => _emergencyLampTouched
            ? FieldValidation.Integer(EmergencyLamp, 0, 100).Message
            : string.Empty;

        public bool HasAngle => SupportsTankTableExtras;

        public bool TransmitAngleMode
        {
            get => _transmitAngleMode;
            set => SetProperty(ref _transmitAngleMode, value);
        }

        public bool CanCalibrateHorizon => !IsBusy && SupportsTankTableExtras;

        /// <summary>
        /// Inactive rows are always valid, so only active rows with an unparsable address block
        /// saving.
        /// </summary>
        public bool CanSaveSlavePolling => !IsBusy && SupportsTd600Features && SlaveRows.All(r => r.IsValid);

        /// <summary>
        /// Writes the backing fields directly rather than through the setters, so loading does not
        /// set touched flags or refresh per field; the notifications are raised together
        /// afterwards.
        /// </summary>
        private void LoadFromStatus()
        {
            _loading = true;
            FlsStatus? status = _host.CurrentStatus;
            _thermalCompensation = status?.ThermalCompensation ?? true;
            // Bit 0x10 of SmoothingByte drives the angle transmit mode; a null status leaves it,
            // master and recalc false.
            _transmitAngleMode = status is not null && (status.SmoothingByte & 0b0001_0000) != 0;
            // Bit 0x08 of ModeByte is master mode and bit 0x40 is recalc mode, the same masks
            // SaveModeBitsAsync writes back.
            _masterMode = status is not null && (status.ModeByte & 0b0000_1000) != 0;
            _recalcMode = status is not null && (status.ModeByte & 0b0100_0000) != 0;
            // With no status the field is empty, which keeps CanSaveEmergencyLamp false.
            _emergencyLamp = status?.EmergencyLampPercent.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
            _emergencyLampTouched = false;
            OnPropertyChanged(nameof(ThermalCompensation));
            OnPropertyChanged(nameof(TransmitAngleMode));
            OnPropertyChanged(nameof(MasterMode));
            OnPropertyChanged(nameof(RecalcMode));
            OnPropertyChanged(nameof(EmergencyLamp));
            OnPropertyChanged(nameof(HasPassword));
            OnPropertyChanged(nameof(PasswordActionText));
            RefreshCanRun();
            _loading = false;
        }

        /// <summary>
        /// Sets the password to the typed value; on success both fields are cleared and the lock
        /// state and sensor are refreshed.
        /// </summary>
        private async Task ChangePasswordAsync()
        {
            if (!await _host.EnsureUnlockedAsync())
            {
                return;
            }

            IsBusy = true;
            // BeginSave and EndSave bracket the write, and EndSave receives whether the device
            // accepted it.
            BeginSave();
            bool success = false;
            try
            {
                ComTdCommandResult result = await _commands.SetPasswordAsync(NewPassword);
                success = result == ComTdCommandResult.Success;
                SetStatus(KeyFor(result, "BlePasswordChanged"));
                if (result == ComTdCommandResult.Success)
                {
                    NewPassword = string.Empty;
                    RepeatPassword = string.Empty;
                    OnPropertyChanged(nameof(HasPassword));
                    OnPropertyChanged(nameof(PasswordActionText));
                    // The lock state is notified before the sensor refresh so the host sees the
                    // new password state first.
                    _host.NotifyLockStateChanged();
                    await _host.RefreshSelectedSensorAsync();
                }
            }
            finally
            {
                IsBusy = false;
                EndSave(success);
                RefreshCanRun();
            }
        }

        /// <summary>
        /// Removes the password by sending "0" through the same SetPasswordAsync call.
        /// </summary>
        private async Task DeletePasswordAsync()
        {
            if (!await _host.EnsureUnlockedAsync())
            {
                return;
            }

            IsBusy = true;
            BeginSave();
            bool success = false;
            try
            {
                ComTdCommandResult result = await _commands.SetPasswordAsync("0");
                success = result == ComTdCommandResult.Success;
                SetStatus(KeyFor(result, "BlePasswordDeleted"));
                if (result == ComTdCommandResult.Success)
                {
                    NewPassword = string.Empty;
                    RepeatPassword = string.Empty;
                    OnPropertyChanged(nameof(HasPassword));
                    OnPropertyChanged(nameof(PasswordActionText));
                    _host.NotifyLockStateChanged();
                    await _host.RefreshSelectedSensorAsync();
                }
            }
            finally
            {
                IsBusy = false;
                EndSave(success);
                RefreshCanRun();
            }
        }

        /// <summary>
        /// Read-modify-write of ModeByte that changes only the master and recalc bits: 0b0000_0011
        /// with master on and recalc off becomes 0b0000_1011.
        /// </summary>
        private async Task SaveModeBitsAsync()
        {
            if (_loading)
            {
                return;
            }

            FlsStatus? current = _host.CurrentStatus;
            byte mode = current?.ModeByte ?? 0;
            // The mask with ~ is computed as an int, and the cast keeps only the low eight bits.
            mode = MasterMode ? (byte)(mode | 0b0000_1000) : (byte)(mode & ~0b0000_1000);
            mode = RecalcMode ? (byte)(mode | 0b0100_0000) : (byte)(mode & ~0b0100_0000);
            // Median filtration and filtration level are resent from the current status (false and
            // 0 without one) so this save leaves them as they were.
            bool median = current?.MedianFiltration ?? false;
            int filtration = current?.FiltrationLevel ?? 0;
            await RunAsync(token =>
                _commands.SetModeAsync(mode, ThermalCompensation, median, filtration,
                    TransmitAngleMode, token), "BleSettingsSaved");
        }

        /// <summary>
        /// Parses with the invariant culture; this parse does not check the 0–100 range that
        /// CanSaveEmergencyLamp applies.
        /// </summary>
        private async Task SaveEmergencyLampAsync()
        {
            if (!byte.TryParse(EmergencyLamp.Trim(), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out byte percent))
            {
                // The literal is used as a localization key, the same key KeyFor returns for
                // NotSent.
                SetStatus("Invalid input");
                return;
            }

            await RunAsync(token => _commands.SetEmergencyLampAsync(percent, token), "BleSettingsSaved");
        }

        /// <summary>
        /// Builds two parallel eight-entry lists in row order: 1/0 for active and the address byte,
        /// where an unparsable address is sent as 0.
        /// </summary>
        private async Task SaveSlavePollingAsync()
        {
            List<byte> active = [];
            List<byte> addresses = [];
            foreach (ComTdSlaveAddressRow row in SlaveRows)
            {
                active.Add(row.IsActive ? (byte)1 : (byte)0);
                addresses.Add(row.AddressByte);
            }

            await RunAsync(token => _commands.SetSlavePollingAsync(active, addresses, token), "BleSettingsSaved");
        }

        /// <summary>
        /// Does nothing without TD600 support; otherwise asks for the interval through AppBus and
        /// sends nothing when no value comes back.
        /// </summary>
        private async Task SetRs232IntervalAsync()
        {
            if (!SupportsTd600Features)
            {
                return;
            }

            ushort? seconds = await AppBus.RequestComRs232IntervalAsync();
            if (!seconds.HasValue)
            {
                return;
            }

            await RunAsync(token => _commands.SetRs232IntervalAsync(seconds.Value, token), "BleSettingsSaved");
        }

        /// <summary>
        /// Shared write path: unlock check, busy flag, save feedback, then status text; success
        /// refreshes the sensor and reloads the fields, which replaces any unsaved edits.
        /// </summary>
        private async Task RunAsync(Func<CancellationToken, Task<ComTdCommandResult>> action, string successKey)
        {
            if (!await _host.EnsureUnlockedAsync())
            {
                return;
            }

            IsBusy = true;
            BeginSave();
            bool success = false;
            try
            {
                // Actions always get CancellationToken.None, so a started write cannot be
                // cancelled from here.
                ComTdCommandResult result = await action(CancellationToken.None);
                success = result == ComTdCommandResult.Success;
                SetStatus(KeyFor(result, successKey));
                if (result == ComTdCommandResult.Success)
                {
                    await _host.RefreshSelectedSensorAsync();
                    LoadFromStatus();
                }
            }
            finally
            {
                // Runs even if the action throws, so the pane never stays busy; the exception
                // still propagates.
                IsBusy = false;
                EndSave(success);
            }
        }

        /// <summary>
        /// Maps a command result to a status key; any result other than the three named ones reads
        /// as refused.
        /// </summary>
        private static string KeyFor(ComTdCommandResult result, string successKey) => result switch
        {
            ComTdCommandResult.Success => successKey,
            ComTdCommandResult.NoAnswer => "BleSettingsNoAnswer",
            ComTdCommandResult.NotSent => "Invalid input",
            _ => "BleSettingsRefused",
        };

        private void SetStatus(string key)
        {
            _statusKey = key;
            Status = LanguageManager.GetString(key);
        }

        /// <summary>
        /// Must follow any change to an input or to IsBusy, since all these properties are computed
        /// and raise no notification of their own.
        /// </summary>
        private void RefreshCanRun()
        {
            OnPropertyChanged(nameof(CanChangePassword));
            OnPropertyChanged(nameof(CanDeletePassword));
            OnPropertyChanged(nameof(PasswordError));
            OnPropertyChanged(nameof(IsNewPasswordInvalid));
            OnPropertyChanged(nameof(IsRepeatPasswordInvalid));
            OnPropertyChanged(nameof(CanSaveEmergencyLamp));
            OnPropertyChanged(nameof(IsEmergencyLampInvalid));
            OnPropertyChanged(nameof(EmergencyLampError));
            OnPropertyChanged(nameof(CanCalibrateHorizon));
            OnPropertyChanged(nameof(CanSaveSlavePolling));
        }

        /// <summary>
        /// Re-raises the localized texts, and re-translates Status only if a status key has been
        /// set.
        /// </summary>
        public void RefreshTexts()
        {
            OnPropertyChanged(nameof(Title));
            OnPropertyChanged(nameof(PasswordActionText));
            OnPropertyChanged(nameof(PasswordError));
            if (_statusKey.Length > 0)
            {
                Status = LanguageManager.GetString(_statusKey);
            }
        }

        public void Dispose()
        {
            DisposeSaveFeedback();
        }
    }

    /// <summary>Ligne esclave pour le card FLS 600 « Polling ».</summary>
    public sealed class ComTdSlaveAddressRow : ObservableObject
    {
        /// <summary>
        /// Kept as text so invalid user input can be shown and validated without being lost.
        /// </summary>
        private bool _isActive;
        private string _address;

        /// <summary>
        /// Index is the 1-based row number, as built by the pane's constructor.
        /// </summary>
        public ComTdSlaveAddressRow(int index, bool isActive, string address)
        {
            _isActive = isActive;
            _address = address;
            Index = index;
        }

        public int Index { get; }

        public bool IsActive
        {
            get => _isActive;
            set
            {
                if (SetProperty(ref _isActive, value))
                {
                    RaiseValidity();
                }
            }
        }

        public string Address
        {
            get => _address;
            set
            {
                if (SetProperty(ref _address, value))
                {
                    RaiseValidity();
                }
            }
        }

        /// <summary>
        /// Falls back to 0 for text that is not an integer in 0–255, so "300" or "ab" are sent as
        /// 0.
        /// </summary>
        public byte AddressByte => byte.TryParse(Address.Trim(), NumberStyles.Integer,
            CultureInfo.InvariantCulture, out byte v) ? v : (byte)0;

        /// <summary>
        /// An inactive row is valid regardless of its address; an active one needs an integer in
        /// 0–255.
        /// </summary>
        public bool IsValid => !IsActive || byte.TryParse(Address.Trim(), NumberStyles.Integer,
            CultureInfo.InvariantCulture, out _);

        public bool IsInvalid => !IsValid;

        /// <summary>
        /// Raises both flags together, and the owning view model listens for IsValid to refresh
        /// CanSaveSlavePolling.
        /// </summary>
        private void RaiseValidity()
        {
            OnPropertyChanged(nameof(IsValid));
            OnPropertyChanged(nameof(IsInvalid));
        }
    }
}
