// Stand-in for UnityEngine, written for this plug-in: Image.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine.UI
{
    public class Image : MaskableGraphic
    {
        /// <summary>
        /// Unity also has Tiled as 2, and its FillMethod and Origin360 have more members than
        /// these.
        /// </summary>
        public enum Type
        {
            Simple = 0,
            Sliced = 1,
            Filled = 3,
        }

        public enum FillMethod
        {
            Horizontal = 0,
            Radial360 = 4,
        }

        public enum Origin360
        {
            Top = 2,
        }

        [SerializeField] float m_fillAmount = 1f;

        [field: SerializeField] public Sprite sprite { get; set; }
        [field: SerializeField] public Type type { get; set; }
        [field: SerializeField] public bool preserveAspect { get; set; }
        [field: SerializeField] public FillMethod fillMethod { get; set; }
        [field: SerializeField] public int fillOrigin { get; set; }
        [field: SerializeField] public bool fillClockwise { get; set; } = true;
        [field: SerializeField] public float pixelsPerUnitMultiplier { get; set; } = 1f;

        public float fillAmount
        {
            get { return m_fillAmount; }
            set { m_fillAmount = Math.Clamp(value, 0f, 1f); }
        }
    }
}
