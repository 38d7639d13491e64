/*
 * Runs an RCS session through COM against an in-process relay whose tracker has a password set,
 * expecting one operator prompt and then a ready session reporting the tracker's model. The relay,
 * COM and AsyncWorker share one cancellation token, which is cancelled in the finally block.
 */
using System.Net;
using System.Net.Sockets;
using StandIn;
using ValraDor.Modules;

namespace ValraDor.Tests;

/// <summary>
/// The program's RCS session (RcsClient through COM) against the in-process relay and tracker.
/// </summary>
[Collection("Transport")]
public sealed class WiredRcsLinkTests
{
    [Fact]
    public async Task TrackerRefusingTheEmptyPasswordGetsTheOperatorsOneThenReportsItsIdentity()
    {
        var world = new SensorWorld();
        world.Tracker.Password = "4321";
        using var stop = new CancellationTokenSource();
        // Port 0 makes the OS pick a free port; the listener is stopped so the relay can bind that
        // number.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        _ = new RcsRelayServer(world, port, autoAttach: true).RunAsync(stop.Token);
        var com = new COM(stop.Token);
        _ = new AsyncWorker(stop.Token);
        var prompts = 0;
        // Only the first prompt gets the password; later prompts get null.
        Func<Task<string?>> operatorPassword = () => Task.FromResult<string?>(++prompts == 1 ? "4321" : null);
        AppBus.RcsPasswordRequested += operatorPassword;
        GlobalData.Transport = TransportKind.Rcs;
        try
        {
            await com.OpenRcsAsync("127.0.0.1", port);
            // Polls up to 100 times at 100 ms, about ten seconds; on timeout the asserts below
            // fail.
            for (var i = 0; i < 100 && !(GlobalData.RcsReady && GlobalData.RcsTrackerIdentity != null); i++)
                await Task.Delay(100);

            Assert.Equal(1, prompts);
            Assert.True(GlobalData.RcsReady);
            Assert.Equal(world.Tracker.Model, GlobalData.RcsTrackerIdentity?.Model);
        }
        finally
        {
            AppBus.RcsPasswordRequested -= operatorPassword;
            com.ClosePort();
            stop.Cancel();
        }
    }
}
