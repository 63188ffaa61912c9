using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace FairyRace
{
    /// <summary>
    /// Opt-in timing counters. A scope marks a call edge, and the tallies
    /// show how many calls each named edge had, their total time and the
    /// worst single call.
    /// </summary>
    public static class FefBagMarks
    {
        public sealed class Tally { public long Calls; public double TotalMs; public double WorstMs; }

        private static readonly Dictionary<string, Tally> s_tallies = new Dictionary<string, Tally>();
        public static IReadOnlyDictionary<string, Tally> Tallies => s_tallies;

        public static Mark Scope(string name) => new Mark(name);

        public static void Reset() { s_tallies.Clear(); }

        /// <summary>
        /// This is a struct, so a using block around Scope allocates nothing per call. A default
        /// Mark has a null name, and its Dispose throws on the dictionary lookup.
        /// </summary>
        public readonly struct Mark : IDisposable
        {
            private readonly string _name;
            private readonly long _t0;
            public Mark(string name) { _name = name; _t0 = Stopwatch.GetTimestamp(); }
            public void Dispose()
            {
                // Converts timestamp ticks to milliseconds. For example, 25,000 ticks at a
                // Frequency of 10,000,000 is 2.5 ms.
                var ms = (Stopwatch.GetTimestamp() - _t0) * 1000.0 / Stopwatch.Frequency;
                // The first dispose under a name creates its tally.
                if (!s_tallies.TryGetValue(_name, out var t)) s_tallies[_name] = t = new Tally();
                t.Calls++; t.TotalMs += ms; if (ms > t.WorstMs) t.WorstMs = ms;
            }
        }
    }
}
