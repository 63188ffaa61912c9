/*
 * Runs an in-game flight self-test as a coroutine, in named steps, for the Sprite and three winged
 * walkers. Each check calls E, which throws with its message when the condition fails. The Sprite
 * is spawned idle, forced into a chase through FefFolkSwitchFlight.Force, then released and
 * checked for landing. Each winged walker is spawned and sent up by TakeOff with a climb assist.
 * Its left wing bones and dragonwing fold factor are sampled frame by frame for 2.2 s, its leg
 * pose and wing motion are checked, and then it is sent down with a descend assist and checked
 * once landed. The filter string picks which group runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    // v.fef473. Tests for the land/air switching flight, the winged walkers' leg pose in flight and
    // the wing motion. The sprite spawns idle on the ground and takes off when a chase is forced.
    // The winged walkers are made to climb and then to descend.
    //   wingfly3[:a|b|c|d]  a=sprite
    //   Usage: spawn&wingfly3
    //          spawn&wingfly3:a   (only the sprite)
    //          spawn&wingfly3:b   (only the winged humanoids)
    //          spawn&wingfly3:c   (only the bat creatures)
    //          spawn&wingfly3:d   (only the Deva)
    public static class FefSelfTest473
    {
        /// <summary>
        /// Every check in the test uses this; a false condition becomes an exception carrying the
        /// description of what went wrong.
        /// </summary>
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        /// <summary>
        /// Places the creature dist metres along world forward from the player, facing back toward
        /// the player, with MonsterAI turned off and physics live, so that only the test drives it.
        /// </summary>
        private static GameObject Spawn(Player player, string id, float dist, out Vector3 pos)
        {
            Vector3 ahead = Vector3.forward;
            pos = player.transform.position + ahead * dist;
            // When the zone system reports a ground height, the spawn is lifted 0.3 m above it;
            // otherwise it keeps the player's height.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(pos, out float g)) pos.y = g + 0.3f;
            FefMonsterDef def = FefBestiaryData.All.FirstOrDefault(d => d.Id == id);
            E(def != null, "no bestiary entry " + id);
            GameObject prefab = ZNetScene.instance.GetPrefab(def.PrefabName);
            E(prefab != null, def.PrefabName + " not registered");
            // These static RaceModel values are reset before Instantiate, so the new creature is
            // created with them at -1 and NaN rather than values left by an earlier run.
            RaceModel.WingForce = -1;
            RaceModel.WingPhaseDeg = float.NaN;
            // Because the creature is spawned ahead of the player, LookRotation(-ahead) turns it
            // to face the player.
            GameObject go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.LookRotation(-ahead, Vector3.up));
            MonsterAI m = go.GetComponent<MonsterAI>();
            if (m != null) m.enabled = false;
            FefDevLoop.FaceSpawn(go, Quaternion.LookRotation(-ahead, Vector3.up));
            Rigidbody rb = go.GetComponent<Rigidbody>();
            if (rb != null) rb.isKinematic = false;
            return go;
        }

        [FefScope("wingfly3", "v473", Doc = "wing3: Sprite walks idle and flies on a chase and lands when calm; winged humanoids trail their legs in flight; bat wings fold on the upstroke; Deva wing arcs (filter a|b|c|d)")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // A null filter is treated as empty, which runs both the Sprite group and the walker
            // group.
            string f = filter ?? "";
            if (f == "" || f == "a")
            {
            // Sprite: idle on the ground with the hover pose off. When a chase is forced, it takes off,
            // the pose blends in and the wings open. When the chase ends, it lands and the pose fades.
            Vector3 pos;
            GameObject go = null;
            Character ch = null;
            FefFolkSwitchFlight sw = null;
            FefFolkHoverPose hp = null;
            FefRaceModelBody body = null;
            yield return Step("Sprite: spawned, it stands on the ground", () =>
            {
                go = Spawn(player, "Sprite", 12f, out pos);
                ch = go.GetComponent<Character>();
                sw = go.GetComponent<FefFolkSwitchFlight>();
                hp = go.GetComponent<FefFolkHoverPose>();
                body = go.GetComponentInChildren<FefRaceModelBody>(true);
                E(ch != null && sw != null && hp != null, "Sprite lacks Character / FefFolkSwitchFlight / FefFolkHoverPose");
                E(hp.Gated && hp.HoldBand, "the Sprite hover pose is not gated to flight");
            }, 3f);
            yield return Step("Sprite: idle = on the ground, not flying, hover pose off", () =>
            {
                Log("  Sprite idle: " + sw.Status() + " pose weight " + hp.Weight.ToString("0.00"));
                E(!ch.IsFlying(), "an idle Sprite is flying");
                E(hp.Weight < 0.05f, "hover pose active on the ground (" + hp.Weight.ToString("0.00") + ")");
                // The body is searched again, inactive children included, in every step, so a body
                // that appears after spawning is still found.
                body = go.GetComponentInChildren<FefRaceModelBody>(true);
                E(body != null && body.FairyWingOpen < 0.1f, "Sprite wings at the flying rate on the ground (" + (body != null ? body.FairyWingOpen.ToString("0.00") : "no body") + ")");
                // Force is switched on only after the ground checks pass, so the next step sees
                // the creature after the chase has begun.
                sw.Force = true;
            }, 4f);
            yield return Step("Sprite: chasing = airborne, hover pose on, wings open", () =>
            {
                body = go.GetComponentInChildren<FefRaceModelBody>(true);
                Log("  Sprite chase: " + sw.Status() + " pose weight " + hp.Weight.ToString("0.00")
                    + (body != null ? " fairy wing open " + body.FairyWingOpen.ToString("0.00") : ""));
                E(ch.IsFlying() && sw.Phase == "air", "the Sprite did not take off on a chase");
                E(hp.Weight > 0.95f, "air pose not blended in (" + hp.Weight.ToString("0.00") + ")");
                body = go.GetComponentInChildren<FefRaceModelBody>(true);
                E(body != null && body.FairyWingOpen > 0.9f, "Sprite wings not at the flying rate in the air (" + (body != null ? body.FairyWingOpen.ToString("0.00") : "no body") + ")");
                // Releasing the chase here lets the following empty step give the Sprite time to
                // settle.
                sw.Force = false;
            }, 1f);
            // This step does nothing except let time pass while the Sprite lands.
            yield return Step("Sprite: calm = it settles and lands", () => { }, 7f);
            yield return Step("Sprite: landed on the ground, pose off", () =>
            {
                Log("  Sprite calm: " + sw.Status() + " pose weight " + hp.Weight.ToString("0.00"));
                // Landings of at least 1 proves a real air-to-ground change happened, not just
                // that the Sprite was never airborne.
                E(!ch.IsFlying() && sw.Landings >= 1, "the Sprite did not land when calm");
                E(hp.Weight < 0.05f, "air pose still on after landing (" + hp.Weight.ToString("0.00") + ")");
            }, 0.5f);
            if (go != null) UnityEngine.Object.Destroy(go);
        }
        // Winged humanoids: forced climb, the wing and fold samples taken over 2.2 s, then descent.
            if (f == "" || f == "b" || f == "c" || f == "d")
            {
            // A filter of "d" tests only the Deva and "c" only the Gargoyle. Both "b" and the
            // empty filter test all three walkers, but the fold and arc checks further down also
            // test the filter, so under "b" only the leg checks run.
            string[] list = f == "d" ? new[] { "Deva" } : f == "c" ? new[] { "Gargoyle" } : f == "b" ? new[] { "Gargoyle", "Vrock", "Deva" } : new[] { "Gargoyle", "Vrock", "Deva" };
            foreach (string id in list)
            {
                Vector3 pos;
                GameObject go = null;
                Character ch = null;
                FefWingedWalker w = null;
                FefFolkHoverPose hp = null;
                FefRaceModelBody body = null;
                FairyRaceLooks looks = null;
                yield return Step(id + ": spawned, takeoff forced", () =>
                {
                    go = Spawn(player, id, 14f, out pos);
                    ch = go.GetComponent<Character>();
                    w = go.GetComponent<FefWingedWalker>();
                    hp = go.GetComponent<FefFolkHoverPose>();
                    // Unlike the Sprite lookup, this searches only the root object, so body stays
                    // null if the component sits on a child, and the wing sampling below is
                    // skipped.
                    body = go.GetComponent<FefRaceModelBody>();
                    looks = go.GetComponent<FairyRaceLooks>();
                    E(ch != null && w != null && hp != null, id + ": no Character / FefWingedWalker / FefFolkHoverPose");
                    E(hp.Gated && hp.Trail && !hp.HoldBand, id + ": leg pose not configured as trailing and gated");
                }, 4f);
                yield return Step(id + ": on the ground the walk legs are untouched", () =>
                {
                    Log("  " + id + " ground: pose weight " + hp.Weight.ToString("0.00") + " rest bones " + hp.RestCount);
                    E(hp.Weight < 0.05f, id + ": leg pose active on the ground");
                    // The trailing pose needs all 8 leg bones at rest; fewer means part of the rig
                    // was not found.
                    E(hp.RestCount >= 8, id + ": found only " + hp.RestCount + " of 8 leg bones");
                    ch.TakeOff();
                    // The climb target is 4 m, while the wait loop below moves on once altitude
                    // reaches 2.5 m.
                    w.AssistClimbTo = 4f;
                    w.Assist = FlyAssist.Climb;
                }, 0.2f);
                float t0 = Time.time;
            while (Time.time - t0 < 12f && (w == null || w.Altitude() < 2.5f)) yield return null;
                float lo = 999f, hi = -999f, handLow = 999f, foldLo = 999f, foldHi = -999f;
                t0 = Time.time;
                while (Time.time - t0 < 2.2f)
                {
                    if (body != null && body.WingBoneCount > 0)
                    {
                        Transform up = body.WingBoneNamed("WingL_Upper");
                        Transform fo = body.WingBoneNamed("WingL_Fore");
                        Transform ha = body.WingBoneNamed("WingL_Hand");
                        if (up != null && fo != null && ha != null)
                        {
                            // This gives the forearm's elevation in degrees from the y part of the
                            // unit bone direction. For example, y = -0.707 gives -45°. The clamp
                            // keeps rounding just past ±1 from making Asin return NaN.
                            float fe = Mathf.Asin(Mathf.Clamp((fo.position - up.position).normalized.y, -1f, 1f)) * Mathf.Rad2Deg;
                            float he = Mathf.Asin(Mathf.Clamp((ha.position - fo.position).normalized.y, -1f, 1f)) * Mathf.Rad2Deg;
                            lo = Mathf.Min(lo, fe);
                            hi = Mathf.Max(hi, fe);
                            handLow = Mathf.Min(handLow, he - fe);
                        }
                    }
                    if (looks != null)
                    {
                        float fold = looks.DragonFoldNow();
                        // A fold value of zero or less is treated as no dragonwing part and is not
                        // counted.
                        if (fold > 0f)
                        {
                            foldLo = Mathf.Min(foldLo, fold);
                            foldHi = Mathf.Max(foldHi, fold);
                        }
                    }
                    // One sample is taken per frame.
                    yield return null;
                }
            yield return Step(id + ": in the air the legs trail, inside the hip's real range", () =>
                {
                    float tNow = hp.ThighDeg();
                    Log("  " + id + " air: " + w.Status() + " pose weight " + hp.Weight.ToString("0.00")
                        + " thigh " + tNow.ToString("0.0") + " deg from rest");
                    E(ch.IsFlying(), id + ": not flying");
                    // Under the "c" and "d" filters only flight itself is checked here; the weight
                    // and thigh range checks run only for "" and "b".
                    if (f == "" || f == "b")
                    {
                        E(hp.Weight > 0.95f, id + ": air leg pose not blended in (" + hp.Weight.ToString("0.00") + ")");
                        // The thigh must be trailing, more than 5° from rest, yet stay under 25°.
                        E(tNow > 5f && tNow < 25f, id + ": thigh " + tNow.ToString("0.0") + " deg from rest, outside 5..25 (hip extension limit about 20)");
                    }
                }, 0.1f);
            if (id == "Gargoyle")
            {
                if (f == "" || f == "c")
                {
                    yield return Step(id + ": bat wings fold on the upstroke and open on the downstroke", () =>
                    {
                        Log("  " + id + " fold factor over 2 s: " + foldLo.ToString("0.00") + " .. " + foldHi.ToString("0.00"));
                        E(foldHi > 0f, id + ": no dragonwing part found");
                        // Both ends must occur within the sampling window: a fold below 0.8 during
                        // the upstroke and above 0.95 when open.
                        E(foldLo < 0.8f && foldHi > 0.95f, id + ": no upstroke fold (" + foldLo.ToString("0.00") + ".." + foldHi.ToString("0.00") + ")");
                    }, 0.1f);
                }
            }
            if (id == "Deva")
            {
                if (f == "" || f == "d")
                {
                    yield return Step(id + ": the feathered wing arcs (hand drops below the forearm line at the bottom)", () =>
                    {
                        Log("  " + id + " forearm elevation " + lo.ToString("0.0") + " .. " + hi.ToString("0.0")
                            + " deg, hand relative to forearm at its lowest " + handLow.ToString("0.0") + " deg");
                        E(body != null && body.WingBoneCount > 0, id + ": no wing bones");
                        // The hand must dip more than 5° below the forearm line at least once
                        // during the sampling window.
                        E(handLow < -5f, id + ": the hand never drops below the forearm line (" + handLow.ToString("0.0") + ")");
                    }, 0.1f);
                }
            }
                // Descend replaces the climb assist, and the following 10 s step gives the walker
                // time to come down.
                w.Assist = FlyAssist.Descend;
                yield return Step(id + ": landing", () => { }, 10f);
                yield return Step(id + ": landed, leg pose off", () =>
                {
                    Log("  " + id + " landed: " + w.Status() + " pose weight " + hp.Weight.ToString("0.00"));
                    E(!ch.IsFlying(), id + ": not landed");
                    E(hp.Weight < 0.05f, id + ": leg pose still on after landing (" + hp.Weight.ToString("0.00") + ")");
                }, 0.5f);
                // Each walker is destroyed before the next id is spawned, so only one walker is
                // present at a time.
                if (go != null) UnityEngine.Object.Destroy(go);
            }
            }
        }
    }
}
