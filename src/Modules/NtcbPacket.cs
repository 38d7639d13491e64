/*
 * Builds and parses frames with a 16-byte header: a 4-byte sync marker, the receiver and sender
 * ids as little-endian 32-bit values, the body length as a little-endian 16-bit value, an XOR of
 * the body and an XOR of the first 15 header bytes. TryRead takes frames from the front of a
 * receive buffer and replaces the caller's buffer with whatever it did not consume, so it is
 * called repeatedly as data arrives.
 */
using System.Buffers.Binary;

namespace ValraDor.Modules;

public sealed class NtcbPacket
{
    private static readonly byte[] Sync = [0x40, 0x4E, 0x54, 0x43];

    public NtcbPacket(uint receiverId, uint senderId, byte[] body)
    {
        ReceiverId = receiverId;
        SenderId = senderId;
        Body = body;
    }

    public uint ReceiverId { get; }
    public uint SenderId { get; }
    public byte[] Body { get; }

    public byte[] ToBytes()
    {
        // The length must fit the 16-bit field at bytes 12–13.
        if (Body.Length > ushort.MaxValue)
            throw new InvalidOperationException("NTCB body is too long.");

        var bytes = new byte[16 + Body.Length];
        Sync.CopyTo(bytes, 0);
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(4, 4), ReceiverId);
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(8, 4), SenderId);
        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(12, 2), (ushort)Body.Length);
        // The body XOR is written before the header XOR because byte 14 is inside the range the
        // header XOR covers.
        bytes[14] = Body.Length == 0 ? (byte)0 : Xor(Body);
        bytes[15] = Xor(bytes.AsSpan(0, 15));
        Body.CopyTo(bytes, 16);
        return bytes;
    }

    /// <summary>
    /// A false result means more data is needed. A true result means a frame was consumed; packet
    /// stays null if either checksum failed, and that frame is discarded anyway.
    /// </summary>
    public static bool TryRead(ref byte[] buffer, out NtcbPacket? packet)
    {
        packet = null;
        var syncIndex = IndexOfSync(buffer);
        if (syncIndex < 0)
        {
            // The last three bytes are kept because a sync marker may be split across reads.
            if (buffer.Length > 3)
                buffer = buffer[^3..];
            return false;
        }

        if (syncIndex > 0)
            buffer = buffer[syncIndex..];

        if (buffer.Length < 16)
            return false;

        var bodyLength = BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(12, 2));
        var totalLength = 16 + bodyLength;
        if (buffer.Length < totalLength)
            return false;

        var frame = buffer[..totalLength];
        buffer = buffer[totalLength..];
        if (Xor(frame.AsSpan(0, 15)) != frame[15])
            return true;

        var body = frame[16..];
        if ((body.Length == 0 ? 0 : Xor(body)) != frame[14])
            return true;

        packet = new NtcbPacket(
            BinaryPrimitives.ReadUInt32LittleEndian(frame.AsSpan(4, 4)),
            BinaryPrimitives.ReadUInt32LittleEndian(frame.AsSpan(8, 4)),
            body);
        return true;
    }

    public static byte Xor(ReadOnlySpan<byte> data)
    {
        // An empty span gives 0, which matches the 0 written for an empty body.
        byte accumulator = 0;
        foreach (var value in data)
        {
            accumulator ^= value;
        }

        return accumulator;
    }

    private static int IndexOfSync(byte[] buffer)
    {
        for (var i = 0; i <= buffer.Length - Sync.Length; i++)
        {
            if (buffer[i] == Sync[0] && buffer[i + 1] == Sync[1] && buffer[i + 2] == Sync[2] && buffer[i + 3] == Sync[3])
                return i;
        }

        return -1;
    }
}
