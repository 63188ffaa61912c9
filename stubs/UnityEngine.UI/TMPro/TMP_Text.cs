// Stand-in for UnityEngine, written for this plug-in: TMP_Text.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// Text that keeps its values and lays itself out by estimate: a character is half the font size
    /// wide (plus the character spacing), a line 1.2 font sizes high. ForceMeshUpdate fits the text
    /// into the rect transform's rect, hands what does not fit to a linked component and sets
    /// isTextOverflowing and textBounds.
    /// </summary>
    public class TMP_Text : MaskableGraphic
    {
        static readonly Regex s_tags = new Regex("<[^>]+>");

        [SerializeField] string m_text = "";
        [SerializeField] TMP_Text m_linked;
        TMP_Text m_linkedFrom;
        string m_overflow = "";
        bool m_overflowing;
        Bounds m_bounds;

        public virtual string text
        {
            get { return m_text; }
            set { m_text = value ?? ""; }
        }

        [field: SerializeField] public TMP_FontAsset font { get; set; }
        [field: SerializeField] public float fontSize { get; set; } = 36f;
        [field: SerializeField] public float fontSizeMin { get; set; } = 18f;
        [field: SerializeField] public float fontSizeMax { get; set; } = 72f;
        [field: SerializeField] public bool enableAutoSizing { get; set; }
        [field: SerializeField] public bool enableWordWrapping { get; set; } = true;
        [field: SerializeField] public FontStyles fontStyle { get; set; }
        [field: SerializeField] public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        [field: SerializeField] public float characterSpacing { get; set; }
        [field: SerializeField] public TextOverflowModes overflowMode { get; set; }
        [field: SerializeField] public bool richText { get; set; } = true;

        public TMP_Text linkedTextComponent
        {
            get { return m_linked; }
            set
            {
                if (m_linked != null) m_linked.m_linkedFrom = null;
                m_linked = value;
                if (value != null) value.m_linkedFrom = this;
            }
        }

        public bool isTextOverflowing => m_overflowing;

        /// <summary>Bounds of the laid-out text, local to the rect transform.</summary>
        public Bounds textBounds => m_bounds;

        float CharWidth(float size) => size * ((fontStyle & FontStyles.Bold) != 0 ? 0.55f : 0.5f) + characterSpacing * size * 0.01f;

        static float LineHeight(float size) => size * 1.2f;

        /// <summary>The text as lines: wrapped at the width when wrapping is on and the width is known.</summary>
        List<string> Lines(string text, float size, float width)
        {
            if (richText) text = s_tags.Replace(text ?? "", "");
            var lines = new List<string>();
            int perLine = enableWordWrapping && width > 0f ? Math.Max(1, (int)(width / CharWidth(size))) : int.MaxValue;
            foreach (string para in (text ?? "").Split('\n'))
            {
                string line = "";
                foreach (string word in para.Split(' '))
                {
                    string w = word;
                    if (line.Length > 0 && line.Length + 1 + w.Length > perLine)
                    {
                        lines.Add(line);
                        line = "";
                    }
                    // A word longer than a line breaks across lines.
                    while (w.Length > perLine)
                    {
                        if (line.Length > 0) lines.Add(line);
                        lines.Add(w.Substring(0, perLine));
                        w = w.Substring(perLine);
                        line = "";
                    }
                    line = line.Length > 0 ? line + " " + w : w;
                }
                lines.Add(line);
            }
            return lines;
        }

        float Widest(List<string> lines, float size)
        {
            int longest = 0;
            foreach (string l in lines) longest = Math.Max(longest, l.Length);
            return longest * CharWidth(size);
        }

        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            List<string> lines = Lines(text, fontSize, width);
            return new Vector2(Widest(lines, fontSize), lines.Count * LineHeight(fontSize));
        }

        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            // A component linked from another shows the part of that one's text that did not fit.
            string source = m_linkedFrom != null && m_linkedFrom.overflowMode == TextOverflowModes.Linked ? m_linkedFrom.m_overflow : m_text;
            RectTransform rt = rectTransform;
            Rect r = rt != null ? rt.rect : default;
            List<string> lines = Lines(source, fontSize, r.width);
            int fit = r.height > 0f ? (int)(r.height / LineHeight(fontSize)) : lines.Count;
            int shown = Math.Min(fit, lines.Count);
            m_overflowing = lines.Count > fit;
            m_overflow = m_overflowing ? string.Join(" ", lines.GetRange(shown, lines.Count - shown)) : "";
            if (overflowMode == TextOverflowModes.Overflow) shown = lines.Count;
            float w = Widest(lines.GetRange(0, shown), fontSize);
            float h = shown * LineHeight(fontSize);
            int horizontal = (int)alignment & 0xFF;
            int vertical = (int)alignment & 0xFF00;
            float x = horizontal == 1 ? r.xMin + w / 2f : horizontal == 4 ? r.xMax - w / 2f : r.center.x;
            float y = vertical == 256 ? r.yMax - h / 2f : vertical == 1024 ? r.yMin + h / 2f : r.center.y;
            m_bounds = new Bounds(new Vector3(x, y, 0f), new Vector3(w, h, 0f));
            if (m_linked != null && overflowMode == TextOverflowModes.Linked) m_linked.ForceMeshUpdate();
        }
    }
}
