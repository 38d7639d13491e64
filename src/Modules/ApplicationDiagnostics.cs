/*
 * Keeps the most recent diagnostic records in a concurrent queue, dropping the oldest first once
 * the count passes 200. Each record is then passed to the configurator log and the Recorded event.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace ValraDor.Modules;

/// <summary>
/// A bounded, always-on in-process breadcrumb trail of diagnostic records.
/// </summary>
public static class ApplicationDiagnostics
{
    private const int Capacity = 200;
    private static readonly ConcurrentQueue<ApplicationDiagnostic> Entries = new();

    public static event Action<ApplicationDiagnostic>? Recorded;

    public static IReadOnlyList<ApplicationDiagnostic> Snapshot() => Entries.ToArray();

    public static void Record(string area, string message, Exception? exception = null)
    {
        var diagnostic = new ApplicationDiagnostic(
            DateTimeOffset.UtcNow,
            area,
            message,
            exception?.ToString());

        Entries.Enqueue(diagnostic);
        // Trims from the front until the queue is back at capacity. Under concurrent Record calls
        // the count can briefly exceed 200.
        while (Entries.Count > Capacity && Entries.TryDequeue(out _))
        {
        }

        // Runs on the recording thread after the enqueue, so Snapshot already holds the record
        // unless it was trimmed.
        ConfiguratorDiagnosticLog.RecordDiagnostic(diagnostic);
        Recorded?.Invoke(diagnostic);
    }
}

public sealed record ApplicationDiagnostic(
    DateTimeOffset OccurredAt,
    string Area,
    string Message,
    string? Exception);
