/*
 * Two coroutine console commands that append status lines to a shared result list and end with an
 * "ok" or "FAIL" line. VisDump waits for the end of the frame, then walks the local player's
 * active renderers, reads or bakes each mesh, and writes one text file of player-relative
 * vertices, first-bone weights, optional UVs and per-submesh triangles. CycleStride takes the
 * subject out of AI or input control, optionally places it on the stage, and drives it forward
 * every frame. After a warm-up it latches onto the animator's base-layer cycle and photographs n
 * evenly spaced phases. Its finally block stops the drive and re-enables the player controller on
 * normal exit and on any yield break inside the loop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using Jotunn;
using Jotunn.Managers;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace FairyRace;

public static partial class FefDevLoop
{
    // Dump the player's stance as data, not pictures: every renderer's vertices relative to the player position, the triangles, and the material and texture names.
    // Args: visdump [path].
    private static IEnumerator VisDump(Player p, string[] a, List<string> res)
    {
        // Bails out before any waiting, so the result list then holds only this FAIL line.
        if (p == null) { res.Add("FAIL no local player"); yield break; }
        var ci = CultureInfo.InvariantCulture;
        // a[0] is the command word, so the optional path is the second token; a relative path
        // resolves against the process working directory.
        var path = a.Length > 1 ? a[1] : "visdump.txt";
        string V(Vector3 v) => NumVec(v, ci);
        string G(float f) => Num(f, ci);
        // Lets this frame's animation and skinning finish before the meshes are baked and read.
        yield return new WaitForEndOfFrame();
        var sb = new StringBuilder();
        // Position, forward and right are recorded so the player-relative vertices can be
        // re-expressed in the player's own frame.
        sb.Append("# visdump 2 (vertices relative to the player position) pos ").Append(V(p.transform.position)).Append(" fwd ").Append(V(p.transform.forward)).Append(" right ").Append(V(p.transform.right)).Append('\n');
        // Counts only renderers actually written; it numbers each "r" record and is the total in
        // the final message.
        int di = 0;
        // Passing false leaves out inactive children, and the next line also drops disabled
        // renderers.
        foreach (var r in p.GetComponentsInChildren<Renderer>(false))
        {
            if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
            Mesh mesh = null;
            Vector3[] verts = null;
            string[] bones = null;
            BoneWeight[] weights = null;
            bool temp = false;
            // A worn item on the body is a SkinnedMeshRenderer, with a skeleton we can resolve.
            if (r is SkinnedMeshRenderer skin)
            {
                if (skin.sharedMesh == null) continue;
                mesh = new Mesh();
                // The baked mesh holds the current pose in the renderer's local space with scale
                // applied; TransformPoint then maps it to world space. Example: local (0,1,0),
                // renderer at (10,0,5) unrotated, player at (10,0,4) gives (0,1,1).
                skin.BakeMesh(mesh, true);
                // Marks the baked mesh as created here so it is destroyed after use; shared meshes
                // are never destroyed.
                temp = true;
                var local = mesh.vertices;
                verts = new Vector3[local.Length];
                for (int i = 0; i < local.Length; i++) verts[i] = r.transform.TransformPoint(local[i]) - p.transform.position;
                var bs = skin.bones;
                bones = new string[bs.Length];
                // Null bone slots become "-" so the bones line keeps one token per index and
                // boneIndex0 still points at the right name.
                for (int i = 0; i < bs.Length; i++) bones[i] = bs[i] != null ? bs[i].name : "-";
                // The weights are per source vertex and BakeMesh keeps that order, so a vertex resolves to its first skeleton bone.
                if (skin.sharedMesh.vertexCount == local.Length) weights = skin.sharedMesh.boneWeights;
            }
            else if (r is MeshRenderer)
            {
                var mf = r.GetComponent<MeshFilter>();
                // Only meshes that scripts can read are dumped.
                if (mf == null || mf.sharedMesh == null || !mf.sharedMesh.isReadable) continue;
                mesh = mf.sharedMesh;
                var local = mesh.vertices;
                verts = new Vector3[local.Length];
                var m = r.transform.localToWorldMatrix;
                // MultiplyPoint3x4 with localToWorldMatrix gives the same world point as
                // TransformPoint.
                for (int i = 0; i < local.Length; i++) verts[i] = m.MultiplyPoint3x4(local[i]) - p.transform.position;
            }
            else continue;
            // Other renderer types, such as particle or line renderers, reach the else branch
            // above and are skipped.
            var mats = r.sharedMaterials;
            var mb = new StringBuilder();
            // Materials are joined by '|' as name@texture, with spaces turned into '_' so each
            // record stays space-separated; a null material is "-". Example: "Body Mat" with
            // texture "skin" plus a null slot gives "Body_Mat@skin|-".
            foreach (var m0 in mats) { if (mb.Length > 0) mb.Append('|'); mb.Append(m0 != null ? m0.name.Replace(' ', '_') : "-"); if (m0 != null && m0.mainTexture != null) mb.Append('@').Append(m0.mainTexture.name.Replace(' ', '_')); }
            // The renderer's name alone is ambiguous, so the label climbs up to three parents.
            var label = r.name;
            var anc = r.transform.parent;
            // Example: a renderer "Mesh" with ancestors A, B, C, D going upward gets the label
            // "C/B/A/Mesh".
            for (int up = 0; up < 3 && anc != null; up++, anc = anc.parent) label = anc.name + "/" + label;
            // Record layout: "r", index, label, skin or mesh, materials, vertex count; the v, u
            // and t lines that follow belong to this record.
            sb.Append("r ").Append(di++).Append(' ').Append(label.Replace(' ', '_')).Append(' ').Append(r is SkinnedMeshRenderer ? "skin" : "mesh").Append(' ').Append(mb.Length > 0 ? mb.ToString() : "-").Append(" verts ").Append(verts.Length).Append('\n');
            if (bones != null) sb.Append("bones ").Append(string.Join(" ", bones)).Append('\n');
            for (int i = 0; i < verts.Length; i++)
            {
                sb.Append("v ").Append(V(verts[i]));
                // Only when weights are present, each v line carries the first bone index, which
                // indexes the bones line above, and that bone's weight.
                if (weights != null && i < weights.Length) { var w = weights[i]; sb.Append(' ').Append(w.boneIndex0).Append(' ').Append(G(w.weight0)); }
                sb.Append('\n');
            }
            // UVs are written only for the renderer named FEF_Skin, and only when their count
            // equals the vertex count, so u lines pair one-to-one with v lines.
            if (r.name == "FEF_Skin" && r is SkinnedMeshRenderer sk)
            {
                var uv = sk.sharedMesh.uv;
                if (uv != null && uv.Length == verts.Length)
                {
                    for (int i = 0; i < uv.Length; i++) sb.Append("u ").Append(G(uv[i].x)).Append(' ').Append(G(uv[i].y)).Append('\n');
                }
            }
            for (int sm = 0; sm < mesh.subMeshCount; sm++)
            {
                var tris = mesh.GetTriangles(sm);
                // Triangle indices count from 0 within this record's vertices; the i + 2 guard
                // drops a trailing incomplete triple.
                for (int i = 0; i + 2 < tris.Length; i += 3) sb.Append("t ").Append(sm).Append(' ').Append(tris[i]).Append(' ').Append(tris[i + 1]).Append(' ').Append(tris[i + 2]).Append('\n');
            }
            if (temp) UnityEngine.Object.Destroy(mesh);
        }
        // The whole dump is written in one call after all renderers; if the write throws, no
        // result line is added.
        File.WriteAllText(path, sb.ToString());
        // Size is the character count divided by 1024 with integer division, e.g. 5000 characters
        // report 4 KB.
        res.Add("ok visdump " + di + " renderer(s) -> " + path + " (" + sb.Length / 1024 + " KB)");
    }

    // Drive a creature along one direction and photograph it at n evenly spaced phases of its stride cycle.
    // Args: cstride <tag> [side|front|back|top] [player] [ground] [run] [n=8] [warm=1.6] [cam=1].
    private static IEnumerator CycleStride(Player p, string[] a, List<string> res)
    {
        var ci = CultureInfo.InvariantCulture;
        if (p == null || a.Length < 2) { res.Add("FAIL cstride <tag> [side|front] [player] [n=8] [warm=1.6]"); yield break; }
        var tag = a[1];
        // Flag tokens may appear anywhere after the tag, in any order and any case.
        var player = a.Skip(2).Any(x => x.Equals("player", StringComparison.OrdinalIgnoreCase));
        var front = a.Skip(2).Any(x => x.Equals("front", StringComparison.OrdinalIgnoreCase));
        var back = a.Skip(2).Any(x => x.Equals("back", StringComparison.OrdinalIgnoreCase));
        int n = 8; float warm = 1.6f;
        foreach (var x in a.Skip(2))
        {
            // A failed TryParse sets its output to 0: a bad n is then clamped up to 2, and a bad
            // warm leaves no warm-up.
            if (x.StartsWith("n=", StringComparison.OrdinalIgnoreCase)) int.TryParse(x.Substring(2), NumberStyles.Integer, ci, out n);
            if (x.StartsWith("warm=", StringComparison.OrdinalIgnoreCase)) float.TryParse(x.Substring(5), NumberStyles.Float, ci, out warm);
        }
        // cam=<K> scales the camera offset: at 1 the camera sits 4.4 m out and 0.35 m up, looking at a point 0.95 m above the floor.
        float cam = 1f;
        // A bad cam value likewise becomes 0, which collapses the camera onto its look point.
        foreach (var x in a.Skip(2)) if (x.StartsWith("cam=", StringComparison.OrdinalIgnoreCase)) float.TryParse(x.Substring(4), NumberStyles.Float, ci, out cam);
        // Example: n=40 becomes 16 and n=1 becomes 2.
        n = Mathf.Clamp(n, 2, 16);
        var target = player ? p.gameObject : LastSpawn;
        if (target == null) { res.Add("FAIL cstride: spawn a creature first (or `player`)"); yield break; }
        var ch = target.GetComponent<Character>();
        var anim = player ? p.m_animator : target.GetComponentInChildren<Animator>(true);
        if (ch == null || anim == null) { res.Add("FAIL cstride: no Character or Animator"); yield break; }
        // AI components are switched off so they do not compete with the drive, and they stay off
        // afterward.
        if (!player) foreach (var ai in target.GetComponents<BaseAI>()) ai.enabled = false;
        if (!player)
        {
            // `ground` token: clearing m_flying lets a flying creature walk on the floor.
            if (a.Skip(2).Any(x => x.Equals("ground", StringComparison.OrdinalIgnoreCase))) { ch.m_flying = false; res.Add("  ground token: m_flying cleared so the walk clip plays on the floor (dragon2)"); }
        }
        var pc = player ? target.GetComponent<PlayerController>() : null;
        // Input is disabled so it cannot override the scripted drive; the finally block turns it
        // back on.
        if (pc != null) pc.enabled = false;
        if (player)
        {
            // A kinematic player body is released before it is driven.
            var body = target.GetComponent<Rigidbody>();
            if (body != null && body.isKinematic) { body.isKinematic = false; res.Add("  player body was kinematic: released"); }
        }
        if (StageOn) res.Add(ClearStageLitter(target));
        var dir = Vector3.forward;
        // Placement: start back along the path by the distance covered during warm-up, plus 0.8 m.
        float spd = player ? ch.m_walkSpeed : ch.m_speed;
        // Example: warm 1.6 and speed 2 give 1.6 * 2 + 0.8 = 4.0 m back; a speed of 0.5 is raised
        // to 1, giving 2.4 m.
        float back0 = warm * Mathf.Max(1f, spd) + 0.8f;
        // The rigidbody is moved and stopped too, so physics starts from the new spot at rest.
        if (StageOn) { target.transform.position = StagePos + Vector3.up * 0.05f - dir * back0; var bd = target.GetComponent<Rigidbody>(); if (bd != null) { bd.position = target.transform.position; bd.velocity = Vector3.zero; } }
        target.transform.rotation = Quaternion.LookRotation(dir, Vector3.up);
        ch.SetLookDir(dir, 0f);
        // Half a second for the placement and facing to settle before bones are read.
        yield return new WaitForSeconds(0.5f);
        // Bones not found come back null and print as "-" in the photo lines.
        var smr = DrawnBody(target);
        Transform Bone(string nm) => BoneByName(smr, nm);
        var hips = Bone("Hips");
        var tLh = Bone("LeftHand"); var tRh = Bone("RightHand"); var tLf = Bone("LeftFoot"); var tRf = Bone("RightFoot");
        var tLt = Bone("LeftToeBase"); var tRt = Bone("RightToeBase");
        float floor = StageOn ? StagePos.y : target.transform.position.y;
        res.Add("cstride subject " + (player ? "player" : target.name) + " " + (front ? "front" : "side") + ", n " + n + ", m_speed " + ch.m_speed.ToString("0.00", ci) + " m_walkSpeed " + ch.m_walkSpeed.ToString("0.00", ci) + " m_runSpeed " + ch.m_runSpeed.ToString("0.00", ci) + ", body " + (smr != null ? smr.name : "none"));
        float t0 = Time.time;
        bool ended = false;
        int frame = 0;
        float cycleStart = -1f;
        int cycleHash = 0;
        try
        {
            // Everything, warm-up included, must fit in warm + 8 seconds, e.g. 9.6 s for the
            // default warm-up; running out early leaves fewer than n photos.
            while (Time.time - t0 < warm + 8f && frame < n)
            {
                // The subject can be destroyed mid-run.
                if (target == null) { res.Add("FAIL cstride: the subject was destroyed"); yield break; }
                // The drive is reissued every frame, warm-up included.
                ch.SetLookDir(dir, 0f);
                ch.SetMoveDir(dir);
                ch.SetRun(a.Skip(2).Any(x => x.Equals("run", StringComparison.OrdinalIgnoreCase)));
                ch.SetWalk(player);
                // For the player, controls carry forward movement with every action flag false,
                // and walking is then forced on.
                if (player) { p.SetControls(Vector3.forward, false, false, false, false, false, false, false, false, false, false, false); ch.SetWalk(true); }
                yield return new WaitForEndOfFrame();
                if (Time.time - t0 < warm) continue;
                // On the first frame after warm-up only, a one-time diagnostic dump goes to the
                // result list.
                if (!ended)
                {
                    ended = true;
                    var body = target.GetComponent<Rigidbody>();
                    res.Add("  state: CanMove " + ch.CanMove() + " InCutscene " + ch.InCutscene() + " OnGround " + ch.IsOnGround() + " Encumbered " + ch.IsEncumbered() + " Attached " + ch.IsAttached() + " kinematic " + (body != null && body.isKinematic) + " pos " + target.transform.position.ToString("0.0"));
                    // An unmoving creature is either a disabled locomotion branch or a zero drive value: name both, so the next failure reports which.
                    if (!player && body != null)
                        res.Add("  drive: constraints " + body.constraints + " mass " + body.mass.ToString("0.#", ci) + " drag " + body.linearDamping.ToString("0.##", ci) + " gravity " + body.useGravity + " sleeping " + body.IsSleeping() + " linVel " + body.linearVelocity.ToString("0.00") + " m_moveDir " + ch.m_moveDir.ToString("0.00") + " m_currentVel " + ch.m_currentVel.ToString("0.00") + " m_acceleration " + ch.m_acceleration.ToString("0.##", ci) + " flying " + ch.IsFlying() + " swimming " + ch.IsSwimming() + " staggering " + ch.IsStaggering() + " tamed " + ch.IsTamed() + " budget " + (FefTurnBudget.Of(ch) != null) + " animSpeed " + anim.speed.ToString("0.##", ci) + " rootMotion " + anim.applyRootMotion + " behaviours " + string.Join(",", target.GetComponents<MonoBehaviour>().Select(m => m == null ? "null" : m.GetType().Name + (m.enabled ? "" : "(off)"))));
                    for (int li = 0; li < anim.layerCount; li++)
                    {
                        var clipInfo = anim.GetCurrentAnimatorClipInfo(li);
                        // Each clip prints as name, a "*weight" suffix when its weight is below 1,
                        // then its apparent speed.
                        res.Add("  layer " + li + " '" + anim.GetLayerName(li) + "' weight " + anim.GetLayerWeight(li).ToString("0.00", ci) + " clips " + string.Join(",", clipInfo.Select(c => c.clip.name + (c.weight < 1f ? "*" + c.weight.ToString("0.00", ci) : "") + ":" + c.clip.apparentSpeed.ToString("0.00", ci))));
                    }
                    res.Add("  speed " + ch.GetVelocity().magnitude.ToString("0.00", ci) + " m/s, forward_speed " + (anim.parameters.Any(q => q.name == "forward_speed") ? anim.GetFloat("forward_speed").ToString("0.00", ci) : "-"));
                }
                var st = anim.GetCurrentAnimatorStateInfo(0);
                // Frames in a transition are skipped because their state info mixes two states.
                if (anim.IsInTransition(0)) continue;
                // Latch the cycle start on the current state; a change of state restarts it.
                if (cycleStart < 0f || st.fullPathHash != cycleHash)
                {
                    // Start at the next whole cycle.
                    cycleStart = Mathf.Floor(st.normalizedTime) + 1f; cycleHash = st.fullPathHash;
                    continue;
                }
                // Frame k is taken once normalizedTime reaches cycleStart + k/n. Example: latched
                // at 2.3, cycleStart is 3, and with n 8 shots fall at 3.0, 3.125 and so on up to
                // 3.875; a state change re-latches but keeps the frame count.
                if (st.normalizedTime < cycleStart + frame / (float)n) continue;
                var off = target.transform.position;
                // The subject's flat forward and right frame the camera.
                var fwd = target.transform.forward; fwd.y = 0f; fwd.Normalize();
                // Hand ahead of the hips along fwd in cm, and the lower of two bones above the floor in cm.
                string AheadOfHips(Transform t) => t == null || hips == null ? "-" : (Vector3.Dot(t.position - hips.position, fwd) * 100f).ToString("0", ci);
                string FootLow(Transform b1, Transform b2) { float y = Mathf.Min(b1 != null ? b1.position.y : 9999f, b2 != null ? b2.position.y : 9999f); return y > 9000f ? "-" : ((y - floor) * 100f).ToString("0.0", ci); }
                // Cross(up, fwd) points to the subject's right; for fwd (0,0,1) it is (1,0,0).
                var camRight = Vector3.Cross(Vector3.up, fwd);
                // `top`: look down on the floor point from 4.4 m above, set slightly behind.
                var look = new Vector3(off.x, floor, off.z) + Vector3.up * 0.95f * cam;
                bool dome = a.Skip(2).Any(x_ => x_.Equals("top", StringComparison.OrdinalIgnoreCase));
                if (dome) look = new Vector3(off.x, floor, off.z);
                // front puts the camera ahead of the subject, back behind it, otherwise on its
                // right side. Example: with cam 1 the look point is 0.95 m above the floor and the
                // camera sits 4.4 m out at 1.30 m.
                var camTarget = look + (front ? fwd : back ? -fwd : camRight) * 4.4f * cam + Vector3.up * 0.35f * cam;
                // In top view the 0.3 m setback is not scaled by cam.
                if (dome) camTarget = look + Vector3.up * 4.4f * cam - fwd * 0.3f;
                // Photos are numbered from 1: tag_s1.jpg up to tag_sN.jpg.
                FefSelfTest180.Shot(tag + "_s" + (frame + 1) + ".jpg", camTarget, look, 32f, PhotoPx, PhotoDir);
                // Phase is normalizedTime minus cycleStart, e.g. 0.125 for the second of eight
                // shots.
                res.Add("photo " + Path.Combine(PhotoDir, tag + "_s" + (frame + 1) + ".jpg") + " phase " + (st.normalizedTime - cycleStart).ToString("0.00", ci) + " hands fwd of hips L " + AheadOfHips(tLh) + " R " + AheadOfHips(tRh) + " cm, foot low L " + FootLow(tLf, tLt) + " R " + FootLow(tRf, tRt) + " cm (ankle/toe bones) | speed " + ch.GetVelocity().magnitude.ToString("0.00", ci) + " running " + ch.IsRunning() + " walking " + ch.IsWalking() + " grounded " + ch.IsOnGround() + " pos " + target.transform.position.ToString("0.0") + " fwdspeed " + (anim.parameters.Any(q => q.name == "forward_speed") ? anim.GetFloat("forward_speed").ToString("0.00", ci) : "-"));
                frame++;
            }
        }
        finally
        {
            // cleanup: stop the drive and give the player back its controller
            if (ch != null) { ch.SetMoveDir(Vector3.zero); ch.SetWalk(false); }
            if (pc != null) pc.enabled = true;
        }
        // Success needs all n photos; a timeout or a missing stride cycle reports how many were
        // taken.
        res.Add(frame == n ? "ok cstride " + tag + " " + n + " photos" : "FAIL cstride: " + frame + " of " + n + " photos (no stride phase)");
    }
}
