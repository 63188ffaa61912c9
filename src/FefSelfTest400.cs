/*
 * Self-test coroutine for race rest poses: it picks the races that have a rest table, runs
 * data-only checks, then dresses up to three race bodies and measures them. The data-only checks
 * cover the readable mesh copy, table loading and lift bounds, the relaxed-hand constants,
 * missing-table warnings and the bundle hook with its cache and photo guard. Each check is a Step
 * delegate that throws through E on the first failed condition. Dev-loop command lists run between
 * measuring steps, and their output lines feed both the measurements and the failure messages. The
 * player's model index and race are saved first and put back by the last step, and the
 * shown-armour scope is disposed after that.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace FairyRace
{
    // ===== 400 Restpose =====

    // restpose: a body that does not have a rest table warns once and gets no RestPose.
    // The rest tables are data: a table that only lives in the bundle is used, reload drops
    //   the cache, and without any table the dev photo path refuses the body.
    // restpose: idle hands relaxed, curled not clenched: mirroring is its own inverse, the
    //   wrist straight plus a small flex, the thumb beside the index, a soft progressive curl
    //   (no fist, claws or flat paddle).

    public static class FefSelfTest400
    {
        /// <summary>
        /// Turns a false condition into an exception carrying the message, so the enclosing step
        /// delegate stops at the first failed check and later checks in that delegate do not run.
        /// </summary>
        static void E(bool ok, string what)
        {
            if (!ok)
            {
                throw new Exception(what);
            }
        }

        /// <summary>
        /// Keys are matched as case-insensitive substrings of prefab names; a matching value lowers
        /// the minimum accepted lift for that body instead of the default 0.
        /// </summary>
        static readonly Dictionary<string, float> ConfiguredNegativeLift = new Dictionary<string, float>
        {
            { "Zombie", -0.0402f },
        };

        /// <summary>
        /// filter is a case-insensitive substring of the prefab name; empty or null keeps every
        /// race that has a table.
        /// </summary>
        [FefScopeAttribute("restpose", "v400", new string[] { }, Doc = "RestPose: bones at table positions after LateUpdate, Hips height, worn-armour clones, off-hand IK reach, jitter command; filter = race name part")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // Kept open for the whole run and disposed only after the restore step.
            IDisposable shownArmour = FefArmourHideTest.Shown();
            VisEquipment vis = player.GetComponent<VisEquipment>();
            // Saved so the final restore step can return the player to the starting model and
            // race.
            int model0 = vis.m_modelIndex;
            string before = Race.Get(player);
            List<KeyValuePair<string, int>> picks = new List<KeyValuePair<string, int>>();
            // Builds one (race, sex) pick per race. The first matching prefab decides the sex: a
            // name ending in "_F" gives 1, anything else 0. For example, if "FEF_Race_X_F" comes
            // before "FEF_Race_X_M", race X is tested with model 1.
            foreach (string prefab in RaceModel.RestPrefabs())
            {
                // Takes the first row whose race name occurs anywhere in the prefab name, so the
                // order of Rows decides the match when one race name contains another.
                RaceModel.Row row = RaceModel.Rows.FirstOrDefault(r => prefab.IndexOf(r.Race, StringComparison.OrdinalIgnoreCase) >= 0);
                if (row == null)
                {
                    continue;
                }
                if (!string.IsNullOrEmpty(filter) && prefab.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }
                // Later prefabs of an already picked race are skipped, which keeps the per-race
                // loop to one body per race.
                if (!picks.Any(p => p.Key == row.Race))
                {
                    picks.Add(new KeyValuePair<string, int>(row.Race, prefab.EndsWith("_F", StringComparison.Ordinal) ? 1 : 0));
                }
            }
            yield return Step("restpose: tables", delegate ()
            {
                // Fails when no prefab maps to a known race, or when the filter removed every one
                // of them.
                E(picks.Count > 0, "no race has a rest table in the embedded rest tables" + (string.IsNullOrEmpty(filter) ? "" : " matching " + filter));
            }, 0.2f);

            // Checks a mesh that cannot be read by script against the hips limit of 0.97. Above
            // the limit and at it, the source comes back unchanged, and below it a readable copy
            // is made. The copy is cached per source mesh.
            yield return Step("restpose: a non-readable vanilla mesh on a small body (hips < 0.97) gets a readable copy with the same vertices, cached per source mesh; a body at or above 0.97 gets none", delegate ()
            {
                Mesh probe = new Mesh { name = "fef_readable_probe" };
                probe.vertices = new Vector3[] { new Vector3(0f, 0f, 0f), new Vector3(0.1f, 0.2f, 0f), new Vector3(0.3f, 0f, 0.4f), new Vector3(0f, 0.5f, 0.1f) };
                probe.triangles = new int[] { 0, 1, 2, 0, 2, 3 };
                probe.RecalculateNormals();
                // UploadMeshData(true) releases the CPU copy of the data, which is what makes the
                // probe non-readable.
                probe.UploadMeshData(true);
                try
                {
                    E(!probe.isReadable, "probe mesh is still readable after UploadMeshData(true)");
                    // Baseline for the hit counter, so the step counts only its own cache hit
                    // whatever earlier requests did.
                    int h0 = RaceModel.ReadableCacheHits;
                    E(RaceModel.ReadableSource(1f, probe, "probe") == probe, "a body with hips 1.00 got a readable copy");
                    // 0.97 itself must return the source, so the limit is exclusive for copying.
                    E(RaceModel.ReadableSource(0.97f, probe, "probe") == probe, "a body with hips 0.97 (the limit) got a readable copy");
                    Mesh copy = RaceModel.ReadableSource(0.75f, probe, "probe");
                    E(copy != null && copy != probe && copy.isReadable, "hips 0.75: no readable copy (" + RaceModel.LastReadable + ")");
                    Vector3[] cv = copy.vertices;
                    Vector3[] orig = new Vector3[] { new Vector3(0f, 0f, 0f), new Vector3(0.1f, 0.2f, 0f), new Vector3(0.3f, 0f, 0.4f), new Vector3(0f, 0.5f, 0.1f) };
                    E(cv.Length == 4 && copy.triangles.Length == 6, "copy has " + cv.Length + " vertices, " + copy.triangles.Length + " indices");
                    for (int i = 0; i < 4; i++)
                    {
                        E((cv[i] - orig[i]).magnitude < 1e-3f, "copy vertex " + i + " is " + cv[i] + ", expected " + orig[i]);
                    }
                    // Same source at the same hips must return the identical copy and raise the
                    // hit count by exactly one.
                    Mesh again = RaceModel.ReadableSource(0.75f, probe, "probe");
                    E(copy == again && RaceModel.ReadableCacheHits == h0 + 1, "second request was not served from the cache (hits " + (RaceModel.ReadableCacheHits - h0) + ")");
                    // With ReadableCarry off, even a small body gets the source back. The previous
                    // value is restored in finally so later steps see the normal setting.
                    bool prev = RaceModel.ReadableCarry;
                    RaceModel.ReadableCarry = false;
                    try
                    {
                        E(RaceModel.ReadableSource(0.75f, probe, "probe") == probe, "switch off still gave a copy");
                    }
                    finally
                    {
                        RaceModel.ReadableCarry = prev;
                    }
                    Object.Destroy(copy);
                    // The cache is keyed by the source's instance ID; dropping the entry keeps the
                    // destroyed copy from being served to a later request.
                    RaceModel.ReadableCache.Remove(probe.GetInstanceID());
                }
                finally
                {
                    Object.Destroy(probe);
                }
            }, 0.2f);

            yield return Step("restpose: table loaded from the embedded data for each body", delegate ()
            {
                foreach (string prefab in RaceModel.RestPrefabs())
                {
                    // A table is three strings: entries 0 and 1 are parsed as bone maps that must
                    // both contain Hips, and entry 2 is the lift as text.
                    string[] rest = RaceModel.RestFor(prefab);
                    E(rest != null && rest.Length == 3, prefab + ": rest table did not load");
                    E(RaceModel.ParseRest(rest[0]).ContainsKey("Hips") && RaceModel.ParseRest(rest[1]).ContainsKey("Hips"), prefab + ": table has no Hips");
                    float lift;
                    // Default floor is 0. A configured body gets its value minus 0.01, so Zombie's
                    // -0.0402 accepts lifts from -0.0502 up to, but not including, 0.300. When
                    // several keys match, the last one in the dictionary wins.
                    float minLift = 0f;
                    foreach (KeyValuePair<string, float> item in ConfiguredNegativeLift)
                    {
                        if (prefab.IndexOf(item.Key, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            minLift = item.Value - 0.01f;
                        }
                    }
                    string source;
                    Log("  rest table " + prefab + ": lift " + rest[2] + " from the " + (RaceModel.RestSource.TryGetValue(prefab, out source) ? source : "?"));
                    // Parsed with the invariant culture, so a lift written with a decimal comma
                    // fails the parse and the step.
                    E(float.TryParse(rest[2], NumberStyles.Float, CultureInfo.InvariantCulture, out lift) && lift >= minLift && lift < 0.300f, prefab + ": lift " + rest[2] + " (bounds " + minLift.ToString("0.0000", CultureInfo.InvariantCulture) + " to " + 0.300f.ToString("0.00", CultureInfo.InvariantCulture) + ")");
                }
                Log("  tables shipped as data: " + string.Join(", ", RaceModel.RestPrefabs()));
            }, 0.2f);

            yield return Step("restpose: idle hands relaxed (one designed hand on the mesh's axes, the same rule both sides; the arm chain mirrors; wrist straight plus a small flex; soft progressive curl)", delegate ()
            {
                // MirrorLocal applied twice must give back the same rotation, and a pure x bend
                // must survive mirroring unchanged, so one hand design serves both sides.
                Quaternion q = Quaternion.Euler(20f, 35f, -50f);
                E(Quaternion.Angle(RaceModel.MirrorLocal(RaceModel.MirrorLocal(q)), q) < 0.01f, "mirroring twice is not the identity");
                E(Quaternion.Angle(RaceModel.MirrorLocal(Quaternion.Euler(40f, 0f, 0f)), Quaternion.Euler(40f, 0f, 0f)) < 0.01f, "a bend about the finger-curl axis (x) changed under the mirror");
                E(RaceModel.MirrorFists && RaceModel.MirrorArms && RaceModel.RelaxedHands && !RaceModel.WristAtBind, "idle hand posing is off by default (broken wrists and claws, 2026-11-09)");
                E(RaceModel.RelaxedWrist >= 0f && RaceModel.RelaxedWrist <= 15f, "relaxed wrist flex " + RaceModel.RelaxedWrist + " deg is outside 0..15 (Robin 2026-11-09: broken wrists)");
                E(RaceModel.RelaxedThumbSpread >= 15f && RaceModel.RelaxedThumbSpread <= 40f, "thumb spread " + RaceModel.RelaxedThumbSpread + " deg outside 15..40 (beside the index, not splayed, not across the palm)");
                // 15 entries are 5 digits times 3 joints, indexed d*3+k. Digits 1 to 4 must bend
                // 5..25 degrees per joint, and digit 0 (entries 0..2) is not range-checked here.
                float[] f = RaceModel.RelaxedFinger;
                E(f.Length == 15, "RelaxedFinger needs 15 joints");
                // The length guard keeps the indexing in range.
                for (int d = 1; d < 5 && f.Length == 15; d++)
                {
                    for (int k = 0; k < 3; k++)
                    {
                        E(f[d * 3 + k] >= 5f && f[d * 3 + k] <= 25f, "finger " + d + " joint " + (k + 1) + " bend " + f[d * 3 + k] + " outside 5..25 (no fist, no claw, no flat paddle)");
                    }
                }
                if (f.Length == 15)
                {
                    for (int k = 0; k < 3; k++)
                    {
                        // Compares digit 4 (entries 12..14) with digit 1 (entries 3..5) joint by
                        // joint; the later digit must bend at least as much.
                        E(f[12 + k] >= f[3 + k], "the little finger curls less than the index at joint " + (k + 1));
                    }
                }
                Vector3 axisF = Vector3.forward;
                Vector3 downF = Vector3.down;
                // The down vector is turned 12 degrees about the forward axis, then 0.3 of the
                // axis itself is added. Flex must ignore that axis component and still report 12
                // degrees.
                Vector3 bent = Quaternion.AngleAxis(12f, axisF) * downF + axisF * 0.3f;
                E(Mathf.Abs(FefRaceModelBody.Flex(downF, bent, axisF) - 12f) < 0.1f, "Flex does not return the bend about the knuckle line (" + FefRaceModelBody.Flex(downF, bent, axisF) + ", want 12)");
            }, 0.1f);

            yield return Step("restpose: the rest-hand alignment runs at level 3 by default (wrist lane: level 0 left race hands cocked back at the wrist)", delegate ()
            {
                E(RaceModel.RestHandFix == 3, "RestHandFix default is " + RaceModel.RestHandFix + ", want 3");
            }, 0.1f);

            yield return Step("restpose: a body without a table warns once and gets no RestPose", delegate ()
            {
                // A prefab with no table must return null, record the warning in RestWarned, and
                // stay null on the second lookup.
                E(RaceModel.RestFor("FEF_Race_NoSuchBody_M") == null, "a missing table must return null");
                E(RaceModel.RestWarned.Contains("FEF_Race_NoSuchBody_M"), "no warning was logged for a body without a table");
                E(RaceModel.RestFor("FEF_Race_NoSuchBody_M") == null, "second lookup must still be null (cached, no second warning)");
            }, 0.1f);

            yield return Step("restpose: a table that only lives in the bundle is used, reload drops the cache, a body without any table makes the dev photo path refuse", delegate ()
            {
                // The hook is saved and restored in finally together with ForgetRest, so the
                // per-race steps reload tables from the real sources and not from this fake.
                Func<string, string> hook0 = RaceModel.RestBundleText;
                // Three newline-separated lines: two bone lists with ';' between "name x y z"
                // entries, then the lift 0.05.
                const string tbl = "Hips 0 0 1;Head 0 0 1.8\nHips 0 0 1;Head 0 0 1.7\n0.05\n";
                try
                {
                    // Clears cached tables first, so the lookup below has to go through the hook.
                    RaceModel.ForgetRest();
                    RaceModel.RestBundleText = pf => pf == "FEF_Race_BundleOnly_M" ? tbl : null;
                    string[] rest = RaceModel.RestFor("FEF_Race_BundleOnly_M");
                    E(rest != null && rest[2] == "0.05", "a table found only in the bundle was not loaded");
                    string src;
                    E(RaceModel.RestSource.TryGetValue("FEF_Race_BundleOnly_M", out src) && src == "bundle", "source of the bundle-only table is '" + (RaceModel.RestSource.ContainsKey("FEF_Race_BundleOnly_M") ? RaceModel.RestSource["FEF_Race_BundleOnly_M"] : "-") + "', expected bundle");
                    // The guard must stay quiet while the last lookup found a table.
                    E(RaceModel.NoTableFail() == null, "the photo guard fired although every body had a table");
                    // The hook now serves 0.07, but the cached 0.05 must persist until ForgetRest
                    // drops it.
                    RaceModel.RestBundleText = pf => pf == "FEF_Race_BundleOnly_M" ? tbl.Replace("0.05", "0.07") : null;
                    E(RaceModel.RestFor("FEF_Race_BundleOnly_M")[2] == "0.05", "the cached table changed without a reload");
                    RaceModel.ForgetRest();
                    E(RaceModel.RestFor("FEF_Race_BundleOnly_M")[2] == "0.07", "reload (ForgetRest) did not drop the cached table");
                    // This miss arms the photo guard, which must then name the missing prefab in
                    // its FAIL text.
                    E(RaceModel.RestFor("FEF_Race_NoTableAnywhere_M") == null, "a body with no table anywhere must return null");
                    E(RaceModel.NoTableFail() != null && RaceModel.NoTableFail().StartsWith("FAIL no rest table for FEF_Race_NoTableAnywhere_M"), "the dev photo path does not refuse a body without a table");
                    // Clears the armed guard by hand. A good lookup must then leave it disarmed,
                    // and the cached miss that follows must arm it again without a fresh load.
                    RaceModel.LastNoTable = null;
                    E(RaceModel.RestFor("FEF_Race_BundleOnly_M") != null, "good body lost its table");
                    E(RaceModel.NoTableFail() == null, "the guard stayed armed after a body with a table");
                    E(RaceModel.RestFor("FEF_Race_NoTableAnywhere_M") == null, "second visit of the no-table body returned a table");
                    E(RaceModel.NoTableFail() != null && RaceModel.NoTableFail().StartsWith("FAIL no rest table for FEF_Race_NoTableAnywhere_M"), "wear A, wear B, wear A again: the guard did not refuse on the cached miss");
                }
                finally
                {
                    RaceModel.RestBundleText = hook0;
                    RaceModel.ForgetRest();
                }
            }, 0.1f);

            // At most three races are dressed and measured; ToList takes a fixed snapshot of the
            // picks.
            CultureInfo ci = CultureInfo.InvariantCulture;
            foreach (KeyValuePair<string, int> p in picks.Take(3).ToList())
            {
                // Copied into locals so each step delegate captures this iteration's race and sex.
                string rc = p.Key;
                int sex = p.Value;
                yield return Step("restpose: " + rc + " body", delegate ()
                {
                    // Sets the vanilla model matching the prefab's sex before the race is worn,
                    // with 1.2 s to settle.
                    player.SetPlayerModel(sex);
                }, 1.2f);
                yield return Step("restpose: wear " + rc, delegate ()
                {
                    Race.Set(player, rc);
                }, 2.5f);
                yield return Step("restpose: " + rc + " bones at the table positions, Hips placed", delegate ()
                {
                    FefRaceModelBody rm = player.GetComponent<FefRaceModelBody>();
                    E(rm != null && rm.Shown, rc + " not shown: " + RaceModel.Problem);
                    float tr;
                    string tw;
                    int n;
                    float tz;
                    // RestCheck reports the worst bone's distance from its table position in cm
                    // and that bone's name, the number of worn clones and the Hips height. It
                    // returns false when no RestPose state exists.
                    E(rm.RestCheck(out tr, out tw, out n, out tz), rc + ": no RestPose state (table not applied): " + RaceModel.LastRest);
                    E(tr < 0.5f, rc + ": bone " + tw + " is " + tr.ToString("0.00", ci) + " cm off its table position");
                    // A Hips height outside 0.3..3 m means the body was placed wrongly even if the
                    // bones match their table.
                    E(tz > 0.3f && tz < 3f, rc + ": Hips at y " + tz.ToString("0.00", ci) + " m");
                    Log("  " + rc + ": worst bone " + tr.ToString("0.000", ci) + " cm, Hips y " + tz.ToString("0.00", ci) + " m, worn clones " + n);
                }, 0.3f);

                List<string> outArmour = new List<string>();
                // The dev-loop enumerator is stepped inline so its commands run inside this
                // coroutine between steps; its output lines are kept for the failure message.
                IEnumerator runArmour = FefDevLoop.Run(new List<string> { "clearinv", "equip ArmorBronzeChest", "settle 2" }, outArmour);
                while (runArmour.MoveNext())
                {
                    yield return runArmour.Current;
                }
                yield return Step("restpose: " + rc + " bronze chest sits on the body (posed top within -0.30..+0.22 m of the Head bone, bottom above the feet)", delegate ()
                {
                    FefRaceModelBody rm = player.GetComponent<FefRaceModelBody>();
                    float low, top, head;
                    string piece;
                    E(rm != null && rm.WornSpan("BronzeArmor.001", out low, out top, out head, out piece), rc + ": no worn BronzeArmor.001 clone after equip ArmorBronzeChest; dev output: " + string.Join(" | ", outArmour.Take(6)));
                    rm.WornSpan("BronzeArmor.001", out low, out top, out head, out piece);
                    Log("  " + rc + ": " + piece + " posed y " + low.ToString("0.00", ci) + ".." + top.ToString("0.00", ci) + " m, Head bone " + head.ToString("0.00", ci) + " m");
                    E(head > 0.3f, rc + ": Head bone at y " + head.ToString("0.00", ci));
                    // The posed top must lie within head-0.30..head+0.22 m. For example, with the
                    // Head bone at 1.60 m, a top at 1.85 m is 25 cm above it and fails.
                    E(top <= head + 0.22f, rc + ": the chest piece's top is " + ((top - head) * 100f).ToString("0", ci) + " cm above the Head bone (vanilla +12): the piece did not follow the moved bones");
                    E(top >= head - 0.3f, rc + ": the chest piece's top is " + ((head - top) * 100f).ToString("0", ci) + " cm below the Head bone: inside the body");
                    E(low > 0.05f, rc + ": the chest piece reaches y " + low.ToString("0.00", ci) + " m, below the feet");
                }, 0.2f);

                List<string> outShell = new List<string>();
                IEnumerator runShell = FefDevLoop.Run(new List<string> { "clearinv", "equip ArmorRagsChest", "equip ArmorRagsLegs", "settle 2" }, outShell);
                while (runShell.MoveNext())
                {
                    yield return runShell.Current;
                }
                yield return Step("restpose: " + rc + " rags (texture-only armour) show as a clothes shell on the body (posed top below the Head bone, bottom above the feet)", delegate ()
                {
                    FefRaceModelBody rm = player.GetComponent<FefRaceModelBody>();
                    // The shell check needs RaceModel.Shell on; otherwise the step fails before
                    // measuring.
                    E(RaceModel.Shell, "RaceModel.Shell is off (dev 'shell on')");
                    float low = 0f;
                    float top = 0f;
                    float head = 0f;
                    string shellName = "-";
                    // Either a skin shell or a worn FEF_Shell clone is accepted, whichever reports
                    // a span first.
                    E(rm != null && (rm.SkinSpan(out low, out top, out head, out shellName) || rm.WornSpan("FEF_Shell", out low, out top, out head, out shellName)), rc + ": no clothes shell (FEF_Skin or FEF_Shell) after equip ArmorRagsChest/Legs: " + RaceModel.LastShell + "; dev output: " + string.Join(" | ", outShell.Take(6)));
                    Log("  " + rc + ": " + shellName + " posed y " + low.ToString("0.00", ci) + ".." + top.ToString("0.00", ci) + " m, Head bone " + head.ToString("0.00", ci) + " m; " + RaceModel.LastShell);
                    // The shell gets a tighter top limit than the chest piece (+0.15 m) and a
                    // looser lower one (-0.45 m).
                    E(top <= head + 0.15f, rc + ": the shell's top is " + ((top - head) * 100f).ToString("0", ci) + " cm above the Head bone: it did not follow the moved bones");
                    E(top >= head - 0.45f, rc + ": the shell's top is " + ((head - top) * 100f).ToString("0", ci) + " cm below the Head bone: inside the body or missing the chest");
                    E(low > 0.02f, rc + ": the shell reaches y " + low.ToString("0.00", ci) + " m, below the feet");
                }, 0.2f);

                List<string> outChest = new List<string>();
                IEnumerator runChest = FefDevLoop.Run(new List<string> { "clearinv", "equip ArmorRagsChest", "settle 2" }, outChest);
                while (runChest.MoveNext())
                {
                    yield return runChest.Current;
                }
                yield return Step("restpose: " + rc + " chest piece only: the empty legs slot's default texture is not read as clothing (shell legs texture is none)", delegate ()
                {
                    E(RaceModel.ShellSkipEmpty, "RaceModel.ShellSkipEmpty is off (dev 'gearfit skipempty on')");
                    string skin = RaceModel.LastSkin ?? "";
                    // Takes the text after " under " (7 characters) up to the first ';'. With only
                    // a chest piece worn it must end in " + -", the empty legs entry. For
                    // instance, "rags_chest + -" passes and "rags_chest + trousers" fails.
                    int under = skin.IndexOf(" under ", StringComparison.Ordinal);
                    E(under >= 0, rc + ": no skin shell built for the chest-only set: " + RaceModel.LastShell);
                    string textures = skin.Substring(under + 7);
                    int semi = textures.IndexOf(';');
                    if (semi >= 0)
                    {
                        textures = textures.Substring(0, semi);
                    }
                    Log("  " + rc + ": chest-only shell textures: " + textures);
                    E(textures.EndsWith(" + -", StringComparison.Ordinal), rc + ": the shell reads a legs texture with only a chest piece worn (the empty default trousers): " + textures);
                }, 0.2f);

                List<string> outGrip = new List<string>();
                // Equips a polearm, settles, turns IK on, then runs grip and a 60-sample jitter
                // run. Their printed lines are parsed in the next step.
                IEnumerator runGrip = FefDevLoop.Run(new List<string> { "clearinv", "equip AtgeirIron", "settle 3", "ik on", "grip", "jitter 60" }, outGrip);
                while (runGrip.MoveNext())
                {
                    yield return runGrip.Current;
                }
                yield return Step("restpose: " + rc + " off-hand IK reaches the shaft, jitter bounded", delegate ()
                {
                    string palm = outGrip.FirstOrDefault(l => l.Contains("LEFT palm to the shaft line "));
                    E(palm != null && !palm.Contains("VANILLA body"), rc + ": the race body is not the drawn body after the equip (a vanilla body must never be measured as a race): " + (palm ?? string.Join(" | ", outGrip.Take(8))));
                    E(palm != null, rc + ": no grip PCA line; dev output: " + string.Join(" | ", outGrip.Take(8)));
                    int at = palm.IndexOf("LEFT palm to the shaft line ", StringComparison.Ordinal) + "LEFT palm to the shaft line ".Length;
                    float reach = float.Parse(palm.Substring(at, palm.IndexOf(" cm", at, StringComparison.Ordinal) - at), ci);
                    E(reach <= 7.9f, rc + ": left palm " + reach.ToString("0.0", ci) + " cm from the shaft (limit 7.9)");
                    string jitter = outGrip.FirstOrDefault(l => l.TrimStart().StartsWith("LeftHand ", StringComparison.Ordinal));
                    E(jitter != null, rc + ": jitter printed no LeftHand line");
                    // Columns 1 to 3 of the LeftHand line are parsed as metres and the largest is
                    // scaled to cm. For example, 0.01 0.03 0.02 gives a 3 cm jump, under the 8 cm
                    // limit.
                    string[] cols = jitter.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    float jump = Mathf.Max(float.Parse(cols[1], ci), float.Parse(cols[2], ci), float.Parse(cols[3], ci)) * 100f;
                    E(jump < 8f, rc + ": left-hand max jump " + jump.ToString("0.0", ci) + " cm");
                    Log("  " + rc + ": left palm to shaft " + reach.ToString("0.0", ci) + " cm, max jump " + jump.ToString("0.0", ci) + " cm");
                }, 0.2f);

                List<string> outClear = new List<string>();
                // Empties equipment and inventory so the next race starts undressed.
                IEnumerator runClear = FefDevLoop.Run(new List<string> { "unequip", "clearinv" }, outClear);
                while (runClear.MoveNext())
                {
                    yield return runClear.Current;
                }
            }
            yield return Step("restpose: restore", delegate ()
            {
                // Puts back the model index and race saved at the start, after every per-race step
                // has run.
                player.SetPlayerModel(model0);
                Race.Set(player, before);
            }, 1f);
            // Closes the shown-armour scope opened at the start of the run.
            shownArmour.Dispose();
        }
    }
}
