using System;
using System.Diagnostics;

namespace ValraDor.Modules
{
    /// <summary>
    /// Monotonic clock for ordering app events: a wall-clock anchor taken once, advanced by
    /// one stopwatch.
    /// </summary>
    public static class AppClock
    {
        private static DateTimeOffset _origin;
        private static Stopwatch? _timer;
        private static readonly object Sync = new();

        /// <summary>
        /// Captures the wall-clock anchor and starts the timer on first call; later calls do nothing.
        /// </summary>
        public static void Initialize()
        {
            lock (Sync)
            {
                // This guard makes the anchor fixed for the process lifetime.
                if (_timer is not null) return;
                _origin = DateTimeOffset.Now;
                _timer = Stopwatch.StartNew();
            }
        }

        /// <summary>
        /// The value never goes backwards even if the system clock is changed, but it drifts from
        /// wall time by any later clock adjustment.
        /// </summary>
        public static DateTimeOffset Now
        {
            get
            {
                // Lazy initialization lets Now work even if Initialize was never called.
                Initialize();
                lock (Sync) return _origin + _timer!.Elapsed;
            }
        }
    }
}
