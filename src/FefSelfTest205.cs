/*
 * Checks the Settings window as a coroutine that yields a fixed sequence of named steps, each an
 * action handed to Step along with a number. Any failed check throws through E, with a message
 * naming the fault. The steps share the window's static state (Current, Search, the drawn-page and
 * drawn-row sets) and the live config entries, and they depend on order. Setup opens the window
 * first, the page steps switch pages before their row checks, and the X step closes the window, so
 * it comes last before restore. Every step that changes a setting puts it back in a finally block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace FairyRace
{
    /// <summary>v2.0.5 self-test: the one Settings window.</summary>
    public static class FefSelfTest205
    {
        /// <summary>
        /// Any false check throws straight away, so the rest of that step's action is skipped and
        /// the message is the only report.
        /// </summary>
        static void E(bool ok, string what) { if (!ok) throw new Exception(what); }
        /// <summary>
        /// True only for a frame within the last five, so a stale draw stamp fails: with
        /// Time.frameCount at 100, frame 95 passes and 94 fails.
        /// </summary>
        static bool Recent(int frame) { return frame >= Time.frameCount - 5; }
        /// <summary>
        /// Gives the identity used to compare and group entries: section "2 House Rules" with key
        /// "Exhaustion" yields "2 House Rules.Exhaustion", the same form FefAdmin.Entry is looked
        /// up by.
        /// </summary>
        static string KeyOf(ConfigEntryBase e) { return e.Definition.Section + "." + e.Definition.Key; }

        // ---- v2.0.5: the one Settings window ---------------------------------
        // Things it has to hold: every setting is on exactly one page; every entry is
        // on its page; each widget kind works - toggle, choice, number, key (tested
        // through Begin/Commit capture), and the server settings are read-only to
        // anyone who is not an admin.
        //
        // Drawn-this-frame for every page, every entry's Label is not empty, every
        // House Rule is on the page it should be, search matches, and Cancel puts a
        // key back.
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            var cfg = FairyRacePlugin.Instance.Config;
            // The ribbon mode is read once, so the open step and the final close check expect the
            // same hosting even if the flag changes mid-run.
            bool ribbon = FefRibbon.On;

            // Closes every ribbon section and the Log, clears search and selects Interface, so the
            // later visibility, drawn-page and row checks start from a known state.
            yield return Step("v205 setup: open Settings", () => {
                FefRibbon.CloseExcept(null);
                FairyAdventurersLog.Close();
                FefSettingsWindow.Search = "";
                FefSettingsWindow.Current = FefSettingsCatalog.Page.Interface;
                if (ribbon) FefRibbon.Go("settings"); else FefSettingsWindow.Open();
            }, 0.8f);

            yield return Step("v205 the Settings window is up, alone", () => {
                // Visible alone is not enough; the window must also have stamped a recent draw
                // frame.
                E(FefSettingsWindow.Visible && Recent(FefSettingsWindow.DrawnFrame),
                    "the Settings window isn't drawing");
                E(!FairyAdventurersLog.LogOpen, "the Log is up too");
                if (ribbon) {
                    E(FefRibbon.Active == "settings", "the ribbon says " + FefRibbon.Active);
                    E(FefSettingsWindow.Hosted, "not hosted in the Hero Codex");
                    // Exactly one ribbon section may be open, and it must be settings.
                    E(FefRibbon.OpenIds().SequenceEqual(new[] {"settings"}),
                        "open sections: " + string.Join(",", FefRibbon.OpenIds().ToArray()));
                }
                E(FefSettingsWindow.DrawnPages.Contains(FefSettingsCatalog.Page.HouseRules)
                    && FefSettingsWindow.DrawnPages.Contains(FefSettingsCatalog.Page.Hotkeys),
                    "pages drawn: " + string.Join(",",
                        FefSettingsWindow.DrawnPages.Select(p => p.ToString()).ToArray()));
                // The equality tests both ways: an admin must get the Server page and a non-admin
                // must not.
                E(FefSettingsWindow.DrawnPages.Contains(FefSettingsCatalog.Page.Server) == FefAdmin.IsAdmin(),
                    "the Server page " +
                    (FefAdmin.IsAdmin() ? "is missing for an admin" : "shows for a non-admin"));
            }, 0.1f);

            yield return Step("v205 every setting has one page", () => {
                var pages = FefSettingsWindow.Pages();
                var all = cfg.Keys.Select(k => cfg[k]).ToList();
                // Admin-only entries are left out here because their Server page may not be among
                // the pages shown.
                var client = all.Where(e => !FefAdmin.IsAdminOnly(e)).ToList();
                // An orphan is a client setting whose page, by PageOf, is not among the shown
                // pages; only ten are named to keep the message short.
                var orphan = client.Where(e => !pages.Contains(FefSettingsCatalog.PageOf(e))).ToList();
                E(orphan.Count == 0, "client settings on no page shown: "
                    + string.Join(", ", orphan.Select(KeyOf).Take(10).ToArray()));

                // And the other way: an entry listed on two pages.
                var listed = pages.SelectMany(p => FefSettingsCatalog.Entries(cfg, p)).ToList();
                // Entries listed on two pages appear twice in listed, so any key group larger than
                // one is a duplicate.
                var doubled = listed.GroupBy(KeyOf).Where(g => g.Count() > 1).Select(g => g.Key).ToList();
                E(doubled.Count == 0, "on two pages: " + string.Join(", ", doubled.ToArray()));
                // Checks the page lists themselves, which may differ from the PageOf check above:
                // every client key must appear in some page's Entries.
                E(client.Select(KeyOf).All(k => listed.Any(e => KeyOf(e) == k)),
                    "a client setting isn't listed");

                // A [2 House Rules] setting belongs on House Rules.
                E(all.Where(e => e.Definition.Section == "2 House Rules")
                    .All(e => FefSettingsCatalog.PageOf(e) == FefSettingsCatalog.Page.HouseRules),
                    "a [2 House Rules] entry isn't on House Rules");

                // Labels are checked for every entry, admin-only ones included.
                var unnamed = all.Where(e => string.IsNullOrEmpty(FefSettingsCatalog.Label(e))).ToList();
                E(unnamed.Count == 0, "settings without a name: "
                    + string.Join(", ", unnamed.Select(KeyOf).Take(5).ToArray()));
                E(FefSettingsCatalog.Humanize("HotbarSlot2") == "Hotbar slot 2"
                    && FefSettingsCatalog.Humanize("DMVoice") == "DM voice",
                    "Humanize: " + FefSettingsCatalog.Humanize("HotbarSlot2")
                    + " / " + FefSettingsCatalog.Humanize("DMVoice"));

                // Only logs: a count per page, plus the keys of anything that landed on Other.
                var other = FefSettingsCatalog.Entries(cfg, FefSettingsCatalog.Page.Other);
                Log("  pages: " + string.Join(", ", pages.Select(p => FefSettingsCatalog.Name(p)
                    + " " + FefSettingsCatalog.Entries(cfg, p).Count).ToArray())
                    + (other.Count > 0 ? "\n  on Other: " + string.Join(", ",
                        other.Select(KeyOf).ToArray()) : ""));
            }, 0.1f);

            foreach (var page in FefSettingsWindow.Pages()) {
                // Each step's lambda gets its own copy of the page, so it sets and checks that
                // page.
                var pg = page;
                // Two steps per page: the first only switches Current, and the second checks the
                // rows after the window has drawn that page.
                yield return Step("v205 page " + FefSettingsCatalog.Name(pg), () => {
                    FefSettingsWindow.Current = pg;
                }, 0.15f);
                yield return Step("v205 page " + FefSettingsCatalog.Name(pg) + " draws its settings", () => {
                    var keys = FefSettingsCatalog.Entries(cfg, pg).Select(KeyOf).ToList();
                    // House Rules must also draw every bound house rule entry; unbound rules give
                    // null and are skipped here, then caught by the house-rules step.
                    if (pg == FefSettingsCatalog.Page.HouseRules)
                        keys.AddRange(FefHouseRules.All.Select(r => FefHouseRules.Entry(r))
                            .Where(e => e != null).Select(KeyOf));
                    // Distinct stops a key that is both catalogued and a house rule from being
                    // reported twice.
                    var miss = keys.Distinct().Where(k => !FefSettingsWindow.DrawnRows.Contains(k)).ToList();
                    E(miss.Count == 0, "not drawn: " + string.Join(", ", miss.Take(10).ToArray()));
                    if (pg == FefSettingsCatalog.Page.Character)
                        E(Recent(FefSettingsWindow.CharacterDrawnFrame),
                            "the Character page's beginner mode isn't drawn");
                }, 0.05f);
            }

            yield return Step("v205 toggle, choice, slider and Reset write the config", () => {
                // The old values are kept so the finally block restores them even when a check
                // throws.
                bool wasShield = FefVisuals.ReactionAnimations.Value;
                string wasIndicators = FefVisuals.TargetIndicators.Value;
                float wasScale = FefV135Extra.UiScale.Value;
                try {
                    FefSettingsWindow.SetBool(FefVisuals.ReactionAnimations, !wasShield);
                    E(FefVisuals.ReactionAnimations.Value == !wasShield, "the toggle didn't write");
                    var opts = FefSettingsWindow.Options(FefVisuals.TargetIndicators);
                    E(opts != null && opts.Contains("Always"), "TargetIndicators options: "
                        + (opts == null ? "none" : string.Join("/", opts.ToArray())));
                    FefSettingsWindow.Choose(FefVisuals.TargetIndicators, "Always");
                    E(FefVisuals.TargetIndicators.Value == "Always",
                        "the choice didn't write: " + FefVisuals.TargetIndicators.Value);
                    // The expected 1.35 for an input of 1.33 means the slider must snap the value;
                    // the 0.001 margin allows for float error.
                    FefSettingsWindow.Slide(FefV135Extra.UiScale, 1.33f);
                    E(Mathf.Abs(FefV135Extra.UiScale.Value - 1.35f) < 0.001f,
                        "the slider gave " + FefV135Extra.UiScale.Value + " (want 1.35)");
                    FefSettingsWindow.Reset(FefV135Extra.UiScale);
                    // Reset must give the default of 1 and IsDefault must agree with it.
                    E(Mathf.Abs(FefV135Extra.UiScale.Value - 1f) < 0.001f
                        && FefSettingsWindow.IsDefault(FefV135Extra.UiScale),
                        "Reset didn't restore the default: " + FefV135Extra.UiScale.Value);
                    // Search must find the entry by the term "reaction" and must not match a
                    // nonsense term.
                    E(FefSettingsWindow.Matches(FefVisuals.ReactionAnimations, "reaction")
                        && !FefSettingsWindow.Matches(FefVisuals.ReactionAnimations, "zzqx"), "search");
                } finally {
                    FefVisuals.ReactionAnimations.Value = wasShield;
                    FefVisuals.TargetIndicators.Value = wasIndicators;
                    FefV135Extra.UiScale.Value = wasScale;
                }
            }, 0.2f);

            yield return Step("v205 key capture sets and clears a key", () => {
                var entry = FefLogViewer.Key;
                var was = entry.Value;
                try {
                    FefSettingsWindow.BeginCapture(entry);
                    // While capturing, FefKeys must report typing; otherwise the message gives
                    // FefKeys.Why.
                    E(FefSettingsWindow.Capturing && FefKeys.Typing,
                        "capturing doesn't count as typing (" + FefKeys.Why() + ")");
                    FefSettingsWindow.CommitCapture(KeyCode.M, new[] { KeyCode.LeftShift });
                    E(!FefSettingsWindow.Capturing, "still capturing");
                    E(entry.Value.MainKey == KeyCode.M
                        && entry.Value.Modifiers.SequenceEqual(new[] { KeyCode.LeftShift }),
                        "captured " + entry.Value);
                    FefSettingsWindow.BeginCapture(entry);
                    // KeyCode.None with no modifiers is how a cleared key is committed, which the
                    // message calls Delete.
                    FefSettingsWindow.CommitCapture(KeyCode.None, null);
                    E(entry.Value.MainKey == KeyCode.None, "Delete didn't clear it: " + entry.Value);

                    // A key that clashes with another hotkey shows up among its conflicts.
                    var other = FefHotkeys.All(cfg).OfType<ConfigEntry<KeyboardShortcut>>()
                        .First(o => o != entry && o.Value.MainKey != KeyCode.None
                            && !o.Definition.Key.StartsWith("ItemSlot"));
                    entry.Value = other.Value;  // move entry onto a key another one already uses
                    E(FefSettingsWindow.Conflicts(entry).Contains(other),
                        "no clash shown with " + KeyOf(other) + " on " + other.Value);
                } finally {
                    // Cancels any capture left open by a failed check before the original shortcut
                    // is restored.
                    FefSettingsWindow.CancelCapture();
                    entry.Value = was;
                }
            }, 0.1f);

            yield return Step("v205 not an admin: no Server page, server settings read-only", () => {
                var ex = FefAdmin.Entry("2 House Rules.Exhaustion");
                E(ex != null, "no [2 House Rules] Exhaustion");
                // The serialized string is kept so the value can be compared exactly after the
                // refused Apply.
                var was = ex.GetSerializedValue();
                // Forces the non-admin view even when the tester is an admin; it is cleared in
                // finally so later steps see the real role.
                FefAdmin.ForceNotAdmin = true;
                try {
                    E(!FefSettingsWindow.Pages().Contains(FefSettingsCatalog.Page.Server),
                        "a non-admin sees Server");
                    E(FefSettingsWindow.Pages().Contains(FefSettingsCatalog.Page.HouseRules),
                        "a non-admin doesn't see House Rules");
                    E(!FefSettingsWindow.Editable(ex) && FefSettingsWindow.Editable(FefVisuals.ReactionAnimations),
                        "editable: server " + FefSettingsWindow.Editable(ex)
                        + ", client " + FefSettingsWindow.Editable(FefVisuals.ReactionAnimations));
                    // Tries the opposite value: "true" becomes "false", and anything else becomes
                    // "true".
                    string said = FefSettingsWindow.Apply(ex, was == "true" ? "false" : "true");
                    E(ex.GetSerializedValue() == was, "a non-admin changed a server setting");
                    // A refusal comes back as Apply's return string, which must mention a server
                    // setting.
                    E(said != null && said.Contains("server setting"), "no refusal: " + said);
                } finally { FefAdmin.ForceNotAdmin = false; }
            }, 0.1f);

            yield return Step("v205 house rules: catalogued, server settings, RAW / House text", () => {
                foreach (var r in FefHouseRules.All) {
                    var e = FefHouseRules.Entry(r);
                    E(e != null, r.DefKey + " isn't bound");
                    E(FefAdmin.IsAdminOnly(e), r.DefKey + " isn't a server setting");
                    // A null description counts as empty, which fails the format check that
                    // follows.
                    string desc = e.Description?.Description ?? "";
                    E(desc.StartsWith("[Server] RAW: ") && desc.Contains(" House: "),
                        r.DefKey + " description: " + desc);
                    E(!string.IsNullOrEmpty(r.Raw) && !string.IsNullOrEmpty(r.House), r.DefKey + " has no RAW / House text");
                    E(FefSettingsCatalog.PageOf(e) == FefSettingsCatalog.Page.HouseRules,
                        r.DefKey + " isn't on House Rules");
                    // The RAW value is converted to the setting's type, and a conversion error is
                    // swallowed and leaves v null, so the check fails rather than the whole run
                    // stopping.
                    if (r.RawValue != null) {  // the RAW value must be one the setting takes
                        object v = null;
                        try { v = TomlTypeConverter.ConvertToValue(r.RawValue, e.SettingType); } catch { }
                        E(v != null && (e.Description.AcceptableValues == null
                            || e.Description.AcceptableValues.IsValid(v)),
                            r.DefKey + " RAW value " + r.RawValue + " isn't a value it takes");
                    }
                }
                // Logs each deviating rule by its key after the first dot, so "2 House
                // Rules.Flanking" shows as Flanking.
                Log("  " + FefHouseRules.All.Length + " house rules; differ from the book now: "
                    + string.Join(", ", FefHouseRules.Deviations().Select(r => r.DefKey
                        .Substring(r.DefKey.IndexOf('.') + 1)).ToArray()));
            }, 0.1f);

            // Runs only for admins, since a non-admin's Apply on a server setting is refused.
            if (FefAdmin.IsAdmin())
                yield return Step("v205 house rules: Deviates follows the book", () => {
                    var r = FefHouseRules.All.First(x => x.DefKey.EndsWith(".Flanking"));
                    var e = FefHouseRules.Entry(r);
                    string saved = e.GetSerializedValue();
                    try {
                        // At the book's value it is not a deviation.
                        FefSettingsWindow.Apply(e, r.RawValue);
                        E(!FefHouseRules.Deviates(r), "Flanking at the book's value counts as a deviation");
                        // Flips the book's value, "true" to "false" and otherwise to "true", so
                        // the rule must now count as a deviation.
                        FefSettingsWindow.Apply(e, r.RawValue == "true" ? "false" : "true");
                        E(FefHouseRules.Deviates(r), "Flanking away from the book doesn't count");
                    } finally {
                        // put it back
                        FefSettingsWindow.Apply(e, saved);
                    }
                    // Checked after the finally block, so it confirms that the restoring Apply
                    // worked.
                    E(e.GetSerializedValue() == saved, "Flanking not put back");
                }, 0.2f);

            // last, because it closes the window
            yield return Step("v205 its X", () => { FefSettingsWindow.SelfTestClickX(); }, 0.3f);
            // The X must hide the window and, in ribbon mode, also clear the active section and
            // hide the ribbon.
            yield return Step("v205 its X closed everything", () => {
                E(!FefSettingsWindow.Visible, "the Settings window is still up");
                if (ribbon) E(FefRibbon.Active == null && !FefRibbon.Visible, "the ribbon is still up");
            }, 0.1f);

            // Returns search, page and ribbon to their setup state and closes the window, whether
            // or not the X step closed it.
            yield return Step("v205 restore", () => {
                FefSettingsWindow.Search = "";
                FefSettingsWindow.Current = FefSettingsCatalog.Page.Interface;
                FefRibbon.CloseExcept(null);
                FefSettingsWindow.Close();
            }, 0.3f);
        }
    }
}
