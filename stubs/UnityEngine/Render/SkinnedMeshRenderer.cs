// Stand-in for UnityEngine, written for this plug-in: SkinnedMeshRenderer.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Skins its mesh for real in BakeMesh: each vertex follows its weighted bones from their bind poses.</summary>
    public class SkinnedMeshRenderer : Renderer
    {
        private Transform[] m_bones = new Transform[0];
        private readonly List<float> m_blendWeights = new List<float>();

        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public SkinQuality quality { get; set; }
        public bool updateWhenOffscreen { get; set; }

        public Transform[] bones
        {
            get { return (Transform[])m_bones.Clone(); }
            set { m_bones = value != null ? (Transform[])value.Clone() : new Transform[0]; }
        }

        internal override Bounds ContentBounds()
        {
            return sharedMesh != null ? sharedMesh.bounds : base.ContentBounds();
        }

        internal override Transform BoundsSpace()
        {
            return rootBone != null ? rootBone : transform;
        }

        public float GetBlendShapeWeight(int index)
        {
            return index >= 0 && index < m_blendWeights.Count ? m_blendWeights[index] : 0f;
        }

        public void SetBlendShapeWeight(int index, float value)
        {
            if (index < 0) return;
            while (m_blendWeights.Count <= index) m_blendWeights.Add(0f);
            m_blendWeights[index] = value;
        }

        public void BakeMesh(Mesh mesh)
        {
            BakeMesh(mesh, false);
        }

        /// <summary>
        /// Writes the posed mesh into mesh, in this renderer's space (its position and rotation, and its scale only
        /// when useScale is true).
        /// </summary>
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (mesh == null) throw new ArgumentNullException("mesh");
            Mesh src = sharedMesh;
            mesh.Clear();
            if (src == null) return;
            Transform t = transform;
            Matrix4x4 toLocal = useScale ? t.worldToLocalMatrix : Matrix4x4.TRS(t.position, t.rotation, Vector3.one).inverse;
            Matrix4x4 self = toLocal * t.localToWorldMatrix;
            Vector3[] v = src.vertices;
            Vector3[] n = src.normals;
            Vector4[] tg = src.tangents;
            BoneWeight[] w = src.boneWeights;
            Matrix4x4[] bind = src.bindposes;
            bool skin = w.Length == v.Length && v.Length > 0 && bind.Length > 0 && m_bones.Length > 0;
            Matrix4x4[] skinM = null;
            if (skin)
            {
                skinM = new Matrix4x4[bind.Length];
                for (int b = 0; b < bind.Length; b++)
                {
                    Transform bone = b < m_bones.Length ? m_bones[b] : null;
                    skinM[b] = bone != null ? toLocal * bone.localToWorldMatrix * bind[b] : self;
                }
            }
            Vector3[] ov = new Vector3[v.Length];
            Vector3[] on = new Vector3[n.Length == v.Length ? v.Length : 0];
            Vector4[] ot = new Vector4[tg.Length == v.Length ? v.Length : 0];
            // Blend shape weights set on this renderer are not applied here, while Unity's
            // BakeMesh includes them.
            for (int i = 0; i < v.Length; i++)
            {
                // All four bone weights count whatever quality says here, while Unity's quality
                // setting can cap the bones per vertex.
                Matrix4x4 m = skin ? Blend(skinM, w[i]) : self;
                ov[i] = m.MultiplyPoint3x4(v[i]);
                if (on.Length > 0) on[i] = m.MultiplyVector(n[i]).normalized;
                if (ot.Length > 0)
                {
                    Vector3 tv = m.MultiplyVector(new Vector3(tg[i].x, tg[i].y, tg[i].z)).normalized;
                    ot[i] = new Vector4(tv.x, tv.y, tv.z, tg[i].w);
                }
            }
            mesh.indexFormat = src.indexFormat;
            mesh.vertices = ov;
            if (on.Length > 0) mesh.normals = on;
            if (ot.Length > 0) mesh.tangents = ot;
            mesh.colors = src.colors;
            for (int c = 0; c < 4; c++)
            {
                List<Vector4> uv = new List<Vector4>();
                src.GetUVs(c, uv);
                if (uv.Count > 0) mesh.SetUVs(c, uv);
            }
            mesh.subMeshCount = src.subMeshCount;
            for (int s = 0; s < src.subMeshCount; s++)
            {
                mesh.SetIndices(src.GetIndices(s), src.GetSubMesh(s).topology, s, false);
            }
            mesh.RecalculateBounds();
        }

        private static Matrix4x4 Blend(Matrix4x4[] m, BoneWeight w)
        {
            Matrix4x4 r = new Matrix4x4();
            Add(ref r, m, w.boneIndex0, w.weight0);
            Add(ref r, m, w.boneIndex1, w.weight1);
            Add(ref r, m, w.boneIndex2, w.weight2);
            Add(ref r, m, w.boneIndex3, w.weight3);
            return r;
        }

        private static void Add(ref Matrix4x4 r, Matrix4x4[] m, int index, float weight)
        {
            if (weight == 0f || index < 0 || index >= m.Length) return;
            Matrix4x4 b = m[index];
            for (int i = 0; i < 16; i++) r[i] += b[i] * weight;
        }
    }
}
