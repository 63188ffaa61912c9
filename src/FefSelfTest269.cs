/*
 * Re-shoots stored golden pictures and scores each new shot against its golden, failing a step
 * when any shot is flagged. Run parses the '+'-separated filter, can make new goldens first, then
 * picks the goldens to check and groups them by Key. Each group gets one set-up scene, either an
 * entered realm or a studio piece, per repeat. Shoot renders each golden's shot in that scene and
 * appends a row to the shared report list, and the scene is torn down before the Step that asserts
 * on the results. God mode is saved, forced on, and restored at both exits of Run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// Build 269: every golden names its asset and preset. The studio re-dresses the piece the way the golden has
    /// it, shoots the same camera's shot at the same time and weather, and scores it against the picture: SSIM and
    /// changed patch. A flagged shot fails the step. With "tint", a deliberately tinted shot must be flagged.
    public static class FefSelfTest269
    {
        /// <summary>
        /// Run is a coroutine: each yield either waits on a making or scene coroutine or hands a
        /// check to Step, and E throws inside those checks. For example, the filter
        /// "boat+repeat=2+tint" checks boat's goldens twice and adds the tint check on the first
        /// pass.
        /// </summary>
        [FefScope("visualdiff", "v269",
            new string[0],
            Doc = "re-shoots every golden (Claude outputs/goldens) in the golden studio and scores it (SSIM, changed patch); filter: assets, make:<asset>:<prefab>[:presets], repeat=<n>, tint")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            var assets = new List<string>();
            var makes = new List<string[]>();
            int repeat = 1;
            bool tint = false;
            var makeRealms = new List<string>();
            bool realms = false;
            // A null filter becomes empty, which leaves assets empty, so every golden is selected
            // below.
            foreach (var bit in (filter ?? "").Split('+'))
            {
                var part = bit.Trim();
                if (part.Length == 0) continue;
                if (part.StartsWith("makerealm", StringComparison.OrdinalIgnoreCase))
                {
                    // "makerealm" is nine characters, so a spec is read only from
                    // "makerealm:<spec>". A bare "makerealm" or "makerealmX" gives an empty spec,
                    // which the later step label reports as all 16 places.
                    var spec = part.Length > 10 && part[9] == ':' ? part.Substring(10) : "";
                    makeRealms.Add(spec);
                    // The first '|' field of each realm line is mapped to an asset, so the goldens
                    // just made for it are also checked.
                    foreach (var line in FefGoldens.RealmLines(spec))
                        assets.Add(FefGoldens.RealmAsset(line.Split('|')[0]));
                }
                else if (part.Equals("realm", StringComparison.OrdinalIgnoreCase))
                    realms = true;
                else if (part.StartsWith("make:", StringComparison.OrdinalIgnoreCase))
                {
                    var m = part.Split(':');
                    // A make part with fewer than three ':' fields is dropped without a message.
                    if (m.Length >= 3) { makes.Add(m); assets.Add(m[1]); }
                }
                else if (part.StartsWith("repeat=", StringComparison.OrdinalIgnoreCase))
                {
                    // A non-number leaves repeat at 0, which the clamp lifts to 1, and "repeat=9"
                    // becomes 5.
                    int.TryParse(part.Substring(7), out repeat); repeat = Mathf.Clamp(repeat, 1, 5);
                }
                else if (part.Equals("tint", StringComparison.OrdinalIgnoreCase)) tint = true;
                else assets.Add(part);
            }
            // Make and realm parts can add an asset already named, so names are de-duplicated
            // without regard to case.
            assets = assets.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            Log("  goldens in " + FefGoldens.Root + ", build " + FefGoldens.Commit
                + "; assets " + (assets.Count > 0 ? string.Join(",", assets.ToArray()) : "all")
                + ", repeat " + repeat + (tint ? ", tint" : ""));

            bool god0 = player.InGodMode();
            player.SetGodMode(true);

            foreach (var m in makes)
            {
                List<string> presets;
                // An empty preset list here means the step expects zero written goldens.
                if (m.Length >= 4)
                    presets = m[3].Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
                else
                    presets = new List<string> { "3q", "side" };
                var outp = new List<string>();
                yield return FefGoldens.Make(player, m[1], m[2], presets, outp);
                yield return Step("visualdiff: goldens made for " + m[1] + " (" + m[2] + ")", () =>
                {
                    foreach (var l in outp) Log("  " + l);
                    E(!outp.Any(l => l.StartsWith("FAIL")),
                        string.Join("; ", outp.Where(l => l.StartsWith("FAIL")).ToArray()));
                    // Make reports each written file as a "golden <path>" line, and the step
                    // counts those lines whose file exists against the number of presets.
                    E(outp.Count(l => l.StartsWith("golden ") && File.Exists(l.Substring(7))) == presets.Count,
                        "not every golden was written");
                });
            }

            foreach (var part in makeRealms)
            {
                var outp = new List<string>();
                yield return FefGoldens.MakeRealm(player, part, outp);
                // The count expects four goldens per realm line plus one per close-up whose "aud
                // "-prefixed key equals that line's first field. For example, three lines with one
                // matching close-up give 3*4+1 = 13.
                int want = FefGoldens.RealmLines(part).Length * 4
                    + FefGoldens.RealmLines(part).Sum(l => FefGoldens.RealmCloseUps.Count(c => "aud " + c.Key == l.Split('|')[0]));
                yield return Step("visualdiff: realm goldens made (" + (part.Length > 0 ? part : "all 16 places") + ")", () =>
                {
                    foreach (var l in outp) Log("  " + l);
                    E(!outp.Any(l => l.StartsWith("FAIL")),
                        string.Join("; ", outp.Where(l => l.StartsWith("FAIL")).ToArray()));
                    int written = outp.Count(l => l.StartsWith("golden ") && File.Exists(l.Substring(7)));
                    E(written == want, written + " of " + want + " realm goldens written");
                });
            }

            // goldens is assigned inside the Step callback, so it stays null if the callback never
            // reaches that assignment, and the check after this step then ends the run.
            List<KeyValuePair<string, GoldenSpec>> goldens = null;
            yield return Step("visualdiff: the goldens to check", () =>
            {
                // && binds tighter than ||, so everything is taken only when no asset and no
                // "realm" were given. Otherwise a golden is taken when its asset matches or, with
                // "realm", when it is a realm golden.
                goldens = FefGoldens.All(null).Where(kv => assets.Count == 0 && !realms
                    || assets.Any(a => a.Equals(kv.Value.asset, StringComparison.OrdinalIgnoreCase))
                    || (realms && kv.Value.kind == "realm")).ToList();
                foreach (var kv in goldens)
                    Log("  " + kv.Value.asset + "/" + kv.Value.preset + ": " + kv.Value.subject + " from " + kv.Value.commit);
                // The run is skipped only when nothing was asked to be made and the goldens folder
                // is missing. The empty list then ends the run after this step.
                if (goldens.Count == 0 && makes.Count == 0 && makeRealms.Count == 0 && !Directory.Exists(FefGoldens.Root))
                {
                    Log("  PASS (skipped): no goldens folder in " + FefGoldens.Root + " (sparse worktree)");
                    return;
                }
                E(goldens.Count > 0, "no goldens" + (assets.Count > 0 ? " for " + string.Join(",", assets.ToArray()) : "")
                    + " in " + FefGoldens.Root);
                Directory.CreateDirectory(FefGoldens.ShotDir);
                // PNGs from earlier runs are deleted, so the shot folder holds only this run's
                // shots and report.
                foreach (var f in Directory.GetFiles(FefGoldens.ShotDir, "*.png", SearchOption.AllDirectories)) File.Delete(f);
            });
            if (goldens == null || goldens.Count == 0) { player.SetGodMode(god0); yield break; }
            var report = new List<string>
            {
                "# visualdiff " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " build " + FefGoldens.Commit + " goldens " + FefGoldens.Root,
                "asset\tpreset\tshot\tssim\tpatch\tflag\tgolden\tnew",
            };
            // One set-up per GROUP, not per golden: every shot of a group is taken (and compared) around the SAME
            // frozen piece. r2+ set the scene up again and re-shoot it.
            var groups = goldens.GroupBy(kv => Key(kv.Value)).ToList();
            foreach (var grp in groups)
            {
                var first = grp.First().Value;
                // Every repeat sets the scene up again. Its shots get an "_r<n>" suffix from the
                // second pass on, so they don't overwrite the first.
                for (int r = 1; r <= repeat; r++)
                {
                    var results = new List<KeyValuePair<string, FefGoldens.Score>>();
                    string err = null, frozen = null, tinted = null;
                    FefGoldens.Studio st = null;
                    FefGoldens.WorldHold hold = null;
                    if (first.kind == "realm")
                    {
                        var outp = new List<string>();
                        FefRealmBuild.Instance inst = null;
                        // OpenRealm hands back the built instance through the callback, and a null
                        // instance means the place wasn't built or entered.
                        yield return FefGoldens.OpenRealm(player, first.realm, outp, i => inst = i);
                        foreach (var l in outp) Log(l);
                        if (inst == null) err = "the place " + first.subject + " wasn't built or entered";
                        else
                        {
                            st = FefGoldens.Studio.InWorld(inst.Anchor, first);
                            Log("  " + FefGoldens.PinSky(inst));
                            yield return new WaitForSeconds(4f);
                            // The hold covers twice the realm radius plus 20. For example, a
                            // radius of 50 gives 120.
                            hold = FefGoldens.WorldHold.Take(inst.Anchor, inst.Radius * 2f + 20f);
                            int slot = FefGoldens.SlotOf(first.subject);
                            // A slot different from the golden's is only noted in the frozen text
                            // and doesn't fail the check.
                            frozen = "realm slot " + slot + (slot != first.realmSlot
                                ? " (the golden's was " + first.realmSlot + ": the land around differs)" : "")
                                + ", " + hold.Info;
                            yield return null;
                        }
                    }
                    else
                    {
                        st = FefGoldens.Studio.Begin(player, first);
                        // Place returns null on success. An exception is turned into err, so the
                        // teardown below still runs.
                        try { err = FefGoldens.Place(st, first); } catch (Exception x) { err = x.Message; }
                        if (err == null)
                        {
                            yield return FefGoldens.Settle(st, first);
                            frozen = FefGoldens.Freeze(st, first);
                            yield return null;
                        }
                    }
                    if (err == null)
                    {
                        try
                        {
                            foreach (var kv in grp)
                                results.Add(Shoot(st, kv.Key, kv.Value, r > 1 ? "_r" + r : "", report));
                            // Tint changes the studio piece, so the tinted shots are taken after
                            // all plain shots, and only on the first pass and never for realms.
                            if (tint && r == 1 && first.kind != "realm")
                            {
                                tinted = FefGoldens.Tint(st);
                                foreach (var kv in grp)
                                    results.Add(Shoot(st, kv.Key, kv.Value, "_tint", report));
                            }
                        }
                        catch (Exception x) { err = x.Message; }
                    }
                    // Teardown happens before the asserting Step, so a failed check still leaves
                    // no hold, studio or temporary realm behind.
                    if (hold != null) hold.Release();
                    if (st != null) st.End();
                    // Every realm record whose seed starts with "aud " is removed, not only the
                    // one opened for this group.
                    if (first.kind == "realm")
                        foreach (var c in FefRealm.Records.ToList())
                            if (c.Seed.StartsWith("aud ")) FefAdmin.RunForTest("realm remove " + c.Key);
                    string which = first.asset + (r > 1 ? " (shot " + r + ")" : "");
                    yield return Step("visualdiff: " + which + " matches its goldens", () =>
                    {
                        // When err is set this throws first, so the frozen info and scores aren't
                        // logged for that group.
                        E(err == null, err ?? "");
                        Log("  " + frozen + (tinted != null ? "; tint: " + tinted : ""));
                        foreach (var kv in results) Log("  " + kv.Key + ": " + kv.Value);
                        // Tinted shots are meant to be flagged, so they are left out of the match
                        // check.
                        var flagged = results.Where(kv => !kv.Key.EndsWith("_tint") && kv.Value.Flag)
                            .Select(kv => kv.Key + " " + kv.Value).ToList();
                        E(flagged.Count == 0, "flagged: " + string.Join("; ", flagged.ToArray()));
                    });
                    if (tint && r == 1 && first.kind != "realm")
                        yield return Step("visualdiff: " + first.asset + " the deliberate tint is flagged", () =>
                        {
                            var t = results.Where(kv => kv.Key.EndsWith("_tint")).ToList();
                            // Fewer tinted results than goldens appear when Shoot threw partway,
                            // because the exception stops the loop.
                            E(t.Count == grp.Count(), "only " + t.Count + " tinted shots");
                            var notFlagged = t.Where(kv => !kv.Value.Flag).Select(kv => kv.Key + " " + kv.Value).ToList();
                            E(notFlagged.Count == 0, "not flagged: " + string.Join("; ", notFlagged.ToArray()));
                        });
                }
            }
            // A failed report write is only logged and doesn't fail the run.
            try { File.WriteAllLines(Path.Combine(FefGoldens.ShotDir, "visualdiff-report.txt"), report.ToArray()); }
            catch (Exception x) { Log("  report not written: " + x.Message); }
            Log("  shots and report in " + FefGoldens.ShotDir + " (tools/visualdiff.py for heat maps)");
            player.SetGodMode(god0);
        }

        /// The frozen scene behind a group: everything that decides the look.
        static string Key(GoldenSpec g)
        {
            // Goldens whose values agree to the formatted precision share one set-up. For example,
            // times of day 0.5001 and 0.5004 both become "0.500".
            return string.Join("|", new[]
            {
                g.asset, g.kind, g.subject, g.subjectPos.ToString("F3"),
                g.subjectYaw.ToString("F2", System.Globalization.CultureInfo.InvariantCulture), g.pose, g.seed.ToString(), g.timeOfDay.ToString("F3", System.Globalization.CultureInfo.InvariantCulture),
                g.weather, g.windAngle.ToString("F1", System.Globalization.CultureInfo.InvariantCulture), g.windIntensity.ToString("F2", System.Globalization.CultureInfo.InvariantCulture),
            });
        }

        private static KeyValuePair<string, FefGoldens.Score> Shoot(FefGoldens.Studio st, string folder, GoldenSpec g,
            string suffix, List<string> report)
        {
            string name = Path.GetFileNameWithoutExtension(g.image);
            // The shot lands in a subfolder named after the golden folder's last part. For
            // example, folder ".../boat", image "3q.png" and suffix "_r2" give
            // ShotDir/boat/3q_r2.png.
            string outPath = Path.Combine(Path.Combine(FefGoldens.ShotDir, Path.GetFileName(folder)), name + suffix + ".png");
            string goldenPath = Path.Combine(folder, g.image);
            var shot = FefGoldens.Render(st, g);
            Texture2D gold = null;
            try
            {
                FefGoldens.SavePng(shot, outPath);
                gold = File.Exists(goldenPath) ? FefGoldens.LoadPng(goldenPath) : null;
                // A missing golden file scores SSIM 0, patch 1 and flagged, so it fails the match.
                var s = gold != null ? FefGoldens.Compare(gold, shot) : new FefGoldens.Score { Ssim = 0, Patch = 1, Flag = true };
                report.Add(string.Join("\t", new[]
                {
                    g.asset, g.preset, name + suffix, s.Ssim.ToString("0.00000", System.Globalization.CultureInfo.InvariantCulture),
                    s.Patch.ToString("0.00000", System.Globalization.CultureInfo.InvariantCulture), s.Flag ? "FLAG" : "ok",
                    goldenPath, outPath,
                }));
                // The key is the preset plus the suffix, which the tint checks rely on through its
                // "_tint" ending.
                return new KeyValuePair<string, FefGoldens.Score>(g.preset + suffix, s);
            }
            finally
            {
                // Both textures are destroyed in finally, so they are freed even when saving or
                // comparing throws.
                UnityEngine.Object.Destroy(shot);
                if (gold != null) UnityEngine.Object.Destroy(gold);
            }
        }

        /// <summary>
        /// E fails the surrounding check by throwing with the given message.
        /// </summary>
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }
    }
}
