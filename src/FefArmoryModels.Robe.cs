using System;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    public static partial class FefArmoryModels
    {
        /// <summary>The robe's stand-off from the body (m, times the body scale where it is scaled).</summary>
        public const float ClothPad = 0.08f;

        /// <summary>
        /// A robe being built: its fold rings and mesh, and what lies on its cloth. Patches are
        /// addressed by (ring, angle): ring is a fractional index into the fold rings, angle runs
        /// from the rings' X axis (0) toward Y (pi/2).
        /// </summary>
        private sealed class RobeState
        {
            public float k;
            public List<FoldRing> rings;
            public GearMesh body;
            public float sashH;

            // The body tube's folds, as FoldTube draws them in RobeWorn.
            const int Folds = 5;
            const float Twist = 0.7f;

            public float BackseamWidth(float u) => 0.007f * k;
            public float LinerWidth(float u) => 0.0065f * k;
            public float CordWidth(float u) => 0.0012f * k;
            public float BandWidth(float u) => 0.003f * k;
            public float PipingWidth(float u) => 0.0015f * k;

            /// <summary>The sash: a band sashH rings to each side of ring 15, all the way round.</summary>
            public Vector2 SashPatch(float w, float t) => new Vector2(15f + (t - 0.5f) * 2f * sashH, w * Mathf.PI * 2f);

            Vector3 Point(float at, float ang, out Vector3 centre)
            {
                int i = Mathf.Clamp(Mathf.FloorToInt(at), 0, rings.Count - 2);
                float t = at - i;
                FoldRing a = rings[i], b = rings[i + 1];
                centre = Vector3.LerpUnclamped(a.C, b.C, t);
                float fold = Mathf.LerpUnclamped(a.Fold, b.Fold, t);
                float boost = 1f + fold * Mathf.Pow(0.5f + 0.5f * Mathf.Sin(Folds * ang + Twist), foldSharp);
                return centre + (Vector3.LerpUnclamped(a.X, b.X, t) * Mathf.Cos(ang) + Vector3.LerpUnclamped(a.Y, b.Y, t) * Mathf.Sin(ang)) * boost;
            }

            /// <summary>The cloth's surface at (at, ang), with its outward normal.</summary>
            public Vector3 SurfaceAt(float at, float ang, out Vector3 n)
            {
                Vector3 p = Point(at, ang, out Vector3 c);
                Vector3 da = Point(at + 0.01f, ang, out _) - Point(at - 0.01f, ang, out _);
                Vector3 db = Point(at, ang + 0.01f, out _) - Point(at, ang - 0.01f, out _);
                n = Vector3.Cross(da, db);
                n = n.sqrMagnitude < 1e-14f ? (p - c).normalized : n.normalized;
                if (Vector3.Dot(n, p - c) < 0f) n = -n;
                return p;
            }

            /// <summary>
            /// Lays patch (s, t in 0..1 to ring and angle) on the cloth as an nu x nv grid, lift
            /// off it, into sub-mesh sub; both faces when twoSided. Records in PatchDevMax how far
            /// a grid cell's middle strays from the lifted cloth.
            /// </summary>
            public void PaintPatch(Func<float, float, Vector2> patch, int nu, int nv, float lift, int sub, bool twoSided)
            {
                var pos = new Vector3[nu + 1, nv + 1];
                var nrm = new Vector3[nu + 1, nv + 1];
                for (int i = 0; i <= nu; i++)
                    for (int j = 0; j <= nv; j++)
                    {
                        Vector2 q = patch(i / (float)nu, j / (float)nv);
                        pos[i, j] = SurfaceAt(q.x, q.y, out nrm[i, j]) + nrm[i, j] * lift;
                    }
                for (int face = 0; face < (twoSided ? 2 : 1); face++)
                {
                    float sg = face == 0 ? 1f : -1f;
                    var vi = new int[nu + 1, nv + 1];
                    for (int i = 0; i <= nu; i++)
                        for (int j = 0; j <= nv; j++)
                            vi[i, j] = body.Vert(pos[i, j] - nrm[i, j] * (face * 0.0006f * k), nrm[i, j] * sg, new Vector2(i / (float)nu, j / (float)nv));
                    for (int i = 0; i < nu; i++)
                        for (int j = 0; j < nv; j++)
                        {
                            int a = vi[i, j], b = vi[i + 1, j], c = vi[i + 1, j + 1], d = vi[i, j + 1];
                            Vector3 fn = Vector3.Cross(pos[i + 1, j] - pos[i, j], pos[i, j + 1] - pos[i, j]);
                            // The winding is picked per cell so the face points along the cloth's
                            // normal (or against it for the back face).
                            if (Vector3.Dot(fn, nrm[i, j]) * sg >= 0f) body.Quad(sub, a, b, c, d);
                            else body.Quad(sub, a, d, c, b);
                            if (face > 0) continue;
                            Vector2 qm = patch((i + 0.5f) / nu, (j + 0.5f) / nv);
                            Vector3 on = SurfaceAt(qm.x, qm.y, out Vector3 nm) + nm * lift;
                            Vector3 mid = (pos[i, j] + pos[i + 1, j] + pos[i + 1, j + 1] + pos[i, j + 1]) * 0.25f;
                            PatchDevMax = Mathf.Max(PatchDevMax, (mid - on).magnitude);
                        }
                }
            }

            /// <summary>The patch's rim, shrunk by scale about its middle, lift off the cloth, closed.</summary>
            public List<Vector3> PatchOutline(Func<float, float, Vector2> patch, float scale, float lift)
            {
                var l = new List<Vector3>();
                const int n = 6;
                for (int side = 0; side < 4; side++)
                    for (int i = 0; i < n; i++)
                    {
                        float e = i / (float)n;
                        float s = side == 0 ? e : side == 1 ? 1f : side == 2 ? 1f - e : 0f;
                        float t = side == 0 ? 0f : side == 1 ? e : side == 2 ? 1f : 1f - e;
                        Vector2 q = patch(0.5f + (s - 0.5f) * scale, 0.5f + (t - 0.5f) * scale);
                        l.Add(SurfaceAt(q.x, q.y, out Vector3 nm) + nm * lift);
                    }
                l.Add(l[0]);
                return l;
            }
        }
    }
}
