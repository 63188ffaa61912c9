// Stand-in for UnityEngine, written for this plug-in: GUISkin.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine
{
    public class GUISkin : ScriptableObject
    {
        public Font font;
        public GUIStyle box = new GUIStyle();
        public GUIStyle button = new GUIStyle();
        public GUIStyle label = new GUIStyle();
        public GUIStyle textField = new GUIStyle();
        public GUIStyle textArea = new GUIStyle();
        public GUIStyle toggle = new GUIStyle();
        public GUIStyle window = new GUIStyle();
        public GUIStyle horizontalScrollbar = new GUIStyle();
        public GUIStyle horizontalScrollbarThumb = new GUIStyle();
        public GUIStyle verticalScrollbar = new GUIStyle();
        public GUIStyle verticalScrollbarThumb = new GUIStyle();
        public GUISettings settings = new GUISettings();

        /// <summary>The engine's built-in skin: what GUI.skin is until a script sets another.</summary>
        internal static GUISkin CreateDefault()
        {
            // Unity's built-in skin gives its styles background textures; here only text colours,
            // offsets, alignment and a few flags are set.
            var skin = new GUISkin();
            skin.name = "GameSkin";
            Color text = new Color(0.9f, 0.9f, 0.9f, 1f);
            foreach (GUIStyle s in new[] { skin.box, skin.button, skin.label, skin.textField, skin.textArea, skin.toggle, skin.window })
            {
                s.normal.textColor = text;
                s.hover.textColor = Color.white;
                s.active.textColor = Color.white;
                s.margin = new RectOffset(4, 4, 4, 4);
            }
            skin.box.padding = new RectOffset(4, 4, 4, 4);
            skin.box.alignment = TextAnchor.UpperCenter;
            skin.button.padding = new RectOffset(6, 6, 3, 3);
            skin.button.alignment = TextAnchor.MiddleCenter;
            skin.label.padding = new RectOffset(2, 2, 1, 2);
            skin.label.wordWrap = true;
            skin.textField.padding = new RectOffset(3, 3, 3, 3);
            skin.textField.clipping = TextClipping.Clip;
            skin.textArea.padding = new RectOffset(3, 3, 3, 3);
            skin.textArea.wordWrap = true;
            skin.toggle.padding = new RectOffset(15, 0, 3, 0);
            skin.window.padding = new RectOffset(8, 8, 20, 8);
            skin.window.border = new RectOffset(8, 8, 18, 8);
            skin.window.alignment = TextAnchor.UpperCenter;
            skin.window.margin = new RectOffset();
            skin.horizontalScrollbar.fixedHeight = 15f;
            skin.verticalScrollbar.fixedWidth = 15f;
            return skin;
        }
    }
}
