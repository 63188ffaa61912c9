// Stand-in for UnityEngine, written for this plug-in: TextMesh.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Its text is drawn by the MeshRenderer that comes with it.</summary>
    [RequireComponent(typeof(MeshRenderer))]
    public class TextMesh : Behaviour
    {
        public string text = "";
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public float characterSize = 1f;
        public TextAnchor anchor;
        public TextAlignment alignment;
        public Color color = new Color(1f, 1f, 1f, 1f);
    }
}
