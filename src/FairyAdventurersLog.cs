/*
 * Lazily creates one persistent MonoBehaviour that draws a tabbed IMGUI window over the game, with
 * static Open, Close and Toggle calls steering it. Opening the log closes the bestiary, and
 * opening the bestiary or settings closes the log, so only one of these is up at a time. Game
 * input is blocked when the log opens and released when it closes. OnGUI sizes and places the
 * window, either docked under the ribbon or at a draggable saved position, then Draw builds the
 * tab rows and sends the selected tab to a local drawer or another class's DrawTab. The window
 * records what it last painted in static fields for outside readers, and Update closes it when the
 * player is gone, dead or presses Esc.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace
{
    // Adventurer's Log: one window that folds the cosmetic/info features (the journal,
    // titles, hero details, dice, campaign) together. K opens the ribbon's Journal page;
    // with the ribbon off, K toggles the window itself and its tabs are split into two rows.
    public class FairyAdventurersLog : MonoBehaviour
    {
        /// <summary>
        /// With the ribbon off, TabRows splits these values in declaration order, so reordering
        /// them moves buttons between rows. Bestiary and Settings are tabs here but open their own
        /// windows.
        /// </summary>
        public enum Tab { Journal, Titles, Background, Deity, Multiclass, Spells, Bounties,
                          Settings, Skills, Features, Reactions, Alignment, Dice, Campaign, Bestiary }

        // The two tab rows used while the ribbon is on.
        static readonly Tab[] s_story = { Tab.Journal, Tab.Campaign, Tab.Bounties, Tab.Titles, Tab.Dice };
        /// <summary>
        /// Spells, Settings and Bestiary are in neither row, so they are never recorded in
        /// DrawnTabs while the ribbon is on.
        /// </summary>
        static readonly Tab[] s_hero  = { Tab.Background, Tab.Deity, Tab.Alignment, Tab.Multiclass,
                                          Tab.Skills, Tab.Features, Tab.Reactions };

        // Tabs on screen this frame, for the button quest.
        public static readonly List<Tab> DrawnTabs = new List<Tab>();
        // The window's heading as last painted, and the frame the tabs were last painted in.
        public static string DrawnTitle = "";
        /// <summary>
        /// Stays at -1 until the first repaint of the tabs.
        /// </summary>
        public static int DrawnFrame = -1;

        /// <summary>
        /// The single instance, created by Ensure and never cleared afterwards.
        /// </summary>
        private static FairyAdventurersLog s_inst;
        /// <summary>
        /// Saved window position, used through Begin/End only while the window is not docked under
        /// the ribbon.
        /// </summary>
        private static readonly FefWindowPos.Slot s_pos = new FefWindowPos.Slot("journal");
        private Tab _tab = Tab.Journal;
        private bool _open;
        private Vector2 _scroll;
        /// <summary>
        /// Width available for a tab row. It is refreshed in OnGUI before each Draw, and the 860
        /// default only matters before the first OnGUI.
        /// </summary>
        private float _rowW = 860f;

        /// <summary>
        /// Counts the bestiary as open too, so Toggle also closes the bestiary.
        /// </summary>
        public static bool IsOpen => LogOpen || FefBestiaryWindow.IsOpen;
        // True only while this class's own IMGUI is on screen; the button-shift hook uses this
        // instead of IsOpen so the bestiary alone does not push the build buttons away.
        public static bool LogOpen { get => s_inst != null && s_inst._open; }
        /// <summary>
        /// Precedence goes to the log's own tab, then Bestiary, then the last tab chosen, then
        /// Journal if no instance exists yet.
        /// </summary>
        public static Tab Current { get => LogOpen ? s_inst._tab
                                  : FefBestiaryWindow.IsOpen ? Tab.Bestiary
                                  : (s_inst != null ? s_inst._tab : Tab.Journal); }

        /// <summary>
        /// A missing config entry (null) counts as the ribbon being on.
        /// </summary>
        private static bool RibbonOn => FefRibbon.Enabled == null || FefRibbon.Enabled.Value;

        /// <summary>
        /// DontDestroyOnLoad keeps the component and its state across scene loads, so later calls
        /// reuse the same object.
        /// </summary>
        private static FairyAdventurersLog Ensure()
        {
            if (s_inst != null) return s_inst;
            var go = new GameObject("FairyAdventurersLog");
            UnityEngine.Object.DontDestroyOnLoad(go);
            s_inst = go.AddComponent<FairyAdventurersLog>();
            return s_inst;
        }

        // Only one of the log, the bestiary and the settings window is open at a time.
        public static void Open(Tab tab)
        {
            // Bestiary and Settings never set _tab, which is why their cases in Draw are only
            // fallbacks.
            if (tab == Tab.Bestiary) { CloseLog(); FefBestiaryWindow.Open(); return; }
            if (tab == Tab.Settings) { CloseLog(); FefBestiaryWindow.Close(); FefSettingsWindow.Open(); return; }
            FefBestiaryWindow.Close();
            var inst = Ensure();
            // Input is blocked only on the closed-to-open transition, so repeated Open calls while
            // open stay paired with the single release in CloseLog.
            if (!inst._open) GUIManager.BlockInput(true);
            inst._open = true;
            inst._tab = tab;
            // Each Open starts at the top of the page.
            inst._scroll = Vector2.zero;
        }
        public static void Close() { CloseLog(); FefBestiaryWindow.Close(); }

        public static void CloseLog()
        {
            // Returning early when already closed keeps BlockInput(false) from running without a
            // matching block.
            if (s_inst == null || !s_inst._open) return;
            s_inst._open = false;
            GUIManager.BlockInput(false);
        }

        public static void Toggle()
        {
            if (IsOpen) Close(); else Open(Tab.Journal);
        }

        // K. With the ribbon on: select its Journal page, or close the window on a second K.
        // With the ribbon off, Open/Close work on the window itself as before.
        public static void KeyToggle()
        {
            // With no local player the ribbon cannot be used, so K falls back to toggling the
            // window.
            if (!RibbonOn || Player.m_localPlayer == null) { Toggle(); return; }
            // A second K while the ribbon shows its journal page closes everything.
            if (FefRibbon.Active == "journal") Close(); else FefRibbon.Go("journal");
        }

        void Update()
        {
            if (!_open) return;
            var p = Player.m_localPlayer;
            // Closes only the log. The bestiary window is left alone.
            if (p == null || p.IsDead() || FefEscGuard.Pressed()) CloseLog();
        }

        // The tabs laid out in rows: the story and hero rows when the ribbon is on,
        // every tab split over two rows when it is off.
        public static List<Tab[]> TabRows(Player p)
        {
            var rows = new List<Tab[]>();
            if (!RibbonOn)
            {
                var all = (Tab[])Enum.GetValues(typeof(Tab));
                // Rounds half up. With 15 tabs per is 8, so the loop runs for i = 0 (tabs 0 to 7)
                // and i = 1 (tabs 8 to 14), then stops at 16 ≥ 15.
                int per = (all.Length + 1) / 2;
                for (int i = 0; i * per < all.Length; i++)
                    rows.Add(all.Skip(i * per).Take(per).ToArray());
                return rows;
            }
            rows.Add(s_story);
            rows.Add(s_hero);
            return rows;
        }

        // The tab text: the tab's name, translated.
        public static string TabLabel(Tab t) { return FefLoc.L(t.ToString()); }

        /// <summary>
        /// Cached statically from FefImgui on the first open frame and reused by every tab drawer.
        /// </summary>
        static GUIStyle s_win, s_h, s_txt, s_btn, s_sel, s_small;

        void OnGUI()
        {
            // The skin is applied before the open check, so it is set every GUI event.
            FefImguiSkin.Use();
            if (!_open || Player.m_localPlayer == null) return;
            if (s_win == null) { FefImgui.FrameStyles(); s_win = FefImgui.Panel; s_h = FefImgui.Header;
                s_txt = FefImgui.Body; s_small = FefImgui.Small; s_btn = FefImgui.Button; s_sel = FefImgui.TabBtnOn; }
            // The user's text size is applied to the GUI.
            var guiSave = FefAccessibility.PushGui(out float sw, out float sh);
            // Capped at 900×640 with a 20-unit margin each side, so an 800-unit-wide screen gives
            // w = 760.
            float w = Mathf.Min(900f, sw - 40f), h = Mathf.Min(640f, sh - 40f);
            // Docked just under the ribbon when it is visible, draggable otherwise.
            var r = new Rect((sw - w) / 2f, (sh - h) / 2f, w, h);
            if (FefRibbon.Visible && sw > 0f)
            {
                // CodexPixels is in real screen pixels, so each value is divided by the GUI scale:
                // with Screen.width 1920 and sw 1280, fx is 1.5 and a pixel x of 300 becomes 200.
                var px = FefRibbon.CodexPixels(); float fx = Screen.width / sw;
                r = new Rect(px.x / fx, px.y / fx, px.width / fx, px.height / fx);
            }
            else r = s_pos.Begin(r, sw, sh);
            // The 40 subtracted leaves room for the panel padding when Draw measures whether the
            // rows fit.
            _rowW = r.width - 40f;
            FairyGuiScale.Backdrop(r);
            var title = FefLoc.L("Adventurer's Log");
            // Written only on Repaint so layout and input events do not touch what outside readers
            // see.
            if (Event.current.type == EventType.Repaint) DrawnTitle = title;
            // A constant id lets IMGUI keep tracking the same window from frame to frame.
            var win = GUILayout.Window(6221058, r, Draw, "", s_win,
                GUILayout.Width(r.width), GUILayout.Height(r.height));
            // End is called only on the same condition as Begin, so the saved position is
            // untouched while docked.
            if (!FefRibbon.Visible || sw <= 0f) s_pos.End(win);
            GUI.matrix = guiSave;
        }

        void Draw(int id)
        {
            var p = Player.m_localPlayer;
            bool repaint = Event.current.type == EventType.Repaint;
            // Cleared only on Repaint, so DrawnTabs and DrawnFrame always describe the last
            // painted frame.
            if (repaint) { DrawnTabs.Clear(); DrawnFrame = Time.frameCount; }
            var rows = TabRows(p);
            // With the ribbon on, two rows that fit on a single line are merged into one.
            if (rows.Count == 2 && RibbonOn)
            {
                // Each label's width in the selected style plus 14 for margins is summed. For
                // example, 12 tabs at about 60 each give 888, which is more than 860, so the rows
                // stay split.
                float width = 0;
                foreach (var row in rows)
                    foreach (var t in row) width += s_sel.CalcSize(new GUIContent(TabLabel(t))).x + 14;
                if (width <= _rowW) rows = new List<Tab[]> { rows[0].Concat(rows[1]).ToArray() };
            }
            var frame = FefImgui.FrameBegin("Adventurer's Log",
                RibbonOn ? "Pick a page on the row under the ribbon."
                         : "Your deeds, titles and hero details.");
            // A true result closes the log, while the rest of this event still draws.
            if (frame) CloseLog();
            foreach (var row in rows)
            {
                // While the ribbon is on, no tab buttons are drawn here. The page is chosen from
                // the ribbon instead.
                if (RibbonOn)
                {
                    // Ribbon on: the rows belong to it, just record the names for the button quest.
                    if (repaint) foreach (var t in row) DrawnTabs.Add(t);
                    continue;
                }
                GUILayout.BeginHorizontal();
                foreach (var t in row)
                {
                    if (repaint) DrawnTabs.Add(t);
                    // The current tab gets the highlighted style. Choosing another in-log tab
                    // resets the scroll to the top.
                    if (GUILayout.Button(TabLabel(t), t == _tab ? s_sel : s_btn, GUILayout.Height(30f)))
                    {
                        // The bestiary and the settings open their own windows.
                        if (t == Tab.Bestiary || t == Tab.Settings) Open(t);
                        else { _tab = t; _scroll = Vector2.zero; }
                    }
                }
                GUILayout.EndHorizontal();
            }
            if (rows.Count > 0) GUILayout.Space(8f);

            _scroll = GUILayout.BeginScrollView(_scroll, GUILayout.ExpandHeight(true));
            // An exception thrown by a tab drawer shows as a message inside the window, and
            // EndScrollView still runs afterwards so Begin and End stay balanced.
            try
            {
                switch (_tab)
                {
                    case Tab.Journal:    DrawJournal(p); break;
                    case Tab.Titles:     DrawTitles(p); break;
                    case Tab.Background: DrawBackground(p); break;
                    case Tab.Deity:      DrawDeity(p); break;
                    case Tab.Multiclass: DrawMulticlass(p); break;
                    case Tab.Spells:     FefSpellPrep.DrawTab(p, s_h, s_txt, s_small, s_btn, s_sel); break;
                    case Tab.Bounties:   FairyBounties.DrawTab(p, s_h, s_txt, s_small, s_btn); break;
                    case Tab.Settings:   DrawJournal(p); break; // intercepted by Open
                    case Tab.Skills:     FefSkills.DrawTab(p, s_h, s_txt, s_small, s_btn, s_sel); break;
                    case Tab.Features:   FefClassFeatures.DrawTab(p, s_h, s_txt, s_small, s_btn, s_sel); break;
                    case Tab.Reactions:   FefReactions.DrawTab(p, s_h, s_txt, s_small, s_btn, s_sel); break;
                    case Tab.Alignment:   FefAlignment.DrawTab(p, s_h, s_txt, s_small, s_btn, s_sel); break;
                    case Tab.Dice:
                        GUILayout.Label(FefLoc.L("Dice log"), s_h);
                        GUILayout.Label(
                            FefLoc.L("Your latest attack rolls, saving throws and checks (newest first)."),
                            s_small);
                        // The list is read from its end, so the newest line is shown first.
                        for (int i = FefDiceLog.Lines.Count - 1; i >= 0; i--)
                            GUILayout.Label(FefLoc.L(FefDiceLog.Lines[i]), s_txt);
                        break;
                    case Tab.Campaign:    FefCampaign.DrawTab(p, s_h, s_txt, s_small, s_btn); break;
                    case Tab.Bestiary:    DrawJournal(p); break; // intercepted by Open
                }
            }
            catch (Exception e) { GUILayout.Label(FefLoc.L("Error: " + e.Message), s_small); }
            GUILayout.EndScrollView();
            // Draggable only while not docked under the ribbon.
            if (!FefRibbon.Visible || Screen.width <= 0)
                GUI.DragWindow(new Rect(0, 0, 10000, 56));
        }

        // Newest first.
        void DrawJournal(Player p)
        {
            var lines = FairyJournal.Entries(p);
            GUILayout.Label(FefLoc.L("Journal"), s_h);
            if (lines.Count == 0)
                GUILayout.Label(FefLoc.L("Nothing written yet. Your deeds will be recorded here."), s_txt);
            // Entries are read back to front so the newest entry appears at the top.
            for (int i = lines.Count - 1; i >= 0; i--) GUILayout.Label(FefLoc.L(lines[i]), s_txt);
        }

        void DrawTitles(Player p)
        {
            var earned = FairyTitles.Earned(p);
            string sel = FairyTitles.Selected(p);
            GUILayout.Label(FefLoc.L("Titles"), s_h);
            GUILayout.Label(FefLoc.L("Choose one to show after your name. Other players see it too."),
                s_small);
            // The "No title" button is marked as current when no title is selected, and selecting
            // it passes null.
            if (GUILayout.Button(FefLoc.L(string.IsNullOrEmpty(sel) ? "> No title <" : "No title"), s_btn,
                GUILayout.Width(200f)))
                FairyTitles.Select(p, null);
            foreach (var t in FairyTitles.All)
            {
                GUILayout.BeginHorizontal();
                bool got = earned.Contains(t.Id);
                // Locked titles are drawn greyed out and cannot be clicked. The flag is reset
                // before the label so the text and later controls stay enabled.
                GUI.enabled = got;
                if (GUILayout.Button(FefLoc.L((sel == t.Id ? "> " : "") + t.Name), sel == t.Id ? s_sel : s_btn,
                    GUILayout.Width(220f)))
                    FairyTitles.Select(p, t.Id);
                GUI.enabled = true;
                GUILayout.Label(FefLoc.L((got ? "Earned. " : "Locked. ") + t.How), s_txt);
                GUILayout.EndHorizontal();
            }
        }

        void DrawBackground(Player p)
        {
            string cur = FairyBackgrounds.Get(p);
            GUILayout.Label(FefLoc.L("Background"), s_h);
            GUILayout.Label(FefLoc.L(cur == null
                    ? "Where did your hero come from? Pick a background. It's a small, permanent bonus (a vendor reset clears it)."
                    : "Your background is set. A vendor's reset (race, class and feats) also lets you choose again."),
                s_small);
            foreach (var d in FairyBackgrounds.All)
            {
                GUILayout.BeginHorizontal();
                // Once a background is chosen every button is disabled, and only a reset that
                // clears it brings them back.
                GUI.enabled = cur == null;
                if (GUILayout.Button(FefLoc.L((cur == d.Id ? "> " : "") + d.Name), cur == d.Id ? s_sel : s_btn,
                    GUILayout.Width(160f))) FairyBackgrounds.Set(p, d.Id);
                GUI.enabled = true;
                GUILayout.BeginVertical();
                GUILayout.Label(FefLoc.L(d.Desc), s_txt);
                if (!string.IsNullOrEmpty(d.Feature)) GUILayout.Label(FefLoc.L(d.Feature), s_small);
                GUILayout.EndVertical();
                GUILayout.EndHorizontal();
            }
            // Offered only until a background is chosen. It closes both the log and the bestiary.
            if (cur == null && GUILayout.Button(FefLoc.L("Decide later"), s_btn, GUILayout.Width(160f)))
                Close();
        }

        void DrawDeity(Player p)
        {
            string cur = FairyDeities.Get(p);
            GUILayout.Label(FefLoc.L("Deity"), s_h);
            GUILayout.Label(
                FefLoc.L("Swear faith to a god for a small boon. Clerics and Paladins get the full boon, everyone else half. Praying at a wayshrine doubles it for 10 minutes. You can change faith once per day at a wayshrine."),
                s_small);
            foreach (var d in FairyDeities.All)
            {
                GUILayout.BeginHorizontal();
                // As with backgrounds, faith buttons work only while no deity is set.
                GUI.enabled = cur == null;
                if (GUILayout.Button(FefLoc.L((cur == d.Id ? "> " : "") + d.Name), cur == d.Id ? s_sel : s_btn,
                    GUILayout.Width(140f))) FairyDeities.Set(p, d.Id);
                GUI.enabled = true;
                // Compatibility only changes the wording of the label. Choosing a deity is not
                // blocked here.
                bool fits = FefAlignment.DeityCompatible(p, d.Id);
                GUILayout.Label(FefLoc.L(d.Domain + " (" + FefAlignment.Long(FefFeats120.DeityAlignment(d.Id))
                    + "): " + d.Boon + (fits ? "" : " - out of step with your alignment, the boon would be silent")), s_txt);
                GUILayout.EndHorizontal();
            }
        }

        void DrawMulticlass(Player p)
        {
            string main = PlayerClass.Get(p), sub = FairyMulticlass.Get(p);
            int lvl = PlayerLevel.Level(p);
            GUILayout.Label(FefLoc.L("Multiclass"), s_h);
            GUILayout.Label(
                FefLoc.L("From level " + 4 + ", train in a second class. You learn its spells "
                    + 3 + " levels later than a single-class caster would. Class abilities (Z/X) stay with your main class."),
                s_small);
            if (string.IsNullOrEmpty(main))
            {
                GUILayout.Label(FefLoc.L("Choose your main class first."), s_txt);
                return;
            }
            // With PHB multiclassing on, this page only shows the current split and returns,
            // because the choice is made at level-up.
            if (FefPhbMulticlass.On)
            {
                GUILayout.Label(FefLoc.L("PHB multiclassing (House Rules): each level-up asks which class gets the level - one you have, or a new one with 13 in its key abilities and in those of every class you have. Levels taken are permanent; a vendor reset undoes them."),
                    s_small);
                GUILayout.Label(FefLoc.L(FefPhbMulticlass.Text(p)), s_txt);
                return;
            }
            int minLevel = FefPhbMulticlass.On ? 2 : 4;
            // Players below the required level see only the level requirement.
            if (lvl < minLevel)
            {
                GUILayout.Label(FefLoc.L("Reach level " + minLevel + " to multiclass."), s_txt);
                return;
            }
            // A second class that is already set is shown but cannot be changed here.
            if (sub != null)
            {
                GUILayout.Label(FefLoc.L("Second class: " + sub + ". A vendor reset clears it."
                    + (FefPhbMulticlass.On ? " " + FefPhbMulticlass.Text(p) : "")), s_txt);
                return;
            }

            foreach (var cd in ClassDefs.All)
            {
                // The main class and classes that are not allowed are left out of the choices.
                if (cd.Id == main || !FefAllowed.ClassAllowed(cd.Id)) continue;
                if (GUILayout.Button(FefLoc.L(Localization.instance.Localize(cd.DisplayNameToken)),
                    s_btn, GUILayout.Width(220f)))
                {
                    // CanTake gives the reason for a refusal, which is shown in the centre of the
                    // screen. Otherwise the second class is saved and OnPick runs.
                    if (!FefPhbMulticlass.CanTake(p, cd.Id, out string why))
                        p.Message(MessageHud.MessageType.Center, FefLoc.L(why));
                    else { FairyMulticlass.Set(p, cd.Id); FefPhbMulticlass.OnPick(p); }
                }
            }
        }
    }
}
