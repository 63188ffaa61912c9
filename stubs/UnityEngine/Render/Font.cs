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
        public int m_size;
        public string[] m_fontNames = new string[0];

        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
        {
            Font f = new Font();
            f.m_fontNames = fontnames != null ? (string[])fontnames.Clone() : new string[0];
            f.name = f.m_fontNames.Length > 0 ? f.m_fontNames[0] : "";
            f.m_size = size;
            f.material = new Material(Shader.Find("GUI/Text Shader"));
            f.material.name = "Font Material";
            return f;
        }

        public void RequestCharactersInTexture(string characters, int size, FontStyle style)
        {
        }
    }
}
