// Stand-in (not product code): a simulated BLE sensor with real state, speaking the sensors' text protocol
// (CMD,NAME:TYPE:VALUE,... lines) over any link that carries text: the BLE radio service or the RCS tracker.
using System.Globalization;
using System.Text;

namespace StandIn.Ble;

/// <summary>Arguments of one request, by name (NAME:TYPE:VALUE tokens).</summary>
public sealed class BleArgs : Dictionary<string, string>
{
    public BleArgs() : base(StringComparer.OrdinalIgnoreCase) { }

    public long? Long(string name)
        => TryGetValue(name, out var text) && long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : null;

    public double? Double(string name)
        => TryGetValue(name, out var text) && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : null;
}

public abstract class BleSensorSim
{
    protected readonly object Sync = new();
    private readonly List<BleSensorSession> _sessions = [];
    private long _clockOffset;

    protected BleSensorSim(string type, byte typeCode, int serial, ulong address, int firmware, long password, int rssi)
    {
        Type = type;
        TypeCode = typeCode;
        Serial = serial;
        Name = $"{type}_{serial}";
        Address = address;
        Firmware = firmware;
        Password = password;
        Rssi = rssi;
        Dfu = new BleDfuTarget(this);
    }

    /// <summary>The model, as the name starts: TD, TW, TQ, DU, TH or ECB.</summary>
    public string Type { get; }
    /// <summary>The advertised type code (BleSensorTypeCatalog); 0 when the unit advertises none.</summary>
    public byte TypeCode { get; }
    public int Serial { get; }
    public string Name { get; }
    public ulong Address { get; }
    /// <summary>The address as the program writes a MAC: AA:BB:CC:DD:EE:FF.</summary>
    public string Mac => string.Join(":", Enumerable.Range(0, 6).Select(i => ((Address >> (40 - 8 * i)) & 0xFF).ToString("X2")));
    /// <summary>Firmware version digits, 148 = 1.4.8.</summary>
    public int Firmware { get; set; }
    /// <summary>Device password; 0 means none is set.</summary>
    public long Password { get; set; }
    public int Rssi { get; }
    public int BatteryTenths { get; set; } = 36;
    public BleDfuTarget Dfu { get; }
    public DateTimeOffset Clock => DateTimeOffset.UtcNow.AddSeconds(Interlocked.Read(ref _clockOffset));

    /// <summary>Opens a text session; <paramref name="sendText"/> carries everything the sensor sends.</summary>
    public BleSensorSession Connect(Action<string> sendText)
    {
        var session = new BleSensorSession(this, sendText);
        lock (_sessions)
            _sessions.Add(session);
        return session;
    }

    internal void Detach(BleSensorSession session)
    {
        lock (_sessions)
            _sessions.Remove(session);
    }

    internal void Handle(BleSensorSession session, string line)
    {
        var columns = line.Split(',', StringSplitOptions.TrimEntries);
        var args = new BleArgs();
        foreach (var token in columns.Skip(1))
        {
            var parts = token.Split(':', 3);
            if (parts.Length == 3)
                args[parts[0]] = parts[2];
        }
        string? reply;
        lock (Sync)
            reply = Answer(session, columns[0].ToUpperInvariant(), args);
        if (reply != null)
            session.Send(reply);
    }

    /// <summary>The reply line, or null when nothing is sent back (GS, or a refused command stays silent).</summary>
    protected virtual string? Answer(BleSensorSession session, string command, BleArgs args)
    {
        switch (command)
        {
            case "GA":
                return Reply("AGA", Ga());
            case "SP":
                if (!Authorized(args))
                    return "WRN";
                if (args.Long("PN") is not { } password || password < 0)
                    return "APE";
                Password = password;
                return "APO";
            case "PR":
                if (!Authorized(args))
                    return "WRN";
                // The sensor restarts into its bootloader once the answer is out.
                _ = Task.Delay(300).ContinueWith(_ => Dfu.Enter());
                return "APR";
            default:
                return null;
        }
    }

    /// <summary>PW must match the password; with no password set, PW may be left out or be 0.</summary>
    protected bool Authorized(BleArgs args) => args.Long("PW") is { } pw ? pw == Password : Password == 0;

    protected void SetClock(long unixSeconds)
        => Interlocked.Exchange(ref _clockOffset, unixSeconds - DateTimeOffset.UtcNow.ToUnixTimeSeconds());

    /// <summary>GA fields as (name, type, value); type 1 integer, 2 float, 3 string, 4 hex.</summary>
    protected virtual IEnumerable<(string Name, int Type, object Value)> Ga()
    {
        yield return ("VD", 1, TypeCode);
        yield return ("VV", 1, Firmware);
        yield return ("SE", 1, Serial);
        yield return ("SQ", 3, "2403");
        yield return ("TS", 1, Clock.ToUnixTimeSeconds());
        yield return ("VB", 2, BatteryTenths / 10.0);
    }

    protected static string Reply(string ack, IEnumerable<(string Name, int Type, object Value)> fields)
    {
        var builder = new StringBuilder(ack);
        foreach (var (name, type, value) in fields)
            builder.Append(',').Append(name).Append(':').Append(type).Append(':').Append(Convert.ToString(value, CultureInfo.InvariantCulture));
        return builder.ToString();
    }

    /// <summary>The readings after the common header of the advertised manufacturer data; null when none.</summary>
    protected virtual byte[]? AdvertisedReadings() => null;

    /// <summary>
    /// What the radio hears: (address, advertising bytes). A sensor in its bootloader advertises only
    /// the bootloader, one address up.
    /// </summary>
    public (ulong Address, byte[] Data)? Advertisement()
    {
        if (Dfu.Active)
            return (Address + 1, [.. Ad(0x01, 0x06), .. Ad(0x03, 0x59, 0xFE), .. Ad(0x09, Encoding.ASCII.GetBytes("DfuTarg"))]);
        var data = new List<byte>();
        data.AddRange(Ad(0x01, 0x06));
        data.AddRange(Ad(0x07, Enumerable.Reverse(Guid.Parse(BleUuids.UartService).ToByteArray(true)).ToArray()));
        data.AddRange(Ad(0x09, Encoding.ASCII.GetBytes(Name)));
        byte[]? readings;
        lock (Sync)
            readings = AdvertisedReadings();
        if (readings != null)
            data.AddRange(Ad(0xFF, [0xFF, 0xFF, TypeCode, (byte)Firmware, AdvertisedBattery(), .. readings]));
        return (Address, data.ToArray());
    }

    protected virtual byte AdvertisedBattery() => (byte)BatteryTenths;

    private static byte[] Ad(byte type, params byte[] body) => [(byte)(body.Length + 1), type, .. body];

    /// <summary>Ends every open session, as a restart does.</summary>
    internal void DropSessions()
    {
        BleSensorSession[] sessions;
        lock (_sessions)
            sessions = _sessions.ToArray();
        foreach (var session in sessions)
            session.Close();
    }

    // ---- Black box: one record every 2 minutes, 30 records a block, block 1 the newest full hour.

    /// <summary>Blocks held in the archive; 0 for units without a black box.</summary>
    protected virtual int ArchiveBlocks => 0;

    /// <summary>The values of the record taken at <paramref name="time"/> (one per column).</summary>
    protected virtual IEnumerable<int> Record(long time) => [];

    protected string? StartBlackBox(BleSensorSession session, BleArgs args)
    {
        if (ArchiveBlocks == 0)
            return null;
        if (!Authorized(args))
            return "WRN";
        if (args.Long("LL") is not { } requested || requested is < 1 or > 720)
            return "GLE";
        var total = ArchiveBlocks;
        var sent = (int)Math.Min(total, requested);
        var now = Clock.ToUnixTimeSeconds();
        var hour = now - now % 3600;
        session.StartStream(async token =>
        {
            session.Send($"TR:1:{total},SR:1:{sent}");
            var live = Enumerable.Range(0, (int)((now - hour) / 120) + 1).Select(k => hour + k * 120L).ToList();
            session.Send($"L:0:0:{live[^1]}," + string.Join(",", live.SelectMany(Record)));
            for (var index = 1; index <= sent && !token.IsCancellationRequested; index++)
            {
                var start = hour - index * 3600L;
                var records = Enumerable.Range(0, 30).Select(k => start + k * 120L).ToList();
                session.Send($"L:{index}:{total}:{records[^1]}," + string.Join(",", records.SelectMany(Record)));
                await Task.Delay(2, token);
            }
        });
        return null;
    }

    /// <summary>The default units: several TDs (one with a password), TW, TQ, DU, TH and an ECB.</summary>
    public static IReadOnlyList<BleSensorSim> CreateDefaults()
    {
        var sensors = new List<BleSensorSim>();
        sensors.AddRange(
        [
            new BleFuelSensorSim("TD", 1, 10231, 0xC3A1B2000010, 147, 0, -48, sensors) { Fill = 0.42 },
            new BleFuelSensorSim("TD", 1, 10232, 0xC3A1B2000020, 148, 1234, -57, sensors) { Fill = 0.75 },
            new BleFuelSensorSim("TD", 17, 10233, 0xC3A1B2000030, 148, 0, -70, sensors) { Fill = 0.18 },
            new BleFuelSensorSim("TW", 8, 20411, 0xC3A1B2000040, 131, 0, -62, sensors) { Fill = 0.55 },
            new BleFuelSensorSim("TQ", 10, 30555, 0xC3A1B2000050, 112, 0, -66, sensors),
            new BleDuSensorSim(40077, 0xC3A1B2000060, 110, 0, -59),
            new BleThSensorSim(50012, 0xC3A1B2000070, 121, 0, -80),
            new BleEcbSim(60001, 0xC3A1B2000080, 105, -52)
        ]);
        return sensors;
    }
}

/// <summary>One open connection to a sensor: text in, text out, and at most one black-box stream.</summary>
public sealed class BleSensorSession : IDisposable
{
    private readonly BleSensorSim _sensor;
    private readonly Action<string> _sendText;
    private readonly StringBuilder _line = new();
    private CancellationTokenSource? _stream;

    internal BleSensorSession(BleSensorSim sensor, Action<string> sendText)
    {
        _sensor = sensor;
        _sendText = sendText;
    }

    /// <summary>Raised when the sensor ends the connection itself (a restart).</summary>
    public event Action? Closed;

    /// <summary>Bytes written to the sensor; each CR- or LF-terminated line is one request.</summary>
    public void Receive(string text)
    {
        foreach (var character in text)
        {
            if (character is not ('\r' or '\n'))
            {
                _line.Append(character);
                continue;
            }
            if (_line.Length == 0)
                continue;
            var line = _line.ToString();
            _line.Clear();
            if (line.Trim().Equals("GS", StringComparison.OrdinalIgnoreCase))
                StopStream();
            else
                _sensor.Handle(this, line);
        }
    }

    internal void Send(string line)
    {
        try
        {
            _sendText(line + "\r\n");
        }
        catch (Exception)
        {
            // The link is gone; the session ends with it.
        }
    }

    internal void StartStream(Func<CancellationToken, Task> run)
    {
        StopStream();
        var stream = new CancellationTokenSource();
        _stream = stream;
        _ = Task.Run(async () =>
        {
            try
            {
                await run(stream.Token);
            }
            catch (OperationCanceledException)
            {
            }
        });
    }

    private void StopStream() => Interlocked.Exchange(ref _stream, null)?.Cancel();

    internal void Close()
    {
        Dispose();
        Closed?.Invoke();
    }

    public void Dispose()
    {
        StopStream();
        _sensor.Detach(this);
    }
}

public static class BleUuids
{
    public const string UartService = "6e400001-b5a3-f393-e0a9-e50e24dcca9e";
    public const string UartRx = "6e400002-b5a3-f393-e0a9-e50e24dcca9e";
    public const string UartTx = "6e400003-b5a3-f393-e0a9-e50e24dcca9e";
    public const string DfuService = "0000fe59-0000-1000-8000-00805f9b34fb";
    public const string DfuControlPoint = "8ec90001-f315-4f60-9fb8-838830daea50";
    public const string DfuPacket = "8ec90002-f315-4f60-9fb8-838830daea50";
}
