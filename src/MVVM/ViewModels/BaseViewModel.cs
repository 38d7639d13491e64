/*
 * Turns received frames into two sensor cells: each accepted frame is parsed into a list of
 * strings, and the first and second 16-entry blocks are copied into Cell1 and Cell2 on the UI
 * thread.
 */
namespace ValraDor.MVVM.ViewModels
{
    using System.Collections.Generic;
    using Avalonia.Threading;
    using ValraDor.Modules;

    public class BaseViewModel : ViewModelBase
    {
        public SensorCell Cell1 { get; } = new SensorCell();
        public SensorCell Cell2 { get; } = new SensorCell();

        public BaseViewModel()
        {
            AppBus.FrameReceived += OnFrameReceived;
        }

        private void OnFrameReceived(ComData comData)
        {
            // Frames this application sent are ignored.
            if (comData.sent) return;

            byte[] b = comData.Bytes;
            // Frames that are too short or have the wrong marker bytes are dropped before parsing.
            if (b.Length <= 154 || b[0] != 0x3E || b[2] != 0xA6) return;

            List<string> p = Parse.ParseBase(b);
            // Two 16-field blocks need at least 32 entries, or Apply would index past the list.
            if (p.Count < 32) return;

            Dispatcher.UIThread.Post(() =>
            {
                Apply(Cell1, p, 0, fwPrefix: true);
                Apply(Cell2, p, 16, fwPrefix: false);
            });
        }

        /// <summary>
        /// Reads 16 consecutive entries from offset, so offset 16 reads entries 16 to 31. The flags
        /// are true only for an exact "ON".
        /// </summary>
        private static void Apply(SensorCell cell, List<string> p, int offset, bool fwPrefix)
        {
            cell.Temp = p[offset + 0];
            cell.Level = p[offset + 1];
            cell.Cnt = p[offset + 2];
            cell.Range = p[offset + 3];
            cell.Convertation = p[offset + 4];
            cell.ThermalCompensation = p[offset + 5] == "ON";
            cell.Filtration = p[offset + 6];
            cell.Fw = fwPrefix ? "F.W. " + p[offset + 7] : p[offset + 7];
            cell.Addr = p[offset + 8];
            cell.AdditionalAddr = p[offset + 9];
            cell.Rssi = p[offset + 10];
            cell.Battery = p[offset + 11];
            cell.Name = p[offset + 12];
            cell.Last = p[offset + 13];
            cell.AdditionalInfo = p[offset + 14] == "ON";
            cell.Mac = p[offset + 15];
        }
    }
}
