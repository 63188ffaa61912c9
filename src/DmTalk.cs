/*
 * An IMGUI panel for talking to the Dungeon Master. One live instance registers itself in Awake,
 * and the static entry points route through SetOpen, which blocks game input and places the
 * window. OnGUI draws the window either free-floating and draggable, or pinned to a rect that the
 * inventory host supplies; the free position is saved while it is hosted and restored afterwards.
 * Conversation lines and offers are read from FefDmTalk, and every typed line, offer or quick chip
 * goes to FefAutoDm.Ask. Harmony postfixes add NPC speech and announcements to that log and scale
 * FefAutoDm.Pace by FefDmTalk.PaceMul.
 */
using System.Linq;
using HarmonyLib;
using BepInEx.Configuration;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace FairyRace
{
    /// <summary>
    /// Player-side conversation with the autonomous Dungeon Master: freeform chat through a fef request,
    /// the DM's replies in a log, and quick-answer buttons when it offers options.
    /// </summary>
    public class FefDmTalkWindow : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake, so the static Toggle, Open, Close and SelfTestClickX do nothing until
        /// an instance exists; a later Awake replaces it.
        /// </summary>
        private static FefDmTalkWindow s_inst;
        public static bool Visible;
        private Rect m_rect;
        private Vector2 m_scroll;
        private Vector2 m_storyScroll;
        /// <summary>
        /// Tab index into tabNames in DrawBody: 0 conversation, 1 story so far, 2 relics.
        /// </summary>
        private int m_tab;
        private string m_input = "";
        /// <summary>
        /// A request to scroll the log to its end; it is consumed on the next Repaint of the
        /// conversation tab.
        /// </summary>
        private static bool s_down;
        /// <summary>
        /// Recomputed on every conversation-tab draw from the name of the focused control.
        /// </summary>
        private static bool s_typing;
        private const string InputName = "fef_dmtalk_input";

        /// <summary>Set while pinned inside the inventory window - the host drew it this frame.</summary>
        public static bool Hosted;
        private static int s_focus; // selftest: +1 force-focus input, -1 drop it, then clear

        private GUIStyle m_line, m_who;

        private void Awake() { s_inst = this; }

        public static void Toggle() { if (s_inst != null) s_inst.SetOpen(!Visible); }
        public static void Open() { if (s_inst != null && !Visible) s_inst.SetOpen(true); }
        public static void Close() { if (s_inst != null && Visible) s_inst.SetOpen(false); }

        /// <summary>True while the typing box has focus - the hotkeys back off so keystrokes reach it.</summary>
        public static bool Typing { get { return Visible && s_typing; } }

        /// <summary>The configured toggle key - with the ribbon on, the player is sent to its talk tab.</summary>
        public static void KeyToggle()
        {
            // With the ribbon on, the key acts on the ribbon's talk tab: it closes if that tab is
            // already active and switches to it otherwise.
            if (FefRibbon.On && Player.m_localPlayer != null)
            {
                if (FefRibbon.Active == "talk") Close();
                else FefRibbon.Go("talk");
                return;
            }
            Toggle();
        }

        /// <summary>Debug verification: focus the typing box (on=true), or drop its focus (on=false).</summary>
        public static void SelfTestFocusInput(bool on) { s_focus = on ? 1 : -1; }

        /// <summary>Debug verification: click the panel's X.</summary>
        public static void SelfTestClickX()
        {
            // Takes the same deferred path as the X button, handled at the end of OnGUI.
            if (s_inst != null) s_inst.m_close = true;
        }

        public static void ScrollDown() { s_down = true; }

        private void SetOpen(bool on)
        {
            // The early return keeps BlockInput from being called twice for the same state.
            if (on == Visible) return;
            Visible = on;
            if (!on) { s_typing = false; Hosted = false; } // reasserted by the next repaint of an open panel
            // A failure to block input is ignored so that opening and closing still go ahead.
            try { Jotunn.Managers.GUIManager.BlockInput(on); } catch { }
            if (on)
            {
                float pw = Mathf.Min(760f, FefImgui.W - 40f);
                float ph = Mathf.Min(760f, FefImgui.H - 60f);
                // Example: on a 1920x1080 screen the panel is 760x760 at x=1130, y=160; on a
                // 700-wide screen it is 660 wide at x=10.
                m_rect = new Rect(FefImgui.W - pw - 30f, (FefImgui.H - ph) / 2f, pw, ph);
                s_down = true;
            }
            // Dropping keyboard focus means the text field starts unfocused, so s_typing reads
            // false on the next draw.
            GUIUtility.keyboardControl = 0;
        }

        private void Update()
        {
            // This check comes before the typing check, so Escape closes the panel even while the
            // player is typing.
            if (Visible && (Player.m_localPlayer == null || Input.GetKeyDown(KeyCode.Escape)))
            {
                SetOpen(false);
                return;
            }
            KeyboardShortcut? k = FefDmTalk.Key?.Value;
            if (k == null || k.Value.MainKey == KeyCode.None) return;
            // While the text field has focus, the hotkey is ignored so that its character can be
            // typed.
            if (Visible && s_typing) return;
            // Either source counts as a press; the raw Input check applies only while the panel is
            // open.
            if (!FefKeys.Down(k.Value.MainKey) && !(Visible && Input.GetKeyDown(k.Value.MainKey))) return;
            // Every configured modifier must be held, and a single missing one cancels the toggle.
            foreach (var m in k.Value.Modifiers) if (!Input.GetKey(m)) return;
            KeyToggle();
        }

        private void OnGUI()
        {
            if (!Visible) return;
            FefImgui.Ensure();
            FefImguiSkin.Use();
            var tm = FefImgui.Begin();
            Rect free;
            bool hosted = FefInventoryUi.HostRect(FefImgui.Scale, out free);
            if (hosted)
            {
                // On the first hosted pass the free-floating rect is saved, so the player's
                // dragged position comes back when hosting ends.
                if (!m_wasHosted) { m_freeRect = m_rect; m_wasHosted = true; }
                m_rect = free;
            }
            else if (m_wasHosted) { m_rect = m_freeRect; m_wasHosted = false; }
            // OnGUI runs for several event types per frame, and the public flag is only updated on
            // Repaint; SetOpen(false) clears it.
            if (Event.current.type == EventType.Repaint) Hosted = hosted;
            m_rect = GUI.Window(1178945108, m_rect, Draw, "", FefImgui.Panel);
            // Without this re-pin, the window system could nudge the hosted panel away from the
            // host rect.
            if (hosted) m_rect = free; // the window system may have nudged it; pin it back
            else
            {
                // Mathf.Max(0) handles a window wider than the screen by pinning it to the left
                // edge instead of clamping with an inverted range.
                m_rect.x = Mathf.Clamp(m_rect.x, 0f, Mathf.Max(0f, FefImgui.W - m_rect.width));
                m_rect.y = Mathf.Clamp(m_rect.y, 0f, Mathf.Max(0f, FefImgui.H - m_rect.height));
            }
            FefImgui.End(tm);
            // Close requests are applied after the window has been drawn; a hosted panel asks the
            // ribbon to close everything, and a free one closes itself.
            if (m_close)
            {
                m_close = false;
                if (m_wasHosted) FefRibbon.CloseExcept(null);
                else SetOpen(false);
            }
        }
        private bool m_wasHosted;
        private bool m_close;

        // Room for the ribbon: the window grows up to this wide when it is hosted in the inventory stack.
        private const float HostedMaxW = 1000f;
        private Rect m_freeRect;

        /// <summary>
        /// Colours by line kind; an unknown kind falls back to FefImgui.Beige.
        /// </summary>
        private Color KindColor(string kind)
        {
            switch (kind)
            {
                case "dm": return new Color(1f, 0.78f, 0.4f);
                case "npc": return new Color(0.82f, 0.66f, 1f);
                case "player": return new Color(0.6f, 0.85f, 1f);
                case "beat": return new Color(0.95f, 0.88f, 0.7f);
                case "hint": return new Color(0.7f, 0.95f, 0.7f);
                default: return FefImgui.Beige;
            }
        }

        private void Draw(int id)
        {
            if (m_wasHosted)
            {
                GUILayout.BeginHorizontal(); GUILayout.FlexibleSpace();
                GUILayout.BeginVertical(GUILayout.MaxWidth(HostedMaxW));
            }

            DrawBody();

            if (m_wasHosted)
            {
                GUILayout.EndVertical(); GUILayout.FlexibleSpace(); GUILayout.EndHorizontal();
            }
            else GUI.DragWindow(new Rect(0f, 0f, 10000f, 40f));
        }

        private void DrawBody()
        {
            // The styles are built once, on the first draw, copied from FefImgui's styles after
            // FefImgui.Ensure has run.
            if (m_line == null)
            {
                m_line = new GUIStyle(FefImgui.Body) { wordWrap = true, richText = true };
                m_who = new GUIStyle(FefImgui.Small) { richText = true };
            }
            RCampaign c = FefRealmPlus.Campaign;
            GUILayout.BeginHorizontal();
            GUILayout.Label(FefLoc.L("The Dungeon Master"), FefImgui.Title, GUILayout.Height(40f));
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("X", FefImgui.Button, GUILayout.Width(36f), GUILayout.Height(32f))) m_close = true;
            GUILayout.EndHorizontal();
            // The chapter's stage is clamped to 0..4 before indexing StageNames; once Current
            // passes the last chapter, "the tale is told" is shown instead.
            GUILayout.Label(FefLoc.L(
                (c == null ? "No tale is running" :
                c.Name + "  -  " + FefTale.ThemeOf(c).Name +
                    (c.Current < c.Chapters.Count
                        ? "  -  " + c.Chapters[c.Current].Title + " (" + FefTale.StageNames[Mathf.Clamp(FefTale.Stage(c.Chapters[c.Current].Realm), 0, 4)] + ")"
                        : "  -  the tale is told")) +
                (FefAutoDm.Running ? "" : "   (no DM is running - the host starts one with fef autodm start)")),
                FefImgui.Small);
            GUILayout.BeginHorizontal();
            string[] tabNames = { "Conversation", "The story so far", "Relics" };
            for (int ti = 0; ti < tabNames.Length; ti++)
                if (GUILayout.Toggle(m_tab == ti, FefLoc.L(tabNames[ti]), FefImgui.Button, GUILayout.Height(32f))) m_tab = ti;
            GUILayout.EndHorizontal();
            GUILayout.Space(4f);
            // Both text tabs share one scroll position and return early, so offers, chips and the
            // input row appear only on the conversation tab.
            if (m_tab == 1 || m_tab == 2)
            {
                m_storyScroll = GUILayout.BeginScrollView(m_storyScroll, FefImgui.Inset, GUILayout.ExpandHeight(true));
                GUILayout.Label(FefLoc.L(m_tab == 1 ? FefTale.StatusText() + "\n\n" + RecentDeeds() : FefTale.ItemsText()), m_line);
                GUILayout.EndScrollView();
                return;
            }
            m_scroll = GUILayout.BeginScrollView(m_scroll, FefImgui.Inset, GUILayout.ExpandHeight(true));
            if (FefDmTalk.Lines.Count == 0)
                GUILayout.Label(FefLoc.L("Say anything to the Dungeon Master. Try: \"look around\", \"who's here?\", \"I need a hint\", " +
                    "\"tell me about the villain\", \"I want to find my lost sister\", \"more fights please\", or tell it what you do."), m_line);
            foreach (FefDmTalk.Line ln in FefDmTalk.Lines)
            {
                string hex = ColorUtility.ToHtmlStringRGB(KindColor(ln.Kind));
                // "dm" and "hint" get fixed tags, "beat" gets none, and every other kind is tagged
                // with the speaker; an empty tag makes the whole line italic instead.
                string tag = ln.Kind == "dm" ? "DM" : ln.Kind == "beat" ? "" : ln.Kind == "hint" ? "Hint" : ln.Who;
                string pre = tag.Length > 0 ? "<b><color=#" + hex + ">" + FefLoc.L(tag) + ":</color></b> " : "<i>";
                GUILayout.Label(pre + "<color=#" + hex + ">" + FefLoc.L(ln.Text) + "</color>" + (tag.Length > 0 ? "" : "</i>"), m_line);
            }
            GUILayout.EndScrollView();
            // float.MaxValue is clamped by the scroll view to its end, and it is set on Repaint,
            // after the content height has been laid out.
            if (s_down && Event.current.type == EventType.Repaint) { m_scroll.y = float.MaxValue; s_down = false; }
            // The waiting note appears only alongside offers.
            if (FefDmTalk.WaitingFor.Length > 0 && FefDmTalk.Offers.Count > 0)
                GUILayout.Label("<i>" + FefLoc.L("Waiting for: " + FefDmTalk.WaitingFor) + "</i>", m_line);
            if (FefDmTalk.Offers.Count > 0)
            {
                GUILayout.BeginHorizontal();
                for (int i = 0; i < FefDmTalk.Offers.Count; i++)
                {
                    // Three buttons per row: at i=3 the first row is closed and a second one
                    // begins.
                    if (i > 0 && i % 3 == 0) { GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); }
                    int num = i + 1;
                    if (GUILayout.Button(FefLoc.L(num.ToString() + ". " + FefDmTalk.Offers[i]), FefImgui.Button, GUILayout.Height(32f)))
                    {
                        Send(FefDmTalk.Offers[i]);
                        // The offers are cleared after sending, and the loop breaks because the
                        // list it iterates has just been emptied.
                        FefDmTalk.Offers.Clear();
                        break;
                    }
                }
                GUILayout.EndHorizontal();
            }
            GUILayout.BeginHorizontal();
            foreach (string chips in new string[] { "Look around", "Who's here?", "Hint", "Recap", "Our standing" })
                if (GUILayout.Button(FefLoc.L(chips), FefImgui.Button, GUILayout.Height(30f))) Send(chips);
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            Event e = Event.current;
            // Computed before the TextField is drawn, so it reflects focus left by earlier events.
            s_typing = GUIUtility.keyboardControl != 0 && GUI.GetNameOfFocusedControl() == InputName;
            // Enter only submits while the text field itself has focus.
            bool enter = e != null && e.type == EventType.KeyDown && (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter) && s_typing;
            if (enter) e.Use(); // swallow Enter so the game does not also send a chat line
            GUI.SetNextControlName(InputName);
            m_input = GUILayout.TextField(m_input ?? "", 300, FefImgui.Input, GUILayout.ExpandWidth(true), GUILayout.Height(32f));
            // The self-test focus change is applied on a Repaint and then cleared, so it takes
            // effect once.
            if (s_focus != 0 && e != null && e.type == EventType.Repaint)
            {
                if (s_focus > 0) GUI.FocusControl(InputName);
                else GUIUtility.keyboardControl = 0;
                s_focus = 0;
            }
            if (GUILayout.Button(FefLoc.L("Say"), FefImgui.Button, GUILayout.Width(80f), GUILayout.Height(32f)) || enter)
            {
                // Blank input stays in the field unsent; focus is returned to the field so the
                // player can keep typing.
                if (!string.IsNullOrWhiteSpace(m_input)) { Send(m_input.Trim()); m_input = ""; }
                GUI.FocusControl(InputName);
            }
            GUILayout.EndHorizontal();
        }

        private static string RecentDeeds()
        {
            var ds = FefTale.Deeds();
            if (ds.Count == 0) return "No deeds yet. What you choose in conversations with the townsfolk is remembered here.";
            // Only the last 15 deeds are shown (20 deeds skip 5), with 1-based chapters; tags such
            // as "major,trade" lose "major" and their edge commas, giving "trade".
            return "Deeds:\n" + string.Join("\n", Enumerable.Select(Enumerable.Skip(ds, System.Math.Max(0, ds.Count - 15)),
                x => "  Ch " + (x.Chapter + 1) + " - " + (x.Who.Length > 0 ? x.Who + ": " : "") + x.Text +
                     (x.Tags.Length > 0 ? "  [" + x.Tags.Replace("major", "").Trim(',') + "]" : "")));
        }

        private static void Send(string text)
        {
            // Blank text is dropped, and exceptions from Ask are logged as warnings rather than
            // escaping into the GUI pass.
            if (string.IsNullOrWhiteSpace(text)) return;
            try { FefAutoDm.Ask(text); }
            catch (System.Exception ex) { Logger.LogWarning("fef dm talk: " + ex.Message); }
        }
    }

    // Feed the conversation log with what the game already says: DM/NPC speech and story beats.
    [HarmonyPatch(typeof(FefCampaign), "ShowNpc")]
    public static class FefDmTalk_Npc_Patch
    {
        private static void Postfix(string name, string text)
        {
            // Only the exact speaker name "Dungeon Master" counts as the DM; errors are swallowed
            // so the patched call is unaffected.
            try { FefDmTalk.AddLine(name == "Dungeon Master" ? "dm" : "npc", name, text); } catch { }
        }
    }

    [HarmonyPatch(typeof(FefDm), "ShowAnnounce")]
    public static class FefDmTalk_Announce_Patch
    {
        private static void Postfix(string text)
        {
            // Announcements become unattributed beat lines, which the log shows in italics.
            try { FefDmTalk.AddLine("beat", "", text); } catch { }
        }
    }

    // Pacing scales the story's timed steps.
    [HarmonyPatch(typeof(FefAutoDm), "Pace")]
    public static class FefDmTalk_Pace_Patch
    {
        private static void Postfix(ref float __result)
        {
            // Example: a pace of 10 with a PaceMul of 0.5 becomes 5.
            try { __result *= FefDmTalk.PaceMul; } catch { }
        }
    }
}
