// Stand-in for UnityEngine, written for this plug-in: LODGroup.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Keeps its levels; RecalculateBounds measures their renderers.</summary>
    public class LODGroup : Component
    {
        private LOD[] m_lods = new LOD[0];
        public bool enabled = true;
        public Vector3 localReferencePoint;
        public float size = 1f;

        public int lodCount
        {
            get { return m_lods.Length; }
        }

        public LOD[] GetLODs()
        {
            return (LOD[])m_lods.Clone();
        }

        public void SetLODs(LOD[] lods)
        {
            m_lods = lods != null ? (LOD[])lods.Clone() : new LOD[0];
        }

        public void ForceLOD(int index)
        {
        }

        /// <summary>The box around every level's renderers: its centre in local space, its largest side as the size.</summary>
        public void RecalculateBounds()
        {
            bool any = false;
            Bounds b = new Bounds();
            foreach (LOD l in m_lods)
            {
                if (l.renderers == null) continue;
                foreach (Renderer r in l.renderers)
                {
                    if (r == null) continue;
                    if (!any) b = r.bounds;
                    else b.Encapsulate(r.bounds);
                    any = true;
                }
            }
            if (!any) return;
            Bounds local = Renderer.ToWorld(transform.worldToLocalMatrix, b);
            localReferencePoint = local.center;
            size = Math.Max(local.size.x, Math.Max(local.size.y, local.size.z));
        }
    }
}
