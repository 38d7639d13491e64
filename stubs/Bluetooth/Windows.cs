// Stand-in replacement (not product code) for the parts of the Windows SDK projection the program calls:
// radios, the default adapter and the advertisement watcher, all answered by the stand-in BLE radio.
using System.Globalization;
using System.Text;
using ValraDor.Stubs.Bluetooth;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }

    internal sealed class ByteBuffer(byte[] bytes) : IBuffer
    {
        public byte[] Bytes { get; } = bytes;
        public uint Length => (uint)Bytes.Length;
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        /// <summary>
        /// Only buffers this stub made can be converted: any other IBuffer throws
        /// InvalidCastException, unlike Windows, where ToArray copies the bytes of any IBuffer.
        /// </summary>
        public static byte[] ToArray(this global::Windows.Storage.Streams.IBuffer source)
            => ((global::Windows.Storage.Streams.ByteBuffer)source).Bytes.ToArray();
    }
}

namespace Windows.Devices.Radios
{
    public enum RadioKind { Other, WiFi, MobileBroadband, Bluetooth, FM }

    public enum RadioState { Unknown, On, Off, Disabled }

    public sealed class Radio
    {
        public RadioKind Kind { get; private init; }
        public RadioState State { get; private init; }

        /// <summary>One Bluetooth radio while the stand-in radio answers, none otherwise.</summary>
        public static Task<IReadOnlyList<Radio>> GetRadiosAsync()
            => Task.Run<IReadOnlyList<Radio>>(() => StandInRadio.IsReachable()
                ? [new Radio { Kind = RadioKind.Bluetooth, State = RadioState.On }]
                : []);
    }
}

namespace Windows.Devices.Bluetooth
{
    public sealed class BluetoothAdapter
    {
        /// <summary>
        /// Always true in this stub, while on Windows it reports whether the adapter supports
        /// Bluetooth LE.
        /// </summary>
        public bool IsLowEnergySupported => true;

        public static Task<BluetoothAdapter?> GetDefaultAsync()
            => Task.Run(() => StandInRadio.IsReachable() ? new BluetoothAdapter() : null);
    }
}

namespace Windows.Devices.Bluetooth.Advertisement
{
    using Windows.Foundation;
    using Windows.Storage.Streams;

    public enum BluetoothLEScanningMode { Passive, Active }

    public sealed class BluetoothLEManufacturerData(ushort companyId, IBuffer data)
    {
        public ushort CompanyId { get; } = companyId;
        public IBuffer Data { get; } = data;
    }

    public sealed class BluetoothLEAdvertisementDataSection(byte dataType, IBuffer data)
    {
        public byte DataType { get; } = dataType;
        public IBuffer Data { get; } = data;
    }

    public sealed class BluetoothLEAdvertisement
    {
        public string LocalName { get; private set; } = string.Empty;
        public IList<Guid> ServiceUuids { get; } = new List<Guid>();
        public IList<BluetoothLEManufacturerData> ManufacturerData { get; } = new List<BluetoothLEManufacturerData>();
        public IList<BluetoothLEAdvertisementDataSection> DataSections { get; } = new List<BluetoothLEAdvertisementDataSection>();

        /// <summary>Splits raw advertising bytes into their length-type-value structures.</summary>
        internal static BluetoothLEAdvertisement Parse(byte[] data)
        {
            var advertisement = new BluetoothLEAdvertisement();
            for (var i = 0; i < data.Length && data[i] > 0 && i + 1 + data[i] <= data.Length; i += 1 + data[i])
            {
                var type = data[i + 1];
                var body = data.AsSpan(i + 2, data[i] - 1).ToArray();
                advertisement.DataSections.Add(new BluetoothLEAdvertisementDataSection(type, new ByteBuffer(body)));
                switch (type)
                {
                    case 0x08 or 0x09:
                        advertisement.LocalName = Encoding.UTF8.GetString(body);
                        break;
                    case 0x02 or 0x03:
                        for (var j = 0; j + 1 < body.Length; j += 2)
                            advertisement.ServiceUuids.Add(Guid.Parse($"0000{body[j + 1]:x2}{body[j]:x2}-0000-1000-8000-00805f9b34fb"));
                        break;
                    case 0x06 or 0x07:
                        for (var j = 0; j + 15 < body.Length; j += 16)
                            advertisement.ServiceUuids.Add(Guid.Parse(Convert.ToHexString(Enumerable.Reverse(body.AsSpan(j, 16).ToArray()).ToArray())));
                        break;
                    case 0xFF when body.Length >= 2:
                        advertisement.ManufacturerData.Add(new BluetoothLEManufacturerData(
                            (ushort)(body[0] | body[1] << 8), new ByteBuffer(body[2..])));
                        break;
                }
            }
            return advertisement;
        }
    }

    public sealed class BluetoothLEAdvertisementReceivedEventArgs
    {
        public ulong BluetoothAddress { get; init; }
        public short RawSignalStrengthInDBm { get; init; }
        public BluetoothLEAdvertisement Advertisement { get; init; } = new();
    }

    /// <summary>
    /// Scans through a stand-in radio connection that streams <c>ADV address rssi hex</c> lines.
    /// </summary>
    public sealed class BluetoothLEAdvertisementWatcher
    {
        private readonly object _sync = new();
        private StandInRadio? _radio;

        /// <summary>
        /// Stored but never read, so Active scanning gets no scan-response data here, unlike
        /// Windows, where Active asks devices for scan responses.
        /// </summary>
        public BluetoothLEScanningMode ScanningMode { get; set; }

        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs>? Received;

        /// <summary>Throws when no stand-in radio answers; a second Start while scanning does nothing.</summary>
        public void Start()
        {
            lock (_sync)
            {
                if (_radio != null)
                    return;
                var radio = StandInRadio.Open();
                radio.Send("SCAN");
                _radio = radio;
                new Thread(() => Read(radio)) { IsBackground = true, Name = "BLE scan" }.Start();
            }
        }

        public void Stop()
        {
            lock (_sync)
            {
                _radio?.Dispose();
                _radio = null;
            }
        }

        private void Read(StandInRadio radio)
        {
            while (radio.ReadLine() is { } line)
            {
                var parts = line.Split(' ');
                if (parts.Length != 4 || parts[0] != "ADV")
                    continue;
                Received?.Invoke(this, new BluetoothLEAdvertisementReceivedEventArgs
                {
                    BluetoothAddress = ulong.Parse(parts[1], NumberStyles.HexNumber, CultureInfo.InvariantCulture),
                    RawSignalStrengthInDBm = short.Parse(parts[2], CultureInfo.InvariantCulture),
                    Advertisement = BluetoothLEAdvertisement.Parse(Convert.FromHexString(parts[3]))
                });
            }
            // When the radio stream ends the scan stops quietly; this stub raises no Stopped
            // event, unlike Windows, which raises Stopped when a scan ends or aborts.
            lock (_sync)
                if (_radio == radio)
                    _radio = null;
        }
    }
}
