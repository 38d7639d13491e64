/*
 * Holds pasted log text and, once a fixed support password matches, replaces it in place with the
 * decoded output and sets a localized status; Clear empties both.
 */
using System;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using ValraDor.Modules;

namespace ValraDor.MVVM.ViewModels
{
    public sealed class BleLogDecoderViewModel : ViewModelBase
    {
        private string _text = string.Empty;
        private string _statusText = string.Empty;

        public BleLogDecoderViewModel()
        {
            ClearCommand = new RelayCommand(Clear);
        }

        public ICommand ClearCommand { get; }

        public string Text
        {
            get => _text;
            set => SetProperty(ref _text, value);
        }

        public string StatusText
        {
            get => _statusText;
            private set => SetProperty(ref _statusText, value);
        }

        public void Decode(string password)
        {
            // Ordinal comparison; on mismatch only the status changes and the text stays as it
            // was.
            if (!string.Equals(password, "SUPPORT_PASSWORD_PLACEHOLDER", StringComparison.Ordinal))
            {
                StatusText = LanguageManager.GetString("BleLogDecoderWrongPassword");
                return;
            }

            // Decoded output overwrites the input text, and the two counts choose the status.
            Text = BleLogDecoder.Decode(Text, password, out int records, out int invalid);
            // Invalid records win: 5 records with 1 invalid shows the invalid message, 0 records
            // and 0 invalid shows the no-records message, and otherwise the status is cleared.
            StatusText = invalid > 0
                ? LanguageManager.GetString("BleLogDecoderInvalid")
                : records == 0
                    ? LanguageManager.GetString("BleLogDecoderNoRecords")
                    : string.Empty;
        }

        private void Clear()
        {
            Text = string.Empty;
            StatusText = string.Empty;
        }
    }
}
