namespace ValraDor.Modules;

/// <summary>
/// TW mode word: the high byte is the wired sensor's mode byte (0x80 range 4095, 0x40 conversion
/// to litres, 0x10 RS-485 active, 0x04 frequency, neither = RS-485 passive), the low byte its
/// configuration byte (0x80 thermal compensation off, 0x40 median filtration, bits 0-3 filtration).
/// </summary>
public readonly record struct TwMode(
    TwRs485Mode Rs485Mode,
    TdRange Range,
    bool ConvertToLitres,
    bool ThermalCompensation,
    TwFiltrationType FiltrationType,
    int Filtration)
{
    public static TwMode Default { get; } = FromWm(0x8000);

    public int MaxLevel => Range == TdRange.Range4095 ? 4095 : 1023;

    /// <summary>Example: 0x9045 gives RS-485 active, 4095, compensation on, median, filtration 5.</summary>
    public static TwMode FromWm(int wm)
        => new(
            (wm & 0x1000) != 0 ? TwRs485Mode.Rs485Active
                : (wm & 0x0400) != 0 ? TwRs485Mode.Frequency : TwRs485Mode.Rs485Passive,
            (wm & 0x8000) != 0 ? TdRange.Range4095 : TdRange.Range1023,
            (wm & 0x4000) != 0,
            (wm & 0x80) == 0,
            (wm & 0x40) != 0 ? TwFiltrationType.Median : TwFiltrationType.Smart,
            wm & 0xF);

    /// <summary>Filtration is clamped to 0..15 so it cannot spill into the flag bits.</summary>
    public int ToWm()
        => (Range == TdRange.Range4095 ? 0x8000 : 0)
           | (ConvertToLitres ? 0x4000 : 0)
           | Rs485Mode switch { TwRs485Mode.Rs485Active => 0x1000, TwRs485Mode.Frequency => 0x0400, _ => 0 }
           | (ThermalCompensation ? 0 : 0x80)
           | (FiltrationType == TwFiltrationType.Median ? 0x40 : 0)
           | Math.Clamp(Filtration, TdMode.MinFiltration, TdMode.MaxFiltration);

    /// <summary>The mode byte supplies the high byte of the word and the therm byte the low byte.</summary>
    public static TwMode FromAdvertisingBytes(byte modeByte, byte thermByte)
        => FromWm((modeByte << 8) | thermByte);
}
