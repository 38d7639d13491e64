// Stand-in (not product code): one simulated wired TD fuel-level sensor on the LLS bus. It keeps
// its own state (calibration, mode and configuration bytes, password, tank table, slaves) and
// measures a fuel level that holds still for a while and then drifts, so readings change slowly.
namespace StandIn;

public sealed class WiredSensor
{
    private readonly DateTime _start = DateTime.UtcNow;
    private readonly double _dryCnt;
    private readonly double _wetCnt;
    private readonly Queue<double> _medianWindow = new();
    private double? _filtered;
    private bool _unlocked;

    public WiredSensor(byte address, byte model, uint serial, ushort firmware, uint password, double dryCnt, byte mode, byte configuration)
    {
        Address = address;
        Model = model;
        Serial = serial;
        Firmware = firmware;
        Password = password;
        Mode = mode;
        Configuration = configuration;
        _dryCnt = dryCnt;
        // Dry-to-wet ratio the program's "calibration without fuel" assumes for each model head.
        double head = model switch { 1 => 8800, 3 => 7500, _ => 7600 };
        _wetCnt = 2.03 * (dryCnt - head) + head;
        Empty = (uint)(_dryCnt + 100);
        Full = (uint)(_wetCnt - 150);
    }

    public byte Address { get; private set; }
    public byte Model { get; }
    public uint Serial { get; }
    public ushort Firmware { get; }
    public uint Password { get; private set; }
    public uint Empty { get; private set; }
    public uint Full { get; private set; }
    /// <summary>0x80 range 4095, 0x40 tank table (recalc), 0x20 percent, 0x08 master, low bits output mode.</summary>
    public byte Mode { get; private set; }
    /// <summary>0x80 thermal compensation off, 0x40 median, 0x10 angle transmission, low nibble filtration.</summary>
    public byte Configuration { get; private set; }
    public byte LampPercent { get; private set; } = 50;
    public byte[] SlaveActive { get; } = new byte[8];
    public byte[] SlaveAddresses { get; } = new byte[8];
    public ushort Rs232Interval { get; private set; } = 1;
    public ushort[] TableLevels { get; } = new ushort[20];
    public ushort[] TableLitres { get; } = new ushort[20];
    public double ZeroAngle { get; private set; }

    private bool IsTd600 => Model is 0x60 or 0x62 or 0x63;
    /// <summary>TD600 with angle transmission on answers the 06 request at the next address with its tilt.</summary>
    public bool AnswersTilt => IsTd600 && (Configuration & 0x10) != 0;
    private double Seconds => (DateTime.UtcNow - _start).TotalSeconds + Address * 37;

    public int Temperature => (int)Math.Round(18 + 6 * Math.Sin(Seconds / 1800));

    /// <summary>Fuel fraction: steady for 90 s of every two minutes, then 30 s of drift to the next value.</summary>
    private double Fuel
    {
        get
        {
            double t = Seconds;
            int step = (int)(t / 120);
            double Step(int k) => 0.5 + 0.35 * Math.Sin(k * 0.9 + Address);
            double into = t - step * 120;
            return into < 90 ? Step(step) : Step(step) + (Step(step + 1) - Step(step)) * (into - 90) / 30;
        }
    }

    /// <summary>Raw CNT: the capacitance count moves with the fuel and about 6 counts per degree.</summary>
    public uint Cnt => (uint)Math.Round(_dryCnt + Fuel * (_wetCnt - _dryCnt) + Temperature * 6 + Random.Shared.Next(-3, 4));

    private double CompensatedCnt(uint cnt) => (Configuration & 0x80) == 0 ? cnt - Temperature * 6.0 : cnt;

    /// <summary>Output level after median, filtration and, in tank table mode, conversion to litres.</summary>
    private ushort MeasureLevel(uint cnt)
    {
        int max = (Mode & 0x80) != 0 ? 4095 : 1023;
        double level = Full > Empty ? Math.Clamp((CompensatedCnt(cnt) - Empty) / (Full - Empty), 0, 1) * max : 0;
        if ((Configuration & 0x40) != 0)
        {
            _medianWindow.Enqueue(level);
            if (_medianWindow.Count > 5)
                _medianWindow.Dequeue();
            level = _medianWindow.Order().ElementAt(_medianWindow.Count / 2);
        }
        _filtered = _filtered is { } previous ? previous + (level - previous) / (1 + (Configuration & 0x0F)) : level;
        return (ushort)Math.Round((Mode & 0x40) != 0 ? ToLitres(_filtered.Value) : _filtered.Value);
    }

    /// <summary>Linear interpolation over the written rows; an unwritten table leaves the level as it is.</summary>
    private double ToLitres(double level)
    {
        int rows = 1;
        while (rows < 20 && TableLevels[rows] > TableLevels[rows - 1])
            rows++;
        if (rows < 2)
            return level;
        for (int i = 1; i < rows; i++)
            if (level <= TableLevels[i] || i == rows - 1)
                return TableLitres[i - 1] + (TableLitres[i] - TableLitres[i - 1]) * Math.Clamp((level - TableLevels[i - 1]) / (TableLevels[i] - TableLevels[i - 1]), 0, 1);
        return level;
    }

    /// <summary>Answers one LLS request addressed to this sensor; null where the sensor stays silent.</summary>
    public byte[]? Handle(byte[] frame)
    {
        byte command = frame[2];
        switch (command)
        {
            case 0x06:
                uint cnt = Cnt;
                ushort level = MeasureLevel(cnt);
                return Reply(0x06, (byte)(sbyte)Temperature, (byte)level, (byte)(level >> 8), (byte)cnt, (byte)(cnt >> 8));
            case 0xF0:
                return Status();
            case 0xFC:
                return Reply(0xFC, [.. BitConverter.GetBytes(Serial), .. BitConverter.GetBytes(Firmware)]);
            case 0xEF:
                var table = new byte[80];
                for (int i = 0; i < 20; i++)
                {
                    BitConverter.GetBytes(TableLevels[i]).CopyTo(table, i * 2);
                    BitConverter.GetBytes(TableLitres[i]).CopyTo(table, 40 + i * 2);
                }
                return Reply(0xEF, table);
        }
        // Writes carry the fixed bytes A5 1B C7 before their payload.
        if (frame.Length < 7 || frame[3] != 0xA5 || frame[4] != 0x1B || frame[5] != 0xC7)
            return null;
        return Protected(command, frame[6..^1]);
    }

    private byte[]? Protected(byte command, byte[] payload)
    {
        if (command == 0xF8)
        {
            _unlocked = BigEndian(payload) == Password;
            return Reply(_unlocked ? (byte)0xF8 : (byte)0xFD);
        }
        // A set password must be entered (F8) before each write; the write uses the unlock up.
        if (Password != 0 && !_unlocked)
            return Reply(0xFD);
        _unlocked = false;
        switch (command)
        {
            case 0xF7: Password = BigEndian(payload); break;
            case 0xED: Empty = BigEndian(payload); break;
            case 0xEC: Full = BigEndian(payload); break;
            case 0xFA: Empty = (uint)Math.Round(CompensatedCnt(Cnt)); break;
            case 0xF5: Full = (uint)Math.Round(CompensatedCnt(Cnt)); break;
            case 0xF2: Mode = payload[0]; Configuration = payload[1]; _medianWindow.Clear(); _filtered = null; break;
            case 0xEE: LampPercent = payload[0]; break;
            case 0xAA: ZeroAngle = RawAngle; break;
            case 0xAD: payload[..8].CopyTo(SlaveActive, 0); payload[8..16].CopyTo(SlaveAddresses, 0); break;
            case 0xF1:
                for (int i = 0; i < 20; i++)
                {
                    TableLevels[i] = BitConverter.ToUInt16(payload, i * 2);
                    TableLitres[i] = BitConverter.ToUInt16(payload, 40 + i * 2);
                }
                break;
            case 0xFB:
                // The sensor moves to its new address at once and does not answer from the old one.
                Address = payload[0];
                return null;
            case 0xAB:
                Rs232Interval = (ushort)(payload[0] << 8 | payload[1]);
                return null;
            default:
                return null;
        }
        return Reply(command);
    }

    /// <summary>F0 status in the model's length: 25 bytes (TD150), 29 (TD500) or 45 with slaves (TD600).</summary>
    private byte[] Status()
    {
        uint cnt = Cnt;
        var data = new byte[IsTd600 ? 41 : Model == 3 ? 21 : 25];
        data[0] = (byte)(sbyte)Temperature;
        BitConverter.GetBytes(MeasureLevel(cnt)).CopyTo(data, 1);
        BitConverter.GetBytes(cnt).CopyTo(data, 3);
        BitConverter.GetBytes(Empty).CopyTo(data, 7);
        BitConverter.GetBytes(Full).CopyTo(data, 11);
        // Supply voltage in millivolts.
        BitConverter.GetBytes((ushort)12000).CopyTo(data, 15);
        data[17] = Mode;
        data[18] = LampPercent;
        data[19] = Configuration;
        data[Model == 3 ? 20 : 24] = Model;
        if (IsTd600)
        {
            SlaveActive.CopyTo(data, 25);
            SlaveAddresses.CopyTo(data, 33);
        }
        return Reply(0xF0, data);
    }

    private double RawAngle => 1.5 + 2.5 * Math.Sin(Seconds / 400);

    /// <summary>06 reply sent from the next address: temperature, then the tilt in degrees as signed 16-bit.</summary>
    public byte[] TiltReply()
    {
        short angle = (short)Math.Round(RawAngle - ZeroAngle);
        return WiredBus.Frame(0x3E, (byte)(Address + 1), 0x06, (byte)(sbyte)Temperature, (byte)angle, (byte)(angle >> 8), 0, 0);
    }

    private byte[] Reply(byte command, params byte[] payload) => WiredBus.Frame(0x3E, Address, command, payload);

    private static uint BigEndian(byte[] payload) => (uint)(payload[0] << 24 | payload[1] << 16 | payload[2] << 8 | payload[3]);

    /// <summary>Modbus FC03 holding registers: 0 level, 1 temperature, 2-3 CNT, 4-5 empty, 6-7 full, 8 model, 9 address.</summary>
    public byte[] ReadRegisters(int first, int count)
    {
        uint cnt = Cnt;
        ushort[] registers = [MeasureLevel(cnt), (ushort)(short)Temperature, (ushort)(cnt >> 16), (ushort)cnt,
            (ushort)(Empty >> 16), (ushort)Empty, (ushort)(Full >> 16), (ushort)Full, Model, Address];
        if (count < 1 || first + count > registers.Length)
            return WiredBus.ModbusFrame(Address, 0x83, 0x02);
        var data = new byte[1 + count * 2];
        data[0] = (byte)(count * 2);
        for (int i = 0; i < count; i++)
        {
            data[1 + i * 2] = (byte)(registers[first + i] >> 8);
            data[2 + i * 2] = (byte)registers[first + i];
        }
        return WiredBus.ModbusFrame(Address, 0x03, data);
    }
}
