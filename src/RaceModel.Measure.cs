using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    public static partial class RaceModel
    {
        /// <summary>Bind-pose position of each bone in mesh space (bindpose inverse times origin).</summary>
        static Vector3? BindPos(Mesh mesh, Transform[] bones, string name)
        {
            if (mesh == null || bones == null) return null;
            Matrix4x4[] bp = mesh.bindposes;
            for (int i = 0; i < bones.Length && i < bp.Length; i++)
                if (bones[i] != null && bones[i].name == name) return bp[i].inverse.MultiplyPoint3x4(Vector3.zero);
            return null;
        }

        /// <summary>Bind-pose distance between two bones of a mesh, or 0 when either is missing.</summary>
        public static float Stature(Mesh mesh, Transform[] bones, string a, string b)
        {
            Vector3? pa = BindPos(mesh, bones, a), pb = BindPos(mesh, bones, b);
            return pa.HasValue && pb.HasValue ? (pa.Value - pb.Value).magnitude : 0f;
        }

        /// <summary>
        /// The vertices whose main bone is in the set, in the bind frame of the bone named
        /// rootName: their centroid and their bounding-box size.
        /// </summary>
        public static SetStat Measure(Mesh mesh, Transform[] bones, Func<Transform, bool> inSet, string rootName)
        {
            var res = new SetStat();
            if (mesh == null || bones == null || !mesh.isReadable) return res;
            Matrix4x4[] bp = mesh.bindposes;
            int root = -1;
            for (int i = 0; i < bones.Length && i < bp.Length; i++) if (bones[i] != null && bones[i].name == rootName) { root = i; break; }
            if (root < 0) return res;
            Vector3[] v = mesh.vertices;
            BoneWeight[] bw = mesh.boneWeights;
            if (bw.Length != v.Length) return res;
            Vector3 lo = Vector3.one * float.MaxValue, hi = -lo, sum = Vector3.zero;
            for (int i = 0; i < v.Length; i++)
            {
                int b = bw[i].boneIndex0;
                if (b >= bones.Length || bones[b] == null || !inSet(bones[b])) continue;
                Vector3 p = bp[root].MultiplyPoint3x4(v[i]);
                sum += p; lo = Vector3.Min(lo, p); hi = Vector3.Max(hi, p);
                res.Count++;
            }
            if (res.Count == 0) return res;
            res.Centroid = sum / res.Count;
            res.Extent = hi - lo;
            return res;
        }

        /// <summary>The head vertices (main bone under Head) of a mesh taken through M.</summary>
        static List<int> HeadVerts(Mesh mesh, Transform[] bones, Matrix4x4 M, bool[] mask, out Vector3[] pos)
        {
            pos = null;
            var list = new List<int>();
            if (mesh == null || bones == null || !mesh.isReadable) return list;
            var head = new HashSet<int>();
            for (int i = 0; i < bones.Length; i++) if (bones[i] != null && UnderHead(bones[i])) head.Add(i);
            Vector3[] v = mesh.vertices;
            BoneWeight[] bw = mesh.boneWeights;
            if (bw.Length != v.Length) return list;
            pos = new Vector3[v.Length];
            for (int i = 0; i < v.Length; i++)
            {
                if (!head.Contains(bw[i].boneIndex0) || (mask != null && i < mask.Length && !mask[i])) continue;
                pos[i] = M.MultiplyPoint3x4(v[i]);
                list.Add(i);
            }
            return list;
        }

        /// <summary>
        /// The seat of a head in the frame M: crown height, head height, half width and depth
        /// and their centre, plus the crown above the head bone (Cu) and the front reach (Fz)
        /// measured from the pivot.
        /// </summary>
        public static HeadSeatStat MeasureHead(Mesh mesh, Transform[] bones, Matrix4x4 M, Vector3 pivot)
        {
            var res = new HeadSeatStat();
            List<int> idx = HeadVerts(mesh, bones, M, null, out Vector3[] pos);
            if (idx.Count < 100) return res;
            var ys = idx.Select(i => pos[i].y).ToList(); ys.Sort();
            float crown = Pct(ys, 0.995f), yLo = Pct(ys, 0.03f);
            if (crown - yLo < 0.001f) return res;
            var band = idx.Where(i => pos[i].y > yLo + 0.4f * (crown - yLo)).ToList();
            if (band.Count < 30) return res;
            var xs = band.Select(i => pos[i].x).ToList(); xs.Sort();
            var zs = band.Select(i => pos[i].z).ToList(); zs.Sort();
            float cx = Pct(xs, 0.5f);
            var dx = band.Select(i => Mathf.Abs(pos[i].x - cx)).ToList(); dx.Sort();
            float zLo = Pct(zs, 0.05f), zHi = Pct(zs, 0.95f);
            res.CrownY = crown; res.H = crown - yLo; res.Cx = cx; res.Cz = 0.5f * (zLo + zHi);
            res.HalfW = Pct(dx, 0.9f); res.HalfD = 0.5f * (zHi - zLo); res.N = idx.Count;
            res.BoneY = pivot.y; res.BoneZ = pivot.z;
            res.Cu = crown - pivot.y;
            res.Fz = zHi - pivot.z;
            res.Ok = res.HalfW > 0.0001f && res.HalfD > 0.0001f;
            return res;
        }

        /// <summary>
        /// The face of a head in the frame M: the front (FaceNz share of the depth) head vertices
        /// give the chin, brow and top heights, the half width and the brow depth; Prof lists the
        /// front depth per tenth of the face height.
        /// </summary>
        public static FaceStat MeasureFace(Mesh mesh, Transform[] bones, Matrix4x4 M, bool[] mask)
        {
            var res = new FaceStat { Prof = "" };
            List<int> idx = HeadVerts(mesh, bones, M, mask, out Vector3[] pos);
            if (idx.Count < 100) return res;
            var zs = idx.Select(i => pos[i].z).ToList(); zs.Sort();
            float zCut = Pct(zs, FaceNz);
            var face = idx.Where(i => pos[i].z >= zCut).Select(i => pos[i]).ToList();
            if (face.Count < 50) return res;
            var ys = face.Select(p => p.y).ToList(); ys.Sort();
            var xs = face.Select(p => p.x).ToList(); xs.Sort();
            float yc = Pct(ys, FaceChinPct), yt = Pct(ys, FaceTopPct), xm = Pct(xs, 0.5f);
            float h = yt - yc;
            if (h < 0.001f) return res;
            // The brow is the deepest-forward point of the central strip in the brow band.
            float bestZ = float.MinValue, yb = yc + 0.6f * h;
            foreach (Vector3 p in face)
            {
                float t = (p.y - yc) / h;
                if (t < FaceBrowLo || t > FaceBrowHi || Mathf.Abs(p.x - xm) > FaceOffC * h) continue;
                if (p.z > bestZ) { bestZ = p.z; yb = p.y; }
            }
            var dx = face.Where(p => Mathf.Abs(p.y - yb) <= FaceWin * h).Select(p => Mathf.Abs(p.x - xm)).ToList();
            if (dx.Count < 8) return res;
            dx.Sort();
            var prof = new System.Text.StringBuilder();
            for (int k = 0; k < 10; k++)
            {
                float y0 = yc + h * k / 10f, y1 = y0 + h / 10f;
                var zk = face.Where(p => p.y >= y0 && p.y < y1).Select(p => p.z).ToList();
                prof.Append(' ').Append(zk.Count > 0 ? zk.Max().ToString("0.000", CultureInfo.InvariantCulture) : "-");
            }
            res.Xm = xm; res.Yc = yc; res.Yt = yt; res.Yb = yb; res.Wf = Pct(dx, FaceWPct);
            res.Zb = bestZ == float.MinValue ? Pct(zs, 0.98f) : bestZ; res.N = face.Count; res.Prof = prof.ToString();
            res.Ok = res.Wf > 0.0001f;
            return res;
        }

        /// <summary>
        /// The race skull read through its face: the vanilla skull box scaled by the face's width
        /// and height ratios and moved onto the race face's middle, brow and top.
        /// </summary>
        public static SkullStat FaceSkull(SkullStat sv, FaceStat ev, FaceStat er)
        {
            if (!sv.Ok || !ev.Ok || !er.Ok) return default(SkullStat);
            float kw = er.Wf / ev.Wf;
            float hv = ev.Yt - ev.Yc, hr = er.Yt - er.Yc;
            float kh = FaceH > 0f ? FaceH : (hv > 1e-5f ? hr / hv : 1f);
            float k = Mathf.Lerp(kw, Mathf.Sqrt(kw * kh), FaceMix);
            SkullStat r = sv;
            r.HalfW = sv.HalfW * k;
            r.HalfD = sv.HalfD * k;
            r.Hs = sv.Hs * kh;
            r.Cx = er.Xm;
            r.CrownY = er.Yt + (sv.CrownY - ev.Yt) * kh;
            r.YLo = r.CrownY - r.Hs;
            // Within FaceCentral times the width, the race brow sets the depth centre.
            r.Cz = Mathf.Abs(er.Xm - ev.Xm) <= FaceCentral * ev.Wf ? er.Zb - (ev.Zb - sv.Cz) * k : sv.Cz;
            r.Ok = r.HalfW > 0.0001f && r.HalfD > 0.0001f;
            return r;
        }

        /// <summary>One line naming the renderer, its mesh and the skull measured on it.</summary>
        public static string SkullDiagText(string tag, SkinnedMeshRenderer r, Matrix4x4 M, SkullStat s)
        {
            Mesh m = r != null ? r.sharedMesh : null;
            Vector3 o = M.MultiplyPoint3x4(Vector3.zero);
            return " | " + tag + " " + (m != null ? m.name + " v" + m.vertexCount : "no mesh")
                + " origin " + P3F(o.y) + " skull " + s
                + (s.Ok ? " crown-top " + P3F(s.CrownY - s.YLo) + " w/d " + P3F(s.HalfW / Mathf.Max(1e-5f, s.HalfD)) : "");
        }

        /// <summary>The head skin mask of a renderer when skin colouring is on, else null.</summary>
        public static bool[] SkinMask(SkinnedMeshRenderer r, string tag)
        {
            return SkinColourOn ? SkinMaskAny(r, tag) : null;
        }

        /// <summary>The head skin mask of a renderer's mesh, built once per mesh (null when it can't be).</summary>
        public static bool[] SkinMaskAny(SkinnedMeshRenderer r, string tag)
        {
            if (r == null || r.sharedMesh == null) return null;
            Mesh key = r.sharedMesh;
            bool[] mask;
            if (s_skinMask.TryGetValue(key, out mask)) return mask;
            Mesh mesh = key.isReadable ? key : ReadableCopyOf(key);
            mask = mesh != null ? BuildSkinMask(r, mesh, tag) : null;
            s_skinMask[key] = mask;
            return mask;
        }

        public static void ClearSkinMasks() { s_skinMask.Clear(); }

        /// <summary>Chromaticity (r and g share of the sum) of an RGB colour, and its luminance (0..255).</summary>
        static Vector2 Chroma(Vector3 c, out float lum)
        {
            lum = 0.299f * c.x + 0.587f * c.y + 0.114f * c.z;
            float s = c.x + c.y + c.z;
            return s > 1e-5f ? new Vector2(c.x / s, c.y / s) : new Vector2(1f / 3f, 1f / 3f);
        }

        /// <summary>The pixels of a texture read back through a render texture, or null.</summary>
        static Color32[] ReadTex(Texture t, out int w, out int h)
        {
            w = h = 0;
            if (t == null) return null;
            w = Mathf.Min(t.width, 1024); h = Mathf.Min(t.height, 1024);
            if (w <= 0 || h <= 0) return null;
            RenderTexture rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
            RenderTexture old = RenderTexture.active;
            Graphics.Blit(t, rt);
            RenderTexture.active = rt;
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false, true);
            tex.ReadPixels(new Rect(0, 0, w, h), 0, 0);
            tex.Apply(false);
            RenderTexture.active = old;
            RenderTexture.ReleaseTemporary(rt);
            Color32[] px = tex.GetPixels32();
            UnityEngine.Object.Destroy(tex);
            return px != null && px.Length == w * h ? px : null;
        }
    }
}
