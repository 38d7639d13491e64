/*
 * Drives the technician terminal over an RCS session. Outgoing text is shaped by the selected send
 * mode (raw, RS-485 wrapper or BLE data) and sent as ASCII through COM.SendData. Incoming frames
 * arrive through AppBus.FrameReceived, are kept only in technician mode over RCS, and are handled
 * on the UI thread. BLE data fragments go into an RcsBleFramer, which raises PayloadReady when a
 * payload is assembled. Every sent frame and every other received frame first flushes the framer,
 * so pending BLE bytes are printed before the new line. Output builds up in OutputText, capped at
 * 2000 lines, and the BLE status line follows CNCT replies.
 */
using System;
using System.Collections.ObjectModel;
using System.Text;
using System.Windows.Input;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using ValraDor.Modules;
using ValraDor.Res.Languages;

namespace ValraDor.MVVM.ViewModels;

// ViewModel терминала, работающего через удалённую COM-сессию RCS.
public class RcsTerminalViewModel : ViewModelBase
{
    private const string SendModeRawKey = "raw";
    private const string SendModeRs485Key = "rs485";
    private const string SendModeBleKey = "ble";
    /// <summary>
    /// Line cap that AppendLine passes to TerminalScrollback.Append to bound the size of the output
    /// text.
    /// </summary>
    private const int MaxOutputLines = 2000;

    private readonly ObservableCollection<ComboOption> _sendModes;
    /// <summary>
    /// Collects the hex parts of *&amp;BLE DATA,HEX, replies. Append adds a fragment and Flush
    /// forces out what is pending; the constructor's PayloadReady handler renders the result.
    /// </summary>
    private readonly RcsBleFramer _bleFramer = new RcsBleFramer();
    private string _outputText = string.Empty;
    private string _commandText = string.Empty;
    private string _selectedSendModeKey = SendModeRawKey;
    private bool _bleSendCrLf = true;
    private string _bleSensorMac = string.Empty;
    private string _bleSensorStatus = string.Empty;
    /// <summary>
    /// Set by the first CNCT-related reply. From then on LangChange no longer replaces the status
    /// with the idle text.
    /// </summary>
    private bool _statusReceived;
    /// <summary>
    /// Both start from GlobalData and are read again by OnRcsStateChanged whenever the RCS state
    /// changes.
    /// </summary>
    private string _rcsSessionId = GlobalData.RcsSessionId;
    private string _rcsStatus = GlobalData.RcsStatus;

    public RcsTerminalViewModel()
    {
        _sendModes = BuildSendModes();
        _bleSensorStatus = T("BleSensorIdle");

        // Payload rendering is always posted to the UI thread, whichever handler triggered the
        // append or flush.
        _bleFramer.PayloadReady += bytes => Dispatcher.UIThread.Post(() => AppendBlePayload(bytes));

        SendCommand = new RelayCommand(SendManualCommand);
        ConnectBleSensorCommand = new RelayCommand(ConnectBleSensor);
        DisconnectBleSensorCommand = new RelayCommand(DisconnectBleSensor);

        AppBus.FrameReceived += OnFrameReceived;
        AppBus.LanguageChanged += LangChange;
        AppBus.PortClosed += OnPortClosed;
        AppBus.RcsStateChanged += OnRcsStateChanged;
    }

    /// <summary>Список режимов отправки.</summary>
    public ObservableCollection<ComboOption> SendModes => _sendModes;

    public string OutputText
    {
        get => _outputText;
        set => SetProperty(ref _outputText, value);
    }

    public string CommandText
    {
        get => _commandText;
        set => SetProperty(ref _commandText, value);
    }

    /// <summary>Ключ выбранного режима отправки (хранится на VM, а не в настройках между перезапусками).</summary>
    public string SelectedSendModeKey
    {
        get => _selectedSendModeKey;
        set
        {
            // A null key falls back to raw. IsBleSendMode is raised only when the key actually
            // changed.
            if (SetProperty(ref _selectedSendModeKey, value ?? SendModeRawKey))
            {
                OnPropertyChanged(nameof(IsBleSendMode));
            }
        }
    }

    /// <summary>Блок BLE виден только в режиме BLE-датчика.</summary>
    public bool IsBleSendMode => _selectedSendModeKey == SendModeBleKey;

    /// <summary>Добавлять ли CRLF при отправке в режиме BLE-датчика.</summary>
    public bool BleSendCrLf
    {
        get => _bleSendCrLf;
        set => SetProperty(ref _bleSendCrLf, value);
    }

    /// <summary>MAC датчика, нормализуемый при вводе.</summary>
    public string BleSensorMac
    {
        get => _bleSensorMac;
        // Every assignment goes through MacFormat.Normalize, so the field holds the normalized
        // form of whatever was typed.
        set => SetProperty(ref _bleSensorMac, MacFormat.Normalize(value));
    }

    /// <summary>Текст строки состояния BLE-датчика.</summary>
    public string BleSensorStatus
    {
        get => _bleSensorStatus;
        set => SetProperty(ref _bleSensorStatus, value);
    }

    /// <summary>Идентификатор сессии RCS.</summary>
    public string RcsSessionId
    {
        get => _rcsSessionId;
        private set
        {
            // HasRcsSession and RcsConnectionCommand are computed from the session id, so both are
            // raised again when it changes.
            if (SetProperty(ref _rcsSessionId, value))
            {
                OnPropertyChanged(nameof(HasRcsSession));
                OnPropertyChanged(nameof(RcsConnectionCommand));
            }
        }
    }

    public string RcsStatus
    {
        get => _rcsStatus;
        private set => SetProperty(ref _rcsStatus, value);
    }

    public bool HasRcsSession => !string.IsNullOrWhiteSpace(RcsSessionId);

    /// <summary>
    /// Also reads the host and port from GlobalData, but it is raised only when the session id
    /// changes.
    /// </summary>
    public string RcsConnectionCommand =>
        RcsProtocol.FormatConnectCommand(GlobalData.RcsHost, GlobalData.RcsPort, RcsSessionId);

    public ICommand SendCommand { get; }
    public ICommand ConnectBleSensorCommand { get; }
    public ICommand DisconnectBleSensorCommand { get; }

    private void SendManualCommand()
    {
        try
        {
            // Example: in RS-485 mode the input "0102" becomes "*!UC RS485,0102". In BLE mode the
            // text is passed on untrimmed. In raw mode it is only trimmed.
            string message = SelectedSendModeKey switch
            {
                SendModeRs485Key => BuildRs485Command(CommandText),
                SendModeBleKey => BuildBleDataCommand(CommandText, BleSendCrLf),
                _ => CommandText.Trim()
            };

            SendAsciiCommand(message);
        }
        catch
        {
            // Any exception from building or sending the message is shown as an invalid length or
            // symbols error and does not propagate.
            SetError.Error(Lang.Invalid_length_or_symbols);
        }
    }

    private static string BuildRs485Command(string input)
    {
        string trimmed = (input ?? string.Empty).Trim();

        // The case-insensitive check keeps an input that already has the prefix from getting a
        // second one; its own casing is kept.
        if (!trimmed.StartsWith("*!UC RS485,", StringComparison.OrdinalIgnoreCase))
        {
            return "*!UC RS485," + trimmed;
        }

        return trimmed;
    }

    private static string BuildBleDataCommand(string input, bool appendCrLf)
    {
        string payload = input ?? string.Empty;

        // Ручной HEX может прийти уже с полным префиксом (вставка в поле ввода) — срезаем его,
        // иначе FormatBleDataSend допишет ещё один.
        string prefix = "*!BLE DATA,HEX,";

        if (payload.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            payload = payload.Substring(prefix.Length);
        }

        // FormatBleDataSend builds the final command from the payload that remains and the CRLF
        // flag.
        return RcsProtocol.FormatBleDataSend(payload, appendCrLf);
    }

    /// <summary>Кнопка «Подключиться» блока BLE-датчика: канонизируем MAC через поле ввода и шлём CNCT.</summary>
    private void ConnectBleSensor()
    {
        string normalized = MacFormat.Normalize(BleSensorMac);
        // Writing back through the setter shows the normalized MAC in the input field. An empty
        // result sends nothing.
        BleSensorMac = normalized;

        if (string.IsNullOrEmpty(normalized))
        {
            return;
        }

        SendAsciiCommand("*!BLE CNCT," + normalized);
    }

    private void DisconnectBleSensor()
    {
        // CNCT with 0 in place of a MAC asks for a disconnect; a *&BLE CNCT,0 reply is shown as
        // disconnected.
        SendAsciiCommand("*!BLE CNCT,0");
    }

    private static void SendAsciiCommand(string text)
    {
        // Blank text is dropped silently, so an empty raw command sends nothing.
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        COM.SendData(Encoding.ASCII.GetBytes(text));
    }

    private void OnFrameReceived(ComData comData)
    {
        // Frames are ignored unless the mode is technician and the transport is RCS.
        if (GlobalData.Mode != "technician" || GlobalData.Transport != TransportKind.Rcs)
        {
            return;
        }

        Dispatcher.UIThread.Post(() => HandleFrame(comData));
    }

    private void HandleFrame(ComData comData)
    {
        // For a sent frame, pending BLE bytes are flushed first so the payload collected so far
        // appears above the sent line.
        if (comData.sent)
        {
            _bleFramer.Flush();
            AppendLine(Lang.Sent_ + FormatCRC.FormatRcsBody(comData.Bytes));
            return;
        }

        // Trailing NUL characters are stripped before trimming so padded frames still match the
        // prefixes below.
        string response = Encoding.ASCII.GetString(comData.Bytes).TrimEnd('\0').Trim();

        // A BLE data fragment produces no line of its own. The framer emits output once a payload
        // is assembled.
        if (response.StartsWith("*&BLE DATA,HEX,", StringComparison.OrdinalIgnoreCase))
        {
            _bleFramer.Append(response.Substring("*&BLE DATA,HEX,".Length));
            return;
        }

        _bleFramer.Flush();

        if (response.StartsWith("*@UC RS485,", StringComparison.OrdinalIgnoreCase))
        {
            // The hex after the RS-485 prefix is decoded. If it yields no bytes, the raw line is
            // shown without a parsed part.
            byte[] rsPayload = Parse.TryHexToBytes(response.Substring("*@UC RS485,".Length));
            string parsed = rsPayload.Length == 0 ? string.Empty : Parse.TerminalParseData(rsPayload);

            AppendLine(FormatRawThenParsed(FormatCRC.FormatRcsBody(comData.Bytes), "RS-485", parsed));
            return;
        }

        // Any other reply is checked against the CNCT status patterns and is then logged raw.
        TryUpdateBleSensorStatus(response);
        AppendLine(FormatCRC.FormatRcsBody(comData.Bytes));
    }

    private void AppendBlePayload(byte[] bytes)
    {
        // Trailing CR, LF and NUL are cut from the shown line, while the parser still gets the
        // full byte array.
        string line = Encoding.ASCII.GetString(bytes).TrimEnd('\r', '\n', '\0');
        string parsed = Parse.TerminalParseData(bytes);

        AppendLine(FormatRawThenParsed("BLE: " + line, "BLE", parsed));
    }

    /// <summary>Обновляет строку состояния по ответам на *!BLE CNCT.</summary>
    private void TryUpdateBleSensorStatus(string line)
    {
        // Only the first matching prefix sets the status. A line that matches none leaves the
        // status unchanged.
        if (line.StartsWith("*@BLE CNCT,OK", StringComparison.OrdinalIgnoreCase))
        {
            SetSensorStatus(T("BleCnctConnecting"));
            return;
        }

        if (line.StartsWith("*@BLE CNCT,BUSY", StringComparison.OrdinalIgnoreCase))
        {
            SetSensorStatus(T("BleCnctBusy"));
            return;
        }

        if (line.StartsWith("*@BLE CNCT,FAIL", StringComparison.OrdinalIgnoreCase))
        {
            SetSensorStatus(T("BleCnctFail"));
            return;
        }

        if (line.StartsWith("*&BLE CNCT,", StringComparison.OrdinalIgnoreCase))
        {
            // Example: for "*&BLE CNCT,0" the suffix is "0" and the status reads disconnected. Any
            // other suffix is shown after the connected text.
            string suffix = line.Substring("*&BLE CNCT,".Length).Trim().TrimEnd('\r', '\n', '\0');

            SetSensorStatus(suffix == "0"
                ? T("BleCnctDisconnected")
                : T("BleCnctConnected") + " " + suffix);
            return;
        }

        if (line.StartsWith("*@BTARCH 4", StringComparison.OrdinalIgnoreCase))
        {
            SetSensorStatus(T("BleCnctAttemptFailed"));
        }
    }

    private void SetSensorStatus(string status)
    {
        _statusReceived = true;
        BleSensorStatus = status;
    }

    private void AppendLine(string text)
    {
        // Rebuilds the whole text through TerminalScrollback.Append with the line cap, then
        // assigns it so bindings refresh.
        OutputText = TerminalScrollback.Append(OutputText, text, MaxOutputLines);
    }

    private static string FormatRawThenParsed(string raw, string parsedPrefix, string parsed)
    {
        // Example: raw "X" with parsed "abc " gives "X", a newline, then "RS-485: abc". Blank
        // parsed text returns raw alone.
        if (string.IsNullOrWhiteSpace(parsed))
        {
            return raw;
        }

        return raw + Environment.NewLine + parsedPrefix + ": " + parsed.TrimEnd();
    }

    /// <summary>При закрытии порта сбрасываем накопленные BLE-байты.</summary>
    private void OnPortClosed()
    {
        _bleFramer.Flush();
    }

    private void OnRcsStateChanged()
    {
        // Both values are read from GlobalData inside the posted action, so the UI gets the state
        // as it is when the action runs.
        Dispatcher.UIThread.Post(() =>
        {
            RcsSessionId = GlobalData.RcsSessionId;
            RcsStatus = GlobalData.RcsStatus;
        });
    }

    public void LangChange()
    {
        RefreshSendModeLabels();

        // Пока устройство не ответило, строка «Статус BLE:» показывает нейтральный текст на выбранном языке.
        if (!_statusReceived)
        {
            BleSensorStatus = T("BleSensorIdle");
        }
    }

    private static ObservableCollection<ComboOption> BuildSendModes()
    {
        return new ObservableCollection<ComboOption>
        {
            new ComboOption(SendModeRawKey, T("SendModeRaw")),
            new ComboOption(SendModeRs485Key, T("SendModeRs485")),
            new ComboOption(SendModeBleKey, T("SendModeBle"))
        };
    }

    private void RefreshSendModeLabels()
    {
        // Labels are set by position, matching the order in BuildSendModes. The guard prevents
        // indexing a shorter list.
        if (_sendModes.Count < 3)
        {
            return;
        }

        _sendModes[0].Label = T("SendModeRaw");
        _sendModes[1].Label = T("SendModeRs485");
        _sendModes[2].Label = T("SendModeBle");
    }

    private static string T(string key)
    {
        return LanguageManager.GetString(key);
    }
}
