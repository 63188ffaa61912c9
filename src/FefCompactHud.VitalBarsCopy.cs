using System;
using System.Collections.Generic;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace;

/// <summary>
/// A more compact health / stamina / eitr HUD.
///
/// The vanilla bar rows are hidden, and the bars are drawn next to the vanilla food column.
/// The food icons and their timers are kept visible even though their parent rows are
/// faded out. If the food column cannot be used, the bars fall back to a panel beside the
/// action bar, or to the bottom middle of the screen.
/// </summary>
public class FefCompactHud : MonoBehaviour
{
    private bool m_hiding;
    private Hud m_hud;

    public static Rect LastRect;
    public static bool Drawing;
    public static int SlotCount;
    public static float FramePadY;

    private static GUIStyle s_val;
    private static GUIStyle s_valShadow;
    private static GUIStyle s_frame;
    private static Texture2D s_fill;
    private static Texture2D s_track;
    private static Texture2D s_hpTex;
    private static Texture2D s_hpLowTex;
    private static Texture2D s_stTex;
    private static Texture2D s_eiTex;

    // --- hiding the vanilla rows ------------------------------------------------------------

    void Awake()
    {
        // No GUILayout anywhere in this HUD.
        useGUILayout = false;
    }

    private readonly List<CanvasGroup> m_hidden = new List<CanvasGroup>();
    private readonly List<CanvasGroup> m_shownFood = new List<CanvasGroup>();

    private static bool On => FefRibbon.CompactHud == null || FefRibbon.CompactHud.Value;

    void LateUpdate()
    {
        bool want = On && Player.m_localPlayer != null && Hud.instance != null;
        bool sameHud = m_hud == Hud.instance;
        // Skip only when nothing changed: same wanted state, same Hud instance, and when hiding,
        // rows were actually found. An empty m_hidden while hiding means the rows were not ready
        // yet, so it retries every frame until they are.
        if (want == m_hiding && sameHud && (!want || m_hidden.Count > 0))
        {
            return;
        }
        m_hiding = want;
        m_hud = Hud.instance;
        // Always undo the previous pass first, so rows of an old Hud instance get their alpha back
        // and no CanvasGroup is left faded twice or listed twice.
        Restore();
        if (!want)
        {
            return;
        }

        var hud = Hud.instance;
        RectTransform[] rows = { hud.m_healthBarRoot, hud.m_staminaBar2Root, hud.m_eitrBarRoot };
        foreach (var row in rows)
        {
            if (row == null)
            {
                continue;
            }
            // Reuses a CanvasGroup already on the row, so Restore later puts alpha and raycasts
            // back on that same component.
            var cg = row.GetComponent<CanvasGroup>() ?? row.gameObject.AddComponent<CanvasGroup>();
            cg.alpha = 0f;
            cg.blocksRaycasts = false;
            if (!m_hidden.Contains(cg))
            {
                m_hidden.Add(cg);
            }
        }

        // The food icons and their timer readouts may live under a row that has just been
        // faded out, so they get a CanvasGroup that ignores its parent's alpha.
        try
        {
            for (int i = 0; i < 3; i++)
            {
                var icon = FoodSlot(hud, i);
                if (icon != null && UnderHidden(icon))
                {
                    KeepShown(icon);
                }
                // m_foodTime may be null or shorter than three; either case yields no timer
                // transform.
                var time = hud.m_foodTime != null && i < hud.m_foodTime.Length
                    ? hud.m_foodTime[i] != null ? hud.m_foodTime[i].transform : null : null;
                // A timer that sits under its icon is already covered by the icon's group; only a
                // timer outside it needs its own.
                if (time != null && (icon == null || !time.IsChildOf(icon)) && UnderHidden(time))
                {
                    KeepShown(time);
                }
            }
        }
        catch (Exception ex)
        {
            Jotunn.Logger.LogWarning("[FEF hud] food slots: " + ex.Message);
        }
    }

    /// <summary>
    /// Puts every faded row back to alpha 1 with raycasts on, and lets kept-shown food parts follow
    /// their parents again. Destroyed components come back as null and are skipped.
    /// </summary>
    private void Restore()
    {
        foreach (var cg in m_hidden)
        {
            if (cg != null)
            {
                cg.alpha = 1f;
                cg.blocksRaycasts = true;
            }
        }
        m_hidden.Clear();
        foreach (var cg in m_shownFood)
        {
            if (cg != null)
            {
                cg.ignoreParentGroups = false;
            }
        }
        m_shownFood.Clear();
    }

    private bool UnderHidden(Transform t)
    {
        foreach (var cg in m_hidden)
        {
            if (cg != null && t.IsChildOf(cg.transform))
            {
                return true;
            }
        }
        return false;
    }

    private void KeepShown(Transform t)
    {
        // ignoreParentGroups makes this group drop the alpha of the faded row above it; alpha is
        // forced to 1 in case the group already existed with another value.
        var cg = t.GetComponent<CanvasGroup>() ?? t.gameObject.AddComponent<CanvasGroup>();
        cg.ignoreParentGroups = true;
        cg.alpha = 1f;
        if (!m_shownFood.Contains(cg))
        {
            m_shownFood.Add(cg);
        }
    }

    // The transform that stands for food slot i: the icon's own parent when that parent holds
    // only this icon and is not much bigger than it, otherwise the icon itself.
    public static RectTransform FoodSlot(Hud hud, int i)
    {
        if (hud == null || hud.m_foodIcons == null || i >= hud.m_foodIcons.Length || hud.m_foodIcons[i] == null)
        {
            return null;
        }
        RectTransform icon = hud.m_foodIcons[i].rectTransform;
        RectTransform parent = icon.parent as RectTransform;
        // These parents are shared containers (the whole food bar, a bar row, the HUD root), so
        // the icon alone stands for the slot.
        if (parent == null || parent == hud.m_foodBarRoot || parent == hud.m_healthBarRoot ||
            parent == hud.m_staminaBar2Root || parent == hud.m_eitrBarRoot ||
            (hud.m_rootObject != null && parent == hud.m_rootObject.transform))
        {
            return icon;
        }
        // A parent holding another food icon is shared by several slots and cannot stand for just
        // this one.
        for (int j = 0; j < hud.m_foodIcons.Length; j++)
        {
            if (j != i && hud.m_foodIcons[j] != null && hud.m_foodIcons[j].transform.IsChildOf(parent))
            {
                return icon;
            }
        }
        Rect parentRect = parent.rect;
        Rect iconRect = icon.rect;
        // The 2.5x test keeps a wide or tall wrapper from being taken for the slot; for example a
        // 40 px icon under a 120 px parent returns the icon. Widths of 1 px or less are not
        // trusted, so the parent is used.
        if (iconRect.width > 1f &&
            (parentRect.width > iconRect.width * 2.5f || parentRect.height > iconRect.height * 2.5f))
        {
            return icon;
        }
        return parent;
    }

    // A RectTransform's world corners as a GUI-space rect (y down).
    private static Rect GuiRect(RectTransform rt)
    {
        rt.GetWorldCorners(s_c);
        // World corners run bottom-left, top-left, top-right, bottom-right with y up; flipping
        // against Screen.height gives GUI y-down, so corner 1 sets yMin and corner 0 sets yMax.
        return Rect.MinMaxRect(s_c[0].x, Screen.height - s_c[1].y, s_c[2].x, Screen.height - s_c[0].y);
    }

    // The three food slots, top to bottom, in GUI space - or false and why not.
    public static bool FoodSlots(Rect[] outRects, out string why)
    {
        why = "";
        Hud hud = Hud.instance;
        if (hud == null || hud.m_foodIcons == null || hud.m_foodIcons.Length < 3)
        {
            why = "no vanilla food slots";
            return false;
        }
        for (int i = 0; i < 3; i++)
        {
            RectTransform slot = FoodSlot(hud, i);
            if (slot == null)
            {
                why = "food slot " + (i + 1) + " missing";
                return false;
            }
            Rect r = GuiRect(slot);
            if (r.width < 4f || r.height < 4f)
            {
                why = "food slot " + (i + 1) + " has no size";
                return false;
            }
            s_tmp[i] = r;
        }
        // Sorting by centre y makes index 0 the top slot whatever order the icons are stored in.
        Array.Sort(s_tmp, (a, b) => a.center.y.CompareTo(b.center.y));
        for (int i = 1; i < 3; i++)
        {
            // Neighbouring slots must be at least half a slot height apart vertically and within
            // one slot width of the top slot horizontally; otherwise they overlap or sit in a row
            // and the bars cannot line up with them.
            if (s_tmp[i].center.y - s_tmp[i - 1].center.y < s_tmp[i].height * 0.5f)
            {
                why = "food slots aren't a column";
                return false;
            }
            if (Mathf.Abs(s_tmp[i].center.x - s_tmp[0].center.x) > s_tmp[0].width)
            {
                why = "food slots aren't a column";
                return false;
            }
        }
        for (int i = 0; i < 3; i++)
        {
            outRects[i] = s_tmp[i];
        }
        return true;
    }

    // The rect the food column covers, for other HUD parts that place themselves by it.
    public static bool LevelBand(out Rect band)
    {
        band = default;
        // Reports no band while the HUD is off or user-hidden, so other parts don't place
        // themselves around a column that isn't drawn.
        if (!On || Hud.instance == null || Hud.instance.m_userHidden)
        {
            return false;
        }
        try
        {
            if (!FoodSlots(s_bandSlots, out _))
            {
                return false;
            }
            // Spans from the top slot's top-left to the bottom slot's bottom-right, using the
            // sorted order from FoodSlots.
            band = Rect.MinMaxRect(s_bandSlots[0].xMin, s_bandSlots[0].yMin, s_bandSlots[2].xMax, s_bandSlots[2].yMax);
            return band.height > 8f;
        }
        catch
        {
            return false;
        }
    }

    private static bool Overlaps(Rect frame, RectTransform rt)
    {
        if (rt == null)
        {
            return false;
        }
        Rect r = GuiRect(rt);
        return r.width > 1f && r.height > 1f && frame.Overlaps(r);
    }

    private static Color Hex(int rgb)
    {
        // Reads 0xRRGGBB into an opaque colour; for example 0xFF8000 gives (1, 0.502, 0, 1).
        return new Color(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f, 1f);
    }

    // A 1x32 vertical gradient, optionally darkened towards the top.
    private static Texture2D Gradient(Color top, Color bottom, float shadowTop = 0f)
    {
        var tex = new Texture2D(1, 32, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear,
            hideFlags = HideFlags.HideAndDontSave,
        };
        for (int y = 0; y < 32; y++)
        {
            // Row 0 is the bottom and row 31 the top, so k runs 0 to 1 upward.
            float k = y / 31f;
            Color c = Color.Lerp(bottom, top, k);
            if (shadowTop > 0f && k > 0.7f)
            {
                // Only the top 30% darkens: at the top row k = 1, so with shadowTop 0.8 the colour
                // is 80% of the way to black.
                c = Color.Lerp(c, Color.black, (k - 0.7f) / 0.3f * shadowTop);
            }
            tex.SetPixel(0, y, c);
        }
        tex.Apply();
        return tex;
    }

    private static void EnsureTextures()
    {
        // All the gradients are made together, so one check of s_track is enough.
        if (s_track != null)
        {
            return;
        }
        s_track = Gradient(new Color(0.07f, 0.06f, 0.05f, 0.92f), new Color(0.03f, 0.025f, 0.02f, 0.92f), 0.8f);
        s_hpTex = Gradient(Hex(0x8C1D17), Hex(0x5E110D));
        s_hpLowTex = Gradient(Hex(0xB3261E), Hex(0x7A1610));
        s_stTex = Gradient(Hex(0xB98A2C), Hex(0x7A5A17));
        s_eiTex = Gradient(Hex(0x2F5AA8), Hex(0x1B3567));
    }

    public static int LastFrame = -10;
    public static string Placement = "";
    public static string FallbackReason = "";

    // The food slots, top to bottom, in GUI pixels, as last read.
    public static readonly Rect[] SlotRects = new Rect[3];

    // Where the health / stamina / eitr ribbons sit, in GUI pixels.
    public static readonly Rect[] BarRects = new Rect[3];
    private static readonly Vector3[] s_c = new Vector3[4];
    private static readonly Rect[] s_tmp = new Rect[3];
    private static readonly Rect[] s_bandSlots = new Rect[3];

    // Height of a bar as a share of a food slot's height.
    public const float BarOfSlot = 0.72f;

    private static readonly Color Rim = new Color(0.47f, 0.36f, 0.21f, 0.95f);
    private static readonly Color Outline = new Color(0.02f, 0.015f, 0.01f, 1f);
    private static readonly Color TextCol = new Color(0.93f, 0.87f, 0.74f, 1f);

    // Health, stamina, eitr.
    private static readonly Color[] GhostCol = {
        new Color(0.86f, 0.58f, 0.48f, 0.55f),
        new Color(0.9f, 0.78f, 0.52f, 0.5f),
        new Color(0.58f, 0.7f, 0.92f, 0.5f),
    };

    // The last value we showed (0-1) per bar: what the fill is catching up to while it lags
    // behind a drain
    private static readonly float[] s_ghost = { -1f, -1f, -1f };
    private static readonly float[] s_ghostAt = new float[3];

    private static readonly Rect[] s_slots = new Rect[3];
    private static readonly int[] s_txtA = { -1, -1, -1 };
    private static readonly int[] s_txtB = { -1, -1, -1 };
    private static readonly string[] s_txt = { null, null, null };

    private static float Ghost(int i, float t)
    {
        float now = Time.unscaledTime;
        // dt is capped at 0.25 s so a long gap between draws doesn't snap the ghost straight down.
        float dt = Mathf.Clamp(now - s_ghostAt[i], 0f, 0.25f);
        s_ghostAt[i] = now;
        // A rise, or the first call (ghost -1), jumps right to the value; only a drop lags behind.
        if (s_ghost[i] < t || s_ghost[i] < 0f)
        {
            s_ghost[i] = t;
        }
        else
        {
            // Exponential catch-up with a 0.15 s time constant: after 0.15 s about 63% of the gap
            // is closed, whatever the frame rate.
            s_ghost[i] = Mathf.Lerp(s_ghost[i], t, 1f - Mathf.Exp(-dt / 0.15f));
        }
        // Snaps once within 0.002 so the ghost ends exactly at t instead of creeping toward it for
        // ever.
        if (s_ghost[i] - t < 0.002f)
        {
            s_ghost[i] = t;
        }
        return s_ghost[i];
    }

    void OnGUI()
    {
        // Cleared first so every early return below leaves Drawing false for this frame.
        Drawing = false;
        // Layout and input events are skipped; bars draw only on Repaint, so the ghost timers move
        // once per painted frame.
        if (Event.current.type != EventType.Repaint || !On)
        {
            return;
        }
        Player p = Player.m_localPlayer;
        Hud hud = Hud.instance;
        if (p == null || hud == null || p.IsDead() || hud.m_userHidden)
        {
            return;
        }
        // The big map covers the screen and the vanilla HUD is hidden behind it.
        try
        {
            Minimap mm = Minimap.instance;
            if (mm != null && mm.m_mode == Minimap.MapMode.Large)
            {
                return;
            }
        }
        catch
        {
        }
        try
        {
            if (Game.IsPaused())
            {
                return;
            }
        }
        catch
        {
            // ignored
        }

        FefImgui.Ensure();
        if (s_val == null)
        {
            s_val = new GUIStyle(FefImgui.Small)
            {
                fontSize = 14,
                alignment = TextAnchor.MiddleCenter,
                wordWrap = false,
                fontStyle = FontStyle.Normal,
                clipping = TextClipping.Overflow,
                padding = new RectOffset(0, 0, 0, 0),
                margin = new RectOffset(0, 0, 0, 0),
            };
            s_val.normal.textColor = TextCol;
            s_valShadow = new GUIStyle(s_val);
            s_valShadow.normal.textColor = new Color(0, 0, 0, 0.85f);
            s_frame = new GUIStyle(FefImgui.Panel) { padding = new RectOffset(0, 0, 0, 0) };
            s_fill = new Texture2D(1, 1);
            s_fill.SetPixel(0, 0, Color.white);
            s_fill.Apply();
        }
        EnsureTextures();

        float s = FefImgui.Scale;
        float maxEitr = p.GetMaxEitr();
        // Eitr gets a bar only when the player has any; a max of 0.5 or less counts as none.
        int barCount = maxEitr > 0.5f ? 3 : 2;
        Rect actionBar = FefHotbarHud.BarRect;

        for (int i = 0; i < 3; i++)
        {
            BarRects[i] = default;
        }
        Rect frame = default;
        bool ok = false;
        string whyFallback = "";
        try
        {
            if (FoodSlots(s_slots, out whyFallback))
            {
                SlotCount = 3;
                for (int i = 0; i < 3; i++)
                {
                    SlotRects[i] = s_slots[i];
                }
                // Frame sizes are in screen pixels and scaled by s, rounded to whole pixels.
                float gap = Mathf.Round(18f * s);
                float top = Mathf.Round(15f * s);
                float side = Mathf.Round(6f * s);

                float left = Mathf.Max(s_slots[0].xMax, Mathf.Max(s_slots[1].xMax, s_slots[2].xMax)) + side;
                // The frame reaches top pixels above the first slot and below the last, and
                // FramePadY shares that margin.
                float barStart = s_slots[0].yMin - top;
                float barEnd = s_slots[2].yMax + top;
                FramePadY = top;

                // Capped at a fixed width, and kept clear of the action bar when it shares
                // the frame's rows.
                float width = Mathf.Round(300f * s);
                if (actionBar.width > 10f && actionBar.yMax > barStart && actionBar.yMin < barEnd)
                {
                    // When the action bar overlaps the frame's height, the width is cut so the
                    // frame ends 10 px (scaled) before it, counting the gap on both sides.
                    width = Mathf.Min(width, actionBar.xMin - Mathf.Round(10f * s) - left - gap * 2f);
                }
                width = Mathf.Min(width, Screen.width - 8f - left - gap * 2f);
                frame = Rect.MinMaxRect(left, barStart, left + width + gap * 2f, barEnd);
                // A bar under 90 px (scaled) is too narrow to read, so the panel falls back.
                if (width < 90f * s)
                {
                    whyFallback = "no room before the action bar";
                }
                else if (frame.yMax > Screen.height + 1f || frame.yMin < 0)
                {
                    whyFallback = "off screen";
                }
                else if (Minimap.instance != null && Minimap.instance.m_smallRoot != null &&
                         Overlaps(frame, Minimap.instance.m_smallRoot.transform as RectTransform))
                {
                    whyFallback = "the minimap is there";
                }
                else
                {
                    ok = true;
                    for (int i = 0; i < barCount; i++)
                    {
                        // Rounded to whole pixels at the source so a bar never lands on a
                        // half-pixel seam.
                        float h = Mathf.Round(s_slots[i].height * BarOfSlot);
                        BarRects[i] = new Rect(
                            left + gap,
                            Mathf.Round(s_slots[i].center.y - h * 0.5f),
                            width, h);
                    }
                }
            }
            else
            {
                SlotCount = 0;
            }
        }
        catch (Exception ex)
        {
            whyFallback = ex.Message;
            ok = false;
        }

        FallbackReason = ok ? "" : whyFallback;
        Placement = ok ? "food" : "bar";

        if (!ok)
        {
            // Fallback: a panel beside the action bar, or at the bottom middle of the screen.
            float w = 336f, h = barCount * 17f + (barCount - 1) * 4f + 36f;
            float x, y;
            if (actionBar.width > 10f)
            {
                // Left of the action bar, bottom-aligned with it
                x = actionBar.x / s - w - 12f;
                y = actionBar.yMax / s - h;
                // No room on the left: above the action bar, from its left edge.
                if (x < 8f)
                {
                    x = actionBar.x / s;
                    y = actionBar.y / s - h - 8f;
                }
            }
            else
            {
                x = (FefImgui.W - w) * 0.5f;
                y = FefImgui.H - h - 24f;
            }
            frame = new Rect(x * s, y * s, w * s, h * s);
            for (int i = 0; i < barCount; i++)
            {
                BarRects[i] = new Rect((x + 18f) * s, (y + 18f + i * 21f) * s, 300f * s, 17f * s);
            }
        }

        LastRect = frame;
        LastFrame = Time.frameCount;
        var saved = FefImgui.Begin();
        try
        {
            // Text a bit bigger than half the ribbon
            int fs = Mathf.Clamp(Mathf.RoundToInt(BarRects[0].height / s * 0.6f), 10, 24);
            if (s_val.fontSize != fs)
            {
                s_val.fontSize = fs;
                s_valShadow.fontSize = fs;
            }

            GUI.Box(new Rect(frame.x / s, frame.y / s, frame.width / s, frame.height / s),
                GUIContent.none, s_frame);

            float hp = p.GetHealth();
            // A max of at least 1 keeps the division finite if the game reports zero.
            float maxHp = Mathf.Max(1f, p.GetMaxHealth());
            // The pulse texture is passed only below 25% health; a null low means no pulse.
            Bar(0, U(BarRects[0], s), hp / maxHp, s_hpTex, hp / maxHp < 0.25f ? s_hpLowTex : null,
                Txt(0, Mathf.CeilToInt(hp), Mathf.CeilToInt(maxHp)), s);

            float st = p.GetStamina();
            float maxSt = Mathf.Max(1f, p.GetMaxStamina());
            Bar(1, U(BarRects[1], s), st / maxSt, s_stTex, null,
                Txt(1, Mathf.CeilToInt(st), Mathf.CeilToInt(maxSt)), s);

            if (barCount == 3)
            {
                float ei = p.GetEitr();
                // maxEitr is above 0.5 here, since barCount is 3 only then.
                Bar(2, U(BarRects[2], s), ei / maxEitr, s_eiTex, null,
                    Txt(2, Mathf.CeilToInt(ei), Mathf.CeilToInt(maxEitr)), s);
            }

            Drawing = true;
        }
        finally
        {
            // Always restores the GUI state FefImgui.Begin saved, even if drawing throws.
            FefImgui.End(saved);
        }
    }

    /// <summary>
    /// Turns a screen-pixel rect into the unscaled units drawn under FefImgui.Begin.
    /// </summary>
    private static Rect U(Rect px, float s)
    {
        return new Rect(px.x / s, px.y / s, px.width / s, px.height / s);
    }

    // "x / y" is only rebuilt when one of the numbers changes.
    private static string Txt(int i, int a, int b)
    {
        if (s_txtA[i] != a || s_txtB[i] != b || s_txt[i] == null)
        {
            s_txtA[i] = a;
            s_txtB[i] = b;
            // Repaints then reuse one string instead of building a new one every frame.
            s_txt[i] = a + " / " + b;
        }
        return s_txt[i];
    }

    private static void Bar(int i, Rect r, float t, Texture2D fill, Texture2D low, string text, float s)
    {
        t = Mathf.Clamp01(t);
        // one is a screen pixel in unscaled units, so rim and outline stay 2 px and 1 px at any
        // scale; s is kept at least 0.01 to avoid dividing by zero.
        float one = 1f / Mathf.Max(0.01f, s);
        Color was = GUI.color;

        // Rim, outline, then the track.
        GUI.color = Rim;
        // Each layer is drawn smaller than the one before, so the rim shows as a 1 px band outside
        // the 1 px outline.
        GUI.DrawTexture(new Rect(r.x - 2f * one, r.y - 2f * one, r.width + 4f * one, r.height + 4f * one), s_fill);
        GUI.color = Outline;
        GUI.DrawTexture(new Rect(r.x - one, r.y - one, r.width + 2f * one, r.height + 2f * one), s_fill);
        GUI.color = Color.white;
        GUI.DrawTexture(r, s_track);

        Rect inner = new Rect(r.x + one, r.y + one, r.width - 2f * one, r.height - 2f * one);

        // The ghost: what the fill is catching up to, so a taken hit reads as one instead
        // of a silent number change.
        float shown = Ghost(i, t);
        // The ghost band runs from the current fill edge to the old value, so it only shows while
        // a drop is catching up.
        if (shown > t + 0.001f)
        {
            GUI.color = GhostCol[i];
            GUI.DrawTexture(new Rect(inner.x + inner.width * t, inner.y,
                inner.width * (shown - t), inner.height), s_fill);
        }

        if (t > 0f)
        {
            Rect fillRect = new Rect(inner.x, inner.y, inner.width * t, inner.height);
            GUI.color = Color.white;
            GUI.DrawTexture(fillRect, fill);
            // Pulse over the fill when low
            if (low != null)
            {
                // Alpha swings between 0 and 0.7 about 0.64 times a second, since the sine runs at
                // 4 rad/s.
                GUI.color = new Color(1f, 1f, 1f, 0.35f + 0.35f * Mathf.Sin(Time.unscaledTime * 4f));
                GUI.DrawTexture(fillRect, low);
            }
            // Top highlight + bottom shade: what makes a fill read as depth rather than a
            // flat stripe.
            GUI.color = new Color(1f, 0.95f, 0.85f, 0.22f);
            GUI.DrawTexture(new Rect(fillRect.x, fillRect.y, fillRect.width, one), s_fill);
            GUI.color = new Color(0f, 0f, 0f, 0.35f);
            GUI.DrawTexture(new Rect(fillRect.x, fillRect.yMax - one, fillRect.width, one), s_fill);
        }

        // GUI.color is put back before the labels so the text colours come from the styles, and
        // callers get their colour back.
        GUI.color = was;
        // Text with a one-pixel shadow.
        GUI.Label(new Rect(r.x + one, r.y + one, r.width, r.height), text, s_valShadow);
        GUI.Label(r, text, s_val);
    }
}
