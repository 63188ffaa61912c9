/*
 * Drives the character sheet's shared list-and-detail page through a fixed run of steps, each a
 * delegate passed to Step, with E throwing to fail the step. It sets the player to a level 8
 * Wizard and checks the Feats tab: all source entries listed, search narrowing, selection filling
 * the card, and no Prev/Next. It then spends every feat pick to check that the primary button is
 * greyed with a reason, and puts the feats back. Race, Class and Subclass are checked the same
 * way, the race search is tried, and class and level are restored. Steps hand state on through
 * captured locals and s_featsBefore, so they must run in order.
 */
using System;
using System.Collections;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    // v5.1.3, one player list in the shared detail page. Feats, Race, Class and
    // Subclass used to open on a text list with a Prev/Next card step. They now
    // open on a list: every entry named, the search box narrows it, selecting an
    // entry puts it in a card, and one primary button confirms. The primary button
    // is greyed, with the reason written beside it, when picks are used up or the
    // character is not high enough level.
    //
    // No text on these pages may be smaller than 17 px.
    public static class FefSelfTest513
    {
        /// <summary>
        /// Every check goes through E: a false condition throws with the caller's message, which
        /// ends the step that made the check.
        /// </summary>
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        /// <summary>
        /// Opens the ribbon page, switches tab unless it is tab 1, then clears the search and
        /// rebuilds the list so it starts unfiltered.
        /// </summary>
        private static void Page(string ribbonId, int tab, string name, Action<Player> after = null)
        {
            FefRibbon.Go(ribbonId);
            if (tab != 1) FairyCharacterSheetPanel.OpenTab(tab);
            // Clearing the search here means the rows == source checks that follow never see a
            // filter left over from an earlier step.
            FairyCharacterSheetPanel.SelfTestLdSearch(tab, "");
            FairyCharacterSheetPanel.SelfTestLdRebuild();
        }

        [FefScopeAttribute("uipick", "v513", new string[] { }, Doc = "Feats, Race, Class and Subclass are one list + detail page: every entry listed, search narrows, selecting fills the card, primary button greyed with a reason when picks are used up, no Prev/Next, no text under 17")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // Class and level are read before anything changes so that the last step can restore
            // them.
            string cls0 = PlayerClass.Get(player);
            int lvl0 = PlayerLevel.Level(player);

            yield return Step("uipick: a Wizard of level 8, the Feats page open", delegate
            {
                PlayerClass.Set(player, "Wizard");
                PlayerLevel.SetLevel(player, 8);
                Page("feats", 1, "feats");
            }, 1.5f);

            yield return Step("uipick: Feats lists every feat, with a card and no Prev/Next", delegate
            {
                int rows, total; string card; bool primaryOn; string primary, why, status; int prevNext; float mn; int buttons;
                // SelfTestLd returns false when the page is not up; its out values give visible
                // rows, total entries, card name, primary button state and text, the reason, the
                // status line, the Prev/Next object count, the smallest font size and the button
                // count.
                E(FairyCharacterSheetPanel.SelfTestLd(1, out rows, out total, out card, out primaryOn, out primary, out why, out status, out prevNext, out mn, out buttons), "the feats page is not up");
                int source = FairyCharacterSheetPanel.SelfTestLdSourceCount(1);
                Log("  feats rows " + rows + "/" + total + " source " + source + "; card '" + card + "'; primary '" + primary + "' on " + primaryOn + " why '" + why + "'; status '" + status + "'; min font " + mn + "; buttons " + buttons);
                // The floor of 40 catches an empty or truncated feat source. With the search
                // cleared, rows and total must both equal the source, e.g. 42/42 for 42 feats.
                E(source >= 40, "feat source count " + source);
                E(rows == source && total == source, "feat rows " + rows + " total " + total + " source " + source);
                E(card.Length > 0, "the card has no name");
                E(primary == FefLoc.L("Take this feat"), "primary button reads '" + primary + "'");
                E(status.StartsWith(FefLoc.L("Feat picks")), "status line '" + status + "'");
                // Prev/Next is checked twice: no such objects may be counted on the page, and the
                // legacy control must not be active.
                E(prevNext == 0 && !FairyCharacterSheetPanel.SelfTestLdLegacyPrevNextActive(), "Prev/Next objects: " + prevNext);
                // 16.95 rather than 17 allows for float rounding in measured font sizes.
                E(mn >= 16.95f, "smallest text is " + mn + " px, the shared minimum is 17");
            }, 0.2f);

            yield return Step("uipick: the search narrows the list, selecting fills the card", delegate
            {
                // The search is set in one step and read in the next, so the list can rebuild in
                // between.
                FairyCharacterSheetPanel.SelfTestLdSearch(1, "tough");
            }, 0.8f);
            yield return Step("uipick: search 'tough' leaves a short list; Tough fills the card", delegate
            {
                int rows, total; string card; bool on; string primary, why, status; int pn; float mn; int buttons;
                FairyCharacterSheetPanel.SelfTestLd(1, out rows, out total, out card, out on, out primary, out why, out status, out pn, out mn, out buttons);
                Log("  after search: rows " + rows + "/" + total);
                // total / 2 uses integer division, so with 42 entries the search must leave 1 to
                // 20 rows. At least one row must stay because Tough is selected next.
                E(rows >= 1 && rows < total / 2, "search 'tough' left " + rows + " of " + total);
                FairyCharacterSheetPanel.SelfTestLdSelect(1, "Tough");
            }, 0.8f);
            yield return Step("uipick: the card shows Tough", delegate
            {
                int rows, total; string card; bool on; string primary, why, status; int pn; float mn; int buttons;
                FairyCharacterSheetPanel.SelfTestLd(1, out rows, out total, out card, out on, out primary, out why, out status, out pn, out mn, out buttons);
                // The card shows the PrettyName form, not the raw id "Tough" that was passed to
                // select.
                E(card == FairyCharacterSheetPanel.PrettyName("Tough"), "card is '" + card + "'");
                // The search is cleared here so the next step can check that the full list
                // returns.
                FairyCharacterSheetPanel.SelfTestLdSearch(1, "");
            }, 0.8f);
            yield return Step("uipick: cleared search lists every feat again", delegate
            {
                int rows, total; string card; bool on; string primary, why, status; int pn; float mn; int buttons;
                FairyCharacterSheetPanel.SelfTestLd(1, out rows, out total, out card, out on, out primary, out why, out status, out pn, out mn, out buttons);
                E(rows == FairyCharacterSheetPanel.SelfTestLdSourceCount(1), "rows after clearing " + rows);
            }, 0.1f);

            yield return Step("uipick: picks used up: the primary button is greyed with a reason", delegate
            {
                // Every active feat is saved and switched off, then feats are switched on in enum
                // order until PicksSpent reaches FeatPicksAvailable.
                FairyFeatState st = player.GetComponent<FairyFeatState>();
                int avail = PlayerLevel.FeatPicksAvailable(player);
                E(st != null, "no feat state");
                s_featsBefore = st.Active.ToArray();
                foreach (FairyFeat f in s_featsBefore) st.SetActive(f, false);
                FairyFeat[] all = (FairyFeat[])Enum.GetValues(typeof(FairyFeat));
                foreach (FairyFeat f in all)
                {
                    // Checking before each activation stops at the first point where picks are
                    // used up. If the enum runs out first, the check that follows fails.
                    if (st.PicksSpent >= avail) break;
                    st.SetActive(f, true);
                }
                E(st.PicksSpent >= avail, "could not use the picks up: " + st.PicksSpent + " of " + avail);
                // First throws if every feat is owned. An unowned feat is selected so that the
                // greyed button belongs to a feat that could otherwise be taken.
                FairyFeat unowned = all.First(x => !st.Owns(x));
                FairyCharacterSheetPanel.SelfTestLdSelect(1, unowned.ToString());
            }, 0.9f);
            yield return Step("uipick: greyed with a reason", delegate
            {
                // The finally block restores the saved feats even when E throws in the checks.
                try
                {
                    int rows, total; string card; bool on; string primary, why, status; int pn; float mn; int buttons;
                    E(FairyCharacterSheetPanel.SelfTestLd(1, out rows, out total, out card, out on, out primary, out why, out status, out pn, out mn, out buttons), "page not up");
                    Log("  primary on " + on + "; why '" + why + "'; status '" + status + "'");
                    E(!on, "the primary button is on with no picks left");
                    E(why.Length > 0, "no reason beside the greyed button");
                }
                finally
                {
                    // Put back however the checks above end.
                    FairyFeatState st = player.GetComponent<FairyFeatState>();
                    // Every feat is cleared first, then only the saved ones are switched back on,
                    // so the active set ends up exactly as s_featsBefore.
                    foreach (FairyFeat f in st.Active.ToArray()) st.SetActive(f, false);
                    foreach (FairyFeat f in s_featsBefore) st.SetActive(f, true);
                }
            }, 0.1f);

            // Race, Class and Subclass on the same page.
            foreach (object[] c in new object[][] {
                new object[] { "race", 3, "Choose race" },
                new object[] { "class", 4, "Choose class" },
                new object[] { "subclass", 5, "Choose subclass" } })
            {
                // Each row is unpacked by position: ribbon id, tab index, and the label key that
                // FefLoc.L turns into the expected button text.
                string rid = (string)c[0];
                int tab = (int)c[1];
                string label = (string)c[2];
                // All three pages share the "character" ribbon and differ only by tab (3, 4 or 5).
                // rid and tab are declared per iteration, so each delegate sees its own values.
                yield return Step("uipick: the " + rid + " page opens", delegate { Page("character", tab, rid); }, 1.2f);
                yield return Step("uipick: " + rid + " lists every entry, card, one primary button, no Prev/Next", delegate
                {
                    int rows, total; string card; bool on; string primary, why, status; int pn; float mn; int buttons;
                    E(FairyCharacterSheetPanel.SelfTestLd(tab, out rows, out total, out card, out on, out primary, out why, out status, out pn, out mn, out buttons), rid + " page is not up");
                    int source = FairyCharacterSheetPanel.SelfTestLdSourceCount(tab);
                    Log("  " + rid + " rows " + rows + "/" + total + " source " + source + "; card '" + card + "'; primary '" + primary + "' on " + on + " why '" + why + "'; status '" + status + "'; min font " + mn);
                    // Here the source only has to be non-empty, unlike the floor of 40 for feats.
                    E(source > 0, rid + " source is empty");
                    E(rows == source && total == source, rid + " rows " + rows + " total " + total + " source " + source);
                    E(card.Length > 0, rid + " card has no name");
                    E(primary == FefLoc.L(label), "primary button reads '" + primary + "'");
                    E(pn == 0, "Prev/Next objects " + pn);
                    E(mn >= 16.95f, "smallest text is " + mn + " px");
                    E(status.Length > 0, "no status line");
                }, 0.2f);
            }

            // The race search narrows the list.
            yield return Step("uipick: the race search narrows the list", delegate
            {
                Page("character", 3, "race");
                FairyCharacterSheetPanel.SelfTestLdSearch(3, "dragon");
            }, 0.9f);
            yield return Step("uipick: 'dragon' leaves only the dragonborn colours", delegate
            {
                int rows, total; string card; bool on; string primary, why, status; int pn; float mn; int buttons;
                FairyCharacterSheetPanel.SelfTestLd(3, out rows, out total, out card, out on, out primary, out why, out status, out pn, out mn, out buttons);
                Log("  race search 'dragon': " + rows + "/" + total);
                // "dragon" must keep at least two entries and drop at least one. The search is
                // then cleared so the page is left unfiltered.
                E(rows >= 2 && rows < total, "'dragon' left " + rows + " of " + total);
                FairyCharacterSheetPanel.SelfTestLdSearch(3, "");
            }, 0.2f);

            yield return Step("uipick: class and level put back", delegate
            {
                // If no class was read at the start, the class set by the test is left in place.
                // The level is always restored.
                if (cls0 != null) PlayerClass.Set(player, cls0);
                PlayerLevel.SetLevel(player, lvl0);
                FefRibbon.CloseExcept(null);
            }, 0.2f);
        }

        /// <summary>
        /// The array is static because it is saved in one step delegate and restored in another. It
        /// starts empty, so the restore loop adds nothing if the save never ran.
        /// </summary>
        private static FairyFeat[] s_featsBefore = new FairyFeat[0];
    }
}
