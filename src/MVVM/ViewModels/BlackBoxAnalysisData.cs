/*
 * Turns black-box log text into time-ordered level entries. A ".wln" extension selects a
 * semicolon-based line format. Any other text is tried first as a Wialon analysis CSV, then with
 * BlackBoxLog's own CSV parser, then with its download parser. Each parser returns a ParseResult
 * holding the entries, whether splitting at time gaps applies, and, for Wialon CSV only, its
 * events and sensor calibration tables. Callers pass the entries and that flag to BuildSegments,
 * and can pass the entries through ApplyTankTable to replace raw levels with liters.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using ValraDor.Modules;

namespace ValraDor.MVVM.ViewModels;

public static class BlackBoxAnalysisData
{
    /// <summary>
    /// Headers with a fixed meaning in the Wialon CSV; every other header column is read as a
    /// numeric channel of a message row.
    /// </summary>
    private static readonly string[] FixedWialonColumns =
    [
        "schema_version", "record_type", "timestamp_utc", "latitude", "longitude", "speed",
        "event_type", "event_details", "sensor_id", "sensor_name", "lower_bound", "upper_bound",
        "apply_bounds_after_calculation", "calculation_x", "calculation_a", "calculation_b"
    ];

    /// <summary>
    /// When every attempt fails, errorKey holds whatever the download parser set last, because each
    /// attempt overwrites the out values of the one before.
    /// </summary>
    public static bool TryParse(
        string text, string extension, out ParseResult result, out string errorKey)
    {
        if (string.Equals(extension, ".wln", StringComparison.OrdinalIgnoreCase))
            return TryParseWln(text, out result, out errorKey);

        // Wialon CSV goes first because it only accepts input whose header has both schema_version
        // and record_type, so plain CSV falls through to the next parsers.
        if (TryParseWialonCsv(text, out result, out errorKey)) return true;
        if (BlackBoxLog.TryParseCsv(text, out var entries, out errorKey))
        {
            result = new ParseResult(entries, ShouldSegmentAtGaps: true, IsWlnFile: false);
            return true;
        }
        if (BlackBoxLog.TryParseDownload(
            text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries), out var download, out errorKey, true))
        {
            result = new ParseResult(download.Entries, ShouldSegmentAtGaps: true, IsWlnFile: false);
            return true;
        }
        result = new ParseResult([], ShouldSegmentAtGaps: true, IsWlnFile: false);
        return false;
    }

    private static bool TryParseWialonCsv(
        string text, out ParseResult result, out string errorKey)
    {
        result = new ParseResult([], ShouldSegmentAtGaps: true, IsWlnFile: false);
        errorKey = "BleBlackBoxInvalidFile";
        // SplitCsvRecords keeps newlines inside quoted fields within one record; a header plus at
        // least one data record are needed.
        var lines = SplitCsvRecords(text).Where(line => !string.IsNullOrWhiteSpace(line)).ToArray();
        if (lines.Length < 2) return false;
        var headers = SplitCsv(lines[0]);
        if (!headers.Contains("schema_version", StringComparer.OrdinalIgnoreCase) ||
            !headers.Contains("record_type", StringComparer.OrdinalIgnoreCase))
            return false;
        var columns = headers.Select((name, index) => new { name, index })
            .ToDictionary(x => x.name, x => x.index, StringComparer.OrdinalIgnoreCase);
        // A missing column or a short row yields an empty string, so the TryParse calls below fail
        // instead of indexing out of range.
        string Get(string[] row, string name) =>
            columns.TryGetValue(name, out var index) && index < row.Length ? row[index] : string.Empty;
        var entries = new List<BlackBoxLogEntry>();
        var events = new List<WialonEvent>();
        // Keyed by sensor_id so several rows for one sensor build one calculation table; name,
        // bounds and the after-calculation flag come from the first row seen for that id.
        var calculations = new Dictionary<long, (string Name, double? Lower, double? Upper, bool After, List<WialonCalculationRow> Rows)>();
        var channelColumns = headers.Where(name =>
            !FixedWialonColumns.Contains(name, StringComparer.OrdinalIgnoreCase)).ToArray();
        foreach (var line in lines.Skip(1))
        {
            var row = SplitCsv(line);
            // Rows with any other schema_version value (compared case-insensitively) are skipped.
            if (!string.Equals(Get(row, "schema_version"), "wialon-analysis/v1", StringComparison.OrdinalIgnoreCase))
                continue;
            var type = Get(row, "record_type");
            if (string.Equals(type, "message", StringComparison.OrdinalIgnoreCase) &&
                DateTimeOffset.TryParse(Get(row, "timestamp_utc"), CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out var message))
            {
                var channels = new Dictionary<string, double?>(StringComparer.OrdinalIgnoreCase);
                foreach (var name in channelColumns)
                    if (double.TryParse(Get(row, name), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out var value)) channels[name] = value;
                // A message with no parseable channel value gives no entry.
                if (channels.Count == 0) continue;
                // Uses the "Report: Fuel" channel when present, else the first value the
                // dictionary enumerates; that value is non-null because only parsed doubles are
                // stored.
                var level = channels.TryGetValue("Report: Fuel", out var fuel) && fuel.HasValue
                    ? fuel.Value : channels.First().Value!.Value;
                entries.Add(new BlackBoxLogEntry(message, level) { Channels = channels });
            }
            else if (string.Equals(type, "event", StringComparison.OrdinalIgnoreCase) &&
                     DateTimeOffset.TryParse(Get(row, "timestamp_utc"), CultureInfo.InvariantCulture,
                         DateTimeStyles.AssumeUniversal, out var eventTime))
            {
                var details = Get(row, "event_details");
                // The end time comes from an "End:" line inside the details text and is null when
                // there is none or it won't parse.
                events.Add(new WialonEvent(eventTime, EventTime(details, "End"),
                    Get(row, "event_type"), details));
            }
            else if (string.Equals(type, "sensor", StringComparison.OrdinalIgnoreCase) &&
                     long.TryParse(Get(row, "sensor_id"), NumberStyles.Integer,
                         CultureInfo.InvariantCulture, out var id))
            {
                // The tuple is a copy but Rows is a shared list, so rows added here reach the
                // dictionary; the write-back below is what stores a newly created tuple.
                if (!calculations.TryGetValue(id, out var item))
                    item = (Get(row, "sensor_name"), Number(Get(row, "lower_bound")),
                        Number(Get(row, "upper_bound")),
                        bool.TryParse(Get(row, "apply_bounds_after_calculation"), out var after) && after,
                        []);
                if (double.TryParse(Get(row, "calculation_x"), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out var x) &&
                    double.TryParse(Get(row, "calculation_a"), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out var a) &&
                    double.TryParse(Get(row, "calculation_b"), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out var b))
                    item.Rows.Add(new WialonCalculationRow(x, a, b));
                calculations[id] = item;
            }
        }
        // Rows can appear in any order in the file, so entries are sorted by time.
        entries.Sort((a, b) => a.Timestamp.CompareTo(b.Timestamp));
        // Events or sensors without any message rows still count as failure, letting the caller
        // fall back to the other parsers.
        if (entries.Count == 0) return false;
        var sensors = calculations.Select(kvp => new WialonSensor(
            kvp.Key, kvp.Value.Name, kvp.Value.Lower, kvp.Value.Upper,
            kvp.Value.After, kvp.Value.Rows.OrderBy(r => r.X).ToList()))
            .OrderBy(sensor => sensor.Name).ToList();
        // Wialon data is never split at gaps.
        result = new ParseResult(entries, false, false, new WialonAnalysis(events, sensors));
        errorKey = string.Empty;
        return true;
    }

    /// <summary>
    /// Looks for a line of the form "label: value" anywhere in the multi-line text, ignoring case,
    /// and parses the value with the invariant culture first, then the current culture, treating
    /// times without an offset as UTC.
    /// </summary>
    private static DateTimeOffset? EventTime(string details, string label)
    {
        var match = Regex.Match(details, $@"(?im)^\s*{Regex.Escape(label)}\s*:\s*(?<time>.+?)\s*$");
        if (!match.Success) return null;
        var text = match.Groups["time"].Value;
        return DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var result)
            || DateTimeOffset.TryParse(text, CultureInfo.CurrentCulture,
               DateTimeStyles.AssumeUniversal, out result)
                ? result : null;
    }

    /// <summary>
    /// Yields null for empty or non-numeric text, so an absent bound stays unset rather than zero.
    /// </summary>
    private static double? Number(string value) =>
        double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var result)
            ? result : null;

    /// <summary>
    /// Splits one record on commas outside quotes; quote marks that open or close a field are
    /// dropped and a doubled quote inside quotes becomes one literal quote, so a,"b,""c""" gives a
    /// and b,"c". The result always has at least one element, and a trailing comma adds an empty
    /// last field.
    /// </summary>
    private static string[] SplitCsv(string line)
    {
        var values = new List<string>();
        var current = new StringBuilder();
        var quoted = false;
        for (var index = 0; index < line.Length; index++)
        {
            var character = line[index];
            if (character == '"')
            {
                if (quoted && index + 1 < line.Length && line[index + 1] == '"')
                {
                    current.Append(character);
                    index++;
                }
                else quoted = !quoted;
            }
            else if (character == ',' && !quoted)
            {
                values.Add(current.ToString());
                current.Clear();
            }
            else current.Append(character);
        }
        values.Add(current.ToString());
        return values.ToArray();
    }

    /// <summary>
    /// Quote characters are kept in each record so SplitCsv can still see them; CRLF counts as one
    /// break and empty records are not yielded.
    /// </summary>
    private static IEnumerable<string> SplitCsvRecords(string text)
    {
        var record = new StringBuilder();
        var quoted = false;
        for (var index = 0; index < text.Length; index++)
        {
            var character = text[index];
            if (character == '"')
            {
                record.Append(character);
                if (quoted && index + 1 < text.Length && text[index + 1] == '"')
                    record.Append(text[++index]);
                else quoted = !quoted;
                continue;
            }
            if ((character == '\r' || character == '\n') && !quoted)
            {
                if (record.Length > 0) yield return record.ToString();
                record.Clear();
                if (character == '\r' && index + 1 < text.Length && text[index + 1] == '\n') index++;
                continue;
            }
            record.Append(character);
        }
        if (record.Length > 0) yield return record.ToString();
    }

    /// <summary>
    /// Every non-empty line is tried; lines that don't parse are skipped silently. The empty-file
    /// key is used only when the text had no non-empty line at all, the invalid-file key when lines
    /// existed but none parsed. WLN data is never split at gaps.
    /// </summary>
    private static bool TryParseWln(
        string text, out ParseResult result, out string errorKey)
    {
        var parsed = new List<BlackBoxLogEntry>();
        var receivedLines = false;
        foreach (var rawLine in text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            receivedLines = true;
            if (TryParseWlnLine(rawLine, out var entry))
                parsed.Add(entry);
        }
        parsed.Sort((left, right) => left.Timestamp.CompareTo(right.Timestamp));
        result = new ParseResult(parsed, ShouldSegmentAtGaps: false, IsWlnFile: true);
        errorKey = parsed.Count == 0
            ? receivedLines ? "BleBlackBoxInvalidFile" : "BleBlackBoxEmptyFile"
            : string.Empty;
        return parsed.Count > 0;
    }

    /// <summary>
    /// Sorts a copy of the entries; with gap splitting off, everything forms a single segment
    /// numbered 1.
    /// </summary>
    public static IReadOnlyList<BlackBoxLogSegment> BuildSegments(
        IEnumerable<BlackBoxLogEntry> entries, bool shouldSegmentAtGaps)
    {
        var ordered = entries.OrderBy(entry => entry.Timestamp).ToList();
        if (ordered.Count == 0)
            return [];
        if (!shouldSegmentAtGaps)
            return [new BlackBoxLogSegment(1, ordered)];
        return BlackBoxLog.SplitSegments(ordered);
    }

    /// <summary>
    /// The first field up to the first semicolon is ignored, the second must be whole Unix seconds,
    /// and each further semicolon-separated block holds comma-separated name:value pairs. For
    /// example, "id;60;Level:12.5,T:3" gives a time 60 seconds after the epoch, level 12.5 and
    /// channels Level and T.
    /// </summary>
    private static bool TryParseWlnLine(string rawLine, out BlackBoxLogEntry? entry)
    {
        entry = null;
        var line = rawLine.AsSpan().Trim();
        var semicolon = line.IndexOf(';');
        if (semicolon < 0) return false;
        var body = line[(semicolon + 1)..];
        var nextSemicolon = body.IndexOf(';');
        if (nextSemicolon < 0 ||
            !long.TryParse(body[..nextSemicolon].Trim(), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var seconds))
            return false;
        var channels = new Dictionary<string, double?>(StringComparer.OrdinalIgnoreCase);
        var parameters = body[(nextSemicolon + 1)..];
        while (!parameters.IsEmpty)
        {
            var separator = parameters.IndexOf(';');
            AddWlnParameters(separator < 0 ? parameters : parameters[..separator], channels);
            // An empty block between two semicolons just advances; a repeated name in a later
            // block overwrites the earlier value.
            parameters = separator < 0 ? [] : parameters[(separator + 1)..];
        }
        if (channels.Count == 0) return false;
        // The "Level" channel is preferred; otherwise the first enumerated channel is used.
        var level = channels.TryGetValue("Level", out var reportedLevel)
            && reportedLevel.HasValue ? reportedLevel.Value : channels.First().Value!.Value;
        // Seconds outside the range DateTimeOffset supports make FromUnixTimeSeconds throw instead
        // of returning false.
        entry = new BlackBoxLogEntry(DateTimeOffset.FromUnixTimeSeconds(seconds), level)
        {
            Channels = channels
        };
        return true;
    }

    /// <summary>
    /// Splits on commas and then on the first colon, which must be neither the first nor the last
    /// character. Values wrapped in double quotes are unwrapped, so Fuel:"42" stores 42, and
    /// non-numeric values are ignored.
    /// </summary>
    private static void AddWlnParameters(
        ReadOnlySpan<char> block, IDictionary<string, double?> channels)
    {
        while (!block.IsEmpty)
        {
            var comma = block.IndexOf(',');
            var chunk = comma < 0 ? block : block[..comma];
            var colon = chunk.IndexOf(':');
            if (colon > 0 && colon < chunk.Length - 1)
            {
                var name = chunk[..colon].Trim();
                var valueText = chunk[(colon + 1)..].Trim();
                if (valueText.Length >= 2 && valueText[0] == '"' && valueText[^1] == '"')
                    valueText = valueText[1..^1].Trim();
                if (!name.IsEmpty && double.TryParse(valueText, NumberStyles.Float,
                        CultureInfo.InvariantCulture, out var value))
                    channels[name.ToString()] = value;
            }
            block = comma < 0 ? [] : block[(comma + 1)..];
        }
    }

    /// <summary>
    /// Null rows return the entries unchanged as a list. Entries whose level converts get Level set
    /// to liters, and a "Level" channel, if present, is rewritten in a new dictionary so the
    /// original entry's channels stay untouched. Entries that fail conversion are kept as they are.
    /// </summary>
    public static IReadOnlyList<BlackBoxLogEntry> ApplyTankTable(
        IEnumerable<BlackBoxLogEntry> entries, IReadOnlyList<TdTankTableRow>? rows) =>
        rows is null
            ? entries.ToList()
            : entries.Select(entry => TdTankTable.TryConvertLevel(rows, entry.Level, out var liters)
            ? entry with
            {
                Level = liters,
                Channels = entry.Channels.ContainsKey("Level")
                    ? new Dictionary<string, double?>(entry.Channels, StringComparer.OrdinalIgnoreCase)
                    {
                        ["Level"] = liters
                    }
                    : entry.Channels
            }
            : entry)
            .ToList();

    /// <summary>
    /// Wialon stays null for every format except the Wialon analysis CSV.
    /// </summary>
    public sealed record ParseResult(
        IReadOnlyList<BlackBoxLogEntry> Entries, bool ShouldSegmentAtGaps, bool IsWlnFile,
        WialonAnalysis? Wialon = null);

    public sealed record WialonAnalysis(
        IReadOnlyList<WialonEvent> Events, IReadOnlyList<WialonSensor> Sensors);

    public sealed record WialonEvent(
        DateTimeOffset Timestamp, DateTimeOffset? EndTimestamp, string Kind, string Details);

    public sealed record WialonSensor(
        long Id, string Name, double? LowerBound, double? UpperBound,
        bool ApplyBoundsAfterCalculation, IReadOnlyList<WialonCalculationRow> CalculationTable);

    public sealed record WialonCalculationRow(double X, double A, double B)
    {
        /// <summary>
        /// A straight-line calibration value: X 10, A 2, B 1 gives 21, shown as "21.0" where the
        /// current culture uses a decimal point.
        /// </summary>
        public double CalculatedY => A * X + B;
        public string CalculatedXText => X.ToString("0.0", CultureInfo.CurrentCulture);
        public string CalculatedYText => CalculatedY.ToString("0.0", CultureInfo.CurrentCulture);
    }
}
