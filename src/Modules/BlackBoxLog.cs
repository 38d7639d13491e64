/*
 * Turns data-logger archives into timestamped entries and back. TryParseDownload reads the
 * device's block lines, TryParseCsv reads saved CSV, ToCsv writes what TryParseCsv accepts, and
 * SplitSegments groups entries into runs separated by gaps. Entries carry a Level and, for
 * multi-column data, a case-insensitive map of named channels. Each block's records are spaced
 * RecordInterval apart and end at the block's header time.
 */
using System.Globalization;

namespace ValraDor.Modules;

/// <summary>
/// Channels starts as a map holding only the Level. Records built with other channels replace that
/// map, so ValueFor("Level") then returns null unless the new map has that key.
/// </summary>
public sealed record BlackBoxLogEntry(DateTimeOffset Timestamp, double Level)
{
	public IReadOnlyDictionary<string, double?> Channels { get; init; } =
		new Dictionary<string, double?>(StringComparer.OrdinalIgnoreCase)
		{
			["Level"] = Level
		};

	public double? ValueFor(string channel) =>
		Channels.TryGetValue(channel, out var value) ? value : null;
}

public sealed class BlackBoxLogSegment
{
	public BlackBoxLogSegment(int index, IReadOnlyList<BlackBoxLogEntry> entries)
	{
		Index = index;
		Entries = entries;
	}

	public int Index { get; }
	public IReadOnlyList<BlackBoxLogEntry> Entries { get; }
	/// <summary>
	/// An empty segment reports MinValue for both ends instead of throwing.
	/// </summary>
	public DateTimeOffset Start => Entries.Count == 0 ? DateTimeOffset.MinValue : Entries[0].Timestamp;
	public DateTimeOffset End => Entries.Count == 0 ? DateTimeOffset.MinValue : Entries[^1].Timestamp;
	public int Count => Entries.Count;
}

public sealed class BlackBoxDownload
{
	/// <summary>
	/// Taken from the TR/SR stats line when one is present, otherwise set to the number of parsed
	/// blocks.
	/// </summary>
	public int TotalBlocks { get; init; }
	public int SentBlocks { get; init; }
	public IReadOnlyList<string> Lines { get; init; } = Array.Empty<string>();
	public IReadOnlyList<BlackBoxLogEntry> Entries { get; init; } =
		Array.Empty<BlackBoxLogEntry>();
}

public sealed record BlackBoxDownloadProgress(int ReceivedBlocks, int ExpectedBlocks);

public static class BlackBoxLog
{
    /// <summary>
    /// Thirty records two minutes apart make one block span an hour, so the 720-block maximum
    /// covers 30 days.
    /// </summary>
    public static readonly TimeSpan RecordInterval = TimeSpan.FromMinutes(2);
    public static readonly TimeSpan SegmentGap = TimeSpan.FromMinutes(30);
    public const int MaxBlocks = 720;
    public const int RecordsPerBlock = 30;
    /// <summary>
    /// Day and month may lack a leading zero. ToCsv writes the first form.
    /// </summary>
    private static readonly string[] DateFormats =
    [
        "dd.MM.yyyy HH:mm:ss", "d.MM.yyyy HH:mm:ss",
        "dd.M.yyyy HH:mm:ss", "d.M.yyyy HH:mm:ss"
    ];

    /// <summary>
    /// Negative parts count as zero, and the result stays within 1..MaxBlocks. For example, 2 days
    /// and 5 hours give 53 blocks, 0 and 0 give 1, and all gives 720.
    /// </summary>
    public static int BlocksForRange(bool all, int days, int hours)
        => all ? MaxBlocks : Math.Clamp(Math.Max(0, days) * 24 + Math.Max(0, hours), 1, MaxBlocks);

    /// <summary>
    /// Parses a downloaded archive: a "TR:..,SR:.." line declares the block counts and every
    /// "L:" line is one block of records. A block that cannot be parsed, or a block count that
    /// does not match the declared sent count, fails the whole download.
    /// </summary>
    public static bool TryParseDownload(
        IEnumerable<string> lines,
        out BlackBoxDownload download,
        out string errorKey,
        bool allowMultiColumn = false)
    {
        // Only blank lines are dropped. The kept lines stay untrimmed in Lines, while each one is
        // trimmed for matching.
        List<string> source = lines.Where(line => !string.IsNullOrWhiteSpace(line)).ToList();
        List<BlackBoxLogEntry> entriesOut = [];
        int? declaredTotal = null;
        int? declaredSent = null;
        int parsedBlocks = 0;

        foreach (string line in source)
        {
            string t = line.Trim();
            // A later stats line overrides an earlier one.
            if (TryParseStats(t, out int total, out int sent))
            {
                declaredTotal = total;
                declaredSent = sent;
                continue;
            }

            // Lines that are neither stats nor blocks are ignored.
            if (!t.StartsWith("L:", StringComparison.OrdinalIgnoreCase))
                continue;
            if (!TryParseBlock(t, entriesOut, allowMultiColumn))
            {
                errorKey = "BleBlackBoxInvalidFile";
                download = new BlackBoxDownload();
                return false;
            }
            parsedBlocks++;
        }

        // A transfer must contain as many blocks as it declares it sent.
        if (declaredSent is int transmitted && parsedBlocks != transmitted)
        {
            errorKey = "BleBlackBoxInvalidFile";
            download = new BlackBoxDownload();
            return false;
        }

        // Chronological order, not block order.
        entriesOut.Sort((left, right) => left.Timestamp.CompareTo(right.Timestamp));

        download = new BlackBoxDownload
        {
            Lines = source,
            Entries = entriesOut,
            TotalBlocks = declaredTotal ?? parsedBlocks,
            SentBlocks = declaredSent ?? parsedBlocks
        };
        // A well-formed file with no records still fails with the empty-file key, but the download
        // keeps its lines and counts.
        errorKey = entriesOut.Count == 0 ? "BleBlackBoxEmptyFile" : string.Empty;
        return entriesOut.Count > 0;
    }

    public static bool TryParseCsv(string text, out IReadOnlyList<BlackBoxLogEntry> entries, out string errorKey)
    {
        List<BlackBoxLogEntry> parsed = [];
        // Splitting on both CR and LF with empty entries removed handles both line-ending styles,
        // and one bad row fails the whole file.
        foreach (string raw in text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            string line = raw.Trim();
            // Header rows in either slash style are skipped wherever they appear.
            if (line.Length == 0 || line.StartsWith("Date\\time", StringComparison.OrdinalIgnoreCase) ||
                line.StartsWith("Date/time", StringComparison.OrdinalIgnoreCase))
                continue;
            string[] parts = line.Split(',', StringSplitOptions.TrimEntries);
            // A channel row may leave the second cell empty, as ToCsv does for a record without a
            // temperature; its level is then 0.
            if (parts.Length < 2 ||
                !DateTime.TryParseExact(parts[0], DateFormats, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeLocal, out DateTime time) ||
                !(double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double level) ||
                  parts.Length > 2 && parts[1].Length == 0))
            {
                entries = [];
                errorKey = "BleBlackBoxInvalidFile";
                return false;
            }
            // The date is parsed as local time, so the offset comes from the machine's time zone.
            BlackBoxLogEntry entry = new(new DateTimeOffset(time), level);
            if (parts.Length > 2)
            {
                // Multi-column rows carry the channels in this fixed order after the timestamp.
                Dictionary<string, double?> channels = new(StringComparer.OrdinalIgnoreCase);
                // Cells map by position, so the second cell is Temperature. Cells that do not
                // parse as numbers, such as empty ones, are left out, and the new map has no Level
                // key.
                string[] ordered = ["Temperature", "Pressure", "Lux", "Humidity", "Hall", "DIN 1", "DIN 2"];
                for (int i = 1; i < parts.Length && i - 1 < ordered.Length; i++)
                {
                    if (double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                        channels[ordered[i - 1]] = value;
                }
                entry = entry with { Channels = channels };
            }
            parsed.Add(entry);
        }
        // Sorted so callers get chronological entries whatever the row order in the file.
        parsed.Sort((left, right) => left.Timestamp.CompareTo(right.Timestamp));
        entries = parsed;
        errorKey = parsed.Count == 0 ? "BleBlackBoxEmptyFile" : string.Empty;
        return parsed.Count > 0;
    }

    /// <summary>
    /// Writes the log as CSV: one row per entry with its local time and either the level alone
    /// or, when any entry has channels other than the level, the channel columns in a fixed order.
    /// </summary>
    public static string ToCsv(IEnumerable<BlackBoxLogEntry> entries)
    {
        List<BlackBoxLogEntry> ordered = [.. entries.OrderBy(entry => entry.Timestamp)];
        // Channel mode applies to the whole file if any entry has a key other than Level. Entries
        // that lack some channel get empty cells.
        bool hasChannels = ordered.Any(entry => entry.Channels.Keys.Any(key =>
            !string.Equals(key, "Level", StringComparison.OrdinalIgnoreCase)));
        System.Text.StringBuilder builder = new();
        if (!hasChannels)
        {
            builder.AppendLine("Date\\time, level");
        }
        else
        {
            string[] channels = ["Temperature", "Pressure", "Lux", "Humidity", "Hall", "DIN 1", "DIN 2"];
            builder.AppendLine("Date\\time, " + string.Join(", ", channels));
        }
        foreach (BlackBoxLogEntry entry in ordered)
        {
            // Written in local time with the first DateFormats pattern, so TryParseCsv reads it
            // back.
            builder.Append(entry.Timestamp.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture));
            if (!hasChannels)
            {
                builder.Append(", ");
                // Keeps up to three decimals: 3.14159 becomes 3.142 and 21.5 stays 21.5.
                builder.AppendLine(entry.Level.ToString("0.###", CultureInfo.InvariantCulture));
            }
            else
            {
                foreach (string channel in new[] { "Temperature", "Pressure", "Lux", "Humidity", "Hall", "DIN 1", "DIN 2" })
                {
                    builder.Append(", ");
                    builder.Append(entry.ValueFor(channel)?.ToString("0.###", CultureInfo.InvariantCulture) ?? string.Empty);
                }
                builder.AppendLine();
            }
        }
        return builder.ToString();
    }

    /// <summary>
    /// Starts a new group when the gap between consecutive entries exceeds SegmentGap, so entries
    /// at 10:00, 10:02 and 11:00 form two segments. The list is reversed so the latest segment gets
    /// Index 1. Empty input gives an empty list.
    /// </summary>
    public static IReadOnlyList<BlackBoxLogSegment> SplitSegments(IEnumerable<BlackBoxLogEntry> entries)
    {
        List<BlackBoxLogEntry> ordered = [.. entries.OrderBy(entry => entry.Timestamp)];
        List<List<BlackBoxLogEntry>> grouped = [];
        List<BlackBoxLogEntry> current = [];
        foreach (BlackBoxLogEntry entry in ordered)
        {
            if (current.Count > 0 && entry.Timestamp - current[^1].Timestamp > SegmentGap)
            {
                grouped.Add(current);
                current = [];
            }
            current.Add(entry);
        }
        if (current.Count > 0) grouped.Add(current);

        grouped.Reverse();
        return grouped.Select((group, index) => new BlackBoxLogSegment(index + 1, group)).ToList();
    }

    private static bool TryParseStats(string line, out int total, out int sent)
    {
        total = 0;
        sent = 0;
        // The first two comma-separated tokens must be the TR and SR fields; any further tokens
        // are ignored.
        string[] parts = line.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2)
            return false;
        return TryParseTypedInt(parts[0], "TR", out total) && TryParseTypedInt(parts[1], "SR", out sent);
    }

    /// <summary>
    /// Every part is validated before anything is appended, so a false return leaves entries
    /// unchanged.
    /// </summary>
    internal static bool TryParseBlock(string line, List<BlackBoxLogEntry> entries, bool allowMultiColumn,
        int? columnsOverride = null)
    {
        // Empty tokens are removed, so trailing or doubled commas do not count as values.
        string[] parts = line.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2)
            return false;

        // The header has four colon-separated fields; the last is the Unix time of the block's
        // last record.
        string[] header = parts[0].Split(':', StringSplitOptions.TrimEntries);
        // A header without exactly four fields, with a tag other than L, or with a non-integer
        // time rejects the block. The middle two fields are not checked.
        if (header.Length != 4 ||
            !string.Equals(header[0], "L", StringComparison.OrdinalIgnoreCase) ||
            !long.TryParse(header[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out long epoch))
            return false;

        // Any value that is not an integer rejects the block, as does a count outside 1 to 210.
        List<int> values = [];
        for (int i = 1; i < parts.Length; i++)
        {
            if (!int.TryParse(parts[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
                return false;
            values.Add(value);
        }
        if (values.Count is < 1 or > 210)
            return false;

        DateTimeOffset start = DateTimeOffset.FromUnixTimeSeconds(epoch);
        // With allowMultiColumn, a count divisible by 6 wins over 5. So 30 values form five
        // 6-column records, 25 values form five 5-column records, and 7 values stay single-column.
        // columnsOverride bypasses both checks.
        int groupSize = columnsOverride ?? ((allowMultiColumn && values.Count > 1 && values.Count % 5 == 0) ? 5 : 1);
        if (!columnsOverride.HasValue && allowMultiColumn && values.Count > 1 && values.Count % 6 == 0)
            groupSize = 6;
        if (groupSize == 1)
        {
            // Records run backwards from the header time, so 30 values end at the header time and
            // start 58 minutes earlier.
            DateTimeOffset blockStart = start - TimeSpan.FromTicks(RecordInterval.Ticks * (values.Count - 1));
            for (int i = 0; i < values.Count; i++)
            {
                entries.Add(new BlackBoxLogEntry(blockStart + TimeSpan.FromTicks(RecordInterval.Ticks * i), values[i]));
            }
            return true;
        }
        // Values after the last full group are dropped; leftovers can only occur with
        // columnsOverride.
        int groupCount = values.Count / groupSize;
        DateTimeOffset tailStart = start - TimeSpan.FromTicks(RecordInterval.Ticks * (groupCount - 1));
        string[] channels = ["Temperature", "Pressure", "Lux", "Humidity", "Hall"];
        for (int group = 0; group < groupCount; group++)
        {
            Dictionary<string, double?> record = new(StringComparer.OrdinalIgnoreCase);
            // Temperature and Humidity are stored in tenths, so a raw 215 becomes 21.5. Pressure,
            // Lux and Hall are kept as they are.
            for (int offset = 0; offset < Math.Min(5, groupSize); offset++)
                record[channels[offset]] = values[group * groupSize + offset] / (offset is 0 or 3 ? 10.0 : 1.0);
            if (groupSize == 6)
            {
                // The sixth value is a bit field: bit 0x40 gives DIN 1 and bit 0x80 gives DIN 2,
                // each as 0 or 1.
                int level = values[group * groupSize + 5];
                record["DIN 1"] = (level & 0x40) != 0 ? 1 : 0;
                record["DIN 2"] = (level & 0x80) != 0 ? 1 : 0;
            }
            // Level holds the raw first column, so a Temperature of 21.5 carries a Level of 215.
            entries.Add(new BlackBoxLogEntry(tailStart + TimeSpan.FromTicks(RecordInterval.Ticks * group), values[group * groupSize]) { Channels = record });
        }
        return true;
    }

    /// <summary>
    /// A token passes only with exactly three colon-separated fields: the expected name first, in
    /// any case, and an integer last. The middle field is ignored.
    /// </summary>
    private static bool TryParseTypedInt(string token, string name, out int value)
    {
        value = 0;
        string[] parts = token.Split(':', StringSplitOptions.TrimEntries);
        return parts.Length == 3 &&
            string.Equals(parts[0], name, StringComparison.OrdinalIgnoreCase) &&
            int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }
}
