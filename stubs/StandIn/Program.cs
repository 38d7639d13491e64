// Stand-in program: plays the devices and servers that ValraDor talks to (wired and BLE sensors,
// the RCS relay server and its tracker, the Axenta and Wialon APIs, the update server and the
// firmware catalog) so the program can be run and tested on a machine without them. Not product code.
namespace StandIn;

public interface IStandInService
{
    string Name { get; }

    Task RunAsync(CancellationToken cancellationToken);
}

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        var options = StandInOptions.Parse(args);
        var world = new SensorWorld();
        var services = CreateServices(options, world);
        using var stop = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
        foreach (var service in services)
            Console.WriteLine($"stand-in: {service.Name}");
        try
        {
            await Task.WhenAll(services.Select(service => service.RunAsync(stop.Token)));
        }
        catch (OperationCanceledException)
        {
        }
        return 0;
    }

    /// <summary>Every service the stand-in runs; each area adds its own here.</summary>
    public static List<IStandInService> CreateServices(StandInOptions options, SensorWorld world)
    {
        var services = new List<IStandInService>();
        services.Add(new WiredTcpService(world, options.GetInt("wired-port", 32768)));
        world.Tracker.Password = options.Get("rcs-tracker-password", "");
        services.Add(new RcsRelayServer(world, options.GetInt("rcs-port", 8100), options.Get("rcs-auto-attach", "0") == "1"));
        services.Add(new RcsTrackerConsole(world));
        services.Add(new Ble.BleRadioService(world, options.GetInt("ble-port", 47100)));
        services.Add(new HttpStandIn(world, options));
        return services;
    }
}

/// <summary>Command-line options: <c>--name value</c> pairs, every one optional.</summary>
public sealed class StandInOptions
{
    private readonly Dictionary<string, string> _values = new(StringComparer.OrdinalIgnoreCase);

    public static StandInOptions Parse(string[] args)
    {
        var options = new StandInOptions();
        for (int i = 0; i + 1 < args.Length; i += 2)
            options._values[args[i].TrimStart('-')] = args[i + 1];
        return options;
    }

    public string Get(string name, string fallback) => _values.TryGetValue(name, out var value) ? value : fallback;

    public int GetInt(string name, int fallback) => int.TryParse(Get(name, ""), out var value) ? value : fallback;
}

/// <summary>
/// The simulated sensors, shared by every way of reaching them (serial, TCP, BLE radio, RCS tracker),
/// so a change made over one link is seen over the others.
/// </summary>
public sealed partial class SensorWorld
{
}
