namespace ValraDor.Modules;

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
	public DateTimeOffset Start => Entries.Count == 0 ? DateTimeOffset.MinValue : Entries[0].Timestamp;
	public DateTimeOffset End => Entries.Count == 0 ? DateTimeOffset.MinValue : Entries[^1].Timestamp;
	public int Count => Entries.Count;
}

public sealed class BlackBoxDownload
{
	public int TotalBlocks { get; init; }
	public int SentBlocks { get; init; }
	public IReadOnlyList<string> Lines { get; init; } = Array.Empty<string>();
	public IReadOnlyList<BlackBoxLogEntry> Entries { get; init; } =
		Array.Empty<BlackBoxLogEntry>();
}
