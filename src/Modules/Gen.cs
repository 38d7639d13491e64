/*
 * Builds sensor request frames as new byte arrays, with no shared state. Most frames are 0x31, the
 * address cast to one byte and a command byte, followed by a CRC-8 from FormatCRC.CalculateCrc8
 * over all preceding bytes, so the checksum is always filled in last. Write-type commands insert
 * the fixed bytes 0xA5 0x1B 0xC7 before any payload, either through GenerateProtectedCommand or
 * with the same layout written inline. GenMODBUS03 instead builds a Modbus function 03 frame
 * closed by a CRC-16. Numeric text that does not parse is reported through SetError.Error and sent
 * as zero bytes.
 */
using InTheHand.Bluetooth;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

namespace ValraDor.Modules
{
    public class Gen
    {
        /// <summary>
        /// Three-byte frame with 0xFF in the address position and no command byte, so the CRC sits
        /// at index 2.
        /// </summary>
        public static byte[] GenerateScanRequest()
        {
            byte[] command = [
                0x31,//0              0              0-49
            0xFF,//1              1              1-255
            0x00//2              2              2-CRC
            ];
            command[2] = FormatCRC.CalculateCrc8(command[..2]);//Помещаем в последний первый байт контрольную сумму
            return command;
        }
        /// <summary>
        /// Request 0 maps to 0xF0, 1 to 0xFC and any other value to 0x06. The address is cast to
        /// byte, so 300 (0x12C) is sent as 0x2C.
        /// </summary>
        public static byte[] GenerateSimpleRequest(int request, short address)
        {
            byte lastbyte;

            switch (request)
            {
                case 0:
                    lastbyte = 0xF0;
                    break;
                case 1:
                    lastbyte = 0xFC;
                    break;
                default:
                    lastbyte = 0x06;
                    break;
            }

            byte[] command = [
                0x31,//0              0              0-49
            (byte)address,//1              1              1-255
            lastbyte,//2              2              2-CRC
            0x00//3              3              3-CRC
            ];
            command[3] = FormatCRC.CalculateCrc8(command[..3]);
            return command;
        }
        public static byte[] GenerateRequest(byte command, short address)
        {
            byte[] commandBytes = [
                0x31,//0              0              0-49
            (byte)address,//1              1              1-255
            command,//2              2              2-bytes
            0x00//3              3              3-CRC
            ];
            commandBytes[3] = FormatCRC.CalculateCrc8(commandBytes[..3]);//Помещаем в последний первый байт контрольную сумму
            return commandBytes;
        }

        /// <summary>
        /// The frame length is the payload length plus seven: three header bytes, the three fixed
        /// bytes, the payload from index 6 and one CRC byte. An empty payload yields a seven-byte
        /// frame.
        /// </summary>
        public static byte[] GenerateProtectedCommand(byte command, short address, params byte[] payload)
        {
            byte[] bytes = new byte[payload.Length + 7];
            bytes[0] = 0x31;
            bytes[1] = (byte)address;
            bytes[2] = command;
            bytes[3] = 0xA5; bytes[4] = 0x1B; bytes[5] = 0xC7;
            Array.Copy(payload, 0, bytes, 6, payload.Length);
            bytes[^1] = FormatCRC.CalculateCrc8(bytes[..^1]);
            return bytes;
        }

        /// <summary>
        /// The payload is the value with its most significant byte first, so 0x01020304 becomes 01
        /// 02 03 04 at indexes 6 to 9 of an 11-byte frame.
        /// </summary>
        public static byte[] GenerateProtectedUInt32(byte command, short address, uint value) =>
            GenerateProtectedCommand(command, address, BigEndianBytes(value));

        public static byte[] GenerateProtectedUInt16(byte command, short address, ushort value) =>
            GenerateProtectedCommand(command, address, BigEndianBytes(value));

        private static byte[] BigEndianBytes(uint value) =>
        [(byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value];

        private static byte[] BigEndianBytes(ushort value) => [(byte)(value >> 8), (byte)value];

        /// <summary>
        /// Prepares the 20-row tank table frame (0xF1).
        /// </summary>
        public static byte[] GenerateTankTableWrite(short address, IReadOnlyList<TdTankTableRow> rows)
        {
            // The 80-byte payload holds 20 two-byte frequencies at indexes 0–39 and the 20
            // matching values at indexes 40–79, which gives an 87-byte frame.
            byte[] bytes = new byte[80];
            for (int index = 0; index < 20; index++)
            {
                // Only the first 20 rows are sent. A shorter list is padded with default rows, and
                // a row whose TryRead fails is written as zero frequency and zero value.
                TdTankTableRow row = index < rows.Count ? rows[index] : new TdTankTableRow();
                ushort frequency = 0;
                ushort value = 0;
                if (row.TryRead(out int rowFrequency, out int rowValue))
                {
                    frequency = (ushort)Math.Clamp(rowFrequency, 0, ushort.MaxValue);
                    value = (ushort)Math.Clamp(rowValue, 0, ushort.MaxValue);
                }

                // BitConverter.GetBytes uses the host byte order, unlike the explicit big-endian
                // helpers used for the other protected payloads.
                Array.Copy(BitConverter.GetBytes(frequency), 0, bytes, index * 2, 2);
                Array.Copy(BitConverter.GetBytes(value), 0, bytes, 40 + index * 2, 2);
            }

            return GenerateProtectedCommand(241, address, bytes);
        }

        /// <summary>Eight-slot slave polling matrix (frame 0xAD).</summary>
        public static byte[] GenerateSlavePolling(
            short address,
            IReadOnlyList<byte> active,
            IReadOnlyList<byte> slaveAddresses)
        {
            // The 16-byte payload puts the active bytes in slots 0–7 and the slave addresses in
            // slots 8–15, at the same slot index. Entries past eight are ignored and missing ones
            // are zero.
            byte[] bytes = new byte[16];
            for (int index = 0; index < 8; index++)
            {
                bytes[index] = index < active.Count ? active[index] : (byte)0;
                bytes[8 + index] = index < slaveAddresses.Count ? slaveAddresses[index] : (byte)0;
            }

            return GenerateProtectedCommand(0xAD, address, bytes);
        }
        /// <summary>
        /// Requests 5 to 8 select the command bytes 0xF8, 0xF7, 0xED and 0xEC. Any other request
        /// throws ArgumentOutOfRangeException before the value is parsed.
        /// </summary>
        public static byte[] GeneratePassCNT(int request, short address, string value)
        {
            byte lastbyte;

            switch (request)
            {
                case 5:
                    lastbyte = 0xF8;
                    break;
                case 6:
                    lastbyte = 0xF7;
                    break;
                case 7:
                    lastbyte = 0xED;
                    break;
                case 8:
                    lastbyte = 0xEC;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(request));
            }

            // Takes the four big-endian bytes of the parsed uint, so "1000" becomes 00 00 03 E8.
            // Text that does not parse still produces a frame, carrying four zero bytes.
            byte[] datapass = ConvertStringToByteArray(value);
            byte[] command = [
                0x31,//0  -  0-49
            (byte)address,//1  -  1-255
            lastbyte,//2  -  0xF0 - 0xFC
            0xA5,//3  -  0xA5
            0x1B,//4  -  0x1B
            0xC7,//5  -  0xC7
            datapass[0], datapass[1], datapass[2], datapass[3],//6 7 8 9
            0x00//10 - CRC
            ];
            command[10] = FormatCRC.CalculateCrc8(command[..10]);
            return command;
        }
        /// <summary>
        /// Byte 6 holds range (0x80) and the mode bits. Byte 7 holds 0x80 when thermal is false,
        /// 0x40 for median, and the filtration nibble. Modes outside 1–5 set no mode bits.
        /// </summary>
        public static byte[] GenMode(int mode, short address, bool thermal, bool range, bool median, int filtration)
        {
            byte[] command = new byte[9];
            command[0] = 0x31;
            command[1] = (byte)address;
            command[2] = 0xF2;
            command[3] = 0xA5; command[4] = 0x1B; command[5] = 0xC7;

            if (range == true) { command[6] = (byte)(command[6] | 128); }
            if (thermal == false) { command[7] = (byte)(command[7] | 128); }
            if (median == true) { command[7] = (byte)(command[7] | 64); }
            // Only the low four bits are kept, so filtration 17 is sent as 1 and -1 as 15.
            command[7] = (byte)(command[7] | (byte)(filtration & 0b00001111));
            // Modes 4 and 5 combine bits into 0x12 and 0x06. For example, mode 4 with range true
            // gives byte 6 the value 0x92, and thermal true, median true and filtration 5 give
            // byte 7 the value 0x45.
            if (mode == 1) { command[6] = (byte)(command[6] | 0b00010000); }
            if (mode == 2) { command[6] = (byte)(command[6] | 0b00000100); }
            if (mode == 3) { command[6] = (byte)(command[6] | 0b00000010); }
            if (mode == 4) { command[6] = (byte)(command[6] | 0b00000010); command[6] = (byte)(command[6] | 0b00010000); }
            if (mode == 5) { command[6] = (byte)(command[6] | 0b00000010); command[6] = (byte)(command[6] | 0b00000100); }

            command[8] = FormatCRC.CalculateCrc8(command[..8]);
            return command;
        }
        public static byte[] GenSetEmptyFull(int request, short address)
        {
            byte lastbyte = request == 3 ? (byte)0xFA : (byte)0xF5;

            byte[] command = [
                0x31,//0  -  0-49
            (byte)address,//1  -  1-255
            lastbyte,//2  -  0xF0 - 0xFC
            0xA5,//3  -  0xA5
            0x1B,//4  -  0x1B
            0xC7,//5  -  0xC7
            0x00//6  -  CRC
            ];
            command[6] = FormatCRC.CalculateCrc8(command[..6]);

            return command;
        }
        public static byte[] ChangeAddress(short address, short newAddress)
        {
            byte[] command = [
                0x31,//0  -  0-49
            (byte)address,//1  -  1-255
            0xFB,//2  -  0xF0 - 0xFC
            0xA5,//3  -  0xA5
            0x1B,//4  -  0x1B
            0xC7,//5  -  0xC7
            (byte)newAddress,//6  -  new Address
            0x00//7  -  CRC
            ];
            command[7] = FormatCRC.CalculateCrc8(command[..7]);
            return command;
        }

        /// <summary>
        /// The frame starts with the address byte itself, with no 0x31. Both strings are parsed as
        /// ushort and written big-endian, so startFrom "256" and registers "2" give 01 00 00 02 at
        /// indexes 2 to 5.
        /// </summary>
        public static byte[] GenMODBUS03(string registers, string startFrom, short address)
        {
            byte[] com03 =
            [
                (byte)address,
                0x03, //command
                0x00, 0x00, //registers from
                0x00, 0x00, //registers count
                0x00, 0x00 //CRC
            ];
            Array.Copy(ConvertToUInt16Bytes(startFrom), 0, com03, 2, 2);
            Array.Copy(ConvertToUInt16Bytes(registers), 0, com03, 4, 2);
            Array.Copy(FormatCRC.CalculateCRC16Modbus(com03[..6]), 0, com03, 6, 2);
            return com03;
        }
        /// <summary>
        /// Accepts only text that uint.TryParse understands, so negative values and values above
        /// 4294967295 fail. A failure is reported and four zero bytes are returned, so callers
        /// still build a frame.
        /// </summary>
        private static byte[] ConvertStringToByteArray(string input)
        {
            if (!uint.TryParse(input, out uint intValue))
            {
                SetError.Error(Res.Languages.Lang.Input_is_not_numeric_or_too_long);
                return new byte[4];
            }
            byte[] byteArray = BitConverter.GetBytes(intValue);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(byteArray);
            }
            return byteArray;
        }
        private static byte[] ConvertToUInt16Bytes(string input)
        {
            if (!ushort.TryParse(input, out ushort number))
            {
                SetError.Error(Res.Languages.Lang.Input_is_not_numeric_or_too_long);
                return new byte[2];
            }
            byte[] byteArray = BitConverter.GetBytes(number);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(byteArray);
            }
            return byteArray;
        }
    }
}
