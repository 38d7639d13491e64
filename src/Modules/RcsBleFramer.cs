using System;
using System.Text;
using System.Threading;
using System.Timers;
using Timer = System.Timers.Timer;

namespace ValraDor.Modules;

/// <summary>
/// Accumulates hex nibbles emitted by the RCS between <c>*BLE ,22,</c> and the
/// <c>…,0D</c> packet terminator, flushing a complete candidate frame to
/// <see cref="PayloadReady"/> on terminator, idle timeout, or explicit request.
/// </summary>
public sealed class RcsBleFramer : IDisposable
{
    /// <summary>
    /// A chunk that ends with this hex pair triggers an immediate flush, in addition to the idle
    /// timer.
    /// </summary>
    private const string TerminatorHex = "0D";
    private readonly object _sync = new();
    private readonly StringBuilder _buffer = new();
    private readonly Timer _idleTimer;
    private int _disposed;

    /// <summary>A high-resolution poll cycle can be split into several chunks
    /// whose visible terminators are transport diagnostics, not frame ends.
    /// Flush only after the stream is idle for long enough to exclude that
    /// gap while still producing prompt feedback.</summary>
    public static readonly TimeSpan IdleFlush = TimeSpan.FromMilliseconds(300);

    public RcsBleFramer()
    {
        // The timer fires once per quiet period, and each Append restarts it, so a flush happens
        // 300 ms after the last chunk.
        _idleTimer = new Timer(IdleFlush.TotalMilliseconds) { AutoReset = false };
        _idleTimer.Elapsed += (_, _) => Flush();
    }

    /// <summary>Framed payload of the current connection.</summary>
    public event Action<byte[]>? PayloadReady;

    public void Append(string hex)
    {
        // The flag is checked again inside the lock because Dispose can run between this check and
        // taking the lock.
        if (Volatile.Read(ref _disposed) != 0)
            return;
        lock (_sync)
        {
            if (Volatile.Read(ref _disposed) != 0)
                return;
            // The whitespace-free chunks are joined directly, so nibbles split across chunks still
            // combine into bytes.
            _buffer.Append(hex.Trim());
            _idleTimer.Stop();
            _idleTimer.Start();
        }

        // The terminator test runs outside the lock because Flush takes the same lock itself.
        if (hex.TrimEnd().EndsWith(TerminatorHex, StringComparison.OrdinalIgnoreCase))
            Flush();
    }

    public void Flush()
    {
        if (Volatile.Read(ref _disposed) != 0)
            return;
        string text;
        lock (_sync)
        {
            if (Volatile.Read(ref _disposed) != 0)
                return;
            _idleTimer.Stop();
            if (_buffer.Length == 0)
                return;
            text = _buffer.ToString();
            _buffer.Clear();
        }
        // The event is raised outside the lock, so a handler that calls Append or Clear cannot
        // deadlock. An empty parse result raises nothing.
        var bytes = Parse.TryHexToBytes(text);
        if (bytes.Length > 0 && Volatile.Read(ref _disposed) == 0)
            PayloadReady?.Invoke(bytes);
    }

    public void Clear()
    {
        lock (_sync)
        {
            _idleTimer.Stop();
            _buffer.Clear();
        }
    }

    public void Dispose()
    {
        // Only the first call disposes, and later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        lock (_sync)
        {
            _buffer.Clear();
            _idleTimer.Stop();
            _idleTimer.Dispose();
        }
    }
}
