/*
 * Checks how the water-only sea creatures are grouped and set up. The first steps check a fixed
 * list of five water-only ids and four amphibious ids against FefWaterOnly.IsWaterOnly. A Giant
 * Shark is then spawned and its MonsterAI flags and FefDeepWater guard are checked. Merfolk and
 * Aboleth are spawned to check their swim depth. Each of the five water-only creatures is then
 * spawned again in turn, and each must either notice the player through its guard or be marked
 * Passive. The shark, Merfolk and Aboleth persist across steps and are destroyed by the three
 * cleanup steps at the end.
 */
using System;
using System.Collections;
using UnityEngine;

namespace FairyRace
{
    // v432: water-only sea animals avoid land (Serpent behaviour) - MonsterAI's
    // m_avoidLand keeps them in the water, and their deep-water guard keeps
    // them in water deep enough for their body. Statuses:
    //   wateravoid
    public static class FefSelfTest432
    {
        static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        [FefScope("wateravoid", "v432", new string[0],
            Doc = "water-only sea animals avoid land (Serpent behaviour): MonsterAI.m_avoidLand on a spawned Giant Shark, grouping")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step,
            Action<string> Log, string filter)
        {
            // the group: water-only sea animals, and their exclusions
            foreach (string id in new[] { "Merfolk", "Plesiosaurus", "GiantShark", "Aboleth", "Kraken" })
            {
                // The lookup runs outside the step, and a null result is caught by the check
                // inside it.
                FefMonsterDef def = FefBestiary.ById(id);
                yield return Step(id + ": water-only group", () =>
                {
                    E(def != null && FefWaterOnly.IsWaterOnly(def), id + " not in the water-only group");
                }, 0.1f);
            }
            foreach (string id in new[] { "WaterElemental", "Sahuagin", "GiantCrab", "PurpleWorm" })
            {
                FefMonsterDef def = FefBestiary.ById(id);
                yield return Step(id + ": amphibious, not water-only", () =>
                {
                    E(def != null && !FefWaterOnly.IsWaterOnly(def), id + " wrongly water-only");
                }, 0.1f);
            }
            // a spawned shark: the monster AI carries m_avoidLand (the Serpent
            // flag) and keeps m_avoidWater off
            FefMonsterDef shark = FefBestiary.ById("GiantShark");
            // Held outside the steps because the guard step and the final cleanup step reuse this
            // shark.
            Character mon = null;
            yield return Step("GiantShark: spawned AI avoids land", () =>
            {
                mon = FefBatchSteps.Spawn(shark, player, 12f);
                E(mon != null, "no spawn");
                MonsterAI ai = mon.GetComponent<MonsterAI>();
                E(ai != null, "no MonsterAI");
                // On the shark, avoid-land must be on and avoid-water off; the next check requires
                // swimming and rules out flying.
                E(ai.m_avoidLand, "m_avoidLand off");
                E(!ai.m_avoidWater, "m_avoidWater on");
                E(mon.m_canSwim && !mon.m_flying, "canSwim " + mon.m_canSwim + " flying " + mon.m_flying);
                Log("  shark: avoidLand " + ai.m_avoidLand + ", agent " + ai.m_pathAgentType + ", swimDepth " + mon.m_swimDepth);
            }, 0.2f);
            // the whole-body deep-water guard: half length and minimum depth
            // per creature, no fleeing, a wide sense range
            yield return Step("GiantShark: whole-body deep-water guard", () =>
            {
                // A failed spawn in the previous step leaves mon null, and the check then reports
                // a missing guard.
                FefDeepWater fd = mon != null ? mon.GetComponent<FefDeepWater>() : null;
                E(fd != null, "no FefDeepWater on the shark");
                // The shark's guard must cover at least 4 m of half-length and require at least 2
                // m of depth.
                E(fd.HalfLength >= 4f && fd.MinDepth >= 2f, "half " + fd.HalfLength + " min " + fd.MinDepth);
                E(FefWaterOnly.HalfLengthOf(FefBestiary.ById("Plesiosaurus")) >= 2f, "plesiosaurus half-length");
                E(FefWaterOnly.HalfLengthOf(FefBestiary.ById("Aboleth")) >= 4f, "aboleth half-length");
                // A half-length of 0 for Merfolk marks it as needing no deep-water guard, which
                // matches the passive branch below.
                E(FefWaterOnly.HalfLengthOf(FefBestiary.ById("Merfolk")) == 0f, "merfolk should need no guard");
                MonsterAI ai = mon.GetComponent<MonsterAI>();
                E(!ai.m_fleeIfNotAlerted, "shark still flees when not alerted");
                // Sense range and alert range must both reach 20 m here; the loop below demands an
                // alert range of at least 30 m from each water creature.
                E(fd.SenseRange >= 20f && ai.m_alertRange >= 20f, "sense " + fd.SenseRange + " alert " + ai.m_alertRange);
                Log("  shark guard: half " + fd.HalfLength + " m, min depth " + fd.MinDepth + " m");
            }, 0.2f);
            // the Merfolk swims high enough to show its head and torso, not whole
            Character mer = null;
            yield return Step("Merfolk: floats high enough to show head and torso", () =>
            {
                mer = FefBatchSteps.Spawn(FefBestiary.ById("Merfolk"), player, 12f);
                E(mer != null, "no spawn");
                // A swim depth of at most 0.3 keeps the Merfolk high in the water; the Aboleth is
                // allowed up to 0.5.
                E(mer.m_swimDepth <= 0.3f, "swimDepth " + mer.m_swimDepth);
                E(mer.GetComponent<MonsterAI>().m_avoidLand, "merfolk m_avoidLand off");
            }, 0.2f);
            // the Aboleth floats with its back at the surface
            Character abo = null;
            yield return Step("Aboleth: floats with its back at the surface", () =>
            {
                abo = FefBatchSteps.Spawn(FefBestiary.ById("Aboleth"), player, 16f);
                E(abo != null, "no spawn");
                E(abo.m_swimDepth <= 0.5f, "swimDepth " + abo.m_swimDepth);
                E(abo.GetComponent<FefDeepWater>() != null, "no deep-water guard");
            }, 0.2f);
            // every water creature: no flee-if-not-alerted; one with a
            // deep-water guard notices the player on the shore, the others
            // are passive and act only when provoked
            yield return Step("water creatures: no flee-if-not-alerted, passive Merfolk ignores an unprovoked player", () =>
            {
                // Each creature is spawned 10 m out, checked and destroyed inside the loop,
                // separate from the three creatures kept for cleanup.
                foreach (string id in new[] { "Merfolk", "Plesiosaurus", "GiantShark", "Aboleth", "Kraken" })
                {
                    Character creature = FefBatchSteps.Spawn(FefBestiary.ById(id), player, 10f);
                    E(creature != null, id + " no spawn");
                    MonsterAI ai = creature.GetComponent<MonsterAI>();
                    // The range is 30 m here, stricter than the 20 m used for the shark's guard
                    // step.
                    E(!ai.m_fleeIfNotAlerted && ai.m_alertRange >= 30f,
                        id + " flee " + ai.m_fleeIfNotAlerted + " alertRange " + ai.m_alertRange);
                    FefDeepWater fd = creature.GetComponent<FefDeepWater>();
                    if (fd != null)
                    {
                        // Target, alert state and both guard timers are cleared so that the result
                        // comes from the Notice call below.
                        ai.m_targetCreature = null;
                        ai.SetAlerted(false);
                        fd.NextNotice = 0f;
                        fd.IgnoreUntil = 0f;
                        fd.Notice(ai);
                        // Notice must both target the player and set the alert state; either alone
                        // fails.
                        E(ai.m_targetCreature == player && ai.IsAlerted(),
                            id + " not alerted on the player: target " + (ai.m_targetCreature != null ? ai.m_targetCreature.name : "-") + " alerted " + ai.IsAlerted());
                        Log("  " + id + ": shore player noticed, alerted " + ai.IsAlerted()
                            + ", target " + ai.m_targetCreature.name + ", linger " + fd.LingerSeconds + " s");
                    }
                    else
                    {
                        // A creature without a guard is accepted only if its bestiary entry has
                        // the Passive ability.
                        E(FefBestiary.ById(id).Has(MonAb.Passive), id + " has no shore hunt and is not passive");
                        Log("  " + id + ": passive, acts only when provoked");
                    }
                    UnityEngine.Object.Destroy(creature.gameObject);
                }
            }, 0.5f);
            // Cleanup runs in reverse spawn order; each guard skips a creature whose spawn
            // returned null.
            yield return Step("Aboleth: cleanup", () =>
            {
                if (abo != null) UnityEngine.Object.Destroy(abo.gameObject);
            }, 0.1f);
            yield return Step("Merfolk: cleanup", () =>
            {
                if (mer != null) UnityEngine.Object.Destroy(mer.gameObject);
            }, 0.1f);
            yield return Step("GiantShark: cleanup", () =>
            {
                if (mon != null) UnityEngine.Object.Destroy(mon.gameObject);
            }, 0.1f);
        }
    }
}
