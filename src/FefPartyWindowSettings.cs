/*
 * Two pieces serve the party window. The first is a settings popup drawn with IMGUI: it is one
 * lazily created object that is kept across scene loads, and it writes each changed widget
 * straight back to its config entry. The second is a static broadcaster. Tick runs with the local
 * player at most once a second; it packs that player's card and position into one separator-joined
 * string and sends it to everyone. Receive keeps the cards from the same party in a table keyed by
 * name, and Fresh returns the ones heard within five seconds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    /// <summary>The popup where the party window is set up: which party members it shows, the preset
    /// detail, or a custom set of fields, its place and its size. Changes apply at once and are saved.</summary>
    public class FefPartyWindowSettings : MonoBehaviour
    {
        /// <summary>
        /// The single popup instance; _open tracks visibility separately from the component's
        /// enabled flag.
        /// </summary>
        private static FefPartyWindowSettings s_i;
        private bool _open;

        public static bool IsOpen => s_i != null && s_i._open;

        /// <summary>
        /// Game input is blocked only on the closed-to-open transition, so each block is paired
        /// with exactly one release in Close.
        /// </summary>
        public static void Open()
        {
            if (s_i == null)
            {
                var o = new GameObject("FefPartyWindowSettings");
                DontDestroyOnLoad(o);
                s_i = o.AddComponent<FefPartyWindowSettings>();
            }
            if (!s_i._open) GUIManager.BlockInput(true);
            s_i._open = true;
            s_i.enabled = true;
        }

        public static void Close()
        {
            // The early return when already closed keeps BlockInput(false) from running twice for
            // one opening.
            if (s_i == null || !s_i._open) return;
            s_i._open = false;
            s_i.enabled = false;
            GUIManager.BlockInput(false);
        }

        public static void Toggle() { if (IsOpen) Close(); else Open(); }

        void Update()
        {
            if (!_open) return;
            // Closes when the local player is gone or the escape guard fires, which releases the
            // input block.
            if (Player.m_localPlayer == null || FefEscGuard.Pressed()) Close();
        }

        private static GUIStyle s_window, s_h, s_btn, s_sel, s_small, s_tog;

        private void Draw(int id) { FefPadGui.Begin("party"); try { DrawBody(); } finally { FefPadGui.End(); } }
        void OnGUI()
        {
            // OnGUI can still arrive after Close; disabling here stops further calls until Open
            // re-enables.
            if (!_open) { enabled = false; return; }
            FefPartyGui.OnGuiCalls++;
            FefImguiSkin.Use();
            FefImgui.Ensure();
            // Styles are built on the first drawn frame and kept in statics for every later frame.
            if (s_window == null || s_tog == null)
            {
                // The checkboxes are Unity's own and take their art from the skin.
                s_h = new GUIStyle(FefImgui.Header) { fontSize = 20 };
                s_btn = new GUIStyle(FefImgui.Button) { fontSize = 17, padding = new RectOffset(8, 8, 4, 4) };
                s_sel = new GUIStyle(s_btn);
                // The highlighted option takes the button's onNormal background, or its hover
                // background when that is null.
                s_sel.normal.background = s_btn.onNormal.background ?? s_btn.hover.background;
                s_sel.normal.textColor = s_btn.hover.textColor;
                s_small = new GUIStyle(FefImgui.Small) { wordWrap = true };
                s_tog = new GUIStyle(GUI.skin.toggle)
                {
                    font = FefLoc.Font(FefImgui.Body.font),
                    fontSize = 17
                };
                s_tog.normal.textColor = s_tog.onNormal.textColor = s_tog.hover.textColor = s_tog.onHover.textColor = FefImgui.Body.normal.textColor;
                s_window = FefImgui.Panel;
            }
            var saved = FefImgui.Begin();
            float sw = FefImgui.W, sh = FefImgui.H;
            // Capped at 640×700 and kept 20 px inside each screen edge, then centred. For example,
            // on a 1280×720 screen the window is 640×680 at (320, 20).
            float ww = Mathf.Min(640f, sw - 40f), wh = Mathf.Min(700f, sh - 40f);
            var win = new Rect((sw - ww) / 2f, (sh - wh) / 2f, ww, wh);
            // Beside the inventory when the inventory is open.
            if (FefInventoryUi.HostRect(FefImgui.Scale, out var host)) win = host;
            // The fixed window id keeps IMGUI treating this as the same window each frame.
            GUILayout.Window(6221064, win, Draw, "", FefImgui.Panel);
            FefImgui.End(saved);
        }

        /// <summary>A bold caption above a row of options, the chosen one highlighted; the choice
        /// is kept as the row's text in the config.</summary>
        private void Choice(string label, ConfigEntry<string> e, string[] options)
        {
            GUILayout.Label(FefLoc.L(label), s_h);
            var v = FefSettingsWidgets.Choice(e.Value, options, s_btn, s_sel);
            // Writing only on change avoids a config write on every frame.
            if (v != e.Value) e.Value = v;
        }

        /// <summary>One check box, labelled. A custom-only box switches Detail to Custom when changed.</summary>
        private void Check(string label, ConfigEntry<bool> e, bool customOnly = false)
        {
            bool v = FefSettingsWidgets.Check(label, e.Value, s_tog);
            if (v != e.Value)
            {
                e.Value = v;
                // Ticking any per-field box means the preset is no longer in force, so Detail is
                // forced to Custom.
                if (customOnly && FefPartyWindow.Detail.Value != "Custom") FefPartyWindow.Detail.Value = "Custom";
            }
        }

        private void DrawBody()
        {
            GUILayout.Label(FefLoc.L("Party Window"), FefImgui.Title);
            GUILayout.Label(FefLoc.L("What your party members' cards show. Changes apply at once and are saved. Toggle the window with " + FefPartyWindow.ToggleKey.Value.MainKey + "."), s_small);

            Check("Show the party window", FefPartyWindow.Enabled);
            Choice("Whose cards", FefPartyWindow.Show, FefPartyWindow.Sources);
            Choice("Detail", FefPartyWindow.Detail, FefPartyWindow.Details);

            GUILayout.Label(FefLoc.L("Custom detail (ticking one switches Detail to Custom):"), s_small);
            GUILayout.BeginHorizontal();
            GUILayout.BeginVertical();
            Check("Health", FefPartyWindow.Health, customOnly: true);
            Check("Stamina", FefPartyWindow.Stamina, customOnly: true);
            Check("Eitr", FefPartyWindow.Eitr, customOnly: true);
            Check("Level and class", FefPartyWindow.LevelClass, customOnly: true);
            GUILayout.EndVertical();
            GUILayout.BeginVertical();
            Check("Armor class", FefPartyWindow.ArmorClass, customOnly: true);
            Check("Conditions and exhaustion", FefPartyWindow.Conditions, customOnly: true);
            Check("Distance", FefPartyWindow.Distance, customOnly: true);
            Check("Inspiration", FefPartyWindow.Inspiration, customOnly: true);
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();

            Choice("Position", FefPartyWindow.Position, FefPartyWindow.Positions);
            FefImgui.Ensure();
            float sc = FefImgui.Slider("Size", FefPartyWindow.Scale.Value, 0.6f, 1.8f, default, "0.0");
            // Stored rounded to one decimal and only after a move of more than 0.01. For example,
            // dragging to 1.27 stores 1.3.
            if (Mathf.Abs(sc - FefPartyWindow.Scale.Value) > 0.01f) FefPartyWindow.Scale.Value = Mathf.Round(sc * 10f) / 10f;
            float n = FefImgui.Slider("Most cards", FefPartyWindow.MaxShown.Value, 1f, 10f, default, "0");
            // The slider's float is rounded to a whole card count, and it is written only when
            // that count differs.
            if (Mathf.RoundToInt(n) != FefPartyWindow.MaxShown.Value) FefPartyWindow.MaxShown.Value = Mathf.RoundToInt(n);
            Check("Include my own card", FefPartyWindow.ShowSelf);
            Check("Hide while the inventory or map is open", FefPartyWindow.HideInInventory);
            GUILayout.FlexibleSpace();
            // The join button appears when its config entry does not exist yet or is on. This
            // popup closes before the join popup opens.
            if (FefJoinFriend.Enabled == null || FefJoinFriend.Enabled.Value)
                if (GUILayout.Button(FefLoc.L("Join a party member or friend"), s_btn, GUILayout.Height(36)) | FefPadGui.Layout()) { Close(); FefJoinFriend.Open(); }
            if (GUILayout.Button(FefLoc.L("Close"), s_btn, GUILayout.Height(36)) | FefPadGui.Layout()) Close();
        }
    }

    /// <summary>Party cards shared across the whole area: each member's own card is sent in a
    /// routed call to everyone, checked every second, and a card not heard from in five seconds
    /// is no longer counted as fresh.</summary>
    public static class FefPartyFar
    {
        /// <summary>
        /// Routed RPC name, shared by the sender and the receiver.
        /// </summary>
        public const string Rpc = "FEF_PartyCard";

        /// <summary>
        /// A remote card with the sender's reported position, the local Time.time it arrived and
        /// the party it was sent under.
        /// </summary>
        public class Far { public FefPartyWindow.Card Card; public Vector3 Pos; public float At; public string Party; }
        /// <summary>
        /// Keyed by card name, ignoring case, so a newer card from the same name replaces the older
        /// one.
        /// </summary>
        private static readonly Dictionary<string, Far> s_far = new Dictionary<string, Far>(StringComparer.OrdinalIgnoreCase);
        private static float s_next;
        private static string s_lastKey;
        private static float s_keepAlive;    // resend the unchanged card before the remote's five seconds run out

        /// <summary>
        /// Does nothing until the routed RPC system exists. The ArgumentException catch lets this
        /// be called again safely.
        /// </summary>
        public static void Register()
        {
            if (ZRoutedRpc.instance == null) return;
            try
            {
                ZRoutedRpc.instance.Register<string, string>(Rpc, (sender, party, packed) => Receive(party, packed));
            }
            catch (System.ArgumentException) { /* already registered */ }
        }

        /// <summary>
        /// A positive MaxDistance setting wins. Otherwise the range is 3 × (near simulation
        /// distance, at least 1, else 2 if unreadable, + 0.5) × 64. For example, with d = 2 that is
        /// 3 × 2.5 × 64 = 480.
        /// </summary>
        public static float Range()
        {
            float m = FefPartyWindow.MaxDistance != null ? FefPartyWindow.MaxDistance.Value : 0f;
            if (m > 0f) return m;
            float d = 2f;
            try { if (ZNet.instance != null) d = ZNet.instance.GetSyncedSimulationDistance().NearSimulationDistance; } catch { }
            return 3f * (Mathf.Max(1f, d) + 0.5f) * 64f;
        }

        /// <summary>
        /// Returns a list copy, so callers can iterate while Receive adds entries. Stale entries
        /// are filtered out here, not removed.
        /// </summary>
        public static IEnumerable<Far> Fresh(string party)
        {
            return s_far.Values.Where(f => f.Party == party && Time.time - f.At < 5f).ToList();
        }

        public static void Tick(Player me)
        {
            // s_next limits the work to once per second.
            if (me == null || Time.time < s_next) return;
            s_next = Time.time + 1f;
            string party = FefParty.PartyOf(me);
            if (party == null) return;
            var c = FefPartyWindow.Read(me, me);
            var p = me.transform.position;
            var inv = CultureInfo.InvariantCulture;
            string F(float v) => v.ToString("0.#", inv);
            // Thirteen card fields joined by the unit separator. Numbers use invariant culture
            // with at most one decimal so that any locale can parse them, and null strings become
            // empty.
            string card = string.Join("\u001F", new[] { c.Name, F(c.Hp), F(c.HpMax), F(c.Sta), F(c.StaMax), F(c.Eitr), F(c.EitrMax),
                c.Ac.ToString(inv), c.Exh.ToString(inv), c.Downed.ToString(inv), c.Insp ? "1" : "0", c.LevelClass ?? "", c.Conds ?? "" });
            // Three position fields are appended, making the 16 fields that Receive requires.
            string packed = card + "\u001F" + F(p.x) + "\u001F" + F(p.y) + "\u001F" + F(p.z);
            // Sent when something shown changes or every four seconds regardless: the others
            // drop a card they have not heard from in five seconds, so an unchanged card has to
            // keep arriving.
            string key = party + "\u001E" + card
                + "\u001F" + Mathf.RoundToInt(p.x) + "\u001F" + Mathf.RoundToInt(p.y) + "\u001F" + Mathf.RoundToInt(p.z);
            if (key == s_lastKey && Time.time < s_keepAlive) return;
            s_lastKey = key;
            s_keepAlive = Time.time + 4f;
            // Without the routed RPC system the packed card goes straight to Receive; otherwise
            // target 0 sends it to everybody.
            if (ZRoutedRpc.instance == null) Receive(party, packed);
            else ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, party, packed);
        }

        private static void Receive(string party, string packed)
        {
            try
            {
                var me = Player.m_localPlayer;
                // Cards from any other party, or arriving while there is no local player, are
                // dropped.
                if (me == null || party != FefParty.PartyOf(me)) return;
                var v = (packed ?? "").Split('\u001F');
                // Short messages are rejected, and so is the local player's own card, matched by
                // name.
                if (v.Length < 16 || v[0] == me.GetPlayerName()) return;
                var inv = CultureInfo.InvariantCulture;
                // Unparseable floats become -1 and ints become 0. HpMax is clamped to at least 1,
                // so both "0" and garbage give 1.
                float Fl(string s) => float.TryParse(s, NumberStyles.Float, inv, out var x) ? x : -1f;
                int In(string s) => int.TryParse(s, NumberStyles.Integer, inv, out var x) ? x : 0;
                var c = new FefPartyWindow.Card
                {
                    Name = v[0],
                    Hp = Fl(v[1]), HpMax = Mathf.Max(1f, Fl(v[2])), Sta = Fl(v[3]), StaMax = Fl(v[4]),
                    Eitr = Fl(v[5]), EitrMax = Fl(v[6]), Ac = In(v[7]), Exh = In(v[8]), Downed = In(v[9]),
                    Insp = v[10] == "1", LevelClass = v[11], Conds = v[12]
                };
                // The arrival time uses the receiver's own clock, so Fresh's five-second window
                // does not depend on the sender's time.
                s_far[v[0]] = new Far { Card = c, Pos = new Vector3(Fl(v[13]), Fl(v[14]), Fl(v[15])), At = Time.time, Party = party };
            }
            catch { }
        }

        /// <summary>
        /// Drops every stored remote card.
        /// </summary>
        public static void Clear() { s_far.Clear(); }
    }
}
