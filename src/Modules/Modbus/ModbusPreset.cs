/*
 * Plain data for Modbus presets and replies. A preset names a block of registers by start and
 * count and lists its fields. Each field maps to one register and has units, a multiplier that
 * defaults to 1, and optional decimal places. A reply holds the unit id and the raw 16-bit
 * register values.
 */
namespace ValraDor.Modules.Modbus;

public sealed class ModbusPreset
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public int StartingRegister { get; init; }
    public int RegisterCount { get; init; }
    public List<ModbusPresetField> Fields { get; init; } = [];
}

public sealed class ModbusPresetField
{
    public string Type { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public int Register { get; init; }
    public string Units { get; init; } = string.Empty;
    public double Multiplier { get; init; } = 1;
    public int? DecimalPlaces { get; init; }
}

public sealed class ModbusRegisterResponse
{
    public byte UnitId { get; init; }
    public int StartingRegister { get; init; }
    public List<ushort> Registers { get; init; } = [];
}
