/*
 * Holds one scanned BLE device's identity, signal strength and decoded advertising fields, and
 * turns them into the display strings and flags of a device card. Nearly every card property looks
 * up one advertising field by label through FieldValue and formats it. SensorTypeName ("TQ", "DU",
 * "TH", "TW") decides which lines carry text and which come back empty. ApplyLiveValues lets a
 * later scan refresh an existing item in place, keeping IsSelected, and then raises a single
 * all-properties change notification. Apart from IsSelected, the setters raise no change events,
 * so bindings refresh only through that notification.
 */
using System;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ValraDor.Modules;

/// <summary>
/// BLE device descriptor.
/// </summary>
public sealed partial class BleDeviceInfo : ObservableObject
{
    /// <summary>
    /// Backing field for IsSelected. ApplyLiveValues never copies it, so the user's check survives
    /// every scan refresh.
    /// </summary>
    private bool _isSelected;

    /// <summary>RSSI reported by the stack at last sighting.</summary>
    public int? Rssi { get; set; }

    /// <summary>Decoded advertising payload.</summary>
    public BleAdvertisingParseResult? Advertising { get; set; }

    /// <summary>True when this device exposes the TORDARIX sensor data service.</summary>
    public bool HasServiceUuid { get; set; }

    /// <summary>Time of the last advertisement.</summary>
    public DateTimeOffset? Seen { get; set; }

    /// <summary>True when the user has checked the card for multi-select operations.</summary>
    public bool IsSelected
    {
        get => _isSelected;
        // SetProperty raises PropertyChanged only when the new value differs from the stored one.
        set => SetProperty(ref _isSelected, value);
    }

    /// <summary>
    /// Copies fresh advertising values without replacing the item or losing selection.
    /// </summary>
    public void ApplyLiveValues(BleDeviceInfo live)
    {
        // Advertising is compared by reference, so a freshly parsed result with identical contents
        // still counts as a change and leads to a notification. When every value matches, the
        // early return skips that notification.
        if (string.Equals(Name, live.Name, StringComparison.Ordinal)
            && string.Equals(DisplayName, live.DisplayName, StringComparison.Ordinal)
            && Rssi == live.Rssi
            && ReferenceEquals(Advertising, live.Advertising)
            && HasServiceUuid == live.HasServiceUuid
            && Seen == live.Seen)
        {
            return;
        }

        Name        = live.Name;
        DisplayName = live.DisplayName;
        Rssi        = live.Rssi;
        Advertising = live.Advertising;
        HasServiceUuid = live.HasServiceUuid;
        Seen        = live.Seen;
        // An empty property name tells bindings that every property changed. This makes all the
        // derived Card* values, which read the copied fields, re-evaluate at once.
        OnPropertyChanged(string.Empty);
    }

    public string CardName => string.IsNullOrWhiteSpace(Name) ? "BLE" : Name;
    /// <summary>
    /// "TQ" is shown as "TDQ-BLE" and any other type name gets "-BLE" appended, so "DU" becomes
    /// "DU-BLE". A missing or empty type name gives plain "BLE".
    /// </summary>
    public string CardType => Advertising?.SensorTypeName is { Length: > 0 } typeName
        ? string.Equals(typeName, "TQ", StringComparison.OrdinalIgnoreCase) ? "TDQ-BLE" : typeName + "-BLE"
        : "BLE";
    public string CardRssi => BleDeviceFilter.FormatRssi(Rssi);
    /// <summary>
    /// True only when a packet was decoded but the service UUID flag is not set; a device with no
    /// advertising data never counts as missing it.
    /// </summary>
    public bool HasMissingServiceUuid => Advertising is not null && !HasServiceUuid;
    /// <summary>
    /// The arms are checked top-down, so -70 fails the first test and takes the second. Relational
    /// patterns never match null, so the null arm handles a device with no RSSI.
    /// </summary>
    public string CardRssiColor => Rssi switch
    {
        >= -60 => "#1DA837",
        >= -75 => "#D88600",
        null => "#8B93A7",
        _ => "#DE2A2B"
    };
    public string CardMac => BleDeviceFilter.FormatDeviceId(DeviceId);

    /// <summary>
    /// TQ sensors show their correction rate in the level slot; every other type formats the Level
    /// field.
    /// </summary>
    public string CardLevel => IsTdq
        ? FormatCorrectionRate(FieldValue("Correction rate"))
        : FormatLevel(FieldValue("Level"));

    /// <summary>
    /// Falls back to a dash when there is no FW field, because FormatFirmware returns null for
    /// blank input.
    /// </summary>
    public string CardFirmware => FormatFirmware(FieldValue("FW")) ?? "—";

    public string CardTemperature => WithUnit(FieldValue("Temperature"), "°C");

    public string CardBattery => FormatBattery(FieldValue("Battery"));

    /// <summary>
    /// Bars returns 0-4, so the key runs from IconBattery0 to IconBattery4. For example, a Battery
    /// field of "37" is read as 3.7 V, which gives 4 bars.
    /// </summary>
    public string BatteryIconKey => $"IconBattery{BatteryCharge.Bars(FieldValue("Battery"))}";

    public bool IsBatteryFull => BatteryCharge.Bars(FieldValue("Battery")) == 4;

    /// <summary>True for TW advertisements.</summary>
    public bool IsWiredFls => string.Equals(Advertising?.SensorTypeName, "TW", StringComparison.OrdinalIgnoreCase);

    public string CardLevelLine
    {
        get
        {
            // DU and TH cards have no level line.
            if (IsDu || IsTh) return string.Empty;
            if (IsTdq) return LanguageManager.GetString("BleFieldCorrection") + ": " + CardLevel;
            // TW takes the litres choice from its WM-derived mode, while other types use the
            // tank-table algorithm of TdMode. An unreadable mode falls back to the plain level
            // label.
            var tankTable = IsWiredFls
                ? AdvTwMode?.ConvertToLitres ?? false
                : AdvMode?.Algorithm == TdCalcAlgorithm.TankTable;
            var label = LanguageManager.GetString(tankTable ? "Liters:" : "BleFieldLevel");
            // Adds a colon only when the localized label does not already end with one.
            return label + (label.EndsWith(':') ? string.Empty : ":") + " " + CardLevel;
        }
    }
    public string CardMacLine => "MAC: " + CardMac;
    public string CardFirmwareLine => "FW: " + CardFirmware;
    /// <summary>
    /// Yields the same text as CardFirmwareLine.
    /// </summary>
    public string CardNameFirmwareLine => "FW: " + CardFirmware;
    public string CardTemperatureLine => IsDu ? string.Empty : LanguageManager.GetString("BleFieldTemperature") + ": " + CardTemperature;
    public string CardThHumidityLine => IsTh ? LanguageManager.GetString("BleFieldHumidity") + ": " + FormatThHumidity(FieldValue("Humidity")) : string.Empty;
    public string CardThTemperatureLine => IsTh ? LanguageManager.GetString("BleShortTemperature") + ": " + CardTemperature : string.Empty;
    public string CardThLuminosityLine => IsTh ? $"{LanguageManager.GetString("BleShortLuminosity")}: {FieldValue("Lux") ?? "—"} {LanguageManager.GetString("BleUnitLux")}" : string.Empty;
    public string CardThDin1Line => IsTh ? LanguageManager.GetString("BleThInputOne") + ": " + ThDigitalInputState(FieldValue("DIN 1")) : string.Empty;
    public string CardThDin2Line => IsTh ? LanguageManager.GetString("BleThInputTwo") + ": " + ThDigitalInputState(FieldValue("DIN 2")) : string.Empty;
    public string CardThHallLine => IsTh ? LanguageManager.GetString("BleShortHall") + ": " + ThHallState(FieldValue("Hall event")) : string.Empty;
    public string CardThDin1Indicator => IsTh ? LanguageManager.GetString("BleThInputOne") + " " + (ThDin1Closed ? "✓" : "✕") : string.Empty;
    public string CardThDin2Indicator => IsTh ? LanguageManager.GetString("BleThInputTwo") + " " + (ThDin2Closed ? "✓" : "✕") : string.Empty;
    public string CardThDin1Mark => ThDin1Closed ? "✓" : "✕";
    public string CardThDin2Mark => ThDin2Closed ? "✓" : "✕";
    /// <summary>
    /// Both DIN fields must be present, or the digital-input indicators are hidden.
    /// </summary>
    public bool HasThDigitalInputs => IsTh && FieldValue("DIN 1") is not null && FieldValue("DIN 2") is not null;
    /// <summary>
    /// Only the exact text "1" counts as closed, so a missing field shows the open mark.
    /// </summary>
    public bool ThDin1Closed => FieldValue("DIN 1") == "1";
    public bool ThDin2Closed => FieldValue("DIN 2") == "1";

    public bool IsDuCard => IsDu;
    public bool IsThCard => IsTh;
    public bool ShowsGenericTemperatureCard => !IsDu && !IsTh;
    public bool ShowsLevelCard => !IsDu && !IsTh;
    public double CardHeight => 256;
    public string CardDuModeLine => LanguageManager.GetString("BleFieldMode") + ": " + DuModeName(FieldValue("Mode"));
    public string CardTwModeLine => AdvTwMode is { } twMode
        ? LanguageManager.GetString(twMode.Rs485Mode switch
        {
            TwRs485Mode.Rs485Active => "BleModeRs485Active",
            TwRs485Mode.Frequency => "BleModeFrequency",
            _ => "BleModeRs485Passive"
        })
        : string.Empty;
    /// <summary>
    /// Inclinometer modes 11 and 12 show CardDuAxesLine instead of a reading line.
    /// </summary>
    public bool HasDuReadingLine => IsDu && FieldValue("Mode") is not ("11" or "12");
    public string CardDuReadingLine
    {
        get
        {
            var mode = FieldValue("Mode");
            // In rotation modes 4 and 5, an RPM of 1 or 2 is treated as a direction code. Any
            // other value is a signed speed: "-120" is shown as speed 120 with a counterclockwise
            // direction.
            if (mode is "4" or "5")
            {
                var rpm = FieldValue("RPM");
                if (rpm is "1" or "2") return LanguageManager.GetString("DuDirection") + ": " + RotationDirection(rpm, true);
                var speed = int.TryParse(rpm, out var value) ? Math.Abs(value).ToString() : rpm ?? "—";
                return $"{LanguageManager.GetString("DuRpm")}: {speed} · {LanguageManager.GetString("DuDirection")}: {RotationDirection(rpm, false)}";
            }
            if (mode is "11" or "12") return string.Empty;
            var eventState = FieldValue("Event");
            // Mode 7 shows the raw event value; other modes map 0 and 1 to localized states
            // through EventState.
            var eventText = mode == "7" ? eventState ?? "—" : EventState(eventState);
            return $"{LanguageManager.GetString("DuEvent")}: {eventText} · {LanguageManager.GetString("BleFieldAngle")}: {FieldValue("Angle") ?? "—"}";
        }
    }
    public string CardDuAxesLine => FieldValue("Mode") is "11" or "12"
        ? $"{LanguageManager.GetString("BleFieldRoll")}: {FieldValue("Roll") ?? "—"} · {LanguageManager.GetString("BleFieldPitch")}: {FieldValue("Pitch") ?? "—"}"
        : string.Empty;

    /// <summary>
    /// Thresholds are checked top-down, so -70 fails -67 but passes -78 and gives 2 bars. A null
    /// RSSI matches none of the tests and falls to 0.
    /// </summary>
    public int SignalBars => Rssi switch
    {
        >= -55 => 4,
        >= -67 => 3,
        >= -78 => 2,
        >= -90 => 1,
        _ => 0
    };

    public string SignalIconKey => $"IconSignal{SignalBars}";

    /// <summary>Parsed advertising mode.</summary>
    private TdMode? AdvMode
    {
        get
        {
            // TW sensors carry their mode in WM, which AdvTwMode reads. For other types, both the
            // Mode and Filtration/Therm fields must parse as bytes, or the result is null.
            if (IsWiredFls) return null;
            return byte.TryParse(FieldValue("Mode"), out var modeByte)
                && byte.TryParse(FieldValue("Filtration/Therm"), out var filtThermByte)
                ? TdMode.FromAdvertisingBytes(modeByte, filtThermByte)
                : null;
        }
    }

    /// <summary>
    /// WM is the field the parser builds from two advertising bytes, high byte first.
    /// </summary>
    private TwMode? AdvTwMode => IsWiredFls
        && int.TryParse(FieldValue("WM"), System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out var wm)
            ? TwMode.FromWm(wm)
            : null;

    /// <summary>
    /// TQ sensors report a Status field where other types report CNT. DU cards never show this
    /// line.
    /// </summary>
    public bool HasCnt => !IsDu && (IsTdq
        ? FieldValue("Status") is { Length: > 0 }
        : FieldValue("CNT") is { Length: > 0 });

    public string CardCntLine => IsTdq
        ? LanguageManager.GetString("BleFieldStatus") + ": " + FormatTdqStatus(FieldValue("Status"))
        : LanguageManager.GetString("CNT") + ": " + (FieldValue("CNT") ?? "—");
    /// <summary>True when the advertised mode bytes (TW: the WM field) could be read.</summary>
    public bool HasMode => IsWiredFls ? AdvTwMode is not null : AdvMode is not null;
    public string CardFiltrationLine => HasMode ? $"{LanguageManager.GetString("BleCardFilt")}: {(IsWiredFls ? AdvTwMode?.Filtration : AdvMode?.Filtration)}" : string.Empty;
    public string CardRangeLine => HasMode ? $"{LanguageManager.GetString("BleCardRange")}: 1-{(IsWiredFls ? AdvTwMode?.MaxLevel : AdvMode?.MaxLevel)}" : string.Empty;

    /// <summary>Thermal-compensation flag of the advertised mode.</summary>
    public bool ThermoOn => IsWiredFls ? AdvTwMode?.ThermalCompensation ?? false : AdvMode?.ThermalCompensation ?? false;
    public string CardThermoLine => HasMode ? $"{LanguageManager.GetString("BleCardThermo")}: {(ThermoOn ? "✓" : "✕")}" : string.Empty;

    /// <summary>
    /// Returns the first field whose label matches, ignoring case. It is null when there is no
    /// advertising data or no such field.
    /// </summary>
    private string? FieldValue(string label) =>
        Advertising?.Fields.FirstOrDefault(f => string.Equals(f.Label, label, StringComparison.OrdinalIgnoreCase))?.Value;

    private bool IsTdq => string.Equals(Advertising?.SensorTypeName, "TQ", StringComparison.OrdinalIgnoreCase);
    private bool IsDu => string.Equals(Advertising?.SensorTypeName, "DU", StringComparison.OrdinalIgnoreCase);
    private bool IsTh => string.Equals(Advertising?.SensorTypeName, "TH", StringComparison.OrdinalIgnoreCase);

    private static string DuModeName(string? mode) => mode switch
    {
        "0" => LanguageManager.GetString("DuModeTransport"),
        "4" => LanguageManager.GetString("DuModeVerticalRotation"),
        "5" => LanguageManager.GetString("DuModeHorizontalRotation"),
        "6" => LanguageManager.GetString("DuModeAngle"),
        "7" => LanguageManager.GetString("DuModeContainer"),
        "9" => LanguageManager.GetString("DuModeBucket"),
        "10" => LanguageManager.GetString("DuModePlow"),
        "11" => LanguageManager.GetString("DuModeHorizontalInclinometer"),
        "12" => LanguageManager.GetString("DuModeVerticalInclinometer"),
        _ => mode ?? "—"
    };

    /// <summary>
    /// In direction format, 1 means clockwise and any other nonzero value means counterclockwise.
    /// Otherwise the sign decides. Zero or non-numeric input gives a dash.
    /// </summary>
    private static string RotationDirection(string? value, bool directionFormat) =>
        int.TryParse(value, out var number) && number != 0
            ? directionFormat ? (number == 1 ? LanguageManager.GetString("DuClockwise") : LanguageManager.GetString("DuCounterclockwise")) : number > 0 ? LanguageManager.GetString("DuClockwise") : LanguageManager.GetString("DuCounterclockwise")
            : "—";

    private static string EventState(string? value) => value switch
    {
        "1" => LanguageManager.GetString("DuStatusActive"),
        "0" => LanguageManager.GetString("DuStatusInactive"),
        null => "—",
        var event_ => event_
    };

    /// <summary>
    /// Integer levels are formatted through FuelLevelStatus; any other non-blank text is shown as
    /// it is.
    /// </summary>
    private static string FormatLevel(string? value)
    {
        if (int.TryParse(value, System.Globalization.NumberStyles.Integer,
                         System.Globalization.CultureInfo.InvariantCulture, out var level))
            return FuelLevelStatus.FromLevel(level, false).LevelText;
        return string.IsNullOrWhiteSpace(value) ? "—" : value!;
    }

    /// <summary>TH humidity is encoded as tenths of a percent.</summary>
    private static string FormatThHumidity(string? value)
    {
        if (!int.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var raw))
            return string.IsNullOrWhiteSpace(value) ? "—" : value!;
        // For example, a raw value of 455 becomes "45.5 %".
        return (raw / 10.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " %";
    }

    private static string ThDigitalInputState(string? value) => value switch
    {
        "0" => LanguageManager.GetString("BleThCircuitOpen"),
        "1" => LanguageManager.GetString("BleThCircuitClosed"),
        _ => "—"
    };

    private static string ThHallState(string? value) => value switch
    {
        "1" => LanguageManager.GetString("BleThActive"),
        "0" => LanguageManager.GetString("BleThNotActive"),
        _ => "—"
    };

    // TDQ calibration rate: raw 10000 = 1.0; values 65001-65003 are status markers shown verbatim.
    private static string FormatCorrectionRate(string? value)
    {
        if (!int.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var raw))
            return string.IsNullOrWhiteSpace(value) ? "—" : value!;
        // For example, a raw 10250 becomes "1.0250", while 65002 is shown unchanged.
        return raw is >= 65001 and <= 65003
            ? raw.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : (raw / 10000.0).ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture);
    }

    // TDQ sensor status is an enabled toggle (1 = on, 0 = off).
    private static string FormatTdqStatus(string? value) => value switch
    {
        "1" => LanguageManager.GetString("BleTdqStatusOn"),
        "0" => LanguageManager.GetString("BleTdqStatusOff"),
        _ => string.IsNullOrWhiteSpace(value) ? "—" : value!
    };

    // BLE battery: raw values above 10 are tenths of a volt → " V" (3.8 V).
    private static string FormatBattery(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "—";
        // A raw "37" becomes "3.7 V". A value of 10 or less is kept as it is, and " V" is appended
        // unless it already contains a V.
        if (double.TryParse(value, System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out var raw) && raw > 10)
            return (raw / 10.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " V";
        return value.Contains('V', StringComparison.OrdinalIgnoreCase) ? value : value + " V";
    }

    private static string WithUnit(string? value, string unit)
    {
        if (string.IsNullOrWhiteSpace(value)) return "—";
        // The unit test ignores case, so a value that already carries the unit does not get it
        // twice.
        return value.Contains(unit, StringComparison.OrdinalIgnoreCase) ? value : value + unit;
    }

    // BLE firmware version: insert a "." between digits ("122" → "1.2.2"); already-dotted values pass through.
    private static string? FormatFirmware(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Only the digits are kept for joining, so "v12" becomes "1.2" and "122" becomes "1.2.2".
        var digits = new string(value!.Where(char.IsDigit).ToArray());
        // A single digit, or any value that already contains a dot, is returned unchanged.
        if (digits.Length <= 1 || value.Contains('.', StringComparison.Ordinal)) return value;
        return string.Join(".", digits.ToCharArray());
    }

    /// <summary>
    /// Set once at creation; CardMac formats it for display.
    /// </summary>
    public string DeviceId { get; init; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;
}
