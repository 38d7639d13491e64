// Stand-in (not product code): a simulated BLE fuel-level sensor (TD, TD-Online, TW wired output, TQ
// correction probe) with its calibration, mode word, tank table, TD-Q pairing, master-password settings
// and black box.
using System.Globalization;

namespace StandIn.Ble;

public sealed class BleFuelSensorSim(string type, byte typeCode, int serial, ulong address, int firmware, long password,
    int rssi, IReadOnlyList<BleSensorSim> world) : BleSensorSim(type, typeCode, serial, address, firmware, password, rssi)
{
    /// <summary>Measured CNT with the probe dry and fully covered.</summary>
    private const int DryCnt = 15000, WetCnt = 20800;
    private readonly int[] _tableLevels = Enumerable.Range(0, 50).Select(i => i * 1023 / 49).ToArray();
    private readonly int[] _tableLitres = Enumerable.Range(0, 50).Select(i => i * 10).ToArray();
    private int _lk = DryCnt, _hk = WetCnt;
    private int _wm = type == "TW" ? 0x9045 : 0x0005, _em, _tt, _bo, _angleZero;
    private int _address = 1, _baudrate = 19200;
    private string _parity = "NONE";
    /// <summary>TW output limits (HV/LV) in volts, as the program writes them: LV 0-19, HV 1-20.</summary>
    private double _upperVolts = 10, _lowerVolts = 0;
    private string _pairedMac = string.Empty, _pairedPassword = string.Empty;
    private int _pairedMode;
    private long _fuelCoefficient = 1000, _boardPlus, _boardMinus;

    /// <summary>How full the tank is, 0 to 1; a test or the RCS tracker may pour.</summary>
    public double Fill { get; set; } = 0.5;
    public int Temperature { get; set; } = 21;
    /// <summary>Tilt of the probe in degrees before the zero set by SA.</summary>
    public int Angle { get; set; } = 3;
    /// <summary>The master password of the advanced thermal compensation (firmware 1.4.8 and later).</summary>
    public long MasterPassword { get; set; } = 7531;
    /// <summary>TQ: correction rate (10000 = 1.0) and whether correction is on.</summary>
    public int CorrectionRate { get; set; } = 10250;
    public int CorrectionStatus { get; set; } = 1;

    /// <summary>TW keeps the wired sensor's mode word (0x8000 range 4095, 0x4000 litres); TD and TQ the TD layout.</summary>
    private bool IsTw => Type == "TW";
    private int MaxLevel => IsTw ? (_wm & 0x8000) != 0 ? 4095 : 1023 : ((_wm >> 12) & 0xF) == 8 ? 4095 : 1023;
    private bool ConvertsToLitres => IsTw ? (_wm & 0x4000) != 0 : ((_wm >> 8) & 0xF) == 1;
    /// <summary>TW frequency output: 500 Hz dry to 1500 Hz full.</summary>
    private int Frequency => 500 + 1000 * RawLevel / MaxLevel;
    private int Cnt => (int)Math.Round(DryCnt + Fill * (WetCnt - DryCnt));
    private int RawLevel => _hk <= _lk ? 0 : Math.Clamp((int)Math.Round((Cnt - _lk) * (double)MaxLevel / (_hk - _lk)), 0, MaxLevel);

    /// <summary>The TQ this TD is paired with by SZ, when its MAC and password match.</summary>
    private BleFuelSensorSim? PairedProbe => _pairedMode == 0 ? null : world.OfType<BleFuelSensorSim>().FirstOrDefault(sensor =>
        sensor.Type == "TQ" && Hex(sensor.Mac) == Hex(_pairedMac) && (_pairedPassword.Length == 0 || _pairedPassword == sensor.Password.ToString(CultureInfo.InvariantCulture)));

    private int Level
    {
        get
        {
            var raw = RawLevel;
            if (PairedProbe is { CorrectionStatus: 1 } probe)
                raw = Math.Min(raw * probe.CorrectionRate / 10000, MaxLevel);
            return ConvertsToLitres ? Litres(raw) : raw;
        }
    }

    /// <summary>
    /// Tank-table conversion: litres interpolated between the rows around the level. The table ends at
    /// the first row whose level does not rise (unused rows are written as 0); above it the last litres hold.
    /// </summary>
    private int Litres(int level)
    {
        var i = 1;
        for (; i < 50 && _tableLevels[i] > _tableLevels[i - 1]; i++)
            if (level <= _tableLevels[i])
                return _tableLitres[i - 1] + (level - _tableLevels[i - 1]) * (_tableLitres[i] - _tableLitres[i - 1]) / (_tableLevels[i] - _tableLevels[i - 1]);
        return _tableLitres[i - 1];
    }

    protected override IEnumerable<(string Name, int Type, object Value)> Ga()
    {
        foreach (var field in base.Ga())
            yield return field;
        yield return ("WM", 1, _wm);
        yield return ("EM", 1, _em);
        yield return ("UT", 1, Temperature);
        yield return ("LK", 1, _lk);
        yield return ("HK", 1, _hk);
        if (Type == "TQ")
        {
            yield return ("ZUL", 1, CorrectionRate);
            yield return ("ZUCS", 1, CorrectionStatus);
            yield return ("US", 1, Cnt);
            yield return ("UZ", 1, Cnt + 900);
            yield return ("ZLK", 1, DryCnt + 500);
            yield return ("ZHK", 1, WetCnt - 500);
            yield break;
        }
        yield return ("UL", 1, Level);
        yield return ("US", 1, Cnt);
        yield return ("TT", 1, _tt);
        yield return ("UN", 1, Angle - _angleZero);
        yield return ("BO", 1, _bo);
        if (Type == "TW")
        {
            yield return ("NA", 1, _address);
            yield return ("BR", 1, _baudrate);
            yield return ("PAR", 3, _parity);
            yield return ("HV", 2, _upperVolts);
            yield return ("LV", 2, _lowerVolts);
            yield return ("UF", 1, Frequency);
            yield return ("UV", 2, Math.Round(_lowerVolts + (_upperVolts - _lowerVolts) * RawLevel / MaxLevel, 2));
        }
        // The TD-Q pairing is always reported (ZMD 0 when off), MAC and probe password as typed.
        yield return ("ZMD", 1, _pairedMode);
        yield return ("ZMC", 3, _pairedMac);
        yield return ("ZPW", 3, _pairedPassword);
        if (_pairedMode != 0)
        {
            yield return ("ULr", 1, RawLevel);
            if (PairedProbe is { } probe)
            {
                yield return ("ZUL", 1, probe.CorrectionRate);
                yield return ("ZUCS", 1, probe.CorrectionStatus);
            }
        }
    }

    protected override byte[] AdvertisedReadings() => Type switch
    {
        "TQ" => [.. U16(CorrectionRate), (byte)CorrectionStatus, (byte)(sbyte)Temperature],
        "TW" => [.. U16(Level), (byte)(sbyte)Temperature, (byte)(_wm >> 8), (byte)_wm, .. U16(Frequency)],
        _ => [.. U16(Level), (byte)(sbyte)Temperature, .. U16(Cnt), (byte)(_wm >> 8), (byte)_wm]
    };

    /// <summary>BO 1 sends the tilt in place of the battery.</summary>
    protected override byte AdvertisedBattery() => _bo == 1 ? (byte)(Angle - _angleZero) : base.AdvertisedBattery();

    protected override int ArchiveBlocks => Type == "TQ" ? 0 : 240;

    /// <summary>The archived level: the tank drains over two days and is refilled.</summary>
    protected override IEnumerable<int> Record(long time)
        => [(int)(MaxLevel * (0.9 - 0.7 * (time % 172800) / 172800.0))];

    protected override string? Answer(BleSensorSession session, string command, BleArgs args)
    {
        if (command is "GCA" or "GPC" or "SFC" or "SGC" or "ACP")
            return MasterCommand(command, args);
        if (command is not ("SL" or "SH" or "SD" or "ST" or "SW" or "SX" or "SN" or "SV" or "SZ" or "SB" or "SF" or "GF" or "SA" or "GL"))
            return base.Answer(session, command, args);
        if (!Authorized(args))
            return "WRN";
        switch (command)
        {
            case "SL":
                _lk = (int)(args.Long("LK") ?? Cnt);
                return Reply("ASL", [("LK", 1, _lk), ("UT", 1, Temperature)]);
            case "SH":
                _hk = (int)(args.Long("HK") ?? Cnt);
                return Reply("ASH", [("HK", 1, _hk), ("UT", 1, Temperature)]);
            case "SD":
                var lk = (int)(args.Long("LK") ?? _lk);
                var hk = (int)(args.Long("HK") ?? _hk);
                if (lk < 0 || hk <= lk)
                    return "ADE";
                (_lk, _hk) = (lk, hk);
                return "ADO";
            case "ST":
                if (args.Long("TS") is not { } time || time <= 0)
                    return "ATE";
                SetClock(time);
                return "ATO";
            case "SW":
                if (args.Long("WM") is not { } wm || wm is < 0 or > 0xFFFF)
                    return "AWE";
                _wm = (int)wm;
                return "AWO";
            case "SX":
                if (args.Long("EM") is not ({ } em and (0 or 1)))
                    return "SEE";
                _em = (int)em;
                return "SEO";
            case "SN":
                if (args.Long("NA") is { } networkAddress && networkAddress is >= 1 and <= 254)
                    _address = (int)networkAddress;
                else if (args.Long("BR") is { } baudrate && baudrate > 0 && args.TryGetValue("PAR", out var parity))
                    (_baudrate, _parity) = ((int)baudrate, parity);
                else
                    return "ANE";
                return "ANO";
            case "SV":
                if (args.Double("HV") is not ({ } upper and >= 1 and <= 20) || args.Double("LV") is not ({ } lower and >= 0 and <= 19) || upper <= lower)
                    return "AVE";
                (_upperVolts, _lowerVolts) = (upper, lower);
                return "AVO";
            case "SZ":
                if (args.Long("ZMD") is not ({ } mode and >= 0 and <= 2))
                    return "AZE";
                _pairedMode = (int)mode;
                _pairedMac = args.GetValueOrDefault("ZMC", _pairedMac);
                _pairedPassword = args.GetValueOrDefault("ZPW", _pairedPassword);
                return "AZO";
            case "SB":
                if (args.Long("BO") is not ({ } bo and >= 0 and <= 2))
                    return "ABE";
                _bo = (int)bo;
                return "ABO";
            case "SF":
                return WriteTable(args);
            case "GF":
                return Reply("AGF", Enumerable.Range(0, 50).SelectMany(i => new (string, int, object)[]
                    { ($"FL{i + 1}", 1, _tableLevels[i]), ($"FT{i + 1}", 1, _tableLitres[i]) }));
            case "SA":
                _angleZero = Angle;
                return "ASA";
            default:
                return StartBlackBox(session, args);
        }
    }

    /// <summary>SF alone turns on fast tank calibration; with FLn/FTn pairs it writes those table rows.</summary>
    private string WriteTable(BleArgs args)
    {
        var rows = args.Keys.Where(key => key.StartsWith("FL", StringComparison.OrdinalIgnoreCase)).ToList();
        if (rows.Count == 0)
        {
            _tt = 1;
            return "AFO";
        }
        foreach (var key in rows)
        {
            if (!int.TryParse(key.AsSpan(2), out var row) || row is < 1 or > 50
                || args.Long(key) is not ({ } level and >= 0) || args.Long($"FT{row}") is not ({ } litres and >= 0))
                return "AFE";
            _tableLevels[row - 1] = (int)level;
            _tableLitres[row - 1] = (int)litres;
        }
        return "AFO";
    }

    /// <summary>The advanced thermal compensation: firmware 1.4.8 and later, FP must be the master password.</summary>
    private string? MasterCommand(string command, BleArgs args)
    {
        if (Firmware < 148)
            return null;
        if (args.Long("FP") != MasterPassword)
            return "WRN";
        switch (command)
        {
            case "GCA":
                return Reply("GAC", [("FC", 1, _fuelCoefficient)]);
            case "GPC":
                return Reply("GPC", [("PCP", 1, _boardPlus), ("PCN", 1, _boardMinus)]);
            case "SFC":
                if (args.Long("SFC") is not ({ } coefficient and > 0))
                    return "FCE";
                _fuelCoefficient = coefficient;
                return "FCO";
            case "SGC":
                if (args.Long("PCP") is not { } plus || args.Long("PCN") is not { } minus)
                    return "PCE";
                (_boardPlus, _boardMinus) = (plus, minus);
                return "PCO";
            default:
                // Two fuel readings at two temperatures give the coefficient: CNT change per degree, x1000.
                if (args.Long("F1") is not { } f1 || args.Long("F2") is not { } f2 || args.Long("T1") is not { } t1
                    || args.Long("T2") is not { } t2 || t1 == t2)
                    return "ACPE";
                _fuelCoefficient = Math.Abs((f2 - f1) * 1000 / (t2 - t1));
                return "ACPO";
        }
    }

    private static byte[] U16(int value) => [(byte)value, (byte)(value >> 8)];

    private static string Hex(string text) => new string(text.Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant();
}
