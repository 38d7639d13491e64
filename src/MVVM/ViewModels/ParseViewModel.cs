/*
 * Turns a hex string entered by the user into readable text. ParseCommand converts AnswerText to
 * bytes, then picks a formatter from the global data format: the selected Modbus preset when the
 * format is 1, the generic parser otherwise. IsModbus reads the same format value, and AppBus's
 * format-changed event re-announces it so bindings update. Any exception from conversion or
 * parsing is reported through SetError, and ParsedText keeps its previous value.
 */
using System.Collections.Generic;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using ValraDor.Modules;
using ValraDor.Modules.Modbus;
using ValraDor.Res.Languages;

namespace ValraDor.MVVM.ViewModels
{
    public class ParseViewModel : ViewModelBase
    {
        private ModbusPreset? _selectedPreset;
        private string _answerText = string.Empty;
        private string _parsedText = string.Empty;



        public IReadOnlyList<ModbusPreset> ModbusPresets { get; }
        public ICommand ParseCommand { get; }

        public ParseViewModel()
        {
            ModbusPresets = ModbusPresetParser.LoadBuiltInPresets();
            // The first built-in preset is preselected; the selection stays null when no presets
            // load.
            _selectedPreset = ModbusPresets.Count > 0 ? ModbusPresets[0] : null;
            ParseCommand = new RelayCommand(Parse);
            AppBus.DataFormatChanged += () => OnPropertyChanged(nameof(IsModbus));
        }

        public bool IsModbus => GlobalData.format == 1;

        public ModbusPreset? SelectedPreset
        {
            get => _selectedPreset;
            set => SetProperty(ref _selectedPreset, value);
        }

        public string AnswerText
        {
            get => _answerText;
            set => SetProperty(ref _answerText, value);
        }

        public string ParsedText
        {
            get => _parsedText;
            set => SetProperty(ref _parsedText, value);
        }

        private void Parse()
        {
            try
            {
                byte[] buffer = FormatCRC.HexStringToByteArray(AnswerText);

                // With no preset selected, both the preset and its starting register are passed as
                // null.
                ParsedText = GlobalData.format == 1
                    ? ModbusPresetParser.FormatModbusResponse(buffer, SelectedPreset, SelectedPreset?.StartingRegister)
                    : ValraDor.Modules.Parse.ParseData(buffer);
            }
            catch
            {
                // This one message covers any exception, whether from the hex conversion or from
                // either parser.
                SetError.Error(Lang.Invalid_length_or_symbols);
            }
        }
    }
}
