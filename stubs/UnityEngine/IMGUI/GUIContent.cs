// Stand-in for UnityEngine, written for this plug-in: GUIContent.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine
{
    [Serializable]
    public class GUIContent
    {
        public static GUIContent none = new GUIContent("");

        public string text;
        public Texture image;
        public string tooltip;

        public GUIContent(string text)
            : this(text, null, "")
        {
        }

        public GUIContent(string text, string tooltip)
            : this(text, null, tooltip)
        {
        }

        public GUIContent(Texture image, string tooltip)
            : this("", image, tooltip)
        {
        }

        public GUIContent(string text, Texture image, string tooltip)
        {
            this.text = text;
            this.image = image;
            this.tooltip = tooltip;
        }
    }
}
