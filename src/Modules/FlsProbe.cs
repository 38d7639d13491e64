using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace ValraDor.Modules;

/// <summary>
/// Working parameters of a wired liquid level sensor. The supported wired models are TD150, TD500
/// and TD600. <see cref="ModelCode"/> / <see cref="ModelName"/> identify the sensor model.
/// </summary>
public sealed record FlsStatus(
    int Temperature,
    ushort Level,
    uint Cnt,
    uint Empty,
    uint Full,
    byte? ModelCode,
    string ModelName,
    bool ThermalCompensation,
    bool MedianFiltration,
    int FiltrationLevel,
    bool WideRange,
    ushort CalibrationCoefficient,
    byte ModeByte,
    byte EmergencyLampPercent,
    byte SmoothingByte,
    IReadOnlyList<byte> ActiveSlaves,
    IReadOnlyList<byte> SlaveAddresses)
{
    public bool IsTd150 => ModelCode == 3;
    public bool IsTd500 => ModelCode == 1;
    /// <summary>
    /// Any of the three codes 0x60, 0x62 and 0x63 counts as TD600; an unknown or null ModelCode
    /// matches none of the model checks.
    /// </summary>
    public bool IsTd600 => ModelCode is 0x60 or 0x62 or 0x63;
    public bool IsSupportedWiredTd => IsTd150 || IsTd500 || IsTd600;
    /// <summary>
    /// TD150 is excluded here, so only TD500 and TD600 report tank table support.
    /// </summary>
    public bool SupportsTankTable => IsTd500 || IsTd600;
    public bool SupportsTd600Features => IsTd600;
    /// <summary>
    /// Only bit 0x40 of ModeByte is tested, so the other bits may take any value without changing
    /// this result.
    /// </summary>
    public bool ConvertsToLitres => (ModeByte & 0x40) != 0;
}

/// <summary>
/// Hardware identity of a sensor, kept apart from <see cref="FlsStatus"/>: serial number and
/// firmware version.
/// </summary>
public sealed record FlsIdentity(uint Serial, string FirmwareVersion);

/// <summary>
/// Outcome of a wired sensor scan together with the sensors that were found.
/// </summary>
public sealed record FlsScanResult(
    FlsScanOutcome Outcome,
    IReadOnlyList<Sensor> Sensors)
{
    /// <summary>
    /// Uses an empty sensor list rather than null, so callers can enumerate Sensors on every
    /// outcome.
    /// </summary>
    public static FlsScanResult Failed(FlsScanOutcome outcome)
        => new(outcome, Array.Empty<Sensor>());
}
