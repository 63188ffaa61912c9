using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    public partial class FefRaceModelBody : MonoBehaviour
    {
        // The trunk reach's arm test: the parent of each bone of the piece being moved, and the
        // chest bone (Spine2) whose children carry the arms.
        private Transform[] m_trParent;
        private Transform m_trChest;

        /// <summary>
        /// Whether the web key k (three 21-bit vertex fields at bits 42, 21 and 0) holds vertex v.
        /// </summary>
        private static bool gnl(long k, int v)
        {
            return (int)((k >> 42) & 0x1FFFFF) == v || (int)((k >> 21) & 0x1FFFFF) == v || (int)(k & 0x1FFFFF) == v;
        }

        /// <summary>
        /// The waist island pass's union-find: parent per vertex, triangles per island.
        /// </summary>
        private sealed class bjk
        {
            public int[] parent;
            public List<int> tris;

            internal int rkw(int x)
            {
                while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; }
                return x;
            }

            internal void rkx(int a, int b)
            {
                int ra = rkw(a), rb = rkw(b);
                if (ra != rb) parent[rb] = ra;
            }

            // Islands with more triangles come first.
            internal int rky(int a, int b)
            {
                return tris[b].CompareTo(tris[a]);
            }
        }

        /// <summary>
        /// Bounds of the points in the foot frame: x along footX, y along footUp, z along footZ,
        /// all measured from the pivot.
        /// </summary>
        private static void FootBounds(List<Vector3> pts, Vector3 pivot, Vector3 footX, Vector3 footUp, Vector3 footZ,
            out Vector3 min, out Vector3 max)
        {
            min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            max = -min;
            foreach (Vector3 p in pts)
            {
                Vector3 d = p - pivot;
                var f = new Vector3(Vector3.Dot(d, footX), Vector3.Dot(d, footUp), Vector3.Dot(d, footZ));
                min = Vector3.Min(min, f);
                max = Vector3.Max(max, f);
            }
        }

        /// <summary>
        /// World centimetres per mesh unit of one renderer: the median over its vertices of the
        /// dominant bone's unit (100 * unitScale) times the scale the bone matrix nb gives a mesh
        /// unit. 100 when no vertex has a usable bone.
        /// </summary>
        private static float GfCmPerUnit(Transform[] bones, BoneWeight[] bw, Matrix4x4[] nb, float[] unitScale, int nv)
        {
            var per = new List<float>();
            var byBone = new Dictionary<int, float>();
            for (int v = 0; v < nv && v < bw.Length; v++)
            {
                int b = bw[v].boneIndex0;
                if (b < 0 || b >= bones.Length || b >= nb.Length || b >= unitScale.Length) continue;
                if (!byBone.TryGetValue(b, out float cm))
                {
                    Matrix4x4 m = nb[b];
                    float s = (m.MultiplyVector(Vector3.right).magnitude + m.MultiplyVector(Vector3.up).magnitude
                        + m.MultiplyVector(Vector3.forward).magnitude) / 3f;
                    byBone[b] = cm = 100f * unitScale[b] * s;
                }
                per.Add(cm);
            }
            float mid = Pct(per, 0.5f);
            return float.IsNaN(mid) || mid <= 0f ? 100f : mid;
        }
    }
}
