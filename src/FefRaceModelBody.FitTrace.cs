/*
 * Implements a debugging console command that inspects how the race body is hidden under equipped
 * pieces and how skin paint is placed. FitTraceCmd dispatches on a[1]. Some subcommands flip the
 * tracing flags, some forward to sibling trace methods, and dump and mark read the per-vertex hide
 * masks, cover masks and m_dbg* paint arrays that the hide and paint builds left on this
 * component. Dump writes tab-separated reports into the BepInEx root folder. Mark paints coloured
 * triangles through FefFitTrace.Overlay. ClassifySkinTri and SkinClassColor give dump and mark the
 * same skin labels. SmoothPaintNormals and PaintMatDump are standalone mesh and material helpers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using UnityEngine;

namespace FairyRace
{
    public partial class FefRaceModelBody : MonoBehaviour
    {
        /// <summary>
        /// fairytrace fittrace &lt;on|off|clear|dump|mark|unmark&gt; (tag) [hole|skin|piece]: inspect the
        /// hide machinery. dump pairs every hidden body triangle with the hiding piece and its
        /// region (fef-trace-&lt;tag&gt;-body.tsv) and lists the skin paint triangles with their
        /// state (fef-trace-&lt;tag&gt;-skin.tsv) in BepInEx; mark overlays the selected triangles
        /// colour-coded on the race body or the equipped pieces; unmark removes it.
        /// </summary>
        public string FitTraceCmd(string[] a, Player p)
        {
            // A missing subcommand becomes "", which matches no branch. It ends at "FAIL no race
            // body" or, when the body exists, at the usage string.
            string sub = a.Length > 1 ? a[1] : "";

            if (sub == "on")
            {
                // The trace flag and RaceModel.TrisMap are switched together here and in off, so
                // they stay paired.
                FefFitTrace.On = true;
                RaceModel.TrisMap = true;
                return "ok fittrace on";
            }
            if (sub == "off")
            {
                FefFitTrace.On = false;
                RaceModel.TrisMap = false;
                return "ok fittrace off";
            }
            if (sub == "clear")
            {
                // Only the recorded piece snapshots are dropped. The hide masks and m_dbg* paint
                // arrays on this component stay as they are.
                FefFitTrace.Recs.Clear();
                return "ok fittrace cleared";
            }
            if (sub == "unmark")
            {
                FefFitTrace.Unmark(p);
                return "ok fittrace unmark";
            }
            if (sub == "collar")
            {
                // a[2] is passed to CollarMeasure and a[3] names the file, defaulting to "t". A
                // failed write is swallowed so the measurement text is still returned.
                string s = CollarMeasure(a.Length > 2 ? a[2] : "");
                try { File.WriteAllText(Path.Combine(Paths.BepInExRootPath, "fef-collar-" + (a.Length > 3 ? a[3] : "t") + ".txt"), s); }
                catch (Exception) { }
                return s;
            }
            if (sub == "layer" && a.Length > 3)
            {
                // fairytrace fittrace layer <substring> on|off: toggles renderers whose name
                // contains the substring anywhere under the player, case-insensitive, nothing
                // else.
                int n = 0;
                // Inactive objects are included, so their renderers are counted and switched too.
                // Any a[3] other than "on" disables; e.g. "layer hair off" answers "ok layer hair
                // off x2" when two names contain "hair".
                foreach (Renderer r in p.GetComponentsInChildren<Renderer>(true))
                {
                    if (r.name.IndexOf(a[2], StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        r.enabled = a[3] == "on";
                        n++;
                    }
                }
                return "ok layer " + a[2] + " " + a[3] + " x" + n;
            }
            // These forwarding branches run before the race-body lookup, so they work even when no
            // race body is found.
            if (sub == "pen" || sub == "skinuv")
                return "PEN: " + FitTracePen(a, p);
            if (sub == "paint" || sub == "paintmat" || sub == "paintflag" || sub == "paintdark")
                return "PAINT: " + FitTracePaint(a, p);
            if (sub == "armtex")
                return "ARMTEX: " + FitTraceArmTex(a, p);
            if (sub == "paintcause")
                return "PAINTCAUSE: " + FitTracePaintCause(a, p);
            if (sub == "paintrough")
                return "PAINTROUGH: " + FitTracePaintRough(a, p);
            if (sub == "cause")
                return "CAUSE: " + FefFitTrace.CauseDump(a.Length > 2 ? a[2] : "t", a.Length > 3 ? a[3] : "", p);

            // Everything below needs the race body's skinned renderer and mesh.
            SkinnedMeshRenderer sm = RaceBodyRenderer();
            if (sm == null || sm.sharedMesh == null)
                return "FAIL no race body";
            CultureInfo ci = CultureInfo.InvariantCulture;
            string dir = Paths.BepInExRootPath;

            if (sub == "dump")
            {
                string tag = a.Length > 2 ? a[2] : "t";
                string src = a.Length > 3 ? a[3] : "";
                List<string> report = new List<string>();
                report.Add("PIECES: " + FefFitTrace.DumpPieces(tag, src));
                Mesh mesh = sm.sharedMesh;
                Vector3[] vv = mesh.vertices;
                // Reference positions for centroids and stretch ratios: m_sqOrig when its length
                // matches the current vertex count, otherwise the current vertices themselves.
                Vector3[] sq = m_sqOrig != null && m_sqOrig.Length == vv.Length ? m_sqOrig : vv;
                try
                {
                    List<int> tris = new List<int>();
                    // For each submesh the stored m_tris0 list is used when it was recorded for
                    // this same mesh, so the classification works from the stored triangle lists
                    // rather than the mesh's current index buffers.
                    for (int s = 0; s < mesh.subMeshCount; s++)
                        tris.AddRange(
                            m_tris0 != null && s < m_tris0.Length && m_hideMesh == mesh
                            ? m_tris0[s] : mesh.GetTriangles(s));
                    // Destroyed keys and pieces whose GameObject is inactive in the hierarchy are
                    // left out.
                    List<SkinnedMeshRenderer> pieces = m_hideBy.Keys.Where(
                        k => k != null && k.gameObject.activeInHierarchy).ToList();
                    int nv = mesh.vertexCount;
                    BoneWeight[] bw0 = mesh.boneWeights;
                    Dictionary<string, bool[]> hp = new Dictionary<string, bool[]>();
                    foreach (SkinnedMeshRenderer pr in pieces)
                    {
                        // Masks whose length differs from the vertex count are skipped so corner
                        // indices stay in range. FEF_Shell is excluded, and pieces sharing a name
                        // overwrite each other, the last one winning.
                        if (m_hideBy[pr].Length == nv && pr.name != "FEF_Shell") hp[pr.name] = m_hideBy[pr];
                    }
                    StringBuilder tb = new StringBuilder(
                        "tri\tcause\tpiece\tregion\tcx\tcy\tcz\n");
                    Dictionary<string, int> counts = new Dictionary<string, int>();
                    int nt = tris.Count / 3;
                    for (int i = 0; i < nt; i++)
                    {
                        int ta = tris[i * 3], tb2 = tris[i * 3 + 1], tc = tris[i * 3 + 2];
                        string cause = null;
                        string owner = "";
                        // bestn is the largest number of corners, from 0 to 3, that any single
                        // piece hides.
                        int bestn = 0;
                        foreach (KeyValuePair<string, bool[]> kv in hp)
                        {
                            int cnt = (kv.Value[ta] ? 1 : 0) + (kv.Value[tb2] ? 1 : 0) + (kv.Value[tc] ? 1 : 0);
                            if (cnt > bestn) bestn = cnt;
                        }
                        bool full = false;
                        // The first piece in dictionary order that hides all three corners becomes
                        // the owner.
                        foreach (KeyValuePair<string, bool[]> kv in hp)
                        {
                            if (kv.Value[ta] && kv.Value[tb2] && kv.Value[tc]) { full = true; owner = kv.Key; break; }
                        }
                        // cv holds only when the cover mask exists, matches the vertex count and
                        // hides all three corners.
                        bool cv = m_coverHid != null && m_coverHid.Length == nv
                            && m_coverHid[ta] && m_coverHid[tb2] && m_coverHid[tc];
                        // Any piece hiding at least two corners sets maxn. It also supplies the
                        // owner when no piece hid all three.
                        int maxn = 0;
                        foreach (KeyValuePair<string, bool[]> kv in hp)
                        {
                            if (kv.Key == "FEF_Shell") continue;
                            int cnt = (kv.Value[ta] ? 1 : 0) + (kv.Value[tb2] ? 1 : 0) + (kv.Value[tc] ? 1 : 0);
                            if (cnt >= 2) { maxn = cnt; if (owner.Length == 0) owner = kv.Key; }
                        }
                        // Causes are tested in this order. For example, a piece hiding two corners
                        // while the cover mask hides all three gives cv true and full false, so
                        // the cause is "cover", not "piece2of3".
                        if (m_coverWebTri != null && m_coverWebTri.Contains(WebKey(ta, tb2, tc)))
                            cause = "web";
                        else if (cv && !full)
                            cause = "cover";
                        else if (full && !cv)
                            cause = "piecehide";
                        else if (full && cv)
                            cause = "piece+cover";
                        else if (maxn >= 2)
                            cause = "piece2of3";
                        else if (bestn == 3)
                            cause = "pieces-mixed";
                        // Triangles with no cause are not written, yet nt in the summary still
                        // counts every triangle.
                        if (cause == null) continue;
                        int cc2;
                        counts.TryGetValue(cause, out cc2);
                        counts[cause] = cc2 + 1;
                        // The centroid uses the reference positions. The region comes from the
                        // first corner's bone weight alone.
                        Vector3 cen = (sq[ta] + sq[tb2] + sq[tc]) / 3f;
                        tb.Append(i).Append('\t').Append(cause).Append('\t')
                          .Append(owner).Append('\t').Append(RegionOf(bw0[ta], sm.bones)).Append('\t')
                          .Append(cen.x.ToString("0.000", ci)).Append('\t')
                          .Append(cen.y.ToString("0.000", ci)).Append('\t')
                          .Append(cen.z.ToString("0.000", ci)).Append('\n');
                    }
                    // With the default tag this writes fef-trace-t-body.tsv, replacing any earlier
                    // file of that name.
                    File.WriteAllText(Path.Combine(dir, "fef-trace-" + tag + "-body.tsv"), tb.ToString());
                    // cover verts reads -1 when no cover mask exists, otherwise the number of
                    // vertices it hides.
                    report.Add("BODY hidden triangles of " + nt + ": "
                        + (counts.Count == 0 ? "none" : string.Join(", ",
                            counts.Select(kv => kv.Key + "=" + kv.Value).ToArray()))
                        + " | cover verts " + (m_coverHid == null ? -1 : m_coverHid.Count(x => x))
                        + " | " + RaceModel.LastCover);
                }
                catch (Exception e) { report.Add("BODY dump failed: " + e.Message); }
                // The skin part runs even if the body part threw. Each part adds its own failure
                // line to the report.
                try
                {
                    if (m_dbgRtri == null)
                        report.Add("SKIN none (build the paint after fittrace on)");
                    else
                    {
                        // m_dbgRtri holds corner triplets. State, why, pre and tail are indexed by
                        // triangle, while m_dbgVWhy, the positions and the bone weights are
                        // indexed by the corner's race-body vertex.
                        int nt = m_dbgRtri.Length / 3;
                        StringBuilder tb = new StringBuilder(
                            "tri\tstate\twhy\tpre\tvwhy0\tvwhy1\tvwhy2\ttail\tregion\tstrMax\tstrMin\tnote\n");
                        Dictionary<string, int> counts = new Dictionary<string, int>();
                        BoneWeight[] bw = mesh.boneWeights;
                        for (int i = 0; i < nt; i++)
                        {
                            int ta = m_dbgRtri[i * 3], tb2 = m_dbgRtri[i * 3 + 1], tc = m_dbgRtri[i * 3 + 2];
                            // For each edge, current length is divided by reference length. For
                            // example, 0.02 stretched to 0.05 gives 2.50. mn starts at 99, so a
                            // triangle whose edges all fall under 1e-7 in reference length reports
                            // 0.00 and 99.00.
                            float mx = 0f, mn = 99f;
                            if (sq.Length == vv.Length)
                            for (int k = 0; k < 3; k++)
                            {
                                int a2 = m_dbgRtri[i * 3 + k], b2 = m_dbgRtri[i * 3 + (k + 1) % 3];
                                float ob = (sq[a2] - sq[b2]).magnitude;
                                if (ob < 1e-7f) continue;
                                float rr = (vv[a2] - vv[b2]).magnitude / ob;
                                mx = Mathf.Max(mx, rr);
                                mn = Mathf.Min(mn, rr);
                            }
                            // The same label decides the per-class count and the colour used by
                            // mark skin.
                            string cls = ClassifySkinTri(m_dbgState[i], m_dbgWhy[i], m_dbgVWhy[ta], m_dbgVWhy[tb2], m_dbgVWhy[tc]);
                            int cc;
                            counts.TryGetValue(cls, out cc);
                            counts[cls] = cc + 1;
                            tb.Append(i).Append('\t').Append(m_dbgState[i]).Append('\t')
                              .Append(m_dbgWhy[i]).Append('\t').Append(m_dbgPre[i]).Append('\t')
                              .Append(m_dbgVWhy[ta]).Append('\t').Append(m_dbgVWhy[tb2]).Append('\t').Append(m_dbgVWhy[tc]).Append('\t')
                              .Append(m_dbgTail != null && m_dbgTail[i] ? 1 : 0).Append('\t')
                              .Append(RegionOf(bw[ta], sm.bones)).Append('\t')
                              .Append(mx.ToString("0.00", ci)).Append('\t').Append(mn.ToString("0.00", ci)).Append('\t')
                              .Append(cls).Append('\n');
                        }
                        File.WriteAllText(Path.Combine(dir, "fef-trace-" + tag + "-skin.tsv"), tb.ToString());
                        // The summary lists classes from most to least frequent.
                        report.Add("SKIN " + m_dbgMesh + " triangles " + nt + ": "
                            + string.Join(", ", counts.OrderByDescending(kv => kv.Value).Select(
                                kv => kv.Key + "=" + kv.Value).ToArray()));
                    }
                }
                catch (Exception e) { report.Add("SKIN dump failed: " + e.Message); }
                // The piece, body and skin reports are joined with " ## " into one reply line.
                return string.Join(" ## ", report);
            }
            if (sub == "mark" && a.Length > 2)
            {
                // Any earlier overlay is removed before a new one is built.
                FefFitTrace.Unmark(p);
                Mesh mesh = sm.sharedMesh;
                Vector3[] vv = mesh.vertices;
                int n = 0;
                string msg = "";
                // When no paint data exists, "skin" matches none of the branches, so the reply is
                // "0 triangles" with an empty legend.
                if (a[2] == "skin" && m_dbgRtri != null)
                {
                    List<KeyValuePair<int, Color>> marks = new List<KeyValuePair<int, Color>>();
                    int nt = m_dbgRtri.Length / 3;
                    for (int i = 0; i < nt; i++)
                    {
                        string cls = ClassifySkinTri(m_dbgState[i], m_dbgWhy[i],
                            m_dbgVWhy[m_dbgRtri[i * 3]], m_dbgVWhy[m_dbgRtri[i * 3 + 1]], m_dbgVWhy[m_dbgRtri[i * 3 + 2]]);
                        Color col = SkinClassColor(cls);
                        // Classes that get a fully transparent colour, such as plain painted
                        // triangles, get no marker.
                        if (col.a > 0f) marks.Add(new KeyValuePair<int, Color>(i, col));
                    }
                    // Marker indices refer to triangles of m_dbgRtri, which is why that list is
                    // passed to the overlay.
                    n = FefFitTrace.Overlay(sm, mesh, vv, m_dbgRtri, marks);
                    msg = "skin markers: red=hard-corner bare, magenta=not placed, yellow=stretch drop, orange=shard drop, cyan=filled bare corner, white=other bare";
                }
                else if (a[2] == "hole")
                {
                    // Uses the same triangle source as dump but simpler colouring. Web comes
                    // first, then cover without any full piece, then any full piece, including
                    // with cover, then any piece hiding two corners.
                    List<int> tris = new List<int>();
                    for (int s = 0; s < mesh.subMeshCount; s++)
                        tris.AddRange(
                            m_tris0 != null && s < m_tris0.Length && m_hideMesh == mesh
                            ? m_tris0[s] : mesh.GetTriangles(s));
                    int[] ta = tris.ToArray();
                    int nv = mesh.vertexCount;
                    List<SkinnedMeshRenderer> pieces = m_hideBy.Keys.Where(
                        k => k != null && k.gameObject.activeInHierarchy && k.name != "FEF_Shell").ToList();
                    List<KeyValuePair<int, Color>> marks = new List<KeyValuePair<int, Color>>();
                    for (int i = 0; i < ta.Length / 3; i++)
                    {
                        int a0 = ta[i * 3], a1 = ta[i * 3 + 1], a2 = ta[i * 3 + 2];
                        bool full = false;
                        bool any = false;
                        foreach (SkinnedMeshRenderer pr in pieces)
                        {
                            bool[] hp = m_hideBy[pr];
                            if (hp.Length != nv) continue;
                            int cnt = (hp[a0] ? 1 : 0) + (hp[a1] ? 1 : 0) + (hp[a2] ? 1 : 0);
                            if (cnt == 3) full = true;
                            if (cnt >= 2) any = true;
                        }
                        bool cover = m_coverHid != null && m_coverHid.Length == nv
                            && m_coverHid[a0] && m_coverHid[a1] && m_coverHid[a2];
                        if (m_coverWebTri != null && m_coverWebTri.Contains(WebKey(a0, a1, a2)))
                            marks.Add(new KeyValuePair<int, Color>(i, Color.white));
                        else if (cover && !full)
                            marks.Add(new KeyValuePair<int, Color>(i, Color.red));
                        else if (full)
                            marks.Add(new KeyValuePair<int, Color>(i, new Color(1f, 0.5f, 0f)));
                        else if (any)
                            marks.Add(new KeyValuePair<int, Color>(i, Color.blue));
                    }
                    n = FefFitTrace.Overlay(sm, mesh, vv, ta, marks);
                    msg = "hole markers (hidden body triangles): red=cover mask, orange=piece mask (all 3), blue=piece mask 2 of 3, white=web";
                }
                else if (a[2] == "piece")
                {
                    // Colours for the stage that caused most of a tear. A stage name not in this
                    // table is drawn white.
                    Dictionary<string, Color> pcol = new Dictionary<string, Color>
                    {
                        { "carry", Color.red }, { "bake", Color.magenta }, { "gearfit", Color.yellow },
                        { "armfit", Color.cyan }, { "gearlift", new Color(1f, 0.5f, 0f) },
                        { "rest", Color.green }, { "first", Color.white }
                    };
                    // Iterates over a copy of the record values.
                    foreach (FefFitTrace.Rec rec in FefFitTrace.Recs.Values.ToList())
                    {
                        if (rec.Mesh == null || rec.Tris == null) continue;
                        // The piece renderer is the first one under the player whose shared mesh
                        // is the recorded mesh. Records with no such renderer are skipped.
                        SkinnedMeshRenderer pr = p.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                            .FirstOrDefault(x => x != null && x.sharedMesh == rec.Mesh);
                        if (pr == null) continue;
                        List<KeyValuePair<string, Vector3[]>> snaps = new List<KeyValuePair<string, Vector3[]>>();
                        // Null snapshots are dropped. At least two are needed to compare first
                        // against last.
                        for (int i = 0; i < rec.V.Count; i++)
                            if (rec.V[i] != null) snaps.Add(new KeyValuePair<string, Vector3[]>(rec.Stage[i], rec.V[i]));
                        if (snaps.Count < 2) continue;
                        Vector3[] v0 = snaps[0].Value, v1 = snaps[snaps.Count - 1].Value;
                        if (v0.Length != v1.Length) continue;
                        List<KeyValuePair<int, Color>> marks = new List<KeyValuePair<int, Color>>();
                        // For each triangle, r and rmin are the largest and smallest edge ratios
                        // of the last snapshot against the first. kd[s] keeps the largest
                        // FefFitTrace.Dev of the edge ratio from snapshot s-1 to s.
                        for (int t = 0; t + 2 < rec.Tris.Length; t += 3)
                        {
                            float r = 0f, rmin = 99f;
                            float[] kd = new float[snaps.Count];
                            for (int k = 0; k < 3; k++)
                            {
                                int ia = rec.Tris[t + k], ib = rec.Tris[t + (k + 1) % 3];
                                float ob = (v0[ia] - v0[ib]).magnitude;
                                if (ob < 1e-7f) continue;
                                float rr = (v1[ia] - v1[ib]).magnitude / ob;
                                r = Mathf.Max(r, rr);
                                rmin = Mathf.Min(rmin, rr);
                                for (int s = 1; s < snaps.Count; s++)
                                {
                                    float ob2 = (snaps[s - 1].Value[ia] - snaps[s - 1].Value[ib]).magnitude;
                                    if (ob2 > 1e-7f)
                                        kd[s] = Mathf.Max(kd[s], FefFitTrace.Dev((snaps[s].Value[ia] - snaps[s].Value[ib]).magnitude / ob2));
                                }
                            }
                            // Triangles whose edges all stayed between half and double length are
                            // not marked. For example, an edge going from 0.01 to 0.025 has ratio
                            // 2.5 and is marked.
                            if (r <= 2f && rmin >= 0.5f) continue;
                            // kd[0] is never set and stays 0. The stage is therefore "first"
                            // unless some later step scores above zero; otherwise it is the step
                            // with the highest score, the earliest one on ties.
                            int which = 0;
                            for (int s = 1; s < snaps.Count; s++) if (kd[s] > kd[which]) which = s;
                            string stage = which == 0 ? "first" : snaps[which].Key;
                            Color c;
                            marks.Add(new KeyValuePair<int, Color>(t / 3, pcol.TryGetValue(stage, out c) ? c : Color.white));
                        }
                        // The overlay goes on the piece renderer using the last snapshot's
                        // positions.
                        n += FefFitTrace.Overlay(pr, rec.Mesh, v1, rec.Tris, marks);
                    }
                    msg = "piece markers (torn triangles by owning path): red=carry, magenta=bake, yellow=gearfit, cyan=armfit, orange=gearlift, green=rest, white=first";
                }
                return "ok fittrace mark " + a[2] + ": " + n + " triangles; " + msg;
            }
            return "FAIL fittrace on|off|clear|dump <tag> [piece]|mark hole|skin|piece|unmark";
        }

        /// <summary>
        /// Painted states, from 2 up, are checked before bare ones, and a corner code of 6 outranks
        /// every other reason. For example, state 1, why 3, corners 0,2,1 gives "bare-stretch",
        /// while state 0 with the same corners gives "bare-notplaced(vw2)".
        /// </summary>
        internal static string ClassifySkinTri(byte state, byte why, byte vw0, byte vw1, byte vw2)
        {
            bool hard = vw0 == 6 || vw1 == 6 || vw2 == 6;
            if (state >= 2)
            {
                if (hard) return "painted-with-hard-corner";
                if (state == 3) return "painted-fill";
                return "painted";
            }
            if (hard) return "bare-hard-corner";

            if (state == 0) return "bare-notplaced(vw" + Mathf.Max(vw0, Mathf.Max(vw1, vw2)) + ")";
            if (why == 7) return "bare-hardforced";
            if (why == 6) return "bare-tail";
            if (why == 5) return "bare-foot";
            if (why == 4) return "bare-shard";
            if (why == 3) return "bare-stretch";
            return "bare-other(" + why + ")";
        }

        /// <summary>
        /// Prefix tests catch the parameterised notplaced and other labels. Painted and
        /// painted-fill return transparent black, which mark skin treats as no marker.
        /// </summary>
        internal static Color SkinClassColor(string cls)
        {
            if (cls == "bare-hard-corner" || cls == "bare-hardforced") return Color.red;
            if (cls.StartsWith("bare-notplaced")) return Color.magenta;
            if (cls == "bare-stretch") return Color.yellow;
            if (cls == "bare-shard") return new Color(1f, 0.5f, 0f);
            if (cls == "painted-with-hard-corner") return Color.cyan;
            if (cls.StartsWith("bare")) return Color.white;
            return new Color(0, 0, 0, 0);
        }

        /// <summary>
        /// Recomputes the mesh normals as area-weighted averages of the face normals,
        /// summed over all vertices that share a position so unwelded seams shade smoothly.
        /// </summary>
        private static void SmoothPaintNormals(Mesh m)
        {
            // The cross product is left unnormalised, so each face adds a vector as long as twice
            // its area. Larger faces weigh more, and the winding sets the direction.
            Vector3[] v = m.vertices;
            int[] t = m.triangles;
            Vector3[] acc = new Vector3[v.Length];
            for (int i = 0; i < t.Length; i += 3)
            {
                Vector3 n = Vector3.Cross(v[t[i + 1]] - v[t[i]], v[t[i + 2]] - v[t[i]]);
                acc[t[i]] += n;
                acc[t[i + 1]] += n;
                acc[t[i + 2]] += n;
            }
            // Unwelded copies: sum over a position coincidence key (smoothing group)
            // instead of the index.
            Dictionary<long, Vector3> grp = new Dictionary<long, Vector3>();
            // Positions are rounded to a 1/20000 grid and the three integers are multiplied and
            // xored into one key. Copies that land in the same cell share a sum, but copies
            // straddling a rounding boundary do not.
            Func<Vector3, long> key = q => Mathf.RoundToInt(q.x * 20000f) * 73856093L ^ Mathf.RoundToInt(q.y * 20000f) * 19349663L ^ Mathf.RoundToInt(q.z * 20000f) * 83492791L;
            for (int i = 0; i < v.Length; i++)
            {
                long k = key(v[i]);
                Vector3 g;
                // Each vertex adds its own accumulated normal to its position group. Every copy
                // later reads back the group total.
                grp[k] = grp.TryGetValue(k, out g) ? g + acc[i] : acc[i];
            }
            Vector3[] nrm = new Vector3[v.Length];
            for (int i = 0; i < v.Length; i++)
            {
                Vector3 a = grp[key(v[i])];
                // A group whose sum is near zero, for example only degenerate faces, falls back to
                // straight up.
                nrm[i] = a.sqrMagnitude > 1e-20f ? a.normalized : Vector3.up;
            }
            // Triangles from every submesh were combined, and the mesh's normals are replaced
            // outright.
            m.normals = nrm;
        }

        /// <summary>
        /// Appends one header line with the material name, shader and keywords. Then it appends one
        /// line per shader property, with floats such as 1.23456 written as 1.235 and textures as
        /// name and size. A null shader stops after the header, and property types not handled
        /// print only the name.
        /// </summary>
        private static void PaintMatDump(StringBuilder sb, string label, Material m)
        {
            CultureInfo ci = CultureInfo.InvariantCulture;
            if (m == null) { sb.Append("  ").Append(label).Append(": null material\n"); return; }
            Shader sh = m.shader;
            sb.Append("  ").Append(label).Append(" mat ").Append(m.name)
              .Append(" shader ").Append(sh != null ? sh.name : "?")
              .Append(" keywords [").Append(string.Join(" ", m.shaderKeywords)).Append("]\n");
            if (sh == null) return;
            for (int if_ = 0; if_ < sh.GetPropertyCount(); if_++)
            {
                string pn = sh.GetPropertyName(if_);
                UnityEngine.Rendering.ShaderPropertyType pt = sh.GetPropertyType(if_);
                sb.Append("      ").Append(pn).Append(' ');
                if (pt == UnityEngine.Rendering.ShaderPropertyType.Float || pt == UnityEngine.Rendering.ShaderPropertyType.Range)
                    sb.Append(m.GetFloat(pn).ToString("0.###", ci));
                else if (pt == UnityEngine.Rendering.ShaderPropertyType.Color)
                    sb.Append(m.GetColor(pn).ToString("F2"));
                else if (pt == UnityEngine.Rendering.ShaderPropertyType.Vector)
                    sb.Append(m.GetVector(pn).ToString("F2"));
                else if (pt == UnityEngine.Rendering.ShaderPropertyType.Texture)
                {
                    Texture tex = m.GetTexture(pn);
                    sb.Append(tex != null ? tex.name + " " + tex.width + "x" + tex.height : "none");
                }
                sb.Append('\n');
            }
        }
    }
}
