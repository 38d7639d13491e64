/*
 * Turns a text stream of comma-separated records into typed messages. BleGaLineAccumulator cuts
 * incoming chunks into complete lines. BleGaParser.TryParse splits each line into a command column
 * and name:type:value fields converted by their declared type. BleGaMessage gives case-insensitive
 * lookups that fall back to parsing the raw text.
 */
using System.Globalization;
using System.Text;

namespace ValraDor.Modules;

public sealed class BleGaField
{
    public string Name { get; init; } = string.Empty;
    public BleGaValueType Type { get; init; } = BleGaValueType.Raw;
    public string RawValue { get; init; } = string.Empty;
    public object? Value { get; init; }
    public bool IsMalformed { get; init; }
    /// <summary>
    /// Doubles show at most three decimals, so 12.34567 prints 12.346. A Hex field holds an int and
    /// prints in decimal, so 1F shows as 31.
    /// </summary>
    public string DisplayValue => Value switch
    {
        double number => number.ToString("0.###", CultureInfo.InvariantCulture),
        int number => number.ToString(CultureInfo.InvariantCulture),
        _ => RawValue
    };
}

public sealed class BleGaMessage
{
    public string Command { get; init; } = string.Empty;
    public IReadOnlyDictionary<string, BleGaField> Fields { get; init; } =
        new Dictionary<string, BleGaField>(StringComparer.OrdinalIgnoreCase);
    public bool IsSuccess => string.Equals(Command, "AGA", StringComparison.OrdinalIgnoreCase);

    public bool TryGetField(string name, out BleGaField field)
        => Fields.TryGetValue(name, out field!);

    public string? GetString(string name)
        => TryGetField(name, out var field) ? field.DisplayValue : null;

    /// <summary>
    /// Uses the typed int when there is one, otherwise parses RawValue as decimal. An Integer field
    /// stored as the double 3.5 therefore gives null.
    /// </summary>
    public int? GetInteger(string name)
    {
        if (!TryGetField(name, out var field)) return null;
        if (field.Value is int integer) return integer;
        return int.TryParse(field.RawValue, NumberStyles.Integer,
            CultureInfo.InvariantCulture, out var parsed) ? parsed : null;
    }

    /// <summary>
    /// Parses RawValue when Value is not a double, so an Integer field of 7 gives 7.0 and a Hex
    /// field of 1F gives null.
    /// </summary>
    public double? GetFloat(string name)
    {
        if (!TryGetField(name, out var field)) return null;
        if (field.Value is double number) return number;
        return double.TryParse(field.RawValue, NumberStyles.Float,
            CultureInfo.InvariantCulture, out var parsed) ? parsed : null;
    }
}

public sealed class BleGaLineAccumulator
{
    private readonly StringBuilder _buffer = new();

    /// <summary>
    /// Keeps an unterminated tail in _buffer across calls. Each CR or LF ends a line, and empty
    /// lines, such as between CR and LF, are dropped: appending ab and then c\r\n returns nothing,
    /// then abc.
    /// </summary>
    public IReadOnlyList<string> Append(string text)
    {
        var lines = new List<string>();
        foreach (var character in text)
        {
            if (character == '\r' || character == '\n')
            {
                if (_buffer.Length > 0)
                {
                    lines.Add(_buffer.ToString());
                    _buffer.Clear();
                }
            }
            else
            {
                _buffer.Append(character);
            }
        }
        return lines;
    }

    /// <summary>
    /// Drops any partial line so it is not joined to the next Append's text.
    /// </summary>
    public void Clear() => _buffer.Clear();
}

public static class BleGaParser
{
    public static BleGaMessage? TryParse(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return null;
        // Empty columns from doubled commas are removed. A later field with a name already seen
        // replaces the earlier one.
        var columns = line.Trim().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (columns.Length == 0) return null;

        var fields = new Dictionary<string, BleGaField>(StringComparer.OrdinalIgnoreCase);
        for (var index = 1; index < columns.Length; index++)
        {
            var field = ParseField(columns[index]);
            fields[field.Name] = field;
        }
        return new BleGaMessage { Command = columns[0], Fields = fields };
    }

    private static BleGaField ParseField(string token)
    {
        // At most three pieces are taken, so colons inside the value stay there: a:b:c:d gives the
        // value c:d.
        var parts = token.Split(':', 3, StringSplitOptions.None);
        // A token without two colons, or with a blank name, is kept whole as both name and raw
        // value.
        if (parts.Length != 3 || string.IsNullOrWhiteSpace(parts[0]))
        {
            return new BleGaField { Name = token, RawValue = token, IsMalformed = true };
        }

        var name = parts[0].Trim();
        var typeText = parts[1].Trim();
        var rawValue = parts[2].Trim();
        // A type that is not an integer naming a BleGaValueType member still yields a field,
        // marked malformed.
        if (!int.TryParse(typeText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var typeNumber) ||
            !Enum.IsDefined(typeof(BleGaValueType), typeNumber))
        {
            return new BleGaField { Name = name, RawValue = rawValue, IsMalformed = true };
        }

        var type = (BleGaValueType)typeNumber;
        object? typed = null;
        var malformed = false;
        // Types with no case below, such as Raw, leave Value null without being malformed, so they
        // display their raw text.
        switch (type)
        {
            case BleGaValueType.Hex when int.TryParse(
                rawValue, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var hex):
                typed = hex;
                break;
            case BleGaValueType.Hex:
                malformed = true;
                break;
            case BleGaValueType.Integer when int.TryParse(
                rawValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var integer):
                typed = integer;
                break;
            // Integer text that is not an int but is numeric, such as 3.5, keeps the double rather
            // than being marked malformed.
            case BleGaValueType.Integer when double.TryParse(
                rawValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var actualInteger):
                typed = actualInteger;
                break;
            case BleGaValueType.Integer:
                malformed = true;
                break;
            case BleGaValueType.Float when double.TryParse(
                rawValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var number):
                typed = number;
                break;
            case BleGaValueType.Float:
                malformed = true;
                break;
            case BleGaValueType.String:
                typed = rawValue;
                break;
        }

        return new BleGaField
        {
            Name = name,
            Type = type,
            RawValue = rawValue,
            Value = typed,
            IsMalformed = malformed
        };
    }
}
