/*
 * Parses the tracker's version answer into model, firmware and firmware date, and checks a model
 * against a fixed set of codes and prefixes; the parsed Model can be passed to IsSupportedModel.
 */
using System;
using System.Globalization;

namespace ValraDor.Modules;

public readonly record struct RcsTrackerInfo(
    string Model,
    string FirmwareVersion,
    string FirmwareDateText,
    DateTime FirmwareDate)
{
    public static readonly DateTime MinimumFirmwareDate = new(2026, 8, 6);
    private const string ResponsePrefix = "*#V:";
    private const string FirmwareDateFormat = "dd.MM.yy";

    public static bool TryParse(string? response, out RcsTrackerInfo info)
    {
        info = default;
        if (string.IsNullOrWhiteSpace(response))
        {
            return false;
        }

        // Whitespace is trimmed first, then NUL, CR and LF, so padding and line endings never
        // reach the prefix check, which ignores case.
        var normalized = response.Trim().Trim('\0', '\r', '\n');
        if (!normalized.StartsWith(ResponsePrefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Fields are colon-separated: parts 1 to 3 are model, firmware and date text; at least
        // five parts are required though the fifth is never read, and a colon inside a field
        // shifts the later ones.
        var parts = normalized.Split(':');
        if (parts.Length < 5)
        {
            return false;
        }

        var model = parts[1].Trim();
        var firmware = parts[2].Trim();
        var firmwareDateText = parts[3].Trim();
        // Any empty field or a date not in exact two-digit day.month.year form fails the whole
        // parse, leaving info at default.
        if (model.Length == 0 || firmware.Length == 0 || firmwareDateText.Length == 0 ||
            !DateTime.TryParseExact(
                firmwareDateText,
                FirmwareDateFormat,
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var firmwareDate))
        {
            return false;
        }

        info = new RcsTrackerInfo(model, firmware, firmwareDateText, firmwareDate.Date);
        return true;
    }

    /// <summary>
    /// Inclusive: firmware dated exactly on the minimum counts as current.
    /// </summary>
    public bool IsFirmwareCurrent => FirmwareDate >= MinimumFirmwareDate;
}

public static class RcsTrackerCompatibility
{
    public static bool IsSupportedModel(string? model)
    {
        // After normalization "s-2015" becomes "2015": four characters, not in the explicit list,
        // last character a digit and starting with "201", so it is supported; "201A" fails the
        // digit check.
        var normalized = NormalizeModel(model);
        if (normalized.Length != 4)
        {
            return false;
        }

        switch (normalized)
        {
            case "2433":
            case "2435":
            case "2437":
            case "2613":
            case "2651":
            case "2653":
            case "4751":
            case "4753":
                return true;
        }

        if (normalized[3] is < '0' or > '9')
        {
            return false;
        }

        return normalized.StartsWith("201", StringComparison.Ordinal)
               || normalized.StartsWith("241", StringComparison.Ordinal)
               || normalized.StartsWith("401", StringComparison.Ordinal)
               || normalized.StartsWith("451", StringComparison.Ordinal)
               || normalized.StartsWith("453", StringComparison.Ordinal);
    }

    private static string NormalizeModel(string? model)
    {
        string normalized = model?.Trim().ToUpperInvariant() ?? string.Empty;
        if (normalized.StartsWith("S-", StringComparison.Ordinal))
        {
            normalized = normalized[2..];
        }
        return normalized;
    }
}
