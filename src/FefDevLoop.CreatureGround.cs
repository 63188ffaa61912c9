/*
 * Debug console commands that inspect the creature held in LastSpawn and write their findings as
 * text lines into the caller's result list. CreatureGroundCmd logs the creature's held items and
 * speeds once. It then watches it for a few seconds, optionally driving it forward, and logs
 * ground contact, physics, animator and foot data about every half second. CreatureBaseCmd clears
 * the race override, waits briefly and lists which skinned renderers are still drawn. BaseLowestCm
 * bakes the posed mesh to measure how far its lowest vertex sits above a floor height.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace
{
    public static partial class FefDevLoop
    {
        /// <summary>
        /// Reads optional a[1] as the watch duration in seconds and a[2] as the mode; "idle" only
        /// observes, while any other mode disables AI and steers the creature forward. "run" and
        /// "walk" also set the matching gait flag, and any other word sets neither.
        /// </summary>
        static IEnumerator CreatureGroundCmd(string[] a, List<string> res)
        {
            var ci = CultureInfo.InvariantCulture;
            var go = LastSpawn;
            if (go == null) { res.Add("FAIL cground: nothing spawned"); yield break; }
            var ch = go.GetComponent<Character>();
            var an = go.GetComponentInChildren<Animator>(true);
            var rbm = go.GetComponent<FefRaceModelBody>();
            var h = go.GetComponent<Humanoid>();
            var v = go.GetComponent<VisEquipment>() ?? go.GetComponentInChildren<VisEquipment>(true);
            // Turns an item hash back into a readable name by scanning every ObjectDB item prefab
            // for a matching stable hash; 0 prints as "0", and an unknown hash or a missing
            // ObjectDB prints the raw number.
            Func<int, string> itemName = hh =>
            {
                if (hh == 0) return "0";
                var db = ObjectDB.instance;
                if (db != null)
                    foreach (var p in db.m_items)
                        if (p != null && p.name.GetStableHashCode() == hh) return p.name;
                return hh.ToString();
            };
            // The one-off snapshot line combines the Humanoid's equipped and default items with
            // the inventory, where a trailing "*" marks an equipped item.
            var sb = new StringBuilder("cground held " + go.name);
            if (h != null)
                sb.Append(" Humanoid.Right=" + (h.RightItem != null ? h.RightItem.m_shared.m_name : "null")
                    + " Left=" + (h.LeftItem != null ? h.LeftItem.m_shared.m_name : "null")
                    + " hiddenLeft=" + (h.m_hiddenLeftItem != null)
                    + " defaults=" + string.Join(",", h.m_defaultItems?.Select(g => g != null ? g.name : "null").ToArray() ?? new string[0])
                    + " inventory=" + string.Join(",", h.GetInventory().GetAllItems().Select(i => i.m_shared.m_name + (i.m_equipped ? "*" : "")).ToArray()));
            if (v != null)
            {
                // Compares the item hashes VisEquipment wants to show with the ones it currently
                // shows, so a lag between the two is visible.
                sb.Append(" vis.leftItem=" + itemName(v.m_leftItem) + " currentLeft=" + itemName(v.m_currentLeftItemHash)
                    + " leftBack=" + itemName(v.m_leftBackItem) + " currentRight=" + itemName(v.m_currentRightItemHash));
                // The networked values are read from the ZNetView beside the VisEquipment and
                // printed next to the local ones; "nozdo" means no view or no ZDO.
                var zdo = v.GetComponent<ZNetView>() != null ? v.GetComponent<ZNetView>().GetZDO() : null;
                sb.Append(" zdoLeft=" + (zdo != null ? itemName(zdo.GetInt(ZDOVars.s_leftItem, 0)) : "nozdo")
                    + " zdoRight=" + (zdo != null ? itemName(zdo.GetInt(ZDOVars.s_rightItem, 0)) : "nozdo"));
                // Only the X scale is printed, as local versus world (lossy) scale, which shows
                // whether a parent's scale shrinks or grows the held item.
                if (v.m_leftItemInstance != null)
                    sb.Append(" LEFTINST=" + v.m_leftItemInstance.name + " parent=" + v.m_leftItemInstance.transform.parent.name
                        + " local=" + v.m_leftItemInstance.transform.localScale.x.ToString("0.00", ci)
                        + " lossy=" + v.m_leftItemInstance.transform.lossyScale.x.ToString("0.00", ci));
                if (v.m_rightItemInstance != null)
                    sb.Append(" RIGHTINST=" + v.m_rightItemInstance.name + " parent=" + v.m_rightItemInstance.transform.parent.name
                        + " local=" + v.m_rightItemInstance.transform.localScale.x.ToString("0.00", ci)
                        + " lossy=" + v.m_rightItemInstance.transform.lossyScale.x.ToString("0.00", ci)
                        + " renderers=" + v.m_rightItemInstance.GetComponentsInChildren<Renderer>(true).Length);
            }
            // Base movement speeds are logged once, so later motion samples can be judged against
            // them.
            if (ch != null) sb.Append(" m_speed=" + ch.m_speed.ToString("0.00", ci) + " m_walkSpeed=" + ch.m_walkSpeed.ToString("0.00", ci) + " m_runSpeed=" + ch.m_runSpeed.ToString("0.00", ci));
            res.Add(sb.ToString());
            // secs comes from a[1] through F, with 4 as the fallback; with no argument it is 4.
            float secs = a.Length > 1 ? F(a[1], 4f) : 4f;
            string mode = a.Length > 2 ? a[2].ToLowerInvariant() : "idle";
            // The heading is captured once and flattened to the horizontal plane, so the creature
            // keeps going straight even if it turns or its forward vector tilts.
            var dir0 = go.transform.forward; dir0.y = 0f; dir0.Normalize();
            // AI components are switched off in driven modes so they cannot overwrite the move and
            // look direction set below.
            if (mode != "idle")
                foreach (var ai0 in go.GetComponents<BaseAI>()) ai0.enabled = false;
            float t0 = Time.realtimeSinceStartup, next = 0f;
            // The loop also stops early if the creature is destroyed, because Unity's null check
            // on a destroyed object returns true.
            while (go != null && Time.realtimeSinceStartup - t0 < secs)
            {
                if (ch != null && mode != "idle")
                {
                    // Inputs are reapplied every frame, since Character consumes them per update.
                    ch.SetLookDir(dir0, 0f);
                    ch.SetMoveDir(dir0);
                    ch.SetRun(mode == "run");
                    ch.SetWalk(mode == "walk");
                }
                yield return new WaitForEndOfFrame();
                // Throttles logging: next starts at 0, so the first sample comes after the first
                // frame. Later samples follow at 0.5 s steps. Because next is advanced by adding
                // rather than reset, a stall leaves it behind. For example, after a stall at t=1.8
                // with next=0.5, samples are taken on several consecutive frames until next passes
                // the elapsed time.
                if (Time.realtimeSinceStartup - t0 < next) continue;
                next += 0.5f;
                var m = new StringBuilder("cground " + go.name + " t=" + (Time.realtimeSinceStartup - t0).ToString("0.0", ci)
                    + " rootY=" + go.transform.position.y.ToString("0.000", ci)
                    + " stageY=" + (StageOn ? StagePos.y.ToString("0.000", ci) : "off")
                    + " scale=" + go.transform.lossyScale.x.ToString("0.00", ci));
                if (ch != null)
                {
                    // Samples ground state and the rigidbody's vertical velocity and
                    // kinematic/gravity flags, which together show whether the creature is
                    // falling, floating or held in place.
                    m.Append(" IsOnGround=" + ch.IsOnGround() + " lastGroundTouch="
                        + ch.m_lastGroundTouch.ToString("0.00", ci) + " vel=" + (ch.m_body != null ? ch.m_body.velocity.y.ToString("0.00", ci) : "nobody")
                        + " kin=" + (ch.m_body != null && ch.m_body.isKinematic)
                        + " grav=" + (ch.m_body != null && ch.m_body.useGravity));
                    var cap = ch.GetComponent<CapsuleCollider>();
                    // The capsule's world bottom can be compared with rootY and stageY to see
                    // whether the collider, not the root, is what touches the floor.
                    if (cap != null)
                        m.Append(" capsuleBottomY=" + cap.bounds.min.y.ToString("0.000", ci)
                            + " capH=" + cap.height.ToString("0.00", ci) + " capCenterY=" + cap.center.y.ToString("0.00", ci));
                    m.Append(" ai=" + string.Join(",", go.GetComponents<BaseAI>().Select(x => x.GetType().Name + (x.enabled ? "+" : "-")).ToArray()));
                }
                if (an != null)
                {
                    m.Append(" visual=" + an.transform.name + " localY=" + an.transform.localPosition.y.ToString("0.000", ci)
                        + " animEnabled=" + an.enabled.ToString()
                        + " speed=" + an.speed.ToString("0.0", ci));
                    // Animator queries are wrapped so that a failure is appended to the line
                    // instead of ending the coroutine.
                    try
                    {
                        // Each layer reports its first current clip (or "-") and how far that
                        // state has played as normalized time.
                        for (int layer = 0; layer < an.layerCount; layer++)
                        {
                            var clips = an.GetCurrentAnimatorClipInfo(layer);
                            m.Append(" L" + layer + "=" + (clips.Length > 0 && clips[0].clip != null ? clips[0].clip.name : "-")
                                + "@" + an.GetCurrentAnimatorStateInfo(layer).normalizedTime.ToString("0.00", ci));
                        }
                        // Only parameters whose lowercased names contain ground, fall, air, jump
                        // or speed, or are exactly flying or inwater, are printed, and only bool
                        // and float ones; int and trigger parameters are skipped.
                        foreach (var p in an.parameters)
                        {
                            var n = p.name.ToLowerInvariant();
                            bool relevant = n.Contains("ground") || n.Contains("fall") || n.Contains("air") || n.Contains("jump") || n.Contains("speed")
                                || n == "flying" || n == "inwater";
                            if (!relevant) continue;
                            if (p.type == AnimatorControllerParameterType.Bool) m.Append(" " + p.name + "=" + an.GetBool(p.name));
                            else if (p.type == AnimatorControllerParameterType.Float) m.Append(" " + p.name + "=" + an.GetFloat(p.name).ToString("0.00", ci));
                        }
                    }
                    catch (Exception e) { m.Append(" (anim failed " + e.Message + ")"); }
                }
                // The race body's current sole lift and foot lower/raise offsets are shown against
                // their maximums.
                if (rbm != null) m.Append(" SoleLift=[" + rbm.SoleLift + "] FootLower=" + rbm.FootLower.ToString("0.000", ci)
                    + " max " + rbm.FootLowerMax.ToString("0.000", ci)
                    + " FootRaise=" + rbm.FootRaise.ToString("0.000", ci) + " max " + rbm.FootRaiseMax.ToString("0.000", ci));
                float hl, hr; string hm;
                // Sole heights are printed only when CreatureSoles succeeds; the label says "root"
                // when SoleFloorY is NaN and "stage" otherwise.
                if (CreatureSoles(go, out hl, out hr, out hm, true))
                    m.Append(" soles(cm vs " + (float.IsNaN(SoleFloorY) ? "root" : "stage") + ") L " + hl.ToString("0.0", ci) + " R " + hr.ToString("0.0", ci));
                res.Add(m.ToString());
            }
            // Clearing the move direction stops the forward drive once the watch ends.
            if (ch != null && mode != "idle") ch.SetMoveDir(Vector3.zero);
            res.Add("ok cground");
        }

        /// <summary>
        /// Searches the whole hierarchy, inactive objects included, for the first transform named
        /// exactly "Hips"; returns null if there is none.
        /// </summary>
        static Transform HipsOf(GameObject go) { return go.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "Hips"); }

        /// <summary>Show the creature base (race body dropped).</summary>
        static IEnumerator CreatureBaseCmd(List<string> res)
        {
            var go = LastSpawn;
            if (go == null) { res.Add("FAIL cbase: nothing spawned"); yield break; }
            var rbm = go.GetComponent<FefRaceModelBody>();
            if (rbm == null) { res.Add("FAIL cbase: no race body on it"); yield break; }
            // Setting RaceOverride to null is what drops the race body, as the result message
            // reports.
            rbm.RaceOverride = null;
            foreach (var ai0 in go.GetComponents<BaseAI>()) ai0.enabled = false;
            // Waits 1.5 s of real time, one frame at a time, so the renderer and hips check sees
            // the state after the drop has run for several frames.
            float t0 = Time.realtimeSinceStartup;
            while (Time.realtimeSinceStartup - t0 < 1.5f)
                yield return null;
            // Counts a renderer as drawn only if it is enabled and has a mesh; inactive children
            // are included in the search.
            var drawn = go.GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(r => r.enabled && r.sharedMesh != null).Select(r => r.name).ToArray();
            res.Add("ok cbase: race body dropped, drawn skinned renderers [" + string.Join(",", drawn)
                + "], hips local " + (HipsOf(go) != null ? HipsOf(go).localPosition.ToString("F4") : "none"));
        }


        /// <summary>
        /// Lowest baked vertex of the drawn skinned renderer with the most bones, in centimetres
        /// above the given floor; 9999 when there is none.
        /// </summary>
        static float BaseLowestCm(GameObject go, float floor)
        {
            // Picks the enabled skinned renderer with the most bones, taken to be the main body
            // mesh.
            var rend = go.GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(r => r != null && r.enabled && r.sharedMesh != null).OrderByDescending(r => r.bones.Length).FirstOrDefault();
            if (rend == null) return 9999f;
            // The renderer's off-screen update setting is saved, forced on for the bake, and
            // restored afterwards.
            bool uwo = rend.updateWhenOffscreen;
            rend.updateWhenOffscreen = true;
            // BakeMesh with useScale true captures the current animated pose in the renderer's
            // local space; TransformPoint then moves each vertex into world space.
            var baked = new Mesh(); rend.BakeMesh(baked, true);
            var verts = new List<Vector3>(); baked.GetVertices(verts);
            float lo = 9999f;
            // Height is measured in centimetres from the floor, so a vertex at world y 0.12 over
            // floor 0.10 gives 2.0, and one below the floor gives a negative value; a mesh with no
            // vertices stays at 9999.
            foreach (var v in verts) lo = Mathf.Min(lo, (rend.transform.TransformPoint(v).y - floor) * 100f);
            // The temporary baked mesh is destroyed so each call does not leave a mesh asset
            // behind.
            UnityEngine.Object.Destroy(baked);
            rend.updateWhenOffscreen = uwo;
            return lo;
        }
    }
}
