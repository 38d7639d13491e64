/*
 * Turns raw frames into display text and checks or appends frame checksums. FormatInput builds one
 * line from an optional CRC mark, a timestamp, a sent marker and a body rendered as hex, as ASCII
 * or, on RCS, by FormatRcsBody. Both checksum families rely on the same property: computing the
 * CRC over a frame that already ends with its correct CRC gives zero. That property is how
 * received frames are validated and how CheckCRCSend decides whether to append a CRC.
 */
using Avalonia.Controls;
using ValraDor.Res.Languages;
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace ValraDor.Modules;

public class FormatCRC
{
    /// <summary>
    /// Used for timestamps when no elapsed time is passed; it starts when the class is first used
    /// and is never reset.
    /// </summary>
    private static readonly Stopwatch FallbackStopwatch = Stopwatch.StartNew();

    public static string FormatInput(byte[] frame, bool checkCRC, bool checkTime, bool sent, bool parse, int format,
        TimeSpan? elapsed = null)
    {
        var result = new StringBuilder();

        if (checkCRC)
        {
            if (format == 0 && frame.Length > 1)
            {
                // A zero residue over the whole frame marks a valid frame; frames too short to
                // hold data plus a CRC get no mark.
                result.Append(CalculateCrc8(frame) == 0 ? "✔ " : "🗙 ");
            }
            else if (format == 1 && frame.Length > 2)
            {
                result.Append(CalculateCRC16Modbusushort(frame) == 0 ? "✔ " : "🗙 ");
            }
        }

        if (checkTime)
        {
            // The mm\:ss\:fff pattern drops hours, so 1 h 2 min 3.004 s prints as 02:03:004.
            result.Append((elapsed ?? FallbackStopwatch.Elapsed).ToString(@"mm\:ss\:fff")).Append(' ');
        }

        if (sent)
        {
            result.Append(Lang.Sent_);
        }

        // On RCS the body ignores format and always goes through FormatRcsBody.
        if (GlobalData.Transport == TransportKind.Rcs)
        {
            result.Append(FormatRcsBody(frame));
        }
        else if (format == 2)
        {
            result.Append(Encoding.ASCII.GetString(frame));
        }
        else
        {
            result.Append(BitConverter.ToString(frame).Replace("-", " "));

            if (format == 0 & parse)
            {
                var parsed = Parse.TerminalParseData(frame);
                if (!string.IsNullOrWhiteSpace(parsed))
                {
                    result.Append(' ').Append(parsed);
                }
            }
        }

        return result.ToString();
    }

    public static string FormatRcsBody(byte[] data)
    {
        if (data.Length == 0)
        {
            return string.Empty;
        }

        // Data made only of printable ASCII plus NUL, tab, LF or CR is shown as text with trailing
        // NULs removed. Otherwise any leading printable run is shown as text, followed by the full
        // hex in brackets. Example: 4F 4B 01 becomes "OK [4F 4B 01]", and 01 4F becomes "01 4F".
        if (data.All(static b => b is 0x00 or 0x09 or 0x0A or 0x0D or >= 32 and <= 126))
        {
            return Encoding.ASCII.GetString(data).TrimEnd('\0');
        }

        var asciiEnd = 0;
        while (asciiEnd < data.Length && data[asciiEnd] is >= 32 and <= 126)
        {
            asciiEnd++;
        }

        var hex = BitConverter.ToString(data).Replace("-", " ");
        return asciiEnd > 0
            ? Encoding.ASCII.GetString(data, 0, asciiEnd) + " [" + hex + "]"
            : hex;
    }

    public static byte[] HexStringToByteArray(string hex)
    {
        // Spaces and '$' are removed first, so "$0A 1b" yields 0A 1B. Null or blank input gives an
        // empty array, an odd digit count throws FormatException, and a non-hex pair makes
        // Convert.ToByte throw.
        hex = (hex ?? string.Empty).Replace(" ", string.Empty).Replace("$", string.Empty);
        if (string.IsNullOrWhiteSpace(hex))
        {
            return [];
        }

        if (hex.Length % 2 != 0)
        {
            throw new FormatException(Lang.Invalid_length_or_symbols);
        }

        byte[] bytes = new byte[hex.Length / 2];
        for (int i = 0; i < hex.Length; i += 2)
        {
            bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
        }

        return bytes;
    }


    /// <summary>
    /// Appends a CRC-8 (format 0) or a low-byte-first CRC-16 Modbus (format 1) unless the command's
    /// residue is already zero, meaning it already ends with a valid checksum. Any other format
    /// returns the input unchanged. If computing throws, the error is reported through SetError and
    /// the command built so far is returned.
    /// </summary>
    public static byte[] CheckCRCSend(byte[] byteCommand)
    {
        byte[] appendedCommand = byteCommand;

        try
        {
            if (GlobalData.format == 0 && appendedCommand.Length != 0)
            {
                if (CalculateCrc8(appendedCommand) != 0)
                {
                    appendedCommand = AddByteToArray(appendedCommand, CalculateCrc8(byteCommand));
                }
            }

            if (GlobalData.format == 1 && appendedCommand.Length != 0)
            {
                if (CalculateCRC16Modbusushort(appendedCommand) != 0)
                {
                    appendedCommand = AddsArrays(appendedCommand, CalculateCRC16Modbus(byteCommand));
                }
            }
        }
        catch 
        {
            SetError.Error(Lang.Invalid_input);
        }

        return appendedCommand;
    }


    public static byte CalculateCrc8(byte[] data)
    {
        byte crc = 0x00;

        foreach (byte b in data)
        {
            crc = Crc8(b, crc);
        }

        return crc;
    }

    /// <summary>
    /// Each set bit of the input byte XOR the running register contributes a fixed value, so a
    /// whole byte is folded in without a shift loop. The register starts at 0 in CalculateCrc8 and
    /// gets no final XOR.
    /// </summary>
    public static byte Crc8(byte data, byte crc)
    {
        byte i = (byte)(data ^ crc);
        crc = 0x00;

        if ((i & 0x01) != 0) crc ^= 0x5e;
        if ((i & 0x02) != 0) crc ^= 0xbc;
        if ((i & 0x04) != 0) crc ^= 0x61;
        if ((i & 0x08) != 0) crc ^= 0xc2;
        if ((i & 0x10) != 0) crc ^= 0x9d;
        if ((i & 0x20) != 0) crc ^= 0x23;
        if ((i & 0x40) != 0) crc ^= 0x46;
        if ((i & 0x80) != 0) crc ^= 0x8c;

        return crc;
    }

    /// <summary>
    /// Reflected CRC-16 with polynomial 0xA001 and start value 0xFFFF, returned low byte first as
    /// Modbus frames carry it. CalculateCRC16Modbusushort runs the same loop and returns the
    /// register itself, which is zero over a frame ending with this byte pair.
    /// </summary>
    public static byte[] CalculateCRC16Modbus(byte[] data)
    {
        ushort crc = 0xFFFF;

        foreach (byte b in data)
        {
            crc ^= b;
            for (int i = 0; i < 8; i++)
            {
                if ((crc & 0x0001) != 0)
                {
                    crc >>= 1;
                    crc ^= 0xA001;
                }
                else
                {
                    crc >>= 1;
                }
            }
        }

        return [(byte)(crc & 0xFF), (byte)((crc >> 8) & 0xFF)];
    }

    public static ushort CalculateCRC16Modbusushort(byte[] data)
    {
        ushort crc = 0xFFFF;

        foreach (byte b in data)
        {
            crc ^= b;
            for (int i = 0; i < 8; i++)
            {
                if ((crc & 0x0001) != 0)
                {
                    crc >>= 1;
                    crc ^= 0xA001;
                }
                else
                {
                    crc >>= 1;
                }
            }
        }

        return crc;
    }
    public static byte[] AddByteToArray(byte[] originalArray, byte newByte)
    {
        var newArray = new byte[originalArray.Length + 1];

        Array.Copy(originalArray, newArray, originalArray.Length);
        newArray[newArray.Length - 1] = newByte;

        return newArray;
    }

    /// <summary>
    /// Concatenates into a new array without modifying either input, which lets the RCS capture
    /// grow its buffer by replacing it.
    /// </summary>
    public static byte[] AddsArrays(byte[] array1, byte[] array2)
    {
        byte[] result = new byte[array1.Length + array2.Length];

        Buffer.BlockCopy(array1, 0, result, 0, array1.Length);
        Buffer.BlockCopy(array2, 0, result, array1.Length, array2.Length);

        return result;
    }
}
