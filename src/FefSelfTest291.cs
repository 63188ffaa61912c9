/*
 * Runs an in-game self-test of the sea creatures and sea features as a coroutine, yielding one
 * Step per check. For each selected creature id it checks the bestiary row and spawn rule, spawns
 * the creature to check its stats and swim speed (and, for the water elemental, the frost slow),
 * then kills it and checks its drop table. After the creature loop, further sections run only when
 * the filter is empty or contains their keyword: siege factors, ocean loot tiers, a sahuagin raid,
 * the Kraken beak and trident, sea foods and summon tables. Later steps read locals such as mon,
 * shore and made that earlier steps set. The raid section turns on god mode, teleports the player
 * to a shore and back, and restores god mode afterwards.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    public static class FefSelfTest291
    {
        /// <summary>
        /// Every check goes through here, so a failed condition becomes an exception whose text is
        /// the message built at the call site, usually including the value actually found.
        /// </summary>
        private static void E(bool ok, string what)
        {
            if (!ok) throw new System.Exception(what);
        }

        /// <summary>
        /// The creature ids the per-creature loop walks; a non-empty filter narrows them through
        /// FefBatchSteps.Pick.
        /// </summary>
        public static readonly string[] Ids =
        {
            "GiantCrab", "Merfolk", "Sahuagin", "Plesiosaurus", "GiantShark", "WaterElemental",
        };

        /// <summary>
        /// Searches rings around the world origin, from radius 300 to 10000 in steps of 100, each
        /// with 48 points 7.5 degrees apart, and returns the first point on land with shallows
        /// nearby. It returns null when there is no WorldGenerator or when no point qualifies.
        /// </summary>
        private static Vector3? FindShoreSpot()
        {
            var wg = WorldGenerator.instance;
            if (wg == null) return null;
            // All heights below are measured relative to this sea level.
            float water = ZoneSystem.instance.m_waterLevel;
            for (float d = 300f; d <= 10000f; d += 100f)
                for (int k = 0; k < 48; k++)
                {
                    float a = k * Mathf.PI * 2f / 48f;
                    float x = Mathf.Cos(a) * d;
                    float z = Mathf.Sin(a) * d;
                    var biome = wg.GetBiome(x, z, 0.02f, false);
                    // Ocean, None, Mountain and DeepNorth points are never taken as a shore.
                    if (biome == Heightmap.Biome.Ocean || biome == Heightmap.Biome.None
                        || biome == Heightmap.Biome.Mountain || biome == Heightmap.Biome.DeepNorth) continue;
                    float h = wg.GetHeight(x, z) - water;
                    // The ground must sit 0.3 to 1.5 above the water, so a spot at 0.2 or at 2.0
                    // is skipped.
                    if (h < 0.3f || h > 1.5f) continue;
                    // Counts samples on 12 spokes, 0.5236 rad (30 degrees) apart, at radii 25, 32,
                    // 39, 46, 53 and 60, giving 72 samples in all. A sample counts as shallow when
                    // it lies between 1.8 below and 0.4 above the water.
                    int shallow = 0;
                    for (int s = 0; s < 12; s++)
                        for (float r = 25f; r <= 60f; r += 7f)
                        {
                            float sx = x + Mathf.Cos(s * 0.5236f) * r;
                            float sz = z + Mathf.Sin(s * 0.5236f) * r;
                            float y = wg.GetHeight(sx, sz) - water;
                            if (y <= 0.4f && y >= -1.8f) shallow++;
                        }
                    // Six shallow samples out of the 72 are enough to accept the spot. The
                    // returned y is the absolute ground height, h plus the water level.
                    if (shallow >= 6) return new Vector3(x, h + water, z);
                }
            return null;
        }

        [FefScope("bestiaryb4", "v291", new string[0],
            Doc = "bestiary batch B4, the sea (Giant Crab, Merfolk, Sahuagin, Plesiosaurus, Giant Shark, Water Elemental): rows, spawns, stats, drops, swim speed, freeze, ocean loot tier, sahuagin raid, Kraken beak and Trident of Fish Command, sea foods, summon tables; filter = creature ids joined by +")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, System.Action<string> Log, string filter)
        {
            System.Action<string> Log0 = Log;
            // An empty filter runs every section. Otherwise each section after the loop runs when
            // the filter contains its keyword, compared without regard to case.
            bool all = string.IsNullOrEmpty(filter);

        // The picked ids are copied into a list before the loop starts yielding steps.
        foreach (var id in System.Linq.Enumerable.ToList(FefBatchSteps.Pick(Ids, filter)))
        {
            var def = FefBestiary.ById(id);

            // --- the monster ---
            yield return Step(id + ": registers", () =>
            {
                // When def is null the && short-circuits, so this step fails with "no row" before
                // any member of def is read.
                E(def != null && def.Id == id, "no row " + id);
                // The failure message lists every entry in FefBestiary.Failed.
                E(ZNetScene.instance.GetPrefab(def.PrefabName) != null,
                    "no prefab: " + string.Join("; ", FefBestiary.Failed));
                string b;
                E(FefBestiary.BaseUsed.TryGetValue(id, out b), "no base");
                E(Localization.instance.Localize("$" + def.Token) == def.Name, "name token");
                E(def.SrdWalk >= 0, "no SRD speed row");
                // The tier stored on the row must be positive and must equal the one FefLootRules
                // computes for it.
                E(def.LootTier > 0 && FefLootRules.TierOf(def) == def.LootTier, "loot tier " + FefLootRules.TierOf(def));
                Log0("  " + id + ": base " + b + ", CR " + def.Cr + ", " + def.Kind
                     + ", loot tier " + def.LootTier + ", speed " + def.SrdWalk);
            }, 0.1f);
            // With no row, every later step for this id is skipped.
            if (def == null) continue;

            FefMonsterDef defL = def;
            yield return Step(id + ": spawn rule", () =>
            {
                // When natural spawns are turned off, the step passes without checking anything.
                if (!FefBestiary.NaturalSpawns.Value) { Log0("  natural spawns off: skipped"); return; }
                var ss = FefBatchSteps.SpawnsOf(defL.PrefabName);
                // Expects one spawn entry for the main biome plus one for each MoreSpawns entry;
                // two extra spawns means three entries.
                E(ss.Count == 1 + defL.MoreSpawns.Count, "spawn entries " + ss.Count + ", want " + (1 + defL.MoreSpawns.Count));
                var sp = System.Linq.Enumerable.FirstOrDefault(ss, s => s.m_biome == defL.Biome);
                E(sp != null, "no spawn in " + defL.Biome);
                // A null RequiredKey is compared as an empty string.
                E(sp.m_requiredGlobalKey == (defL.RequiredKey ?? ""), "key '" + sp.m_requiredGlobalKey + "' vs '" + defL.RequiredKey + "'");
                // Sea creatures need a minimum ocean depth of at least 10, and land creatures need
                // none (0 or less).
                E(defL.Sea ? sp.m_minOceanDepth >= 10f : sp.m_minOceanDepth <= 0f, "ocean depth " + sp.m_minOceanDepth + " for Sea=" + defL.Sea);
                // Every creature spawns at night, and it spawns by day exactly when it is not
                // NightOnly.
                E(sp.m_spawnAtNight && sp.m_spawnAtDay == !defL.NightOnly, "day/night");
                Log0("  " + id + ": " + defL.Biome + ", key '" + defL.RequiredKey + "', depth " + sp.m_minOceanDepth
                     + ", altitude " + sp.m_minAltitude + ".." + sp.m_maxAltitude);
            }, 0.1f);

            // Set by the spawn step and used by the swim, frost and death steps that follow.
            Character mon = null;
            yield return Step(id + ": spawns with its stats", () =>
            {
                mon = FefBatchSteps.Spawn(defL, player, 7f);
                var fm = mon.GetComponent<FefMonster>();
                E(fm != null && fm.Def == defL, "no FefMonster");
                // Expects max health equal to Health × HealthMultiplier × max(1, level) within 1
                // hp. For example, 60 × 1.5 at level 2 gives 180. Rows with BiomeStats skip this
                // comparison.
                E(Mathf.Abs(mon.GetMaxHealth() - defL.Health * FefBestiary.HealthMultiplier.Value * Mathf.Max(1, mon.GetLevel())) < 1f
                  || defL.BiomeStats.Count > 0, "health " + mon.GetMaxHealth() + ", want " + defL.Health);
                E(mon.GetFaction() == defL.Faction, "faction " + mon.GetFaction());
                E(Localization.instance.Localize(mon.m_name) == defL.Name, "shown name");
                // Every ability listed on the row must also be reported by Has.
                foreach (var a in defL.Abilities) E(defL.Has(a.Kind), "ability " + a.Kind);
                Log0("  " + id + ": " + mon.GetMaxHealth().ToString("0") + " hp, faction " + mon.GetFaction());
            }, 0.8f);

            yield return Step(id + ": swim speed", () =>
            {
                var sw = defL.Get(MonAb.Swimmer);
                var prefab = ZNetScene.instance.GetPrefab(defL.PrefabName).GetComponent<Character>();
                // Without the Swimmer ability, the spawned swim speed must equal the prefab's.
                if (sw == null) { E(Mathf.Approximately(mon.m_swimSpeed, prefab.m_swimSpeed), "swim speed changed without Swimmer"); return; }
                // The divisor is clamped to 0.01 so a prefab swim speed of 0 cannot divide by
                // zero. A prefab speed of 2 and a spawned speed of 3 give a ratio of 1.5, which
                // must lie within 0.02 of the ability's A.
                float ratio = mon.m_swimSpeed / Mathf.Max(0.01f, prefab.m_swimSpeed);
                Log0("  " + id + ": swim " + mon.m_swimSpeed.ToString("0.0") + " (prefab " + prefab.m_swimSpeed.ToString("0.0") + ")");
                E(Mathf.Abs(ratio - sw.A) < 0.02f, "swim speed ratio " + ratio.ToString("0.00") + ", want " + sw.A);
            }, 0.1f);

            // Only the water elemental runs the frost checks.
            if (id == "WaterElemental")
            {
                yield return Step("WaterElemental: frost slows it (hit it with frost)", () =>
                {
                    // Deals 2 frost damage with the player as attacker, so the next step can see
                    // whether the monster was slowed.
                    var hit = new HitData { m_point = mon.GetCenterPoint(), m_dir = Vector3.forward };
                    hit.m_damage.m_frost = 2f;
                    hit.SetAttacker(player);
                    mon.Damage(hit);
                }, 1.2f);
                yield return Step("WaterElemental: frost slows it", () =>
                {
                    var fm = mon.GetComponent<FefMonster>();
                    var prefab = ZNetScene.instance.GetPrefab(defL.PrefabName).GetComponent<Character>();
                    Log0("  slowed " + fm.Slowed + ", walk " + mon.m_walkSpeed.ToString("0.0")
                         + " (prefab " + prefab.m_walkSpeed.ToString("0.0") + ")");
                    // Slowed means half the prefab's walk speed, within 0.05: a prefab walk speed
                    // of 4 must read about 2.
                    E(fm.Slowed && Mathf.Abs(mon.m_walkSpeed - prefab.m_walkSpeed * 0.5f) < 0.05f, "not slowed");
                    // Clearing the slow timer ends the slow, so the next step can check that the
                    // walk speed returns to the prefab value.
                    fm._slowUntil = 0f;
                }, 1f);
                yield return Step("WaterElemental: the slow wears off", () =>
                {
                    var fm = mon.GetComponent<FefMonster>();
                    var prefab = ZNetScene.instance.GetPrefab(defL.PrefabName).GetComponent<Character>();
                    E(!fm.Slowed && Mathf.Abs(mon.m_walkSpeed - prefab.m_walkSpeed) < 0.05f,
                        "still slowed (walk " + mon.m_walkSpeed + ")");
                }, 0.1f);
            }

            // --- its drops ---
            FefMonsterDef defL2 = def;
            yield return Step(id + ": dies", () => FefBatchSteps.Kill(mon, player), 1f);
            // The title says "meat" for kinds containing "beast" and "no meat" for the others.
            yield return Step(id + ": drops - own part and trophy" + (defL2.Kind.Contains("beast") ? ", meat" : ", no meat"), () =>
            {
                // Checks the prefab's CharacterDrop table rather than items dropped on the ground;
                // entries whose prefab is null are ignored.
                var drop = ZNetScene.instance.GetPrefab(defL2.PrefabName)?.GetComponent<CharacterDrop>();
                E(drop != null, "no drop table");
                var names = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(
                    System.Linq.Enumerable.Where(drop.m_drops, x => x.m_prefab != null), x => x.m_prefab.name));
                int tier = FefLootRules.TierOf(defL2);
                Log0("  " + id + " (tier " + tier + "): " + string.Join(", ", names.ToArray()));
                E(names.Contains(FefCreatureDrops.TrophyOf(id)), "no own trophy");
                bool meals = FefCreatureFoods.Eatable(defL2);
                // A creature counts as eatable exactly when its kind contains "beast".
                E(meals == defL2.Kind.Contains("beast"), "eatable " + meals + " for " + defL2.Kind);
                var meats = System.Linq.Enumerable.ToList(FefCreatureFoods.MeatsOf(id));
                // Eatable creatures other than the water elemental must drop each of their meats.
                // All the others, the water elemental included, must drop no meat at all.
                if (meals && id != "WaterElemental")
                {
                    E(meats.Count > 0, "a beast with no meat");
                    foreach (var m in meats) E(names.Contains(m.RawPrefab), "doesn't drop " + m.RawPrefab);
                }
                else E(!System.Linq.Enumerable.Any(names, FefCreatureFoods.IsMeat), "drops meat");
                // The creature's part row must exist, its part must appear in the drop table, and
                // its tier must equal the creature's loot tier.
                var parts = FefSrdItemsData.CreatureParts();
                FefSrdItemsData.CreaturePart rowPart = System.Linq.Enumerable.FirstOrDefault(parts, p => p.Creature == id);
                E(rowPart != null, "no part row");
                E(names.Contains(rowPart.Prefab), "doesn't drop " + rowPart.Prefab);
                E(rowPart.Tier == tier, "part tier " + rowPart.Tier + " vs creature " + tier);
                // Each item the part is used for must exist, must list the part in its recipe, and
                // must be at least the part's tier.
                foreach (var (itemKey, n, power) in rowPart.Uses)
                {
                    var s = FefSrdItems.ById(itemKey);
                    E(s != null && s.Recipe.Contains(rowPart.Prefab), itemKey + " doesn't take the part");
                    E(s.Tier >= rowPart.Tier, itemKey + " tier " + s.Tier + " below the part's " + rowPart.Tier);
                    Log0("  " + rowPart.Name + " -> " + s.Name + " (tier " + s.Tier + ")");
                }
            }, 0.1f);
        }

        // --- siege factor ---
        if (all || filter.IndexOf("Siege", System.StringComparison.OrdinalIgnoreCase) >= 0)
        yield return Step("Siege: the shark and plesiosaur hit boats harder by their own factor", () =>
        {
            // The shark's Siege factor must be 2 and the plesiosaur's 1.5.
            E(Mathf.Approximately(FefBestiary.ById("GiantShark").Get(MonAb.Siege).A, 2f), "shark factor");
            E(Mathf.Approximately(FefBestiary.ById("Plesiosaurus").Get(MonAb.Siege).A, 1.5f), "plesiosaur factor");
            // An old row with no factor keeps the flat x3.
            var earth = FefBestiary.ById("EarthElemental");
            E(earth != null && earth.Get(MonAb.Siege).A <= 0f, "the old Siege rows keep the x3 default");
        }, 0.1f);

        // --- ocean loot tiers: distance fallback, then the ocean ramp ---
        if (all || filter.IndexOf("tier", System.StringComparison.OrdinalIgnoreCase) >= 0)
        {
            yield return Step("Ocean tier: distance fallback", () =>
            {
                // Pins the distance fallback at fixed points: 0 and 1699 give tier 1, 1700 gives
                // tier 2, 5200 gives tier 4 and 30000 gives tier 6.
                E(FefSea.FarTier(0f) == 1 && FefSea.FarTier(1699f) == 1 && FefSea.FarTier(1700f) == 2
                  && FefSea.FarTier(5200f) == 4 && FefSea.FarTier(30000f) == 6, "FarTier");
            }, 0.1f);

            yield return Step("Ocean tier: land keeps its biome's tier, the sea takes the nearest land's", () =>
            {
                var land = FefBatchSteps.FindBiome(Heightmap.Biome.Plains, 1f, 400f);
                // The Plains check runs only when a Plains spot is found nearby, but a Meadows
                // spot must be found and must be tier 1.
                if (land.HasValue) E(FefSea.TierAt(land.Value) == 5, "Plains tier " + FefSea.TierAt(land.Value));
                var field = FefBatchSteps.FindBiome(Heightmap.Biome.Meadows, 1f, 400f);
                E(field.HasValue, "no Meadows");
                E(FefSea.TierAt(field.Value) == 1, "Meadows tier " + FefSea.TierAt(field.Value));

                var wg = WorldGenerator.instance;
                int gotOcean = 0, gotDeep = 0;
                // Samples rings from 600 to 9800 in steps of 400, with 24 points each, and stops
                // after six ocean points.
                for (float d = 600f; d <= 9800f && gotOcean < 6; d += 400f)
                    for (int k = 0; k < 24 && gotOcean < 6; k++)
                    {
                        float a = k * Mathf.PI * 2f / 24f;
                        var pos = new Vector3(Mathf.Cos(a) * d, 0f, Mathf.Sin(a) * d);
                        if (wg.GetBiome(pos) != Heightmap.Biome.Ocean) continue;
                        int t = FefSea.TierAt(pos);
                        // Each ocean tier must lie in 1..7, and the reward, chest and mimic code
                        // must agree on it.
                        E(t >= 1 && t <= 7, "ocean tier " + t);
                        E(FefRewardDrops.TierAt(pos) == t, "rewards " + FefRewardDrops.TierAt(pos) + " vs chests " + t);
                        E(FefMimic.BiomeTier(pos) == t, "mimic " + FefMimic.BiomeTier(pos) + " vs " + t);
                        gotOcean++; if (t > 1) gotDeep++;
                        Log0("  ocean at " + pos.ToString("F0") + ": tier " + t + " (" + FefSea.NearestLand(pos) + " is nearest land)");
                    }
                E(gotOcean > 0, "no ocean found");
                // Fails if every ocean spot found was tier 1, since then the nearest-land ramp was
                // never exercised.
                E(gotDeep > 0, "every sampled ocean spot was tier 1");
            }, 0.2f);
        }

        // --- the sahuagin raid can reach the player ---
        if (all || filter.IndexOf("raid", System.StringComparison.OrdinalIgnoreCase) >= 0)
        {
            // Captured before any step runs, so the player's position, rotation and god-mode state
            // can be restored at the end.
            Vector3? shore = null;
            Vector3 home = player.transform.position;
            Quaternion homeRot = player.transform.rotation;
            bool god0 = player.InGodMode();
            int made = 0;
            yield return Step("Sahuagin raid: find a shore and go there", () =>
            {
                shore = FindShoreSpot();
                E(shore.HasValue, "no shore with shallows in this world");
                Log0("  shore at " + shore.Value.ToString("F0") + " ("
                     + WorldGenerator.instance.GetBiome(shore.Value) + ")");
                // God mode is on before the teleport, so the player is protected at the shore.
                player.SetGodMode(true);
                player.TeleportTo(shore.Value + Vector3.up * 1.5f, homeRot, true);
            }, 3f);
            // If no shore was found, the travel steps are skipped, but the restore step below
            // still runs.
            if (shore.HasValue)
            {
                {
                    // Polls once per step for up to 45 seconds, until the teleport has finished
                    // and the shore's zone is loaded.
                    float until = Time.time + 45f;
                    while (Time.time < until && (player.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(shore.Value)))
                        yield return Step("Sahuagin raid: loading", () => {}, 1f);
                }
                made = 0;
                yield return Step("Sahuagin raid: they climb out of the shallows", () =>
                {
                    E(!player.IsTeleporting() && ZoneSystem.instance.IsZoneLoaded(shore.Value), "the zone never loaded");
                    // The counter is reset so the Raids == 1 check confirms that this single call
                    // counted exactly one raid.
                    FefSeaRaid.Raids = 0;
                    made = FefSeaRaid.Raid(player, true);
                    Log0("  " + FefSeaRaid.LastRaid);
                    // A raid must create between 3 and 6 raiders.
                    E(made >= 3 && made <= 6, "raiders " + made + ": " + FefSeaRaid.LastRaid);
                    E(FefSeaRaid.Raids == 1, "raid count");
                }, 1f);
                yield return Step("Sahuagin raid: they are sahuagin on the land's line, hunting you", () =>
                {
                    var sahu = FefBestiary.ById("Sahuagin");
                    var near = new List<Character>();
                    Character.GetCharactersInRange(player.transform.position, 90f, near);
                    // Counts non-player characters within 90 whose bestiary row is the Sahuagin;
                    // there must be at least as many as were made.
                    var mine = near.Where(c => c != null && !c.IsPlayer() && FefBestiary.Of(c) == sahu).ToList();
                    E(mine.Count >= made, "found " + mine.Count + " of " + made);
                    Heightmap.Biome coast = FefSea.NearestLand(player.transform.position);
                    // Raider health follows the biome of the nearest land. Each raider's max
                    // health divided by max(1, level) must match within 1: a row health of 40 with
                    // a multiplier of 1 means a level 2 raider should have 80.
                    float hit = sahu.HealthIn(coast) * FefBestiary.HealthMultiplier.Value;
                    foreach (var c in mine)
                    {
                        E(Mathf.Abs(c.GetMaxHealth() / Mathf.Max(1, c.GetLevel()) - hit) < 1f,
                            "health " + c.GetMaxHealth() + " at level " + c.GetLevel() + ", want " + hit + " (" + coast + ")");
                        // Raiders are killed with no attacker.
                        FefBatchSteps.Kill(c, null);
                    }
                    Log0("  " + mine.Count + " raiders, " + hit.ToString("0") + " hp each (" + coast + ")");
                }, 1f);
                yield return Step("Sahuagin raid: home again", () => player.TeleportTo(home, homeRot, true), 3f);
                {
                    float until = Time.time + 45f;
                    while (Time.time < until && (player.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(home)))
                        yield return Step("Sahuagin raid: home again (loading)", () => {}, 1f);
                }
            }
            // Runs whether or not a shore was found, putting god mode back to its earlier state.
            yield return Step("Sahuagin raid: restored", () => player.SetGodMode(god0), 0.2f);
            yield return Step("Sahuagin raid: no shallows, no raid", () =>
            {
                // A point far outside the world must yield no shore, so no raid can start there.
                E(!FefSeaRaid.FindShore(new Vector3(90000f, 900f, 90000f), out _), "found a shore in the void");
            }, 0.1f);
        }

        // --- the Kraken's trophy and trident ---
        if (all || filter.IndexOf("kraken", System.StringComparison.OrdinalIgnoreCase) >= 0
                || filter.IndexOf("trident", System.StringComparison.OrdinalIgnoreCase) >= 0)
        yield return Step("Kraken: its beak and the Trident of Fish Command", () =>
        {
            // The Kraken must no longer be pending. Its beak row must exist with the expected
            // prefab and match the Kraken's loot tier.
            E(!FefCreatureDrops.PendingParts.Contains("Kraken"), "the Kraken is still pending");
            var part = System.Linq.Enumerable.FirstOrDefault(FefSrdItemsData.CreatureParts(), p => p.Creature == "Kraken");
            E(part != null && part.Prefab == "FEF_SRD_KrakenBeak", "no beak row");
            var krak = FefBestiary.ById("Kraken");
            E(part.Tier == FefLootRules.TierOf(krak), "beak tier " + part.Tier + " vs Kraken " + FefLootRules.TierOf(krak));
            var trident = FefSrdItems.ById("TridentFishCommand");
            // The trident must be a charged item that casts both spells, takes the beak in its
            // recipe, and is at least the beak's tier.
            E(trident != null && trident.Kind == SrdKind.Charged, "no trident");
            E(trident.Spell == FairyAbility.AnimalFriendship && trident.Spell2 == FairyAbility.DominateBeast, "trident spells");
            E(trident.Recipe.Contains("FEF_SRD_KrakenBeak"), "recipe " + trident.Recipe);
            E(trident.Tier >= part.Tier, "trident tier " + trident.Tier);
            // The beak must also appear in the Kraken prefab's drop table.
            var drop = ZNetScene.instance.GetPrefab(krak.PrefabName)?.GetComponent<CharacterDrop>();
            E(drop != null && System.Linq.Enumerable.Any(drop.m_drops, x => x.m_prefab != null && x.m_prefab.name == part.Prefab),
                "the Kraken doesn't drop its beak");
            Log0("  beak tier " + part.Tier + " -> trident tier " + trident.Tier + ", " + trident.Recipe);
        }, 0.1f);

        if (all || filter.IndexOf("food", System.StringComparison.OrdinalIgnoreCase) >= 0)
        yield return Step("Sea foods: meat, cooked meat and the cauldron dishes exist", () =>
        {
            // Each raw meat, cooked meat and cauldron dish must be registered.
            foreach (var key in new[] { "MeatCrab", "MeatPlesiosaur", "MeatShark", "CrabSteamed", "PlesiosaurSmoked", "SharkSeared", "CrabCakes", "SeafarersChowder" })
                E(FefSrdItems.ById(key) != null, "no item " + key);
            E(FefSrdItems.ById("CrabCakes").Recipe.Contains("FEF_SRD_CrabSteamed"), "crab cakes recipe");
            var chow = FefSrdItems.ById("SeafarersChowder");
            E(chow.Recipe.Contains("PlesiosaurSmoked") && chow.Recipe.Contains("SharkSeared"), "chowder recipe");
            E(Mathf.Approximately(chow.Ttl, 600f), "chowder ttl");
            // The chowder's status effect is looked up by the stable hash of its name.
            var se = ObjectDB.instance.GetStatusEffect(StringExtensionMethods.GetStableHashCode(chow.SEName));
            E(se != null, "no status effect " + chow.SEName);
            // Feeding 100 stamina through the effect must give 75, which means swimming uses 25%
            // less stamina.
            float u = 100f;
            se.ModifySwimStaminaUsage(100f, ref u);
            E(Mathf.Abs(u - 75f) < 0.01f, "100 stamina becomes " + u);
        }, 0.1f);

        if (all || filter.IndexOf("summon", System.StringComparison.OrdinalIgnoreCase) >= 0)
        yield return Step("Summon tables: the water elemental is a Conjure Elemental, the sea beasts aren't Conjure Animals", () =>
        {
            // The water elemental must be among the Conjure Elemental options. The Conjure Animals
            // list must include the crab but neither the shark nor the plesiosaur.
            E(FefSummons.Elementals(0f, 6).Any(o => o.Prefab == "FEF_WaterElemental"), "no water elemental in Conjure Elemental");
            var animal = FefSummons.Beasts(8f);
            E(!animal.Any(o => o.Prefab == "FEF_GiantShark" || o.Prefab == "FEF_Plesiosaurus"), "a sea beast is in Conjure Animals");
            E(animal.Any(o => o.Prefab == "FEF_GiantCrab"), "no crab in Conjure Animals");
        }, 0.1f);
        }
    }
}
