using System;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    // Talking to one of your companions: what they're wearing and holding, how they're doing, and the orders
    // (follow you / stay put, fight / stand down, how close together you travel). Orders are one save per tap;
    // the body below them is scrollable and Close is always on the bottom row.
    public class FefHirelingWindow : MonoBehaviour
    {
        private static FefHirelingWindow s_inst;

        public static FefHireling Target;
        private static bool s_open;

        private Rect m_rect;
        private Vector2 m_scroll;
        private bool m_confirmDismiss;
        // 0 = orders and gear; 1 = their work.
        private int m_tab;
        private bool m_good;

        // How close you have to stand to hold a hireling still while you talk to them. Further away and they go
        // right on with what they are doing (walking back to you, or working).
        public const float HoldRange = 10f;
        private string m_note = "";
        private string m_rename;
        private bool m_renaming;

        public static bool Visible => s_open && Target != null;

        // True while this is the hireling being spoken to: they stand still and face you.
        public static bool Holding(FefHireling h)
        {
            // Only the one hireling the open window shows can be held; any other, or any hireling
            // after the window closes, goes on with its AI.
            if (h == null || !s_open || Target != h)
            {
                return false;
            }
            Player p = Player.m_localPlayer;
            // With no local player nobody is close enough, so nothing is held.
            return p != null && Vector3.Distance(p.transform.position, h.transform.position) <= HoldRange;
        }

        public static void Open(FefHireling h)
        {
            Open(h, false);
        }

        public static void Open(FefHireling h, bool workTab)
        {
            if (h == null)
            {
                return;
            }
            if (s_inst == null)
            {
                var go = new GameObject("FEF_HirelingWindow");
                DontDestroyOnLoad(go);
                s_inst = go.AddComponent<FefHirelingWindow>();
            }
            // Opening the window again on the hireling it already shows keeps its place, note and scroll;
            // any other hireling opens fresh, in the middle of the screen.
            bool reopened = s_open && Target == h;
            Target = h;
            s_open = true;
            s_inst.m_confirmDismiss = false;
            s_inst.m_tab = workTab ? 1 : 0;
            if (!reopened)
            {
                s_inst.m_note = "";
                s_inst.m_scroll = Vector2.zero;
                s_inst.m_renaming = false;
            }
            // Take ownership of their network object so the changes made here stick.
            if (h.View != null && h.View.IsValid() && !h.View.IsOwner())
            {
                h.View.ClaimOwnership();
            }
            // The window is capped at 660 by 880 and kept 20 on each side of a smaller screen;
            // e.g. an 800-high screen gives a 760-high window at y 20.
            float w = Mathf.Min(660f, FefImgui.W - 40f);
            float win_h = Mathf.Min(880f, FefImgui.H - 40f);
            if (!reopened)
            {
                // On a screen shorter than the window the top is held at 20 instead of going
                // negative.
                s_inst.m_rect = new Rect((FefImgui.W - w) / 2f, Mathf.Max(20f, (FefImgui.H - win_h) / 2f), w, win_h);
            }
            // Keep the mouse off the game world while the window is open.
            try
            {
                GUIManager.BlockInput(true);
            }
            catch
            {
            }
        }

        // True while the Companions screen is open, so this window was reached from it.
        public static bool FromMenu => FefInventoryUi.CompanionsOpen;

        public static void Back()
        {
            Close();
        }

        // Closes this window and, when it was opened from the Companions screen, that screen too.
        public static void CloseAll()
        {
            // Close() runs only one line later, but reading the menu state first keeps the result
            // independent of anything Close() might change.
            bool menu = FromMenu; // read before Close() forgets whether the menu was open
            Close();
            if (menu)
            {
                FefInventoryUi.CloseAllCompanions();
            }
        }

        public static void EscPressed()
        {
            Close();
        }

        /// <summary>
        /// Starts well in the past so a comparison against the current frame does not treat the
        /// first frames of a session as just after a close.
        /// </summary>
        public static int ClosedFrame = -10;

        public static void Close()
        {
            if (!s_open)
            {
                return;
            }
            s_open = false;
            Target = null;
            // The frame of closing is recorded so other handlers can tell that this same frame's
            // click or key was already used to close.
            ClosedFrame = Time.frameCount;
            // The text field gives up keyboard focus when this window closes, so the keys belong to the
            // player again.
            GUIUtility.keyboardControl = 0;
            try
            {
                GUIManager.BlockInput(false);
            }
            catch
            {
            }
        }

        private void Update()
        {
            if (!s_open)
            {
                return;
            }
            Player p = Player.m_localPlayer;
            FefHireling h = Target;
            // A hireling that has gone away, lost its network object, or a dead or missing player
            // closes the window on the next frame.
            if (h == null || h.View == null || !h.View.IsValid() || p == null || p.IsDead())
            {
                Close();
                return;
            }
            // Esc closes this window.
            if (FefEscGuard.Pressed())
            {
                EscPressed();
            }
        }

        private void OnGUI()
        {
            if (!Visible)
            {
                return;
            }
            FefImgui.Ensure();
            Matrix4x4 prev = FefImgui.Begin();
            bool hostFits = FefInventoryUi.HostRect(FefImgui.Scale, out Rect frame);
            if (hostFits)
            {
                // Fitted to the host window's rectangle.
                m_rect = frame;
            }
            else
            {
                m_rect = FefHireWindow.Clamp(m_rect, 540f, 560f);
            }
            // GUI.Window returns the dragged rectangle; when a host frame is in use it is
            // overwritten again below so dragging never moves the window off the host.
            m_rect = GUI.Window(1178945097, m_rect, Draw, "", FefImgui.Panel);
            if (hostFits)
            {
                m_rect = frame;
            }
            FefImgui.End(prev);
        }

        private void Draw(int id)
        {
            FefHireWindow.EnsureStyles();
            FefHireling h = Target;
            Player me = Player.m_localPlayer;
            if (h == null || me == null)
            {
                return;
            }
            HireSettings s = h.Settings;
            float sw = m_rect.width - 52f;
            // The scroll view always shows its vertical bar, so its width is taken off every row
            // inside.
            float slw = sw - 24f; // the scroll list's width after its scrollbar
            bool close = false;
            bool openPack = false;

            GUILayout.BeginHorizontal();
            // While renaming, the name becomes a text box with Save and Cancel beside it.
            if (m_renaming)
            {
                m_rename = FefImgui.TextField(m_rename ?? "", sw - 232f, "New name", 24);
                if (GUILayout.Button(FefLoc.L("Save"), FefImgui.BigButton, GUILayout.Width(108f), GUILayout.Height(36f)))
                {
                    string err = h.Rename(m_rename);
                    if (err == null)
                    {
                        m_renaming = false;
                        m_note = "Renamed: " + h.Name + ".";
                        m_good = true;
                    }
                    else
                    {
                        m_note = err;
                        m_good = false;
                    }
                }
                if (GUILayout.Button(FefLoc.L("Cancel"), FefImgui.Button, GUILayout.Width(108f), GUILayout.Height(36f)))
                {
                    m_renaming = false;
                }
            }
            else
            {
                // Up a level only when this window was entered from the Companions screen.
                bool menu = FromMenu;
                if (menu && GUILayout.Button(FefLoc.L("< Companions"), FefImgui.Button, GUILayout.Width(150f), GUILayout.Height(34f)))
                {
                    close = true;
                }
                // The name label fills what the Rename button (116 plus spacing) and, when shown,
                // the back button (150 plus spacing) leave of the row.
                GUILayout.Label(FefLoc.L(h.Name), FefImgui.Title, GUILayout.Height(40f), GUILayout.Width(sw - 124f - (menu ? 156f : 0f)));
                if (GUILayout.Button(FefLoc.L("Rename"), FefImgui.Button, GUILayout.Width(116f), GUILayout.Height(34f)))
                {
                    m_renaming = true;
                    m_rename = h.Name;
                }
            }
            GUILayout.EndHorizontal();
            GUILayout.Label(FefLoc.L(h.Title), FefImgui.Body, GUILayout.Width(sw));
            GUILayout.Label(FefLoc.L(("AC " + h.AC + "      Health " + Mathf.RoundToInt(h.Hum.GetHealth()) + " / " + Mathf.RoundToInt(h.Hum.GetMaxHealth()) + (h.Downed ? "      (downed)" : ""))), FefImgui.Body);
            GUILayout.Label(FefLoc.L(("Paid through day " + FefHire.PaidThrough(me, h) + " (today is day " + FefHire.Day() + ")")), FefImgui.Small);

            GUILayout.BeginHorizontal();
            // GUILayout.Toggle returns the button's state, which stays true while the tab is
            // already selected; the extra test keeps the scroll from being reset every frame.
            if (GUILayout.Toggle(m_tab == 0, FefLoc.L("Orders and gear"), m_tab == 0 ? FefImgui.BigButton : FefImgui.Button, GUILayout.Width(FefHireWindow.Col(sw, 2)), GUILayout.Height(36f)) && m_tab != 0)
            {
                m_tab = 0;
                m_scroll = Vector2.zero;
            }
            // The tab caption names the job in hand: the worker's current job when one is running,
            // otherwise the assigned one.
            if (GUILayout.Toggle(m_tab == 1, FefLoc.L("Work" + (h.Working
                ? " (" + FefJobs.JobWord(h.Worker != null ? h.Worker.Current : h.Job.Job) + ")"
                : "")), m_tab == 1 ? FefImgui.BigButton : FefImgui.Button, GUILayout.Width(FefHireWindow.Col(sw, 2)), GUILayout.Height(36f)) && m_tab != 1)
            {
                m_tab = 1;
                m_scroll = Vector2.zero;
            }
            GUILayout.EndHorizontal();

            // The list takes what the header rows, tab row and bottom bar leave, but never less
            // than 140 so a short window still shows some rows.
            float list_h = Mathf.Max(140f, m_rect.height - 216f - 96f - HoldRange);
            m_scroll = GUILayout.BeginScrollView(m_scroll, false, true, GUIStyle.none, GUI.skin.verticalScrollbar, GUILayout.Height(list_h));
            // The column is set to the list's width, and every section below is measured against that.
            GUILayout.BeginVertical(GUILayout.Width(slw));
            if (m_tab == 1)
            {
                // The jobs page gets a rectangle 180 taller than the list, measured from the
                // window's own position.
                if (FefJobsUi.Draw(h, new Rect(m_rect.x, m_rect.y, m_rect.width, list_h + 180f)))
                    Close(); // a chest to pick, build or open: the window gives way
            }
            else
            {
                OrdersTab(h, s, me, slw);
            }
            GUILayout.EndVertical();
            GUILayout.EndScrollView();

            FefImgui.Divider();
            // While a dismissal awaits confirmation its warning replaces the note and is never
            // shown as good news.
            FefHireWindow.NoteLine(m_confirmDismiss ? "Click Dismiss again to let them go - they drop everything they carry." : m_note, !m_confirmDismiss && m_good);
            GUILayout.BeginHorizontal();
            // One row: call back, pack, chest (when they have one), dismiss, close.
            bool hasChest = FefCompanionChest.HasChest(h);
            float btnW = FefHireWindow.Col(sw, hasChest ? 5 : 4);
            if (GUILayout.Button(FefLoc.L("Call back"), FefHireWindow.Btn, GUILayout.Width(btnW), GUILayout.Height(44f)))
            {
                string cb = FefCompanionNav.Recall(me, h);
                m_note = cb ?? "";
                m_good = true;
                m_confirmDismiss = false;
            }
            if (GUILayout.Button(FefLoc.L("Open their pack"), FefHireWindow.Btn, GUILayout.Width(btnW), GUILayout.Height(44f)))
            {
                // Their pack opens as a container panel; take ownership so the changes made to it stick.
                Container pack = h.Pack;
                openPack = true;
                // The pack is recorded before it opens so the container panel knows which
                // hireling's pack it shows.
                FefChestTags.RemotePack = pack;
                if (h.View != null && h.View.IsValid() && !h.View.IsOwner())
                {
                    h.View.ClaimOwnership();
                }
                pack?.Interact(me, false, false);
            }
            if (hasChest && GUILayout.Button(FefLoc.L("Open their chest"), FefHireWindow.Btn, GUILayout.Width(btnW), GUILayout.Height(44f)))
            {
                openPack = true;
                FefCompanionChest.Open(h, me);
            }
            // A second press dismisses; the first says what it costs.
            bool dismiss = false;
            if (GUILayout.Button(FefLoc.L(m_confirmDismiss ? "Really dismiss?" : "Dismiss"), m_confirmDismiss ? FefHireWindow.BtnOn : FefHireWindow.Btn, GUILayout.Width(btnW), GUILayout.Height(44f)))
            {
                if (!m_confirmDismiss)
                {
                    m_confirmDismiss = true;
                }
                else
                {
                    dismiss = true;
                }
            }
            bool closeAll = GUILayout.Button(FefLoc.L("Close"), FefImgui.BigButton, GUILayout.Width(btnW), GUILayout.Height(44f));
            GUILayout.EndHorizontal();
            // Only the top 44 pixels act as the drag handle, so sliders and buttons below keep
            // their clicks.
            GUI.DragWindow(new Rect(0, 0, 10000, 44));

            // Actions run after the layout is finished, since closing halfway would leave
            // GUILayout groups unbalanced.
            if (dismiss)
            {
                // The window is closed before the hireling quits, so nothing is drawn against a
                // hireling that is leaving.
                Close();
                h.Quit("dismissed");
                return;
            }
            if (closeAll)
            {
                CloseAll();
                return;
            }
            // Opening their pack or chest shows that instead; this window has nothing left to do.
            if (close || openPack)
            {
                Close();
            }
        }

        // The orders page: what they do and how close they stay to you.
        private void OrdersTab(FefHireling h, HireSettings s, Player me, float sw)
        {
            GUIStyle toggle = FefHireWindow.Btn;
            GUIStyle toggleOn = FefHireWindow.BtnOn;
            // Every stretched button here sizes off the content column's own width.
            float halfW = FefHireWindow.Col(sw, 2);

            GUILayout.Label(FefLoc.L("Orders"), FefImgui.Header);
            GUILayout.BeginHorizontal();
            // A toggle returns true every frame it is selected, so settings are saved only when
            // the value actually changes.
            if (GUILayout.Toggle(!s.Stay, FefLoc.L("Follow me"), !s.Stay ? toggleOn : toggle, GUILayout.Width(halfW), GUILayout.MinHeight(36f)))
            {
                if (s.Stay)
                {
                    s.Stay = false;
                    h.SaveSettings(s);
                }
            }
            if (GUILayout.Toggle(s.Stay, FefLoc.L("Stay here"), s.Stay ? toggleOn : toggle, GUILayout.Width(halfW), GUILayout.MinHeight(36f)))
            {
                if (!s.Stay)
                {
                    s.Stay = true;
                    h.SaveSettings(s);
                }
            }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            // Shows the configured wage, or 20 coins when no wage setting is present.
            if (GUILayout.Button(FefLoc.L("Pay a day ahead (" + (FefHire.Wage?.Value ?? 20) + " coins)"), toggle, GUILayout.Width(halfW), GUILayout.MinHeight(36f)))
            {
                FefHire.PayAhead(me, h);
            }
            if (GUILayout.Button(FefLoc.L(s.Mute ? "Muted (click to unmute)" : "Mute their chatter"), s.Mute ? toggleOn : toggle, GUILayout.Width(halfW), GUILayout.MinHeight(36f)))
            {
                s.Mute = !s.Mute;
                h.SaveSettings(s);
            }
            GUILayout.EndHorizontal();
            GUILayout.Label(FefLoc.L(Holding(h) ? "They hold still and face you while this window is open."
                : ("They're " + Mathf.RoundToInt(Vector3.Distance(me.transform.position, h.transform.position)) + " m away: they carry on while you change their orders.")), FefImgui.Small);

            GUILayout.Label(FefLoc.L("Fighting"), FefImgui.Header);
            // One button per value of HireAggro, each an equal share of the column.
            HireAggro[] vals = (HireAggro[])Enum.GetValues(typeof(HireAggro));
            float aggroW = FefHireWindow.Col(sw, vals.Length);
            GUILayout.BeginHorizontal();
            foreach (HireAggro a in vals)
            {
                if (GUILayout.Toggle(s.Aggro == a, FefLoc.L(a.ToString()), s.Aggro == a ? toggleOn : toggle, GUILayout.Width(aggroW), GUILayout.MinHeight(34f)) && s.Aggro != a)
                {
                    s.Aggro = a;
                    h.SaveSettings(s);
                }
            }
            GUILayout.EndHorizontal();
            GUILayout.Label(FefLoc.L(s.Aggro == HireAggro.Passive ? "Never starts or joins a fight; stays out of the way."
                : s.Aggro == HireAggro.Defensive ? "Fights what attacks you, your party or itself."
                : "Attacks any enemy it sees within its chase range."), FefImgui.Small);
            float newChase = Row("Chase enemies up to this far from you", s.Chase, 5f, 60f, "0");
            // Sliders give floats; changes under 0.01 are ignored so a still slider never triggers
            // a save.
            if (Mathf.Abs(newChase - s.Chase) > 0.01f)
            {
                s.Chase = newChase;
                h.SaveSettings(s);
            }
            float newFightMax = Row("In a fight, never go farther from you than", s.FightMax, 4f, 60f, "0");
            if (Mathf.Abs(newFightMax - s.FightMax) > 0.01f)
            {
                s.FightMax = newFightMax;
                h.SaveSettings(s);
            }
            // The closest fighting distance is capped at the hold range, 10 m.
            float newFightMin = Row("In a fight, stay at least this far from you", s.FightMin, 0f, HoldRange, "0.0");
            if (Mathf.Abs(newFightMin - s.FightMin) > 0.01f)
            {
                s.FightMin = newFightMin;
                h.SaveSettings(s);
            }
            GUILayout.Label(FefLoc.L("Travelling"), FefImgui.Header);
            float newTravMin = Row("Stay at least this far from you", s.TravelMin, 1f, 15f, "0.0");
            if (Mathf.Abs(newTravMin - s.TravelMin) > 0.01f)
            {
                s.TravelMin = newTravMin;
                h.SaveSettings(s);
            }
            float newTravMax = Row("Never fall farther behind than", s.TravelMax, 3f, 40f, "0");
            if (Mathf.Abs(newTravMax - s.TravelMax) > 0.01f)
            {
                s.TravelMax = newTravMax;
                h.SaveSettings(s);
            }
            GUILayout.Label(FefLoc.L("Gear"), FefImgui.Header);
            GUILayout.Label(FefLoc.L("Click an item to wear it or take it off."), FefImgui.Small);
            Inventory bag = h.Hum.GetInventory();
            if (bag != null)
            {
                // Worn items come first, then the rest by name; the list is copied so equipping
                // from a button cannot change the collection being looped over.
                foreach (ItemDrop.ItemData i in bag.GetAllItems().OrderByDescending(i => i.m_equipped).ThenBy(i => i.m_shared.m_name).ToList())
                {
                    string nm = Localization.instance.Localize(i.m_shared.m_name) + (i.m_stack > 1 ? " x" + i.m_stack : "") + (i.m_quality > 1 ? "  (quality " + i.m_quality + ")" : "");
                    // Ammo counts as wearable here even when the item does not report itself
                    // equipable.
                    if (!i.IsEquipable() && i.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo)
                    {
                        GUILayout.Label(FefLoc.L("   " + nm), FefImgui.Small);
                    }
                    else
                    {
                        bool worn = h.Hum.IsItemEquiped(i);
                        if (GUILayout.Button(FefLoc.L((worn ? "[worn]  " : "") + nm), worn ? toggleOn : toggle, GUILayout.Width(sw - 6f), GUILayout.MinHeight(32f)))
                        {
                            h.ToggleEquip(i);
                        }
                    }
                }
            }
        }

        private static float Row(string label, float value, float min, float max, string format)
        {
            GUILayout.Label(FefLoc.L(label), FefImgui.Small);
            GUILayout.BeginHorizontal();
            float r = GUILayout.HorizontalSlider(value, min, max, FefImgui.SliderTrack, FefImgui.SliderThumb, GUILayout.ExpandWidth(true));
            // Invariant culture keeps the decimal point the same in every language, e.g. "2.5 m".
            GUILayout.Label(FefLoc.L(r.ToString(format, CultureInfo.InvariantCulture) + " m"), FefImgui.Value, GUILayout.Width(70f), GUILayout.Height(26f));
            GUILayout.EndHorizontal();
            return r;
        }
    }
}
