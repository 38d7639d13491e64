using System.Text;
using InTheHand.Bluetooth;

namespace ValraDor.Modules;

/// <summary>
/// One GATT connection to a sensor's UART service: notifications on TX arrive as text, text is
/// written to RX. Scanning stays with the shared scan source.
/// </summary>
public sealed class BleLink : IBleTransport
{
    /// <summary>The shared advertisement scan that every link reads its device list from.</summary>
    public interface IScanSource
    {
        void StartScan();
        IReadOnlyList<BleDeviceInfo> GetDevices();
    }

    // Nordic UART service: the sensor listens on RX and answers by notifications on TX.
    private const string UartServiceMarker = "6E400001";
    /// <summary>
    /// Characteristics are matched by the start of the upper-cased UUID text, so the casing of
    /// Uuid.ToString() does not matter.
    /// </summary>
    private const string RxPrefix = "6E400002";
    private const string TxPrefix = "6E400003";
    /// <summary>Default ATT payload, so every write fits a link that never raised its MTU.</summary>
    private const int ChunkSize = 20;
    /// <summary>
    /// Covers the GATT connect and the start of notifications. The timer starts before the gate
    /// wait, so time spent queued counts against it.
    /// </summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan GateTimeout = TimeSpan.FromSeconds(30);

    private readonly IScanSource _scan;
    /// <summary>
    /// Shared with the other links. ConnectAsync releases it only on paths that acquired it.
    /// </summary>
    private readonly SemaphoreSlim _gate;
    private readonly Action _onClosed;
    /// <summary>
    /// Guards _device, _rx, _tx and _connectAttempt.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Serialises SendTextAsync so the chunks of two messages never interleave.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private BluetoothDevice? _device;
    private GattCharacteristic? _rx;
    private GattCharacteristic? _tx;
    private CancellationTokenSource? _connectAttempt;

    public BleLink(IScanSource scan, SemaphoreSlim gate, Action onClosed)
    {
        _scan = scan;
        _gate = gate;
        _onClosed = onClosed;
    }

    public event Action<string, byte[]>? TextReceived;
    public event Action<string>? StatusChanged;

    public bool IsConnected
    {
        // _rx is set only after notifications have started, so a link that is still setting up
        // reads as not connected.
        get { lock (_sync) return _rx != null && _device?.Gatt.IsConnected == true; }
    }

    public bool SupportsScan => true;

    public void StartScan() => _scan.StartScan();

    /// <summary>The scan is shared with the other links, so one link leaving does not stop it.</summary>
    public void StopScan()
    {
    }

    public IReadOnlyList<BleDeviceInfo> GetDevices() => _scan.GetDevices();

    /// <summary>
    /// Connection setup runs one link at a time under the shared gate; a gate held past
    /// GateTimeout reports "Radio busy".
    /// </summary>
    public async Task<bool> ConnectAsync(string deviceId)
    {
        // Drops any earlier connection first, so its handlers are unhooked before new ones are
        // attached.
        Disconnect();
        using var attempt = new CancellationTokenSource(ConnectTimeout);
        // Registered before the gate wait so CancelConnectAttempt can reach an attempt that is
        // still queued.
        lock (_sync)
            _connectAttempt = attempt;
        // This wait ignores the attempt token. A cancel made while queued takes effect at the
        // first token-bound step once the gate is held.
        if (!await _gate.WaitAsync(GateTimeout).ConfigureAwait(false))
        {
            StatusChanged?.Invoke("Radio busy");
            return false;
        }
        BluetoothDevice? device = null;
        try
        {
            StatusChanged?.Invoke("Connecting");
            device = await BluetoothDevice.FromIdAsync(deviceId).ConfigureAwait(false);
            if (device == null)
            {
                StatusChanged?.Invoke("Device not found");
                return false;
            }
            // WaitAsync throws OperationCanceledException for both the timeout and a cancel. The
            // catch tells them apart.
            await device.Gatt.ConnectAsync().WaitAsync(attempt.Token).ConfigureAwait(false);
            // A connect call can finish without a live connection.
            if (!device.Gatt.IsConnected)
            {
                StatusChanged?.Invoke("Connect timed out");
                return false;
            }
            GattCharacteristic? rx = null, tx = null;
            foreach (var service in await device.Gatt.GetPrimaryServicesAsync().ConfigureAwait(false))
            {
                if (!service.Uuid.ToString().ToUpperInvariant().Contains(UartServiceMarker, StringComparison.Ordinal))
                    continue;
                foreach (var characteristic in await service.GetCharacteristicsAsync().ConfigureAwait(false))
                {
                    var uuid = characteristic.Uuid.ToString().ToUpperInvariant();
                    // If several characteristics match a prefix, the last one found wins.
                    if (uuid.StartsWith(RxPrefix, StringComparison.Ordinal))
                        rx = characteristic;
                    else if (uuid.StartsWith(TxPrefix, StringComparison.Ordinal))
                        tx = characteristic;
                }
            }
            if (rx == null || tx == null)
            {
                // No handlers are attached yet, so dropping the GATT connection is the only
                // cleanup needed.
                device.Gatt.Disconnect();
                StatusChanged?.Invoke("UART characteristics not found");
                return false;
            }
            // Handlers are attached before notifications start, so the first notification is not
            // missed.
            tx.CharacteristicValueChanged += OnNotified;
            device.GattServerDisconnected += OnServerDisconnected;
            await tx.StartNotificationsAsync().WaitAsync(attempt.Token).ConfigureAwait(false);
            // The fields are published only when the link is complete, so readers never see RX
            // without TX.
            lock (_sync)
            {
                _device = device;
                _rx = rx;
                _tx = tx;
            }
            StatusChanged?.Invoke("Connected");
            return true;
        }
        catch (Exception)
        {
            // A cancelled attempt ends quietly; a timeout or a failed GATT step is reported.
            var cancelled = !ReferenceEquals(Volatile.Read(ref _connectAttempt), attempt);
            if (device != null)
            {
                device.GattServerDisconnected -= OnServerDisconnected;
                device.Gatt.Disconnect();
            }
            StatusChanged?.Invoke(cancelled ? "Disconnected" : "Connect timed out");
            return false;
        }
        finally
        {
            // Cleared only if it is still ours, so a newer attempt's source stays reachable for a
            // cancel.
            lock (_sync)
                if (ReferenceEquals(_connectAttempt, attempt))
                    _connectAttempt = null;
            _gate.Release();
        }
    }

    public void CancelConnectAttempt()
    {
        CancellationTokenSource? attempt;
        lock (_sync)
        {
            // Taking the source and clearing the field under the lock is what makes ConnectAsync
            // report "Disconnected" rather than a timeout.
            attempt = _connectAttempt;
            _connectAttempt = null;
        }
        try
        {
            // The source may already be disposed by its ConnectAsync, hence the swallowed
            // ObjectDisposedException.
            attempt?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    public void Disconnect()
    {
        if (Release())
            StatusChanged?.Invoke("Disconnected");
    }

    /// <summary>Text goes out in ChunkSize writes with response, so the sensor sees it in order.</summary>
    public async Task<bool> SendTextAsync(string text, bool appendCrLf = true)
    {
        GattCharacteristic? rx;
        lock (_sync)
            rx = _rx;
        if (rx == null)
            return false;
        // Characters outside ASCII become '?'. The CRLF line end is added unless the caller asks
        // otherwise.
        var bytes = Encoding.ASCII.GetBytes(appendCrLf ? text + "\r\n" : text);
        // Logged before the write lock is taken, even when the write later fails.
        ConfiguratorDiagnosticLog.RecordBle(bytes, sent: true, AppClock.Now);
        await _writeLock.WaitAsync().ConfigureAwait(false);
        try
        {
            // Example: 45 bytes go out as writes of 20, 20 and 5.
            for (var offset = 0; offset < bytes.Length; offset += ChunkSize)
                await rx.WriteValueWithResponseAsync(bytes[offset..Math.Min(bytes.Length, offset + ChunkSize)]).ConfigureAwait(false);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
        finally
        {
            _writeLock.Release();
        }
    }

    public void Dispose()
    {
        // Cancelling first ends a pending attempt, so a late connect does not outlive the link.
        // _onClosed runs on every Dispose call.
        CancelConnectAttempt();
        Disconnect();
        _onClosed();
    }

    public Task ShutdownAsync() => Task.Run(Dispose);

    private void OnNotified(object? sender, GattCharacteristicValueChangedEventArgs args)
    {
        // A null value is treated as empty, and empty notifications are dropped.
        var bytes = args.Value ?? [];
        if (bytes.Length == 0)
            return;
        ConfiguratorDiagnosticLog.RecordBle(bytes, sent: false, AppClock.Now);
        // Each notification is raised as it came. A reply split over several notifications arrives
        // as several events.
        TextReceived?.Invoke(Encoding.ASCII.GetString(bytes), bytes);
    }

    private void OnServerDisconnected(object? sender, EventArgs args)
    {
        bool current;
        // Events from an earlier device, or from one not yet published by ConnectAsync, are
        // ignored.
        lock (_sync)
            current = ReferenceEquals(sender, _device);
        if (current && Release())
            StatusChanged?.Invoke("Disconnected");
    }

    /// <summary>Drops the connection; true when there was one.</summary>
    private bool Release()
    {
        BluetoothDevice? device;
        GattCharacteristic? tx;
        lock (_sync)
        {
            // Swapping the fields under the lock lets only one concurrent caller get the device,
            // so "Disconnected" is reported once.
            device = _device;
            tx = _tx;
            _device = null;
            _rx = null;
            _tx = null;
        }
        if (device == null)
            return false;
        // Unhooked before Gatt.Disconnect, so that disconnect does not re-enter Release through
        // the event.
        device.GattServerDisconnected -= OnServerDisconnected;
        if (tx != null)
            tx.CharacteristicValueChanged -= OnNotified;
        device.Gatt.Disconnect();
        return true;
    }
}
