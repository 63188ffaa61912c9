// Stand-in for UnityEngine, written for this plug-in: GUILayout.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine
{
    /// <summary>
    /// Automatic layout in one pass: vertical groups stack controls downwards at the group's width,
    /// horizontal groups line them up at their own size; Width/Height options fix a size. Each
    /// control is recorded through GUI with the rect it got.
    /// </summary>
    public class GUILayout
    {
        class Group
        {
            public bool horizontal;
            public bool root;
            public float x;
            public float y;
            public float width;
            public float usedW;
            public float usedH;
            public RectOffset padding;
            public GUILayoutOption[] options;
            public bool scroll;
            public int scrollIndex;
            public Rect view;
        }

        static readonly List<Group> s_groups = new List<Group>();
        static Rect s_last;
        static List<float> s_scrollMax = new List<float>();
        static List<float> s_scrollMaxPrev = new List<float>();

        internal static Rect LastRect => s_last;

        /// <summary>
        /// Unity lays out in two passes, a Layout event that measures every control and a later
        /// event that uses the results; this stub places each control once, as it is called, so a
        /// rect cannot depend on anything laid out after it in the same group.
        /// </summary>
        internal static void BeginFrame()
        {
            s_groups.Clear();
            s_last = default;
            s_scrollMaxPrev = s_scrollMax;
            s_scrollMax = new List<float>();
        }

        static Group Top
        {
            get
            {
                // Layout calls outside any window or area lay out on the whole screen.
                if (s_groups.Count == 0) s_groups.Add(new Group { root = true, width = Screen.width, padding = new RectOffset() });
                return s_groups[s_groups.Count - 1];
            }
        }

        /// <summary>Starts the layout inside a window or area of this width.</summary>
        internal static void BeginRoot(float width, RectOffset padding)
        {
            s_groups.Add(new Group { root = true, x = padding.left, y = padding.top, width = width - padding.horizontal, padding = new RectOffset() });
        }

        /// <summary>Ends the innermost window or area (and any group left open in it); returns the
        /// size its content took.</summary>
        internal static Vector2 EndRoot()
        {
            while (s_groups.Count > 0)
            {
                Group g = s_groups[s_groups.Count - 1];
                s_groups.RemoveAt(s_groups.Count - 1);
                if (g.scroll) GUI.PopOrigin();
                if (g.root) return new Vector2(g.usedW, g.usedH);
            }
            return default;
        }

        internal static void ApplyOptions(GUILayoutOption[] options, ref float w, ref float h)
        {
            if (options == null) return;
            foreach (GUILayoutOption o in options)
            {
                switch (o.type)
                {
                    case GUILayoutOption.Type.Width: w = o.value; break;
                    case GUILayoutOption.Type.Height: h = o.value; break;
                    case GUILayoutOption.Type.MinWidth: w = Math.Max(w, o.value); break;
                    case GUILayoutOption.Type.MaxWidth: w = Math.Min(w, o.value); break;
                    case GUILayoutOption.Type.MinHeight: h = Math.Max(h, o.value); break;
                    case GUILayoutOption.Type.MaxHeight: h = Math.Min(h, o.value); break;
                }
            }
        }

        static bool Has(GUILayoutOption[] options, GUILayoutOption.Type type, out float value)
        {
            value = 0f;
            if (options == null) return false;
            foreach (GUILayoutOption o in options)
            {
                if (o.type == type)
                {
                    value = o.value;
                    return true;
                }
            }
            return false;
        }

        /// <summary>Width a control or group takes when the options do not fix it: the group's width in
        /// a vertical group (unless ExpandWidth(false)), its own width in a horizontal one.</summary>
        static float NaturalWidth(Group g, float own, RectOffset margin, GUILayoutOption[] options)
        {
            bool expand = !g.horizontal && g.width > 0f;
            if (Has(options, GUILayoutOption.Type.ExpandWidth, out float e)) expand = e != 0f && g.width > 0f;
            return expand ? Math.Max(own, g.width - margin.horizontal) : own;
        }

        /// <summary>Places a rect of this size in the current group and advances the group.</summary>
        internal static Rect Place(float w, float h, RectOffset margin)
        {
            Group g = Top;
            Rect r;
            if (g.horizontal)
            {
                r = new Rect(g.x + g.usedW + margin.left, g.y + margin.top, w, h);
                g.usedW += w + margin.horizontal;
                g.usedH = Math.Max(g.usedH, h + margin.vertical);
            }
            else
            {
                r = new Rect(g.x + margin.left, g.y + g.usedH + margin.top, w, h);
                g.usedH += h + margin.vertical;
                g.usedW = Math.Max(g.usedW, w + margin.horizontal);
            }
            s_last = r;
            return r;
        }

        /// <summary>Lays out a control showing this content in this style.</summary>
        internal static Rect Layout(GUIContent content, GUIStyle style, GUILayoutOption[] options)
        {
            Group g = Top;
            Vector2 size = style.CalcSize(content);
            float w = style.fixedWidth > 0f ? style.fixedWidth : NaturalWidth(g, size.x, style.margin, options);
            float h = size.y;
            float fixedW = w;
            ApplyOptions(options, ref fixedW, ref h);
            if (style.wordWrap && fixedW != size.x && style.fixedHeight <= 0f && !Has(options, GUILayoutOption.Type.Height, out _))
            {
                h = style.CalcHeight(content, fixedW);
                float ignored = fixedW;
                ApplyOptions(options, ref ignored, ref h);
            }
            return Place(fixedW, h, style.margin);
        }

        static void BeginGroup(bool horizontal, GUIStyle style, GUILayoutOption[] options)
        {
            Group parent = Top;
            style = style ?? GUIStyle.none;
            float w = NaturalWidth(parent, 0f, style.margin, options);
            float h = 0f;
            ApplyOptions(options, ref w, ref h);
            float x = parent.horizontal ? parent.x + parent.usedW : parent.x;
            float y = parent.horizontal ? parent.y : parent.y + parent.usedH;
            s_groups.Add(new Group
            {
                horizontal = horizontal,
                x = x + style.margin.left + style.padding.left,
                y = y + style.margin.top + style.padding.top,
                width = w > 0f ? w - style.padding.horizontal : 0f,
                padding = style.padding,
                options = options,
            });
        }

        static void EndGroup()
        {
            if (s_groups.Count == 0 || s_groups[s_groups.Count - 1].root) return;
            Group g = s_groups[s_groups.Count - 1];
            s_groups.RemoveAt(s_groups.Count - 1);
            float w = g.width > 0f ? g.width + g.padding.horizontal : g.usedW + g.padding.horizontal;
            float h = g.usedH + g.padding.vertical;
            ApplyOptions(g.options, ref w, ref h);
            if (g.scroll)
            {
                GUI.PopOrigin();
                w = g.view.width > 0f ? g.view.width : w;
                if (Has(g.options, GUILayoutOption.Type.Height, out float fh)) h = fh;
                s_scrollMax[g.scrollIndex] = Math.Max(0f, g.usedH + g.padding.vertical - h);
            }
            Place(w, h, new RectOffset());
        }

        // ---- options ----

        public static GUILayoutOption Width(float width)
        {
            return new GUILayoutOption(GUILayoutOption.Type.Width, width);
        }

        public static GUILayoutOption Height(float height)
        {
            return new GUILayoutOption(GUILayoutOption.Type.Height, height);
        }

        public static GUILayoutOption MinWidth(float minWidth)
        {
            return new GUILayoutOption(GUILayoutOption.Type.MinWidth, minWidth);
        }

        public static GUILayoutOption MaxWidth(float maxWidth)
        {
            return new GUILayoutOption(GUILayoutOption.Type.MaxWidth, maxWidth);
        }

        public static GUILayoutOption MinHeight(float minHeight)
        {
            return new GUILayoutOption(GUILayoutOption.Type.MinHeight, minHeight);
        }

        public static GUILayoutOption MaxHeight(float maxHeight)
        {
            return new GUILayoutOption(GUILayoutOption.Type.MaxHeight, maxHeight);
        }

        public static GUILayoutOption ExpandWidth(bool expand)
        {
            return new GUILayoutOption(GUILayoutOption.Type.ExpandWidth, expand ? 1f : 0f);
        }

        /// <summary>
        /// In Unity ExpandHeight lets an entry stretch into spare height; in this stub nothing
        /// reads this option, so it has no effect on layout.
        /// </summary>
        public static GUILayoutOption ExpandHeight(bool expand)
        {
            return new GUILayoutOption(GUILayoutOption.Type.ExpandHeight, expand ? 1f : 0f);
        }

        // ---- groups ----

        public static void BeginHorizontal(params GUILayoutOption[] options)
        {
            BeginGroup(true, null, options);
        }

        public static void EndHorizontal()
        {
            EndGroup();
        }

        public static void BeginVertical(params GUILayoutOption[] options)
        {
            BeginGroup(false, null, options);
        }

        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options)
        {
            BeginGroup(false, style, options);
        }

        public static void EndVertical()
        {
            EndGroup();
        }

        /// <summary>
        /// Unity's plain overload draws the view with GUI.skin.scrollView as its background; this
        /// stub uses GUIStyle.none, so no skin margin or padding applies.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
        {
            return ScrollView(scrollPosition, GUIStyle.none, options);
        }

        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle style, params GUILayoutOption[] options)
        {
            return ScrollView(scrollPosition, style, options);
        }

        /// <summary>
        /// alwaysShowHorizontal and alwaysShowVertical are ignored here, while Unity uses them to
        /// decide when the scrollbars show.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, params GUILayoutOption[] options)
        {
            return ScrollView(scrollPosition, GUIStyle.none, options);
        }

        /// <summary>
        /// The scrollbar styles are ignored here as well; Unity draws the scrollbars with them.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, params GUILayoutOption[] options)
        {
            return ScrollView(scrollPosition, GUIStyle.none, options);
        }

        static Vector2 ScrollView(Vector2 scrollPosition, GUIStyle background, GUILayoutOption[] options)
        {
            Group parent = Top;
            float w = NaturalWidth(parent, 0f, background.margin, options);
            float h = 0f;
            ApplyOptions(options, ref w, ref h);
            float x = parent.horizontal ? parent.x + parent.usedW : parent.x;
            float y = parent.horizontal ? parent.y : parent.y + parent.usedH;
            // The scroll position stays within what the view's content overflowed by last frame.
            int index = s_scrollMax.Count;
            float max = index < s_scrollMaxPrev.Count ? s_scrollMaxPrev[index] : float.MaxValue;
            // Only the vertical offset is clamped to the overflow; the horizontal one only stops
            // at zero, where Unity also clamps it to the content's width.
            scrollPosition.x = Math.Max(0f, scrollPosition.x);
            scrollPosition.y = Math.Clamp(scrollPosition.y, 0f, Math.Max(0f, max));
            s_scrollMax.Add(0f);
            // Unity draws scrollbars and takes their room from the view when the content
            // overflows; this stub draws none, so the content keeps the whole view width.
            GUI.PushOrigin(x - scrollPosition.x, y - scrollPosition.y);
            s_groups.Add(new Group
            {
                scroll = true,
                scrollIndex = index,
                x = background.padding.left,
                y = background.padding.top,
                width = w > 0f ? w - background.padding.horizontal : 0f,
                padding = background.padding,
                options = options,
                view = new Rect(x, y, w, h),
            });
            return scrollPosition;
        }

        public static void EndScrollView()
        {
            if (s_groups.Count == 0 || !s_groups[s_groups.Count - 1].scroll) return;
            EndGroup();
        }

        public static void BeginArea(Rect screenRect)
        {
            BeginArea(screenRect, GUIStyle.none);
        }

        public static void BeginArea(Rect screenRect, GUIStyle style)
        {
            GUI.PushOrigin(screenRect.x, screenRect.y);
            BeginRoot(screenRect.width, style.padding);
        }

        public static void EndArea()
        {
            if (s_groups.Count == 0) return;
            EndRoot();
            GUI.PopOrigin();
        }

        public static void Space(float pixels)
        {
            Group g = Top;
            if (g.horizontal) g.usedW += pixels;
            else g.usedH += pixels;
        }

        /// <summary>
        /// In Unity flexible space grows into the group's spare room and pushes later controls to
        /// the far end; here it is a zero-size entry that moves nothing but becomes the last rect.
        /// </summary>
        public static void FlexibleSpace()
        {
            Place(0f, 0f, new RectOffset());
        }

        // ---- controls ----

        public static void Label(Texture image, params GUILayoutOption[] options)
        {
            Label(new GUIContent("", image, ""), GUI.skin.label, options);
        }

        public static void Label(GUIContent content, params GUILayoutOption[] options)
        {
            Label(content, GUI.skin.label, options);
        }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            Label(new GUIContent(text), style, options);
        }

        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            GUI.Label(Layout(content, style, options), content, style);
        }

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            return Button(new GUIContent(text), GUI.skin.button, options);
        }

        public static bool Button(GUIContent content, params GUILayoutOption[] options)
        {
            return Button(content, GUI.skin.button, options);
        }

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            return Button(new GUIContent(text), style, options);
        }

        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            return GUI.Button(Layout(content, style, options), content, style);
        }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            return Toggle(value, text, GUI.skin.toggle, options);
        }

        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options)
        {
            return GUI.Clicked(GUI.Record("Toggle", Layout(new GUIContent(text), style, options), text)) ? !value : value;
        }

        public static string TextField(string text, params GUILayoutOption[] options)
        {
            return TextField(text, -1, GUI.skin.textField, options);
        }

        public static string TextField(string text, int maxLength, params GUILayoutOption[] options)
        {
            return TextField(text, maxLength, GUI.skin.textField, options);
        }

        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            return TextField(text, -1, style, options);
        }

        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options)
        {
            return GUI.TextField(Layout(new GUIContent(text), style, options), text, maxLength, "TextField");
        }

        public static string TextArea(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            return GUI.TextField(Layout(new GUIContent(text), style, options), text, -1, "TextArea");
        }

        /// <summary>
        /// Unity's default slider uses GUI.skin.horizontalSlider and horizontalSliderThumb; this
        /// stub passes GUIStyle.none for both.
        /// </summary>
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            return HorizontalSlider(value, leftValue, rightValue, GUIStyle.none, GUIStyle.none, options);
        }

        public static float HorizontalSlider(float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb, params GUILayoutOption[] options)
        {
            Group g = Top;
            // The size comes from a fixed 100 wide and at least 12 high rather than from the
            // styles as in Unity, and the thumb style is never read.
            float w = NaturalWidth(g, 100f, slider.margin, options);
            float h = Math.Max(12f, slider.fixedHeight);
            ApplyOptions(options, ref w, ref h);
            return GUI.Slider(Place(w, h, slider.margin), value, leftValue, rightValue);
        }

        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options)
        {
            return GUI.DoWindow(id, screenRect, func, new GUIContent(text), GUI.skin.window, options);
        }

        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, GUIStyle style, params GUILayoutOption[] options)
        {
            return GUI.DoWindow(id, screenRect, func, new GUIContent(text), style, options);
        }

        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            return GUI.DoWindow(id, screenRect, func, content, style, options);
        }
    }
}
