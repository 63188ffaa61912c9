/*
 * Runs a coroutine self-test over ten fiend and celestial bestiary rows. For each id kept by the
 * filter, it yields named steps in a fixed order: registration, spawn rule, a live spawn, ability
 * checks chosen by the row's abilities, a kill, and the drop table. Each step is a lambda handed
 * to Step together with a float. The spawned Character lives in a local that later lambdas
 * capture, so the spawn step has to run before the steps that use it. After the loop, an
 * unfiltered run adds one batch-wide eat-rule step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    /// <summary>FefSelfTest304, bestiary batch B7: the fiends and the celestials,
    /// ten creatures, and the two bosses among them - Balor and the Pit
    /// Fiend, checked for their legendary and lair actions. The registration,
    /// spawn and lethal steps are the shared batch suite's; drop- and
    /// meat-rules, the hide's reflected damage, effect auras, charm, fear,
    /// the healing touch, the evil-hostile Deva, the catalogued part, and
    /// the eat rule for meat-free monsters are this batch's own.
    /// Kind "bestiaryb7" for "fef test bestiaryb7
    /// [Ids, +-joined]".</summary>
    public static class FefSelfTest304
    {
        /// <summary>
        /// Assertion helper: a false condition throws an Exception carrying the message, so within
        /// a step's lambda no check after the first failing one runs.
        /// </summary>
        static void E(bool ok, string what)
        {
            if (!ok) throw new Exception(what);
        }

        /// <summary>
        /// The batch's ids in order; Run visits them in this order through Pick, and the final
        /// eat-rule step checks every one of them.
        /// </summary>
        public static readonly string[] Ids = new string[]
        {
            "Succubus", "Incubus", "BarbedDevil", "Couatl", "Vrock",
            "Hezrou", "BoneDevil", "Deva", "Balor", "PitFiend",
        };
        /// <summary>
        /// These three must have no wild spawn: the spawn step requires zero spawn entries and
        /// Biome None for them, while the other seven must spawn in their own biome.
        /// </summary>
        static readonly string[] NoWild = { "Deva", "Balor", "PitFiend" };

        [FefScope("bestiaryb7", "v304", Doc =
            "bestiary batch B7, the fiends and celestials (Succubus, " +
            "Incubus, Barbed Devil, Couatl, Vrock, Hezrou, Bone Devil, " +
            "Deva, Balor, Pit Fiend): rows, spawns, stats, barbed hide, " +
            "auras, charm and fear, the legendary Balor and Pit Fiend, " +
            "drops, the eat rule; filter = creature ids joined by +")]
        public static System.Collections.IEnumerator Run(Player player,
            FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // ToList fixes the picked ids before iterating; an empty filter leads to the
            // whole-batch step after the loop.
            foreach (var id in FefBatchSteps.Pick(Ids, filter).ToList())
            {
                // def is null when no row exists; the registration step fails on it, and the
                // continue below then skips the remaining steps for that id.
                var def = FefBestiary.ById(id);
                yield return Step(id + ": registers", () =>
                {
                    // The row check comes first, so a null def throws "no row" before
                    // def.PrefabName is read.
                    E(def != null && def.Id == id, "no row " + id);
                    // If the prefab is absent, the message lists every FefBestiary.Failed entry
                    // joined with "; ".
                    E(ZNetScene.instance.GetPrefab(def.PrefabName) != null,
                        "no prefab: " + string.Join("; ", FefBestiary.Failed));
                    // BaseUsed must hold an entry for the id; its value b is only logged.
                    var baseOf = FefBestiary.BaseUsed;
                    E(baseOf.TryGetValue(id, out var b), "no base");
                    // Localizing "$" plus the row's Token must give back exactly the row's Name.
                    E(Localization.instance.Localize("$" + def.Token) == def.Name,
                        "name token");
                    // Kind is matched by substring, so any kind text containing "fiend" or
                    // "celestial" passes.
                    E(def.Kind.Contains("fiend") || def.Kind.Contains("celestial"),
                        "kind " + def.Kind);
                    // A walk speed of zero passes; only a negative SrdWalk fails.
                    E(def.SrdWalk >= 0, "no SRD speed row");
                    // The stored LootTier must be positive and equal to the tier
                    // FefLootRules.TierOf computes from the row.
                    E(def.LootTier > 0 && FefLootRules.TierOf(def) == def.LootTier,
                        "loot tier " + FefLootRules.TierOf(def));
                    Log("  " + id + ": base " + b + ", CR " + def.Cr + ", "
                        + def.Kind + ", loot tier " + def.LootTier
                        + ", speed " + def.SrdWalk);
                }, 0.1f);
                if (def == null) continue;

                yield return Step(id + ": spawn rule", () =>
                {
                    // With the NaturalSpawns config value off, the step only logs and returns, so
                    // it passes without checking anything.
                    if (!FefBestiary.NaturalSpawns.Value)
                    {
                        Log("  natural spawns off: skipped");
                        return;
                    }
                    var spawns = FefBatchSteps.SpawnsOf(def.PrefabName);
                    if (NoWild.Contains(id))
                    {
                        E(spawns.Count == 0 && def.Biome == Heightmap.Biome.None,
                            "a wild spawn entry for " + id);
                        Log("  " + id + ": no wild spawn");
                        return;
                    }
                    // The expected count is one primary entry plus one per MoreSpawns item; for
                    // example, two MoreSpawns rows require three entries.
                    E(spawns.Count == 1 + def.MoreSpawns.Count,
                        "spawn entries " + spawns.Count + ", want "
                        + (1 + def.MoreSpawns.Count));
                    // The primary entry is the first one in the row's Biome; the checks below
                    // apply only to that entry.
                    var s = spawns.FirstOrDefault(x => x.m_biome == def.Biome);
                    E(s != null, "no spawn in " + def.Biome);
                    // A null RequiredKey is compared as an empty string.
                    E(s.m_requiredGlobalKey == (def.RequiredKey ?? ""),
                        "key '" + s.m_requiredGlobalKey + "' vs '"
                        + def.RequiredKey + "'");
                    // Sea rows need a minimum ocean depth of at least 10, and land rows need at
                    // most 0.
                    E(def.Sea ? s.m_minOceanDepth >= 10f : s.m_minOceanDepth <= 0f,
                        "ocean depth " + s.m_minOceanDepth + " for Sea=" + def.Sea);
                    // DayOnly forbids night spawning and NightOnly forbids day spawning; a row
                    // with neither flag needs both spawn flags true.
                    E(s.m_spawnAtNight == !def.DayOnly && s.m_spawnAtDay == !def.NightOnly,
                        "day/night");
                    Log("  " + id + ": " + def.Biome + ", key '"
                        + def.RequiredKey + "', depth " + s.m_minOceanDepth);
                }, 0.1f);

                // Set by the spawn step and read by every later step for this id.
                Character mon = null;
                yield return Step(id + ": spawns with its stats", () =>
                {
                    mon = FefBatchSteps.Spawn(def, player, 7f);
                    var fm = mon.GetComponent<FefMonster>();
                    // The spawned monster must carry a FefMonster whose Def is this exact row
                    // object.
                    E(fm != null && fm.Def == def, "no FefMonster");
                    // The expected maximum health is Health times HealthMultiplier times the
                    // level, with a level below 1 counted as 1, within one point. For example,
                    // Health 200, multiplier 1.5 and level 2 give 600. Rows with any BiomeStats
                    // skip this check.
                    E(Mathf.Abs(mon.GetMaxHealth()
                        - def.Health * FefBestiary.HealthMultiplier.Value
                        * Mathf.Max(1, mon.GetLevel())) < 1f
                        || def.BiomeStats.Count > 0,
                        "health " + mon.GetMaxHealth() + ", want "
                        + def.Health);
                    E(mon.GetFaction() == def.Faction,
                        "faction " + mon.GetFaction());
                    E(Localization.instance.Localize(mon.m_name) == def.Name,
                        "shown name");
                    // Every ability listed on the row must also be found by Has.
                    foreach (var a in def.Abilities)
                        E(def.Has(a.Kind), "ability " + a.Kind);
                    Log("  " + id + ": " + mon.GetMaxHealth().ToString("0")
                        + " hp, faction " + mon.GetFaction());
                }, 0.8f);
                if (def.Has(MonAb.EffectAura))
                {
                    yield return Step(id + ": effect aura reaches a player in range", () =>
                    {
                        var fm = mon.GetComponent<FefMonster>();
                        var a = def.Get(MonAb.EffectAura);
                        // The effect is named by S, A serves as the radius and B is logged as the
                        // seconds between pulses; all three must be set.
                        E(!string.IsNullOrEmpty(a.S) && a.A > 0f && a.B > 0f,
                            "aura row incomplete: " + a.S + "/" + a.A + "/" + a.B);
                        // Close enough to be inside the radius.
                        mon.transform.position = player.transform.position
                            + player.transform.forward
                            * Mathf.Min(2f, a.A * 0.5f);
                        // The monster was placed min(2, A/2) ahead of the player, so radius 6 puts
                        // it 2 m away and radius 3 puts it 1.5 m away. The pulse must then hit
                        // exactly one target, add one to AuraPulses and record S as LastAura.
                        int before = fm.AuraPulses;
                        int hit = fm.PulseAura(a);
                        Log("  " + id + ": aura " + a.S + " r" + a.A
                            + " every " + a.B + " s, hit " + hit);
                        E(hit == 1 && fm.AuraPulses == before + 1
                            && fm.LastAura == a.S,
                            "the pulse missed the player (" + hit + ")");
                        // And out of range it hits nobody.
                        mon.transform.position = player.transform.position
                            + player.transform.forward * (a.A + 12f);
                        // Now the monster stands A + 12 ahead, for example 18 m for radius 6, and
                        // the pulse must hit nobody.
                        E(fm.PulseAura(a) == 0, "the pulse reached a player out of range");
                    }, 0.2f);
                }
                if (def.Has(MonAb.DamageReflect))
                {
                    yield return Step(id + ": barbed hide throws a melee hit back", () =>
                    {
                        var fm = mon.GetComponent<FefMonster>();
                        var h = new HitData();
                        h.m_damage.m_slash = 100f;
                        // The expected return is the slash damage times the ability's A; for
                        // example, A 0.3 gives 30 back from 100, with a tolerance of 0.5.
                        float want = 100f * def.Get(MonAb.DamageReflect).A;
                        // The Reflected counter must rise by exactly one for the strong hit.
                        int before = fm.Reflected;
                        float back = fm.B7Reflect(def, player, h);
                        Log("  " + id + ": 100 slash hit, "
                            + back.ToString("0.0") + " thrown back");
                        E(Mathf.Abs(back - want) < 0.5f && fm.Reflected == before + 1,
                            "reflected " + back + ", want " + want);
                        // A scratch is not reflected.
                        var weak = new HitData();
                        // The check requires a 2-point pierce hit to return exactly 0, while the
                        // 100-point slash above is reflected.
                        weak.m_damage.m_pierce = 2f;
                        E(fm.B7Reflect(def, player, weak) == 0f,
                            "a scratch was reflected");
                    }, 0.2f);
                }
                if (def.Has(MonAb.Passive))
                {
                    yield return Step(id + ": hostile only to evil players", () =>
                    {
                        // The Passive ability's S must be exactly "evil".
                        E(def.Get(MonAb.Passive).S == "evil",
                            "passive without evil");
                        var ai = mon.GetComponent<MonsterAI>();
                        // A MonsterAI must exist with both player hunting and attacks on player
                        // objects turned off.
                        E(ai != null && !ai.m_enableHuntPlayer
                            && !ai.m_attackPlayerObjects, "hunts players");
                        // The AI must also be registered as a key in FefBestiaryBatch.Temper.
                        E(FefBestiaryBatch.Temper.ContainsKey(ai), "not tempered");
                        Log("  " + id + ": passive, attacks evil-aligned players only");
                    }, 0.1f);
                }
                // Only rows without EffectAura and without DamageReflect get this step, so the
                // aura and barbed-hide creatures skip these per-id checks.
                if (!def.Has(MonAb.EffectAura) && !def.Has(MonAb.DamageReflect))
                    yield return Step(id + ": on-hit effects and riders", () =>
                {
                    // Collects the S names of all OnHitEffect abilities and all Rider abilities
                    // for the id checks below.
                    var hit = def.All(MonAb.OnHitEffect).Select(x => x.S).ToList();
                    var rider = def.All(MonAb.Rider).Select(x => x.S).ToList();
                    Log("  " + id + ": on hit " + string.Join("/", hit.ToArray())
                        + ", rider " + string.Join("/", rider.ToArray()));
                    // Only the ids named here get specific checks; the others are held only to the
                    // chance range at the end.
                    if (id == "Succubus" || id == "Incubus")
                        E(hit.Contains("Charmed") && def.Has(MonAb.BloodDrain)
                            && def.Has(MonAb.Flicker),
                            id + ": charm, draining kiss, shapechange");
                    if (id == "BoneDevil")
                        E(hit.Contains("Frightened") && rider.Contains("poison"),
                            "bone devil: fear sting + poison");
                    if (id == "Couatl") E(rider.Contains("poison"), "couatl: poison bite");
                    if (id == "Deva") E(def.Has(MonAb.HealingTouch),
                        "deva: healing touch");
                    // Each on-hit chance A must lie strictly between 0 and 1, so 0 and 1 both
                    // fail.
                    foreach (var r in def.All(MonAb.OnHitEffect))
                        E(r.A > 0f && r.A < 1f, "chance " + r.A);
                }, 0.1f);
                if (id == "Balor" || id == "PitFiend")
                    yield return Step(id + ": a legendary with its own actions", () =>
                {
                    // Both the creature profile's Legendary flag and FefLegendary.IsLegendary must
                    // agree that the monster is legendary.
                    var p = FefCreatures.Of(mon);
                    E(p != null && p.Legendary, "not legendary");
                    E(FefLegendary.IsLegendary(mon), "FefLegendary does not see it");
                    // Reuses an existing FefLegendaryBoss or adds one, then compares Item1 of each
                    // legendary entry and the lair names with the fixed expected names.
                    var boss = mon.GetComponent<FefLegendaryBoss>()
                        ?? mon.gameObject.AddComponent<FefLegendaryBoss>();
                    var names = boss.LegendaryNames().Select(x => x.Item1).ToList();
                    var lair = boss.LairNames().ToList();
                    Log("  legendary " + string.Join(", ", names.ToArray())
                        + "; lair " + string.Join(", ", lair.ToArray()));
                    // Balor takes this branch; the only other id reaching here is PitFiend, which
                    // takes the else.
                    if (id == "Balor")
                        E(names.Contains("Whip Lash") && names.Contains("Flame Burst")
                            && lair.Contains("Infernal Eruption")
                            && def.Has(MonAb.DeathBurst) && def.Has(MonAb.Aura),
                            "balor: whip, burst, lair, death throes, fire aura");
                    else
                        E(names.Contains("Fiery Fist") && names.Contains("Dread Command")
                            && lair.Contains("Hellfire Rain")
                            && def.Has(MonAb.Breath)
                            && def.Has(MonAb.FrightfulPresence),
                            "pit fiend: fist, command, lair, fireball, fear aura");
                }, 0.2f);

                yield return Step(id + ": dies", () =>
                {
                    FefBatchSteps.Kill(mon, player);
                }, 1f);
                yield return Step(id + ": drops - own part and trophy, no meat", () =>
                {
                    // The drop table is read from the registered prefab's CharacterDrop, not from
                    // the killed instance.
                    var drop = ZNetScene.instance.GetPrefab(def.PrefabName)
                        ?.GetComponent<CharacterDrop>();
                    E(drop != null, "no drop table");
                    // Entries with a null prefab are skipped before their names are taken.
                    var names = drop.m_drops.Where(x => x.m_prefab != null)
                        .Select(x => x.m_prefab.name).ToList();
                    int tier = FefLootRules.TierOf(def);
                    Log("  " + id + " (tier " + tier + "): "
                        + string.Join(", ", names.ToArray()));
                    E(names.Contains(FefCreatureDrops.TrophyOf(id)), "no own trophy");
                    // The row must not be eatable, must have no meat rows, and none of its drops
                    // may count as meat.
                    E(!FefCreatureFoods.Eatable(def), "a fiend or celestial is eatable");
                    E(!FefCreatureFoods.MeatsOf(id).Any(), "has a meat row");
                    E(!names.Any(n => FefCreatureFoods.IsMeat(n)), "drops meat");
                    var parts = FefSrdItemsData.CreatureParts();
                    // The creature part is the first CreatureParts row for this id; it must appear
                    // among the drops, and its tier must equal the creature's loot tier.
                    var part = parts.FirstOrDefault(p => p.Creature == id);
                    E(part != null, "no part row");
                    E(names.Contains(part.Prefab), "doesn't drop " + part.Prefab);
                    E(part.Tier == tier, "part tier " + part.Tier + " vs creature "
                        + tier);
                    foreach (var u in part.Uses)
                    {
                        // Item1 names an item id; the item must exist and its recipe must contain
                        // the part's prefab.
                        var it = FefSrdItems.ById(u.Item1);
                        E(it != null && it.Recipe.Contains(part.Prefab),
                            u.Item1 + " doesn't take the part");
                        // A null item already threw in the check above, so it.Tier is read only
                        // for a found item.
                        E(it.Tier >= part.Tier, u.Item1 + " tier " + it.Tier
                            + " below the part's " + part.Tier);
                        // Each accepted use is logged as the part's name leading to the item's
                        // name and tier.
                        Log("  " + part.Name + " -> " + it.Name + " (tier " + it.Tier + ")");
                    }
                }, 0.1f);
            }

            // Across the whole batch: none of its rows is eaten, while other
            // beasts still are.
            if (string.IsNullOrEmpty(filter))
                yield return Step("Eat rule: fiends and celestials are never eaten, beasts still are", () =>
                {
                    // Every batch id must be non-eatable, including ids a filter would have
                    // skipped above.
                    foreach (var id in Ids)
                        E(!FefCreatureFoods.Eatable(FefBestiary.ById(id)), id + " is eatable");
                    // Control rows: GiantCrab must stay eatable, while Sahuagin and Imp must stay
                    // non-eatable, so the rule excludes these creatures without turning off eating
                    // as a whole.
                    E(FefCreatureFoods.Eatable(FefBestiary.ById("GiantCrab")),
                        "the crab stopped being food");
                    E(!FefCreatureFoods.Eatable(FefBestiary.ById("Sahuagin")),
                        "the sahuagin became food");
                    E(!FefCreatureFoods.Eatable(FefBestiary.ById("Imp")),
                        "the imp became food");
                }, 0.1f);
        }
    }
}
