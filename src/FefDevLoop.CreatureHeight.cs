/*
 * Diagnostic commands for creature size and arm pose, each appending plain text lines to a shared
 * result list. LogArmTwist compares each arm bone's current local rotation with the one rebuilt
 * from the mesh bindposes, and splits both into twist and swing about the bone's long axis.
 * BakedWorldExtent skins every active skinned vertex on the CPU to find the lowest and highest
 * world Y. CreatureHeightTrue and HeightLine build on that extent and fall back to
 * FefCreatureModels.WorldHeight. CreatureHeightCmd and BoneLinesCmd are coroutines that act on
 * LastSpawn or the player, and BoneLinesCmd draws bone chains with one static material created on
 * first use.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    public static partial class FefDevLoop
    {
        // Per arm bone of the drawn body: its rotation away from the bind pose, split into twist about the
        // bone's long axis (towards its child) and the swing left over, next to the same split of the bind itself.
        static void LogArmTwist(SkinnedMeshRenderer smr, string tag, List<string> res)
        {
            // Any exception becomes one "error" line in res, so a broken rig does not abort the
            // command that called this.
            try
            {
                if (smr == null || smr.sharedMesh == null) { res.Add("armtwist " + tag + ": no drawn body"); return; }
                CultureInfo ci = CultureInfo.InvariantCulture;
                Transform[] bones = smr.bones;
                // A bindpose maps mesh space into the bone's space at bind time, so its inverse
                // maps the bone into mesh space.
                Matrix4x4[] bp = smr.sharedMesh.bindposes;
                // Matches by reference against the renderer's own bone array, returning -1 for a
                // transform the mesh is not skinned to.
                int Idx(Transform tr)
                {
                    for (int i = 0; i < bones.Length; i++) if (bones[i] == tr) return i;
                    return -1;
                }
                // Rebuilds the bone's bind rotation from the inverted bindpose: column 2 is its
                // forward (z) axis and column 1 its up (y) axis.
                Quaternion BindRot(int i) => Quaternion.LookRotation(bp[i].inverse.GetColumn(2), bp[i].inverse.GetColumn(1));
                // q and -q are the same rotation; keeping w non-negative makes the vector part
                // point along the short-way axis, so the sign test in SignedAngle is consistent.
                Quaternion Positive(Quaternion qt) => qt.w < 0f ? new Quaternion(-qt.x, -qt.y, -qt.z, -qt.w) : qt;
                // Swing-twist split: project the vector part onto the unit axis, keep w,
                // renormalise. A 90° turn about the axis, (0.707·axis, 0.707), comes back
                // unchanged, while a pure swing at right angles gives d = 0 and becomes identity.
                Quaternion TwistOf(Quaternion rot, Vector3 ax)
                {
                    float d = Vector3.Dot(new Vector3(rot.x, rot.y, rot.z), ax);
                    Quaternion tw = new Quaternion(ax.x * d, ax.y * d, ax.z * d, rot.w);
                    float len = Mathf.Sqrt(tw.x * tw.x + tw.y * tw.y + tw.z * tw.z + tw.w * tw.w);
                    // With near-zero length, for example a 180° swing perpendicular to the axis (w
                    // = 0, d = 0), the twist is reported as identity.
                    return len > 1e-06f ? new Quaternion(tw.x / len, tw.y / len, tw.z / len, tw.w / len) : Quaternion.identity;
                }
                // Quaternion.Angle is unsigned (0 to 180); the sign comes from whether the
                // rotation's vector part points along or against the axis, so a 30° twist the
                // other way reads -30.
                float SignedAngle(Quaternion rot, Vector3 ax) => Quaternion.Angle(Quaternion.identity, rot) * (Vector3.Dot(new Vector3(rot.x, rot.y, rot.z), ax) < 0f ? -1f : 1f);

                // Right side first, four segments each, giving up to eight bones, each logged as
                // an armpos line and an armtwist line.
                foreach (string side in new string[] { "Right", "Left" })
                {
                    foreach (string seg in new string[] { "Shoulder", "Arm", "ForeArm", "Hand" })
                    {
                        string name = side + seg;
                        int bi = -1;
                        // Takes the first bone in the skinned array whose name matches exactly.
                        for (int i = 0; i < bones.Length; i++)
                            if (bones[i] != null && bones[i].name == name) { bi = i; break; }
                        if (bi < 0) { res.Add("armtwist " + tag + " " + name + ": not in the drawn body's bones"); continue; }
                        Transform bone = bones[bi];
                        int pi = Idx(bone.parent);
                        // The parent's bindpose is needed to turn bind rotations into a local one,
                        // so a parent outside the skin array cannot be measured.
                        if (pi < 0) { res.Add("armtwist " + tag + " " + name + ": parent not skinned"); continue; }
                        // Bind rotation of the bone relative to its parent, the same frame as
                        // Transform.localRotation.
                        Quaternion bindLocal = Quaternion.Inverse(BindRot(pi)) * BindRot(bi);
                        // localRotation = bindLocal * delta, so delta is the pose change applied
                        // in the bone's own bind frame.
                        Quaternion delta = Positive(Quaternion.Inverse(bindLocal) * bone.localRotation);
                        // The long axis runs to the middle finger for the hand, to the first child otherwise.
                        Transform child = null;
                        // For the hand a child named with Middle1 wins; otherwise, and as a
                        // fallback, the first child is used.
                        for (int c = 0; c < bone.childCount; c++)
                        {
                            Transform ch = bone.GetChild(c);
                            if (seg == "Hand" && ch.name.Contains("Middle1")) { child = ch; break; }
                            if (child == null) child = ch;
                        }
                        if (child == null) { res.Add("armtwist " + tag + " " + name + ": no child for the long axis"); continue; }
                        // The long axis is in the bone's local space; a child sitting at the
                        // bone's origin gives a zero axis and so an identity twist.
                        Vector3 axis = child.localPosition.normalized;
                        Quaternion twist = TwistOf(delta, axis);
                        // The bind rotation itself is split about the same axis, so bindtwist and
                        // bindswing show how the bind already differs from the parent's frame.
                        Quaternion bindRel = Positive(bindLocal);
                        Quaternion bindTwist = TwistOf(bindRel, axis);
                        float bindTwistDeg = SignedAngle(bindTwist, axis);
                        float bindSwingDeg = Quaternion.Angle(Quaternion.identity, bindRel * Quaternion.Inverse(bindTwist));
                        Quaternion swing = delta * Quaternion.Inverse(twist);
                        // DeltaAngle keeps the twist in the -180..180 range.
                        float twistDeg = Mathf.DeltaAngle(0f, SignedAngle(twist, axis));
                        float swingDeg = Quaternion.Angle(Quaternion.identity, swing);
                        // Positions are given in the hierarchy root's local space, and the root's
                        // Y scale is printed so the metres can be read back against world size.
                        Transform rt = smr.transform.root;
                        Vector3 P(Transform tr) => rt.InverseTransformPoint(tr.position);
                        res.Add("armpos " + tag + " " + name + ": root-local (x right, y up, z fwd, m) bone " + P(bone).ToString("F3")
                            + " child " + P(child).ToString("F3") + " axis " + axis.ToString("F3") + " rootScale " + rt.lossyScale.y.ToString("F3", ci));
                        // The renderer's parent name identifies which body was measured; a missing
                        // parent concatenates as an empty string.
                        res.Add("armtwist " + tag + " " + smr.transform.parent?.name + " " + name + ": twist " + twistDeg.ToString("0.0", ci)
                            + " swing " + swingDeg.ToString("0.0", ci) + " bindtwist " + bindTwistDeg.ToString("0.0", ci) + " bindswing " + bindSwingDeg.ToString("0.0", ci)
                            + " (delta xyz " + delta.x.ToString("0.000", ci) + " " + delta.y.ToString("0.000", ci) + " " + delta.z.ToString("0.000", ci) + ", axis " + child.name + ")");
                    }
                }
            }
            catch (Exception e)
            {
                res.Add("armtwist " + tag + " error: " + e.Message);
            }
        }

        static SkinnedMeshRenderer DrawnBody(GameObject go)
        {
            // Searches inactive children too but keeps only enabled, active renderers with a mesh
            // under a parent whose name starts with "FEF_", and takes the one with most vertices.
            SkinnedMeshRenderer b = go.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                .Where(r => r != null && r.enabled && r.gameObject.activeInHierarchy
                            && r.sharedMesh != null && r.transform.parent != null && r.transform.parent.name.StartsWith("FEF_"))
                .OrderByDescending(r => r.sharedMesh.vertexCount).FirstOrDefault();
            if (b != null) return b;
            // Without such a renderer, falls back to the VisEquipment body model on the object or
            // any child.
            VisEquipment vis = go.GetComponent<VisEquipment>() ?? go.GetComponentInChildren<VisEquipment>(true);
            return vis != null ? vis.m_bodyModel : null;
        }

        // Lowest baked foot vertex on each side of the subject, in cm above the given floor height.
        static void LowestFeet(SkinnedMeshRenderer smr, Transform subject, float floor, out float leftCm, out float rightCm)
        {
            // 9999 stays on a side that has no foot vertex, and on both when there is no body.
            leftCm = rightCm = 9999f;
            if (smr == null || smr.sharedMesh == null) return;
            // The renderer's offscreen setting is forced on for the bake and restored at the end.
            bool prev = smr.updateWhenOffscreen; smr.updateWhenOffscreen = true;
            Mesh baked = new Mesh();
            // The baked vertices are taken to world space with the renderer's transform below.
            smr.BakeMesh(baked, true);
            List<Vector3> verts = new List<Vector3>();
            baked.GetVertices(verts);
            bool[] foot = FootVertices(smr);
            for (int v = 0; v < verts.Count; v++)
            {
                // Only vertices flagged by FootVertices count; indices past the end of that mask
                // are skipped.
                if (v >= foot.Length || !foot[v]) continue;
                Vector3 world = smr.transform.TransformPoint(verts[v]);
                // Example: a vertex 0.034 m above a floor of 0 gives 3.4 cm.
                float cm = (world.y - floor) * 100f;
                // A negative projection on the subject's right vector counts the vertex as left
                // foot, anything else as right.
                if (Vector3.Dot(world - subject.position, subject.right) < 0f) leftCm = Mathf.Min(leftCm, cm);
                else rightCm = Mathf.Min(rightCm, cm);
            }
            // The temporary baked mesh is destroyed here, once it has been read.
            UnityEngine.Object.Destroy(baked);
            smr.updateWhenOffscreen = prev;
        }

        // Where the drawn skin actually hangs, lowest and highest world point, skinned the same way the engine skins it. The mesh
        // local bounds ride the bind pose and say nothing about this.
        internal static bool BakedWorldExtent(GameObject go, out float minY, out float maxY, out string biggest, out int renderers)
        {
            // Sentinels: any real vertex lowers minY and raises maxY on first contact.
            minY = float.MaxValue; maxY = float.MinValue; biggest = "none"; renderers = 0; int biggestN = 0;
            // Passing false visits only active children.
            foreach (SkinnedMeshRenderer smr in go.GetComponentsInChildren<SkinnedMeshRenderer>(false))
            {
                if (smr == null || !smr.enabled || smr.sharedMesh == null || !smr.gameObject.activeInHierarchy) continue;
                bool prev = smr.updateWhenOffscreen; smr.updateWhenOffscreen = true;
                Mesh m = smr.sharedMesh; Vector3[] verts = m.vertices; BoneWeight[] weights = m.boneWeights; Matrix4x4[] binds = m.bindposes; Transform[] bones = smr.bones;
                smr.updateWhenOffscreen = prev;
                // Skips meshes with no vertices, with no bones, or whose bone weights do not match
                // the vertex count one to one.
                if (verts.Length == 0 || weights.Length != verts.Length || bones.Length == 0) continue;
                renderers++;
                Matrix4x4[] skin = new Matrix4x4[bones.Length];
                // bone.localToWorld * bindpose takes a bind-pose mesh vertex straight to world
                // space, the usual linear-blend skinning matrix; a null bone uses identity.
                for (int b = 0; b < bones.Length && b < binds.Length; b++) skin[b] = bones[b] != null ? bones[b].localToWorldMatrix * binds[b] : Matrix4x4.identity;
                for (int v = 0; v < verts.Length; v++)
                {
                    BoneWeight w = weights[v]; float y = 0f, wsum = 0f;
                    // Only Y is blended, each of up to four influences weighted; an influence
                    // whose bone index is past the matrix array is dropped.
                    if (w.weight0 > 0f && w.boneIndex0 < skin.Length) { y += w.weight0 * skin[w.boneIndex0].MultiplyPoint3x4(verts[v]).y; wsum += w.weight0; }
                    if (w.weight1 > 0f && w.boneIndex1 < skin.Length) { y += w.weight1 * skin[w.boneIndex1].MultiplyPoint3x4(verts[v]).y; wsum += w.weight1; }
                    if (w.weight2 > 0f && w.boneIndex2 < skin.Length) { y += w.weight2 * skin[w.boneIndex2].MultiplyPoint3x4(verts[v]).y; wsum += w.weight2; }
                    if (w.weight3 > 0f && w.boneIndex3 < skin.Length) { y += w.weight3 * skin[w.boneIndex3].MultiplyPoint3x4(verts[v]).y; wsum += w.weight3; }
                    if (wsum <= 0f) continue;
                    // Dividing by the kept weight stops dropped influences from pulling Y toward
                    // zero: 0.6 at y 1.0 plus 0.4 at y 1.5 gives 1.2.
                    y /= wsum;
                    if (y < minY) minY = y;
                    if (y > maxY) maxY = y;
                }
                // "biggest" names the renderer with most vertices among those accepted, prefixed
                // by its parent's name.
                if (verts.Length > biggestN) { biggestN = verts.Length; biggest = (smr.transform.parent != null ? smr.transform.parent.name + "/" : "") + smr.name; }
            }
            // True means at least one renderer passed the checks; minY and maxY stay at their
            // sentinels if none of its vertices had weight.
            return renderers > 0;
        }
        // Skinned extent first, the vanilla world height when there is no skinned body.
        internal static float CreatureHeightTrue(GameObject go)
        {
            // hi > lo also rejects the untouched sentinels and a perfectly flat extent, which then
            // use the fallback.
            if (go != null && BakedWorldExtent(go, out float lo, out float hi, out string _, out int _) && hi > lo) return hi - lo;
            return FefCreatureModels.WorldHeight(go);
        }
        // One creature's layout, printed: root, collider, skinned extent, bones, and relative to a player row.
        static string HeightLine(string who, GameObject go)
        {
            CultureInfo ci = CultureInfo.InvariantCulture;
            // A null object yields one "none" line instead of an exception.
            if (go == null) return "cheight " + who + ": none";
            bool any = BakedWorldExtent(go, out float bminY, out float bmaxY, out string biggest, out int rends);
            System.Text.StringBuilder sb = new System.Text.StringBuilder("cheight " + who + " " + go.name);
            sb.Append(" rootY=" + go.transform.position.y.ToString("0.000", ci) + " lossyScale=" + go.transform.lossyScale.x.ToString("0.000", ci));
            sb.Append(" WorldHeight=" + FefCreatureModels.WorldHeight(go).ToString("0.00", ci) + " replyHeight=" + CreatureHeightTrue(go).ToString("0.00", ci));
            if (any)
            {
                float feetY = bminY, headY = bmaxY;
                // feetOverRoot is the lowest skinned point minus the root's Y, positive when the
                // skin hangs above the root.
                sb.Append(" bakedHeight=" + (headY - feetY).ToString("0.00", ci) + " bakedMinY=" + feetY.ToString("0.000", ci) + " bakedMaxY=" + headY.ToString("0.000", ci)
                    + " feetOverRoot=" + (feetY - go.transform.position.y).ToString("0.000", ci) + " renderers=" + rends + " biggest=" + biggest);
            }
            else sb.Append(" no skinned renderer");
            // Bone lookups include inactive transforms; the first transform named "Head" is used.
            Transform[] bones = go.GetComponentsInChildren<Transform>(true);
            Transform head = bones.FirstOrDefault(t => t.name == "Head");
            List<Transform> feet = bones.Where(t => t.name == "LeftFoot" || t.name == "RightFoot" || t.name == "LeftToeBase" || t.name == "RightToeBase").ToList();
            if (head != null) sb.Append(" headBoneY=" + head.position.y.ToString("0.000", ci));
            // The lowest of the four foot and toe bones by world Y.
            if (feet.Count > 0) sb.Append(" lowestFootBoneY=" + feet.Min(t => t.position.y).ToString("0.000", ci));
            CapsuleCollider c = go.GetComponent<CapsuleCollider>();
            // capsuleH is the collider's local height, capsuleWorldH its world bounds after
            // scaling.
            if (c != null) sb.Append(" capsuleH=" + c.height.ToString("0.00", ci) + " capsuleWorldH=" + c.bounds.size.y.ToString("0.00", ci) + " capsuleR=" + c.radius.ToString("0.00", ci));
            FefRaceModelBody fb = go.GetComponent<FefRaceModelBody>();
            if (fb != null) sb.Append(" raceBody=" + (fb.RaceOverride ?? "player") + " shown=" + fb.Shown);
            FefMonster fm = go.GetComponent<FefMonster>();
            // rowHeight is the row scale times 1.85, so a scale of 0.8 prints 1.48.
            if (fm != null && fm.Def != null) sb.Append(" rowScale=" + fm.Def.Scale.ToString("0.000", ci) + " rowHeight=" + (fm.Def.Scale * 1.85f).ToString("0.00", ci));
            return sb.ToString();
        }
        static IEnumerator CreatureHeightCmd(string[] a, UnityEngine.Component playerC, List<string> res)
        {
            // "move" shifts LastSpawn along world Z by the given amount and needs that amount as
            // its third argument.
            if (a.Length > 2 && a[1] == "move" && LastSpawn != null)
            {
                float dz = F(a[2], 0f); LastSpawn.transform.position += new Vector3(0f, 0f, dz);
                res.Add("ok cheight moved " + LastSpawn.name + " by z " + dz.ToString("0.00", CultureInfo.InvariantCulture)); yield break;
            }
            if (a.Length > 1 && a[1] == "beside" && LastSpawn != null && playerC != null)
            {
                Player pl = playerC.GetComponent<Player>();
                // Without an explicit gap, the player goes on the negative Z side at
                // BesideDistance of the creature's drawn depth.
                float gap = a.Length > 2 ? F(a[2], -1.8f) : -BesideDistance(DrawnBounds(LastSpawn).size.z);
                Vector3 deck = LastSpawn.transform.position + new Vector3(0f, 0.1f, gap);
                // Keep the player on solid ground next to it, except on the stage.
                if (!StageOn && ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(deck, out float gh, 1000)) deck.y = gh + 0.1f;
                pl.TeleportTo(deck, Quaternion.identity, false);
                float t0b = Time.time;
                while (pl.IsTeleporting() && Time.time - t0b < 20f) yield return null;
                yield return new WaitForSeconds(2f);
                res.Add("ok cheight beside: player at " + pl.transform.position.ToString("0.00") + " creature at " + LastSpawn.transform.position.ToString("0.00")); yield break;
            }
            // Measures at the end of the frame, after that frame's animation has posed the bones.
            yield return new WaitForEndOfFrame();
            res.Add(HeightLine("creature", LastSpawn));
            res.Add(HeightLine("player", playerC != null ? playerC.gameObject : null));
        }

        static IEnumerator BoneLinesCmd(string[] a, List<string> res)
        {
            // With no argument the overlay is turned on; only "off", in any case, turns it off.
            bool on = a.Length < 2 || !a[1].Equals("off", StringComparison.OrdinalIgnoreCase);
            // Existing overlays are destroyed first in both cases, so repeated calls do not stack
            // lines.
            foreach (FefBoneLines old in UnityEngine.Object.FindObjectsOfType<FefBoneLines>()) UnityEngine.Object.Destroy(old);
            if (!on) { res.Add("ok bonelines off"); yield break; }
            // "player" anywhere among the arguments targets the local player; otherwise LastSpawn.
            GameObject go = a.Skip(1).Any(x => x.Equals("player", StringComparison.OrdinalIgnoreCase)) ? (Player.m_localPlayer != null ? Player.m_localPlayer.gameObject : null) : LastSpawn;
            if (go == null) { res.Add("FAIL bonelines: no target"); yield break; }
            Animator an = go.GetComponentInChildren<Animator>(true);
            Transform root = an != null ? an.transform : go.transform;
            // Include inactive GameObjects; where several transforms share a name, the first one is kept.
            Dictionary<string, Transform> bones = root.GetComponentsInChildren<Transform>(true)
                .GroupBy(t => t.name).ToDictionary(g => g.Key, g => g.First());
            // The drawn body's own RightHand: if it is not among the first name matches, say so - the line
            // set alone cannot tell the right RightHand from the decoy.
            SkinnedMeshRenderer drown = DrawnBody(go);
            if (drown != null && drown.bones != null)
            {
                // Counts every RightHand under the animator, inactive ones included, to show
                // whether a duplicate exists.
                int nr = root.GetComponentsInChildren<Transform>(true).Count(t => t.name == "RightHand");
                Dictionary<string, Transform> dbones = drown.bones.Where(t => t != null).GroupBy(t => t.name).ToDictionary(g => g.Key, g => g.First());
                // Distance in cm between the drawn body's RightHand and the first one found by
                // name, or "-" when either is missing.
                string why = dbones.TryGetValue("RightHand", out Transform dr) && bones.TryGetValue("RightHand", out Transform pr)
                    ? (((dr.position - pr.position).magnitude) * 100f).ToString("0.0") + " cm" : "-";
                res.Add("  bonelines: drawn body " + drown.name + " " + dbones.Count + " bones; RightHand transforms under the animator " + nr + ", first-of-name vs drawn-body RightHand " + why);
                foreach (KeyValuePair<string, Transform> kv in dbones) bones[kv.Key] = kv.Value;  // drawn-body bones win over a decoy hiding in an inactive subtree
            }
            // The material is built once and reused: depth test Always, no depth write, no culling
            // and queue 5000 keep the lines visible through the body.
            if (s_boneLineMat == null)
            {
                s_boneLineMat = new Material(Shader.Find("Hidden/Internal-Colored"));
                s_boneLineMat.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
                s_boneLineMat.SetInt("_ZWrite", 0);
                s_boneLineMat.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
                s_boneLineMat.renderQueue = 5000;
            }
            FefBoneLines comp = go.AddComponent<FefBoneLines>();
            int made = 0;
            foreach (string[] chain in BoneLineChains)
            {
                Transform[] ts = chain.Select(n => bones.TryGetValue(n, out Transform t) ? t : null).ToArray();
                // A chain is drawn only when every one of its bones resolves.
                if (ts.Any(t => t == null)) continue;
                // ForeArm is tested before the "Arm" suffix because "ForeArm" also ends with
                // "Arm"; two-bone chains whose second name ends in Arm are orange, Middle1 chains
                // blue, the rest yellow.
                Color col = chain[1].EndsWith("ForeArm") ? Color.red : chain[1].Contains("Middle1") ? new Color(0.1f, 0.5f, 1f) : chain[1].EndsWith("Arm") && chain.Length == 2 ? new Color(1f, 0.55f, 0f) : Color.yellow;
                // Takes the rig root's layer.
                GameObject lg = new GameObject("fef_boneline_" + chain[0] + "_" + chain[chain.Length - 1]) { layer = root.gameObject.layer };
                LineRenderer lr = lg.AddComponent<LineRenderer>();
                lr.sharedMaterial = s_boneLineMat;
                lr.positionCount = ts.Length;
                lr.useWorldSpace = true;
                lr.startWidth = lr.endWidth = 0.012f;
                lr.startColor = lr.endColor = col;
                lr.numCapVertices = 2;
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                lr.receiveShadows = false;
                for (int i = 0; i < ts.Length; i++) lr.SetPosition(i, ts[i].position);
                // Each line is stored on the component together with the transforms its points
                // came from.
                comp.Lines.Add(new KeyValuePair<LineRenderer, Transform[]>(lr, ts));
                made++;
            }
            res.Add("ok bonelines on " + go.name + ": " + made + " chains");
        }
    }
}
