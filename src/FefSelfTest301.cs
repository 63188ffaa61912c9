/*
 * Runs an in-game self-test as a coroutine over a fixed list of five creature ids, optionally
 * narrowed by a filter. For each id it yields a series of named steps, each a delegate that throws
 * on the first failed check. The checks cover the creature's row, its spawn entries, a spawned
 * instance's stats, its id-specific abilities, its death and its drop table. The steps of one id
 * share the row `def` and the spawned `mon`. The spawn step assigns `mon`, so every later step
 * that touches it depends on that step having run first.
 */
namespace FairyRace;

using System;
using System.Collections;
using System.Linq;
using UnityEngine;

// Self-test for batch B5 of the bestiary (Deep North and peaks). For each
// creature: its row, its spawn rule, its stats when spawned next to the
// player, its abilities and its drops.
//   filter: creature ids joined by +, e.g. Mammoth+Remorhaz
public static class FefSelfTest301 {
    // ---- assertions -------------------------------------------------------
    private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

    /// <summary>
    /// The order here sets the order in which creatures are tested. The filter can only narrow this
    /// list.
    /// </summary>
    public static readonly string[] Ids = new string[] { "SaberToothedTiger", "Yeti", "Mammoth", "AbominableYeti", "Remorhaz" };

    // -----------------------------------------------------------------------
    [FefScope("bestiaryb5", "v301", new string[] { }, Doc = "bestiary batch B5, Deep North and peaks (Saber-Toothed Tiger, Yeti, Mammoth, Abominable Yeti, Remorhaz): rows, spawns, stats, drops, pounce, gaze, charge, breath, cold immunity, passive herd, heated body; filter = creature ids joined by +")]
    public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
    {
        // `ToList` fixes the selection before the loop starts yielding steps.
        foreach (var id in FefBatchSteps.Pick(Ids, filter).ToList()) {
            // Each step delegate captures `id1`, `def` and `mon` from this iteration. Steps of one
            // creature therefore see the same row and the same spawned instance.
            var id1 = id;
            var def = FefBestiary.ById(id1);
            Character mon = null;

            yield return Step(id1 + ": registers", delegate() {
                // The null check comes first and `&&` short-circuits, so a missing row fails here
                // with its message instead of a null dereference.
                FefSelfTest301.E(def != null && def.Id == id1, "no row " + id1);
                FefSelfTest301.E(ZNetScene.instance.GetPrefab(def.PrefabName) != null, "no prefab: " + string.Join("; ", FefBestiary.Failed));
                string src;
                FefSelfTest301.E(FefBestiary.BaseUsed.TryGetValue(id1, out src), "no base");
                FefSelfTest301.E(Localization.instance.Localize("$" + def.Token) == def.Name, "name token");
                FefSelfTest301.E(def.SrdWalk >= 0, "no SRD speed row");
                FefSelfTest301.E(def.LootTier > 0 && FefLootRules.TierOf(def) == def.LootTier, "loot tier " + FefLootRules.TierOf(def));
                Log("  " + id1 + ": base " + src + ", CR " + def.Cr + ", " + def.Kind + ", loot tier " + def.LootTier + ", speed " + def.SrdWalk);
            }, 0.1f);

            // With no row, the registers step has already failed, and every remaining step for
            // this id is skipped.
            if (def == null) continue;

            yield return Step(id1 + ": spawn rule", delegate() {
                // When natural spawns are switched off, the step returns without any check, so it
                // passes.
                if (!FefBestiary.NaturalSpawns.Value) { Log("  natural spawns off: skipped"); return; }
                var spawns = FefBatchSteps.SpawnsOf(def.PrefabName);
                // Expects one main entry plus one per extra spawn, e.g. two `MoreSpawns` entries
                // means three spawn entries.
                FefSelfTest301.E(spawns.Count == 1 + def.MoreSpawns.Count, "spawn entries " + spawns.Count + ", want " + (1 + def.MoreSpawns.Count));
                // Only the first entry in the row's own biome is checked. The extra spawns are
                // checked only by the count above.
                var s = spawns.FirstOrDefault(s2 => s2.m_biome == def.Biome);
                FefSelfTest301.E(s != null, "no spawn in " + def.Biome);
                // A null `RequiredKey` is compared as an empty key, so a row without a key must
                // produce a spawn entry without one.
                FefSelfTest301.E(s.m_requiredGlobalKey == (def.RequiredKey ?? ""), "key '" + s.m_requiredGlobalKey + "' vs '" + def.RequiredKey + "'");
                FefSelfTest301.E(def.Biome == Heightmap.Biome.Mountain || def.Biome == Heightmap.Biome.DeepNorth, "biome " + def.Biome);
                // A Mammoth spawn must allow groups of at least three.
                if (id1 == "Mammoth") FefSelfTest301.E(s.m_groupSizeMax >= 3, "no herd");
                Log("  " + id1 + ": " + def.Biome + ", key '" + def.RequiredKey + "', group " + s.m_groupSizeMin + ".." + s.m_groupSizeMax);
            }, 0.1f);

            yield return Step(id1 + ": spawns with its stats", delegate() {
                // Spawns the creature 12 units from the player. The result is kept in `mon` for
                // all later steps of this id.
                mon = FefBatchSteps.Spawn(def, player, 12f);
                FefSelfTest301.E(mon.GetComponent<FefMonster>() != null && mon.GetComponent<FefMonster>().Def == def, "no FefMonster");
                // Expected health is row health × multiplier × level, with level at least 1.
                // Example: 100 × 1.5 × level 2 gives 300, and level 0 counts as 1. A difference
                // under 1 passes.
                FefSelfTest301.E(Mathf.Abs(mon.GetMaxHealth() - def.Health * FefBestiary.HealthMultiplier.Value * Mathf.Max(1, mon.GetLevel())) < 1f, "health " + mon.GetMaxHealth());
                FefSelfTest301.E(mon.GetFaction() == def.Faction, "faction " + mon.GetFaction());
                FefSelfTest301.E(Localization.instance.Localize(mon.m_name) == def.Name, "shown name");
                // Every ability listed on the row must also be reported by `Has`.
                foreach (var a in def.Abilities) FefSelfTest301.E(def.Has(a.Kind), "ability " + a.Kind);
                Log("  " + id1 + ": " + mon.GetMaxHealth().ToString("0") + " hp");
            }, 0.8f);

            // Checks the pounce through the counters: `Pounce` must add one leap and set
            // `Pouncing`. The first outgoing hit then adds one knockdown and clears the flag.
            if (id1 == "SaberToothedTiger") yield return Step("Tiger: pounce leaps, the hit after it knocks prone", delegate() {
                var m = mon.GetComponent<FefMonster>();
                var p0 = m.Pounces;
                m.Pounce(player);
                FefSelfTest301.E(m.Pounces == p0 + 1 && m.Pouncing, "no leap");
                var k0 = m.Knockdowns;
                var hit = new HitData { m_point = player.GetCenterPoint(), m_dir = Vector3.forward };
                hit.m_damage.m_slash = 1f;
                hit.SetAttacker(mon);
                m.OnOutgoingHit(player, hit);
                FefSelfTest301.E(m.Knockdowns == k0 + 1 && !m.Pouncing, "the pounce hit didn't knock");
                // A second hit, with no damage and no attacker, must not add a knockdown, because
                // the pounce state was consumed by the first hit.
                m.OnOutgoingHit(player, new HitData { m_point = player.GetCenterPoint() });
                FefSelfTest301.E(m.Knockdowns == k0 + 1, "a second hit knocked too");
            }, 0.3f);

            if (id1 == "Yeti" || id1 == "AbominableYeti") {
                yield return Step(id1 + ": immune to cold, weak to fire", delegate() {
                    // Checks both the row's modifier text and the modifier actually applied to the
                    // spawned character.
                    FefSelfTest301.E(def.Mods.Contains("frost:Immune") && def.Mods.Contains("fire:Weak"), "mods " + def.Mods);
                    FefSelfTest301.E(mon.m_damageModifiers.m_frost == HitData.DamageModifier.Immune, "frost modifier " + mon.m_damageModifiers.m_frost);
                }, 0.1f);

                yield return Step(id1 + ": gaze needs the player in front of it", delegate() {
                    var m = mon.GetComponent<FefMonster>();
                    var g = def.Get(MonAb.Gaze);
                    // Places the creature 6 units in front of the player, facing back at them. The
                    // gaze range passed below is also 6, so distance alone does not block the
                    // gaze.
                    mon.transform.position = player.transform.position + player.transform.forward * 6f;
                    mon.transform.rotation = Quaternion.LookRotation(-player.transform.forward);
                    // Resets the gaze timer so a cooldown cannot be what makes the call fail.
                    m._nextGaze = 0f;
                    var g0 = m.Gazes;
                    FefSelfTest301.E(m.GazeAt(def, g, player, 6f) && m.Gazes == g0 + 1, "no gaze when facing");
                    // Turns the creature to face the same way as the player, which is away from
                    // them. The timer is reset again, so a refusal here comes from facing alone.
                    mon.transform.rotation = Quaternion.LookRotation(player.transform.forward);
                    m._nextGaze = 0f;
                    FefSelfTest301.E(!m.GazeAt(def, g, player, 6f), "gazed while facing away");
                    FefSelfTest301.E(g.S == "Paralyzed", "gaze effect " + g.S);
                }, 0.3f);
            }

            if (id1 == "AbominableYeti") yield return Step("Abominable Yeti: the cold breath cone hurts a target in front of it", delegate() {
                var m = mon.GetComponent<FefMonster>();
                var b = def.Get(MonAb.Breath);
                FefSelfTest301.E(FefSigFx.Of(id1) != null && FefSigFx.Of(id1).Kind == SigKind.Cone, "no cone sig");
                // Uses the same 6-unit, face-to-face placement as the gaze test, so the player
                // sits inside the cone.
                mon.transform.position = player.transform.position + player.transform.forward * 6f;
                mon.transform.rotation = Quaternion.LookRotation(-player.transform.forward);
                var h0 = player.GetHealth();
                var hits = m.BreatheAt(def, b, player);
                // Logs the player's health before and after the breath. The pass condition rests
                // only on the hit count and the `Breaths` counter.
                Log("  hit " + hits + ", player hp " + h0.ToString("0") + " -> " + player.GetHealth().ToString("0"));
                FefSelfTest301.E(hits >= 1 && m.Breaths >= 1, "cone hit nobody");
            }, 0.3f);

            if (id1 == "Mammoth") yield return Step("Mammoth: neutral until attacked", delegate() {
                FefSelfTest301.E(def.Has(MonAb.Passive), "not Passive");
                var ai = mon.GetComponent<MonsterAI>();
                // Passive also means the monster AI must have player hunting switched off.
                FefSelfTest301.E(ai != null && !ai.m_enableHuntPlayer, "still hunts players");
            }, 0.1f);

            if (id1 == "Mammoth") yield return Step("Mammoth: the charge starts", delegate() {
                var m = mon.GetComponent<FefMonster>();
                var ch = def.Get(MonAb.Charge);
                var spot = player.transform.position + player.transform.forward * 2f;
                mon.transform.position = spot;
                // Moves the rigidbody too and syncs transforms, so physics sees the new spot
                // before `Charge` runs.
                if (mon.m_body != null) mon.m_body.position = spot;
                Physics.SyncTransforms();
                m.Charge(player, ch);
                FefSelfTest301.E(m.Charging && m.Charges >= 1, "no charge");
            }, 0.5f);
            // Trampling is read in a separate step after the charge step has returned, so the
            // charge has had time to run.
            if (id1 == "Mammoth") yield return Step("Mammoth: the charge tramples what it runs through", delegate() {
                var m = mon.GetComponent<FefMonster>();
                // Logs tick count, minimum distance and charging state for diagnosis when nothing
                // was trampled.
                Log("  trampled " + m.Trampled + ", ticks " + m.B5Ticks + ", min dist " + m.B5MinDist.ToString("0.0") + ", charging " + m.Charging);
                // The failure message reports whether the AI treats the player as an enemy.
                FefSelfTest301.E(m.Trampled >= 1, "nobody trampled (hostile to the player? " + BaseAI.IsEnemy(mon, player) + ")");
            }, 0.1f);

            if (id1 == "Remorhaz") yield return Step("Remorhaz: heated body (fire aura), swallow, immune to fire and cold", delegate() {
                var a = def.Get(MonAb.Aura);
                // The aura must be a fire aura with a positive `A` value.
                FefSelfTest301.E(a != null && a.S == "fire" && a.A > 0f, "no fire aura");
                // Swallowing is found as any on-hit effect whose effect name is Engulfed.
                FefSelfTest301.E(def.All(MonAb.OnHitEffect).Any(x => x.S == "Engulfed"), "no swallow");
                FefSelfTest301.E(mon.m_damageModifiers.m_fire == HitData.DamageModifier.Immune && mon.m_damageModifiers.m_frost == HitData.DamageModifier.Immune, "immunities");
            }, 0.1f);

            yield return Step(id1 + ": dies", delegate() {
                FefBatchSteps.Kill(mon, player);
            }, 1f);

            // The step title lists meat only for creatures whose kind contains "beast", matching
            // the check below.
            yield return Step(id1 + ": drops - own part, trophy" + (def.Kind.Contains("beast") ? ", meat" : ""), delegate() {
                // Reads the drop table from the registered prefab, not from the killed instance. A
                // missing prefab also fails as "no drop table".
                var drop = ZNetScene.instance.GetPrefab(def.PrefabName)?.GetComponent<CharacterDrop>();
                FefSelfTest301.E(drop != null, "no drop table");
                // Drop entries with no prefab are ignored before the names are compared.
                var picks = drop.m_drops.Where(x => x.m_prefab != null).Select(x => x.m_prefab.name).ToList();
                var tier = FefLootRules.TierOf(def);
                Log("  " + id1 + " (tier " + tier + "): " + string.Join(", ", picks));
                FefSelfTest301.E(picks.Contains(FefCreatureDrops.TrophyOf(id1)), "no own trophy");
                if (def.Kind.Contains("beast")) {
                    var meats = FefCreatureFoods.MeatsOf(id1).ToList();
                    FefSelfTest301.E(meats.Count > 0, "a beast with no meat");
                    foreach (var m in meats) FefSelfTest301.E(picks.Contains(m.RawPrefab), "doesn't drop " + m.RawPrefab);
                }
                var parts = FefSrdItemsData.CreatureParts();
                // The part row is matched by creature id, and only the first match is checked.
                var part = parts.FirstOrDefault(p => p.Creature == id1);
                FefSelfTest301.E(part != null, "no part row");
                FefSelfTest301.E(picks.Contains(part.Prefab), "doesn't drop " + part.Prefab);
                // The part's tier must equal the creature's loot tier.
                FefSelfTest301.E(part.Tier == tier, "part tier " + part.Tier + " vs creature " + tier);
                // Each use names an item id. That item's recipe must contain the part, and its
                // tier must be at least the part's: a tier-3 part allows only items of tier 3 or
                // higher.
                foreach (var u in part.Uses) {
                    var item = FefSrdItems.ById(u.Item1);
                    FefSelfTest301.E(item != null && item.Recipe.Contains(part.Prefab), u.Item1 + " doesn't take the part");
                    FefSelfTest301.E(item.Tier >= part.Tier, u.Item1 + " tier " + item.Tier + " below the part's " + part.Tier);
                }
            }, 0.1f);
        }
    }
}
