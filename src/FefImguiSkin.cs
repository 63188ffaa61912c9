using System;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    /// <summary>A Valheim-feeling IMGUI skin for the mod's own windows instead of Unity's built-in grey
    /// default skin: wooden-panel window, the Valheim stone button, Norse-serif caption in Valheim orange.
    /// Used as a real GUISkin via `GUI.skin = ...`, assigned on each Use() call before the window draws.</summary>
    public static class FefImguiSkin
    {
        private static GUISkin s_skin;
        private static FefAccessibility.FontScaler s_text;
        private static bool s_failed;
        private static int s_tries;

        /// <summary>true once the resolved Valheim art (FefValheimArt) has been swapped into the skin.</summary>
        private static bool s_adopted;
        private static float s_nextAdopt;

        public static void Use()
        {
            // Built only during a Layout event, the first pass of an IMGUI frame, so the skin does
            // not change between that frame's layout and repaint.
            if (s_skin == null && !s_failed && Event.current != null && Event.current.type == EventType.Layout)
                Build();
            // adopt the real Valheim look once it's ready - retried periodically because the sprite set
            // resolves at varying points after world load (FefValheimArt)
            if (s_skin != null && !s_adopted) Adopt();
            if (s_skin != null)
            {
                // Font sizes are reapplied on every Use so later scale changes reach the shared
                // skin's styles.
                s_text?.Apply();
                GUI.skin = s_skin;
            }
        }

        /// <summary>swap the skin's textures to the resolved Valheim art once FefValheimArt has it.
        /// Re-checked until it succeeds because the real sprite objects often resolve after the
        /// generated-fallback skin is built.</summary>
        private static void Adopt()
        {
            // re-check at most once a second (the skin object is built once; this only swaps its
            // texture references)
            if (Time.unscaledTime < s_nextAdopt) return;
            s_nextAdopt = Time.unscaledTime + 1f;
            FefValheimArt.Ensure();
            // adopt only once an opaque panel texture exists
            if (!FefValheimArt.Ready || FefValheimArt.Panel == null
                || !FefImgui.LooksOpaque(FefValheimArt.Panel))
                return;
            // Set before swapping, so a failure partway through is not retried and the skin keeps
            // whatever was swapped by then.
            s_adopted = true;
            var s = s_skin;
            s.window.normal.background = FefValheimArt.Panel;
            s.window.onNormal.background = FefValheimArt.Panel;
            s.window.border = FefValheimArt.PanelBorder;
            s.window.normal.textColor = FefValheimArt.TitleColor;
            s.window.onNormal.textColor = FefValheimArt.TitleColor;
            if (FefValheimArt.Inset != null)
            {
                s.box.normal.background = FefValheimArt.Inset;
                s.box.border = FefValheimArt.InsetBorder;
            }
            if (FefValheimArt.Button != null)
            {
                // With no highlight sprite every pressed or hovered state falls back to the plain
                // button.
                var hi = FefValheimArt.ButtonHi ?? FefValheimArt.Button;
                var bt = s.button;
                bt.normal.background = FefValheimArt.Button;
                bt.onNormal.background = hi;
                bt.hover.background = hi;
                bt.onHover.background = hi;
                bt.active.background = hi;
                bt.onActive.background = hi;
                bt.border = FefValheimArt.ButtonBorder;
                s.verticalScrollbarThumb.normal.background = FefValheimArt.Button;
                s.horizontalScrollbarThumb.normal.background = FefValheimArt.Button;
            }
        }

        private static Texture2D FromSprite(string name)
        {
            try
            {
                Sprite sp = GUIManager.Instance?.GetSprite(name);
                if (sp == null || sp.texture == null) return null;
                Texture2D src = sp.texture;
                Rect r = sp.textureRect;
                // Sprite textures are often not CPU-readable, so the whole atlas is blitted to a
                // temporary target and only the sprite's rectangle is read back.
                RenderTexture rt = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                Graphics.Blit(src, rt);
                RenderTexture prev = RenderTexture.active;
                RenderTexture.active = rt;
                Texture2D tex = new Texture2D(Mathf.Max(1, (int)r.width), Mathf.Max(1, (int)r.height), TextureFormat.ARGB32, false);
                // The read rectangle is in the atlas's pixel space and is written at the origin of
                // a texture sized to the sprite.
                tex.ReadPixels(new Rect(r.x, r.y, r.width, r.height), 0, 0);
                tex.Apply();
                // The previous active target is restored before release so other rendering is not
                // left pointing at a freed texture.
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
                tex.name = "fef_" + name;
                return tex;
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("FefImguiSkin: sprite " + name + ": " + ex.Message);
                return null;
            }
        }

        private static RectOffset Border(string name)
        {
            Sprite sp = GUIManager.Instance?.GetSprite(name);
            if (sp == null) return new RectOffset(8, 8, 8, 8);
            Vector4 b = sp.border;
            // Sprite.border is (left, bottom, right, top) while RectOffset takes (left, right,
            // top, bottom), hence the reorder.
            return new RectOffset((int)b.x, (int)b.z, (int)b.w, (int)b.y);
        }

        private static Texture2D Solid(Color c)
        {
            Texture2D t = new Texture2D(2, 2);
            t.SetPixels(new[] { c, c, c, c });
            t.Apply();
            return t;
        }

        private static void Build()
        {
            var gui = GUIManager.Instance;
            // NorseBold may not have loaded yet, but the plain Averia serif used as its fallback
            // must be there before the skin is built.
            if (gui == null || gui.AveriaSerifBold == null)
            {
                // After 600 failed attempts, about ten seconds of Layout events at 60 fps,
                // building stops for good and the default look stays.
                if (++s_tries > 600) { s_failed = true; } // ~10s at 60fps of missing Averia/GUIManager
                return;
            }
            try
            {
                // A copy of the current skin, so the built-in default skin is never changed.
                var skin = UnityEngine.Object.Instantiate(GUI.skin);
                skin.name = "FefValheimSkin";
                Color parchment = new Color(0.93f, 0.86f, 0.72f);
                Color orange = gui.ValheimOrange;
                skin.font = FefLoc.Font(gui.AveriaSerifBold);

                // Valheim's own sprites, generated equivalents only if a read fails
                FefImgui.Ensure();
                Texture2D woodOut = FromSprite("woodpanel_trophys");
                bool woodOk = FefImgui.LooksOpaque(woodOut);
                // Each sprite read is tested for opacity; a failed or transparent read uses
                // FefImgui's generated texture instead.
                if (!woodOk) woodOut = FefImgui.Panel.normal.background;
                Texture2D buttonOut = FromSprite("button");
                bool buttonOk = FefImgui.LooksOpaque(buttonOut);
                if (!buttonOk) buttonOut = FefImgui.Button.normal.background;
                // The highlight is read only when the plain button read succeeded, so a mixed set
                // of real and generated art never occurs.
                Texture2D buttonHight = buttonOk ? (FromSprite("button_highlight") ?? buttonOut) : FefImgui.Button.hover.background;
                if (!woodOk || !buttonOk)
                    Jotunn.Logger.LogInfo("FefImguiSkin: using generated textures (wood ok=" + woodOk + ", button ok=" + buttonOk + ")");
                Texture2D darken = Solid(new Color(0f, 0f, 0f, 0.32f));
                Texture2D shade = Solid(new Color(0f, 0f, 0f, 0.55f));

                skin.window.normal.background = woodOut;
                skin.window.onNormal.background = woodOut;
                skin.window.border = woodOk ? Border("woodpanel_trophys") : new RectOffset(10, 10, 10, 10);
                skin.window.padding = new RectOffset(18, 18, 44, 18);
                skin.window.font = FefLoc.Font(gui.NorseBold ?? gui.AveriaSerifBold);
                skin.window.fontSize = 26;
                skin.window.alignment = TextAnchor.UpperCenter;
                // With 44 padding at the top, the -32 offset places the caption inside the top
                // border band rather than over the content.
                skin.window.contentOffset = new Vector2(0f, -32f);
                skin.window.normal.textColor = orange;
                skin.window.onNormal.textColor = orange;

                skin.box.normal.background = darken;
                skin.box.normal.textColor = parchment;
                skin.box.border = new RectOffset(2, 2, 2, 2);

                foreach (var b in new[] { skin.button })
                {
                    b.normal.background = buttonOut;
                    b.onNormal.background = buttonHight;
                    b.hover.background = buttonHight;
                    b.onHover.background = buttonHight;
                    b.active.background = buttonHight;
                    b.onActive.background = buttonHight;
                    b.border = buttonOk ? Border("button") : new RectOffset(5, 5, 5, 5);
                    b.normal.textColor = parchment;
                    b.hover.textColor = orange;
                    b.active.textColor = orange;
                    b.onNormal.textColor = orange;
                    b.onHover.textColor = orange;
                    b.fontSize = 16;
                }
                skin.label.normal.textColor = parchment;
                skin.label.fontSize = 16;
                skin.textField.normal.background = shade;
                skin.textField.focused.background = shade;
                skin.textField.hover.background = shade;
                skin.textField.normal.textColor = parchment;
                skin.textField.focused.textColor = Color.white;
                skin.textArea.normal.background = shade;
                skin.textArea.normal.textColor = parchment;
                skin.toggle.normal.textColor = parchment;
                skin.toggle.onNormal.textColor = orange;
                skin.verticalScrollbar.normal.background = darken;
                skin.verticalScrollbarThumb.normal.background = buttonOut;
                skin.horizontalScrollbar.normal.background = darken;
                skin.horizontalScrollbarThumb.normal.background = buttonOut;

                s_skin = skin;
                s_text = new FefAccessibility.FontScaler(16, skin.window, skin.button, skin.label, skin.box, skin.textField, skin.textArea, skin.toggle);
                Jotunn.Logger.LogInfo("FefImguiSkin: Valheim-style IMGUI skin ready");
            }
            catch (Exception ex)
            {
                // Any exception stops further attempts; Use then never assigns a skin, and windows
                // keep the default look.
                s_failed = true;
                Jotunn.Logger.LogWarning("FefImguiSkin: couldn't build the skin (" + ex.Message + "); windows keep the default look.");
            }
        }

        /// <summary>false while the skin isn't built; the windows then keep Unity's default IMGUI look.</summary>
        public static bool Built => s_skin != null;
    }
}
