/*
 * Measures how a race body's girth compares with the vanilla body, and writes diagnostic reports
 * about it. Bones become straight segments in this object's local space, and each vertex is
 * labelled with a bone, either by its dominant skin weight or by its nearest segment. The labelled
 * race and vanilla vertices then go to FefGearSqueezeMath as girth ratios or as ring pairs.
 * GirthPairsCached keeps pairs, logs and surfaces in static dictionaries keyed by fit until the
 * Clear methods run. It also sets the static SurfRace and SurfVan fields as a side effect. The
 * reports expect SqCapture to have refreshed m_sqOrig for the current shared mesh before they read
 * it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using UnityEngine;
using Jotunn;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;

namespace FairyRace
{
    public partial class FefRaceModelBody : MonoBehaviour
    {
        /// <summary>
        /// Runs over each worn renderer in m_rest.Worn and compares its ses mesh (a) with its cur
        /// mesh (b). Renderers whose meshes are missing or unreadable are skipped, and a vertex
        /// count mismatch gets one line, because the two arrays are indexed in parallel.
        /// </summary>
        internal string StretchReport() {
            StringBuilder sb = new StringBuilder();
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            if (m_rest == null) { return "no rest state\n"; }
            foreach (var kv in m_rest.Worn) {
                SkinnedMeshRenderer r = kv.Key;
                Mesh cur = kv.Value.Key, ses = kv.Value.Value;
                if (r == null || cur == null || ses == null || !cur.isReadable || !ses.isReadable) { continue; }
                Vector3[] a = ses.vertices, b = cur.vertices;
                if (a.Length != b.Length) { sb.AppendLine(r.name + ": vertex count changed"); continue; }
                int[] tri2 = ses.triangles;
                // True duplicates (zero distance at bind) are normal - seams. What matters is
                // whether the stretch SPLIT a pair that started together: that is the visible tear.
                var first = new Dictionary<long, int>();
                float maxSplit = 0f; int nSplit = 0;
                for (int i = 0; i < b.Length; i++) {
                    // Hashes the cur position with each coordinate rounded to 1e-5 (x=0.123456
                    // becomes 12346), scaled by a prime and XORed. The first vertex seen at a key
                    // stays as its representative, so later vertices are measured only against it,
                    // never against each other.
                    long key = (long)Mathf.RoundToInt(b[i].x * 100000f) * 73856093L
                        ^ (long)Mathf.RoundToInt(b[i].y * 100000f) * 19349663L
                        ^ (long)Mathf.RoundToInt(b[i].z * 100000f) * 83492791L;
                    if (first.TryGetValue(key, out int j)) {
                        float d = (a[i] - a[j]).magnitude;
                        // Only pairs more than 0.0001 apart in ses are counted, but maxSplit takes
                        // every pair, including ones that also coincide in ses.
                        if (d > 0.0001f) { nSplit++; }
                        maxSplit = Mathf.Max(maxSplit, d);
                    } else { first[key] = i; }
                }
                // Median edge length as the measure: no assumed global scale.
                var el = new List<float>();
                // Samples only the first edge (corners 0 and 1) of each triangle, taking ses
                // indices and cur positions. Near-zero edges are dropped so that welded corners
                // don't drag the median down.
                for (int i = 0; i + 2 < tri2.Length; i += 3) {
                    float e = (b[tri2[i]] - b[tri2[i + 1]]).magnitude;
                    if (e > 1e-5f) { el.Add(e); }
                }
                el.Sort();
                // Takes the upper median, so for four lengths it uses index 2. An empty list falls
                // back to 1 so that vInv stays finite.
                float vEdge = el.Count > 0 ? el[el.Count / 2] : 1f, vInv = 1f / vEdge;
                // Seam splits are also given in median-edge units, so a 0.02 split with a 0.005
                // median edge reads as 4.0.
                sb.AppendLine(r.name + " (" + cur.name + ", " + a.Length + " verts): "
                    + StEdges("fit", a, b, tri2, vInv, 0)
                    + "; median vanilla edge " + vEdge.ToString("0.0000", inv) + " bind; seam splits (true duplicates apart >0.0001) " + nSplit
                    + " max " + maxSplit.ToString("0.000", inv) + " bind = " + (maxSplit / vEdge).ToString("0.0", inv) + " median edges");
            }
            // The squeeze line is written only while a squeeze is applied and the captured
            // original array still matches the mesh's vertex count, which the parallel indexing
            // needs.
            if (m_sqMesh != null && m_sqOrig != null && m_sqApplied && m_sqMesh.vertexCount == m_sqOrig.Length) {
                sb.AppendLine("RACEBODY squeezed (" + m_sqKey + "): " + StEdges("squeeze", m_sqMesh.vertices, m_sqOrig, m_sqMesh.triangles, 1f, 0));
            } else { sb.AppendLine("RACEBODY not squeezed"); }
            return sb.ToString();
        }

        // ----- per-race torso GIRTH ruler -----
        private Dictionary<string, FefGearSqueezeMath.GirthBone> GirthBones(SqSkinned s) {
            // Find prefers the skinned bone map and otherwise searches every child transform,
            // inactive ones included, for the first name match.
            Transform pt = base.transform;
            Transform Find(string n) => s.Bones.TryGetValue(n, out Transform b) && b != null
                ? b : pt.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == n);
            var bones = new Dictionary<string, FefGearSqueezeMath.GirthBone>();
            // Each definition holds a head name and a tip name. Definitions where either bone is
            // missing or the segment is shorter than 0.0001 are skipped, and the result is keyed
            // by the head name.
            foreach (string[] x in FefGearSqueezeMath.GirthBoneDefs) {
                Transform h = Find(x[0]), tip = Find(x[1]);
                if (h == null || tip == null) { continue; }
                // Working in this transform's local space keeps race and vanilla segments
                // comparable whatever the world position or rotation.
                Vector3 p0 = pt.InverseTransformPoint(h.position);
                Vector3 v = pt.InverseTransformPoint(tip.position) - p0;
                float len = v.magnitude;
                if (len < 0.0001f) { continue; }
                bones[x[0]] = new FefGearSqueezeMath.GirthBone { Head = p0, Axis = v / len, Len = len };
            }
            return bones;
        }

        /// <summary>
        /// Empties both static dictionaries at once, so cached girth results and their logs stay in
        /// step.
        /// </summary>
        internal static void ClearGirthCache() { s_girthCache.Clear(); s_girthLog.Clear(); }

        // Sink stubs beyond the chain ends: Neck toward Head, Head up,
        // hands along the forearm, feet toward the ToeBase.
        private Dictionary<string, FefGearSqueezeMath.GirthBone> GirthWithSinks(SqSkinned s, Dictionary<string, FefGearSqueezeMath.GirthBone> bones) {
            // Works on a copy, so the caller's bone map is unchanged. The "~" prefix keeps stub
            // names apart from real bone names.
            var w = new Dictionary<string, FefGearSqueezeMath.GirthBone>(bones);
            Transform pt = base.transform;
            // Unlike GirthBones, this Find looks only in the skinned bone map and does no child
            // search.
            Transform Find(string n) => s.Bones.TryGetValue(n, out Transform b) && b != null
                ? b : null;
            // A stub with a found tip bone runs from head to tip with the real length. Otherwise
            // it uses dirIfNoTip with the fixed len. A stub whose start bone is missing is not
            // added.
            void Sink(string name, string from, Vector3 dirIfNoTip, string to, float len) {
                Transform f = Find(from);
                if (f == null) { return; }
                Vector3 p0 = pt.InverseTransformPoint(f.position);
                Transform tipT = to == null ? null : Find(to);
                Vector3 dir = tipT != null ? pt.InverseTransformPoint(tipT.position) - p0 : dirIfNoTip;
                // A degenerate direction, such as a tip placed on its head, falls back to up so
                // that normalizing gives a valid axis.
                if (dir.sqrMagnitude < 1e-8f) { dir = Vector3.up; }
                float l = tipT != null ? dir.magnitude : len;
                w["~" + name] = new FefGearSqueezeMath.GirthBone { Head = p0, Axis = dir.normalized, Len = l };
            }
            Sink("Neck", "Neck", Vector3.up, "Head", 0.1f);
            Sink("Head", "Head", Vector3.up, null, 0.25f);
            foreach (string side in new[] { "Left", "Right" }) {
                Transform fa = Find(side + "ForeArm"), hand = Find(side + "Hand");
                // The hand direction is measured in world space and converted with
                // InverseTransformVector, which ignores translation. Its scale does not matter
                // because the hand stub is normalized and given a fixed length of 0.25.
                Vector3 along = fa != null && hand != null ? hand.position - fa.position : Vector3.down;
                along = pt.InverseTransformVector(along);
                Sink(side + "Hand", side + "Hand", along, null, 0.25f);
                Sink(side + "Foot", side + "Foot", Vector3.forward, side + "ToeBase", 0.1f);
            }
            return w;
        }

        /// <summary>
        /// Uses the mode currently set in FefGearSqueezeMath.GirthMode.
        /// </summary>
        private Dictionary<string, float> GirthFor(SqSkinned rs, SqSkinned vs, out Dictionary<string, FefGearSqueezeMath.GirthBone> bones, out string log) {
            return GirthFor(rs, vs, FefGearSqueezeMath.GirthMode, out bones, out log);
        }

        /// <summary>
        /// Mode 1 labels vertices by nearest segment, stubs included. Any other mode labels by
        /// dominant skin weight. The bones out value holds the race segments without stubs.
        /// </summary>
        private Dictionary<string, float> GirthFor(SqSkinned rs, SqSkinned vs, int mode, out Dictionary<string, FefGearSqueezeMath.GirthBone> bones, out string log) {
            bones = GirthBones(rs);
            Dictionary<string, FefGearSqueezeMath.GirthBone> vb = GirthBones(vs);
            string[] rd, vd;
            if (mode == 1) {
                rd = FefGearSqueezeMath.NearestSegments(rs.V, GirthWithSinks(rs, bones));
                vd = FefGearSqueezeMath.NearestSegments(vs.V, GirthWithSinks(vs, vb));
            } else {
                rd = FefGearSqueezeMath.DominantBones(rs.W, rs.BoneNames);
                vd = FefGearSqueezeMath.DominantBones(vs.W, vs.BoneNames);
            }
            Dictionary<string, float> k = FefGearSqueezeMath.GirthRatios(rs.V, rd, vs.V, vd, bones, vb, out log);
            // Adds a LeftArm check: the race-minus-vanilla head offset in cm, the axis dot (1
            // means parallel), and whether both renderers resolve to the same Transform.
            if (bones.TryGetValue("LeftArm", out FefGearSqueezeMath.GirthBone rla) && vb.TryGetValue("LeftArm", out FefGearSqueezeMath.GirthBone vla)) {
                log += "[LeftArm head race-vanilla " + ((rla.Head - vla.Head) * 100f).ToString("0.0")
                    + " cm, axis dot " + Vector3.Dot(rla.Axis, vla.Axis).ToString("0.00")
                    + ", same bone " + (rs.Bones.TryGetValue("LeftArm", out Transform ral) && vs.Bones.TryGetValue("LeftArm", out Transform val) && ral == val) + "]";
            }
            return k;
        }

        /// <summary>
        /// Runs both label modes and the ring pass whatever mode is in force. Only their logs are
        /// kept, so this does not change any cached result.
        /// </summary>
        public string GirthReport() {
            SkinnedMeshRenderer r = RaceBodyRenderer();
            if (r == null || r.sharedMesh == null) { return "FAIL no race body"; }
            Mesh m = r.sharedMesh;
            // Recaptures when the renderer's mesh has changed since the last capture, before
            // m_sqOrig is read.
            if (m_sqMesh != m) { SqCapture(m); }
            if (m_sqOrig == null || !m.isReadable) { return "FAIL race mesh not readable"; }
            SqSkinned rs = SqSkin(r, m, DrawnFullTris(m), m_sqOrig);
            SkinnedMeshRenderer vr = m_vis != null ? m_vis.m_bodyModel : null;
            if (rs == null || vr == null || vr.sharedMesh == null) { return "FAIL body not readable"; }
            // The vanilla body is skinned from its source mesh where FefHeadSculpt reports one,
            // otherwise from the shared mesh.
            SqSkinned vs = SqSkin(vr, FefHeadSculpt.SourceOf(vr.sharedMesh) ?? vr.sharedMesh, null, null);
            if (vs == null) { return "FAIL vanilla body not readable"; }
            GirthFor(rs, vs, 0, out var b0, out var l0);
            GirthFor(rs, vs, 1, out var b1, out var l1);
            GirthPairsFor(rs, vs, out var lr);
            string txt = m_race + (m_model == 1 ? "_f" : "_m") + " girth MODE0 (dominant bone): " + l0
                + "\n  MODE1 (nearest segment, in force " + FefGearSqueezeMath.GirthMode + "): " + l1
                + "\n  MODE2 RINGS " + lr;
            Jotunn.Logger.LogInfo("RaceModel " + txt);
            // File errors are swallowed so that reporting never fails the caller. The text still
            // went to the log.
            try { File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "fef-girth.txt"), txt + "\n"); } catch (Exception) { }
            return "ok " + txt;
        }

        /// <summary>
        /// Invariant culture keeps the decimal point a dot in every locale, so the report files
        /// parse the same everywhere.
        /// </summary>
        private static string F1(float v) { return v.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture); }

        /// <summary>
        /// Prints one block for a single skinned vertex set: mesh and scale facts, the bounding
        /// size in cm, then per-bone radius stats for four sample bones.
        /// </summary>
        private string GirthDiagBody(string tag, SkinnedMeshRenderer r, Mesh m, SqSkinned s) {
            StringBuilder sb = new StringBuilder();
            Transform pt = base.transform;
            sb.Append("  [" + tag + "] mesh=" + (m != null ? m.name : "null") + " verts=" + s.V.Length
                + " meshBounds=" + (m != null ? m.bounds.size.ToString("0.000") : "-")
                + " rendererLossy=" + r.transform.lossyScale.ToString("0.000")
                + " ptLossy=" + pt.lossyScale.ToString("0.000")
                + " rootBone=" + (r.rootBone != null ? r.rootBone.name : "null"));
            // The bounds start at ±1e9 so the first vertex sets both.
            Vector3 lo = new Vector3(1e9f, 1e9f, 1e9f), hi = -lo;
            foreach (Vector3 v in s.V) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            sb.Append(" skinnedSize(cm)=" + F1((hi.x - lo.x) * 100f) + "x" + F1((hi.y - lo.y) * 100f) + "x" + F1((hi.z - lo.z) * 100f) + "\n");
            var bones = GirthBones(s);
            string[] seg = FefGearSqueezeMath.DominantBones(s.W, s.BoneNames);
            string[] show = { "LeftArm", "LeftForeArm", "Hips", "Spine2" };
            foreach (string bn in show) {
                if (!bones.TryGetValue(bn, out FefGearSqueezeMath.GirthBone b)) { sb.Append("    " + bn + ": no bone\n"); continue; }
                // bindScale reads bindposes at the bone's index in BoneNames, so it relies on the
                // two arrays sharing one order.
                int li = Array.IndexOf(s.BoneNames, bn);
                string liveScale = li >= 0 && s.Bones.TryGetValue(bn, out Transform tr) && tr != null ? tr.lossyScale.ToString("0.000") : "?";
                string bindScale = li >= 0 && m != null ? m.bindposes[li].lossyScale.ToString("0.000") : "?";
                var rs = new List<float>(); var ts = new List<float>(); int n = 0;
                for (int i = 0; i < s.V.Length; i++) {
                    if (seg[i] != bn) { continue; }
                    n++;
                    // t is the distance along the axis from the head, and the radius is the length
                    // of the part perpendicular to the axis.
                    Vector3 d = s.V[i] - b.Head;
                    float t = Vector3.Dot(d, b.Axis);
                    ts.Add(t);
                    rs.Add((d - b.Axis * t).magnitude);
                }
                rs.Sort(); ts.Sort();
                string line = "n=" + n;
                if (n > 0) {
                    // Percentiles are taken by truncated index. For 10 values, p25 is index 2, the
                    // median index 5 and p75 index 7.
                    line += " r(cm) min " + F1(rs[0] * 100f) + " p25 " + F1(rs[rs.Count / 4] * 100f)
                        + " med " + F1(rs[rs.Count / 2] * 100f) + " p75 " + F1(rs[rs.Count * 3 / 4] * 100f)
                        + " max " + F1(rs[rs.Count - 1] * 100f)
                        + " ; t(cm) " + F1(ts[0] * 100f) + ".." + F1(ts[ts.Count - 1] * 100f) + " of len " + F1(b.Len * 100f);
                }
                // Ring between 40% and 60% along the bone.
                var ring = new List<Vector3>();
                Vector3 cen = Vector3.zero;
                for (int i = 0; i < s.V.Length; i++) {
                    if (seg[i] != bn) { continue; }
                    Vector3 d0 = s.V[i] - b.Head;
                    float t0 = Vector3.Dot(d0, b.Axis);
                    // Keeps only vertices between 40% and 60% of the bone's length, a middle slice
                    // clear of the joints.
                    if (t0 < 0.4f * b.Len || t0 > 0.6f * b.Len) { continue; }
                    Vector3 rv = d0 - b.Axis * t0;
                    ring.Add(rv);
                    cen += rv;
                }
                if (ring.Count > 0) {
                    cen /= ring.Count;
                    float ar = 0f, ac = 0f;
                    // centreOffset is how far the slice's mean lies off the bone axis. When it is
                    // large, radAboutAxis exceeds radAboutCentre.
                    foreach (var rv in ring) { ar += rv.magnitude; ac += (rv - cen).magnitude; }
                    line += " ; RING40-60 n=" + ring.Count + " centreOffset " + F1(cen.magnitude * 100f)
                        + " radAboutAxis " + F1(ar / ring.Count * 100f) + " radAboutCentre " + F1(ac / ring.Count * 100f);
                }
                sb.Append("    " + bn + ": " + line + " ; head(cm) " + (b.Head * 100f).ToString("0.0")
                    + " axis " + b.Axis.ToString("0.00") + " ; boneLossy " + liveScale + " bindposeLossy " + bindScale + "\n");
            }
            return sb.ToString();
        }

        /// <summary>
        /// The caller's when tag labels four skinnings of the same renderers: race with original
        /// and current vertices, and vanilla from the source mesh and from the shared mesh.
        /// Comparing them separates vertex edits from mesh swaps.
        /// </summary>
        public string GirthDiag(string when) {
            SkinnedMeshRenderer r = RaceBodyRenderer();
            if (r == null || r.sharedMesh == null) { return "FAIL no race body"; }
            Mesh m = r.sharedMesh;
            if (m_sqMesh != m) { SqCapture(m); }
            if (m_sqOrig == null || !m.isReadable) { return "FAIL race mesh not readable"; }
            SqSkinned cur = SqSkin(r, m, DrawnFullTris(m), m.vertices);
            SqSkinned orig = SqSkin(r, m, DrawnFullTris(m), m_sqOrig);
            SkinnedMeshRenderer vr = m_vis != null ? m_vis.m_bodyModel : null;
            if (orig == null || vr == null || vr.sharedMesh == null) { return "FAIL body not readable"; }
            Mesh src = FefHeadSculpt.SourceOf(vr.sharedMesh) ?? vr.sharedMesh;
            SqSkinned resSrc = SqSkin(vr, src, null, null);
            SqSkinned resShared = SqSkin(vr, vr.sharedMesh, null, null);
            StringBuilder sb = new StringBuilder();
            sb.Append(m_race + (m_model == 1 ? "_f" : "_m") + " GIRTHDIAG " + when
                + " t=" + Time.time.ToString("0.0")
                + " sqApplied=" + m_sqApplied + " vanSharedMeshIsSource=" + (vr.sharedMesh == src)
                + " vanSharedName=" + vr.sharedMesh.name + " sourceName=" + src.name + "\n");
            sb.Append(GirthDiagBody("race original verts", r, m, orig));
            sb.Append(GirthDiagBody("race current verts", r, m, cur));
            if (resSrc != null) { sb.Append(GirthDiagBody("vanilla source", vr, src, resSrc)); }
            if (resShared != null) { sb.Append(GirthDiagBody("vanilla shared", vr, vr.sharedMesh, resShared)); }
            string txt = sb.ToString();
            Jotunn.Logger.LogInfo("RaceModel " + txt);
            try { File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "fef-girth.txt"), txt); } catch (Exception) { }
            return "ok " + txt;
        }

        // ===== MODE 2: surrounding rings =====
        internal static void ClearGirthPairCache() { ClearRingSurfCache(); s_girthPairCache.Clear(); s_girthPairLog.Clear(); s_girthSurf.Clear(); }

        /// <summary>
        /// Ring pairing always labels vertices by nearest segment, whatever GirthMode says. The
        /// label arrays are then edited in place, in order: leg tails are blanked, torso labels are
        /// optionally reassigned by weight, then optionally merged into TRUNK, and only then are
        /// pairs built from them.
        /// </summary>
        private Dictionary<string, FefGearSqueezeMath.GirthPair> GirthPairsFor(SqSkinned rs, SqSkinned vs, out string log) {
            Dictionary<string, FefGearSqueezeMath.GirthBone> rb = GirthBones(rs);
            Dictionary<string, FefGearSqueezeMath.GirthBone> vb = GirthBones(vs);
            string[] rd = FefGearSqueezeMath.NearestSegments(rs.V, GirthWithSinks(rs, rb));
            string[] vd = FefGearSqueezeMath.NearestSegments(vs.V, GirthWithSinks(vs, vb));
            int pr = TailLeft(rs.V, rd, rb);
            int pv = TailLeft(vs.V, vd, vb);
            int graph = 0, torsoW = 0;
            if (FefGearSqueezeMath.GirthTorsoWeights) {
                graph = TorsoByWeight(rs, rd);
                torsoW = TorsoByWeight(vs, vd);
            }
            if (FefGearSqueezeMath.GirthTrunk) { TrunkNames(rd); TrunkNames(vd); }
            // Receives the labels after every earlier edit, so under GirthTrunk the torso bones
            // arrive as a single TRUNK label.
            Dictionary<string, FefGearSqueezeMath.GirthPair> pairs = FefGearSqueezeMath.GirthPairs(rs.V, rd, vs.V, vd, rb, vb, out log);
            if (FefGearSqueezeMath.GirthTrunk) {
                // One trunk query, Hips to Neck; the hips and spine bones share its result.
                FefGearSqueezeMath.GirthBone rt = TrunkBone(rs, rb), vt = TrunkBone(vs, vb);
                if (rt != null && vt != null) {
                    var tr = FefGearSqueezeMath.TrunkPair(rs.V, rd, vs.V, vd, rt, vt, out string trLog);
                    log += trLog;
                    if (tr != null) {
                        // The four torso keys share one pair object, so a change made through any
                        // of them shows in all four.
                        pairs["Hips"] = tr; pairs["Spine"] = tr; pairs["Spine1"] = tr; pairs["Spine2"] = tr;
                    }
                }
            }
            foreach (string side in new[] { "Left", "Right" }) {
                FefGearSqueezeMath.ArmChain ch = FefGearSqueezeMath.BuildChain(side, rs.V, rd, rb, vs.V, vd, vb);
                if (ch == null) { log += "CHAIN " + side + " n/a\n"; continue; }
                log += ch.Log;
                foreach (string gn in new[] { side + "Shoulder", side + "Arm" }) {
                    // GirthPair is compared with null above, so it is a reference type. Setting
                    // Chain on gp therefore updates the pair stored in the dictionary.
                    if (pairs.TryGetValue(gn, out FefGearSqueezeMath.GirthPair gp)) { gp.Chain = ch; }
                }
            }
            // The summary header is put in front of the per-bone log, so the counts read first.
            log = "rings (" + rs.V.Length + " race verts, " + vs.V.Length + " vanilla verts, slab "
                + FefGearSqueezeMath.GirthSlab.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
                + ", min " + FefGearSqueezeMath.GirthRingMin + ", cm):\n"
                + "torso verts by skin weight: race " + graph + ", vanilla " + torsoW
                + "; leg tail verts left out: race " + pr + ", vanilla " + pv + "\n" + log;
            return pairs;
        }

        // Leg verts farther from their leg bone than GfTailFrac of its length are left out.
        private static int TailLeft(Vector3[] V, string[] seg, Dictionary<string, FefGearSqueezeMath.GirthBone> bones) {
            // A leg-labelled vertex is blanked to "" when it lies farther from its segment than
            // GfTailFrac times the length. For example, with a length of 0.4 and a fraction of
            // 0.5, anything beyond 0.2 is dropped. The return value counts the blanked vertices.
            int n = 0;
            for (int i = 0; i < V.Length; i++) {
                string d = seg[i];
                if (d == null || !d.EndsWith("Leg", StringComparison.Ordinal) || !bones.TryGetValue(d, out FefGearSqueezeMath.GirthBone b) || b.Len < 0.0001f) { continue; }
                // Clamping t to [0, Len] gives the closest point on the segment itself rather than
                // on the infinite line.
                float t = Mathf.Clamp(Vector3.Dot(V[i] - b.Head, b.Axis), 0f, b.Len);
                if ((V[i] - (b.Head + b.Axis * t)).magnitude > RaceModel.GfTailFrac * b.Len) { seg[i] = ""; n++; }
            }
            return n;
        }

        /// <summary>
        /// Builds one segment from the Hips head to the Neck position in local space. It returns
        /// null when Hips or Neck is missing or the span is under 0.05, and the trunk override is
        /// then skipped.
        /// </summary>
        private FefGearSqueezeMath.GirthBone TrunkBone(SqSkinned s, Dictionary<string, FefGearSqueezeMath.GirthBone> bones) {
            if (!bones.TryGetValue("Hips", out FefGearSqueezeMath.GirthBone h)) { return null; }
            Transform n = null;
            if (!s.Bones.TryGetValue("Neck", out n) || n == null) { return null; }
            Vector3 v = base.transform.InverseTransformPoint(n.position) - h.Head;
            float len = v.magnitude;
            if (len < 0.05f) { return null; }
            return new FefGearSqueezeMath.GirthBone { Head = h.Head, Axis = v / len, Len = len };
        }

        private static void TrunkNames(string[] seg) {
            HashSet<string> torso = FefGearSqueezeMath.GirthTorso;
            // Renames in place, so every torso bone label after this point reads TRUNK.
            for (int i = 0; i < seg.Length; i++) { if (torso.Contains(seg[i])) { seg[i] = "TRUNK"; } }
        }

        // A vert is torso when its weights on torso bones sum to at least GirthTorsoW;
        // it then goes to the heaviest of those bones. Torso verts that fall short are left out.
        private static int TorsoByWeight(SqSkinned s, string[] seg) {
            // Each of the four weight slots counts only when its weight is positive, its index is
            // in range, and it names a torso bone.
            HashSet<string> tor = FefGearSqueezeMath.GirthTorso;
            int taken = 0;
            float floor = FefGearSqueezeMath.GirthTorsoW;
            for (int i = 0; i < seg.Length; i++) {
                BoneWeight w = s.W[i];
                float sum = 0f, best = 0f; string bn = null;
                void Add(int bi, float wi) {
                    if (wi <= 0f || bi < 0 || bi >= s.BoneNames.Length) { return; }
                    string bb = s.BoneNames[bi];
                    if (!tor.Contains(bb)) { return; }
                    sum += wi;
                    if (wi > best) { best = wi; bn = bb; }
                }
                Add(w.boneIndex0, w.weight0);
                Add(w.boneIndex1, w.weight1);
                Add(w.boneIndex2, w.weight2);
                Add(w.boneIndex3, w.weight3);
                // This overrides any label when the weights qualify. For example, with Spine1 0.5,
                // Spine2 0.3 and a 0.7 floor, the sum of 0.8 assigns Spine1. Vertices that fall
                // short lose only torso labels, and other labels stay.
                if (sum >= floor && bn != null) { seg[i] = bn; taken++; }
                else if (tor.Contains(seg[i])) { seg[i] = ""; }
            }
            return taken;
        }

        private Dictionary<string, FefGearSqueezeMath.GirthPair> GirthPairsCached(SkinnedMeshRenderer race, SqSkinned rs, SqSkinned vs) {
            // Pairs are built once per fit key (or race) and reused until ClearGirthPairCache
            // runs.
            string key = (FitKeyNow ?? m_race) + "|rings";
            if (!s_girthPairCache.TryGetValue(key, out Dictionary<string, FefGearSqueezeMath.GirthPair> pairs)) {
                // When the captured original vertices match in count, the vertices are reskinned
                // from them, so the rings measure the unsqueezed race shape rather than rs.
                SqSkinned racePature = m_sqOrig != null && m_sqOrig.Length == rs.V.Length ? SqSkin(race, m_sqMesh, rs.Tris, m_sqOrig) : null;
                pairs = GirthPairsFor(racePature ?? rs, vs, out string lr);
                s_girthPairCache[key] = pairs;
                s_girthPairLog[key] = lr;
                Jotunn.Logger.LogInfo("RaceModel girth " + m_race + (m_model == 1 ? "_f" : "_m") + " " + lr);
                try { File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "fef-girth.txt"), m_race + (m_model == 1 ? "_f " : "_m ") + "RING " + lr); } catch (Exception) { }
            }
            // Surfaces persist across attempts like pairs, under the same key.
            if (FefGearSqueezeMath.GirthClear || FefGearSqueezeMath.GirthMeasure || FefGearSqueezeMath.GirthRadial || FefGearSqueezeMath.GirthRadial2) {
                if (!s_girthSurf.TryGetValue(key, out FefGearSqueezeMath.GirthSurface[] surfs)) {
                    SqSkinned rpm = m_sqOrig != null && m_sqOrig.Length == rs.V.Length ? SqSkin(race, m_sqMesh, rs.Tris, m_sqOrig) : rs;
                    surfs = new[] { new FefGearSqueezeMath.GirthSurface(rpm.V, rpm.Tris, 0.04f), new FefGearSqueezeMath.GirthSurface(vs.V, vs.Tris, 0.04f) };
                    s_girthSurf[key] = surfs;
                }
                // Index 0 holds the race surface and index 1 the vanilla one, matching the order
                // in which they were built.
                FefGearSqueezeMath.SurfRace = surfs[0]; FefGearSqueezeMath.SurfVan = surfs[1];
            } else {
                FefGearSqueezeMath.SurfRace = null; FefGearSqueezeMath.SurfVan = null;
            }
            return pairs;
        }
    }
}
