using System;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Item icons rendered from code-built meshes: the mesh is turned to show its best face (a
    /// flat piece faces the camera, a long one lies on the picture's diagonal, a rune shows its
    /// glyph), framed to fill the picture, and drawn by an orthographic camera into a 128 × 128
    /// sprite.
    /// </summary>
    public static class FefIconFrame
    {
        public const int Size = 128;
        /// <summary>How each icon was turned, by id.</summary>
        public static readonly Dictionary<string, string> Notes = new Dictionary<string, string>();
        /// <summary>Rim darkening and thin-part strengths per item (0 = none), and the pixels before those passes.</summary>
        public static readonly Dictionary<string, float> Strength = new Dictionary<string, float>();
        public static readonly Dictionary<string, float> ThinStrength = new Dictionary<string, float>();
        public static readonly Dictionary<string, Color32[]> Before = new Dictionary<string, Color32[]>();
        public static readonly Dictionary<string, Color32[]> ThinBefore = new Dictionary<string, Color32[]>();
        /// <summary>Coverage and width before and after the thin pass: {cover0, width0, cover1, width1}.</summary>
        public static readonly Dictionary<string, float[]> ThinStats = new Dictionary<string, float[]>();

        /// <summary>The turn that shows a mesh best (identity without autoOrient); note says why.</summary>
        public static Quaternion Orient(Mesh mesh, string id, bool autoOrient, out string note)
        {
            note = "kept";
            if (!autoOrient || mesh == null) return Quaternion.identity;
            Vector3 s = mesh.bounds.size;
            if (id != null && id.StartsWith("Rune", StringComparison.Ordinal)) { note = "rune: glyph face to the camera"; return Quaternion.Euler(0f, 180f, 0f); }
            Vector3[] ax = { Vector3.right, Vector3.up, Vector3.forward };
            float[] e = { s.x, s.y, s.z };
            int lo = 0, hi = 0;
            for (int i = 1; i < 3; i++) { if (e[i] < e[lo]) lo = i; if (e[i] > e[hi]) hi = i; }
            int mid = 3 - lo - hi;
            if (lo == hi) return Quaternion.identity;
            if (e[lo] < 0.35f * e[mid])
            {
                note = "flat: thin axis " + "xyz"[lo] + " to the camera";
                Quaternion q = Quaternion.FromToRotation(ax[lo], Vector3.forward);
                Vector3 longSeen = q * ax[hi];
                return Quaternion.FromToRotation(longSeen, new Vector3(1f, 1f, 0f).normalized) * q;
            }
            if (e[hi] > 2.5f * e[mid])
            {
                note = "long: axis " + "xyz"[hi] + " on the diagonal";
                return Quaternion.FromToRotation(ax[hi], new Vector3(1f, 1f, 0f).normalized);
            }
            return Quaternion.identity;
        }

        /// <summary>A copy of the mesh turned by q, centred, and scaled so its larger x/y side is 1.</summary>
        public static Mesh Framed(Mesh mesh, Quaternion q, out float scale)
        {
            Mesh m = UnityEngine.Object.Instantiate(mesh);
            Vector3[] v = m.vertices;
            Vector3[] n = m.normals;
            Vector3 lo = Vector3.one * float.MaxValue, hi = -lo;
            for (int i = 0; i < v.Length; i++) { v[i] = q * v[i]; lo = Vector3.Min(lo, v[i]); hi = Vector3.Max(hi, v[i]); }
            Vector3 c = (lo + hi) * 0.5f;
            float side = Mathf.Max(hi.x - lo.x, hi.y - lo.y);
            scale = side > 1e-6f ? 1f / side : 1f;
            for (int i = 0; i < v.Length; i++) v[i] = (v[i] - c) * scale;
            m.vertices = v;
            if (n != null && n.Length == v.Length) { for (int i = 0; i < n.Length; i++) n[i] = q * n[i]; m.normals = n; }
            m.RecalculateBounds();
            return m;
        }

        /// <summary>A copy of the mesh without the triangles whose three corners all pass drop.</summary>
        public static Mesh DropTris(Mesh mesh, Func<Vector3, bool> drop)
        {
            Mesh m = UnityEngine.Object.Instantiate(mesh);
            Vector3[] v = m.vertices;
            for (int s = 0; s < m.subMeshCount; s++)
            {
                int[] t = m.GetTriangles(s);
                var keep = new List<int>(t.Length);
                for (int i = 0; i + 2 < t.Length; i += 3)
                    if (!(drop(v[t[i]]) && drop(v[t[i + 1]]) && drop(v[t[i + 2]]))) { keep.Add(t[i]); keep.Add(t[i + 1]); keep.Add(t[i + 2]); }
                m.SetTriangles(keep, s);
            }
            return m;
        }

        /// <summary>
        /// Draws the mesh's icon and hands the sprite to done. False when there is nothing to draw.
        /// </summary>
        public static bool Render(string id, Mesh mesh, Material[] mats, float scale, bool autoOrient, Action<Sprite> done)
        {
            if (mesh == null || mesh.vertexCount == 0) return false;
            Quaternion q = Orient(mesh, id, autoOrient, out string note);
            Notes[id] = note;
            Mesh framed = Framed(mesh, q, out _);
            var go = new GameObject("fef_icon_" + id);
            var rt = RenderTexture.GetTemporary(Size, Size, 16, RenderTextureFormat.ARGB32);
            RenderTexture old = RenderTexture.active;
            try
            {
                go.transform.position = new Vector3(0f, 5000f, 0f);
                go.AddComponent<MeshFilter>().sharedMesh = framed;
                go.AddComponent<MeshRenderer>().sharedMaterials = mats;
                var camGo = new GameObject("fef_icon_cam");
                camGo.transform.SetParent(go.transform, false);
                camGo.transform.localPosition = new Vector3(0f, 0f, -3f);
                Camera cam = camGo.AddComponent<Camera>();
                cam.orthographic = true;
                cam.orthographicSize = 0.55f / Mathf.Max(0.1f, scale);
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
                cam.targetTexture = rt;
                cam.Render();
                RenderTexture.active = rt;
                var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false) { name = "fef_icon_" + id };
                tex.ReadPixels(new Rect(0, 0, Size, Size), 0, 0);
                tex.Apply();
                done?.Invoke(Sprite.Create(tex, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f)));
            }
            finally
            {
                RenderTexture.active = old;
                RenderTexture.ReleaseTemporary(rt);
                UnityEngine.Object.Destroy(go);
            }
            return true;
        }

        /// <summary>The share of opaque pixels, and the opaque box's larger side over the picture's.</summary>
        public static void Measure(Sprite s, out float share, out float box)
        {
            share = box = 0f;
            if (s == null || s.texture == null) return;
            Color32[] px = s.texture.GetPixels32();
            int w = s.texture.width, h = s.texture.height, n = 0, x0 = w, x1 = -1, y0 = h, y1 = -1;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    if (px[y * w + x].a > 25) { n++; x0 = Mathf.Min(x0, x); x1 = Mathf.Max(x1, x); y0 = Mathf.Min(y0, y); y1 = Mathf.Max(y1, y); }
            share = (float)n / Mathf.Max(1, w * h);
            if (n > 0) box = Mathf.Max(x1 - x0 + 1, y1 - y0 + 1) / (float)Mathf.Max(w, h);
        }

        public static byte[] Png(Sprite s)
        {
            return s != null && s.texture != null ? s.texture.EncodeToPNG() : new byte[0];
        }
    }
}
