/*
 * Builds diagnostics for the gear squeeze, which reshapes a race body mesh under worn chest and
 * leg pieces, and measures the per race and sex data that goes with it. SqueezeInfo reports the
 * current state as one line and, when the body is still unsqueezed, measures the near/thick
 * verdict on the way. SqueezeDump and SqueezeDump2 undo any applied squeeze and recompute it with
 * SqCompute. They write text files of vertices, faces, weights and per-vertex flags, store the
 * result in RaceModel.SqueezeCache, clear m_sqKey and hand back to SqueezeSync. SqClothMask and
 * SqNear keep their results in RaceModel dictionaries keyed by race and model, so each is computed
 * once per key. Both dumps call SqCapture before they read m_sqMesh or m_sqOrig.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
 using Jotunn;
using UnityEngine;

namespace FairyRace
{
    public partial class FefRaceModelBody : MonoBehaviour
    {
        /// <summary>
        /// Before reporting, it captures the mesh and runs SqNear, but only when the body is
        /// unsqueezed, readable and a race rest mesh, so the verdict is measured on undeformed
        /// vertices. SqNear's return value is dropped, because SqVerdictText reads the verdict back
        /// from RaceModel.SqueezeVerdicts.
        /// </summary>
        public string SqueezeInfo()
        {
            var re = RaceBodyRenderer();
            if (re != null && re.sharedMesh != null && !m_sqApplied && re.sharedMesh.isReadable
                && IsRaceRestMesh(re.sharedMesh.name))
            {
                SqCapture(re.sharedMesh);
                SqNear(re);
            }
            // The last squeeze text and the cap-hit statistics are appended only while a squeeze
            // is applied; otherwise the line ends after the reason in brackets.
            return "gearsqueeze " + RaceModel.GearSqueeze + " body " + m_race
                + (m_model == 1 ? "_f" : "_m") + " verdict " + SqVerdictText()
                + " sqset " + (RaceModel.SqSetOn ? "on" : "off") + " [" + RaceModel.SqSetLast + "]"
                + " applied " + m_sqApplied + " (" + m_sqWhy + ") "
                + (m_sqApplied ? RaceModel.LastSqueeze + SqueezeCapInfo() : "");
        }

        /// <summary>
        /// Returns "ok …" or "FAIL reason" rather than throwing for missing state, but
        /// File.WriteAllText errors are not caught and propagate to the caller.
        /// </summary>
        public string SqueezeDump(string prefix, string tag)
        {
            var rs = m_rest;
            var body = RaceBodyRenderer();
            if (rs == null || body == null || body.sharedMesh == null)
                return "FAIL no rest state or race body";
            SqCapture(body.sharedMesh);
            // An applied squeeze is undone first, so the computation below starts from the mesh as
            // SqCapture recorded it.
            if (m_sqApplied) SqRestore();

            var pcs = new List<SkinnedMeshRenderer>();
            // The two failures differ: false means a worn piece is not ready yet, while true with
            // an empty list means nothing squeezable is worn.
            if (!SqPieces(rs, pcs))
                return "FAIL a worn piece is not carried yet";
            if (pcs.Count == 0)
                return "FAIL no chest/legs mesh piece worn";

            var st = SqCompute(body, pcs, out var why);
            if (st == null)
                return "FAIL " + why;
            var sb = new StringBuilder("# gearsqueeze dump " + tag + " " + m_race + (m_model == 1 ? "_f" : "_m")
                + " pieces " + string.Join("+", pcs.Select(p => p.sharedMesh.name)) + " " + st.Info + "\n");
            foreach (var v in st.X3)
                sb.Append("v ").Append(v.x.ToString("0.00000", CultureInfo.InvariantCulture)).Append(' ')
                    .Append(v.y.ToString("0.00000", CultureInfo.InvariantCulture)).Append(' ')
                    .Append(v.z.ToString("0.00000", CultureInfo.InvariantCulture)).Append('\n');
            // Faces are read in triples; the i + 2 guard drops a trailing incomplete triple
            // instead of indexing past the end.
            for (int i = 0; i + 2 < st.F.Length; i += 3)
                sb.Append("f ").Append(st.F[i]).Append(' ').Append(st.F[i + 1]).Append(' ').Append(st.F[i + 2]).Append('\n');
            File.WriteAllText(prefix + tag + "_sq_body.txt", sb.ToString());

            var oc = RaceModel.SqueezeCache;
            // Piece names are sorted so the key is independent of wear order: race, model 1,
            // pieces B and A give "race|1|A,B" either way. An existing entry is overwritten.
            oc[m_race + "|" + m_model + "|" + string.Join(
                ",", pcs.Select(p => p.sharedMesh.name).OrderBy(x => x).ToArray())] = st;
            // m_sqKey is cleared before SqueezeSync runs, since the restore above left the body
            // unsqueezed.
            m_sqKey = "";
            if (RaceModel.GearSqueeze) SqueezeSync(rs);
            return "ok gearsqueeze dump " + tag + ": " + st.Info;
        }

        /// <summary>
        /// Invariant culture with five decimals writes 0.1234567 as "0.12346" with a dot, whatever
        /// the machine locale.
        /// </summary>
        static string SqF(float v) => v.ToString("0.00000", CultureInfo.InvariantCulture);
        static string SqV(Vector3 v) => SqF(v.x) + " " + SqF(v.y) + " " + SqF(v.z);

        // Baked renderer vertices, expressed in this transform's local space.
        Vector3[] SqBake(SkinnedMeshRenderer r, bool useScale)
        {
            // BakeMesh writes the renderer's current skinned pose into this temporary mesh;
            // useScale selects whether the renderer's transform scale is applied.
            var bm = new Mesh();
            r.BakeMesh(bm, useScale);
            var bv = bm.vertices;
            var t = transform;
            var outp = new Vector3[bv.Length];
            for (int i = 0; i < bv.Length; i++)
                outp[i] = t.InverseTransformPoint(r.transform.TransformPoint(bv[i]));
            // The temporary mesh is destroyed on every call so repeated dumps do not accumulate
            // mesh objects.
            UnityEngine.Object.Destroy(bm);
            return outp;
        }

        // OBJ-like text with a bone header, optional bone list and optional per-vertex "w" weight lines
        static void SqMeshFile(string path, string head,
            Dictionary<string, FefGearSqueezeMath.BoneInfo> bones, string[] boneNames,
            Vector3[] V, int[] F, string[] dom, BoneWeight[] W)
        {
            var b = new StringBuilder("# " + head + "\n");
            // One comment line per bone with its head and axis vectors, in dictionary enumeration
            // order.
            foreach (var kv in bones)
                b.Append("# bone ").Append(kv.Key).Append(" head ").Append(SqV(kv.Value.Head))
                    .Append(" axis ").Append(SqV(kv.Value.Axis))
                    .Append(" xaxis ").Append(SqV(kv.Value.Axis)).Append('\n');
            if (boneNames != null)
                b.Append("# bonelist ").Append(string.Join(",", boneNames.Select((nm, ix) => ix + ":" + nm))).Append('\n');
            // Each vertex line carries its label from dom, so dom needs at least V.Length entries.
            for (int i = 0; i < V.Length; i++)
                b.Append("v ").Append(SqV(V[i])).Append(' ').Append(dom[i]).Append('\n');
            for (int i = 0; i + 2 < F.Length; i += 3)
                b.Append("f ").Append(F[i]).Append(' ').Append(F[i + 1]).Append(' ').Append(F[i + 2]).Append('\n');
            // Weights are optional; each "w" line is the vertex index followed by four
            // bone-index/weight pairs, in slot order 0 to 3.
            if (W != null)
            {
                for (int i = 0; i < W.Length; i++)
                {
                    var wt = W[i];
                    b.Append("w ").Append(i).Append(' ')
                        .Append(wt.boneIndex0).Append(' ').Append(SqF(wt.weight0)).Append(' ')
                        .Append(wt.boneIndex1).Append(' ').Append(SqF(wt.weight1)).Append(' ')
                        .Append(wt.boneIndex2).Append(' ').Append(SqF(wt.weight2)).Append(' ')
                        .Append(wt.boneIndex3).Append(' ').Append(SqF(wt.weight3))
                        .Append('\n');
                }
            }
            File.WriteAllText(path, b.ToString());
        }

        /// <summary>
        /// Extended dump that writes the race body, the vanilla body, the worn pieces, the optional
        /// shell, squeeze results, cloth debug text and UVs as separate files sharing prefix + tag.
        /// </summary>
        public string SqueezeDump2(string prefix, string tag)
        {
            var rs = m_rest;
            var body = RaceBodyRenderer();
            if (rs == null || body == null || body.sharedMesh == null)
                return "FAIL no rest state or race body";
            SqCapture(body.sharedMesh);
            if (m_sqApplied) SqRestore();

            var pcs = new List<SkinnedMeshRenderer>();
            if (!SqPieces(rs, pcs))
                return "FAIL a worn piece is not carried yet";
            if (pcs.Count == 0)
                return "FAIL no chest/legs mesh piece worn";

            var bodyMesh = body.sharedMesh;
            // The race body is skinned from the captured mesh restricted to its drawn triangles,
            // and its vertex count sets nrace for the per-vertex lines below.
            var tris = DrawnFullTris(m_sqMesh);
            var rsk = SqSkin(body, m_sqMesh, tris);
            if (rsk == null)
                return "FAIL race body not readable";
            var vrs = m_vis != null ? m_vis.m_bodyModel : null;
            SqSkinned vsk = null;
            if (vrs != null && vrs.sharedMesh != null)
                vsk = SqSkin(vrs, FefHeadSculpt.SourceOf(vrs.sharedMesh) ?? vrs.sharedMesh);
            if (vsk == null)
                return "FAIL vanilla body not readable";

            var bn = SqBones(rsk);
            var nrace = rsk.V.Length;
            var st = SqCompute(body, pcs, out var why);
            if (st == null)
                return "FAIL " + why;
            // The body is baked with and without scale, first unsqueezed and then with the
            // squeeze's bind-space offsets; each "m" line later holds all four positions.
            var origSc = SqBake(body, true);
            var origNo = SqBake(body, false);
            var vBind = new Vector3[nrace];
            // Squeezed bind-pose vertex = captured original + DBind offset, for example (0.10,
            // 1.20, 0.05) + (0, 0, −0.01) gives (0.10, 1.20, 0.04).
            for (int i = 0; i < nrace; i++) vBind[i] = m_sqOrig[i] + st.DBind[i];
            bodyMesh.vertices = vBind;
            var vSc = SqBake(body, true);
            var vNo = SqBake(body, false);
            // The original vertices go back immediately after the two bakes, so only the baking
            // saw the squeezed shape.
            bodyMesh.vertices = m_sqOrig;               // restore (apply flag untouched)
            // Labels each vertex with its dominant bone, meaning the slot with the largest weight;
            // an index outside BoneNames gives "?".
            string[] domof(SqSkinned s)
            {
                var names = new string[s.V.Length];
                for (int i = 0; i < names.Length; i++)
                {
                    var wt = s.W[i];
                    int bi = wt.boneIndex0; float bw = wt.weight0;
                    // Strict comparisons keep the earlier slot on a tie, so weights 0.5 and 0.5 in
                    // slots 0 and 1 pick slot 0.
                    if (wt.weight1 > bw) { bi = wt.boneIndex1; bw = wt.weight1; }
                    if (wt.weight2 > bw) { bi = wt.boneIndex2; bw = wt.weight2; }
                    if (wt.weight3 > bw) { bi = wt.boneIndex3; }
                    names[i] = bi < s.BoneNames.Length ? s.BoneNames[bi] : "?";
                }
                return names;
            }

            var hdr = m_race + (m_model == 1 ? "_f" : "_m") + " pieces "
                + string.Join("+", pcs.Select(p => p.sharedMesh.name))
                + " tag " + tag + " coordinates: player-local metres, one frame";
            SqMeshFile(prefix + tag + "_body.txt", "race body (unsqueezed) " + hdr, bn,
                rsk.BoneNames, rsk.V, rsk.Tris, domof(rsk), rsk.W);
            SqMeshFile(prefix + tag + "_van.txt", "vanilla body " + hdr, bn,
                vsk.BoneNames, vsk.V, vsk.Tris, domof(vsk), null);
            var armV = new List<Vector3>();
            var armT = new List<int>();
            var armD = new List<string>();
            // Pieces are concatenated into one mesh, so each piece's triangle indices are shifted
            // by the vertices already added: with 100 vertices in the first piece, the second
            // piece's index 0 becomes 100.
            foreach (var pc in pcs)
            {
                var sk = SqSkin(pc, pc.sharedMesh);
                var vo = armV.Count;
                armV.AddRange(sk.V);
                foreach (int ix in sk.Tris) armT.Add(ix + vo);
                for (int i = 0; i < sk.V.Length; i++) armD.Add(pc.sharedMesh.name);
            }
            SqMeshFile(prefix + tag + "_arm0.txt", "worn pieces " + hdr, bn, null,
                armV.ToArray(), armT.ToArray(), armD.ToArray(), null);
            // The shell file is written only when a shell renderer and mesh exist and skinning it
            // succeeds.
            if (m_shell != null && m_shell.sharedMesh != null)
            {
                var shS = SqSkin(m_shell, m_shell.sharedMesh);
                if (shS != null)
                    SqMeshFile(prefix + tag + "_shell.txt", "FEF_Shell (texture armour) " + hdr, bn, null,
                        shS.V, shS.Tris, Enumerable.Repeat("FEF_Shell", shS.V.Length).ToArray(), null);
            }

            var sbb = new StringBuilder("# squeezed body " + hdr + " " + st.Info + " checkDevCm "
                + st.CheckDevCm.ToString("0.000", CultureInfo.InvariantCulture)
                + "\n# m i far tail | unsqueezed baked (useScale true xyz, false xyz) | squeezed baked (true, false)\n");
            foreach (var v in st.X3)
                sbb.Append("v ").Append(SqV(v)).Append('\n');
            // Per race vertex: index, the Far and Tail flags as 0/1, then the unsqueezed and
            // squeezed bakes, each with scale and without.
            for (int i = 0; i < nrace; i++)
                sbb.Append("m ").Append(i).Append(' ').Append(st.Far[i] ? 1 : 0).Append(' ').Append(st.Tail[i] ? 1 : 0).Append(' ')
                    .Append(SqV(origSc[i])).Append(' ').Append(SqV(origNo[i])).Append(' ')
                    .Append(SqV(vSc[i])).Append(' ').Append(SqV(vNo[i])).Append('\n');
            File.WriteAllText(prefix + tag + "_sq.txt", sbb.ToString());
            // The cloth file copies the static ClothStat and ClothDbg text from FefGearSqueezeMath
            // as it stands after SqCompute.
            File.WriteAllText(prefix + tag + "_cloth.txt", "# cloth pull per vertex (c i rv ro ri path treated move_cm; path 1 pull 2 pull+collapse 3 collapse only 0 ring/none) "
                + FefGearSqueezeMath.ClothStat + "\n" + FefGearSqueezeMath.ClothDbg);
            var ruv = new List<Vector2>();
            // UVs come from channel 0 of the body's shared mesh, one "uv" line per entry.
            bodyMesh.GetUVs(0, ruv);
            var ub = new StringBuilder("# uv per race-body vertex (round 15: own-clothing measurement)\n");
            for (int i = 0; i < ruv.Count; i++)
                ub.Append("uv ").Append(i).Append(' ').Append(SqF(ruv[i].x)).Append(' ').Append(SqF(ruv[i].y)).Append('\n');
            File.WriteAllText(prefix + tag + "_uv.txt", ub.ToString());

            m_sqKey = "";
            if (RaceModel.GearSqueeze) SqueezeSync(rs);
            return "ok gearsqueeze dump2 " + tag + ": " + st.Info + " check "
                + st.CheckDevCm.ToString("0.00", CultureInfo.InvariantCulture) + " cm";
        }

        // Per-vertex cloth mask from the race body's texture. Mask rule per vertex: colour distance
        // from the palm colour above 1.5 times the palm's 90th percentile distance (floor 60) in RGB,
        // OR — when the skin is saturated enough — HSV hue with delta > 40°, saturation > 0.2 both sides.
        bool[] SqClothMask(SkinnedMeshRenderer race, FefRaceModelBody.SqSkinned rsk)
        {
            // Cached per race, model and captured vertex count, so a differently sized mesh for
            // the same race gets its own mask.
            var key = m_race + "|" + m_model + "|" + m_sqMesh.vertexCount;
            bool[] cached;
            // A stored null also counts as a hit, so a failed or skipped mask is not retried for
            // that key.
            if (RaceModel.ClothMasks.TryGetValue(key, out cached)) return cached;
            bool[] computed = null;
            try
            {
                var tex = race.sharedMaterial != null ? race.sharedMaterial.mainTexture : null;
                var uvs = new List<Vector2>();
                m_sqMesh.GetUVs(0, uvs);
                if (tex != null && uvs.Count == rsk.V.Length)
                {
                    // The texture is copied through a temporary 512×512 render target and read
                    // back into a CPU texture, so pixels can be sampled without reading the source
                    // texture directly.
                    var rt = RenderTexture.GetTemporary(512, 512, 0, RenderTextureFormat.ARGB32);
                    var prev = RenderTexture.active;
                    Graphics.Blit(tex, rt);
                    RenderTexture.active = rt;
                    var readback = new Texture2D(512, 512, TextureFormat.RGBA32, false);
                    readback.ReadPixels(new Rect(0, 0, 512, 512), 0, 0);
                    readback.Apply(false);
                    // The previously active render target is restored and the temporary one
                    // released before pixels are used.
                    RenderTexture.active = prev;
                    RenderTexture.ReleaseTemporary(rt);
                    var px = readback.GetPixels32();
                    UnityEngine.Object.Destroy(readback);
                    int n = uvs.Count;
                    var col = new Vector3[n];
                    var hands = new List<int>();
                    for (int i = 0; i < n; i++)
                    {
                        var uv = uvs[i];
                        // UVs wrap into 0..1 and round to the nearest of 512 texels: u = 0.5 gives
                        // (int)(255.5 + 0.5) = 256, and u = 1.0 wraps to texel 0.
                        int px2 = Mathf.Clamp((int)(Mathf.Repeat(uv.x, 1f) * 511f + 0.5f), 0, 511);
                        int py = Mathf.Clamp((int)(Mathf.Repeat(uv.y, 1f) * 511f + 0.5f), 0, 511);
                        // Rows are 512 pixels wide, so texel (x, y) sits at y * 512 + x in the
                        // flat array.
                        var c = px[py * 512 + px2];
                        col[i] = new Vector3(c.r, c.g, c.b);
                        var w = rsk.W[i];
                        int bi = w.boneIndex0; float bw = w.weight0;
                        if (w.weight1 > bw) { bi = w.boneIndex1; bw = w.weight1; }
                        if (w.weight2 > bw) { bi = w.boneIndex2; bw = w.weight2; }
                        if (w.weight3 > bw) bi = w.boneIndex3;
                        // Vertices whose dominant bone name contains "Hand" sample the palm colour
                        // used as the skin reference.
                        if (bi < rsk.BoneNames.Length && rsk.BoneNames[bi].Contains("Hand"))
                            hands.Add(i);
                    }
                    // With fewer than 20 hand vertices no mask is built and null is cached.
                    if (hands.Count >= 20)
                    {
                        // Skin tone: the palm's own colour.
                        float HandMedian(Func<Vector3, float> channel)
                        {
                            var vals = hands.Select(h => channel(col[h])).OrderBy(v => v).ToList();
                            // Count / 2 takes the upper median: 21 values give index 10, and 20
                            // values give index 10 as well.
                            return vals[vals.Count / 2];
                        }
                        var skin = new Vector3(HandMedian(v => v.x), HandMedian(v => v.y), HandMedian(v => v.z));
                        var dists = hands.Select(h => (col[h] - skin).magnitude).OrderBy(v => v).ToList<float>();
                        // Example with 21 hand vertices: index (int)(0.9 * 20) = 18; a distance of
                        // 30 there gives max(60, 45) = 60, and 50 gives 75.
                        float thrMask = Mathf.Max(60f, 1.5f * dists[(int)(0.9f * (dists.Count - 1))]);
                        float skinH, skinS, skinV;
                        Color.RGBToHSV(new Color(skin.x / 255f, skin.y / 255f, skin.z / 255f), out skinH, out skinS, out skinV);
                        // Hue testing is switched off for pale, low-saturation skin, where hue is
                        // unstable.
                        bool hueOn = skinS > 0.2f;
                        computed = new bool[n];
                        int masked = 0, hueOnly = 0;
                        for (int i = 0; i < n; i++)
                        {
                            bool far = (col[i] - skin).magnitude > thrMask;
                            bool hue = false;
                            if (hueOn)
                            {
                                float ch, cs, cv;
                                Color.RGBToHSV(new Color(col[i].x / 255f, col[i].y / 255f, col[i].z / 255f),
                                    out ch, out cs, out cv);
                                // DeltaAngle wraps around the circle, so hues of 350° and 10°
                                // differ by 20°, not 340°.
                                float dd = Mathf.Abs(Mathf.DeltaAngle(ch * 360f, skinH * 360f));
                                hue = cs > 0.2f && dd > 40f;
                            }
                            computed[i] = far || hue;
                            if (computed[i]) masked++;
                            if (hue && !far) hueOnly++;
                        }
                        Jotunn.Logger.LogInfo("RaceModel gearsqueeze cloth mask " + key + ": skin "
                            + skin + " sat " + skinS.ToString("0.00") + " thr " + thrMask.ToString("0")
                            + ", " + masked + "/" + n + " cloth-like vertices (" + hueOnly + " by hue only)");
                    }
                }
            }
            catch (Exception x)
            {
                // Any exception leaves computed null, which is logged and then cached like a
                // skipped mask.
                Jotunn.Logger.LogWarning("RaceModel gearsqueeze cloth mask failed: " + x.Message);
            }
            RaceModel.ClothMasks[key] = computed;
            return computed;
        }

        // Near-naked-vs-thick verdict, decided once per race×sex from the mesh itself: the share of
        // the race mesh's torso/limb vertices more than 6 cm outside the vanilla surface, limit 12 %.
        bool SqNear(SkinnedMeshRenderer race)
        {
            // The diagnostic force switch overrides the cache.
            if (RaceModel.SqueezeForce.HasValue) return RaceModel.SqueezeForce.Value;
            // One verdict per race and model, the same key SqVerdictText and SqueezeVerdict read.
            var key = m_race + "|" + m_model.ToString();
            FefSqVerdictResult res;
            // Returns true whenever a verdict is already cached, whatever that verdict is; the
            // near/thick result lives in the cached object.
            if (!RaceModel.SqueezeVerdicts.TryGetValue(key, out res))
            {
                // An applied squeeze would measure deformed vertices, so nothing is measured or
                // cached in that case.
                if (m_sqApplied) return true;
                res = new FefSqVerdictResult();
                var rsk = SqSkin(race, m_sqMesh, DrawnFullTris(m_sqMesh));
                var vrv = m_vis != null ? m_vis.m_bodyModel : null;
                SqSkinned psk = null;
                if (vrv != null && vrv.sharedMesh != null)
                    psk = SqSkin(vrv, FefHeadSculpt.SourceOf(vrv.sharedMesh) ?? vrv.sharedMesh);
                // An unreadable body returns false without caching, so a later call tries again.
                if (rsk == null || psk == null)
                {
                    res.Near = false; res.T6 = -1; res.Why = "body not readable";
                    return false;
                }
                var torsoSet = new HashSet<string>(FefGearSqueezeMath.Pb);
                var dom = new string[rsk.V.Length];
                for (int i = 0; i < dom.Length; i++)
                {
                    var w = rsk.W[i];
                    var acc = new Dictionary<string, float>();
                    // Weights of the same bone from different slots are summed, and zero weights
                    // are skipped.
                    void Add(int bi, float weight)
                    {
                        if (weight <= 0f) return;
                        var nm = bi < rsk.BoneNames.Length ? rsk.BoneNames[bi] : "?";
                        float p;
                        acc[nm] = (acc.TryGetValue(nm, out p) ? p : 0f) + weight;
                    }
                    Add(w.boneIndex0, w.weight0);
                    Add(w.boneIndex1, w.weight1);
                    Add(w.boneIndex2, w.weight2);
                    Add(w.boneIndex3, w.weight3);
                    // Vertices with no positive weight keep a null label.
                    if (acc.Count == 0) continue;
                    // OrderByDescending is stable, so among bones with equal summed weight the one
                    // added first wins.
                    var d0 = acc.OrderByDescending(kv => kv.Value).First().Key;
                    // Only torso/limb bones from FefGearSqueezeMath.Pb are labelled; other
                    // vertices stay null.
                    if (torsoSet.Contains(d0)) dom[i] = d0;
                }
                res.T6 = FefSqVerdict.T6(rsk.V, dom, psk.V, psk.Tris, out res.N);
                // Near needs at least one counted vertex and a share below 12 %, so an N of 0
                // always counts as thick.
                res.Near = res.N > 0 && res.T6 < 12f;
                res.Why = "t6 " + res.T6.ToString("0.0", CultureInfo.InvariantCulture)
                    + " % of " + res.N + " torso/limb verts > 6 cm outside vanilla, limit " + 12f;
                RaceModel.SqueezeVerdicts[key] = res;
                Jotunn.Logger.LogInfo("RaceModel gearsqueeze verdict " + key + ": "
                    + (res.Near ? "NEAR" : "THICK") + " (" + res.Why + ")");
            }
            return true;
        }

        string SqVerdictText()
        {
            var fc = RaceModel.SqueezeForce.HasValue
                 ? " forced " + (RaceModel.SqueezeForce.Value ? "on" : "off") + ";" : "";
            FefSqVerdictResult res;
            RaceModel.SqueezeVerdicts.TryGetValue(m_race + "|" + m_model.ToString(), out res);
            // The forced prefix comes first, then the cached near/thick verdict with its reason,
            // or "not measured yet".
            return fc + (res != null ? (res.Near ? " near, informational (" : " thick, informational (")
                + res.Why + ")" : " not measured yet");
        }

        public string SqueezeCapInfo()
        {
            var st = SqueezeResult();
            // Empty when there is no result, nothing moved, or the cap is off (CapCm ≤ 0).
            if (st == null || st.Moved == 0 || FefGearSqueezeMath.CapCm <= 0f) return "";
            int hit = 0;
            for (int i = 0; i < st.X.Length; i++)
                if ((st.X3[i] - st.X[i]).magnitude * 100f >= FefGearSqueezeMath.CapCm - 0.01f) hit++;
            return " cap-hit " + hit + "/" + st.Moved + " moved ("
                + (100f * hit / st.Moved).ToString("0.0", CultureInfo.InvariantCulture) + " %)";
        }

        // Verdict snapshot (null until measured)
        public FefSqVerdictResult SqueezeVerdict()
        {
            FefSqVerdictResult r;
            // Returns the cached verdict for this race and model, or null before SqNear has stored
            // one.
            return RaceModel.SqueezeVerdicts.TryGetValue(m_race + "|" + m_model, out r) ? r : null;
        }

        // Edge stretch summary: per triangle edge, deformed length over undeformed length. Edges
        // under 10 % of the median undeformed length are skipped.
        static string StEdges(string label, Vector3[] a, Vector3[] b, int[] tris, float worldPerBind, int minVerts)
        {
            var ratios = new List<float>();
            float maxLen = 0;
            int torn = 0;
            var baseLens = new List<float>();
            // The median baseline uses only the first edge of each triangle; with no usable edge
            // it falls back to 1.
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                var el = (b[tris[i]] - b[tris[i + 1]]).magnitude;
                if (el > 1e-7f) baseLens.Add(el);
            }
            baseLens.Sort();
            float medBase = baseLens.Count > 0 ? baseLens[baseLens.Count / 2] : 1f;
            for (int ti = 0; ti + 2 < tris.Length; ti += 3)
            {
                bool torny = false;
                for (int c = 0; c < 3; c++)
                {
                    // Each triangle's three edges are checked in turn, so an edge shared by two
                    // triangles is counted twice.
                    int p = tris[ti + c], q = tris[ti + (c + 1) % 3];
                    float l0 = (b[p] - b[q]).magnitude, l1 = (a[p] - a[q]).magnitude;
                    if (l0 < 0.1f * medBase) continue;
                    // Ratio is deformed over undeformed length: 0.02 growing to 0.05 gives 2.5,
                    // counted in over2 and marking its triangle.
                    float r = l1 / l0;
                    ratios.Add(r);
                    if (r > 2f) torny = true;
                    maxLen = Mathf.Max(maxLen, l1);
                }
                if (torny) torn++;
            }
            ratios.Sort();
            int n = ratios.Count;
            var ic = CultureInfo.InvariantCulture;
            // p99 index is (int)((n − 1) * 0.99): for n = 101 that is 99. Max and p99 print 1.0
            // when no edge passed the filter.
            return label + " edges (>=0.1 median) " + n + " ratio max " + (n > 0 ? ratios[n - 1] : 1f).ToString("0.0", ic)
                + " p99 " + (n > 0 ? ratios[(int)((n - 1) * 0.99f)] : 1f).ToString("0.0", ic)
                + " over2 " + ratios.FindAll(x => x > 2f).Count + " over4 " + ratios.FindAll(x => x > 4f).Count
                + " tris with an edge >2x " + torn + " longest edge " + (maxLen * worldPerBind).ToString("0.0", ic)
                + " median edges";
        }
    }
}
