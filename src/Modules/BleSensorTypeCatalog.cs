/*
 * Maps numeric sensor-type codes to short names, with 5 and 9 both giving TH and unlisted codes
 * giving null.
 */
namespace ValraDor.Modules;

/// <summary>
/// Коды BLE-идентификации модификации датчика.
/// </summary>
public static class BleSensorTypeCatalog
{
    public static string? NameFromCode(int code) => code switch
    {
        1 => "TD",
        2 => "TT",
        3 => "TL",
        4 => "DU",
        5 => "TH",
        8 => "TW",
        9 => "TH",
        10 => "TQ",
        17 => "TD-Online",
        _ => null
    };

    /// <summary>
    /// Formats as uppercase hex padded to at least two digits: 10 gives 0A, 300 gives 12C.
    /// </summary>
    public static string FormatCode(int code)
        => code.ToString("X2", System.Globalization.CultureInfo.InvariantCulture);
}
