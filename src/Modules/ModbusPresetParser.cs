/*
 * Loads preset definitions from XML resources embedded in the assembly and turns Modbus "read
 * holding registers" (function 3) response frames into readable text. FormatModbusResponse parses
 * the frame into 16-bit registers and lists each one under its register address. If a preset is
 * given, it then maps each preset field onto those registers by address, decodes the field by its
 * type, scales it and formats it. Failures are absorbed at every level: a bad frame yields an
 * empty string, a field that cannot be decoded is left out, and a resource that cannot be parsed
 * is dropped.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using ValraDor.Modules.Modbus;

namespace ValraDor.Modules;

public static class ModbusPresetParser
{
    /// <summary>
    /// Only resources whose manifest names end with one of these file names are loaded, and the
    /// returned presets follow this order.
    /// </summary>
    private static readonly string[] BuiltInPresetFiles =
    [
        "sokol-m-1.xml",
        "sokol-a.xml",
        "sokol-tdv.xml"
    ];

    public static IReadOnlyList<ModbusPreset> LoadBuiltInPresets()
    {
        var presets = new List<ModbusPreset>();
        var assembly = typeof(ModbusPresetParser).Assembly;
        foreach (var file in BuiltInPresetFiles)
        {
            // Matching by a case-insensitive suffix lets the resource name carry any prefix; if
            // several names match, the first one is used.
            var resourceName = assembly.GetManifestResourceNames()
                .FirstOrDefault(name => name.EndsWith(file, StringComparison.OrdinalIgnoreCase));
            // A missing resource, a null stream or a preset that fails to parse is skipped, so the
            // result can hold fewer presets than this list.
            if (resourceName == null) continue;
            using var stream = assembly.GetManifestResourceStream(resourceName);
            if (stream == null) continue;
            using var reader = new StreamReader(stream);
            var preset = ParsePreset(reader.ReadToEnd());
            if (preset != null) presets.Add(preset);
        }

        return presets;
    }

    public static string FormatModbusResponse(byte[] frame, ModbusPreset? preset, int? startingRegister = null)
    {
        // An explicit starting register wins, then the preset's, then 0; this number labels the
        // first register and anchors every field offset.
        var firstRegister = startingRegister ?? preset?.StartingRegister ?? 0;
        if (!TryParseReadHoldingRegisters(frame, firstRegister, out var response) || response == null)
        {
            return string.Empty;
        }

        var builder = new System.Text.StringBuilder();
        builder.AppendLine($"{LanguageManager.GetString("ModbusUnit")}: {response.UnitId}");
        builder.AppendLine($"{LanguageManager.GetString("ModbusRegisters")}:");
        for (var i = 0; i < response.Registers.Count; i++)
        {
            // With a starting register of 100 and three registers, the lines are labelled 100, 101
            // and 102.
            builder.AppendLine($"{response.StartingRegister + i}: {response.Registers[i]}");
        }

        if (preset != null)
        {
            var presetLines = ApplyPreset(preset, response);
            // The preset header is written only when at least one field decoded to a value.
            if (presetLines.Count > 0)
            {
                builder.AppendLine();
                builder.AppendLine($"{preset.Name} {LanguageManager.GetString("ModbusPresetValues")}:");
                foreach (var line in presetLines)
                {
                    builder.AppendLine(line);
                }
            }
        }

        // TrimEnd drops the newline left by the last AppendLine.
        return builder.ToString().TrimEnd();
    }

    public static bool TryParseReadHoldingRegisters(byte[] frame, out ModbusRegisterResponse? response)
    {
        return TryParseReadHoldingRegisters(frame, 0, out response);
    }

    /// <summary>
    /// The layout is unit id, function code, byte count, data, then two trailing bytes that are
    /// counted in the length but never read; the caller supplies the register address, since the
    /// frame does not carry one.
    /// </summary>
    public static bool TryParseReadHoldingRegisters(byte[] frame, int startingRegister, out ModbusRegisterResponse? response)
    {
        response = null;
        // The function code must be exactly 3, so an exception response, which has the high bit
        // set, fails here.
        if (frame.Length < 5 || frame[1] != 3)
        {
            return false;
        }

        var byteCount = frame[2];
        // For example, a byte count of 4 requires at least 9 bytes and yields two registers;
        // longer frames are accepted and the extra bytes are ignored.
        var expectedLength = 3 + byteCount + 2;
        // byteCount is a byte, so this rejects zero and odd counts, since every register takes two
        // bytes.
        if (byteCount <= 0 || byteCount % 2 != 0 || frame.Length < expectedLength)
        {
            return false;
        }

        var registers = new List<ushort>(byteCount / 2);
        for (var i = 0; i < byteCount; i += 2)
        {
            // The high byte comes first: 0x01 then 0x2C gives 300.
            registers.Add((ushort)((frame[3 + i] << 8) | frame[4 + i]));
        }

        response = new ModbusRegisterResponse
        {
            UnitId = frame[0],
            StartingRegister = startingRegister,
            Registers = registers
        };
        return true;
    }

    /// <summary>
    /// Each field's index is its register minus the response's starting register; field 105 with a
    /// start of 100 reads index 5. Fields that decode to null are omitted.
    /// </summary>
    private static List<string> ApplyPreset(ModbusPreset preset, ModbusRegisterResponse response)
    {
        var lines = new List<string>();
        foreach (var field in preset.Fields)
        {
            var offset = field.Register - response.StartingRegister;
            var value = TryParseField(field, response.Registers, offset);
            if (value == null) continue;

            var formatted = FormatValue(value, field.DecimalPlaces);
            var units = string.IsNullOrWhiteSpace(field.Units) ? string.Empty : $" {field.Units}";
            // The field name is passed to LanguageManager.GetString as a key.
            lines.Add($"{field.Register} {LanguageManager.GetString(field.Name)}: {formatted}{units}");
        }

        return lines;
    }

    /// <summary>
    /// An unknown type gives null, and any exception from decoding or scaling also gives null, so
    /// one bad field does not stop the rest.
    /// </summary>
    private static object? TryParseField(ModbusPresetField field, IReadOnlyList<ushort> registers, int offset)
    {
        try
        {
            object? raw = field.Type switch
            {
                "UInt16" => Read16(registers, offset, false),
                "Int16" => Read16(registers, offset, true),
                "UInt32" => Read32(registers, offset, false),
                "Int32" => Read32(registers, offset, true),
                "Float32" => ReadFloat(registers, offset),
                "UnixTimestampSeconds" => ReadUnixTime(registers, offset),
                _ => null
            };

            return ApplyMultiplier(raw, field.Multiplier);
        }
        catch
        {
            return null;
        }
    }

    private static object? Read16(IReadOnlyList<ushort> registers, int offset, bool signed)
    {
        // An index outside the received registers gives null instead of throwing.
        if (offset < 0 || offset >= registers.Count) return null;
        // When signed, the bits are reinterpreted, so 0xFFFF reads as -1.
        return signed ? (short)registers[offset] : registers[offset];
    }

    /// <summary>
    /// The register at offset is the high word: [0x0001, 0x0002] gives 0x00010002, which is 65538.
    /// Both registers must be in range.
    /// </summary>
    private static bool TryRead32(IReadOnlyList<ushort> registers, int offset, out uint value)
    {
        value = 0;
        if (offset < 0 || offset + 1 >= registers.Count) return false;
        value = ((uint)registers[offset] << 16) | registers[offset + 1];
        return true;
    }

    private static object? Read32(IReadOnlyList<ushort> registers, int offset, bool signed)
    {
        if (!TryRead32(registers, offset, out var value)) return null;
        // unchecked reinterprets the bits, so 0xFFFFFFFF becomes -1.
        return signed ? unchecked((int)value) : value;
    }

    private static object? ReadFloat(IReadOnlyList<ushort> registers, int offset)
    {
        if (!TryRead32(registers, offset, out var value)) return null;
        // GetBytes and ToSingle use the same machine byte order, so the float has exactly the
        // 32-bit pattern read from the registers; 0x3F800000 gives 1.0.
        var bytes = BitConverter.GetBytes(value);
        return BitConverter.ToSingle(bytes, 0);
    }

    private static object? ReadUnixTime(IReadOnlyList<ushort> registers, int offset)
    {
        if (!TryRead32(registers, offset, out var value)) return null;
        // The seconds are treated as UTC, then converted to the machine's local time zone.
        var time = DateTimeOffset.FromUnixTimeSeconds(value).ToLocalTime();
        // The "u" format always ends in Z, which is trimmed because the time shown is local.
        return time.DateTime.ToString("u", System.Globalization.CultureInfo.InvariantCulture).TrimEnd('Z');
    }

    private static object? ApplyMultiplier(object? value, double multiplier)
    {
        // A multiplier of 1 keeps the original integer or float type, and timestamp strings are
        // never scaled.
        if (value == null || multiplier == 1 || value is string) return value;
        // The scaled result is always a double, for example 250 * 0.1 = 25.
        return Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture) * multiplier;
    }

    private static string FormatValue(object value, int? decimalPlaces)
    {
        // A timestamp string is IConvertible too, but converting it to double throws; that
        // exception is caught and the string is returned unchanged.
        if (decimalPlaces != null && value is IConvertible)
        {
            try
            {
                var numeric = Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
                // For example, 25 with one decimal place gives "25.0", using invariant culture.
                return numeric.ToString($"F{decimalPlaces.Value}", System.Globalization.CultureInfo.InvariantCulture);
            }
            catch
            {
            }
        }

        return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
    }

    /// <summary>
    /// The root element must be ModbusPreset. Missing attributes fall back to the name "Preset",
    /// starting register 0 and register count 10, and malformed XML returns null.
    /// </summary>
    private static ModbusPreset? ParsePreset(string xml)
    {
        try
        {
            var root = System.Xml.Linq.XDocument.Parse(xml).Element("ModbusPreset");
            if (root == null) return null;

            return new ModbusPreset
            {
                Id = root.Attribute("Id")?.Value ?? string.Empty,
                Name = root.Attribute("Name")?.Value ?? "Preset",
                StartingRegister = ParseInt(root.Attribute("StartingRegister")?.Value, 0),
                RegisterCount = ParseInt(root.Attribute("RegisterCount")?.Value, 10),
                Fields = root.Elements("Field").Select(ParseField).Where(field => field != null).Cast<ModbusPresetField>().ToList()
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Register defaults to 0 and Multiplier to 1; DecimalPlaces stays null when it is absent or
    /// cannot be parsed.
    /// </summary>
    private static ModbusPresetField? ParseField(System.Xml.Linq.XElement element)
    {
        var type = element.Attribute("Type")?.Value ?? string.Empty;
        if (string.IsNullOrWhiteSpace(type)) return null;

        return new ModbusPresetField
        {
            Register = ParseInt(element.Attribute("Register")?.Value, 0),
            Type = type,
            Name = element.Attribute("Name")?.Value ?? string.Empty,
            Units = element.Attribute("Units")?.Value ?? string.Empty,
            Multiplier = ParseDouble(element.Attribute("Multiplier")?.Value, 1),
            DecimalPlaces = int.TryParse(element.Attribute("DecimalPlaces")?.Value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var decimalPlaces)
                ? decimalPlaces
                : null
        };
    }

    /// <summary>
    /// Values are parsed with NumberStyles.Any in invariant culture, and a null or invalid string
    /// gives the fallback.
    /// </summary>
    private static int ParseInt(string? value, int fallback)
    {
        return int.TryParse(value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var result)
            ? result
            : fallback;
    }

    private static double ParseDouble(string? value, double fallback)
    {
        return double.TryParse(value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var result)
            ? result
            : fallback;
    }
}
