/*
 * Holds the telemetry rows, adds and removes them, and routes incoming frames to them. Frames are
 * filtered on the receiving side and then posted to the UI thread. There, each row whose
 * MatchesResponse accepts the frame's address and command byte gets new temperature, level and
 * counter texts and a restart of its answer timer. Initialize takes rows from the static
 * OldTelemetryElements with their readings cleared and sending off. A closed port turns sending
 * off on every row.
 */
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using ValraDor.Modules;
using System;
using System.Collections.Generic;

namespace ValraDor.MVVM.ViewModels;
public class TelemetryViewModel : ViewModelBase
{
    /// <summary>
    /// Static, so rows placed here outlive any one view model; Initialize drains it once.
    /// </summary>
    public static ObservableCollection<TelemetryElement> OldTelemetryElements { get; set; } = new();
    public ObservableCollection<TelemetryElement> TelemetryElements { get; } = new();
    private static readonly IReadOnlyList<ComboOption> _sendingModes = new[]
    {
        new ComboOption("06", "06"),
        new ComboOption("F0", "F0")
    };
    public IReadOnlyList<ComboOption> SendingModes => _sendingModes;

    public System.Windows.Input.ICommand AddTelemetryElementCommand { get; }
    public System.Windows.Input.ICommand RemoveTelemetryElementCommand { get; }

    public TelemetryViewModel()
    {
        AddTelemetryElementCommand = new RelayCommand(AddElement);
        RemoveTelemetryElementCommand = new RelayCommand<object>(RemoveTelemetryElement);
        AppBus.PortClosed += PauseAllSending;
        AppBus.FrameReceived += OnFrameReceived;
        Initialize();
    }
    public void PauseAllSending()
    {
        foreach (var element in TelemetryElements)
            element.IsSendingEnabled = false;
    }
    private void AddElement()
    {
        // A new row gets the lowest address that no existing row uses.
        TelemetryElements.Add(new TelemetryElement(FindNextAvailableAddress()));
    }
    private void RemoveTelemetryElement(object? parameter)
    {
        if (parameter is TelemetryElement element)
        {
            // Disposing first stops the row's timers before it leaves the list.
            element.Dispose();
            TelemetryElements.Remove(element);
        }
    }

    private void OnFrameReceived(ComData comData)
    {
        if (comData.sent)
        {
            return;
        }

        var data = comData.Bytes;
        // A frame needs at least 8 bytes: 0x3E at [0], the address at [1], the command (0x06 or
        // 0xF0) at [2], the temperature at [3], the level at [4..5] and the counter from [6].
        if (data.Length < 8 || data[0] != 0x3E || (data[2] != 0x06 && data[2] != 0xF0))
        {
            return;
        }

        // F0 replies are accepted only when they are at least 24 bytes long.
        if (data[2] == 0xF0 && data.Length < 24)
        {
            return;
        }

        // Row properties and dispatcher timers are touched, so the work is posted to the UI
        // thread.
        Dispatcher.UIThread.Post(() =>
        {
            foreach (var element in TelemetryElements)
            {
                if (element.MatchesResponse(data[1], data[2]))
                {
                    // BitConverter reads in the machine's byte order; on little-endian machines
                    // the bytes 10 27 give 10000.
                    var freq = BitConverter.ToUInt16(data, 4);
                    // In an F0 reply the counter is four bytes at [6..9]; in a 06 reply it is two
                    // bytes at [6..7].
                    uint cnt = data[2] == 0xF0 ? BitConverter.ToUInt32(data, 6) : BitConverter.ToUInt16(data, 6);
                    // The cast to sbyte makes the temperature byte signed, so 0xFF shows as -1.
                    int temp = (sbyte)data[3];

                    element.TempText = temp.ToString();
                    element.LevelText = freq.ToString();
                    element.CNTText = cnt.ToString();
                    element.StartOrResetTimer();
                }
            }
        });
    }
    
    private void Initialize()
    {
        foreach (var element in OldTelemetryElements)
        {
            element.TempText = null;
            element.LevelText = null;
            element.CNTText = null;
            element.IsSendingEnabled = false;
            element.FillerColor = "Transparent";
            TelemetryElements.Add(element);
        }
        // Replacing the static list keeps the same rows from being taken in twice.
        OldTelemetryElements = new();
    }

    private string FindNextAvailableAddress()
    {
        var used = TelemetryElements
            .Select(element =>
            {
                return byte.TryParse(element.AddressText, out var address) ? address : (byte?)null;
            })
            .Where(address => address.HasValue && address.Value >= 1)
            .Select(address => address!.Value)
            .ToHashSet();

        for (var candidate = 1; candidate <= 255; candidate++)
        {
            if (!used.Contains((byte)candidate))
            {
                return candidate.ToString();
            }
        }

        return string.Empty;
    }

}
