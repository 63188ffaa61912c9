using System;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    public partial class FefRaceModelBody
    {
        /// <summary>How many pieces hide the race body's feet now.</summary>
        public int FootHideCount { get { return m_footHideBy.Count; } }

        /// <summary>
        /// Registers (on) or drops the foot hide of a worn piece: the race-body vertices carried
        /// by the foot and toe bones (weight at least FootHideWeight) and, for a boot with a
        /// shaft, the shin vertices up to the shaft's top. bones are RightFoot, RightLeg,
        /// LeftFoot, LeftLeg; shaftHide holds per side (right, left) the covered height above the
        /// ankle in x..y. The hide is applied by the next HideSync. Returns what it did.
        /// </summary>
        public string SetFootHide(object owner, bool on, Vector2[] shaftHide, Transform[] bones)
        {
            if (owner == null) return LastFootHide = "foot hide: no owner";
            if (!on || !RaceModel.BootHideFoot)
            {
                bool had = m_footHideBy.Remove(owner);
                return LastFootHide = "foot hide " + (had ? "dropped" : "none") + " (" + m_footHideBy.Count + " left)";
            }
            SkinnedMeshRenderer body = RaceBodyRenderer();
            if (body == null || body.sharedMesh == null) return LastFootHide = "foot hide: no race body";
            Mesh mesh = body.sharedMesh;
            if (!mesh.isReadable) return LastFootHide = "foot hide: body mesh not readable";
            Transform[] rb = body.bones;
            BoneWeight[] bw = mesh.boneWeights;
            Vector3[] v = mesh.vertices;
            Matrix4x4[] bp = mesh.bindposes;
            var foot = new bool[rb.Length];
            var shin = new int[rb.Length];
            for (int i = 0; i < rb.Length; i++)
            {
                if (rb[i] == null) continue;
                string n = rb[i].name;
                foot[i] = n.Contains("Foot") || n.Contains("Toe");
                shin[i] = n == "RightLeg" ? 1 : n == "LeftLeg" ? 2 : 0;
            }
            // The shaft top of each side in metres above the ankle, in the Leg bone's bind frame.
            float[] top = { 0f, ShaftTop(shaftHide, 0), ShaftTop(shaftHide, 1) };
            var hide = new bool[v.Length];
            int n1 = 0, n2 = 0;
            for (int i = 0; i < v.Length && i < bw.Length; i++)
            {
                BoneWeight w = bw[i];
                float f = (Foot(foot, w.boneIndex0) ? w.weight0 : 0f) + (Foot(foot, w.boneIndex1) ? w.weight1 : 0f)
                    + (Foot(foot, w.boneIndex2) ? w.weight2 : 0f) + (Foot(foot, w.boneIndex3) ? w.weight3 : 0f);
                if (f >= RaceModel.FootHideWeight) { hide[i] = true; n1++; continue; }
                int b0 = w.boneIndex0;
                if (b0 < shin.Length && shin[b0] > 0 && top[shin[b0]] > 0f && b0 < bp.Length)
                {
                    // Leg-bone space: the knee is the origin and the ankle lies down the bone.
                    float below = -bp[b0].MultiplyPoint3x4(v[i]).magnitude;
                    float len = LegLen(bones, shin[b0]);
                    if (len > 0f && len + below <= top[shin[b0]] + RaceModel.FootHideLiftM) { hide[i] = true; n2++; }
                }
            }
            m_footHideBy[owner] = hide;
            return LastFootHide = "foot hide " + (owner is UnityEngine.Object o ? o.name : owner.ToString()) + ": " + n1 + " foot and " + n2
                + " shin vertices of " + v.Length + " (" + m_footHideBy.Count + " owners)";
        }

        static bool Foot(bool[] foot, int bi) { return bi < foot.Length && foot[bi]; }

        static float ShaftTop(Vector2[] shaftHide, int side)
        {
            return shaftHide != null && side < shaftHide.Length ? Mathf.Max(shaftHide[side].x, shaftHide[side].y) : 0f;
        }

        /// <summary>Knee to ankle of one side (1 right, 2 left) from the given bones, or 0.</summary>
        static float LegLen(Transform[] bones, int side)
        {
            if (bones == null || bones.Length < 4) return 0f;
            Transform f = side == 1 ? bones[0] : bones[2], l = side == 1 ? bones[1] : bones[3];
            return f != null && l != null ? (f.position - l.position).magnitude : 0f;
        }

        /// <summary>Triangles a mesh draws now, all submeshes.</summary>
        static int CountTris(Mesh mesh)
        {
            int n = 0;
            for (int s = 0; s < mesh.subMeshCount; s++) n += mesh.GetTriangles(s).Length / 3;
            return n;
        }

        /// <summary>Triangles in the saved originals.</summary>
        int SavedTris()
        {
            int n = 0;
            if (m_tris0 != null) foreach (int[] t in m_tris0) n += t.Length / 3;
            return n;
        }

        /// <summary>Gives the hidden mesh its saved original triangles back and forgets them.</summary>
        void RestoreHiddenTriangles()
        {
            if (m_tris0 != null && m_hideMesh != null && m_tris0.Length == m_hideMesh.subMeshCount)
                for (int s = 0; s < m_tris0.Length; s++) m_hideMesh.SetTriangles(m_tris0[s], s);
            m_tris0 = null;
            m_hideSig = "";
        }
    }
}
