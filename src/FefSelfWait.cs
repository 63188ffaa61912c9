using System;
using System.Collections;
using UnityEngine;

namespace FairyRace
{
    // v488: "Waited N s for: t" logs only when the wait was real, which is how a reader can tell 'works on its own' from
    // 'waited on the game'. Returns with the condition, on a cap, or on a read that throws; the caller checks the condition
    // itself after, so a timeout is a failure, never a pass.
    public static class FefSelfWait
    {
        /// <summary>
        /// The condition is read once a frame against real time, so Time.timeScale or a paused game
        /// does not stretch the cap. With maxReal at zero or below, the condition is never read.
        /// </summary>
        public static IEnumerator Until(Func<bool> cond, float maxReal, string what, Action<string> Log)
        {
            float t0 = Time.realtimeSinceStartup;
            while (Time.realtimeSinceStartup - t0 < maxReal)
            {
                bool done = false;
                // A read that throws counts as not yet done; the loop polls again next frame.
                try { done = cond(); } catch (Exception) { }
                if (done) break;
                yield return null;
            }
            float waited = Time.realtimeSinceStartup - t0;
            // A condition that holds on the first read takes well under 0.1 s and logs nothing; a
            // timeout is logged like a real wait.
            if (waited > 0.1f && Log != null) Log("  (waited " + waited.ToString("0.0") + " s for: " + what + ")");
        }
    }

    // ---------------------------------------------------------------------------
    // A SentientMind is a named being's character sheet - Int/Wis/Cha, alignment, purpose, bane, quirk - kept as one
    // pipe-joined string. Talk and Senses are not stored; Decode works them out from Int and Wis.
    // ---------------------------------------------------------------------------
    public class SentientMind
    {
        /// <summary>
        /// Talk and Senses are left out of Encode; Decode sets them from Int and Wis.
        /// </summary>
        public string Name, Align, Purpose, Bane, Quirk, Talk, Senses;
        public int Int, Wis, Cha;
        /// <summary>
        /// The result rounds down: Cha 15 gives 2, and Cha 9 gives -1.
        /// </summary>
        public int ChaMod { get { return (int)Math.Floor((Cha - 10) / 2.0); } }

        public string Encode()
        {
            // The fields must not contain '|'. A null Bane is written as empty and read back as
            // null; the other text fields come back as empty strings.
            return string.Join("|", new[] { Name, Align, Purpose, Bane ?? "", Quirk,
                Int.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Wis.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Cha.ToString(System.Globalization.CultureInfo.InvariantCulture) });
        }

        public static SentientMind Decode(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            var p = s.Split('|');
            // Fewer than 8 parts gives null; parts after the eighth are ignored.
            if (p.Length < 8) return null;
            var m = new SentientMind { Name = p[0], Align = p[1], Purpose = p[2], Bane = p[3].Length > 0 ? p[3] : null, Quirk = p[4] };
            // A part that does not parse leaves the stat at 0.
            int.TryParse(p[5], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out m.Int);
            int.TryParse(p[6], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out m.Wis);
            int.TryParse(p[7], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out m.Cha);
            // Int below 10 gives empathy, 10 to 15 gives speech, and 16 or more gives telepathy.
            m.Talk = m.Int < 10 ? "empathy" : (m.Int < 16 ? "speech" : "telepathy");
            // Wis below 14 gives 30 ft; 14 or more gives 120 ft; 16 or more also adds darkvision
            // at 120 ft.
            m.Senses = "hearing and normal sight " + (m.Wis >= 14 ? "120" : "30") + " ft" + (m.Wis >= 16 ? ", darkvision 120 ft" : "");
            return m;
        }
    }
}
