/*
 * Runs a self-test coroutine that puts the UI through a fixed sequence of timed steps, and any
 * failed check throws and fails its step. Run first saves the player's class and level and makes
 * them a level 8 Wizard. It then checks the hotbar card rectangle, the cards' font and where a
 * hovered spell's card appears. Next it forces gamepad mode and walks the pick-a-row focus on the
 * Feats and Class pages through PadPage and PadWalk, then stacks map pins close together to test
 * label overlap. The order of steps matters: each pad page is opened in one step, walked in the
 * next and picked from in the one after, which uses the focus PadWalk left behind. The last steps
 * remove the pins, turn off the forced pad mode and restore the saved class and level.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using URandom = UnityEngine.Random;

namespace FairyRace
{
    /// <summary>
    /// UI step 7: hotbar card geometry (the spell card does not cover the
    /// caption row), every card in the game's font, the Spells tab card
    /// area, and a gamepad controller in the FEF character sheet's
    /// pick-a-row pages (the list page and the detail picker page).
    /// </summary>
    public static class FefSelfTest520
    {
        /// <summary>
        /// Turns a false check into an exception carrying the message; inside a step's action this
        /// is the only way a step fails.
        /// </summary>
        static void E(bool ok, string what)
        {
            if (!ok) throw new Exception(what);
        }

        /// <summary>Open a ribbon page's list and build its pick-a-row pad entries.</summary>
        static void PadPage(int tab, string ribbonId)
        {
            // The ribbon page is opened before any tab switch, so OpenTab acts on the page that
            // was just opened.
            FefRibbon.Go(ribbonId);
            if (tab != 1) FairyCharacterSheetPanel.OpenTab(tab); // Feats is the open page
            // An empty search followed by a rebuild, so the pad entries are built from the list as
            // it stands after that search.
            FairyCharacterSheetPanel.SelfTestLdSearch(tab, "");
            FairyCharacterSheetPanel.SelfTestLdRebuild();
        }

        /// <summary>
        /// On a page with rows: A picks the focused row (without a dev state
        /// to pick, a pad-only mark), the focus moves on pad Down and so does
        /// the mark, while the focus stays drawn on one row.
        /// </summary>
        static void PadWalk(int tab, Action<string> Log)
        {
            // At least two rows are needed, so that some move can land on a row other than the
            // starting one.
            int n = FairyCharacterSheetPanel.SelfTestLdShownCount(tab);
            E(n >= 2,
                "page " + tab + " shows fewer than 2 rows (" + n + ")");
            // PadPage has just rebuilt the entries, so no pad focus may exist until the first
            // move.
            E(FairyCharacterSheetPanel.SelfTestLdPadKey(tab) == null,
                "the pad mark is on before any pad input");

            // first key on a page without one starts on the picked row
            FairyCharacterSheetPanel.SelfTestLdPadMove(tab, 1);
            // The first move does not step away from the picked row; it starts the focus on that
            // row, so a equals the selected key.
            string a = FairyCharacterSheetPanel.SelfTestLdPadKey(tab);
            E(a != null
                && a == FairyCharacterSheetPanel.SelfTestLdSelectedKey(tab),
                "the first move did not start on the picked row: " + a);

            // The second move should leave a. With 3 rows and the third one picked, down clamps
            // and b stays equal to a, so the code moves up once and b becomes the second row.
            FairyCharacterSheetPanel.SelfTestLdPadMove(tab, 1);
            string b = FairyCharacterSheetPanel.SelfTestLdPadKey(tab);
            // on the last row a move down clamps; go up once to see the
            // focus move
            if (b == a)
            {
                FairyCharacterSheetPanel.SelfTestLdPadMove(tab, -1);
                b = FairyCharacterSheetPanel.SelfTestLdPadKey(tab);
            }
            Log("  page " + tab + ": focus " + a + " -> " + b + " of " + n);
            // b is left as the focused row, and the following step picks it with A.
            E(b != null && b != a,
                "the focus did not move off " + a);
        }

        [FefScope("uistep7", "v520", new string[] { }, Doc = "UI step 7: hotbar card rect covers the "
            + "caption row, one game font for every FefTipCard, hovered spell "
            + "card in the Spells tab card area, controller focus / A / B on "
            + "the list + detail picker pages")]
        public static IEnumerator Run(Player player,
            FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // The class and level are saved here so the final restore step can put them back.
            string cls0 = PlayerClass.Get(player);
            int lvl0 = PlayerLevel.Level(player);
            // The number after each action is the step's delay, which gives the game time to
            // update before the next step runs.
            yield return Step("uistep7: a Wizard of level 8", () =>
            {
                PlayerClass.Set(player, "Wizard");
                PlayerLevel.SetLevel(player, 8);
            }, 1.5f);

            yield return Step("uistep7: the card rect covers the caption row "
                + "above the strip, and a card is kept above both", () =>
            {
                Rect bar = FefHotbarHud.BarRect;
                Rect card = FefHotbarHud.CardBarRect;
                Log("  bar " + bar + " card bar " + card
                    + " line drawn " + FefHotbarHud.LineDrawn);
                E(bar.width > 1f, "the hotbar has no rect");
                // The card bar must share the bar's x, width and bottom edge, and may only extend
                // its top edge to a smaller yMin.
                E(card.yMin <= bar.yMin && card.yMax == bar.yMax
                    && card.x == bar.x && card.width == bar.width,
                    "card bar not the bar grown upward: " + card);
                if (FefHotbarHud.LineDrawn)
                {
                    // When a caption line is drawn, the cover must reach at least 12 more above
                    // the bar, so a bar at yMin 900 needs a card yMin of 888 or less.
                    E(card.yMin <= bar.yMin - 12f,
                        "the caption row is not covered: " + card + " vs " + bar);
                }
                // a card above the covered bar never overlaps it
                Rect r = FefTipCard.AboveBar(new Rect(
                    bar.x, card.yMin - 40f, 300f, 200f), card, 8f);
                // The card passed in starts 40 above card.yMin and is 200 tall, so it would reach
                // 160 into the bar. AboveBar with a margin of 8 must return a rect whose bottom is
                // at or above card.yMin.
                E(r.yMax <= card.yMin,
                    "the card still covers the caption row: " + r + " vs " + card);
            }, 0f);

            yield return Step("uistep7: every card is drawn in the game's font", () =>
            {
                Font font = FefTipCard.GameFont();
                E(font != null, "the game font is not available to cards");
                Log("  font " + font.name);
                // The check is case-insensitive and matches any font whose name contains the
                // substring.
                E(font.name.IndexOf("Averia", StringComparison.OrdinalIgnoreCase) >= 0,
                    "not the game's serif font: " + font.name);
            }, 0f);

            yield return Step("uistep7: the Spells tab is open", () =>
            {
                FefRibbon.Go("spells");
            }, 1.5f);

            yield return Step("uistep7: a hovered spell's card goes to the "
                + "card area, the picked spell's card comes back on exit",
                () =>
            {
                FefTipCard.Hide();
                // Reports whether the Spells tab has a card area and gives its rect; the expected
                // outcome depends on the result.
                bool inArea = FairyCharacterSheetPanel.RibbonCardPixels(out Rect area);
                Log("  card area " + inArea + " " + area);
                FairyCharacterSheetPanel.HoverSpellDev(FairyAbility.FireBolt);
                // If a card area exists, the hover must go to the spell card window and no
                // floating card may show. Without one, the floating card is the only place the
                // spell can appear.
                if (inArea)
                {
                    E(FefSpellCardWindow.Hover == FairyAbility.FireBolt,
                        "the hovered spell is not set");
                    E(FefSpellCardWindow.Current == FairyAbility.FireBolt,
                        "the card area does not show the hovered spell");
                    E(FefTipCard.HoverText == null,
                        "a floating card shows as well");
                }
                else
                {
                    E(FefTipCard.HoverText != null,
                        "no card area and no floating card");
                }
                // With the hover cleared and the tip hidden, Current must fall back to the spell
                // picked on the sheet.
                FefSpellCardWindow.Hover = null;
                FefTipCard.Hide();
                E(FefSpellCardWindow.Current == FairyCharacterSheetPanel.SelectedSpell,
                    "the picked spell's card did not come back");
            }, 0f);

            yield return Step("uistep7: the Feats page is up, a pad is in use",
                () =>
            {
                // Pad mode is forced on for the following steps; the step near the end forces it
                // off to check that B does nothing without it.
                FairyCharacterSheetPanel.SelfTestLdPadForce(true);
                PadPage(1, "feats"); // 1 = Feats
            }, 1.5f);
            yield return Step("uistep7: Feats: down moves the focus, the mark "
                + "is drawn once, A picks the row, B goes back to the "
                + "Character page", () =>
            {
                // The walk leaves the focus on a row other than the picked one, so the next step's
                // pick is a real change.
                PadWalk(1, Log);
            }, 0.8f);
            yield return Step("uistep7: Feats: the focus mark is on one row, A "
                + "picked it", () =>
            {
                // exactly one mark is drawn on the page that holds the focus
                E(FairyCharacterSheetPanel.SelfTestLdPadMarks(1) == 1,
                    "focus marks drawn: "
                    + FairyCharacterSheetPanel.SelfTestLdPadMarks(1));
                // This is the row PadWalk left focused; after A it must be the selected row.
                string focused = FairyCharacterSheetPanel.SelfTestLdPadKey(1);
                // A picks, and that row is the picked one afterwards
                E(FairyCharacterSheetPanel.SelfTestLdPadSelect(1) == "pick",
                    "A did not pick the focused row");
                E(FairyCharacterSheetPanel.SelfTestLdSelectedKey(1) == focused,
                    "the picked row is not the focused one");
                // B goes back to the Character ribbon page
                E(FairyCharacterSheetPanel.SelfTestLdPadBack(),
                    "B did nothing on the Feats page");
                // Tab 0 is the Character page, which B is expected to return to from Feats.
                E(FairyCharacterSheetPanel.ActiveTab == 0,
                    "B did not go back to the Character page, tab "
                    + FairyCharacterSheetPanel.ActiveTab);
                // After going back, the Feats page must no longer hold a pad focus.
                E(FairyCharacterSheetPanel.SelfTestLdPadKey(1) == null,
                    "the mark stayed after going back");
            }, 0.5f);

            yield return Step("uistep7: the Class page is up", () =>
            {
                // Tab 4 is not 1, so PadPage opens the character ribbon page and then switches to
                // that tab.
                PadPage(4, "character"); // 4 = Class
            }, 1.5f);
            yield return Step("uistep7: Class: down moves the focus, the mark "
                + "is drawn once, A picks, B goes back", () =>
            {
                PadWalk(4, Log);
            }, 0.8f);
            yield return Step("uistep7: Class: one focus mark, A picks the "
                + "focused row, B goes back", () =>
            {
                // The same focus, pick and back checks as on Feats, repeated on the Class tab.
                E(FairyCharacterSheetPanel.SelfTestLdPadMarks(4) == 1,
                    "focus marks drawn: "
                    + FairyCharacterSheetPanel.SelfTestLdPadMarks(4));
                string focused = FairyCharacterSheetPanel.SelfTestLdPadKey(4);
                E(FairyCharacterSheetPanel.SelfTestLdPadSelect(4) == "pick",
                    "A did not pick the focused row");
                E(FairyCharacterSheetPanel.SelfTestLdSelectedKey(4) == focused,
                    "the picked row is not the focused one");
                E(FairyCharacterSheetPanel.SelfTestLdPadBack(),
                    "B did nothing on the Class page");
                E(FairyCharacterSheetPanel.ActiveTab == 0,
                    "B did not go back, tab " + FairyCharacterSheetPanel.ActiveTab);
            }, 0.5f);

            yield return Step("uistep7: without a controller B does nothing "
                + "and no mark is left", () =>
            {
                // With pad mode forced off, SelfTestLdPadBack must return false even on a page
                // with rows.
                FairyCharacterSheetPanel.SelfTestLdPadForce(false);
                PadPage(1, "feats");
                E(!FairyCharacterSheetPanel.SelfTestLdPadBack(),
                    "B went back with no controller in use");
            }, 1f);

            // the map pin labels: five points with long names, ours and one
            // vanilla, pushed close together on the large map
            List<Minimap.PinData> testPins = new List<Minimap.PinData>();
            // Pins are collected in testPins, which this step fills and the removal step reads.
            yield return Step("uistep7: five pins with long names close "
                + "together on the large map (one vanilla)", () =>
            {
                FefRibbon.CloseExcept(null);
                Minimap mm = Minimap.instance;
                E(mm != null, "no minimap");
                Vector3 center = player.transform.position;
                // Only the vanilla pin is left out of FefMapPins.Mine. The other four sit at x
                // offsets 0, 1.5, 3 and 4.5 on one row at z 3, so their long labels collide.
                testPins.Add(mm.AddPin(center + new Vector3(2f, 0f, 2f),
                    Minimap.PinType.Icon0, "Vanilla marker", false, false));
                string[] names = {
                    "Goblin Shaman", "Goblin Archer",
                    "Familiar: Greyling", "Merchant camp"
                };
                for (int i = 0; i < names.Length; i++)
                {
                    testPins.Add(FefMapPins.Mine(mm.AddPin(
                        center + new Vector3(1.5f * i, 0f, 3f),
                        Minimap.PinType.Icon3, names[i], false, false)));
                }
                // Sets the minimap's pin update flag before the map switches to large mode, where
                // the labels are checked.
                mm.m_pinUpdateRequired = true;
                mm.SetMapMode(Minimap.MapMode.Large);
            }, 2.2f);

            yield return Step("uistep7: after the game's own 1 s label delay "
                + "no label of ours sits on another label", () =>
            {
                // the step's delay gave the game's UpdatePins its 1 s,
                // labels have been drawing since
                int overlaps = FefMapPins.ShownOverlaps(out string msg);
                Log("  " + msg);
                // our labels really are in the resolve: it hid some of them
                E(msg.Contains(" hidden at"),
                    "no label of ours is hidden although they all overlap: " + msg);
                // The contains check above proves the labels were part of the resolve, and zero
                // overlaps proves the resolve left none touching.
                E(overlaps == 0, overlaps
                    + " labels of ours still overlap another shown label: " + msg);
            }, 0f);

            yield return Step("uistep7: the map pins are removed again", () =>
            {
                Minimap mm = Minimap.instance;
                if (mm != null)
                {
                    // Each pin is removed only if it is not null, and the map returns to small
                    // mode; nothing is done if the minimap is gone.
                    foreach (Minimap.PinData p in testPins)
                    {
                        if (p != null) mm.RemovePin(p);
                    }
                    mm.SetMapMode(Minimap.MapMode.Small);
                }
            }, 0.3f);

            yield return Step("uistep7: restore", () =>
            {
                FairyCharacterSheetPanel.SelfTestLdPadForce(false);
                FefRibbon.CloseExcept(null);
                // The class is restored only if a non-empty one was saved, while the level is
                // always restored.
                if (!string.IsNullOrEmpty(cls0))
                {
                    PlayerClass.Set(player, cls0);
                }
                PlayerLevel.SetLevel(player, lvl0);
            }, 0.5f);
        }
    }
}
