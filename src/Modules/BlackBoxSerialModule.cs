/*
 * Reassembles a recorder's block transfer from serial text lines and merges retried transfers into
 * one download. BlackBoxTransferAttempt takes raw lines one at a time. A "TR:" count line fixes
 * the archive total and how many blocks will be sent, and "L:" lines then become blocks keyed by
 * index, with index 0 being the live row. Disagreeing repeats, mixed header styles or misordered
 * timestamps set Conflict instead of rejecting the line. BlackBoxTransferRecovery.Accept folds
 * each attempt into a running block set, starting over when the attempt looks like a different
 * transfer, and BuildDownload parses a complete set into time-sorted entries.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using Avalonia.Platform.Storage;

namespace ValraDor.Modules;

public sealed record BlackBoxTransferBlock(
    int Index,
    int Total,
    long Timestamp,
    int Columns,
    IReadOnlyList<int> Values,
    string Line)
{
    /// <summary>
    /// Compares only timestamp, column count and values, so copies whose header total or original
    /// text differ still match.
    /// </summary>
    public bool Matches(BlackBoxTransferBlock other)
        => Timestamp == other.Timestamp && Columns == other.Columns && Values.SequenceEqual(other.Values);
}

public sealed class BlackBoxTransferAttempt(int requestedBlocks, bool multiColumn)
{
    private int _requestedBlocks = requestedBlocks;
    private bool _multiColumn = multiColumn;
    /// <summary>
    /// Holds a multi-column live row that arrived before any archive block fixed the column count;
    /// it is replayed once the first archive block is added.
    /// </summary>
    private string? _pendingLive;
    public Action? Progress { get; set; }
    public int? Total { get; private set; }
    public int? Expected { get; private set; }
    public BlackBoxTransferHeaderFormat? HeaderFormat { get; private set; }
    public Dictionary<int, BlackBoxTransferBlock> Blocks { get; } = [];
    public BlackBoxTransferBlock? Live { get; private set; }
    public bool Conflict { get; private set; }
    public bool MadeProgress { get; private set; }
    /// <summary>
    /// Counts archive blocks only; the live row is never required for completion.
    /// </summary>
    public bool Complete => Expected.HasValue && !Conflict && Blocks.Count == Expected.Value;

    /// <summary>
    /// Returns true only for an accepted count line or block line; malformed lines, unknown lines
    /// and a deferred live row return false. MadeProgress is reset on every call.
    /// </summary>
    public bool Receive(string raw)
    {
        MadeProgress = false;
        string text = raw.Trim();
        if (text.StartsWith("TR:", StringComparison.OrdinalIgnoreCase))
        {
            string[] counts = text.Split(',');
            // Expects "TR:1:n,SR:1:m", where SR must equal the smaller of TR and the requested
            // count: TR 40 with 25 requested needs SR 25.
            if (counts.Length != 2 || !TypedInt(counts[0], "TR", out int total) || !TypedInt(counts[1], "SR", out int expected)
                || total is < 0 or > BlackBoxLog.MaxBlocks || expected is < 0 || expected != Math.Min(total, _requestedBlocks))
                return false;
            // A second count line with different numbers is still accepted but marks the attempt
            // as conflicting.
            if (Total is int oldTotal && (oldTotal != total || Expected != expected))
                Conflict = true;
            Total = total;
            Expected = expected;
            return true;
        }
        // Block lines are ignored until a count line has set Expected.
        if (Expected is not int blockExpected || !text.StartsWith("L:", StringComparison.OrdinalIgnoreCase))
            return false;
        string[] fields = text.Split(',');
        string[] header = fields[0].Split(':');
        // The header is "L:index:total:timestamp", and the index may not exceed the expected block
        // count.
        if (header.Length != 4 || !int.TryParse(header[1], out int index) || !int.TryParse(header[2], out int blockTotal)
            || !long.TryParse(header[3], NumberStyles.None, CultureInfo.InvariantCulture, out long timestamp)
            || index is < 0 || index > blockExpected)
            return false;
        // Archive headers carry either the archive total or the blocks remaining after this one.
        // With Total 30, a header of 30 is ArchiveTotal, and index 4 with 26 is RemainingBlocks.
        BlackBoxTransferHeaderFormat? format = index != 0 && blockTotal == Total
            ? BlackBoxTransferHeaderFormat.ArchiveTotal
            : index != 0 && blockTotal == Total - index
                ? BlackBoxTransferHeaderFormat.RemainingBlocks
                : null;
        // All archive blocks of one attempt must use the same header style, and the live row must
        // carry a total of 0.
        if ((index != 0 && (format is null || HeaderFormat is BlackBoxTransferHeaderFormat old && old != format)) || (index == 0 && blockTotal != 0))
        {
            Conflict = true;
            return false;
        }
        int valueCount = fields.Length;
        // A trailing comma leaves an empty last field, which is dropped rather than failing the
        // integer parse.
        if (valueCount > 1 && fields[^1].Length == 0)
            valueCount--;
        var values = new List<int>();
        for (int i = 1; i < valueCount; i++)
        {
            if (!int.TryParse(fields[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
                return false;
            values.Add(value);
        }
        // In multi-column mode the mode is read from the length of a full block: 150 values means
        // 5 columns, 180 means 6, and any other length gives 0 and is rejected below.
        int columns = !_multiColumn
            ? 1
            : values.Count switch
            {
                150 => 5,
                180 => 6,
                _ => 0
            };
        if (index == 0 && _multiColumn)
        {
            // A live row may be partial, so its length cannot reveal the mode; it borrows the
            // column count of an archive block already received.
            columns = Blocks.Values.FirstOrDefault()?.Columns ?? 0;
            if (columns == 0)
            {
                // The live row is normally ahead of its archive echo. Evaluate it after the
                // archive row has established the received device mode.
                _pendingLive = text;
                return false;
            }
        }
        // A live row may hold fewer than a full block of records but only whole records; archive
        // blocks must be exactly full.
        if (columns == 0 || (index == 0 ? values.Count > BlackBoxLog.RecordsPerBlock * columns || values.Count % columns != 0 : values.Count != BlackBoxLog.RecordsPerBlock * columns))
            return false;
        try
        {
            // The timestamp belongs to the last record, so the first one lies one interval earlier
            // per further record, for example 2 intervals back for 3 records. A result out of
            // range rejects the line.
            _ = DateTimeOffset.FromUnixTimeSeconds(timestamp) - BlackBoxLog.RecordInterval * Math.Max(0, values.Count / columns - 1);
        }
        catch (ArgumentOutOfRangeException)
        {
            return false;
        }
        // The stored line is rebuilt from the parsed values, so number formatting and any trailing
        // comma differ from the raw text.
        var block = new BlackBoxTransferBlock(index, blockTotal, timestamp, columns, values, $"{fields[0]},{string.Join(',', values)}");
        if (index == 0)
        {
            if (Live != null && !Live.Matches(block))
                Conflict = true;
            // Only the first live row counts as progress; repeats are just checked for agreement.
            MadeProgress = Live is null;
            Live = block;
        }
        else if (Blocks.TryGetValue(index, out BlackBoxTransferBlock? existing))
        {
            // A repeated archive block is not stored again, and it must agree with the first copy.
            if (!existing.Matches(block))
                Conflict = true;
        }
        else
        {
            HeaderFormat = format;
            // Blocks must share one column count, and timestamps must strictly fall as the index
            // rises, so block 1 is the newest.
            if (Blocks.Values.Any(b => b.Columns != columns || (b.Index < index ? b.Timestamp <= timestamp : b.Timestamp >= timestamp)))
                Conflict = true;
            Blocks.Add(index, block);
            MadeProgress = true;
            if (_pendingLive is string pending)
            {
                _pendingLive = null;
                Receive(pending);
                // The replay resets MadeProgress, so it is set again because the new archive block
                // was progress even if the live row is rejected again.
                MadeProgress = true;
            }
        }
        return true;
    }

    private static bool TypedInt(string text, string name, out int value)
    {
        value = 0;
        string[] pair = text.Trim().Split(':');
        // Expects "name:1:number", with the name matched case-insensitively and the number an
        // unsigned decimal.
        return pair.Length == 3 && pair[0].Equals(name, StringComparison.OrdinalIgnoreCase) && pair[1] == "1"
            && int.TryParse(pair[2], NumberStyles.None, CultureInfo.InvariantCulture, out value);
    }
}

/// <summary>Combines reconnect attempts by the recorder's immutable block identities.</summary>
public sealed class BlackBoxTransferRecovery
{
    private readonly Dictionary<int, BlackBoxTransferBlock> _blocks = [];
    private int? _total;
    private int? _expected;
    private BlackBoxTransferHeaderFormat? _headerFormat;
    private BlackBoxTransferBlock? _live;
    private bool _combined;

    public int Count => _blocks.Count;
    /// <summary>
    /// Missing is 0 before any attempt has set an expected count.
    /// </summary>
    public int Missing => Math.Max(0, (_expected ?? 0) - Count);
    /// <summary>
    /// True once an attempt added blocks to a set that already held blocks.
    /// </summary>
    public bool Recovered => _combined;

    public BlackBoxTransferOutcome Accept(BlackBoxTransferAttempt attempt)
    {
        if (attempt.Conflict)
            return BlackBoxTransferOutcome.Conflict;
        if (attempt.Expected is null)
            return BlackBoxTransferOutcome.Incomplete;
        var overlaps = attempt.Blocks.Where(b => _blocks.ContainsKey(b.Key)).ToList();
        // Attempts belong to one transfer when their counts match and their header styles do not
        // disagree. A different timestamp at a shared index means the recorder's blocks have
        // moved, so the old set is discarded.
        bool sameTransfer = _total == attempt.Total && _expected == attempt.Expected
            && (!_headerFormat.HasValue || !attempt.HeaderFormat.HasValue || _headerFormat == attempt.HeaderFormat);
        bool shifted = sameTransfer && overlaps.Any(b => _blocks[b.Key].Timestamp != b.Value.Timestamp);
        if (!sameTransfer || shifted)
        {
            _blocks.Clear();
            _headerFormat = null;
            _combined = false;
        }
        else
        {
            // A block whose index and timestamp match but whose content differs rejects the
            // attempt and leaves the state unchanged.
            if (overlaps.Any(b => !_blocks[b.Key].Matches(b.Value)))
                return BlackBoxTransferOutcome.Conflict;
            // With no shared index the two sets cannot be tied together, so the attempt replaces
            // the old blocks.
            if (_blocks.Count > 0 && attempt.Blocks.Count > 0 && overlaps.Count == 0)
            {
                _blocks.Clear();
                _combined = false;
            }
        }
        _total = attempt.Total;
        _expected = attempt.Expected;
        // An attempt without archive blocks has no header style, so the earlier one is kept.
        _headerFormat = attempt.HeaderFormat ?? _headerFormat;
        _live = attempt.Live;
        if (_blocks.Count > 0 && attempt.Blocks.Keys.Any(k => !_blocks.ContainsKey(k)))
            _combined = true;
        foreach (var block in attempt.Blocks)
            _blocks[block.Key] = block.Value;
        return Missing == 0 ? BlackBoxTransferOutcome.Complete : BlackBoxTransferOutcome.Incomplete;
    }

    public BlackBoxDownload? BuildDownload(bool multiColumn)
    {
        // Returns null until every expected block is present or when any block fails to parse.
        if (_expected is null || Missing != 0)
            return null;
        var blocks = _blocks.OrderBy(b => b.Key).Select(b => b.Value).ToList();
        // The live row goes first, in line with block 1 being the newest archive block.
        if (_live?.Values != null && _live.Values.Count > 0)
            blocks.Insert(0, _live);
        var entries = new List<BlackBoxLogEntry>();
        foreach (var block in blocks)
            if (!BlackBoxLog.TryParseBlock(block.Line, entries, multiColumn, block.Columns))
                return null;
        // Entries are sorted by time regardless of the order in which their blocks were parsed.
        entries.Sort((left, right) => left.Timestamp.CompareTo(right.Timestamp));
        return new BlackBoxDownload
        {
            Lines = [.. blocks.Select(b => b.Line)],
            Entries = entries,
            TotalBlocks = _total ?? 0,
            SentBlocks = _expected.Value
        };
    }
}
