using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    // A journal of what happened, the titles you've earned, and your chosen
    // background, along with the other pages of the hero's record.
    public class FairyAdventurersLog : MonoBehaviour
    {
        public enum Tab { Journal, Titles, Background, Deity, Multiclass, Spells, Bounties, Settings, Skills, Features, Reactions, Alignment, Dice, Campaign, Bestiary }

        private static FairyAdventurersLog s_inst;
        private Tab _tab = Tab.Journal;
        private bool _open;
        private Vector2 _scroll;

        private static GUIStyle s_win, s_h, s_txt, s_btn, s_sel, s_small;

        // Logbook or codex?
        public static bool IsOpen => LogOpen || FefBestiaryWindow.IsOpen;

        // The large window, for the other key handlers to defer to.
        public static bool LogOpen => s_inst != null && s_inst._open;

        /// <summary>Which tab is showing; the bestiary counts when its own window is up.</summary>
        public static Tab Current => LogOpen ? s_inst._tab : FefBestiaryWindow.IsOpen ? Tab.Bestiary : s_inst != null ? s_inst._tab : Tab.Journal;

        /// <summary>
        /// A missing config entry counts as on, so the ribbon layout is the default.
        /// </summary>
        private static bool RibbonOn => FefRibbon.Enabled == null || FefRibbon.Enabled.Value;

        // What the last OnGUI actually drew. The guide overlay reads these rather than
        // calling TabRows and Draw itself: those run every frame in their own right, so
        // doing it again would just describe the window twice over.
        public static readonly List<Tab> DrawnTabs = new List<Tab>();
        public static string DrawnTitle = "";

        // Which frame the cache above belongs to, so a caller can refuse to use it
        // once the frame has moved on.
        public static int DrawnFrame = -1;

        private static readonly Tab[] s_story = new[] { Tab.Journal, Tab.Campaign, Tab.Bounties, Tab.Titles, Tab.Dice };
        private static readonly Tab[] s_hero = new[] { Tab.Background, Tab.Deity, Tab.Alignment, Tab.Multiclass, Tab.Skills, Tab.Features, Tab.Reactions };

        public static List<Tab[]> TabRows(Player p)
        {
            var rows = new List<Tab[]>();

            if (!RibbonOn)
            {
                // Every page, split over two rows.
                var all = (Tab[])Enum.GetValues(typeof(Tab));
                int half = (all.Length + 1) / 2;
                // Without the ribbon, all enum values are cut into chunks of ceil(n/2); the 15
                // tabs give half = 8, so rows of 8 and 7. An empty enum would give no rows.
                for (int i = 0; i * half < all.Length; i++)
                    rows.Add(all.Skip(i * half).Take(half).ToArray());
                return rows;
            }
            rows.Add(s_story);
            rows.Add(s_hero);
            return rows;
        }

        public static string TabLabel(Tab t) => FefLoc.L(t.ToString());

        /// <summary>
        /// Creates the single persistent host object on first use. DontDestroyOnLoad keeps it, and
        /// so the open state, across scene loads.
        /// </summary>
        private static FairyAdventurersLog Ensure()
        {
            if (s_inst != null) return s_inst;
            var go = new GameObject("FairyAdventurersLog");
            UnityEngine.Object.DontDestroyOnLoad(go);
            s_inst = go.AddComponent<FairyAdventurersLog>();
            return s_inst;
        }

        public static void Open(Tab tab)
        {
            // Opening the bestiary or settings closes the log first, so only one of these books
            // ever holds the input block.
            if (tab == Tab.Bestiary)
            {
                // The bestiary lives in its own book, separate from the log.
                CloseLog();
                FefBestiaryWindow.Open();
                return;
            }
            // The settings page lives in its own book, separate from the log.
            if (tab == Tab.Settings)
            {
                CloseLog();
                FefBestiaryWindow.Close();
                FefSettingsWindow.Open();
                return;
            }
            // Opening any log page closes the bestiary, so only one of the two windows shows at a
            // time.
            FefBestiaryWindow.Close();
            var l = Ensure();
            // Input is blocked only when the log goes from closed to open. Switching tabs while it
            // is already open must not stack another block that a single CloseLog would never
            // release.
            if (!l._open) GUIManager.BlockInput(true);
            l._open = true;
            l._tab = tab;
            // Each open starts the page at the top rather than at the previous tab's scroll
            // position.
            l._scroll = Vector2.zero;
        }

        // Closes whatever is open.
        public static void Close()
        {
            CloseLog();
            FefBestiaryWindow.Close();
        }

        // Close just the logbook (used by Esc and when opening the bestiary).
        public static void CloseLog()
        {
            // The early return keeps BlockInput(false) paired with the one BlockInput(true) made
            // by Open, so repeated closes do not release input twice.
            if (s_inst == null || !s_inst._open) return;
            s_inst._open = false;
            GUIManager.BlockInput(false);
        }

        public static void Toggle()
        {
            if (IsOpen) Close();
            else Open(Tab.Journal);
        }

        // The journal key: goes through the ribbon when it is on and a player is in the world.
        public static void KeyToggle()
        {
            // The ribbon route needs both the ribbon and a local player; without either, this
            // falls back to a plain open or close.
            if (!RibbonOn || Player.m_localPlayer == null) { Toggle(); return; }
            // Pressing the key while the ribbon already shows the journal closes the window
            // instead of re-selecting it.
            if (FefRibbon.Active == "journal") { Close(); return; }
            FefRibbon.Go("journal");
        }

        // Never leave a modal window blocking input across screens - close when the player
        // isn't in the world any more, is dead, or presses Esc.
        private void Update()
        {
            if (!_open) return;
            var p = Player.m_localPlayer;
            // Closing here rather than leaving the window up means a logout, death or Esc never
            // leaves input blocked behind a window nobody can see.
            if (p == null || p.IsDead() || FefEscGuard.Pressed()) CloseLog();
        }

        private float _rowW = 860f;

        private void OnGUI()
        {
            FefImguiSkin.Use();
            // The logbook and the bestiary have their own windows. This one only
            // shows while _open is true.
            if (!_open || Player.m_localPlayer == null) return;
            // The styles are built once, lazily, because GUI.skin can only be read inside OnGUI.
            // They stay static and are shared with every tab's DrawTab.
            if (s_win == null)
            {
                s_win = new GUIStyle(GUI.skin.window) { fontSize = 22 };
                s_h = new GUIStyle(GUI.skin.label) { fontSize = 19, fontStyle = FontStyle.Bold };
                s_h.normal.textColor = new Color(0.91f, 0.69f, 0.29f);
                s_txt = new GUIStyle(GUI.skin.label) { fontSize = 16, wordWrap = true };
                s_small = new GUIStyle(GUI.skin.label) { fontSize = 14, wordWrap = true };
                s_small.normal.textColor = new Color(0.8f, 0.8f, 0.8f);
                s_btn = new GUIStyle(GUI.skin.button) { fontSize = 15 };
                s_sel = new GUIStyle(GUI.skin.button) { fontSize = 15, fontStyle = FontStyle.Bold };
                s_sel.normal.textColor = Color.yellow;
            }
            float vw, vh;
            // Build at 100% so the window fits, then scale the whole GUI at once.
            var savedM = FefAccessibility.PushGui(out vw, out vh);
            float w = Mathf.Min(900f, vw - 40f);
            float h = Mathf.Min(640f, vh - 40f);
            var r = new Rect((vw - w) / 2f, (vh - h) / 2f, w, h);
            // With the ribbon up, use the area it sets aside for the codex.
            if (FefRibbon.Visible && vw > 0f)
            {
                var cr = FefRibbon.CodexPixels();
                // CodexPixels is in screen pixels while the GUI is laid out at 100% before
                // scaling. Dividing by su = Screen.width / vw maps it back; for example, a 1920 px
                // screen with vw = 1280 gives su = 1.5, so a 900 px wide area becomes 600.
                float su = Screen.width / vw;
                r = new Rect(cr.x / su, cr.y / su, cr.width / su, cr.height / su);
            }
            // The 40 px taken off the window width is what Draw measures the tab bar against, so
            // this must match the layout inset of the window.
            _rowW = r.width - 40f;   // matches the GUILayout.Window inset below
            FairyGuiScale.Backdrop(r);
            var title = FefLoc.L("Adventurer's Log");
            if (Event.current.type == EventType.Repaint)
                DrawnTitle = title;   // what the guide quotes, and only the frame it measured
            // The fixed window id keeps GUILayout's window state stable from frame to frame.
            GUILayout.Window(6221058, r, Draw, title, s_win);
            GUI.matrix = savedM;
        }

        // The two ribbon rows are drawn as a single bar when they fit the window's width.
        private void Draw(int id)
        {
            var p = Player.m_localPlayer;
            bool repaint = Event.current.type == EventType.Repaint;
            // The guide cache is rebuilt only on Repaint, because Layout and input events also
            // call Draw and would otherwise clear or double the list within one frame. DrawnFrame
            // lets readers reject a cache from an earlier frame.
            if (repaint) { DrawnTabs.Clear(); DrawnFrame = Time.frameCount; }
            var rows = TabRows(p);
            if (rows.Count == 2 && RibbonOn)
            {
                float need = 0f;
                foreach (var row in rows)
                    foreach (var t in row) need += s_sel.CalcSize(new GUIContent(TabLabel(t))).x + 14f;
                // Both ribbon rows are merged into one bar only when every label, measured in the
                // bold selected style plus 14 px of padding, fits within _rowW, which OnGUI set on
                // the previous pass.
                if (need <= _rowW) rows = new List<Tab[]> { rows[0].Concat(rows[1]).ToArray() };
            }
            foreach (var row in rows)
            {
                GUILayout.BeginHorizontal();
                foreach (var t in row)
                {
                    if (repaint) DrawnTabs.Add(t);   // what this screen actually has, for the guide
                    if (GUILayout.Button(TabLabel(t), t == _tab ? s_sel : s_btn, GUILayout.Height(30f)))
                    {
                        // The bestiary and settings are separate windows, not pages of the log.
                        if (t == Tab.Bestiary || t == Tab.Settings) Open(t);
                        else { _tab = t; _scroll = Vector2.zero; }
                    }
                }
                GUILayout.EndHorizontal();
            }
            if (rows.Count > 0) GUILayout.Space(8f);

            _scroll = GUILayout.BeginScrollView(_scroll);
            // An exception from any page is shown as a label instead of escaping. This keeps
            // BeginScrollView paired with the EndScrollView below, so the layout stays balanced.
            try
            {
                switch (_tab)
                {
                    case Tab.Journal: DrawJournal(p); break;
                    case Tab.Titles: DrawTitles(p); break;
                    case Tab.Background: DrawBackground(p); break;
                    case Tab.Deity: DrawDeity(p); break;
                    case Tab.Multiclass: DrawMulticlass(p); break;
                    case Tab.Spells: FefSpellPrep.DrawTab(p, s_h, s_txt, s_small, s_btn, s_sel); break;
                    case Tab.Bounties: FairyBounties.DrawTab(p, s_h, s_txt, s_small, s_btn); break;
                    // The settings page is its own book (see Open above); a stale tab
                    // falls back to the journal rather than a blank scroll view.
                    case Tab.Settings: DrawJournal(p); break;
                    case Tab.Skills: FefSkills.DrawTab(p, s_h, s_txt, s_small, s_btn, s_sel); break;
                    case Tab.Features: FefClassFeatures.DrawTab(p, s_h, s_txt, s_small, s_btn, s_sel); break;
                    case Tab.Reactions: FefReactions.DrawTab(p, s_h, s_txt, s_small, s_btn, s_sel); break;
                    case Tab.Alignment: FefAlignment.DrawTab(p, s_h, s_txt, s_small, s_btn, s_sel); break;
                    case Tab.Dice:
                        GUILayout.Label(FefLoc.L("Dice log"), s_h);
                        GUILayout.Label(FefLoc.L("Your latest attack rolls, saving throws and checks (newest first)."), s_small);
                        // The list is walked from the end so the newest roll, stored last, is
                        // shown first.
                        for (int i = FefDiceLog.Lines.Count - 1; i >= 0; i--)
                            GUILayout.Label(FefLoc.L(FefDiceLog.Lines[i]), s_txt);
                        break;
                    case Tab.Campaign: FefCampaign.DrawTab(p, s_h, s_txt, s_small, s_btn); break;
                    // The codex's own book. Reached if the tab is still selected after
                    // the window's mode flips away, e.g. between frames.
                    case Tab.Bestiary: DrawJournal(p); break;
                }
            }
            catch (Exception e)
            {
                GUILayout.Label(FefLoc.L("Error: " + e.Message), s_small);
            }
            GUILayout.EndScrollView();

            GUILayout.Space(6f);
            if (GUILayout.Button(FefLoc.L("Close (" + FairyProgression.LogKey.Value.MainKey + ")"), s_btn, GUILayout.Height(32f)))
                CloseLog();
        }

        private void DrawJournal(Player p)
        {
            var entries = FairyJournal.Entries(p);
            GUILayout.Label(FefLoc.L("Journal"), s_h);
            if (entries.Count == 0)
                GUILayout.Label(FefLoc.L("Nothing written yet. Your deeds will be recorded here."), s_txt);
            // Newest entry first, the same order as the dice log.
            for (int i = entries.Count - 1; i >= 0; i--)
                GUILayout.Label(FefLoc.L(entries[i]), s_txt);
        }

        private void DrawTitles(Player p)
        {
            var earned = FairyTitles.Earned(p);
            var sel = FairyTitles.Selected(p);
            GUILayout.Label(FefLoc.L("Titles"), s_h);
            GUILayout.Label(FefLoc.L("Choose one to show after your name. Other players see it too."), s_small);
            if (GUILayout.Button(FefLoc.L(string.IsNullOrEmpty(sel) ? "> No title <" : "No title"), s_btn, GUILayout.Width(200f)))
                FairyTitles.Select(p, null);
            foreach (var t in FairyTitles.All)
            {
                GUILayout.BeginHorizontal();
                bool got = earned.Contains(t.Id);
                // Unearned titles are drawn but cannot be pressed. GUI.enabled is reset afterwards
                // so the labels and later controls are not greyed out.
                GUI.enabled = got;
                if (GUILayout.Button(FefLoc.L((sel == t.Id ? "> " : "") + t.Name), sel == t.Id ? s_sel : s_btn, GUILayout.Width(220f)))
                    FairyTitles.Select(p, t.Id);
                GUI.enabled = true;
                GUILayout.Label(FefLoc.L((got ? "Earned. " : "Locked. ") + t.How), s_txt);
                GUILayout.EndHorizontal();
            }
        }

        private void DrawBackground(Player p)
        {
            var current = FairyBackgrounds.Get(p);
            GUILayout.Label(FefLoc.L("Background"), s_h);
            GUILayout.Label(FefLoc.L(current == null ? "Where did your hero come from? Pick a background. It's a small, permanent bonus (a vendor reset clears it)." : "Your background is set. A vendor's reset (race, class and feats) also lets you choose again."), s_small);
            foreach (var b in FairyBackgrounds.All)
            {
                GUILayout.BeginHorizontal();
                // Once a background is set, every button is disabled; only a reset elsewhere
                // clears it, which the text above explains.
                GUI.enabled = current == null;
                if (GUILayout.Button(FefLoc.L((current == b.Id ? "> " : "") + b.Name), current == b.Id ? s_sel : s_btn, GUILayout.Width(160f)))
                    FairyBackgrounds.Set(p, b.Id);
                GUI.enabled = true;
                GUILayout.BeginVertical();
                GUILayout.Label(FefLoc.L(b.Desc), s_txt);
                if (!string.IsNullOrEmpty(b.Feature)) GUILayout.Label(FefLoc.L(b.Feature), s_small);
                GUILayout.EndVertical();
                GUILayout.EndHorizontal();
            }
            // Offered only while no background is chosen. It closes both the log and the bestiary.
            if (current == null && GUILayout.Button(FefLoc.L("Decide later"), s_btn, GUILayout.Width(160f)))
                Close();
        }

        private void DrawDeity(Player p)
        {
            var current = FairyDeities.Get(p);
            GUILayout.Label(FefLoc.L("Deity"), s_h);
            GUILayout.Label(FefLoc.L("Swear faith to a god for a small boon. Clerics and Paladins get the full boon, everyone else half. Praying at a wayshrine doubles it for 10 minutes. You can change faith once per day at a wayshrine."), s_small);
            foreach (var d in FairyDeities.All)
            {
                GUILayout.BeginHorizontal();
                // Buttons work only while no deity is sworn. Changing faith happens elsewhere, at
                // a wayshrine.
                GUI.enabled = current == null;
                if (GUILayout.Button(FefLoc.L((current == d.Id ? "> " : "") + d.Name), current == d.Id ? s_sel : s_btn, GUILayout.Width(140f)))
                    FairyDeities.Set(p, d.Id);
                GUI.enabled = true;
                // A deity out of step with the hero's alignment is marked as giving no boon.
                bool ok = FefAlignment.DeityCompatible(p, d.Id);
                GUILayout.Label(FefLoc.L(d.Domain + " (" + FefAlignment.Long(FefFeats120.DeityAlignment(d.Id)) + "): " + d.Boon + (ok ? "" : " - out of step with your alignment, the boon would be silent")), s_txt);
                GUILayout.EndHorizontal();
            }
        }

        // Any allowed class other than the main one can be taken as the second class.
        private void DrawMulticlass(Player p)
        {
            var main = PlayerClass.Get(p);
            var second = FairyMulticlass.Get(p);
            int lvl = PlayerLevel.Level(p);
            GUILayout.Label(FefLoc.L("Multiclass"), s_h);
            GUILayout.Label(FefLoc.L("From level " + 4 + ", train in a second class. You learn its spells " + 3 + " levels later than a single-class caster would. Class abilities (Z/X) stay with your main class."), s_small);
            if (string.IsNullOrEmpty(main))
            {
                GUILayout.Label(FefLoc.L("Choose your main class first."), s_txt);
                return;
            }
            if (FefPhbMulticlass.On)
                GUILayout.Label(FefLoc.L("PHB multiclassing (House Rules): 13 in both classes' key abilities; your levels split between the classes (fef multiclass level main|second)."), s_small);
            // The level gate drops to 2 under PHB multiclassing, although the text above always
            // says level 4.
            int need = FefPhbMulticlass.On ? 2 : 4;
            if (lvl < need) { GUILayout.Label(FefLoc.L("Reach level " + need + " to multiclass."), s_txt); return; }
            // Only one second class can be taken; once one is set, the picker is replaced by a
            // summary.
            if (second != null)
            {
                GUILayout.Label(FefLoc.L("Second class: " + second + ". A vendor reset clears it." + (FefPhbMulticlass.On ? " " + FefPhbMulticlass.Text(p) : "")), s_txt);
                return;
            }
            foreach (var c in ClassDefs.All)
            {
                // The main class and any class not allowed are left out of the picker.
                if (c.Id == main || !FefAllowed.ClassAllowed(c.Id)) continue;
                if (GUILayout.Button(FefLoc.L(Localization.instance.Localize(c.DisplayNameToken)), s_btn, GUILayout.Width(220f)))
                {
                    // A failed check shows the reason on screen and picks nothing. The loop keeps
                    // drawing the remaining buttons.
                    if (!FefPhbMulticlass.CanTake(p, c.Id, out var why))
                    {
                        p.Message(MessageHud.MessageType.Center, FefLoc.L(why));
                        continue;
                    }
                    FairyMulticlass.Set(p, c.Id);
                    FefPhbMulticlass.OnPick(p);
                }
            }
        }
    }
}
