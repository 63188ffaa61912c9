// Stand-in for UnityEngine, written for this plug-in: Renderer.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Keeps its materials, property block and settings; bounds come from what it shows, placed by its transform.</summary>
    public class Renderer : Component
    {
        private bool m_enabled = true;
        private Material[] m_materials = new Material[0];
        private bool[] m_instanced = new bool[0];
        private MaterialPropertyBlock m_block;
        protected Bounds? m_localBoundsSet;

        public bool forceRenderingOff { get; set; }
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;
        public Transform probeAnchor { get; set; }
        public int sortingOrder { get; set; }

        public bool enabled
        {
            get { return m_enabled; }
            set { m_enabled = value; }
        }

        /// <summary>No camera culls here: a renderer that is on and in an active object counts as seen.</summary>
        public bool isVisible
        {
            get { return m_enabled && !forceRenderingOff && gameObject != null && gameObject.activeInHierarchy; }
        }

        public Matrix4x4 localToWorldMatrix
        {
            get { return transform.localToWorldMatrix; }
        }

        public Material sharedMaterial
        {
            get { return m_materials.Length > 0 ? m_materials[0] : null; }
            set
            {
                if (m_materials.Length == 0) sharedMaterials = new Material[] { value };
                else
                {
                    m_materials[0] = value;
                    m_instanced[0] = false;
                }
            }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])m_materials.Clone(); }
            set
            {
                m_materials = value != null ? (Material[])value.Clone() : new Material[0];
                m_instanced = new bool[m_materials.Length];
            }
        }

        /// <summary>The first material, copied for this renderer alone on first use.</summary>
        public Material material
        {
            get
            {
                Material[] m = materials;
                return m.Length > 0 ? m[0] : null;
            }
            set { sharedMaterial = value; }
        }

        public Material[] materials
        {
            get
            {
                for (int i = 0; i < m_materials.Length; i++)
                {
                    if (m_instanced[i] || m_materials[i] == null) continue;
                    Material copy = new Material(m_materials[i]);
                    copy.name = m_materials[i].name + " (Instance)";
                    m_materials[i] = copy;
                    m_instanced[i] = true;
                }
                return (Material[])m_materials.Clone();
            }
            set
            {
                sharedMaterials = value;
                for (int i = 0; i < m_instanced.Length; i++) m_instanced[i] = true;
            }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null)
            {
                m_block = null;
                return;
            }
            m_block = new MaterialPropertyBlock();
            m_block.CopyFrom(properties);
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            if (m_block == null) dest.Clear();
            else dest.CopyFrom(m_block);
        }

        /// <summary>Bounds in the renderer's own space (settable on skinned renderers).</summary>
        public Bounds localBounds
        {
            get { return m_localBoundsSet ?? ContentBounds(); }
            set { m_localBoundsSet = value; }
        }

        /// <summary>World-space box around what the renderer shows.</summary>
        public Bounds bounds
        {
            get
            {
                Transform t = BoundsSpace();
                if (t == null) return localBounds;
                return ToWorld(t.localToWorldMatrix, localBounds);
            }
        }

        /// <summary>What the renderer shows, in its own space; a point at the origin when it shows nothing measurable.</summary>
        internal virtual Bounds ContentBounds()
        {
            return new Bounds(Vector3.zero, Vector3.zero);
        }

        internal virtual Transform BoundsSpace()
        {
            return transform;
        }

        /// <summary>The world box that holds a local box moved by a matrix.</summary>
        internal static Bounds ToWorld(Matrix4x4 m, Bounds b)
        {
            Vector3 c = m.MultiplyPoint3x4(b.center);
            Vector3 e = b.extents;
            Vector3 ax = m.MultiplyVector(new Vector3(e.x, 0f, 0f));
            Vector3 ay = m.MultiplyVector(new Vector3(0f, e.y, 0f));
            Vector3 az = m.MultiplyVector(new Vector3(0f, 0f, e.z));
            Vector3 we = new Vector3(
                Math.Abs(ax.x) + Math.Abs(ay.x) + Math.Abs(az.x),
                Math.Abs(ax.y) + Math.Abs(ay.y) + Math.Abs(az.y),
                Math.Abs(ax.z) + Math.Abs(ay.z) + Math.Abs(az.z));
            return new Bounds(c, we * 2f);
        }
    }
}
