/*
 * Packs a TD mode into the 16-bit WM word, one nibble per setting: range in bits 12–15 (8 means
 * 4095), algorithm in bits 8–11 (1 means TankTable), thermal compensation in bits 4–7 (8 means
 * off) and filtration in bits 0–3.
 */
namespace ValraDor.Modules;

public readonly record struct TdMode(TdRange Range, TdCalcAlgorithm Algorithm, bool ThermalCompensation, int Filtration)
{
    public const int MinFiltration = 0;
    public const int MaxFiltration = 15;

    public static TdMode Default { get; } = new(TdRange.Range4095, TdCalcAlgorithm.Standard, true, 0);

    public int MaxLevel => Range == TdRange.Range4095 ? 4095 : 1023;

    /// <summary>
    /// For example 0x8105 decodes to Range4095, TankTable, compensation on and filtration 5; any
    /// range nibble other than 8 gives Range1023.
    /// </summary>
    public static TdMode FromWm(int wm)
        => new(
            ((wm >> 12) & 0xF) == 8 ? TdRange.Range4095 : TdRange.Range1023,
            ((wm >> 8) & 0xF) == 1 ? TdCalcAlgorithm.TankTable : TdCalcAlgorithm.Standard,
            ((wm >> 4) & 0xF) != 8,
            wm & 0xF);

    /// <summary>
    /// Filtration is clamped to 0–15, and Default encodes as 0x8000; other unrecognised nibbles do
    /// not survive a FromWm and ToWm round trip.
    /// </summary>
    public int ToWm()
        => ((Range == TdRange.Range4095 ? 8 : 0) << 12)
           | ((Algorithm == TdCalcAlgorithm.TankTable ? 1 : 0) << 8)
           | ((ThermalCompensation ? 0 : 8) << 4)
           | (Math.Clamp(Filtration, MinFiltration, MaxFiltration) & 0xF);

    /// <summary>
    /// The mode byte supplies the high eight bits and the second byte the low eight bits, which
    /// hold both the thermal nibble and filtration.
    /// </summary>
    public static TdMode FromAdvertisingBytes(byte modeByte, byte filtrationByte)
        => FromWm((modeByte << 8) | filtrationByte);
}
