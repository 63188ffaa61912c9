/*
 * Shows a bestiary window built with Unity's immediate-mode GUI. It lists creatures by spawn
 * region, draws a portrait grid for the current tab, and shows a page for the selected creature.
 * Open and Close create a single persistent instance on first use and block game input while it is
 * open. OnGUI places the window in reference units, and Draw then lays out the tabs, the slain
 * count, the grid and the preview. On repaint events only, Draw records rects, ids and texts in
 * the public static Last* fields for other code to read. A creature counts as slain when its id
 * appears in the player's comma-separated "fef_bestiary" custom data.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace;

// -------------------------------------------------------------------------------------- window

public class FefBestiaryWindow : MonoBehaviour
{
    /// <summary>
    /// GUI.Window tells windows apart by this id, so any other window drawn with the same id would
    /// collide with this one.
    /// </summary>
    public const int WindowId = 6221059;
    // Order in which the region tabs are listed.
    public static readonly Heightmap.Biome[] Order =
    {
        Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp,
        Heightmap.Biome.Mountain, Heightmap.Biome.Plains, Heightmap.Biome.Mistlands,
        Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth, Heightmap.Biome.Ocean
    };
    /// <summary>Region shown right now.</summary>
    public static Heightmap.Biome Region => s_region;

    /// <summary>
    /// The single instance, created lazily by Ensure; IsOpen reports false while it is still null.
    /// </summary>
    private static FefBestiaryWindow s_inst;
    /// <summary>
    /// Static, so the chosen tab survives closing and reopening; Draw falls back to None when the
    /// region no longer has any shown creature.
    /// </summary>
    private static Heightmap.Biome s_region = Heightmap.Biome.None;   // None: every creature

    /// <summary>
    /// Update and OnGUI both return early while this is false.
    /// </summary>
    private bool m_open;
    /// <summary>
    /// SetRegion resets the grid scroll and Click resets the page scroll when the selection
    /// changes.
    /// </summary>
    private Vector2 m_gridScroll, m_infoScroll;
    // Window placement and the pixels the portraits were drawn at, kept from the last repaint pass.
    public static Rect LastWindowPx, LastTabsPx, LastGridPx, LastPreviewPx, LastPortraitPx;
    /// <summary>
    /// Filled only during repaint passes; the preview fields are cleared and refilled on each of
    /// those passes.
    /// </summary>
    public static string LastPreviewId, LastPreviewName, LastCountText;
    public static bool LastPreviewSilhouette;
    public static readonly List<string> LastGridIds = new List<string>();
    public static readonly List<string> LastTabNames = new List<string>();
    /// <summary>
    /// Stays at -1 until the first repaint of the window, then holds Time.frameCount of the latest
    /// one.
    /// </summary>
    public static int LastDrawFrame = -1;

    /// <summary>
    /// Built together by Styles, which treats a non-null s_win as meaning all of them exist.
    /// </summary>
    private static GUIStyle s_win, s_h, s_txt, s_small, s_btn, s_sel, s_name, s_hint, s_sub;

    public static bool IsOpen => s_inst != null && s_inst.m_open;

    /// <summary>
    /// The object is kept across scene loads, so one instance and its state (open flag, scroll,
    /// cache) last for the whole session.
    /// </summary>
    private static FefBestiaryWindow Ensure()
    {
        if (s_inst != null) return s_inst;
        var go = new GameObject("FefBestiaryWindow");
        DontDestroyOnLoad(go);
        s_inst = go.AddComponent<FefBestiaryWindow>();
        return s_inst;
    }

    public static void Open()
    {
        var w = Ensure();
        // Input is blocked only when the window goes from closed to open, so each BlockInput(true)
        // pairs with the single BlockInput(false) in Close, which is itself guarded by IsOpen.
        if (!w.m_open) GUIManager.BlockInput(true);
        w.m_open = true;
    }
    public static void Close()
    {
        if (!IsOpen) return;
        s_inst.m_open = false;
        GUIManager.BlockInput(false);
    }
    public static void Toggle() { if (IsOpen) Close(); else Open(); }

    private void Update()
    {
        if (!m_open) return;                // zero-cost when closed
        var p = Player.m_localPlayer;
        // Goes through Close rather than clearing the flag directly, so blocked input is released
        // as well.
        if (p == null || p.IsDead() || FefEscGuard.Pressed()) Close();
    }

    // ---------------------------------------------------------------- regions

    /// <summary>Whether a creature belongs on the given tab. Callable without a window open.</summary>
    public static bool In(FefMonsterDef d, Heightmap.Biome region)
        => region == Heightmap.Biome.None || (d.Biome & region) != 0;

    /// <summary>Regions that hold at least one shown creature, in a stable order.</summary>
    public static List<Heightmap.Biome> Regions()
    {
        // Regions ORs every shown creature's biome mask into one int. For example, a Meadows|Swamp
        // creature plus a BlackForest one sets three bits.
        var shown = FefPortraits.Shown();
        int present = 0;
        foreach (var d in shown) present |= (int)d.Biome;

        var list = new List<Heightmap.Biome>();
        // Known regions come first, in table order, which keeps the tab order stable whatever
        // order the creatures come in.
        foreach (var b in Order)
            if ((present & (int)b) != 0) list.Add(b);

        // Whatever is not in the table gets a plain tab rather than none at all.
        for (int i = 0; i < 31; i++)
        {
            // Checks bits 0 to 30 one by one and adds any set bit missing from Order, in ascending
            // bit order after the table entries.
            var b = (Heightmap.Biome)(1 << i);
            if ((present & (1 << i)) != 0 && !list.Contains(b)) list.Add(b);
        }
        return list;
    }

    /// <summary>
    /// A creature with several biome bits appears on each matching tab; None returns the whole
    /// shown list.
    /// </summary>
    public static List<FefMonsterDef> GridFor(Heightmap.Biome region)
        => FefPortraits.Shown().Where(d => In(d, region)).ToList();

    public static string RegionName(Heightmap.Biome b)
    {
        // None is the "All" tab, at index 0 of the tab strip.
        if (b == Heightmap.Biome.None) return FefLoc.L("All");
        string loc = null;
        // Asks the game's localization for "$biome_" plus the lower-cased enum name; any exception
        // is swallowed and the fallback below is used.
        try { loc = Localization.instance != null ? Localization.instance.Localize("$biome_" + b.ToString().ToLowerInvariant()) : null; }
        catch { }
        // A result starting with "[" or "$" is treated as untranslated, and so is an empty one.
        if (!string.IsNullOrEmpty(loc) && !loc.StartsWith("[") && !loc.StartsWith("$")) return loc;

        // Multi-word enum names get readable English keys; every other biome passes its enum name
        // to FefLoc.L.
        switch (b)
        {
            case Heightmap.Biome.BlackForest:  return FefLoc.L("Black Forest");
            case Heightmap.Biome.AshLands:     return FefLoc.L("Ashlands");
            case Heightmap.Biome.DeepNorth:    return FefLoc.L("Deep North");
            default:                            return FefLoc.L(b.ToString());
        }
    }

    /// <summary>"Where it is found" for one creature: every region it can spawn in, named.</summary>
    public static string WhereFound(FefMonsterDef d)
    {
        // Uses the same ordering as Regions: table entries first, then stray bits from 0 to 30.
        var names = new List<string>();
        foreach (var b in Order)
            if ((d.Biome & b) != 0) names.Add(RegionName(b));
        for (int i = 0; i < 31; i++)
        {
            var b = (Heightmap.Biome)(1 << i);
            if (((int)d.Biome & (1 << i)) != 0 && System.Array.IndexOf(Order, b) < 0) names.Add(RegionName(b));
        }
        // A creature with no biome bits at all reads "Unknown".
        return names.Count > 0 ? string.Join(", ", names.ToArray()) : FefLoc.L("Unknown");
    }

    /// <summary>
    /// Works without a window instance; the grid scroll is reset so a new tab starts at the top.
    /// </summary>
    public static void SetRegion(Heightmap.Biome b) { s_region = b; if (s_inst != null) s_inst.m_gridScroll = Vector2.zero; }

    // The page opens at the top, which is the name and its portrait.
    public static void Click(string id)
    {
        // Clicking the portrait that is already selected keeps the page's scroll position.
        if (FefPortraits.Selected != id && s_inst != null) s_inst.m_infoScroll = Vector2.zero;
        FefPortraits.Select(id);
        // A null id clears the selection without requesting any portrait.
        if (id != null) FefPortraits.Request(id, true);
    }

    // --------------------------------------------------------------- GUI

    private float m_k = 1f;   // device pixels per GUI unit, for converting rects back out

    /// <summary>
    /// Runs inside OnGUI because Unity only allows GUI.skin to be read there; the styles are built
    /// once and reused.
    /// </summary>
    private void Styles()
    {
        if (s_win != null) return;
        s_win  = new GUIStyle(GUI.skin.window) { fontSize = 22 };
        s_h    = new GUIStyle(GUI.skin.label) { fontSize = 22, fontStyle = FontStyle.Bold, wordWrap = true };
        s_h.normal.textColor = new Color(0.91f, 0.69f, 0.29f);
        s_sub  = new GUIStyle(GUI.skin.label) { fontSize = 16, fontStyle = FontStyle.Bold, wordWrap = true };
        s_sub.normal.textColor = new Color(0.91f, 0.69f, 0.29f);
        s_txt  = new GUIStyle(GUI.skin.label) { fontSize = 16, wordWrap = true };
        s_small = new GUIStyle(GUI.skin.label) { fontSize = 14, wordWrap = true };
        s_small.normal.textColor = new Color(0.8f, 0.8f, 0.8f);
        s_btn  = new GUIStyle(GUI.skin.button) { fontSize = 15, wordWrap = false };
        s_sel  = new GUIStyle(GUI.skin.button) { fontSize = 15, fontStyle = FontStyle.Bold, wordWrap = false };
        s_sel.normal.textColor = Color.yellow;
        s_name = new GUIStyle(s_small) { alignment = TextAnchor.UpperCenter, wordWrap = true };
        s_hint = new GUIStyle(s_txt) { alignment = TextAnchor.MiddleCenter };
        s_hint.normal.textColor = new Color(0.75f, 0.7f, 0.6f);
    }

    private readonly HashSet<string> m_known = new HashSet<string>();
    private string m_knownRaw;
    /// <summary>
    /// Known is called for every grid cell, so the parsed set is cached. It is rebuilt only when
    /// customData returns a different string object, compared by reference rather than by contents.
    /// A missing key gives null and an empty set, and empty items such as those from ",," are
    /// skipped.
    /// </summary>
    private bool Known(Player p, string id)
    {
        string raw = null;
        if (p?.m_customData != null) p.m_customData.TryGetValue("fef_bestiary", out raw);
        if (!ReferenceEquals(raw, m_knownRaw))
        {
            m_knownRaw = raw;
            m_known.Clear();
            if (!string.IsNullOrEmpty(raw))
                foreach (var s in raw.Split(',')) if (s.Length > 0) m_known.Add(s);
        }
        return m_known.Contains(id);
    }

    private void OnGUI()
    {
        // Nothing is drawn while the window is closed or while there is no local player.
        if (!m_open || Player.m_localPlayer == null) return;
        FefImguiSkin.Use();
        Styles();

        // The window is sized in design pixels and centred; while the ribbon is shown it takes the
        // ribbon's codex area instead.
        var saved = FefAccessibility.PushGui(out float refW, out float refH);
        // The window is at most 1180 by 720 units and always leaves 20 units of margin per side.
        // With refW 1920, w is 1180 and x is 370.
        float w = Mathf.Min(1180f, refW - 40f);
        float h = Mathf.Min(720f, refH - 40f);
        var placed = new Rect((refW - w) / 2f, (refH - h) / 2f, w, h);
        // m_k is device pixels per GUI unit: Screen.width 3840 with refW 1920 gives 2. A zero
        // width falls back to 1.
        m_k = refW > 0 ? Screen.width / refW : 1f;
        if (FefRibbon.Visible && refW > 0)
        {
            var ribbon = FefRibbon.CodexPixels();
            // The ribbon reports device pixels, so dividing by m_k brings them back into GUI
            // units.
            placed = new Rect(ribbon.x / m_k, ribbon.y / m_k, ribbon.width / m_k, ribbon.height / m_k);
        }
        // Kept because the GUI.Window callback receives no rect; Draw and Px both read it.
        m_win = placed;
        FairyGuiScale.Backdrop(placed);
        GUI.Window(WindowId, placed, Draw, FefLoc.L("Bestiary"), s_win);
        // Restores the matrix that PushGui replaced, once the window call is done.
        GUI.matrix = saved;
    }

    /// <summary>
    /// Window rect used by Px. Px adds the window origin to a local rect, then scales it to pixels.
    /// With m_win.x 370, local.x 10 and m_k 2, the result x is 760.
    /// </summary>
    private Rect m_win;
    /// <summary>A rect in the window's own coordinates, in device pixels.</summary>
    private Rect Px(Rect local) => new Rect((m_win.x + local.x) * m_k, (m_win.y + local.y) * m_k,
                                             local.width * m_k, local.height * m_k);

    /// <summary>
    /// Called for every IMGUI event; layout is true only on Repaint, and all Last* bookkeeping is
    /// gated on it.
    /// </summary>
    private void Draw(int id)
    {
        var local = Player.m_localPlayer;
        if (local == null) return;
        bool layout = Event.current.type == EventType.Repaint;

        float W = m_win.width, H = m_win.height;

        // The body starts below the title bar; the style's own padding is the floor.
        float px = Mathf.Max(14f, s_win.padding.left);
        float pRight = Mathf.Max(14f, s_win.padding.right);
        float py = Mathf.Max(34f, s_win.padding.top);
        float pBottom = Mathf.Max(12f, s_win.padding.bottom);
        // x1 is the right edge of the body and bodyBottom its lower edge; all columns and the
        // close button hang off these.
        float x1 = W - pRight, bodyBottom = H - pBottom;

        var all = FefPortraits.Shown();
        // Region tabs: one per region a shown creature spawns in, plus "All".
        var regions = Regions();
        // A tab whose creatures have all gone from the shown list drops back to All.
        if (s_region != Heightmap.Biome.None && !regions.Contains(s_region)) s_region = Heightmap.Biome.None;

        // One tab per region plus the All tab at index 0, so regions[k - 1] maps tab k to its
        // region.
        int tabs = regions.Count + 1;
        var tabLabels = new string[tabs];
        var tabWidth = new float[tabs];
        float tabTotal = 0f;
        for (int k = 0; k < tabs; k++)
        {
            tabLabels[k] = RegionName(k == 0 ? Heightmap.Biome.None : regions[k - 1]);
            // Widths are measured with the bold selected style so a tab does not grow when chosen;
            // each tab is at least 90 units wide, and 6 more units are counted for the gap.
            tabWidth[k] = Mathf.Max(90f, s_sel.CalcSize(new GUIContent(tabLabels[k])).x + 26f);
            tabTotal += tabWidth[k] + 6f;
        }
        // When the tabs overflow the body, they all shrink by one factor: a total of 1300 in a
        // 1000-wide body gives 0.769.
        float tabScale = tabTotal > x1 - px ? (x1 - px) / tabTotal : 1f;
        float bx = px;
        float by0 = py, tabH = 34f;
        if (layout) { LastTabNames.Clear(); }
        for (int k = 0; k < tabs; k++)
        {
            var region = k == 0 ? Heightmap.Biome.None : regions[k - 1];
            var tabRect = new Rect(bx, by0, tabWidth[k] * tabScale, tabH);
            // Clicking the active tab does nothing, so its grid scroll is not reset.
            if (GUI.Button(tabRect, tabLabels[k], region == s_region ? s_sel : s_btn) && region != s_region) SetRegion(region);
            if (layout) LastTabNames.Add(tabLabels[k]);
            bx += (tabWidth[k] + 6f) * tabScale;
        }
        // The tab strip rect runs from the left padding to where the last tab ended.
        if (layout) LastTabsPx = Px(new Rect(px, by0, bx - px, tabH));

        float y = by0 + tabH + 8f;

        // With no shown creatures, only the message and the close button are drawn. The preview
        // fields are left as they were.
        if (all.Count == 0)
        {
            GUI.Label(new Rect(px, y, x1 - px, 60f), FefLoc.L("The bestiary is turned off on this world."), s_txt);
            if (layout) { LastGridIds.Clear(); LastCountText = ""; LastDrawFrame = Time.frameCount; LastWindowPx = Px(new Rect(0, 0, W, H)); }
            CloseButton(x1, bodyBottom);
            return;
        }

        var list = GridFor(s_region);
        int known = 0;
        // The count covers the current tab only, not the whole bestiary.
        foreach (var d in list) if (Known(local, d.Id)) known++;

        string count = string.Format(FefLoc.L("Creatures slain: {0} / {1}"), known, list.Count);
        float countW = s_sub.CalcSize(new GUIContent(count)).x;
        GUI.Label(new Rect(px, y, countW + 18f, 26f), count, s_sub);
        // The hint starts right after the measured count text; its width is clamped at zero on
        // narrow windows.
        GUI.Label(new Rect(px + countW + 18f, y + 2f, Mathf.Max(0f, x1 - px - countW - 18f), 24f),
                  FefLoc.L("Slay one to fill in its page; pick a portrait to read it."), s_small);
        y += 34f;

        // Leaves 44 units at the bottom for the close button row.
        float gridBottom = bodyBottom - 44f;
        // The grid and preview keep at least 120 units of height, even in a short window.
        float areaH = Mathf.Max(120f, gridBottom - y);
        // The grid column takes 56% of the body width, rounded; the preview gets the rest after a
        // 14-unit gap.
        float leftW = Mathf.Round((x1 - px) * 0.56f);
        float pad = 14f;
        var gridArea = new Rect(px, y, leftW, areaH);
        var previewArea = new Rect(px + leftW + pad, y, (x1 - (px + leftW + pad)), areaH);

        Shade(gridArea, 0.22f);
        Shade(previewArea, 0.30f);

        // Portrait grid. Only rows near the visible part of the scroll view are drawn.
        float cell = 92f, rowH = 138f;
        float gridW = leftW - 22f;
        // Cells are at least 106 units wide and there is at least one per row. With leftW 600,
        // gridW is 578, which gives 5 per row at 115.6 each.
        int perRow = Mathf.Max(1, Mathf.FloorToInt(gridW / 106f));
        float cellW = gridW / perRow;
        // Ceiling division: 11 creatures at 5 per row make 3 rows.
        int rows = (list.Count + perRow - 1) / perRow;
        // The content is at least as tall as the area, so short lists do not scroll.
        var view = new Rect(0f, 0f, gridW, Mathf.Max(areaH - 4f, rows * rowH + 6f));
        if (layout) LastGridIds.Clear();

        // The clicked id is held until after drawing; see the comment at the end of Draw.
        string hit = null;
        m_gridScroll = GUI.BeginScrollView(new Rect(gridArea.x + 2, gridArea.y + 2, gridArea.width - 4, gridArea.height - 4), m_gridScroll, view);
        for (int idx = 0; idx < list.Count; idx++)
        {
            var d = list[idx];
            // Ids of every creature are recorded, including those in rows skipped below.
            if (layout) LastGridIds.Add(d.Id);
            float cellX = idx % perRow * cellW, rowY = idx / perRow * rowH + 6f;
            // Rows wholly above or below the visible band (with 4 units of slack) are skipped.
            // With scroll.y 300, row 0 spans 6 to 144, which is below 296, so it is not drawn.
            if (rowY + rowH < m_gridScroll.y - 4f || rowY > m_gridScroll.y + areaH + 4f) continue;

            bool knownM = Known(local, d.Id);
            // The 92-unit portrait is centred across its cell.
            var portrait = new Rect(cellX + (cellW - cell) * 0.5f, rowY, cell, cell);
            FefPortraits.DrawPortrait(portrait, d, knownM, s_small);
            if (d.Id == FefPortraits.Selected)
                FefPortraits.Frame(portrait, new Color(0.91f, 0.69f, 0.29f, 0.95f), 2f);
            // An invisible button over the portrait catches clicks without drawing anything.
            if (GUI.Button(portrait, GUIContent.none, GUIStyle.none)) hit = d.Id;

            string nm = knownM ? FefPortraits.NameOf(d) : "???";
            GUI.Label(new Rect(cellX + 2f, rowY + cell + 2f, cellW - 4f, 38f), nm, s_name);
        }
        GUI.EndScrollView();

        // ----- preview -----
        var selDef = FefPortraits.Selected != null ? FefBestiary.ById(FefPortraits.Selected) : null;
        // A selection that is no longer shown at all is dropped.
        if (selDef != null && !all.Contains(selDef)) selDef = null;
        // Preview fields are reset on each repaint, so a cleared selection leaves none of them
        // stale.
        if (layout) { LastPreviewId = selDef?.Id; LastPreviewSilhouette = false; LastPreviewName = null; LastPortraitPx = default; }
        if (selDef == null)
        {
            GUI.Label(previewArea, FefLoc.L("Pick a creature to read its page."), s_hint);
        }
        else
        {
            bool knownS = Known(local, selDef.Id);
            // Repeated on every pass while the creature is selected.
            FefPortraits.Request(selDef.Id, true);
            // Half the area height, clamped to 140..300, but never wider than the preview minus
            // 28. With areaH 500 the size is 250; in a 220-wide preview it is 192.
            float pSize = Mathf.Min(previewArea.width - 28f, Mathf.Clamp(areaH * 0.5f, 140f, 300f));
            var pr = new Rect(previewArea.x + (previewArea.width - pSize) / 2f, previewArea.y + 12f,
                              pSize, pSize);
            FefPortraits.DrawPortrait(pr, selDef, knownS, s_small);
            FefPortraits.Frame(pr, new Color(0.91f, 0.69f, 0.29f, 0.90f), 2f);

            string name = knownS ? FefPortraits.NameOf(selDef) : "???";
            if (layout) { LastPreviewSilhouette = !knownS; LastPreviewName = name; LastPortraitPx = Px(pr); }
            // The page fills the preview below the portrait and scrolls on its own.
            GUILayout.BeginArea(new Rect(previewArea.x + 14f, pr.yMax + 10f,
                previewArea.width - 24f, previewArea.yMax - pr.yMax - 16f));
            m_infoScroll = GUILayout.BeginScrollView(m_infoScroll);
            // Catching here lets EndScrollView and EndArea still run, so the layout Begin/End
            // calls stay balanced; the message is shown in place of the page.
            try { Page(local, selDef, knownS, name); }
            catch (System.Exception ex)
            {
                GUILayout.Label(FefLoc.L("Error: " + ex.Message), s_small);
            }
            GUILayout.EndScrollView();
            GUILayout.EndArea();
        }

        if (layout)
        {
            LastWindowPx = Px(new Rect(0, 0, W, H));
            LastGridPx = Px(gridArea);
            LastPreviewPx = Px(previewArea);
            LastCountText = count;
            LastDrawFrame = Time.frameCount;
        }

        CloseButton(x1, bodyBottom);

        // Acted on after the grid is drawn, so the list stays the same for the whole pass.
        if (hit != null) Click(hit);
    }

    /// <summary>
    /// A 170 by 32 button anchored to the bottom-right corner of the body.
    /// </summary>
    private void CloseButton(float x1, float y1)
    {
        var r = new Rect(x1 - 170f, y1 - 34f, 170f, 32f);
        if (GUI.Button(r, FefLoc.L("Close"), s_btn)) Close();
    }

    /// <summary>
    /// GUI.color is restored afterwards so the black tint does not carry over to later draws.
    /// </summary>
    private static void Shade(Rect r, float a)
    {
        var prev = GUI.color;
        GUI.color = new Color(0f, 0f, 0f, a);
        GUI.DrawTexture(r, FefImgui.White);
        GUI.color = prev;
    }

    // ---------------------------------------------------------------- page

    private void Page(Player p, FefMonsterDef d, bool known, string name)
    {
        // Unknown creatures arrive here with the name "???".
        GUILayout.Label(name, s_h);

        // Where it is found shows even before the first kill; the rest of the page waits for one.
        string where = WhereFound(d);
        // Before the first kill, only the name, this notice and the regions are shown.
        if (!known)
        {
            GUILayout.Label(FefLoc.L("Not yet slain: its page is still blank."), s_txt);
            GUILayout.Label(string.Format(FefLoc.L("Found in: {0}"), where), s_small);
            return;
        }

        GUILayout.Label(FefLoc.L("Challenge " + d.Cr) + "  -  " + FefLoc.L(d.Kind), s_small);
        GUILayout.Space(4f);
        GUILayout.Label(FefLoc.L(d.Lore), s_txt);
        GUILayout.Space(6f);

        GUILayout.Label(string.Format(FefLoc.L("Found in: {0}"), where)
            + (d.NightOnly ? FefLoc.L(" (at night)") : ""), s_txt);
        GUILayout.Label(string.Format(FefLoc.L("Slain: {0}"), FefBestiary.KillCount(p, d.Id)), s_txt);
        // A null multiplier shows base health; Health 200 with a multiplier of 1.5 reads 300.
        float mult = FefBestiary.HealthMultiplier != null ? FefBestiary.HealthMultiplier.Value : 1f;
        GUILayout.Label(string.Format(FefLoc.L("Health: {0}"), Mathf.RoundToInt(d.Health * mult)), s_txt);
        if (!string.IsNullOrEmpty(d.Element))
            GUILayout.Label(string.Format(FefLoc.L("Its attacks deal {0} damage."), FefLoc.L(d.Element)), s_txt);

        // Adds nothing when the creature has no recognised modifiers.
        foreach (var line in ModLines(d.Mods)) GUILayout.Label(line, s_txt);

        // The signature line appears only when FefSigFx.Of returns an entry for this id.
        var sig = FefSigFx.Of(d.Id);
        if (sig != null) GUILayout.Label(FefLoc.L("Signature attack: " + sig.Name), s_txt);

        if (d.Abilities.Count > 0)
        {
            GUILayout.Space(6f);
            GUILayout.Label(FefLoc.L("Abilities"), s_sub);
            foreach (var ab in d.Abilities)
                GUILayout.Label("- " + AbilityText(ab), s_small);
        }
    }

    /// <summary>Damage modifiers ("type:modifier" pairs) as "weak to" / "resists" / "immune to" lines.</summary>
    public static List<string> ModLines(string mods)
    {
        var weak = new List<string>();
        var resists = new List<string>();
        var immune = new List<string>();
        // Null gives one empty part, which fails the pair check, so the result is an empty list.
        foreach (var part in (mods ?? "").Split(','))
        {
            var kv = part.Split(':');
            // Only parts with exactly one colon are read; anything else is skipped.
            if (kv.Length != 2) continue;
            // The damage type is trimmed and lower-cased before FefLoc.L.
            string label = FefLoc.L(kv[0].Trim().ToLowerInvariant());
            var kind = kv[1].Trim();
            // Suffix tests let "VeryWeak" count as weak; "Immune" and "Ignore" both count as
            // immune, and any other value is dropped. "Fire:Weak,Pierce:Resistant" yields two
            // lines.
            if (kind.EndsWith("Weak")) weak.Add(label);
            else if (kind.EndsWith("Resistant")) resists.Add(label);
            else if (kind == "Immune" || kind == "Ignore") immune.Add(label);
        }

        // Lines always come out in this order: weak, resists, immune; an empty group adds no line.
        var lines = new List<string>();
        if (weak.Count > 0)    lines.Add(string.Format(FefLoc.L("Weak to: {0}"), string.Join(", ", weak.ToArray())));
        if (resists.Count > 0) lines.Add(string.Format(FefLoc.L("Resists: {0}"), string.Join(", ", resists.ToArray())));
        if (immune.Count > 0)  lines.Add(string.Format(FefLoc.L("Immune to: {0}"), string.Join(", ", immune.ToArray())));
        return lines;
    }

    /// <summary>One line describing an ability and what it does to the player.</summary>
    public static string AbilityText(MonAbility a)
    {
        // a.S supplies the effect or element word: "Knocked" becomes "knocked down", other values
        // are lower-cased, and null gives an empty word.
        string el = a.S != null ? FefLoc.L(a.S == "Knocked" ? "knocked down" : a.S.ToLowerInvariant()) : "";
        // Kinds with no case here fall back to their enum name.
        switch (a.Kind)
        {
            case MonAb.PackTactics:       return FefLoc.L("Pack Tactics: hits harder when an ally is beside its target");
            case MonAb.SunlightSensitivity:return FefLoc.L("Sunlight Sensitivity: weaker outdoors by day");
            // "0.#" keeps one decimal at most: 2.5 shows as "2.5" and 3 as "3".
            case MonAb.Regeneration:      return string.Format(FefLoc.L("Regeneration: heals {0} health a second until fire or acid stops it"), a.A.ToString("0.#"));
            case MonAb.Lycanthrope:       return FefLoc.L("Lycanthrope: weapons that aren't silver do half damage");
            case MonAb.BloodDrain:        return FefLoc.L("Blood Drain: heals itself from the blood it draws");
            case MonAb.OnHitEffect:       return string.Format(FefLoc.L("Its hits can leave you {0}"), el);
            case MonAb.Rider:             return string.Format(FefLoc.L("Its hits add {0} damage"), el);
            case MonAb.Corrode:           return FefLoc.L("Corrosion: wears down metal gear");
            case MonAb.Split:             return FefLoc.L("Splits in two when slashed or struck by lightning");
            case MonAb.DeathBurst:        return string.Format(FefLoc.L("Bursts with {0} when it dies"), el);
            case MonAb.Aura:              return string.Format(FefLoc.L("An aura of {0} hurts anyone close"), el);
            case MonAb.Absorb:            return string.Format(FefLoc.L("Healed by {0} damage"), el);
            case MonAb.FirstStrike:       return FefLoc.L("First Strike: its first blow in a fight hits much harder");
            case MonAb.UndeadFortitude:   return FefLoc.L("Undead Fortitude: may cling on at 1 health instead of dying");
            case MonAb.Summon:            return FefLoc.L("Calls allies to its side");
            case MonAb.Blink:             return FefLoc.L("Blinks: teleports beside its target");
            case MonAb.Flicker:           return FefLoc.L("Flickers out of sight now and then");
            case MonAb.Enlarge:           return FefLoc.L("Grows larger and stronger when badly hurt");
            case MonAb.Siege:             return FefLoc.L("Tears down buildings");
            case MonAb.FrightfulPresence: return FefLoc.L("Frightful Presence: the sight of it can frighten you");
            default:                      return FefLoc.L(a.Kind.ToString());
        }
    }
}

/// <summary>Runs the portrait loading loop.</summary>
public class FefPortraitRunner : MonoBehaviour
{
    /// <summary>
    /// Starts FefPortraits.Loop as a coroutine owned by this component; Unity stops it if the
    /// component's object is destroyed.
    /// </summary>
    private void Start() => StartCoroutine(FefPortraits.Loop());
}
