// Stand-in (not product code): a GPS tracker with an RS-485 bus and a Bluetooth radio. Told
// "*!CNCT_RCS host,port,id" (through SensorWorld.ConnectTrackerToRcs: the Axenta/Wialon stand-ins,
// the stand-in console or the relay's auto-attach option), it connects to that relay server and
// answers the configurator: "*>PASS:<pw>" -> "*!PASS" or "*?PASS" (every other command is refused
// with "*?PASS" until then), "*?V" -> "*#V:model:fw:dd.MM.yy:imei", "*!UC RS485,<hex>" ->
// "*@UC RS485,<hex>" from the shared wired bus, "*!DEV_RESET" reboots it (the link drops and
// comes back after 3 s), and Bluetooth commands go to RcsTracker.Ble.cs.
using System.Net.Sockets;
using System.Text;

namespace StandIn;

public sealed partial class RcsTracker(SensorWorld world)
{
    private readonly object _sync = new();
    private NtcbPeer? _link;
    private string? _lastConnectCommand;
    private bool _authenticated;

    public string Model { get; set; } = "2437";
    public string Firmware { get; set; } = "3.2.1";
    public string FirmwareDate { get; set; } = "12.08.26";
    public string Imei { get; set; } = "865905021234567";
    /// <summary>Tracker password the configurator must send with "*>PASS:"; empty means none.</summary>
    public string Password { get; set; } = "";

    /// <summary>Takes "*!CNCT_RCS host,port,id" and connects to that relay session, leaving any earlier one.</summary>
    public bool Connect(string command)
    {
        var parts = command.Trim().StartsWith("*!CNCT_RCS ") ? command.Trim()["*!CNCT_RCS ".Length..].Split(',') : [];
        if (parts.Length != 3 || !int.TryParse(parts[1], out int port))
            return false;
        lock (_sync)
        {
            _lastConnectCommand = command;
            _link?.Dispose();
        }
        _ = RunAsync(parts[0].Trim(), port, parts[2].Trim());
        return true;
    }

    private async Task RunAsync(string host, int port, string sessionId)
    {
        NtcbPeer? link = null;
        try
        {
            var client = new TcpClient();
            await client.ConnectAsync(host, port);
            link = new NtcbPeer(client, 0, 2);
            lock (_sync)
            {
                _link?.Dispose();
                _link = link;
                _authenticated = false;
            }
            link.Send("*!RCST" + sessionId);
            while (await link.ReadAsync(CancellationToken.None) is { } body)
            {
                try
                {
                    if (body.Length > 0)
                        Handle(link, Encoding.ASCII.GetString(body).Trim());
                }
                catch (FormatException)
                {
                    // Hex that does not parse gets no answer, as on the device.
                }
            }
        }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException or InvalidDataException)
        {
        }
        finally
        {
            link?.Dispose();
            lock (_sync)
            {
                if (_link == link)
                {
                    _link = null;
                    CloseBle();
                }
            }
        }
    }

    private void Handle(NtcbPeer link, string text)
    {
        if (text.StartsWith("*>PASS:"))
        {
            _authenticated = text["*>PASS:".Length..] == Password;
            link.Send(_authenticated ? "*!PASS" : "*?PASS");
        }
        else if (!_authenticated)
            link.Send("*?PASS");
        else if (text == "*?V")
            link.Send($"*#V:{Model}:{Firmware}:{FirmwareDate}:{Imei}");
        else if (text.StartsWith("*!UC RS485,"))
        {
            if (world.WiredBus.Handle(Convert.FromHexString(text["*!UC RS485,".Length..])) is { } reply)
                link.Send("*@UC RS485," + Convert.ToHexString(reply));
        }
        else if (text == "*!DEV_RESET")
        {
            link.Send("*@DEV_RESET");
            link.Dispose();
            var command = _lastConnectCommand;
            _ = Task.Delay(3000).ContinueWith(_ => Connect(command!));
        }
        else
            HandleBle(link, text);
    }

    /// <summary>Bluetooth commands ("*!BLE ...", "*!READ BLUETOOTH:..."); implemented in RcsTracker.Ble.cs.</summary>
    partial void HandleBle(NtcbPeer link, string text);

    /// <summary>Drops the tracker's Bluetooth connection when its relay link ends.</summary>
    partial void CloseBle();
}

public sealed partial class SensorWorld
{
    private RcsTracker? _tracker;

    /// <summary>The one stand-in tracker behind the RCS relay server.</summary>
    public RcsTracker Tracker => _tracker ??= new RcsTracker(this);

    /// <summary>
    /// Delivers "*!CNCT_RCS host,port,id" to the tracker, as a monitoring server's command queue would;
    /// false when the text is not such a command.
    /// </summary>
    public bool ConnectTrackerToRcs(string command) => Tracker.Connect(command);
}

/// <summary>Lets the operator type a command into the stand-in tracker on the stand-in's console.</summary>
public sealed class RcsTrackerConsole(SensorWorld world) : IStandInService
{
    public string Name => "tracker console: paste \"*!CNCT_RCS host,port,id\" here to attach the tracker";

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        while (await Task.Run(Console.In.ReadLine).WaitAsync(cancellationToken) is { } line)
            if (line.Trim().Length > 0)
                Console.WriteLine(world.ConnectTrackerToRcs(line) ? "tracker: connecting" : "tracker: not a *!CNCT_RCS host,port,id command");
    }
}
