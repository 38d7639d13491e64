// Stand-in (not product code): the wired sensor bus on TCP, as an RS-485-to-Ethernet converter
// would offer it (the program's IP transport). stubs/serial/run-with-serial-port.sh bridges a
// pseudo-terminal shown as a serial port to this same listener.
using System.Net;
using System.Net.Sockets;

namespace StandIn;

public sealed class WiredTcpService(SensorWorld world, int port) : IStandInService
{
    public string Name => $"wired sensors (addresses {string.Join(", ", world.WiredBus.Sensors.Select(sensor => sensor.Address))}) on TCP 127.0.0.1:{port}";

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        try
        {
            while (true)
                _ = ServeAsync(await listener.AcceptTcpClientAsync(cancellationToken), cancellationToken);
        }
        finally
        {
            listener.Stop();
        }
    }

    private async Task ServeAsync(TcpClient client, CancellationToken cancellationToken)
    {
        using var _ = client;
        var stream = client.GetStream();
        var link = new WiredLink(world.WiredBus);
        var buffer = new byte[1024];
        try
        {
            int read;
            while ((read = await stream.ReadAsync(buffer, cancellationToken)) > 0)
                foreach (var reply in link.Feed(buffer.AsSpan(0, read)))
                    await stream.WriteAsync(reply, cancellationToken);
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException)
        {
        }
    }
}
