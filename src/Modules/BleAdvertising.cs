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
