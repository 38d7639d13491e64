// Stand-in (not product code): the BLE radio the program's Bluetooth replacement (stubs/Bluetooth) talks to
// over TCP. A connection opened with "SCAN" gets "ADV <address> <rssi> <advertising hex>" lines once a
// second; one opened with "CONNECT <address>" is a GATT link: "SVC <service> <characteristic>..." lines and
// "END" (or "FAIL <why>"), then requests "SUB|UNSUB <characteristic>", "WR <characteristic> <hex>" (answered
// "WACK") and "WN <characteristic> <hex>", and notifications "NTF <characteristic> <hex>"; notifications that
// follow one another (a long reply, a black-box stream) go out one a connection interval, as on a BLE link.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace StandIn.Ble;

public sealed class BleRadioService(SensorWorld world, int port) : IStandInService
{
    /// <summary>Notification payload, as on a link that negotiated a 247-byte MTU.</summary>
    private const int NotificationSize = 244;
    /// <summary>Milliseconds between notifications that follow one another: a BLE connection interval.</summary>
    private const int ConnectionInterval = 50;

    public string Name => $"BLE radio on 127.0.0.1:{port} (program: VALRADOR_BLE_STANDIN=127.0.0.1:{port})";

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        try
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync(cancellationToken).ConfigureAwait(false);
                client.NoDelay = true;
                _ = Task.Run(() => Serve(client, cancellationToken));
            }
        }
        finally
        {
            listener.Stop();
        }
    }

    private async Task Serve(TcpClient client, CancellationToken cancellationToken)
    {
        using (client)
        using (var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        {
            var reader = new StreamReader(client.GetStream(), Encoding.ASCII);
            var writer = new StreamWriter(client.GetStream(), Encoding.ASCII) { NewLine = "\n", AutoFlush = true };
            var send = (string line) => { lock (writer) writer.WriteLine(line); };
            try
            {
                var first = await reader.ReadLineAsync(stop.Token) ?? string.Empty;
                if (first == "SCAN")
                    await Advertise(send, reader, stop);
                else if (first.StartsWith("CONNECT ", StringComparison.Ordinal))
                    await Link(Convert.ToUInt64(first[8..], 16), send, reader, stop.Token);
            }
            catch (Exception)
            {
                // The program closed the connection or the stand-in is stopping.
            }
        }
    }

    private async Task Advertise(Action<string> send, StreamReader reader, CancellationTokenSource stop)
    {
        // The scanner sends nothing more; its closing ends the scan.
        _ = reader.ReadLineAsync(stop.Token).AsTask().ContinueWith(_ => stop.Cancel());
        while (!stop.IsCancellationRequested)
        {
            foreach (var sensor in world.BleSensors)
                if (sensor.Advertisement() is var (address, data))
                    send($"ADV {address:X12} {sensor.Rssi + Random.Shared.Next(-3, 4)} {Convert.ToHexString(data)}");
            await Task.Delay(1000, stop.Token);
        }
    }

    private async Task Link(ulong address, Action<string> send, StreamReader reader, CancellationToken cancellationToken)
    {
        // A sensor in its bootloader answers only one address up, under the DFU service.
        var sensor = world.BleSensors.FirstOrDefault(s => s.Address == address && !s.Dfu.Active);
        var bootloader = sensor == null;
        sensor ??= world.BleSensors.FirstOrDefault(s => s.Dfu.Active && s.Address + 1 == address);
        if (sensor == null)
        {
            send("FAIL not found");
            return;
        }
        var subscribed = new HashSet<string>();
        var due = 0L;
        void Notify(string characteristic, byte[] value)
        {
            lock (subscribed)
                if (!subscribed.Contains(characteristic))
                    return;
            for (var offset = 0; offset < value.Length; offset += NotificationSize)
            {
                // A burst (a long reply, a black-box stream) goes out one notification a connection event.
                if (due - Environment.TickCount64 is > 0 and var wait)
                    Thread.Sleep((int)wait);
                due = Environment.TickCount64 + ConnectionInterval;
                send($"NTF {characteristic} {Convert.ToHexString(value, offset, Math.Min(NotificationSize, value.Length - offset))}");
            }
        }

        BleSensorSession? session = null;
        var reply = new object();
        if (bootloader)
        {
            send($"SVC {BleUuids.DfuService} {BleUuids.DfuControlPoint} {BleUuids.DfuPacket}");
        }
        else
        {
            send($"SVC {BleUuids.UartService} {BleUuids.UartRx} {BleUuids.UartTx}");
            // One text reply goes out as consecutive notifications, never interleaved with another.
            session = sensor.Connect(text => { lock (reply) Notify(BleUuids.UartTx, Encoding.ASCII.GetBytes(text)); });
        }
        send("END");
        using var closed = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        if (session != null)
            session.Closed += closed.Cancel;
        else
            _ = Task.Run(async () =>
            {
                while (sensor.Dfu.Active && !closed.IsCancellationRequested)
                    await Task.Delay(200);
                closed.Cancel();
            });
        try
        {
            while (await reader.ReadLineAsync(closed.Token) is { } line)
            {
                var parts = line.Split(' ');
                if (parts[0] is "SUB" or "UNSUB")
                {
                    lock (subscribed)
                        _ = parts[0] == "SUB" ? subscribed.Add(parts[1]) : subscribed.Remove(parts[1]);
                    continue;
                }
                if (parts.Length != 3 || parts[0] is not ("WR" or "WN"))
                    continue;
                if (parts[0] == "WR")
                    send("WACK");
                // The answer to a request goes out at once; only notifications that follow one another
                // with no request between them wait for the next connection event.
                due = 0;
                var value = Convert.FromHexString(parts[2]);
                if (session != null && parts[1] == BleUuids.UartRx)
                    session.Receive(Encoding.ASCII.GetString(value));
                else if (bootloader && parts[1] == BleUuids.DfuControlPoint)
                    Notify(BleUuids.DfuControlPoint, sensor.Dfu.Control(value));
                else if (bootloader && parts[1] == BleUuids.DfuPacket)
                    sensor.Dfu.Packet(value);
            }
        }
        finally
        {
            session?.Dispose();
        }
    }
}
