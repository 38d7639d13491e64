using System.Globalization;

namespace ValraDor.Modules;

/// <summary>GA fields of the TW sensor (wired sensor behind a BLE module).</summary>
public static class BleTwParameters
{
    /// <summary>A missing WM field yields the default mode.</summary>
    public static TwMode ReadMode(BleGaMessage? message)
        => message?.GetInteger("WM") is { } wm ? TwMode.FromWm(wm) : TwMode.Default;

    public static int? ReadNetworkAddress(BleGaMessage? message) => message?.GetInteger("NA");

    /// <summary>HV and LV are the limits written by SV.</summary>
    public static double? ReadUpperLimit(BleGaMessage? message) => message?.GetFloat("HV");

    public static double? ReadLowerLimit(BleGaMessage? message) => message?.GetFloat("LV");

    /// <summary>BR and PAR are the RS-485 parameters written by SN.</summary>
    public static int? ReadBaudrate(BleGaMessage? message) => message?.GetInteger("BR");

    public static string? ReadParity(BleGaMessage? message) => message?.GetString("PAR");

    /// <summary>Only a sensor that reports its mode word can carry the litres flag in it.</summary>
    public static bool SupportsConversionToLitres(BleGaMessage? message)
        => message?.GetInteger("WM") is not null;

    /// <summary>Invariant culture keeps the decimal point; 2.5 shows as "2.5", 3 as "3".</summary>
    public static string FormatVolts(double volts) => volts.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>UV is the analog output voltage; a missing field shows a dash.</summary>
    public static string FormatOutputVoltage(BleGaMessage? message)
        => message?.GetFloat("UV") is { } volts ? FormatVolts(volts) + " V" : "—";
}
