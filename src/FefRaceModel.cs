/*
 * Patches equipment cloth setup and player creation for the race model body, and provides a
 * triangle-mesh bounding volume hierarchy for ray and nearest-point queries. Every Player gets a
 * FefRaceModelBody when it wakes. Before VisEquipment builds cloth, the prefix checks the piece,
 * drops MagicaCloth init data, swaps in clones from the body and sets body.ClothStatic from the
 * clone note. The postfix of the same call reads that flag to switch the cloth off. FefSqBvh is
 * built once over vertex and index arrays and then answers Cast, CastTri and Nearest.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;

namespace FairyRace
{
    // Before VisEquipment builds a piece's cloth, its cloth renderers are rebound to per-wearer mesh clones and the
    // MagicaCloth init data is dropped, so the cloth is built against the carried meshes.
    [HarmonyPatch(typeof(VisEquipment), "SetupCloth")]
    public static class FefRaceModel_SetupCloth_Patch
    {
        private static void Prefix(VisEquipment __instance, GameObject item)
        {
            // A piece is carried only when every cloth renderer has bones matching its bind poses; otherwise the
            // cloth is left as the game builds it. Pieces whose largest segment tops the sim cap are worn skinned.
            try
            {
                if (item == null) { return; }
                FefRaceModelBody body = __instance.GetComponent<FefRaceModelBody>();
                if (body == null || !body.RestReady) { return; }
                // ApplyRestNow is called before any renderer is examined or cloned.
                body.ApplyRestNow();
                // ClothStatic is reset for each piece so a flag from an earlier piece cannot reach
                // this piece's postfix.
                body.ClothStatic = false;
                string log = "";

                bool carriable = true;
                int clothPieces = 0;
                foreach (SkinnedMeshRenderer smr in item.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (smr == null || !FefRaceModelBody.IsClothPiece(smr)) { continue; }
                    clothPieces++;
                    Transform[] bones = smr.bones;
                    // A renderer with 40 bind poses but 38 bones marks the whole piece as not
                    // carriable.
                    if (smr.sharedMesh == null || bones == null || bones.Length == 0 || smr.sharedMesh.bindposes.Length != bones.Length) { carriable = false; }
                }
                // With zero cloth renderers or one bad renderer, nothing is dropped or swapped.
                if (clothPieces == 0 || !carriable)
                {
                    Jotunn.Logger.LogInfo("RaceModel cloth: " + item.name + " not carried (" + clothPieces + " cloth renderers, " + (carriable ? "all" : "some without bones") + "): left on the vanilla init data, cloth kept as the game builds it");
                    return;
                }
                foreach (Component cloth in item.GetComponentsInChildren<Component>(true))
                {
                    // MagicaCloth is matched by its simple type name, with no compile-time
                    // reference to the type. A failed drop is recorded in the log and the loop
                    // goes on to the next component.
                    if (cloth == null || cloth.GetType().Name != "MagicaCloth") { continue; }
                    try { log += cloth.name + ": " + FefRaceModelBody.DropClothInitData(cloth) + "; "; }
                    catch (Exception dropEx) { log += cloth.name + ": drop failed " + dropEx.Message + "; "; }
                }

                foreach (SkinnedMeshRenderer smr in item.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    // Renderers whose mesh name contains "_rest" and renderers that are not cloth
                    // pieces keep their mesh.
                    if (smr == null || smr.sharedMesh == null || smr.sharedMesh.name.Contains("_rest") || !FefRaceModelBody.IsClothPiece(smr)) { continue; }
                    string note;
                    Mesh clone = body.CarriedCloneFor(smr, out note);
                    // A null clone leaves the renderer on its original mesh, and the note gives
                    // the reason that is logged.
                    if (clone == null)
                    {
                        Jotunn.Logger.LogInfo("RaceModel cloth: " + smr.name + " not carried: " + note);
                        continue;
                    }
                    smr.sharedMesh = clone;
                    Match rm = Regex.Match(note, @"largest ([0-9.]+) cm");
                    float rd;
                    // The largest segment length is read back from the note text. With "largest
                    // 12.5 cm" and a cap of 10, ClothStatic becomes true. It is never set back
                    // within this piece, so one oversized renderer makes the whole piece skinned.
                    // A note without the pattern leaves the flag as it was.
                    if (rm.Success && float.TryParse(rm.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out rd) && rd > RaceModel.ClothSimMaxCarryCm) { body.ClothStatic = true; }
                    Jotunn.Logger.LogInfo("RaceModel cloth: " + smr.name + " (" + clone.name + ") carried before its cloth build; " + note + "; " + log + (body.ClothStatic ? " carry over " + RaceModel.ClothSimMaxCarryCm.ToString() + " cm: worn skinned, cloth simulation off" : ""));
                }
            }
            catch (Exception ex)
            {
                // The stack trace is flattened onto one line and cut to its first 500 characters.
                Jotunn.Logger.LogWarning("RaceModel cloth prefix failed: " + ex.Message + " | " + (ex.StackTrace ?? "").Replace("\n", " ").Substring(0, Math.Min(500, (ex.StackTrace ?? "").Length)));
            }
        }

        // Over the carry cap the piece is worn skinned: its MagicaCloth components are switched off after the build.
        private static void Postfix(VisEquipment __instance, GameObject item)
        {
            try
            {
                if (item == null) { return; }
                FefRaceModelBody body = __instance.GetComponent<FefRaceModelBody>();
                // This acts only when the prefix of the same SetupCloth call set ClothStatic.
                if (body == null || !body.RestReady || !body.ClothStatic) { return; }
                foreach (Component comp in item.GetComponentsInChildren<Component>(true))
                {
                    if (comp != null && comp.GetType().Name == "MagicaCloth" && comp is Behaviour beh) { beh.enabled = false; }
                }
            }
            catch (Exception ex) { Jotunn.Logger.LogWarning("RaceModel cloth postfix failed: " + ex.Message); }
        }
    }
    [HarmonyPatch(typeof(Player), "Awake")]
    public static class Player_Awake_RaceModel_Patch
    {
        private static void Postfix(Player __instance)
        {
            // The component is added only once; a body that is already present is kept.
            if (__instance.GetComponent<FefRaceModelBody>() == null) { __instance.gameObject.AddComponent<FefRaceModelBody>(); }
        }
    }
    /// <summary>
    /// The vertex and index arrays are kept by reference, so changing them after construction
    /// leaves the built boxes stale.
    /// </summary>
    internal sealed class FefSqBvh
    {
        // Bounding volume hierarchy over a triangle mesh for ray casts and nearest-point queries. Leaves hold up to
        // four triangles; inner nodes split at the median centroid along the longest box axis.
        private struct Node
        {
            public Vector3 Min, Max;
            public int Left, Right;
            /// <summary>
            /// A node with Count greater than 0 is a leaf covering m_ord[Start .. Start+Count). An
            /// inner node has Count 0 and uses Left and Right.
            /// </summary>
            public int Start, Count;
        }
        private readonly Vector3[] m_v;
        private readonly int[] m_t;
        private readonly List<Node> m_n = new List<Node>();
        /// <summary>
        /// Permutation of triangle numbers; Build reorders slices of it so that each leaf's
        /// triangles are contiguous.
        /// </summary>
        private readonly int[] m_ord;
        public FefSqBvh(Vector3[] v, int[] t)
        {
            m_v = v; m_t = t;
            int n = t.Length / 3;
            m_ord = new int[n];
            for (int i = 0; i < n; i++) { m_ord[i] = i; }
            var cen = new Vector3[n];
            // Triangle centroids are used only to order triangles for the median split.
            for (int i = 0; i < n; i++) { cen[i] = (v[t[3 * i]] + v[t[3 * i + 1]] + v[t[3 * i + 2]]) / 3f; }
            // An empty index array builds no nodes, and every query then returns a miss at once.
            if (n > 0) { Build(0, n, cen); }
        }
        private int Build(int s, int c, Vector3[] cen)
        {
            // The box starts inverted at ±1e9 and grows around the vertices of every triangle in
            // the slice.
            var mn = new Vector3(1e9f, 1e9f, 1e9f); var mx = -mn;
            for (int i = s; i < s + c; i++)
            {
                for (int k = 0; k < 3; k++)
                {
                    Vector3 p = m_v[m_t[3 * m_ord[i] + k]];
                    mn = Vector3.Min(mn, p); mx = Vector3.Max(mx, p);
                }
            }
            int idx = m_n.Count;
            // The node is added before its children, so the root is index 0. The children's
            // indices are written back into this slot once both subtrees exist.
            m_n.Add(new Node { Min = mn, Max = mx, Start = s, Count = c });
            if (c <= 4) { return idx; }
            Vector3 e = mx - mn;
            int axis = (e.x >= e.y && e.x >= e.z) ? 0 : (e.y >= e.z ? 1 : 2);
            Array.Sort(m_ord, s, c, Comparer<int>.Create((a, b) => cen[a][axis].CompareTo(cen[b][axis])));
            int h = c / 2;
            // For example, 9 triangles sort along the longest axis and split at h=4. The left 4
            // become a leaf, and the right 5 split again into 2 and 3.
            int l = Build(s, h, cen), r = Build(s + h, c - h, cen);
            var node = m_n[idx]; node.Left = l; node.Right = r; node.Count = 0; m_n[idx] = node;
            return idx;
        }
        // First hit distance along the (unit) ray inside maxT, Moeller-Trumbore with the slab cut, -1 on miss.
        public float Cast(Vector3 o, Vector3 d, float maxT)
        {
            if (m_n.Count == 0) { return -1f; }
            // Near-zero direction components are replaced by 1e-12, so the slab test gets a huge
            // finite inverse instead of dividing by zero.
            float ix = 1f / (Mathf.Abs(d.x) < 1e-12f ? 1e-12f : d.x);
            float iy = 1f / (Mathf.Abs(d.y) < 1e-12f ? 1e-12f : d.y);
            float iz = 1f / (Mathf.Abs(d.z) < 1e-12f ? 1e-12f : d.z);
            float best = maxT;
            bool hit = false;
            var stack = new int[96];
            int top = 0;
            // Children are pushed only while at least two free slots remain in the 96-slot stack.
            stack[top++] = 0;
            while (top > 0)
            {
                Node nd = m_n[stack[--top]];
                float t0, t1, tEnter;
                t0 = (nd.Min.x - o.x) * ix; t1 = (nd.Max.x - o.x) * ix;
                tEnter = Mathf.Min(t0, t1);
                float tExit = Mathf.Max(t0, t1);
                t0 = (nd.Min.y - o.y) * iy; t1 = (nd.Max.y - o.y) * iy;
                tEnter = Mathf.Max(tEnter, Mathf.Min(t0, t1)); tExit = Mathf.Min(tExit, Mathf.Max(t0, t1));
                t0 = (nd.Min.z - o.z) * iz; t1 = (nd.Max.z - o.z) * iz;
                tEnter = Mathf.Max(tEnter, Mathf.Min(t0, t1)); tExit = Mathf.Min(tExit, Mathf.Max(t0, t1));
                // A box is skipped when the ray leaves it before max(enter, 0), which means it is
                // missed or behind the origin, or when it is entered beyond the best hit so far.
                if (tExit < Mathf.Max(tEnter, 0f) || tEnter > best) { continue; }
                if (nd.Count > 0)
                {
                    for (int i = nd.Start; i < nd.Start + nd.Count; i++)
                    {
                        int tri = 3 * m_ord[i];
                        Vector3 p0 = m_v[m_t[tri]];
                        Vector3 e1 = m_v[m_t[tri + 1]] - p0;
                        Vector3 e2 = m_v[m_t[tri + 2]] - p0;
                        Vector3 p = Vector3.Cross(d, e2);
                        float det = Vector3.Dot(e1, p);
                        // A determinant near zero means the ray is parallel to the triangle's
                        // plane.
                        if (Mathf.Abs(det) < 1e-12f) { continue; }
                        float inv = 1f / det;
                        Vector3 tv = o - p0;
                        float u = Vector3.Dot(tv, p) * inv;
                        if (u < 0f || u > 1f) { continue; }
                        Vector3 q = Vector3.Cross(tv, e1);
                        float v = Vector3.Dot(d, q) * inv;
                        if (v < 0f || u + v > 1f) { continue; }
                        float ht = Vector3.Dot(e2, q) * inv;
                        // Hits at 1e-7 or closer are ignored, so a ray starting on a surface does
                        // not hit that surface. ht is measured in lengths of d.
                        if (ht > 1e-7f && ht < best) { best = ht; hit = true; }
                    }
                }
                else if (top + 2 < stack.Length)
                {
                    stack[top++] = nd.Left;
                    stack[top++] = nd.Right;
                }
            }
            // A ray that enters boxes but hits no triangle returns -1, not maxT.
            return hit ? best : -1f;
        }
        // As Cast, and also reports the index of the triangle hit first (-1 on miss).
        public float CastTri(Vector3 o, Vector3 d, float maxT, out int tri)
        {
            // tri receives the triangle number (m_ord[i]), not the leaf slot, so 3*tri indexes the
            // index array.
            tri = -1;
            if (m_n.Count == 0) { return -1f; }
            float ix = 1f / (Mathf.Abs(d.x) < 1e-12f ? 1e-12f : d.x);
            float iy = 1f / (Mathf.Abs(d.y) < 1e-12f ? 1e-12f : d.y);
            float iz = 1f / (Mathf.Abs(d.z) < 1e-12f ? 1e-12f : d.z);
            float best = maxT;
            var stack = new int[96];
            int top = 0;
            stack[top++] = 0;
            while (top > 0)
            {
                Node nd = m_n[stack[--top]];
                float t0 = (nd.Min.x - o.x) * ix, t1 = (nd.Max.x - o.x) * ix;
                float tEnter = Mathf.Min(t0, t1), tExit = Mathf.Max(t0, t1);
                t0 = (nd.Min.y - o.y) * iy; t1 = (nd.Max.y - o.y) * iy;
                tEnter = Mathf.Max(tEnter, Mathf.Min(t0, t1)); tExit = Mathf.Min(tExit, Mathf.Max(t0, t1));
                t0 = (nd.Min.z - o.z) * iz; t1 = (nd.Max.z - o.z) * iz;
                tEnter = Mathf.Max(tEnter, Mathf.Min(t0, t1)); tExit = Mathf.Min(tExit, Mathf.Max(t0, t1));
                if (tExit < Mathf.Max(tEnter, 0f) || tEnter > best) { continue; }
                if (nd.Count == 0)
                {
                    if (top + 2 < stack.Length) { stack[top++] = nd.Left; stack[top++] = nd.Right; }
                    continue;
                }
                for (int i = nd.Start; i < nd.Start + nd.Count; i++)
                {
                    int first = 3 * m_ord[i];
                    Vector3 p0 = m_v[m_t[first]];
                    Vector3 e1 = m_v[m_t[first + 1]] - p0;
                    Vector3 e2 = m_v[m_t[first + 2]] - p0;
                    Vector3 pv = Vector3.Cross(d, e2);
                    float det = Vector3.Dot(e1, pv);
                    if (Mathf.Abs(det) < 1e-12f) { continue; }
                    float inv = 1f / det;
                    Vector3 tv = o - p0;
                    float u = Vector3.Dot(tv, pv) * inv;
                    if (u < 0f || u > 1f) { continue; }
                    Vector3 qv = Vector3.Cross(tv, e1);
                    float w = Vector3.Dot(d, qv) * inv;
                    if (w < 0f || u + w > 1f) { continue; }
                    float ht = Vector3.Dot(e2, qv) * inv;
                    if (ht > 1e-7f && ht < best) { best = ht; tri = m_ord[i]; }
                }
            }
            // A miss is known from tri staying -1, since best is only lowered together with tri.
            return tri < 0 ? -1f : best;
        }
        // Closest point on the mesh to p within maxD (Ericson's closest point on triangle), false when nothing lies
        // inside that distance.
        public bool Nearest(Vector3 p, float maxD, out Vector3 q)
        {
            q = Vector3.zero;
            if (m_n.Count == 0) { return false; }
            // Distances are compared squared. For example, maxD=0.02 gives a bound of 0.0004.
            float best = maxD * maxD;
            bool hit = false;
            var stack = new int[128];
            int top = 0;
            stack[top++] = 0;
            while (top > 0)
            {
                Node nd = m_n[stack[--top]];
                // Clamping p into the box gives the box's closest point to p. A box no closer than
                // the best so far is pruned.
                Vector3 box = Vector3.Max(nd.Min, Vector3.Min(p, nd.Max));
                if ((box - p).sqrMagnitude >= best) { continue; }
                if (nd.Count > 0)
                {
                    for (int i = nd.Start; i < nd.Start + nd.Count; i++)
                    {
                        int tri = 3 * m_ord[i];
                        Vector3 c = ClosestOnTri(p, m_v[m_t[tri]], m_v[m_t[tri + 1]], m_v[m_t[tri + 2]]);
                        float dd = (c - p).sqrMagnitude;
                        // The comparison is strict, so on equal distances the first triangle found
                        // keeps the result.
                        if (dd < best) { best = dd; q = c; hit = true; }
                    }
                }
                else if (top + 2 < stack.Length)
                {
                    stack[top++] = nd.Left;
                    stack[top++] = nd.Right;
                }
            }
            return hit;
        }
        private static Vector3 ClosestOnTri(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            // Ericson real-time collision detection, region walk.
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            // Example: with a=(0,0,0), b=(1,0,0), c=(0,1,0) and p=(-1,-1,0), d1=-1 and d2=-1, so a
            // is returned.
            if (d1 <= 0f && d2 <= 0f) { return a; }
            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) { return b; }
            float vc = d1 * d4 - d3 * d2;
            // The code goes on to test the b vertex region and then the ab edge region. On the
            // edge, the point is a plus ab scaled by d1/(d1-d3).
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) { return a + ab * (d1 / (d1 - d3)); }
            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) { return c; }
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) { return a + ac * (d2 / (d2 - d6)); }
            float va = d3 * d6 - d5 * d4;
            // The c vertex region, the ac edge and the bc edge are tested in that order before the
            // interior case below.
            if (va <= 0f && (d4 - d3) >= 0f && (d5 - d6) >= 0f) { return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6))); }
            float den = 1f / (va + vb + vc);
            // Interior case from barycentric weights: with the triangle above and p=(0.25,0.25,1),
            // va=0.5, vb=0.25 and vc=0.25, giving (0.25,0.25,0).
            return a + ab * (vb * den) + ac * (vc * den);
        }
    }
}
