/*
 * Provides static readers that pull named fields out of a BleGaMessage and turn raw integers,
 * floats and strings into typed settings. Each reader works on its own and shares no state, so
 * callers can read fields in any order. A null message, a missing field or an unrecognised code
 * gives null, false or TdMode.Default rather than an exception.
 */
using System.Globalization;

namespace ValraDor.Modules;

public static class BleTdParameters
{
    /// <summary>
    /// Advanced thermal compensation needs firmware of at least 1.4.8; Version compares its parts
    /// numerically, so 1.4.10 passes and 1.4.7 does not.
    /// </summary>
    private static readonly Version AdvancedThermalCompensationMinFirmware = new(1, 4, 8);
    /// <summary>
    /// ZUL arrives scaled by this factor, so a raw 12500 reads back as a multiplier of 1.25.
    /// </summary>
    private const double TdQMultiplierScale = 10000.0;

    /// <summary>
    /// Returns false when the message is null, VV is missing or cannot be normalised by
    /// BleFirmwareCatalog, or the version is below the minimum.
    /// </summary>
    public static bool SupportsAdvancedThermalCompensation(BleGaMessage? message)
        => BleFirmwareCatalog.TryNormalizeVersion(message?.GetString("VV"), out var version, out _)
           && version >= AdvancedThermalCompensationMinFirmware;

    public static TdMode ReadMode(BleGaMessage? message)
    {
        var rawMode = message?.GetInteger("WM");
        // A missing WM falls back to Default rather than decoding zero, because FromWm(0) would
        // give Range1023 where Default uses Range4095.
        return rawMode is null ? TdMode.Default : TdMode.FromWm(rawMode.Value);
    }

    public static bool? ReadEncryption(BleGaMessage? message)
    {
        // Only 0 and 1 are recognised; any other value or an absent field gives null, meaning
        // unknown.
        return message?.GetInteger("EM") switch
        {
            0 => false,
            1 => true,
            _ => null
        };
    }

    public static DateTimeOffset? ReadSensorTime(BleGaMessage? message)
    {
        var seconds = message?.GetFloat("TS");
        // Null, non-positive and too-large timestamps are rejected as unset or invalid; the cast
        // then drops any fractional seconds.
        if (seconds is null or <= 0 or > 4102444800)
        {
            return null;
        }

        // TS is UTC Unix seconds.
        return DateTimeOffset.FromUnixTimeSeconds((long)seconds.Value);
    }

    public static double? ReadTdQMultiplier(BleGaMessage? message)
    {
        var raw = message?.GetFloat("ZUL");
        return raw is null ? null : raw.Value / TdQMultiplierScale;
    }

    public static TdQStatus? ReadTdQStatus(BleGaMessage? message)
    {
        return message?.GetInteger("ZUCS") switch
        {
            0 => TdQStatus.CorrectionOff,
            1 => TdQStatus.CorrectionOn,
            _ => null
        };
    }


    public static TdQCorrectionMode? ReadTdQCorrectionMode(BleGaMessage? message)
    {
        return message?.GetInteger("ZMD") switch
        {
            0 => TdQCorrectionMode.Disabled,
            1 => TdQCorrectionMode.Enabled,
            2 => TdQCorrectionMode.EnabledWithRefuelDetection,
            _ => null
        };
    }

    /// <summary>
    /// ZMD values above 2 still count as present here, even though ReadTdQCorrectionMode returns
    /// null for them.
    /// </summary>
    public static bool HasTdQCorrectionMode(BleGaMessage? message)
        => message?.GetInteger("ZMD") is { } mode && mode != 0;

    public static string? ReadTdQMac(BleGaMessage? message)
        => message?.GetString("ZMC");

    public static string? ReadTdQPassword(BleGaMessage? message)
        => message?.GetString("ZPW");

    /// <summary>
    /// Tests only whether any of the six TdQ-related fields exists, whatever its value; ULr is
    /// included so a level before correction alone is enough.
    /// </summary>
    public static bool HasTdQParameters(BleGaMessage? message)
        => message is not null
           && (message.TryGetField("ZUL", out _)
           || message.TryGetField("ZUCS", out _)
           || message.TryGetField("ZMD", out _)
           || message.TryGetField("ZMC", out _)
           || message.TryGetField("ZPW", out _)
           || message.TryGetField("ULr", out _));

    public static bool HasLevelBeforeCorrection(BleGaMessage? message)
        => message?.TryGetField("ULr", out _) == true;

    public static string? ReadLevelBeforeCorrection(BleGaMessage? message)
        => message?.GetString("ULr");

    public static bool? ReadFastTankCalibrationMode(BleGaMessage? message)
    {
        return message?.GetInteger("TT") switch
        {
            0 => false,
            1 => true,
            _ => null
        };
    }

    public static string? ReadAngle(BleGaMessage? message) => message?.GetString("UN");

    /// <summary>
    /// Uses invariant culture and three decimals, so 1.25 becomes "1.250"; null shows a dash.
    /// </summary>
    public static string FormatTdQMultiplier(double? multiplier)
        => multiplier?.ToString("0.000", CultureInfo.InvariantCulture) ?? "—";
}
