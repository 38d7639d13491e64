using System;
using System.Timers;

namespace ValraDor.Modules;

public partial class COM
{
    /// <summary>
    /// Collects all bytes an open COM/IP port receives until the link goes quiet for the requested time,
    /// and hands them to a callback exactly once.
    /// Bytes are never stored per port; only the single active capture holds them.
    /// </summary>
    private sealed class RawCapture : IDisposable
    {
        private readonly Action<byte[]> _onComplete;
        private readonly COM _owner;
        private readonly System.Timers.Timer _idleTimer;
        private readonly System.Timers.Timer _maxTimer;

        private byte[] _buffer = Array.Empty<byte>();

        // Swapped to 1 by whichever path finishes first (idle, max, or Dispose); the teardown runs exactly once.
        private int _completed;

        public RawCapture(Action<byte[]> onComplete, TimeSpan idleGap, TimeSpan maxDuration, COM owner)
        {
            _onComplete = onComplete;
            _owner = owner;

            // The idle timer starts only with the first byte, so a port that stays silent ends
            // only when maxDuration runs out.
            _idleTimer = new System.Timers.Timer(idleGap.TotalMilliseconds) { AutoReset = false };
            _idleTimer.Elapsed += (_, _) => Complete();

            _maxTimer = new System.Timers.Timer(maxDuration.TotalMilliseconds) { AutoReset = false };
            _maxTimer.Elapsed += (_, _) => Complete();
            _maxTimer.Start();
        }

        public void Append(byte[] incoming)
        {
            // Append is called only from ProcessIncoming while it holds the owner's buffer lock,
            // and Complete reads _buffer under that same lock.
            _buffer = FormatCRC.AddsArrays(_buffer, incoming);

            _idleTimer.Stop();
            _idleTimer.Start();
        }

        private void Complete()
        {
            if (System.Threading.Interlocked.Exchange(ref _completed, 1) != 0) return;

            byte[] captured;
            lock (_owner._bufferLock)
            {
                captured = _buffer;
            }

            // The capture is detached before the callback runs, so incoming bytes return to normal
            // framing and the callback can start a new capture.
            _owner.EndRawCapture(this);
            Cleanup();

            try
            {
                _onComplete(captured);
            }
            catch
            {
                // Never let a callback exception unwind into whichever thread fired the timer.
            }
        }

        private void Cleanup()
        {
            _idleTimer.Stop();
            _idleTimer.Dispose();
            _maxTimer.Stop();
            _maxTimer.Dispose();
        }

        public void Dispose()
        {
            // Idempotent and safe to race with Complete(): only the first to swap the flag tears down.
            if (System.Threading.Interlocked.Exchange(ref _completed, 1) != 0) return;

            // Disposing before either timer fires ends the capture without ever calling the
            // callback.
            _owner.EndRawCapture(this);
            Cleanup();
        }
    }
}
