using System.Net;
using System.Net.Sockets;
using StandIn;
using ValraDor.Modules;

namespace ValraDor.Tests;

/// <summary>
/// The program's own links (COM over TCP, the RCS session) against the stand-in's wired bus and
/// RCS relay with its tracker, run in-process.
/// </summary>
public sealed class WiredRcsLinkTests
{
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Fact]
    public async Task IpTransportReadsStatusAndIdentityOfAWiredSensor()
    {
        var world = new SensorWorld();
        using var stop = new CancellationTokenSource();
        var port = FreePort();
        _ = new WiredTcpService(world, port).RunAsync(stop.Token);
        var com = new COM(stop.Token);
        _ = new AsyncWorker(stop.Token);
        GlobalData.Transport = TransportKind.Ip;
        try
        {
            await com.OpenIpAsync("127.0.0.1", port);

            var status = await ComTdCommands.RequestStatusAsync(3);
            var identity = await ComTdCommands.RequestIdentityAsync(3);

            Assert.True(status is { IsTd600: true, WideRange: true });
            Assert.Equal(world.WiredBus.Sensors.Single(sensor => sensor.Address == 3).Serial, identity?.Serial);
        }
        finally
        {
            com.ClosePort();
            stop.Cancel();
        }
    }

    [Fact]
    public async Task RcsSessionLogsIntoTheTrackerAndScansItsRs485Bus()
    {
        var world = new SensorWorld();
        world.Tracker.Password = "4321";
        using var stop = new CancellationTokenSource();
        var port = FreePort();
        _ = new RcsRelayServer(world, port, autoAttach: true).RunAsync(stop.Token);
        var com = new COM(stop.Token);
        _ = new AsyncWorker(stop.Token);
        Func<Task<string?>> operatorPassword = () => Task.FromResult<string?>("4321");
        AppBus.RcsPasswordRequested += operatorPassword;
        GlobalData.Transport = TransportKind.Rcs;
        try
        {
            await com.OpenRcsAsync("127.0.0.1", port);
            for (var i = 0; i < 100 && !(GlobalData.RcsReady && GlobalData.RcsTrackerIdentity != null); i++)
                await Task.Delay(100);
            Assert.Equal(world.Tracker.Model, GlobalData.RcsTrackerIdentity?.Model);

            var scan = await FlsScanner.ScanAsync();

            Assert.Equal(FlsScanOutcome.Completed, scan.Outcome);
            Assert.Equal(world.WiredBus.Sensors.Select(sensor => (int)sensor.Address).Order(), scan.Sensors.Select(sensor => sensor.Address));
            Assert.All(scan.Sensors, sensor => Assert.NotNull(sensor.Serial));
        }
        finally
        {
            AppBus.RcsPasswordRequested -= operatorPassword;
            com.ClosePort();
            stop.Cancel();
        }
    }
}
