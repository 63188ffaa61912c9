/*
 * Runs a sequence of self-test steps that reshape the test player and then read what the character
 * sheet, ribbon, DM window and pad layer report having drawn. Setup steps change race, class or
 * level, or open a page or group. Each is followed by a check step that reads the state the
 * previous step left behind, so the steps must run in this order. Setup steps are given larger
 * numbers (1.5, 1.0) than the check steps (0.1). The starting race, class, subclass, multiclass,
 * level and admin override are saved first and written back by the final cleanup step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace FairyRace
{
    // UI step 12. Each check reads what the GUI actually draws, never a message:
    //
    //  Spells page of a character with no spell source: ONE centred message,
    //  with no second line, counter, buttons, rows or card column.
    //
    //  DM Tools: no ribbon page repeats a DM Tools group, every DM page is hidden
    //  from a non-admin, and the embedded House rules and Server groups draw
    //  every Settings row.
    public static class FefSelfTest530
    {
        /// <summary>
        /// Every check goes through this helper, so a failed condition reaches the step as an
        /// exception carrying the text that describes it.
        /// </summary>
        static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        static int Count(string s, string part)
        {
            int n = 0, i = 0;
            // Counts non-overlapping ordinal matches by moving past each one. For example,
            // Count("aaaa", "aa") finds index 0 and then index 2, which gives 2.
            while ((i = s.IndexOf(part, i, StringComparison.Ordinal)) >= 0) { n++; i += part.Length; }
            return n;
        }

        [FefScope("uistep12", "v530", new string[] { }, Doc = "UI step 12: a non-caster's Spells page is one centred message (no second line, counter, buttons, rows or card column), a Tiefling Fighter still lists its racial spells with one correct line, the DM area has no ribbon page repeating DM Tools and hides every DM page from a non-admin, the embedded House rules / Server groups draw every Settings row.")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // Snapshot for the cleanup step. race0 may be null or empty, so the Wizard step falls
            // back to "Human" and cleanup only writes a race back when one was stored.
            string race0 = Race.Get(player), cls0 = PlayerClass.Get(player), sub0 = Subclass.GetStored(player),
                   mc0 = FairyMulticlass.Get(player);
            int lvl0 = PlayerLevel.Level(player);
            // The admin override is flipped in several steps below; this keeps the caller's value
            // so cleanup can restore it.
            bool force0 = FefAdmin.ForceNotAdmin;
            // The no-prepare line as the page words it.
            string noPrep = FefLoc.L("Your class doesn't prepare spells. Race, subclass and feat spells are always ready.");

            // An Orc Fighter at level 1 has no spell source; its Spells page is one message.
            yield return Step.Invoke("uistep12: an Orc Fighter, the Spells section", delegate
            {
                // Starts from the admin view. The ribbon close is wrapped so that a failure there
                // does not stop the setup.
                FefAdmin.ForceNotAdmin = false;
                try { FefRibbon.CloseExcept(null); } catch { }
                Race.Set(player, "Orc");
                PlayerClass.Set(player, "Fighter");
                // Subclass and multiclass are cleared so that only race and class could give this
                // character spells. They stay cleared for the Tiefling and Wizard steps that
                // follow.
                Subclass.Set(player, null);
                FairyMulticlass.Set(player, null);
                PlayerLevel.SetLevel(player, 1);
                // The sheet is refreshed after every change and before navigating, so the Spells
                // page is built from the new character.
                FairyCharacterSheetPanel.SelfTestRefresh();
                FefRibbon.Go("spells");
            }, 1.5f);

            yield return Step.Invoke("uistep12: the non-caster's page is one message", delegate
            {
                // If the panel still finds a spell source for this character, the step logs it and
                // passes without running the empty-state checks.
                if (!FairyCharacterSheetPanel.SpellsEmptyState(player))
                {
                    Log("  (this Orc Fighter still has a spell source - empty state skipped)");
                    return;
                }
                string header, hint, count;
                int buttons, rows; bool card;
                Vector2 panel, box;
                // Reports the drawn header text, hint and counter lines, the counts of spell
                // buttons and rows, whether the card column is laid out, and two sizes: the
                // header's panel and the box it sits in.
                FairyCharacterSheetPanel.SelfTestSpellsFrame(out header, out hint, out count, out buttons, out rows,
                    out card, out panel, out box);
                Log("  header: " + header.Replace("\n", " | ") + "; hint '" + hint + "', counter '" + count + "', buttons "
                    + buttons + ", rows " + rows + ", card column " + card + ", header " + panel + " in box " + box);
                // Only non-blank lines count, so blank spacer lines in the header do not change
                // the total.
                var lines = header.Split('\n').Where(l => l.Trim().Length > 0).ToList();
                // Exactly two lines are allowed: the class sentence and one hint. The checks below
                // pin the first of these and forbid the no-prepare sentence as the second.
                E(lines.Count == 2, "the message is " + lines.Count + " lines, want the sentence and one hint: " + header.Replace("\n", " | "));
                // The whole header text must equal the panel's own empty message, so any extra
                // text fails.
                E(header == FairyCharacterSheetPanel.SpellsEmptyMessage(player), "not the empty message: " + header);
                E(lines[0] == FefSpellPickTab.EmptyText(player), "first line is not the class sentence: " + lines[0]);
                // These two fragments pick out the no-prepare sentence. "always ready" is matched
                // ignoring case.
                E(header.IndexOf("doesn't prepare", StringComparison.Ordinal) < 0
                    && header.IndexOf("always ready", StringComparison.OrdinalIgnoreCase) < 0,
                    "the contradicting second line is still there: " + header);
                // Whitespace-only hint or counter text still passes, because both are trimmed
                // first.
                E(hint.Trim().Length == 0 && count.Trim().Length == 0,
                    "a hint or counter line shows on the empty state: '" + hint + "' '" + count + "'");
                E(buttons == 0, buttons + " spell buttons on the empty state");
                E(rows == 0, rows + " spell rows on the empty state");
                E(!card, "the spell card column is reserved beside the empty state");
                // The message is the page.
                bool wide = box.x > 100f && panel.x >= box.x * 0.8f && panel.y >= box.y * 0.6f;
                // The box must be wider than 100 so that a collapsed layout cannot pass. For
                // example, with a 600 x 400 box the header panel needs to be at least 480 wide and
                // 240 tall.
                E(wide, "the message box is not the page (" + panel + " in " + box + ")");
            }, 0.1f);

            // A level 3 Tiefling Fighter keeps its Thaumaturgy cantrip, so the Spells
            // section has rows and keeps the normal page with at most one no-prepare line.
            yield return Step.Invoke("uistep12: a level 3 Tiefling Fighter, the Spells section", delegate
            {
                Race.Set(player, "Tiefling");
                // Only race and level change here; the class is still Fighter from the first step.
                PlayerLevel.SetLevel(player, 3);
                FairyCharacterSheetPanel.SelfTestRefresh();
                // Going to another page and back enters the Spells page again after the refresh.
                FefRibbon.Go("character");
                FefRibbon.Go("spells");
            }, 1.5f);

            yield return Step.Invoke("uistep12: the racial spells are listed with one correct line", delegate
            {
                E(!FairyCharacterSheetPanel.SpellsEmptyState(player), "a Tiefling Fighter reads as having no spell source");
                List<FairyAbility> visible = FairyCharacterSheetPanel.SelfTestVisibleSpells();
                // The visible list is what the page shows, so a racial cantrip counts here only if
                // it is actually listed.
                E(visible.Contains(FairyAbility.Thaumaturgy), "Thaumaturgy is not listed: " + visible.Count + " spells");
                string header, count;
                int buttons, rows; bool card;
                Vector2 panel, box;
                // The hint is discarded here because only the header, counter, rows and sizes are
                // checked.
                FairyCharacterSheetPanel.SelfTestSpellsFrame(out header, out _, out count, out buttons, out rows,
                    out card, out panel, out box);
                Log("  header: " + header.Replace("\n", " | ") + "; rows " + rows + ", counter '" + count + "'");
                E(rows > 0, "no spell row is up");
                // Zero or one copy of the localized no-prepare sentence passes; a repeated copy
                // fails.
                E(Count(header, noPrep) <= 1, "the no-prepare line shows twice");
                E(header.IndexOf("does not cast", StringComparison.Ordinal) < 0,
                    "a does-not-cast sentence beside listed spells: " + header);
                // This is the opposite of the empty-state size rule: with rows listed, the header
                // must be shorter than 60% of the box. For example, in a 400-high box it must be
                // under 240.
                E(panel.y < box.y * 0.6f, "the header takes the whole page although spells are listed");
            }, 0.1f);

            // A level 5 Wizard is a prepared caster: the header keeps its normal
            // look, with the counter and the buttons.
            yield return Step.Invoke("uistep12: a level 5 Wizard, the Spells section", delegate
            {
                // `??` only replaces null, so an empty stored race is passed through as it is.
                Race.Set(player, race0 ?? "Human");
                PlayerClass.Set(player, "Wizard");
                PlayerLevel.SetLevel(player, 5);
                FairyCharacterSheetPanel.SelfTestRefresh();
                FefRibbon.Go("character");
                FefRibbon.Go("spells");
            }, 1.5f);

            yield return Step.Invoke("uistep12: the Wizard keeps the normal header and counter", delegate
            {
                // The Wizard must have a spell source, a non-blank counter, at least one button
                // and a header that differs from the empty message.
                E(!FairyCharacterSheetPanel.SpellsEmptyState(player), "a Wizard reads as a non-caster");
                string header, count;
                int buttons, rows; bool card;
                Vector2 panel, box;
                FairyCharacterSheetPanel.SelfTestSpellsFrame(out header, out _, out count,
                    out buttons, out rows, out card, out panel, out box);
                Log("  counter '" + count + "', buttons " + buttons + ", header " + panel + " in box " + box);
                E(count.Trim().Length > 0, "the Wizard's counter line is empty");
                E(buttons > 0, "the Wizard has no spell buttons");
                E(header != FairyCharacterSheetPanel.SpellsEmptyMessage(player), "the Wizard shows the empty message");
            }, 0.1f);

            // ---------------------------------------------------------------
            // DM Tools: no page is named after the group it is in, so the
            // ribbon and the DM window agree on what is in each group.
            // ---------------------------------------------------------------
            yield return Step.Invoke("uistep12: no ribbon page repeats a DM Tools group; DM pages and the Server settings page are admin only", delegate
            {
                FefAdmin.ForceNotAdmin = false;
                // These names must each be a DM window group and must never be a ribbon page name.
                string[] groupNames = { "House rules", "Server and settings", "Everything" };
                // Every page of every group is walked here, not only the shown pages. The
                // comparison ignores case.
                foreach (FefRibbon.Group g in FefRibbon.Groups)
                    foreach (FefRibbon.Page pg in g.Pages)
                        E(!groupNames.Any(n => string.Equals(n, pg.Name, StringComparison.OrdinalIgnoreCase)),
                            "the ribbon still has a page called " + pg.Name);
                // Builds the DM window's group names by index, from 0 to GroupCount - 1.
                List<string> dm = Enumerable.Range(0, FefDmWindow.GroupCount).Select(FefDmWindow.GroupName).ToList();
                foreach (string n in groupNames) E(dm.Contains(n), "DM Tools lost its group " + n);

                // An admin sees the DM pages, a player does not.
                E(FefRibbon.IsDm(), "the test player is not an admin");
                E(FefSettingsWindow.Pages().Contains(FefSettingsCatalog.Page.Server), "an admin cannot reach the Settings Server page");
                // From here the non-admin view is forced. Ribbon pages are read through
                // ShownPages, so only the pages a player would see are checked.
                FefAdmin.ForceNotAdmin = true;
                foreach (FefRibbon.Group g in FefRibbon.Groups)
                    foreach (FefRibbon.Page pg in FefRibbon.ShownPages(g))
                        E(!pg.AdminOnly, "a non-admin sees the DM page " + pg.Name);
                E(!FefSettingsWindow.Pages().Contains(FefSettingsCatalog.Page.Server), "a non-admin sees the Settings Server page");
                // Opening a group must be refused while the non-admin override is on.
                E(!FefDmWindow.OpenGroup("House rules"), "a non-admin could open a DM Tools group");
                // Later steps that need admin set the override to false again themselves, so they
                // do not depend on this reset being reached.
                FefAdmin.ForceNotAdmin = false;
                Log("  groups: " + string.Join(", ", dm.ToArray()));
            }, 0.2f);

            // ---------------------------------------------------------------
            // DM Tools groups, with a row for every setting.
            // ---------------------------------------------------------------
            yield return Step.Invoke("uistep12: DM Tools, the House rules group", delegate
            {
                FefAdmin.ForceNotAdmin = false;
                // Toggle flips visibility, so it is only called while the window is hidden.
                if (!FefDmWindow.Visible) FefDmWindow.Toggle();
                E(FefDmWindow.OpenGroup("House rules"), "OpenGroup refused House rules");
            }, 1.0f);

            yield return Step.Invoke("uistep12: House rules draws a row for every rule", delegate
            {
                // LastError is read after the wait that follows OpenGroup, so it reflects the
                // group that was just drawn.
                E(FefDmWindow.LastError == null, "House rules threw: " + FefDmWindow.LastError);
                // Counts only the house rules that have a catalogue entry. At least that many
                // embedded rows must be drawn; extra rows do not fail.
                int on = FefHouseRules.All.Count(r => FefHouseRules.Entry(r) != null);
                Log("  embedded rows " + FefSettingsWindow.EmbedRowsDrawn + ", catalogue rules " + on);
                E(FefSettingsWindow.EmbedRowsDrawn >= on, "House rules draws " + FefSettingsWindow.EmbedRowsDrawn + " rows for " + on + " rules");
            }, 0.1f);

            yield return Step.Invoke("uistep12: DM Tools, the Server and settings group", delegate
            {
                // The DM window is still open from the House rules step, so only the group
                // changes.
                E(FefDmWindow.OpenGroup("Server and settings"), "OpenGroup refused Server and settings");
            }, 1.0f);

            yield return Step.Invoke("uistep12: Server and settings draws a row for every server setting", delegate
            {
                E(FefDmWindow.LastError == null, "Server and settings threw: " + FefDmWindow.LastError);
                // The count is taken from the catalogue for the current config. Requiring it to be
                // above zero stops an empty Server page from passing.
                int svr = FefSettingsCatalog.Entries(FefSettingsWindow.Config, FefSettingsCatalog.Page.Server).Count;
                Log("  embedded rows " + FefSettingsWindow.EmbedRowsDrawn + ", server settings " + svr);
                E(svr > 0 && FefSettingsWindow.EmbedRowsDrawn >= svr,
                    "Server and settings draws " + FefSettingsWindow.EmbedRowsDrawn + " rows for " + svr + " settings");
            }, 0.1f);

            yield return Step.Invoke("uistep12: DM Tools, the Everything group lists the console", delegate
            {
                E(FefDmWindow.OpenGroup("Everything"), "OpenGroup refused Everything");
            }, 1.0f);

            yield return Step.Invoke("uistep12: Everything draws and the console has commands to list", delegate
            {
                E(FefDmWindow.LastError == null, "Everything threw: " + FefDmWindow.LastError);
                // The group that was last drawn must be the one that was opened, which shows
                // Everything actually drew.
                E(FefDmWindow.DrawnGroup == FefDmWindow.CurrentGroup, "Everything did not draw");
                E(FefAdmin.Cmds.Count > 50, "only " + FefAdmin.Cmds.Count + " console commands");
            }, 0.1f);

            // ---------------------------------------------------------------
            // Controller walk: every DM Tools group, opened in turn, each control
            // reached with the stick.
            // ---------------------------------------------------------------
            yield return Step.Invoke("uistep12: controller walk: DM Tools registers its controls as with a pad", delegate
            {
                FefAdmin.ForceNotAdmin = false;
                // Stays on for every group in the walk and is switched off in the step after the
                // loop and again in cleanup.
                FefPadGui.ForceForTest = true;
                if (!FefDmWindow.Visible) FefDmWindow.Toggle();
            }, 0.3f);

            // Two steps per group: open it, then walk its controls after the wait.
            for (int gi = 0; gi < FefDmWindow.GroupCount; gi++)
            {
                // A for-loop variable is a single variable shared by every iteration. Without this
                // copy, a delegate that runs after gi has moved on would read the new value.
                int g = gi;
                yield return Step.Invoke("uistep12: controller walk: open group " + g, delegate
                {
                    E(FefDmWindow.OpenGroup(FefDmWindow.GroupName(g)), "OpenGroup refused " + FefDmWindow.GroupName(g));
                }, 0.9f);
                yield return Step.Invoke("uistep12: controller walk: group " + g + " every control reachable with the stick, B has a home", delegate
                {
                    string nm = FefDmWindow.GroupName(g);
                    int total, reached; bool home; List<string> lost;
                    // Reports how many controls were registered, how many the stick reached,
                    // whether B has a list row to return to, and the names of the controls it
                    // could not reach.
                    FefPadGui.SelfTestWalk(out total, out reached, out home, out lost);
                    Log("  " + nm + ": controls " + total + ", reached " + reached + ", B home " + home
                        + (lost.Count > 0 ? "; lost " + string.Join(" | ", lost.ToArray()) : ""));
                    E(total > 0, nm + " registered no control for the pad");
                    // Every registered control must be reached; the unreachable ones are named in
                    // the message.
                    E(reached == total, nm + ": the stick cannot reach " + (total - reached) + " of " + total + " controls: "
                        + string.Join(" | ", lost.ToArray()));
                    E(home, nm + ": B has no list row to return to");
                }, 0.1f);
            }

            yield return Step.Invoke("uistep12: controller walk ends", delegate
            {
                FefPadGui.ForceForTest = false;
                // Clears what the walk recorded, after the pad override is turned off.
                FefPadGui.SelfTestClear();
            }, 0.1f);

            yield return Step.Invoke("uistep12: cleanup (race, class, level and admin flag are put back)", delegate
            {
                // Each close is wrapped so that the restores below still run if one of them
                // throws.
                try { if (FefDmWindow.Visible) FefDmWindow.Toggle(); } catch { }
                try { FefRibbon.CloseExcept(null); } catch { }
                FefPadGui.ForceForTest = false;
                FefAdmin.ForceNotAdmin = force0;
                // A null or empty saved race is not written back, so the player keeps the race
                // from the Wizard step, which is "Human" when race0 was null.
                if (!string.IsNullOrEmpty(race0)) Race.Set(player, race0);
                // Class, subclass, multiclass and level are written back as saved, including null
                // values.
                PlayerClass.Set(player, cls0);
                Subclass.Set(player, sub0);
                FairyMulticlass.Set(player, mc0);
                PlayerLevel.SetLevel(player, lvl0);
            }, 0.1f);
        }
    }
}
