// Stand-in replacement (not product code) for the InTheHand.BluetoothLE members the program calls: a GATT
// connection is one stand-in radio connection (CONNECT, then SVC lines, then SUB/UNSUB/WR/WN requests,
// WACK write acknowledgements and NTF notifications).
using System.Globalization;
using ValraDor.Stubs.Bluetooth;

namespace InTheHand.Bluetooth
{
    public static class Bluetooth
    {
        public static Task<bool> GetAvailabilityAsync() => Task.Run(StandInRadio.IsReachable);
    }

    public readonly struct BluetoothUuid(Guid value)
    {
        public override string ToString() => value.ToString();
    }

    public sealed class GattCharacteristicValueChangedEventArgs(byte[]? value) : EventArgs
    {
        public byte[]? Value { get; } = value;
    }

    public sealed class BluetoothDevice
    {
        private BluetoothDevice(ulong address) => Gatt = new RemoteGattServer(this, address);

        public RemoteGattServer Gatt { get; }

        /// <summary>Raised when the link drops without a local Disconnect.</summary>
        public event EventHandler? GattServerDisconnected;

        internal void OnGattServerDisconnected() => GattServerDisconnected?.Invoke(this, EventArgs.Empty);

        /// <summary>The id is the Bluetooth address in hex; anything else finds no device.</summary>
        public static Task<BluetoothDevice?> FromIdAsync(string bluetoothId)
            => Task.FromResult(ulong.TryParse(bluetoothId, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var address)
                ? new BluetoothDevice(address)
                : null);
    }

    public sealed class RemoteGattServer
    {
        private readonly BluetoothDevice _device;
        private readonly ulong _address;
        private readonly object _sync = new();
        private readonly Queue<TaskCompletionSource> _writes = new();
        private readonly List<GattService> _services = [];
        private StandInRadio? _radio;

        internal RemoteGattServer(BluetoothDevice device, ulong address)
        {
            _device = device;
            _address = address;
        }

        public bool IsConnected
        {
            get { lock (_sync) return _radio != null; }
        }

        /// <summary>Leaves IsConnected false when the radio or the device does not answer.</summary>
        public Task ConnectAsync() => Task.Run(() =>
        {
            StandInRadio radio;
            try
            {
                radio = StandInRadio.Open();
            }
            catch (Exception)
            {
                return;
            }
            radio.Send($"CONNECT {_address:X12}");
            var services = new List<GattService>();
            string? line;
            while ((line = radio.ReadLine()) is not null && line != "END")
            {
                var parts = line.Split(' ');
                if (parts[0] == "SVC")
                    services.Add(new GattService(this, Guid.Parse(parts[1]), parts.Skip(2).Select(Guid.Parse)));
                else
                    break;
            }
            if (line != "END")
            {
                radio.Dispose();
                return;
            }
            lock (_sync)
            {
                _services.Clear();
                _services.AddRange(services);
                _radio = radio;
            }
            new Thread(() => Read(radio)) { IsBackground = true, Name = "BLE GATT" }.Start();
        });

        /// <summary>
        /// Takes no service filter and always returns every service from the CONNECT reply, unlike
        /// the library method, which accepts an optional service UUID.
        /// </summary>
        public Task<List<GattService>> GetPrimaryServicesAsync()
        {
            lock (_sync)
                return Task.FromResult(_services.ToList());
        }

        public void Disconnect()
        {
            StandInRadio? radio;
            lock (_sync)
            {
                radio = _radio;
                _radio = null;
            }
            radio?.Dispose();
        }

        internal Task SendAsync(string line, bool awaitAck)
        {
            TaskCompletionSource? ack = awaitAck ? new(TaskCreationOptions.RunContinuationsAsynchronously) : null;
            lock (_sync)
            {
                if (_radio == null)
                    return Task.FromException(new InvalidOperationException("GATT server is not connected."));
                if (ack != null)
                    _writes.Enqueue(ack);
                try
                {
                    _radio.Send(line);
                }
                catch (Exception exception)
                {
                    return Task.FromException(exception);
                }
            }
            return ack?.Task ?? Task.CompletedTask;
        }

        private void Read(StandInRadio radio)
        {
            while (radio.ReadLine() is { } line)
            {
                var parts = line.Split(' ');
                if (parts[0] == "WACK")
                {
                    TaskCompletionSource? ack;
                    lock (_sync)
                        _writes.TryDequeue(out ack);
                    ack?.TrySetResult();
                }
                else if (parts is ["NTF", var uuid, var hex])
                {
                    List<GattService> services;
                    lock (_sync)
                        services = _services.ToList();
                    foreach (var characteristic in services.SelectMany(service => service.Characteristics))
                        characteristic.Notify(Guid.Parse(uuid), Convert.FromHexString(hex));
                }
            }
            bool dropped;
            lock (_sync)
            {
                dropped = _radio == radio;
                if (dropped)
                    _radio = null;
                while (_writes.TryDequeue(out var ack))
                    ack.TrySetException(new IOException("GATT link closed."));
            }
            radio.Dispose();
            if (dropped)
                _device.OnGattServerDisconnected();
        }
    }

    public sealed class GattService
    {
        internal GattService(RemoteGattServer server, Guid uuid, IEnumerable<Guid> characteristics)
        {
            Uuid = new BluetoothUuid(uuid);
            Characteristics = characteristics.Select(id => new GattCharacteristic(server, id)).ToList();
        }

        public BluetoothUuid Uuid { get; }

        internal IReadOnlyList<GattCharacteristic> Characteristics { get; }

        public Task<IReadOnlyList<GattCharacteristic>> GetCharacteristicsAsync() => Task.FromResult(Characteristics);
    }

    public sealed class GattCharacteristic
    {
        private readonly RemoteGattServer _server;
        private readonly Guid _id;
        private volatile bool _notifying;

        internal GattCharacteristic(RemoteGattServer server, Guid id)
        {
            _server = server;
            _id = id;
            Uuid = new BluetoothUuid(id);
        }

        public BluetoothUuid Uuid { get; }

        public event EventHandler<GattCharacteristicValueChangedEventArgs>? CharacteristicValueChanged;

        /// <summary>
        /// Only marks the characteristic and sends SUB without waiting for any reply, whereas the
        /// library method completes after the device's notification descriptor has been written.
        /// </summary>
        public Task StartNotificationsAsync()
        {
            _notifying = true;
            return _server.SendAsync($"SUB {_id}", false);
        }

        public Task StopNotificationsAsync()
        {
            _notifying = false;
            return _server.SendAsync($"UNSUB {_id}", false);
        }

        public Task WriteValueWithResponseAsync(byte[] value) => _server.SendAsync($"WR {_id} {Convert.ToHexString(value)}", true);

        public Task WriteValueWithoutResponseAsync(byte[] value) => _server.SendAsync($"WN {_id} {Convert.ToHexString(value)}", false);

        internal void Notify(Guid id, byte[] value)
        {
            if (id == _id && _notifying)
                CharacteristicValueChanged?.Invoke(this, new GattCharacteristicValueChangedEventArgs(value));
        }
    }
}
