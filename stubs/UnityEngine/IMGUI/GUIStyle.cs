// Stand-in for UnityEngine, written for this plug-in: GUIStyle.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace UnityEngine
{
    [Serializable]
    public class GUIStyle
    {
        /// <summary>Size used when fontSize is 0 (the skin's font at its own size).</summary>
        internal const int DefaultFontSize = 13;

        static GUIStyle s_none;
        static readonly Regex s_tags = new Regex("</?(b|i|color|size|material|quad)(=[^>]*)?>", RegexOptions.IgnoreCase);

        public static GUIStyle none => s_none ?? (s_none = new GUIStyle());

        public GUIStyleState normal = new GUIStyleState();
        public GUIStyleState hover = new GUIStyleState();
        public GUIStyleState active = new GUIStyleState();
        public GUIStyleState focused = new GUIStyleState();
        public GUIStyleState onNormal = new GUIStyleState();
        public GUIStyleState onHover = new GUIStyleState();
        public GUIStyleState onActive = new GUIStyleState();
        public GUIStyleState onFocused = new GUIStyleState();
        public RectOffset border = new RectOffset();
        public RectOffset margin = new RectOffset();
        public RectOffset padding = new RectOffset();
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public TextClipping clipping;
        public bool wordWrap;
        public bool richText = true;
        public Vector2 contentOffset;
        public float fixedWidth;
        public float fixedHeight;

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            normal = other.normal.Copy();
            hover = other.hover.Copy();
            active = other.active.Copy();
            focused = other.focused.Copy();
            onNormal = other.onNormal.Copy();
            onHover = other.onHover.Copy();
            onActive = other.onActive.Copy();
            onFocused = other.onFocused.Copy();
            border = other.border.Copy();
            margin = other.margin.Copy();
            padding = other.padding.Copy();
            font = other.font;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            clipping = other.clipping;
            wordWrap = other.wordWrap;
            richText = other.richText;
            contentOffset = other.contentOffset;
            fixedWidth = other.fixedWidth;
            fixedHeight = other.fixedHeight;
        }

        /// <summary>
        /// Unity measures text with the style's font; this stub estimates every size from the font
        /// size alone, with an average character width and a line height about 1.15 times the size,
        /// so sizes and wrapped line counts differ from Unity's.
        /// </summary>
        int Size => fontSize > 0 ? fontSize : DefaultFontSize;

        /// <summary>Average advance of one character at this style's size.</summary>
        float CharWidth => Size * (fontStyle == FontStyle.Bold ? 0.58f : 0.52f);

        public float lineHeight => (float)Math.Round(Size * 1.15f);

        /// <summary>The text as drawn: rich-text tags removed when richText is on.</summary>
        internal string Plain(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            return richText ? s_tags.Replace(text, "") : text;
        }

        /// <summary>Number of lines the text takes at the given width (wrapping when wordWrap is on).</summary>
        int Lines(string text, float width)
        {
            string[] paras = Plain(text).Split('\n');
            if (!wordWrap || width <= 0f) return paras.Length;
            int perLine = Math.Max(1, (int)(width / CharWidth));
            int lines = 0;
            foreach (string para in paras)
            {
                int len = 0;
                lines++;
                foreach (string word in para.Split(' '))
                {
                    int w = word.Length;
                    if (len > 0 && len + 1 + w > perLine)
                    {
                        lines++;
                        len = 0;
                    }
                    // A word longer than a line breaks across lines.
                    while (w > perLine)
                    {
                        lines++;
                        w -= perLine;
                    }
                    len += (len > 0 ? 1 : 0) + w;
                }
            }
            return lines;
        }

        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = Plain(content?.text).Split('\n');
            int longest = 0;
            foreach (string l in lines) longest = Math.Max(longest, l.Length);
            float w = longest * CharWidth;
            float h = lines.Length * lineHeight;
            Texture image = content?.image;
            if (image != null)
            {
                w += image.width;
                h = Math.Max(h, image.height);
            }
            w += padding.horizontal;
            h += padding.vertical;
            return new Vector2(fixedWidth > 0f ? fixedWidth : w, fixedHeight > 0f ? fixedHeight : h);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0f) return fixedHeight;
            float h = Lines(content?.text, width - padding.horizontal) * lineHeight;
            Texture image = content?.image;
            if (image != null) h = Math.Max(h, image.height);
            return h + padding.vertical;
        }

        /// <summary>Draws the style's background only; the stand-in draws nothing.</summary>
        public void Draw(Rect position, bool isHover, bool isActive, bool on, bool hasKeyboardFocus)
        {
        }
    }
}
