/*
 * Runs an in-game check of the Deep North creatures as a chain of named steps, each a delegate
 * that stops with an exception from E at the first failed check. The steps share the locals
 * captured here: the spawn list, a health snapshot keyed by prefab name, and the player's class,
 * subclass and level bonus, read once when enumeration starts. Order matters: the damage step
 * reads the spawn list from the first step, the hurt check reads the damage step's snapshot, and
 * cleanup restores what the earlier steps changed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using FairyRace;
using UnityEngine;
using SE = FairyRace.FefSelfTest120;

namespace FairyRace
{
    /// <summary>
    /// v2.2.2: the rest of Deep North. Spawn each creature, check it has a
    /// 5e profile, hit it and check it still takes its damage. The creatures
    /// with a job: Kall's boss-table entry and legendary flag, the Hexen as
    /// spellcasters, the Gammeltroll's regeneration. Then the invisible
    /// player: an ordinary creature doesn't sense them, an Eyeless One hears
    /// them, and Pass without Trace fools it. Last, the Moose form's gate.
    ///
    /// The player's class, subclass and level are changed for the form's
    /// gate. Cleanup puts them back, turns ghost mode and dm off, and
    /// destroys the spawns.
    /// </summary>
    public static class FefSelfTest222
    {
        /// <summary>
        /// A failed check throws with the given message, so the rest of that step's delegate
        /// doesn't run and later checks in the same step are skipped.
        /// </summary>
        static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        /// <summary>
        /// The first step spawns these in this order; each name needs a prefab in ZNetScene and a
        /// profile with Cr above zero, or that step throws at the first one missing. The health
        /// snapshot is keyed by prefab name, so a repeated entry would overwrite the earlier
        /// creature's value.
        /// </summary>
        public static readonly string[] Creatures =
        {
            "JotunWarrior", "JotunWarriorDualWield", "JotunWitch", "TrollFrost",
            "Elaking", "ElakingLantern", "ElakingMole", "Moose", "BlobFrost",
            "Greydwarf_Frozen", "Greydwarf_Shaman_Frozen",
            "Skeleton_DeepNorth", "GoblinDeepNorth", "DvergerDeepNorth",
        };

        /// <summary>
        /// Exposes Steps as a plain IEnumerator, passing on each value Step returns in order;
        /// nothing in Steps runs until the caller advances it.
        /// </summary>
        public static IEnumerator Run(Player player, SE.StepFn Step, Action<string> Log)
        {
            foreach (var _ in Steps(player, Step, Log)) yield return _;
        }

        static IEnumerable<object> Steps(Player player, SE.StepFn Step, Action<string> Log)
        {
            // ---- every creature, found and typed ----
            Vector3 at = player.transform.position + player.transform.forward * 12f;
            // Snaps the spawn point's height to the ground under a spot 12 units ahead of the
            // player, plus 0.5, so the grid starts on the terrain rather than at the player's
            // height.
            at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.5f;
            var spawned = new List<GameObject>();
            // The class, subclass and level bonus are read before any step runs, because the Moose
            // step overwrites all three and cleanup puts these values back.
            var cls0 = PlayerClass.Get(player);
            var sub0 = Subclass.GetStored(player);
            var bonus0 = PlayerLevel.Bonus(player);
            // Written by the damage step and read by the hurt check: each creature's health just
            // before it was hit.
            var hp = new Dictionary<string, float>();

            yield return Step("v222 every Deep North creature: found and typed", delegate
            {
                // Stays set through every later step and is cleared only by cleanup.
                FefDm.Frozen = true;
                int n = 0;
                foreach (string name in Creatures)
                {
                    GameObject prefab = ZNetScene.instance.GetPrefab(name);
                    E(prefab != null, "no prefab " + name);
                    FefProfile p = FefCreatures.ForPrefab(name);
                    E(p != null && p.Cr > 0, name + " has no 5e profile");
                    // Lays the creatures out five to a row, 7 units apart: n % 5 picks the column
                    // and n / 5 the row, so the eighth creature (n = 7) lands at x + 14, z + 7 and
                    // the fourteen names fill rows of 5, 5 and 4.
                    GameObject go = UnityEngine.Object.Instantiate(prefab,
                        at + new Vector3((n % 5) * 7f, 0f, (n / 5) * 7f),
                        Quaternion.identity);
                    // Every spawn goes into the list as soon as it exists, so cleanup can destroy
                    // it even if a later check in this step throws.
                    spawned.Add(go);
                    var ai = go.GetComponent<BaseAI>();
                    if (ai != null) ai.enabled = false;   // idle — no agro during the test
                    n++;
                }
                Log("  " + string.Join(", ", Creatures.Select(c =>
                    c + " " + FefCreatures.ForPrefab(c).Type + " CR " + FefCreatures.ForPrefab(c).Cr)));
            }, 1.5f);

            // ---- they take their damage ----
            yield return Step("v222 they take damage", delegate
            {
                foreach (GameObject go in spawned)
                {
                    // Unity's overloaded null test treats a destroyed object as null, so a
                    // creature already removed is skipped here and no health is recorded for it.
                    Character c = go != null ? go.GetComponent<Character>() : null;
                    if (c == null) continue;
                    // The health is saved before the hit so the next step can compare against it.
                    hp[Utils.GetPrefabName(go)] = c.GetHealth();
                    // Each creature gets the same hit, 25 blunt plus 25 slash aimed at its centre,
                    // with the player as the attacker.
                    var h = new HitData { m_point = c.GetCenterPoint() };
                    h.m_damage.m_blunt = 25f;
                    h.m_damage.m_slash = 25f;
                    h.SetAttacker(player);
                    c.Damage(h);
                }
            }, 1f);

            yield return Step("v222 every one was hurt", delegate
            {
                int dead = 0;
                foreach (GameObject go in spawned)
                {
                    // A spawn that has already been destroyed counts as dead rather than a
                    // failure, and the total shows in the log line below.
                    if (go == null) { dead++; continue; }
                    Character c = go.GetComponent<Character>();
                    string nm = Utils.GetPrefabName(go);
                    // A creature passes if it died or lost more than 0.01 health; the margin
                    // absorbs float noise. When c is null the && stops before the hp lookup, so
                    // the check fails with its own message rather than a missing-key error.
                    E(c != null && (c.IsDead() || c.GetHealth() < hp[nm] - 0.01f), nm + " took no damage");
                }
                Log("  all hurt (" + dead + " died of it)");
            }, 0.1f);

            // ---- the jobs ----
            yield return Step("v222 Kall, the Hexen and the Gammeltroll", delegate
            {
                // Kall is never spawned; this check reads only the boss table entry and the
                // profile for FrozenKing_p3.
                var k = BossLevelTable.Get(BossKey.Kall);
                E(k.PrefabNames.Contains("FrozenKing_p3") && k.LevelGain == 1,
                    "Kall isn't in the boss table at +1 (level 20, §35)");
                E(FefCreatures.ForPrefab("FrozenKing_p3").Legendary, "Kall isn't legendary");

                // The witch and the troll are taken from the spawns of the first step by prefab
                // name, so this step depends on that step's list.
                Character witch = spawned.Select(g => g?.GetComponent<Character>())
                    .FirstOrDefault(c => c != null && Utils.GetPrefabName(c.gameObject) == "JotunWitch");
                E(FefReactions.IsSpellcaster(witch), "the Hexen aren't spellcasters");

                Character troll = spawned.Select(g => g?.GetComponent<Character>())
                    .FirstOrDefault(c => c != null && Utils.GetPrefabName(c.gameObject) == "TrollFrost");
                E(FefTrollRegen.IsTroll(troll), "the Gammeltroll doesn't regenerate");
            }, 0.1f);

            // ---- invisibility: an ordinary creature doesn't sense the
            // invisible player, an Eyeless One hears them, and Pass without
            // Trace fools it ----
            yield return Step("v222 the Eyeless Ones hear the invisible", delegate
            {
                // Both go through Spawn below, 10 units to the player's right, so cleanup destroys
                // them with the rest.
                Character evil = Spawn("Elaking");
                Character goblin = Spawn("GoblinDeepNorth");
                // Ghost mode is on only for the three sense checks and goes off again before the
                // asserts, so a failed assert doesn't leave it on; cleanup turns it off as well.
                player.SetGhostMode(true);
                // All three calls pass the same range, angle and flag arguments, so only the
                // sensing creature and the Pass without Trace buff differ between them.
                bool vsGoblin = BaseAI.CanSenseTarget(goblin.transform, goblin.GetEyePoint(), 30f, 40f,
                    180f, true, false, player, false, false);
                bool vsEvil = BaseAI.CanSenseTarget(evil.transform, evil.GetEyePoint(), 30f, 40f,
                    180f, true, false, player, false, false);
                // The buff is added for 30 and removed straight after the one check that needs it.
                FefBuffs.Add(player, FairyAbility.PassWithoutTrace.ToString(), 30f);
                bool vsEvilHidden = BaseAI.CanSenseTarget(evil.transform, evil.GetEyePoint(), 30f, 40f,
                    180f, true, false, player, false, false);
                FefBuffs.Remove(player, FairyAbility.PassWithoutTrace.ToString());
                player.SetGhostMode(false);
                Log("  goblin " + vsGoblin + ", Eyeless One " + vsEvil + ", with Pass without Trace " + vsEvilHidden
                    + " (" + Vector3.Distance(evil.transform.position, player.transform.position).ToString("0") + " m)");
                // The asserts come after the Log line, so the log shows all three results even
                // when one of them fails.
                E(!vsGoblin, "an ordinary creature sensed the invisible player");
                E(vsEvil, "the Eyeless One didn't hear the invisible player");
                E(!vsEvilHidden, "Pass without Trace didn't fool it");
            }, 0.1f);

            // Local function that captures player and spawned; it runs only when the sense step's
            // delegate calls it, and it shuts off the AI the same way the first step does.
            Character Spawn(string name)
            {
                GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(name),
                    player.transform.position + player.transform.right * 10f, Quaternion.identity);
                spawned.Add(go);
                var ai = go.GetComponent<BaseAI>();
                if (ai != null) ai.enabled = false;
                return go.GetComponent<Character>();
            }

            // ---- the Moose form's own gate ----
            yield return Step("v222 the Moose form", delegate
            {
                // Three readings of the Moose lock: Land at level 8 must give some reason, Moon at
                // level 5 must give exactly "Level 6", and Moon at level 6 must give null, meaning
                // open.
                PlayerClass.Set(player, "Druid");
                Subclass.Set(player, "Land");
                PlayerLevel.SetLevel(player, 8);
                string land = FefWildShapeForms.LockReason(player, "moose");
                Subclass.Set(player, "Moon");
                PlayerLevel.SetLevel(player, 5);
                string early = FefWildShapeForms.LockReason(player, "moose");
                PlayerLevel.SetLevel(player, 6);
                string ok = FefWildShapeForms.LockReason(player, "moose");
                Log("  Land 8: " + land + "; Beast 5: " + early + "; Beast 6: " + (ok ?? "open"));
                E(land != null && early == "Level 6" && ok == null, "the Moose form's gate is wrong");
            }, 0.1f);

            yield return Step("v222 cleanup", delegate
            {
                // Runs even when earlier steps left ghost mode off, so turning it off again is
                // harmless.
                FefDm.Frozen = false;
                player.SetGhostMode(false);
                foreach (GameObject go in spawned)
                {
                    if (go == null) continue;
                    var zv = go.GetComponent<ZNetView>();
                    // Spawns with a valid ZNetView are removed through ZNetScene; anything else is
                    // destroyed as a plain Unity object.
                    if (zv != null && zv.IsValid()) ZNetScene.instance.Destroy(go);
                    else UnityEngine.Object.Destroy(go);
                }
                PlayerClass.Set(player, cls0);
                Subclass.Set(player, sub0);
                // The level goes back through the bonus value saved at the start, not through
                // SetLevel.
                PlayerLevel.SetBonus(player, bonus0);
            }, 0.5f);
        }
    }
}
