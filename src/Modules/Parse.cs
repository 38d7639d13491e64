/*
 * Turns raw byte packets from a sensor bus into readable text or typed records: byte 0 marks the
 * packet as a request (0x31) or a response (0x3E), byte 1 is the sensor address, and byte 2 is a
 * command code that picks the decoder. ParseData gives a multi-line report and checks the trailing
 * CRC8, while TerminalParseData gives a single-line summary with two-space separators and no CRC
 * check. ParseBase reads a longer two-block packet into a list of strings, one entry per field.
 * TryParseF0 and TryParseFC return structured records, or null. Shared helpers read bits, nibbles,
 * the mode bits and byte runs, and no state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValraDor.Modules {
    /// <summary>
    /// Has only static members and no fields, so every method depends only on its arguments and
    /// calls can run in any order.
    /// </summary>
    public class Parse {
        /// <summary>
        /// Decodes one packet into a multi-line, localized report. It returns an empty string when
        /// the array is too short, when byte 0 matches neither marker, or when any exception
        /// occurs.
        /// </summary>
        public static string ParseData(byte[] data) {
            try {
                string result = "";

                // Bytes 0 to 2 (marker, address, code) are needed before anything can be read.
                // Shorter input returns the empty string instead of going out of range.
                if (data.Length < 3)
                    return result;

                // Packet_Request
                if (data[0] == 49) {
                    // The broadcast scan packet 31 FF DC gets its own fixed text. It is tested
                    // first so that its address 255 and code 0xDC are not printed as a normal
                    // address line.
                    if (IsScanRequest(data)) return LanguageManager.GetString("Request_for_sensor_scan");

                    // Byte 1 is printed in decimal, so an address byte of 0x0A shows as 10.
                    result = $"{ValraDor.Res.Languages.Lang.Sensor_address__}{data[1].ToString()}{Environment.NewLine}";

                    // The code checks are separate ifs, but byte 2 holds one value, so at most one
                    // line is appended. An unknown code leaves only the address line.
                    if (data[2] == 6)
                        result += ValraDor.Res.Languages.Lang.Request_for_level__temperature_and_CNT;
                    if (data[2] == 240)
                        result += ValraDor.Res.Languages.Lang.Request_for_status;
                    if (data[2] == 252)
                        result += ValraDor.Res.Languages.Lang.Request_for_serial_number_and_F_W_;
                    if (data[2] == 248)
                        result += ValraDor.Res.Languages.Lang.Command_for_entering_password;
                    if (data[2] == 247)
                        result += ValraDor.Res.Languages.Lang.Command_for_setting_the_password;
                    if (data[2] == 237)
                        result += ValraDor.Res.Languages.Lang.Command_for_settings_Empty;
                    if (data[2] == 236)
                        result += ValraDor.Res.Languages.Lang.Command_for_settings_Full;
                    if (data[2] == 242)
                        result += ValraDor.Res.Languages.Lang.Command_for_setting_mode;
                    if (data[2] == 245)
                        result += ValraDor.Res.Languages.Lang.Command_for_setting_current_as_Full;
                    if (data[2] == 250)
                        result += ValraDor.Res.Languages.Lang.Command_for_settings_current_as_Empty;

                    return result;
                }

                // Packet_Response
                if (data[0] == 62) {
                    // Responses repeat the address line and then hand the whole array to a
                    // sub-parser chosen by the echoed command code.
                    result = $"{ValraDor.Res.Languages.Lang.Sensor_address__}{data[1].ToString()}{Environment.NewLine}";

                    // Codes 6, 0xF0 and 0xFC need a layout-specific decoder, and each checks the
                    // packet length itself. The other codes are plain acknowledgements that add
                    // one fixed line.
                    if (data[2] == 6)
                        result += Parse06(data);
                    if (data[2] == 240)
                        result += ParseF0(data);
                    if (data[2] == 252)
                        result += ParseFC(data);
                    // Code 253 (0xFD) appears only on the response side, where it reports a wrong
                    // password.
                    if (data[2] == 253)
                        result += $"{ValraDor.Res.Languages.Lang.Password_is_not_entered_correctly}{Environment.NewLine}";
                    if (data[2] == 248)
                        result += $"{ValraDor.Res.Languages.Lang.Password_entered_correctly}{Environment.NewLine}";
                    if (data[2] == 247)
                        result += $"{ValraDor.Res.Languages.Lang.Password_is_set}{Environment.NewLine}";
                    if (data[2] == 237)
                        result += $"{ValraDor.Res.Languages.Lang.Empty_is_set}{Environment.NewLine}";
                    if (data[2] == 236)
                        result += $"{ValraDor.Res.Languages.Lang.Full_is_set}{Environment.NewLine}";
                    if (data[2] == 242)
                        result += $"{ValraDor.Res.Languages.Lang.Mode_is_set}{Environment.NewLine}";
                    if (data[2] == 245)
                        result += ValraDor.Res.Languages.Lang.Current_is_set_as_Full;
                    if (data[2] == 250)
                        result += ValraDor.Res.Languages.Lang.Current_is_set_as_Empty;
                    return result;
                }

                // Reached when byte 0 is neither 49 nor 62, so any other traffic gives an empty
                // string.
                return result;
            } catch {
                // Catches every exception, including a null array (data.Length is read inside the
                // try), and returns an empty string instead of throwing.
                return string.Empty;
            }
        }
        /// <summary>
        /// Decodes the reply to request code 6. The CNT here is 16-bit, while the 0xF0 status reply
        /// carries a 32-bit CNT at the same offset.
        /// </summary>
        private static string Parse06(byte[] data) {
            string result = "";
            // No CRC
            if (data.Length == 8) {
                // An 8-byte reply has the data but no CRC byte, so only the No_CRC line is added
                // and no fields are decoded.
                result += $"{ValraDor.Res.Languages.Lang.No_CRC}{Environment.NewLine}";
                return result;
            }

            // 9-byte layout: temperature at byte 3, level as a 16-bit value at bytes 4 and 5, CNT
            // as a 16-bit value at bytes 6 and 7, CRC8 at byte 8. BitConverter uses the host byte
            // order, which is little-endian on common platforms, so bytes 10 02 give a level of
            // 0x0210 = 528.
            if (data.Length == 9) {
                // Level
                ushort level = BitConverter.ToUInt16(data, 4);

                // Temperature
                int temperature = data[3];
                // Byte 3 is a signed 8-bit value stored as a byte. For example, 0xF6 = 246 becomes
                // 246 - 256 = -10, and 0x19 stays 25.
                if (temperature > 127) temperature -= 256;

                // CNT
                ushort cnt = BitConverter.ToUInt16(data, 6);

                // The CRC covers every byte except the last one, so the copy takes data[0] to
                // data[Length-2] and the last byte is kept for the comparison.
                byte[] crcArray = new byte[data.Length - 1];
                for (int i = 0; i < data.Length - 1; i++) {
                    crcArray[i] = data[i];
                }

                result += $"{ValraDor.Res.Languages.Lang.Temperature_} {temperature.ToString()}{Environment.NewLine}";
                result += $"{ValraDor.Res.Languages.Lang.Level_} {level.ToString()}{Environment.NewLine}";
                result += $"{ValraDor.Res.Languages.Lang.CNT}: {cnt.ToString()}{Environment.NewLine}";

                var crc = FormatCRC.CalculateCrc8(crcArray);
                // Compares the computed CRC8 of bytes 0 to 7 with byte 8. A mismatch is reported
                // as a line and does not stop the decoded fields from being shown.
                if (crc == data[8])
                    result += $"{ValraDor.Res.Languages.Lang.CRC_correct}{Environment.NewLine}";
                else
                    result += $"{ValraDor.Res.Languages.Lang.CRC_incorrect}{Environment.NewLine}";


                return result;
            }

            // Any length other than 8 or 9 gives only this line, after the address line that the
            // caller added.
            result += $"{ValraDor.Res.Languages.Lang.Invalid_length}{Environment.NewLine}";
            return result;
        }
        // ParseF0
        private static string ParseF0(byte[] data) {
            string result = "";
            // Status reply (code 0xF0) has five layouts chosen only by length: 45, 29, 30, 25 and
            // 24 bytes. Each one shares temperature at byte 3, a 16-bit level at 4, and 32-bit
            // CNT, Empty and Full at 6, 10 and 14, and keeps its CRC8 in the last byte. The
            // 45-byte form also carries two 8-byte slave tables.
            if (data.Length == 45) {
                // Level
                ushort level = BitConverter.ToUInt16(data, 4);

                // Temperature
                int temperature = data[3];
                // Same signed-byte conversion as in the other layouts: values above 127 are
                // shifted down by 256.
                if (temperature > 127) temperature -= 256;

                // CNT
                uint cnt = BitConverter.ToUInt32(data, 6);

                // Empty
                uint empty = BitConverter.ToUInt32(data, 10);

                // Full
                uint full = BitConverter.ToUInt32(data, 14);

                // Copies all but the last byte, here bytes 0 to 43, as CRC input.
                byte[] crcArray = new byte[data.Length - 1];
                for (int i = 0; i < data.Length - 1; i++) {
                    crcArray[i] = data[i];
                }

                // Model
                if (data[27] == 1 || data[27] == 2 || data[27] == 3 || data[27] == 4 || data[27] == 96 || data[27] == 98 || data[27] == 99) {
                    // For the 45, 30 and 29-byte layouts the model code is byte 27. The outer test
                    // lists the same seven codes as the inner ifs, so a code outside that set
                    // falls through to the Unknown line.
                    if (data[27] == 1)
                        result += $"{ValraDor.Res.Languages.Lang.Sensor_Model}: TD-500{Environment.NewLine}";
                    if (data[27] == 2)
                        result += $"{ValraDor.Res.Languages.Lang.Sensor_Model}: TD-100{Environment.NewLine}";
                    if (data[27] == 3)
                        result += $"{ValraDor.Res.Languages.Lang.Sensor_Model}: TD-150{Environment.NewLine}";
                    if (data[27] == 4)
                        result += $"{ValraDor.Res.Languages.Lang.Sensor_Model}: TD-500-CAN{Environment.NewLine}";
                    if (data[27] == 96)
                        result += $"{ValraDor.Res.Languages.Lang.Sensor_Model}: TD-600-V1{Environment.NewLine}";
                    if (data[27] == 98)
                        result += $"{ValraDor.Res.Languages.Lang.Sensor_Model}: TD-600-V2{Environment.NewLine}";
                    if (data[27] == 99)
                        result += $"{ValraDor.Res.Languages.Lang.Sensor_Model}: TD-600{Environment.NewLine}";
                }
                else {
                    // Any model byte outside the seven known codes, for example 0 or 97, is
                    // reported as unknown instead of being skipped.
                    result += $"{ValraDor.Res.Languages.Lang.Sensor_Model__Unknown}{Environment.NewLine}";
                }

                result += $"{ValraDor.Res.Languages.Lang.Temperature_} {temperature.ToString()}{Environment.NewLine}";
                result += $"{ValraDor.Res.Languages.Lang.Level_} {level.ToString()}{Environment.NewLine}";
                result += $"{ValraDor.Res.Languages.Lang.CNT}: {cnt.ToString()}{Environment.NewLine}";
                result += $"{ValraDor.Res.Languages.Lang.Empty}: {empty.ToString()}{Environment.NewLine}";
                result += $"{ValraDor.Res.Languages.Lang.Full}: {full.ToString()}{Environment.NewLine}";
                // The mode text is taken from bits 4, 2 and 1 of byte 20. ParseMode returns it
                // without a newline, so one is added here.
                result += ParseMode(data) + $"{Environment.NewLine}";

                // TC
                if (IsBitSet(data, 22, 7))
                    result += $"{ValraDor.Res.Languages.Lang.Thermal_compensation__OFF}{Environment.NewLine}";
                else
                    result += $"{ValraDor.Res.Languages.Lang.Thermal_compensation__ON}{Environment.NewLine}";

                // Range
                if (IsBitSet(data, 20, 7))
                    result += $"{ValraDor.Res.Languages.Lang.Range}: 1-4095{Environment.NewLine}";
                else
                    result += $"{ValraDor.Res.Languages.Lang.Range}: 1-1023{Environment.NewLine}";

                // Filtration
                if (IsBitSet(data, 22, 6))
                    result += $"{ValraDor.Res.Languages.Lang.Filtration_type__Median}{Environment.NewLine}";
                else
                    result += $"{ValraDor.Res.Languages.Lang.Filtration_type__Smart}{Environment.NewLine}";
                // The filtration level is the low four bits of byte 22 (0 to 15). For example,
                // 0x47 gives level 7, with bit 6 set meaning Median.
                result += $"{ValraDor.Res.Languages.Lang.Filtration_level} {GetLowerNibble(data[22]).ToString()}{Environment.NewLine}";

                // Bytes 28 to 35 and 36 to 43 are printed as dash-separated decimals, for example
                // 1-0-0-0-0-0-0-0. These tables exist only in the 45-byte layout.
                result += $"{ValraDor.Res.Languages.Lang.Active_Slaves}: {DisplayAsDecimalWithDashes(data, 28, 8)}{Environment.NewLine}";
                result += $"{ValraDor.Res.Languages.Lang.Slaves_addresses}: {DisplayAsDecimalWithDashes(data, 36, 8)}{Environment.NewLine}";

                // CRC8
                var crc = FormatCRC.CalculateCrc8(crcArray);
                // In the 45-byte layout the CRC is byte 44, which comes right after the second
                // slave table.
                if (crc == data[44])
                    result += $"{ValraDor.Res.Languages.Lang.CRC_correct}{Environment.NewLine}";
                else
                    result += $"{ValraDor.Res.Languages.Lang.CRC_incorrect}{Environment.NewLine}";

                return result;
            }
            // 29-byte layout: the same fields as the 45-byte one without the slave tables, with
            // the model at byte 27 and the CRC8 at byte 28.
            if (data.Length == 29) {
                // Level
                ushort level = BitConverter.ToUInt16(data, 4);

                // Temperature
                int temperature = data[3];
                if (temperature > 127) temperature -= 256;

                // CNT
                uint cnt = BitConverter.ToUInt32(data, 6);

                // Empty
                uint empty = BitConverter.ToUInt32(data, 10);

                // Full
                uint full = BitConverter.ToUInt32(data, 14);

                byte[] crcArray = new byte[data.Length - 1];
                for (int i = 0; i < data.Length - 1; i++) {
                    crcArray[i] = data[i];
                }

                // Model
                if (data[27] == 1 || data[27] == 2 || data[27] == 3 || data[27] == 4 || data[27] == 96 || data[27] == 98 || data[27] == 99) {
                    if (data[27] == 1)
                        result += $"{ValraDor.Res.Languages.Lang.Sensor_Model}: TD-500{Environment.NewLine}";
                    if (data[27] == 2)
                        result += $"{ValraDor.Res.Languages.Lang.Sensor_Model}: TD-100{Environment.NewLine}";
                    if (data[27] == 3)
                        result += $"{ValraDor.Res.Languages.Lang.Sensor_Model}: TD-150{Environment.NewLine}";
                    if (data[27] == 4)
                        result += $"{ValraDor.Res.Languages.Lang.Sensor_Model}: TD-500-CAN{Environment.NewLine}";
                    if (data[27] == 96)
                        result += $"{ValraDor.Res.Languages.Lang.Sensor_Model}: TD-600-V1{Environment.NewLine}";
                    if (data[27] == 98)
                        result += $"{ValraDor.Res.Languages.Lang.Sensor_Model}: TD-600-V2{Environment.NewLine}";
                    if (data[27] == 99)
                        result += $"{ValraDor.Res.Languages.Lang.Sensor_Model}: TD-600{Environment.NewLine}";
                }
                else {
                    result += $"{ValraDor.Res.Languages.Lang.Sensor_Model__Unknown}{Environment.NewLine}";
                }

                result += $"{ValraDor.Res.Languages.Lang.Temperature_} {temperature.ToString()}{Environment.NewLine}";
                result += $"{ValraDor.Res.Languages.Lang.Level_} {level.ToString()}{Environment.NewLine}";
                result += $"{ValraDor.Res.Languages.Lang.CNT}: {cnt.ToString()}{Environment.NewLine}";
                result += $"{ValraDor.Res.Languages.Lang.Empty}: {empty.ToString()}{Environment.NewLine}";
                result += $"{ValraDor.Res.Languages.Lang.Full}: {full.ToString()}{Environment.NewLine}";
                result += ParseMode(data) + $"{Environment.NewLine}";

                // TC
                if (IsBitSet(data, 22, 7))
                    result += $"{ValraDor.Res.Languages.Lang.Thermal_compensation__OFF}{Environment.NewLine}";
                else
                    result += $"{ValraDor.Res.Languages.Lang.Thermal_compensation__ON}{Environment.NewLine}";

                // Range
                if (IsBitSet(data, 20, 7))
                    result += $"{ValraDor.Res.Languages.Lang.Range}: 1-4095{Environment.NewLine}";
                else
                    result += $"{ValraDor.Res.Languages.Lang.Range}: 1-1023{Environment.NewLine}";

                // Filtration
                if (IsBitSet(data, 22, 6))
                    result += $"{ValraDor.Res.Languages.Lang.Filtration_type__Median}{Environment.NewLine}";
                else
                    result += $"{ValraDor.Res.Languages.Lang.Filtration_type__Smart}{Environment.NewLine}";
                result += $"{ValraDor.Res.Languages.Lang.Filtration_level} {GetLowerNibble(data[22]).ToString()}{Environment.NewLine}";

                // CRC8
                var crc = FormatCRC.CalculateCrc8(crcArray);
                // Byte 28 is the last byte of a 29-byte packet and holds the CRC.
                if (crc == data[28])
                    result += $"{ValraDor.Res.Languages.Lang.CRC_correct}{Environment.NewLine}";
                else
                    result += $"{ValraDor.Res.Languages.Lang.CRC_incorrect}{Environment.NewLine}";

                return result;
            }
            // 30-byte layout: like the 29-byte one, with one more byte at 28 printed as the
            // emergency lamp value, which moves the CRC to byte 29.
            if (data.Length == 30) {
                // Level
                ushort level = BitConverter.ToUInt16(data, 4);

                // Temperature
                int temperature = data[3];
                if (temperature > 127) temperature -= 256;

                // CNT
                uint cnt = BitConverter.ToUInt32(data, 6);

                // Empty
                uint empty = BitConverter.ToUInt32(data, 10);

                // Full
                uint full = BitConverter.ToUInt32(data, 14);

                byte[] crcArray = new byte[data.Length - 1];
                for (int i = 0; i < data.Length - 1; i++) {
                    crcArray[i] = data[i];
                }

                // Model
                if (data[27] == 1 || data[27] == 2 || data[27] == 3 || data[27] == 4 || data[27] == 96 || data[27] == 98 || data[27] == 99) {
                    if (data[27] == 1)
                        result += $"{ValraDor.Res.Languages.Lang.Sensor_Model}: TD-500{Environment.NewLine}";
                    if (data[27] == 2)
                        result += $"{ValraDor.Res.Languages.Lang.Sensor_Model}: TD-100{Environment.NewLine}";
                    if (data[27] == 3)
                        result += $"{ValraDor.Res.Languages.Lang.Sensor_Model}: TD-150{Environment.NewLine}";
                    if (data[27] == 4)
                        result += $"{ValraDor.Res.Languages.Lang.Sensor_Model}: TD-500-CAN{Environment.NewLine}";
                    if (data[27] == 96)
                        result += $"{ValraDor.Res.Languages.Lang.Sensor_Model}: TD-600-V1{Environment.NewLine}";
                    if (data[27] == 98)
                        result += $"{ValraDor.Res.Languages.Lang.Sensor_Model}: TD-600-V2{Environment.NewLine}";
                    if (data[27] == 99)
                        result += $"{ValraDor.Res.Languages.Lang.Sensor_Model}: TD-600{Environment.NewLine}";
                }
                else {
                    result += $"{ValraDor.Res.Languages.Lang.Sensor_Model__Unknown}{Environment.NewLine}";
                }

                result += $"{ValraDor.Res.Languages.Lang.Temperature_} {temperature.ToString()}{Environment.NewLine}";
                result += $"{ValraDor.Res.Languages.Lang.Level_} {level.ToString()}{Environment.NewLine}";
                result += $"{ValraDor.Res.Languages.Lang.CNT}: {cnt.ToString()}{Environment.NewLine}";
                result += $"{ValraDor.Res.Languages.Lang.Empty}: {empty.ToString()}{Environment.NewLine}";
                result += $"{ValraDor.Res.Languages.Lang.Full}: {full.ToString()}{Environment.NewLine}";
                result += ParseMode(data) + $"{Environment.NewLine}";

                // TC
                if (IsBitSet(data, 22, 7))
                    result += $"{ValraDor.Res.Languages.Lang.Thermal_compensation__OFF}{Environment.NewLine}";
                else
                    result += $"{ValraDor.Res.Languages.Lang.Thermal_compensation__ON}{Environment.NewLine}";

                // Range
                if (IsBitSet(data, 20, 7))
                    result += $"{ValraDor.Res.Languages.Lang.Range}: 1-4095{Environment.NewLine}";
                else
                    result += $"{ValraDor.Res.Languages.Lang.Range}: 1-1023{Environment.NewLine}";

                // Filtration
                if (IsBitSet(data, 22, 6))
                    result += $"{ValraDor.Res.Languages.Lang.Filtration_type__Median}{Environment.NewLine}";
                else
                    result += $"{ValraDor.Res.Languages.Lang.Filtration_type__Smart}{Environment.NewLine}";
                result += $"{ValraDor.Res.Languages.Lang.Filtration_level} {GetLowerNibble(data[22]).ToString()}{Environment.NewLine}";

                // Byte 28 is printed unchanged in decimal. This byte exists only in the 30-byte
                // layout.
                result += $"{ValraDor.Res.Languages.Lang.Emergency_lamp___}{data[28].ToString()}{Environment.NewLine}";

                // CRC8
                var crc = FormatCRC.CalculateCrc8(crcArray);
                // With the extra byte at 28, the CRC sits at byte 29.
                if (crc == data[29])
                    result += $"{ValraDor.Res.Languages.Lang.CRC_correct}{Environment.NewLine}";
                else
                    result += $"{ValraDor.Res.Languages.Lang.CRC_incorrect}{Environment.NewLine}";

                return result;
            }
            // 25-byte layout: the model byte moves to 23 and the CRC8 to 24. The mode, range and
            // filtration bits are still read from bytes 20 and 22.
            if (data.Length == 25) {
                // Level
                ushort level = BitConverter.ToUInt16(data, 4);

                // Temperature
                int temperature = data[3];
                if (temperature > 127) temperature -= 256;

                // CNT
                uint cnt = BitConverter.ToUInt32(data, 6);

                // Empty
                uint empty = BitConverter.ToUInt32(data, 10);

                // Full
                uint full = BitConverter.ToUInt32(data, 14);

                byte[] crcArray = new byte[data.Length - 1];
                for (int i = 0; i < data.Length - 1; i++) {
                    crcArray[i] = data[i];
                }

                // Model
                if (data[23] == 1 || data[23] == 2 || data[23] == 3 || data[23] == 4 || data[23] == 96 || data[23] == 98 || data[23] == 99) {
                    // Same code-to-name table as the other layouts, read from byte 23 because this
                    // packet is too short to have a byte 27.
                    if (data[23] == 1)
                        result += $"{ValraDor.Res.Languages.Lang.Sensor_Model}: TD-500{Environment.NewLine}";
                    if (data[23] == 2)
                        result += $"{ValraDor.Res.Languages.Lang.Sensor_Model}: TD-100{Environment.NewLine}";
                    if (data[23] == 3)
                        result += $"{ValraDor.Res.Languages.Lang.Sensor_Model}: TD-150{Environment.NewLine}";
                    if (data[23] == 4)
                        result += $"{ValraDor.Res.Languages.Lang.Sensor_Model}: TD-500-CAN{Environment.NewLine}";
                    if (data[23] == 96)
                        result += $"{ValraDor.Res.Languages.Lang.Sensor_Model}: TD-600-V1{Environment.NewLine}";
                    if (data[23] == 98)
                        result += $"{ValraDor.Res.Languages.Lang.Sensor_Model}: TD-600-V2{Environment.NewLine}";
                    if (data[23] == 99)
                        result += $"{ValraDor.Res.Languages.Lang.Sensor_Model}: TD-600{Environment.NewLine}";
                }
                else {
                    result += $"{ValraDor.Res.Languages.Lang.Sensor_Model__Unknown}{Environment.NewLine}";
                }

                result += $"{ValraDor.Res.Languages.Lang.Temperature_} {temperature.ToString()}{Environment.NewLine}";
                result += $"{ValraDor.Res.Languages.Lang.Level_} {level.ToString()}{Environment.NewLine}";
                result += $"{ValraDor.Res.Languages.Lang.CNT}: {cnt.ToString()}{Environment.NewLine}";
                result += $"{ValraDor.Res.Languages.Lang.Empty}: {empty.ToString()}{Environment.NewLine}";
                result += $"{ValraDor.Res.Languages.Lang.Full}: {full.ToString()}{Environment.NewLine}";
                result += ParseMode(data) + $"{Environment.NewLine}";

                // TC
                if (IsBitSet(data, 22, 7))
                    result += $"{ValraDor.Res.Languages.Lang.Thermal_compensation__OFF}{Environment.NewLine}";
                else
                    result += $"{ValraDor.Res.Languages.Lang.Thermal_compensation__ON}{Environment.NewLine}";

                // Range
                if (IsBitSet(data, 20, 7))
                    result += $"{ValraDor.Res.Languages.Lang.Range}: 1-4095{Environment.NewLine}";
                else
                    result += $"{ValraDor.Res.Languages.Lang.Range}: 1-1023{Environment.NewLine}";

                // Filtration
                if (IsBitSet(data, 22, 6))
                    result += $"{ValraDor.Res.Languages.Lang.Filtration_type__Median}{Environment.NewLine}";
                else
                    result += $"{ValraDor.Res.Languages.Lang.Filtration_type__Smart}{Environment.NewLine}";
                result += $"{ValraDor.Res.Languages.Lang.Filtration_level} {GetLowerNibble(data[22]).ToString()}{Environment.NewLine}";

                // CRC8
                var crc = FormatCRC.CalculateCrc8(crcArray);
                // In the 25-byte layout the CRC is byte 24, right after the model byte.
                if (crc == data[24])
                    result += $"{ValraDor.Res.Languages.Lang.CRC_correct}{Environment.NewLine}";
                else
                    result += $"{ValraDor.Res.Languages.Lang.CRC_incorrect}{Environment.NewLine}";

                return result;
            }
            // 24-byte layout: no model byte at all, because byte 23 is already the CRC.
            if (data.Length == 24) {
                // Level
                ushort level = BitConverter.ToUInt16(data, 4);

                // Temperature
                int temperature = data[3];
                if (temperature > 127) temperature -= 256;

                // CNT
                uint cnt = BitConverter.ToUInt32(data, 6);

                // Empty
                uint empty = BitConverter.ToUInt32(data, 10);

                // Full
                uint full = BitConverter.ToUInt32(data, 14);

                byte[] crcArray = new byte[data.Length - 1];
                for (int i = 0; i < data.Length - 1; i++) {
                    crcArray[i] = data[i];
                }

                // No model line is written for this layout, so the report starts with the
                // temperature.
                result += $"{ValraDor.Res.Languages.Lang.Temperature_} {temperature.ToString()}{Environment.NewLine}";
                result += $"{ValraDor.Res.Languages.Lang.Level_} {level.ToString()}{Environment.NewLine}";
                result += $"{ValraDor.Res.Languages.Lang.CNT}: {cnt.ToString()}{Environment.NewLine}";
                result += $"{ValraDor.Res.Languages.Lang.Empty}: {empty.ToString()}{Environment.NewLine}";
                result += $"{ValraDor.Res.Languages.Lang.Full}: {full.ToString()}{Environment.NewLine}";
                result += ParseMode(data) + $"{Environment.NewLine}";

                // TC
                if (IsBitSet(data, 22, 7))
                    result += $"{ValraDor.Res.Languages.Lang.Thermal_compensation__OFF}{Environment.NewLine}";
                else
                    result += $"{ValraDor.Res.Languages.Lang.Thermal_compensation__ON}{Environment.NewLine}";

                // Range
                if (IsBitSet(data, 20, 7))
                    result += $"{ValraDor.Res.Languages.Lang.Range}: 1-4095{Environment.NewLine}";
                else
                    result += $"{ValraDor.Res.Languages.Lang.Range}: 1-1023{Environment.NewLine}";

                // Filtration
                if (IsBitSet(data, 22, 6))
                    result += $"{ValraDor.Res.Languages.Lang.Filtration_type__Median}{Environment.NewLine}";
                else
                    result += $"{ValraDor.Res.Languages.Lang.Filtration_type__Smart}{Environment.NewLine}";
                result += $"{ValraDor.Res.Languages.Lang.Filtration_level} {GetLowerNibble(data[22]).ToString()}{Environment.NewLine}";

                // CRC8
                var crc = FormatCRC.CalculateCrc8(crcArray);
                // Byte 23 is the CRC here, the same index that holds the model in the 25-byte
                // layout.
                if (crc == data[23])
                    result += $"{ValraDor.Res.Languages.Lang.CRC_correct}{Environment.NewLine}";
                else
                    result += $"{ValraDor.Res.Languages.Lang.CRC_incorrect}{Environment.NewLine}";

                return result;
            }

            // Lengths other than 45, 30, 29, 25 and 24 give this line only.
            result += $"{ValraDor.Res.Languages.Lang.Invalid_length}{Environment.NewLine}";
            return result;
        }
        // ParseFC
        private static string ParseFC(byte[] data) {
            // Accepts only exactly 10 bytes. Any other length returns an empty string, so the
            // caller's report shows just the address line.
            if (data.Length != 10)
                return string.Empty;

            string result = "";

            // Serial number: an unsigned 32-bit value from bytes 3 to 6 in host byte order,
            // printed in decimal.
            result += $"{ValraDor.Res.Languages.Lang.Serial_number}: {BitConverter.ToUInt32(data, 3).ToString()}{Environment.NewLine}";

            // Firmware: a 16-bit value at bytes 7 and 8, shown with a dot between each decimal
            // digit.
            ushort fw = BitConverter.ToUInt16(data, 7);
            string fwString = fw.ToString();
            fwString = string.Join(".", fwString.ToCharArray());
            result += $"F.W.: {fwString}{Environment.NewLine}";


            // Bytes 0 to 8 are the CRC input and byte 9 is compared with the result.
            byte[] crcArray = new byte[data.Length - 1];
            for (int i = 0; i < data.Length - 1; i++) {
                crcArray[i] = data[i];
            }

            var crc = FormatCRC.CalculateCrc8(crcArray);
            if (crc == data[9])
                result += $"{ValraDor.Res.Languages.Lang.CRC_correct}{Environment.NewLine}";
            else
                result += $"{ValraDor.Res.Languages.Lang.CRC_incorrect}{Environment.NewLine}";


            return result;
        }

        /// <summary>
        /// Turns free-form hex text into bytes. Every character that is not 0-9, a-f or A-F is
        /// dropped, so "31 FF,DC" becomes 31FFDC and then {0x31, 0xFF, 0xDC}. Null input is treated
        /// as an empty string.
        /// </summary>
        public static byte[] TryHexToBytes(string hex) {
            // убираем всё, что не hex-цифры (пробелы, запятые, \n, \t, \r, "0x", "h", скобки и т.д.)
            hex = new string((hex ?? string.Empty).Where(Uri.IsHexDigit).ToArray());

            // Fewer than two hex digits cannot make a byte, so an empty array is returned and
            // never null.
            if (hex.Length < 2) return Array.Empty<byte>();
            // An odd count drops the last digit: "ABC" becomes "AB" and gives {0xAB}.
            if (hex.Length % 2 != 0) hex = hex[..^1]; // обрежем последний символ, который одинокий

            // After filtering and trimming, every two-character pair is valid hex, so the
            // conversion below always gets a valid pair.
            var res = new byte[hex.Length / 2];
            for (int i = 0; i < res.Length; i++)
                res[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return res;
        }

        /// <summary>
        /// Single-line form of ParseData for a terminal view: the same request and response codes
        /// with two-space separators instead of newlines. Responses are not checked against the
        /// CRC.
        /// </summary>
        public static string TerminalParseData(byte[] data) {
            try {
                string result = "";

                // The same three-byte minimum as ParseData, so short input gives an empty string.
                if (data.Length < 3)
                    return string.Empty;

                // Packet_Request
                if (data[0] == 49) {
                    if (IsScanRequest(data)) return LanguageManager.GetString("Request_for_sensor_scan");

                    // The address is followed by two spaces, and the request text comes right
                    // after on the same line.
                    result = $"{ValraDor.Res.Languages.Lang.Addr}: {data[1].ToString()}  ";

                    if (data[2] == 6)
                        result += ValraDor.Res.Languages.Lang.Request_for_level__temperature_and_CNT;
                    if (data[2] == 240)
                        result += ValraDor.Res.Languages.Lang.Request_for_status;
                    if (data[2] == 252)
                        result += ValraDor.Res.Languages.Lang.Request_for_serial_number_and_F_W_;
                    if (data[2] == 248)
                        result += ValraDor.Res.Languages.Lang.Command_for_entering_password;
                    if (data[2] == 247)
                        result += ValraDor.Res.Languages.Lang.Command_for_setting_the_password;
                    if (data[2] == 237)
                        result += ValraDor.Res.Languages.Lang.Command_for_settings_Empty;
                    if (data[2] == 236)
                        result += ValraDor.Res.Languages.Lang.Command_for_settings_Full;
                    if (data[2] == 242)
                        result += ValraDor.Res.Languages.Lang.Command_for_setting_mode;
                    if (data[2] == 245)
                        result += ValraDor.Res.Languages.Lang.Command_for_setting_current_as_Full;
                    if (data[2] == 250)
                        result += ValraDor.Res.Languages.Lang.Command_for_settings_current_as_Empty;

                    return result;
                }

                // Packet_Response
                if (data[0] == 62) {
                    // Responses start with the same address prefix. The sub-parsers below add
                    // their fields, each ending with two spaces.
                    result = $"{ValraDor.Res.Languages.Lang.Addr}: {data[1].ToString()}  ";

                    if (data[2] == 6)
                        result += TerminalParse06(data);
                    if (data[2] == 240)
                        result += TerminalParseF0(data);
                    if (data[2] == 252)
                        result += TerminalParseFC(data);
                    if (data[2] == 253)
                        result += ValraDor.Res.Languages.Lang.Password_is_not_entered_correctly;
                    if (data[2] == 248)
                        result += ValraDor.Res.Languages.Lang.Password_entered_correctly;
                    if (data[2] == 247)
                        result += ValraDor.Res.Languages.Lang.Password_is_set;
                    if (data[2] == 237)
                        result += ValraDor.Res.Languages.Lang.Empty_is_set;
                    if (data[2] == 236)
                        result += ValraDor.Res.Languages.Lang.Full_is_set;
                    if (data[2] == 242)
                        result += ValraDor.Res.Languages.Lang.Mode_is_set;
                    if (data[2] == 245)
                        result += ValraDor.Res.Languages.Lang.Current_is_set_as_Full;
                    if (data[2] == 250)
                        result += ValraDor.Res.Languages.Lang.Current_is_set_as_Empty;
                    return result;
                }

                // Bytes with neither marker value give an empty string, as in ParseData.
                return string.Empty;
            } catch {
                // Any exception, including a null array, gives an empty string.
                return string.Empty;
            }
        }
        /// <summary>
        /// Single-line form of Parse06. It reads the same 9-byte layout but leaves out the CRC
        /// comparison.
        /// </summary>
        private static string TerminalParse06(byte[] data) {
            string result = "";
            // No CRC
            if (data.Length == 8) {
                // For an 8-byte reply only the No_CRC text is returned, with no field values.
                return ValraDor.Res.Languages.Lang.No_CRC;
            }

            // Temperature at byte 3 (signed), level at bytes 4 and 5, and a 16-bit CNT at bytes 6
            // and 7. Byte 8 is not read here.
            if (data.Length == 9) {
                // Level
                ushort level = BitConverter.ToUInt16(data, 4);

                // Temperature
                int temperature = data[3];
                if (temperature > 127) temperature -= 256;

                // CNT
                ushort cnt = BitConverter.ToUInt16(data, 6);

                // The field order is temperature, then level, then CNT, unlike the layout order in
                // the packet, which puts level before CNT.
                result += $"{ValraDor.Res.Languages.Lang.Temp_} {temperature.ToString()}  ";
                result += $"{ValraDor.Res.Languages.Lang.Lvl}: {level.ToString()}  ";
                result += $"{ValraDor.Res.Languages.Lang.CNT}: {cnt.ToString()}  ";

                return result;
            }

            return ValraDor.Res.Languages.Lang.Invalid_length;
        }
        // ParseF0
        private static string TerminalParseF0(byte[] data) {
            string result = "";
            // Same five length-based layouts as ParseF0 (45, 29, 30, 25 and 24 bytes), but nothing
            // is copied for a CRC and no CRC result is added.
            if (data.Length == 45) {
                // Level
                ushort level = BitConverter.ToUInt16(data, 4);

                // Temperature
                int temperature = data[3];
                if (temperature > 127) temperature -= 256;

                // CNT
                uint cnt = BitConverter.ToUInt32(data, 6);

                // Empty
                uint empty = BitConverter.ToUInt32(data, 10);

                // Full
                uint full = BitConverter.ToUInt32(data, 14);

                // Model
                if (data[27] == 1 || data[27] == 2 || data[27] == 3 || data[27] == 4 || data[27] == 96 || data[27] == 98 || data[27] == 99) {
                    // Model names appear bare, without the Sensor_Model label, to keep the line
                    // short. Unknown codes still use the localized text.
                    if (data[27] == 1)
                        result += $"TD-500  ";
                    if (data[27] == 2)
                        result += $"TD-100  ";
                    if (data[27] == 3)
                        result += $"TD-150  ";
                    if (data[27] == 4)
                        result += $"TD-500-CAN  ";
                    if (data[27] == 96)
                        result += $"TD-600-V1  ";
                    if (data[27] == 98)
                        result += $"TD-600-V2  ";
                    if (data[27] == 99)
                        result += $"TD-600  ";
                }
                else {
                    result += $"{ValraDor.Res.Languages.Lang.Sensor_Model__Unknown}  ";
                }

                result += $"{ValraDor.Res.Languages.Lang.Temp_} {temperature.ToString()}  ";
                result += $"{ValraDor.Res.Languages.Lang.Lvl}: {level.ToString()}  ";
                result += $"{ValraDor.Res.Languages.Lang.CNT}: {cnt.ToString()} ";
                result += $"{ValraDor.Res.Languages.Lang.Empty}: {empty.ToString()}  ";
                result += $"{ValraDor.Res.Languages.Lang.Full}: {full.ToString()}  ";
                // ParseMode gives the same Mode text as in the multi-line report. Only the
                // separator after it changes.
                result += ParseMode(data) + $"  ";

                // TC
                if (IsBitSet(data, 22, 7))
                    result += $"{ValraDor.Res.Languages.Lang.Therm_OFF}  ";
                else
                    result += $"{ValraDor.Res.Languages.Lang.Therm_ON}  ";

                // Range
                if (IsBitSet(data, 20, 7))
                    result += $"{ValraDor.Res.Languages.Lang.Range}: 4095  ";
                else
                    result += $"{ValraDor.Res.Languages.Lang.Range}: 1023  ";

                // Filtration
                if (IsBitSet(data, 22, 6))
                    result += $"{ValraDor.Res.Languages.Lang.Median}  ";
                else
                    result += $"{ValraDor.Res.Languages.Lang.Smart}  ";
                // Same filtration level as the report: the low nibble of byte 22, for example 0x05
                // gives 5.
                result += $"{ValraDor.Res.Languages.Lang.Filt}: {GetLowerNibble(data[22]).ToString()}  ";

                // The slave tables are added only for the 45-byte layout, so the shorter forms
                // never show them.
                result += $"{ValraDor.Res.Languages.Lang.Active_Slaves}: {DisplayAsDecimalWithDashes(data, 28, 8)}  ";
                result += $"{ValraDor.Res.Languages.Lang.Slaves_addresses}: {DisplayAsDecimalWithDashes(data, 36, 8)}  ";

                return result;
            }
            // 29-byte layout without CRC handling: the same fields as the 45-byte one except the
            // slave tables.
            if (data.Length == 29) {
                // Level
                ushort level = BitConverter.ToUInt16(data, 4);

                // Temperature
                int temperature = data[3];
                if (temperature > 127) temperature -= 256;

                // CNT
                uint cnt = BitConverter.ToUInt32(data, 6);

                // Empty
                uint empty = BitConverter.ToUInt32(data, 10);

                // Full
                uint full = BitConverter.ToUInt32(data, 14);

                // Model
                if (data[27] == 1 || data[27] == 2 || data[27] == 3 || data[27] == 4 || data[27] == 96 || data[27] == 98 || data[27] == 99) {
                    if (data[27] == 1)
                        result += $"TD-500  ";
                    if (data[27] == 2)
                        result += $"TD-100  ";
                    if (data[27] == 3)
                        result += $"TD-150  ";
                    if (data[27] == 4)
                        result += $"TD-500-CAN  ";
                    if (data[27] == 96)
                        result += $"TD-600-V1  ";
                    if (data[27] == 98)
                        result += $"TD-600-V2  ";
                    if (data[27] == 99)
                        result += $"TD-600  ";
                }
                else {
                    result += $"{ValraDor.Res.Languages.Lang.Sensor_Model__Unknown}  ";
                }

                result += $"{ValraDor.Res.Languages.Lang.Temp_} {temperature.ToString()}  ";
                result += $"{ValraDor.Res.Languages.Lang.Lvl}: {level.ToString()}  ";
                result += $"{ValraDor.Res.Languages.Lang.CNT}: {cnt.ToString()}  ";
                result += $"{ValraDor.Res.Languages.Lang.Empty}: {empty.ToString()}  ";
                result += $"{ValraDor.Res.Languages.Lang.Full}: {full.ToString()}  ";
                result += ParseMode(data) + $"  ";

                // TC
                if (IsBitSet(data, 22, 7))
                    result += $"{ValraDor.Res.Languages.Lang.Therm_OFF}  ";
                else
                    result += $"{ValraDor.Res.Languages.Lang.Therm_ON}  ";

                // Range
                if (IsBitSet(data, 20, 7))
                    result += $"{ValraDor.Res.Languages.Lang.Range}: 4095  ";
                else
                    result += $"{ValraDor.Res.Languages.Lang.Range}: 1023  ";

                // Filtration
                if (IsBitSet(data, 22, 6))
                    result += $"{ValraDor.Res.Languages.Lang.Median}  ";
                else
                    result += $"{ValraDor.Res.Languages.Lang.Smart}  ";
                result += $"{ValraDor.Res.Languages.Lang.Filt}: {GetLowerNibble(data[22]).ToString()}  ";

                return result;
            }
            // 30-byte layout: the 29-byte fields plus byte 28.
            if (data.Length == 30) {
                // Level
                ushort level = BitConverter.ToUInt16(data, 4);

                // Temperature
                int temperature = data[3];
                if (temperature > 127) temperature -= 256;

                // CNT
                uint cnt = BitConverter.ToUInt32(data, 6);

                // Empty
                uint empty = BitConverter.ToUInt32(data, 10);

                // Full
                uint full = BitConverter.ToUInt32(data, 14);

                // Model
                if (data[27] == 1 || data[27] == 2 || data[27] == 3 || data[27] == 4 || data[27] == 96 || data[27] == 98 || data[27] == 99) {
                    if (data[27] == 1)
                        result += $"TD-500  ";
                    if (data[27] == 2)
                        result += $"TD-100  ";
                    if (data[27] == 3)
                        result += $"TD-150  ";
                    if (data[27] == 4)
                        result += $"TD-500-CAN  ";
                    if (data[27] == 96)
                        result += $"TD-600-V1  ";
                    if (data[27] == 98)
                        result += $"TD-600-V2  ";
                    if (data[27] == 99)
                        result += $"TD-600  ";
                }
                else {
                    result += $"{ValraDor.Res.Languages.Lang.Sensor_Model__Unknown}  ";
                }

                result += $"{ValraDor.Res.Languages.Lang.Temp_} {temperature.ToString()}  ";
                result += $"{ValraDor.Res.Languages.Lang.Lvl}: {level.ToString()}  ";
                result += $"{ValraDor.Res.Languages.Lang.CNT}: {cnt.ToString()}  ";
                result += $"{ValraDor.Res.Languages.Lang.Empty}: {empty.ToString()}  ";
                result += $"{ValraDor.Res.Languages.Lang.Full}: {full.ToString()}  ";
                result += ParseMode(data) + $"  ";

                // TC
                if (IsBitSet(data, 22, 7))
                    result += $"{ValraDor.Res.Languages.Lang.Therm_OFF}  ";
                else
                    result += $"{ValraDor.Res.Languages.Lang.Therm_ON}  ";

                // Range
                if (IsBitSet(data, 20, 7))
                    result += $"{ValraDor.Res.Languages.Lang.Range}: 4095  ";
                else
                    result += $"{ValraDor.Res.Languages.Lang.Range}: 1023  ";

                // Filtration
                if (IsBitSet(data, 22, 6))
                    result += $"{ValraDor.Res.Languages.Lang.Median}  ";
                else
                    result += $"{ValraDor.Res.Languages.Lang.Smart}  ";
                result += $"{ValraDor.Res.Languages.Lang.Filt}: {GetLowerNibble(data[22]).ToString()}  ";

                // Byte 28 is printed in decimal under a fixed ELamp% label and is not localized.
                result += $"ELamp%: {data[28].ToString()}  ";

                return result;
            }
            // 25-byte layout, with the model code read from byte 23 instead of byte 27.
            if (data.Length == 25) {
                // Level
                ushort level = BitConverter.ToUInt16(data, 4);

                // Temperature
                int temperature = data[3];
                if (temperature > 127) temperature -= 256;

                // CNT
                uint cnt = BitConverter.ToUInt32(data, 6);

                // Empty
                uint empty = BitConverter.ToUInt32(data, 10);

                // Full
                uint full = BitConverter.ToUInt32(data, 14);

                // Model
                if (data[23] == 1 || data[23] == 2 || data[23] == 3 || data[23] == 4 || data[23] == 96 || data[23] == 98 || data[23] == 99) {
                    // Same seven codes as the other layouts, read from byte 23.
                    if (data[23] == 1)
                        result += $"TD-500  ";
                    if (data[23] == 2)
                        result += $"TD-100  ";
                    if (data[23] == 3)
                        result += $"TD-150  ";
                    if (data[23] == 4)
                        result += $"TD-500-CAN  ";
                    if (data[23] == 96)
                        result += $"TD-600-V1  ";
                    if (data[23] == 98)
                        result += $"TD-600-V2  ";
                    if (data[23] == 99)
                        result += $"TD-600  ";
                }
                else {
                    result += $"{ValraDor.Res.Languages.Lang.Sensor_Model__Unknown}  ";
                }

                result += $"{ValraDor.Res.Languages.Lang.Temp_} {temperature.ToString()}  ";
                result += $"{ValraDor.Res.Languages.Lang.Lvl}: {level.ToString()}  ";
                result += $"{ValraDor.Res.Languages.Lang.CNT}: {cnt.ToString()}  ";
                result += $"{ValraDor.Res.Languages.Lang.Empty}: {empty.ToString()}  ";
                result += $"{ValraDor.Res.Languages.Lang.Full}: {full.ToString()}  ";
                result += ParseMode(data) + $"  ";

                // TC
                if (IsBitSet(data, 22, 7))
                    result += $"{ValraDor.Res.Languages.Lang.Therm_OFF}  ";
                else
                    result += $"{ValraDor.Res.Languages.Lang.Therm_ON} ";

                // Range
                if (IsBitSet(data, 20, 7))
                    result += $"{ValraDor.Res.Languages.Lang.Range}: 4095  ";
                else
                    result += $"{ValraDor.Res.Languages.Lang.Range}: 1023  ";

                // Filtration
                if (IsBitSet(data, 22, 6))
                    result += $"{ValraDor.Res.Languages.Lang.Median}  ";
                else
                    result += $"{ValraDor.Res.Languages.Lang.Smart}  ";
                result += $"{ValraDor.Res.Languages.Lang.Filt}: {GetLowerNibble(data[22]).ToString()}  ";

                return result;
            }
            // 24-byte layout: no model entry, because this length carries no model byte.
            if (data.Length == 24) {
                // Level
                ushort level = BitConverter.ToUInt16(data, 4);

                // Temperature
                int temperature = data[3];
                if (temperature > 127) temperature -= 256;

                // CNT
                uint cnt = BitConverter.ToUInt32(data, 6);

                // Empty
                uint empty = BitConverter.ToUInt32(data, 10);

                // Full
                uint full = BitConverter.ToUInt32(data, 14);

                // The line starts directly with the temperature, since no model text comes before
                // it.
                result += $"{ValraDor.Res.Languages.Lang.Temp_} {temperature.ToString()}  ";
                result += $"{ValraDor.Res.Languages.Lang.Lvl}: {level.ToString()}  ";
                result += $"{ValraDor.Res.Languages.Lang.CNT}: {cnt.ToString()}  ";
                result += $"{ValraDor.Res.Languages.Lang.Empty}: {empty.ToString()}  ";
                result += $"{ValraDor.Res.Languages.Lang.Full}: {full.ToString()}  ";
                result += ParseMode(data) + $"  ";

                // TC
                if (IsBitSet(data, 22, 7))
                    result += $"{ValraDor.Res.Languages.Lang.Therm_OFF}  ";
                else
                    result += $"{ValraDor.Res.Languages.Lang.Therm_ON}  ";

                // Range
                if (IsBitSet(data, 20, 7))
                    result += $"{ValraDor.Res.Languages.Lang.Range}: 4095  ";
                else
                    result += $"{ValraDor.Res.Languages.Lang.Range}: 1023  ";

                // Filtration
                if (IsBitSet(data, 22, 6))
                    result += $"{ValraDor.Res.Languages.Lang.Median}  ";
                else
                    result += $"{ValraDor.Res.Languages.Lang.Smart}  ";
                result += $"{ValraDor.Res.Languages.Lang.Filt}: {GetLowerNibble(data[22]).ToString()}  ";

                return result;
            }

            // Unsupported lengths give the Invalid_length text followed by a newline.
            result += $"{ValraDor.Res.Languages.Lang.Invalid_length}{Environment.NewLine}";
            return result;
        }
        // ParseFC
        private static string TerminalParseFC(byte[] data) {
            // Needs at least 9 bytes, because the firmware field ends at byte 8. A 10-byte packet
            // with its CRC byte also passes, and shorter input gives an empty string.
            if (data.Length < 9)
                return string.Empty;

            string result = "";

            // Same fields and formatting as ParseFC: a 32-bit serial at bytes 3 to 6, then the
            // firmware digits joined with dots.
            result += $"{ValraDor.Res.Languages.Lang.Serial_number}: {BitConverter.ToUInt32(data, 3).ToString()}  ";

            ushort fw = BitConverter.ToUInt16(data, 7);
            string fwString = fw.ToString();
            fwString = string.Join(".", fwString.ToCharArray());
            result += $"F.W.: {fwString}  ";

            return result;
        }

        /// <summary>
        /// Tests one bit of one byte, with bit 0 as the least significant. For byte 0x84, bit 7
        /// gives true and bit 6 gives false.
        /// </summary>
        private static bool IsBitSet(byte[] byteArray, int byteIndex, int bitIndex) {
            // Out-of-range byte or bit indices return false, so a field missing from a short
            // packet reads as a clear bit and never throws.
            if (byteIndex < 0 || byteIndex >= byteArray.Length || bitIndex < 0 || bitIndex > 7)
                return false; // Invalid indices

            byte b = byteArray[byteIndex];
            // With bitIndex limited to 0 to 7, the mask is one of 0x01 to 0x80.
            int mask = 1 << bitIndex;
            return (b & mask) != 0;
        }

        /// <summary>
        /// Chooses the mode from bits 4, 2 and 1 of byte 20, in priority order. Bits 4 and 1
        /// together give RS-232. Bits 2 and 1 give Impulse. Bit 4 alone gives RS-485 active, bit 2
        /// gives Frequency, bit 1 gives Analog, and no bits give RS-485 passive. The combined tests
        /// must come first: 0x12 would otherwise match bit 4 and be reported as RS-485 active.
        /// Other examples: 0x06 gives Impulse, 0x00 gives passive.
        /// </summary>
        private static string ParseMode(byte[] mode) {
            // режим RS (сухие контакты), тип пакета – импульсный
            if (IsBitSet(mode, 20, 4) && IsBitSet(mode, 20, 1))
                return $"{ValraDor.Res.Languages.Lang.Mode}: RS-232";

            // режим работы – импульсный
            if (IsBitSet(mode, 20, 2) && IsBitSet(mode, 20, 1))
                return $"{ValraDor.Res.Languages.Lang.Mode}: {ValraDor.Res.Languages.Lang.Impulse}";

            // режим RS-485, тип пакета – активный
            if (IsBitSet(mode, 20, 4))
                return $"{ValraDor.Res.Languages.Lang.Mode}: {ValraDor.Res.Languages.Lang.RS_485_Active}";

            // режим работы – частотный
            if (IsBitSet(mode, 20, 2))
                return $"{ValraDor.Res.Languages.Lang.Mode}: {ValraDor.Res.Languages.Lang.Frequency}";

            // режим работы – аналоговый
            if (IsBitSet(mode, 20, 1))
                return $"{ValraDor.Res.Languages.Lang.Mode}: {ValraDor.Res.Languages.Lang.Analog}";

            // RS-485, тип пакета – пассивный
            return $"{ValraDor.Res.Languages.Lang.Mode}: {ValraDor.Res.Languages.Lang.RS_485_Passive}";
        }

        /// <summary>
        /// Reads one packet with code 0xA6 (166) into two blocks of 16 strings, 32 entries in all,
        /// in a fixed order. The second block uses the same layout 38 bytes further on. The list
        /// has no labels, so each value's meaning comes only from its position, and adding or
        /// reordering an entry shifts every later index.
        /// </summary>
        public static List<string> ParseBase(byte[] data) {
            List<string> result = new List<string>();

            try {
                // Only packets of at least 155 bytes are read. Shorter input, or a long packet
                // whose code is not 166, gives an empty list.
                if (data.Length > 154) {
                    // Response
                    if (data[2] == 166) {
                        // Temperature
                        int temp1 = data[3];
                        // Negative temperatures get their minus sign from the conversion. For
                        // example, 0xF6 becomes -10.
                        if (temp1 > 127) {
                            temp1 -= 256;
                            result.Add(temp1.ToString());
                        }
                        else {
                            // Zero and positive values get an explicit plus sign, so 0 shows as
                            // "+0" and 25 as "+25".
                            result.Add("+" + temp1.ToString());
                        }

                        // Level
                        ushort level1 = BitConverter.ToUInt16(data, 4);
                        result.Add(level1.ToString());

                        // CNT
                        uint cnt1 = BitConverter.ToUInt32(data, 6);
                        result.Add(cnt1.ToString());

                        // Range
                        if (GetHigerNibble(data[10]) == 128)
                            result.Add("1-4095");
                        else
                            result.Add("1-1023");

                        // Units
                        if (GetLowerNibble(data[10]) == 1)
                            result.Add(ValraDor.Res.Languages.Lang.Liters_);
                        else
                            result.Add(ValraDor.Res.Languages.Lang.Level_);

                        // TC
                        if (GetHigerNibble(data[11]) == 128)
                            result.Add("OFF");
                        else
                            result.Add("ON");

                        // Filtration
                        int filt1 = GetLowerNibble(data[11]);
                        // The high nibble of byte 10 chooses the range: "1-4095" only when it
                        // equals exactly 0x80. For example, 0x85 gives wide and 0xC5 gives narrow.
                        // The low nibble equal to 1 chooses liters. The TC and filtration values
                        // come from byte 11 in the same way.
                        result.Add(filt1.ToString());

                        // FW
                        var fw = data[12].ToString();
                        // Each decimal digit of byte 12 is split by dots, so 23 gives "2.3".
                        result.Add(string.Join(".", fw.ToCharArray()));

                        // HW
                        int hw = data[13];
                        result.Add(hw.ToString());
                        // Adds two entries: the raw byte 13 and that value plus one, so 3 gives
                        // "3" then "4".
                        hw++;
                        result.Add(hw.ToString());

                        // PSP
                        int psp = data[14] - 256;
                        // Subtracting 256 from a byte always gives -256 to -1. For example, 200
                        // gives -56.
                        result.Add(psp.ToString());

                        // Power supplu
                        var ps = data[15].ToString();
                        // Digits of byte 15 are dot-joined and get a V suffix, so 120 gives
                        // "1.2.0V".
                        result.Add(string.Join(".", ps.ToCharArray()) + "V");

                        // SN
                        byte[] snBytes = new byte[9];
                        // Nine bytes, 16 to 24, are read as ASCII. The same buffer is filled again
                        // for the second block, and all nine bytes are overwritten there.
                        Array.Copy(data, 16, snBytes, 0, 9);
                        // Byte values above 127 are not valid ASCII and come out as '?' in the
                        // text.
                        result.Add(System.Text.Encoding.ASCII.GetString(snBytes));

                        // Slave Addr
                        int sa = data[25];
                        // Byte 25 is the slave address in decimal. Byte 26 is the status, and
                        // index 7 of ByteToBoolArray is bit 0, the least significant bit.
                        result.Add(sa.ToString());

                        // Status Slave Addr
                        if (ByteToBoolArray(data[26])[7])
                            result.Add("ON");
                        else
                            result.Add("OFF");

                        // MAC
                        byte[] mac1 = new byte[6];
                        Array.Copy(data, 28, mac1, 0, 6);
                        // Six bytes, 28 to 33, are shown as uppercase hex pairs joined by colons,
                        // for example "0A:1B:2C:3D:4E:5F".
                        result.Add(BitConverter.ToString(mac1).Replace("-", ":"));

                        // Temperature
                        int temp2 = data[41];
                        // The second block starts here: every offset is the first block's offset
                        // plus 38 (3 + 38 = 41).
                        if (temp2 > 127) {
                            temp2 -= 256;
                            result.Add(temp2.ToString());
                        }
                        else {
                            result.Add("+" + temp2.ToString());
                        }

                        // Level
                        ushort level2 = BitConverter.ToUInt16(data, 42);
                        result.Add(level2.ToString());

                        // CNT
                        uint cnt2 = BitConverter.ToUInt32(data, 44);
                        result.Add(cnt2.ToString());

                        // Range
                        if (GetHigerNibble(data[48]) == 128)
                            result.Add("1-4095");
                        else
                            result.Add("1-1023");

                        // Units
                        if (GetLowerNibble(data[48]) == 1)
                            result.Add(ValraDor.Res.Languages.Lang.Liters_);
                        else
                            result.Add(ValraDor.Res.Languages.Lang.Level_);

                        // TC
                        if (GetHigerNibble(data[49]) == 128)
                            result.Add("OFF");
                        else
                            result.Add("ON");

                        // Filtration
                        int filt2 = GetLowerNibble(data[49]);
                        result.Add(filt2.ToString());

                        // FW
                        var fw2 = data[50].ToString();
                        // Firmware digits from byte 50, formatted the same way as byte 12 in the
                        // first block.
                        result.Add(string.Join(".", fw2.ToCharArray()));

                        // HW
                        int hw2 = data[51];
                        result.Add(hw2.ToString());
                        hw2++;
                        // Again two hardware entries: byte 51 and byte 51 plus one.
                        result.Add(hw2.ToString());

                        // PSP
                        int psp2 = data[52] - 256;
                        // Byte 52 minus 256, in the same -256 to -1 range as the first block.
                        result.Add(psp2.ToString());

                        // Power supplu
                        var ps2 = data[53].ToString();
                        result.Add(string.Join(".", ps2.ToCharArray()) + "V");

                        // SN
                        Array.Copy(data, 54, snBytes, 0, 9);
                        // Serial from bytes 54 to 62, read into the same nine-byte buffer used by
                        // the first block.
                        result.Add(System.Text.Encoding.ASCII.GetString(snBytes));

                        // Slave Addr
                        int sa2 = data[63];
                        // Slave address at 63 and status bit 0 of byte 64, matching bytes 25 and
                        // 26 in the first block.
                        result.Add(sa2.ToString());

                        // Status Slave Addr
                        if (ByteToBoolArray(data[64])[7])
                            result.Add("ON");
                        else
                            result.Add("OFF");

                        // MAC
                        byte[] mac2 = new byte[6];
                        Array.Copy(data, 66, mac2, 0, 6);
                        // The second MAC comes from bytes 66 to 71. This is the highest index
                        // read, well inside the 155-byte minimum.
                        result.Add(BitConverter.ToString(mac2).Replace("-", ":"));
                    }
                }
                else {
                    // Too-short input returns the empty list made at the start, not null.
                    return result;
                }

                return result;
            } catch {
                // Any exception, such as a null array, gives a new empty list. Entries added
                // before the failure are dropped.
                return new List<string>();
            }
        }

        /// <summary>
        /// Keeps bits 0 to 3. For example, 0x37 gives 7.
        /// </summary>
        private static int GetLowerNibble(byte value) {
            return value & 0x0F; // 0x0F = 0000 1111 in binary
        }

        /// <summary>
        /// Keeps bits 4 to 7 without shifting them, so the result is a multiple of 16: 0x37 gives
        /// 0x30 = 48, and a high nibble of 8 gives 128, the value the range and TC checks look for.
        /// </summary>
        private static int GetHigerNibble(byte value) {
            return value & 0xF0; // 0xF0 = 1111 0000 in binary
        }

        /// <summary>
        /// Writes length bytes from startIndex in decimal, joined by dashes. For example, {1, 0,
        /// 12} gives "1-0-12".
        /// </summary>
        private static string DisplayAsDecimalWithDashes(byte[] byteArray, int startIndex, int length) {
            // A run that would go past the array returns an empty string instead of throwing. A
            // length of 0 also gives an empty string.
            if (startIndex < 0 || startIndex + length > byteArray.Length)
                return string.Empty; // Invalid indices

            var builder = new System.Text.StringBuilder();

            for (int i = 0; i < length; i++) {
                byte b = byteArray[startIndex + i]; // Decimal representation
                builder.Append(b);

                // Add a dash (-) between bytes, not after the last byte
                if (i != length - 1) {
                    // The dash is added only between values, so there is none at the end.
                    builder.Append('-');
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Bits are stored most significant first: index 0 is bit 7 and index 7 is bit 0. So 0x01
        /// sets only index 7, and 0x80 sets only index 0.
        /// </summary>
        private static bool[] ByteToBoolArray(byte b) {
            bool[] result = new bool[8];
            for (int i = 0; i < 8; i++) {
                // For loop step i, bit i goes to position 7 - i. This reversal is why ParseBase
                // checks index 7 to read the lowest bit.
                result[7 - i] = (b & (1 << i)) != 0;
            }
            return result;
        }

        // Признак пакета-запроса «опрос всех датчиков в поиск»
        public static bool IsScanRequest(byte[] data) {
            // Matches only the exact three-byte broadcast 31 FF DC. A longer packet with the same
            // first three bytes is not treated as a scan.
            return data.Length == 3 &&
                   data[0] == 0x31 &&
                   data[1] == 0xFF &&
                   data[2] == 0xDC;
        }

        // Короткое имя модели по коду в F0-ответе.
        public static string ModelNameFor(byte code) => code switch {
            1  => "TD-500",
            2  => "TD-100",
            3  => "TD-150",
            4  => "TD-500-CAN",
            96 => "TD-600-V1",
            98 => "TD-600-V2",
            99 => "TD-600",
            _  => "Unknown"
        };

        // ---------- TryParse ОТВЕТОВ датчика на структурированные записи ----------
        // Возвращает null, если пакет не распознан (неправильная длина, неизвестный код и т.д.).

        public static FlsStatus? TryParseF0(byte[] data) {
            // Maps the packet length to the index of the model byte: 27 for 45, 30 and 29 bytes,
            // 23 for 25 bytes, and null for 24 bytes, which has no model. -1 marks any other
            // length as unsupported.
            int? offsetAfterEk = data.Length switch {
                45 => 27,
                30 => 27,
                29 => 27,
                25 => 23,
                24 => null,
                _  => -1,
            };
            // Rejects unsupported lengths and packets that are not 0x3E responses with code 0xF0.
            // The length switch runs before the try, so a null array throws here instead of giving
            // null.
            if (offsetAfterEk == -1 || data.Length < 24 || data[0] != 0x3E || data[2] != 0xF0)
                return null;
            // No CRC check is done: a packet with a bad last byte still produces a record.
            try {
                // Signed temperature from byte 3, for example 0xF6 gives -10.
                int temp = data[3]; if (temp > 127) temp -= 256;
                // Only layouts with a model byte fill ModelCode. For the 24-byte form it stays
                // null and the name becomes "Unknown".
                byte? modelCode = offsetAfterEk is { } o ? data[o] : (byte?)null;
                // The slave tables come from bytes 28 to 35 and 36 to 43 only in the 45-byte
                // layout. All other lengths get empty arrays, never null.
                var slaveActive = data.Length == 45 ? data.Skip(28).Take(8).ToArray() : Array.Empty<byte>();
                var slaveAddr   = data.Length == 45 ? data.Skip(36).Take(8).ToArray() : Array.Empty<byte>();
                // Bits are read the same way as the text parsers. ThermalCompensation is true when
                // bit 7 of byte 22 is clear, MedianFiltration is bit 6 of byte 22, and WideRange
                // is bit 7 of byte 20. Raw bytes 20, 21 and 22 and the 16-bit value at 18 are also
                // passed on. ModelNameFor returns "Unknown" (not localized) for codes outside its
                // seven entries.
                return new FlsStatus(
                    Temperature: temp,
                    Level: BitConverter.ToUInt16(data, 4),
                    Cnt: BitConverter.ToUInt32(data, 6),
                    Empty: BitConverter.ToUInt32(data, 10),
                    Full: BitConverter.ToUInt32(data, 14),
                    ModelCode: modelCode,
                    ModelName: modelCode is { } mc ? ModelNameFor(mc) : "Unknown",
                    ThermalCompensation: !IsBitSet(data, 22, 7),
                    MedianFiltration: IsBitSet(data, 22, 6),
                    FiltrationLevel: GetLowerNibble(data[22]),
                    WideRange: IsBitSet(data, 20, 7),
                    CalibrationCoefficient: BitConverter.ToUInt16(data, 18),
                    ModeByte: data[20],
                    EmergencyLampPercent: data[21],
                    SmoothingByte: data[22],
                    ActiveSlaves: slaveActive,
                    SlaveAddresses: slaveAddr);
            } catch { return null; }
        }

        /// <summary>
        /// Reads the identity reply into a serial number and a firmware string. Null is returned
        /// for anything that is not a 10-byte 0x3E response with code 0xFC.
        /// </summary>
        public static FlsIdentity? TryParseFC(byte[] data) {
            // The length and header checks run before the try, and the CRC in byte 9 is not
            // checked.
            if (data.Length != 10 || data[0] != 0x3E || data[2] != 0xFC) return null;
            try {
                // Firmware digits are dot-joined as in ParseFC, so 123 gives "1.2.3". The serial
                // is the unsigned 32-bit value at bytes 3 to 6.
                ushort fw = BitConverter.ToUInt16(data, 7);
                return new FlsIdentity(
                    Serial: BitConverter.ToUInt32(data, 3),
                    FirmwareVersion: string.Join(".", fw.ToString().ToCharArray()));
            } catch { return null; }
        }
    }
}
