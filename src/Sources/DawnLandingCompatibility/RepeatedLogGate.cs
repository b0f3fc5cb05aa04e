/*
 * Tracks, for each string key, when it last passed and how many repeats were dropped since then. A
 * new key always passes and is stored while the gate is under capacity. A repeat within the
 * interval is dropped and counted, and the first repeat after the interval passes and reports the
 * dropped count.
 */
using System;
using System.Collections.Generic;

namespace DawnLandingCompatibility {
// Keeps the first diagnostic immediately, then allows one occurrence per interval.
internal sealed class RepeatedLogGate {
    private readonly int capacity;
    private readonly Dictionary<string, Entry> entries = new();

    internal RepeatedLogGate(int capacity) {
        this.capacity = Math.Max(1, capacity);
    }

    /// <summary>
    /// Empty keys and keys longer than 16384 characters pass without being tracked. Example with an
    /// interval of 10: the key passes at t=0, is dropped at t=3 and t=7, then passes at t=12 with
    /// suppressed=2.
    /// </summary>
    internal bool Allow(string key, double now, double interval, out int suppressed) {
        suppressed = 0;
        if (string.IsNullOrEmpty(key) || key.Length > 16384) {
            return true;
        }
        lock (entries) {
            if (!entries.TryGetValue(key, out Entry entry)) {
                if (entries.Count < capacity) {
                    entries.Add(key, new Entry { Last = now });
                }
                return true;
            }
            if (now >= entry.Last && now - entry.Last < interval) {
                if (entry.Suppressed < int.MaxValue) {
                    entry.Suppressed++;
                }
                return false;
            }
            suppressed = entry.Suppressed;
            entry.Suppressed = 0;
            entry.Last = now;
            return true;
        }
    }

    internal void Clear() {
        lock (entries) {
            entries.Clear();
        }
    }

    private sealed class Entry {
        internal double Last;
        internal int Suppressed;
    }
}
} // namespace DawnLandingCompatibility
