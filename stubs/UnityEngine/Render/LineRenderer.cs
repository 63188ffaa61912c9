// Stand-in for UnityEngine, written for this plug-in: LineRenderer.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Keeps its points and look; its bounds hold its points.</summary>
    public class LineRenderer : Renderer
    {
        private Vector3[] m_positions = new Vector3[0];
        public bool useWorldSpace = true;
        public bool loop;
        public float startWidth = 1f;
        public float endWidth = 1f;
        public float widthMultiplier = 1f;
        public Color startColor = new Color(1f, 1f, 1f, 1f);
        public Color endColor = new Color(1f, 1f, 1f, 1f);
        public int numCapVertices;
        public int numCornerVertices;
        public LineAlignment alignment;
        public LineTextureMode textureMode;

        public int positionCount
        {
            get { return m_positions.Length; }
            set { Array.Resize(ref m_positions, Math.Max(0, value)); }
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= m_positions.Length)
            {
                Debug.LogError("LineRenderer.SetPosition index out of bounds!");
                return;
            }
            m_positions[index] = position;
        }

        public Vector3 GetPosition(int index)
        {
            return index >= 0 && index < m_positions.Length ? m_positions[index] : Vector3.zero;
        }

        public void SetPositions(Vector3[] positions)
        {
            if (positions == null) return;
            for (int i = 0; i < positions.Length && i < m_positions.Length; i++) m_positions[i] = positions[i];
        }

        /// <summary>
        /// These bounds hold only the points, without the line's width, which Unity's renderer
        /// bounds include.
        /// </summary>
        internal override Bounds ContentBounds()
        {
            if (m_positions.Length == 0) return base.ContentBounds();
            Bounds b = new Bounds(m_positions[0], Vector3.zero);
            foreach (Vector3 p in m_positions) b.Encapsulate(p);
            return b;
        }

        internal override Transform BoundsSpace()
        {
            return useWorldSpace ? null : transform;
        }
    }
}
