/*
 * Computes the reflected CRC-32 byte by byte from a 256-entry lookup table built once when the
 * type loads.
 */
using System;

namespace ValraDor.Modules;

/// <summary>
/// IEEE 802.3 CRC-32 (the ZIP polynomial).
/// </summary>
public static class Crc32
{
    private static readonly uint[] Table = BuildTable();

    private static uint[] BuildTable()
    {
        var table = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            var c = n;
            for (var k = 0; k < 8; k++)
            {
                // For example, n = 128 shifts right seven times down to 1, and the eighth step
                // XORs in the polynomial, so Table[128] = 0xEDB88320.
                c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            }

            table[n] = c;
        }

        return table;
    }

    public static uint Update(uint crc, ReadOnlySpan<byte> data)
    {
        // Inverting on entry and exit lets a result be fed back into Update to continue over more
        // data. Empty data with crc 0 returns 0.
        crc ^= 0xFFFFFFFFu;
        foreach (var b in data)
        {
            crc = Table[(crc ^ b) & 0xFF] ^ (crc >> 8);
        }

        return crc ^ 0xFFFFFFFFu;
    }

    public static uint Compute(ReadOnlySpan<byte> data) => Update(0, data);
}
