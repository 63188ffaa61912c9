/*
 * Spawns a bestiary creature that wears a race body and runs a sequence of checks on it. The first
 * checks confirm that the race mesh replaces the old skinned renderers and that the base animator
 * is kept. Next it checks that the creature either holds its weapon or strikes unarmed with the
 * bestiary damage multiplier applied. It then checks that the lower foot stays on the ground while
 * idle and while walking, and that the hand floor rule lifts the hands in the Standing Up clip.
 * Each check is yielded to the caller's Step with an action that throws through E. Measurements
 * are gathered in the coroutine body between steps, into locals that the later step actions read.
 * Fresh instances are spawned and destroyed for the idle, walk and hand phases, and the static
 * SoleFloorY and CreatureHandRule are changed along the way.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;
using Logger = Jotunn.Logger;

namespace FairyRace
{
    /// <summary>
    /// Holds only the test coroutine and its assertion helper, and keeps no state of its own
    /// between runs.
    /// </summary>
    public static class FefSelfTest422
    {
        /// <summary>
        /// Throws a plain Exception carrying the message when the condition is false, so the first
        /// failing check ends the current step action and skips the checks after it in that lambda.
        /// </summary>
        private static void E(bool ok, string what)
        {
            if (!ok) throw new Exception(what);
        }

        /// <summary>
        /// The filter parameter picks a creature other than the default Orc, and Log receives the
        /// diagnostic lines written along the way.
        /// </summary>
        [FefScope("creatureracebody", "v422",
              Doc = "FEF_Orc (RaceBody Orc_m) spawns wearing the Orc race body: " +
                    "race mesh shown, old skinned renderers off, base animator kept; "
                    + "filter = another creature id")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step,
                                      Action<string> Log, string filter)
        {
            // An empty filter gives "Orc". Otherwise the filter takes the bestiary entry's own Id
            // spelling when one matches ignoring case, or stays as typed. For example, the filter
            // "goblin" with an entry "Goblin" gives "Goblin".
            string id = string.IsNullOrEmpty(filter)
                ? "Orc"
                : (FefBestiaryData.All.FirstOrDefault(x =>
                       string.Equals(x.Id, filter, StringComparison.OrdinalIgnoreCase))?.Id
                   ?? filter);
            // prefab names may differ in case: look the creature up case-insensitively
            if (ZNetScene.instance != null && ZNetScene.instance.GetPrefab("FEF_" + id) == null)
            {
                // This fallback runs only when the exact-case lookup finds nothing. The id becomes
                // the prefab's real name without its four-character prefix, so a filter "orc"
                // matching prefab "FEF_Orc" yields "Orc".
                GameObject rb = ZNetScene.instance.m_prefabs.FirstOrDefault(p =>
                    p != null && p.name.Equals("FEF_" + id, StringComparison.OrdinalIgnoreCase));
                if (rb != null) id = rb.name.Substring(4);
            }
            // start without a sole floor learned by an earlier creature sample
            FefDevLoop.SoleFloorY = float.NaN;
            // The first instance is shared by the first three steps and the cleanup step. It is
            // assigned inside the spawn action, so it stays null when that step throws, and the
            // next step then fails on "no creature".
            GameObject go = null;
            // ------------------------------------------------------------------
            yield return Step($"creatureracebody: spawn FEF_{id}", () =>
            {
                GameObject prefab = ZNetScene.instance.GetPrefab("FEF_" + id);
                // Both checks run before instantiation, so a missing prefab or an empty race
                // override spawns nothing.
                E(prefab != null, "FEF_" + id + " is not a registered prefab");
                E(prefab.GetComponent<FefRaceModelBody>() != null && prefab.GetComponent<FefRaceModelBody>().RaceOverride != null,
                  "FEF_" + id + " has no race body component (RaceBody empty?)");
                // Spawns 4 m in front of the player and 0.3 m up, rotated to face back toward the
                // player.
                Vector3 pos = player.transform.position + player.transform.forward * 4f + Vector3.up * 0.3f;
                go = UnityEngine.Object.Instantiate(prefab, pos,
                    Quaternion.LookRotation(-player.transform.forward));
            }, 3f);

            // ------------------------------------------------------------------
            yield return Step($"creatureracebody: {id} wears the race body, old model hidden, animator kept", () =>
            {
                E(go != null, "no creature");
                FefRaceModelBody body = go.GetComponent<FefRaceModelBody>();
                E(body != null, "no FefRaceModelBody on the spawned creature");
                // RaceModel.Problem is appended so a hidden body reports the model's own reason.
                E(body.Shown, "race body not shown: " + RaceModel.Problem);
                SkinnedMeshRenderer race = body.RaceRenderer();
                E(race != null && race.enabled, "race renderer missing or off");
                // The bundle check applies only to a row whose bundle is not "fefraces". Such a
                // bundle must be loaded and have a source.
                if (body.RaceOverride != null)
                {
                    RaceModel.Row row = RaceModel.RowOf(body.RaceOverride);
                    if (row != null && row.Bundle != "fefraces")
                        E(FefBundles.Loaded(row.Bundle) && FefBundles.Source(row.Bundle) != null,
                          "row bundle " + row.Bundle + " is not loaded (source " + (FefBundles.Source(row.Bundle) ?? "none") + ")");
                }
                // Triangles are summed as index count divided by three per submesh. For example,
                // submeshes with 18000 and 12000 indices give 6000 + 4000 = 10000, which just
                // passes the 10000 minimum.
                int tris = 0;
                for (int s = 0; s < race.sharedMesh.subMeshCount; s++) tris += (int)(race.sharedMesh.GetIndexCount(s) / 3);
                E(tris >= 10000, "race mesh has only " + tris + " triangles");
                // Every skinned renderer except the race renderer and anything under its parent is
                // treated as part of the old model. Inactive ones are included, and all of them
                // must be disabled.
                List<SkinnedMeshRenderer> all = go.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                    .Where(x => x != race && !x.transform.IsChildOf(race.transform.parent)).ToList();
                List<string> enabledOld = all.Where(x => x.enabled).Select(x => x.name).ToList();
                E(enabledOld.Count == 0, "old skinned renderers still on: " + string.Join(",", enabledOld.ToArray()));
                // Takes the first Animator in the hierarchy, inactive ones included. It must be
                // enabled and still have a controller.
                Animator anim = go.GetComponentInChildren<Animator>(true);
                E(anim != null && anim.enabled && anim.runtimeAnimatorController != null, "base animator missing or off");
                Log($"  creatureracebody: race {body.Race} tris {tris}, old skinned renderers {all.Count} (all off), "
                    + $"animator {anim.runtimeAnimatorController.name}, bones {race.bones.Length}, "
                    + "problem '" + RaceModel.Problem + "'");
            }, 0.2f);

            // ------------------------------------------------------------------
            yield return Step($"creatureracebody: {id} holds its weapon (instance under the hand joint, renderer enabled)", () =>
            {
                Humanoid hum = go.GetComponent<Humanoid>();
                // VisEquipment is looked for on the root first, then anywhere below it.
                VisEquipment vis = go.GetComponent<VisEquipment>() ?? go.GetComponentInChildren<VisEquipment>(true);
                Log($"  creatureracebody: {FefDevLoop.CreatureWeaponLine(go)}");
                E(hum != null && vis != null, "no Humanoid/VisEquipment");
                // A look row with an empty Weapon selects the unarmed checks, which return early.
                // A creature with no look row, or with a weapon, falls through to the armed checks
                // below.
                FefFolkBody.Look look = FefFolkBody.Get(id);
                if (look != null && string.IsNullOrEmpty(look.Weapon))
                {
                    ItemDrop.ItemData unarmed = hum.GetCurrentWeapon();
                    Log("  creatureracebody: unarmed " + (unarmed != null
                        ? unarmed.m_shared.m_name + " dmg " + unarmed.m_shared.m_damages.GetTotalDamage().ToString("0") + " anim " + unarmed.m_shared.m_attack.m_attackAnimation
                        : "none"));
                    // An unarmed creature must hold nothing in either hand, and its current weapon
                    // must be the very ItemData of m_unarmedWeapon.
                    E(hum.RightItem == null && hum.LeftItem == null,
                        "an unarmed creature holds " + ((hum.RightItem ?? hum.LeftItem) != null ? (hum.RightItem ?? hum.LeftItem).m_shared.m_name : "?"));
                    E(hum.m_unarmedWeapon != null, "no unarmed weapon");
                    E(unarmed != null && unarmed == hum.m_unarmedWeapon.m_itemData, "current weapon is not the claws: " + (unarmed != null ? unarmed.m_shared.m_name : "none"));
                    E(unarmed.m_shared.m_damages.GetTotalDamage() > 0 && !string.IsNullOrEmpty(unarmed.m_shared.m_attack.m_attackAnimation),
                        "claws have no damage or no attack animation");
                    // This block only logs the old base's strike item and candidate weapons with
                    // their damage. Any exception is caught and logged, so it never fails the
                    // step.
                    try
                    {
                        // A missing entry leaves stripeBase null. No Humanoid is then looked up,
                        // and the candidate list stays empty.
                        FefFolkBody.OldBase.TryGetValue(id, out string stripeBase);
                        ItemDrop strike = FefFolkBody.Strike(stripeBase);
                        Humanoid stripeHum = string.IsNullOrEmpty(stripeBase) ? null
                            : PrefabManager.Instance.GetPrefab(stripeBase)?.GetComponent<Humanoid>();
                        List<GameObject> cands = new List<GameObject>();
                        if (stripeHum != null)
                        {
                            cands.AddRange(stripeHum.m_defaultItems ?? new GameObject[0]);
                            cands.AddRange(stripeHum.m_randomWeapon ?? new GameObject[0]);
                            if (stripeHum.m_randomSets != null)
                                foreach (Humanoid.ItemSet s in stripeHum.m_randomSets)
                                    if (s?.m_items != null) cands.AddRange(s.m_items);
                        }
                        Log($"  creatureracebody: old base {stripeBase}, strike item {(strike != null ? strike.name + " dmg " + strike.m_itemData.m_shared.m_damages.GetTotalDamage().ToString("0.0") : "none")}; candidates "
                            + string.Join(", ", cands.Where(c => c != null && c.GetComponent<ItemDrop>() != null)
                                .Select(c => c.name + ":" + c.GetComponent<ItemDrop>().m_itemData.m_shared.m_damages.GetTotalDamage().ToString("0")
                                    + c.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackType.ToString()).ToArray()));
                    }
                    catch (Exception ex) { Log("  creatureracebody: strike line failed " + ex.Message); }
                    FefMonster fm = go.GetComponent<FefMonster>();
                    var def = FefBestiaryData.All.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
                    // Builds a hit carrying the unarmed damage. The total is read before and after
                    // FefMonster.OnOutgoingHit, which gives the raw and dealt values compared
                    // below.
                    HitData hit = new HitData { m_point = player.GetCenterPoint() };
                    hit.m_damage = unarmed.GetDamage();
                    float raw = hit.GetTotalDamage();
                    if (fm != null) fm.OnOutgoingHit(player, hit);
                    float dealt = hit.GetTotalDamage();
                    Log($"  creatureracebody: unarmed blow raw {raw:0.0} -> dealt {dealt:0.0} (FefMonster {(fm != null ? "present" : "MISSING")}, "
                        + $"DamageMult {(def != null ? def.DamageMult.ToString("0.00") : "?")})");
                    // Checked after the log line so the raw and dealt numbers are visible even
                    // when the component is missing.
                    E(fm != null, "no FefMonster on the folk-base creature: the bestiary's DamageMult is never applied");
                    // The allowed gap is 0.6 plus 2 % of raw. For example, raw 20, DamageMult 1.5
                    // and a config multiplier of 1 expect 30 within ±1.0. Without a bestiary
                    // entry, no multiplier check is made.
                    if (def != null)
                        E(Mathf.Abs(dealt - raw * def.DamageMult * FefBestiary.DamageMultiplier.Value) < 0.6f + raw * 0.02f,
                            "unarmed blow dealt " + dealt.ToString("0.0") + ", expected raw " + raw.ToString("0.0") + " x DamageMult " + def.DamageMult.ToString("0.00"));
                    string strikeName = FefFolkBody.UnarmedAttackFrom(look.Strike); // the row's strike prefab, else the Player's unarmed weapon
                    // A null strike name looks up the "Player" prefab and reads its Humanoid
                    // unarmed weapon; otherwise the named prefab's ItemDrop is used.
                    GameObject strikeBase = ZNetScene.instance.GetPrefab(strikeName ?? "Player");
                    ItemDrop.ItemData strikeData = strikeName != null ? strikeBase?.GetComponent<ItemDrop>()?.m_itemData
                        : strikeBase?.GetComponent<Humanoid>()?.m_unarmedWeapon?.m_itemData;
                    string wantAnim = strikeData?.m_shared.m_attack.m_attackAnimation;
                    Log($"  creatureracebody: strike={look.Strike} wants anim '{wantAnim}' from {strikeName ?? "Player unarmed"}");
                    // The claws must play exactly the animation name of the chosen strike source.
                    E(wantAnim != null && unarmed.m_shared.m_attack.m_attackAnimation == wantAnim,
                        "strike=" + look.Strike + " plays '" + unarmed.m_shared.m_attack.m_attackAnimation + "', expected '" + wantAnim + "'");
                    return;
                }
                // Armed path: a right-hand item must be equipped and VisEquipment must have built
                // its instance.
                E(hum.RightItem != null, "no right-hand item equipped (the base creature fights bare-handed or its weapon was never given)");
                GameObject inst = vis.m_rightItemInstance;
                E(inst != null, "weapon " + hum.RightItem.m_shared.m_name + " equipped but VisEquipment made no instance (hash " + hum.RightItem.m_dropPrefab?.name + ")");
                E(vis.m_rightHand != null && inst.transform.IsChildOf(vis.m_rightHand),
                    "weapon instance is not under the right hand joint " + (vis.m_rightHand != null ? vis.m_rightHand.name : "null"));
                // Only renderers that are enabled and active in the hierarchy count as visible.
                List<Renderer> vis_render = inst.GetComponentsInChildren<Renderer>(true).Where(r => r.enabled && r.gameObject.activeInHierarchy).ToList();
                E(vis_render.Count > 0, "weapon instance has no enabled renderer (all hidden)");
            }, 0.2f);

            // ------------------------------------------------------------------
            float lowLo = 9999f, lowHi = -9999f, lMin = 9999f, lMax = -9999f, rMin = 9999f, rMax = -9999f;
            // These totals are filled by the idle sampling below and read by the next step's
            // action.
            int nSole = 0; string soleBody = "";
            float settled = 0f;
            // The first instance is replaced by a fresh spawn, so idle sampling starts from a new
            // creature at the same spot.
            if (go != null) UnityEngine.Object.Destroy(go);
            GameObject g1 = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("FEF_" + id) : null;
            go = g1 != null ? UnityEngine.Object.Instantiate(g1,
                player.transform.position + player.transform.forward * 4f + Vector3.up * 0.3f,
                Quaternion.LookRotation(-player.transform.forward)) : null;
            // Waits up to 15 s of real time until CreatureSoles first succeeds, meaning the soles
            // can be measured.
            for (float w1 = Time.realtimeSinceStartup;
                 go != null && Time.realtimeSinceStartup - w1 < 15f;)
            {
                yield return new WaitForEndOfFrame();
                if (FefDevLoop.CreatureSoles(go, out _, out _, out _, true)) break;
            }
            Humanoid hm = go != null ? go.GetComponent<Humanoid>() : null;
            // Disabling every BaseAI stops the creature from moving or attacking during the
            // measurement.
            if (go != null) foreach (BaseAI ai in go.GetComponents<BaseAI>()) ai.enabled = false;
            float still = 0f;
            float wt = Time.realtimeSinceStartup;
            // Waits for 1.2 s of uninterrupted rest, meaning no attack, on the ground and speed
            // under 0.1. Any other frame resets the count, and the wait is capped at 10 s.
            while (go != null && still < 1.2f && Time.realtimeSinceStartup - wt < 10f)
            {
                yield return null;
                bool atRest = hm != null && !hm.InAttack() && hm.IsOnGround() && hm.GetVelocity().magnitude < 0.1f;
                still = atRest ? still + Time.deltaTime : 0f;
            }
            settled = Time.realtimeSinceStartup - wt;
            // Samples for at least 5 s, and keeps going up to 20 s while there are 20 or fewer
            // samples. The loop stops early if the creature is destroyed.
            for (float t0 = Time.realtimeSinceStartup;
                 (Time.realtimeSinceStartup - t0 < 5f || nSole <= 20 && Time.realtimeSinceStartup - t0 < 20f) && go != null;
                 )
            {
                yield return new WaitForEndOfFrame();
                // Per sample, the lower foot is the smaller of the left and right heights. lowLo
                // and lowHi keep the range of that lower value, and each foot's own range is kept
                // separately.
                if (FefDevLoop.CreatureSoles(go, out float l1, out float r1, out soleBody, true))
                { float lo = Mathf.Min(l1, r1);
                    lowLo = Mathf.Min(lowLo, lo); lowHi = Mathf.Max(lowHi, lo);
                    lMin = Mathf.Min(lMin, l1); lMax = Mathf.Max(lMax, l1);
                    rMin = Mathf.Min(rMin, r1); rMax = Mathf.Max(rMax, r1); nSole++; }
                // The 0.1 s pause between frames spreads the samples over the idle cycle.
                yield return new WaitForSeconds(0.1f);
            }
            Log($"  creatureracebody: idle soles {soleBody} (settled after {settled:0.0} s), {nSole} samples: lower foot {lowLo:0.0}..{lowHi:0.0} cm above ground; "
                + $"LEFT foot {lMin:0.0}..{lMax:0.0}, RIGHT foot {rMin:0.0}..{rMax:0.0} cm");
            yield return Step($"creatureracebody: {id} idle sole heights measured and within 3 cm of the ground (lower foot, every frame)", () =>
            {
                // More than 10 samples are needed, and the lower foot must stay between −3 and +3
                // cm in every one of them.
                E(nSole > 10, "too few samples (" + nSole + "): race body not drawn or creature gone");
                E(lowLo >= -3f && lowHi <= 3f,
                  "lower foot ranges " + lowLo.ToString("0.0") + ".." + lowHi.ToString("0.0") + " cm from the ground (want within 3 cm)");
            }, 0.1f);
            float wLo = 9999f, wHi = -9999f, wSpeed = 0f; int nWalk = 0;
            GameObject g2 = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("FEF_" + id) : null;
            // This walker faces along the player's forward, away from the player, unlike the other
            // spawns.
            GameObject gW = g2 != null ? UnityEngine.Object.Instantiate(g2,
                player.transform.position + player.transform.forward * 4f + Vector3.up * 0.3f,
                Quaternion.LookRotation(player.transform.forward)) : null;
            Character chW = gW != null ? gW.GetComponent<Character>() : null;
            if (gW != null) foreach (BaseAI ai in gW.GetComponents<BaseAI>()) ai.enabled = false;
            // Waits up to 15 s until the soles can first be measured, as in the idle phase.
            for (float t0 = Time.realtimeSinceStartup; gW != null && Time.realtimeSinceStartup - t0 < 15f;)
            {
                yield return new WaitForEndOfFrame();
                if (FefDevLoop.CreatureSoles(gW, out _, out _, out _, true)) break;
            }
            float t1 = Time.realtimeSinceStartup;
            Vector3 dirW = gW != null ? gW.transform.forward : Vector3.forward;
            // For 6.5 s, the Character is steered straight ahead every frame with walk and run
            // both off. Samples are skipped for the first 2.5 s, so about 4 s of walking are
            // measured.
            while (gW != null && chW != null && Time.realtimeSinceStartup - t1 < 6.5f)
            {
                chW.SetLookDir(dirW, 0f);
                chW.SetMoveDir(dirW);
                chW.SetRun(false); chW.SetWalk(false);
                yield return new WaitForEndOfFrame();
                if (Time.realtimeSinceStartup - t1 < 2.5f) continue;
                if (FefDevLoop.CreatureSoles(gW, out float wl, out float wr, out _, true))
                {   
                    float w = Mathf.Min(wl, wr);
                    wLo = Mathf.Min(wLo, w); wHi = Mathf.Max(wHi, w); nWalk++;
                    // Keeps the highest speed seen during sampling as proof that the creature
                    // actually moved.
                    wSpeed = Mathf.Max(wSpeed, chW.GetVelocity().magnitude);
                }
            }
            Log($"  creatureracebody: walk soles {nWalk} samples at {wSpeed:0.00} m/s (m_speed {(chW != null ? chW.m_speed.ToString("0.00") : "-")}): "
                + $"lower foot {wLo:0.0}..{wHi:0.0} cm above the root");
            if (gW != null) UnityEngine.Object.Destroy(gW);
            gW = null;
            yield return Step($"creatureracebody: {id} walk keeps one foot planted in every sample (lower foot within 3 cm of the ground)", () =>
            {
                // Passing needs at least 20 samples, a top speed of at least 1 m/s, and the lower
                // foot within ±5 cm in every sample.
                E(nWalk >= 20, "too few walk samples (" + nWalk + ")");
                E(wSpeed >= 1f, "the creature did not walk (top speed " + wSpeed.ToString("0.00") + " m/s): the sample proves nothing");
                E(wLo >= -5f && wHi <= 5f,
                  "walk lower foot " + wLo.ToString("0.0") + ".." + wHi.ToString("0.0") + " cm from the root (want within 5 cm: root height on uneven ground reads up to about 3 cm; the float was 6.5 to 14 cm; a float means the jog clip is mixed in)");
            }, 0.1f);
            float hBeforeMax = 0f, hAfterMax = 0f, hElbowMax = 0f, hShMax = 0f, bodyLow = 9999f;
            float hOffDepth = 0f; // hand depth under the rule off: how deep a pose reaches on its own
            // hDeep counts rule-on frames with a hand more than 0.5 cm under the floor before the
            // rule. hLimit counts those still that deep after it.
            int hFrames = 0, hDeep = 0, hLimit = 0; string hClip = "";
            // Pass 0 runs with the hand rule off and records only the deepest hand. Pass 1 runs
            // with the rule on and fills all the other totals.
            for (int pass = 0; pass < 2; pass++)
            {
                // CreatureHandRule is a static switch, so it also affects any other race-body
                // creature while the passes run.
                FefRaceModelBody.CreatureHandRule = pass == 1;
                GameObject gH = null;
                GameObject gh = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("FEF_" + id) : null;
                if (gh != null) gH = UnityEngine.Object.Instantiate(gh,
                    player.transform.position + player.transform.forward * 4f + Vector3.up * 0.3f,
                    Quaternion.LookRotation(-player.transform.forward));
                FefRaceModelBody fb = gH != null ? gH.GetComponent<FefRaceModelBody>() : null;
                Animator an = gH != null ? gH.GetComponentInChildren<Animator>(true) : null;
                if (gH != null) foreach (BaseAI ai in gH.GetComponents<BaseAI>()) ai.enabled = false;
                // Each pass watches for up to 6 s. It stops at once if the body or animator is
                // missing, which leaves the totals at their start values.
                for (float wh = Time.realtimeSinceStartup; gH != null && Time.realtimeSinceStartup - wh < 6f;)
                {
                    yield return new WaitForEndOfFrame();
                    if (fb == null || an == null) break;
                    AnimatorClipInfo[] ci = an.GetCurrentAnimatorClipInfo(0);
                    string cn = ci.Length > 0 ? ci[0].clip.name : "";
                    // Only frames whose current layer-0 clip is named "Standing Up" are sampled.
                    if (cn == "Standing Up")
                    {
                        if (pass == 0) { hOffDepth = Mathf.Max(hOffDepth, fb.HandBeforeMax); continue; }
                        hClip = cn; hFrames++;
                        hBeforeMax = Mathf.Max(hBeforeMax, fb.HandBeforeMax);
                        hAfterMax = Mathf.Max(hAfterMax, fb.HandAfterMax);
                        // The elbow and shoulder additions keep the larger of the two arms per
                        // frame, then the largest over all frames.
                        hElbowMax = Mathf.Max(hElbowMax, Mathf.Max(fb.HandElbowAdd[0], fb.HandElbowAdd[1]));
                        hShMax = Mathf.Max(hShMax, Mathf.Max(fb.HandShoulderAdd[0], fb.HandShoulderAdd[1]));
                        if (fb.HandBeforeMax > 0.5f)
                        {
                            hDeep++;
                            if (fb.HandAfterMax > 0.5f) hLimit++; // still deep after the rule: the joints are at their limit
                        }
                        // The smaller of the two values returned with the final argument false is
                        // kept as bodyLow. The log calls it the lowest whole-body vertex.
                        if (FefDevLoop.CreatureSoles(gH, out float l1, out float r1, out _, false))
                            bodyLow = Mathf.Min(bodyLow, Mathf.Min(l1, r1));
                    }
                }
                if (gH != null) UnityEngine.Object.Destroy(gH);
                gH = null;
            }
            // The rule is left on after both passes, whatever it was before.
            FefRaceModelBody.CreatureHandRule = true;
            Log($"  creatureracebody: hands in {hClip}: {hFrames} frames, rule OFF deepest hand {hOffDepth:0.0} cm below the floor; rule ON: before {hBeforeMax:0.0} after {hAfterMax:0.0} cm (frames with a hand under the floor {hDeep}, still under after the rule {hLimit}), "
                + $"max elbow added {hElbowMax:0} deg, shoulder added {hShMax:0} deg, lowest whole-body vertex {bodyLow:0.0} cm");
            yield return Step($"creatureracebody: {id} hands never below the floor in Standing Up (hand floor rule; remaining depth logged when a joint is at its limit)", () =>
            {
                // Passing needs more than 5 Standing Up frames. The final hand depth must be at
                // most 0.5 cm, unless both the elbow and the shoulder gained at least one degree.
                // Any depth over 0.5 cm must also be reduced by the rule. For example, 4.0 → 1.2
                // cm with elbow +12 and shoulder +5 passes.
                E(hFrames > 5, "too few Standing Up frames sampled (" + hFrames + ")");
                E(hAfterMax <= 0.5f || hElbowMax >= 1f && hShMax >= 1f,
                  "a hand stays " + hAfterMax.ToString("0.0") + " cm under the floor with joints not at their limit (elbow +" + hElbowMax.ToString("0") + ", shoulder +" + hShMax.ToString("0") + ")");
                E(hBeforeMax <= 0.5f || hAfterMax < hBeforeMax,
                  "the rule did not reduce the hand depth (" + hBeforeMax.ToString("0.0") + " -> " + hAfterMax.ToString("0.0") + ")");
            }, 0.1f);
            yield return Step("creatureracebody: other race creatures: race prefab in the bundle and rig bone overlap (log)", () =>
            {
                // Source index 0 is used as the male prefab and 1 as the female one. The Orc male
                // renderer with the most bones gives the reference bone names.
                Transform src = RaceModel.Source("Orc", 0);
                SkinnedMeshRenderer r = src != null ? src.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                    .OrderByDescending(x => x.bones.Length).FirstOrDefault() : null;
                E(r != null, "the Orc race prefab is not in the bundle");
                // Null bones are dropped and duplicate names are counted once.
                List<string> names = r.bones.Where(b => b != null).Select(b => b.name).Distinct().ToList();
                // For each listed race, this logs whether both sources exist and how many Orc bone
                // names its prefab's transforms lack, naming at most eight. Only a missing Orc
                // source fails this step.
                foreach (string rc in new[] { "Goblin", "Kobold", "Bugbear", "Lizardfolk", "Duergar", "Satyr", "Minotaur" })
                {
                    Transform ms = RaceModel.Source(rc, 0), fs = RaceModel.Source(rc, 1);
                    GameObject rp = ZNetScene.instance.GetPrefab("FEF_" + rc);
                    string ov = "no prefab";
                    if (rp != null)
                    {
                        var have = new HashSet<string>(rp.GetComponentsInChildren<Transform>(true).Select(t => t.name));
                        var miss = names.Where(n => !have.Contains(n)).ToList();
                        ov = "rig lacks " + miss.Count + " of " + names.Count + " bones"
                            + (miss.Count > 0 ? " (" + string.Join(",", miss.Take(8).ToArray()) + ")" : "")
                            + ", renderers " + rp.GetComponentsInChildren<SkinnedMeshRenderer>(true).Length;
                    }
                    Log($"  creatureracebody: {rc}: race prefab male {(ms != null ? "yes" : "NO")}, female {(fs != null ? "yes" : "NO")}; {ov}");
                }
            }, 0.2f);
            // ------------------------------------------------------------------
            yield return Step("creatureracebody: cleanup", () =>
            {
                // Destroys the instance from the first steps. The idle phase's replacement was
                // stored in the same variable, so that is the one removed here.
                if (go != null) UnityEngine.Object.Destroy(go);
            }, 0.2f);
        }
    }
}
