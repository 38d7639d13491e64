/*
 * Builds a device command frame from form input and shows it as text in one of three output
 * layouts. The request kind, mode and output format are held as key strings chosen from option
 * lists. Those lists' labels are rebuilt whenever the language changes, and the chosen request
 * kind decides which extra fields are shown. Each text field marks itself touched on its first
 * real change and re-raises every validation property, so error marks appear only after the user
 * edits. Generate checks the address, builds a Modbus or Tordarix frame depending on
 * GlobalData.format, then writes the formatted bytes into CommandText.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.Input;
using ValraDor.Modules;
using ValraDor.Res.Languages;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

namespace ValraDor.MVVM.ViewModels
{
    /// <summary>
    /// Представляет модель представления для формы генерации команд Modbus для устройств Tordarix. 
    /// Обеспечивает выбор параметров генерации команд, их форматирование и валидацию входных данных.
    /// </summary>
    public class GenerateViewModel : ViewModelBase
    {
        /// <summary>
        /// Built without a can-execute predicate, so it stays enabled while fields show errors;
        /// Generate does its own address check.
        /// </summary>
        public ICommand GenerateCommand { get; }

        /// <summary>
        /// These initial keys are the same ones the setters fall back to when given null.
        /// </summary>
        private string _selectedGenerateKey = RequestStatusKey;
        private string _selectedModeKey = ModePassiveKey;
        private string _selectedFormatKey = OutputRawKey;
        private string _addressText = string.Empty;
        private string _passwordText = string.Empty;
        private string _cntText = string.Empty;
        private string _newAddressText = string.Empty;
        private string _numberOfRegisters = string.Empty;
        private string _startFrom = string.Empty;
        private string _commandText = string.Empty;
        private int _selectedFiltrationIndex;

        private bool _thermal = true;
        private bool _range;
        private bool _median;

        /// <summary>
        /// Each flag is set only by its field's setter and never cleared, so an untouched empty
        /// field never shows an error.
        /// </summary>
        private bool _addressTouched;
        private bool _newAddressTouched;
        private bool _passwordTouched;
        private bool _cntTouched;
        private bool _registersTouched;
        private bool _startTouched;

        /// <summary>
        /// Keys identify options apart from their translated labels, so a selection keeps its
        /// meaning across a language change.
        /// </summary>
        private const string RequestStatusKey = "status";
        private const string RequestFirmwareKey = "firmware_serial";
        private const string RequestTelemetryKey = "telemetry";
        private const string SetCurrentEmptyKey = "set_current_empty";
        private const string SetCurrentFullKey = "set_current_full";
        private const string EnterPasswordKey = "enter_password";
        private const string SetPasswordKey = "set_password";
        private const string SetEmptyKey = "set_empty";
        private const string SetFullKey = "set_full";
        private const string SetModeKey = "set_mode";
        private const string ChangeAddressKey = "change_address";

        private const string OutputRawKey = "raw";
        private const string OutputUmkaKey = "umka3xx";
        private const string OutputNavtelecomKey = "navtelecom";

        private const string ModePassiveKey = "rs485_passive";
        private const string ModeActiveKey = "rs485_active";
        private const string ModeFrequencyKey = "frequency";
        private const string ModeAnalogKey = "analog";
        private const string ModeRs232Key = "rs232";
        private const string ModeImpulseKey = "impulse";

        public ObservableCollection<ComboOption> GenerateOptions { get; } = new ObservableCollection<ComboOption>();
        public ObservableCollection<ComboOption> ModeOptions { get; } = new ObservableCollection<ComboOption>();
        public ObservableCollection<ComboOption> FormatOptions { get; } = new ObservableCollection<ComboOption>();
        /// <summary>
        /// Sixteen filtration levels, 0 to 15, whose selected index is passed straight to
        /// Gen.GenMode.
        /// </summary>
        public int[] FiltrationOptions { get; } = Enumerable.Range(0, 16).ToArray();

        public GenerateViewModel()
        {
            GenerateCommand = new RelayCommand(Generate);
            // The lists are filled before subscribing, so bound controls have labels as soon as
            // the view model exists.
            RebuildOptionLabels();
            AppBus.LanguageChanged += RebuildOptionLabels;
            // The Modbus or Tordarix switch changes which fields apply, so the validation state is
            // raised again.
            AppBus.DataFormatChanged += () =>
            {
                OnPropertyChanged(nameof(IsModbus));
                OnPropertyChanged(nameof(IsTordarix));
                RaiseValidation();
            };
        }

        /// <summary>
        /// Only format 1 counts as Modbus; every other value takes the Tordarix path.
        /// </summary>
        public bool IsModbus => GlobalData.format == 1;
        public bool IsTordarix => GlobalData.format != 1;

        public string SelectedGenerateKey
        {
            get => _selectedGenerateKey;
            set
            {
                // A null key falls back to the status request. Only a real change re-raises the
                // Show flags and validation, since several error properties depend on those flags.
                if (SetProperty(ref _selectedGenerateKey, value ?? RequestStatusKey))
                {
                    OnPropertyChanged(nameof(ShowPassword));
                    OnPropertyChanged(nameof(ShowCNT));
                    OnPropertyChanged(nameof(ShowMode));
                    OnPropertyChanged(nameof(ShowNewAddress));
                    RaiseValidation();
                }
            }
        }

        public string SelectedModeKey
        {
            get => _selectedModeKey;
            // A null key falls back to passive RS-485, which ResolveModeIndex maps to 0.
            set => SetProperty(ref _selectedModeKey, value ?? ModePassiveKey);
        }

        public string SelectedFormatKey
        {
            get => _selectedFormatKey;
            // A null key falls back to raw output, the default branch in Generate's switch.
            set => SetProperty(ref _selectedFormatKey, value ?? OutputRawKey);
        }

        public int SelectedFiltrationIndex
        {
            get => _selectedFiltrationIndex;
            // Negative values are clamped, for example -1 becomes 0; values above 15 pass
            // unchanged.
            set => SetProperty(ref _selectedFiltrationIndex, value < 0 ? 0 : value);
        }

        #region Text fields with validation

        public string AddressText
        {
            get => _addressText;
            // Any change, even clearing the text back to empty, marks the field touched.
            set { if (SetProperty(ref _addressText, value)) { _addressTouched = true; RaiseValidation(); } }
        }

        public string PasswordText
        {
            get => _passwordText;
            set { if (SetProperty(ref _passwordText, value)) { _passwordTouched = true; RaiseValidation(); } }
        }

        public string CNTText
        {
            get => _cntText;
            set { if (SetProperty(ref _cntText, value)) { _cntTouched = true; RaiseValidation(); } }
        }

        public string NewAddressText
        {
            get => _newAddressText;
            set { if (SetProperty(ref _newAddressText, value)) { _newAddressTouched = true; RaiseValidation(); } }
        }

        public string NumberOfRegisters
        {
            get => _numberOfRegisters;
            set { if (SetProperty(ref _numberOfRegisters, value)) { _registersTouched = true; RaiseValidation(); } }
        }

        public string StartFrom
        {
            get => _startFrom;
            set { if (SetProperty(ref _startFrom, value)) { _startTouched = true; RaiseValidation(); } }
        }

        #endregion

        public string CommandText
        {
            get => _commandText;
            set => SetProperty(ref _commandText, value);
        }

        public bool Thermal
        {
            get => _thermal;
            set => SetProperty(ref _thermal, value);
        }

        public bool Range
        {
            get => _range;
            set => SetProperty(ref _range, value);
        }

        public bool Median
        {
            get => _median;
            set => SetProperty(ref _median, value);
        }

        /// <summary>
        /// These flags depend only on the request key; the new-address, password and count checks
        /// below use them.
        /// </summary>
        public bool ShowPassword => _selectedGenerateKey == EnterPasswordKey || _selectedGenerateKey == SetPasswordKey;
        public bool ShowCNT => _selectedGenerateKey == SetEmptyKey || _selectedGenerateKey == SetFullKey;
        public bool ShowMode => _selectedGenerateKey == SetModeKey;
        public bool ShowNewAddress => _selectedGenerateKey == ChangeAddressKey;

        #region Validation

        /// <summary>
        /// Unlike password and count, an empty address is reported once touched. Validation runs a
        /// second time to get the message.
        /// </summary>
        public bool IsAddressInvalid => _addressTouched && !FieldValidation.Byte(AddressText).IsValid;
        public string AddressError => _addressTouched ? FieldValidation.Byte(AddressText).Message : string.Empty;

        public bool IsNewAddressInvalid => _newAddressTouched && ShowNewAddress && !FieldValidation.Byte(NewAddressText).IsValid;
        public string NewAddressError => IsNewAddressInvalid ? FieldValidation.Byte(NewAddressText).Message : string.Empty;

        /// <summary>
        /// An empty password or count is not flagged; only non-empty text is checked.
        /// </summary>
        public bool IsPasswordInvalid => _passwordTouched && ShowPassword && PasswordText.Length > 0 && !FieldValidation.Password(PasswordText).IsValid;
        public string PasswordError => IsPasswordInvalid ? FieldValidation.Password(PasswordText).Message : string.Empty;

        public bool IsCntInvalid => _cntTouched && ShowCNT && CNTText.Length > 0 && !FieldValidation.Integer(CNTText, 0, 65535).IsValid;
        public string CntError => IsCntInvalid ? FieldValidation.Integer(CNTText, 0, 65535).Message : string.Empty;

        /// <summary>
        /// Register count must be 1..125 and the start 0..65535, and they are checked only in
        /// Modbus format.
        /// </summary>
        public bool IsRegistersInvalid => _registersTouched && IsModbus && !FieldValidation.Integer(NumberOfRegisters, 1, 125).IsValid;
        public string RegistersError => IsRegistersInvalid ? FieldValidation.Integer(NumberOfRegisters, 1, 125).Message : string.Empty;

        public bool IsStartFromInvalid => _startTouched && IsModbus && !FieldValidation.Integer(StartFrom, 0, 65535).IsValid;
        public string StartFromError => IsStartFromInvalid ? FieldValidation.Integer(StartFrom, 0, 65535).Message : string.Empty;

        /// <summary>
        /// Every field's pair is raised together because format, request kind and field edits can
        /// each change several of them.
        /// </summary>
        private void RaiseValidation()
        {
            OnPropertyChanged(nameof(IsAddressInvalid));
            OnPropertyChanged(nameof(AddressError));
            OnPropertyChanged(nameof(IsNewAddressInvalid));
            OnPropertyChanged(nameof(NewAddressError));
            OnPropertyChanged(nameof(IsPasswordInvalid));
            OnPropertyChanged(nameof(PasswordError));
            OnPropertyChanged(nameof(IsCntInvalid));
            OnPropertyChanged(nameof(CntError));
            OnPropertyChanged(nameof(IsRegistersInvalid));
            OnPropertyChanged(nameof(RegistersError));
            OnPropertyChanged(nameof(IsStartFromInvalid));
            OnPropertyChanged(nameof(StartFromError));
        }

        #endregion

        private void Generate()
        {
            // On failure TryGetAddress has already reported the error, and CommandText keeps its
            // previous value.
            if (!TryGetAddress(AddressText, out short address))
                return;

            // The register and start texts go to GenMODBUS03 as typed strings.
            byte[] command = GlobalData.format == 1
                ? Gen.GenMODBUS03(NumberOfRegisters, StartFrom, address)
                : GenerateTordarixCommand(address);

            // For bytes 01 03, raw gives "01 03" and the Umka layout gives "S485
            // 2:45:1500:19200:0103". An empty frame gives an empty raw string.
            CommandText = SelectedFormatKey switch
            {
                OutputUmkaKey => $"S485 {command.Length}:45:1500:19200:" + System.BitConverter.ToString(command).Replace("-", string.Empty),
                OutputNavtelecomKey => RcsProtocol.FormatRs485Send(command),
                _ => System.BitConverter.ToString(command).Replace("-", " ")
            };
        }

        /// <summary>
        /// Maps the selected request kind to the Obtetec number 0..8 and the arguments it
        /// needs. An unknown key gives an empty frame.
        /// </summary>
        private byte[] GenerateTordarixCommand(short address)
        {
            // Password and count kinds pass the field text as typed. Change-address checks the new
            // address with the same 0..255 rule and reports its error on failure.
            return SelectedGenerateKey switch
            {
                RequestStatusKey => Gen.GenerateSimpleRequest(0, address),
                RequestFirmwareKey => Gen.GenerateSimpleRequest(1, address),
                RequestTelemetryKey => Gen.GenerateSimpleRequest(2, address),
                SetCurrentEmptyKey => Gen.GenSetEmptyFull(3, address),
                SetCurrentFullKey => Gen.GenSetEmptyFull(4, address),
                EnterPasswordKey => Gen.GeneratePassCNT(5, address, PasswordText),
                SetPasswordKey => Gen.GeneratePassCNT(6, address, PasswordText),
                SetEmptyKey => Gen.GeneratePassCNT(7, address, CNTText),
                SetFullKey => Gen.GeneratePassCNT(8, address, CNTText),
                SetModeKey => Gen.GenMode(ResolveModeIndex(), address, Thermal, Range, Median, SelectedFiltrationIndex),
                ChangeAddressKey => TryGetAddress(NewAddressText, out short newAddress)
                    ? Gen.ChangeAddress(address, newAddress)
                    : System.Array.Empty<byte>(),
                _ => System.Array.Empty<byte>()
            };
        }

        private static bool TryGetAddress(string text, out short address)
        {
            // "300" parses but fails the range and gives the 0–255 message. Empty or whitespace
            // text gives the format message, and "abc" also gives the range message.
            if (short.TryParse(text, out address) && address >= 0 && address <= 255)
                return true;
            SetError.Error(string.IsNullOrWhiteSpace(text) ? Lang.Wrong_address_format : Lang.Address_should_be_0_255);
            // Resets the out value, since TryParse may have stored an out-of-range number such as
            // 300.
            address = 0;
            return false;
        }

        /// <summary>
        /// Passive and any unknown key give 0. The numbers follow the order of the ModeOptions
        /// list.
        /// </summary>
        private int ResolveModeIndex() => SelectedModeKey switch
        {
            ModeActiveKey => 1,
            ModeFrequencyKey => 2,
            ModeAnalogKey => 3,
            ModeRs232Key => 4,
            ModeImpulseKey => 5,
            _ => 0
        };

        private void RebuildOptionLabels()
        {
            // Keys are saved first, so whatever the selection setters receive while the lists are
            // emptied and refilled, the earlier choice is put back afterwards.
            string savedGenerate = _selectedGenerateKey;
            string savedMode = _selectedModeKey;
            string savedFormat = _selectedFormatKey;

            GenerateOptions.Clear();
            foreach (ComboOption option in new[]
            {
                new ComboOption(RequestStatusKey, Lang.Status_request),
                new ComboOption(RequestFirmwareKey, Lang.Request_F_W__and_serial_number),
                new ComboOption(RequestTelemetryKey, Lang.Request_temperature__level_and_CNT),
                new ComboOption(SetCurrentEmptyKey, Lang.Set_current_as_Empty),
                new ComboOption(SetCurrentFullKey, Lang.Set_current_as_Full),
                new ComboOption(EnterPasswordKey, Lang.Enter_password),
                new ComboOption(SetPasswordKey, Lang.Set_password),
                new ComboOption(SetEmptyKey, Lang.Set_Empty),
                new ComboOption(SetFullKey, Lang.Set_Full),
                new ComboOption(SetModeKey, Lang.Set_Mode__Filtration_etc_),
                new ComboOption(ChangeAddressKey, Lang.Change_address)
            }) GenerateOptions.Add(option);

            ModeOptions.Clear();
            // The RS-232 label is a fixed string, the only one not taken from Lang.
            foreach (ComboOption option in new[]
            {
                new ComboOption(ModePassiveKey, Lang.RS_485_Passive),
                new ComboOption(ModeActiveKey, Lang.RS_485_Active),
                new ComboOption(ModeFrequencyKey, Lang.Frequency),
                new ComboOption(ModeAnalogKey, Lang.Analog),
                new ComboOption(ModeRs232Key, "RS-232"),
                new ComboOption(ModeImpulseKey, Lang.Impulse)
            }) ModeOptions.Add(option);

            FormatOptions.Clear();
            foreach (ComboOption option in new[]
            {
                new ComboOption(OutputRawKey, Lang.No_format),
                new ComboOption(OutputUmkaKey, Lang.Format_for_Umka3XX),
                new ComboOption(OutputNavtelecomKey, Lang.Format_for_Navtelecom)
            }) FormatOptions.Add(option);

            // Reassigning through the setters also re-raises visibility and validation for the
            // restored request kind.
            SelectedGenerateKey = savedGenerate;
            SelectedModeKey = savedMode;
            SelectedFormatKey = savedFormat;
        }
    }
}
