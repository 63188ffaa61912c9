/*
 * Runs in-game checks of the house-rule settings: how three switches are catalogued and what they
 * default to, what they change, the preset Ask, Cancel and Apply flow, the refusal for non-admins,
 * and the Table rules card as listed, printed and drawn. Run hands out what Steps yields, and
 * Steps yields one Step per check. Snapshot records every bound rule's serialized value at the
 * start. Each step that alters settings restores that snapshot in a finally block, so a failed
 * check still puts the rules back. UI checks are split into a step that opens something and a
 * later step that reads the frame it last drew.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using static FairyRace.FefSelfTest120;

namespace FairyRace
{
    /// <summary>
    /// Version 2.06 checks: the house-rule switches, the presets and the Table rules card.
    /// </summary>
    public static class FefSelfTest206
    {
        /// <summary>
        /// Every check in this file fails by throwing a plain Exception whose message is the text
        /// built at the call site.
        /// </summary>
        static void E(bool ok, string what)
        {
            if (!ok) throw new Exception(what);
        }

        /// <summary>Drawn within the last five frames.</summary>
        static bool Recent(int frame)
        {
            // True when the frame is at most five behind the current frame: at frame 1000, a draw
            // at 995 counts and one at 994 does not.
            return frame >= Time.frameCount - 5;
        }

        static Dictionary<string, string> Snapshot()
        {
            // Maps each catalogued rule's DefKey to its current serialized value, leaving out
            // rules with no bound entry; a repeated DefKey would make ToDictionary throw.
            return FefHouseRules.All.Where(r => FefHouseRules.Entry(r) != null)
                                    .ToDictionary(r => r.DefKey, r => FefHouseRules.Entry(r).GetSerializedValue());
        }

        static void Restore(Dictionary<string, string> snap)
        {
            // Writes back only values that differ from the snapshot, so unchanged settings are not
            // set again, and keys with no entry found are skipped.
            foreach (var kv in snap)
            {
                var e = FefAdmin.Entry(kv.Key);
                if (e != null && e.GetSerializedValue() != kv.Value) FefAdmin.SetConfig(e, kv.Value);
            }
        }

        /// <summary>
        /// Exposes the yielded step objects as an IEnumerator, passing each one through unchanged.
        /// </summary>
        public static IEnumerator Run(Player player, StepFn Step, Action<string> Log)
        {
            foreach (var s in Steps(player, Step, Log))
                yield return s;
        }

        static IEnumerable<object> Steps(Player player, StepFn Step, Action<string> Log)
        {
            // These four values are read once before any step runs, so the later restores return
            // to the state at the start even though the steps change them.
            var admin = FefAdmin.IsAdmin();
            var snap = Snapshot();
            var ribbon = FefRibbon.On;
            var szShown = FefSessionZero.ShownThisSession;

            // ---- the settings are there, catalogued with the house text, and the old behaviour is the default ----
            yield return Step("v206 the new switches: catalogued, server settings, old behaviour by default", () =>
            {
                // Each switch must be catalogued under the "2 House Rules." prefix, be admin-only,
                // and have a description that starts with "[Server] RAW: " and contains " House:
                // ".
                foreach (var key in new[] { "ConcentrationDivisor", "LevelOneFeat", "UpcastMode" })
                {
                    var r = FefHouseRules.All.FirstOrDefault(x => x.DefKey == "2 House Rules." + key);
                    E(r != null, key + " isn't catalogued");
                    var e = FefHouseRules.Entry(r);
                    E(e != null && FefAdmin.IsAdminOnly(e), key + " isn't a bound server setting");
                    // A missing description becomes an empty string, which then fails the prefix
                    // check and is reported with the key.
                    var d = e.Description?.Description ?? "";
                    E(d.StartsWith("[Server] RAW: ") && d.Contains(" House: "), key + " description: " + d);
                }
                // The expected defaults are a divisor of 4, LevelOneFeat on and UpcastMode
                // "Flat20".
                E(Mathf.Approximately((float)FefHouseRules.ConcentrationDivisor.DefaultValue, 4f),
                  "ConcentrationDivisor default " + FefHouseRules.ConcentrationDivisor.DefaultValue);
                E((bool)FefHouseRules.LevelOneFeat.DefaultValue, "LevelOneFeat default off");
                E((string)FefHouseRules.UpcastMode.DefaultValue == "Flat20", "UpcastMode default " + FefHouseRules.UpcastMode.DefaultValue);
            }, 0.1f);

            // Only an admin runs the steps that write server settings; anyone else gets just a log
            // line and goes on to the Journal and Session Zero steps.
            if (admin)
            {
                // ---- the behaviour the settings change ----
                yield return Step("v206 behaviour: concentration DC, level-1 feat, upcast", () =>
                {
                    // Every setting changed in this step is put back from the start snapshot in
                    // the outer finally.
                    try
                    {
                        // With divisor 4, damage 80 must give DC 20 (80 / 4), but damage 20 must
                        // give 10 rather than 5, so the check also pins a minimum of 10. With
                        // divisor 2, 80 must give 40.
                        FefAdmin.SetConfig(FefHouseRules.ConcentrationDivisor, "4");
                        E(FefHouseRules.ConcentrationDc(80) == 20 && FefHouseRules.ConcentrationDc(20) == 10,
                          "divisor 4: DC " + FefHouseRules.ConcentrationDc(80) + " / " + FefHouseRules.ConcentrationDc(20));
                        FefAdmin.SetConfig(FefHouseRules.ConcentrationDivisor, "2");
                        E(FefHouseRules.ConcentrationDc(80) == 40, "divisor 2: DC " + FefHouseRules.ConcentrationDc(80));

                        // Counts the feat picks with the switch on and then off; on must give
                        // exactly one more pick.
                        FefAdmin.SetConfig(FefHouseRules.LevelOneFeat, "true");
                        var with = PlayerLevel.FeatPicksAvailable(player);
                        FefAdmin.SetConfig(FefHouseRules.LevelOneFeat, "false");
                        var without = PlayerLevel.FeatPicksAvailable(player);
                        E(with == without + 1, "LevelOneFeat picks on " + with + ", off " + without);

                        // Runs only in slots mode. CurrentUpcast is not part of the snapshot, so
                        // it gets its own try/finally to restore it.
                        if (FifthEd.SlotsMode)
                        {
                            var home = FifthEd.CurrentUpcast;
                            try
                            {
                                FifthEd.CurrentUpcast = 0;
                                // The scale at upcast 0 is the baseline. At upcast 2, Flat20 must
                                // give 1.4 times that (two levels at 20% each), and Off must match
                                // the baseline within 0.01.
                                var plain = FifthEd.SpellScale(player);
                                FifthEd.CurrentUpcast = 2;
                                FefAdmin.SetConfig(FefHouseRules.UpcastMode, "Flat20");
                                var flat = FifthEd.SpellScale(player);
                                FefAdmin.SetConfig(FefHouseRules.UpcastMode, "Off");
                                var off = FifthEd.SpellScale(player);
                                E(Mathf.Abs(flat - plain * 1.4f) < 0.01f, "Flat20 upcast 2: " + flat + " vs plain " + plain);
                                E(Mathf.Abs(off - plain) < 0.01f, "Off upcast 2: " + off + " vs plain " + plain);
                            }
                            finally { FifthEd.CurrentUpcast = home; }
                        }
                    }
                    finally { Restore(snap); }
                }, 0.2f);

                // ---- the Settings window, with the buttons ----
                yield return Step("v206 setup: Settings on House Rules", () =>
                {
                    // Closes other windows, clears the search and any pending preset, then opens
                    // Settings through the ribbon or directly. The page is set again after
                    // opening, so either path ends on House Rules.
                    FefRibbon.CloseExcept(null);
                    FairyAdventurersLog.Close();
                    FefSettingsWindow.Search = "";
                    FefSettingsWindow.CancelPreset();
                    FefSettingsWindow.Current = FefSettingsCatalog.Page.HouseRules;
                    if (ribbon) FefRibbon.Go("settings");
                    else { FefSettingsWindow.Open(); }
                    FefSettingsWindow.Current = FefSettingsCatalog.Page.HouseRules;
                }, 0.8f);

                yield return Step("v206 the preset buttons draw for an admin", () =>
                {
                    // Runs a step after the window opens, so it has had time to draw; both the
                    // window and its preset buttons must have drawn within the last five frames.
                    E(FefSettingsWindow.Visible && Recent(FefSettingsWindow.DrawnFrame),
                      "the Settings window isn't drawing");
                    E(Recent(FefSettingsWindow.PresetsDrawnFrame),
                      "no preset buttons (last drawn " + FefSettingsWindow.PresetsDrawnFrame + ", now " + Time.frameCount + ")");
                }, 0.1f);

                foreach (var preset in FefHouseRules.Presets)
                {
                    var p = preset;
                    yield return Step("v206 preset " + p.Name + ": ask, Cancel, then Apply", () =>
                    {
                        try
                        {
                            // something off the preset, so there's a change to move
                            var flank = FefHouseRules.All.First(r => r.DefKey.EndsWith(".Flanking"));
                            // Flanking is set opposite to the preset's value so that applying the
                            // preset has at least one change to make. When the preset gives no
                            // value, Flanking is set to "true".
                            var fe = FefHouseRules.Entry(flank);
                            var val = p.Value(flank, fe);
                            FefAdmin.SetConfig(fe, val == "true" ? "false" : "true");
                            var before = Snapshot();
                            var changes = FefHouseRules.Changes(p);
                            E(changes.Any(c => c.Rule == flank), p.Name + ": Flanking isn't in the change list");

                            // Asking and then cancelling must leave every snapshotted value
                            // exactly as it was before.
                            FefSettingsWindow.AskPreset(p);
                            FefSettingsWindow.CancelPreset();
                            E(Snapshot().All(kv => before[kv.Key] == kv.Value), p.Name + ": Cancel changed something");

                            // the second time is the one that applies
                            FefSettingsWindow.AskPreset(p);
                            // Asking again and confirming applies the preset; ConfirmPreset
                            // returns null on success and otherwise a reason, which becomes the
                            // failure message.
                            var refused = FefSettingsWindow.ConfirmPreset();
                            E(refused == null, p.Name + ": " + refused);
                            foreach (var r in FefHouseRules.All)
                            {
                                var e = FefHouseRules.Entry(r);
                                if (e == null) continue;
                                // A rule the preset gives no value for must keep its value from
                                // before the apply; Same does the comparison for each entry.
                                var want = p.Value(r, e) ?? before[r.DefKey];
                                E(FefHouseRules.Same(e, e.GetSerializedValue(), want),
                                  p.Name + ": " + r.DefKey + " is " + e.GetSerializedValue() + ", want " + want);
                            }
                            // After Apply the preset must list no further changes, and "By the
                            // Book" must also leave no deviations at all.
                            E(FefHouseRules.Changes(p).Count == 0, p.Name + ": changes left after Apply");
                            if (p.Name == "By the Book")
                                E(!FefHouseRules.Deviations().Any(), "By the Book still deviates: " +
                                    string.Join(", ", FefHouseRules.Deviations().Select(r => r.DefKey).ToArray()));
                            // Logs the change count that was taken before the preset was applied.
                            Log("  " + p.Name + ": " + changes.Count + " changes");
                        }
                        finally { Restore(snap); FefSettingsWindow.CancelPreset(); }
                    }, 0.2f);
                }

                // ---- not an admin: the buttons are gone and Apply still refuses ----
                yield return Step("v206 not an admin: no preset buttons", () => { FefAdmin.ForceNotAdmin = true; }, 0.4f);
                // ForceNotAdmin was set in the previous step, so the window has redrawn as a
                // non-admin before the missing buttons are checked.
                yield return Step("v206 not an admin: a preset is refused", () =>
                {
                    try
                    {
                        E(!Recent(FefSettingsWindow.PresetsDrawnFrame), "a non-admin sees the preset buttons");
                        var p = FefHouseRules.PresetNamed("By the Book");
                        var flank = FefHouseRules.All.First(r => r.DefKey.EndsWith(".Flanking"));
                        var fe = FefHouseRules.Entry(flank);
                        // The flag is lifted only around SetConfig, so Flanking can be set to
                        // "true" before the refusal is tested with the flag back on.
                        FefAdmin.ForceNotAdmin = false;
                        FefAdmin.SetConfig(fe, "true");
                        FefAdmin.ForceNotAdmin = true;
                        var before = Snapshot();
                        FefSettingsWindow.AskPreset(p);
                        // Confirming as a non-admin must return a reason and leave every value as
                        // it was; the finally clears the flag before restoring.
                        E(FefSettingsWindow.ConfirmPreset() != null, "a non-admin applied By the Book");
                        E(Snapshot().All(kv => before[kv.Key] == kv.Value), "a non-admin changed a house rule");
                    }
                    finally { FefAdmin.ForceNotAdmin = false; Restore(snap); }
                }, 0.1f);

                // ---- the card: deviations only, in the Journal, in the sheet and for the server ----
                yield return Step("v206 the Table rules card lists exactly the deviations", () =>
                {
                    try
                    {
                        var flank = FefHouseRules.All.First(r => r.DefKey.EndsWith(".Flanking"));
                        var fe = FefHouseRules.Entry(flank);
                        var label = FefHouseRules.Label(flank);
                        // Flanking at the book's RawValue must not appear on the card. After it is
                        // flipped, a line starting with its label and " (" must appear, and the
                        // card must have one line per deviation.
                        FefAdmin.SetConfig(fe, flank.RawValue);
                        E(!FefHouseRules.CardLines().Any(l => l.StartsWith(label + " (")), "Flanking at the book's value is on the card");
                        FefAdmin.SetConfig(fe, flank.RawValue == "true" ? "false" : "true");
                        var lines = FefHouseRules.CardLines();
                        E(lines.Any(l => l.StartsWith(label + " (")), "Flanking away from the book isn't on the card");
                        E(lines.Count == FefHouseRules.Deviations().Count(),
                          "card " + lines.Count + " lines, deviations " + FefHouseRules.Deviations().Count());
                        E(FefHouseRules.CardSummary().Contains(label),
                          "Session Zero's summary doesn't name Flanking: " + FefHouseRules.CardSummary());

                        // The console command must print the "Table rules" heading and the
                        // Flanking label.
                        var txt = FefAdmin.RunForTest("fef houserules");
                        E(txt.Contains("Table rules") && txt.Contains(label), "fef houserules printed: " + txt);
                        // The discord variant runs only when FefDmRecap is not Ready, and its last
                        // payload is checked. When it is Ready the command is skipped and a log
                        // line says so.
                        if (!FefDmRecap.Ready)
                        {
                            FefAdmin.RunForTest("fef houserules discord");
                            E(FefDmRecap.LastPayload.Contains("Table rules") && FefDmRecap.LastPayload.Contains(label),
                              "the Discord post: " + FefDmRecap.LastPayload);
                        }
                        else Log("  a Discord webhook is set: fef houserules discord not run");
                    }
                    finally { Restore(snap); }
                }, 0.1f);
            }
            else Log("  not an admin: preset and behaviour steps skipped");

            // ---- the Journal draws the card ----
            yield return Step("v206 the Journal draws the card", () =>
            {
                // Closes Settings and the ribbon, drops any pending preset, and opens the Journal
                // on its Campaign tab for the next step to check.
                FefSettingsWindow.CancelPreset();
                FefRibbon.CloseExcept(null);
                FefSettingsWindow.Close();
                FairyAdventurersLog.Open(FairyAdventurersLog.Tab.Campaign);
            }, 0.6f);
            yield return Step("v206 the Journal's card is up", () =>
            {
                try
                {
                    // The card must have drawn within five frames, with as many lines as there are
                    // deviations; the Journal is closed in the finally.
                    E(Recent(FefHouseRules.DrawnFrame), "the Campaign tab didn't draw the card (last " + FefHouseRules.DrawnFrame + ", now " + Time.frameCount + ")");
                    E(FefHouseRules.DrawnLines == FefHouseRules.Deviations().Count(),
                      "the card drew " + FefHouseRules.DrawnLines + " lines");
                }
                finally { FairyAdventurersLog.Close(); }
            }, 0.2f);

            // ---- Session Zero reads it back too, and putting it away changes nothing ----
            yield return Step("v206 Session Zero opens with the card", () => FefSessionZero.Open(player), 0.6f);
            // Session Zero was opened by the previous step. It is closed, its shown flag is reset
            // to the value at the start, and the snapshot is restored, then every value is checked
            // against it.
            yield return Step("v206 Session Zero closes", () =>
            {
                E(FefSessionZero.IsOpen, "Session Zero didn't open");
                FefSessionZero.CloseForTest();
                FefSessionZero.ShownThisSession = szShown;
                Restore(snap);
                E(Snapshot().All(kv => snap[kv.Key] == kv.Value), "house rules not put back");
            }, 0.2f);
        }
    }
}
