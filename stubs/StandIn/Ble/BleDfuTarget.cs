// Stand-in (not product code): the bootloader a simulated sensor restarts into after PR. It takes a
// Nordic secure DFU transfer (control point and packet characteristics), checks every object by CRC-32,
// reads the init packet's firmware version and application size, and restarts the sensor on the new firmware.
namespace StandIn.Ble;

public sealed class BleDfuTarget(BleSensorSim sensor)
{
    private const int CommandObjectMax = 512, DataObjectMax = 4096;
    private const byte Success = 0x01, InvalidParameter = 0x03, InsufficientResources = 0x04, InvalidObject = 0x05,
        UnsupportedType = 0x07, NotPermitted = 0x08, OpCodeNotSupported = 0x02;
    private readonly object _sync = new();
    private readonly List<byte> _init = [];
    private readonly List<byte> _firmware = [];
    private int _committed, _entries;
    private byte _objectType;
    private (uint Version, int AppSize)? _accepted;

    /// <summary>True while the sensor runs its bootloader instead of its application.</summary>
    public bool Active { get; private set; }

    internal void Enter()
    {
        lock (_sync)
        {
            _init.Clear();
            _firmware.Clear();
            _committed = 0;
            _accepted = null;
            Active = true;
        }
        sensor.DropSessions();
        // A bootloader left alone goes back to the old application.
        var entry = ++_entries;
        _ = Task.Delay(TimeSpan.FromMinutes(2)).ContinueWith(_ => { if (entry == _entries) Active = false; });
    }

    /// <summary>A control-point write; the answer is the notification the bootloader sends back.</summary>
    public byte[] Control(byte[] request)
    {
        lock (_sync)
        {
            if (request.Length == 0)
                return [0x60, 0x00, OpCodeNotSupported];
            var op = request[0];
            switch (op)
            {
                case 0x02:
                    return [0x60, op, Success];
                case 0x06 when request.Length >= 2 && request[1] is 1 or 2:
                    var data = request[1] == 2;
                    var body = data ? _firmware : _init;
                    return [0x60, op, Success, .. U32(data ? DataObjectMax : CommandObjectMax), .. U32(body.Count), .. U32(Crc32(body))];
                case 0x01 when request.Length >= 6 && request[1] is 1 or 2:
                    var size = BitConverter.ToUInt32(request, 2);
                    if (request[1] == 2 && _accepted == null)
                        return [0x60, op, NotPermitted];
                    if (size > (request[1] == 1 ? CommandObjectMax : DataObjectMax))
                        return [0x60, op, InsufficientResources];
                    _objectType = request[1];
                    // A new object replaces whatever of the last one was not executed.
                    if (_objectType == 1)
                        _init.Clear();
                    else
                        _firmware.RemoveRange(_committed, _firmware.Count - _committed);
                    return [0x60, op, Success];
                case 0x01 or 0x06:
                    return [0x60, op, UnsupportedType];
                case 0x03:
                    var current = _objectType == 2 ? _firmware : _init;
                    return [0x60, op, Success, .. U32(current.Count), .. U32(Crc32(current))];
                case 0x04:
                    return [0x60, op, Execute()];
                default:
                    return [0x60, op, OpCodeNotSupported];
            }
        }
    }

    /// <summary>A packet write: data for the current object.</summary>
    public void Packet(byte[] data)
    {
        lock (_sync)
            (_objectType == 2 ? _firmware : _init).AddRange(data);
    }

    private byte Execute()
    {
        if (_objectType == 1)
        {
            _accepted = ReadInit([.. _init]);
            return _accepted == null ? InvalidObject : Success;
        }
        if (_objectType != 2 || _accepted is not { } image)
            return NotPermitted;
        if (_firmware.Count > image.AppSize)
            return InvalidParameter;
        _committed = _firmware.Count;
        if (_committed == image.AppSize)
        {
            // The image is whole: the sensor restarts on it and advertises under its own address again.
            sensor.Firmware = (int)image.Version;
            _ = Task.Delay(500).ContinueWith(_ => Active = false);
        }
        return Success;
    }

    /// <summary>
    /// Reads a Nordic init packet (protobuf): Packet.command or Packet.signed_command.command, then
    /// Command.init = InitCommand { fw_version = 1, type = 4 (0 = application), app_size = 7 }.
    /// </summary>
    private static (uint Version, int AppSize)? ReadInit(byte[] packet)
    {
        var fields = Fields(packet);
        var command = fields.GetValueOrDefault(1) as byte[] ?? (fields.GetValueOrDefault(2) is byte[] signed ? Fields(signed).GetValueOrDefault(1) as byte[] : null);
        if (command == null || Fields(command).GetValueOrDefault(2) is not byte[] init)
            return null;
        var values = Fields(init);
        if (values.GetValueOrDefault(1) is not ulong version || values.GetValueOrDefault(7) is not ulong appSize || appSize == 0
            || values.GetValueOrDefault(4) is ulong type and not 0)
            return null;
        return ((uint)version, (int)appSize);
    }

    /// <summary>The first value of each field of a protobuf message: varints as ulong, length-delimited as bytes.</summary>
    private static Dictionary<int, object> Fields(byte[] message)
    {
        var fields = new Dictionary<int, object>();
        var position = 0;
        try
        {
            while (position < message.Length)
            {
                var key = Varint(message, ref position);
                object value = (key & 7) == 0 ? Varint(message, ref position) : (key & 7) == 2 ? null! : throw new FormatException();
                if ((key & 7) == 2)
                {
                    var length = (int)Varint(message, ref position);
                    value = message[position..(position + length)];
                    position += length;
                }
                fields.TryAdd((int)(key >> 3), value);
            }
        }
        catch (Exception)
        {
            fields.Clear();
        }
        return fields;
    }

    private static ulong Varint(byte[] data, ref int position)
    {
        ulong value = 0;
        for (var shift = 0; ; shift += 7)
        {
            var b = data[position++];
            value |= (ulong)(b & 0x7F) << shift;
            if (b < 0x80)
                return value;
        }
    }

    /// <summary>An unsigned application init packet as nrfutil writes it, for a given version and size.</summary>
    public static byte[] BuildInitPacket(uint firmwareVersion, int appSize)
    {
        byte[] init = [0x08, .. VarintBytes(firmwareVersion), 0x10, 0x34, 0x18, .. VarintBytes(0xFFFE), 0x20, 0x00, 0x38, .. VarintBytes((ulong)appSize)];
        byte[] command = [0x08, 0x01, 0x12, .. VarintBytes((ulong)init.Length), .. init];
        return [0x0A, .. VarintBytes((ulong)command.Length), .. command];
    }

    private static byte[] VarintBytes(ulong value)
    {
        var bytes = new List<byte>();
        for (; value >= 0x80; value >>= 7)
            bytes.Add((byte)(value | 0x80));
        bytes.Add((byte)value);
        return [.. bytes];
    }

    private static byte[] U32(long value) => BitConverter.GetBytes((uint)value);

    private static uint Crc32(IEnumerable<byte> data)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var b in data)
        {
            crc ^= b;
            for (var bit = 0; bit < 8; bit++)
                crc = (crc & 1) != 0 ? crc >> 1 ^ 0xEDB88320u : crc >> 1;
        }
        return ~crc;
    }
}
