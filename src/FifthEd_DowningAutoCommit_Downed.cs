/*
 * Keeps the local player alive at zero health by putting them in a downed state, and opens a
 * first-session window for picking ability scores. Harmony patches on Player, Character and
 * Humanoid add the downed components to each player, ask FifthEdDowned.TryGoDown before vanilla
 * death runs, pass hits taken while down on to that component, and cancel attacks while down.
 * FefUI wraps Jotunn's GUIManager so windows, labels and buttons are built one way and opening or
 * closing a window also toggles input blocking. FefSessionZero keeps its window and working scores
 * in static fields. Open builds the controls, then SetMode fills the scores, every button calls
 * Refresh to redraw, and Confirm writes the result to the player.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace FairyRace
{
    // Every player gets the downed state and its HUD.
    [HarmonyPatch(typeof(Player), "Awake")]
    public static class Player_Awake_FifthEdDowned_Patch
    {
        /// <summary>
        /// The null checks keep a single copy of each component even if Awake runs more than once
        /// on the same object.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            if (__instance.GetComponent<FifthEdDowned>() == null) __instance.gameObject.AddComponent<FifthEdDowned>();
            if (__instance.GetComponent<FifthEdDownedHud>() == null) __instance.gameObject.AddComponent<FifthEdDownedHud>();
        }
    }

    // =====================================================================
    //  DOWNING: at 0 HP you go down instead of dying.
    // =====================================================================
    [HarmonyPatch(typeof(Character), "CheckDeath")]
    public static class Character_CheckDeath_FifthEd_Patch
    {
        private static bool Prefix(Character __instance)
        {
            // Returning true runs vanilla CheckDeath, so remote players, players already dead and
            // players with health left all take the normal path.
            if (!(__instance is Player p) || p != Player.m_localPlayer || p.IsDead() || p.GetHealth() > 0f) return true;
            // A shaped player's lethal hit only reverts the form (the Wild Shape patch on OnDeath).
            if (p.GetComponent<WildShapeVisual>()?.Active == true) return true;
            // Returning false skips vanilla CheckDeath. Death is cancelled only when the component
            // exists and TryGoDown returns true.
            var d = p.GetComponent<FifthEdDowned>();
            return d == null || !d.TryGoDown();
        }
    }

    // Taking a blow while down is passed on to the downed state.
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    public static class Character_ApplyDamage_Downed_Patch
    {
        /// <summary>
        /// The flag holds the downed state from before this ApplyDamage call, so a player who goes
        /// down during the call is not treated as hit while down.
        /// </summary>
        private static void Prefix(Character __instance, out bool __state)
        {
            __state = __instance is Player p && FifthEdDowned.IsDowned(p);
        }
        private static void Postfix(Character __instance, HitData hit, bool __state)
        {
            if (!__state || !(__instance is Player p)) return;
            var d = p.GetComponent<FifthEdDowned>();
            // A null hit is passed on as 1 damage with no attacker.
            d?.OnDamagedWhileDown(hit != null ? hit.GetTotalDamage() : 1f, hit?.GetAttacker());
        }
    }

    // A downed hero is unconscious: attacks are blocked.
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    public static class Humanoid_StartAttack_Downed_Patch
    {
        private static bool Prefix(Humanoid __instance, ref bool __result)
        {
            // Setting __result to false and returning false skips the original StartAttack and
            // reports that no attack started.
            if (__instance is Player p && FifthEdDowned.IsDowned(p)) { __result = false; return false; }
            return true;
        }
    }

    // =====================================================================
    //  TESTING COMMANDS (for sandbox testing).
    // =====================================================================

    public class FefDownMeCommand : ConsoleCommand
    {
        public override string Name => "fefdownme";
        public override string Help => "Testing only (needs [9 Debug] DebugDownedCommand = true): drop your character to 0 health to test death saves.";

        public override void Run(string[] args)
        {
            var p = Player.m_localPlayer;
            if (p == null) return;
            // The null check also covers a config entry that was never bound, which counts as off.
            if (FifthEdCombat.DebugDownedCommand == null || !FifthEdCombat.DebugDownedCommand.Value)
            {
                Console.instance?.Print(FefLoc.L("fefdownme is off. Set [9 Debug] DebugDownedCommand = true in the mod's config to use it."));
                return;
            }
            // God mode is turned off first so the damage can take the player to zero.
            if (p.InGodMode()) p.SetGodMode(false);
            var hit = new HitData();
            // Damage equals current health plus 9999. For example, 50 health gives 10049.
            hit.m_damage.m_damage = p.GetHealth() + 9999f;
            hit.m_point = p.transform.position;
            p.Damage(hit);
            // Prints the damage requested on the hit, cast to int, not the damage actually
            // applied.
            Console.instance?.Print(FefLoc.L("fefdownme: took " + ((int)hit.m_damage.m_damage) + " damage."));
        }
    }

    // =====================================================================
    //  Shared window helpers on Jotunn's GUI.
    // =====================================================================
    public static class FefUI
    {
        /// <summary>
        /// Multiplied by FefAccessibility.UiScale in Window, so each window's final scale is the
        /// product of the two.
        /// </summary>
        public const float UiScale = 1.3f;
        private static readonly Vector2 Mid = new Vector2(0.5f, 0.5f);
        public static readonly Color Beige = new Color(0.93f, 0.86f, 0.72f);
        public static readonly Color Dim = new Color(0.75f, 0.7f, 0.6f);
        public static readonly Color Good = new Color(0.55f, 0.9f, 0.45f);

        /// <summary>
        /// Window and Label dereference these GUIManager members, so callers check Ready first, as
        /// FefSessionZero.Open does.
        /// </summary>
        public static bool Ready => GUIManager.Instance != null && GUIManager.CustomGUIFront != null;
        public static Color Orange => GUIManager.Instance.ValheimOrange;

        public static GameObject Window(string name, string title, float w, float h)
        {
            // Centre anchors with a zero offset place the panel in the middle of CustomGUIFront.
            var win = GUIManager.Instance.CreateWoodpanel(GUIManager.CustomGUIFront.transform, Mid, Mid, Vector2.zero, w, h, true);
            win.name = name;
            win.transform.localScale = Vector3.one * UiScale * FefAccessibility.UiScale;
            // The title sits 42 px below the panel's top edge. For h = 900 that is y = 408.
            Label(win.transform, title, new Vector2(0f, h / 2f - 42f), w - 60f, 50f, 34, Orange, TextAnchor.MiddleCenter, GUIManager.Instance.NorseBold);
            return win;
        }

        public static UnityEngine.UI.Text Label(Transform parent, string text, Vector2 pos, float w, float h, int size, Color color, TextAnchor align = TextAnchor.MiddleLeft, Font font = null)
        {
            // Text goes through FefLoc.L here, so callers pass untranslated strings. The font
            // defaults to AveriaSerifBold.
            var label = GUIManager.Instance.CreateText(FefLoc.L(text), parent, Mid, Mid, pos, font ?? GUIManager.Instance.AveriaSerifBold, size, color, true, new Color(0f, 0f, 0f, 0.8f), w, h, false).GetComponent<UnityEngine.UI.Text>();
            label.alignment = align;
            label.horizontalOverflow = HorizontalWrapMode.Wrap;
            // Text wraps sideways but can run past the label's height rather than being clipped.
            label.verticalOverflow = VerticalWrapMode.Overflow;
            return label;
        }

        public static UnityEngine.UI.Button Button(Transform parent, string label, Vector2 pos, float w, float h, UnityEngine.Events.UnityAction onClick)
        {
            var go = GUIManager.Instance.CreateButton(FefLoc.L(label), parent, Mid, Mid, pos, w, h);
            var button = go.GetComponent<UnityEngine.UI.Button>();
            button.onClick.AddListener(onClick);
            var text = go.GetComponentInChildren<UnityEngine.UI.Text>(true);
            if (text != null)
            {
                // Only raises the font size, to Min(22, 0.45·h) rounded. h = 40 gives 18, h = 44
                // gives 20 and h = 38 gives 17.
                text.fontSize = Mathf.Max(text.fontSize, Mathf.RoundToInt(Mathf.Min(22f, h * 0.45f)));
                text.resizeTextForBestFit = false;
            }
            return button;
        }

        /// <summary>
        /// A null button or a button with no Text child is ignored.
        /// </summary>
        public static void SetLabel(UnityEngine.UI.Button b, string text)
        {
            var t = b != null ? b.GetComponentInChildren<UnityEngine.UI.Text>(true) : null;
            if (t != null) t.text = FefLoc.L(text);
        }

        /// <summary>
        /// Open and Close toggle GUIManager input blocking, so each Open needs a matching Close to
        /// release input.
        /// </summary>
        public static void Open(GameObject window)
        {
            if (window == null) return;
            window.SetActive(true);
            GUIManager.BlockInput(true);
        }

        public static void Close(GameObject window)
        {
            if (window == null) return;
            // Close destroys the window rather than hiding it, so a closed window must be rebuilt.
            // Callers also null their own reference.
            Object.Destroy(window);
            GUIManager.BlockInput(false);
        }
    }

    // =====================================================================
    //  FIRST-SESSION ZERO (class-intentional scores).
    //  Every class ships a standard array sorted by its priorities, so the
    //  picked class wants its saves and its gear on turn one; the player can
    //  nudge any value or roll 4d6 instead.
    // =====================================================================
    public static class FefSessionZero
    {
        /// <summary>
        /// The window reference is the only open flag. Each path that closes the window also sets
        /// s_win back to null.
        /// </summary>
        public static bool IsOpen => s_win != null;
        private static GameObject s_win;
        private static int[] s_vals = new int[6];
        private static int s_mode, s_rerolls;
        /// <summary>
        /// The table is indexed by score. Scores 8 and below cost 0, 9 costs 1, 13 costs 5, 14
        /// costs 7 and 15 costs 9.
        /// </summary>
        private static readonly int[] PointCost = { 0, 0, 0, 0, 0, 0, 0, 0, 0, 1, 2, 3, 4, 5, 7, 9 };
        private static UnityEngine.UI.Text[] s_baseTexts, s_finalTexts;
        private static UnityEngine.UI.Button[] s_minus, s_plus;
        private static UnityEngine.UI.Text s_footer, s_header;
        private static UnityEngine.UI.Text s_alignText, s_spellText;
        private static bool s_eitr;
        public static bool ShownThisSession;
        public const int PointBudget = 27;

        public static int PointsSpent(int[] v)
        {
            // The clamp keeps any score inside the table. The array 15, 14, 13, 12, 10, 8 costs
            // 9+7+5+4+2+0 = 27, exactly the budget.
            return v.Sum(x => PointCost[UnityEngine.Mathf.Clamp(x, 8, 15)]);
        }
        public static int Roll4d6()
        {
            var r = new[] { UnityEngine.Random.Range(1, 7), UnityEngine.Random.Range(1, 7), UnityEngine.Random.Range(1, 7), UnityEngine.Random.Range(1, 7) };
            // Drops one lowest die. Rolls 6, 3, 5 and 1 give 15 − 1 = 14.
            return r.Sum() - r.Min();
        }
        // Largest value to the class's most-prioritized ability; rest in order.
        public static int[] AssignByClass(IEnumerable<int> values, string classId)
        {
            var sorted = values.OrderByDescending(v => v).ToArray();
            var std = FifthEd.DefaultBase(classId);
            // Ability indices are ranked by the class's default score, highest first, with ties
            // going to the lower index. The highest value then goes to the top-ranked ability, and
            // so on. The input needs at least six values.
            var order = System.Linq.Enumerable.Range(0, 6).OrderByDescending(i => std[i]).ThenBy(i => i).ToArray();
            var res = new int[6];
            for (int k = 0; k < 6; k++) res[order[k]] = sorted[k];
            return res;
        }

        public static void Open(Player p)
        {
            if (p == null || !FefUI.Ready) return;
            // Reopening destroys the old window first, so only one window exists and the static
            // controls point at the new one.
            if (s_win != null) FefUI.Close(s_win);
            ShownThisSession = true;
            s_win = FefUI.Window("FefSessionZero", "Session Zero", 720f, 900f);
            var t = s_win.transform;

            s_header = FefUI.Label(t, "", new Vector2(0f, 345f), 640f, 60f, 18, FefUI.Beige, TextAnchor.MiddleCenter);
            FefUI.Button(t, "Standard Array", new Vector2(-215f, 285f), 200f, 40f, () => SetMode(0));
            FefUI.Button(t, "Point Buy (27)", new Vector2(0f, 285f), 200f, 40f, () => SetMode(1));
            FefUI.Button(t, "Roll 4d6", new Vector2(215f, 285f), 200f, 40f, () => SetMode(2));

            // 6 rows; top row at 195, 50 px apart.
            FefUI.Label(t, "Ability", new Vector2(-230f, 240f), 160f, 30f, 18, FefUI.Dim);
            FefUI.Label(t, "Base", new Vector2(-70f, 240f), 80f, 30f, 18, FefUI.Dim, TextAnchor.MiddleCenter);
            FefUI.Label(t, "Race + total", new Vector2(190f, 240f), 220f, 30f, 18, FefUI.Dim, TextAnchor.MiddleCenter);
            s_baseTexts = new UnityEngine.UI.Text[6]; s_finalTexts = new UnityEngine.UI.Text[6];
            s_minus = new UnityEngine.UI.Button[6]; s_plus = new UnityEngine.UI.Button[6];
            for (int i = 0; i < 6; i++)
            {
                // Each button lambda captures its own copy of the row. Capturing the loop variable
                // would leave every button using 6.
                int row = i;
                // Rows sit at y = 195, 145, 95, 45, −5 and −55.
                float y = 195f - i * 50f;
                FefUI.Label(t, FifthEd.AbilLong[i], new Vector2(-230f, y), 160f, 40f, 22, FefUI.Orange);
                s_baseTexts[i] = FefUI.Label(t, "", new Vector2(-70f, y), 80f, 40f, 26, FefUI.Beige, TextAnchor.MiddleCenter);
                s_minus[i] = FefUI.Button(t, "-", new Vector2(10f, y), 44f, 38f, () => Nudge(row, -1));
                s_plus[i] = FefUI.Button(t, "+", new Vector2(60f, y), 44f, 38f, () => Nudge(row, 1));
                s_finalTexts[i] = FefUI.Label(t, "", new Vector2(190f, y), 220f, 40f, 22, FefUI.Good, TextAnchor.MiddleCenter);
            }

            // Alignment, defaulting to neutral.
            s_align = FefAlignment.HasChosen(p) ? FefAlignment.Get(p) : "N";
            FefUI.Label(t, "Alignment", new Vector2(-230f, -110f), 160f, 40f, 22, FefUI.Orange);
            FefUI.Button(t, "<", new Vector2(-70f, -110f), 44f, 38f, () => CycleAlign(-1));
            s_alignText = FefUI.Label(t, "", new Vector2(90f, -110f), 260f, 40f, 22, FefUI.Good, TextAnchor.MiddleCenter);
            FefUI.Button(t, ">", new Vector2(250f, -110f), 44f, 38f, () => CycleAlign(1));

            // Eitr casting or spell slots; forced casters get no choice.
            s_eitr = FefEitrCasting.Picked(p);
            if (FefEitrCasting.Forced == null && FifthEd.IsCaster(p))
            {
                FefUI.Label(t, "Spells", new Vector2(-230f, -158f), 160f, 40f, 22, FefUI.Orange);
                FefUI.Button(t, "<", new Vector2(-70f, -158f), 44f, 38f, () => ToggleSpellMode());
                s_spellText = FefUI.Label(t, "", new Vector2(90f, -158f), 260f, 40f, 20, FefUI.Good, TextAnchor.MiddleCenter);
                FefUI.Button(t, ">", new Vector2(250f, -158f), 44f, 38f, () => ToggleSpellMode());
            }
            else s_spellText = null;

            FefUI.Label(t, FefHouseRules.CardSummary(), new Vector2(0f, -218f), 640f, 70f, 15, FefUI.Dim, TextAnchor.MiddleCenter);
            s_footer = FefUI.Label(t, "", new Vector2(0f, -290f), 640f, 60f, 18, FefUI.Beige, TextAnchor.MiddleCenter);

            FefUI.Button(t, "Reroll", new Vector2(-215f, -375f), 200f, 44f, Reroll);
            FefUI.Button(t, "Confirm", new Vector2(0f, -375f), 200f, 44f, () => Confirm(Player.m_localPlayer));
            var camp = FefRealmPlus.Campaign;
            // Shown only while the campaign still has chapters left, the player is not already a
            // campaign character and BossLevel is at most 1. The button only shows the message
            // returned by Make.
            if (camp != null && camp.Current < camp.Chapters.Count && !FefCampaignChar.Is(p) && PlayerLevel.BossLevel(p) <= 1)
                FefUI.Button(t, "Campaign character: " + camp.Name, new Vector2(-330f, -375f), 260f, 44f,
                    () => Player.m_localPlayer?.Message(MessageHud.MessageType.Center, FefLoc.L(FefCampaignChar.Make(Player.m_localPlayer, false)), 0, null, false));
            // Closes without saving anything.
            FefUI.Button(t, "Later", new Vector2(215f, -375f), 200f, 44f, () => { FefUI.Close(s_win); s_win = null; });

            // Rerolls reset to two on each open. SetMode(0) fills scores and labels before the
            // window is shown.
            s_rerolls = 2;
            SetMode(0);
            FefUI.Open(s_win);
        }

        private static void ToggleSpellMode()
        {
            s_eitr = !s_eitr;
            Refresh();
        }
        private static void CycleAlign(int dir)
        {
            int i = System.Array.IndexOf(FefAlignment.Codes, s_align);
            // An alignment code missing from Codes starts cycling from index 4.
            if (i < 0) i = 4;
            int n = FefAlignment.Codes.Length;
            // Double modulo wraps both ways. From index 0 with dir −1, ((−1 % n) + n) % n gives n
            // − 1, the last code.
            s_align = FefAlignment.Codes[((i + dir) % n + n) % n];
            Refresh();
        }

        /// <summary>
        /// Switching modes throws away earlier edits. A player with no class uses Fighter's
        /// defaults. Mode 1 starts all six at 8, which costs 0 points.
        /// </summary>
        private static void SetMode(int mode)
        {
            var p = Player.m_localPlayer;
            s_mode = mode;
            string cls = p != null ? PlayerClass.Get(p) : null;
            if (mode == 0)
                s_vals = FifthEd.DefaultBase(cls ?? "Fighter");
            else if (mode == 1)
                s_vals = new[] { 8, 8, 8, 8, 8, 8 };
            else
                s_vals = AssignByClass(Enumerable.Range(0, 6).Select(_ => Roll4d6()), cls ?? "Fighter");
            Refresh();
        }
        private static void Reroll()
        {
            // Rerolls work only in roll mode while some remain. Each one rolls all six scores
            // again.
            if (s_mode != 2 || s_rerolls <= 0) return;
            s_rerolls--;
            SetMode(2);
        }
        private static void Nudge(int row, int dir)
        {
            if (s_mode == 1)
            {
                int nv = s_vals[row] + dir;
                if (nv < 8 || nv > 15) return;
                // The change is tried on a copy, so s_vals changes only if the new score stays in
                // 8–15 and the total stays within 27.
                var t = (int[])s_vals.Clone(); t[row] = nv;
                if (PointsSpent(t) > PointBudget) return;
                s_vals = t;
            }
            else
            {
                // Outside point buy, the arrows swap a score with the row above or below. This
                // keeps the same six values, and moves past row 0 or row 5 are ignored.
                int o = row + (dir < 0 ? -1 : 1);
                if (o < 0 || o > 5) return;
                int tmp = s_vals[row]; s_vals[row] = s_vals[o]; s_vals[o] = tmp;
            }
            Refresh();
        }
        private static void Refresh()
        {
            var p = Player.m_localPlayer;
            if (s_win == null || p == null) return;
            string race = Race.Get(p);
            // A null race is shown as Human, though racial bonuses are looked up with the null
            // race.
            string raceName = race == null ? "Human" : race;
            string cls = PlayerClass.Get(p);
            s_header.text = FefLoc.L("Race: " + raceName + "    Class: " + (cls ?? "none yet") +
                (cls == null ? "\nPick your race and class on the character sheet (L) first."
                             : "\nThese are your character's six ability scores. Racial bonuses are added on the right."));
            var rb = FifthEd.RacialBonusFor(race);
            for (int i = 0; i < 6; i++)
            {
                s_baseTexts[i].text = FefLoc.L(s_vals[i].ToString());
                // Final score is base plus racial bonus, capped at 20. Base 15 with +2 shows "+2
                // =  17" followed by its modifier.
                int fin = UnityEngine.Mathf.Min(20, s_vals[i] + rb[i]);
                s_finalTexts[i].text = FefLoc.L((rb[i] != 0 ? FifthEd.Signed(rb[i]) + "  =  " : "=  ") + fin + "  (" + FifthEd.Signed(FifthEd.Mod(fin)) + ")");
                // Outside point buy the buttons swap rows, so their labels become up and down
                // arrows.
                FefUI.SetLabel(s_minus[i], s_mode == 1 ? "-" : "^");
                FefUI.SetLabel(s_plus[i], s_mode == 1 ? "+" : "v");
            }
            if (s_alignText != null) s_alignText.text = FefLoc.L(FefAlignment.Title(s_align));
            if (s_spellText != null) s_spellText.text = FefLoc.L(s_eitr ? "Eitr Casting" : "Spell slots");
            if (s_mode == 0)
                s_footer.text = FefLoc.L("Standard array 15, 14, 13, 12, 10, 8, sorted for your class. Use the arrows to move scores between abilities.");
            else if (s_mode == 1)
                s_footer.text = FefLoc.L("Points left: " + (PointBudget - PointsSpent(s_vals)) + " of " + PointBudget + ". Scores 8-15 before racial bonuses (14 costs 7, 15 costs 9).");
            else
                s_footer.text = FefLoc.L("Rolled 4d6 (lowest die dropped) six times, sorted for your class. Arrows swap scores. Rerolls left: " + s_rerolls + ".");
        }
        private static void Confirm(Player p)
        {
            if (p == null) return;
            // Rejects an over-budget point buy. Nudge normally prevents this case.
            if (s_mode == 1 && PointsSpent(s_vals) > PointBudget) return;
            FifthEd.SetBaseScores(p, s_vals);
            if (!FefAlignment.HasChosen(p) || FefAlignment.Get(p) != s_align)
                FefAlignment.Set(p, s_align, !FefAlignment.HasChosen(p));
            if (s_spellText != null && s_eitr != FefEitrCasting.Picked(p))
            {
                // With no stored "fef_spellmode" value the choice applies at once. Otherwise it is
                // passed to SetNext instead.
                if (CD.Get(p, "fef_spellmode", null) == null)
                    FefEitrCasting.SetNow(p, s_eitr);
                else
                    FefEitrCasting.SetNext(p, s_eitr);
            }
            // Logs the scores as read back through FifthEd.Score after SetBaseScores, not the raw
            // s_vals.
            FairyJournal.Log(p, "Chose ability scores: " + string.Join(" ", Enumerable.Range(0, 6).Select(i => FifthEd.AbilNames[i] + " " + FifthEd.Score(p, (Abil)i))));
            p.Message(MessageHud.MessageType.Center,
                FefLoc.L("Ability scores set. See them on the character sheet (L)."), 0, null, false);
            FefUI.Close(s_win);
            s_win = null;
        }

        public static void CloseForTest()
        {
            if (s_win != null) { FefUI.Close(s_win); s_win = null; }
        }
        /// <summary>
        /// Returns null on success or a short failure reason. It reloads the player's current base
        /// scores and alignment so Confirm keeps them, but the toggled spell mode is really saved.
        /// </summary>
        public static string DebugSpellPick(Player p, out string label)
        {
            // Forced-caster characters have no Spells field; label null is valid there.
            label = null;
            Open(p);
            if (s_win == null) return "window not created";
            if (s_spellText == null) { CloseForTest(); return "no Spells row"; }
            s_vals = FifthEd.BaseScores(p);
            if (FefAlignment.HasChosen(p)) s_align = FefAlignment.Get(p);
            ToggleSpellMode();
            label = s_spellText.text;
            Confirm(p);
            if (s_win != null) return "Confirm didn't close the window";
            return null;
        }

        // Opens the window, clicks every mode branch, closes.
        public static string DebugExercise(Player p)
        {
            Open(p);
            if (s_win == null) return "window not created";
            SetMode(1);
            // Forty presses cycle over all rows. Nudge rejects any that break the 8–15 range or
            // the budget, so the check below should pass.
            for (int i = 0; i < 40; i++) Nudge(i % 6, 1);
            if (PointsSpent(s_vals) > PointBudget) return "point buy over budget";
            SetMode(2);
            // Runs right after SetMode(2), so one of the two rerolls is used. The window closes
            // without Confirm, so the player's scores stay unchanged.
            Reroll();
            SetMode(0);
            Nudge(0, 1);
            FefUI.Close(s_win);
            s_win = null;
            return null;
        }

        /// <summary>
        /// Open replaces this default with the player's stored alignment, or "N" if none was
        /// chosen.
        /// </summary>
        private static string s_align = "N";
    }
}
