/*
 * Holds a tank calibration table of level and liters pairs as editable text rows. It converts the
 * table to and from a BLE message, CSV text and a fixed sensor layout of RowCount rows. TryRead is
 * the single parse rule that validity checks, export and conversion share. Sensor paths pad to
 * RowCount with "0" rows, while session paths accept any row count and add no padding.
 * TryConvertLevel interpolates liters for a level from the parsed rows.
 */
using Avalonia.Data;
using Avalonia.Data.Converters;
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace ValraDor.Modules;

/// <summary>
/// Keeps both fields as raw text so that incomplete or invalid input can stay on screen.
/// </summary>
public sealed class TdTankTableRow : ObservableObject
{
    private int _index;
    private bool _isCurrent;
    private string _level = string.Empty;
    private string _liters = string.Empty;

    public int Index
    {
        get => _index;
        set => SetProperty(ref _index, value);
    }

    public bool IsCurrent
    {
        get => _isCurrent;
        set => SetProperty(ref _isCurrent, value);
    }

    public string Level
    {
        get => _level;
        set
        {
            // IsValid has no backing field, so a change to either text must raise its notification
            // too.
            if (SetProperty(ref _level, value))
            {
                OnPropertyChanged(nameof(IsValid));
            }
        }
    }

    public string Liters
    {
        get => _liters;
        set
        {
            if (SetProperty(ref _liters, value))
            {
                OnPropertyChanged(nameof(IsValid));
            }
        }
    }

    public bool IsValid => TryRead(out _, out _);

    /// <summary>
    /// A row counts as used when either field has text, even if the other is blank and TryRead
    /// therefore fails.
    /// </summary>
    public bool HasInput => !string.IsNullOrWhiteSpace(Level) || !string.IsNullOrWhiteSpace(Liters);

    /// <summary>
    /// Fields are trimmed and read as invariant integers. " 12 " parses, while "1.5" and "-1" fail,
    /// and negative values return false even after a successful parse.
    /// </summary>
    public bool TryRead(out int level, out int liters)
    {
        var parsedLevel = int.TryParse(Level.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out level);
        var parsedLiters = int.TryParse(Liters.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out liters);
        return parsedLevel && parsedLiters && level >= 0 && liters >= 0;
    }
}

public static class TdTankTable
{
    public const int RowCount = 50;
    public const int SegmentSize = 5;
    public const int SegmentCount = RowCount / SegmentSize;
    /// <summary>
    /// The header is optional on import. It must match a whole trimmed line, ignoring case, and
    /// ToCsv never writes it.
    /// </summary>
    public const string CsvHeader = "Level, liters";
    /// <summary>
    /// Empty fields are dropped, so "12, 40" and "12;40" both yield exactly two fields.
    /// </summary>
    private static readonly char[] CsvSeparators = { ',', ';', '\t', ' ' };

    public static IReadOnlyList<TdTankTableRow> EmptyRows()
    {
        return Enumerable.Range(1, RowCount).Select(index => new TdTankTableRow { Index = index }).ToList();
    }

    /// <summary>
    /// Reads keys FL1..FL50 for levels and FT1..FT50 for liters, keeping the values unparsed. If
    /// any GetString returns null, the whole table is null rather than partial.
    /// </summary>
    public static IReadOnlyList<TdTankTableRow>? FromMessage(BleGaMessage? message)
    {
        if (message == null)
        {
            return null;
        }

        var rows = new List<TdTankTableRow>();
        for (var index = 1; index <= RowCount; index++)
        {
            var level = message.GetString($"FL{index}");
            var liters = message.GetString($"FT{index}");
            if (level == null || liters == null)
            {
                return null;
            }

            rows.Add(new TdTankTableRow { Index = index, Level = level, Liters = liters });
        }

        return rows;
    }

    public static bool AllRowsValid(IReadOnlyList<TdTankTableRow> rows)
    {
        return rows.Count == RowCount && rows.All(row => row.TryRead(out _, out _));
    }

    public static bool AllRowsValidForSession(IReadOnlyList<TdTankTableRow> rows)
    {
        return rows.Count > 0 && rows.All(row => row.TryRead(out _, out _));
    }

    /// <summary>
    /// Blank rows are ignored, but at least one row must hold input and every used row must parse.
    /// </summary>
    public static bool HasUsableRows(IReadOnlyList<TdTankTableRow> rows)
    {
        var usedRows = rows.Where(row => row.HasInput).ToList();
        return usedRows.Count > 0 && usedRows.All(row => row.TryRead(out _, out _));
    }

    /// <summary>
    /// Rows are matched by Index, not by position, and the first row with a given Index wins.
    /// Missing, blank or invalid rows become 0 and 0, and numbers are rewritten, so " 007" becomes
    /// "7".
    /// </summary>
    public static IReadOnlyList<TdTankTableRow> PadForSensor(IReadOnlyList<TdTankTableRow> rows)
    {
        var padded = new List<TdTankTableRow>();
        for (var index = 1; index <= RowCount; index++)
        {
            var row = rows.FirstOrDefault(row => row.Index == index);
            var level = 0;
            var liters = 0;
            if (row?.HasInput == true && !row.TryRead(out level, out liters))
            {
                level = 0;
                liters = 0;
            }

            padded.Add(new TdTankTableRow
            {
                Index = index,
                Level = level.ToString(CultureInfo.InvariantCulture),
                Liters = liters.ToString(CultureInfo.InvariantCulture),
            });
        }

        return padded;
    }

    public static string ToCsv(IReadOnlyList<TdTankTableRow> rows)
    {
        var csv = new StringBuilder();
        // This is the 1-based list position of the last row with input, or 0 when no row has
        // input.
        var lastUsedIndex = rows
            .Select((row, offset) => new { row, offset })
            .Where(item => item.row.HasInput)
            .Select(item => item.offset + 1)
            .DefaultIfEmpty(0)
            .Max();

        // Trailing zero rows are padding and are not exported.
        var paddedRows = PadForSensor(rows);
        // For example, with input in positions 1 to 3 where row 3 reads 0 and 0, only rows 1 and 2
        // are exported. Zero rows before the last non-zero row are still written.
        while (lastUsedIndex > 0 && paddedRows[lastUsedIndex - 1].TryRead(out var level, out var liters)
               && level == 0 && liters == 0)
        {
            lastUsedIndex--;
        }

        foreach (var row in paddedRows.Take(lastUsedIndex))
        {
            if (row.TryRead(out var csvLevel, out var csvLiters))
            {
                csv.Append(csvLevel.ToString(CultureInfo.InvariantCulture))
                    .Append(", ")
                    .AppendLine(csvLiters.ToString(CultureInfo.InvariantCulture));
            }
        }

        return csv.ToString();
    }

    public static string ToSessionCsv(IReadOnlyList<TdTankTableRow> rows)
    {
        // Only valid rows are written, without padding to the sensor's row count.
        var csv = new StringBuilder();
        foreach (var row in rows)
        {
            if (row.TryRead(out var level, out var liters))
            {
                csv.Append(level.ToString(CultureInfo.InvariantCulture))
                    .Append(", ")
                    .AppendLine(liters.ToString(CultureInfo.InvariantCulture));
            }
        }

        return csv.ToString();
    }

    public static bool TryParseCsv(
        string text,
        out IReadOnlyList<TdTankTableRow> rows,
        out string errorKey)
    {
        // Accepts at most RowCount data lines and pads the result with zero rows up to RowCount.
        return TryParseCsv(text, RowCount, padToSensorRows: true, out rows, out errorKey);
    }

    public static bool TryParseSessionCsv(
        string text,
        out IReadOnlyList<TdTankTableRow> rows,
        out string errorKey)
    {
        // Accepts any number of lines and adds no padding.
        return TryParseCsv(text, int.MaxValue, padToSensorRows: false, out rows, out errorKey);
    }

    /// <summary>
    /// Converts a raw level to liters by linear interpolation between the
    /// table's points, extrapolating along the nearest edge segment outside
    /// the table's range.
    /// </summary>
    /// <param name="rows">The table rows. Of points with the same level only
    /// the last one after sorting is used.</param>
    /// <param name="level">The raw level to convert.</param>
    /// <param name="converted">Liters rounded to one decimal, midpoints away from zero.</param>
    public static bool TryConvertLevel(
        IReadOnlyList<TdTankTableRow> rows,
        double level,
        out double converted)
    {
        converted = level;

        // Build a sorted list of (X = raw, Y = liters) pairs.
        var points = new List<(double X, double Y)>();
        // Rows with input that fails TryRead are skipped without an error.
        foreach (var row in rows.Where(row => row.HasInput))
        {
            if (row.TryRead(out var rawLevel, out var rowLiters))
            {
                points.Add((rawLevel, rowLiters));
            }
        }

        // Sorting by liters as the second key means the largest liters value wins among equal
        // levels. For example, (10,35) and (10,40) keep 40.
        points = points.OrderBy(point => point.X).ThenBy(point => point.Y).ToList();
        // When this returns false, converted is left as the raw level.
        if (points.Count < 2)
        {
            return false;
        }

        // Points with the same level are merged into one so the slope
        // calculation does not divide by zero.
        var collapsed = new List<(double X, double Y)>();
        foreach (var point in points)
        {
            var previous = collapsed.Count == 0 ? ((double X, double Y)?)null : collapsed[^1];
            if (previous == null || Math.Abs(point.X - previous.Value.X) > 1e-9)
            {
                collapsed.Add((point.X, point.Y));
            }
            else
            {
                collapsed[^1] = (point.X, point.Y);
            }
        }

        if (collapsed.Count < 2)
        {
            return false;
        }

        var a = collapsed[0];
        var b = collapsed[1];
        // Stops at the first segment whose upper level exceeds the input. Below the first point
        // the first segment is used, and at or past the last point the last segment is used. With
        // points (0,0), (10,100) and (20,150), level 15 gives 100 + 5*5 = 125, and level 25 gives
        // 175.
        for (var index = 0; index < collapsed.Count - 1; index++)
        {
            a = collapsed[index];
            b = collapsed[index + 1];
            if (level < b.X)
            {
                break;
            }
        }

        // Linear interpolation between the two surrounding sample points.
        // Outside the range we extrapolate along the nearest edge segment.
        var denominator = b.X - a.X;
        if (Math.Abs(denominator) < 1e-9)
        {
            return false;
        }

        var slope = (b.Y - a.Y) / denominator;
        converted = Math.Round(
            a.Y + (level - a.X) * slope,
            1,
            MidpointRounding.AwayFromZero);
        return true;
    }

    /// <summary>
    /// Returns "BleTankTableImportInvalid" for empty text or a bad line, and
    /// "BleTankTableImportRowCount" when the data lines fall outside 1..maxRows. A lone header line
    /// therefore counts as a row-count error. On failure, rows stays empty.
    /// </summary>
    private static bool TryParseCsv(
        string text,
        int maxRows,
        bool padToSensorRows,
        out IReadOnlyList<TdTankTableRow> rows,
        out string errorKey)
    {
        rows = Array.Empty<TdTankTableRow>();
        errorKey = string.Empty;
        var lines = text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .ToArray();
        if (lines.Length == 0)
        {
            errorKey = "BleTankTableImportInvalid";
            return false;
        }

        var hasHeader = string.Equals(lines[0], CsvHeader, StringComparison.OrdinalIgnoreCase);
        var rowCount = lines.Length - (hasHeader ? 1 : 0);
        if (rowCount < 1 || rowCount > maxRows)
        {
            errorKey = "BleTankTableImportRowCount";
            return false;
        }

        var importedRows = new List<TdTankTableRow>();
        for (var lineIndex = hasHeader ? 1 : 0; lineIndex < lines.Length; lineIndex++)
        {
            var fields = lines[lineIndex].Split(CsvSeparators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // Each line needs exactly two non-negative integers. "12;40" passes, while "12, 40, 7"
            // and "12.5, 40" fail.
            if (fields.Length != 2
                || !int.TryParse(fields[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var level)
                || !int.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var liters)
                || level < 0
                || liters < 0)
            {
                errorKey = "BleTankTableImportInvalid";
                return false;
            }

            importedRows.Add(new TdTankTableRow
            {
                Index = importedRows.Count + 1,
                Level = level.ToString(CultureInfo.InvariantCulture),
                Liters = liters.ToString(CultureInfo.InvariantCulture),
            });
        }

        while (padToSensorRows && importedRows.Count < RowCount)
        {
            importedRows.Add(new TdTankTableRow
            {
                Index = importedRows.Count + 1,
                Level = "0",
                Liters = "0"
            });
        }

        rows = importedRows;
        return true;
    }
}
