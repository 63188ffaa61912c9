/*
 * Runs a live self-test of the ribbon user interface as a coroutine of named steps, each handed to
 * Step as a delegate that throws through E when a check fails. The first steps inspect FefRibbon's
 * static tables: sections, pages, windows and the hotkey map, checked in both directions. The
 * admin step flips the shared FefAdmin.ForceNotAdmin flag and restores it in a finally block. The
 * standard-rect step checks FefImgui's layout against FefRibbon.BarH at two resolutions. The last
 * steps come in pairs: one calls GoPage, and the next checks ActivePage and the drawn ribbon, so
 * their order matters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// The ribbon, live, and at two sizes: six sections, every page resolves, the old
    /// hotkeys still land, the DM pages stay off the ribbon for a non-admin, and
    /// the standard window rect stays inside the screen and under the ribbon.
    /// </summary>
    public static class FefSelfTest506
    {
        /// <summary>
        /// Turns a failed condition into an exception whose message is the given text, so a step
        /// ends at its first failed check.
        /// </summary>
        private static void E(bool ok, string what)
        {
            if (!ok) throw new Exception(what);
        }

        /// <summary>
        /// Each yield hands one Step result back to the caller, so steps run in the listed order;
        /// the closing page-navigation steps rely on the step before them having called GoPage.
        /// </summary>
        [FefScope("uiframe", "v506", Doc = "ribbon: six sections + page row (every page resolves, every old hotkey lands, DM pages admin-only), standard window rect at 1280x720 and 1920x1080")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            yield return Step("uiframe: six sections, every page resolves to a window and an action", delegate
            {
                // The results of these two lookups are discarded; the calls simply run before
                // Groups is counted.
                FefRibbon.ShownIds();
                FefRibbon.FindPage("sheet");
                // Exactly six sections are required, not at least six.
                E(FefRibbon.Groups.Count == 6, "sections: " + FefRibbon.Groups.Count + " (want 6)");
                Log("  sections: " + string.Join(", ", FefRibbon.Groups.Select(g => g.Id + "(" + g.Pages.Count + ")").ToArray()));
                int pages = 0;
                foreach (FefRibbon.Group g in FefRibbon.Groups)
                {
                    E(g.Pages.Count > 0, "section " + g.Id + " has no pages");
                    foreach (FefRibbon.Page p in g.Pages)
                    {
                        pages++;
                        // A page must carry both its Go and Is delegates, and its Leaf must name a
                        // Section that has its own Go, so that opening the page can reach a
                        // window.
                        E(p.Go != null && p.Is != null, "page " + p.Id + " has no Go / Is");
                        E(FefRibbon.Sections.Exists(delegate(FefRibbon.Section s) { return s.Id == p.Leaf && s.Go != null; }), "page " + p.Id + " names window '" + p.Leaf + "' that is not a draw target");
                        // A page's own Group field must agree with the group that lists it, so
                        // GroupOf and the listing cannot disagree.
                        E(p.Group == g.Id, "page " + p.Id + " says group " + p.Group + ", listed under " + g.Id);
                    }
                }
                // This is the reverse check: every window must be the default target of some page,
                // so none is unreachable from the ribbon.
                foreach (FefRibbon.Section s in FefRibbon.Sections)
                    E(FefRibbon.DefaultPageForLeaf(s.Id) != null, "window " + s.Id + " is on no page");
                // The fixed list of 29 page ids is only checked for existence; which section holds
                // each page is not checked here.
                foreach (string pid in new string[] { "sheet", "race", "class", "subclass", "feats", "skills", "background", "deity", "alignment", "multiclass", "features", "reactions", "gear", "crafting", "bag", "spells", "log", "campaign", "bounties", "titles", "dice", "bestiary", "map", "party", "companions", "settings", "hotkeys", "dm", "talk" })
                    E(FefRibbon.FindPage(pid) != null, "the page '" + pid + "' of the plan is missing");
                Log("  pages: " + pages);
            });

            yield return Step("uiframe: every old hotkey maps to a section and page", delegate
            {
                // HotkeyPages is a two-column table: column 0 is the key label, column 1 the page
                // id, and GetLength(0) is the number of rows.
                for (int i = 0; i < FefRibbon.HotkeyPages.GetLength(0); i++)
                {
                    string key = FefRibbon.HotkeyPages[i, 0];
                    FefRibbon.Page p = FefRibbon.FindPage(FefRibbon.HotkeyPages[i, 1]);
                    E(p != null, key + " maps to the missing page " + FefRibbon.HotkeyPages[i, 1]);
                    // GroupOf is checked before the Log line below reads its Id, so a page with no
                    // section fails with a message instead of a null dereference.
                    E(FefRibbon.GroupOf(p) != null, key + " -> " + FefRibbon.HotkeyPages[i, 1] + " has no section");
                    Log("  " + key + " -> " + FefRibbon.GroupOf(p).Id + " / " + p.Id);
                }
                // Only windows with a non-empty Key take part, because only they have a hotkey
                // that must land on a page.
                foreach (FefRibbon.Section s in FefRibbon.Sections.Where(delegate(FefRibbon.Section x) { return !string.IsNullOrEmpty(x.Key); }))
                    E(FefRibbon.DefaultPageForLeaf(s.Id) != null, "window " + s.Id + " (key " + s.Key + ") lands nowhere");
            });

            yield return Step("uiframe: DM pages hidden for a non-admin, shown for an admin", delegate
            {
                FefRibbon.Page dm = FefRibbon.FindPage("dm");
                FefRibbon.Page talk = FefRibbon.FindPage("talk");
                E(dm.AdminOnly && talk.AdminOnly, "DM tools / DM talk are not marked admin-only");
                // PageShown takes the admin flag as an argument, so these checks do not depend on
                // who is running the test.
                E(!FefRibbon.PageShown(dm, false) && !FefRibbon.PageShown(talk, false), "a non-admin would see a DM page");
                E(FefRibbon.PageShown(dm, true) && FefRibbon.PageShown(talk, true), "an admin would not see a DM page");
                // The previous override is kept so the finally block can restore it even when a
                // check throws part way through.
                bool was = FefAdmin.ForceNotAdmin;
                try
                {
                    FefAdmin.ForceNotAdmin = true;
                    FefRibbon.Group sys = FefRibbon.Groups.Find(delegate(FefRibbon.Group g) { return g.Id == "system"; });
                    // ShownPages takes no admin flag, so here visibility follows the live FefAdmin
                    // state set just above.
                    List<string> shown = FefRibbon.ShownPages(sys).Select(delegate(FefRibbon.Page p) { return p.Id; }).ToList();
                    Log("  non-admin sees: " + string.Join(", ", shown.ToArray()));
                    E(!shown.Contains("dm") && !shown.Contains("talk"), "non-admin ribbon lists a DM page");
                    E(shown.Contains("settings") && shown.Contains("hotkeys"), "Settings / Hotkeys are missing for a player");
                    // With the override cleared, the check below expects the running player to
                    // count as an admin, as its failure message about the host suggests.
                    FefAdmin.ForceNotAdmin = false;
                    shown = FefRibbon.ShownPages(sys).Select(delegate(FefRibbon.Page p) { return p.Id; }).ToList();
                    Log("  admin sees: " + string.Join(", ", shown.ToArray()));
                    E(shown.Contains("dm") && shown.Contains("talk"), "admin ribbon is missing a DM page (is this player the host?)");
                }
                finally
                {
                    FefAdmin.ForceNotAdmin = was;
                }
            });

            yield return Step("uiframe: the standard rect is on screen and under the ribbon at 1280x720 and 1920x1080", delegate
            {
                foreach (Vector2 res in new Vector2[] { new Vector2(1280, 720), new Vector2(1920, 1080) })
                {
                    // The scale never drops below 1 and divides only when the height exceeds 1080:
                    // 720/1080 gives 0.67, which is raised to 1, so 1280x720 stays 1280x720, and
                    // 1080/1080 gives 1, so 1920x1080 stays 1920x1080.
                    float scale = Mathf.Max(1, res.y / 1080f);
                    float w = res.x / scale, h = res.y / scale;
                    Rect standard = FefImgui.StandardRect(w, h, 76f, 44f);
                    Log("  " + res.x + "x" + res.y + ": rect " + standard.x.ToString("F0") + "," + standard.y.ToString("F0") + " " + standard.width.ToString("F0") + "x" + standard.height.ToString("F0") + " (ribbon bottom " + FefImgui.RibbonBottom + ")");
                    E(standard.x >= 0 && standard.xMax <= w, "past the screen sides at " + res.x + "x" + res.y);
                    // The top must clear both FefRibbon.BarH and FefImgui.RibbonBottom; the check
                    // after the loop requires those two to be equal as well.
                    E(standard.y >= FefRibbon.BarH && standard.y >= FefImgui.RibbonBottom, "under the ribbon: top " + standard.y + " < " + FefRibbon.BarH);
                    E(standard.yMax <= h, "past the screen bottom at " + res.x + "x" + res.y);
                    // The 359.99 bound accepts a height of 360 that float arithmetic has left
                    // slightly short.
                    E(standard.height >= 359.99f, "too short: " + standard.height);
                }
                E(Mathf.Approximately(FefImgui.RibbonBottom, FefRibbon.BarH), "FefImgui.RibbonBottom " + FefImgui.RibbonBottom + " != FefRibbon.BarH " + FefRibbon.BarH);
            });

            // Navigation gets its own step, and the following step checks what was drawn.
            yield return Step("uiframe: open the Race page", delegate { FefRibbon.GoPage("race"); }, 1f);
            yield return Step("uiframe: Race lands on Character / Race, six tabs and the page row drawn inside the screen", delegate
            {
                FefRibbon.Page active = FefRibbon.ActivePage;
                E(active != null && active.Id == "race", "active page is " + (active == null ? "nothing" : active.Id));
                // These are lower bounds: at least five tabs and ten page buttons must have been
                // drawn.
                E(FefRibbon.DrawnGroupIds.Count >= 5, "tabs drawn: " + FefRibbon.DrawnGroupIds.Count);
                E(FefRibbon.DrawnPageIds.Count >= 10, "pages drawn on the second row: " + FefRibbon.DrawnPageIds.Count);
                float w = FefImgui.W;
                foreach (Rect r in FefRibbon.DrawnGroupRects.Concat(FefRibbon.DrawnPageRects))
                    E(r.xMin >= 0 && r.xMax <= w - 40f, "ribbon button outside the strip: " + r);
            }, 0.3f);

            // Skills is expected under the character group, and the next step checks that group
            // explicitly.
            yield return Step("uiframe: open the Skills page (a Journal tab shown under Character)", delegate { FefRibbon.GoPage("skills"); }, 1f);
            yield return Step("uiframe: Skills lands on Character / Skills", delegate
            {
                FefRibbon.Page active = FefRibbon.ActivePage;
                E(active != null && active.Id == "skills" && active.Group == "character", "active page is " + (active == null ? "nothing" : active.Group + "/" + active.Id));
            }, 0.2f);

            yield return Step("uiframe: open Hotkeys (a Settings page shown under System)", delegate { FefRibbon.GoPage("hotkeys"); }, 1f);
            yield return Step("uiframe: Hotkeys lands on System / Hotkeys", delegate
            {
                FefRibbon.Page active = FefRibbon.ActivePage;
                E(active != null && active.Id == "hotkeys" && active.Group == "system", "active page is " + (active == null ? "nothing" : active.Group + "/" + active.Id));
                // CloseExcept is called with null as the last action of the test, after the
                // Hotkeys check.
                FefRibbon.CloseExcept(null);
            }, 0.3f);
        }
    }
}
