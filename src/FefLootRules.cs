/*
 * Rewrites a creature prefab's drop table in place so that it keeps the loot rules, and reports
 * how the tables came out. Init binds the on/off switch. Fix stores the untouched table in Before
 * the first time it sees a creature id, then applies the rules in order and keeps a log of what it
 * changed in Changes. Audit rolls the live drop table many times, tallies the results and checks
 * the same rules, returning a Row. Report joins those Rows with the shared Before and Changes
 * dictionaries into a markdown table, and WriteReport saves it; only creatures already passed
 * through Fix show any fixes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    // THE BESTIARY'S LOOT RULES.
    //
    // A creature's tier is read from its biome and its CR (FefCreatures.ParseCr). Then, rule by rule:
    //   1. NOTHING RARER THAN +1: every drop is kept if its material's tier is at most one above
    //      the creature's; anything further above is changed to the creature's own equivalent of
    //      that material (same role: ore->ore, hide->hide, part->part), or removed if there is none.
    //   2. COINS BY CHALLENGE RATING: a cap of round(10 + 20*CR) per creature. A creature with no
    //      coins table gets none.
    //   3. A TROPHY: a creature without one gets its base prefab's (bosses lend none), else its
    //      tier's trophy, with 5% chance.
    //   4. NOTHING MEANS SOMETHING: a creature that dropped nothing gets its tier's hide.
    //   5. DRAGONS: a dragon without scales, hide or pelt is given scales.
    public static class FefLootRules
    {
        /// <summary>
        /// Stays null until Init runs; Fix treats a null switch as on, so the rules apply even
        /// without a bound config.
        /// </summary>
        public static ConfigEntry<bool> On;

        public static void Init(ConfigFile cfg)
        {
            // Defaults to true, so the rules run unless the setting is turned off.
            On = cfg.Bind("3 Bestiary", "LootRules", true, FairyRacePlugin.AdminOnly(
                "Bestiary creatures' loot follows simple rules: nothing from far above their biome, "
                + "coins by challenge rating, a rare trophy, never nothing, dragons drop scales."));
        }

        #region The rules as plain arithmetic

        // Ore first, then hide; everything else is a part.
        private static string SortOf(string item)
        {
            // Lower-casing first makes every test below case-insensitive; equality tests catch
            // bare metal names that hold no telling substring.
            string n = item.ToLowerInvariant();
            // Substring tests run before the hide test, so any name containing "ore" counts as
            // ore, whatever else it contains.
            if (n.Contains("ore") || n.Contains("scrap") || n == "bronze" || n == "copper" || n == "tin"
                || n == "iron" || n == "silver" || n.Contains("metal") || n.Contains("flametal")
                || n == "obsidian" || n == "crystal")
                return "ore";
            // Anything that is neither ore nor hide falls through to "part", which picks the third
            // row of BySort.
            if (n.Contains("hide") || n.Contains("pelt") || n.Contains("leather") || n == "carapace" || n == "entrails")
                return "hide";
            return "part";
        }

        // 1 meadows .. 8 deep north; 0 = unknown/none.
        public static int BiomeTier(Heightmap.Biome b)
        {
            // Swamp and Ocean share tier 3; any biome not listed, including none, gives 0, which
            // TierOf reads as "use the CR alone".
            switch (b)
            {
                case Heightmap.Biome.Meadows: return 1;
                case Heightmap.Biome.BlackForest: return 2;
                case Heightmap.Biome.Swamp:
                case Heightmap.Biome.Ocean: return 3;
                case Heightmap.Biome.Mountain: return 4;
                case Heightmap.Biome.Plains: return 5;
                case Heightmap.Biome.Mistlands: return 6;
                case Heightmap.Biome.AshLands: return 7;
                case Heightmap.Biome.DeepNorth: return 8;
                default: return 0;
            }
        }

        // CR -> the Valheim tier whose trophy a creature of that CR carries.
        public static int CrTier(float cr)
        {
            // Bands are inclusive at the top, e.g. CR 3 gives 2 and CR 3.5 gives 3; any CR above
            // 16 gives 7, and even CR 0 gives 1, so the result is never 0.
            if (cr <= 1) return 1;
            if (cr <= 3) return 2;
            if (cr <= 5) return 3;
            if (cr <= 8) return 4;
            if (cr <= 12) return 5;
            if (cr <= 16) return 6;
            return 7;
        }

        // The effective tier of a creature: its biome's, raised (+1 max) to its CR's if the CR
        // is the higher.
        public static int TierOf(FefMonsterDef d)
        {
            // The CR tier can lift the biome tier by at most one step, and it never lowers it.
            int biome = BiomeTier(d.Biome);
            int cr = CrTier(FefCreatures.ParseCr(d.Cr));
            // With no known biome the CR tier stands alone, e.g. biome 0 and CR 6 give tier 4.
            if (biome <= 0) return cr;
            // Worked cases: Meadows (1) with CR 6 (tier 4) gives max(1, min(4, 2)) = 2; Mountain
            // (4) with CR 0.5 (tier 1) gives max(4, 1) = 4.
            return Mathf.Max(biome, Mathf.Min(cr, biome + 1));
        }

        public static int CoinCap(FefMonsterDef d)
        {
            // CR 2 gives 50 coins; CR 0.25 gives 15, since 10 + 5 rounds to 15.
            return Mathf.RoundToInt(10f + 20f * FefCreatures.ParseCr(d.Cr));
        }

        private static bool DragonPart(string n)
        {
            // Case-sensitive, unlike SortOf: it matches the capitalised words as they appear in
            // prefab names.
            return n.Contains("Scale") || n.Contains("Hide") || n.Contains("Pelt") || n.Contains("Dragon");
        }

        public static bool IsDragon(FefMonsterDef d)
        {
            // A null Kind counts as no kind. "dragon-kin" is excluded even though it contains
            // "dragon".
            string k = (d.Kind ?? "").ToLowerInvariant();
            return k.Contains("dragon") && !k.Contains("dragon-kin");
        }

        #endregion

        // The tier of each known material; unknown materials are never changed.
        public static readonly Dictionary<string, int> MaterialTier = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            { "Wood", 1 }, { "Stone", 1 }, { "Flint", 1 }, { "Resin", 1 }, { "LeatherScraps", 1 }, { "DeerHide", 1 },
            { "RawMeat", 1 }, { "Feathers", 1 }, { "Honey", 1 }, { "BoneFragments", 1 }, { "NeckTail", 1 },
            { "Raspberry", 1 }, { "Mushroom", 1 },
            { "CopperOre", 2 }, { "TinOre", 2 }, { "Copper", 2 }, { "Tin", 2 }, { "Bronze", 2 }, { "TrollHide", 2 },
            { "Thistle", 2 }, { "SurtlingCore", 2 }, { "GreydwarfEye", 2 }, { "FineWood", 2 }, { "Coal", 2 },
            { "AncientSeed", 2 }, { "Blueberries", 2 }, { "CopperScrap", 2 },
            { "IronScrap", 3 }, { "Iron", 3 }, { "IronOre", 3 }, { "Guck", 3 }, { "Bloodbag", 3 }, { "Entrails", 3 },
            { "Chain", 3 }, { "WitheredBone", 3 }, { "ElderBark", 3 }, { "Ooze", 3 }, { "TurnipSeeds", 3 },
            { "Silver", 4 }, { "SilverOre", 4 }, { "WolfPelt", 4 }, { "FreezeGland", 4 }, { "Obsidian", 4 },
            { "Crystal", 4 }, { "WolfFang", 4 }, { "DragonEgg", 4 },
            { "BlackMetalScrap", 5 }, { "BlackMetal", 5 }, { "LoxPelt", 5 }, { "Needle", 5 }, { "Barley", 5 },
            { "Flax", 5 }, { "Tar", 5 }, { "GoblinTotem", 5 },
            { "Carapace", 6 }, { "Sap", 6 }, { "Eitr", 6 }, { "Softtissue", 6 }, { "Mandible", 6 }, { "BlackCore", 6 },
            { "Wisp", 6 }, { "BlackMarble", 6 }, { "RoyalJelly", 6 },
            { "FlametalOre", 7 }, { "Flametal", 7 }, { "FlametalOreNew", 7 }, { "FlametalNew", 7 }, { "CharredBone", 7 },
            { "AskHide", 7 }, { "Grausten", 7 }, { "MoltenCore", 7 }, { "CelestialFeather", 7 },
            { "BonemawSerpentScale", 7 }, { "AsksvinCarrionNeck", 7 }
        };

        // What a re-roll puts in place of a too-rare material, in the same role.
        private static readonly Dictionary<string, string[]> BySort = new Dictionary<string, string[]>
        {
            { "ore", new[] { "Flint", "CopperOre", "IronScrap", "SilverOre", "BlackMetalScrap", "Sap", "FlametalOre" } },
            { "hide", new[] { "DeerHide", "TrollHide", "Entrails", "WolfPelt", "LoxPelt", "Carapace", "AskHide" } },
            { "part", new[] { "BoneFragments", "GreydwarfEye", "Bloodbag", "FreezeGland", "Needle", "Mandible", "CharredBone" } }
        };

        /// <summary>
        /// Seven entries indexed by tier minus one, like each row of BySort; callers clamp the tier
        /// into 1..7, so tier 8 uses the last entry.
        /// </summary>
        private static readonly string[] TierTrophy = { "TrophyGreydwarf", "TrophyGreydwarf", "TrophyDraugr", "TrophyWolf", "TrophyDeathsquito", "TrophySeeker", "TrophyCharredMelee" };

        // What the tables held before any of this (the before/after columns of the audit).
        public static readonly Dictionary<string, List<string>> Before = new Dictionary<string, List<string>>();
        /// <summary>
        /// Per creature id, the log of lines Fix changed; an entry is written only when Fix changed
        /// something.
        /// </summary>
        public static readonly Dictionary<string, List<string>> Changes = new Dictionary<string, List<string>>();

        #region The report (shared by the in-game writer and the selftest's lootaudit)

        /// <summary>
        /// One audited creature: Coins is the total over all rolls and CoinsMax the largest single
        /// stack; Problems are rule breaks, and Edge holds notes that are not counted as breaks.
        /// </summary>
        public class Row
        {
            public FefMonsterDef Def;
            public int Tier;
            public int Coins;
            public int CoinsMax;
            public int Rolls;
            /// <summary>
            /// Per item: how many drop entries held it, the items summed over those entries, and
            /// the largest stack in one entry.
            /// </summary>
            public Dictionary<string, (int landed, int items, int maxStack)> Seen = new Dictionary<string, (int, int, int)>();
            public List<string> Problems = new List<string>();
            public List<string> Edge = new List<string>();
        }

        #endregion

        private static string Show(CharacterDrop.Drop x)
        {
            // Formats a drop for the Before column, e.g. chance 0.05 with amounts 1-1 gives "Name
            // 1-1 5%".
            return x.m_prefab.name + " " + x.m_amountMin + "-" + x.m_amountMax + " " + Mathf.RoundToInt(x.m_chance * 100f) + "%";
        }

        public static void Fix(FefMonsterDef d, GameObject prefab)
        {
            CharacterDrop cd = prefab != null ? prefab.GetComponent<CharacterDrop>() : null;
            if (cd == null)
                return;
            // Only the first table seen for an id is stored, so running Fix again keeps the
            // original column; it is stored even when the rules are off.
            if (!Before.ContainsKey(d.Id))
                Before[d.Id] = cd.m_drops.Where(x => x.m_prefab != null).Select(Show).ToList();
            // Returns after recording Before, so the audit can still show the untouched tables.
            if (On != null && !On.Value)
                return;
            List<string> log = new List<string>();
            int tier = TierOf(d);
            ObjectDB db = ObjectDB.instance;
            GameObject Item(string i)
            {
                // With no ObjectDB every lookup fails, so rule 1 removes too-rare drops instead of
                // swapping them, and rules 3 to 5 add nothing.
                if (db == null) return null;
                return db.GetItemPrefab(i);
            }

            // 1: a too-rare material is changed (or removed) in place.
            foreach (CharacterDrop.Drop x in cd.m_drops.ToList())
            {
                // The loop walks a copy (ToList), so removing from cd.m_drops inside it does not
                // break the enumeration.
                if (x.m_prefab == null) continue;
                int mt; if (!MaterialTier.TryGetValue(x.m_prefab.name, out mt)) continue;
                // Materials missing from MaterialTier were skipped just above, so only known
                // materials can change. Example: tier 2 creature, SilverOre (tier 4): 4 > 3, so it
                // is changed.
                if (mt <= (tier + 1)) continue; // at most one above: untouched
                string sort = SortOf(x.m_prefab.name);
                // Continuing the example: "SilverOre" sorts as ore, and tier 2 picks
                // BySort["ore"][1], CopperOre.
                GameObject alt = Item(BySort[sort][Mathf.Clamp(tier, 1, 7) - 1]);
                // If the table already drops the replacement, the drop is removed instead, so the
                // same item never has two entries.
                if (alt != null && !cd.m_drops.Any(y => y.m_prefab == alt))
                {
                    log.Add(x.m_prefab.name + " (tier " + mt + ") -> " + alt.name);
                    x.m_prefab = alt;
                }
                else
                {
                    log.Add(x.m_prefab.name + " (tier " + mt + ") removed");
                    // The drop object itself is changed or removed, so its amounts and chance
                    // carry over to the replacement.
                    cd.m_drops.Remove(x);
                }
            }

            // 2: the coins.
            int cap = CoinCap(d);
            // Only the maximum is tested; the minimum is pulled down just enough to stay at or
            // below the new maximum.
            foreach (CharacterDrop.Drop x in cd.m_drops.Where(x => x.m_prefab != null && x.m_prefab.name == "Coins"))
                if (x.m_amountMax > cap)
                {
                    log.Add("Coins " + x.m_amountMin + "-" + x.m_amountMax + " -> " + Mathf.Min(x.m_amountMin, cap) + "-" + cap);
                    x.m_amountMax = cap;
                    x.m_amountMin = Mathf.Min(x.m_amountMin, cap);
                }

            // 3: a trophy at 5% where there is none; a boss base lends none.
            bool droppedNothing = !cd.m_drops.Any(x => x.m_prefab != null);
            // droppedNothing, just above, is taken before any trophy is added, so a creature left
            // empty by rule 1 still gets rule 4's hide.
            bool hadTrophy = cd.m_drops.Any(x => x.m_prefab != null && x.m_prefab.name.StartsWith("Trophy"));
            if (!hadTrophy)
            {
                GameObject have = null;
                List<string> bases = new List<string>();
                // The base the bestiary actually used is tried first, then the listed bases in
                // order; the first non-boss base whose table has a trophy lends it.
                if (FefBestiary.BaseUsed.TryGetValue(d.Id, out string used)) bases.Add(used);
                bases.AddRange(d.Bases);
                foreach (string b in bases)
                {
                    GameObject bp = ZNetScene.instance?.GetPrefab(b);
                    // A boss base is skipped even if it has a trophy, so boss trophies are never
                    // lent.
                    if (bp != null && bp.GetComponent<Character>() != null && bp.GetComponent<Character>().IsBoss()) continue;
                    have = bp?.GetComponent<CharacterDrop>()?.m_drops.FirstOrDefault(x => x.m_prefab != null && x.m_prefab.name.StartsWith("Trophy"))?.m_prefab;
                    if (have != null) break;
                }
                // Fallback by tier, e.g. tier 3 takes TierTrophy[2], TrophyDraugr.
                if (have == null) have = Item(TierTrophy[Mathf.Clamp(tier, 1, 7) - 1]);
                if (have != null)
                {
                    // One trophy at 5%, with amounts not scaled by the creature's level.
                    cd.m_drops.Add(new CharacterDrop.Drop { m_prefab = have, m_amountMin = 1, m_amountMax = 1, m_chance = 0.05f, m_levelMultiplier = false });
                    log.Add("+ " + have.name + " 5%");
                }
            }

            // 4: something to show for a kill.
            if (droppedNothing)
            {
                // 1-2 of the tier's hide at 80%, scaled by level; e.g. tier 4 gives WolfPelt.
                GameObject hide = Item(BySort["hide"][Mathf.Clamp(tier, 1, 7) - 1]);
                if (hide != null) { cd.m_drops.Add(new CharacterDrop.Drop { m_prefab = hide, m_amountMin = 1, m_amountMax = 2, m_chance = 0.80f, m_levelMultiplier = true }); log.Add("+ " + hide.name + " (it dropped nothing)"); }
            }

            // 5: a dragon without scales is given some.
            if (IsDragon(d))
            {
                bool hasDragonPart = cd.m_drops.Any(x => x.m_prefab != null && DragonPart(x.m_prefab.name));
                if (!hasDragonPart)
                {
                    // The bestiary's own scale item is preferred; when it cannot be found the
                    // tier's hide stands in.
                    GameObject own = Item("FEF_SRD_DragonScale") ?? Item(BySort["hide"][Mathf.Clamp(tier, 1, 7) - 1]);
                    if (own != null)
                    {
                        cd.m_drops.Add(new CharacterDrop.Drop { m_prefab = own, m_amountMin = 1, m_amountMax = 3, m_chance = 1f, m_levelMultiplier = true });
                        log.Add("+ " + own.name + " (a dragon's scales)");
                    }
                }
            }

            // A run that changes nothing leaves any earlier entry for this id in place.
            if (log.Count > 0)
                Changes[d.Id] = log;
        }

        public static Row Audit(FefMonsterDef d, int rolls = 200)
        {
            // The audit reads the live prefab from ZNetScene, so it sees the table as Fix left it.
            Row r = new Row { Def = d, Tier = TierOf(d), Rolls = rolls };
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(d.PrefabName) : null;
            CharacterDrop cd = prefab != null ? prefab.GetComponent<CharacterDrop>() : null;
            // Without a scene or a drop table the row holds only this problem, and its tallies
            // stay zero.
            if (cd == null) { r.Problems.Add("no drop table (not registered?)"); return r; }
            for (int i = 0; i < rolls; ++i)
                foreach (KeyValuePair<GameObject, int> drop in cd.GenerateDropList())
                {
                    string n = drop.Key.name;
                    // A missing item starts from a zero tally, so the first sighting records one
                    // entry, its stack and that stack as the maximum.
                    var tally = r.Seen.TryGetValue(n, out var prev) ? prev : default;
                    r.Seen[n] = (tally.landed + 1, tally.items + drop.Value, Mathf.Max(tally.maxStack, drop.Value));
                    if (n == "Coins") { r.Coins += drop.Value; r.CoinsMax = Mathf.Max(r.CoinsMax, drop.Value); }
                }
            foreach (CharacterDrop.Drop x in cd.m_drops.Where(x => x.m_prefab != null))
            {
                int mt;
                // These checks repeat Fix's rules on the current table, so any problem here is a
                // rule Fix could not enforce.
                if (MaterialTier.TryGetValue(x.m_prefab.name, out mt) && mt > r.Tier + 1)
                    r.Problems.Add(x.m_prefab.name + " is tier " + mt + " (the creature's is " + r.Tier + ")");
            }
            CharacterDrop.Drop coins = cd.m_drops.FirstOrDefault(x => x.m_prefab != null && x.m_prefab.name == "Coins");
            if (coins != null && coins.m_amountMax > CoinCap(d))
                r.Problems.Add("up to " + coins.m_amountMax + " coins (cap " + CoinCap(d) + " for CR " + d.Cr + ")");
            if (!cd.m_drops.Any(x => x.m_prefab != null)) r.Problems.Add("drops nothing");
            if (IsDragon(d) && !cd.m_drops.Any(x => x.m_prefab != null && DragonPart(x.m_prefab.name))) r.Problems.Add("a dragon without scales");
            CharacterDrop.Drop tro = cd.m_drops.FirstOrDefault(x => x.m_prefab != null && x.m_prefab.name.StartsWith("Trophy"));
            if (tro == null)
            {
                // A drop named with the FEF_SRD_ prefix is taken as the creature's own part, so a
                // missing trophy is then only an edge case.
                if (cd.m_drops.Any(x => x.m_prefab != null && x.m_prefab.name.StartsWith("FEF_SRD_"))) r.Edge.Add("no trophy (its own part instead)");
                else r.Problems.Add("no trophy and no part of its own");
            }
            // A trophy counts as a part of its own here, so this note appears only when neither
            // kind of drop exists.
            bool hasPart = cd.m_drops.Any(x => x.m_prefab != null && (x.m_prefab.name.StartsWith("FEF_SRD_") || x.m_prefab.name.StartsWith("Trophy")));
            if (!hasPart)
                r.Edge.Add("no part of its own (a new item would be a later task)");
            return r;
        }

        public static string Report(List<Row> rows, bool includeBefore)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("# Loot audit: every bestiary creature (round 2026-10-15 §27)");
            sb.AppendLine();
            sb.AppendLine("Written by the selftest `lootaudit` from " + (rows.Count > 0 ? rows[0].Rolls : 0) + " rolls of each creature's real drop table. Rules: FefLootRules.cs.");
            sb.AppendLine();
            // Totals are counted over all rows; the fixed count comes from Changes, which may hold
            // creatures not in the rows.
            sb.AppendLine("- Creatures: " + rows.Count + ". Rule breaks after the fixes: " + rows.Sum(r => r.Problems.Count) + ". Edge cases: " + rows.Sum(r => r.Edge.Count) + ".");
            sb.AppendLine("- Fixed by [3 Bestiary] LootRules: " + Changes.Count(kv => kv.Value.Count > 0) + " creatures.");
            sb.AppendLine();
            sb.AppendLine("| Creature | CR | Biome | Tier | Drops (item: chance, avg when dropped, max) | Coins avg / max | Fixed (before -> after) | Problems / edge |");
            sb.AppendLine("|---|---|---|---|---|---|---|---|");
            // Rows run by tier, then by CR within a tier.
            foreach (Row r in rows.OrderBy(x => x.Tier).ThenBy(x => FefCreatures.ParseCr(x.Def.Cr)))
            {
                // Coins are left out here and get their own column. Example: 200 rolls, an item in
                // 50 entries totalling 120 items gives "25%, 2.4"; Max(1, …) keeps the division
                // safe.
                string drops = string.Join("; ", r.Seen.Where(kv => kv.Key != "Coins").OrderByDescending(kv => kv.Value.landed)
                    .Select(kv => kv.Key + ": " + Mathf.RoundToInt(100f * kv.Value.landed / r.Rolls) + "%, " + ((float)kv.Value.items / Mathf.Max(1, kv.Value.landed)).ToString("0.#", CultureInfo.InvariantCulture) + ", " + kv.Value.maxStack));
                // Average coins per roll over all rolls, including rolls that gave none.
                string coins = r.Coins > 0 ? ((float)r.Coins / r.Rolls).ToString("0.#", CultureInfo.InvariantCulture) + " / " + r.CoinsMax : "-";
                string fix;
                List<string> done;
                fix = Changes.TryGetValue(r.Def.Id, out done) && done.Count > 0 ? string.Join("; ", done) : "-";
                List<string> before;
                // The "was:" column appears only for creatures Fix changed; done is null when the
                // id has no entry, which the check handles.
                if (includeBefore && Before.TryGetValue(r.Def.Id, out before) && done != null && done.Count > 0)
                    fix = "was: " + string.Join(", ", before) + " / " + fix;
                string prob = string.Join("; ", r.Problems.Select(p => "**" + p + "**").Concat(r.Edge));
                // A biome of 0 is shown as having no natural spawn; rows with no problems or notes
                // read "ok".
                sb.AppendLine("| " + r.Def.Name + " | " + r.Def.Cr + " | " + (r.Def.Biome == 0 ? "(no natural spawn)" : r.Def.Biome.ToString()) + " | " + r.Tier + " | " + (drops.Length > 0 ? drops : "nothing") + " | " + coins + " | " + fix + " | " + (prob.Length > 0 ? prob : "ok") + " |");
            }
            return sb.ToString();
        }

        public static string WriteReport(List<Row> rows)
        {
            // The file sits in the BepInEx root folder and each call overwrites it, always with
            // the before column included.
            string path = Path.Combine(Paths.BepInExRootPath, "fef-loot-audit.md");
            File.WriteAllText(path, Report(rows, true));
            return path;
        }

    }
}
