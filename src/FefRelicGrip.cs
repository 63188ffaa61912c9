using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Mesh measurements for relic weapons: the long axis of a vertex set, cross-sections around
    /// the grip, bow length and curve, outline profiles, and scaling a built relic's handle so its
    /// grip diameter matches the genuine counterpart's.
    /// </summary>
    public static class FefRelicGrip
    {
        /// <summary>Recorded grip data per gear mesh: grip start, grip end, radius and a done flag.</summary>
        public static readonly Dictionary<GearMesh, float[]> Recorded = new Dictionary<GearMesh, float[]>();
        /// <summary>Explicit grip diameters (m) by relic id, used in place of the counterpart's measured slice.</summary>
        public static readonly Dictionary<string, float> RelicGripDia = new Dictionary<string, float>();
        /// <summary>
        /// Half thickness of the grip slice: 4 cm either side of the fist, an 8 cm slab.
        /// </summary>
        public const float Half = 0.04f;

        /// <summary>Stores the grip span and radius of a gear mesh, not yet matched.</summary>
        public static void Record(GearMesh m, float y0, float y1, float r)
        {
            // The fourth value stays 0 until MatchGrip marks it 1. Recording again resets it, so
            // the grip is matched anew.
            Recorded[m] = new[] { y0, y1, r, 0f };
        }

        /// <summary>The principal axis of the points (power iteration on their covariance), seeded with the point farthest from the centre.</summary>
        public static Vector3 LongAxis(List<Vector3> p)
        {
            if (p.Count < 3) return Vector3.up;
            Vector3 c = Vector3.zero;
            foreach (Vector3 v in p) c += v;
            c /= p.Count;
            float xx = 0, xy = 0, xz = 0, yy = 0, yz = 0, zz = 0;
            Vector3 seed = Vector3.up; float best = -1;
            foreach (Vector3 v in p)
            {
                Vector3 d = v - c;
                xx += d.x * d.x; xy += d.x * d.y; xz += d.x * d.z;
                yy += d.y * d.y; yz += d.y * d.z; zz += d.z * d.z;
                // The farthest point tends to lie along the long axis, so the iteration does not
                // start near perpendicular to it. The sign of the result follows that point.
                if (d.sqrMagnitude > best) { best = d.sqrMagnitude; seed = d; }
            }
            Vector3 axis = seed.sqrMagnitude > 1e-12f ? seed.normalized : Vector3.up;
            for (int it = 0; it < 40; it++)
            {
                axis = new Vector3(
                    xx * axis.x + xy * axis.y + xz * axis.z,
                    xy * axis.x + yy * axis.y + yz * axis.z,
                    xz * axis.x + yz * axis.y + zz * axis.z);
                if (axis.sqrMagnitude < 1e-20f) return Vector3.up;
                axis.Normalize();
            }
            return axis;
        }

        /// <summary>Greatest and smallest cross-section measures of the points within half of the plane through fist across the axis - false when the slice has under six vertices.</summary>
        public static bool Slice(List<Vector3> p, Vector3 fist, Vector3 axis, float half, out float dMax, out float dMin, out int n)
        {
            // The helper vector is switched when the axis is near vertical, so the cross product
            // never nears zero.
            Vector3 u = Vector3.Cross(axis, Mathf.Abs(axis.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
            Vector3 w = Vector3.Cross(axis, u).normalized;
            float u0 = 1e9f, u1 = -1e9f, w0 = 1e9f, w1 = -1e9f;
            n = 0;
            foreach (Vector3 v in p)
            {
                Vector3 d = v - fist;
                if (Mathf.Abs(Vector3.Dot(d, axis)) > half) continue;
                float a = Vector3.Dot(d, u), b = Vector3.Dot(d, w);
                u0 = Mathf.Min(u0, a); u1 = Mathf.Max(u1, a);
                w0 = Mathf.Min(w0, b); w1 = Mathf.Max(w1, b);
                n++;
            }
            if (n < 6) { dMax = dMin = 0; return false; }
            // These are extents along u and w, a box rather than a true diameter. A round grip 3
            // cm across reads 3 by 3, while an oval turned 45 degrees reads wider than its narrow
            // side.
            float apw = u1 - u0, cross = w1 - w0;
            dMax = Mathf.Max(apw, cross);
            dMin = Mathf.Min(apw, cross);
            return true;
        }

        /// <summary>The bow's length along the axis (metres end to end) and its curve (the deepest gap of the points against the chord between the ends).</summary>
        public static void BowStats(List<Vector3> p, Vector3 axis, out float length, out float curve)
        {
            float a0 = 1e9f, a1 = -1e9f;
            Vector3 ap0 = Vector3.zero, ap1 = Vector3.zero;
            foreach (Vector3 v in p)
            {
                float t = Vector3.Dot(v, axis);
                if (t < a0) { a0 = t; ap0 = v; }
                if (t > a1) { a1 = t; ap1 = v; }
            }
            length = a1 - a0;
            curve = 0;
            Vector3 chord = ap1 - ap0;
            if (chord.sqrMagnitude < 1e-10f) return;
            Vector3 cu = chord.normalized;
            // The length of the cross product with a unit vector is the distance from the line
            // through both ends. A point 5 cm off that line gives 0.05.
            foreach (Vector3 v in p) curve = Mathf.Max(curve, Vector3.Cross(v - ap0, cu).magnitude);
        }

        /// <summary>The normal of the relic's main plane: the long axis, then the long axis of what remains across it, crossed.</summary>
        public static Vector3 PlaneNormal(List<Vector3> p)
        {
            Vector3 g = LongAxis(p);
            var rest = new List<Vector3>(p.Count);
            // Removing each point's part along g makes the second long axis the widest direction
            // across it.
            foreach (Vector3 v in p) rest.Add(v - g * Vector3.Dot(v, g));
            Vector3 apw = LongAxis(rest);
            return Vector3.Cross(g, apw).normalized;
        }

        /// <summary>The outline in n sections along the chord: the midpoint of the material's reach across the widest direction in each section (centimetres), '-' where there is nothing.</summary>
        public static string Profile(List<Vector3> p, Vector3 axis, int n)
        {
            float t0 = 1e9f, t1 = -1e9f;
            Vector3 ap0 = Vector3.zero, ap1 = Vector3.zero;
            foreach (Vector3 v in p)
            {
                float t = Vector3.Dot(v, axis);
                if (t < t0) { t0 = t; ap0 = v; }
                if (t > t1) { t1 = t; ap1 = v; }
            }
            Vector3 chord = ap1 - ap0;
            if (chord.sqrMagnitude < 1e-10f) return "";
            Vector3 cu = chord.normalized;
            float spread = 0f; Vector3 across = Vector3.zero;
            foreach (Vector3 v in p)
            {
                Vector3 d = v - ap0;
                Vector3 rest = d - cu * Vector3.Dot(d, cu);
                if (rest.magnitude > spread) { spread = rest.magnitude; across = rest.normalized; }
            }
            float[] lo = new float[n], hi = new float[n];
            for (int i = 0; i < n; i++) { lo[i] = 1e9f; hi[i] = -1e9f; }
            float slot = Vector3.Dot(chord, cu);
            foreach (Vector3 v in p)
            {
                Vector3 d = v - ap0;
                // Sections are assigned by fraction along the chord. With n = 10 and a 1 m chord,
                // a point 0.37 m along lands in section 3, and the far end clamps to n - 1.
                int k = Mathf.Clamp((int)(Vector3.Dot(d, cu) / Mathf.Max(1e-6f, slot) * n), 0, n - 1);
                float a = Vector3.Dot(d, across);
                lo[k] = Mathf.Min(lo[k], a); hi[k] = Mathf.Max(hi[k], a);
            }
            var sb = new StringBuilder();
            for (int i = 0; i < n; i++)
                sb.Append(hi[i] < lo[i] ? "-" : ((lo[i] + hi[i]) * 50f).ToString("F1")).Append(i < n - 1 ? " " : "");
            return sb.ToString();
        }

        /// <summary>A mesh copied to world space: skinned meshes baked and moved by their rendering node, plain ones through the renderer's own matrix. False without vertices to read.</summary>
        public static bool WorldVerts(Renderer r, List<Vector3> o)
        {
            try
            {
                if (r is SkinnedMeshRenderer skr)
                {
                    Mesh baked = new Mesh();
                    // The true argument bakes the renderer's scale into the vertices, so the
                    // matrix below carries only position and rotation, and scale is not applied
                    // twice.
                    skr.BakeMesh(baked, true);
                    var nodeToWorld = Matrix4x4.TRS(r.transform.position, r.transform.rotation, Vector3.one);
                    foreach (Vector3 v in baked.vertices) o.Add(nodeToWorld.MultiplyPoint3x4(v));
                    UnityEngine.Object.Destroy(baked);
                    return true;
                }
                var mf = r.GetComponent<MeshFilter>();
                Mesh plain = mf != null ? mf.sharedMesh : null;
                if (plain == null || !plain.isReadable) return false;
                var toW = r.transform.localToWorldMatrix;
                foreach (Vector3 v in plain.vertices) o.Add(toW.MultiplyPoint3x4(v));
                return true;
            }
            catch { return false; }
        }

        /// <summary>The prefab's whole readable vertex set in its own root space, skipping particles and the arm model; unreadable meshes are counted.</summary>
        public static List<Vector3> PrefabVerts(Transform at, out int unreadable)
        {
            var o = new List<Vector3>();
            unreadable = 0;
            var toLocal = at.worldToLocalMatrix;
            foreach (Renderer r in at.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer || r.name == "fef_arm_model") continue;
                // Skinned meshes are read from their stored mesh here, not baked as in WorldVerts.
                Mesh mesh = (r as SkinnedMeshRenderer) != null ? ((SkinnedMeshRenderer)r).sharedMesh : r.GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) continue;
                if (!mesh.isReadable) { unreadable++; continue; }
                // Renderer to world, then world to the root, so wherever the prefab sits in the
                // world cancels out.
                var toRoot = toLocal * r.transform.localToWorldMatrix;
                foreach (Vector3 v in mesh.vertices) o.Add(toRoot.MultiplyPoint3x4(v));
            }
            return o;
        }

        private static string Cm(float v) => (v * 100f).ToString("F2");

        /// <summary>
        /// Scales the built relic's handle so its grip diameter matches the target: an explicit
        /// RelicGripDia entry first, else the genuine counterpart's own measured slice. The factor
        /// is clamped to 0.4 - 2.5, and only vertices within the recorded grip span (extended
        /// 2.1 radii below) and within 1.7 radii of the axis are widened. Runs once per recorded mesh.
        /// </summary>
        public static void MatchGrip(string id, Transform cpAt, GearMesh gm, Mesh mesh, Quaternion rot, float s, Vector3 pos, List<string> log)
        {
            try
            {
                if (!Recorded.TryGetValue(gm, out var rec)) { log.Add($"{id}: RELIC grip: no Grip() recorded"); return; }
                if (rec[3] > 0) return;
                Vector3[] verts = mesh.vertices;
                var world = new List<Vector3>(verts.Length);
                // Uses the same rotation, scale and position as the placed relic, so the slice at
                // the origin sits where the fist is taken to be.
                foreach (Vector3 v in verts) world.Add(rot * (v * s) + pos);
                Vector3 axis = LongAxis(world);
                if (!Slice(world, Vector3.zero, axis, Half, out float bMax, out float bMin, out int bn)) { log.Add($"{id}: RELIC grip: our slice has only {bn} vertices"); return; }
                float target = 0f; string src = "";
                if (RelicGripDia.TryGetValue(id, out float declared)) { target = declared; src = "data"; }
                else if (cpAt != null)
                {
                    List<Vector3> cpw = PrefabVerts(cpAt, out int unread);
                    // Fewer than 20 vertices is treated as unreadable, and the record is marked
                    // done so it is not retried.
                    if (cpw.Count < 20) { log.Add($"{id}: RELIC grip: counterpart meshes unreadable ({unread} unreadable renderers), grip left as built, ours {Cm(bMax)} cm"); rec[3] = 1f; return; }
                    Vector3 cpAxis = LongAxis(cpw);
                    if (Slice(cpw, Vector3.zero, cpAxis, Half, out float gMax, out float gMin, out int gn)) { target = gMax; src = $"counterpart slice n={gn} max {Cm(gMax)} min {Cm(gMin)}"; }
                    else { log.Add($"{id}: RELIC grip: counterpart slice has only {gn} vertices"); rec[3] = 1f; return; }
                }
                // This is also reached with no data entry and no counterpart, since target stays
                // 0. The mesh is left alone and marked done.
                if (target <= 0.002f) { rec[3] = 1f; return; }
                // The floor keeps a degenerate slice from dividing by zero. For example, a target
                // of 3.2 cm over ours at 4.0 cm gives 0.8, and any factor past 0.4 or 2.5 is held
                // at that bound.
                float f = Mathf.Clamp(target / Mathf.Max(0.002f, bMax), 0.4f, 2.5f);
                float y0 = rec[0], y1 = rec[1], r2 = rec[2];
                int changed = 0;
                // A factor within 2% of 1 leaves the mesh untouched, but the record is still
                // marked done below.
                if (Mathf.Abs(f - 1f) > 0.02f)
                {
                    for (int i = 0; i < verts.Length; i++)
                    {
                        Vector3 v = verts[i];
                        // These tests use the mesh's own local y and xz, unscaled, not the world
                        // axis measured above. With r2 = 0.015, the span reaches 3.15 cm below y0
                        // and the radius limit is 2.55 cm.
                        if (v.y < y0 - 2.1f * r2 || v.y > y1) continue; // outside the grip span
                        if (Mathf.Sqrt(v.x * v.x + v.z * v.z) > 1.7f * r2) continue;     // too far from the axis
                        verts[i] = new Vector3(v.x * f, v.y, v.z * f);
                        changed++;
                    }
                    mesh.vertices = verts;
                    mesh.RecalculateBounds();
                }
                rec[3] = 1f;
                var after = new List<Vector3>(verts.Length);
                foreach (Vector3 v in verts) after.Add(rot * (v * s) + pos);
                Slice(after, Vector3.zero, LongAxis(after), Half, out float aMax, out float aMin, out int an);
                log.Add($"{id}: RELIC grip at fist: target {Cm(target)} cm ({src}), ours before {Cm(bMax)}/{Cm(bMin)} cm n={bn}, factor {f:0.000} on {changed} vertices, after {Cm(aMax)}/{Cm(aMin)} cm n={an}");
            }
            catch (Exception e) { log.Add($"{id}: RELIC grip failed: {e.Message}"); }
        }
    }
}
