using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace
{
    // ===================== 5E skills ======================
    // The eighteen 5e skills, each tied to one of the six abilities. A player's
    // panel lets them mark the skills their class makes them good at (each class
    // picks a set number from its list). A check rolls 1d20 + ability mod +
    // proficiency bonus when proficient (proficiency times two for expertise), with
    // disadvantage from the heavy armour the sheet already tracks.
    public static class FefSkills
    {
        public const string PicksKey = "fef_skills";
        public const string ExpertiseKey = "fef_exp";
        public const string LoreKey = "fef_lore"; // creatures whose lore we've learned, "," separated
        public const string HaggleKey = "fef_haggle";

        // Server-enforced toggles, read from FairyRace.cfg.
        public static ConfigEntry<bool> LockedChests;
        public static ConfigEntry<int> LockedChestChance;
        public static ConfigEntry<bool> HiddenCaches;
        public static ConfigEntry<bool> CreatureLore;

        // Blob form of the learned-lore set, so a lookup is one compare rather than
        // a string split every frame Jotunn shows a health bar.
        private static string s_loreRaw;
        private static readonly HashSet<string> s_lore = new HashSet<string>();

        // Which skills each class has access to. Each entry is (picks, available
        // list) - the classes with a real choice get three or four picked from the
        // eighteen; the rest get a fixed handful. The point is that a player can
        // play against type, so a barbarian who wants Insight or a wizard who wants
        // Perception isn't locked out.
        static readonly Dictionary<string, (int picks, Skill[] list)> ClassSkills =
            new Dictionary<string, (int, Skill[])>
        {
            { "Barbarian", (2, new[]{ Skill.Athletics, Skill.Perception, Skill.Survival, Skill.Intimidation, Skill.Nature, Skill.AnimalHandling }) },
            { "Bard",      (3, new[]{ Skill.Performance, Skill.Persuasion, Skill.Deception }.Concat(AllSkillsExcept(Skill.Performance, Skill.Persuasion, Skill.Deception)).ToArray()) },
            { "Cleric",    (2, new[]{ Skill.Religion, Skill.Medicine, Skill.Insight, Skill.History, Skill.Persuasion }) },
            { "Druid",     (2, new[]{ Skill.Nature, Skill.Perception, Skill.Survival, Skill.AnimalHandling, Skill.Medicine, Skill.Insight, Skill.Arcana, Skill.Religion }) },
            { "Fighter",   (2, new[]{ Skill.Athletics, Skill.Perception, Skill.Intimidation, Skill.Survival, Skill.Acrobatics, Skill.AnimalHandling, Skill.History, Skill.Insight }) },
            { "Monk",      (2, new[]{ Skill.Acrobatics, Skill.Stealth, Skill.Athletics, Skill.Insight, Skill.History, Skill.Religion }) },
            { "Paladin",   (2, new[]{ Skill.Athletics, Skill.Religion, Skill.Persuasion, Skill.Intimidation, Skill.Insight, Skill.Medicine }) },
            { "Ranger",    (3, new[]{ Skill.Survival, Skill.Perception, Skill.Stealth, Skill.Nature, Skill.AnimalHandling, Skill.Athletics, Skill.Insight, Skill.Investigation }) },
            { "Rogue",     (4, new[]{ Skill.Stealth, Skill.SleightOfHand, Skill.Perception, Skill.Acrobatics, Skill.Deception, Skill.Investigation, Skill.Insight, Skill.Athletics, Skill.Intimidation, Skill.Performance, Skill.Persuasion }) },
            { "Sorcerer",  (2, new[]{ Skill.Arcana, Skill.Persuasion, Skill.Deception, Skill.Insight, Skill.Intimidation, Skill.Religion }) },
            { "Warlock",   (2, new[]{ Skill.Arcana, Skill.Intimidation, Skill.Deception, Skill.History, Skill.Investigation, Skill.Nature, Skill.Religion }) },
            { "Wizard",    (2, new[]{ Skill.Arcana, Skill.History, Skill.Investigation, Skill.Insight, Skill.Medicine, Skill.Religion }) },
            { "Runesmith", (2, new[]{ Skill.Arcana, Skill.Investigation, Skill.SleightOfHand, Skill.History, Skill.Medicine, Skill.Nature, Skill.Perception }) },
        };

        public static readonly Skill[] AllSkills = (Skill[])Enum.GetValues(typeof(Skill));

        // Config wiring for the world systems.
        public static void Init(BepInEx.Configuration.ConfigFile cfg)
        {
            LockedChests = cfg.Bind("3 World", "LockedChests", true,
                FairyRacePlugin.AdminOnly("Some dungeon treasure chests are locked: pick the lock "
                    + "(DEX + thieves' tools) or force it (Athletics)."));
            LockedChestChance = cfg.Bind("3 World", "LockedChestChance", 40,
                FairyRacePlugin.AdminOnly("Percent of dungeon treasure chests that are locked."));
            HiddenCaches = cfg.Bind("3 World", "HiddenCaches", true,
                FairyRacePlugin.AdminOnly("Hidden caches in the wilds, found with Perception "
                    + "(passive while walking, active while crouching still)."));
            CreatureLore = cfg.Bind("3 World", "CreatureLore", true,
                "Looking at a creature rolls a knowledge check; on a success its CR and "
                    + "damage traits show on its health bar.");
        }

        // Which ability a skill is tied to (book: Strength, Dexterity, Intelligence,
        // Wisdom, Charisma).
        public static Abil AbilityOf(Skill s)
        {
            switch (s)
            {
                case Skill.Athletics: return Abil.STR;
                case Skill.Acrobatics: case Skill.SleightOfHand: case Skill.Stealth: return Abil.DEX;
                case Skill.Arcana: case Skill.History: case Skill.Investigation:
                case Skill.Nature: case Skill.Religion: return Abil.INT;
                case Skill.AnimalHandling: case Skill.Insight: case Skill.Medicine:
                case Skill.Perception: case Skill.Survival: return Abil.WIS;
                // Deception, Intimidation, Performance and Persuasion fall through to Charisma.
                default: return Abil.CHA;
            }
        }
        public static string Name(Skill s)
        {
            switch (s) { case Skill.AnimalHandling: return "Animal Handling"; case Skill.SleightOfHand: return "Sleight of Hand"; default: return s.ToString(); }
        }
        static IEnumerable<Skill> AllSkillsExcept(params Skill[] not) => ((Skill[])Enum.GetValues(typeof(Skill))).Where(s => !not.Contains(s));

        // How many a class picks, and the list it picks from. Zero means no picker
        // (no class or an unknown one).
        public static int ClassPickCount(string cls) =>
            cls != null && ClassSkills.TryGetValue(cls, out var d) ? d.picks : 0;
        public static Skill[] ClassList(string cls) =>
            cls != null && ClassSkills.TryGetValue(cls, out var d) ? d.list : new Skill[0];

        // Background and race skills. These are proficiencies, not picks; they
        // combine with the class picks.
        public static Skill[] BackgroundSkills(string bg)
        {
            switch (bg)
            {
                case "Soldier": return new[]{ Skill.Athletics, Skill.Intimidation };
                case "Sage": return new[]{ Skill.Arcana, Skill.History };
                case "Outlander": return new[]{ Skill.Athletics, Skill.Survival };
                case "Criminal": return new[]{ Skill.Deception, Skill.Stealth };
                case "Acolyte": return new[]{ Skill.Insight, Skill.Religion };
                case "FolkHero": return new[]{ Skill.AnimalHandling, Skill.Survival };
                case "Charlatan": return new[]{ Skill.Deception, Skill.SleightOfHand };
                case "Entertainer": return new[]{ Skill.Acrobatics, Skill.Performance };
                case "GuildArtisan": return new[]{ Skill.Insight, Skill.Persuasion };
                case "Hermit": return new[]{ Skill.Medicine, Skill.Religion };
                case "Noble": return new[]{ Skill.History, Skill.Persuasion };
                case "Sailor": return new[]{ Skill.Athletics, Skill.Perception };
                case "Urchin": return new[]{ Skill.SleightOfHand, Skill.Stealth };
            }
            // An unknown or null background grants no skills.
            return new Skill[0];
        }
        public static Skill[] RaceSkills(string race)
        {
            switch (race)
            {
                case "HighElf": case "WoodElf": case "Drow": case "ShadowElf": case "SeasonElf": case "Fairy":
                    return new[]{ Skill.Perception };
                case "HalfOrc": case "Orc": case "Minotaur":
                    return new[]{ Skill.Intimidation };
                case "Catfolk":
                    return new[]{ Skill.Perception, Skill.Stealth };
                case "Goliath":
                    return new[]{ Skill.Athletics };
                case "Bugbear":
                    return new[]{ Skill.Stealth };
                case "Lizardfolk":
                    return new[]{ Skill.Nature, Skill.Survival };
                case "Kobold":
                    return new[]{ Skill.Perception };
                case "HalfElf":
                    return new[]{ Skill.Persuasion, Skill.Perception };
                case "VersatileHuman":
                    return new[]{ Skill.Perception };
                case "Harefolk":
                    return new[]{ Skill.Perception };
                case "Satyr":
                    return new[]{ Skill.Performance, Skill.Persuasion };
                case "Owlkin":
                    return new[]{ Skill.Stealth };
                case "Lionfolk":
                    return new[]{ Skill.Perception };
            }
            // An unknown or null race grants no skills.
            return new Skill[0];
        }

        /// <summary>
        /// Splits the stored comma list into skills, skipping parts that are not skill names and
        /// dropping repeats, so a hand-edited or stale value still loads. An absent or empty value
        /// gives an empty list.
        /// </summary>
        static List<Skill> ParseList(Player p, string key)
        {
            var l = new List<Skill>(); var raw = CD.Get(p, key, null);
            if (string.IsNullOrEmpty(raw)) return l;
            foreach (var part in raw.Split(','))
                if (Enum.TryParse(part, out Skill s) && !l.Contains(s)) l.Add(s);
            return l;
        }
        /// <summary>
        /// An empty list is stored as null, which removes the key, so an empty selection looks the
        /// same as one never made.
        /// </summary>
        static void SaveList(Player p, string key, List<Skill> l) =>
            CD.Set(p, key, l.Count == 0 ? null : string.Join(",", l.Select(s => s.ToString()).ToArray()));

        // The skills this player may pick, in their chosen order (falls back to the
        // list start for the class).
        public static List<Skill> ClassPicks(Player p)
        {
            var cls = PlayerClass.Get(p);
            int n = ClassPickCount(cls);
            var list = ClassList(cls);
            // Stored picks are filtered to the current class list and capped at its count, so
            // changing class never carries over picks the new class cannot make.
            var mine = ParseList(p, PicksKey).Where(s => list.Contains(s)).Take(n).ToList();
            // If nothing valid is stored, the first n entries of the class list are used. The
            // order of the lists in ClassSkills therefore sets each class's defaults.
            if (mine.Count == 0) mine = list.Take(n).ToList();
            return mine;
        }
        public static bool HasChosen(Player p) =>
            !string.IsNullOrEmpty(CD.Get(p, PicksKey, null));

        public static bool TogglePick(Player p, Skill s)
        {
            var cls = PlayerClass.Get(p);
            int max = ClassPickCount(cls);
            if (!ClassList(cls).Contains(s)) return false;
            // Materialise the current picks (defaults included) before editing, so a
            // first toggle doesn't start from an empty set.
            var l = HasChosen(p)
                ? ParseList(p, PicksKey).Where(k => ClassList(cls).Contains(k)).ToList()
                : new List<Skill>();
            if (l.Contains(s)) l.Remove(s);
            else if (l.Count < max) l.Add(s);
            else return false;
            SaveList(p, PicksKey, l.Count == 0 ? new List<Skill>() : l);
            // The key is set to "none" so HasChosen reports true after the last pick is removed.
            // ParseList reads no skills from it, because "none" is not a skill name.
            if (l.Count == 0) CD.Set(p, PicksKey, "none"); // materialised, distinct from untouched
            return true;
        }
        /// <summary>
        /// Expertise is cleared together with the picks, since the default expertise is derived
        /// from the picks.
        /// </summary>
        public static void ClearPicks(Player p) { CD.Set(p, PicksKey, null); CD.Set(p, ExpertiseKey, null); }

        // Proficiency: class picks, background, race, the Observant feat, skilled
        // feat picks, and knowledge expertise.
        public static bool Proficient(Player p, Skill s)
        {
            // A null player is treated as proficient in nothing.
            if (p == null) return false;
            return ClassPicks(p).Contains(s)
                || BackgroundSkills(FairyBackgrounds.Get(p)).Contains(s)
                || RaceSkills(Race.Get(p)).Contains(s)
                || (s == Skill.Perception && FeatsExtra.Has(p, FairyFeat.Observant))
                || FefFeats120.SkilledPicks(p).Contains(s)
                || KnowledgeExpert(p, s)
                || FefSubclassLadder.LoreSkills(p).Contains(s) || FefSubclassLadder.KnowledgeOfTheAges(p);
        }

        // Expertise doubles the proficiency bonus. A character has a number of
        // expertise slots that grows with level (Rogues and Bards).
        public static bool KnowledgeExpert(Player p, Skill s) =>
            ((s == Skill.Arcana || s == Skill.History) && Subclass.Is(p, "LoreDomain"))
            || FefOptionalFeatures.Canny(p, s);

        public static int ExpertiseSlots(Player p)
        {
            var cls = PlayerClass.Get(p);
            int lv = PlayerLevel.Level(p);
            // Rogues have 2 slots at levels 1-5 and 4 from level 6. Bards have 0 below level 3, 2
            // at levels 3-9, and 4 from level 10.
            if (cls == "Rogue") return lv < 6 ? 2 : 4;
            if (cls == "Bard") return lv < 3 ? 0 : (lv < 10 ? 2 : 4);
            return 0;
        }
        public static List<Skill> Expertise(Player p)
        {
            int max = ExpertiseSlots(p);
            if (max == 0) return new List<Skill>();
            // Stored choices that are no longer proficient are dropped, and the rest are capped at
            // the current slot count.
            var l = ParseList(p, ExpertiseKey).Where(s => Proficient(p, s)).Take(max).ToList();
            // Default to the first N proficient class skills.
            if (l.Count == 0)
                l = AllSkills.Where(s => Proficient(p, s))
                    .OrderBy(s => ClassPicks(p).IndexOf(s) < 0 ? 99 : ClassPicks(p).IndexOf(s)).Take(max).ToList();
            return l;
        }
        public static bool ToggleExpertise(Player p, Skill s)
        {
            int max = ExpertiseSlots(p);
            if (max == 0 || !Proficient(p, s)) return false;
            // Stale entries that are no longer proficient are dropped here and are not written
            // back after the toggle.
            var l = ParseList(p, ExpertiseKey).Where(k => Proficient(p, k)).ToList();
            if (l.Count == 0) l = Expertise(p);
            if (l.Contains(s)) l.Remove(s);
            else if (l.Count < max) l.Add(s);
            else return false;
            SaveList(p, ExpertiseKey, l);
            return true;
        }

        // Jack of All Trades: level 2 Bards add half proficiency to non-proficient
        // skill checks. Reliable Talent: level 11 Rogues can't roll below 10 on a
        // check using a proficient skill.
        public static bool JackOfAllTrades(Player p) =>
            PlayerClass.Get(p) == "Bard" && PlayerLevel.Level(p) >= 2;
        public static bool ReliableTalent(Player p) =>
            PlayerClass.Get(p) == "Rogue" && PlayerLevel.Level(p) >= 11;

        // Final modifier: ability mod, proficiency (times 2 for expertise), Jack of
        // All Trades half proficiency, the Observant feat, pace and deity bonuses.
        public static int Bonus(Player p, Skill s)
        {
            int b = FifthEd.Mod(p, AbilityOf(s));
            int prof = FifthEd.ProficiencyBonus(p);
            // Expertise doubles proficiency. For example, with DEX mod +3 and proficiency +2,
            // Stealth is +5 when proficient and +7 with expertise.
            if (Proficient(p, s)) b += (Expertise(p).Contains(s) || KnowledgeExpert(p, s)) ? prof * 2 : prof;
            else if (JackOfAllTrades(p)) b += prof / 2;
            if (s == Skill.Perception && FeatsExtra.Has(p, FairyFeat.Observant)) b += 2;
            b += FefPace.SkillMod(p, s);
            // A Heimdall follower gets +1 here, and Passive adds another +2 on top, so passive
            // Perception rises by 3 in total.
            if (s == Skill.Perception && FairyDeities.Strength(p, "Heimdall") > 0) b++;
            if (s == Skill.Insight || s == Skill.Persuasion)
                if (FairyDeities.Strength(p, "Forseti") > 0) b++;
            if (s == Skill.Nature || s == Skill.Survival)
                if (FairyDeities.Strength(p, "Frey") > 0) b++;
            return b;
        }

        // Passive check: 10 plus the skill bonus, minus penalties for exhaustion,
        // heavy armour (Stealth), darkness and sunlight (Perception). A faithful
        // Heimdall gives +2 passive Perception.
        public static int Passive(Player p, Skill s) =>
            10 + Bonus(p, s) - (FefExhaustion.Level(p) >= 1 ? 5 : 0)
               - (s == Skill.Stealth && FefArmor.Kind(p) == FefArmor.ArmorKind.Heavy ? 5 : 0)
               - (s == Skill.Perception && FefDarkness.InDark(p) ? 5 : 0)
               - (s == Skill.Perception && FefRaceBody.InSunlight(p) ? 5 : 0)
               + (s == Skill.Perception && FairyDeities.Strength(p, "Heimdall") > 0 ? 2 : 0);

        // Skill check: 1d20 + skill bonus vs DC, with advantage (+1) or
        // disadvantage (-1). Logs and messages the result.
        public static bool Check(Player p, Skill s, int dc, string label, out string line, int advantage = 0, bool quiet = false)
        {
            if (FefExhaustion.Level(p) >= 1) advantage -= 1;
            if (s == Skill.Stealth && FefArmor.Kind(p) == FefArmor.ArmorKind.Heavy) advantage -= 1;
            // Armour training limits STR and DEX checks (SRD: Armor and Proficiency).
            if (AbilityOf(s) == Abil.STR || AbilityOf(s) == Abil.DEX)
                if (FefArmorRules.Untrained(p)) advantage -= 1;
            if ((s == Skill.Perception || s == Skill.Investigation) && FefDarkness.InDark(p)) advantage -= 1;
            if (s == Skill.Perception && FefRaceBody.InSunlight(p)) advantage -= 1;
            if (FefTeamwork.ConsumeHelp(p, Name(s) + " check")) advantage += 1;
            // Enhance Ability grants advantage on the check.
            if (FefSpellData.BuffOn(p, FairyAbility.EnhanceAbility)) advantage += 1;
            if ((s == Skill.Deception || s == Skill.Performance) && FeatsExtra.Has(p, FairyFeat.SilverTongue)) advantage += 1;
            if ((s == Skill.History || s == Skill.Arcana) && FeatsExtra.Has(p, FairyFeat.Polyglot)) advantage += 1;
            advantage += FefSubclassLadder.CheckAdvantage(p, s);
            // Guidance (cantrip): +1d4 once, added to the check before it is rolled.
            int guidance = 0;
            if (FefSpellData.BuffOn(p, FairyAbility.Guidance))
            {
                // Unity's integer Random.Range excludes the upper bound, so this gives 1-4 (a d4).
                // Guidance is used up even if the check would have passed without it.
                guidance = UnityEngine.Random.Range(1, 5);
                FefBuffs.Remove(p, FairyAbility.Guidance.ToString());
            }
            // Stacked modifiers only count by their sign. For example, +2 from help and Enhance
            // Ability with -1 from darkness still gives a single advantage roll. Equal amounts
            // cancel to a straight roll.
            int roll = FifthEdCombat.RollD20(Math.Sign(advantage), out int other);
            string race = Race.Get(p);
            // Lucky is applied before Reliable Talent, so a halfling Rogue's rerolled 1 can still
            // be raised to 10.
            if (roll == 1 && (race == "Halfling" || race == "LightfootHalfling" || race == "SturdyHalfling"))
                roll = UnityEngine.Random.Range(1, 21); // Lucky: reroll a natural 1
            if (ReliableTalent(p) && Proficient(p, s) && roll < 10) roll = 10; // can't roll below 10
            int total = Bonus(p, s) + guidance + FefSubclassCapstones.CheckBonus(p);
            if (FefSubclassLadder.KnowledgeOfTheAges(p)) FefSubclassLadder.SpendKnowledge(); // Knowledge of the Ages lasts one check
            // A Barbarian's STR check can't come out below their Strength score.
            int floor = FefClassFeatures20.StrengthCheckFloor(p, AbilityOf(s), roll + total);
            bool ok = floor >= dc;
            // The second d20 is shown only when a roll had advantage or disadvantage. On a
            // straight roll, "other" is not printed.
            line = $"{Name(s)} {roll}{(advantage != 0 ? "/" + other : "")}{FifthEd.Signed(total)} = {floor} vs DC {dc}";
            // Flash of Genius (INT), else Dark One's Own Luck (a d10), on a check that falls short.
            int flash = ok ? 0 : FefRunesmith.FlashOfGenius(p, dc - floor);
            int luck = ok || flash > 0 ? 0 : FefSubclassLadder.DarkLuck(p, dc - floor);
            if (flash + luck > 0)
            {
                floor += flash + luck;
                ok = floor >= dc;
                line += flash > 0 ? $", Flash of Genius +{flash} = {floor}" : $", Dark One's Own Luck +{luck} = {floor}";
            }
            // Inspiration (on a miss): spend it to take a fresh d20.
            if (!ok && FefDm.UseInspiration(p, Name(s) + " check"))
            {
                // Upper bound excluded, so this gives 1-20.
                int second = UnityEngine.Random.Range(1, 21);
                floor = second + total;
                ok = floor >= dc;
                line += $", Inspiration {second}{FifthEd.Signed(total)} = {floor}";
            }
            // The dice log is always written. The quiet setting only suppresses the on-screen
            // message.
            FefDiceLog.Add((ok ? "Success: " : "Failure: ") + line + (string.IsNullOrEmpty(label) ? "" : " - " + label));
            if (!quiet) p.Message(MessageHud.MessageType.TopLeft, FefLoc.L((string.IsNullOrEmpty(label) ? "" : label + ": ") + line + (ok ? " - success" : " - failure")));
            return ok;
        }

        // Generic ability check: 1d20 + ability mod + extra vs DC.
        public static bool AbilityCheck(Player p, Abil a, int extra, int dc, string label, out string line, int advantage = 0)
        {
            // AbilityCheck applies fewer modifiers than Check. It has no darkness, sunlight, feat,
            // Lucky, Reliable Talent or capstone adjustments. The caller's extra is added as-is.
            if (FefExhaustion.Level(p) >= 1) advantage -= 1; // exhaustion level 1+: disadvantage
            if (FefTeamwork.ConsumeHelp(p, FifthEd.AbilNames[(int)a] + " check")) advantage += 1;
            if (a == Abil.STR || a == Abil.DEX) if (FefArmorRules.Untrained(p)) advantage -= 1;
            if (FefSpellData.BuffOn(p, FairyAbility.EnhanceAbility)) advantage += 1;
            int guidance = 0;
            if (FefSpellData.BuffOn(p, FairyAbility.Guidance))
            {
                guidance = UnityEngine.Random.Range(1, 5);
                FefBuffs.Remove(p, FairyAbility.Guidance.ToString());
            }
            int roll = FifthEdCombat.RollD20(Math.Sign(advantage), out int other);
            int total = FifthEd.Mod(p, a) + extra + guidance;
            bool ok = roll + total >= dc;
            line = $"{FifthEd.AbilNames[(int)a]} check {roll}{(advantage != 0 ? "/" + other : "")}{FifthEd.Signed(total)} = {roll + total} vs DC {dc}";
            if (!ok && FefDm.UseInspiration(p, FifthEd.AbilNames[(int)a] + " check"))
            {
                int second = UnityEngine.Random.Range(1, 21);
                ok = second + total >= dc;
                line += $", Inspiration {second}{FifthEd.Signed(total)} = {second + total}";
            }
            // The label is always appended here, even when it is empty, and the message is always
            // shown.
            FefDiceLog.Add((ok ? "Success: " : "Failure: ") + line + " - " + label);
            p.Message(MessageHud.MessageType.TopLeft, FefLoc.L(label + ": " + line + (ok ? " - success" : " - failure")));
            return ok;
        }

        // Thieves' tools proficiency: Rogues, Runesmiths, Criminals, Urchins and
        // Charlatans.
        public static bool ThievesToolsProficient(Player p)
        {
            var cls = PlayerClass.Get(p); var bg = FairyBackgrounds.Get(p);
            return cls == "Rogue" || cls == "Runesmith" || bg == "Criminal" || bg == "Urchin" || bg == "Charlatan";
        }

        // ---------------------------------------------------------------
        // Check difficulty by biome.

        #region Tables
        public static int BiomeDc(Vector3 pos)
        {
            Heightmap.Biome biome;
            // If the biome lookup throws, the check falls back to DC 12, the same value as an
            // unlisted biome.
            try { biome = Heightmap.FindBiome(pos); } catch { return 12; } // baseline if the biome can't be read
            switch (biome)
            {
                case Heightmap.Biome.Meadows:     return 10;
                case Heightmap.Biome.BlackForest: return 12;
                case Heightmap.Biome.Swamp:       return 13;
                case Heightmap.Biome.Mountain:    return 14;
                case Heightmap.Biome.Plains:      return 15;
                case Heightmap.Biome.Mistlands:   return 16;
                case Heightmap.Biome.AshLands:    return 17;
                case Heightmap.Biome.DeepNorth:   return 17;
                case Heightmap.Biome.Ocean:       return 13;
                default:                          return 12;
            }
        }
        #endregion

        // ---------------------------------------------------------------
        // Skill text block for the character sheet.

        public static string SheetBlock(Player p)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("Skills (" + (HasChosen(p) ? "your picks" : "class defaults - choose on the Log's Skills tab") + "):");
            var exp = Expertise(p);
            foreach (var s in AllSkills)
            {
                bool prof = Proficient(p, s);
                sb.Append("  ").Append(prof ? (exp.Contains(s) ? "** " : "* ") : "   ")
                  .Append(Name(s)).Append(' ').Append(FifthEd.Signed(Bonus(p, s))).Append(" (")
                  .Append(FifthEd.AbilNames[(int)AbilityOf(s)]).Append(')').AppendLine();
            }
            sb.AppendLine($"Passive Perception {Passive(p, Skill.Perception)}"
                + (JackOfAllTrades(p) ? " - Jack of All Trades" : "")
                + (ReliableTalent(p) ? " - Reliable Talent" : ""));
            return sb.ToString();
        }

        // ---------------------------------------------------------------
        // Skill tab for the character panel.
        public static void DrawTab(Player p, GUIStyle h, GUIStyle txt, GUIStyle small, GUIStyle btn, GUIStyle sel)
        {
            GUILayout.Label(FefLoc.L("Skills"), h);
            var cls = PlayerClass.Get(p);
            int max = ClassPickCount(cls);
            var list = ClassList(cls);
            var mine = ClassPicks(p);

            GUILayout.Label(FefLoc.L("Passive Perception " + Passive(p, Skill.Perception) +
                ".   Armor class " + FefArmor.AC(p) + ".   * proficient, ** expertise."), small);
            if (max > 0)
                GUILayout.Label(FefLoc.L("Class skills: pick " + max + " from the " + cls + " list (" +
                    mine.Count + "/" + max + " chosen" + (HasChosen(p) ? "" : ", showing defaults") + ")."), small);
            else
                GUILayout.Label(FefLoc.L("Choose a class to pick class skills."), small);

            int slots = ExpertiseSlots(p);
            var exp = Expertise(p);
            if (slots > 0) GUILayout.Label(FefLoc.L("Expertise: " + exp.Count + "/" + slots +
                " (click E next to a proficient skill)."), small);

            foreach (var s in AllSkills)
            {
                GUILayout.BeginHorizontal();
                bool prof = Proficient(p, s);
                bool chosen = mine.Contains(s);
                bool granted = prof && !chosen;
                string label = (prof ? (exp.Contains(s) ? "** " : "* ") : "") +
                               Name(s) + " " + FifthEd.Signed(Bonus(p, s)) + " (" + FifthEd.AbilNames[(int)AbilityOf(s)] + ")";
                // Only skills on the class list can be clicked. Skills granted by background, race
                // or feat still show their bonus but cannot be toggled.
                GUI.enabled = list.Contains(s);
                if (GUILayout.Button(FefLoc.L(label), chosen ? sel : btn, GUILayout.Width(330f), GUILayout.Height(28f)))
                {
                    // First pick materialises the defaults, then toggles.
                    if (!HasChosen(p)) foreach (var d in mine) TogglePick(p, d);
                    if (!TogglePick(p, s))
                        p.Message(MessageHud.MessageType.TopLeft, FefLoc.L("Unpick another class skill first (" + max + " max)."));
                }
                // The expertise button works only for proficient skills and only when the class
                // has slots.
                GUI.enabled = slots > 0 && prof;
                if (GUILayout.Button(FefLoc.L(exp.Contains(s) ? "E*" : "E"), exp.Contains(s) ? sel : btn, GUILayout.Width(44f), GUILayout.Height(28f)))
                    if (!ToggleExpertise(p, s))
                        p.Message(MessageHud.MessageType.TopLeft, FefLoc.L("No free expertise slot."));
                // This is reset so that GUI.enabled does not carry over to the next row or to
                // later panel controls.
                GUI.enabled = true;
                // The source is checked in order: background, then race, then anything else. Any
                // other granted proficiency is labelled "feat", including Observant, Skilled picks
                // and knowledge expertise.
                GUILayout.Label(FefLoc.L(granted ? (BackgroundSkills(FairyBackgrounds.Get(p)).Contains(s) ? "background" :
                    (RaceSkills(Race.Get(p)).Contains(s) ? "race" : "feat")) : ""), small);
                GUILayout.EndHorizontal();
            }
            GUILayout.Space(6f);
            GUILayout.Label(FefLoc.L("Where skills matter: Perception finds hidden caches and traps, thieves' tools (DEX) open locked chests, Athletics forces them, Persuasion/Deception/Intimidation haggle with traders, Arcana/Nature/Religion/History recall creature lore, Medicine stabilizes the downed, Animal Handling calms tames and companions, Stealth adds to sneaking."), small);
        }

        // The knowledge skill for a creature type: beasts and fey by Nature, the
        // undead and fiends by Religion, humanoids and giants by History.
        public static Skill LoreSkill(CreatureType t)
        {
            switch (t)
            {
                // Any creature type not listed here falls back to Arcana.
                case CreatureType.Beast: case CreatureType.Fey: case CreatureType.Plant: return Skill.Nature;
                case CreatureType.Undead: case CreatureType.Fiend: case CreatureType.Celestial: return Skill.Religion;
                case CreatureType.Humanoid: case CreatureType.Giant: return Skill.History;
                default: return Skill.Arcana;
            }
        }
        public static bool Knows(Player p, string prefab)
        {
            if (p == null || prefab == null) return false;
            // Called for every frame a health bar is up, so keep the set parsed;
            // it only changes when a new creature's lore is learned.
            string raw = CD.Get(p, LoreKey, "") ?? "";
            // The cache is checked by reference, not by content. It is rebuilt only when CD hands
            // back a different string instance, so an equal but separately built string also
            // triggers a reparse, which is harmless. s_lore and s_loreRaw are shared by every
            // player this runs for, so switching players forces a reparse.
            if (!ReferenceEquals(raw, s_loreRaw))
            {
                s_lore.Clear();
                foreach (var k in raw.Split(',')) s_lore.Add(k);
                s_loreRaw = raw;
            }
            return s_lore.Contains(prefab);
        }
        public static void Learn(Player p, string prefab)
        {
            // Knows guards against duplicates, so a creature is appended at most once.
            if (Knows(p, prefab)) return;
            string raw = CD.Get(p, LoreKey, "");
            // The first entry is stored without a leading comma, and later ones are appended after
            // ",".
            CD.Set(p, LoreKey, string.IsNullOrEmpty(raw) ? prefab : raw + "," + prefab);
        }
    }

}
