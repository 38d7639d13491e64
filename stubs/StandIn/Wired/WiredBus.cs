// Stand-in (not product code): the simulated RS-485 bus of wired TD sensors. Serial (pty), TCP and
// the RCS tracker's RS-485 tunnel all hand request frames to the same bus, so the same sensors
// answer on every link. LLS: request 31 addr cmd [payload] crc8, reply 3E addr cmd [payload] crc8
// (CRC-8 Dallas/Maxim); scan 31 FF DC is answered with the raw address bytes; Modbus RTU FC03 too.
namespace StandIn;

public sealed class WiredBus
{
    private readonly List<WiredSensor> _sensors =
    [
        new(1, 1, 100201, 125, 0, 19600, 0x00, 0x43),
        new(2, 3, 100202, 113, 0, 16000, 0x00, 0x43),
        new(3, 0x63, 100203, 204, 0, 18000, 0x80, 0x53),
        // Password-protected TD600 (password 1234).
        new(7, 0x60, 100207, 201, 1234, 18000, 0x00, 0x43),
    ];

    public IReadOnlyList<WiredSensor> Sensors => _sensors;

    /// <summary>Reply bytes for one complete request frame, or null when no sensor answers.</summary>
    public byte[]? Handle(byte[] frame)
    {
        lock (_sensors)
        {
            if (frame is [0x31, 0xFF, 0xDC])
                return _sensors.Count == 0 ? null : _sensors.Select(sensor => sensor.Address).ToArray();
            if (frame.Length == 8 && frame[1] == 0x03 && Crc16(frame) == 0)
                return _sensors.FirstOrDefault(sensor => sensor.Address == frame[0])?.ReadRegisters(frame[2] << 8 | frame[3], frame[4] << 8 | frame[5]);
            if (frame.Length < 4 || frame[0] != 0x31 || Crc8(frame) != 0)
                return null;
            if (frame[2] == 0x06 && _sensors.FirstOrDefault(sensor => sensor.AnswersTilt && (byte)(sensor.Address + 1) == frame[1]) is { } tilted)
                return tilted.TiltReply();
            return _sensors.FirstOrDefault(sensor => sensor.Address == frame[1])?.Handle(frame);
        }
    }

    /// <summary>
    /// Length of the request frame at the start of a received stream: 0 while more bytes are
    /// needed, -1 when the first byte cannot start a frame (or its CRC fails).
    /// </summary>
    public static int FrameLength(byte[] buffer)
    {
        if (buffer.Length >= 8 && buffer[1] == 0x03 && Crc16(buffer[..8]) == 0)
            return 8;
        if (buffer[0] != 0x31)
            return buffer.Length < 8 && (buffer.Length < 2 || buffer[1] == 0x03) ? 0 : -1;
        if (buffer.Length < 3)
            return 0;
        if (buffer[1] == 0xFF && buffer[2] == 0xDC)
            return 3;
        int length = buffer[2] switch
        {
            0xFA or 0xF5 or 0xAA => 7,
            0xFB or 0xEE => 8,
            0xF2 or 0xAB => 9,
            0xF8 or 0xF7 or 0xED or 0xEC => 11,
            0xAD => 23,
            0xF1 => 87,
            _ => 4,
        };
        if (buffer.Length < length)
            return 0;
        return Crc8(buffer[..length]) == 0 ? length : -1;
    }

    public static byte[] Frame(byte lead, byte address, byte command, params byte[] payload)
    {
        byte[] frame = [lead, address, command, .. payload, 0];
        frame[^1] = Crc8(frame[..^1]);
        return frame;
    }

    public static byte[] ModbusFrame(byte address, byte function, params byte[] data)
    {
        byte[] frame = [address, function, .. data];
        ushort crc = Crc16(frame);
        return [.. frame, (byte)crc, (byte)(crc >> 8)];
    }

    /// <summary>CRC-8 Dallas/Maxim (reflected 0x8C, initial 0); 0 over a frame with its CRC.</summary>
    public static byte Crc8(byte[] data)
    {
        byte crc = 0;
        foreach (byte b in data)
        {
            crc ^= b;
            for (int i = 0; i < 8; i++)
                crc = (crc & 1) != 0 ? (byte)(crc >> 1 ^ 0x8C) : (byte)(crc >> 1);
        }
        return crc;
    }

    /// <summary>CRC-16 Modbus (reflected 0xA001, initial FFFF); 0 over a frame with its CRC.</summary>
    public static ushort Crc16(byte[] data)
    {
        ushort crc = 0xFFFF;
        foreach (byte b in data)
        {
            crc ^= b;
            for (int i = 0; i < 8; i++)
                crc = (crc & 1) != 0 ? (ushort)(crc >> 1 ^ 0xA001) : (ushort)(crc >> 1);
        }
        return crc;
    }
}

/// <summary>Cuts a serial or TCP byte stream into request frames; a pause over 200 ms drops a partial frame.</summary>
public sealed class WiredLink(WiredBus bus)
{
    private byte[] _buffer = [];
    private long _lastReceived;

    /// <summary>Takes received bytes and returns the replies to write, each in one go.</summary>
    public List<byte[]> Feed(ReadOnlySpan<byte> bytes)
    {
        if (Environment.TickCount64 - _lastReceived > 200)
            _buffer = [];
        _lastReceived = Environment.TickCount64;
        _buffer = [.. _buffer, .. bytes];
        var replies = new List<byte[]>();
        while (_buffer.Length > 0)
        {
            int length = WiredBus.FrameLength(_buffer);
            if (length == 0)
                break;
            if (length < 0)
            {
                _buffer = _buffer[1..];
                continue;
            }
            if (bus.Handle(_buffer[..length]) is { } reply)
                replies.Add(reply);
            _buffer = _buffer[length..];
        }
        return replies;
    }
}

public sealed partial class SensorWorld
{
    /// <summary>The wired sensors, shared by the serial, TCP and RCS RS-485 links.</summary>
    public WiredBus WiredBus { get; } = new();
}
