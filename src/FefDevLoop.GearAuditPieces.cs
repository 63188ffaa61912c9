/*
 * Measures how well gear pieces fit a race body and writes the results as tab-separated rows, with
 * a few helper commands for inspecting objects in the scene. AuCollect fills an AuPiece with the
 * piece's renderers and meshes, its bone coverage, its offsets and its scale ratios. AuBodyPoints
 * and AuSegments build body geometry, and AuBake builds piece vertices and triangles, each in one
 * of two spaces: bind, meaning mesh or bind-pose data scaled by AuBindScale, or live, meaning
 * baked meshes in world space. Body and piece calls must use the same bind flag for their points
 * to be comparable. AuSetPose freezes the animator in a pose before live sampling, and
 * AuPoseRestore undoes it. AuRow turns a piece and a geometry result into one line.
 */
using HarmonyLib;
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Collections;
using Jotunn.Managers;
using Jotunn.Extensions;
using Jotunn.Utils;
using BepInEx.Configuration;

namespace FairyRace
{
    public static partial class FefDevLoop
    {
        // Gathers a piece's renderers and meshes and measures its fit: bone coverage,
        // offsets against the race body (cm) and scale ratios.
        static void AuCollect(FefDevLoop.AuPiece pc, List<GameObject> inst, FefRaceModelBody rb, Player p)
        {
            // Offset samples in centimetres, taken from paired skinned vertices and from rigid
            // bone deltas; reduced to OffMean and OffMax at the end.
            var offs = new List<float>();
            // vertsTotal counts bone-weight entries over all skinned meshes; vertsUnmapped counts
            // those whose first or second weighted bone is bad.
            int vertsUnmapped = 0, vertsTotal = 0;
            // Renderer categories found in this piece, later joined into pc.Kind, e.g.
            // "rigid+skin".
            var kinds = new HashSet<string>();
            foreach (var go in inst)
            {
                if (go == null) continue;
                // includeInactive is true, so renderers on inactive children are found; disabled
                // renderers are still skipped on the next line.
                foreach (var smr in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (smr.sharedMesh == null || !smr.enabled) continue;
                    kinds.Add("skin");
                    pc.Rends.Add(smr);
                    Mesh src = smr.sharedMesh, worn = null;
                    // With no race body the call is short-circuited, so src stays the shared mesh,
                    // worn stays null and carried is false.
                    bool carried = rb != null && rb.AuditWorn(smr, out src, out worn);
                    // With a race body present, any uncarried skinned renderer swaps the "skin"
                    // label for "skin_uncarried".
                    if (rb != null && !carried) { kinds.Remove("skin"); kinds.Add("skin_uncarried"); }
                    if (FefRaceModelBody.IsClothPiece(smr)) pc.Cloth = true;
                    var m = smr.sharedMesh;
                    pc.Meshes.Add(m);
                    pc.PieceVerts += m.vertexCount;
                    var bones = smr.bones;
                    pc.BonesTotal += bones.Length;
                    // Indices of every bone that carries a non-zero weight in any of the four
                    // weight slots.
                    var used = new HashSet<int>();
                    var bws = m.boneWeights;
                    foreach (var bw in bws)
                    {
                        if (bw.weight0 > 0f) used.Add(bw.boneIndex0);
                        if (bw.weight1 > 0f) used.Add(bw.boneIndex1);
                        if (bw.weight2 > 0f) used.Add(bw.boneIndex2);
                        if (bw.weight3 > 0f) used.Add(bw.boneIndex3);
                    }
                    var bad = new HashSet<int>();
                    foreach (int bi in used)
                    {
                        // Each distinct used index is counted once per renderer: as null when it
                        // is out of range or points to a missing bone, as unmapped when the bone
                        // is not under the player or the race body has no delta for it.
                        if (bi >= bones.Length || bones[bi] == null) { pc.BonesNull++; bad.Add(bi); }
                        else if (!bones[bi].IsChildOf(p.transform) || rb != null && !rb.AuditDeltaT(bones[bi], out _))
                        { pc.BonesUnmapped++; bad.Add(bi); }
                    }
                    // Only weight slots 0 and 1 are checked against bad bones; a vertex counts
                    // once even when both slots are bad, since && binds tighter than ||.
                    vertsTotal += bws.Length;
                    foreach (var bw in bws)
                        if (bw.weight0 > 0f && bad.Contains(bw.boneIndex0) || bw.weight1 > 0f && bad.Contains(bw.boneIndex1))
                            vertsUnmapped++;
                    // Offsets are only taken when source and worn meshes have equal vertex counts,
                    // so index k names the same vertex in both.
                    if (carried && worn != null && src != null && src.vertexCount == worn.vertexCount)
                    {
                        var sv = src.vertices; var wv = worn.vertices;
                        var ss = src.bounds.size; var ws = worn.bounds.size;
                        // The stride keeps roughly 4000 samples: 12000 vertices give stride 3 and
                        // 4000 samples; 10000 give stride 2 and 5000; under 8000 the stride is 1.
                        for (int k = 0; k < sv.Length; k += Mathf.Max(1, sv.Length / 4000))
                            offs.Add((wv[k] - sv[k]).magnitude * 100f);
                        // Per-axis worn/source bounds ratio, 1 when the source axis is under 1e-5;
                        // each carried renderer overwrites Sx..Sz, so the last one wins.
                        pc.Sx = ss.x > 1e-05f ? ws.x / ss.x : 1f;
                        pc.Sy = ss.y > 1e-05f ? ws.y / ss.y : 1f;
                        pc.Sz = ss.z > 1e-05f ? ws.z / ss.z : 1f;
                    }
                }
                foreach (var mf in go.GetComponentsInChildren<MeshFilter>(true))
                {
                    var mr = mf.GetComponent<MeshRenderer>();
                    // Needs an enabled MeshRenderer on the same object; renderers that also hold a
                    // ParticleSystem are ignored.
                    if (mr == null || !mr.enabled || mf.sharedMesh == null || mr.GetComponent<ParticleSystem>() != null) continue;
                    // Vertices of a non-readable mesh can't be read, so the piece is marked and
                    // the renderer skipped; that status also blocks the texture_only fallback
                    // below.
                    if (!mf.sharedMesh.isReadable) { pc.Status = "unreadable_mesh:" + mf.sharedMesh.name; continue; }
                    kinds.Add("rigid");
                    pc.Rends.Add(mr);
                    pc.Meshes.Add(mf.sharedMesh);
                    pc.PieceVerts += mf.sharedMesh.vertexCount;
                    var bone = AuAttachBone(mf.transform, p.transform);
                    pc.BonesTotal++;
                    // A rigid part with no skeleton bone or follower above it gets no scale or
                    // offset, and its label becomes "rigid_unbound".
                    if (bone == null) { pc.BonesNull++; kinds.Remove("rigid"); kinds.Add("rigid_unbound"); continue; }
                    if (rb != null && !rb.AuditDelta(bone.name, out _)) pc.BonesUnmapped++;
                    // Scale is the attach bone's world scale over the Hips world scale, e.g. 0.5 /
                    // 0.5 gives 1.
                    var bs = bone.lossyScale; var hs = AuHipsScale(p);
                    pc.Sx = hs.x > 1e-06f ? bs.x / hs.x : 1f;
                    pc.Sy = hs.y > 1e-06f ? bs.y / hs.y : 1f;
                    pc.Sz = hs.z > 1e-06f ? bs.z / hs.z : 1f;
                    if (rb != null && rb.AuditDelta(bone.name, out var delta)) offs.Add(delta.magnitude * 100f);
                }
            }
            // Sorted so the same set of categories always yields the same label.
            pc.Kind = string.Join("+", kinds.OrderBy(x => x));
            // With no samples, OffMean and OffMax keep whatever values the piece already held.
            if (offs.Count > 0) { pc.OffMean = offs.Average(); pc.OffMax = offs.Max(); }
            // E.g. 300 unmapped of 1200 weight entries gives 25; no skinned vertices gives 0.
            pc.VertUnmappedPct = vertsTotal > 0 ? 100f * vertsUnmapped / vertsTotal : 0f;
            // Only replaces the default "ok", so an earlier unreadable_mesh status survives.
            if (pc.Rends.Count == 0 && pc.Status == "ok") pc.Status = "texture_only_no_mesh_part";
        }

        static Vector3 AuHipsScale(Player p)
        {
            // Depth-first search by name; with no Hips the scale is Vector3.one, so callers'
            // ratios become the bone's own world scale.
            var hips = Utils.FindChild(p.transform, "Hips", Utils.IterativeSearchType.DepthFirst);
            return hips != null ? hips.lossyScale : Vector3.one;
        }

        // nearest skeleton bone above a rigid part, or the bone a gear follower tracks
        static Transform AuAttachBone(Transform t, Transform root)
        {
            var names = new HashSet<string> {
                "Hips", "Spine", "Spine1", "Spine2", "Neck", "Head", "LeftShoulder", "RightShoulder",
                "LeftArm", "RightArm", "LeftForeArm", "RightForeArm", "LeftHand", "RightHand",
                "LeftUpLeg", "RightUpLeg", "LeftLeg", "RightLeg", "LeftFoot", "RightFoot", "LeftToeBase", "RightToeBase"
            };
            // Walks up from t and stops before root, so root itself is never tested; at each level
            // a named bone is preferred over a FefGearFollow target, and the first hit wins.
            for (var b = t; b != null && b != root; b = b.parent)
            {
                if (names.Contains(b.name)) return b;
                var follow = b.GetComponent<FefGearFollow>();
                if (follow != null && follow.Bone != null) return follow.Bone;
            }
            return null;
        }

        // body scale from the Hips bone's world scale times its bind pose scale
        static float AuBindScale(SkinnedMeshRenderer r, SkinnedMeshRenderer fallback)
        {
            // Tries r first, then fallback; the first Hips entry whose scale product is positive
            // is returned.
            foreach (var c in new[] { r, fallback })
            {
                if (c == null || c.sharedMesh == null) continue;
                var bones = c.bones; var binds = c.sharedMesh.bindposes;
                for (int i = 0; i < bones.Length && i < binds.Length; i++)
                {
                    if (bones[i] == null || bones[i].name != "Hips") continue;
                    // Only the x components are used, so the result assumes uniform scale.
                    float s = bones[i].lossyScale.x * binds[i].lossyScale.x;
                    if (s > 1e-06f) return s;
                }
            }
            return 1f;
        }

        static Vector3[] AuBindMetres(Vector3[] v, float k)
        {
            // Within 1e-4 of 1 the input array itself is returned, with no copy.
            if (Mathf.Abs(k - 1f) < 0.0001f) return v;
            var res = new Vector3[v.Length];
            for (int i = 0; i < v.Length; i++) res[i] = v[i] * k;
            return res;
        }

        // Body points, grouped by mesh (main / extra race renderers).
        // BIND: mesh vertices scaled to body metres. LIVE: baked mesh in world space.
        static string AuBodyPoints(Player p, VisEquipment vis, FefRaceModelBody rb, bool bind,
            out List<Vector3> pts, out List<int> kind, out List<string> extraNames, List<int> grp = null)
        {
            pts = new List<Vector3>();
            kind = new List<int>();
            // Index 0 of extraNames is always "main"; other renderers are appended in the order
            // they are met.
            extraNames = new List<string> { "main" };
            var all = new List<SkinnedMeshRenderer>();
            SkinnedMeshRenderer bsmr;
            // A race body supplies its own renderer list; otherwise only the vanilla body model is
            // sampled.
            if (rb != null) { bsmr = rb.AuditBody(); all.AddRange(rb.AuditRaceRenderers()); }
            else { bsmr = vis.m_bodyModel; if (bsmr != null) all.Add(bsmr); }
            // Returns an error string on failure and null on success.
            if (bsmr == null) return "no_body_renderer";
            foreach (var r in all)
            {
                string nm = r.name.ToLowerInvariant();
                // hair / beard / brows / eyes are skipped
                if (nm.Contains("hair") || nm.Contains("beard") || nm.Contains("brow") || nm.Contains("eye"))
                    continue;
                int kidx = 0;
                // kind values index extraNames: 0 for the main body, e.g. 2 for the second extra
                // renderer kept.
                if (r != bsmr) { extraNames.Add(r.name); kidx = extraNames.Count - 1; }
                Vector3[] w;
                if (bind) w = AuBindMetres(r.sharedMesh.vertices, AuBindScale(r, bsmr));
                else
                {
                    // The flag is forced on only for the bake and put back afterwards; baked
                    // vertices are renderer-local and are moved to world space below, and the
                    // temporary mesh is destroyed.
                    var m = new Mesh(); bool was = r.updateWhenOffscreen;
                    r.updateWhenOffscreen = true; r.BakeMesh(m, true); r.updateWhenOffscreen = was;
                    var bv = new List<Vector3>(); m.GetVertices(bv); Object.Destroy(m);
                    var tr = r.transform;
                    w = bv.Select(x => tr.TransformPoint(x)).ToArray();
                }
                pts.AddRange(w);
                for (int k = 0; k < w.Length; k++) kind.Add(kidx);
                // grp, when given, gets exactly one entry per point added, so it stays parallel to
                // pts.
                if (grp != null)
                {
                    // dominant bone decides the group
                    var bws = r.sharedMesh.boneWeights; var bns = r.bones;
                    for (int k = 0; k < w.Length; k++)
                    {
                        int g = 0;
                        // Only the first weight slot's bone is read; codes are 1 head, 2 arm, 3
                        // leg and 0 for other or unresolvable bones.
                        if (k < bws.Length && bws[k].boneIndex0 < bns.Length && bns[bws[k].boneIndex0] != null)
                        {
                            string gn = RaceModel.GfGroup(bns[bws[k].boneIndex0].name);
                            g = gn == "head" ? 1 : gn.EndsWith("arm") ? 2 : gn.EndsWith("leg") ? 3 : 0;
                        }
                        grp.Add(g);
                    }
                }
            }
            return null;
        }

        // body-part segments from bind-pose joints or live bone transforms
        static FefGearAuditGeo.Seg[] AuSegments(Player p, VisEquipment vis, FefRaceModelBody rb, bool bind)
        {
            var joints = new Dictionary<string, Vector3>();
            if (bind)
            {
                // Bind-space joints: the origin of each inverse bind pose, scaled like the body
                // mesh in AuBodyPoints.
                var bsmr = rb != null ? rb.AuditBody() : vis.m_bodyModel;
                if (bsmr == null) return null;
                var bones = bsmr.bones; var binds = bsmr.sharedMesh.bindposes;
                for (int i = 0; i < bones.Length && i < binds.Length; i++)
                    if (bones[i] != null)
                        joints[bones[i].name] = binds[i].inverse.MultiplyPoint3x4(Vector3.zero) * AuBindScale(bsmr, bsmr);
            }
            else
                foreach (var t in p.GetComponentsInChildren<Transform>(true))
                    if (!joints.ContainsKey(t.name)) joints[t.name] = t.position;
            var segs = new List<FefGearAuditGeo.Seg>();
            foreach (var d in AuSegDefs)
            {
                // Each def is region, side and two joint names; one missing joint makes the whole
                // result null.
                if (!joints.TryGetValue(d[2], out Vector3 a) || !joints.TryGetValue(d[3], out Vector3 b)) return null;
                segs.Add(new FefGearAuditGeo.Seg { Region = d[0], Side = d[1], A = a, B = b });
            }
            // Head segment runs 0.2 from Head along the Neck→Head direction.
            if (!joints.TryGetValue("Head", out var h) || !joints.TryGetValue("Neck", out var n)) return null;
            var up = (h - n).normalized;
            segs.Add(new FefGearAuditGeo.Seg { Region = "head", Side = "", A = h, B = h + up * 0.2f });
            // Hand segments are optional; side is "L" or "R", and the segment extends 0.1 past the
            // hand along the forearm→hand direction.
            foreach (var s in new[] { "Left", "Right" })
                if (joints.TryGetValue(s + "Hand", out var hd) && joints.TryGetValue(s + "ForeArm", out var fa))
                    segs.Add(new FefGearAuditGeo.Seg { Region = "hand", Side = s.Substring(0,1), A = hd,
                        B = hd + (hd - fa).normalized * 0.1f });
            return segs.ToArray();
        }

        // Bakes one piece's verts + triangles: skinned via bind metres or the live baked mesh,
        // rigid via the attach bone's bind inverse.
        static void AuBake(FefDevLoop.AuPiece pc, bool bind, FefRaceModelBody rb, Player p)
        {
            // Cleared first so bind and live bakes of the same piece don't accumulate.
            pc.Verts.Clear(); pc.Tris.Clear();
            // Bone name → inverse bind pose; filled only in bind mode and used to move rigid parts
            // into bind space.
            var iris = new Dictionary<string, Matrix4x4>();
            SkinnedMeshRenderer body = null;
            if (bind)
            {
                var b = rb != null ? rb.AuditBody() : p.GetComponent<VisEquipment>().m_bodyModel;
                body = b;
                var bones = b.bones; var binds = b.sharedMesh.bindposes;
                for (int i = 0; i < bones.Length && i < binds.Length; i++)
                    if (bones[i] != null) iris[bones[i].name] = binds[i].inverse;
            }
            foreach (var r in pc.Rends)
            {
                if (r == null) continue;
                if (r is SkinnedMeshRenderer smr)
                {
                    var m = smr.sharedMesh; if (m == null) continue;
                    Vector3[] v;
                    // Bind mode uses the same scaling as AuBodyPoints, so piece and body vertices
                    // share one space.
                    if (bind) v = AuBindMetres(m.vertices, AuBindScale(smr, body)); else
                    {
                        var bm = new Mesh(); bool was = smr.updateWhenOffscreen;
                        smr.updateWhenOffscreen = true; smr.BakeMesh(bm, true); smr.updateWhenOffscreen = was;
                        var bv = new List<Vector3>(); bm.GetVertices(bv); Object.Destroy(bm);
                        var tr = smr.transform;
                        v = bv.Select(x => tr.TransformPoint(x)).ToArray();
                    }
                    // Verts and Tris grow together, one entry per renderer, so entry i's triangles
                    // index entry i's vertices.
                    pc.Verts.Add(v); pc.Tris.Add(m.triangles);
                }
                else
                {
                    var mf = r.GetComponent<MeshFilter>(); if (mf == null || mf.sharedMesh == null) continue;
                    var m = mf.sharedMesh;
                    var local = m.vertices;
                    var tr = r.transform;
                    var v = new Vector3[local.Length];
                    var bone = AuAttachBone(tr, p.transform);
                    for (int i = 0; i < local.Length; i++)
                    {
                        Vector3 wv = tr.TransformPoint(local[i]);
                        // Bind mode maps world → attach-bone local → inverse bind pose → body
                        // scale; with no bone, or a bone the body lacks, the world position is
                        // kept.
                        v[i] = (bind && bone != null && iris.TryGetValue(bone.name, out var bi))
                            ? bi.MultiplyPoint3x4(bone.InverseTransformPoint(wv)) * AuBindScale(body, body) : wv;
                    }
                    pc.Verts.Add(v); pc.Tris.Add(m.triangles);
                }
            }
        }

        // Tab-separated row: piece × body × race × pose × region.
        static string AuRow(string bodyTag, string race, int model, AuPiece pc, string pose, string region,
            string status, FefGearAuditGeo.Row r, float hb = float.NaN, float hi = float.NaN, float rim = float.NaN)
        {
            var sb = new StringBuilder();
            // Every column except the final joined block ends with a tab.
            void C(string x) { sb.Append(x).Append('\t'); }
            // A model of 0 prints "m"; any other value prints "f".
            C(bodyTag); C(race); C(model == 0 ? "m" : "f"); C(pc.Item); C(pc.Source); C(pc.Slot);
            C(pose); C(region); C(status);
            if (r != null)
            {
                C(r.BodyVerts.ToString()); C(r.Covered.ToString()); C(r.Poke.ToString());
                C(AuF(r.PokeMaxCm)); C(AuF(r.PokeP95Cm)); C(r.PokeExtra.ToString());
                C(r.ExtraParts.Length > 0 ? r.ExtraParts : "-");
                C(r.Bins.ToString()); C(AuF(r.GapP5Cm)); C(AuF(r.GapP50Cm)); C(AuF(r.GapP95Cm));
                C(r.PieceSamples.ToString());
            }
            else for (int i = 0; i < 12; i++) C("-");
            C(AuF(pc.Sx)); C(AuF(pc.Sy)); C(AuF(pc.Sz));
            C(AuF(pc.OffMean)); C(AuF(pc.OffMax));
            C(pc.BonesTotal.ToString()); C(pc.BonesNull.ToString()); C(pc.BonesUnmapped.ToString());
            C(AuF(pc.VertUnmappedPct));
            C(pc.Cloth ? "1" : "0"); C(AuF(pc.ClothMotion));
            C(pc.Kind.Length > 0 ? pc.Kind : "-");
            C(pc.PieceVerts.ToString());
            // The hi/hb ratio is printed only when hb is a positive number; the NaN default prints
            // "-".
            C(AuF(hb)); C(AuF(hi)); C(!float.IsNaN(hb) && hb > 0 ? AuF(hi / hb) : "-"); C(AuF(rim));
            if (r != null)
            {
                C(r.CoveredNH.ToString()); C(r.PokeNH.ToString());
                C(AuF(r.GapNHP5Cm)); C(AuF(r.GapNHP50Cm)); C(AuF(r.GapNHP95Cm));
                for (int i = 0; i < 4; i++) C(r.PokeGrp[i].ToString());
                sb.Append(string.Join("\t", r.PokeGrpP95.Select(AuF)));
            }
            else sb.Append(string.Join("\t", Enumerable.Repeat("-", 13)));
            sb.Append('\n');
            return sb.ToString();
        }

        // Drives the animator into a pose (idle, crouch or run) and freezes it there.
        static IEnumerator AuSetPose(Player p, string pose, List<string> res)
        {
            var an = p.GetComponentInChildren<Animator>();
            // Bind sampling uses mesh data only, so the animator is left alone.
            if (an == null || pose == "bind") yield break;
            if (pose == "idle") { if (!an.enabled) an.enabled = true; yield break; }
            an.enabled = true;
            if (pose == "crouch")
            {
                // Waits up to 45 frames for a clip named like crouch with no transition running,
                // then 6 more frames before freezing it with speed 0.
                p.SetCrouch(true);
                for (int i = 0; i < 45; i++)
                {
                    yield return null;
                    if (AuClip(an).IndexOf("crouch", System.StringComparison.OrdinalIgnoreCase) >= 0
                        && !an.IsInTransition(0)) break;
                }
                for (int i = 0; i < 6; i++) yield return null;
                an.speed = 0f;
            }
            else if (pose == "run")
            {
                an.SetBool("onGround", true);
                an.SetFloat("forward_speed", 7f);
                an.SetFloat("sideway_speed", 0f);
                // Steps the animator manually, 12 × 0.05 + 0.11 = 0.71 s of simulated time within
                // one frame, then freezes it.
                for (int i = 0; i < 12; i++) an.Update(0.05f);
                an.Update(0.11f);
                an.speed = 0f;
            }
        }
        static string AuClip(Animator an)
        { try { var c = an.GetCurrentAnimatorClipInfo(0); return c.Length > 0 ? c[0].clip.name : ""; } catch { return ""; } }
        static void AuPoseRestore(Player p)
        {
            var an = p.GetComponentInChildren<Animator>(); if (an == null) return;
            try
            {
                // Any exception is swallowed so a missing player state never stops the audit.
                p.SetCrouch(false); an.speed = 1f; an.enabled = true;
                an.SetFloat("forward_speed", 0f);
            }
            catch { }
        }
        // auhand — put a point-cloud part in a hand
        static IEnumerator HandDumpCmd(string[] a, Player p, List<string> res)
        {
            var setup = FefRaceModel.SetupFor(p);
            var be = p.GetComponent<VisEquipment>();
            if (setup == null || be == null || be.m_bodyModel == null) { res.Add("FAIL no race body"); yield break; }
            // "left" picks hand 0; anything else, or no argument, picks hand 1.
            int hand = a.Length > 1 && a[1].Equals("left", System.StringComparison.OrdinalIgnoreCase) ? 0 : 1;
            string name = a.Length > 2 ? a[2] : "Beard";
            // Invariant culture so "1.5" parses the same everywhere; -1 means keep the default
            // scale.
            float s = a.Length > 3 ? float.Parse(a[3], System.Globalization.CultureInfo.InvariantCulture) : -1f;
            var tr = FefRaceModel.BeardParentFor(be.m_bodyModel, hand);
            var pts = new List<Vector3>();
            // 400 samples from t = 0 to 1, each with two side points 0.012 along world X, giving
            // 1200 points, all in hand 1's local space whichever hand was chosen.
            if (name.Equals("Beard", System.StringComparison.OrdinalIgnoreCase))
                for (int k = 0; k < 400; k++)
                {
                    float t = k / 399f;
                    var b = FefRaceModel.BeardPoint(be.m_bodyModel, t, 0.014f, 0.5432f);
                    pts.Add(FefRaceModel.BeardParentFor(be.m_bodyModel, 1).InverseTransformPoint(b));
                    foreach (var o in new[] { -0.012f, 0.012f })
                        pts.Add(FefRaceModel.BeardParentFor(be.m_bodyModel, 1)
                            .InverseTransformPoint(b + Vector3.right * o));
                }
            else { res.Add("FAIL auhand: unknown part '" + name + "'"); yield break; }
            var go = FefRaceModel.DumpParts(null, new List<Vector3> { pts[0] }, new List<string> { name },
                new List<string>());
            // The object DumpParts returns is destroyed straight away.
            if (go != null) Object.Destroy(go);

            var hold = new GameObject("auhand_" + name);
            // worldPositionStays is false, so cube local positions are taken directly in tr's
            // space.
            hold.transform.SetParent(tr, false);
            var picked = FefRaceModel.PickRandom(pts, 200, 11);
            var mp = new UnityEngine.MaterialPropertyBlock();
            foreach (var q in picked)
            {
                var m = GameObject.CreatePrimitive(PrimitiveType.Cube);
                // Colliders are removed so the marker cubes never collide.
                Object.Destroy(m.GetComponent<Collider>());
                m.transform.SetParent(hold.transform, false);
                m.transform.localPosition = q;
                m.transform.localRotation = Quaternion.identity;
                m.transform.localScale = Vector3.one * 0.0125f;
                var mr = m.GetComponent<MeshRenderer>();
                // Shader set on each cube's own material instance; the color comes from the one
                // reused property block.
                mr.material.shader = Shader.Find("Unlit/Color");
                mp.SetColor("_Color", Color.white);
                mr.SetPropertyBlock(mp);
            }
            // Only a positive scale argument changes the holder, and it rescales the whole point
            // cloud at once.
            if (s > 0f) hold.transform.localScale = Vector3.one * s;    // rescale only
            res.Add("aob ok auhand: " + name + " → " + tr.name + " scale=" + hold.transform.localScale.x.ToString("0.00"));
        }

        public static float BesideDistance(float drawnDepthZ)
        {
            // Half the depth plus 1, never under 1.8: a depth of -3 gives 2.5, a depth of 1 gives
            // 1.8.
            return Mathf.Max(1.8f, Mathf.Abs(drawnDepthZ) * 0.5f + 1f);
        }

        // drawn bounds over every enabled non-effect renderer — colliders don't exist on these objects
        public static Bounds DrawnBounds(GameObject go)
        {
            // A zero-size seed at the object's position is returned when no renderer qualifies.
            var b = new Bounds(go.transform.position, Vector3.zero);
            bool init = false;
            foreach (var r in go.GetComponentsInChildren<Renderer>(false))
            {
                if (r == null || !r.enabled) continue;
                if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;
                // The first qualifying renderer replaces the seed, so the object's pivot is not
                // forced into the bounds.
                if (!init) { b = r.bounds; init = true; continue; }
                b.Encapsulate(r.bounds);
            }
            return b;
        }

        // pins a spawned GameObject in place and turns off its Rigidbodies' gravity
        public static string HoldSet(GameObject go, bool on)
        {
            if (go == null) return "FAIL chold: nothing spawned";
            var h = go.GetComponent<FefDevHold>();
            if (!on)
            {
                if (h != null) Object.Destroy(h);
                return "ok chold off: " + go.name + " released";
            }
            if (h == null) h = go.AddComponent<FefDevHold>();
            // Records the position at the moment the pin is set.
            h.Held = go.transform.position;
            // Gravity is turned off on every Rigidbody, inactive ones included.
            foreach (var rb in go.GetComponentsInChildren<Rigidbody>(true)) rb.useGravity = false;
            return "ok chold on: " + go.name + " pinned at " + h.Held.ToString("0.00");
        }

        // chold [off] — pin the last spawn
        static IEnumerator CreatureHoldCmd(string[] a, List<string> res)
        {
            // No argument means on; only "off" in any case turns it off.
            bool on = a.Length <= 1 || !a[1].Equals("off", System.StringComparison.OrdinalIgnoreCase);
            res.Add(HoldSet(LastSpawn, on));
            yield break;
        }

        // sprite texture resized to 128×128 and read back as pixels
        static Color32[] IconPixels128(Sprite sp)
        {
            // The whole sprite texture, not just the sprite's rect, is scaled into 128×128 sRGB.
            var rt = RenderTexture.GetTemporary(128, 128, 0, RenderTextureFormat.ARGB32,
                RenderTextureReadWrite.sRGB);
            // The previously active texture is restored and the temporary released in finally,
            // even if reading throws.
            var prev = RenderTexture.active;
            try
            {
                Graphics.Blit(sp.texture, rt);
                RenderTexture.active = rt;
                var t = new Texture2D(128, 128, TextureFormat.RGBA32, false);
                // ReadPixels copies from the currently active render texture set just above.
                t.ReadPixels(new Rect(0, 0, 128, 128), 0, 0);
                var px = t.GetPixels32();
                Object.Destroy(t);
                return px;
            }
            finally { RenderTexture.active = prev; RenderTexture.ReleaseTemporary(rt); }
        }

        // mean luma over opaque px
        static float IconLuma(Color32[] px)
        {
            // Weights 0.3/0.59/0.11 give 0..1 luma, e.g. opaque pure red is 0.3; pixels with alpha
            // under 128 are skipped, and a fully transparent icon returns 1.
            double s = 0; int n = 0;
            foreach (var c in px)
            {
                if (c.a < 128) continue;
                s += (0.3 * c.r + 0.59 * c.g + 0.11 * c.b) / 255.0;
                n++;
            }
            return n > 0 ? (float)(s / n) : 1f;
        }

    }

}
