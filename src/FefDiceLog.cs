using System;
using System.Collections.Generic;

namespace FairyRace
{
    /// <summary>
    /// The dice log: every roll the table makes, newest last, as the Adventurer's Log shows it.
    /// Add is the one way in for a roll, so the party share and the big die hook onto it.
    /// </summary>
    public static class FefDiceLog
    {
        /// <summary>At most this many lines are kept; the oldest go first.</summary>
        public const int MaxLines = 80;

        public static readonly List<string> Lines = new List<string>();

        /// <summary>Log one roll, stamped with the time of day.</summary>
        public static void Add(string line)
        {
            if (string.IsNullOrEmpty(line))
            {
                return;
            }
            Lines.Add(DateTime.Now.ToString("HH:mm:ss") + "  " + line);
            while (Lines.Count > MaxLines)
            {
                Lines.RemoveAt(0);
            }
        }
    }
}
