// Stand-in (not product code): simulated DU tilt/rotation sensor, TH climate sensor and ECB axle-weight unit,
// each with real state behind the sensors' text protocol.
namespace StandIn.Ble;

public sealed class BleDuSensorSim(int serial, ulong address, int firmware, long password, int rssi)
    : BleSensorSim("DU", 4, serial, address, firmware, password, rssi)
{
    private readonly Dictionary<string, long> _settings = new(StringComparer.OrdinalIgnoreCase)
    {
        ["WM"] = 6, ["FM"] = 31, ["HK"] = 30, ["LK"] = 10, ["TO"] = 5, ["TF"] = 5, ["TM"] = 10,
        ["XT"] = 3, ["XF"] = 3, ["XL"] = 0, ["XC"] = 0, ["XR"] = 0
    };
    private int _zero;

    /// <summary>Tilt of the body in degrees before the zero set by SA; RPM is signed (negative counterclockwise).</summary>
    public int Angle { get; set; } = 37;
    public int Rpm { get; set; } = 120;
    public int Roll { get; set; } = 2;
    public int Pitch { get; set; } = -1;
    public int Revolutions { get; set; } = 5321;

    private int Mode => (int)_settings["WM"];
    private int Event => Angle - _zero >= _settings["HK"] ? 1 : 0;
    /// <summary>Rotation modes report the speed, or with XC 0 a direction code (1 clockwise, 2 counter).</summary>
    private int Reading => Mode is 4 or 5 ? _settings["XC"] == 0 ? Rpm >= 0 ? 1 : 2 : Rpm : Event;

    protected override IEnumerable<(string Name, int Type, object Value)> Ga()
    {
        foreach (var field in base.Ga())
            yield return field;
        foreach (var (name, value) in _settings)
            yield return (name, 1, value);
        yield return ("UL", 1, Reading);
        yield return ("UN", 1, Angle - _zero);
        yield return ("URO", 1, Roll);
        yield return ("UPT", 1, Pitch);
        yield return ("US", 1, Revolutions);
    }

    protected override byte[] AdvertisedReadings()
        => [(byte)Mode, (byte)Event, (byte)(Angle - _zero), (byte)((Angle - _zero) >> 8), (byte)Rpm, (byte)(Rpm >> 8),
            (byte)(sbyte)Roll, (byte)(sbyte)Pitch, (byte)Revolutions, (byte)(Revolutions >> 8)];

    protected override string? Answer(BleSensorSession session, string command, BleArgs args)
    {
        string[] names = command switch
        {
            "SW" => ["WM", "FM"],
            "SD" => ["HK", "LK"],
            "ST" => ["TO", "TF"],
            "SXP" => ["XT", "XF", "XL", "XC", "XR"],
            "SA" => [],
            _ => null!
        };
        if (names == null)
            return base.Answer(session, command, args);
        if (!Authorized(args))
            return "WRN";
        var ack = command switch { "SW" => "AWO", "SD" => "ADO", "ST" => "ATO", "SXP" => "AXPO", _ => "ASA" };
        if (command == "SA")
        {
            _zero = Angle;
            return ack;
        }
        // ST with TS sets the clock, as on every unit; with TO/TF it sets the delays.
        if (command == "ST" && args.Long("TS") is { } time)
        {
            SetClock(time);
            return ack;
        }
        var given = names.Where(args.ContainsKey).ToList();
        if (given.Count == 0 || given.Any(name => args.Long(name) is not >= 0))
            return ack + "E";
        foreach (var name in given)
            _settings[name] = args.Long(name)!.Value;
        return ack;
    }
}

public sealed class BleThSensorSim(int serial, ulong address, int firmware, long password, int rssi)
    : BleSensorSim("TH", 5, serial, address, firmware, password, rssi)
{
    private int _am = 1;

    public int Temperature { get; set; } = 22;
    /// <summary>Relative humidity in tenths of a percent.</summary>
    public int Humidity { get; set; } = 453;
    public int Lux { get; set; } = 320;
    public int Pressure { get; set; } = 1013;
    public int Hall { get; set; }
    public int Input1 { get; set; } = 1;
    public int Input2 { get; set; }

    protected override IEnumerable<(string Name, int Type, object Value)> Ga()
    {
        foreach (var field in base.Ga())
            yield return field;
        yield return ("UT", 1, Temperature);
        yield return ("UH", 1, Humidity);
        yield return ("LM", 1, Lux);
        yield return ("UP", 1, Pressure);
        yield return ("HS", 1, Hall);
        yield return ("DI1", 1, Input1);
        yield return ("DI2", 1, Input2);
        yield return ("AM", 1, _am);
    }

    protected override byte[] AdvertisedReadings()
        => [(byte)(sbyte)Temperature, (byte)Humidity, (byte)(Humidity >> 8), (byte)Lux, (byte)(Lux >> 8), (byte)Input1, (byte)Input2, (byte)Hall];

    protected override int ArchiveBlocks => 120;

    /// <summary>Temperature (tenths), pressure, lux, humidity (tenths), hall; with AM 1 also the inputs (bits 6 and 7).</summary>
    protected override IEnumerable<int> Record(long time)
    {
        var day = time % 86400 / 86400.0;
        int[] analog = [(int)(220 + 40 * Math.Sin(2 * Math.PI * day)), Pressure, day is > 0.25 and < 0.75 ? 300 : 0, (int)(450 + 50 * Math.Cos(2 * Math.PI * day)), Hall];
        return _am == 1 ? [.. analog, Input1 * 0x40 | Input2 * 0x80] : analog;
    }

    protected override string? Answer(BleSensorSession session, string command, BleArgs args)
    {
        if (command is not ("SW" or "ST" or "GL"))
            return base.Answer(session, command, args);
        if (!Authorized(args))
            return "WRN";
        if (command == "GL")
            return StartBlackBox(session, args);
        if (command == "ST")
        {
            if (args.Long("TS") is not ({ } time and > 0))
                return "ATE";
            SetClock(time);
            return "ATO";
        }
        if (args.Long("AM") is not ({ } am and (0 or 1)))
            return "AWE";
        _am = (int)am;
        return "AWO";
    }
}

/// <summary>An axle-weight unit: a truck (G/T) and a trailer (H/P) configuration and one weight per axle.</summary>
public sealed class BleEcbSim(int serial, ulong address, int firmware, int rssi)
    : BleSensorSim("ECB", 0, serial, address, firmware, 0, rssi)
{
    /// <summary>Axle types (4 and 5 are truck axles) and the static load on each, in kg.</summary>
    public (string Name, int[] Types, double[] Loads) Truck { get; set; } = ("T-1", [4, 1, 1], [5120, 9870, 9910]);
    public (string Name, int[] Types, double[] Loads) Trailer { get; set; } = ("H-1", [1, 1, 1], [7300, 7280, 7315]);

    protected override string? Answer(BleSensorSession session, string command, BleArgs args)
    {
        var unit = command is "GMCFG" or "GMAD" ? Truck : Trailer;
        // The load sways a little, as on a moving vehicle.
        var sway = Math.Sin(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 2000.0) * 15;
        return command switch
        {
            "GMCFG" or "GACFG" => Reply("AGCFGO", [("NM", 3, unit.Name), .. unit.Types.Select((type, i) => ($"AT{i + 1}", 1, (object)type))]),
            "GMAD" or "GAAD" => Reply("AGADO", unit.Loads.Select((load, i) => ($"W{i + 1}", 2, (object)Math.Round(load + sway * (i + 1), 1)))),
            _ => base.Answer(session, command, args)
        };
    }
}
