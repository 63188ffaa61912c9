/*
 * Runs an in-game check of the flying steed as ordered steps: the gryphon prefab is inspected,
 * then the steed is summoned, mounted, made to climb, steered forward, brought down, dismounted
 * and dismissed. Shared locals carry state between the steps: the summoned steed, whether it uses
 * the Gryphon model or code-built parts, baseline counts of takeoffs, landings and wing-beat
 * frames, where forward flight began, and the player's god-mode state. Flight is driven by the
 * static test flags TestAscend, TestMove and TestDescend on FefFlyingSteed rather than by input,
 * and the last step clears them. Photos are taken from set offsets into a mounts folder under the
 * BepInEx root.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace
{
    /// Version 2.3.2 tested in play: Find Greater Steed summons a saddled gryphon, you mount it and it flies -
    /// the wings spread for the flight, it climbs, you steer it ahead and it keeps its height, and it comes
    /// down and lands.
    public static class FefSelfTest232
    {
        /// <summary>
        /// Throws with the message when the check fails, which ends the step.
        /// </summary>
        private static void E(bool ok, string what)
        {
            if (!ok) throw new System.Exception(what);
        }

        /// <summary>
        /// Photos are saved in fef-photos/mounts under the BepInEx root, and Steps creates that
        /// folder before anything is shot.
        /// </summary>
        private static string Dir
        {
            get { return Path.Combine(Path.Combine(BepInEx.Paths.BepInExRootPath, "fef-photos"), "mounts"); }
        }

        /// <summary>
        /// Gives the height above solid ground. With a floor found at 100 and the steed at 130, it
        /// returns 30. If GetSolidHeight finds no floor, g stays at the steed's own y and the
        /// result is 0.
        /// </summary>
        private static float Above(Character c)
        {
            float g = c.transform.position.y;
            float floor;
            if (ZoneSystem.instance.GetSolidHeight(c.transform.position, out floor)) g = floor;
            return c.transform.position.y - g;
        }

        /// <summary>
        /// Points the camera at the creature's centre point from that point plus the given offset.
        /// </summary>
        private static void Shot(string file, Character c, Vector3 from)
        {
            Vector3 at = c.GetCenterPoint();
            FefSelfTest180.Shot(file, at + from, at, 45f, 900, Dir);
        }
        /// <summary>
        /// Turns the step sequence into an IEnumerator by yielding each element in order.
        /// </summary>
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (object b in Steps(player, Step, Log)) yield return b;
        }

        private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            Directory.CreateDirectory(Dir);
            // model decides which wing checks apply. The three counters are baselines taken once
            // mounted, so later checks count only this flight. god0 lets the last step restore the
            // player's god mode.
            Character steed = null;
            bool model = false;
            int take0 = 0, land0 = 0, flap0 = 0;
            Vector3 start = Vector3.zero;
            bool god0 = player.InGodMode();

            // -------------------------
            yield return Step("v232 the gryphon steed prefab", () =>
            {
                // The registered prefab must exist and carry a Tameable whose saddle has an attach
                // point.
                GameObject p = ZNetScene.instance.GetPrefab(FefFlyingSteed.PrefabName);
                E(p != null, "no " + FefFlyingSteed.PrefabName);
                Tameable t = p.GetComponent<Tameable>();
                E(t != null && t.m_saddle != null && t.m_saddle.m_attachPoint != null,
                  "the steed has no Tameable or saddle");
                // where the seat is on the body
                Log("  saddle at " + t.m_saddle.transform.localPosition
                    + ", parts " + p.GetComponentsInChildren<FefCreaturePart>(true).Length);
            }, 0.2f);

            yield return Step("v232 Find Greater Steed summons it", () =>
            {
                // God mode is switched on here and restored from god0 in the last step. Any steed
                // the player already has is dismissed before the new summon.
                player.SetGodMode(true);
                FairySteed.DismissMine(player);
                E(FairySteed.Summon(player, FefFlyingSteed.PrefabName, "Gryphon", 1000000000f), "the summon failed");
            }, 2.5f);

            yield return Step("v232 ... tame and saddled", () =>
            {
                // The steed is the first of the player's steeds that IsFlyer accepts.
                steed = FairySteed.MySteeds(player).FirstOrDefault(c => FefFlyingSteed.IsFlyer(c));
                E(steed != null, "no gryphon steed");
                Tameable t = steed.GetComponent<Tameable>();
                E(steed.IsTamed() && t.m_saddle != null && t.m_saddle.gameObject.activeInHierarchy,
                  "not tame, or no saddle on");

                // the seat is fixed to the body, not to a bone
                Transform seat = t.m_saddle.m_attachPoint;
                // The seat height is measured from the steed's feet. The checks below require the
                // attach point to be a direct child of the steed's root and between 0.3 and 3 m
                // up.
                float up = seat.position.y - steed.transform.position.y;
                Log("  seat " + up.ToString("0.00") + " m above its feet, on "
                    + (seat.parent != null ? seat.parent.name
                        + " (bone " + (seat.parent.position.y - steed.transform.position.y).ToString("0.00") + " m up)" : "-")
                    + "; body " + steed.GetHeight().ToString("0.00") + " m tall");
                E(seat.parent == steed.transform,
                  "the seat isn't fixed to the body (on a bone the rider rides every bounce)");
                E(up > 0.3f && up < 3f, "the seat floats or sinks: " + up.ToString("0.00") + " m");

                // how it looks: the Gryphon model, or the code-built pieces - and where its wings are
                List<string> parts = FefCreatureParts.On(steed.gameObject).Select(x => x.name).ToList();
                // model is true only when a FefRealModel reports Gryphon. It decides, here and in
                // the takeoff step, whether the wing driver or the code-built wing pieces are
                // checked.
                model = steed.GetComponent<FefRealModel>()?.Model == "Gryphon";
                Log("  look: " + (model
                    ? "the Gryphon model, wing driver " + (steed.GetComponent<FefHippogriffWings>() != null)
                    : "code-built, " + parts.Count + " parts"));
                if (model)
                {
                    // With the model, the hippogriff wing driver must be present, the code-built
                    // wing driver must be absent, and no code-built parts may be attached.
                    E(steed.GetComponent<FefHippogriffWings>() != null && steed.GetComponent<FefSteedWings>() == null,
                      "the model's wings have no driver (FefHippogriffWings)");
                    E(parts.Count == 0, "code-built parts on the model: " + string.Join(",", parts.Take(6).ToArray()));
                }
                else
                {
                    // A code-built steed needs separate left and right wing pieces, folded while
                    // on the ground (LastSpread under 1).
                    E(parts.Contains("fef_cpart_wingL") && parts.Contains("fef_cpart_wingR"),
                      "the wings aren't pieces of their own: " + string.Join(",", parts.ToArray()));
                    E(FefSteedWings.LastSpread < 1f, "the wings are spread on the ground");
                }
                Shot("steed_ground.jpg", steed, steed.transform.forward * 4f + steed.transform.right * 3f
                     + Vector3.up * 1.5f);
            }, 0.3f);

            // -------------------------
            yield return Step("v232 mount it", () =>
            {
                // TestRoll is set back to -1 in the dismount step.
                FefMounted.TestRoll = 20; // a sure roll to get up
                Sadle s = steed.GetComponent<Tameable>().m_saddle;
                // The player is moved 1.5 m to the steed's right of the saddle before interacting
                // with it.
                player.transform.position = s.transform.position + steed.transform.right * 1.5f;
                s.Interact(player, false, false);
                // Diagnostics only: the saddle state, distance to the attach point, network
                // ownership and user are logged so a failed mount can be read from the log.
                Log("  saddle: active " + s.gameObject.activeInHierarchy
                    + ", attach " + (s.m_attachPoint != null)
                    + ", dist " + (s.m_attachPoint != null ? Vector3.Distance(player.transform.position, s.m_attachPoint.position).ToString("0.0") : "-")
                    + ", nview " + s.GetComponentInParent<ZNetView>()?.IsValid()
                    + ", owner " + steed.m_nview.IsOwner() + ", user " + s.GetUser()
                    + ", tamed " + steed.IsTamed() + ", me " + player.GetZDOID().UserID);
            }, 3f);

            yield return Step("v232 ... in the saddle", () =>
            {
                Sadle s = steed.GetComponent<Tameable>().m_saddle;
                Log("  after: user " + s.GetUser() + ", doodad " + (player.GetDoodadController() != null)
                    + ", attached " + player.IsAttached());
                Log("  riding " + player.IsRiding() + ", mount "
                    + (FefFlyingSteed.RiddenBy(player)?.m_name ?? "none"));
                // The counters are read now, after mounting, so the later steps measure the
                // takeoffs, landings and wing beats of this flight alone.
                take0 = FefFlyingSteed.Takeoffs;
                land0 = FefFlyingSteed.Landings;
                flap0 = FefHippogriffWings.FlapFrames;
                // the widest wing span in flight is measured from here
                FefHippogriffWings.MaxFlightSpan = 0f;

                // How the rider sits on it: a camera either side of the back, close so the hips fill the frame
                FefFlyingSteed.TestAscend = true;
                // TestAscend, set just above, drives the climb that the next step checks. The seat
                // photos aim at a point 0.8 m above the rider's position.
                Vector3 hipsAt = player.transform.position + Vector3.up * 0.8f;
                // AfterPose is handed the photo as a callback instead of the photo being taken
                // now. The camera sits 4.2 m to the side, 0.4 m back and 0.3 m up from the hips.
                FefShotView.AfterPose(steed.gameObject, () =>
                    FefShotView.Photo("steed_seat_r.jpg", hipsAt,
                        steed.transform.right * 4.2f - steed.transform.forward * 0.4f + Vector3.up * 0.3f,
                        steed.gameObject, 40f, 900, Dir));
                // The left flank
                FefShotView.AfterPose(steed.gameObject, () =>
                    FefShotView.Photo("steed_seat_l.jpg", hipsAt,
                        -steed.transform.right * 4.2f - steed.transform.forward * 0.4f + Vector3.up * 0.3f,
                        steed.gameObject, 40f, 900, Dir));
                E(player.IsRiding() && FefFlyingSteed.RiddenBy(player) == steed, "not riding the gryphon");
            }, 3f);

            // -------------------------
            yield return Step("v232 it takes off and climbs", () =>
            {
                float up = Above(steed);
                Log("  " + up.ToString("0.0") + " m up, flying " + FefFlyingSteed.Flying(steed)
                    + ", takeoffs " + (FefFlyingSteed.Takeoffs - take0));
                // A takeoff needs the counter past its baseline, Flying true and more than 6 m of
                // clearance.
                E(FefFlyingSteed.Takeoffs > take0 && FefFlyingSteed.Flying(steed) && up > 6f,
                  "it didn't take off (" + up.ToString("0.0") + " m)");

                // and the wings in flight: of the model, the beat and the span; of the code-built
                // pieces, the spread
                Exception wingFailure = null;
                // The wing checks run inside try so the three photos below are still taken when
                // one fails. The failure is rethrown after one last side photo.
                try
                {
                    if (model)
                    {
                        Log("  wing-beat frames " + (FefHippogriffWings.FlapFrames - flap0)
                            + ", wingtips " + FefHippogriffWings.GroundSpan.ToString("0.00") + " m on the ground"
                            + ", up to " + FefHippogriffWings.MaxFlightSpan.ToString("0.00") + " m in the air");
                        // without a wing beat, the spread piece must be the one shown
                        FefCreatureWings pw = steed.GetComponentInChildren<FefCreatureWings>(true);
                        List<string> clips = steed.GetComponentInChildren<Animator>(true)
                            ?.runtimeAnimatorController?.animationClips.Select(c => c.name).ToList()
                            ?? new List<string>();
                        string now = "clips " + string.Join(",", clips)
                            + "; FefCreatureWings " + (pw != null
                                ? "spread shown " + pw.SpreadShown + " fold shown " + pw.FoldShown + " open " + pw.Open
                                : "none")
                            + "; IsFlying " + steed.IsFlying()
                            + "; FefFlyingSteed.Flying " + FefFlyingSteed.Flying(steed)
                            + "; beat frames " + (FefHippogriffWings.FlapFrames - flap0);
                        Log("  " + now);
                        // More than 30 beat frames since mounting means the wings were flapping,
                        // so the widest span in flight must beat the ground span by 15%: 4 m on
                        // the ground needs over 4.6 m. With fewer frames, the spread piece must be
                        // shown and the fold piece hidden.
                        if (FefHippogriffWings.FlapFrames - flap0 > 30)
                            E(FefHippogriffWings.MaxFlightSpan > FefHippogriffWings.GroundSpan * 1.15f,
                              "the wings didn't open in flight");
                        else
                            E(pw != null && pw.SpreadShown && !pw.FoldShown,
                              "no wing beat and the spread piece isn't shown in the air: " + now);
                    }
                    else
                    {
                        Log("  wings spread " + FefSteedWings.LastSpread.ToString("0") + " degrees");
                        // Code-built wings must spread past 40 degrees once airborne.
                        E(FefSteedWings.LastSpread > 40f, "the wings didn't spread in flight");
                    }
                }
                catch (Exception e) { wingFailure = e; }
                // Three shots are taken from 6 m behind and 2.5 m up, shifted sideways by (i − 1)
                // × 4, which gives −4, 0 and 4 m.
                for (int i = 0; i < 3; i++)
                    Shot("steed_wings_" + i + ".jpg", steed,
                         -steed.transform.forward * 6f + steed.transform.right * (i - 1) * 4f + Vector3.up * 2.5f);
                if (wingFailure != null)
                {
                    Shot("steed_flying.jpg", steed, -steed.transform.right * 7f + Vector3.up * 1f);
                    throw wingFailure;
                }

                FefFlyingSteed.TestAscend = false; // let it find its own height now
                // steer it ahead, the way the rider faces
                start = steed.transform.position;
                // Forward flight follows the rider's facing. start marks where it begins, and
                // TestAscend has just been cleared, so the height held from here on is the steed's
                // own.
                FefFlyingSteed.TestMove = player.transform.forward.normalized;
                Shot("steed_flying.jpg", steed, -steed.transform.right * 7f + Vector3.up * 1f);
            }, 2.5f);

            yield return Step("v232 it flies ahead and holds its height", () =>
            {
                Vector3 d = steed.transform.position - start;
                // Only horizontal distance counts as flying ahead. For example, d = (6, 1, 8)
                // gives 10 m, and the 1 m height change is checked separately against the 3 m
                // limit.
                float fwd = new Vector2(d.x, d.z).magnitude;
                Log("  flew " + fwd.ToString("0.0") + " m, height change " + d.y.ToString("0.0") + " m, "
                    + Above(steed).ToString("0.0") + " m up; player "
                    + Vector3.Distance(player.transform.position, steed.transform.position).ToString("0.0") + " m from it");
                // Movement stops and descent starts before the checks, so the steed still comes
                // down for the landing step even when a check here fails.
                FefFlyingSteed.TestMove = Vector3.zero;
                FefFlyingSteed.TestDescend = true;

                E(fwd > 8f, "it didn't fly ahead");
                E(Mathf.Abs(d.y) < 3f, "it didn't hold its height: change " + d.y.ToString("0.0") + " m over "
                    + fwd.ToString("0.0") + " m ahead, now " + Above(steed).ToString("0.0") + " m up, flying "
                    + FefFlyingSteed.Flying(steed).ToString());
                E(player.IsRiding(), "the rider fell off in flight");
                Shot("steed_flying_ahead.jpg", steed, steed.transform.right * 7f - steed.transform.forward * 3f
                     + Vector3.up * 2f);
            }, 10f);

            yield return Step("v232 it lands", () =>
            {
                // steed is a Unity object, so it compares as null once destroyed. The message then
                // adds the death patch's last record.
                E(steed != null, "the steed is gone: " + FefFlyingSteed_Death_Patch.Last);
                Log("  " + Above(steed).ToString("0.0") + " m up, flying " + FefFlyingSteed.Flying(steed)
                    + ", landings " + (FefFlyingSteed.Landings - land0)
                    + ", health " + steed.GetHealth().ToString("0") + "/" + steed.GetMaxHealth().ToString("0"));
                // Landed means not Flying, the landings counter past its baseline and less than
                // 1.5 m of clearance. The health check below allows at most 1 point of loss.
                E(!FefFlyingSteed.Flying(steed) && FefFlyingSteed.Landings > land0 && Above(steed) < 1.5f,
                  "it didn't land: " + Above(steed).ToString("0.0") + " m up, flying "
                  + FefFlyingSteed.Flying(steed) + ", landings " + (FefFlyingSteed.Landings - land0));
                E(steed.GetHealth() >= steed.GetMaxHealth() - 1f, "the landing hurt it");
            }, 0.2f);

            yield return Step("v232 dismount and dismiss", () =>
            {
                // Every test flag is cleared before the rider is taken off with StopDoodadControl.
                // Then TestRoll returns to -1, a steed must be there to dismiss, and god mode goes
                // back to its state before the run.
                FefFlyingSteed.TestDescend = false;
                FefFlyingSteed.TestMove = Vector3.zero;
                FefFlyingSteed.TestAscend = false;
                player.StopDoodadControl();
                FefMounted.TestRoll = -1;
                E(FairySteed.DismissMine(player), "nothing to dismiss");
                player.SetGodMode(god0);
            }, 1f);

        }
    }
}
