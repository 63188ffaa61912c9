/*
 * Builds the textures and fonts the mod's IMGUI windows draw with, mostly by copying sprites out
 * of Valheim's inventory UI through Jotunn's GUIManager, and provides draw helpers that use them.
 * Ensure has to be called (it retries at most once a second) until Ready turns true. It picks
 * panel, inset, slot and button sprites, copies them into readable textures and recolours them.
 * MakeFallbacks then fills any texture still missing with a generated one. The Draw helpers,
 * ButtonStyle and Shadowed lazily build GUIStyles over these static textures, and MakeFallbacks
 * clears the cached panel, slot and inset styles so they pick up replacements.
 */
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace FairyRace
{
    /// <summary>
    /// Valheim's own painted wood and fonts for the custom IMGUI, cached once from the game's UI here.
    /// </summary>
    public static class FefValheimArt
    {
        public static readonly Color Beige = new Color(0.93f, 0.86f, 0.72f);
        public static readonly Color Dim = new Color(0.78f, 0.73f, 0.63f);
        public static readonly Color TitleColor = new Color(0.96f, 0.89f, 0.74f);
        public static Font Norse, Averia;
        public static Texture2D Panel, Slot, Button, ButtonHi, Field, Inset, Highlight, Trash;
        public static RectOffset InsetBorder = new RectOffset(2, 2, 2, 2);
        public static RectOffset PanelBorder = new RectOffset(16, 16, 16, 16);
        public static RectOffset SlotBorder = new RectOffset(4, 4, 4, 4);
        public static RectOffset ButtonBorder = new RectOffset(6, 6, 6, 6);
        private static GUIStyle s_panel, s_slot, s_inset;
        private static readonly Color SlotTint = new Color(0f, 0f, 0f, 0.565f);
        // The tone the copied panel is matched to.
        public static readonly Color OnScreenWood = new Color(0.270f, 0.195f, 0.165f);
        /// <summary>
        /// Set only once both Panel and Button exist; until then each Ensure call may try again.
        /// </summary>
        private static bool s_done;
        /// <summary>
        /// Unscaled time, so retries keep happening while the game is paused.
        /// </summary>
        private static float s_nextTry;

        public static Color Orange
        {
            // When Jotunn's GUIManager is absent a fixed orange stands in for the game's own.
            get { return Jotunn.Managers.GUIManager.Instance != null ? Jotunn.Managers.GUIManager.Instance.ValheimOrange : new Color(1f, 0.63f, 0.24f); }
        }
        /// <summary>
        /// Used by Graded; the same 0.45 also serves as an alpha and a red value in the fallback
        /// colours below.
        /// </summary>
        public const float GradeSaturation = 0.45f;
        public const float GradeGain = 1.4f;
        public static bool Ready { get { return s_done; } }

        public static void Ensure()
        {
            // A failed or partial attempt blocks further tries for one second.
            if (s_done || Time.unscaledTime < s_nextTry) return;
            s_nextTry = Time.unscaledTime + 1f;
            var mgr = Jotunn.Managers.GUIManager.Instance;
            InventoryGui gui = InventoryGui.instance;
            // Before the game UI exists, the fallbacks are built so drawing still works, but
            // s_done stays false and a later call copies the real art.
            if (mgr == null || mgr.AveriaSerifBold == null || gui == null)
            {
                MakeFallbacks();
                return;
            }
            try
            {
                Norse = mgr.NorseBold ?? mgr.Norse;
                Averia = mgr.AveriaSerifBold;
                string log = "";
                // Tried in order: the container's Bkg, the player panel's Bkg, crafting's Bkg, and
                // finally the largest qualifying image under the crafting panel.
                UnityEngine.UI.Image src = Named(gui.m_container, "Bkg") ?? Named(gui.m_player, "Bkg") ?? Named(gui.m_crafting, "Bkg") ?? Largest(gui.m_crafting);
                if (src != (Object)null)
                {
                    // The copy is recoloured so its average opaque colour lands on OnScreenWood.
                    Panel = Matched(Copy(src.sprite), OnScreenWood);
                    PanelBorder = Border(src.sprite, 16);
                    log += "panel=" + src.sprite.name + " ";
                }
                // Fall back to the trophy panel when the copied one is not opaque.
                if (!FefImgui.LooksOpaque(Panel))
                {
                    Panel = Matched(Copy(mgr.GetSprite("woodpanel_trophys")), OnScreenWood);
                    PanelBorder = Border(mgr.GetSprite("woodpanel_trophys"), 16);
                    log += "(panel fallback woodpanel_trophys) ";
                }
                // The carved board replaces the panel when it is loaded.
                Texture2D rb = FefBoardArt.Texture;
                // The board texture, when available, overrides whichever panel was chosen above.
                if (rb != (Object)null)
                {
                    Panel = rb;
                    PanelBorder = FefBoardArt.GuiBorder;
                    log += "(board fef_board) ";
                }
                // The sunken box the player grid sits in.
                UnityEngine.UI.Image inset = Named(gui.m_container, "sunken") ?? Named(gui.m_player, "sunken");
                if (inset != (Object)null)
                {
                    // Tinted with the image's own colour so the copy matches how the game shows
                    // it.
                    Texture2D t = Copy(inset.sprite, inset.color);
                    if (t != (Object)null)
                    {
                        Inset = t;
                        InsetBorder = Border(inset.sprite, 2);
                        log += "inset=" + inset.sprite.name + " ";
                    }
                }
                // An inventory slot; the icon child is skipped.
                GameObject elem = gui.m_playerGrid != (Object)null ? gui.m_playerGrid.m_elementPrefab : null;
                UnityEngine.UI.Image slot = elem != (Object)null ? elem.GetComponent<UnityEngine.UI.Image>() : null;
                if (slot == (Object)null && elem != (Object)null)
                    slot = System.Linq.Enumerable.FirstOrDefault(elem.GetComponentsInChildren<UnityEngine.UI.Image>(true),
                        (UnityEngine.UI.Image i) => i.sprite != (Object)null && i.name.IndexOf("icon", System.StringComparison.OrdinalIgnoreCase) < 0);
                if (slot != (Object)null && slot.sprite != (Object)null)
                {
                    // SlotTint multiplies every channel, so the copy becomes a black silhouette at
                    // 56.5% of the sprite's alpha.
                    Slot = Copy(slot.sprite, SlotTint);
                    SlotBorder = Border(slot.sprite, 4);
                    log += "slot=" + slot.sprite.name + " ";
                }
                // The craft button's sprite, or the game's stock button.
                UnityEngine.UI.Image btn = gui.m_craftButton != (Object)null ? gui.m_craftButton.GetComponent<UnityEngine.UI.Image>() : null;
                Sprite btnSprite = btn != (Object)null && btn.sprite != (Object)null ? btn.sprite : mgr.GetSprite("button");
                Button = Graded(Copy(btnSprite));
                ButtonBorder = Border(btnSprite, 6);
                // Without a highlight sprite, the hover state reuses the plain button.
                ButtonHi = Graded(Copy(mgr.GetSprite("button_highlight"))) ?? Button;
                log += "button=" + (btnSprite != null ? btnSprite.name : "-");
                Jotunn.Logger.LogInfo("[FEF art] " + log);
            }
            catch (System.Exception ex)
            {
                Jotunn.Logger.LogWarning("[FEF art] " + ex.Message);
            }
            MakeFallbacks();
            s_done = Panel != (Object)null && Button != (Object)null;
        }

        private static void MakeFallbacks()
        {
            if (Field == (Object)null)
                Field = Framed(new Color(0f, 0f, 0f, 0.55f), new Color(GradeSaturation, 0.36f, 0.24f, 1f));
            if (Inset == (Object)null) Inset = Framed(new Color(0f, 0f, 0f, 0.38f), new Color(0f, 0f, 0f, 0.55f));
            if (Highlight == (Object)null)
            {
                // A 64x1 horizontal fade in the current Orange; alpha falls from 0.55 at i = 0 to
                // 0.08 at i = 63.
                Highlight = new Texture2D(64, 1) { wrapMode = TextureWrapMode.Clamp };
                for (int i = 0; i < 64; i++)
                {
                    Color c = Orange;
                    c.a = Mathf.Lerp(0.55f, 0.08f, i / 63f);
                    Highlight.SetPixel(i, 0, c);
                }
                Highlight.Apply();
            }
            if (Trash == (Object)null) Trash = MakeTrash();
            // Panel and Button fall back to FefImgui's style backgrounds, which may themselves be
            // null.
            if (Panel == (Object)null) Panel = FefImgui.Panel != null ? FefImgui.Panel.normal.background : null;
            if (Button == (Object)null)
            {
                Button = FefImgui.Button != null ? FefImgui.Button.normal.background : null;
                ButtonHi = FefImgui.Button?.hover.background ?? Button;
            }
            if (Slot == (Object)null) Slot = Framed(new Color(0f, 0f, 0f, GradeSaturation), new Color(0.30f, 0.25f, 0.18f, 1f));
            // Cached styles hold texture references, so they are cleared and rebuilt on the next
            // draw.
            s_panel = null; s_slot = null; s_inset = null;
        }

        private static UnityEngine.UI.Image Named(Transform root, string child)
        {
            Transform t = root != (Object)null ? root.Find(child) : null;
            UnityEngine.UI.Image img = t != (Object)null ? t.GetComponent<UnityEngine.UI.Image>() : null;
            // Images without a sprite are treated as not found.
            return img != (Object)null && img.sprite != (Object)null ? img : null;
        }

        /// <summary>
        /// Among images with a sprite and alpha of at least 0.5 that are the root, a child or a
        /// grandchild, returns the one with the largest rect area; ties keep the first found.
        /// </summary>
        private static UnityEngine.UI.Image Largest(Transform root)
        {
            if (root == (Object)null) return null;
            UnityEngine.UI.Image best = null;
            float bestA = 0f;
            foreach (UnityEngine.UI.Image im in root.GetComponentsInChildren<UnityEngine.UI.Image>(true))
            {
                if (im.sprite == (Object)null || im.color.a < 0.5f) continue;
                if (im.transform.parent != (Object)root && im.transform != (Object)root && im.transform.parent?.parent != (Object)root) continue;
                Rect r = (im.transform as RectTransform).rect;
                float a = r.width * r.height;
                if (a <= bestA) continue;
                bestA = a;
                best = im;
            }
            return best;
        }

        /// <summary>The texture desaturated and brightened, keeping its grain, bevel and edge detail.</summary>
        private static Texture2D Graded(Texture2D t)
        {
            if (t == (Object)null) return null;
            Color[] px = t.GetPixels();
            for (int i = 0; i < px.Length; i++)
            {
                Color p = px[i];
                // Luminance uses 0.30/0.59/0.11 weights. Worked example: (0.5, 0.3, 0.1) has l =
                // 0.338, giving roughly (0.575, 0.449, 0.323) after the pull toward grey and the
                // 1.4 gain. The texture is changed in place.
                float l = 0.30f * p.r + 0.59f * p.g + 0.11f * p.b;
                px[i] = new Color(Mathf.Clamp01((l + (p.r - l) * GradeSaturation) * GradeGain),
                                  Mathf.Clamp01((l + (p.g - l) * GradeSaturation) * GradeGain),
                                  Mathf.Clamp01((l + (p.b - l) * GradeSaturation) * GradeGain), p.a);
            }
            t.SetPixels(px);
            t.Apply();
            return t;
        }

        /// <summary>Per-channel gains that put the mean colour of the opaque pixels on
        /// `target`, keeping every difference the texture had - grain, bevel, edge detail.</summary>
        private static Texture2D Matched(Texture2D t, Color target)
        {
            if (t == (Object)null) return null;
            Color[] px = t.GetPixels();
            double sr = 0, sg = 0, sb = 0;
            int n = 0;
            for (int i = 0; i < px.Length; i++)
            {
                // Only pixels with alpha of at least 0.9 count toward the mean, so soft edges and
                // holes do not drag it.
                if (px[i].a < 0.9f) continue;
                sr += px[i].r; sg += px[i].g; sb += px[i].b; n++;
            }
            // A texture with no opaque pixels is returned unchanged.
            if (n == 0) return t;
            // Each gain is target over mean, with the mean clamped to at least 0.02 so dark
            // channels cannot explode; a mean red of 0.54 gives a gain of 0.5.
            float gr = target.r / Mathf.Max(0.02f, (float)(sr / n)),
                  gg = target.g / Mathf.Max(0.02f, (float)(sg / n)),
                  gb = target.b / Mathf.Max(0.02f, (float)(sb / n));
            for (int i = 0; i < px.Length; i++)
            {
                Color p = px[i];
                px[i] = new Color(Mathf.Clamp01(p.r * gr), Mathf.Clamp01(p.g * gg), Mathf.Clamp01(p.b * gb), p.a);
            }
            t.SetPixels(px);
            t.Apply();
            return t;
        }

        private static RectOffset Border(Sprite sp, int def)
        {
            if (sp == (Object)null) return new RectOffset(def, def, def, def);
            Vector4 b = sp.border;
            if (b == Vector4.zero) return new RectOffset(def, def, def, def);
            // Sprite.border is (left, bottom, right, top) while RectOffset takes (left, right,
            // top, bottom), hence the x, z, w, y order. A zero border falls back to def on all
            // sides.
            return new RectOffset((int)b.x, (int)b.z, (int)b.w, (int)b.y);
        }

        /// <summary>A readable copy of a sprite's source rect, optionally tinted.</summary>
        public static Texture2D Copy(Sprite sp, System.Nullable<Color> tint = null)
        {
            if (sp == (Object)null || sp.texture == (Object)null) return null;
            try
            {
                Texture2D src = sp.texture;
                Rect r = sp.textureRect;
                // The whole source texture is blitted into a temporary render target, which allows
                // the pixels to be read even when the source texture is not CPU-readable.
                RenderTexture rt = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                Graphics.Blit(src, rt);
                RenderTexture prev = RenderTexture.active;
                RenderTexture.active = rt;
                Texture2D a = new Texture2D(Mathf.Max(1, (int)r.width), Mathf.Max(1, (int)r.height), TextureFormat.ARGB32, false);
                // Only the sprite's own rect is read out of the atlas into the new texture.
                a.ReadPixels(new Rect(r.x, r.y, r.width, r.height), 0, 0);
                // A white tint would change nothing, so it skips the pixel pass.
                if (tint.HasValue && tint.Value != Color.white)
                {
                    Color[] px = a.GetPixels();
                    for (int i = 0; i < px.Length; i++) px[i] *= tint.Value;
                    a.SetPixels(px);
                }
                a.Apply();
                // Restores the previously active render target before releasing the temporary one.
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
                a.name = "fef_art_" + sp.name;
                a.wrapMode = TextureWrapMode.Clamp;
                return a;
            }
            catch (System.Exception e)
            {
                Jotunn.Logger.LogWarning("[FEF art] copy " + sp.name + ": " + e.Message);
                return null;
            }
        }

        private static Texture2D Framed(Color fill, Color edge)
        {
            // An 8x8 texture with a one-pixel edge colour around the fill.
            Texture2D t = new Texture2D(8, 8) { wrapMode = TextureWrapMode.Clamp };
            for (int y = 0; y < 8; y++)
            {
                for (int x = 0; x < 8; x++)
                    t.SetPixel(x, y, (x == 0 || y == 0 || x == 7 || y == 7) ? edge : fill);
            }
            t.Apply();
            return t;
        }

        /// <summary>A white trash can on a transparent ground; tinted when drawn.</summary>
        private static Texture2D MakeTrash()
        {
            Texture2D t = new Texture2D(36, 40, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            Color c = new Color(0f, 0f, 0f, 0f);
            Color[] px = new Color[36 * 40];
            void Set(int x, int y)
            {
                if (x < 0 || x >= 36 || y < 0 || y >= 40) return;
                // Rows are flipped so y counts down from the top, matching the drawing coordinates
                // below; out-of-range points are ignored.
                px[(39 - y) * 36 + x] = Color.white;
            }
            for (int i = 0; i < px.Length; i++) px[i] = c;
            for (int x = 14; x <= 21; x++)
                for (int y = 1; y <= 3; y++) Set(x, y);                 // knob
            for (int x = 3; x <= 32; x++)
                for (int y = 4; y <= 7; y++) Set(x, y);                 // lid
            for (int y = 10; y <= 38; y++)                              // tapered body
            {
                float k = (y - 10) / 28f;
                // The body narrows from x 6..29 at y = 10 to 8..27 at y = 38.
                int lo = Mathf.RoundToInt(6f + 2f * k), hi = Mathf.RoundToInt(29f - 2f * k);
                for (int x = lo; x <= hi; x++)
                {
                    // The outline is two pixels thick at the sides, with solid bands at the top (y
                    // of 11 or less) and bottom (y of 37 or more). Three-pixel ribs centred on x =
                    // 13, 18 and 23 run between y 14 and 34.
                    bool border = x <= lo + 1 || x >= hi - 1 || y >= 37 || y <= 11;
                    bool rib = (Mathf.Abs(x - 13) <= 1 || Mathf.Abs(x - 18) <= 1 || Mathf.Abs(x - 23) <= 1) && y > 13 && y < 35;
                    if (border || rib) Set(x, y);
                }
            }
            t.SetPixels(px);
            t.Apply();
            return t;
        }

        public static void DrawPanel(Rect r)
        {
            // Without a panel texture the default skin's box is drawn instead.
            if (Panel == (Object)null) { GUI.Box(r, GUIContent.none); return; }
            if (s_panel == null) s_panel = new GUIStyle { border = PanelBorder, normal = { background = Panel } };
            GUI.Box(r, GUIContent.none, s_panel);
        }

        public static void DrawInset(Rect r)
        {
            if (Inset == (Object)null) { GUI.DrawTexture(r, Texture2D.blackTexture); return; }
            if (s_inset == null) s_inset = new GUIStyle { border = InsetBorder, normal = { background = Inset } };
            GUI.Box(r, GUIContent.none, s_inset);
        }

        /// <summary>A dim inventory slot under an item icon, with an optional two-pixel border
        /// (quality/applied cues) - the same slot the game draws under its own icons.</summary>
        public static void DrawSlot(Rect r, System.Nullable<Color> frame = null)
        {
            // GUIStyle.Draw only paints during Repaint, so other event passes do nothing.
            if (Event.current.type != EventType.Repaint) return;
            if (s_slot == null) s_slot = new GUIStyle { border = SlotBorder, normal = { background = Slot } };
            // Assumes Slot is set; Ensure or MakeFallbacks must have run first.
            s_slot.Draw(r, false, false, false, false);
            if (frame.HasValue)
            {
                Color prev = GUI.color;
                GUI.color = frame.Value;
                // The frame is four 2-pixel strips along the edges, drawn in the frame colour.
                GUI.DrawTexture(new Rect(r.x, r.y, r.width, 2), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(r.x, r.yMax - 2, r.width, 2), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(r.x, r.y, 2, r.height), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(r.xMax - 2, r.y, 2, r.height), Texture2D.whiteTexture);
                GUI.color = prev;
            }
        }

        public static void DrawHighlight(Rect r)
        {
            GUI.DrawTexture(r, Highlight, ScaleMode.StretchToFill, true);
        }

        public static void DrawTrashIcon(Rect r, bool hot)
        {
            if (Event.current.type != EventType.Repaint || Trash == (Object)null) return;
            Color prev = GUI.color;
            GUI.color = hot ? Orange : new Color(Beige.r, Beige.g, Beige.b, 0.85f);
            GUI.DrawTexture(r, Trash, ScaleMode.ScaleToFit, true);
            GUI.color = prev;
        }

        public static GUIStyle ButtonStyle(int size, bool on)
        {
            // One cache entry per size and state; size 14 turned on gives key 29.
            int key = size * 2 + (on ? 1 : 0);
            // A cached style is reused only while its normal background is still the current
            // texture, so styles built on fallback art are rebuilt once Ensure swaps in the game's
            // art.
            if (s_buttons.TryGetValue(key, out var st) && st.normal.background == (on ? ButtonHi : Button)) return st;
            st = new GUIStyle(GUI.skin.button)
            {
                fontSize = size, font = FefLoc.Font(Averia), alignment = TextAnchor.MiddleCenter,
                border = ButtonBorder, padding = new RectOffset(6, 6, 3, 3),
            };
            st.normal.background = on ? ButtonHi : Button;
            st.hover.background = ButtonHi;
            st.active.background = ButtonHi;
            st.onNormal.background = ButtonHi;
            st.onHover.background = ButtonHi;
            // Game tabs: cream at rest, gold on the open one.
            st.normal.textColor = on ? Orange : Beige;
            st.hover.textColor = Orange;
            st.active.textColor = Orange;
            st.onNormal.textColor = Orange;
            s_buttons[key] = st;
            return st;
        }

        private static GUIStyle s_shadow;

        /// <summary>Text with a one-pixel dark drop shadow so the serif reads against any grain.</summary>
        public static void Shadowed(Rect r, string text, GUIStyle st)
        {
            // A single shadow style is shared and rebuilt only when the font size changes.
            if (s_shadow == null || s_shadow.fontSize != st.fontSize)
            {
                s_shadow = new GUIStyle(st);
                s_shadow.normal.textColor = new Color(0f, 0f, 0f, 0.9f);
            }
            // The shadow sits one pixel right and down, under the real text.
            GUI.Label(new Rect(r.x + 1, r.y + 1, r.width, r.height), FefLoc.L(text), s_shadow);
            GUI.Label(r, FefLoc.L(text), st);
        }

        private static readonly System.Collections.Generic.Dictionary<int, GUIStyle> s_buttons = new System.Collections.Generic.Dictionary<int, GUIStyle>();
    }
}
