using System;
using System.Linq;
using UnityEngine;
using BepInEx.Configuration;

namespace FairyRace
{
    // The Player's Handbook multiclassing as a house rule (House Rules: Multiclass = PHB).
    // Every level you gain goes to a class you choose; the prerequisite is 13 in the key
    // abilities of the new class and of the classes you already hold. Each class's features
    // arrive at its own level, and spell slots follow the multiclass caster level.
    public static class FefPhbMulticlass
    {
        public static ConfigEntry<string> Mode;

        public static bool On => Mode != null && Mode.Value == "PHB";

        public static void Init(ConfigFile cfg)
        {
            Mode = cfg.Bind("2 House Rules", "Multiclass", "PHB", FairyRacePlugin.AdminOnly(
                "PHB: the book's multiclassing - each level goes to a class you choose (prerequisites: 13 in the key abilities), every class's features at its own level, the multiclass spell slot table. HouseRule: the mod's simple multiclass (a second class from level 4, its spells 3 levels late).",
                new AcceptableValueList<string>("HouseRule", "PHB")));
        }

        public const string KSecond = "fef_mc_second";
        public const string KAssigned = "fef_mc_assigned";

        public static int SecondLevels(Player p)
        {
            if (!On || FairyMulticlass.Get(p) == null) return 0;
            // The main class always keeps at least one level. Example: at level 5 a stored count
            // of 9 reads as 4, and a negative count reads as 0.
            return Mathf.Clamp(CD.GetInt(p, KSecond), 0, Mathf.Max(0, PlayerLevel.Level(p) - 1));
        }

        /// <summary>
        /// Whatever the second and further classes don't hold belongs to the main class, including
        /// levels not yet assigned.
        /// </summary>
        public static int MainLevels(Player p) => PlayerLevel.Level(p) - SecondLevels(p)
            - FefClassLedger.ExtraLevels(p);

        public static int Unassigned(Player p) => Mathf.Max(0, PlayerLevel.Level(p) - CD.GetInt(p, KAssigned));

        /// <summary>
        /// "|" means any one of the abilities and "+" means all of them. Each token must be an Abil
        /// name, or Enum.Parse in Meets throws. An unknown class gives "", which means no
        /// prerequisite.
        /// </summary>
        public static string KeyAbilities(string cls)
        {
            switch (cls)
            {
                case "Barbarian": return "STR";
                case "Bard": case "Sorcerer": case "Warlock": return "CHA";
                case "Cleric": case "Druid": return "WIS";
                case "Fighter": return "STR|DEX";
                case "Monk": return "DEX+WIS";
                case "Paladin": return "STR+CHA";
                case "Ranger": return "DEX+WIS";
                case "Rogue": return "DEX";
                case "Runesmith": case "Wizard": return "INT";
                default: return "";
            }
        }

        static bool Meets(Player p, string cls)
        {
            string key = KeyAbilities(cls);
            if (key.Length == 0) return true;
            System.Func<string, bool> one = a => FifthEd.Score(p, (Abil)Enum.Parse(typeof(Abil), a)) >= 13;
            if (key.Contains("|")) { foreach (string a in key.Split('|')) if (one(a)) return true; return false; }
            foreach (string a in key.Split('+')) if (!one(a)) return false;
            return true;
        }

        public static bool CanTake(Player p, string sec, out string why)
        {
            why = null;
            if (!On) return true;
            string main = PlayerClass.Get(p);
            // The main class is checked before the other held classes, so its message wins when
            // several fail.
            if (!Meets(p, main)) { why = "PHB multiclassing needs 13 " + KeyAbilities(main).Replace("|", " or ").Replace("+", " and ") + " for your " + main + "."; return false; }
            foreach (string c in FefClassLedger.Classes(p))
                if (c != main && !Meets(p, c)) { why = "PHB multiclassing needs 13 " + KeyText(c) + " for your " + c + "."; return false; }
            if (!Meets(p, sec)) { why = "PHB multiclassing needs 13 " + KeyAbilities(sec).Replace("|", " or ").Replace("+", " and ") + " to become a " + sec + "."; return false; }
            return true;
        }

        // A second class picked: one level in it, every level so far counted as assigned
        public static void OnPick(Player p)
        {
            if (!On || p == null) return;
            CD.Set(p, KSecond, "1");
            // Every level up to now counts as assigned, so picking a class leaves nothing pending.
            CD.Set(p, KAssigned, PlayerLevel.Level(p).ToString());
            FefClassLedger.Save(p);
        }

        // fef multiclass level <class>|main|second: the next unassigned level goes to that class
        public static string Assign(Player p, string which)
        {
            if (!On) return "PHB multiclassing isn't in play (House Rules: Multiclass = PHB).";
            // A class named outright goes through the ledger and its PHB prerequisites
            string cls = ClassDefs.All.Select(d => d.Id).FirstOrDefault(c => c.Equals(which ?? "", StringComparison.OrdinalIgnoreCase));
            // Class names match case-insensitively. Take's message is returned whether it succeeds
            // or fails.
            if (cls != null) { FefClassLedger.Take(p, cls, out string why); return why; }
            if (FairyMulticlass.Get(p) == null) return "You have no second class.";
            if (Unassigned(p) <= 0) return "Every level you have is already assigned. " + Text(p);
            // Any word starting with "s" means second. Anything else, including "main" or an empty
            // word, gives the level to the main class.
            bool second = (which ?? "").StartsWith("s", StringComparison.OrdinalIgnoreCase);
            if (second) CD.Set(p, KSecond, (CD.GetInt(p, KSecond) + 1).ToString());
            // A main-class level needs no counter of its own: raising the assigned count without
            // raising the second class's count leaves the level with MainLevels.
            CD.Set(p, KAssigned, (CD.GetInt(p, KAssigned) + 1).ToString());
            FefClassLedger.Save(p);
            return "Level " + CD.GetInt(p, KAssigned) + " goes to your " + (second ? FairyMulticlass.Get(p) : PlayerClass.Get(p)) + ". " + Text(p);
        }

        // The status line
        public static string Text(Player p)
        {
            if (!On) return "Multiclass: the mod's simple rule (House Rules: Multiclass = HouseRule).";
            if (FairyMulticlass.Get(p) == null)
                return PlayerClass.Get(p) + " " + MainLevels(p)
                    + ". PHB multiclassing: 13 in the key abilities of the new class and of yours"
                    + (Unassigned(p) > 0
                        ? "; " + Unassigned(p) + " level" + (Unassigned(p) == 1 ? "" : "s") + " to give a class: fef multiclass level <class>"
                        : "")
                    + ".";
            return FefClassLedger.Text(p) + " (caster level " + CasterLevel(p) + ")"
                + (Unassigned(p) > 0
                    ? "; " + Unassigned(p) + " level" + (Unassigned(p) == 1 ? "" : "s") + " to assign: fef multiclass level <class>|main|second"
                    : "")
                + ".";
        }
        // Caster level per class for the multiclass slot table: full casters their level,
        // Ranger and Paladin half rounded down, Runesmith half rounded up, Spellblade
        // fighters and Spellthief rogues a third; every other class 0
        public static int CasterLevelOf(string cls, string sub, int lvl)
        {
            switch (cls)
            {
                case "Bard": case "Cleric": case "Wizard": case "Druid": case "Sorcerer": return lvl;
                // Example at level 5: Ranger and Paladin 2, Runesmith 3. A level 7 Spellblade
                // gives 2.
                case "Ranger": case "Paladin": return lvl / 2;
                case "Runesmith": return (lvl + 1) / 2;
                case "Fighter": return sub == "Spellblade" ? lvl / 3 : 0;
                case "Rogue": return sub == "Spellthief" ? lvl / 3 : 0;
                default: return 0;
            }
        }
        public static int CasterLevel(Player p)
        {
            int sum = 0;
            foreach (FefClassLedger.Entry e in FefClassLedger.Entries(p))
                sum += CasterLevelOf(e.Class, Subclass.OfClass(p, e.Class) ?? FefSubclassSlots.Of(p, e.Class), e.Levels);
            return sum;
        }

        // The one class with spellcasting and its level (warlocks don't count); null when
        // there is none or several
        public static string SingleCaster(Player p, out int level)
        {
            level = 0;
            string one = null;
            string main = PlayerClass.Get(p);
            foreach (FefClassLedger.Entry e in FefClassLedger.Entries(p))
                if (e.Levels > 0 && e.Class != "Warlock")
                {
                    // A fighter or rogue counts as a caster only with a third-caster subclass.
                    bool caster = e.Class == "Fighter" || e.Class == "Rogue"
                        ? SpellAccess.IsThirdCaster(e.Class, FefSubclassSlots.Of(p, e.Class))
                        : SpellAccess.ProgressionFor(e.Class) != SpellAccess.CasterProgression.None;
                    if (!caster) continue;
                    // A second caster means there is no single one, and the level is reset to 0.
                    if (one != null) { level = 0; return null; }
                    one = e.Class;
                    level = e.Levels;
                }
            return one;
        }

        // Hit points: the first level gets the full hit die, every later level half the
        // class's die + 1, each plus CON and at least 1
        public static int Hp(Player p, int con)
        {
            var entries = FefClassLedger.Entries(p);
            if (!On || entries.Count == 0) return 0;
            int hp = 0;
            bool first = true;
            foreach (FefClassLedger.Entry e in entries)
            {
                int die = FifthEd.HitDie(e.Class);
                for (int lv = 0; lv < e.Levels; lv++)
                {
                    // The ledger's first entry, the main class, gets the full die. Example with a
                    // d10 and CON +2: 12 at first level, then 10/2+1+2 = 8 for each later level. A
                    // large CON penalty still gives 1 per level.
                    hp += first ? Mathf.Max(1, die + con) : Mathf.Max(1, die / 2 + 1 + con);
                    first = false;
                }
            }
            return hp;
        }

        // An effect's unlock level: the class's own level has to reach the class table's
        // level; until then it lies beyond the character's level
        public static int UnlockAt(Player p, bool second, int classUnlock)
        {
            // 999 and above: never unlocks
            if (classUnlock >= 999) return classUnlock;
            return UnlockAtLevel(p, second ? SecondLevels(p) : MainLevels(p), classUnlock);
        }

        // The same rule at an explicit own-class level
        public static int UnlockAtLevel(Player p, int own, int classUnlock)
        {
            if (classUnlock >= 999) return classUnlock;
            int level = PlayerLevel.Level(p);
            // A locked effect is pushed past the character's level by the missing class levels.
            // Example: level 6, own 3, table 5 gives 6+2 = 8. Once unlocked, the result never
            // exceeds the character's level.
            if (own < classUnlock) return level + (classUnlock - own);
            return Mathf.Min(level, classUnlock);
        }

        public static void Commands()
        {
            FefAdmin.With(FefAdmin.Add("multiclass", "Your classes and levels (House Rules: Multiclass = PHB): fef multiclass level <class>|main|second gives a waiting level to that class.", false),
                new object[] { FefArg.Text, "level", false, FefArg.Text, "class|main|second", false }).Local = a =>
            {
                Player p = Player.m_localPlayer;
                if (p == null) { FefAdmin.Out("fef: no character loaded."); return; }
                // "level" needs a class argument after it; anything else shows the status line.
                FefAdmin.Out(a.Length > 1 && a[0].Equals("level", StringComparison.OrdinalIgnoreCase)
                    ? Assign(p, a[1]) : Text(p));
            };
        }

        // Warlock levels held, as the main, second or any further class
        public static int WarlockLevel(Player p)
        {
            // The main class is checked first, then the second, then the ledger's further classes.
            if (PlayerClass.Get(p) == "Warlock") return MainLevels(p);
            if (FairyMulticlass.Get(p) == "Warlock") return SecondLevels(p);
            return FefClassLedger.ClassLevel(p, "Warlock");
        }


        // PHB prerequisite check
        public static bool MeetsKey(Player p, string cls) => Meets(p, cls);

        public static string KeyText(string cls) => KeyAbilities(cls).Replace("|", " or ").Replace("+", " and ");
    }
}
