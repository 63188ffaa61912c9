using System.Globalization;

namespace FairyRace
{
    /// Цель реалма: убить Need особых монстров в нём.
    public class RObjective
    {
        public string Realm;      // чей реалм
        public string Spec;       // какой монстр: ключ ANIMA|... или имя префаба
        public string Owner;      // чья цель
        public bool Spawned;      // уже заспавнен ли
        public int Kills;         // сколько убито
        public int Need;          // сколько нужно

        /// <summary>
        /// Spawned is written as 1 or 0, and Unpack treats only "1" as true.
        /// </summary>
        public string Pack() => string.Join("~", new object[] { Realm, Spec, Owner, Spawned ? 1 : 0, Kills.ToString(CultureInfo.InvariantCulture), Need.ToString(CultureInfo.InvariantCulture) });
        public static RObjective Unpack(string s)
        {
            var p = s.Split('~');
            // Fewer than six fields means a malformed record and gives null.
            if (p.Length < 6) return null;
            return new RObjective { Realm = p[0], Spec = p[1], Owner = p[2], Spawned = p[3] == "1", Kills = RQuest.I(p[4]), Need = RQuest.I(p[5]) };
        }
    }
}
