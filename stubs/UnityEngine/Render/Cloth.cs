// Stand-in for UnityEngine, written for this plug-in: Cloth.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Keeps its settings and one coefficient per distinct vertex position of the skinned mesh beside it; nothing moves.</summary>
    public class Cloth : Component
    {
        private ClothSkinningCoefficient[] m_coefficients;
        public bool enabled = true;
        public float stretchingStiffness = 1f;
        public float bendingStiffness;
        public float damping;
        public bool useGravity = true;
        public float worldVelocityScale = 0.5f;
        public float worldAccelerationScale = 1f;

        public ClothSkinningCoefficient[] coefficients
        {
            get
            {
                if (m_coefficients == null)
                {
                    SkinnedMeshRenderer smr = GetComponent<SkinnedMeshRenderer>();
                    Mesh m = smr != null ? smr.sharedMesh : null;
                    int n = m != null ? new HashSet<Vector3>(m.vertices).Count : 0;
                    m_coefficients = new ClothSkinningCoefficient[n];
                    for (int i = 0; i < n; i++)
                    {
                        m_coefficients[i].maxDistance = float.MaxValue;
                        m_coefficients[i].collisionSphereDistance = float.MaxValue;
                    }
                }
                return (ClothSkinningCoefficient[])m_coefficients.Clone();
            }
            set
            {
                ClothSkinningCoefficient[] cur = coefficients;
                if (value == null || value.Length != cur.Length) return;
                m_coefficients = (ClothSkinningCoefficient[])value.Clone();
            }
        }
    }
}
