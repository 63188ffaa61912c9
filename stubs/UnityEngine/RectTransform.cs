// Stand-in for UnityEngine, written for this plug-in: RectTransform.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Anchors, pivot, size and anchored position are kept; localPosition follows from them and the
    /// parent's rect (x/y), as the engine's layout does. A root rect carrying a Canvas spans the screen.
    /// </summary>
    public class RectTransform : Transform
    {
        private Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        private Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 m_AnchoredPosition;
        private Vector2 m_SizeDelta = new Vector2(100f, 100f);
        private Vector2 m_Pivot = new Vector2(0.5f, 0.5f);

        public RectTransform()
        {
        }

        internal override void CopyFrom(Transform old)
        {
            base.CopyFrom(old);
            RectTransform rt = old as RectTransform;
            if (rt != null)
            {
                m_AnchorMin = rt.m_AnchorMin;
                m_AnchorMax = rt.m_AnchorMax;
                m_AnchoredPosition = rt.m_AnchoredPosition;
                m_SizeDelta = rt.m_SizeDelta;
                m_Pivot = rt.m_Pivot;
            }
            else LocalPositionChanged();
        }

        public Vector2 anchorMin
        {
            get { return m_AnchorMin; }
            set { m_AnchorMin = value; Relayout(); }
        }

        public Vector2 anchorMax
        {
            get { return m_AnchorMax; }
            set { m_AnchorMax = value; Relayout(); }
        }

        public Vector2 pivot
        {
            get { return m_Pivot; }
            set { m_Pivot = value; Relayout(); }
        }

        public Vector2 sizeDelta
        {
            get { return m_SizeDelta; }
            set { m_SizeDelta = value; Relayout(); }
        }

        public Vector2 anchoredPosition
        {
            get { return m_AnchoredPosition; }
            set { m_AnchoredPosition = value; Relayout(); }
        }

        public Vector2 offsetMin
        {
            get { return m_AnchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot); }
            set
            {
                Vector2 offset = value - offsetMin;
                m_SizeDelta -= offset;
                m_AnchoredPosition += Vector2.Scale(offset, Vector2.one - m_Pivot);
                Relayout();
            }
        }

        public Vector2 offsetMax
        {
            get { return m_AnchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot); }
            set
            {
                Vector2 offset = value - offsetMax;
                m_SizeDelta += offset;
                m_AnchoredPosition += Vector2.Scale(offset, m_Pivot);
                Relayout();
            }
        }

        public Rect rect
        {
            get
            {
                Vector2 size = ParentRect().size;
                size = m_SizeDelta + Vector2.Scale(m_AnchorMax - m_AnchorMin, size);
                // Any root object that has a Canvas takes the full screen size here, whatever its
                // render mode or scale factor. In Unity, a world-space canvas keeps its own size,
                // and a canvas scaler divides the screen size by its scale factor.
                if (!(m_Parent is RectTransform) && m_GameObject != null && m_GameObject.GetComponent<Canvas>() != null)
                {
                    size = new Vector2(Screen.width, Screen.height);
                }
                return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
            }
        }

        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            GetLocalCorners(fourCornersArray);
            Matrix4x4 m = localToWorldMatrix;
            for (int i = 0; i < 4; i++) fourCornersArray[i] = m.MultiplyPoint3x4(fourCornersArray[i]);
        }

        private Rect ParentRect()
        {
            RectTransform p = m_Parent as RectTransform;
            return p != null ? p.rect : new Rect(0f, 0f, 0f, 0f);
        }

        /// <summary>Point in the parent's space that anchoredPosition is measured from.</summary>
        private Vector2 AnchorReference()
        {
            Rect pr = ParentRect();
            Vector2 a = new Vector2(Mathf.LerpUnclamped(m_AnchorMin.x, m_AnchorMax.x, m_Pivot.x), Mathf.LerpUnclamped(m_AnchorMin.y, m_AnchorMax.y, m_Pivot.y));
            return pr.min + Vector2.Scale(a, pr.size);
        }

        /// <summary>localPosition was written: read the anchored position back from it.</summary>
        internal override void LocalPositionChanged()
        {
            m_AnchoredPosition = (Vector2)m_LocalPosition - AnchorReference();
        }

        internal override void ParentChanged()
        {
            Relayout();
        }

        private void Relayout()
        {
            Vector2 p = AnchorReference() + m_AnchoredPosition;
            m_LocalPosition.x = p.x;
            m_LocalPosition.y = p.y;
            RelayoutChildren();
        }

        private void RelayoutChildren()
        {
            for (int i = 0; i < m_Children.Count; i++)
            {
                RectTransform c = m_Children[i] as RectTransform;
                if (c != null) c.Relayout();
            }
        }
    }
}
