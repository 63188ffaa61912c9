// Stand-in for UnityEngine, written for this plug-in: Graphic.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine.UI
{
    public class Graphic : UIBehaviour
    {
        static Material s_defaultGraphicMaterial;

        [SerializeField] Material m_material;

        /// <summary>The material UI graphics use when none is set.</summary>
        public static Material defaultGraphicMaterial => s_defaultGraphicMaterial ?? (s_defaultGraphicMaterial = new Material(Shader.Find("UI/Default")));

        [field: SerializeField] public virtual Color color { get; set; } = Color.white;
        [field: SerializeField] public virtual bool raycastTarget { get; set; } = true;

        public virtual Material material
        {
            get { return m_material != null ? m_material : defaultGraphicMaterial; }
            set { m_material = value; }
        }

        public RectTransform rectTransform => transform as RectTransform;

        /// <summary>The nearest canvas at or above this graphic.</summary>
        public Canvas canvas => GetComponentInParent<Canvas>();
    }
}
