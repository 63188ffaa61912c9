using System;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    public partial class FefRaceModelBody : MonoBehaviour
    {
        // Nearest-vertex lookup over a point subset, on a cubic grid.
        private sealed class GfNear
        {
            private readonly Vector3[] m_p;
            private readonly float m_cell;
            private readonly Dictionary<(int, int, int), List<int>> m_grid = new Dictionary<(int, int, int), List<int>>();

            internal GfNear(Vector3[] p, List<int> idx, float cell)
            {
                m_p = p;
                m_cell = Mathf.Max(1e-6f, cell);
                foreach (int i in idx)
                {
                    var k = Key(p[i]);
                    if (!m_grid.TryGetValue(k, out List<int> l)) m_grid[k] = l = new List<int>();
                    l.Add(i);
                }
            }

            private (int, int, int) Key(Vector3 q) =>
                (Mathf.FloorToInt(q.x / m_cell), Mathf.FloorToInt(q.y / m_cell), Mathf.FloorToInt(q.z / m_cell));

            /// <summary>The nearest indexed point to q, or -1 when there is none.</summary>
            internal int Nearest(Vector3 q)
            {
                if (m_grid.Count == 0) return -1;
                var c = Key(q);
                int best = -1;
                float bd = float.MaxValue;
                for (int ring = 0; ring < 64; ring++)
                {
                    for (int x = c.Item1 - ring; x <= c.Item1 + ring; x++)
                        for (int y = c.Item2 - ring; y <= c.Item2 + ring; y++)
                            for (int z = c.Item3 - ring; z <= c.Item3 + ring; z++)
                            {
                                if (Math.Max(Math.Abs(x - c.Item1), Math.Max(Math.Abs(y - c.Item2), Math.Abs(z - c.Item3))) != ring) continue;
                                if (!m_grid.TryGetValue((x, y, z), out List<int> l)) continue;
                                foreach (int i in l)
                                {
                                    float d = (m_p[i] - q).sqrMagnitude;
                                    if (d < bd) { bd = d; best = i; }
                                }
                            }
                    // Cells past this ring are at least ring cells away.
                    if (best >= 0 && Mathf.Sqrt(bd) <= ring * m_cell) break;
                }
                return best;
            }
        }

        /// <summary>
        /// Moves every hanging group by its own hang instead of the per-vertex push it was given:
        /// a group that encircles a bone (ring) is refitted around the race surface, a rigid group
        /// moves as one by its bone's anchor displacement (or, without one, by the push of the mail
        /// vertex nearest it), and a big group takes the push of the nearest mail vertex vertex by
        /// vertex. Mail-body vertices keep their push. Returns the worst edge-length change of the
        /// rigid groups (0 when they moved as one).
        /// </summary>
        internal static float GfAnchorMove(GfAnchorPlan P, Vector3[] verts, int[] tris, Vector3[] outV,
            Func<List<int>, Vector3?> boneDisp, Func<List<int>, Vector3[]> ring)
        {
            var bodyIdx = new List<int>();
            for (int i = 0; i < verts.Length; i++) if (!P.Hang[i]) bodyIdx.Add(i);
            GfBoxSide(verts, out float side);
            var near = new GfNear(verts, bodyIdx, Mathf.Max(1e-4f, side / 32f));
            Vector3 Push(Vector3 at)
            {
                int b = near.Nearest(at);
                return b >= 0 ? outV[b] - verts[b] : Vector3.zero;
            }
            for (int g = 0; g < P.GroupVerts.Length; g++)
            {
                List<int> vs = P.GroupVerts[g];
                if (vs.Count == 0) continue;
                Vector3[] fit = ring != null ? ring(vs) : null;
                if (fit != null && fit.Length == vs.Count)
                {
                    P.Ring[g] = true;
                    for (int k = 0; k < vs.Count; k++) outV[vs[k]] = fit[k];
                    continue;
                }
                if (P.Rigid[g])
                {
                    Vector3? d = boneDisp != null ? boneDisp(vs) : null;
                    if (!d.HasValue)
                    {
                        // The mail spot: the push of the mail vertex nearest the group's middle.
                        Vector3 cen = Vector3.zero;
                        foreach (int i in vs) cen += verts[i];
                        cen /= vs.Count;
                        int rep = vs[0];
                        float bd = float.MaxValue;
                        foreach (int i in vs) { float q = (verts[i] - cen).sqrMagnitude; if (q < bd) { bd = q; rep = i; } }
                        d = Push(verts[rep]);
                    }
                    foreach (int i in vs) outV[i] = verts[i] + d.Value;
                }
                else
                    foreach (int i in vs) outV[i] = verts[i] + Push(verts[i]);
            }
            float dev = 0f;
            for (int t = 0; t + 2 < tris.Length; t += 3)
                for (int k = 0; k < 3; k++)
                {
                    int a = tris[t + k], b = tris[t + (k + 1) % 3];
                    int g = P.Group[a];
                    if (g < 0 || g != P.Group[b] || !P.Rigid[g] || P.Ring[g]) continue;
                    float l0 = (verts[a] - verts[b]).magnitude;
                    if (l0 < 1e-7f) continue;
                    dev = Mathf.Max(dev, Mathf.Abs((outV[a] - outV[b]).magnitude / l0 - 1f));
                }
            return dev;
        }

        /// <summary>
        /// The race body's triangles for the ring fit, per fitted bone: the corners (in threes) of
        /// the triangles of that bone's group, in the bone's own frame.
        /// </summary>
        static Dictionary<int, List<Vector3>> GfAnchorFineRay(Transform[] bones, GfBone[] gf, float[] unitScale,
            Vector3[] body, int[] raceTris, string[] group)
        {
            var o = new Dictionary<int, List<Vector3>>();
            for (int b = 0; b < bones.Length && b < gf.Length; b++)
            {
                if (bones[b] == null || gf[b] == null || !gf[b].Valid || unitScale[b] <= 0f) continue;
                string g = RaceModel.GfGroup(bones[b].name);
                var l = new List<Vector3>();
                for (int t = 0; t + 2 < raceTris.Length; t += 3)
                {
                    if (group[raceTris[t]] != g) continue;
                    for (int k = 0; k < 3; k++) l.Add(bones[b].InverseTransformPoint(body[raceTris[t + k]]));
                }
                if (l.Count > 0) o[b] = l;
            }
            return o;
        }

        // The distance from the bone axis out along p's radial direction to the first race
        // triangle it meets (bone frame), or NaN.
        static float GfFineR(List<Vector3> tris, GfBone g, Vector3 p)
        {
            float along = Vector3.Dot(p, g.Axis);
            Vector3 o = g.Axis * along;
            Vector3 d = p - o;
            if (d.sqrMagnitude < 1e-12f) return float.NaN;
            d.Normalize();
            float best = float.MaxValue;
            for (int i = 0; i + 2 < tris.Count; i += 3)
            {
                Vector3 e1 = tris[i + 1] - tris[i], e2 = tris[i + 2] - tris[i];
                Vector3 pv = Vector3.Cross(d, e2);
                float det = Vector3.Dot(e1, pv);
                if (Mathf.Abs(det) < 1e-12f) continue;
                Vector3 tv = o - tris[i];
                float u = Vector3.Dot(tv, pv) / det;
                if (u < 0f || u > 1f) continue;
                Vector3 qv = Vector3.Cross(tv, e1);
                float v = Vector3.Dot(d, qv) / det;
                if (v < 0f || u + v > 1f) continue;
                float t = Vector3.Dot(e2, qv) / det;
                if (t > 0f && t < best) best = t;
            }
            return best < float.MaxValue ? best : float.NaN;
        }

        /// <summary>
        /// A group that goes round its dominant bone (at least 300 degrees of it) refitted as a
        /// ring: each vertex keeps its vanilla clearance over the vanilla surface, now measured from
        /// the race surface (the fine ray where there is one, else the grid), never closer than the
        /// race floor. Null for a group that does not go round a usable bone.
        /// </summary>
        static Vector3[] GfAnchorRing(List<int> vs, int gi, Vector3[] verts, Vector3[] origV,
            Transform[] bones, BoneWeight[] bw, GfBone[] gf, GfBone[] gv, Matrix4x4[] nb, Matrix4x4[] obp,
            Matrix4x4[] bpInv, float[] unitScale, List<string> log, out int bIn, Dictionary<int, List<Vector3>> fine)
        {
            bIn = -1;
            if (vs.Count < 8 || gv == null) return null;
            var wb = new Dictionary<int, float>();
            foreach (int i in vs)
            {
                BoneWeight w = bw[i];
                int[] bi = { w.boneIndex0, w.boneIndex1, w.boneIndex2, w.boneIndex3 };
                float[] ws = { w.weight0, w.weight1, w.weight2, w.weight3 };
                for (int k = 0; k < 4; k++)
                    if (ws[k] > 0f && bi[k] < bones.Length)
                        wb[bi[k]] = (wb.TryGetValue(bi[k], out float c) ? c : 0f) + ws[k];
            }
            int b = -1;
            float bwv = 0f;
            foreach (var kv in wb)
                if (kv.Value > bwv && gf[kv.Key] != null && gf[kv.Key].Valid && gf[kv.Key].HasVan && gv[kv.Key] != null && gv[kv.Key].HasVan)
                { bwv = kv.Value; b = kv.Key; }
            if (b < 0) return null;
            GfBone G = gf[b], V = gv[b];
            var ang = new List<float>();
            foreach (int i in vs)
            {
                GfCell(G, nb[b].MultiplyPoint3x4(verts[i]), out _, out float f, out _);
                ang.Add(f);
            }
            float cover = GfRingCover(ang);
            if (cover < 300f * Mathf.Deg2Rad) return null;
            float unitCm = 100f * unitScale[b];
            List<Vector3> tris = null;
            if (fine != null) fine.TryGetValue(b, out tris);
            var o = new Vector3[vs.Count];
            int fromRay = 0;
            for (int k = 0; k < vs.Count; k++)
            {
                int i = vs[k];
                Vector3 p = nb[b].MultiplyPoint3x4(verts[i]);
                GfCell(G, p, out float aR, out float fR, out _);
                GfCell(V, obp[b].MultiplyPoint3x4(origV[i]), out float aV, out float fV, out float rV);
                GfSurfPair(G, aR, fR, V, aV, fV, unitCm, out float raceR, out float vanR, out _);
                if (tris != null)
                {
                    float hit = GfFineR(tris, G, p);
                    if (!float.IsNaN(hit)) { raceR = hit; fromRay++; }
                }
                float clr = Mathf.Max(rV - vanR, RaceModel.GfRaceFloorCm / unitCm);
                float along = Vector3.Dot(p, G.Axis);
                Vector3 rad = p - along * G.Axis;
                if (rad.sqrMagnitude < 1e-12f) { o[k] = verts[i]; continue; }
                o[k] = bpInv[b].MultiplyPoint3x4(G.Axis * along + rad.normalized * (raceR + clr));
            }
            bIn = b;
            log.Add($"  group {gi} ({vs.Count} verts): ring round {bones[b].name} ({cover * Mathf.Rad2Deg:0} deg), refitted over the race " +
                    $"surface ({fromRay} by fine ray, {vs.Count - fromRay} by grid)");
            return o;
        }

        /// <summary>
        /// Mail-body vertices that share one place at rest (seam copies) are put back on one place
        /// after the fit: their mean. Returns the triangles that had a corner moved.
        /// </summary>
        static int GfAnchorWeld(GfAnchorPlan P, Vector3[] verts, int[] tris, Vector3[] outV, BoneWeight[] bw)
        {
            GfBoxSide(verts, out float side);
            float q = 1f / Mathf.Max(1e-9f, side * 1e-5f);
            var at = new Dictionary<(long, long, long), List<int>>();
            for (int i = 0; i < verts.Length; i++)
            {
                if (P.Hang[i]) continue;
                var k = ((long)Mathf.Round(verts[i].x * q), (long)Mathf.Round(verts[i].y * q), (long)Mathf.Round(verts[i].z * q));
                if (!at.TryGetValue(k, out List<int> l)) at[k] = l = new List<int>();
                l.Add(i);
            }
            var moved = new bool[verts.Length];
            foreach (List<int> l in at.Values)
            {
                if (l.Count < 2) continue;
                Vector3 m = Vector3.zero;
                foreach (int i in l) m += outV[i];
                m /= l.Count;
                foreach (int i in l)
                {
                    if ((outV[i] - m).sqrMagnitude > 1e-14f) moved[i] = true;
                    outV[i] = m;
                }
            }
            int n = 0;
            for (int t = 0; t + 2 < tris.Length; t += 3)
                if (moved[tris[t]] || moved[tris[t + 1]] || moved[tris[t + 2]]) n++;
            return n;
        }

        /// <summary>
        /// For every refitted ring: the median world gap between the ring and the race surface
        /// under it. Over 1 cm inside counts as RING INSIDE, over 4 cm out as RING FLOAT.
        /// </summary>
        static void GfAnchorRingCheck(GfAnchorPlan P, Dictionary<int, int> ringBone, Vector3[] outV, Transform[] bones,
            Matrix4x4[] nb, GfBone[] gf, Vector3[] body, int[] raceTris, string[] group, List<string> log)
        {
            int inside = 0, floating = 0;
            var unit = new float[bones.Length];
            for (int i = 0; i < bones.Length; i++) unit[i] = bones[i] != null ? bones[i].lossyScale.x : 0f;
            Dictionary<int, List<Vector3>> fine = GfAnchorFineRay(bones, gf, unit, body, raceTris, group);
            foreach (var kv in ringBone)
            {
                int g = kv.Key, b = kv.Value;
                if (!fine.TryGetValue(b, out List<Vector3> tris)) { log.Add($"  ring check group {g}: no race surface on {bones[b].name}"); continue; }
                var gaps = new List<float>();
                foreach (int i in P.GroupVerts[g])
                {
                    Vector3 p = nb[b].MultiplyPoint3x4(outV[i]);
                    float r = GfFineR(tris, gf[b], p);
                    if (float.IsNaN(r)) continue;
                    float along = Vector3.Dot(p, gf[b].Axis);
                    gaps.Add(((p - along * gf[b].Axis).magnitude - r) * 100f * unit[b]);
                }
                if (gaps.Count == 0) { log.Add($"  ring check group {g}: no ray met the race surface"); continue; }
                float med = Pct(gaps, 0.5f);
                if (med < -1f) { inside++; log.Add($"GFANCHOR RING INSIDE group {g} on {bones[b].name}: median {med:0.0} cm inside the race surface"); }
                else if (med > 4f) { floating++; log.Add($"GFANCHOR RING FLOAT group {g} on {bones[b].name}: median {med:0.0} cm off the race surface"); }
                else log.Add($"  ring check group {g} on {bones[b].name}: median gap {med:0.0} cm");
            }
            RaceModel.LastAnchorRingGroups = ringBone.Count;
            RaceModel.LastAnchorRingInside = inside;
            RaceModel.LastAnchorRingFloat = floating;
        }
    }
}
