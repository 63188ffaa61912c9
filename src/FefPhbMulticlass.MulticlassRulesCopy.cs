using BepInEx.Configuration;
using System;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// PHB multiclassing (House Rule, config "Multiclass"). In HouseRule mode the mod's simple rule applies:
    /// a second class from level 4, its spells 3 levels late. In PHB mode the book's takes over:
    ///   - a second class needs 13 in the key abilities of both your current class and the new one;
    ///   - each level is assigned to the main class or the second, and each class's levels count toward
    ///     its own unlocks and the combined caster level.
    /// </summary>
    public static class FefPhbMulticlass
    {
        public static ConfigEntry<string> Mode;  // HouseRule | PHB
        public const string KSecond = "fef_mc_second";     // levels in the second class
        public const string KAssigned = "fef_mc_assigned"; // character levels assigned so far

        public static bool On => Mode != null && Mode.Value == "PHB";

        public static void Init(ConfigFile cfg)
        {
            Mode = cfg.Bind("2 House Rules", "Multiclass", "HouseRule",
                FairyRacePlugin.AdminOnly(
                    "HouseRule: the mod's simple multiclass (a second class from level 4, its spells 3 levels late). "
                    + "PHB: the book's - prerequisites, levels split between the classes, the multiclass spell slot table.",
                    new AcceptableValueList<string>("HouseRule", "PHB")));
        }

        public static int SecondLevels(Player p)
        {
            if (!On || FairyMulticlass.Get(p) == null) { return 0; }
            // Capped at one below the character level, so the main class always keeps at least one
            // level.
            return Mathf.Clamp(CD.GetInt(p, KSecond), 0, Mathf.Max(0, PlayerLevel.Level(p) - 1));
        }

        public static int MainLevels(Player p) => PlayerLevel.Level(p) - SecondLevels(p);
        /// <summary>
        /// Never negative, even if more levels were recorded as assigned than the character has.
        /// </summary>
        public static int Unassigned(Player p) => Mathf.Max(0, PlayerLevel.Level(p) - CD.GetInt(p, KAssigned));

        /// <summary>
        /// The PHB prerequisites: STR for a Barbarian, CHA for a Bard/Sorcerer/Warlock, WIS for a
        /// Cleric/Druid, STR or DEX for a Fighter, DEX and WIS for a Monk, STR and CHA for a Paladin,
        /// DEX and WIS for a Ranger, DEX for a Rogue, INT for a Runesmith/Wizard.
        /// </summary>
        public static string KeyAbilities(string cls)
        {
            switch (cls)
            {
                case "Barbarian": return "STR";
                case "Bard": case "Sorcerer": case "Warlock": return "CHA";
                case "Cleric": case "Druid": return "WIS";
                // "|" means any one of the abilities is enough, "+" means all of them are needed.
                case "Fighter": return "STR|DEX";
                case "Monk": return "DEX+WIS";
                case "Paladin": return "STR+CHA";
                case "Ranger": return "DEX+WIS";
                case "Rogue": return "DEX";
                case "Runesmith": case "Wizard": return "INT";
                default: return "";
            }
        }

        private static bool Meets(Player p, string cls)
        {
            string key = KeyAbilities(cls);
            // A class with no listed key ability always qualifies.
            if (key.Length == 0) { return true; }
            // Enum.Parse throws if a listed ability name is not an Abil member.
            Func<string, bool> score = a => FifthEd.Score(p, (Abil)Enum.Parse(typeof(Abil), a)) >= 13;
            if (key.Contains("|"))
            {
                // Either ability at 13 or more passes.
                foreach (string a in key.Split('|')) { if (score(a)) { return true; } }
                return false;
            }
            foreach (string a in key.Split('+')) { if (!score(a)) { return false; } }
            return true;
        }

        /// <summary>Whether the PHB rules allow taking this second class now (always in HouseRule mode).</summary>
        public static bool CanTake(Player p, string sec, out string why)
        {
            why = null;
            if (!On) { return true; }
            string main = PlayerClass.Get(p);
            if (!Meets(p, main))
            {
                why = "PHB multiclassing needs 13 " + KeyAbilities(main).Replace("|", " or ").Replace("+", " and ")
                    + " for your " + main + ".";
                return false;
            }
            if (!Meets(p, sec))
            {
                why = "PHB multiclassing needs 13 " + KeyAbilities(sec).Replace("|", " or ").Replace("+", " and ")
                    + " to become a " + sec + ".";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Called when a second class is chosen: one level goes to the second class, the rest of your
        /// current levels to the main class, and all of them count as assigned.
        /// </summary>
        public static void OnPick(Player p)
        {
            if (!On || p == null) { return; }
            CD.Set(p, KSecond, "1");
            CD.Set(p, KAssigned, PlayerLevel.Level(p).ToString());
        }

        /// <summary>Assigns the newest unassigned level to the second class ("second") or the main one.</summary>
        public static string Assign(Player p, string which)
        {
            if (!On) { return "PHB multiclassing isn't in play (House Rules: Multiclass = PHB)."; }
            if (FairyMulticlass.Get(p) == null) { return "You have no second class."; }
            if (Unassigned(p) <= 0) { return "Every level you have is already assigned. " + Text(p); }
            // Any word starting with "s" picks the second class; anything else, or null, picks the
            // main one.
            bool sec = (which ?? "").StartsWith("s", StringComparison.OrdinalIgnoreCase);
            if (sec) { CD.Set(p, KSecond, (CD.GetInt(p, KSecond) + 1).ToString()); }
            // Each call assigns just one level, the next after those already assigned.
            CD.Set(p, KAssigned, (CD.GetInt(p, KAssigned) + 1).ToString());
            return "Level " + CD.GetInt(p, KAssigned) + " goes to your " + (sec ? FairyMulticlass.Get(p) : PlayerClass.Get(p)) + ". " + Text(p);
        }

        public static string Text(Player p)
        {
            if (!On) { return "Multiclass: the mod's simple rule (House Rules: Multiclass = HouseRule)."; }
            string sec = FairyMulticlass.Get(p);
            if (sec == null) { return "No second class. PHB multiclassing: 13 in both classes' key abilities."; }
            return PlayerClass.Get(p) + " " + MainLevels(p) + " / " + sec + " " + SecondLevels(p)
                + " (caster level " + CasterLevel(p) + ")"
                + (Unassigned(p) > 0 ? "; " + Unassigned(p) + " level" + (Unassigned(p) == 1 ? "" : "s")
                    + " to assign: fef multiclass level main|second" : "") + ".";
        }

        /// <summary>One class's levels as caster levels: full (Bard, Cleric, Wizard, Druid, Sorcerer), half
        /// (Ranger, Paladin; a Runesmith rounds up), a third for a Spellblade Fighter and a Spellthief Rogue.</summary>
        public static int CasterLevelOf(string cls, string sub, int lvl)
        {
            switch (cls)
            {
                case "Bard": case "Cleric": case "Wizard": case "Druid": case "Sorcerer": return lvl;
                // E.g. a level 5 Ranger counts as caster level 2, a level 5 Runesmith as 3.
                case "Ranger": case "Paladin": return lvl / 2;
                case "Runesmith": return (lvl + 1) / 2;
                // The second class is passed with no subclass, so a second-class Fighter or Rogue
                // adds 0.
                case "Fighter": return sub == "Spellblade" ? lvl / 3 : 0;
                case "Rogue": return sub == "Spellthief" ? lvl / 3 : 0;
                default: return 0;
            }
        }

        public static int CasterLevel(Player p)
            => CasterLevelOf(PlayerClass.Get(p), Subclass.Get(p), MainLevels(p))
             + CasterLevelOf(FairyMulticlass.Get(p), null, SecondLevels(p));

        /// <summary>
        /// The character level at which a class unlock (given in that class's own levels) is reached,
        /// for the main or the second class. 999 stays 999.
        /// </summary>
        public static int UnlockAt(Player p, bool second, int classUnlock)
        {
            // 999 marks an unlock that is never reached and is passed through unchanged.
            if (classUnlock >= 999) { return classUnlock; }
            int lvl = PlayerLevel.Level(p);
            int n = second ? SecondLevels(p) : MainLevels(p);
            // If not yet reached, one more class level is needed per missing level; e.g. level 6
            // with 3 second-class levels and an unlock at 5 gives 8.
            return n >= classUnlock ? Mathf.Min(lvl, classUnlock) : lvl + (classUnlock - n);
        }

        public static void Commands()
        {
            FefAdmin.Add("multiclass", "Your multiclass split (House Rules: Multiclass = PHB): fef multiclass level main|second assigns your newest level.", false)
                .With(FefArg.Text, "level", false, FefArg.Text, "main|second", false)
                .Local = a =>
                {
                    Player p = Player.m_localPlayer;
                    if (p == null) { FefAdmin.Out("fef: no character loaded."); return; }
                    // "level <main|second>" assigns a level; anything else only shows the split.
                    FefAdmin.Out(a.Length > 1 && a[0].Equals("level", StringComparison.OrdinalIgnoreCase) ? Assign(p, a[1]) : Text(p));
                };
        }

        /// <summary>
        /// Warlock levels count from whichever class slot holds Warlock, main first.
        /// </summary>
        public static int WarlockLevel(Player p)
            => PlayerClass.Get(p) == "Warlock" ? MainLevels(p)
             : FairyMulticlass.Get(p) == "Warlock" ? SecondLevels(p) : 0;
    }
}
