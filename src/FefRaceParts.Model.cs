using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    public static partial class FefRaceParts
    {
        /// <summary>What went wrong building named model parts, newest last; the self-tests clear it.</summary>
        public static readonly List<string> ModelProblems = new List<string>();

        static readonly Dictionary<string, Mesh> s_models = new Dictionary<string, Mesh>();

        /// <summary>
        /// The named model mesh of a part (bundle asset FEF_Part_&lt;Model&gt;), copied as
        /// racepart_model_&lt;Model&gt; and mirrored when asked, with the colour and normal maps of
        /// its material. The tip is the top of the mesh. False, with a line in ModelProblems, when
        /// the asset or its mesh is missing.
        /// </summary>
        public static bool ModelMesh(LookPart p, bool mirrored, out Mesh mesh, out Texture2D albedo, out Texture2D normal, out Vector3 tip)
        {
            mesh = null;
            albedo = normal = null;
            tip = Vector3.up * p.Len;
            GameObject go = FefBundles.Find<GameObject>("FEF_Part_" + p.Model, null);
            MeshFilter mf = go != null ? go.GetComponentInChildren<MeshFilter>(true) : null;
            if (mf == null || mf.sharedMesh == null)
            {
                ModelProblems.Add(p.Kind + ": no model FEF_Part_" + p.Model + (go != null ? " mesh" : ""));
                return false;
            }
            Renderer r = mf.GetComponent<Renderer>();
            Material mat = r != null ? r.sharedMaterial : null;
            if (mat != null)
            {
                albedo = mat.HasProperty("_MainTex") ? mat.GetTexture("_MainTex") as Texture2D : null;
                normal = mat.HasProperty("_BumpMap") ? mat.GetTexture("_BumpMap") as Texture2D : null;
            }
            Mesh src = mf.sharedMesh;
            string key = p.Model + (mirrored ? "|R" : "");
            if (!s_models.TryGetValue(key, out mesh) || mesh == null)
            {
                if (mirrored && !src.isReadable)
                {
                    ModelProblems.Add(p.Kind + ": model " + p.Model + " is not readable, cannot mirror");
                    return false;
                }
                mesh = Object.Instantiate(src);
                mesh.name = "racepart_model_" + p.Model + (mirrored ? "_R" : "");
                if (mirrored)
                {
                    Vector3[] v = mesh.vertices;
                    Vector3[] n = mesh.normals;
                    for (int i = 0; i < v.Length; i++) v[i].x = -v[i].x;
                    for (int i = 0; i < n.Length; i++) n[i].x = -n[i].x;
                    mesh.vertices = v;
                    if (n.Length == v.Length) mesh.normals = n;
                    // The reflection turns every triangle inside out; swapping two corners restores it.
                    for (int s = 0; s < mesh.subMeshCount; s++)
                    {
                        int[] t = mesh.GetTriangles(s);
                        for (int i = 0; i + 2 < t.Length; i += 3) { int k = t[i + 1]; t[i + 1] = t[i + 2]; t[i + 2] = k; }
                        mesh.SetTriangles(t, s);
                    }
                    mesh.RecalculateBounds();
                }
                s_models[key] = mesh;
            }
            Bounds b = mesh.bounds;
            tip = new Vector3(b.center.x, b.max.y, b.center.z);
            return true;
        }

        /// <summary>Whether the named model part loads with a mesh.</summary>
        public static bool HasModel(string model)
        {
            return ModelMesh(new LookPart { Kind = "model", Model = model }, false, out Mesh m, out _, out _, out _) && m != null;
        }

        /// <summary>A tail line that gives an end radius (r1=) takes the round tube builder.</summary>
        public static bool IsTubeTail(LookPart p)
        {
            return p != null && p.Kind == "tail" && p.R1 > 0f;
        }

        /// <summary>
        /// A round tube tail: the radius runs from Rad at the root to R1 at the end, with Bumps
        /// ring swellings along it, bent evenly by Curl plus Lift and Twist, and ending in a
        /// sting (a swollen bulb drawn to a point), a barb (a flat arrowhead) or nothing. cents,
        /// when given, receives the ring centres. Returns the tip.
        /// </summary>
        public static Vector3 TubeTail(GearMesh m, LookPart p, List<Vector3> cents)
        {
            const int rings = 28;
            float r0 = p.Rad, r1 = p.R1;
            bool sting = p.End == "sting";
            System.Func<float, float> profile = t =>
            {
                float r = Mathf.Lerp(r0, r1, t) * Flare(t, 0.2f, 0.12f);
                if (p.Bumps > 0 && t < 0.85f)
                    r *= 1f + 0.22f * Mathf.Pow(Mathf.Max(0f, Mathf.Sin(t / 0.85f * p.Bumps * Mathf.PI)), 6f);
                // The sting is the last eighth: it swells to twice the end radius and closes to a
                // point.
                if (sting && t > 0.875f)
                {
                    float s = (t - 0.875f) / 0.125f;
                    r = r1 * (1f + 1.2f * Mathf.Sin(Mathf.Min(1f, s * 1.6f) * Mathf.PI * 0.5f)) * (1f - s * s);
                }
                return r;
            };
            var frames = new List<Quaternion>();
            var centres = cents ?? new List<Vector3>();
            Vector3 tip = Bent(m, p.Len, profile, Even(p.Curl + p.Lift, p.Twist, rings), rings, 1f, 14, 0.03f,
                centres: centres, frames: frames);
            if (p.End == "barb")
            {
                // A flat arrowhead past the tip: wide at its base and closing to a point, its
                // flukes turned back over the tube's end.
                Quaternion f = frames[frames.Count - 1];
                float h = Mathf.Max(p.Len * 0.08f, r1 * 4f);
                var head = new List<GearMesh.Ring>();
                for (int i = 0; i <= 8; i++)
                {
                    float t = i / 8f;
                    float w = r1 * 3.2f * (t < 0.2f ? 0.4f + 3f * t : (1f - t) / 0.8f);
                    head.Add(new GearMesh.Ring(tip + f * Vector3.up * (t * h - r1),
                        f * Vector3.right * Mathf.Max(0.0006f, w),
                        f * Vector3.forward * Mathf.Max(0.0006f, r1 * 0.5f * (1f - t * 0.7f))));
                }
                m.Loft(head, M, 12);
                tip += f * Vector3.up * (h - r1);
            }
            return tip;
        }
    }
}
