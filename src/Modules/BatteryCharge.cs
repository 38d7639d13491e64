using System;
using System.Globalization;

namespace ValraDor.Modules;

/// <summary>
/// Four-tier battery-charge icon count derived from a raw battery voltage token.
/// </summary>
public static class BatteryCharge
{
    /// <summary>Charge bars for a raw battery voltage token ("1520", "1493", "3.71 V"); 0-4.</summary>
    public static int Bars(string? rawVoltage)
    {
        // Any missing or unparsable token yields 0 bars, the same as an empty battery.
        if (string.IsNullOrWhiteSpace(rawVoltage)) return 0;
        var t = rawVoltage.Trim().TrimEnd('V', 'v', ' ');
        // Try the invariant culture first, then the current culture, so "3,71" also parses in
        // locales that use a comma.
        if (!double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
            && !double.TryParse(t, NumberStyles.Float, CultureInfo.CurrentCulture, out v)) return 0;
        // Example: 37 becomes 3.7 V, giving 4 bars. Note the threshold is 10 or more here, while
        // the card text uses more than 10.
        if (v >= 10) v /= 10.0;   // tenths of a volt → volts
        return v >= 3.6 ? 4 : v >= 3.5 ? 3 : v >= 3.3 ? 2 : v >= 3.2 ? 1 : 0;
    }
}
