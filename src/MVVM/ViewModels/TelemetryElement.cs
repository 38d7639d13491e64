/*
 * Polls one device address over the serial link and shows its latest readings. The address text is
 * parsed into a byte and combined with the chosen mode ("06" or "F0") into a four-byte request
 * that RebuildCommandCache keeps ready. Send sends a copy of that request, whether the repeating
 * timer calls it or something calls it directly. A five-second answer timer is restarted by
 * StartOrResetTimer each time a matching reply arrives; if it runs out, FillerColor moves off
 * "Transparent". Dispose stops both timers and unhooks their handlers.
 */
using System;
using Avalonia.Threading;
using ValraDor.Modules;
using ValraDor.Res.Languages;

namespace ValraDor.MVVM.ViewModels;
public class TelemetryElement : ObservableObject, IDisposable
{
    private readonly DispatcherTimer _timer;
    private readonly DispatcherTimer _answerTimer;
    private const string Telemetry06Key = "06";
    private const string TelemetryF0Key = "F0";

    /// <summary>
    /// Chains to the main constructor with null, so the row starts with an empty address and no
    /// cached request until AddressText is set.
    /// </summary>
    public TelemetryElement() : this(null) { }

    private string _fillerColor = "Transparent";
    private string _addressText = string.Empty;
    private string? _tempText;
    private string? _levelText;
    private string? _cntText;
    private string _timeText = "1000";
    private bool _isSendingEnabled;
    private string _selectedSendingMode = Telemetry06Key;
    /// <summary>
    /// Holds the request bytes; it is null while the address is invalid, and Send reports that as
    /// an address error.
    /// </summary>
    private byte[]? _cachedCommand;
    private bool _hasValidAddress;
    /// <summary>
    /// Keeps the last successfully parsed address. A later failed parse does not reset it; only
    /// _hasValidAddress changes.
    /// </summary>
    public short address;

    public TelemetryElement(string? initialAddress)
    {
        _addressText = initialAddress ?? string.Empty;
        _answerTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(5)
        };
        _answerTimer.Tick += AnswerTimer_Tick;

        _timer = new DispatcherTimer();
        _timer.Tick += Timer_Tick;

        // Must run after _timer is created, because it writes _timer.Interval.
        UpdateTimerInterval();
        // Uses showError false so an empty starting address raises no error. The cache is built
        // next because RebuildCommandCache reads the _hasValidAddress this call sets.
        UpdateAddressState(_addressText, showError: false);
        RebuildCommandCache();
    }

    public string FillerColor
    {
        get => _fillerColor;
        set => SetProperty(ref _fillerColor, value);
    }

    public string AddressText
    {
        get => _addressText;
        set
        {
            if (!SetProperty(ref _addressText, value))
            {
                return;
            }

            // Blank text invalidates the address silently; only non-blank text that fails to parse
            // reports an error. The cache is rebuilt after this so it sees the new validity.
            UpdateAddressState(value, !string.IsNullOrWhiteSpace(value));
            RebuildCommandCache();
        }
    }

    public string? TempText
    {
        get => _tempText;
        set => SetProperty(ref _tempText, value);
    }

    public string? LevelText
    {
        get => _levelText;
        set => SetProperty(ref _levelText, value);
    }

    public string? CNTText
    {
        get => _cntText;
        set => SetProperty(ref _cntText, value);
    }

    public string TimeText
    {
        get => _timeText;
        set
        {
            if (SetProperty(ref _timeText, value))
            {
                // Reparses the period. Text that is not a positive integer is replaced by "1000"
                // and reported.
                UpdateTimerInterval();
            }
        }
    }

    public bool IsSendingEnabled
    {
        get => _isSendingEnabled;
        set
        {
            if (SetProperty(ref _isSendingEnabled, value))
            {
                HandleSendingStateChanged();
            }
        }
    }

    public string SelectedSendingMode
    {
        get => _selectedSendingMode;
        set
        {
            // Null comes from the combo box of a page being left (its item list goes first); the
            // chosen mode stays.
            if (value is null) return;
            // Any value other than exactly "F0" becomes "06"; for example "f0" maps to "06".
            var normalized = value == TelemetryF0Key ? TelemetryF0Key : Telemetry06Key;
            if (SetProperty(ref _selectedSendingMode, normalized))
            {
                RebuildCommandCache();
            }
        }
    }

    public bool MatchesResponse(byte responseAddress, byte responseCommand)
    {
        // Both the address and the command byte must fit this row's mode. For example, address 5
        // in mode F0 matches (5, 0xF0) but not (5, 0x06).
        return address == responseAddress &&
               ((responseCommand == 0x06 && _selectedSendingMode == Telemetry06Key) ||
                (responseCommand == 0xF0 && _selectedSendingMode == TelemetryF0Key));
    }

    public void StartOrResetTimer()
    {
        if (FillerColor != "Transparent")
        {
            FillerColor = "Transparent";
        }

        // Stopping before starting restarts the full five-second window from now instead of
        // keeping the earlier deadline.
        _answerTimer.Stop();
        _answerTimer.Start();
    }

    public void Send()
    {
        if (!_hasValidAddress || _cachedCommand == null)
        {
            // Turning sending off here also stops the polling timer through
            // HandleSendingStateChanged.
            IsSendingEnabled = false;
            SetError.Error(Lang.Address_should_be_0_255);
            return;
        }

        try
        {
            // Only a clone leaves this class, so the cached array itself is never passed out.
            COM.SendData((byte[])_cachedCommand.Clone());
        }
        catch
        {
            // Every exception is reported as one generic send error, and IsSendingEnabled stays as
            // it was.
            SetError.Error(Lang.Error_sending_command);
        }
    }

    public void Dispose()
    {
        _timer.Stop();
        _timer.Tick -= Timer_Tick;
        _answerTimer.Stop();
        _answerTimer.Tick -= AnswerTimer_Tick;
    }

    private void HandleSendingStateChanged()
    {
        if (IsSendingEnabled)
        {
            UpdateTimerInterval();
            _timer.Start();
        }
        else
        {
            _timer.Stop();
        }
    }

    private void UpdateTimerInterval()
    {
        // For example, "250" gives 250 ms; "0", "-5" and "abc" all fall through to the reset to
        // 1000 ms.
        if (int.TryParse(TimeText, out var intervalMs) && intervalMs > 0)
        {
            _timer.Interval = TimeSpan.FromMilliseconds(intervalMs);
            return;
        }

        SetError.Error(Lang.Invalid_period);
        // Writes the field directly and raises the change by hand, so the TimeText setter is not
        // re-entered and this method is not called again.
        _timeText = "1000";
        OnPropertyChanged(nameof(TimeText));
        _timer.Interval = TimeSpan.FromMilliseconds(1000);
    }

    private void Timer_Tick(object? sender, EventArgs e)
    {
        Send();
    }

    private void AnswerTimer_Tick(object? sender, EventArgs e)
    {
        FillerColor = "#772223";
        // Stops itself, so the colour is set once per silence and the timer waits for the next
        // StartOrResetTimer.
        _answerTimer.Stop();
    }

    private void UpdateAddressState(string value, bool showError)
    {
        // byte.TryParse accepts only 0 to 255, so "256" and "-1" mark the address invalid.
        if (byte.TryParse(value, out var parsed))
        {
            address = parsed;
            _hasValidAddress = true;
            return;
        }

        _hasValidAddress = false;
        if (showError)
        {
            SetError.Error(Lang.Address_should_be_0_255);
        }
    }

    private void RebuildCommandCache()
    {
        if (!_hasValidAddress)
        {
            _cachedCommand = null;
            return;
        }

        // The layout is 0x31, the address, the mode byte, then a CRC8 over the first three bytes
        // ([..^1] drops the last slot). For example, address 5 in mode 06 gives 31 05 06 followed
        // by the CRC.
        _cachedCommand = new byte[4];
        _cachedCommand[0] = 0x31;
        _cachedCommand[1] = (byte)address;
        _cachedCommand[2] = _selectedSendingMode == TelemetryF0Key ? (byte)0xF0 : (byte)0x06;
        _cachedCommand[3] = FormatCRC.CalculateCrc8(_cachedCommand[..^1]);
    }
}
