using System;
using System.Globalization;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    // The mod's IMGUI surfaces: shared styles built from hand-drawn wood textures, swapped for
    // the game's own interface art once it is available, plus the text, slider and colour
    // widgets the windows use. Every font routes through `FefLoc.Font` and every visible
    // string through `FefLoc.L`.
    //
    // Layout numbers are logical pixels, scaled by Screen.height/1080 (never below 1) and the
    // configured UI scale.
    public static class FefImgui
    {
        public static GUIStyle Panel, Inset, Title, Header, Body, Small, Button, BigButton, Value, SliderTrack, SliderThumb, Hint, Input;
        private static GUIStyle s_placeholder;
        private static GUIStyle s_area;
        private static GUIStyle s_areaPlaceholder;

        public static Texture2D White;

        public static readonly Color Beige = new Color(0.94f, 0.88f, 0.76f);
        public static readonly Color Dim = new Color(0.78f, 0.72f, 0.62f);
        public static readonly Color Orange = new Color(1.00f, 0.63f, 0.24f);

        public static Color Good => FefAccessibility.Good;
        public static Color Bad => FefAccessibility.Bad;

        /// <summary>
        /// For example, a 2160-high screen at UI scale 1.25 gives 2 * 1.25 = 2.5. Screens under
        /// 1080 are never shrunk below 1.
        /// </summary>
        public static float Scale => Mathf.Max(1f, Screen.height / 1080f) * (FefV135Extra.UiScale != null ? FefV135Extra.UiScale.Value : 1f);
        public static float W => Screen.width / Scale;
        public static float H => Screen.height / Scale;

        public static Matrix4x4 Begin()
        {
            Ensure();
            var old = GUI.matrix;
            float s = Scale;
            // The scale is multiplied in front of the existing matrix, so a caller's own transform
            // still applies. The old matrix is returned so that End can restore it.
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(s, s, 1f)) * old;
            return old;
        }
        public static void End(Matrix4x4 old) => GUI.matrix = old;

        private static bool s_ready;
        private static FefAccessibility.FontScaler s_text;
        public static void Ensure()
        {
            // Every call after the first still checks for the game's art and reapplies the font
            // scale. Because the styles are shared, both changes reach every window drawn
            // afterwards.
            if (s_ready)
            {
                AdoptVanillaArt();
                s_text?.Apply(); // the font-size setting may change while a window is open
                return;
            }
            // The flag is set before any style exists. An exception later in this method would
            // leave the styles null, and this method would not build them again.
            s_ready = true;

            Font vanilla = null, norseBold = null;
            // The GUI manager may be missing or unusable this early. Any failure falls back to the
            // skin font, and the bold font falls back to the regular one.
            try
            {
                var gm = GUIManager.Instance;
                if (gm != null) { vanilla = gm.AveriaSerifBold; norseBold = gm.NorseBold; }
            }
            catch { }
            if (vanilla == null) vanilla = GUI.skin.font;
            if (norseBold == null) norseBold = vanilla;

            // A tiny flat texture for solid fills (faction dot, slider fill, divider). Because it is
            // white it picks up GUI.color at draw time, so one texture serves every colour.
            White = Tex(2, 2, (x, y) => Color.white);

            // ---- wood panel: grained wood inside a dark and bronze frame ---------------------------
            var panelTex = WoodTexture();
            // A darker tint for the nested wells, so they read as inset.
            var insetTex = Framed(16, 16, new Color(0f, 0f, 0f, 0.38f), new Color(0.50f, 0.37f, 0.20f, 0.55f), 1);
            // Buttons: normal, hover and pressed faces.
            var btnTex = ButtonTexture(new Color(0.38f, 0.27f, 0.16f), new Color(0.22f, 0.15f, 0.09f), new Color(0.62f, 0.46f, 0.24f));
            var btnHi = ButtonTexture(new Color(0.50f, 0.36f, 0.20f), new Color(0.30f, 0.20f, 0.11f), new Color(1.00f, 0.66f, 0.28f));
            var btnDown = ButtonTexture(new Color(0.20f, 0.14f, 0.08f), new Color(0.32f, 0.22f, 0.12f), new Color(1.00f, 0.66f, 0.28f));

            Panel = new GUIStyle
            {
                normal = { background = panelTex },
                border = new RectOffset(10, 10, 10, 10),
                padding = new RectOffset(26, 26, 22, 22)
            };
            Inset = new GUIStyle
            {
                normal = { background = insetTex },
                border = new RectOffset(2, 2, 2, 2),
                padding = new RectOffset(14, 14, 10, 10),
                margin = new RectOffset(0, 0, 4, 4)
            };

            Title = new GUIStyle
            {
                font = FefLoc.Font(norseBold), fontSize = 34, alignment = TextAnchor.MiddleCenter,
                normal = { textColor = Orange }
            };
            Header = new GUIStyle
            {
                font = FefLoc.Font(vanilla), fontSize = 22, fontStyle = FontStyle.Bold, wordWrap = true,
                normal = { textColor = Orange }, margin = new RectOffset(0, 0, 6, 4)
            };
            Body = new GUIStyle
            {
                font = FefLoc.Font(vanilla), fontSize = 19, wordWrap = true,
                normal = { textColor = Beige }, margin = new RectOffset(0, 0, 2, 4)
            };
            Small = new GUIStyle(Body) { fontSize = 17, normal = { textColor = Dim } };
            Value = new GUIStyle(Body) { alignment = TextAnchor.MiddleRight, wordWrap = false };
            Hint = new GUIStyle(Body) { alignment = TextAnchor.MiddleCenter, wordWrap = false, fontSize = 20 };

            Button = new GUIStyle
            {
                font = FefLoc.Font(vanilla), fontSize = 20, alignment = TextAnchor.MiddleCenter,
                border = new RectOffset(5, 5, 5, 5),
                padding = new RectOffset(14, 14, 8, 8),
                margin = new RectOffset(2, 2, 4, 4),
                normal = { background = btnTex, textColor = Beige },
                hover = { background = btnHi, textColor = Orange },
                active = { background = btnDown, textColor = Orange },
                // Toggles (tabs): the ON state uses the hover face.
                onNormal = { background = btnHi, textColor = Orange },
                onHover = { background = btnHi, textColor = Orange }
            };
            BigButton = new GUIStyle(Button) { fontSize = 22, fontStyle = FontStyle.Bold };

            SliderTrack = new GUIStyle
            {
                normal = { background = Framed(8, 8, new Color(0, 0, 0, 0.55f), new Color(0.50f, 0.37f, 0.20f, 0.8f), 1) },
                border = new RectOffset(2, 2, 2, 2),
                fixedHeight = 14f,
                margin = new RectOffset(6, 6, 10, 10)
            };
            SliderThumb = new GUIStyle
            {
                normal = { background = ButtonTexture(new Color(0.95f, 0.72f, 0.36f), new Color(0.62f, 0.42f, 0.18f), new Color(0.25f, 0.16f, 0.08f)) },
                hover = { background = ButtonTexture(new Color(1.00f, 0.82f, 0.48f), new Color(0.72f, 0.50f, 0.22f), new Color(0.25f, 0.16f, 0.08f)) },
                active = { background = ButtonTexture(new Color(1.00f, 0.82f, 0.48f), new Color(0.72f, 0.50f, 0.22f), new Color(0.25f, 0.16f, 0.08f)) },
                border = new RectOffset(3, 3, 3, 3),
                fixedWidth = 16f,
                fixedHeight = 14f
            };

            // ---- text fields ----------------------------------------------------------------------
            // A dark inset with a light stone rim; hover brightens the rim, focus thickens it in bronze.
            var inputFill = new Color(0.08f, 0.07f, 0.06f, 0.95f);
            var inputTex = Framed(8, 8, inputFill, new Color(0.75f, 0.65f, 0.45f, 1f), 1);
            var inputHover = Framed(8, 8, inputFill, new Color(0.92f, 0.80f, 0.55f, 1f), 1);
            var inputFocus = Framed(8, 8, new Color(0.11f, 0.09f, 0.07f, 0.97f), new Color(1.00f, 0.70f, 0.30f, 1f), 2);
            Input = new GUIStyle
            {
                font = FefLoc.Font(vanilla), fontSize = 18, alignment = TextAnchor.MiddleLeft,
                wordWrap = false, clipping = TextClipping.Clip,
                border = new RectOffset(3, 3, 3, 3), padding = new RectOffset(6, 6, 4, 4),
                margin = new RectOffset(2, 2, 4, 4),
                normal = { background = inputTex, textColor = Beige },
                hover = { background = inputHover, textColor = Beige },
                focused = { background = inputFocus, textColor = Color.white },
                active = { background = inputFocus, textColor = Color.white },
                // Keep the field look in the on-state rather than Unity's default toggle chrome.
                onNormal = { background = inputTex, textColor = Beige },
                onFocused = { background = inputFocus, textColor = Color.white }
            };
            s_placeholder = new GUIStyle
            {
                font = FefLoc.Font(vanilla), fontSize = 18, fontStyle = FontStyle.Italic,
                alignment = TextAnchor.MiddleLeft, wordWrap = false, clipping = TextClipping.Clip,
                padding = new RectOffset(8, 6, 4, 4),
                normal = { textColor = new Color(0.55f, 0.52f, 0.47f, 0.95f) }
            };

            // Track the styles that carry a font so the font-size setting can re-point them.
            // BigButton inherits Button's font at construction, so it must be in the set explicitly.
            s_text = new FefAccessibility.FontScaler(16,
                Title, Header, Body, Small, Value, Hint, Button, BigButton, Input, s_placeholder);
            s_text.Apply();
        }

        // ---- picking up the game's own interface art ----------------------------------------------
        public static bool UsesVanillaArt => s_adopted;
        private static bool s_adopted;
        private static float s_nextAdopt;

        // Tried at most once a second until the game's art is ready and looks opaque; the styles
        // hold texture references, so swapping them re-points every window drawn afterwards.
        private static void AdoptVanillaArt()
        {
            if (s_adopted || Panel == null) return;
            if (Time.unscaledTime < s_nextAdopt) return;
            // The next attempt is scheduled before any checks run, so a texture that is not ready
            // costs one check per second rather than one per frame. Unscaled time keeps the wait
            // working while the game is paused.
            s_nextAdopt = Time.unscaledTime + 1f;

            FefValheimArt.Ensure();
            if (!FefValheimArt.Ready || FefValheimArt.Panel == null || !LooksOpaque(FefValheimArt.Panel)) return;
            // The flag is set before the swap so the adoption runs only once. Later changes to the
            // game's art are not picked up.
            s_adopted = true;

            Panel.normal.background = FefValheimArt.Panel;
            Panel.border = FefValheimArt.PanelBorder;
            if (FefValheimArt.Inset != null) { Inset.normal.background = FefValheimArt.Inset; Inset.border = FefValheimArt.InsetBorder; }
            if (FefValheimArt.Button != null)
            {
                foreach (var g in new[] { Button, BigButton })
                {
                    g.normal.background = FefValheimArt.Button;
                    // Hover, pressed and toggle-on faces fall back to the plain button face when
                    // there is no highlighted version, so no state is left with the old wood
                    // texture.
                    g.hover.background = FefValheimArt.ButtonHi ?? FefValheimArt.Button;
                    g.active.background = FefValheimArt.ButtonHi ?? FefValheimArt.Button;
                    g.onNormal.background = FefValheimArt.ButtonHi ?? FefValheimArt.Button;
                    g.onHover.background = FefValheimArt.ButtonHi ?? FefValheimArt.Button;
                    g.border = FefValheimArt.ButtonBorder;
                }
            }
            Title.normal.textColor = FefValheimArt.TitleColor;
            Jotunn.Logger.LogInfo("[FEF ui] IMGUI windows now use the inventory's own art");
        }

        public static bool LooksOpaque(Texture2D t)
        {
            if (t == null) return false;
            try
            {
                // Samples a 4x4 grid; at least half the samples must be opaque.
                int opaq = 0, n = 0;
                for (int gy = 1; gy <= 4; gy++)
                    for (int gx = 1; gx <= 4; gx++) { n++; if (t.GetPixel(t.width * gx / 5, t.height * gy / 5).a > 0.5f) opaq++; }
                return opaq * 2 >= n;
            }
            catch
            {
                // An unreadable texture counts as not opaque; the next attempt may succeed.
                return false;
            }
        }

        // ---- text editing -------------------------------------------------------------------------
        // IMGUI's own TextEditor owns the editing behaviour - arrows, selection, clipboard, undo.

        private static int s_typingFrame = -100;
        /// True while a field in this mod holds the keyboard, or did on either of the last two
        /// frames (so a key event does not leak between them).
        public static bool Typing => Time.frameCount - s_typingFrame <= 2;

        /// Single-line field. Enter finishes editing and releases focus. `maxLength` limits what is
        /// typed into the field; 0 means no limit.
        public static string TextField(string value, float width = 0f, string placeholder = null, int maxLength = 0)
        {
            Ensure();
            value = value ?? "";
            // The control ID depends on call order within the window. The field therefore keeps
            // its focus name only while the same controls draw in the same order on every frame.
            var name = "fefin_" + GUIUtility.GetControlID(FocusType.Passive);
            var ev = Event.current;
            bool focused = GUI.GetNameOfFocusedControl() == name;
            // Enter is taken before the field draws, so the field never sees the key. Using the
            // event stops any other control from acting on it.
            if (focused && ev != null && ev.type == EventType.KeyDown)
            {
                if (ev.keyCode == KeyCode.Return || ev.keyCode == KeyCode.KeypadEnter)
                {
                    GUI.FocusControl(null); focused = false; ev.Use();
                }
            }
            // Without a width, the field stretches to fill the row but never shrinks below 60
            // logical pixels. The height is fixed at 30 either way.
            GUILayoutOption[] opts = width > 0f
                ? new[] { GUILayout.Width(width), GUILayout.Height(30) }
                : new[] { GUILayout.ExpandWidth(true), GUILayout.MinWidth(60), GUILayout.Height(30) };
            // The caret colour is a skin-wide setting, so it is set for this field and restored
            // straight away.
            var keepCaret = GUI.skin.settings.cursorColor;
            GUI.skin.settings.cursorColor = Beige;
            // SetNextControlName applies to the NEXT control - so it must be issued on every frame.
            GUI.SetNextControlName(name);
            string result = maxLength > 0 ? GUILayout.TextField(value, maxLength, Input, opts) : GUILayout.TextField(value, Input, opts);
            GUI.skin.settings.cursorColor = keepCaret;
            if (focused) s_typingFrame = Time.frameCount;
            // The placeholder is drawn only during Repaint. The last rect is valid only after the
            // field has been laid out, and painting on other event types would draw twice.
            if (result.Length == 0 && !focused && !string.IsNullOrEmpty(placeholder) && Event.current != null && Event.current.type == EventType.Repaint)
                // Painted over the field's own rect so it sits exactly where typed text does.
                GUI.Label(GUILayoutUtility.GetLastRect(), FefLoc.L(placeholder), s_placeholder);
            return result;
        }

        /// Multi-line field (quest descriptions). Wraps and grows with its text between
        /// `minLines` and `maxLines`; Enter finishes editing, same rule the single-line field uses.
        /// Newlines are flattened to spaces on the way out, since every consumer is single-line.
        public static string TextArea(string value, float width, string placeholder = null, int minLines = 2, int maxLines = 6)
        {
            Ensure();
            value = value ?? "";
            if (s_area == null)
            {
                s_area = new GUIStyle(Input) { wordWrap = true, alignment = TextAnchor.UpperLeft, padding = new RectOffset(6, 6, 5, 5) };
                s_areaPlaceholder = new GUIStyle(s_placeholder) { wordWrap = true, alignment = TextAnchor.UpperLeft, padding = new RectOffset(8, 6, 5, 5) };
            }
            var name = "fefin_" + GUIUtility.GetControlID(FocusType.Passive);
            var ev = Event.current;
            bool focused = GUI.GetNameOfFocusedControl() == name;
            if (focused && ev != null && ev.type == EventType.KeyDown &&
                (ev.keyCode == KeyCode.Return || ev.keyCode == KeyCode.KeypadEnter))
            {
                GUI.FocusControl(null); focused = false; ev.Use();
            }
            // A lineHeight of 1 or less means the font has not reported its metrics yet. The
            // fallback of 22 keeps the min/max clamp usable until it does.
            float lineH = s_area.lineHeight > 1f ? s_area.lineHeight : 22f;
            float pad = s_area.padding.vertical + 2f;
            // A single space measures an empty field as one line instead of zero. The width never
            // drops below 40, so CalcHeight is not asked to wrap into a near-zero column.
            float hgt = s_area.CalcHeight(new GUIContent(value.Length > 0 ? value : " "), Mathf.Max(40f, width));
            // For example, with lineH 22, padding 10 and the default 2 to 6 lines, the height lies
            // between 2*22+12 = 56 and 6*22+12 = 144.
            hgt = Mathf.Clamp(hgt, minLines * lineH + pad, maxLines * lineH + pad);
            var keepCaret = GUI.skin.settings.cursorColor;
            GUI.skin.settings.cursorColor = Beige;
            GUI.SetNextControlName(name);
            string result = GUILayout.TextArea(value, s_area, GUILayout.Width(width), GUILayout.Height(hgt));
            GUI.skin.settings.cursorColor = keepCaret;
            // Carriage returns are removed before newlines become spaces, so a CRLF pair becomes
            // one space rather than two.
            string flat = result.Replace("\r", "").Replace('\n', ' ');
            if (focused) s_typingFrame = Time.frameCount;
            if (flat.Length == 0 && !focused && !string.IsNullOrEmpty(placeholder) && Event.current != null && Event.current.type == EventType.Repaint)
                GUI.Label(GUILayoutUtility.GetLastRect(), FefLoc.L(placeholder), s_areaPlaceholder);
            return flat;
        }
        private static string s_hexEditId;
        private static string s_hexEditBuf;

        /// A search/filter field: the same inset with a wood "clear" button on the right. The caller
        /// owns the string (and the rebuild).
        public static string SearchField(string value, float width = 0f, string placeholder = "Search...")
        {
            Ensure();
            if (width > 0f)
                GUILayout.BeginHorizontal(GUILayout.Width(width));
            else
                GUILayout.BeginHorizontal(GUILayout.ExpandWidth(true));
            // Subtracting 38 leaves room for the 32-wide clear button and its margins. The field
            // never goes below 40 logical pixels.
            string v = TextField(value, width > 0f ? Mathf.Max(40f, width - 38f) : 0f, placeholder);
            if (GUILayout.Button("x", Button, GUILayout.Width(32), GUILayout.Height(30)))
            {
                v = "";
                GUI.FocusControl(null);
            }
            GUILayout.EndHorizontal();
            return v;
        }


        /// Label with a hard drop shadow: dark text offset 2px behind the style's own colour.
        public static void Shadowed(Rect r, string text, GUIStyle style)
        {
            Color keep = style.normal.textColor;
            style.normal.textColor = new Color(0f, 0f, 0f, 0.85f);
            GUI.Label(new Rect(r.x + 2, r.y + 2, r.width, r.height), FefLoc.L(text), style);
            style.normal.textColor = keep;
            GUI.Label(r, FefLoc.L(text), style);
        }

        /// A thin translucent orange bar across the layout width.
        public static void Divider()
        {
            var r = GUILayoutUtility.GetRect(10, 14, GUILayout.ExpandWidth(true));
            var keep = GUI.color;
            GUI.color = new Color(Orange.r, Orange.g, Orange.b, 0.45f);
            GUI.DrawTexture(new Rect(r.x + 4, r.y + 6, r.width - 8, 2), White);
            GUI.color = keep;
        }

        /// A flat colour swatch inside a 2px wood-coloured frame.
        public static void Swatch(Color color, float height = 34f)
        {
            var r = GUILayoutUtility.GetRect(10, height, GUILayout.ExpandWidth(true));
            var keep = GUI.color;
            GUI.color = new Color(0.62f, 0.46f, 0.24f); // wood frame
            GUI.DrawTexture(r, White);
            GUI.color = new Color(color.r, color.g, color.b, 1f);
            GUI.DrawTexture(new Rect(r.x + 2, r.y + 2, r.width - 4, r.height - 4), White);
            GUI.color = keep;
        }

        /// A framed colour slab with an editable hex readout in its centre. The readout is dark ink
        /// on a light slab and light ink on a dark one. Returns the new colour when the typed text
        /// parses, otherwise null; the slab keeps showing `shown` while the edit is invalid.
        public static Color? HexSwatch(string id, Color shown, float height = 50f)
        {
            Ensure();
            if (s_hexField == null)
            {
                // Text only: the slab underneath IS the background.
                s_hexField = new GUIStyle(Body) { fontSize = 24, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = false, clipping = TextClipping.Clip };
                s_hexField.normal.background = null; s_hexField.hover.background = null;
                s_hexField.focused.background = null; s_hexField.active.background = null;
            }
            // Only r, g and b are clamped. Colours above 1 come from HDR or tinted values, and
            // clamping them keeps the hex readout and the luma test in range.
            shown.r = Mathf.Clamp01(shown.r); shown.g = Mathf.Clamp01(shown.g); shown.b = Mathf.Clamp01(shown.b);
            var r = GUILayoutUtility.GetRect(10, height, GUILayout.ExpandWidth(true));
            var keep = GUI.color;
            GUI.color = new Color(0.62f, 0.46f, 0.24f); // wood frame
            GUI.DrawTexture(r, White);
            GUI.color = new Color(shown.r, shown.g, shown.b, 1f);
            var inner = new Rect(r.x + 2, r.y + 2, r.width - 4, r.height - 4);
            GUI.DrawTexture(inner, White);
            // This is Rec. 601 luma. A value above 0.5 means a light slab, and light slabs take
            // dark ink. Mid grey (0.5, 0.5, 0.5) gives exactly 0.5, so it is not counted as light
            // and gets light ink.
            bool dark = 0.299f * shown.r + 0.587f * shown.g + 0.114f * shown.b > 0.5f;
            var ink = dark ? new Color(0.07f, 0.05f, 0.03f) : new Color(0.98f, 0.96f, 0.91f);
            GUI.color = dark ? new Color(1, 1, 1, 0.28f) : new Color(0, 0, 0, 0.30f);
            // The 180-wide well is centred in the slab with a 6px inset at the top and bottom. A
            // slab narrower than 180 lets the well overhang its frame.
            var well = new Rect(inner.center.x - 90f, inner.y + 6f, 180f, inner.height - 12f);
            GUI.DrawTexture(well, White);
            GUI.color = keep;
            s_hexField.normal.textColor = ink; s_hexField.hover.textColor = ink;
            s_hexField.focused.textColor = ink; s_hexField.active.textColor = ink;
            var name = "fefhex_" + id;
            bool focused = GUI.GetNameOfFocusedControl() == name;
            // Losing focus drops the edit buffer for this swatch, so an invalid half-typed code
            // goes back to showing the current colour.
            if (!focused && s_hexEditId == id) s_hexEditId = null;
            if (focused && Event.current.type == EventType.KeyDown &&
                (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter || Event.current.keyCode == KeyCode.Escape))
            {
                GUI.FocusControl(null); s_hexEditId = null; Event.current.Use();
            }
            string shownHex = "#" + ColorUtility.ToHtmlStringRGB(shown);
            // Only one swatch can hold an edit buffer at a time, keyed by id. Two swatches with
            // the same id would share it.
            string display = s_hexEditId == id ? s_hexEditBuf : shownHex;
            var keepCaret = GUI.skin.settings.cursorColor;
            GUI.skin.settings.cursorColor = ink; // caret in the same ink as the readout
            GUI.SetNextControlName(name);
            string typed = GUI.TextField(well, display, 9, s_hexField); // 9: room for "#RRGGBBAA"
            GUI.skin.settings.cursorColor = keepCaret;
            // Nothing is returned unless the text changed this frame. A valid code is reported
            // once, when it is typed, and the caller has to store it.
            if (typed != display)
            {
                s_hexEditId = id; s_hexEditBuf = typed;
                Color parsed;
                if (TryParseHex(typed, out parsed)) return parsed;
            }
            return null;
        }
        private static GUIStyle s_hexField;

        /// `#RRGGBB` / `RRGGBB` / `#RGB`, optionally with alpha (`RRGGBBAA`, alpha ignored).
        /// Rejects everything else, leaving `color` white.
        public static bool TryParseHex(string text, out Color color)
        {
            color = Color.white;
            if (string.IsNullOrEmpty(text)) return false;
            string h = text.Trim().TrimStart('#');
            // Short form: "abc" becomes "aabbcc".
            if (h.Length == 3) h = new string(new[] { h[0], h[0], h[1], h[1], h[2], h[2] });
            if (h.Length == 8) h = h.Substring(0, 6); // alpha kept at 1
            if (h.Length != 6) return false;
            // This check rejects any character that is not a hex digit before the Unity parser
            // sees it. Otherwise the parser could accept named colours or other formats.
            foreach (char c in h) if (!Uri.IsHexDigit(c)) return false;
            if (!ColorUtility.TryParseHtmlString("#" + h, out color)) return false;
            color.a = 1f;
            return true;
        }

        public static float Slider(string label, float value, float min, float max, Color? tint = null, string format = "0.00")
        {
            GUILayout.BeginHorizontal();
            // The label is 120 wide and the readout 60 wide, and the track takes whatever width is
            // left between them.
            GUILayout.Label(FefLoc.L(label), Body, GUILayout.Width(120), GUILayout.Height(34));
            var keepColor = GUI.color;
            if (tint.HasValue) GUI.color = tint.Value;
            float result = GUILayout.HorizontalSlider(value, min, max, SliderTrack, SliderThumb, GUILayout.ExpandWidth(true));
            // Gamepad nudges move the value by 1 for whole-number sliders and by a twentieth of
            // the range otherwise, e.g. 0.05 on a 0..1 slider.
            result = FefPadGui.Adjust(result, min, max, format == "0" ? 1f : (max - min) / 20f);
            GUI.color = keepColor;
            // Invariant, so a Norwegian/German OS never shows "0,50" in the readout.
            GUILayout.Label(FefLoc.L(result.ToString(format, CultureInfo.InvariantCulture)), Value, GUILayout.Width(60), GUILayout.Height(34));
            GUILayout.EndHorizontal();
            return result;
        }

        // ---- texture generators ---------------------------------------------------------------
        private delegate Color PixelFn(int x, int y);
        private static Texture2D Tex(int w, int h, PixelFn f)
        {
            // Clamp wrapping stops the edges from bleeding into each other when a style stretches
            // the texture across a large rect.
            var t = new Texture2D(w, h, TextureFormat.ARGB32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            var px = new Color[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    px[y * w + x] = f(x, y);
            t.SetPixels(px);
            t.Apply();
            // HideAndDontSave keeps the texture alive across scene loads. The styles hold it for
            // the whole session.
            t.hideFlags = HideFlags.HideAndDontSave;
            return t;
        }
        private static Texture2D Framed(int w, int h, Color fill, Color rim, int rimW)
            => Tex(w, h, (x, y) => x < rimW || y < rimW || x >= w - rimW || y >= h - rimW ? rim : fill);

        // Wood panel: a dark outer rim, a bronze frame with one lit line, a dark inner line, then
        // grained wood with per-row shading and a darker seam every 30 rows.
        public static Texture2D WoodTexture()
        {
            const int W = 64, H = 128, F = 5, RIM = 2;
            var rowShade = new float[H];
            // Fixed seed so the panel looks the same every session.
            var baseRng = new System.Random(1337);
            // One random value per row, 128 in total, gives the horizontal grain. The sine term
            // adds a finer ripple on top.
            for (int y = 0; y < H; y++) rowShade[y] = (float)baseRng.NextDouble();
            Color baseC = new Color(0.20f, 0.135f, 0.08f);
            Color paper = new Color(0.05f, 0.03f, 0.02f, 1.0f);
            Color inner = new Color(0.52f, 0.37f, 0.19f, 1.0f);
            Color lit = new Color(0.78f, 0.58f, 0.30f, 1.0f);
            return Tex(W, H, (x, y) =>
            {
                if (x < RIM || y < RIM || x >= W - RIM || y >= H - RIM) return paper;
                // The frame is 5 pixels deep inside a 2-pixel rim. Pixels 2 to 4 from the edge are
                // bronze, with a lit line at x = 3 and y = 124. Pixels 5 to 6 are a dark inner
                // line, and the wood starts at pixel 7.
                if (x < RIM + F - 2 || y < RIM + F - 2 || x >= W - RIM - F + 2 || y >= H - RIM - F + 2)
                    return ((x == RIM + F - 4) || (y == H - (RIM + F - 4) - 1)) ? lit : inner;
                if (x < RIM + F || y < RIM + F || x >= W - RIM - F || y >= H - RIM - F)
                    return new Color(0.08f, 0.05f, 0.03f, 1.0f);
                float shade = 0.86f + 0.14f * rowShade[y] + 0.05f * Mathf.Sin(y * 0.9f);
                // Rows 7, 37, 67 and 97 fall on the seam and are darkened to 55%.
                float grain = ((((y - RIM - F) % 30) == 0) ? 0.55f : shade);
                return new Color(baseC.r * grain, baseC.g * grain, baseC.b * grain, 0.97f);
            });
        }

        // Button face: a 1px dark outline, a 1px rim in the given colour, and a vertical gradient
        // from `bottom` to `top` inside.
        private static Texture2D ButtonTexture(Color top, Color bottom, Color rim)
            => Tex(16, 32, (x, y) =>
            {
                // The 16x32 face has a 1px outline and a 1px rim, which the 5px style border keeps
                // unstretched at the corners. The gradient runs from bottom at y = 0 to top at y =
                // 31.
                if (x == 0 || y == 0 || x == 15 || y == 31)
                    return new Color(0.05f, 0.03f, 0.02f, 1f);
                if (x == 1 || y == 1 || x == 14 || y == 30)
                    return rim;
                Color c = Color.Lerp(bottom, top, y / 31f);
                c.a = 1f;
                return c;
            });
    }
}
