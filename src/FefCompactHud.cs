using System;
using System.Collections.Generic;
using UnityEngine;
using Jotunn.Managers;
using Logger = Jotunn.Logger;

namespace FairyRace
{
    // Hides the vanilla health, stamina and eitr bars and draws its own beside the three food slots.
    // If the food slots can't be read at a plausible size and in a sane column, a floating panel is
    // drawn instead, next to the action bar.
    public class FefCompactHud : MonoBehaviour
    {
        /// <summary>
        /// Each bar's height is this fraction of its food slot's height, so a 40 px slot gets
        /// Mathf.Round(28.8) = 29 px.
        /// </summary>
        public const float BarOfSlot = 0.72f;
        // Top/bottom padding of the frame around the bars beside the food column
        public static float FramePadY;

        /// <summary>
        /// OnGUI places everything with explicit rects, so the GUILayout pass Unity would otherwise
        /// run before each OnGUI event is skipped.
        /// </summary>
        void Awake() => useGUILayout = false;

        /// <summary>
        /// With no config entry bound, the compact hud counts as on.
        /// </summary>
        static bool On => FefRibbon.CompactHud == null || FefRibbon.CompactHud.Value;

        bool m_hiding;
        Hud m_hud;
        readonly List<CanvasGroup> m_hidden = new List<CanvasGroup>();
        readonly List<CanvasGroup> m_shownFood = new List<CanvasGroup>();

        static Color Hex(int rgb)
        {
            // Takes 0xRRGGBB and gives an opaque colour, so 0x8C1D17 has red 140/255, about 0.55.
            return new Color(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f, 1f);
        }

        // A 1x32 vertical gradient, optionally darkened towards the top
        static Texture2D Gradient(Color top, Color bottom, float shadowTop = 0f)
        {
            // One pixel wide so it stretches to any bar width. Clamp keeps bilinear filtering from
            // blending the top and bottom rows at the edges.
            Texture2D tex = new Texture2D(1, 32, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.HideAndDontSave
            };
            for (int y = 0; y < 32; y++)
            {
                // Row 0 is the bottom of the texture, so f runs from 0 at the bottom to 1 at the
                // top.
                float f = y / 31f;
                Color c = Color.Lerp(bottom, top, f);
                if (shadowTop > 0f && f > 0.7f)
                {
                    // With shadowTop 0.8, the top row is pulled (1 - 0.7) / 0.3 * 0.8 = 0.8 of the
                    // way to black.
                    c = Color.Lerp(c, Color.black, (f - 0.7f) / 0.3f * shadowTop);
                }
                tex.SetPixel(0, y, c);
            }
            tex.Apply();
            return tex;
        }

        static void EnsureTextures()
        {
            // All five textures are built together, so checking this one is enough. They are built
            // once and kept.
            if (s_track != null) return;
            s_track = Gradient(new Color(0.07f, 0.06f, 0.05f, 0.92f), new Color(0.03f, 0.025f, 0.02f, 0.92f), 0.8f);
            s_hpTex = Gradient(Hex(0x8C1D17), Hex(0x5E110D));
            s_hpLowTex = Gradient(Hex(0xB3261E), Hex(0x7A1610));
            s_stTex = Gradient(Hex(0xB98A2C), Hex(0x7A5A17));
            s_eiTex = Gradient(Hex(0x2F5AA8), Hex(0x1B3567));
        }

        // How wide each pool was last frame, for the lag trail. One per shown pool.
        static readonly Color[] GhostCol =
        {
            new Color(0.86f, 0.58f, 0.48f, 0.55f), // health
            new Color(0.90f, 0.78f, 0.52f, 0.50f), // stamina
            new Color(0.58f, 0.70f, 0.92f, 0.50f), // eitr
        };
        /// <summary>
        /// -1 means no value yet, so the first call takes the current value directly.
        /// </summary>
        static readonly float[] s_ghost = { -1, -1, -1 };
        /// <summary>
        /// Last call time per pool. It starts at 0, so the first dt hits the 0.25 clamp.
        /// </summary>
        static readonly float[] s_ghostAt = new float[3];

        // The trail jumps up with the value and eases down towards it when it drains
        static float Ghost(int i, float t)
        {
            float now = Time.unscaledTime;
            // Clamping dt means a long gap between draws moves the trail at most 1 -
            // e^(-0.25/0.15), about 81%, of the way instead of snapping it.
            float dt = Mathf.Clamp(now - s_ghostAt[i], 0.0f, 0.25f);
            s_ghostAt[i] = now;
            if (s_ghost[i] < t || s_ghost[i] < 0.0f)
            {
                s_ghost[i] = t;
            }
            else
            {
                // Frame-rate independent easing with a 0.15 s time constant. At 60 fps each frame
                // closes about 10.5% of the gap.
                s_ghost[i] = Mathf.Lerp(s_ghost[i], t, 1.0f - Mathf.Exp(-dt / 0.15f));
            }
            // Within 0.2% the trail snaps onto the value, and Bar stops drawing it.
            if (s_ghost[i] - t < 0.002f)
            {
                s_ghost[i] = t;
            }
            return s_ghost[i];
        }

        void LateUpdate()
        {
            // The kept-shown food slots follow the mod's ribbon when it hides the hud
            if (m_shownFood.Count > 0)
            {
                // Set every frame because the ribbon can hide the hud at any time. These groups
                // ignore their parents, so the vanilla hud's state doesn't reach them.
                float a = FefImgui.HudHidden ? 0.0f : 1.0f;
                foreach (CanvasGroup g in m_shownFood)
                {
                    if (g != null && g.alpha != a)
                    {
                        g.alpha = a;
                    }
                }
            }

            bool wantHide = On && Player.m_localPlayer != null && Hud.instance != null;
            // A new Hud instance means the stored CanvasGroups belong to the old one, so
            // everything is rebuilt.
            bool rebuild = Hud.instance != m_hud;
            if (wantHide == m_hiding && !rebuild)
            {
                // When settled, still reasserting alphas each frame isn't needed; skip almost all work
                if (!wantHide || m_hidden.Count > 0) return;
            }
            m_hiding = wantHide;
            m_hud = Hud.instance;

            // Every pass starts from the vanilla state with both lists empty, so groups from a
            // previous hud never linger.
            Restore();
            if (!wantHide) return;

            Hud h = Hud.instance;

            // Hide the vanilla health, stamina and eitr bars
            foreach (RectTransform rt in new RectTransform[] { h.m_healthBarRoot, h.m_staminaBar2Root, h.m_eitrBarRoot })
            {
                if (rt == null) continue;
                CanvasGroup cg = rt.GetComponent<CanvasGroup>() ?? rt.gameObject.AddComponent<CanvasGroup>();
                cg.alpha = 0;
                // Stops the invisible bars from catching clicks.
                cg.blocksRaycasts = false;
                if (!m_hidden.Contains(cg)) m_hidden.Add(cg);
            }

            // A failure here only affects the food slots. The bars stay hidden and the message is
            // logged.
            try
            {
                for (int i = 0; i < 3; i++)
                {
                    RectTransform slot = FoodSlot(h, i);
                    // keep a food slot that sits under a hidden bar readable
                    if (slot != null && UnderHidden(slot)) KeepShown(slot);
                    // The food timer can sit outside its slot. When it is inside the slot, keeping
                    // the slot shown already covers it.
                    Transform ft = h.m_foodTime != null && i < h.m_foodTime.Length && h.m_foodTime[i] != null ? h.m_foodTime[i].transform : null;
                    if (ft != null && (slot == null || !ft.IsChildOf(slot)) && UnderHidden(ft)) KeepShown(ft);
                }
            }
            catch (Exception e)
            {
                Logger.LogWarning("[FEF hud] food slots: " + e.Message);
            }
        }

        void Restore()
        {
            foreach (CanvasGroup cg in m_hidden)
            {
                if (cg != null) { cg.alpha = 1; cg.blocksRaycasts = true; }
            }
            m_hidden.Clear();
            foreach (CanvasGroup cg in m_shownFood)
            {
                // Lets the slot follow its bar root's group again.
                if (cg != null) { cg.ignoreParentGroups = false; cg.alpha = 1; }
            }
            m_shownFood.Clear();
        }

        // Is this transform under one of the hidden bar roots?
        bool UnderHidden(Transform t)
        {
            foreach (CanvasGroup cg in m_hidden)
            {
                // IsChildOf is also true for the transform itself.
                if (cg != null && t.IsChildOf(cg.transform)) return true;
            }
            return false;
        }

        // Give something under a hidden bar its own CanvasGroup that ignores the group above it
        void KeepShown(Transform t)
        {
            CanvasGroup cg = t.GetComponent<CanvasGroup>() ?? t.gameObject.AddComponent<CanvasGroup>();
            // This group then ignores the settings of every CanvasGroup above it, including the
            // hidden bar's alpha of 0.
            cg.ignoreParentGroups = true;
            cg.alpha = 1;
            if (!m_shownFood.Contains(cg)) m_shownFood.Add(cg);
        }

        // The rect a food slot lives in: the icon's parent if it's a slot of its own, else the icon.
        public static RectTransform FoodSlot(Hud hud, int i)
        {
            // Null means the slot can't be used. Callers treat it as missing.
            if (hud == null || hud.m_foodIcons == null || i >= hud.m_foodIcons.Length || hud.m_foodIcons[i] == null) return null;
            RectTransform icon = hud.m_foodIcons[i].rectTransform;
            RectTransform root = icon.parent as RectTransform;

            // A root shared with health, stamina, eitr, the whole HUD, another slot, or one much
            // larger than the icon can't be aligned to
            bool shared = root == null || root == hud.m_foodBarRoot || root == hud.m_healthBarRoot
                || root == hud.m_staminaBar2Root || root == hud.m_eitrBarRoot
                || hud.m_rootObject != null && root == hud.m_rootObject.transform;
            if (!shared)
            {
                for (int i2 = 0; i2 < hud.m_foodIcons.Length; i2++)
                {
                    if (i2 != i && hud.m_foodIcons[i2] != null
                        && hud.m_foodIcons[i2].transform.IsChildOf(root)) { shared = true; break; }
                }
            }
            if (!shared)
            {
                Rect rr = root.rect, ir = icon.rect;
                // A 40 px icon inside a parent over 100 px wide or tall counts as shared. An icon
                // with no width skips this size test.
                if (ir.width > 1 && (rr.width > ir.width * 2.5f || rr.height > ir.height * 2.5f)) shared = true;
            }
            return shared ? icon : root;
        }

        /// <summary>
        /// Reused on every call so nothing is allocated per frame. Results are copied out before
        /// returning.
        /// </summary>
        static readonly Vector3[] s_c = new Vector3[4];
        static readonly Rect[] s_tmp = new Rect[3];
        static readonly Rect[] s_bandSlots = new Rect[3];
        static readonly Rect[] s_slots = new Rect[3];

        // A RectTransform's rect in GUI pixels
        static Rect GuiRect(RectTransform rt)
        {
            rt.GetWorldCorners(s_c);
            // Corners go bottom-left, top-left, top-right. Their y runs up while GUI y runs down
            // from the top, hence the subtraction from Screen.height.
            return Rect.MinMaxRect(s_c[0].x, Screen.height - s_c[1].y, s_c[2].x, Screen.height - s_c[0].y);
        }

        // The food slots measured as GUI pixels: icon rects ordered as a column, top to bottom
        public static bool FoodSlots(Rect[] outRects, out string why)
        {
            why = "";
            Hud h = Hud.instance;
            if (h == null || h.m_foodIcons == null || h.m_foodIcons.Length < 3) { why = "no vanilla food slots"; return false; }
            for (int i = 0; i < 3; i++)
            {
                RectTransform cell = FoodSlot(h, i);
                if (cell == null) { why = "food slot " + (i + 1) + " missing"; return false; }
                Rect r = GuiRect(cell);
                if (r.width < 4 || r.height < 4) { why = "food slot " + (i + 1) + " has no size"; return false; }
                s_tmp[i] = r;
            }
            // Sorted by GUI y so index 0 is the topmost slot, whatever order the icons are in.
            Array.Sort(s_tmp, (a, b) => a.center.y.CompareTo(b.center.y));
            for (int i = 1; i < 3; i++)
            {
                if (s_tmp[i].center.y - s_tmp[i - 1].center.y < s_tmp[i].height * 0.5f) { why = "food slots aren't a column"; return false; }
                if (Mathf.Abs(s_tmp[i].center.x - s_tmp[0].center.x) > s_tmp[0].width) { why = "food slots aren't a column"; return false; }
            }
            // outRects is written only on success.
            for (int i = 0; i < 3; i++) outRects[i] = s_tmp[i];
            return true;
        }

        // The bounds of the food column in GUI pixels, for the level readout
        public static bool LevelBand(out Rect band)
        {
            band = default;
            if (!On || Hud.instance == null || Hud.instance.m_userHidden) return false;
            try
            {
                string why;
                if (!FoodSlots(s_bandSlots, out why)) return false;
                band = Rect.MinMaxRect(s_bandSlots[0].xMin, s_bandSlots[0].yMin, s_bandSlots[2].xMax, s_bandSlots[2].yMax);
                // A band 8 px tall or less is treated as unreadable.
                return band.height > 8;
            }
            catch { return false; }
        }

        // Does this hud element sit over the frame? Elements with no size don't count.
        static bool Overlaps(Rect frame, RectTransform rt)
        {
            if (rt == null) return false;
            Rect e = GuiRect(rt);
            // A collapsed element with zero size never blocks placement.
            return e.width > 1 && e.height > 1 && frame.Overlaps(e);
        }

        public static Rect LastRect;
        /// <summary>
        /// -10 marks "not drawn recently". It is reset whenever the ribbon hides the hud.
        /// </summary>
        public static int LastFrame = -10;
        public static string Placement = "";
        public static string FallbackReason = "";
        public static bool Drawing;
        public static int SlotCount;
        public static readonly Rect[] SlotRects = new Rect[3];
        public static readonly Rect[] BarRects = new Rect[3];

        static GUIStyle s_val, s_valShadow, s_frame;

        static readonly Color Rim = new Color(0.47f, 0.36f, 0.21f, 0.95f);
        static readonly Color Outline = new Color(0.02f, 0.015f, 0.01f, 1f);
        static readonly Color TextCol = new Color(0.93f, 0.87f, 0.74f, 1f);
        /// <summary>
        /// The per-pool text is rebuilt only when the current or max value changes, so no string is
        /// allocated every frame.
        /// </summary>
        static readonly int[] s_txtA = { -1, -1, -1 };
        static readonly int[] s_txtB = { -1, -1, -1 };
        static readonly string[] s_txt = new string[3];

        void OnGUI()
        {
            Drawing = false;
            // Drawing is cleared on every event, so it is true only after a repaint that actually
            // drew.
            if (Event.current.type != EventType.Repaint) return;
            if (!On) return;
            Player p = Player.m_localPlayer;
            Hud h = Hud.instance;
            if (p == null || h == null || p.IsDead() || h.m_userHidden) return;
            // The large map is drawn below us, so the bars would read on top of it
            try { if (Minimap.instance != null && Minimap.instance.m_mode == Minimap.MapMode.Large) return; } catch { }
            try { if (Game.IsPaused()) return; } catch { }
            // The mod's ribbon owns the reading surface while it's up; this compact hud returns with it
            if (FefImgui.HudHidden) { LastFrame = -10; return; }
            FefImgui.Ensure();
            if (s_val == null)
            {
                s_val = new GUIStyle(FefImgui.Small) { fontSize = 14, alignment = TextAnchor.MiddleCenter,
                    wordWrap = false, fontStyle = FontStyle.Normal, clipping = TextClipping.Overflow,
                    padding = new RectOffset(0, 0, 0, 0), margin = new RectOffset(0, 0, 0, 0) };
                s_val.normal.textColor = TextCol;
                // Dark drop-shadow copy drawn under the text: keeps it legible over a bright fill
                s_valShadow = new GUIStyle(s_val);
                s_valShadow.normal.textColor = new Color(0, 0, 0, 0.85f);
                s_frame = new GUIStyle(FefImgui.Panel) { padding = new RectOffset(0, 0, 0, 0) };
                // Plain white pixel, tinted through GUI.color for solid rectangles.
                s_fill = new Texture2D(1, 1); s_fill.SetPixel(0, 0, Color.white); s_fill.Apply();
            }
            EnsureTextures();
            float S = FefImgui.Scale;
            float maxEitr = p.GetMaxEitr();
            int shown = maxEitr > 0.5f ? 3 : 2; // only show eitr when the character has any
            string why = "";
            Rect bar = FefHotbarHud.BarRect;

            for (int i = 0; i < 3; i++) BarRects[i] = default;
            try
            {
                Placement = "";
                if (FoodSlots(s_slots, out why))
                {
                    SlotCount = 3;
                    for (int i = 0; i < 3; i++) SlotRects[i] = s_slots[i];
                    // Sizes scale with S and round to whole pixels. At S = 2 that gives gap 36,
                    // pad 30 and offset 12.
                    float gap = Mathf.Round(18 * S);
                    float w = Mathf.Round(15 * S);
                    float d = Mathf.Round(6 * S);
                    float x = Mathf.Max(s_slots[0].xMax, Mathf.Max(s_slots[1].xMax, s_slots[2].xMax)) + d;
                    float y0 = s_slots[0].yMin - w;
                    // With only two pools the frame ends below the second slot.
                    float y1 = s_slots[shown - 1].yMax + w;
                    FramePadY = w;
                    float fw = Mathf.Round(300 * S);
                    // Shrinks only when the action bar shares the frame's height. At S = 1 with x
                    // = 200 and the bar at 500, fw = min(300, 500 - 10 - 200 - 36) = 254.
                    if (bar.width > 10 && bar.yMax > y0 && bar.yMin < y1) fw = Mathf.Min(fw, bar.xMin - Mathf.Round(10 * S) - x - gap * 2);
                    fw = Mathf.Min(fw, Screen.width - 8 - x - gap * 2);
                    LastRect = Rect.MinMaxRect(x, y0, x + fw + gap * 2, y1);
                    // Bars narrower than 90 units fall back to the floating panel.
                    if (fw < 90 * S) why = "no room before the action bar";
                    else if (LastRect.yMax > Screen.height + 1 || LastRect.yMin < 0) why = "off screen";
                    else if (Minimap.instance != null && Minimap.instance.m_smallRoot != null
                        && Overlaps(LastRect, Minimap.instance.m_smallRoot.transform as RectTransform)) why = "the minimap is there";
                    else
                    {
                        Placement = "food";
                        for (int i = 0; i < shown; i++)
                        {
                            float th = Mathf.Round(s_slots[i].height * BarOfSlot);
                            // Each bar is centred on its slot's centre line.
                            BarRects[i] = new Rect(x + gap, Mathf.Round(s_slots[i].center.y - th * 0.5f), fw, th);
                        }
                    }
                }
                else SlotCount = 0;
            }
            catch (Exception e) { why = e.Message; Placement = ""; }
            FallbackReason = Placement == "food" ? "" : why;

            if (Placement != "food")
            {
                Placement = "bar";
                // Food slots can't be read or are in the wrong place: a floating panel next to the action bar
                float w2 = 336f, hh = shown * 17f + (shown - 1) * 4f;
                float total = hh + 36f;
                float px, py;
                if (bar.width > 10)
                {
                    // Sits left of the action bar with bottoms aligned. The bar's rect is in
                    // pixels, hence the division by S.
                    px = (bar.x / S) - w2 - 12;
                    py = (bar.yMax / S) - total;
                    // With no room on the left, the panel goes above the bar, left-aligned, 8
                    // units up.
                    if (px < 8) { px = bar.x / S; py = (bar.y / S) - total - 8; }
                }
                else
                {
                    px = (FefImgui.W - w2) * 0.5f;
                    py = FefImgui.H - total - 24f;
                }
                LastRect = new Rect(px * S, py * S, w2 * S, total * S);
                // Rows are 21 apart, a 17 bar plus a 4 gap. 300 wide leaves 18 on each side of
                // 336.
                for (int i = 0; i < shown; i++) BarRects[i] = new Rect((px + 18) * S, (py + 18 + i * 21) * S, 300 * S, 17 * S);
            }

            LastFrame = Time.frameCount;
            // Drawing happens in scaled units, which is why rects go through U. The finally block
            // restores the matrix even if drawing throws.
            Matrix4x4 saved = FefImgui.Begin();
            try
            {
                // Label size derives from bar height so the counts read as part of the gauge
                int fs = Mathf.Clamp(Mathf.RoundToInt(BarRects[0].height / S * 0.6f), 10, 24);
                if (s_val.fontSize != fs) { s_val.fontSize = fs; s_valShadow.fontSize = fs; }
                GUI.Box(new Rect(LastRect.x / S, LastRect.y / S, LastRect.width / S, LastRect.height / S), GUIContent.none, s_frame);

                // Max values are floored at 1 to avoid dividing by zero. Eitr is drawn only when
                // its max exceeds 0.5.
                float hp = p.GetHealth(), maxHp = Mathf.Max(1, p.GetMaxHealth());
                Bar(0, U(BarRects[0], S), hp / maxHp, s_hpTex, hp / maxHp < 0.25f ? s_hpLowTex : null,
                    Txt(0, Mathf.CeilToInt(hp), Mathf.CeilToInt(maxHp)), S);
                float st = p.GetStamina(), maxSt = Mathf.Max(1, p.GetMaxStamina());
                Bar(1, U(BarRects[1], S), st / maxSt, s_stTex, null, Txt(1, Mathf.CeilToInt(st), Mathf.CeilToInt(maxSt)), S);
                if (shown == 3)
                {
                    float ei = p.GetEitr();
                    Bar(2, U(BarRects[2], S), ei / maxEitr, s_eiTex, null, Txt(2, Mathf.CeilToInt(ei), Mathf.CeilToInt(maxEitr)), S);
                }
                Drawing = true;
            }
            finally { FefImgui.End(saved); }
        }

        static Rect U(Rect px, float s) => new Rect(px.x / s, px.y / s, px.width / s, px.height / s);

        static Texture2D s_fill;
        static Texture2D s_track;
        static Texture2D s_hpTex, s_hpLowTex, s_stTex, s_eiTex;
        static string Txt(int i, int a, int b)
        {
            if (s_txtA[i] != a || s_txtB[i] != b || s_txt[i] == null) { s_txtA[i] = a; s_txtB[i] = b; s_txt[i] = a + " / " + b; }
            return s_txt[i];
        }

        // A bordered bar: wood rim, dark outline, dark track, the lag trail of what was just lost,
        // the colour fill with a lighter top line and a darker bottom line, and the value text.
        static void Bar(int i, Rect r, float t, Texture2D fill, Texture2D low, string text, float s)
        {
            t = Mathf.Clamp01(t);
            // At S = 2, one = 0.5 units, which is one screen pixel. The Max guards against
            // dividing by zero.
            float one = 1f / Mathf.Max(0.01f, s); // 1 visual pixel in free-pixel space
            Color was = GUI.color;
            GUI.color = Rim;
            // Rim 2 px out, outline 1 px out drawn over it, leaving a 1 px rim ring. The fill is
            // inset another pixel.
            GUI.DrawTexture(new Rect(r.x - 2 * one, r.y - 2 * one, r.width + 4 * one, r.height + 4 * one), s_fill);
            GUI.color = Outline;
            GUI.DrawTexture(new Rect(r.x - one, r.y - one, r.width + 2 * one, r.height + 2 * one), s_fill);
            GUI.color = Color.white;
            GUI.DrawTexture(r, s_track);
            Rect inner = new Rect(r.x + one, r.y + one, r.width - 2 * one, r.height - 2 * one);
            // Lag trail: the stretch the value has just lost stays visible until the trail catches up
            float g = Ghost(i, t);
            // Ghost must run once per repaint per pool for its timing to hold. The trail covers
            // only the stretch from t up to g.
            if (g > t + 0.001f) { GUI.color = GhostCol[i]; GUI.DrawTexture(new Rect(inner.x + inner.width * t, inner.y, inner.width * (g - t), inner.height), s_fill); }
            if (t > 0)
            {
                Rect fr = new Rect(inner.x, inner.y, inner.width * t, inner.height);
                GUI.color = Color.white;
                GUI.DrawTexture(fr, fill);
                if (low != null)
                {
                    // pulsing overlay, only when low
                    GUI.color = new Color(1, 1, 1, 0.35f + 0.35f * Mathf.Sin(Time.unscaledTime * 4f));
                    GUI.DrawTexture(fr, low);
                }
                GUI.color = new Color(1f, 0.95f, 0.85f, 0.22f);
                GUI.DrawTexture(new Rect(fr.x, fr.y, fr.width, one), s_fill);
                GUI.color = new Color(0f, 0f, 0f, 0.35f);
                GUI.DrawTexture(new Rect(fr.x, fr.yMax - one, fr.width, one), s_fill);
            }
            GUI.color = was;
            // The shadow is drawn first, one pixel down and right.
            GUI.Label(new Rect(r.x + one, r.y + one, r.width, r.height), text, s_valShadow);
            GUI.Label(r, text, s_val);
        }

    }

    // Poses the legs of riders seated on a mount: each thigh, shin and foot is aimed along
    // directions given in the rider's own axes.
    public static class FefRiderLegs
    {
        public static bool Enabled = true;
        public static string LastApplied = "";

        // Degrees: thigh pitch down, thigh splay out, shin tilt back from straight down, foot pitch down
        public static float[] DefaultLegs = { 62f, 22f, 25f, 15f };

        // Poses every player seated at this attach point of the mount
        public static void Apply(Character mount, Transform point)
        {
            if (!Enabled || mount == null || point == null) return;
            FefMountDef def = FefMount.Of(mount);
            // A mount's own angles replace the defaults. With fewer than four values nothing is
            // posed.
            float[] L = def != null && def.RiderLegs != null ? def.RiderLegs : DefaultLegs;
            if (L == null || L.Length < 4) return;
            foreach (Player p in Player.GetAllPlayers())
            {
                // Only players attached at this exact point are posed.
                if (p == null || !p.m_attached || p.m_attachPoint != point) continue;
                Animator an = p.m_animator != null ? p.m_animator : p.GetComponentInChildren<Animator>();
                // GetBoneTransform needs a humanoid avatar.
                if (an == null || !an.isHuman) continue;
                string was = Dirs(an, p.transform);
                Leg(an, HumanBodyBones.LeftUpperLeg, HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftFoot, -1f, p.transform, L);
                Leg(an, HumanBodyBones.RightUpperLeg, HumanBodyBones.RightLowerLeg, HumanBodyBones.RightFoot, 1f, p.transform, L);
                // Overwritten for each rider, so this describes the last one posed.
                LastApplied = "rider legs " + string.Join("/", Array.ConvertAll(L, x => x.ToString("0"))) + " on " + p.GetPlayerName() + " (" + (def != null ? def.Id : mount.name) + "); left leg in rider axes (x right, y up, z fwd) before " + was + " after " + Dirs(an, p.transform) + "; animator " + an.name + " of " + p.GetComponentsInChildren<Animator>(true).Length;
            }
        }

        // The left leg in rider axes (x right, y up, z forward)
        static string Dirs(Animator an, Transform root)
        {
            Transform th = an.GetBoneTransform(HumanBodyBones.LeftUpperLeg);
            Transform sh = an.GetBoneTransform(HumanBodyBones.LeftLowerLeg);
            Transform f = an.GetBoneTransform(HumanBodyBones.LeftFoot);
            if (th == null || sh == null || f == null) return "?";
            Vector3 ld = root.InverseTransformDirection((sh.position - th.position).normalized);
            Vector3 l2 = root.InverseTransformDirection((f.position - sh.position).normalized);
            return "thigh " + ld.ToString("0.00") + " shin " + l2.ToString("0.00");
        }

        // Aims thigh, shin and foot of one leg; side is -1 for the left leg and +1 for the right
        static void Leg(Animator an, HumanBodyBones thigh, HumanBodyBones shin, HumanBodyBones foot, float side, Transform root, float[] L)
        {
            Transform th = an.GetBoneTransform(thigh), sh = an.GetBoneTransform(shin), f = an.GetBoneTransform(foot);
            if (th == null || sh == null || f == null) return;
            float pd = L[0] * Mathf.Deg2Rad, pl = L[1] * Mathf.Deg2Rad, lo = L[2] * Mathf.Deg2Rad, td = L[3] * Mathf.Deg2Rad;
            // rider axes: x right, y up, z fwd
            Vector3 hip = root.TransformDirection(new Vector3(side * Mathf.Sin(pl), -Mathf.Sin(pd) * Mathf.Cos(pl), Mathf.Cos(pd) * Mathf.Cos(pl)));
            // The shin splays half as far as the thigh and is normalised after the mix.
            Vector3 shinDir = root.TransformDirection(new Vector3(side * Mathf.Sin(pl) * 0.5f, -Mathf.Cos(lo), -Mathf.Sin(lo)).normalized);
            // The thigh goes first because turning it moves the shin and foot. The shin's
            // direction is then measured afresh.
            Aim(th, sh.position - th.position, hip);
            Aim(sh, f.position - sh.position, shinDir);
            // the foot points from the ankle to the toes, pitched down
            Transform fixA = an.GetBoneTransform(side < 0 ? HumanBodyBones.LeftToes : HumanBodyBones.RightToes);
            // Without a toes bone the foot keeps its animated rotation.
            if (fixA != null)
                Aim(f, fixA.position - f.position, root.TransformDirection(new Vector3(0f, -Mathf.Sin(td), Mathf.Cos(td))));
        }

        static void Aim(Transform bone, Vector3 now, Vector3 want)
        {
            // Skipped when the two bones coincide, since there is no direction to turn.
            if (now.sqrMagnitude < 1e-8f) return;
            // Applies the smallest world-space rotation from the current direction to the wanted
            // one, on top of the bone's rotation.
            bone.rotation = Quaternion.FromToRotation(now.normalized, want.normalized) * bone.rotation;
        }
    }
}
