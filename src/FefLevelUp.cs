/*
 * Queues and shows the level-up panel. Notify writes the oldest unshown start level into the
 * player's customData under PendingKey. Show reads and clears it, decides whether an Ability Score
 * Improvement is offered, and gathers the pending steps and class choices for OpenPanel. OpenPanel
 * stores everything in static fields, creates a persistent FefLevelUpHost object once and blocks
 * input. CurrentRect and Draw read that shared state on each GUI pass, and DrawBody defers every
 * click to a single action run at the end of the pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// The level-up panel: what the new level gave you, and the Ability Score Improvement when the
    /// level has one. The pending start level lives in customData so a summary queued earlier still appears.
    /// </summary>
    public static class FefLevelUp
    {
        /// <summary>
        /// customData key holding the level the unshown summary starts from, as a decimal string;
        /// if the key is absent, nothing is queued.
        /// </summary>
        public const string PendingKey = "fef_lvlup_from";
        static bool s_open;
        static FefLevelUpHost s_host;
        static Player s_player;
        /// <summary>
        /// Level range the open panel describes; equal values mean a reopen with no new level.
        /// </summary>
        static int s_from, s_to;
        static bool s_asi;
        static string s_title, s_summary;
        /// <summary>
        /// Extra height added when a repaint finds the action row below the panel's bottom edge;
        /// reset to zero on each open and kept at or under 200.
        /// </summary>
        static float s_fix;
        public static Rect LastRect;
        /// <summary>
        /// Set during each repaint: the frame the action row was laid out in, its bottom y, and the
        /// window height it was measured against.
        /// </summary>
        public static int ActionRowFrame = -1;
        public static float ActionRowBottom = -1f, WindowH = -1f;
        /// <summary>
        /// At most two abilities picked for the improvement; the same ability twice means +2 to it.
        /// </summary>
        static readonly List<Abil> s_asiPicks = new List<Abil>();
        /// <summary>
        /// Indexed by (int)Abil, so it relies on the enum listing the six abilities in this order.
        /// </summary>
        static readonly string[] AbilLong = { "Strength", "Dexterity", "Constitution", "Intelligence", "Wisdom", "Charisma" };
        /// <summary>
        /// Step buttons as label and tab number; the number goes to
        /// FairyCharacterSheetPanel.OpenTab, and 5 can route to the subclass picker instead.
        /// </summary>
        static List<KeyValuePair<string, int>> s_steps = new List<KeyValuePair<string, int>>();
        static List<string> s_choices = new List<string>();
        /// <summary>
        /// Summary height measured on the last repaint, clamped to 70..600; 170 is used before any
        /// measurement.
        /// </summary>
        static float s_sumH = 170f;

        public static bool IsOpen { get { return s_open; } }

        /// <summary>Records a level change and tells the local player.</summary>
        public static void Notify(Player p, int fromLevel, int toLevel)
        {
            // FefLevelUpGains is told before the null check, so it also receives null players.
            FefLevelUpGains.OnLevel(p, fromLevel, toLevel);
            if (p == null) return;
            // Only a rise queues a summary. Example: 3→4 stores 3; if 4→5 follows before the panel
            // is shown, the stored 3 is below 4 and is kept, so one summary covers 3 to 5.
            if (toLevel > fromLevel)
            {
                int from = fromLevel;
                string prev;
                if (p.m_customData.TryGetValue(PendingKey, out prev) && int.TryParse(prev, out int pinned) && pinned < from)
                    from = pinned; // keep the OLDEST pending start: two silent levels gained, one summary for both
                p.m_customData[PendingKey] = from.ToString();
            }
            // The message goes to the local player even when the level dropped.
            if (p == Player.m_localPlayer)
                p.Message(MessageHud.MessageType.TopLeft, FefLoc.L("Level " + toLevel + "! Open your Character tab to choose."));
        }

        /// <summary>
        /// Returns the stored start level, or -1 when the player is null, the key is missing or its
        /// text is not an integer.
        /// </summary>
        public static int PendingFrom(Player p)
        {
            string s;
            return p != null && p.m_customData.TryGetValue(PendingKey, out s) && int.TryParse(s, out int v) ? v : -1;
        }

        /// <summary>
        /// True when anything still waits: a queued summary, unassigned class-ledger levels, an ASI
        /// pick or open spell picks. A check that throws counts as false instead of breaking the
        /// caller.
        /// </summary>
        public static bool Pending(Player p)
        {
            if (p == null) return false;
            if (PendingFrom(p) >= 0) return true;
            try { if (FefClassLedger.Pending(p) > 0) return true; } catch { }
            try { if (FifthEd.CanTakeAsi(p) || FefSpellPrep.OpenPicks(p) > 0) return true; } catch { }
            return false;
        }

        public static void Show(Player p)
        {
            if (p == null) return;
            int to = PlayerLevel.Level(p);
            int pin = PendingFrom(p);
            // A pin below the current level starts the range there; otherwise from equals to.
            // Example: pin 3 at level 5 shows 3→5, and no pin shows 5→5.
            Show(p, pin >= 0 && pin < to ? pin : to, to);
        }

        public static void Show(Player p, int fromLevel, int toLevel)
        {
            if (p == null) return;
            // The queued start is cleared before drawing, so this summary counts as delivered.
            p.m_customData.Remove(PendingKey);
            // Closing first releases the input block that OpenPanel sets again.
            CloseIfOpen();
            s_asiPicks.Clear();
            // An ASI is offered only if the player can take one and one of these holds:
            // multiclassing is on with more than one ledger class, a level in (from, to] is an ASI
            // level, or this is a reopen. Example: 3→5 tests levels 4 and 5, and Max keeps the
            // range empty when to is below from.
            bool asi = FifthEd.CanTakeAsi(p) && ((FefPhbMulticlass.On && FefClassLedger.Entries(p).Count > 1)
                || Enumerable.Range(fromLevel + 1, Mathf.Max(0, toLevel - fromLevel)).Any(l => PlayerLevel.IsAsiLevel(p, l))
                || fromLevel == toLevel);
            var steps = Steps(p);
            var choices = FefClassLedger.Pending(p) > 0 ? FefClassLedger.Choices(p) : new List<string>();
            OpenPanel(p, fromLevel, toLevel, asi, steps, choices);
        }

        /// <summary>Screens the pending level still needs.</summary>
        public static List<KeyValuePair<string, int>> Steps(Player p)
        {
            // The subclass label lists class names unless exactly one waits and it is the main
            // class. An exception stops adding steps and returns what was gathered.
            var steps = new List<KeyValuePair<string, int>>();
            if (p == null) return steps;
            try
            {
                if (FifthEd.CanTakeAsi(p)) steps.Add(new KeyValuePair<string, int>("Choose a feat", 1));
                if (FefSpellPrep.OpenPicks(p) > 0) steps.Add(new KeyValuePair<string, int>("Learn spells", 2));
                else if (FefSpellPrep.Active(p)) steps.Add(new KeyValuePair<string, int>("Spells tab", 2));
                var subs = FefSubclassSlots.Pending(p);
                if (subs.Count > 0) steps.Add(new KeyValuePair<string, int>(
                    subs.Count == 1 && subs[0] == PlayerClass.Get(p) ? "Choose a subclass" : "Choose a subclass (" + string.Join(", ", subs) + ")",
                    5));
            }
            catch { }
            return steps;
        }

        /// <summary>Take a class-ledger level in that class.</summary>
        public static bool ChooseClass(Player p, string cls)
        {
            if (p == null) return false;
            string msg;
            bool ok = FefClassLedger.Take(p, cls, out msg);
            p.Message(MessageHud.MessageType.Center, FefLoc.L(msg ?? ""));
            // Show re-reads the queue and rebuilds the panel, so the remaining choices and steps
            // update; the message above appears even on failure.
            if (ok && s_open) Show(p); // the other queued steps still count
            return ok;
        }

        /// <summary>Pick two abilities and confirm the improvement.</summary>
        public static void TestAsi(Abil a, Abil b) { s_asiPicks.Clear(); AddAsi(a); AddAsi(b); ConfirmAsi(Player.m_localPlayer); }

        /// <summary>The summary the level dialog shows: HP gain, slots, class resources, new spells.</summary>
        public static string Summary(Player p, int fromLevel, int toLevel)
        {
            var lines = new List<string>();
            int hd = FifthEd.HitDie(PlayerClass.Get(p));
            // Multiclass characters get a per-class text from FifthEd totals. A single class gets
            // max(1, die/2+1+CON mod) × HitPointScale (1 when unset) × levels gained. Example:
            // d10, CON +2, two levels gives (5+1+2)×2 = 16.
            if (hd > 0 && toLevel > fromLevel && FefPhbMulticlass.On && FefClassLedger.Entries(p).Count > 1)
                lines.Add("Hit points: each level adds its class's die (average + CON): " + FifthEd.HitDiceText(p) + ", +"
                    + Mathf.RoundToInt(FifthEd.BonusMaxHealth(p)) + " max health in all, " + FifthEd.HitDiceLeft(p) + " hit dice");
            else if (hd > 0 && toLevel > fromLevel)
                lines.Add("Hit points: +" + Mathf.RoundToInt(Mathf.Max(1, hd / 2 + 1 + FifthEd.Mod(p, Abil.CON)) * (FifthEd.HitPointScale?.Value ?? 1f) * (toLevel - fromLevel))
                    + " max health (d" + hd + " average + CON), " + FifthEd.HitDiceLeft(p) + " hit dice");
            // Max(1, …) never passes a level below 1, and the line appears only when the bonus
            // rose.
            if (FifthEd.ProficiencyBonus(toLevel) > FifthEd.ProficiencyBonus(Mathf.Max(1, fromLevel)))
                lines.Add("Proficiency bonus is now " + FifthEd.Signed(FifthEd.ProficiencyBonus(toLevel)));
            string slots = FifthEd.SlotSummary(p, false);
            if (slots.Length > 0) lines.Add("Spell slots: " + slots);
            string res = FifthEd.ResourceSummary(p);
            if (res.Length > 0) lines.Add("Class resources: " + res);
            // A spell counts as new when its unlock level lies in (from, to], so a reopen lists
            // none.
            var names = FairySpellDefs.All.Where(d => SpellAccess.UnlockLevel(p, d.Id, false) > fromLevel && SpellAccess.UnlockLevel(p, d.Id, false) <= toLevel)
                .Select(d => Localization.instance.Localize(d.DisplayNameToken)).ToList();
            if (names.Count > 0) lines.Add("New spells: " + string.Join(", ", names));
            // Feat picks earned minus those spent; a player without FairyFeatState counts as
            // having spent none.
            int feats = PlayerLevel.FeatPicksAvailable(p) - (p.GetComponent<FairyFeatState>()?.PicksSpent ?? 0);
            if (feats > 0) lines.Add("Unspent feat picks: " + feats);
            if (FefSpellPrep.Active(p))
                lines.Add((FefSpellPrep.KindOf(p) == FefSpellPrep.Kind.Known ? "Spells known: " : "Prepared spells: ")
                    + FefSpellPrep.Picks(p).Count + "/" + FefSpellPrep.Limit(p)
                    + (FefSpellPrep.KindOf(p) == FefSpellPrep.Kind.Known ? " (you may swap one)" : ""));
            if (FefSpellPrep.Active(p) && FefSpellPrep.CantripLimit(p) > 0)
                lines.Add("Cantrips known: " + FefSpellPrep.CantripSelection(p).Count + "/" + FefSpellPrep.CantripLimit(p) + " (you may swap one)");
            // SpellClarityLines appends in place; if it throws, the lines it already added stay.
            try { SpellClarityLines(p, fromLevel, toLevel, lines); } catch { }
            int openPicks = FefSpellPrep.OpenPicks(p);
            if (openPicks > 0)
                lines.Add(string.Format(FefLoc.L("You can learn {0} new spell(s) - open the Spells tab on the character sheet ({1})."), openPicks,
                    FairyRacePlugin.CharacterSheetKey != null ? FairyKeybinds.Describe(FairyRacePlugin.CharacterSheetKey) : "L"));
            if (FefCantripTiers.Enabled && FefCantripTiers.Dice(toLevel) > FefCantripTiers.Dice(Mathf.Max(1, fromLevel)))
                lines.Add("Cantrips now deal " + FefCantripTiers.Dice(toLevel) + " times their dice");
            // A failure in NewFeatures or the tier lookup drops only these lines.
            try
            {
                var asunder = FefLevelUpGains.NewFeatures(p, fromLevel, toLevel);
                if (asunder.Count > 0) lines.Add("New: " + string.Join("; ", asunder));
                if (toLevel > fromLevel && PlayerLevel.Tier(toLevel) > PlayerLevel.Tier(Mathf.Max(1, fromLevel)))
                    lines.Add("You are among the " + PlayerLevel.TierName(toLevel) + " now.");
            }
            catch { }
            // Fallback so the summary is never empty.
            if (lines.Count == 0) lines.Add("Your abilities grow stronger (6% per level).");
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Highest slot level with at least one slot at character level lvl, reading table indices
        /// 1..9 and skipping 0. Example: counts 4,3,2,0 for levels 1–4 give 3; no slots give 0.
        /// </summary>
        static int TopSlotLevelAt(Player p, int lvl)
        {
            var t = FifthEd.SlotTableAt(p, lvl);
            int top = 0;
            for (int l = 1; l <= Mathf.Min(9, t.Length - 1); l++) if (t[l] > 0) top = l;
            return top;
        }

        /// <summary>Why the +N may lack its slot: name the next slot level, and the spell bonus when
        /// the casting modifier (not the table) is what is short.</summary>
        public static void SpellClarityLines(Player p, int fromLevel, int toLevel, List<string> lines)
        {
            if (!FefSpellPrep.Active(p) || toLevel <= fromLevel) return;
            int topFrom = TopSlotLevelAt(p, fromLevel), topTo = TopSlotLevelAt(p, toLevel);
            // Runs only when the top slot level did not rise. It then scans character levels up to
            // 20 for the first one whose top slot level is higher. Example: if level 7 first
            // reaches 4th-level slots, the line names the 4th at level 7.
            if (topTo > 0 && topTo <= topFrom)
            {
                int next = -1; int nextLevel = 0;
                for (int l = toLevel + 1; l <= 20 && next < 0; l++) { int t = TopSlotLevelAt(p, l); if (t > topTo) { next = l; nextLevel = t; } }
                if (next > 0) lines.Add(FefLoc.F("No new spell level this time - your next spell level ({0}) comes at level {1}.",
                        FifthEd.Ordinal(nextLevel), next));
                else lines.Add(FefLoc.L("No new spell level this time - you already have the highest one."));
            }
            string cls = PlayerClass.Get(p);
            if (FefSpellPrep.KindOf(p) == FefSpellPrep.Kind.Prepared && cls != null && FefSpellPrep.Limit(p) > 0)
            {
                // tgain is the growth of the table's prepared count alone, comparing the current
                // table level with the one before the levels gained. When it is not positive and
                // the casting modifier is not positive either, the modifier is named as the
                // reason.
                int tgain = FefSpellPrep.BaseLimit(p) - FefSpellPrep.BaseLimit(p, FefSpellPrep.TableLevel(p) - (toLevel - fromLevel));
                Abil ca = FifthEd.CastingAbility(p);
                if (tgain <= 0 && FifthEd.Mod(p, ca) <= 0)
                    lines.Add(FefLoc.F("+0 prepared: {0} modifier", FefLoc.L(AbilLong[(int)ca])));
            }
        }

        /// <summary>
        /// A third pick starts over with only the new ability. A pick is refused when the score
        /// plus picks already on that ability would reach 20, so a 19 takes one point but not two,
        /// and an 18 takes both.
        /// </summary>
        static void AddAsi(Abil a) { Player p = Player.m_localPlayer; if (p == null) return; if (s_asiPicks.Count >= 2) s_asiPicks.Clear(); int ex = s_asiPicks.Count(x => x == a); if (FifthEd.Score(p, a) + ex >= 20) return; s_asiPicks.Add(a); UpdateAsiText(); }
        static void UpdateAsiText() { }
        public static string AsiHint()
        {
            // With no picks this shows the rules; otherwise it lists the picks and asks for one
            // more while fewer than two.
            if (s_asiPicks.Count == 0) return FefLoc.L("Pick two points: the same ability twice (+2) or two abilities (+1 each). Scores max out at 20.");
            return FefLoc.L("Chosen: " + string.Join(", ", s_asiPicks.Select(a => "+1 " + FifthEd.AbilNames[(int)a]).ToArray())
                + (s_asiPicks.Count < 2 ? " - pick one more" : ""));
        }

        static void ConfirmAsi(Player p)
        {
            // Needs two picks. The panel closes whether or not TakeAsi succeeds, and the picks
            // stay until the next Show, TestAsi or a third pick clears them.
            if (p == null || s_asiPicks.Count < 2) return;
            if (FifthEd.TakeAsi(p, s_asiPicks[0], s_asiPicks[1]))
                p.Message(MessageHud.MessageType.Center, FefLoc.L("Ability Score Improvement taken."));
            CloseIfOpen();
        }

        /// <summary>At most 760 wide and centred; height the wanted one, capped to the standard rect.</summary>
        public static Rect PanelRect(float W, float H, float want)
        {
            // The panel keeps the standard rect's top and is centred horizontally. Example: a
            // 1920-wide screen with a standard width over 760 gives x = 580.
            Rect std = FefImgui.StandardRect(W, H, 76f, 44f);
            float w = Mathf.Min(760f, std.width);
            float h = Mathf.Min(std.height, want);
            return new Rect((W - w) * 0.5f, std.y, w, h);
        }

        public static float WantedHeight(bool asi, int steps, int choiceRows, float summaryH = 170f)
        {
            // Example: ASI, some steps, two choice rows and a 170 summary give 150+170+190+46+120
            // = 676.
            return 150f + summaryH + (asi ? 190f : 0f) + (steps > 0 ? 46f : 0f) + (choiceRows > 0 ? 40f + choiceRows * 40f : 0f);
        }

        /// <summary>
        /// Height of everything but the summary, plus s_fix, so the scroll view gets what is left
        /// of the rect.
        /// </summary>
        static float NonSummary(bool asi, int steps, int rows)
        {
            return WantedHeight(asi, steps, rows, 0f) + s_fix;
        }

        /// <summary>
        /// Stores the state DrawBody reads. s_fix restarts at zero, but s_sumH carries the last
        /// measured summary height into the first frame.
        /// </summary>
        static void OpenPanel(Player p, int from, int to, bool asi, List<KeyValuePair<string, int>> steps, List<string> choices)
        {
            s_player = p;
            s_from = from;
            s_to = to;
            s_asi = asi;
            s_steps = steps ?? new List<KeyValuePair<string, int>>();
            s_choices = choices ?? new List<string>();
            s_title = from == to ? "Level " + to : "Level " + to + "!";
            s_summary = Summary(p, from, to);
            if (s_host == null)
            {
                // The host is created once and survives scene loads; later opens reuse it.
                var go = new GameObject("FEF_LevelUpPanel");
                UnityEngine.Object.DontDestroyOnLoad(go);
                s_host = go.AddComponent<FefLevelUpHost>();
            }
            s_open = true;
            s_fix = 0f;
            // (n+3)/4 rounds up to rows of four: 5 choices give 2 rows.
            LastRect = PanelRect(FefImgui.W, FefImgui.H, WantedHeight(asi, s_steps.Count, (s_choices.Count + 3) / 4, s_sumH) + s_fix);
            try { GUIManager.BlockInput(true); } catch { }
        }

        public static void CloseIfOpen()
        {
            // The guard makes a second close do nothing, so BlockInput(false) runs once per open.
            if (!s_open) return;
            s_open = false;
            try { GUIManager.BlockInput(false); } catch { }
        }

        public static bool IsAsi { get { return s_asi; } }

        /// <summary>The panel rect for the current state.</summary>
        internal static Rect CurrentRect()
        {
            return PanelRect(FefImgui.W, FefImgui.H, WantedHeight(s_asi, s_steps.Count, (s_choices.Count + 3) / 4, s_sumH) + s_fix);
        }

        /// <summary>Draws the panel inside one pad scope.</summary>
        internal static void Draw(Rect rect)
        {
            // End sits in finally so a throwing body cannot leave the pad scope open.
            FefPadGui.Begin("levelup");
            try { DrawBody(rect); }
            finally { FefPadGui.End(); }
        }

        static void DrawBody(Rect rect)
        {
            Player p = s_player ?? Player.m_localPlayer;
            FefLevelUpHost.Styles St = FefLevelUpHost.St;
            // Clicks only set after, which runs once at the end. Closing or rebuilding the panel
            // therefore never changes the controls partway through a pass.
            Action after = null;
            bool esc = FefImgui.FrameBegin(s_title, "What this level gave you.", rect);
            // Which class a level goes to: the choices, four per row.
            int choiceRows = (s_choices.Count + 3) / 4;
            if (choiceRows > 0 && p != null)
            {
                // Heading number: the integer CD.GetInt reads under fef_mc_assigned, plus one for
                // the level being placed.
                int nth = CD.GetInt(p, "fef_mc_assigned") + 1;
                GUILayout.Label(FefLoc.F("Which class gets level {0}? Now: {1}", nth, FefClassLedger.Text(p)), St.Head);
                var entries = FefClassLedger.Entries(p);
                for (int row = 0; row < choiceRows; row++)
                {
                    GUILayout.BeginHorizontal();
                    for (int k = row * 4; k < Mathf.Min(s_choices.Count, row * 4 + 4); k++)
                    {
                        string cls = s_choices[k];
                        // Levels already in that class, or 0 with no ledger entry; the button
                        // shows the count after taking one more.
                        int have = entries.Where(e => e.Class == cls).Select(e => e.Levels).FirstOrDefault();
                        // The main class's count already holds the levels still waiting for a class.
                        if (cls == PlayerClass.Get(p)) have -= FefPhbMulticlass.Unassigned(p);
                        // cls is declared inside the loop, so each button's action captures its
                        // own class.
                        if (FefImgui.NormalButton(FefLoc.L(cls) + " " + (have + 1) + (have == 0 ? FefLoc.L(" (new)") : ""))) after = () => ChooseClass(Player.m_localPlayer, cls);
                    }
                    GUILayout.EndHorizontal();
                }
                GUILayout.Space(4f);
            }

            // The scroll area is no taller than the measured summary and no shorter than 70,
            // within what the other blocks leave of the rect.
            FefLevelUpHost.Scroll = GUILayout.BeginScrollView(FefLevelUpHost.Scroll, false, false, GUIStyle.none, GUI.skin.verticalScrollbar, GUILayout.Height(Mathf.Max(70f, Mathf.Min(s_sumH, rect.height - NonSummary(s_asi, s_steps.Count, choiceRows)))));
            GUILayout.Label(FefLoc.L(s_summary), St.Body);
            GUILayout.EndScrollView();
            // Height is measured only on Repaint, at the rect width minus 80, plus 8. It takes
            // effect from the next frame.
            if (Event.current.type == EventType.Repaint) s_sumH = Mathf.Clamp(St.Body.CalcHeight(new GUIContent(FefLoc.L(s_summary)), rect.width - 80f) + 8f, 70f, 600f);
            GUILayout.Space(8f);

            // The Ability Score Improvement: six big buttons.
            if (s_asi && p != null)
            {
                GUILayout.Label(FefLoc.L("Ability Score Improvement - or keep the pick for a feat (Feats page of the Character section)."), St.Head);
                // Two rows of three cover indices 0–5, cast to Abil.
                for (int row = 0; row < 2; row++)
                {
                    GUILayout.BeginHorizontal();
                    for (int c = 0; c < 3; c++)
                    {
                        int i = row * 3 + c; Abil a = (Abil)i;
                        // The highlight marks chosen abilities; AddAsi runs at once rather than
                        // through after.
                        if (FefImgui.TabButton("+1 " + FifthEd.AbilNames[i] + " (" + FifthEd.Score(p, a) + ")", s_asiPicks.Contains(a))) AddAsi(a);
                    }
                    GUILayout.EndHorizontal();
                }
                GUILayout.Label(AsiHint(), St.Hint);
            }
            // Jump straight to the still-pending steps: feat, spells, subclass.
            if (s_steps.Count > 0)
            {
                GUILayout.BeginHorizontal();
                for (int i = 0; i < s_steps.Count; i++)
                {
                    var step = s_steps[i];
                    // step is a fresh copy per iteration, so each action uses its own entry.
                    if (FefImgui.NormalButton(step.Key)) after = () =>
                    {
                        CloseIfOpen();
                        Player me = Player.m_localPlayer;
                        // Value 5 opens the subclass picker only when a pending subclass belongs
                        // to a class other than the main one; otherwise the tab number goes to the
                        // sheet.
                        if (step.Value == 5
                            && FefSubclassSlots.Pending(me).Any(c => c != PlayerClass.Get(me))) FairySubclassPicker.Toggle();
                        else FairyCharacterSheetPanel.OpenTab(step.Value);
                    };
                }
                GUILayout.EndHorizontal();
            }
            GUILayout.Space(4f);
            GUILayout.BeginHorizontal();
            ActionRowFrame = Time.frameCount;
            if (s_asi)
            {
                if (FefImgui.PrimaryButton("Take the improvement")) after = () => ConfirmAsi(Player.m_localPlayer);
                // Closing spends nothing here, which leaves the pick for a feat.
                if (FefImgui.NormalButton("Close (feat instead)")) after = CloseIfOpen;
            }
            else if (FefImgui.PrimaryButton("Continue")) after = CloseIfOpen;
            GUILayout.EndHorizontal();
            if (Event.current.type == EventType.Repaint)
            {
                // Grow the panel when the action row would fall below its bottom edge.
                Rect ar = GUILayoutUtility.GetLastRect();
                ActionRowBottom = ar.yMax; WindowH = rect.height;
                // need is how far the row bottom plus 28 lies past the rect; s_fix grows by it, up
                // to 200 in total, and CurrentRect uses it next frame. Example: bottom 640 in a
                // 600-high rect needs 68.
                float need = ar.yMax + 28f - rect.height;
                if (need > 1f && s_fix < 200f) s_fix = Mathf.Min(200f, s_fix + need);
            }
            // Esc replaces any click set in the same pass.
            if (esc) after = CloseIfOpen; // no dead ends: Esc behaves like Continue
            if (after != null) after();
        }
    }

    /// <summary>First-turn Session Zero: once a character with a class but no custom base has been in the
    /// world for a few seconds and no other screen is open, open the builder.</summary>
    public class FefSessionZeroPrompt : MonoBehaviour
    {
        Player _player;
        float _next;
        float _spawnTime;
        void Awake() { _player = GetComponent<Player>(); _spawnTime = Time.time; }
        /// <summary>
        /// Checks run at most every 2 seconds and only for the local player.
        /// </summary>
        void Update()
        {
            if (_player == null || _player != Player.m_localPlayer || Time.time < _next) return;
            _next = Time.time + 2f;
            if (FefSessionZero.ShownThisSession || FefSessionZero.IsOpen || FairySelfTest.Running || FairyAutoSelftest.Requested) return;
            // Waits until 8 seconds after this component's Awake.
            if (Time.time - _spawnTime < 8f) return;
            // Only a character with a class and without a custom base qualifies.
            if (FifthEd.HasCustomBase(_player) || PlayerClass.Get(_player) == null) return;
            if (_player.IsDead() || InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen()) return;
            FefSessionZero.Open(_player);
        }
    }

    /// <summary>
    /// The postfix adds the prompt to each Player once; the check avoids a duplicate component.
    /// </summary>
    [HarmonyPatch(typeof(Player), "Awake")]
    public static class Player_Awake_FefSessionZero_Patch
    {
        static void Postfix(Player __instance)
        {
            if (__instance.GetComponent<FefSessionZeroPrompt>() == null) __instance.gameObject.AddComponent<FefSessionZeroPrompt>();
        }
    }
}
