using System.Collections.Generic;

namespace FairyRace
{
    /// <summary>A seeded random stream: the same seed and stream name give the same draws on every machine and
    /// every run. Each part of a realm draws from its own stream, so a change to one part never shifts another.</summary>
    public class RealmRng
    {
        private ulong m_state;

        public RealmRng(string seed, string stream)
        {
            // FNV-1a over the seed, a separator and the stream name, so ("ab", "c") and ("a", "bc") differ.
            ulong h = 14695981039346656037UL;
            foreach (char c in (seed ?? "") + "\u0001" + (stream ?? ""))
            {
                h ^= c;
                h *= 1099511628211UL;
            }
            m_state = h;
        }

        /// <summary>The next draw in [0, 1).</summary>
        public double F()
        {
            // splitmix64
            ulong z = m_state += 0x9E3779B97F4A7C15UL;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            z ^= z >> 31;
            return (z >> 11) * (1.0 / 9007199254740992.0);
        }

        /// <summary>A draw in [lo, hi).</summary>
        public double Range(double lo, double hi)
        {
            return lo + (hi - lo) * F();
        }

        /// <summary>A whole number from lo to hi, both included.</summary>
        public int Int(int lo, int hi)
        {
            if (hi <= lo) return lo;
            return lo + (int)(F() * (hi - lo + 1));
        }

        public bool Chance(double p)
        {
            return F() < p;
        }

        /// <summary>One element, or the default when there is none.</summary>
        public T Pick<T>(IList<T> from)
        {
            if (from == null || from.Count == 0) return default(T);
            return from[Int(0, from.Count - 1)];
        }

        /// <summary>A shuffled copy.</summary>
        public List<T> Shuffle<T>(IEnumerable<T> from)
        {
            List<T> l = new List<T>(from);
            for (int i = l.Count - 1; i > 0; i--)
            {
                int j = Int(0, i);
                T t = l[i]; l[i] = l[j]; l[j] = t;
            }
            return l;
        }
    }
}
