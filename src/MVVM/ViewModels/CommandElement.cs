/*
 * Drives one command row of a serial terminal: it holds the text to send, the prompt text, a send
 * period and a sending mode, and turns them into bytes for COM.SendData. Property setters feed
 * three paths. Command and prompt text are reformatted as spaced hex, the period retimes a
 * DispatcherTimer whose ticks call Send, and the emulation fields rebuild both texts as fixed
 * frames. ApplySendingModeState is the single place where the mode changes. It sets the visibility
 * strings and the prompt flag, and decides whether the on/off state survives the change. The timer
 * runs only while sending is on in timer mode.
 */
using Avalonia.Threading;
using ValraDor.Modules;
using ValraDor.Res.Languages;
using System;
using System.Text;

namespace ValraDor.MVVM.ViewModels
{
    public class CommandElement : ObservableObject, IDisposable
    {
        /// <summary>
        /// Each tick calls Send with whatever CommandText holds at that moment; the interval comes
        /// from TimeText in milliseconds.
        /// </summary>
        private readonly DispatcherTimer _timer;

        /// <summary>
        /// Re-entry guards that stop normalization from running again while normalized or generated
        /// text is being published through change notifications.
        /// </summary>
        private bool _normalizingCommand;
        private bool _normalizingPrompt;

        private string _commandText = string.Empty;
        private string _promptText = string.Empty;
        /// <summary>
        /// Default send period in milliseconds; also the value UpdateTimerInterval falls back to
        /// when the entered period is rejected.
        /// </summary>
        private string _timeText = "1000";
        /// <summary>
        /// Mode keys stored in _selectedSendingMode whatever the UI language is;
        /// NormalizeSendingMode maps localized labels onto these.
        /// </summary>
        private const string SendOnTimerKey = "send_timer";
        private const string SendOnPromptKey = "send_prompt";
        private const string EmulateFlsKey = "emulate_fls";
        private string _selectedSendingMode = SendOnTimerKey;

        private bool _isSendingEnabled;
        /// <summary>
        /// Set to true in prompt and emulation modes and false in timer mode by
        /// ApplySendingModeState.
        /// </summary>
        public bool prompt = false;

        /// <summary>
        /// Visibility names ("Visible"/"Collapsed") for the row's input groups, rewritten on every
        /// mode change.
        /// </summary>
        private string _vCommandText = "Visible";
        private string _vTimeText = "Visible";
        private string _vEmulate = "Collapsed";
        private string _vPromptText = "Collapsed";

        private string _addressText = string.Empty;
        private string _tempText = string.Empty;
        private string _levelText = string.Empty;
        private string _cntText = string.Empty;

        /// <summary>
        /// Colour strings for the emulation inputs; ChangeEmulate swaps each between this neutral
        /// value and its error value according to whether the field parses.
        /// </summary>
        private string _cTemp = "#DFDFDF";
        private string _cLevel = "#DFDFDF";
        private string _cCnt = "#DFDFDF";
        private string _cAddress = "#DFDFDF";

        public CommandElement()
        {
            // The interval must be set before ApplySendingModeState, because that call may start
            // the timer.
            _timer = new DispatcherTimer();
            _timer.Tick += Timer_Tick;
            UpdateTimerInterval();
            // Passing preserveActiveState keeps IsSendingEnabled at its initial false, so the row
            // starts idle in timer mode.
            ApplySendingModeState(NormalizeSendingMode(_selectedSendingMode), true);
        }

        public string CommandText
        {
            get => _commandText;
            set
            {
                // Normalization runs only when the value really changed. Because it writes the
                // backing field directly, it does not come back through this setter.
                if (SetProperty(ref _commandText, value))
                {
                    NormalizeCommandText();
                }
            }
        }

        public string PromptText
        {
            get => _promptText;
            set
            {
                if (SetProperty(ref _promptText, value))
                {
                    NormalizePromptText();
                }
            }
        }

        public string TimeText
        {
            get => _timeText;
            set
            {
                if (SetProperty(ref _timeText, value))
                {
                    // A rejected period is replaced by "1000" inside UpdateTimerInterval, so this
                    // property can change again right after being set.
                    UpdateTimerInterval();
                }
            }
        }

        public string SelectedSendingMode
        {
            get => _selectedSendingMode;
            set
            {
                // Null comes from the combo box of a page being left (its item list goes first); the
                // chosen mode and its active state stay.
                if (value is null) return;
                // Unlike the constructor and language refresh, a real mode choice always switches
                // sending off.
                ApplySendingModeState(NormalizeSendingMode(value));
            }
        }
        public string VCommandText
        {
            get => _vCommandText;
            set
            {
                SetProperty(ref _vCommandText, value);
            }
        }
        public string VTimeText
        {
            get => _vTimeText;
            set
            {
                SetProperty(ref _vTimeText, value);
            }
        }
        public string VEmulate
        {
            get => _vEmulate;
            set
            {
                SetProperty(ref _vEmulate, value);
            }
        }
        public string VPromptText
        {
            get => _vPromptText;
            set
            {
                SetProperty(ref _vPromptText, value);
            }
        }

        /// Emulate FLS
        
        public string AddressText
        {
            get => _addressText;
            set
            {
                if (SetProperty(ref _addressText, value))
                {
                    // Each emulation field rebuilds both frames immediately; outside emulation
                    // mode ChangeEmulate does nothing.
                    ChangeEmulate();
                }
            }
        }
        public string TempText
        {
            get => _tempText;
            set
            {
                if (SetProperty(ref _tempText, value))
                {
                    ChangeEmulate();
                }
            }
        }
        public string LevelText
        {
            get => _levelText;
            set
            {
                if (SetProperty(ref _levelText, value))
                {
                    ChangeEmulate();
                }
            }
        }
        public string CNTText
        {
            get => _cntText;
            set
            {
                if (SetProperty(ref _cntText, value))
                {
                    ChangeEmulate();
                }
            }
        }

        public string CTemp
        {
            get => _cTemp;
            set
            {
                SetProperty(ref _cTemp, value);
            }
        }

        public string CLevel
        {
            get => _cLevel;
            set
            {
                SetProperty(ref _cLevel, value);
            }
        }
        public string CCNT
        {
            get => _cCnt;
            set
            {
                SetProperty(ref _cCnt, value);
            }
        }
        public string CAddress
        {
            get => _cAddress;
            set
            {
                SetProperty(ref _cAddress, value);
            }
        }
        /// Emulate FLS

        public bool IsSendingEnabled
        {
            get => _isSendingEnabled;
            set
            {
                if (SetProperty(ref _isSendingEnabled, value))
                {
                    // Starts or stops the timer to match the new state; switching on in prompt or
                    // emulation mode stops it.
                    HandleSendingStateChanged();
                }
            }
        }
        public void Send()
        {
            try
            {

                byte[] data;

                // The transport is read on every send, so a transport switch takes effect without
                // re-entering the text.
                if (GlobalData.Transport == TransportKind.Rcs)
                {
                    // RCS text: send trimmed ASCII payload as-is, no hex parsing,
                    // no CRC wrapping.
                    data = System.Text.Encoding.ASCII.GetBytes(CommandText.Trim());
                }
                else
                {
                    // Hex mode re-parses the displayed text at each send; with CRC enabled the
                    // parsed bytes also pass through CheckCRCSend.
                    data = FormatCRC.HexStringToByteArray(CommandText);

                    if (GlobalData._SendCRC)
                        data = FormatCRC.CheckCRCSend(data);
                }

                COM.SendData(data);
            }
            catch
            {
                SetError.Error(Lang.Invalid_length_or_symbols);
            }
        }

        public void Dispose()
        {
            // Unhooking the tick handler keeps the timer from calling Send on a disposed row.
            _timer.Stop();
            _timer.Tick -= Timer_Tick;
        }
        public void RefreshForLanguageChange()
        {
            // Re-runs the mode logic with the current key so that visibility and mode state are
            // reapplied after a language change without turning sending off.
            ApplySendingModeState(NormalizeSendingMode(_selectedSendingMode), true);
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            Send();
        }

        private void UpdateTimerInterval()
        {
            // Only a positive integer is accepted: "250" gives 250 ms, while "0", "-5" or "abc"
            // are reported and replaced by the default.
            if (int.TryParse(TimeText, out int interval) && interval > 0)
            {
                _timer.Interval = TimeSpan.FromMilliseconds(interval);
                return;
            }

            SetError.Error(Lang.Invalid_period);
            // The backing field is written directly to avoid re-entering the TimeText setter; the
            // explicit notification refreshes the bound text box.
            _timeText = "1000";
            OnPropertyChanged(nameof(TimeText));
            _timer.Interval = TimeSpan.FromMilliseconds(1000);
        }

        private void HandleSendingStateChanged()
        {
            // The period is re-read on each start, so an edit made while stopped is applied.
            if (IsSendingEnabled && SelectedSendingMode == SendOnTimerKey)
            {
                UpdateTimerInterval();
                _timer.Start();
                return;
            }

            _timer.Stop();
        }

        private void NormalizeCommandText()
        {
            // Blank text is left as typed; the guard also ends a nested call made while normalized
            // text is being published.
            if (_normalizingCommand || string.IsNullOrWhiteSpace(_commandText))
            {
                return;
            }

            try
            {
                // RCS text is not hex/CRC formatted; don't reformat it as a hex command.
                if (GlobalData.Transport == TransportKind.Rcs)
                {
                    return;
                }

                _normalizingCommand = true;

                // Parses the typed hex and writes it back as upper-case byte pairs separated by
                // spaces. For example, bytes 0x01 and 0xAB become "01 AB". With CRC enabled, the
                // displayed text is what CheckCRCSend returns.
                byte[] normalizedBytes = FormatCRC.HexStringToByteArray(_commandText);
                if (GlobalData._SendCRC)
                {
                    normalizedBytes = FormatCRC.CheckCRCSend(normalizedBytes);
                }

                string normalizedText = BitConverter.ToString(normalizedBytes).Replace("-", " ");
                // Notifies only when the text differs, so already-normalized input produces no
                // extra change event.
                if (_commandText != normalizedText)
                {
                    _commandText = normalizedText;
                    OnPropertyChanged(nameof(CommandText));
                }
            }
            catch
            {
                // Ignore formatting errors while the command is being typed.
            }
            finally
            {
                _normalizingCommand = false;
            }
        }

        private void NormalizePromptText()
        {
            if (_normalizingPrompt || string.IsNullOrWhiteSpace(_promptText))
            {
                return;
            }

            try
            {
                // RCS text is not hex/CRC formatted; skip reformatting.
                if (GlobalData.Transport == TransportKind.Rcs)
                {
                    return;
                }

                _normalizingPrompt = true;

                byte[] normalizedBytes = FormatCRC.HexStringToByteArray(_promptText);
                if (GlobalData._SendCRC)
                {
                    normalizedBytes = FormatCRC.CheckCRCSend(normalizedBytes);
                }

                string normalizedText = BitConverter.ToString(normalizedBytes).Replace("-", " ");
                if (_promptText != normalizedText)
                {
                    _promptText = normalizedText;
                    OnPropertyChanged(nameof(PromptText));
                }
            }
            catch
            {
                // Keep the raw text until it becomes valid hex.
            }
            finally
            {
                _normalizingPrompt = false;
            }
        }

        private void ChangeEmulate()
        {
            // Emulation fields are edited in every mode, but frames are built only while emulation
            // is the selected mode.
            if (
                SelectedSendingMode == EmulateFlsKey
                )
            {
                // Accepted ranges: address 0–255, temperature -128–255, level and count 0–65535.
                // Each field's colour is updated independently, so every bad field is marked at
                // once.
                var AddressOk = byte.TryParse(AddressText, out byte address);
                CAddress = AddressOk ? "#DFDFDF" : "#d8272a";

                bool valid = true;

                valid &= AddressOk;
                bool TempOk = int.TryParse(TempText, out int temp) && temp >= -128 && temp <= 255;
                CTemp = TempOk ? "#DFDFDF" : "#d8272a";
                valid &= TempOk;

                bool LevelOk = ushort.TryParse(LevelText, out ushort level);
                CLevel = LevelOk ? "#DFDFDF" : "#d8272a";
                valid &= LevelOk;


                bool CNTOk = ushort.TryParse(CNTText, out ushort cnt);
                CCNT = CNTOk ? "#DFDFDF" : "#d8272a";

                // CNTOk is kept apart from valid but is checked here, so all four fields must
                // parse before any frame is rebuilt.
                if (valid & CNTOk)
                {


                    // A negative temperature is stored as its two's-complement byte: -5 + 256 =
                    // 251, shown as "FB".
                    if (temp < 0)
                    {
                        temp += 256;
                    }
                    // Nine-byte frame. Byte 0 is the fixed lead byte, then address, a fixed byte,
                    // temperature, level at bytes 4–5 and count at bytes 6–7, and a CRC8 over the
                    // first eight bytes in the last byte.
                    byte[] replyFrame = new byte[9];
                    byte[] promptFrame = new byte[4];

                    replyFrame[0] = 0x3E;
                    replyFrame[1] = address;
                    replyFrame[2] = 0x06;
                    replyFrame[3] = (byte)temp;

                    // BitConverter uses the host byte order, which is low byte first on
                    // little-endian machines: a level of 1000 becomes "E8 03".
                    var levelBytes = BitConverter.GetBytes(level);
                    var cntBytes = BitConverter.GetBytes(cnt);

                    Array.Copy(levelBytes, 0, replyFrame, 4, levelBytes.Length);
                    Array.Copy(cntBytes, 0, replyFrame, 6, cntBytes.Length);

                    replyFrame[replyFrame.Length - 1] =
                        FormatCRC.CalculateCrc8(replyFrame[..^1]);

                    // Four-byte prompt frame: its own fixed lead byte, the address, the same fixed
                    // byte as the reply frame, and a CRC8 over those three.
                    promptFrame[0] = 0x31;
                    promptFrame[1] = address;
                    promptFrame[2] = 0x06;
                    promptFrame[3] = FormatCRC.CalculateCrc8(promptFrame[..^1]);

                    // The backing fields are written directly, so these generated frames skip
                    // NormalizeCommandText and its CRC step. The guards cover any write-back
                    // caused by the notifications.
                    _normalizingCommand = true;
                    _commandText = BitConverter.ToString(replyFrame).Replace("-", " ");
                    OnPropertyChanged(nameof(CommandText));
                    _normalizingCommand = false;

                    _normalizingPrompt = true;
                    _promptText = BitConverter.ToString(promptFrame).Replace("-", " ");
                    OnPropertyChanged(nameof(PromptText));
                    _normalizingPrompt = false;
                }
                else
                {
                    // Any invalid field stops sending, so no earlier valid frame keeps being used
                    // as a reply.
                    IsSendingEnabled = false;
                }
            }
        }

        private static string NormalizeSendingMode(string? value)
        {
            // Accepts both stored keys and localized labels, compared against the current language
            // strings; null, empty or unknown values fall back to timer mode.
            return value switch
            {
                null or "" => SendOnTimerKey,
                SendOnTimerKey or SendOnPromptKey or EmulateFlsKey => value,
                var _ when value == Lang.Send_on_Timer => SendOnTimerKey,
                var _ when value == Lang.Send_on_Prompt => SendOnPromptKey,
                var _ when value == Lang.Emulate_FLS => EmulateFlsKey,
                _ => SendOnTimerKey
            };
        }

        private void ApplySendingModeState(string normalizedValue, bool preserveActiveState = false)
        {
            // Captured before any change, so the preserve path can restore sending if
            // ChangeEmulate below switched it off.
            bool wasSending = _isSendingEnabled;
            bool valueChanged = SetProperty(ref _selectedSendingMode, normalizedValue, nameof(SelectedSendingMode));

            if (!preserveActiveState)
            {
                // If sending was already off, the setter sees no change and does not stop the
                // timer; the final branch below covers that case.
                IsSendingEnabled = false;
            }

            if (_selectedSendingMode == SendOnPromptKey)
            {
                VTimeText = "Collapsed";
                VPromptText = "Visible";
                VCommandText = "Visible";
                VEmulate = "Collapsed";
                prompt = true;
            }
            else if (_selectedSendingMode == EmulateFlsKey)
            {
                VTimeText = "Collapsed";
                VPromptText = "Collapsed";
                VCommandText = "Collapsed";
                VEmulate = "Visible";
                prompt = true;
                // Rebuilds the frames from the current fields on entering emulation mode; invalid
                // fields switch sending off here.
                ChangeEmulate();
            }
            else
            {
                VPromptText = "Collapsed";
                VTimeText = "Visible";
                VCommandText = "Visible";
                VEmulate = "Collapsed";
                prompt = false;
            }

            // Only ChangeEmulate can have changed sending in preserve mode, so setting it back
            // re-enables it through the setter.
            if (preserveActiveState && wasSending != _isSendingEnabled)
            {
                IsSendingEnabled = wasSending;
            }
            else if (preserveActiveState && wasSending)
            {
                // Sending stayed on, so the timer is synchronized with the reapplied mode.
                HandleSendingStateChanged();
            }
            else if (valueChanged && !preserveActiveState)
            {
                // Sending is off at this point; this call makes sure the timer is stopped after a
                // real mode change.
                HandleSendingStateChanged();
            }
        }
    }
}
