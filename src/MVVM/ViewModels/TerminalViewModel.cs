/*
 * Drives the manual terminal: it sends a typed command, appends frames to a line-limited output,
 * and holds CommandElement rows that can answer prompts. The setting toggles read and write
 * ApplicationSettingsState directly and keep no copy here. Incoming frames are ignored unless
 * GlobalData.Mode is "technician" and the transport is not Rcs. Otherwise they are formatted and
 * appended on the UI thread, and received frames are compared as hex text with each row's prompt.
 * Rows carry over from the static OldCommandElements. Language changes relabel the sending modes
 * and every row.
 */
using System;
using System.Collections.ObjectModel;
using System.Text;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using ValraDor.Modules;
using ValraDor.Res.Languages;

namespace ValraDor.MVVM.ViewModels;
public class TerminalViewModel : ViewModelBase
{
    public static ObservableCollection<CommandElement> OldCommandElements { get; set; } = new();
    public ObservableCollection<CommandElement> CommandElements { get; } = new();
    private readonly ObservableCollection<ComboOption> _sendingModes;
    /// <summary>
    /// Passed to TerminalScrollback.Append as the line limit for OutputText.
    /// </summary>
    private const int MaxOutputLines = 2000;
    public ObservableCollection<ComboOption> SendingModes => _sendingModes;

    public System.Windows.Input.ICommand AddCommandElementCommand { get; }
    public System.Windows.Input.ICommand RemoveCommandElementCommand { get; }
    public System.Windows.Input.ICommand SendCommand { get; }

    private string _commandText = string.Empty;
    private string _outputText = string.Empty;
    public TerminalViewModel()
    {
        _sendingModes = BuildSendingModes();
        AddCommandElementCommand = new RelayCommand(() => CommandElements.Add(new CommandElement()));
        RemoveCommandElementCommand = new RelayCommand<object>(RemoveCommandElement);
        SendCommand = new RelayCommand(SendManualCommand);
        AppBus.LanguageChanged += LangChange;
        AppBus.PortClosed += PauseAllSending;
        AppBus.FrameReceived += OnFrameReceived;
        // The Has properties are computed, so their change notifications are raised by hand on
        // every add or remove.
        CommandElements.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasCommandElements));
            OnPropertyChanged(nameof(HasNoCommandElements));
        };
        Initialize();
    }

    public bool HasCommandElements => CommandElements.Count > 0;
    public bool HasNoCommandElements => !HasCommandElements;
    /// <summary>
    /// Like the toggles below, this setter skips SetProperty and raises the change even when the
    /// value is the same.
    /// </summary>
    public bool AutoScroll
    {
        get => ApplicationSettingsState.AutoScroll;
        set
        {
            ApplicationSettingsState.AutoScroll = value;
            OnPropertyChanged(nameof(AutoScroll));
        }
    }
    public bool SendCRC
    {
        get => ApplicationSettingsState.SendCrc;
        set
        {
            ApplicationSettingsState.SendCrc = value;
            OnPropertyChanged(nameof(SendCRC));
        }
    }
    public bool CheckCRC
    {
        get => ApplicationSettingsState.CheckCrc;
        set
        {
            ApplicationSettingsState.CheckCrc = value;
            OnPropertyChanged(nameof(CheckCRC));
        }
    }
    public bool CheckTime
    {
        get => ApplicationSettingsState.CheckTime;
        set
        {
            ApplicationSettingsState.CheckTime = value;
            OnPropertyChanged(nameof(CheckTime));
        }
    }
    public bool ParseAnswers
    {
        get => ApplicationSettingsState.ParseAnswers;
        set
        {
            ApplicationSettingsState.ParseAnswers = value;
            OnPropertyChanged(nameof(ParseAnswers));
        }
    }
    public string CommandText
    {
        get => _commandText;
        set => SetProperty(ref _commandText, value);
    }
    public string OutputText
    {
        get => _outputText;
        set => SetProperty(ref _outputText, value);
    }
    private void SendManualCommand()
    {
        try
        {
            byte[] data;
            // On the Rcs transport the trimmed text is sent as ASCII bytes with no CRC; other
            // transports parse the text as hex.
            if (GlobalData.Transport == TransportKind.Rcs)
            {
                data = Encoding.ASCII.GetBytes(CommandText.Trim());
            }
            else
            {
                data = FormatCRC.HexStringToByteArray(CommandText);
                if (GlobalData._SendCRC)
                {
                    data = FormatCRC.CheckCRCSend(data);
                }
                // Rewrites the box as spaced hex of what is actually sent, so appended CRC bytes
                // become visible. For example, "01-02-A3" becomes "01 02 A3".
                CommandText = BitConverter.ToString(data).Replace("-", " ");
            }
            COM.SendData(data);
        }
        catch
        {
            // Any exception, whether from parsing or from sending, is reported as invalid length
            // or symbols.
            SetError.Error(Lang.Invalid_length_or_symbols);
        }
    }
    private void OnFrameReceived(ComData comData)
    {
        if (GlobalData.Mode != "technician")
        {
            return;
        }

        if (GlobalData.Transport == TransportKind.Rcs)
        {
            return;
        }

        // Both sent and received frames are formatted; comData.sent tells FormatInput which
        // direction it is.
        var formatted = FormatCRC.FormatInput(
            comData.Bytes,
            GlobalData._CheckCRC,
            GlobalData._CheckTime,
            comData.sent,
            GlobalData._parse,
            GlobalData.format,
            comData.Elapsed);

        Dispatcher.UIThread.Post(() =>
        {
            // Every frame is appended; only received frames go on to the prompt check.
            OutputText = TerminalScrollback.Append(OutputText, formatted, MaxOutputLines);
            if (comData.sent)
            {
                return;
            }

            // Prompts are compared with the uppercase, single-space hex that BitConverter.ToString
            // gives after the dash replacement, so PromptText must have exactly that form, such as
            // "3E 05 06".
            var receivedHex = BitConverter.ToString(comData.Bytes).Replace("-", " ");
            foreach (var element in CommandElements)
            {
                // Every matching row sends, so several rows can answer the same frame.
                if (element.prompt && element.IsSendingEnabled && element.PromptText == receivedHex)
                {
                    element.Send();
                }
            }
        });
    }
    public void LangChange()
    {
        RefreshSendingModeLabels();
        foreach (var element in CommandElements)
        {
            element.RefreshForLanguageChange();
        }
    }
    public void PauseAllSending()
    {
        foreach (var element in CommandElements)
            element.IsSendingEnabled = false;
    }
    private void RemoveCommandElement(object? parameter)
    {
        if (parameter is CommandElement element)
        {
            element.Dispose();
            CommandElements.Remove(element);
        }
    }
    private void Initialize()
    {
        foreach (var element in OldCommandElements)
        {
            // Carried-over rows start with sending off and are relabelled for the current language
            // before they rejoin the list.
            element.IsSendingEnabled = false;
            element.RefreshForLanguageChange();
            CommandElements.Add(element);
        }

        // Replacing the static list keeps rows from being added twice.
        OldCommandElements = new();
    }

    private static ObservableCollection<ComboOption> BuildSendingModes()
    {
        // The keys stay fixed; the labels come from Lang at build time and are updated later by
        // RefreshSendingModeLabels.
        return new ObservableCollection<ComboOption>
        {
            new("send_timer", Lang.Send_on_Timer),
            new("send_prompt", Lang.Send_on_Prompt),
            new("emulate_fls", Lang.Emulate_FLS)
        };
    }

    private void RefreshSendingModeLabels()
    {
        // Guards the fixed indices 0 to 2 that the three-entry list from BuildSendingModes
        // provides.
        if (_sendingModes.Count < 3)
        {
            return;
        }

        _sendingModes[0].Label = Lang.Send_on_Timer;
        _sendingModes[1].Label = Lang.Send_on_Prompt;
        _sendingModes[2].Label = Lang.Emulate_FLS;
    }
}
