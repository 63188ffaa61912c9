using System;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    // Shared drawing layer for the mod's IMGUI windows, so they look like
    // the Odin-inspired theme (dark wood + carved frame + gold) rather than
    // plain engine windows.
    //
    // v0.6.4: the whole UI now scales up uniformly -- every authored pixel
    // value is multiplied by Scale (from Screen height at 1080p) so the FEF
    // windows stay readable on 1440p/4K.
    public static class FefImgui
    {
        public static readonly Color Beige  = new Color(0.94f, 0.88f, 0.76f);
        public static readonly Color Dim    = new Color(0.78f, 0.72f, 0.62f);
        public static readonly Color Orange = new Color(1f, 0.63f, 0.24f);
        // Legacy aliases -- status colours now live in FefAccessibility so
        // they respect colour-blind mode.
        public static Color Good { get { return FefAccessibility.Good; } }
        public static Color Bad  { get { return FefAccessibility.Bad; } }

        public static GUIStyle Panel, Inset, Title, Header, Body, Small, Button, BigButton, Value, SliderTrack, SliderThumb, Hint, Input;
        static GUIStyle s_placeholder;
        public static Texture2D White;

        static bool s_ready;
        static FefAccessibility.FontScaler s_text;
        static bool s_adopted;
        static float s_nextAdopt;

        public const float Sp4 = 4f;
        public const float Sp8 = 8f;
        public const float Sp16 = 16f;
        public const int SizeTitle = 34;
        public const int SizeHeading = 22;
        public const int SizeBody = 19;
        public const int SizeSmall = 17;
        public const float ControlH = 34f;

        delegate Color PixelFn(int x, int y);

        // ---- resolution scaling (v0.6.4) --------------------------------
        // 1.0 at 1080p; ~1.33 at 1440p; 2.0 at 4K. Applied via GUI.matrix so
        // every Rect, font size and texture border in the UI scales with one
        // factor, while input positions stay consistent.

        public static float Scale
        {
            // The resolution factor never drops below 1: 900p gives 1.0, 1440p gives 1.333 and
            // 2160p gives 2.0. The user multiplier is applied after that floor, so a value below 1
            // can still shrink the UI. When the setting is null the multiplier is 1.
            get { return Mathf.Max(1f, Screen.height / 1080f) * (FefV135Extra.UiScale != null ? FefV135Extra.UiScale.Value : 1f); }
        }
        /// <summary>
        /// W and H are in the scaled space that layout code works in. For example, 3840x2160 at
        /// Scale 2 gives 1920x1080.
        /// </summary>
        public static float W { get { return Screen.width / Scale; } }   // scaled content width
        public static float H { get { return Screen.height / Scale; } }  // scaled content height

        // Wraps a block:  var m = FefImgui.Begin(); ...; FefImgui.End(m);
        public static Matrix4x4 Begin()
        {
            Ensure();
            Matrix4x4 old = GUI.matrix;
            float s = Scale;
            // The scale is composed with whatever GUI.matrix is already active, so nested
            // transforms are kept. Every Begin must be paired with End using the matrix it
            // returned.
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(s, s, 1f)) * old;
            return old;
        }
        public static void End(Matrix4x4 old) { GUI.matrix = old; }

        public static void Ensure()
        {
            // After the first build, each call retries art adoption (throttled to once a second)
            // and reapplies font scaling to the existing styles. Nothing is rebuilt.
            if (s_ready) { AdoptVanillaArt(); if (s_text != null) s_text.Apply(); return; }
            s_ready = true;
            Font bodyFont = null, titleFont = null;
            // GUIManager can throw or have no fonts before Jotunn is ready. In that case the body
            // font falls back to the skin font, and the title font falls back to the body font.
            try
            {
                GUIManager g = GUIManager.Instance;
                if (g != null) { bodyFont = g.AveriaSerifBold; titleFont = g.NorseBold; }
            }
            catch { }
            if (bodyFont == null) bodyFont = GUI.skin.font;
            if (titleFont == null) titleFont = bodyFont;

            White = Tex(2, 2, (x, y) => Color.white);

            Texture2D wood = WoodTexture();
            Texture2D insetTex = Framed(16, 16, new Color(0f, 0f, 0f, 0.38f), new Color(0.5f, 0.37f, 0.2f, 0.55f), 1);
            Texture2D btn     = ButtonTexture(new Color(0.38f, 0.27f, 0.16f), new Color(0.22f, 0.15f, 0.09f), new Color(0.62f, 0.46f, 0.24f));
            Texture2D btnHi   = ButtonTexture(new Color(0.5f, 0.36f, 0.2f), new Color(0.3f, 0.2f, 0.11f), new Color(1f, 0.66f, 0.28f));
            Texture2D btnDown = ButtonTexture(new Color(0.2f, 0.14f, 0.08f), new Color(0.32f, 0.22f, 0.12f), new Color(1f, 0.66f, 0.28f));

            Panel = new GUIStyle()
            {
                normal = { background = wood }, border = new RectOffset(10, 10, 10, 10), padding = new RectOffset(26, 26, 22, 22)
            };
            Inset = new GUIStyle()
            {
                normal = { background = insetTex }, border = new RectOffset(2, 2, 2, 2), padding = new RectOffset(14, 14, 10, 10), margin = new RectOffset(0, 0, 4, 4)
            };
            Title = new GUIStyle()
            {
                font = FefLoc.Font(titleFont), fontSize = SizeTitle, alignment = TextAnchor.MiddleCenter, normal = { textColor = Orange }
            };
            Header = new GUIStyle()
            {
                font = FefLoc.Font(bodyFont), fontSize = SizeHeading, fontStyle = FontStyle.Bold, wordWrap = true,
                normal = { textColor = Orange }, margin = new RectOffset(0, 0, 6, 4)
            };
            Body = new GUIStyle()
            {
                font = FefLoc.Font(bodyFont), fontSize = SizeBody, wordWrap = true, normal = { textColor = Beige }, margin = new RectOffset(0, 0, 2, 4)
            };
            Small = new GUIStyle(Body) { fontSize = SizeSmall, normal = { textColor = Dim } };
            Value = new GUIStyle(Body) { alignment = TextAnchor.MiddleRight, wordWrap = false };
            Hint = new GUIStyle(Body) { alignment = TextAnchor.MiddleCenter, wordWrap = false, fontSize = 20 };
            Button = new GUIStyle()
            {
                font = FefLoc.Font(bodyFont), fontSize = 20, alignment = TextAnchor.MiddleCenter,
                border = new RectOffset(5, 5, 5, 5), padding = new RectOffset(14, 14, 8, 8), margin = new RectOffset(2, 2, 4, 4),
                normal = { background = btn, textColor = Beige },
                hover = { background = btnHi, textColor = Orange },
                active = { background = btnDown, textColor = Orange },
                onNormal = { background = btnHi, textColor = Orange },
                onHover = { background = btnHi, textColor = Orange }
            };
            BigButton = new GUIStyle(Button) { fontSize = SizeHeading, fontStyle = FontStyle.Bold };
            SliderTrack = new GUIStyle()
            {
                normal = { background = Framed(8, 8, new Color(0f, 0f, 0f, 0.55f), new Color(0.5f, 0.37f, 0.2f, 0.8f), 1) },
                border = new RectOffset(2, 2, 2, 2), fixedHeight = 14f, margin = new RectOffset(6, 6, 10, 10)
            };
            SliderThumb = new GUIStyle()
            {
                normal = { background = ButtonTexture(new Color(0.95f, 0.72f, 0.36f), new Color(0.62f, 0.42f, 0.18f), new Color(0.25f, 0.16f, 0.08f)) },
                hover = { background = ButtonTexture(new Color(1f, 0.82f, 0.48f), new Color(0.72f, 0.5f, 0.22f), new Color(0.25f, 0.16f, 0.08f)) },
                active = { background = ButtonTexture(new Color(1f, 0.82f, 0.48f), new Color(0.72f, 0.5f, 0.22f), new Color(0.25f, 0.16f, 0.08f)) },
                border = new RectOffset(3, 3, 3, 3), fixedWidth = Sp16, fixedHeight = 14f
            };

            // Input fields: recessed dark well with a gold rim; typed text in
            // beige, placeholder italic, caret tinted to match the theme.
            Color well = new Color(0.08f, 0.07f, 0.06f, 0.95f);
            Texture2D inputBg  = Framed(8, 8, well, new Color(0.75f, 0.65f, 0.45f, 1f), 1);
            Texture2D inputHov = Framed(8, 8, well, new Color(0.92f, 0.8f, 0.55f, 1f), 1);
            Texture2D inputFoc = Framed(8, 8, new Color(0.11f, 0.09f, 0.07f, 0.97f), new Color(1f, 0.7f, 0.3f, 1f), 2);
            Input = new GUIStyle()
            {
                font = FefLoc.Font(bodyFont), fontSize = 18, alignment = TextAnchor.MiddleLeft, wordWrap = false,
                clipping = TextClipping.Clip,
                border = new RectOffset(3, 3, 3, 3), padding = new RectOffset(6, 6, 4, 4), margin = new RectOffset(2, 2, 4, 4),
                normal = { background = inputBg, textColor = Beige },
                hover = { background = inputHov, textColor = Beige },
                focused = { background = inputFoc, textColor = Color.white },
                active = { background = inputFoc, textColor = Color.white },
                onNormal = { background = inputBg, textColor = Beige },
                onFocused = { background = inputFoc, textColor = Color.white }
            };
            s_placeholder = new GUIStyle()
            {
                font = FefLoc.Font(bodyFont), fontSize = 18, fontStyle = FontStyle.Italic, alignment = TextAnchor.MiddleLeft,
                wordWrap = false, clipping = TextClipping.Clip,
                padding = new RectOffset(8, 6, 4, 4),
                normal = { textColor = new Color(0.55f, 0.52f, 0.47f, 0.95f) }
            };

            // Only the styles listed here reach the font scaler. Styles copied later (FrameStyles,
            // TextArea, HexSwatch) take their sizes from these at the moment they are copied.
            s_text = new FefAccessibility.FontScaler(16, Title, Header, Body, Small, Value, Hint, Button, BigButton, Input, s_placeholder);
            s_text.Apply();
        }

        // ---- vanilla inventory art adoption (0.7.10) --------------------------
        //
        // Once the vanilla inventory has built, borrow its decorated window
        // frame, inset panel and button art for all FEF IMGUI windows, with
        // the procedural skin as fallback.

        public static bool UsesVanillaArt { get { return s_adopted; } }

        static void AdoptVanillaArt()
        {
            if (s_adopted || Panel == null) return;
            // Unscaled time keeps the retry going while the game is paused with timeScale 0. Once
            // adoption succeeds, s_adopted stops all further attempts, and adoption is never
            // reverted.
            if (Time.unscaledTime < s_nextAdopt) return;
            s_nextAdopt = Time.unscaledTime + 1f;
            FefValheimArt.Ensure();
            // If the vanilla panel is missing or has a see-through interior, the wood texture
            // stays and another attempt is made a second later.
            if (!FefValheimArt.Ready || FefValheimArt.Panel == null || !LooksOpaque(FefValheimArt.Panel)) return;
            s_adopted = true;
            Panel.normal.background = FefValheimArt.Panel;
            Panel.border = FefValheimArt.PanelBorder;
            if (FefValheimArt.Inset != null) { Inset.normal.background = FefValheimArt.Inset; Inset.border = FefValheimArt.InsetBorder; }
            if (FefValheimArt.Button != null)
            {
                // Only Button and BigButton are changed. Styles copied from Button earlier keep
                // the art they were copied with.
                foreach (GUIStyle b in new[] { Button, BigButton })
                {
                    b.normal.background = FefValheimArt.Button;
                    // When there is no highlight art, every state reuses the normal button art.
                    b.hover.background = FefValheimArt.ButtonHi ?? FefValheimArt.Button;
                    b.active.background = FefValheimArt.ButtonHi ?? FefValheimArt.Button;
                    b.onNormal.background = FefValheimArt.ButtonHi ?? FefValheimArt.Button;
                    b.onHover.background = FefValheimArt.ButtonHi ?? FefValheimArt.Button;
                    b.border = FefValheimArt.ButtonBorder;
                }
            }
            Title.normal.textColor = FefValheimArt.TitleColor;
            Jotunn.Logger.LogInfo("[FEF ui] IMGUI windows now use the inventory's own art");
        }

        // ---- text input --------------------------------------------------

        // GUI.TextField with Enter = confirm (drops focus) and a placeholder
        // shown while the field is empty and unfocused. Typing keeps full
        // IMGUI behaviour (caret, selection, backspace, clipboard shortcuts).
        public static string TextField(string value, float width = 0f, string placeholder = null, int maxLength = 0)
        {
            Ensure();
            value = value ?? "";
            // The name comes from the next IMGUI control id, so it only stays stable if the same
            // controls are drawn in the same order on every event. Adding or removing a control
            // above this field on some frames moves the id and drops focus.
            string name = "fefin_" + GUIUtility.GetControlID(FocusType.Passive).ToString();
            // Intercept Return BEFORE the field consumes it -- Enter should confirm
            Event ev = Event.current;
            bool hadFocus = GUI.GetNameOfFocusedControl() == name;
            // The key must be consumed before the field is drawn. Use() stops the field and any
            // later control from acting on it. Clearing hadFocus lets the placeholder show and
            // keeps this frame out of the Typing window.
            if (hadFocus && ev != null && ev.type == EventType.KeyDown && (ev.keyCode == KeyCode.Return || ev.keyCode == KeyCode.KeypadEnter))
            {
                GUI.FocusControl(null); hadFocus = false; ev.Use();
            }
            GUILayoutOption[] opts = width > 0f
                ? new[] { GUILayout.Width(width), GUILayout.Height(30f) }
                : new[] { GUILayout.ExpandWidth(true), GUILayout.MinWidth(60f), GUILayout.Height(30f) };
            // Cursor (insertion-point) colour = beige via the GUISkin settings, not the per-style textColor
            Color prevCursor = GUI.skin.settings.cursorColor;
            // cursorColor is a setting on the whole skin, not on a style, so it has to be restored
            // right after the field. Otherwise every later text field in the skin would get this
            // colour.
            GUI.skin.settings.cursorColor = Beige;
            GUI.SetNextControlName(name);
            string result = maxLength > 0
                ? GUILayout.TextField(value, maxLength, Input, opts)
                : GUILayout.TextField(value, Input, opts);
            GUI.skin.settings.cursorColor = prevCursor;
            if (hadFocus) s_typingFrame = Time.frameCount;
            // GetLastRect only gives the field's real rect after layout, so the placeholder is
            // drawn only on Repaint. GUI.Label takes no layout slot, so it overlays the field
            // without shifting anything.
            if (result.Length == 0 && !hadFocus && !string.IsNullOrEmpty(placeholder)
                && Event.current != null && Event.current.type == EventType.Repaint)
                GUI.Label(GUILayoutUtility.GetLastRect(), FefLoc.L(placeholder), s_placeholder);
            return result;
        }

        public static string TextArea(string value, float width, string placeholder = null, int minLines = 2, int maxLines = 6)
        {
            Ensure();
            value = value ?? "";
            if (s_area == null)
            {
                s_area = new GUIStyle(Input) { wordWrap = true, alignment = TextAnchor.UpperLeft, padding = new RectOffset(6, 6, 5, 5) };
                s_areaPlaceholder = new GUIStyle(s_placeholder) { wordWrap = true, alignment = TextAnchor.UpperLeft, padding = new RectOffset(8, 6, 5, 5) };
            }
            string name = "fefin_" + GUIUtility.GetControlID(FocusType.Passive).ToString();
            // Enter confirms the field (drops focus) instead of typing a
            // newline.
            Event ev = Event.current;
            bool hadFocus = GUI.GetNameOfFocusedControl() == name;
            if (hadFocus && ev != null && ev.type == EventType.KeyDown && (ev.keyCode == KeyCode.Return || ev.keyCode == KeyCode.KeypadEnter))
            {
                GUI.FocusControl(null); hadFocus = false; ev.Use();
            }
            // Auto-height from wrapped content so the field grows with the
            // string.
            float lineH = s_area.lineHeight > 1f ? s_area.lineHeight : 22f;
            float pad = s_area.padding.vertical + 2f;
            // An empty string is measured as one space so it still gets a line of height. The
            // measuring width is floored at 40.
            float desired = s_area.CalcHeight(new GUIContent(value.Length > 0 ? value : " "), Mathf.Max(40f, width));
            // With the 22 fallback line height and 10 vertical padding, pad is 12. The defaults
            // then clamp the height to 56 (2 lines) through 144 (6 lines).
            desired = Mathf.Clamp(desired, minLines * lineH + pad, maxLines * lineH + pad);
            // Cursor (insertion-point) colour = beige via the GUISkin settings, not the per-style textColor
            Color prevCursor = GUI.skin.settings.cursorColor;
            GUI.skin.settings.cursorColor = Beige;
            GUI.SetNextControlName(name);
            string result = GUILayout.TextArea(value, s_area, GUILayout.Width(width), GUILayout.Height(desired));
            GUI.skin.settings.cursorColor = prevCursor;
            // The cleaned text is what goes back to the caller, so "a\r\nb" becomes "a b" and the
            // next frame's value has no line breaks.
            string clean = result.Replace("\r", "").Replace('\n', ' ');   // pasted newlines collapse instead of reinserting
            if (hadFocus) s_typingFrame = Time.frameCount;
            if (clean.Length == 0 && !hadFocus && !string.IsNullOrEmpty(placeholder)
                && Event.current != null && Event.current.type == EventType.Repaint)
                GUI.Label(GUILayoutUtility.GetLastRect(), FefLoc.L(placeholder), s_areaPlaceholder);
            return clean;
        }

        static GUIStyle s_area, s_areaPlaceholder;

        // True while any FEF text field has focus, so hosting windows don't
        // fight the player's typing. Grace window of two frames.
        public static bool Typing { get { return (Time.frameCount - s_typingFrame) <= 2; } }
        static int s_typingFrame = -100;

        // Search box = text field + clear button. Fixed-width search boxes
        // include the button within their width.
        public static string SearchField(string value, float width = 0f, string placeholder = "Search...")
        {
            Ensure();
            if (width > 0f) GUILayout.BeginHorizontal(GUILayout.Width(width));
            else GUILayout.BeginHorizontal(GUILayout.ExpandWidth(true));
            // In fixed-width boxes, 38 is reserved for the 32-wide clear button and its margins,
            // and the field is floored at 40. For example, width 200 gives a 162 field.
            string result = TextField(value, width > 0f ? Mathf.Max(40f, width - 38f) : 0f, placeholder, 0);
            if (GUILayout.Button("x", Button, GUILayout.Width(32f), GUILayout.Height(30f)))
            {
                // Clearing also takes focus away from the field.
                result = "";
                GUI.FocusControl(null);
            }
            GUILayout.EndHorizontal();
            return result;
        }

        static GUIStyle s_hexField;
        static string s_hexEditId, s_hexEditBuf;

        // Colour hex field embedded in the swatch itself (v0.9.9): no label,
        // no boxed sub-field -- just "#RRGGBB" as the readable text INSIDE
        // the colour block. Click to edit, Enter confirms, invalid input is
        // tolerated while typing.
        public static Color? HexSwatch(string id, Color shown, float height = 50f)
        {
            Ensure();
            if (s_hexField == null)
            {
                s_hexField = new GUIStyle(Body) { fontSize = 24, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = false, clipping = TextClipping.Clip };
                s_hexField.normal.background = null; s_hexField.hover.background = null;
                s_hexField.focused.background = null; s_hexField.active.background = null;
            }
            shown.r = Mathf.Clamp01(shown.r); shown.g = Mathf.Clamp01(shown.g); shown.b = Mathf.Clamp01(shown.b);
            Rect r = GUILayoutUtility.GetRect(10f, height, GUILayout.ExpandWidth(true));
            Color prev = GUI.color;
            GUI.color = new Color(0.62f, 0.46f, 0.24f);
            GUI.DrawTexture(r, White);
            GUI.color = new Color(shown.r, shown.g, shown.b, 1f);
            Rect inner = new Rect(r.x + 2f, r.y + 2f, r.width - 4f, r.height - 4f);
            GUI.DrawTexture(inner, White);
            // This is weighted brightness with 0.299, 0.587 and 0.114 weights. Above 0.5, the text
            // is dark on a white-tinted chip; otherwise it is light on a dark chip. Yellow (1,1,0)
            // scores 0.886, blue scores 0.114.
            bool darkish = 0.299f * shown.r + 0.587f * shown.g + 0.114f * shown.b > 0.5f;
            // Text as an INSET CHIP: tinted panel behind it so it reads on every
            // swatch tone
            Color chip = darkish ? new Color(0.07f, 0.05f, 0.03f) : new Color(0.98f, 0.96f, 0.91f);
            GUI.color = darkish ? new Color(1f, 1f, 1f, 0.28f) : new Color(0f, 0f, 0f, 0.3f);
            // The chip is a fixed 180 wide, centred, with 6 inset top and bottom. At the default
            // height of 50, inner is 46 and the chip is 34 tall.
            Rect chipRect = new Rect(inner.center.x - 90f, inner.y + 6f, 180f, inner.height - 12f);
            GUI.DrawTexture(chipRect, White);
            GUI.color = prev;
            // s_hexField is shared by every swatch, so its text colours are reset on each call.
            s_hexField.normal.textColor = chip; s_hexField.hover.textColor = chip;
            s_hexField.focused.textColor = chip; s_hexField.active.textColor = chip;

            // Enter/Escape confirms: drop focus with text intact. Captured
            // BEFORE drawing, so the text field never sees the key.
            string name = "fefhex_" + id;
            bool hadFocus = GUI.GetNameOfFocusedControl() == name;
            // Only one swatch owns the edit buffer at a time. Losing focus discards it, and the
            // canonical hex shows again.
            if (!hadFocus && s_hexEditId == id) s_hexEditId = null;
            if (hadFocus && Event.current.type == EventType.KeyDown
                && (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter || Event.current.keyCode == KeyCode.Escape))
            { GUI.FocusControl(null); s_hexEditId = null; Event.current.Use(); }
            string canonical = "#" + ColorUtility.ToHtmlStringRGB(shown);
            // While editing, the raw buffer is shown, so partial input such as "#12" is not
            // overwritten by the canonical text.
            string shownText = s_hexEditId == id ? s_hexEditBuf : canonical;
            // Cursor (insertion-point) colour follows the chip text colour
            Color prevCursor = GUI.skin.settings.cursorColor;
            GUI.skin.settings.cursorColor = chip;
            GUI.SetNextControlName(name);
            // The limit of 9 fits "#" plus eight digits.
            string text = GUI.TextField(chipRect, shownText, 9, s_hexField);
            GUI.skin.settings.cursorColor = prevCursor;
            // Only a change that parses returns a colour. Invalid text is kept in the buffer, and
            // null means no new colour this frame.
            if (text != shownText)
            {
                s_hexEditId = id; s_hexEditBuf = text;
                Color parsed;
                if (TryParseHex(text, out parsed)) return parsed;
            }
            return null;
        }

        // Accepts "#RRGGBB", "RRGGBB", 3-digit "#RGB", and 8-digit values (alpha ignored)
        public static bool TryParseHex(string text, out Color color)
        {
            color = Color.white;
            if (string.IsNullOrEmpty(text)) return false;
            // Surrounding whitespace and any number of leading '#' are dropped.
            string s = text.Trim().TrimStart('#');
            // "#f80" expands to "ff8800".
            if (s.Length == 3) s = new string(new[] { s[0], s[0], s[1], s[1], s[2], s[2] });
            // Eight digits keep the first six, so "11223344" becomes "112233".
            if (s.Length == 8) s = s.Substring(0, 6);
            if (s.Length != 6) return false;
            foreach (char c in s) if (!Uri.IsHexDigit(c)) return false;
            if (!ColorUtility.TryParseHtmlString("#" + s, out color)) return false;
            // The result is always opaque, whatever the input carried.
            color.a = 1f;
            return true;
        }

        /// <summary>
        /// The single | is deliberate. FefPadGui.Layout() runs even on the frame the mouse click
        /// returns true, so the pad sees every button on every pass. With || it would be skipped
        /// after a click.
        /// </summary>
        public static bool PrimaryButton(string text, params GUILayoutOption[] o) { FrameStyles(); return GUILayout.Button(FefLoc.L(text), PrimaryBtn, Opts(o, 38f)) | FefPadGui.Layout(); }

        public static void Shadowed(Rect r, string text, GUIStyle style)
        {
            Color c = style.normal.textColor;
            style.normal.textColor = new Color(0f, 0f, 0f, 0.85f);
            // The shadow is drawn first, offset by 2, so the real text lands on top. The style's
            // text colour is borrowed and restored around it.
            GUI.Label(new Rect(r.x + 2f, r.y + 2f, r.width, r.height), FefLoc.L(text), style);
            style.normal.textColor = c;
            GUI.Label(r, FefLoc.L(text), style);
        }
        public static void Divider()
        {
            Rect r = GUILayoutUtility.GetRect(10f, 14f, GUILayout.ExpandWidth(true));
            Color prev = GUI.color;
            GUI.color = new Color(Orange.r, Orange.g, Orange.b, 0.45f);
            GUI.DrawTexture(new Rect(r.x + Sp4, r.y + 6f, r.width - 8f, 2f), White);
            GUI.color = prev;
        }
        public static void Swatch(Color color, float height = 34f)
        {
            Rect r = GUILayoutUtility.GetRect(10f, height, GUILayout.ExpandWidth(true));
            Color prev = GUI.color;
            GUI.color = new Color(0.62f, 0.46f, 0.24f);
            GUI.DrawTexture(r, White);
            GUI.color = new Color(color.r, color.g, color.b, 1f);
            GUI.DrawTexture(new Rect(r.x + 2f, r.y + 2f, r.width - 4f, r.height - 4f), White);
            GUI.color = prev;
        }
        public static float Slider(string label, float value, float min, float max, Color? tint = null, string format = "0.00")
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(FefLoc.L(label), Body, GUILayout.Width(120f), GUILayout.Height(ControlH));
            Color prev = GUI.color;
            if (tint.HasValue) GUI.color = tint.Value;
            float r = GUILayout.HorizontalSlider(value, min, max, SliderTrack, SliderThumb, GUILayout.ExpandWidth(true));
            // Pad nudges move by 1 when the format is "0", otherwise by 1/20 of the range; 0..1
            // moves in steps of 0.05.
            r = FefPadGui.Adjust(r, min, max, format == "0" ? 1f : (max - min) / 20f);
            GUI.color = prev;
            // The invariant culture keeps a '.' decimal point regardless of the player's locale.
            GUILayout.Label(FefLoc.L(r.ToString(format, System.Globalization.CultureInfo.InvariantCulture)), Value, GUILayout.Width(60f), GUILayout.Height(ControlH));
            GUILayout.EndHorizontal();
            return r;
        }

        // ---- styles ---------------------------------------------------------
        //
        // These presets mean the same thing in every FEF window, so the
        // player learns one visual grammar and reuses it.

        public static void FrameStyles()
        {
            Ensure();
            // The styles are rebuilt if TitleLeft was ever nulled, even after the first build.
            if (s_frameReady && TitleLeft != null) return;
            s_frameReady = true;
            TitleLeft = new GUIStyle(Title) { alignment = TextAnchor.MiddleLeft, wordWrap = false, margin = new RectOffset(0, 0, 0, 0) };
            HelpLine = new GUIStyle(Small) { fontSize = SizeSmall, wordWrap = true, margin = new RectOffset(2, 0, 0, 6) };
            HelpLine.normal.textColor = new Color(0.8f, 0.76f, 0.68f);
            PrimaryBtn = new GUIStyle(Button) { fontStyle = FontStyle.Bold, fontSize = 20 };
            PrimaryBtn.normal.textColor = Orange;
            TabBtn = new GUIStyle(Button) { fontSize = 18, padding = new RectOffset(12, 12, 4, 4) };
            TabBtnOn = new GUIStyle(TabBtn);
            TabBtnOn.normal = TabBtn.onNormal; TabBtnOn.hover = TabBtn.onHover;
            TabBtnOn.normal.textColor = Orange; TabBtnOn.hover.textColor = Orange;
            CloseBtn = new GUIStyle(Button) { fontStyle = FontStyle.Bold, padding = new RectOffset(4, 4, 2, 2), margin = new RectOffset(0, 0, 4, 0) };
            CheckLabel = new GUIStyle(Body) { alignment = TextAnchor.MiddleLeft, wordWrap = true, margin = new RectOffset(0, 0, 0, 0) };
        }

        public static GUIStyle TitleLeft;
        public static GUIStyle HelpLine, PrimaryBtn, TabBtn, TabBtnOn, CloseBtn, CheckLabel;
        static bool s_frameReady;

        public const float RibbonBottom = 64f;   // ribbon pill bottom edge, scaled units
        public const float HudClear = 44f;       // vanilla HUD bottom-bar clear zone, scaled units

        // One window geometry for every codex page so crossing between them
        // never jumps what is under the cursor: the content width less 80,
        // capped at 1480, between the top offset and the HUD's clear zone.
        public static Rect StandardRect(float W, float H, float top = 76f, float bottom = FefImgui.HudClear)
        {
            // At 1920x1080 this gives w = 1480, h = 1080 - 76 - 44 = 960 and x = 220. The height
            // floor of 360 can push short screens into the HUD clear zone.
            float w = Mathf.Min(1480f, W - 80f);
            float h = Mathf.Max(360f, H - top - bottom);
            return new Rect((W - w) * 0.5f, top, w, h);
        }

        // Same thing for the current screen; the ribbon may supply the rect.
        public static Rect StandardRectNow()
        {
            Rect hinge;
            // A rect supplied by the ribbon takes precedence over the computed one.
            if (FefRibbon.CodexRect(Scale, out hinge)) return hinge;
            return StandardRect(W, H, 76f, HudClear);
        }

        // Title row with close button at the mod's standard spot (top-right).
        // Returns true when the player requested close (X button or pad).
        public static bool FrameBegin(string title, string help, Rect rect = default)
        {
            FrameStyles();
            GUILayout.BeginHorizontal();
            GUILayout.BeginVertical();
            GUILayout.Label(FefLoc.L(title), TitleLeft, GUILayout.Height(SizeTitle + 6f));
            if (!string.IsNullOrEmpty(help))
                GUILayout.Label(FefLoc.L(help), HelpLine);
            GUILayout.EndVertical();
            GUILayout.FlexibleSpace();
            // The close button is 2*16+4 = 36 wide.
            bool closeReq = GUILayout.Button("X", CloseBtn, GUILayout.Width(2f * Sp16 + 4f), GUILayout.Height(32f))
                | FefPadGui.Layout();
            FefPadGui.MarkClose();
            GUILayout.EndHorizontal();
            GUILayout.Space(Sp4);
            return closeReq;
        }
        public static bool FrameAbs(float x0, float x1, string title, string help)
        {
            FrameStyles();
            // 50 is kept free at the right for the close button, and the title is never narrower
            // than 100.
            GUI.Label(new Rect(x0, 10f, Mathf.Max(100f, x1 - x0 - 50f), SizeTitle + 6f), FefLoc.L(title), TitleLeft);
            if (!string.IsNullOrEmpty(help))
                GUI.Label(new Rect(x0 + 2f, 48f, x1 - x0 - 50f, Sp16 + 8f), FefLoc.L(help), HelpLine);
            return GUI.Button(new Rect(x1 - (2f * Sp16 + 4f), Sp16 - 2f, 2f * Sp16 + 4f, 32f), "X", CloseBtn);
        }
        public static void FrameEnd() { }

        public static bool NormalButton(string text, params GUILayoutOption[] o) { FrameStyles(); return GUILayout.Button(FefLoc.L(text), Button, Opts(o, ControlH)) | FefPadGui.Layout(); }
        public static bool TabButton(string text, bool selected, params GUILayoutOption[] o) { FrameStyles(); return GUILayout.Button(FefLoc.L(text), selected ? TabBtnOn : TabBtn, Opts(o, ControlH)) | FefPadGui.Layout(); }
        /// <summary>
        /// Caller options replace the default entirely, so passing only a width also drops the
        /// default height.
        /// </summary>
        static GUILayoutOption[] Opts(GUILayoutOption[] o, float h) { return (o == null || o.Length == 0) ? new[] { GUILayout.Height(h) } : o; }

        public static bool CheckBox(bool value, string label = null)
        {
            FrameStyles();
            EnsureBoxTextures();
            Rect r = GUILayoutUtility.GetRect(26f, 30f,
                GUILayout.Width(string.IsNullOrEmpty(label) ? 30f : 0f),
                GUILayout.ExpandWidth(!string.IsNullOrEmpty(label)));
            GUI.DrawTexture(new Rect(r.x + 2f, r.y + 3f, 24f, 24f), value ? s_boxOn : s_boxOff);
            if (!string.IsNullOrEmpty(label))
                GUI.Label(new Rect(r.x + ControlH, r.y, r.width - ControlH, r.height), FefLoc.L(label), CheckLabel);
            // Hotspot over the whole row
            if (Event.current.type == EventType.MouseDown && r.Contains(Event.current.mousePosition) && Event.current.button == 0)
            { value = !value; Event.current.Use(); }
            if (FefPadGui.Layout()) { value = !value; }
            return value;
        }

        public static Texture2D CheckBoxTexture(bool on) { EnsureBoxTextures(); return on ? s_boxOn : s_boxOff; }

        static void EnsureBoxTextures()
        {
            if (s_boxOff != null) return;
            s_boxOff = Framed(24, 24, new Color(0.08f, 0.07f, 0.06f, 0.95f), new Color(0.75f, 0.65f, 0.45f, 1f), 2);
            // Carved frame + a bold gold check mark: unmistakable
            s_boxOn = Tex(24, 24, (x, y) =>
            {
                bool rim = x < 2 || y < 2 || x >= 22 || y >= 22;
                bool d1 = Mathf.Abs(y - (16f - (x - 5f))) < 2.1f && x >= 5 && x <= 9;
                bool d2 = Mathf.Abs(y - (7f + (x - 9f))) < 2.1f && x >= 9 && x <= 19;
                return rim ? new Color(1f, 0.7f, 0.3f, 1f) : (d1 || d2 ? Orange : new Color(0.14f, 0.11f, 0.08f, 0.97f));
            });
        }

        // Slider with a live numeric readout. Thin wrapper over Slider.
        public static float SliderNumber(string label, float value, float min, float max, string format = "0.##") {
            return Slider(label, value, min, max, null, format);
        }

        // Whole-step variant of Slider.
        public static int IntSlider(string label, int value, int min, int max) {
            return Mathf.RoundToInt(Slider(label, value, min, max, null, "0"));
        }

        // Two-way stepper with a live value readout, for when the quantity is
        // discrete and a slider's hit target is too fiddly: - {value} +.
        public static float Stepper(float value, float step, string format = "0.##", float min = float.MinValue, float max = float.MaxValue) {
            FrameStyles();
            GUILayout.BeginHorizontal();
            // The clamp is applied only on return; min and max default to unbounded.
            if (GUILayout.Button("-", Button, GUILayout.Width(40f), GUILayout.Height(30f)) | FefPadGui.Layout()) value -= step;
            GUILayout.Label(value.ToString(format, System.Globalization.CultureInfo.InvariantCulture), Hint, GUILayout.Width(90f), GUILayout.Height(30f));
            if (GUILayout.Button("+", Button, GUILayout.Width(40f), GUILayout.Height(30f)) | FefPadGui.Layout()) value += step;
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            return Mathf.Clamp(value, min, max);
        }

        public static void Heading(string text) { FrameStyles(); GUILayout.Label(FefLoc.L(text), Header); }

        // True while HUD pieces should defer to the ribbon, the inventory or
        // a modal window.
        public static bool HudHidden
        {
            get
            {
                // If the ribbon or windows throw, for example before they exist, the HUD is
                // treated as not hidden.
                try { return FefRibbon.Visible || FefRibbon.InvUp() || ModalUp; }
                catch { return false; }
            }
        }

        // True while a modal FEF window (level-up, game, combat) is open.
        public static bool ModalUp
        {
            get
            {
                try { return FefLevelUp.IsOpen || FefGameWindow.Visible || FefCombatWindow.Visible; }
                catch { return false; }
            }
        }

        // HUD abilities follow the same modal rule as the rest of the HUD:
        // only kept while the inventory is up with no modal window and no
        // other ribbon page active.
        public static bool HudAbilityRowKept
        {
            get
            {
                try
                {
                    if (ModalUp || !FefRibbon.InvUp()) return false;
                    string a = FefRibbon.Active;
                    // No active ribbon page counts as the inventory page.
                    return a == null || a == "inventory";
                }
                catch { return false; }
            }
        }

        // While a window is up, only the abilities piece stays drawn, and
        // only when the inventory gear is up.
        public static bool HudPieceDrawn(string piece, bool windowUp, bool inventoryGearUp) { return !windowUp || (piece == "abilities" && inventoryGearUp); }

        static Texture2D s_boxOff, s_boxOn;

        // ---- textures -------------------------------------------------------

        static Texture2D Tex(int w, int h, PixelFn f)
        {
            // Clamp wrapping stops edge pixels bleeding across when the texture is drawn as a
            // bordered nine-slice.
            Texture2D t = new Texture2D(w, h, TextureFormat.ARGB32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            Color[] p = new Color[w * h];
            // Row 0 is the bottom row in Unity's SetPixels.
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) p[y * w + x] = f(x, y);
            t.SetPixels(p); t.Apply();
            // HideAndDontSave keeps the textures alive across scene loads and out of saved scenes.
            t.hideFlags = HideFlags.HideAndDontSave;
            return t;
        }

        static Texture2D Framed(int w, int h, Color fill, Color rim, int rimW)
        {
            return Tex(w, h, (x, y) => (x < rimW || y < rimW || x >= w - rimW || y >= h - rimW) ? rim : fill);
        }

        public static Texture2D WoodTexture()
        {
            // Authored at 64x128: dark outer edge, gold carved rim, dark
            // inner line, then shaded planks with darker nail rows.
            const int base_w = 64, base_h = 128;
            // The fixed seed gives the same plank grain on every launch.
            System.Random rng = new System.Random(1337);
            float[] rowShade = new float[base_h];
            for (int i = 0; i < base_h; i++) rowShade[i] = (float)rng.NextDouble();
            Color baseC = new Color(0.20f, 0.135f, 0.08f);
            return Tex(base_w, base_h, (x, y) =>
            {
                // The bands run outward to inward: a 2-pixel dark edge, a 3-pixel gold rim with
                // highlights at x == 3 and y == 124, then a 2-pixel dark line. The interior starts
                // at 7, inside Panel's 10-pixel border.
                if (x < 2 || y < 2 || x >= base_w - 2 || y >= base_h - 2) return new Color(0.05f, 0.03f, 0.02f, 1f);
                if (x < 5 || y < 5 || x >= base_w - 5 || y >= base_h - 5)
                    return ((x == 3) || (y == base_h - 4)) ? new Color(0.78f, 0.58f, 0.30f, 1f) : new Color(0.52f, 0.37f, 0.19f, 1f);
                if (x < 7 || y < 7 || x >= base_w - 7 || y >= base_h - 7) return new Color(0.08f, 0.05f, 0.03f, 1f);
                // Row shade lands roughly between 0.81 and 1.05 of the base colour.
                float shade = 0.86f + 0.14f * rowShade[y] + 0.05f * Mathf.Sin(y * 0.9f);
                // Nail rows fall at y = 7, 37, 67 and 97.
                float nail = ((y - 7) % 30 == 0) ? 0.55f : shade;
                return new Color(baseC.r * nail, baseC.g * nail, baseC.b * nail, 0.97f);
            });
        }

        static Texture2D ButtonTexture(Color top, Color bottom, Color rim)
        {
            return Tex(16, 32, (x, y) =>
            {
                // The outermost pixel is dark and the next is the rim, so the button's border of 5
                // covers both. The gradient runs from the bottom colour at y = 0 to the top colour
                // at y = 31.
                if (x == 0 || y == 0 || x == 15 || y == 31) return new Color(0.05f, 0.03f, 0.02f, 1f);
                if (x == 1 || y == 1 || x == 14 || y == 30) return rim;
                Color c = Color.Lerp(bottom, top, y / 31f);
                c.a = 1f;
                return c;
            });
        }

        // Some vanilla panels carry transparent interiors. Sample a coarse
        // grid across the texture and accept it if at least half the probes
        // are opaque - a ring-shaped frame fails, a filled one passes.
        public static bool LooksOpaque(Texture2D t)
        {
            if (t == null) return false;
            try
            {
                int n = 0, ok = 0;
                // Sixteen probes sit on the 1/5 to 4/5 grid lines, and the texture passes when at
                // least 8 of them have alpha above 0.5. GetPixel throws on a texture that is not
                // CPU-readable; the catch turns that into false, so unreadable art is never
                // adopted.
                for (int j = 1; j <= 4; j++) for (int k = 1; k <= 4; k++)
                { n++; if (t.GetPixel(t.width * j / 5, t.height * k / 5).a > 0.5f) ok++; }
                return ok * 2 >= n;
            }
            catch { return false; }
        }
    }
}
