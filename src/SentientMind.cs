/*
 * Holds a sentient mind's stats and traits, and turns them to and from a single pipe-separated
 * string of eight fields.
 */
using System;
using System.Linq;
using System.Globalization;

namespace FairyRace
{
    // A sentient mind's stats and character.
    public class SentientMind
    {
        public string Name;
        public string Align;
        public string Purpose;     // what this one wants
        public string Bane;        // what it fears
        public string Quirk;
        public string Talk;        // "empathy" / "speech" / "telepathy"
        public string Senses;
        public int Int, Wis, Cha;
        /// <summary>
        /// Rounds down as the tabletop table does, so Cha 9 gives -1 and Cha 7 gives -2;
        /// Cha 14 gives 2.
        /// </summary>
        public int ChaMod { get { return (int)Math.Floor((Cha - 10) / 2.0); } }

        /// <summary>
        /// Talk and Senses are left out because Decode derives them from Int and Wis. A null Bane
        /// is written as an empty field.
        /// </summary>
        public string Encode()
        {
            return string.Join("|", new[] { Name, Align, Purpose, Bane ?? "", Quirk,
                Int.ToString(CultureInfo.InvariantCulture), Wis.ToString(CultureInfo.InvariantCulture),
                Cha.ToString(CultureInfo.InvariantCulture) });
        }
        /// <summary>
        /// Returns null for empty input or fewer than eight fields. An unparsable number is read as
        /// 0, and an empty Bane as null.
        /// </summary>
        public static SentientMind Decode(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            var p = s.Split('|');
            if (p.Length < 8) return null;
            var m = new SentientMind { Name = p[0], Align = p[1], Purpose = p[2],
                Bane = p[3].Length > 0 ? p[3] : null, Quirk = p[4] };
            int.TryParse(p[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out m.Int);
            int.TryParse(p[6], NumberStyles.Integer, CultureInfo.InvariantCulture, out m.Wis);
            int.TryParse(p[7], NumberStyles.Integer, CultureInfo.InvariantCulture, out m.Cha);
            // Int below 10 gives empathy, 10 to 15 speech, and 16 or more telepathy. Wis 14 or
            // more gives 120 ft of sight, and 16 or more adds darkvision; for example, Int 12 and
            // Wis 15 give speech with hearing and normal sight 120 ft.
            m.Talk = m.Int < 10 ? "empathy" : (m.Int < 16 ? "speech" : "telepathy");
            m.Senses = "hearing and normal sight " + (m.Wis >= 14 ? "120" : "30") + " ft" + (m.Wis >= 16 ? ", darkvision 120 ft" : "");
            return m;
        }
    }
}
