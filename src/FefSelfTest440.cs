/*
 * Spawns each walk-and-fly creature named in the comma-separated filter (Chimera when empty) in
 * front of the player and runs it through three ordered steps. The first checks the prefab's
 * flight fields against its FefWingedWalkers row and forces a takeoff, the second asserts flight
 * and animator state and then switches to descending, and the third asserts the landing. The steps
 * share the spawn through the captured go, w and ch locals, so later steps depend on the first
 * having set them. The spawn is destroyed after the third step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// <summary>Proof for v4.40: the winged-walker bridge.</summary>
    public static class FefSelfTest440
    {
        /// <summary>
        /// A failed check throws an Exception whose message names the id and what was wrong.
        /// </summary>
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        [FefScope("wingedwalkers", "v440", Doc = "walk-and-fly creatures (default Chimera): vanilla flight fields from the FefWingedWalkers row; forced takeoff -> IsFlying, >1 m up and fly state within 10 s; forced land -> on ground and ground state within 20 s")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            foreach (string id in (string.IsNullOrEmpty(filter) ? "Chimera" : filter).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string id2 = id;
                GameObject go = null;
                FefWingedWalker w = null;
                Character ch = null;
                // The spawn point is 14 m along world forward from the player, with rot facing
                // back along -Z toward the player.
                Vector3 pos = player.transform.position + Vector3.forward * 14f;
                Quaternion rot = Quaternion.LookRotation(-Vector3.forward, Vector3.up);
                yield return Step(id2 + ": prefab has the row's vanilla flight fields; spawned on the ground, takeoff forced", () =>
                {
                    E(FefWingedWalkers.Table.TryGetValue(id2, out FefWingedWalkers.Row row), "no FefWingedWalkers row " + id2);
                    FefMonsterDef def = FefBestiaryData.All.FirstOrDefault(d => d.Id == id2);
                    E(def != null, "no bestiary entry " + id2);
                    GameObject prefab = ZNetScene.instance.GetPrefab(def.PrefabName);
                    E(prefab != null, def.PrefabName + " not registered");
                    // Grounded, not overground: a floater would be pulled straight back up by its
                    // flyAltitude clamp before the animator could be checked.
                    if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(pos, out float ground))
                        pos.y = Mathf.Max(ground, pos.y - 2.0f);
                    // After the ground clamp, pos.y is the higher of the ground and 2 m below the
                    // player: a player at 30 over ground at 29 gives 29, and over ground at 25
                    // gives 28.
                    if (FefCreatureModels.IsCandidate(id2))
                    {
                        // Inactive holder: the candidate body is applied before the spawn wakes up.
                        GameObject holder = new GameObject("fef_selftest_holder");
                        // A clone made under an inactive parent stays inactive, so ApplyCandidate
                        // swaps the body before its components start. Unparenting it with its
                        // world position kept then activates it, and the holder is destroyed only
                        // once the clone has left it.
                        holder.SetActive(false);
                        go = UnityEngine.Object.Instantiate(prefab, holder.transform);
                        go.name = prefab.name;
                        E(FefCreatureModels.ApplyCandidate(go, id2), "ApplyCandidate " + id2 + " failed");
                        go.transform.SetPositionAndRotation(pos, rot);
                        go.transform.SetParent(null, true);
                        UnityEngine.Object.Destroy(holder);
                    }
                    else go = UnityEngine.Object.Instantiate(prefab, pos, rot);
                    BaseAI ai = go.GetComponent<BaseAI>();
                    Character ch2 = go.GetComponent<Character>();
                    E(ai != null && ch2 != null, id2 + " has no BaseAI/Character");
                    // Because these are read off the spawned copy, they prove the row was written
                    // onto the registered prefab: random flight is on, the fly speeds and AltMin
                    // equal the row, and the absolute minimum altitude is zero.
                    E(ai.m_randomFly, id2 + ": m_randomFly not set on the prefab (row not applied)");
                    E(Mathf.Approximately(ch2.m_flySlowSpeed, row.SlowSpeed) && Mathf.Approximately(ch2.m_flyFastSpeed, row.FastSpeed),
                        id2 + ": fly speeds not from the row");
                    E(Mathf.Approximately(ai.m_flyAltitudeMin, row.AltMin) && Mathf.Approximately(ai.m_flyAbsMinAltitude, 0.0f),
                        id2 + ": altitude band not from the row");
                    // Honest test subject: no vanilla brain fighting the forced flight.
                    MonsterAI monster = go.GetComponent<MonsterAI>();
                    if (monster != null) monster.enabled = false;
                    FefDevLoop.FaceSpawn(go, rot);
                    ch = go.GetComponent<Character>();
                    w = go.GetComponent<FefWingedWalker>();
                    E(w != null && w.Row != null, id2 + ": no FefWingedWalker component on the prefab");
                    Rigidbody body = go.GetComponent<Rigidbody>();
                    // Released so that physics can carry it up and later back down to the ground.
                    if (body != null) body.isKinematic = false;
                    E(!ch.IsFlying(), id2 + " spawned flying");
                    ch.TakeOff();
                    w.AssistClimbTo = 5.0f; w.Assist = FlyAssist.Climb;
                }, 10.0f);
                yield return Step(id2 + ": flying, more than 1 m above the ground, in a fly state (when the controller has one)", () =>
                {
                    E(w != null, "no spawn");
                    Log("  " + id2 + ": " + w.Status());
                    E(ch.IsFlying(), id2 + ": not flying 10 s after TakeOff");
                    E(w.Altitude() > 1.0f, id2 + ": altitude " + w.Altitude().ToString("0.00") + " m, not above 1 m");
                    // The animator check runs only if the controller has one of the row's fly,
                    // glide or takeoff states; otherwise the gap is logged and the step still
                    // passes.
                    if (new[] { w.Row.FlyState, w.Row.GlideState, w.Row.TakeoffState }.Any(w.Has))
                        E(w.InFlyState(), id2 + ": controller has fly states but the animator is not in one");
                    else
                        Log("  " + id2 + ": NOTE controller has no fly/glide/takeoff state yet (wing art owed), animator state not asserted");
                    // Reached only when every check above passed; the landing step's messages
                    // count the 20 s handed over with this step.
                    w.Assist = FlyAssist.Descend;
                }, 20.0f);
                yield return Step(id2 + ": landed, not flying, back in its ground state", () =>
                {
                    Log("  " + id2 + ": " + w.Status());
                    E(!ch.IsFlying(), id2 + ": still flying 20 s after the descend");
                    E(ch.IsOnGround(), id2 + ": not on the ground 20 s after the descend");
                    // Either phase passes, so a walker still in its land phase is accepted once it
                    // is on the ground and out of its fly states.
                    E(w.Phase == "ground" || w.Phase == "land", id2 + ": phase " + w.Phase);
                    E(!w.InFlyState(), id2 + ": animator still in a fly state on the ground");
                }, 0.2f);
                if (go != null) UnityEngine.Object.Destroy(go);
            }
        }
    }
}
