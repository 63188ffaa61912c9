// Stand-in for UnityEngine, written for this plug-in: Font.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>A font by name and size; glyph requests are noted, nothing is rasterized.</summary>
    public class Font : Object
    {
        public Material material;
        public string[] m_fontNames = new string[0];

        /// <summary>Every font, built-in or made from the OS, comes with its own text material.</summary>
        public Font()
        {
            material = new Material(Shader.Find("GUI/Text Shader"));
            material.name = "Font Material";
        }

        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
        {
            Font f = new Font();
            f.m_fontNames = fontnames != null ? (string[])fontnames.Clone() : new string[0];
            f.name = f.m_fontNames.Length > 0 ? f.m_fontNames[0] : "";
            return f;
        }

        public void RequestCharactersInTexture(string characters, int size, FontStyle style)
        {
        }
    }
}
