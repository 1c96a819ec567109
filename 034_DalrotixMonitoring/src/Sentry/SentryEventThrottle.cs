using Sentry;
using Sentry.Extensibility;

namespace Dalrotix.Monitoring.Sentry
{
    /// <summary>
    /// Bounds volume for a recurring error so a stuck condition surfaces once instead of
    /// flooding Sentry.
    ///
    /// Emits the first <c>maxEventsPerWindow</c> matching events per key per window, then
    /// drops the rest; the window restarts on the first event after it elapses, so a
    /// resolved-then-recurring condition reports promptly. Keyed on fingerprint, then
    /// exception type, then message, so events without a fingerprint still group sensibly.
    /// </summary>
    internal sealed class SentryEventThrottle
    {
        /// <summary>
        /// A control character is used as the join separator so that fingerprint parts like "a,b" +
        /// "c" and "a" + "b,c" stay distinct keys.
        /// </summary>
        private const string KeySeparator = "\u001F";
        private const int MaxTrackedKeys = 10000;
        private readonly int _maxEventsPerWindow;
        private readonly global::System.TimeSpan _window;
        private readonly global::System.Func<global::System.DateTimeOffset> _clock;
        private readonly global::System.Collections.Concurrent.ConcurrentDictionary<string, Counter> _counters =
            new global::System.Collections.Concurrent.ConcurrentDictionary<string, Counter>(global::System.StringComparer.Ordinal);

        public SentryEventThrottle(
            int maxEventsPerWindow,
            global::System.TimeSpan window,
            global::System.Func<global::System.DateTimeOffset>? clock = null)
        {
            if (maxEventsPerWindow < 1)
            {
                throw new global::System.ArgumentOutOfRangeException(nameof(maxEventsPerWindow), maxEventsPerWindow, "Must allow at least one event per window.");
            }

            if (window <= global::System.TimeSpan.Zero)
            {
                throw new global::System.ArgumentOutOfRangeException(nameof(window), window, "Window must be positive.");
            }

            _maxEventsPerWindow = maxEventsPerWindow;
            _window = window;
            _clock = clock ?? (static () => global::System.DateTimeOffset.UtcNow);
        }

        /// <summary>Number of distinct keys currently tracked. Test/diagnostic seam.</summary>
        internal int TrackedKeyCount => _counters.Count;

        /// <summary>Returns the event, or null to suppress it.</summary>
        public SentryEvent? Apply(SentryEvent @event)
        {
            string? key = ResolveKey(@event);
            if (key is null)
            {
                // Events with no fingerprint, exception or message cannot be grouped, so they are
                // never throttled.
                return @event;
            }

            global::System.DateTimeOffset now = _clock();
            // Pruning only begins once the key count reaches the cap, and only removes stale keys,
            // so the dictionary can still grow past the cap if every key is active.
            if (_counters.Count >= MaxTrackedKeys)
            {
                Prune(now);
            }

            // The factory argument passes now without capturing it, so the static lambda allocates
            // no closure.
            Counter counter = _counters.GetOrAdd(key, static (_, value) => new Counter(value), now);

            // Per-counter lock makes the reset, the increment and the compare one step when events
            // for the same key arrive concurrently.
            lock (counter)
            {
                // With a 1-minute window, an event at 10:00:30 after a window start of 10:00:00
                // counts, while one at 10:01:00 opens a fresh window and resets the count to zero.
                if (now - counter.WindowStart >= _window)
                {
                    counter.WindowStart = now;
                    counter.Count = 0;
                }

                counter.LastSeen = now;
                counter.Count++;
                // With a limit of 3, the 4th and later events in the same window return null and
                // are dropped.
                return counter.Count <= _maxEventsPerWindow ? @event : null;
            }
        }

        // Entries not seen for a full window are dropped: their next event just opens a
        // fresh window. Only runs past MaxTrackedKeys, so the O(n) walk is rare.
        private void Prune(global::System.DateTimeOffset now)
        {
            foreach (global::System.Collections.Generic.KeyValuePair<string, Counter> entry in _counters)
            {
                global::System.DateTimeOffset lastSeen;
                lock (entry.Value)
                {
                    lastSeen = entry.Value.LastSeen;
                }

                // Keys last seen less than one window ago are kept so their running count is not
                // lost.
                if (now - lastSeen >= _window)
                {
                    _counters.TryRemove(entry.Key, out _);
                }
            }
        }

        private static string? ResolveKey(SentryEvent @event)
        {
            global::System.Collections.Generic.IReadOnlyList<string> fingerprint = @event.Fingerprint;
            if (fingerprint.Count > 0)
            {
                return string.Join(KeySeparator, fingerprint);
            }

            // Exception type comes before message, so differing messages for the same exception
            // type share a single budget.
            return @event.Exception?.GetType().FullName
                   ?? @event.Message?.Formatted
                   ?? @event.Message?.Message;
        }

        private sealed class Counter
        {
            public global::System.DateTimeOffset WindowStart;
            public global::System.DateTimeOffset LastSeen;
            public int Count;

            public Counter(global::System.DateTimeOffset now)
            {
                WindowStart = now;
                LastSeen = now;
            }
        }
    }
}
