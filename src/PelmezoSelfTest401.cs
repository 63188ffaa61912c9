/*
 * Two self-test scopes run as coroutines. Each hands labelled actions and wait times to the
 * supplied Step function, and each fails a check by throwing from E with a message. The racewings
 * scope switches the player's model and race and drives the shared RaceModel.WingForce and
 * RaceModel.WingPhaseDeg statics. It measures hand bone positions in a body-relative frame, checks
 * which wing renderers are on, then puts back the starting model and race. The bundlereload scope
 * calls FefDevLoop.ReloadBundle, checks its text lines for an ok line with a matching sha1 token
 * and no FAIL, and briefly writes a dev copy of an embedded bundle to test which copy loads. Steps
 * run in the order written, and later steps read values captured by earlier ones, such as body and
 * the folded measurements.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace
{
    // Owlkin wings: the body model carries wing bones per side (upper / fore / hand, plus
    // coverts); a blend 0..1 moves them from the folded rest pose to the spread pose, a flap
    // phase moves the hand bone around the spread pose, and the folded wing renderer and the
    // spread wing piece swap with the blend. Glidefolk keeps its native-wing WingSync path.
    public static class FefSelfTest401
    {
        /// <summary>
        /// Throws with the given message when the condition is false, which ends the current step's
        /// action at that check.
        /// </summary>
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        // Local frame at the wing pivot: x right, y up, z forward.
        private static Vector3 Local(Player p, Transform t)
        {
            // Assumes the player has a FefRaceModelBody with both upper wing bones; the callers
            // only reach this after the body was checked as shown.
            var mb = p.GetComponent<FefRaceModelBody>();
            mb.WingAxes(out Vector3 right, out Vector3 up, out Vector3 fwd);
            // The origin is the midpoint of the two upper wing bones, so points that mirror each
            // other get x values of opposite sign and equal y and z.
            var mid = (mb.WingBoneNamed("WingL_Upper").position + mb.WingBoneNamed("WingR_Upper").position) * 0.5f;
            var d = t.position - mid;
            // Each coordinate is a projection onto one axis. z uses -fwd, so an offset of d = -0.1
            // * fwd gives z = +0.1.
            return new Vector3(Vector3.Dot(d, right), Vector3.Dot(d, up), Vector3.Dot(d, -fwd));
        }

        /// <summary>
        /// Each Step call takes a label, an action and a wait in seconds, and its result is
        /// yielded, so the steps run one after another in this order.
        /// </summary>
        [FefScopeAttribute("racewings", "v401",
            Doc = "true folding wings: six wing bones, folded vs spread poses differ, blend reaches both ends, mirror, flap, Fairy light-wings absent on Owlkin, Glidefolk keeps its own")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // Invariant culture keeps logged numbers in one decimal format whatever the machine's
            // locale is.
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            var vis = player.GetComponent<VisEquipment>();
            // The model index and race saved here are written back in the final restore step.
            int model0 = vis.m_modelIndex;
            string before = Race.Get(player);
            // The lambdas capture this local, so the value assigned in the bone step is the one
            // every later step reads.
            FefRaceModelBody body = null;

            // The model switch gets its own wait before the race is applied to it.
            yield return Step("racewings: Owlkin male body", () => player.SetPlayerModel(0), 1.2f);
            // The 3 s wait gives the race body time to build before the bone checks look for it.
            yield return Step("racewings: wear Owlkin", () => Race.Set(player, "Owlkin"), 3f);
            yield return Step("racewings: eight wing bones (with Coverts) and the table", () =>
            {
                body = player.GetComponent<FefRaceModelBody>();
                // RaceModel.Problem is appended so a failure shows the reason the body did not
                // appear.
                E(body != null && body.Shown, "Owlkin body not shown: " + RaceModel.Problem);
                foreach (string nm in new[] { "WingL_Upper", "WingL_Fore", "WingL_Hand", "WingR_Upper",
                    "WingR_Fore", "WingR_Hand", "WingL_Coverts", "WingR_Coverts" })
                    E(body.WingBoneNamed(nm) != null, "wing bone " + nm + " missing (count " + body.WingBoneCount + ")");
                E(body.WingTableNow != null, "no wing table loaded: " + RaceModel.Problem);
                E(RaceModel.HasWingPiece(player), "HasWingPiece false");
                // The table's Blend is in seconds, and the two sampling loops below use it to
                // decide how long to watch the blend.
                Log("  wing bones " + body.WingBoneCount + ", flap " + body.WingTableNow.Hz.ToString("0.0", ci) + " Hz, blend "
                    + body.WingTableNow.Blend.ToString("0.00", ci) + " s");
            }, 0.3f);

            // folded and spread measurements
            Vector3 foldedTip = default, spreadTip = default, foldedR = default, spreadR = default;
            // The later checks expect WingForce 0 to hold the wings folded and 1 to hold them
            // open, with WingPhaseDeg setting the flap angle.
            RaceModel.WingPhaseDeg = 0f;
            RaceModel.WingForce = 0;
            // An empty action only waits one second so the blend can settle at the folded end.
            yield return Step("racewings: folded settles", () => { }, 1.0f);
            yield return Step("racewings: folded pose measured", () =>
            {
                // A tolerance of 0.001 is used instead of an exact zero.
                E(body.WingBlend < 0.001f, "blend not 0 when folded: " + body.WingBlend);
                // Both folded hand positions are kept for the folded mirror check in the spread
                // step.
                foldedTip = Local(player, body.WingBoneNamed("WingL_Hand"));
                foldedR = Local(player, body.WingBoneNamed("WingR_Hand"));
                Log("  folded L hand head (right,up,fwd) " + foldedTip.ToString("F2") + " R " + foldedR.ToString("F2"));
            }, 0.1f);
            yield return Step("racewings: folded = the folded roll only (Owlkin_WingsFold renderer on, spread wing piece renderer off)", () =>
            {
                // Without the folded renderer the two checks after it have nothing to test, so
                // this one runs first.
                E(body.HasWingFold, "no Owlkin_WingsFold renderer in the body (rebuild through race_integrate with wing_fold in races.json)");
                E(body.WingFoldShown, "folded wing renderer off when folded");
                E(!body.WingPieceShown, "spread wing piece renderer still on when folded");
                Log("  " + body.WingFoldDiag);
            }, 0.1f);

            // Forcing open right before the loop lets the first samples catch the blend while it
            // is still rising.
            RaceModel.WingForce = 1;
            // seen starts at -1, so if the loop takes no sample the "reaches 1" check fails.
            float seen = -1f;
            bool mid = false;
            float t0 = Time.time;
            // Samples the blend every frame for the table's blend time plus 0.5 s. mid is set only
            // by a sample strictly between 0.05 and 0.95, so a blend that jumps from 0 to 1 in one
            // frame fails; seen keeps the last sample. A body or wing table that never showed is not
            // sampled, so the checks fail and the scope still reaches its restore.
            while (body != null && body.WingTableNow != null && Time.time - t0 < body.WingTableNow.Blend + 0.5f)
            {
                float b = body.WingBlend;
                if (b > 0.05f && b < 0.95f) mid = true;
                seen = b;
                // yield return null waits one frame, so each sample sees the blend after one more
                // update.
                yield return null;
            }
            yield return Step("racewings: blend passes through intermediate values and reaches 1", () =>
            {
                E(mid, "no intermediate blend value seen");
                // 0.999 accepts a blend that has settled at 1 within float error.
                E(seen > 0.999f, "blend ended at " + seen);
            }, 0.1f);
            yield return Step("racewings: spread pose measured, differs from folded, right mirrors left", () =>
            {
                spreadTip = Local(player, body.WingBoneNamed("WingL_Hand"));
                spreadR = Local(player, body.WingBoneNamed("WingR_Hand"));
                Log("  spread L hand head " + spreadTip.ToString("F2") + " R " + spreadR.ToString("F2"));
                // Only the size of x is checked, so the hands must reach more than 0.55 m from the
                // pivot along the right axis on either side.
                E(Mathf.Abs(spreadTip.x) > 0.55f && Mathf.Abs(spreadR.x) > 0.55f, "spread hand not out to the side: " + spreadTip.x.ToString("0.00", ci));
                // Mirroring means the x values cancel while y and z agree. For example, L (-0.80,
                // 0.20, 0.10) and R (0.79, 0.21, 0.11) give an x sum of 0.01 and pass.
                E(Mathf.Abs(spreadTip.x + spreadR.x) < 0.03f && Mathf.Abs(spreadTip.y - spreadR.y) < 0.03f
                        && Mathf.Abs(spreadTip.z - spreadR.z) < 0.03f,
                    "right wing is not the mirror of the left (spread): " + spreadTip.ToString("F3") + " vs " + spreadR.ToString("F3"));
                // The folded mirror check compares only x and y.
                E(Mathf.Abs(foldedTip.x + foldedR.x) < 0.03f && Mathf.Abs(foldedTip.y - foldedR.y) < 0.03f,
                    "right wing is not the mirror of the left (folded)");
            }, 0.1f);
            yield return Step("racewings: open = the spread wing piece only (renderer on, folded roll renderer off)", () =>
            {
                E(body.WingPieceShown, "spread wing piece renderer off when open");
                E(!body.WingFoldShown, "folded wing renderer still on when open");
            }, 0.1f);

            // flap: the stroke moves the hand by a measurable arc
            float hi = 0f, lo = 0f;
            // Phase 90 and 270 are taken as the top and bottom of the stroke, with a 0.2 s wait
            // each for the pose to follow.
            RaceModel.WingPhaseDeg = 90f;
            yield return Step("racewings: flap top", () => { }, 0.2f);
            // Only the height (y) of the left hand is kept for the stroke size.
            yield return Step("racewings: flap top measured", () => hi = Local(player, body.WingBoneNamed("WingL_Hand")).y, 0.1f);
            RaceModel.WingPhaseDeg = 270f;
            yield return Step("racewings: flap bottom", () => { }, 0.2f);
            yield return Step("racewings: flap moves the hand by over 0.25 m", () =>
            {
                lo = Local(player, body.WingBoneNamed("WingL_Hand")).y;
                // For example, hi 0.40 and lo 0.10 give a 0.30 m stroke and pass; hi 0.30 and lo
                // 0.10 give 0.20 m and fail.
                E(hi - lo > 0.25f, "flap stroke only " + (hi - lo).ToString("0.00", ci) + " m (hand head y " + hi.ToString("0.00", ci) + " .. " + lo.ToString("0.00", ci) + ")");
                Log("  flap stroke " + (hi - lo).ToString("0.00", ci) + " m");
            }, 0.1f);

            // the flight-spec fields (spanwise sweep, chord roll, fore/hand relative bends) read from the pose table
            yield return Step("racewings: flight-spec fields parsed (plan sweep of Fore and Hand, chord roll, Fore/Hand relative bends of opposite sign)", () =>
            {
                var tb = body.WingTableNow;
                // Each field must exceed its own threshold: 10 for SweepHand, 5 for SweepFore, 1
                // for Roll. A field left at zero fails.
                E(tb.SweepHand > 10f && tb.SweepFore > 5f && tb.Roll > 1f,
                    "sweep/roll fields not read: " + tb.SweepFore + " " + tb.SweepHand + " " + tb.Roll);
                // Upper must be positive while Fore and Hand are negative.
                E(tb.Fore < 0f && tb.Hand < 0f && tb.Upper > 0f,
                    "Fore/Hand relative bends not opposite to Upper: " + tb.Upper + " " + tb.Fore + " " + tb.Hand);
            }, 0.1f);
            // The whole hand vector is kept this time, because the sweep check compares z at the
            // two ends of the stroke.
            Vector3 handTop = default, handBottom = default;
            RaceModel.WingPhaseDeg = 90f;
            yield return Step("racewings: top of the stroke", () => { }, 0.25f);
            yield return Step("racewings: top pose measured", () => handTop = Local(player, body.WingBoneNamed("WingL_Hand")), 0.1f);
            RaceModel.WingPhaseDeg = 270f;
            yield return Step("racewings: bottom of the stroke", () => { }, 0.25f);
            yield return Step("racewings: the upstroke sweeps the hand back and the hand never rises above the upper arm", () =>
            {
                handBottom = Local(player, body.WingBoneNamed("WingL_Hand"));
                // The top z must be at least 0.04 below the bottom z. For example, top 0.10 and
                // bottom 0.20 pass, while top 0.17 and bottom 0.20 fail.
                E(handTop.z < handBottom.z - 0.04f, "plan sweep missing: hand head fwd at the top " + handTop.z.ToString("0.00", ci)
                    + " vs bottom " + handBottom.z.ToString("0.00", ci));
                Log("  hand head top " + handTop.ToString("F2") + " bottom " + handBottom.ToString("F2"));
            }, 0.1f);

            // landing closes the blend and puts the body wings back
            RaceModel.WingPhaseDeg = float.NaN;
            // Forcing the folded state with the phase cleared is the landing case; the loop after
            // it watches the blend fall.
            RaceModel.WingForce = 0;
            t0 = Time.time;
            // seen starts at 2, so a loop that takes no sample fails the "< 0.001" check.
            seen = 2f;
            while (body != null && body.WingTableNow != null && Time.time - t0 < body.WingTableNow.Blend + 0.5f)
            {
                seen = body.WingBlend;
                yield return null;
            }
            yield return Step("racewings: blend returns to 0 on landing, body wings back, wing piece off", () =>
            {
                E(seen < 0.001f, "blend ended at " + seen);
                // After landing, the folded renderer must be back on and the spread piece off, the
                // same pair checked before opening.
                E(body.WingFoldShown && !body.WingPieceShown,
                    "after landing: folded renderer " + body.WingFoldShown + ", spread piece " + body.WingPieceShown);
            }, 0.1f);

            // flight signal still opens the wings, and no Fairy FairyWingLight object shows under an Owlkin
            RaceModel.WingForce = -1;
            // WingForce -1 drops the forced state, so only the TestOpen flight signal can open the
            // wings during the 1.2 s wait.
            yield return Step("racewings: flight signal opens the wings, no Fairy light-wings on the Owlkin", () => FefWingSync.TestOpen = true, 1.2f);
            yield return Step("racewings: flight signal result", () =>
            {
                // The finally clears TestOpen even when a check throws, so the forced flight
                // signal does not carry into later steps.
                try
                {
                    E(body.WingBlend > 0.99f, "flight signal did not open the Owlkin wings (blend " + body.WingBlend + ")");
                    E(FefWingSync.NativeWings(player), "Owlkin not marked as native wings (the Fairy light-wings would appear)");
                    // Passing false returns only active objects, so inactive FairyWingLight
                    // objects do not count; the name match is an ordinal prefix test.
                    var active = player.GetComponentsInChildren<Transform>(false)
                        .Where(t => t.name.StartsWith("FairyWingLight", StringComparison.Ordinal)).ToList();
                    E(active.Count == 0, active.Count + " active FairyWingLight object(s) under the flying Owlkin");
                }
                finally
                {
                    FefWingSync.TestOpen = false;
                }
            }, 0.1f);

            // body-relative rest agreement with the carried garment, for both races:
            // the carried rest must land within 4 degrees of the pose table's rest row
            foreach (string rr in new[] { "Owlkin", "Skyfolk" })
            {
                // Each race switch gets 3 s before its rest check reads the new body.
                yield return Step("racewings: wear " + rr + " (rest check)", () => Race.Set(player, rr), 3f);
                yield return Step("racewings: " + rr + " game rest = table rest row (carried prefab rest within 4 degrees)", () =>
                {
                    var fb = player.GetComponent<FefRaceModelBody>();
                    E(fb != null && fb.Shown, rr + " body not shown: " + RaceModel.Problem);
                    // E above throws when there is no body; when the body has no wing table, the
                    // step returns here and skips the residual check.
                    if (fb == null || fb.WingTableNow == null) return;
                    // The residual must lie in [0, 4) degrees, so a negative value fails as well.
                    float res = fb.WingCarriedRestResidual();
                    fb.WingAxes(out Vector3 rR, out Vector3 rU, out Vector3 rF);
                    // The angle text from WingRestAngles is only logged, next to the residual and
                    // the carry frame.
                    fb.WingRestAngles(rR, rU, rF, out string na);
                    Log("  " + rr + " rest: carried vs table " + res.ToString("0.0", ci) + " deg (frame " + fb.WingCarryKind + "); " + na);
                    E(res >= 0f && res < 4f,
                        rr + " wing rest differs from the table's rest row by " + res.ToString("0.0", ci) + " degrees (limit 4): the pose table and the game rest are in different frames");
                }, 0.1f);
            }

            // both bodies x both races, wings folded: the spread wing piece is hidden
            // and no renderer draws a copy of it
            foreach (var rb in new[] { ("Owlkin", 0), ("Owlkin", 1), ("Skyfolk", 0), ("Skyfolk", 1) })
            {
                string frace = rb.Item1;
                int fmodel = rb.Item2;
                // Model, race and both wing statics are set in one action and get 3.5 s together,
                // so each body builds already folded.
                yield return Step("racewings: " + frace + " body " + fmodel + " folded", () =>
                {
                    player.SetPlayerModel(fmodel);
                    Race.Set(player, frace);
                    RaceModel.WingForce = 0;
                    RaceModel.WingPhaseDeg = 0f;
                }, 3.5f);
                yield return Step("racewings: " + frace + " body " + fmodel + " folded: spread wing piece hidden, no lining or other renderer draws a copy of it", () =>
                {
                    var fb = player.GetComponent<FefRaceModelBody>();
                    E(fb != null && fb.Shown, frace + " body not shown: " + RaceModel.Problem);
                    if (fb == null) return;
                    // the spread piece is checked off only when the folded roll renderer exists
                    if (fb.HasWingFold)
                        E(!fb.WingPieceShown, frace + " spread wing piece renderer on when folded");
                    // An empty string means no renderer draws a copy; anything else names the
                    // renderers and fails the check.
                    string copies = fb.WingPieceCopiesShown();
                    Log("  " + frace + " body " + fmodel + " fold: renderers drawing a copy of the wing piece: [" + copies + "]");
                    E(copies.Length == 0, frace + " fold shows a copy of the spread wing piece: " + copies);
                }, 0.1f);
            }

            // the native wing path for the other race is untouched
            yield return Step("racewings: Glidefolk keeps its own wings path (native wings, no wing bones)", () =>
            {
                // Glidefolk is checked on model 0 only.
                player.SetPlayerModel(0);
                Race.Set(player, "Glidefolk");
            }, 3f);
            yield return Step("racewings: Glidefolk check", () =>
            {
                var fb = player.GetComponent<FefRaceModelBody>();
                E(FefWingSync.NativeWings(player), "Glidefolk lost its native-wing marking");
                // A missing body also passes, since only wing bones on a body that exists are
                // rejected.
                E(fb == null || fb.WingBoneCount == 0, "Glidefolk body unexpectedly has wing bones");
            }, 0.1f);

            // restore
            RaceModel.WingForce = -1;
            // These are the same values used for the flight-signal and landing checks, so neither
            // static is left holding the wings forced open or folded.
            RaceModel.WingPhaseDeg = float.NaN;
            yield return Step("racewings: restore", () =>
            {
                // The saved model index and race are applied after the wing statics are reset.
                player.SetPlayerModel(model0);
                Race.Set(player, before);
            }, 1f);
        }
    }

    // Live bundle reload: 'reload <bundle>' re-applies a bundle without a client restart.
    // The creature bundle and the race bundle re-apply from their embedded resources, and a
    // dev copy in dev/bundles wins over the embedded one and its SHA-1 is reported (and the
    // source is back to embedded once the dev copy is removed).
    public static class FefSelfTest402
    {
        /// <summary>
        /// Throws with the message when the condition is false, ending the current step's action.
        /// </summary>
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        /// <summary>
        /// Returns the word after the first exact match of key in a space-split line, or null when
        /// key is missing or is the last word. For example, "ok fefraces from embedded sha1 ab12"
        /// with key "sha1" gives "ab12".
        /// </summary>
        private static string Token(string line, string key)
        {
            var parts = line.Split(' ');
            int i = Array.IndexOf(parts, key);
            if (i < 0 || i + 1 >= parts.Length) return null;
            return parts[i + 1];
        }

        private static void CheckReload(string bundle, List<string> lines, Action<string> Log)
        {
            // All lines are logged before any check, so the full reply is visible even when a
            // check throws.
            foreach (var l in lines) Log("  " + l);
            E(lines.Count > 0, bundle + ": reload returned nothing");
            E(lines[0].StartsWith("ok " + bundle + " from ", StringComparison.Ordinal), bundle + ": first line is not 'ok <bundle> from ...': " + lines[0]);
            string sha = Token(lines[0], "sha1");
            E(!String.IsNullOrEmpty(sha) && sha != "none", bundle + ": the ok line carries no sha1 token: " + lines[0]);
            // The token must equal FefBundles.Hash read after the reload, tying the reported hash
            // to the loaded bundle.
            E(sha == FefBundles.Hash(bundle), bundle + ": the ok line's sha1 (" + sha + ") differs from FefBundles.Hash (" + FefBundles.Hash(bundle) + ")");
            // A line fails when it starts with FAIL or contains ": FAIL"; the message lists every
            // line containing FAIL anywhere.
            E(!lines.Any(l => l.StartsWith("FAIL", StringComparison.Ordinal) || l.Contains(": FAIL")), bundle + ": a re-apply line failed: " + String.Join(" | ", lines.Where(l => l.Contains("FAIL"))));
        }

        [FefScopeAttribute("bundlereload", "v402",
            Doc = "live bundle hot-reload: creature/race bundle names known, 'reload fefcreatures' and 'reload fefraces' ok with a sha1 token and no FAIL, a dev copy wins and reports its SHA-1; no filter")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // the name, the dev path and the resolution
            yield return Step("bundlereload: the creature and race bundles are known and resolve to dev/bundles/<name>", () =>
            {
                foreach (var k in new[] { "fefcreatures", "fefraces", "fefdragons", "fefbeasts" })
                {
                    E(FefBundles.Known.Contains(k), k + " is not in FefBundles.Known");
                    // Backslashes are turned into slashes so the suffix test also passes on
                    // Windows paths.
                    string p = FefBundles.DevPath(k).Replace('\\', '/');
                    E(p.EndsWith("/dev/bundles/" + k, StringComparison.Ordinal), k + ": DevPath is " + p);
                }
            }, 0.1f);

            // reload a creature bundle; a placeholder embedded resource does not count
            yield return Step("bundlereload: reload of a creature bundle answers ok + sha1 and the creatures re-apply without FAIL", () =>
            {
                string cb = null;
                foreach (var k in new[] { "fefcreatures", "fefbeasts", "fefdragons" })
                {
                    long cl = 0;
                    // A negative length is counted as 0. The first bundle over 4096 bytes is
                    // chosen, and smaller ones are logged as placeholders.
                    cl = Math.Max(0, FefBundles.ShippedLength(k));
                    if (cl > 4096) { cb = k; break; }
                    Log("  " + k + ": placeholder resource (" + cl + " bytes) in this build, skipped");
                }
                E(cb != null, "no creature bundle with a real embedded resource (fefcreatures, fefbeasts, fefdragons)");
                // The chosen bundle is reloaded once and its reply goes through the shared checks.
                CheckReload(cb, FefDevLoop.ReloadBundle(cb), Log);
            }, 0.5f);

            // reload the race bundle path: hash, looks re-apply, no FAIL
            yield return Step("bundlereload: reload fefraces answers ok + sha1, looks re-applied, no FAIL", () =>
            {
                var lb = FefDevLoop.ReloadBundle("fefraces");
                CheckReload("fefraces", lb, Log);
                // Beyond the shared checks, the race bundle reply must include a line starting
                // with "looks: ".
                E(lb.Any(l => l.StartsWith("looks: ", StringComparison.Ordinal)), "fefraces: no 'looks:' re-apply line");
            }, 0.5f);

            // a dev copy wins over the embedded bundle: rewrite the real embedded bytes into the
            // dev folder (same content, so the game stays consistent), reload, remove it, reload
            yield return Step("bundlereload: a dev copy wins over the embedded bundle and the reported sha1 is the hash of the bytes loaded; removed, the embedded one is back", () =>
            {
                // the first bundle with an embedded resource
                string key = new[] { "feftrophies", "fefparts", "fefitems", "fefgear" }
                    .FirstOrDefault(k => FefBundles.ShippedLength(k) >= 0);
                // The candidate key only needs a shipped length of zero or more.
                E(key != null, "no small embedded bundle to copy (feftrophies, fefparts, fefitems, fefgear)");
                byte[] bytes;
                // The shipped stream is copied to memory so the exact bytes written to disk are
                // also the ones hashed below.
                using (var src = FefBundles.OpenShipped(key))
                using (var ms = new System.IO.MemoryStream())
                    { src.CopyTo(ms); bytes = ms.ToArray(); }
                string devPath = FefBundles.DevPath(key);
                // The step refuses to run when a dev copy already exists, because its finally
                // block deletes the file at devPath.
                E(!System.IO.File.Exists(devPath), key + ": a dev copy already sits in " + devPath + " (another round's slot state); this step needs a clean dev folder");
                // The dev folder may not exist yet.
                System.IO.Directory.CreateDirectory(FefBundles.DevDir);
                try
                {
                    System.IO.File.WriteAllBytes(devPath, bytes);
                    var lines = FefDevLoop.ReloadBundle(key);
                    CheckReload(key, lines, Log);
                    // A Source string starting with "dev " shows the dev copy, not the embedded
                    // one, was loaded.
                    E(FefBundles.Source(key) != null && FefBundles.Source(key).StartsWith("dev ", StringComparison.Ordinal), key + ": loaded from " + FefBundles.Source(key) + ", not the dev copy");
                    // The loaded hash must equal Sha1Hex of the written bytes with the same 12
                    // argument.
                    E(FefBundles.Hash(key) == FefBundles.Sha1Hex(bytes, 12), key + ": hash " + FefBundles.Hash(key) + " is not the SHA-1 of the dev copy (" + FefBundles.Sha1Hex(bytes, 12) + ")");
                }
                finally
                {
                    // A failed delete is only logged, not thrown, so the reload back to the
                    // embedded bundle still runs.
                    try { System.IO.File.Delete(devPath); } catch (Exception ex) { Log("  could not remove the test dev copy " + devPath + ": " + ex.Message); }
                }
                // Reloading after removal must fall back to the embedded resource, and its reply
                // must still pass the shared checks.
                var back = FefDevLoop.ReloadBundle(key);
                CheckReload(key, back, Log);
                // Both Source and Hash must read "embedded" once the dev copy is gone.
                E(FefBundles.Source(key) == "embedded" && FefBundles.Hash(key) == "embedded", key + ": after removing the dev copy the source is " + FefBundles.Source(key) + " / " + FefBundles.Hash(key));
            }, 0.5f);
        }
    }
}
