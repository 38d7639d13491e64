using System;
using System.Collections.Generic;
using System.Linq;

namespace ValraDor.Modules;

/// <summary>One decoded field from a BLE advertising packet.</summary>
public sealed class BleAdvertisingField
{
    public string Label { get; init; } = string.Empty;
    public string Value { get; init; } = string.Empty;
    /// <summary>
    /// Label and Value default to empty, so Display is never null.
    /// </summary>
    public string Display => Label + ": " + Value;
}

/// <summary>Parse status for a BLE advertising packet.</summary>
public sealed class BleAdvertisingParseResult
{
    public bool IsRecognized { get; init; }
    public byte? HardwareId { get; init; }
    public bool IsTordarixPacket { get; init; }
    public string SensorTypeCode { get; init; } = string.Empty;
    public string SensorTypeName { get; init; } = string.Empty;
    public string RawHex { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public string CompactSummary { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to an empty list, so field lookups never see a null collection.
    /// </summary>
    public IReadOnlyList<BleAdvertisingField> Fields { get; init; } = Array.Empty<BleAdvertisingField>();
}

/// <summary>
/// Decodes the sensors' manufacturer-specific advertising data: after the company id come the type
/// code, the firmware version, the battery in tenths of a volt and then the readings of that type,
/// little-endian.
/// </summary>
public static class BleAdvertisingParser
{
    /// <summary>Company id the sensors advertise their data under (the SIG's value for unassigned use).</summary>
    public const ushort CompanyId = 0xFFFF;

    private const int HeaderLength = 3;

    /// <summary>Readings by type code: label and width in bytes, negative for a signed value.</summary>
    private static IReadOnlyList<(string Label, int Size)>? LayoutFor(byte code) => code switch
    {
        1 or 2 or 3 or 17 => [("Level", 2), ("Temperature", -1), ("CNT", 2), ("Mode", 1), ("Filtration/Therm", 1)],
        8 => [("Level", 2), ("Temperature", -1), ("Mode", 1), ("Filtration/Therm", 1), ("Frequency", 2)],
        10 => [("Correction rate", 2), ("Status", 1), ("Temperature", -1)],
        4 => [("Mode", 1), ("Event", 1), ("Angle", -2), ("RPM", -2), ("Roll", -1), ("Pitch", -1), ("CNT", 2)],
        5 or 9 => [("Temperature", -1), ("Humidity", 2), ("Lux", 2), ("DIN 1", 1), ("DIN 2", 1), ("Hall event", 1)],
        _ => null
    };

    /// <summary>Null for another company's data; a packet of ours that cannot be read says why in Status.</summary>
    public static BleAdvertisingParseResult? ParseManufacturerData(ushort companyId, byte[] data)
    {
        if (companyId != CompanyId)
            return null;
        var rawHex = string.Join(" ", data.Select(b => b.ToString("X2")));
        if (data.Length == 0)
            return new BleAdvertisingParseResult { IsTordarixPacket = true, RawHex = rawHex, Status = "Empty packet" };
        var code = data[0];
        var typeName = BleSensorTypeCatalog.NameFromCode(code) ?? string.Empty;
        var layout = LayoutFor(code);
        var length = HeaderLength + (layout?.Sum(field => Math.Abs(field.Size)) ?? 0);
        if (layout == null || data.Length < length)
        {
            return new BleAdvertisingParseResult
            {
                IsTordarixPacket = true,
                HardwareId = code,
                SensorTypeCode = BleSensorTypeCatalog.FormatCode(code),
                SensorTypeName = typeName,
                RawHex = rawHex,
                Status = layout == null ? "Unknown sensor type" : "Short packet"
            };
        }

        var fields = new List<BleAdvertisingField>();
        var offset = HeaderLength;
        foreach (var (label, size) in layout)
        {
            var value = Math.Abs(size) == 2 ? data[offset] | data[offset + 1] << 8 : data[offset];
            if (size < 0)
                value = size == -2 ? (short)value : (sbyte)value;
            offset += Math.Abs(size);
            fields.Add(new BleAdvertisingField { Label = label, Value = value.ToString(System.Globalization.CultureInfo.InvariantCulture) });
        }
        // TW advertises its mode word as two bytes; WM joins them as the GA field does.
        if (code == 8)
            fields.Add(new BleAdvertisingField { Label = "WM", Value = (data[6] << 8 | data[7]).ToString(System.Globalization.CultureInfo.InvariantCulture) });
        fields.Add(new BleAdvertisingField { Label = "FW", Value = data[1].ToString(System.Globalization.CultureInfo.InvariantCulture) });
        fields.Add(new BleAdvertisingField { Label = "Battery", Value = data[2].ToString(System.Globalization.CultureInfo.InvariantCulture) });
        return new BleAdvertisingParseResult
        {
            IsRecognized = true,
            IsTordarixPacket = true,
            HardwareId = code,
            SensorTypeCode = BleSensorTypeCatalog.FormatCode(code),
            SensorTypeName = typeName,
            RawHex = rawHex,
            Status = "OK",
            CompactSummary = string.Join(", ", fields.Take(2).Select(field => field.Display)),
            Fields = fields
        };
    }

    /// <summary>A raw manufacturer-specific section: the company id (little-endian) and its data.</summary>
    public static BleAdvertisingParseResult? ParseAdvertisementSection(byte[] data)
        => data.Length < 2 ? null : ParseManufacturerData((ushort)(data[0] | data[1] << 8), data[2..]);
}
