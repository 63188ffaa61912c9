/*
 * Serializable records for server-wide quests and campaign snapshots, each packed into one string
 * of fields joined with "~". Campaigns nest chapters with "^" and chapter fields with "`". E
 * strips these separators from free text so packed strings split back into the same fields. Unpack
 * returns null when too few fields are present.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace FairyRace
{
    /// Одна заявка для всего сервера (clan-shared). Жизнь: open → accepted → (done|failed).
    /// Компактная — уходит в пир-состояние целиком.
    public class RQuest
    {
        public string Id, Type, Status = "open", Giver;
        public string Title, Desc;
        public string Target;     // killstag: label целевого тега
        public int Count = 1, Progress;
        public int Reward;
        public string AcceptedBy = "", Realm = "";
        public int Day, Tier = 1;

        /// <summary>
        /// The order of the 14 fields must match the indices in Unpack. Id, Type, Status, Giver and
        /// Realm are not passed through E, so a "~" inside them would shift every later field.
        /// </summary>
        public string Pack() => string.Join("~", new[] { Id, Type, Status, Giver,
            E(Title), E(Desc), E(Target), Count.ToString(CultureInfo.InvariantCulture),
            Progress.ToString(CultureInfo.InvariantCulture), Reward.ToString(CultureInfo.InvariantCulture),
            E(AcceptedBy), Realm ?? "", Day.ToString(CultureInfo.InvariantCulture), Tier.ToString(CultureInfo.InvariantCulture) });
        public static RQuest Unpack(string s)
        {
            var p = s.Split('~');
            // Fewer than 14 fields gives null; extra fields are ignored.
            if (p.Length < 14) return null;
            return new RQuest { Id = p[0], Type = p[1], Status = p[2], Giver = p[3], Title = p[4], Desc = p[5], Target = p[6], Count = I(p[7]), Progress = I(p[8]), Reward = I(p[9]), AcceptedBy = p[10], Realm = p[11], Day = I(p[12]), Tier = I(p[13]) };
        }
        /// <summary>
        /// Null becomes "", "~" becomes "-", "|" becomes "/", and newline and "^" become spaces.
        /// This is lossy, so text does not round-trip exactly.
        /// </summary>
        internal static string E(string s) => (s ?? "").Replace("~", "-").Replace("|", "/").Replace("\n", " ").Replace("^", " ");
        /// <summary>
        /// Parses with the invariant culture; any value that fails to parse becomes 0.
        /// </summary>
        internal static int I(string s) => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;

        /// <summary>
        /// A quest with Count 0 counts as done at once.
        /// </summary>
        public bool Done => Progress >= Count;
    }

    /// Снимок кампании для клиентов (её варианты и текущий шаг). Без здоровья/бимов.
    public class RChapter
    {
        public string Realm, Title, Goal, Intro = "";
        public bool Done;
        public List<RSubQuest> Subs = new List<RSubQuest>();
    }
    public class RCampaign
    {
        public string Seed, Name, Villain, Hub;
        public int Current;
        public List<RChapter> Chapters = new List<RChapter>();
        /// <summary>
        /// Backticks in the title, goal and intro are replaced with apostrophes so chapter fields
        /// stay separable. The done flag is written as "1" or "0".
        /// </summary>
        public string Pack() => string.Join("~", new[] { RQuest.E(Seed), RQuest.E(Name), RQuest.E(Villain), Hub ?? "", Current.ToString(CultureInfo.InvariantCulture),
            string.Join("^", Chapters.Select(c => c.Realm + "`" + RQuest.E(c.Title).Replace("`","'") + "`" + RQuest.E(c.Goal).Replace("`", "'") + "`" + (c.Done ? "1" : "0") + "`" + RQuest.E(c.Intro).Replace("`","'") + "`" + RSubQuest.PackAll(c.Subs))) });
        public static RCampaign Unpack(string s)
        {
            // Fewer than six fields gives null.
            var p = s.Split('~'); if (p.Length < 6) return null;
            var r = new RCampaign { Seed = p[0], Name = p[1], Villain = p[2], Hub = p[3], Current = RQuest.I(p[4]) };
            foreach (var ch in p[5].Split(new[] { '^' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var f = ch.Split('`');
                // Chapters with fewer than four fields are dropped. Intro and sub-quests are
                // optional and default to empty.
                if (f.Length >= 4) r.Chapters.Add(new RChapter { Realm = f[0], Title = f[1], Goal = f[2], Done = f[3] == "1", Intro = f.Length > 4 ? f[4] : "", Subs = f.Length > 5 ? RSubQuest.UnpackAll(f[5]) : new List<RSubQuest>() });
            }
            return r;
        }
    }
}
