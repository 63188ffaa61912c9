/*
 * Works out, in feet, how far a creature may move in one turn and how many attacks it gets, and
 * converts feet to world metres through one configurable scale. CreatureFeet sends players to
 * PlayerFeet, non-brawler hirelings to CompanionFeet and everyone else to a bestiary row, then the
 * Vanilla table, then a default of 30 ft. PlayerFeet and CompanionFeet add race and class feet and
 * pass the result through TurnFeet, which applies bonuses, Haste, exhaustion and holds. The only
 * shared state is the MetresPerFiveFeet setting, which is read again on every conversion.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Turn speeds in feet (5e): a character's by race, class, feats and spells, a companion's, and
    /// a creature's from its stat row; how many attacks a turn holds; feet to metres and back; and
    /// the initiative bonus.
    /// </summary>
    public static class FefSpeeds
    {
        /// <summary>Metres in one 5-foot square (1.5 = true scale).</summary>
        public static ConfigEntry<float> MetresPerFiveFeet;

        /// <summary>
        /// Falls back to 1.5 when the setting is unbound or not positive, so a zero or negative
        /// entry can never cause a division by zero or flip the sign in MToFt.
        /// </summary>
        static float PerFive => MetresPerFiveFeet != null && MetresPerFiveFeet.Value > 0f ? MetresPerFiveFeet.Value : 1.5f;

        /// <summary>
        /// Worked example at the default 1.5: 30 ft is 6 squares, and 6 × 1.5 = 9 m.
        /// </summary>
        public static float FtToM(float ft) => ft / 5f * PerFive;
        /// <summary>
        /// Inverse of FtToM: 9 m / 1.5 × 5 = 30 ft. Both read the same PerFive, so a round trip
        /// gives back the input while the setting stays unchanged.
        /// </summary>
        public static float MToFt(float m) => m / PerFive * 5f;

        /// <summary>Walking feet, flying feet and attacks a turn, for the game's own creatures.</summary>
        static readonly Dictionary<string, (int walk, int fly, int attacks)> Vanilla = new Dictionary<string, (int, int, int)>(System.StringComparer.OrdinalIgnoreCase)
        {
            { "Boar", (40, 0, 1) }, { "Boar_piggy", (40, 0, 1) }, { "Deer", (50, 0, 1) }, { "Neck", (30, 0, 1) },
            { "Greyling", (30, 0, 1) }, { "Hare", (40, 0, 1) }, { "Chicken", (30, 0, 1) }, { "Hen", (30, 0, 1) },
            { "Eikthyr", (50, 0, 2) }, { "Greydwarf", (30, 0, 1) }, { "Greydwarf_Elite", (40, 0, 2) }, { "Greydwarf_Shaman", (30, 0, 1) },
            { "Troll", (30, 0, 3) }, { "Troll_Summoned", (30, 0, 3) }, { "Skeleton", (30, 0, 1) }, { "Skeleton_NoArcher", (30, 0, 1) },
            { "Skeleton_Poison", (30, 0, 1) }, { "Skeleton_Hildir", (30, 0, 2) }, { "Ghost", (0, 40, 1) }, { "gd_king", (20, 0, 2) },
            { "Bjorn", (40, 0, 2) }, { "Draugr", (30, 0, 1) }, { "Draugr_Ranged", (30, 0, 1) }, { "Draugr_Elite", (30, 0, 2) },
            { "Blob", (20, 0, 1) }, { "BlobElite", (20, 0, 1) }, { "Leech", (10, 0, 1) }, { "Surtling", (30, 0, 1) },
            { "Wraith", (0, 60, 1) }, { "Abomination", (30, 0, 2) }, { "Bonemass", (20, 0, 2) }, { "Unbjorn", (40, 0, 2) },
            { "Wolf", (40, 0, 1) }, { "Wolf_cub", (40, 0, 1) }, { "Fenring", (40, 0, 2) }, { "Fenring_Cultist", (30, 0, 2) },
            { "Fenring_Cultist_Hildir", (30, 0, 2) }, { "StoneGolem", (30, 0, 2) }, { "Hatchling", (30, 60, 1) }, { "Ulv", (40, 0, 1) },
            { "Bat", (5, 30, 1) }, { "Dragon", (40, 80, 3) }, { "Goblin", (30, 0, 1) }, { "GoblinArcher", (30, 0, 1) },
            { "GoblinBrute", (30, 0, 2) }, { "GoblinShaman", (30, 0, 1) }, { "GoblinBruteBros", (30, 0, 2) }, { "GoblinShaman_Hildir", (30, 0, 1) },
            { "Deathsquito", (10, 40, 1) }, { "Lox", (40, 0, 2) }, { "Lox_Calf", (40, 0, 1) }, { "BlobTar", (20, 0, 1) },
            { "GoblinKing", (30, 0, 3) }, { "Seeker", (30, 0, 1) }, { "SeekerBrute", (30, 0, 2) }, { "SeekerBrood", (30, 0, 1) },
            { "Gjall", (0, 30, 1) }, { "Tick", (20, 0, 1) }, { "Dverger", (30, 0, 2) }, { "DvergerMage", (30, 0, 1) },
            { "DvergerMageFire", (30, 0, 1) }, { "DvergerMageIce", (30, 0, 1) }, { "DvergerMageSupport", (30, 0, 1) }, { "SeekerQueen", (40, 0, 3) },
            { "Charred_Melee", (30, 0, 2) }, { "Charred_Archer", (30, 0, 1) }, { "Charred_Mage", (30, 0, 1) }, { "Charred_Twitcher", (30, 0, 1) },
            { "Morgen", (40, 0, 2) }, { "FallenValkyrie", (30, 90, 2) }, { "Volture", (10, 60, 1) }, { "Asksvin", (50, 0, 2) },
            { "BlobLava", (20, 0, 1) }, { "BonemawSerpent", (40, 0, 2) }, { "Fader", (40, 80, 3) }, { "Serpent", (40, 0, 2) },
            { "JotunWarrior", (40, 0, 2) }, { "JotunWarriorDualWield", (40, 0, 2) }, { "JotunWitch", (30, 0, 1) }, { "TrollFrost", (30, 0, 3) },
            { "Elaking", (40, 0, 2) }, { "ElakingLantern", (40, 0, 2) }, { "ElakingMole", (30, 0, 1) }, { "Moose", (50, 0, 1) },
            { "Moose_calf", (40, 0, 1) }, { "BlobFrost", (20, 0, 1) }, { "FrostWisp", (0, 40, 1) }, { "Greydwarf_Frozen", (30, 0, 1) },
            { "Greydwarf_Shaman_Frozen", (30, 0, 1) }, { "Skeleton_DeepNorth", (30, 0, 1) }, { "GoblinDeepNorth", (30, 0, 1) }, { "DvergerDeepNorth", (30, 0, 2) },
            { "FrozenKing", (30, 0, 3) }, { "GreenHag", (30, 0, 2) },
            { "AdultWhiteDragon", (40, 80, 3) }, { "AdultRedDragon", (40, 80, 3) }, { "AdultBlueDragon", (40, 80, 3) }, { "AdultGreenDragon", (40, 80, 3) },
            { "AdultBlackDragon", (40, 80, 3) }, { "AdultBrassDragon", (40, 80, 3) }, { "AdultBronzeDragon", (40, 80, 3) }, { "AdultCopperDragon", (40, 80, 3) },
            { "AdultGoldDragon", (40, 80, 3) }, { "AdultSilverDragon", (40, 80, 3) }, { "AncientRedDragon", (40, 80, 3) }, { "AncientBlueDragon", (40, 80, 3) },
            { "AncientGreenDragon", (40, 80, 3) }, { "AncientBlackDragon", (40, 80, 3) }, { "AncientBrassDragon", (40, 80, 3) }, { "AncientBronzeDragon", (40, 80, 3) },
            { "AncientCopperDragon", (40, 80, 3) }, { "AncientGoldDragon", (40, 80, 3) }, { "AncientSilverDragon", (40, 80, 3) }, { "AncientWhiteDragon", (40, 80, 3) },
            { "Kraken", (20, 0, 3) }, { "PurpleWorm", (50, 0, 2) }, { "Tarrasque", (40, 0, 5) },
        };

        /// <summary>
        /// Speed for one turn: the base plus Mobile and Longstrider (+10 ft each), doubled by
        /// Haste; exhaustion 2 halves it, exhaustion 5 and a grapple stop it.
        /// </summary>
        public static int TurnFeet(int baseFt, bool mobile, bool longstrider, bool haste, int exhaustion, bool grappled)
        {
            // A hold or exhaustion of 5 or more returns 0 before any bonus is counted, so Haste
            // cannot bring movement back.
            if (grappled || exhaustion >= 5) return 0;
            // Each flag is worth a flat 10 ft, added before any multiplier.
            int ft = baseFt + (mobile ? 10 : 0) + (longstrider ? 10 : 0);
            // Order matters: Haste doubles the total with its bonuses included. Example: base 30
            // with both bonuses is 50, and hasted it is 100.
            if (haste) ft *= 2;
            // Halving comes last and uses integer division, so odd totals round down: the hasted
            // 100 above becomes 50 at exhaustion 2, and 35 would become 17.
            if (exhaustion >= 2) ft /= 2;
            // The clamp keeps a negative base from producing negative feet.
            return Mathf.Max(0, ft);
        }

        /// <summary>A race's walking feet (25 for the small and stout, 35 for wood elves, else 30).</summary>
        static int RaceFeet(string race)
        {
            // Null or empty race falls back to the common 30 ft.
            if (string.IsNullOrEmpty(race)) return 30;
            // Dwarf, Halfling and Gnome match as case-sensitive substrings, so any race name
            // containing them counts, while Skyfolk must match exactly.
            if (race.Contains("Dwarf") || race.Contains("Halfling") || race.Contains("Gnome") || race == "Skyfolk") return 25;
            return race == "WoodElf" ? 35 : 30;
        }

        /// <summary>
        /// Exact, case-sensitive names; a null race is simply not a flyer.
        /// </summary>
        static bool RaceFlies(string race) => race == "Fairy" || race == "Owlkin" || race == "Skyfolk";

        /// <summary>Unarmored Movement (Monk) and Fast Movement (Barbarian).</summary>
        static int ClassFeet(string cls, int level, FefArmor.ArmorKind armor)
        {
            // Unarmored Movement needs no armour at all and steps up by level: 10 ft at 2, 15 at
            // 6, 20 at 10, 25 at 14, 30 at 18. A level 7 Monk gets 15.
            if (cls == "Monk" && armor == FefArmor.ArmorKind.None)
                return level >= 18 ? 30 : level >= 14 ? 25 : level >= 10 ? 20 : level >= 6 ? 15 : level >= 2 ? 10 : 0;
            // Fast Movement is refused only in heavy armour, so light and medium armour still
            // qualify.
            if (cls == "Barbarian" && level >= 5 && armor != FefArmor.ArmorKind.Heavy) return 10;
            return 0;
        }

        /// <summary>Attacks a turn from Extra Attack.</summary>
        static int ClassAttacks(string cls, int level)
        {
            // Fighters gain attacks at 5, 11 and 20; a level 12 Fighter gets 3.
            if (cls == "Fighter") return level >= 20 ? 4 : level >= 11 ? 3 : level >= 5 ? 2 : 1;
            // The other martial classes stop at 2 from level 5; every other class keeps 1.
            if ((cls == "Barbarian" || cls == "Monk" || cls == "Paladin" || cls == "Ranger") && level >= 5) return 2;
            return 1;
        }

        public static int PlayerFeet(Player p, out bool flying)
        {
            // The out flag is assigned before the null check, so callers always receive a value.
            flying = false;
            if (p == null) return 0;
            string race = Race.Get(p);
            FairyFlight flight = p.GetComponent<FairyFlight>();
            // Either a flying race or an active FairyFlight counts as flying; the flag is reported
            // only and does not change the feet returned.
            flying = RaceFlies(race) || (flight != null && flight.Active);
            FairyTraits tr = p.GetComponent<FairyTraits>();
            // Armour kind comes from what the player wears, so a Monk loses Unarmored Movement as
            // soon as any armour is on.
            int baseFt = RaceFeet(race) + ClassFeet(PlayerClass.Get(p), FefPhbGates.Lvl(p, PlayerClass.Get(p)), FefArmor.Kind(p));
            // FleetFooted fills the Mobile slot of TurnFeet, the spell flags are false when
            // FairyTraits is absent, and Restrained stops movement just as a grapple does.
            return TurnFeet(baseFt, FeatsExtra.Has(p, FairyFeat.FleetFooted), tr != null && tr.LongstriderActive,
                tr != null && tr.HasteActive, FefExhaustion.Level(p), FefCond.Has(p, Cond.Grappled) || FefCond.Has(p, Cond.Restrained));
        }

        public static int CompanionFeet(FefHireling h, out int attacks)
        {
            // attacks starts at 1 so a null hireling still leaves it assigned.
            attacks = 1;
            if (h == null) return 0;
            // Hirelings use the same Extra Attack rule as players, from their own class and level.
            attacks = ClassAttacks(h.Class, h.Level);
            // With no Hum, the hireling is never treated as held.
            bool held = h.Hum != null && (FefCond.Has(h.Hum, Cond.Grappled) || FefCond.Has(h.Hum, Cond.Restrained));
            // Companions always count as wearing light armour, so a Monk companion never gets
            // Unarmored Movement while a Barbarian of level 5 or more gets Fast Movement; no
            // feats, spells or exhaustion apply.
            return TurnFeet(RaceFeet(h.Race) + ClassFeet(h.Class, h.Level, FefArmor.ArmorKind.Light), false, false, false, 0, held);
        }

        /// <summary>A creature's turn: its walking feet (flying feet if it doesn't walk) and its attacks.</summary>
        public static int CreatureFeet(Character c, out int attacks)
        {
            // One attack is the default for every path that finds no row.
            attacks = 1;
            if (c == null) return 0;
            if (c is Player p)
            {
                // Players take their attacks from class and level; their flying flag is discarded
                // on the next line.
                attacks = ClassAttacks(PlayerClass.Get(p), FefPhbGates.Lvl(p, PlayerClass.Get(p)));
                return PlayerFeet(p, out _);
            }
            FefHireling h = c.GetComponent<FefHireling>();
            // Brawler hirelings skip the companion rules and are read like ordinary creatures
            // below.
            if (h != null && !h.IsBrawler) return CompanionFeet(h, out attacks);
            string prefab = FefCreatures.PrefabOf(c);
            // Defaults used when neither table has the prefab: 30 ft walking, no flying.
            int walk = 30, fly = 0;
            FefMonsterDef def = FefBestiary.ByPrefab(prefab);
            // A bestiary entry wins only when its SrdWalk is zero or more; a negative SrdWalk
            // falls through to the Vanilla table. Bestiary attacks never drop below 1.
            if (def != null && def.SrdWalk >= 0) { walk = def.SrdWalk; fly = def.SrdFly; attacks = Mathf.Max(1, def.SrdAttacks); }
            else if (prefab != null && Vanilla.TryGetValue(prefab, out var row)) { walk = row.walk; fly = row.fly; attacks = row.attacks; }
            // The hold check comes after the lookup, so attacks are still reported for a held
            // creature even though it moves 0 ft.
            if (FefCond.Has(c, Cond.Grappled) || FefCond.Has(c, Cond.Restrained)) return 0;
            // Walkers report walking feet, even when they can also fly: Dragon (40, 80) gives 40.
            // Pure flyers such as Ghost (0, 40) give their flying 40.
            return walk > 0 ? walk : fly;
        }

        public static int InitiativeBonus(Character c)
        {
            if (c == null) return 0;
            // Alert adds a flat 5 on top of the Dexterity modifier.
            if (c is Player p) return FifthEd.Mod(p, Abil.DEX) + (FeatsExtra.Has(p, FairyFeat.Alert) ? 5 : 0);
            FefProfile prof = FefCreatures.Of(c);
            // Other creatures read the DEX slot of their profile's modifier array, indexed by the
            // Abil value; no profile means 0.
            return prof != null ? prof.Mods[(int)Abil.DEX] : 0;
        }

        /// <summary>Whether every bestiary creature has a speed; missing lists those without.</summary>
        public static bool Bestiary_Covered(out List<string> missing)
        {
            // Mirrors the lookup in CreatureFeet: an entry counts as covered if it has its own
            // SrdWalk or its prefab has a Vanilla row.
            missing = new List<string>();
            foreach (FefMonsterDef d in FefBestiaryData.All)
                if (d.SrdWalk < 0 && (d.PrefabName == null || !Vanilla.ContainsKey(d.PrefabName))) missing.Add(d.Id);
            // An empty bestiary reports true.
            return missing.Count == 0;
        }
    }
}
