/*
 * Runs a self-test coroutine over the aberration creatures, one after another, checking each
 * against its bestiary row. For each id, a chain of Step calls checks registration, the spawn rule
 * and the spawned stats, then the aura and on-hit effects, the Aboleth's legendary actions, death
 * and the drop table. The Character spawned in one step is kept in a local that the aura,
 * legendary and death steps read, so those steps rely on running after the spawn step. Every check
 * goes through E, which throws with a short message on the first false condition. The eat rule
 * step at the end runs only on an unfiltered run.
 */
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    // Bestiary batch B6: the aberrations - Darkmantle, Gibbering Mouther, Chuul,
    // Otyugh, Cloaker, Aboleth, Behir. Rows, spawns, stats, effect auras,
    // on-hit effects, the legendary Aboleth with its own actions, drops and the
    // eat rule.
    public static class FefSelfTest303
    {
        /// <summary>
        /// The ids the filter picks from; the closing eat rule step checks all of them, whatever
        /// the filter.
        /// </summary>
        public static readonly string[] Ids = { "Darkmantle", "GibberingMouther", "Chuul", "Otyugh",
                                                "Cloaker", "Aboleth", "Behir" };

        [FefScopeAttribute("bestiaryb6", "v303", new string[] { }, Doc = "bestiary batch B6, the aberrations (Darkmantle, Gibbering Mouther, Chuul, Otyugh, Cloaker, Aboleth, Behir): rows, spawns, stats, effect auras, on-hit effects, the legendary Aboleth, drops, the eat rule; filter = creature ids joined by +")]
        public static System.Collections.IEnumerator Run(Player player, FefSelfTest120.StepFn Step,
                                                          System.Action<string> Log, string filter)
        {
            // The filter is the ids joined by +, as the scope doc says, and Pick narrows Ids with
            // it; the result is made into a list before the loop starts.
            var done = System.Linq.Enumerable.ToList(FefBatchSteps.Pick(Ids, filter));
            // True only when no filter is given, and it gates the final eat rule step.
            bool reordered = string.IsNullOrEmpty(filter);
            foreach (var id in done)
            {
                string cid = id;
                var def = FefBestiary.ById(cid);
                // Assigned by the spawn step and then read by the later steps of this same
                // iteration.
                Character mon = null;

                yield return Step(cid + ": registers", () =>
                {
                    // When def is null the && stops early, so this throws "no row" before def.Name
                    // or def.PrefabName is ever read.
                    E(def != null && def.Id == cid, "no row " + cid);
                    E(ZNetScene.instance.GetPrefab(def.PrefabName) != null,
                        "no prefab: " + string.Join("; ", FefBestiary.Failed));
                    string bu;
                    E(FefBestiary.BaseUsed.TryGetValue(cid, out bu), "no base");
                    E(Localization.instance.Localize("$" + def.Token) == def.Name, "name token");
                    E(def.Kind.Contains("aberration"), "kind " + def.Kind);
                    E(def.SrdWalk >= 0, "no SRD speed row");
                    // The tier stored on the row must be positive and must match what FefLootRules
                    // works out for the same def.
                    E(def.LootTier > 0 && FefLootRules.TierOf(def) == def.LootTier,
                        "loot tier " + FefLootRules.TierOf(def));
                    Log("  " + cid + ": base " + bu + ", CR " + def.Cr + ", " + def.Kind +
                        ", loot tier " + def.LootTier + ", speed " + def.SrdWalk);
                }, 0.1f);

                // A missing row makes the first step fail, and every later step needs def, so the
                // rest of this creature is skipped.
                if (def == null) continue;

                yield return Step(cid + ": spawn rule", () =>
                {
                    // With natural spawns turned off, the step passes without checking anything.
                    if (!FefBestiary.NaturalSpawns.Value)
                    {
                        Log("  natural spawns off: skipped"); return;
                    }
                    var spawns = FefBatchSteps.SpawnsOf(def.PrefabName);
                    // There is one spawn entry for the main biome plus one for each extra spawn
                    // listed in MoreSpawns.
                    E(spawns.Count == 1 + def.MoreSpawns.Count, "spawn entries " + spawns.Count +
                        ", want " + (1 + def.MoreSpawns.Count));
                    var s = System.Linq.Enumerable.FirstOrDefault(spawns,
                        x => x.m_biome == def.Biome);
                    E(s != null, "no spawn in " + def.Biome);
                    // A null RequiredKey counts as an empty string, so a creature with no key
                    // needs a spawn entry whose key is empty.
                    E(s.m_requiredGlobalKey == (def.RequiredKey ?? ""),
                        "key '" + s.m_requiredGlobalKey + "' vs '" + def.RequiredKey + "'");
                    // Sea creatures need a minimum ocean depth of at least 10, and land creatures
                    // need 0 or less.
                    E(def.Sea ? s.m_minOceanDepth >= 10f : s.m_minOceanDepth <= 0f,
                        "ocean depth " + s.m_minOceanDepth + " for Sea=" + def.Sea);
                    // Night spawning must always be on, and day spawning must be the opposite of
                    // NightOnly; for example, NightOnly = true requires m_spawnAtDay == false.
                    E(s.m_spawnAtNight && s.m_spawnAtDay == !def.NightOnly, "day/night");
                    Log("  " + cid + ": " + def.Biome + ", key '" + def.RequiredKey +
                        "', depth " + s.m_minOceanDepth);
                }, 0.1f);

                yield return Step(cid + ": spawns with its stats", () =>
                {
                    mon = FefBatchSteps.Spawn(def, player, 7f);
                    var cm = mon.GetComponent<FefMonster>();
                    E(cm != null && cm.Def == def, "no FefMonster");
                    // The expected maximum is Health × HealthMultiplier × max(1, level); for
                    // example, 100 × 1.5 at level 2 gives 300, which must be within 1 hp. Rows
                    // with per-biome stats skip this check.
                    E(Mathf.Abs(mon.GetMaxHealth() - def.Health * FefBestiary.HealthMultiplier.Value *
                                Mathf.Max(1, mon.GetLevel())) < 1f || def.BiomeStats.Count > 0,
                        "health " + mon.GetMaxHealth() + ", want " + def.Health);
                    E(mon.GetFaction() == def.Faction, "faction " + mon.GetFaction());
                    E(Localization.instance.Localize(mon.m_name) == def.Name, "shown name");
                    foreach (var ab in def.Abilities)
                        E(def.Has(ab.Kind), "ability " + ab.Kind);
                    Log("  " + cid + ": " + mon.GetMaxHealth().ToString("0") + " hp, faction " +
                        mon.GetFaction());
                }, 0.8f);

                // Only creatures whose row has an EffectAura get this step.
                if (def.Has(MonAb.EffectAura))
                    yield return Step(cid + ": effect aura reaches a player in range", () =>
                    {
                        var cm = mon.GetComponent<FefMonster>();
                        var aura = def.Get(MonAb.EffectAura);
                        // S is the aura's effect name, A its radius and B its period in seconds,
                        // as the log line below shows them.
                        E(!string.IsNullOrEmpty(aura.S) && aura.A > 0f && aura.B > 0f,
                            "aura row incomplete: " + aura.S + "/" + aura.A + "/" + aura.B);
                        // standing next to the player, then far away
                        mon.transform.position = player.transform.position +
                                                player.transform.forward *
                                                Mathf.Min(2f, aura.A * 0.5f);
                        int pulsesBefore = cm.AuraPulses;
                        int hit = cm.PulseAura(aura);
                        Log("  " + cid + ": aura " + aura.S + " r" + aura.A + " every " +
                            aura.B + " s, hit " + hit);
                        // The pulse must hit exactly one target, raise the pulse counter by
                        // exactly one and record this aura as the last one.
                        E(hit == 1 && cm.AuraPulses == pulsesBefore + 1 &&
                          cm.LastAura == aura.S, "the pulse missed the player (" + hit + ")");
                        // The monster is moved 12 m beyond the radius, so a second pulse must
                        // reach nobody.
                        mon.transform.position = player.transform.position +
                                                player.transform.forward *
                                                (aura.A + 12f);
                        E(cm.PulseAura(aura) == 0, "the pulse reached a player out of range");
                    }, 0.2f);

                yield return Step(cid + ": on-hit effects and riders", () =>
                {
                    // The effect names of every OnHitEffect entry and every Rider entry, logged
                    // for each creature.
                    var hits = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(
                                    def.All(MonAb.OnHitEffect), x => x.S));
                    var riders = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(
                                    def.All(MonAb.Rider), x => x.S));
                    Log("  " + cid + ": on hit " + string.Join("/", hits.ToArray()) +
                        ", rider " + string.Join("/", riders.ToArray()));
                    // Only these three creatures have specific expectations here; the others are
                    // only logged and go through the chance check.
                    if (cid == "Chuul") E(hits.Contains("Paralyzed") && riders.Contains("poison"),
                        "chuul: paralysing tentacles + poison");
                    if (cid == "Otyugh") E(hits.Contains("Weakened") && riders.Contains("poison"),
                        "otyugh: disease bite");
                    if (cid == "Behir") E(hits.Contains("Engulfed") && hits.Contains("Webbed") &&
                        riders.Contains("lightning"), "behir: swallow, constrict, lightning");
                    // Each on-hit chance must lie strictly between 0 and 1.
                    foreach (var ch in def.All(MonAb.OnHitEffect))
                        E(ch.A > 0f && ch.A < 1f, "chance " + ch.A);
                }, 0.1f);

                if (cid == "Aboleth")
                    yield return Step("Aboleth: a legendary with its own actions", () =>
                    {
                        var fp = FefCreatures.Of(mon);
                        E(fp != null && fp.Legendary, "not legendary");
                        // Get returns a single OnHitEffect entry, and its name must be "Charmed".
                        E(def.Has(MonAb.OnHitEffect) &&
                          def.Get(MonAb.OnHitEffect).S == "Charmed", "enslave (charmed) on hit");
                        E(FefLegendary.IsLegendary(mon), "FefLegendary doesn't see it");
                        // The boss component already on the monster is reused; one is added only
                        // when there is none.
                        var boss = mon.GetComponent<FefLegendaryBoss>() ??
                                   mon.gameObject.AddComponent<FefLegendaryBoss>();
                        var acts = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(
                                    boss.LegendaryNames(), x => x.Item1));
                        var lair = System.Linq.Enumerable.ToList(boss.LairNames());
                        Log("  legendary " + string.Join(", ", acts.ToArray()) + "; lair " +
                            string.Join(", ", lair.ToArray()));
                        // Both legendary actions and the lair action are required by name.
                        E(acts.Contains("Tail Swipe") && acts.Contains("Psychic Drain") &&
                          lair.Contains("Slime Surge"), "its own actions are missing");
                    }, 0.2f);

                yield return Step(cid + ": dies", () =>
                {
                    FefBatchSteps.Kill(mon, player);
                }, 1f);

                yield return Step(cid + ": drops - own part and trophy, no meat", () =>
                {
                    // The ?. turns a missing prefab into a null drop table, so that case fails on
                    // "no drop table" rather than throwing.
                    var cd = ZNetScene.instance.GetPrefab(def.PrefabName)?
                                 .GetComponent<CharacterDrop>();
                    E(cd != null, "no drop table");
                    // Drop entries with a null prefab are dropped before their names are taken.
                    var drops = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(
                                    System.Linq.Enumerable.Where(cd.m_drops,
                                        x => x.m_prefab != null), x => x.m_prefab.name));
                    int tier = FefLootRules.TierOf(def);
                    Log("  " + cid + " (tier " + tier + "): " + string.Join(", ", drops.ToArray()));
                    E(drops.Contains(FefCreatureDrops.TrophyOf(cid)), "no own trophy");
                    E(!FefCreatureFoods.Eatable(def), "an aberration is eatable");
                    E(!FefCreatureFoods.MeatsOf(cid).Any(), "has a meat row");
                    // IsMeat is applied to each drop name in turn, and none may count as meat.
                    E(!drops.Any(FefCreatureFoods.IsMeat), "drops meat");

                    // The part row is found by creature id, and its Tier must equal the creature's
                    // loot tier.
                    var part = System.Linq.Enumerable.FirstOrDefault(FefSrdItemsData
                                .CreatureParts(), p => p.Creature == cid);
                    E(part != null, "no part row");
                    E(drops.Contains(part.Prefab), "doesn't drop " + part.Prefab);
                    E(part.Tier == tier, "part tier " + part.Tier + " vs creature " + tier);
                    // Every item that uses the part must list it in its recipe and must sit at a
                    // tier no lower than the part's.
                    foreach (var r in part.Uses)
                    {
                        var it = FefSrdItems.ById(r.Item1);
                        E(it != null && it.Recipe.Contains(part.Prefab),
                            r.Item1 + " doesn't take the part");
                        E(it.Tier >= part.Tier, r.Item1 + " tier " + it.Tier +
                            " below the part's " + part.Tier);
                        Log("  " + part.Name + " -> " + it.Name + " (tier " + it.Tier + ")");
                    }
                }, 0.1f);
            }

            // Besides the aberrations, which must not be eatable, this checks GiantCrab, which
            // must still be eatable, and Sahuagin, which must not.
            if (reordered) yield return Step("Eat rule: aberrations are never eaten, beasts still are", () =>
            {
                foreach (var id in Ids)
                    E(!FefCreatureFoods.Eatable(FefBestiary.ById(id)), id + " is eatable");
                E(FefCreatureFoods.Eatable(FefBestiary.ById("GiantCrab")), "the crab stopped being food");
                E(!FefCreatureFoods.Eatable(FefBestiary.ById("Sahuagin")), "the sahuagin became food");
            }, 0.1f);
        }

        /// <summary>
        /// Throws with the given message when the condition is false; the first check that fails
        /// ends the action of the step it is in.
        /// </summary>
        private static void E(bool ok, string what)
        {
            if (!ok) throw new System.Exception(what);
        }
    }
}
