/*
 * Runs a coroutine self-test of the held longsword, split into a numeric part and a live part. The
 * numeric part checks the `FefLongswordBar.Hold` table against fixed gate constants, checks where
 * that table puts the grip centre in the hand frame, and checks that the prefab's model child sits
 * at the offset computed from the table. A filter of "code" stops the run after those steps.
 * Otherwise it drives `FefDevLoop` command scripts to set up a stage and checks the stage lighting
 * through noon, studio and noon again. It then tests the surface-distance rule on a primitive
 * cylinder, pins the body, equips the sword, measures and photographs the grip, and confirms the
 * grip doesn't move after unequip and re-equip. The steps share `item`, `firstGrip` and
 * `stageOut`, so they depend on running in this order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace FairyRace
{
    // v348 proof scope: the tuned held longsword, as a number first and a photo second.
    //
    // The item script offsets the model root onto the grip, so the thing worth checking
    // is whether the grip centres in the hand within the gate's tolerance, and whether
    // the finger joints are around it.
    public static class FefSelfTest348
    {
        // The 5 mm gate's measured offsets. This is a standard, not the `Hold` table
        // being tested.
        private const float GateBlade = 0.0240f;
        /// <summary>
        /// Each offset is in metres along one hand axis, and `DriftM` is the tolerance for each
        /// axis. For example, a table blade of 0.0255 is 1.5 mm off `GateBlade` and passes, while
        /// 0.0275 is 3.5 mm off and fails.
        /// </summary>
        private const float GateFinger = 0.0282f;
        private const float GatePalm = 0.0069f;
        private const float DriftM = 0.003f;

        // The gate's own thresholds: a joint that reads closer to the grip surface than
        // the clip minimum fails, and a joint too far off means the curl missed.
        private const float SelfTestClipMinMm = 2.5f;
        /// <summary>
        /// Both thresholds are in millimetres, while `SurfaceDist` reports metres, so the callers
        /// multiply by 1000 before comparing.
        /// </summary>
        private const float SelfTestJointMaxMm = 20f;

        /// <summary>
        /// Turns a false condition into an exception carrying `msg`, so a step's lambda stops at
        /// the first rule that breaks.
        /// </summary>
        private static void Check(bool ok, string msg)
        {
            if (!ok) throw new Exception(msg);
        }

        /// <summary>
        /// Each read builds `fef-photos/swordhold` under the BepInEx root and creates it if it is
        /// missing, so `Shot` always has a folder to write into.
        /// </summary>
        private static string Dir
        {
            get
            {
                string d = System.IO.Path.Combine(System.IO.Path.Combine(Paths.BepInExRootPath, "fef-photos"), "swordhold");
                System.IO.Directory.CreateDirectory(d);
                return d;
            }
        }

        [FefScope("swordhold", "v348", Doc = "held longsword placement numbers: offsets applied to the model root, grip centre in the palm, within the hand-clip gate tolerance (no photos); filter 'code' stops there, otherwise the held-in-hand steps add the hand close-up and whole-body photos")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // The table is read once, so every numeric step and the live distance check compare
            // against the same values.
            var h = FefLongswordBar.Hold;

            yield return Step("v348 hold table matches the hand-clip gate", () =>
            {
                Log($"  hold b/f/p {h.Blade:0.0000}/{h.Finger:0.0000}/{h.Palm:0.0000} m, gate {h.MeasuredMm:0.0} of {h.LimitMm:0.0} mm");
                Check(Mathf.Abs(h.Blade - GateBlade) <= DriftM, $"blade offset {h.Blade} is not the gate's {GateBlade}");
                Check(Mathf.Abs(h.Finger - GateFinger) <= DriftM, $"finger offset {h.Finger} is not the gate's {GateFinger}");
                Check(Mathf.Abs(h.Palm - GatePalm) <= DriftM, $"palm offset {h.Palm} is not the gate's {GatePalm}");
                // Besides the three offsets, the table's own recorded clip depth must not exceed
                // its recorded limit.
                Check(h.MeasuredMm <= h.LimitMm, $"recorded depth {h.MeasuredMm} mm is over the {h.LimitMm} mm limit");
                // Exact equality admits only +1 or -1. A value such as 0 or 0.5 fails, so the
                // value can serve purely as a sign.
                Check(Mathf.Abs(h.PalmOnItemX) == 1f, "palm axis sign must be +-1");
            }, 0.05f);

            yield return Step("v348 grip centre is in the palm, not at the wrist", () =>
            {
                // The components are logged as (blade, finger, palm), and the checks below read x,
                // y and z in that order.
                Vector3 c = FefLongswordBar.GripCentreInHand(h);
                Log($"  grip centre in the hand frame (blade, finger, palm) {c:F4}");
                // Handle blade-ward from the palm centre and across the knuckle line, and
                // out of the fist between the knuckles and the fingertips, not at the wrist.
                Check(Mathf.Abs(c.x) < 0.010f, $"grip centre {c.x} m off the palm centre across the knuckle line");
                // The grip centre must sit 20 to 80 mm out along the fingers, which keeps it off
                // both the wrist and the knuckles.
                Check(c.y > 0.02f && c.y < 0.08f, $"grip centre {c.y} m along the fingers: not at the knuckles/palm");
                // The palm-side window runs from 20 mm behind to 30 mm in front, which places the
                // grip inside a closed fist.
                Check(c.z > -0.02f && c.z < 0.03f, $"grip centre {c.z} m on the palm side: not inside the fist");
            }, 0.05f);

            yield return Step("v348 offset maps onto the model root after Fit", () =>
            {
                // A null prefab means the item was never registered, so `FefLongswordBar.Status`
                // goes into the message to show why.
                var prefab = ObjectDB.instance.GetItemPrefab("FefLongswordBar");
                Check(prefab != null, $"no prefab FefLongswordBar ({FefLongswordBar.Status})");
                // Counts the anchors actually found. An anchor that is absent is skipped, but
                // `Check` at the end requires at least one.
                int any = 0;
                foreach (string anchorName in new[] { "attach", "attach_back" })
                {
                    var anchor = prefab.transform.Find(anchorName);
                    if (anchor == null) continue;
                    var model = anchor.Find("fef_arm_model");
                    Check(model != null, $"{anchorName}: no fef_arm_model");
                    // The expected position comes from the model's own rotation, so the step
                    // checks that position and rotation agree rather than assuming a fixed
                    // rotation.
                    var expect = FefLongswordBar.HoldLocalPosition(model.localRotation);
                    Check(Vector3.Distance(model.localPosition, expect) < 0.0002f, $"{anchorName}: model at {model.localPosition:F4}, expected {expect:F4}");
                    // Undoing the rotation brings the offset back into the item's frame, where it
                    // must match the table's item-frame offset to within 0.2 mm.
                    Vector3 inItem = Quaternion.Inverse(model.localRotation) * model.localPosition;
                    Check(Vector3.Distance(inItem, FefLongswordBar.HoldInItemFrame(h)) < 0.0002f, $"{anchorName}: item-frame offset {inItem:F4}");
                    // Unity's `Vector3` equality allows only a tiny tolerance, so any deliberate
                    // scale on the model fails here.
                    Check(model.localScale == Vector3.one, $"{anchorName}: scaled {model.localScale}");
                    any++;
                }
                Check(any > 0, "no attach on the prefab");
            }, 0.05f);

            // A null filter counts as empty, and " Code " matches after trimming and lower-casing.
            // Any other filter continues to the live steps.
            if ((filter ?? "").Trim().ToLowerInvariant() == "code") yield break;

            // Noon, studio, then noon again: the stage key light must follow the sun,
            // go neutral in studio, and the reflections must come back afterwards.
            var stageOut = new List<string>();
            // The dev-loop enumerator is pumped by hand, so whatever it yields is yielded by this
            // coroutine and its commands finish before the next step. `stageOut` is reused at the
            // end for "stage off".
            var stageIt = FefDevLoop.Run(new List<string> { "time 0.5", "stage on player" }, stageOut);
            while (stageIt.MoveNext()) yield return stageIt.Current;

            var lightOut = new List<string>();
            // "lightdump selftest" writes a line to `lightOut` that records the light values the
            // noon command produced.
            var lightIt = FefDevLoop.Run(new List<string> { "light noon", "lightdump selftest" }, lightOut);
            while (lightIt.MoveNext()) yield return lightIt.Current;
            yield return Step("v348 stage light: after light noon the key light equals the sun, the env is settled", () =>
            {
                // The line from this very command carries the numbers the run used.
                string line = "";
                // Keeps the last line that starts with "lightdump". If there is none, `line` stays
                // empty and the check below fails with the empty text.
                foreach (string ln in lightOut) if (ln.StartsWith("lightdump")) line = ln;
                Log($"[v348] {line}");

                Light sun = EnvMan.instance.m_dirLight;
                Check(line.StartsWith("lightdump"), "no lightdump line: " + line);
                Check(FefDevLoop.EnvSettled(out string why), "env not settled: " + why);
                // 0.5 is the value set by the earlier "time 0.5" command.
                Check(Mathf.Abs(EnvMan.instance.m_debugTime - 0.5f) < 0.001f, $"debug time {EnvMan.instance.m_debugTime}");
                // Under the stage the real sun must be disabled, with `FEF_StageKey` lighting the
                // scene in its place.
                Check(!sun.enabled, "the real sun is still on under the stage");
                var key = GameObject.Find("FEF_StageKey");
                Check(key != null, "no stage key light");
                Light kl = key.GetComponent<Light>();
                Check(Mathf.Abs(kl.intensity - sun.intensity) < 0.01f, $"key intensity {kl.intensity} sun {sun.intensity}");
                // Colour is compared as the sum of absolute RGB differences. For example, a key of
                // (1, 0.95, 0.9) against a sun of (1, 0.95, 0.905) sums to 0.005 and passes.
                Check(Mathf.Abs(kl.color.r - sun.color.r) + Mathf.Abs(kl.color.g - sun.color.g) + Mathf.Abs(kl.color.b - sun.color.b) < 0.01f,
                    $"key colour {kl.color} sun {sun.color}");
                // The equality checks alone would pass for two dark lights, so this requires a
                // bright noon sun.
                Check(sun.intensity > 0.5f, $"noon sun intensity {sun.intensity} (a dark stage)");
            }, 0.05f);

            var studioOut = new List<string>();
            // The label "studio" is expected to come back as the `preset=` field of the dump line.
            var studioIt = FefDevLoop.Run(new List<string> { "light studio", "lightdump studio" }, studioOut);
            while (studioIt.MoveNext()) yield return studioIt.Current;
            yield return Step("v348 stage light: after light studio the key is white and the preset name is studio", () =>
            {
                string line = "";
                foreach (string ln in studioOut) if (ln.StartsWith("lightdump")) line = ln;
                Log($"[v348] {line}");
                // The spaces on both sides stop a longer token such as "preset=studio2" from
                // matching.
                Check(line.Contains(" preset=studio "), "preset name missing: " + line);

                var key = GameObject.Find("FEF_StageKey");
                Light kl = key.GetComponent<Light>();
                // White means each channel is within a combined 0.01 of 1.
                Check(Mathf.Abs(kl.color.r - 1f) + Mathf.Abs(kl.color.g - 1f) + Mathf.Abs(kl.color.b - 1f) < 0.01f, $"studio key colour {kl.color}");
                Check(Mathf.Abs(kl.intensity - FefDevLoop.StudioIntensity) < 0.01f, $"studio key intensity {kl.intensity}");

                Color amb = RenderSettings.ambientLight;
                // Neutral is judged only by red matching blue. Green is not compared.
                Check(Mathf.Abs(amb.r - amb.b) < 0.01f, $"studio ambient not neutral {amb}");
                // Studio must switch reflections off exactly, on both the render settings and the
                // stage probe.
                Check(RenderSettings.reflectionIntensity == 0f, $"studio reflectionIntensity {RenderSettings.reflectionIntensity}");
                var p = GameObject.Find("FEF_StageProbe");
                Check(p.GetComponent<ReflectionProbe>().intensity == 0f, "studio probe intensity not 0");
            }, 0.05f);

            var backOut = new List<string>();
            var backIt = FefDevLoop.Run(new List<string> { "light noon", "lightdump back" }, backOut);
            while (backIt.MoveNext()) yield return backIt.Current;
            yield return Step("v348 stage light: reflection restored after leaving studio", () =>
            {
                // After returning to noon, any positive reflection intensity passes, but the probe
                // must be back at exactly 1.
                Check(RenderSettings.reflectionIntensity > 0f, $"reflectionIntensity still {RenderSettings.reflectionIntensity}");
                var p = GameObject.Find("FEF_StageProbe");
                Check(p.GetComponent<ReflectionProbe>().intensity == 1f, "probe intensity not restored");
            }, 0.05f);

            // Pure function + mesh, no equip: a cylinder standing in for a grip so the
            // edge cases assert on any machine.
            yield return Step("v348 surface rule: inside or on the grip fails, a finger radius off passes", () =>
            {
                // Unity's default cylinder has a radius of 0.5. With the x and z scale of 0.028,
                // its surface lies 14 mm from the axis.
                var cap = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                cap.transform.localScale = new Vector3(0.028f, 0.1f, 0.028f);
                // The `finally` block destroys the cylinder even when a `Check` throws, so no
                // primitive is left in the scene.
                try
                {
                    var r = cap.GetComponent<MeshRenderer>();
                    // Cylinder radius 0.5 times the 0.028 scale: 14 mm.
                    Check(FefSwordHoldLive.SurfaceDist(r, cap.transform.position, out float inside), "cylinder mesh not readable");
                    Check(inside < 0, $"centre of the grip reads {inside} (must be inside)");
                    // A point 15 mm from the axis is 1 mm outside the 14 mm surface, which is
                    // under the 2.5 mm minimum.
                    FefSwordHoldLive.SurfaceDist(r, cap.transform.position + new Vector3(0.0150f, 0, 0), out float clippedD);
                    Check(clippedD * 1000 < SelfTestClipMinMm, $"a joint 1 mm off the surface reads {clippedD * 1000} mm: the 2.5 mm clip rule must fail it");
                    // A point 26 mm from the axis is 12 mm outside, inside the 2.5 to 20 mm pass
                    // window.
                    FefSwordHoldLive.SurfaceDist(r, cap.transform.position + new Vector3(0.0260f, 0, 0), out float freeD);
                    Check(freeD * 1000 >= SelfTestClipMinMm && freeD * 1000 <= SelfTestJointMaxMm,
                        $"a joint 12 mm off the surface reads {freeD * 1000} mm: must pass");
                    // A point 12 mm from the axis is 2 mm inside the surface, so its signed
                    // distance must be negative.
                    FefSwordHoldLive.SurfaceDist(r, cap.transform.position + new Vector3(0.0120f, 0, 0), out float deepD);
                    Check(deepD < 0, $"a joint 2 mm inside reads {deepD * 1000} mm (must be negative)");
                }
                finally { UnityEngine.Object.Destroy(cap); }
            }, 0.05f);

            // The photos are taken at the reference body: a Fairy, male model. Pinned
            // here so an earlier step's leftover race or model can't decide the numbers
            // that get asserted.
            yield return Step("v348 pin the reference race and body (Fairy, male: the photo job's setup does `wear Fairy m`)", () =>
            {
                var ve = player.GetComponent<VisEquipment>();
                // `SetModel` is called only when the model index isn't already 0.
                if (ve.m_modelIndex != 0) ve.SetModel(0);
                Race.Set(player, "Fairy");
                Check(Race.Get(player) == "Fairy", $"race is {Race.Get(player)}, not the pinned Fairy");
            }, 2.5f);

            // `item` is declared outside the lambdas so that the equip, unequip, re-equip and
            // put-away steps all act on the same item.
            ItemDrop.ItemData item = null;
            yield return Step("v348 hold the longsword", () =>
            {
                item = player.GetInventory().AddItem("FefLongswordBar", 1, 1, 0, 0, "");
                Check(item != null, "couldn't add FefLongswordBar");
                Check(player.EquipItem(item), "couldn't take it in hand");
            }, 2.2f);

            yield return Step("v348 grip centre sits at the table offset from the hand bone", () =>
            {
                // The grip is looked up among the right hand's active renderers by name.
                var hand = player.m_visEquipment.m_rightHand;
                var grip = hand.GetComponentsInChildren<MeshRenderer>()
                    .FirstOrDefault(r => r.name == "FefLSB_Grip" && r.gameObject.activeInHierarchy);
                Check(grip != null, "no grip in the right hand");
                float dist = Vector3.Distance(FefSwordHoldLive.GripCentre(grip), hand.position);
                Vector3 expect = FefLongswordBar.GripCentreInHand(h);
                // Only the distance from the hand bone is compared, not the direction, with a 20
                // mm allowance.
                float expectDist = new Vector3(expect.x, expect.y, expect.z).magnitude;
                Log($"  grip centre {dist:0.000} m from the hand bone, table says {expectDist:0.000} m");
                Check(Mathf.Abs(dist - expectDist) < 0.020f, $"grip centre {dist:0.000} m from the bone, expected {expectDist:0.000} m (joint scaled? see docs/sword-hand-clip.md)");

                // The gate's own live measurement, echoed so a run says what it saw, in
                // the same mm the gate uses.
                var paths = new List<string>();
                // Runs the same clip and joint thresholds as the cylinder test, against the live
                // finger joints, and fills `paths` with per-joint lines.
                bool grip10 = FefSwordHoldLive.GrippedSurface(player, paths, SelfTestClipMinMm, SelfTestJointMaxMm);
                foreach (string p in paths) Log(p);
                // The finger joints have to be around the grip, not through its surface.
                if (RaceModel.GripCurl)
                    Check(grip10, "the sword is not gripped by the hand: the finger joints are not around the grip (docs/sword-hand-clip.md, third core requirement)");
                else
                    Log($"  finger-grip measurement (not asserted, GripCurl off): gripped={grip10}");

                // The blade has to be in the hand too before the photos.
                hand.GetComponentsInChildren<MeshRenderer>().First(r => r.name == "FefLSB_Blade");
                // The camera positions are built from the body's forward and right and world up,
                // so the framing follows the player's facing.
                Transform body = player.transform;
                Vector3 fwd = body.forward;
                Vector3 right = body.right;
                Vector3 up = Vector3.up;
                // Two close-ups, from front-right and back-right, both aim at the grip centre.
                FefSelfTest180.Shot("LongswordBar_hand_close.jpg", hand.position + (fwd * 0.25f + right * 0.25f + up * 0.2f), FefSwordHoldLive.GripCentre(grip), 30f, 720, Dir, null);
                FefSelfTest180.Shot("LongswordBar_hand_close2.jpg", hand.position + (-fwd * 0.25f + right * 0.35f + up * 0.1f), FefSwordHoldLive.GripCentre(grip), 30f, 720, Dir, null);
                Vector3 chest = body.position + up * 1.1f;
                // The whole-body shot stands 2.6 m ahead and 1.3 m to the right, aimed just above
                // a point 1.1 m up the body.
                FefSelfTest180.Shot("LongswordBar_body.jpg", chest + fwd * 2.6f + right * 1.3f + up * 0.3f, chest + up * 0.1f, 42f, 720, Dir, null);
            }, 0.2f);

            // Set by the first-equip step and read after re-equip, so the unequip steps must stay
            // between them.
            Vector3 firstGrip = Vector3.zero;
            yield return Step("v348 grip centre in the hand frame (first equip)", () =>
            {
                var hand = player.m_visEquipment.m_rightHand;
                var grip = hand.GetComponentsInChildren<MeshRenderer>().First(r => r.name == "FefLSB_Grip" && r.gameObject.activeInHierarchy);
                // The grip is stored in hand-bone local coordinates, so only a slip relative to
                // the hand can change it, not the body's position.
                firstGrip = hand.InverseTransformPoint(FefSwordHoldLive.GripCentre(grip));
                Log($"  grip centre in the hand frame {firstGrip * 1000:F1} mm");
            }, 0.1f);

            // The same statement after unequip + re-equip: the grip must not slip.
            yield return Step("v348 unequip", () => player.UnequipItem(item, false), 1.5f);
            // Re-equips the same `item` instance rather than adding a new one.
            yield return Step("v348 re-equip", () => Check(player.EquipItem(item), "couldn't take it in hand again"), 2.5f);
            yield return Step("v348 re-equip: same grip place and still gripped", () =>
            {
                var hand = player.m_visEquipment.m_rightHand;
                var grip = hand.GetComponentsInChildren<MeshRenderer>()
                    .FirstOrDefault(r => r.name == "FefLSB_Grip" && r.gameObject.activeInHierarchy);
                Check(grip != null, "no grip in the right hand after re-equip");
                Vector3 g = hand.InverseTransformPoint(FefSwordHoldLive.GripCentre(grip));
                Log($"  after re-equip {g * 1000:F1} mm, moved {Vector3.Distance(g, firstGrip) * 1000:F1} mm");
                // The grip may move at most 3 mm in the hand frame between the two equips.
                Check(Vector3.Distance(g, firstGrip) < 0.003f, $"the grip moved {Vector3.Distance(g, firstGrip) * 1000:F1} mm in the hand after unequip + re-equip");
                var paths = new List<string>();
                bool grip10 = FefSwordHoldLive.GrippedSurface(player, paths, SelfTestClipMinMm, SelfTestJointMaxMm);
                foreach (string p in paths) Log(p);
                if (RaceModel.GripCurl)
                    Check(grip10, "after unequip + re-equip the sword is not gripped by the hand");
                else
                    Log($"  finger-grip measurement (not asserted, GripCurl off): gripped={grip10}");
            }, 0.2f);

            yield return Step("v348 put away", () =>
            {
                // If adding the item failed, `item` is still null and there is nothing to remove.
                if (item != null)
                {
                    player.UnequipItem(item, false);
                    player.GetInventory().RemoveItem(item);
                }
            }, 0.4f);
            // Ends the stage that "stage on player" started, appending its output to `stageOut`.
            var offIt = FefDevLoop.Run(new List<string> { "stage off" }, stageOut);
            while (offIt.MoveNext()) yield return offIt.Current;
        }
    }
}
