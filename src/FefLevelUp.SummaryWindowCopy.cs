using System;
using System.Collections.Generic;
using System.Linq;
using FifthEdLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace FairyRace
{
    /// <summary>level-up flow for the applied mechanics: a mod-managed summary window whenever level goes
    /// up (whatever caused it) with an Ability Score Improvement picker when a pick is owed, and buttons
    /// that open the character sheet tabs for feats, spells and subclass. The pending flag survives relog;
    /// the window can be reopened with the "levelup" console command.</summary>
    public static class FefLevelUp
    {
        // player.m_customData key: the level the unseen summary starts from
        public const string PendingKey = "fef_lvlup_from";

        private static GameObject s_win;
        private static Text s_asiText;
        private static readonly List<Abil> s_asiPicks = new List<Abil>();

        public static bool IsOpen { get { return s_win != null; } }

        /// <summary>apply the gains right away and remember the raise so the window can open on the
        /// player's own screen.</summary>
        public static void Notify(Player p, int fromLevel, int toLevel)
        {
            FefLevelUpGains.OnLevel(p, fromLevel, toLevel);
            // Gains are applied before the null check, so a null player still reaches
            // FefLevelUpGains.OnLevel; only the pending bookkeeping and the message need a player.
            if (p == null) return;
            if (toLevel > fromLevel)
            {
                int from = fromLevel;
                string prev;
                int prevFrom;
                // Keep the lowest unseen start level, so two raises before the window opens show
                // as one summary: pending 3, then 4 to 5, still shows 3 to 5.
                if (p.m_customData.TryGetValue(PendingKey, out prev) && int.TryParse(prev, out prevFrom)
                    && prevFrom < from) from = prevFrom;
                p.m_customData[PendingKey] = from.ToString();
            }
            if (p == Player.m_localPlayer)
                p.Message(MessageHud.MessageType.TopLeft, FefLoc.L("Level " + toLevel + "! Open your Character tab to choose."));
        }

        /// <summary>the level the pending summary starts from, or -1 when nothing is pending.</summary>
        public static int PendingFrom(Player p)
        {
            string v;
            int n;
            // A missing or unparsable value counts as nothing pending, the same as an absent key.
            return p != null && p.m_customData.TryGetValue(PendingKey, out v) && int.TryParse(v, out n) ? n : -1;
        }

        /// <summary>anything to show: an unseen raise, an unspent ability pick, a spell pick owed, or
        /// (if that throws) nothing.</summary>
        public static bool Pending(Player p)
        {
            if (p == null) return false;
            if (PendingFrom(p) >= 0) return true;
            try
            {
                // A failure while checking the ASI or spell picks means nothing is shown rather
                // than the caller failing.
                if (FifthEd.CanTakeAsi(p) || FefSpellPrep.OpenPicks(p) > 0) return true;
            }
            catch { }
            return false;
        }

        public static void Show(Player p)
        {
            if (p == null) return;
            int to = PlayerLevel.Level(p);
            int from = PendingFrom(p);
            // A missing pending value, or one not below the current level, gives a same-level
            // summary (from equals to), which also offers the ASI picker if a pick is owed.
            Show(p, from >= 0 && from < to ? from : to, to);
        }

        public static void Show(Player p, int fromLevel, int toLevel)
        {
            if (p == null || !FefUI.Ready) return;
            // Clearing the pending flag before building means a failure while drawing will not
            // reopen the same summary on every check.
            p.m_customData.Remove(PendingKey);
            // Only one summary window exists at a time; a second Show replaces the first and drops
            // any half-made picks.
            if (s_win != null) FefUI.Close(s_win);
            s_asiPicks.Clear();

            // The picker shows when a pick is owed and either an ASI level lies in (fromLevel,
            // toLevel] or this is a same-level reopen. Max(0, ...) keeps Range from throwing when
            // toLevel is below fromLevel.
            bool asi = FifthEd.CanTakeAsi(p) && (Enumerable.Range(fromLevel + 1, Mathf.Max(0, toLevel - fromLevel))
                .Any(l => PlayerLevel.IsAsiLevel(p, l)) || fromLevel == toLevel);
            const float tabbedH = 520f;
            var steps = Steps(p);
            // The ASI grid needs 180 more pixels; the step row adds 56, so with both the window is
            // 756 high.
            float h = (asi ? 700f : tabbedH) + (steps.Count > 0 ? 56f : 0f);
            s_win = FefUI.Window("FefLevelUp", fromLevel == toLevel
                ? "Level " + toLevel
                : "Level " + toLevel + "!", 720f, h);
            var tr = s_win.transform;

            FefUI.Label(tr, Summary(p, fromLevel, toLevel), new Vector2(0f, h / 2f - 170f),
                640f, 220f, 19, FefUI.Beige, TextAnchor.UpperLeft);

            if (asi)
            {
                FefUI.Label(tr, "Ability Score Improvement - or keep the pick for a feat (Feats tab on the character sheet).",
                    new Vector2(0f, -40f), 640f, 40f, 18, FefUI.Orange);
                for (int i = 0; i < 6; i++)
                {
                    Abil a = (Abil)i;
                    // Two rows of three, centred: columns at x = -250, 0, 250, and the second row
                    // 52 below the first.
                    float x = -250f + (i % 3) * 250f;
                    float y = -95f - (i / 3) * 52f;
                    FefUI.Button(tr, "+1 " + FifthEd.AbilNames[i] + " (" + FifthEd.Score(p, a) + ")",
                        new Vector2(x, y), 220f, 44f, () => AddAsi(a));
                }
                s_asiText = FefUI.Label(tr, "", new Vector2(0f, -215f), 640f, 40f, 18, FefUI.Good);
                // The confirm acts on whoever is the local player at click time, not the player
                // the window was built for.
                FefUI.Button(tr, "Take the improvement", new Vector2(-160f, h / -2f + 50f), 280f, 44f, () => ConfirmAsi(Player.m_localPlayer));
                FefUI.Button(tr, "Close (feat instead)", new Vector2(160f, h / -2f + 50f), 280f, 44f, () =>
                {
                    FefUI.Close(s_win);
                    s_win = null;
                });
                UpdateAsiText();
            }
            else
                // no Ability Score Improvement to pick; the button simply acknowledges
                FefUI.Button(tr, "Continue", new Vector2(0f, h / -2f + 50f), 240f, 44f, () =>
                {
                    FefUI.Close(s_win);
                    s_win = null;
                });

            for (int i = 0; i < steps.Count; i++)
            {
                // The tab is copied to a local so each button's closure keeps its own tab number.
                int tab = steps[i].Value;
                // Buttons centred on x = 0 and 230 apart: with three steps, x = -230, 0, 230.
                float x = (i - (steps.Count - 1) / 2f) * 230f;
                FefUI.Button(tr, steps[i].Key, new Vector2(x, h / -2f + 104f), 220f, 40f, () =>
                {
                    FefUI.Close(s_win);
                    s_win = null;
                    FairyCharacterSheetPanel.OpenTab(tab);
                });
            }
            FefUI.Open(s_win);
        }

        // what to do after the ASI, buttons that just open the relevant character sheet tab: feat,
        // spells, subclass.
        public static List<KeyValuePair<string, int>> Steps(Player p)
        {
            var steps = new List<KeyValuePair<string, int>>();
            if (p == null) return steps;
            try
            {
                // The numbers are the character sheet tab indices handed to
                // FairyCharacterSheetPanel.OpenTab: 1 feats, 2 spells, 5 subclass.
                if (FifthEd.CanTakeAsi(p)) steps.Add(new KeyValuePair<string, int>("Choose a feat", 1));
                if (FefSpellPrep.OpenPicks(p) > 0) steps.Add(new KeyValuePair<string, int>("Learn spells", 2));
                string cls = PlayerClass.Get(p);
                if (cls != null && Subclass.GetStored(p) == null && PlayerLevel.Level(p) >= SubclassDefs.UnlockLevel(cls))
                    steps.Add(new KeyValuePair<string, int>("Choose a subclass", 5));
            }
            catch { }
            return steps;
        }

        // picks two ASI points in code (the 5e rule: +2 to one ability, or +1 to two) - for tests, which
        // need the level-up flow to run to completion without a human at the window. Same path as the UI.
        public static void TestAsi(Abil a, Abil b)
        {
            s_asiPicks.Clear();
            // The second pick may be refused (the score would pass 20) and then ConfirmAsi does
            // nothing, because it needs two picks.
            AddAsi(a);
            AddAsi(b);
            ConfirmAsi(Player.m_localPlayer);
        }

        // what actually changed - one line per applied effect, plus the spells that unlock between
        // fromLevel and toLevel.
        public static string Summary(Player p, int fromLevel, int toLevel)
        {
            var lines = new List<string>();
            string cls = PlayerClass.Get(p);
            int die = FifthEd.HitDie(cls);
            if (die > 0 && toLevel > fromLevel)
            {
                // average roll (half the die + 1) plus the CON modifier, at least 1 per level, scaled by the
                // configured hit point factor
                int gain = Mathf.RoundToInt(Mathf.Max(1, die / 2 + 1 + FifthEd.Mod(p, Abil.CON)) * (FifthEd.HitPointScale?.Value ?? 1f) * (toLevel - fromLevel));
                lines.Add("Hit points: +" + gain + " max health (d" + die + " average + CON), "
                    + FifthEd.HitDiceLeft(p) + " hit dice");
            }
            // Level 0 is read as level 1 so the proficiency and tier comparisons start from a real
            // level.
            if (FifthEd.ProficiencyBonus(toLevel) > FifthEd.ProficiencyBonus(Mathf.Max(1, fromLevel)))
                lines.Add("Proficiency bonus is now " + FifthEd.Signed(FifthEd.ProficiencyBonus(toLevel)));
            string slots = FifthEd.SlotSummary(p, false);
            if (slots.Length > 0) lines.Add("Spell slots: " + slots);
            string res = FifthEd.ResourceSummary(p);
            if (res.Length > 0) lines.Add("Class resources: " + res);
            // A spell counts as new when its unlock level is in (fromLevel, toLevel]; a same-level
            // summary lists none.
            var spells = FairySpellDefs.All.Where(d => SpellAccess.UnlockLevel(p, d.Id, false) > fromLevel
                && SpellAccess.UnlockLevel(p, d.Id, false) <= toLevel).Select(d => Localization.instance.Localize(d.DisplayNameToken)).ToList();
            if (spells.Count > 0) lines.Add("New spells: " + string.Join(", ", spells));
            // Despite the name, this is the number of feat picks not yet spent; a missing
            // FairyFeatState counts as none spent.
            int spent = PlayerLevel.FeatPicksAvailable(p) - (p.GetComponent<FairyFeatState>()?.PicksSpent ?? 0);
            if (spent > 0) lines.Add("Unspent feat picks: " + spent);
            if (FefSpellPrep.Active(p))
                lines.Add((FefSpellPrep.KindOf(cls) == FefSpellPrep.Kind.Known ? "Spells known: " : "Prepared spells: ")
                    + FefSpellPrep.Picks(p).Count + "/" + FefSpellPrep.Limit(p)
                    + (FefSpellPrep.KindOf(cls) == FefSpellPrep.Kind.Known ? " (you may swap one)" : ""));
            if (FefSpellPrep.Active(p) && FefSpellPrep.CantripLimit(p) > 0)
                lines.Add("Cantrips known: " + FefSpellPrep.CantripSelection(p).Count + "/"
                    + FefSpellPrep.CantripLimit(p) + " (you may swap one)");
            int open = FefSpellPrep.OpenPicks(p);
            if (open > 0)
                lines.Add(string.Format(FefLoc.L("You can learn {0} new spell(s) - open the Spells tab on the character sheet ({1})."),
                    open, FairyRacePlugin.CharacterSheetKey != null ? FairyKeybinds.Describe(FairyRacePlugin.CharacterSheetKey) : "L"));
            if (FefCantripTiers.Enabled && FefCantripTiers.Dice(toLevel) > FefCantripTiers.Dice(Mathf.Max(1, fromLevel)))
                lines.Add("Cantrips now deal " + FefCantripTiers.Dice(toLevel) + " times their dice");
            try
            {
                var feats = FefLevelUpGains.NewFeatures(p, fromLevel, toLevel);
                if (feats.Count > 0)
                    lines.Add("New: " + string.Join("; ", feats));
                if (toLevel > fromLevel && PlayerLevel.Tier(toLevel) > PlayerLevel.Tier(Mathf.Max(1, fromLevel)))
                    lines.Add("You are among the " + PlayerLevel.TierName(toLevel) + " now.");
            }
            catch { }
            if (lines.Count == 0) lines.Add("Your abilities grow stronger (6% per level).");
            return string.Join("\n", lines);
        }

        private static void AddAsi(Abil a)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            // A third click starts a fresh pair with the clicked ability, not a third point.
            if (s_asiPicks.Count >= 2) s_asiPicks.Clear(); // start a new pick
            int took = s_asiPicks.Count(x => x == a);
            // Counts points already queued for this ability, so a 19 takes one point and refuses a
            // second.
            if (FifthEd.Score(p, a) + took >= 20) return; // already 20: max
            s_asiPicks.Add(a);
            UpdateAsiText();
        }

        private static void UpdateAsiText()
        {
            if (s_asiText == null) return;
            s_asiText.text = FefLoc.L(s_asiPicks.Count == 0
                ? "Pick two points: the same ability twice (+2) or two abilities (+1 each). Scores max out at 20."
                : "Chosen: " + string.Join(", ", s_asiPicks.Select(a => "+1 " + FifthEd.AbilNames[(int)a]))
                  + (s_asiPicks.Count < 2 ? " - pick one more" : ""));
        }

        private static void ConfirmAsi(Player p)
        {
            if (p == null || s_asiPicks.Count < 2) return;
            if (FifthEd.TakeAsi(p, s_asiPicks[0], s_asiPicks[1]))
                p.Message(MessageHud.MessageType.Center, FefLoc.L("Ability Score Improvement taken."));
            // The window closes whether or not TakeAsi succeeded; the picks stay until the next
            // Show or AddAsi clears them.
            FefUI.Close(s_win);
            s_win = null;
        }

        public static void CloseIfOpen()
        {
            if (s_win != null)
            {
                FefUI.Close(s_win);
                s_win = null;
            }
        }
    }

    /// <summary>the campaign welcome: a character without custom ability scores is offered Session Zero
    /// once its class is set, a few seconds after spawning.</summary>
    public class FefSessionZeroPrompt : MonoBehaviour
    {
        private Player _player;
        private float _next;
        private float _spawnTime;
        void Awake() { _player = GetComponent<Player>(); _spawnTime = Time.time; }
        void Update()
        {
            if (_player == null || _player != Player.m_localPlayer || Time.time < _next) return;
            // Checked at most every two seconds so the lookups below do not run each frame.
            _next = Time.time + 2f;
            if (FefSessionZero.ShownThisSession || FefSessionZero.IsOpen || FairySelfTest.Running || FairyAutoSelftest.Requested)
                return;
            // let an existing character's values land first - a prompt over a self-test would steal the test's
            // input focus for the rest of the run
            if (Time.time - _spawnTime < 8f) return;
            // Only the local player with a class and no custom base scores is prompted;
            // ShownThisSession stops repeats within the session.
            if (FifthEd.HasCustomBase(_player) || PlayerClass.Get(_player) == null) return; // has 5e scores, or undrafted
            if (_player.IsDead() || InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen()) return;
            FefSessionZero.Open(_player);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Player), "Awake")]
    public static class Player_Awake_FefSessionZero_Patch
    {
        private static void Postfix(Player __instance)
        {
            // The check keeps a second Awake on the same object from adding another prompter.
            if (__instance.GetComponent<FefSessionZeroPrompt>() == null)
                __instance.gameObject.AddComponent<FefSessionZeroPrompt>();
        }
    }

    public class FefAbilitiesCommand : ConsoleCommand
    {
        public override string Name { get { return "abilities"; } }
        public override string Help { get { return "Fifth Edition Fantasy: open Session Zero to choose your ability scores."; } }
        public override void Run(string[] args) { FefSessionZero.Open(Player.m_localPlayer); }
    }

    public class FefLevelUpCommand : ConsoleCommand
    {
        public override string Name { get { return "levelup"; } }
        public override string Help { get { return "Fifth Edition Fantasy: show your level summary (and take an Ability Score Improvement if you have a pick)."; } }
        public override void Run(string[] args)
        {
            Player p = Player.m_localPlayer;
            if (p != null) FefLevelUp.Show(p);
        }
    }
}
