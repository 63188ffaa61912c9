// Stand-in for UnityEngine, written for this plug-in: GUI.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace UnityEngine
{
    /// <summary>
    /// Immediate-mode GUI. Draws nothing: each control records what it would draw (kind, screen rect,
    /// text) for the frame. The engine calls OnGUI once a frame; frames alternate a Layout and a Repaint
    /// event, and a frame with the host's click or typing (HostClick/HostType), or a key or mouse button
    /// pressed through Input, runs that event instead.
    /// Host calls: HostClick, HostType, LastFrame, WindowText.
    /// </summary>
    public class GUI
    {
        public delegate void WindowFunction(int id);

        /// <summary>One control drawn in a frame, as the host reads it back.</summary>
        public class Drawn
        {
            /// <summary>Label, Box, Button, Toggle, TextField, TextArea, Slider, Texture or Window.</summary>
            public string Kind;
            /// <summary>Screen rectangle (before GUI.matrix).</summary>
            public Rect Rect;
            public string Text;
            /// <summary>Title of the window the control sits in ("" outside windows).</summary>
            public string Window;
            public int WindowId;
            internal string Name;

            public override string ToString()
            {
                return Kind + " \"" + Text + "\"";
            }
        }

        enum InputKind
        {
            Click,
            Type,
        }

        class HostInput
        {
            public InputKind kind;
            public string target;
            public int skip;
            public string value;
            public bool done;
            public bool onPoint;
            public Vector2 point;
        }

        static GUISkin s_default;
        static GUISkin s_skin;
        static List<Drawn> s_frame = new List<Drawn>();
        static List<Drawn> s_prev = new List<Drawn>();
        static List<Drawn> s_lastRepaint = new List<Drawn>();
        static readonly Queue<HostInput> s_queue = new Queue<HostInput>();
        static HostInput s_input;
        static bool s_layoutNext = true;
        static string s_focused = "";
        static string s_nextName;
        static string s_window = "";
        static int s_windowId = -1;
        static float s_ox;
        static float s_oy;
        static readonly Stack<Vector2> s_origins = new Stack<Vector2>();

        public static GUISkin skin
        {
            get { return s_skin ?? (s_skin = DefaultSkin); }
            set { s_skin = value ?? DefaultSkin; }
        }

        static GUISkin DefaultSkin => s_default ?? (s_default = GUISkin.CreateDefault());

        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static int depth { get; set; }
        public static bool enabled { get; set; } = true;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static string tooltip { get; set; } = "";

        /// <summary>Called by the engine loop once a frame, before the OnGUI calls of that frame.</summary>
        internal static void BeginFrame()
        {
            s_prev = s_frame;
            s_frame = new List<Drawn>();
            s_origins.Clear();
            s_ox = s_oy = 0f;
            s_window = "";
            s_windowId = -1;
            s_nextName = null;
            GUILayout.BeginFrame();
            GUIUtility.BeginFrame();
            // Each frame's GUI starts from the built-in skin and the neutral state, as each OnGUI does in the engine.
            s_skin = DefaultSkin;
            color = backgroundColor = contentColor = Color.white;
            enabled = true;
            matrix = Matrix4x4.identity;
            tooltip = "";
            var e = new Event();
            e.shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            e.control = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            e.command = Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand);
            // GUI space has its origin top left, the input's screen space bottom left.
            e.mousePosition = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            s_input = s_queue.Count > 0 ? s_queue.Dequeue() : null;
            // A key or mouse button the host pressed through Input this frame (joystick buttons make no event).
            KeyCode down = s_input == null && Input.anyKeyDown
                ? Enum.GetValues<KeyCode>().FirstOrDefault(k => k != KeyCode.None && k <= KeyCode.Mouse6 && Input.GetKeyDown(k))
                : KeyCode.None;
            if (down != KeyCode.None)
            {
                e.type = down >= KeyCode.Mouse0 ? EventType.MouseDown : EventType.KeyDown;
                if (down >= KeyCode.Mouse0) e.button = down - KeyCode.Mouse0;
                else e.keyCode = down;
                s_layoutNext = true;
            }
            else if (s_input == null)
            {
                e.type = s_layoutNext ? EventType.Layout : EventType.Repaint;
                s_layoutNext = !s_layoutNext;
            }
            else
            {
                // Layout comes before the next repaint, as in the engine after any input event.
                s_layoutNext = true;
                // A click, or a click into a text field before typing: the mouse goes to the
                // centre of the control last drawn with that text.
                e.type = EventType.MouseDown;
                Drawn d = Find(s_prev, s_input) ?? Find(s_lastRepaint, s_input);
                // A click on a label or box: the button or toggle under its centre answers.
                s_input.onPoint = d != null && s_input.kind == InputKind.Click && d.Kind != "Button" && d.Kind != "Toggle";
                if (d != null) s_input.point = d.Rect.center;
                e.mousePosition = d != null ? d.Rect.center : new Vector2(-1f, -1f);
            }
            if (e.type == EventType.Repaint) s_lastRepaint = s_frame;
            Event.current = e;
        }

        /// <summary>The control the input aims at; a click aims at a button or toggle with the text, else at any control with it.</summary>
        static Drawn Find(List<Drawn> frame, HostInput input)
        {
            return Find(frame, input, false) ?? (input.kind == InputKind.Click ? Find(frame, input, true) : null);
        }

        static Drawn Find(List<Drawn> frame, HostInput input, bool anyKind)
        {
            int skip = input.skip;
            Drawn before = null;
            foreach (Drawn d in frame)
            {
                bool hit = input.kind == InputKind.Click
                    ? (anyKind ? d.Kind != "Window" : d.Kind == "Button" || d.Kind == "Toggle") && (Matches(d.Text, input.target) || anyKind && d.Text.Split('\n').Any(l => Matches(l, input.target)))
                    : (d.Kind == "TextField" || d.Kind == "TextArea" || d.Kind == "Slider")
                        && (d.Name == input.target || Matches(d.Text, input.target) || before != null && before.Kind == "Label" && Matches(before.Text, input.target));
                if (hit && skip-- == 0) return d;
                before = d;
            }
            return null;
        }

        static bool Matches(string text, string target)
        {
            if (text == null) return false;
            return text == target || GUIStyle.none.Plain(text).Trim() == target.Trim();
        }

        // ---- host calls ----

        /// <summary>Queues a click on the button or toggle drawn with this text (the n-th such control
        /// when several share it); the next frame runs it as a MouseDown event and that control answers
        /// true (a toggle flips). With no such button, the click goes to the centre of the n-th label or
        /// box with the text (or with it as one of its lines), and the first button or toggle drawn there answers.
        /// Returns whether the last frames drew such a control.</summary>
        public static bool HostClick(string text, int occurrence = 0)
        {
            var input = new HostInput { kind = InputKind.Click, target = text, skip = occurrence };
            s_queue.Enqueue(input);
            return Find(s_prev, input) != null || Find(s_lastRepaint, input) != null;
        }

        /// <summary>Queues typing into a text field, text area or slider: the control is found by its
        /// control name (GUI.SetNextControlName), its current text, or the label drawn just before it.
        /// In the next frame that control returns the value (a slider parses it).</summary>
        public static void HostType(string controlText, string value)
        {
            s_queue.Enqueue(new HostInput { kind = InputKind.Type, target = controlText, value = value ?? "" });
        }

        /// <summary>What the last Repaint frame drew, in drawing order. Reading after three frames
        /// from a host input shows its effect (input, Layout, Repaint).</summary>
        public static IReadOnlyList<Drawn> LastFrame => s_lastRepaint;

        /// <summary>The texts of one window of the last Repaint frame: the window with this title, else
        /// the first window that drew a control with this text.</summary>
        public static string WindowText(string titleOrText)
        {
            Drawn w = s_lastRepaint.FirstOrDefault(d => d.Kind == "Window" && Matches(d.Text, titleOrText))
                ?? s_lastRepaint.FirstOrDefault(d => d.WindowId != -1 && Matches(d.Text, titleOrText));
            if (w == null) return "";
            return Join(s_lastRepaint.Where(d => d.WindowId == w.WindowId && d.Window == w.Window));
        }

        static string Join(IEnumerable<Drawn> drawn)
        {
            return string.Join("\n", drawn.Where(d => !string.IsNullOrEmpty(d.Text)).Select(d => GUIStyle.none.Plain(d.Text)));
        }

        // ---- frame record, used by GUI and GUILayout ----

        internal static Drawn Record(string kind, Rect local, string text)
        {
            var d = new Drawn
            {
                Kind = kind,
                Rect = new Rect(local.x + s_ox, local.y + s_oy, local.width, local.height),
                Text = text ?? "",
                Window = s_window,
                WindowId = s_windowId,
                Name = s_nextName,
            };
            s_frame.Add(d);
            s_nextName = null;
            return d;
        }

        /// <summary>Moves the origin of the controls that follow (window, area, scroll view); the
        /// event's mouse position moves with it, as it does in the engine.</summary>
        internal static void PushOrigin(float dx, float dy)
        {
            s_origins.Push(new Vector2(s_ox, s_oy));
            s_ox += dx;
            s_oy += dy;
            Event e = Event.current;
            if (e != null) e.mousePosition = new Vector2(e.mousePosition.x - dx, e.mousePosition.y - dy);
        }

        internal static void PopOrigin()
        {
            if (s_origins.Count == 0) return;
            Vector2 o = s_origins.Pop();
            Event e = Event.current;
            if (e != null) e.mousePosition = new Vector2(e.mousePosition.x + s_ox - o.x, e.mousePosition.y + s_oy - o.y);
            s_ox = o.x;
            s_oy = o.y;
        }

        internal static Vector2 Origin => new Vector2(s_ox, s_oy);

        /// <summary>True once, for the control the host clicked this frame.</summary>
        internal static bool Clicked(Drawn d)
        {
            HostInput input = s_input;
            if (input == null || input.kind != InputKind.Click || input.done || !enabled) return false;
            if (input.onPoint ? !d.Rect.Contains(input.point) : !Matches(d.Text, input.target) || input.skip-- > 0) return false;
            input.done = true;
            return true;
        }

        /// <summary>The value the host typed into this field this frame, or null. The field is found by
        /// its control name, its current text, the label drawn just before it or its placeholder.</summary>
        internal static string Typed(string current)
        {
            HostInput input = s_input;
            if (input == null || input.kind != InputKind.Type || input.done || !enabled) return null;
            Drawn before = s_frame.Count > 0 ? s_frame[s_frame.Count - 1] : null;
            bool named = s_nextName != null && s_nextName == input.target;
            // A placeholder: a label the last repaint drew on this named field's rect, right after it.
            named |= s_nextName != null && Enumerable.Range(1, Math.Max(0, s_lastRepaint.Count - 1)).Any(i => s_lastRepaint[i - 1].Name == s_nextName
                && s_lastRepaint[i].Kind == "Label" && s_lastRepaint[i].Rect == s_lastRepaint[i - 1].Rect && Matches(s_lastRepaint[i].Text, input.target));
            if (!named && !Matches(current, input.target) && !(before != null && before.Kind == "Label" && Matches(before.Text, input.target)))
                return null;
            input.done = true;
            if (s_nextName != null) s_focused = s_nextName;
            // The click into the field gives it the keyboard.
            GUIUtility.keyboardControl = 1;
            return input.value;
        }

        internal static string TextField(Rect local, string text, int maxLength, string kind)
        {
            string typed = Typed(text);
            if (typed != null)
            {
                text = typed;
                if (maxLength >= 0 && text.Length > maxLength) text = text.Substring(0, maxLength);
            }
            Record(kind, local, text);
            return text ?? "";
        }

        internal static float Slider(Rect local, float value, float left, float right)
        {
            string typed = Typed(value.ToString(CultureInfo.InvariantCulture));
            if (typed != null && float.TryParse(typed, NumberStyles.Float, CultureInfo.InvariantCulture, out float v)) value = v;
            float lo = Math.Min(left, right);
            float hi = Math.Max(left, right);
            value = Math.Clamp(value, lo, hi);
            Record("Slider", local, value.ToString(CultureInfo.InvariantCulture));
            return value;
        }

        internal static Rect DoWindow(int id, Rect clientRect, WindowFunction func, GUIContent content, GUIStyle style, GUILayoutOption[] options)
        {
            string title = content?.text ?? "";
            string saveWindow = s_window;
            int saveId = s_windowId;
            s_window = title;
            s_windowId = id;
            Record("Window", clientRect, title);
            PushOrigin(clientRect.x, clientRect.y);
            Vector2 used;
            GUILayout.BeginRoot(clientRect.width, style.padding);
            try
            {
                func?.Invoke(id);
            }
            finally
            {
                used = GUILayout.EndRoot();
                PopOrigin();
                s_window = saveWindow;
                s_windowId = saveId;
            }
            if (options == null) return clientRect;
            // A layout window grows to hold its content unless its options fix the size.
            float w = Math.Max(clientRect.width, used.x + style.padding.horizontal);
            float h = Math.Max(clientRect.height, used.y + style.padding.vertical);
            GUILayout.ApplyOptions(options, ref w, ref h);
            return new Rect(clientRect.x, clientRect.y, w, h);
        }

        // ---- controls ----

        public static void Label(Rect position, string text)
        {
            Record("Label", position, text);
        }

        public static void Label(Rect position, string text, GUIStyle style)
        {
            Record("Label", position, text);
        }

        public static void Label(Rect position, GUIContent content, GUIStyle style)
        {
            Record("Label", position, content?.text);
        }

        public static void Box(Rect position, string text)
        {
            Record("Box", position, text);
        }

        public static void Box(Rect position, GUIContent content)
        {
            Record("Box", position, content?.text);
        }

        public static void Box(Rect position, string text, GUIStyle style)
        {
            Record("Box", position, text);
        }

        public static void Box(Rect position, GUIContent content, GUIStyle style)
        {
            Record("Box", position, content?.text);
        }

        public static bool Button(Rect position, string text, GUIStyle style)
        {
            return Clicked(Record("Button", position, text));
        }

        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            // A button with only an image or a tooltip is found by its tooltip.
            string text = string.IsNullOrEmpty(content?.text) ? content?.tooltip : content.text;
            return Clicked(Record("Button", position, text));
        }

        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            return TextField(position, text, maxLength, "TextField");
        }

        public static void DrawTexture(Rect position, Texture image)
        {
            Record("Texture", position, "");
        }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode)
        {
            Record("Texture", position, "");
        }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend)
        {
            Record("Texture", position, "");
        }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords)
        {
            Record("Texture", position, "");
        }

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style)
        {
            return DoWindow(id, clientRect, func, new GUIContent(text), style, null);
        }

        public static void DragWindow()
        {
        }

        public static void DragWindow(Rect position)
        {
        }

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            return BeginScrollView(position, scrollPosition, viewRect, false, false, null, null);
        }

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar)
        {
            // The scroll position is kept inside the part of the view that lies beyond the visible rect.
            scrollPosition.x = Math.Clamp(scrollPosition.x, 0f, Math.Max(0f, viewRect.width - position.width));
            scrollPosition.y = Math.Clamp(scrollPosition.y, 0f, Math.Max(0f, viewRect.height - position.height));
            PushOrigin(position.x - scrollPosition.x, position.y - scrollPosition.y);
            return scrollPosition;
        }

        public static void EndScrollView()
        {
            PopOrigin();
        }

        public static void SetNextControlName(string name)
        {
            s_nextName = name;
        }

        public static string GetNameOfFocusedControl()
        {
            return s_focused;
        }

        public static void FocusControl(string name)
        {
            s_focused = name ?? "";
            GUIUtility.keyboardControl = s_focused.Length > 0 ? 1 : 0;
        }
    }
}
