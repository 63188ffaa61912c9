/*
 * Defines a self-test scope that runs as one Unity coroutine. It alternates between two kinds of
 * work. Some blocks are dev-loop command batches that change fit settings, wear a race kit and
 * equip armour. Others are named steps whose assertions read back the resulting probes, static
 * summaries and a dump file. The settings persist between steps, so the order of the command
 * batches matters. Pure geometry checks build synthetic meshes and call the body helpers directly.
 * Memory and object counts are logged at the start and end, and an armour-show handle is held for
 * the whole scope.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Profiling;

namespace FairyRace
{
    // Test scope "stretchclamp": stretch clamp, seam weld, shell follow, coverage mask, body lining,
    // cover bridge and web, anchor mode, wing pieces, skirt hang scale and hard smooth.
    public static class FefSelfTest417
    {
        /// <summary>
        /// Reason code marking a vertex as hard in the why[] array; the hard-smooth step writes it
        /// through Hs and checks it after HardSmooth and HardTriForce.
        /// </summary>
        private const byte WhyHard = 6;
        /// <summary>
        /// Triangle level every triangle starts at in the hard-corner check; a triangle with a hard
        /// corner must end strictly below it.
        /// </summary>
        private const byte LevelArmour = 2;

        // A failed fact throws with its text; the caller reports it per step.
        private static void E(bool ok, string what)
        {
            // A passing fact returns without a side effect, so checks can be chained in any order
            // inside a step.
            if (!ok)
            {
                throw new Exception(what);
            }
        }

        /// <summary>
        /// Nothing runs until the caller calls MoveNext. The caller must drain the enumerator and
        /// re-yield each Current, so the commands advance inside the scope's own coroutine. The
        /// echo list is discarded.
        /// </summary>
        private static IEnumerator Cmds(params string[] cmds)
        {
            List<string> echo = new List<string>();
            IEnumerator run = FefDevLoop.Run(new List<string>(cmds), echo);
            while (run.MoveNext())
            {
                yield return run.Current;
            }
        }

        // Sums the "seam splits" counts of the last stretch block with the given tag.
        private static int Splits(string file, string tag)
        {
            string body = File.ReadAllText(file);
            // LastIndexOf picks the newest block with this tag. The header text is matched as a
            // prefix, so the tag is followed by whatever the dump wrote after it.
            int begin = body.LastIndexOf("== stretch " + tag, StringComparison.Ordinal);
            E(begin >= 0, "no stretch block " + tag);
            // Skipping one character means the remaining text no longer begins with "== stretch".
            // Element 0 of the split is therefore this block up to the next header, not an empty
            // string.
            string section = body.Substring(begin + 1).Split(new[] { "== stretch" }, StringSplitOptions.None)[0];
            int total = 0;
            // Each "seam splits" line contributes the first number after it. For example, "seam
            // splits: 3" and "seam splits 4" in one block give 7.
            foreach (Match m in Regex.Matches(section, "seam splits[^0-9]*(\\d+)"))
            {
                total += int.Parse(m.Groups[1].Value);
            }
            return total;
        }

        // Memory and Unity object counts around the scope.
        private static void MemLog(Action<string> Log, string tag)
        {
            // Every failure is caught and logged, so a memory reading can never throw out of the
            // scope.
            try
            {
                Process p = Process.GetCurrentProcess();
                long alloc = Profiler.GetTotalAllocatedMemoryLong();
                long reserved = Profiler.GetTotalReservedMemoryLong();
                long mono = Profiler.GetMonoUsedSizeLong();
                long priv = p.PrivateMemorySize64;
                long ws = p.WorkingSet64;
                // Counts cover every loaded object of each type, including inactive objects and
                // assets, not only objects in the scene.
                int meshes = Resources.FindObjectsOfTypeAll<Mesh>().Length;
                int tex = Resources.FindObjectsOfTypeAll<Texture2D>().Length;
                int rt = Resources.FindObjectsOfTypeAll<RenderTexture>().Length;
                int mats = Resources.FindObjectsOfTypeAll<Material>().Length;
                // The tag is cut to 60 characters. Byte counts are divided by 1048576 and printed
                // as whole MiB, so 157286400 bytes prints as 150.
                Log("[MEM] " + tag.Substring(0, Math.Min(60, tag.Length)) + " | alloc "
                    + (alloc / 1048576f).ToString("0") + " reserved " + (reserved / 1048576f).ToString("0")
                    + " mono " + (mono / 1048576f).ToString("0") + " private " + (priv / 1048576f).ToString("0")
                    + " ws " + (ws / 1048576f).ToString("0")
                    + " | mesh " + meshes + " tex2d " + tex + " rt " + rt + " mat " + mats);
            }
            catch (Exception ex)
            {
                Log("[MEM] failed " + ex.Message);
            }
        }

        [FefScope("stretchclamp", "v417", new string[0], Doc =
            "gear fit r30: stretch clamp on a synthetic grid (no edge over the ratio, identity when nothing stretched) and the carry seam weld (weld on: no exact-duplicate vertex apart, Goliath_m iron)")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step0, Action<string> Log, string filter)
        {
            // Every step below goes through this local alias of the caller's step function.
            FefSelfTest120.StepFn Step = Step0;

            MemLog(Log, "scope start");
// This handle stays open for the whole scope and is disposed only after the last unequip near the
// end.
System.IDisposable shownArmour = FefArmourHideTest.Shown();

            // a 12x12 grid with one vertex pushed out of plane must come back under the ratio,
            // and a grid that did not move at all must not move
            yield return Step("stretchclamp: synthetic grid, one vertex pushed 10 edges is eased under the ratio; unmoved grid is identity", () =>
            {
                // The grid has 12x12 vertices spaced 0.01 apart in the z = 0 plane. Each of the
                // 121 cells becomes two triangles, giving 242 triangles and 726 indices.
                int n = 12;
                Vector3[] orig = new Vector3[n * n];
                List<int> idx = new List<int>();
                for (int row = 0; row < n; row++)
                {
                    for (int col = 0; col < n; col++)
                    {
                        orig[row * n + col] = new Vector3(col * 0.01f, row * 0.01f, 0f);
                    }
                }
                for (int row = 0; row + 1 < n; row++)
                {
                    for (int col = 0; col + 1 < n; col++)
                    {
                        int a = row * n + col;
                        idx.AddRange(new[] { a, a + 1, a + n, a + 1, a + n + 1, a + n });
                    }
                }
                Vector3[] moved = (Vector3[])orig.Clone();
                // The identity check runs before On is forced, under whatever clamp setting is
                // current. It passes a fresh clone, so moved stays untouched for the second call.
                int fixedCount = FefStretchClamp.Relax(orig, (Vector3[])orig.Clone(), idx.ToArray(), "id", null, null);
                E(fixedCount == 0, "identity grid moved " + fixedCount + " vertices");
                bool old = FefStretchClamp.On;
                // The previous value is kept in old and restored before any assertion can throw. A
                // failed check therefore never leaves the clamp switched on.
                FefStretchClamp.On = true;
                // Vertex 65 (row 5, column 5) rises 0.1, which is ten edge lengths. A side edge to
                // it goes from 0.01 to about 0.1005, a ratio of roughly 10. A diagonal goes from
                // 0.0141 to about 0.101, roughly 7.1. After Relax, all of these must be within
                // 2.2.
                moved[5 * n + 5] += new Vector3(0f, 0f, 0.1f);
                int steps = FefStretchClamp.Relax(orig, moved, idx.ToArray(), "grid", null, null);
                Log("  " + FefStretchClamp.Last);
                float worst = 0f;
                // Each edge of each triangle is measured as moved length over original length.
                // Degenerate edges under 1e-6 are skipped to avoid dividing by zero.
                for (int k = 0; k < idx.Count; k += 3)
                {
                    for (int e = 0; e < 3; e++)
                    {
                        int a = idx[k + e];
                        int b = idx[k + (e + 1) % 3];
                        float edge = (orig[a] - orig[b]).magnitude;
                        if (edge > 1e-6f)
                        {
                            worst = Mathf.Max(worst, (moved[a] - moved[b]).magnitude / edge);
                        }
                    }
                }
                FefStretchClamp.On = old;
                E(steps > 0, "nothing eased");
                E(worst <= 2.2f, "worst edge ratio after the clamp " + worst.ToString("0.00"));
            }, 0.5f);

            // anchor mode on a synthetic ring body with a strap island and a hanging flap
            yield return Step("stretchclamp: anchor mode, synthetic: strap island and hanging flap move rigidly (edge ratio 1), mail body keeps its push", () =>
            {
                // The ring body has 10 rings of 24 points on the unit circle, 0.1 apart in y. That
                // gives vertices 0 to 239 with distance value 2 and 432 triangles, with the seam
                // closed by wrapping s2 = (s+1) % grid.
                int grid = 24;
                int rings = 10;
                List<Vector3> pts = new List<Vector3>();
                List<int> idx = new List<int>();
                List<float> dist = new List<float>();
                for (int ring = 0; ring < rings; ring++)
                {
                    for (int s = 0; s < grid; s++)
                    {
                        float ang = s * 2f * Mathf.PI / grid;
                        pts.Add(new Vector3(Mathf.Cos(ang), ring * 0.1f, Mathf.Sin(ang)));
                        dist.Add(2f);
                    }
                }
                for (int ring = 0; ring + 1 < rings; ring++)
                {
                    for (int s = 0; s < grid; s++)
                    {
                        int s2 = (s + 1) % grid;
                        int a = ring * grid + s;
                        int b = ring * grid + s2;
                        idx.AddRange(new[] { a, b, a + grid, b, b + grid, a + grid });
                    }
                }
                // The strap island takes indices 240 to 251: 4x3 points just outside the rings at
                // x 1.15 to 1.30, each with distance value 15, and 12 triangles. The name marks
                // the first index after the body.
                int stripCorners = pts.Count;
                for (int cu = 0; cu < 4; cu++)
                {
                    for (int cv = 0; cv < 3; cv++)
                    {
                        pts.Add(new Vector3(1.15f + 0.05f * cu, 0.45f + 0.03f * cv, 0.1f * cv));
                        dist.Add(15f);
                    }
                }
                for (int cu = 0; cu + 1 < 4; cu++)
                {
                    for (int cv = 0; cv + 1 < 3; cv++)
                    {
                        int a = stripCorners + cu * 3 + cv;
                        idx.AddRange(new[] { a, a + 1, a + 3, a + 1, a + 4, a + 3 });
                    }
                }
                // The hanging flap takes indices 252 to 260: 3x3 points near z = 1.1, each with
                // distance value 8, and 8 triangles. None of its triangles share a vertex with the
                // body or the strap.
                int flapCorners = pts.Count;
                for (int cu = 0; cu < 3; cu++)
                {
                    for (int cv = 0; cv < 3; cv++)
                    {
                        pts.Add(new Vector3(0f, 0.3f + 0.02f * cu, 1.1f + 0.02f * cv));
                        dist.Add(8f);
                    }
                }
                for (int cu = 0; cu + 1 < 3; cu++)
                {
                    for (int cv = 0; cv + 1 < 3; cv++)
                    {
                        int a = flapCorners + cu * 3 + cv;
                        idx.AddRange(new[] { a, a + 1, a + 3, a + 1, a + 4, a + 3 });
                    }
                }
                Vector3[] orig = pts.ToArray();
                Vector3[] moved = (Vector3[])orig.Clone();
                Vector3[] work = (Vector3[])orig.Clone();
                // Ring vertices get pushed out by half their xz offset, which is 0.5 at radius 1.
                // The strap and flap get 1.5 times their offset, about 1.65 to 1.95. That lets the
                // checks tell a vertex's own push apart from a move taken from elsewhere.
                for (int i = 0; i < stripCorners; i++)
                {
                    work[i] = orig[i] + new Vector3(orig[i].x, 0f, orig[i].z) * 0.5f;
                }
                for (int i = stripCorners; i < orig.Length; i++)
                {
                    work[i] = orig[i] + new Vector3(orig[i].x, 0f, orig[i].z) * 1.5f;
                }
                // The layout is computed on an unmoved copy, with 6 and 3 as the two thresholds.
                // The test expects the 240 ring vertices, all at distance 2, to form one body
                // component. It expects the other 21 vertices, at distances 15 and 8, to be
                // counted as hanging.
                FefRaceModelBody.GfAnchorPlan plan = FefRaceModelBody.GfAnchorLayout(orig, moved, idx.ToArray(), dist.ToArray(), 6f, 3f);
                E(plan.BodyComps == 1, "mail body components " + plan.BodyComps + " (want 1): " + plan.Text);
                E(plan.HangVerts == orig.Length - stripCorners, "hanging vertices " + plan.HangVerts + " (want " + (orig.Length - stripCorners) + ")");
                // GfAnchorMove rewrites work in place. The value it returns is checked as the
                // groups' worst edge-ratio deviation.
                float dev = FefRaceModelBody.GfAnchorMove(plan, orig, idx.ToArray(), work, null, null);
                Log("  " + plan.Text + "; rigid edge deviation " + dev.ToString("0.00000"));
                E(dev < 0.001f, "rigid group edge ratio off by " + dev.ToString("0.0000"));
                for (int i = 0; i < stripCorners; i++)
                {
                    // 0.4 sits below the 0.5 push, so a ring vertex passes only if it keeps most
                    // of its own displacement.
                    E((work[i] - orig[i]).magnitude > 0.4f, "mail body vertex " + i + " lost its push");
                }
                Vector3 flapShift = work[stripCorners] - orig[stripCorners];
                for (int i = stripCorners; i < orig.Length; i++)
                {
                    float hangMove = (work[i] - orig[i]).magnitude;
                    // 0.7 is well under the 1.65 or more that a hanging vertex was pushed, so this
                    // passes only if its own push was replaced.
                    E(hangMove < 0.7f, "hanging vertex " + i + " moved " + hangMove.ToString("0.00") + " (its own hang, not its anchor)");
                }
                // Indices 241 to 251 are the strap island. Each must share the displacement of
                // vertex 240 to within 0.0001, which means the strap moved as one rigid
                // translation.
                for (int i = stripCorners + 1; i < flapCorners; i++)
                {
                    E((work[i] - orig[i] - flapShift).magnitude < 0.0001f, "flap vertex " + i + " did not move with its flap");
                }
            }, 0.5f);

            // ring coverage helper alone: full ring, half ring, short arc, too few points
            yield return Step("stretchclamp: ring coverage helper: full circle ~360 deg, half circle ~180, short arc small, too few points 0", () =>
            {
                // The multiplier converts radians to degrees. Sixty angles from -PI to just under
                // PI must cover more than 340 degrees.
                float full = FefRaceModelBody.GfRingCover(Angles(-Mathf.PI, 3.0473452f, 60)) * 57.29578f;
                // Sixty points from 0 to PI, about 3.05 degrees apart, must read between 175 and
                // 185 degrees.
                float half = FefRaceModelBody.GfRingCover(Angles(0f, Mathf.PI, 60)) * 57.29578f;
                // Twenty points spanning 1 radian, about 57.3 degrees, must stay under 60.
                float arc = FefRaceModelBody.GfRingCover(Angles(0f, 1f, 20)) * 57.29578f;
                Log("  coverage full " + full.ToString("0") + ", half " + half.ToString("0") + ", short " + arc.ToString("0"));
                E(full > 340f, "full ring coverage " + full);
                E(half > 175f && half < 185f, "half ring coverage " + half);
                E(arc < 60f, "short arc coverage " + arc);
                // Two points count as too few and must give exactly 0.
                E(FefRaceModelBody.GfRingCover(new List<float> { 0f, 1f }) == 0f, "two points must give 0");
            }, 0.5f);

            // seam weld off vs on on Goliath_m iron
            string file;
            try
            {
                // The dump lives in the temp cache with forward slashes. If that path cannot be
                // created, the fixed fallback path is used instead.
                string temp = Application.temporaryCachePath.Replace('\\', '/');
                Directory.CreateDirectory(temp);
                file = temp + "/st417.txt";
            }
            catch
            {
                file = "C:/fefdump/st417.txt";
            }
            try
            {
                // Errors from clearing an old dump are ignored. Splits reads only the last block
                // for each tag in any case.
                File.Delete(file);
            }
            catch
            {
            }

            // Weld is switched off before the kit is worn, so this first fit runs with duplicate
            // vertices left apart. The stretch dump is then appended under the off tag.
            IEnumerator run = Cmds("gearfit weld off", "clearinv", "wear Goliath m", "settle 3", "equip ArmorIronChest", "equip ArmorIronLegs", "settle 4", "gearfit stretch " + file + " off_Goliath_m");
            while (run.MoveNext())
            {
                yield return run.Current;
            }
            // Unequipping and equipping again makes the fit rerun under weld on. The second dump
            // block carries the on tag.
            run = Cmds("gearfit weld on", "unequip", "equip ArmorIronChest", "equip ArmorIronLegs", "settle 4", "gearfit stretch " + file + " on_Goliath_m");
            while (run.MoveNext())
            {
                yield return run.Current;
            }
            yield return Step("stretchclamp: seam weld on: no duplicate vertices of one position apart (Goliath_m iron)", () =>
            {
                int off = Splits(file, "off_Goliath_m");
                int on = Splits(file, "on_Goliath_m");
                Log("  seam splits weld off " + off + " weld on " + on);
                // Only the weld-on count is asserted. The weld-off count is logged as the
                // comparison.
                E(on == 0, "weld on leaves " + on + " duplicate-vertex splits (weld off " + off + ")");
            }, 0.5f);

            // shell follow off vs on on Orc_m iron
            run = Cmds("gearsqueeze on", "gearfit shellfollow off", "clearinv", "wear Orc m", "settle 3", "equip ArmorIronChest", "equip ArmorIronLegs", "settle 4");
            while (run.MoveNext())
            {
                yield return run.Current;
            }
            float offWorst = -1f;
            FefRaceModelBody offBody = player.GetComponent<FefRaceModelBody>();
            // offWorst stays -1 when there is no body component or the probe reports nothing. The
            // last check in the next step then fails.
            if (offBody != null && offBody.ShellFollowProbe(out _, out float probeWorst, out _))
            {
                offWorst = probeWorst;
            }
            // The worst gap is multiplied by 100 for the log, so 0.0012 prints as 0.12.
            Log("  shellfollow off: worst " + (offWorst * 100f).ToString("0.00") + " (bind cm) " + RaceModel.LastShellFollow);
            run = Cmds("gearfit shellfollow on", "unequip", "settle 1", "equip ArmorIronChest", "equip ArmorIronLegs", "settle 4");
            while (run.MoveNext())
            {
                yield return run.Current;
            }
            yield return Step("stretchclamp: shell follow: the body paint moves with the squeezed skin (Orc_m iron: worst gap under 0.1 mm, some vertices moved; follow off leaves it behind)", () =>
            {
                FefRaceModelBody body = player.GetComponent<FefRaceModelBody>();
                E(body != null, "no race body component");
                E(body.ShellFollowProbe(out int n, out float worst, out string text), "no bound paint: " + text);
                Log("  shellfollow on: " + n + " paint vertices, worst " + (worst * 100f).ToString("0.000") + "; " + text);
                E(n > 0, "no paint vertices bound");
                // 0.0001 prints as 0.01 in the log's units. The body paint must sit on its
                // followed spot at least that closely.
                E(worst < 0.0001f, "paint off its followed spot by " + (worst * 100f).ToString("0.00") + " (follow on)");
                // A summary of "followed: 0/..." means the follow pass ran but moved no vertex,
                // and that counts as a failure.
                E(text.StartsWith("followed:") && !text.StartsWith("followed: 0/"), "follow moved nothing: " + text);
                // This check guards the comparison itself: if follow off no longer leaves a gap
                // over 0.0005, the on/off contrast proves nothing.
                E(offWorst > 0.0005f, "with follow off the paint was not behind the squeezed skin (worst " + offWorst + "): the test no longer shows the r32 case");
            }, 0.5f);

            // coverage mask off vs on on Goliath_m iron
            int offTris = -1;
            // offN and offTris stay -1 when no body component is found. Both the cover and lining
            // checks then fail.
            int offN = -1;
            run = Cmds("gearfit cover off", "clearinv", "wear Goliath m", "settle 3", "equip ArmorIronChest", "equip ArmorIronLegs", "settle 4");
            while (run.MoveNext())
            {
                yield return run.Current;
            }
            FefRaceModelBody body0 = player.GetComponent<FefRaceModelBody>();
            if (body0 != null)
            {
                // CoverProbe returns the number of hidden race vertices. Its first out value is
                // the number of body triangles drawn, and it also writes a summary.
                offN = body0.CoverProbe(out offTris, out string offText);
                Log("  cover off: " + offN + " hidden, " + offTris + " body triangles drawn; " + offText);
            }
            // Bridge is turned off here so this step measures the coverage mask alone.
            // Re-equipping refits under cover on.
            run = Cmds("gearfit cover on", "gearfit cover bridge off", "unequip", "settle 1", "equip ArmorIronChest", "equip ArmorIronLegs", "settle 4");
            while (run.MoveNext())
            {
                yield return run.Current;
            }
            yield return Step("stretchclamp: coverage mask: unpainted skin standing outside the iron chest is not drawn, no paint triangle hidden (Goliath_m; cover off hides none)", () =>
            {
                FefRaceModelBody body = player.GetComponent<FefRaceModelBody>();
                E(body != null, "no race body component");
                int n = body.CoverProbe(out int tris, out string text);
                Log("  cover on: " + n + " hidden, " + tris + " body triangles drawn; " + text);
                E(offN == 0, "cover off still hides " + offN + " vertices");
                E(n > 50, "cover on hides only " + n + " race vertices: " + text);
                E(tris < offTris, "cover on draws " + tris + " body triangles, cover off " + offTris);
                // The summary must report zero paint triangles hidden. The test looks for " 0/"
                // together with the "paint triangles hidden" phrase.
                E(text.Contains(" 0/") && text.Contains("paint triangles hidden"), "paint keep: paint triangles were hidden: " + text);
            }, 0.5f);

            // body lining on vs off
            run = Cmds("gearfit lining on", "settle 1");
            while (run.MoveNext())
            {
                yield return run.Current;
            }
            yield return Step("stretchclamp: body lining: inward copy drawn, every body triangle, follows the squeezed skin (Goliath_m iron, cover on); lining off hides it", () =>
            {
                FefRaceModelBody body = player.GetComponent<FefRaceModelBody>();
                E(body != null, "no race body component");
                bool drawn = body.LiningProbe(out int tris, out float gap, out string text);
                Log("  lining on: drawn " + drawn + ", " + tris + " triangles, gap " + gap + "; " + text);
                E(drawn, "lining not drawn: " + text);
                // The full triangle count from the cover-off fit is the reference. The lining must
                // reach it even though cover on draws fewer body triangles.
                E(tris >= offTris && offTris > 0, "lining has " + tris + " triangles, the body " + offTris + " (all must be lined)");
                // The gap must be non-negative and under 1e-5, so a negative error value also
                // fails.
                E(gap >= 0f && gap < 0.00001f, "lining off the squeezed race vertices by " + gap);
            }, 0.5f);
            run = Cmds("gearfit lining off", "settle 1");
            while (run.MoveNext())
            {
                yield return run.Current;
            }
            yield return Step("stretchclamp: body lining off: not drawn", () =>
            {
                FefRaceModelBody body = player.GetComponent<FefRaceModelBody>();
                E(body != null, "no race body component");
                // The probe's return value is whether the lining is drawn, and only its summary is
                // kept for the message.
                E(!body.LiningProbe(out _, out _, out string text), "lining still drawn with lining off: " + text);
            }, 0.5f);

            // cover pass inward on Goliath_m iron
            run = Cmds("gearfit lining on", "gearfit cover bridge off", "gearfit cover passinward on", "unequip", "settle 1", "equip ArmorIronChest", "equip ArmorIronLegs", "settle 4");
            while (run.MoveNext())
            {
                yield return run.Current;
            }
            yield return Step("stretchclamp: cover pass inward: some coverage rays pass an inward face to an outward one (Goliath_m iron)", () =>
            {
                string summary = RaceModel.LastCover;
                Log("  " + summary);
                // The count is read from the "(N passed to an outward face behind)" phrase. A
                // missing phrase fails, and so does N = 0.
                Match pass = Regex.Match(summary, @"\(([0-9]+) passed to an outward face behind\)");
                E(pass.Success, "no pass-inward count in: " + summary);
                E(int.Parse(pass.Groups[1].Value) > 0, "pass inward passed no ray: " + summary);
            }, 0.5f);

            // tail rest on Windkin_m bronze
            run = Cmds("gearfit tailrest on", "clearinv", "wear Windkin m", "settle 3", "equip ArmorBronzeChest", "equip ArmorBronzeLegs", "settle 4");
            while (run.MoveNext())
            {
                yield return run.Current;
            }
            yield return Step("stretchclamp: tail rest: Windkin_m bronze chest + legs, the paint finds no tail", () =>
            {
                string p = RaceModel.LastSpeckle;
                Log("  " + p);
                // The paint summary for this fit must contain "tail guard: no tail".
                E(p.Contains("tail guard: no tail"), "tail guard found a tail on Windkin_m: " + p);
            }, 0.5f);

            // cover bridge on vs off on Dwarf_f wolf
            run = Cmds("gearfit cover bridge on", "clearinv", "wear Dwarf f", "settle 3", "equip ArmorWolfChest", "equip ArmorWolfLegs", "settle 4");
            while (run.MoveNext())
            {
                yield return run.Current;
            }
            // The bridge-on summary is captured now, before the next batch refits and overwrites
            // LastCover.
            string brOn = RaceModel.LastCover;
            run = Cmds("gearfit cover bridge off", "unequip", "settle 1", "equip ArmorWolfChest", "equip ArmorWolfLegs", "settle 4");
            while (run.MoveNext())
            {
                yield return run.Current;
            }
            yield return Step("stretchclamp: cover bridge: Dwarf_f wolf hides painted vertices spanning both legs; bridge off hides none", () =>
            {
                string brOff = RaceModel.LastCover;
                Log("  on: " + brOn + "; off: " + brOff);
                Match on = Regex.Match(brOn, @"([0-9]+) painted vertices spanning both legs hidden");
                E(on.Success && int.Parse(on.Groups[1].Value) > 10, "bridge on hid too few: " + brOn);
                // The leading space in the expected text stops counts such as 10 or 20 from
                // matching " 0 painted".
                E(brOff.Contains(" 0 painted vertices spanning both legs hidden"), "bridge off still hid: " + brOff);
            }, 0.5f);

            // cover web on vs off on Dwarf_f wolf, then on Goliath_m wolf
            bool webDefault = RaceModel.CoverWeb;
            run = Cmds("gearfit cover web on", "unequip", "settle 1", "equip ArmorWolfChest", "equip ArmorWolfLegs", "settle 4");
            while (run.MoveNext())
            {
                yield return run.Current;
            }
            string webOn = RaceModel.LastCoverWeb;
            FefRaceModelBody dwfBody = player != null ? player.GetComponent<FefRaceModelBody>() : null;
            int trisOn = 0;
            string coverText;
            if (dwfBody != null)
            {
                // Only the drawn-triangle count is kept; the hidden-vertex count this returns is
                // discarded.
                dwfBody.CoverProbe(out trisOn, out coverText);
            }
            run = Cmds("gearfit cover web off", "unequip", "settle 1", "equip ArmorWolfChest", "equip ArmorWolfLegs", "settle 4");
            while (run.MoveNext())
            {
                yield return run.Current;
            }
            string webOff = RaceModel.LastCoverWeb;
            int trisOff = 0;
            if (dwfBody != null)
            {
                // If no body component was found, both counts stay 0 and the fewer-triangles check
                // fails.
                dwfBody.CoverProbe(out trisOff, out coverText);
            }
            // The Goliath_m fit runs with web on, to check that its crotch is not taken as a
            // leg-to-leg web.
            run = Cmds("gearfit cover web on", "clearinv", "wear Goliath m", "settle 3", "equip ArmorWolfChest", "equip ArmorWolfLegs", "settle 4");
            while (run.MoveNext())
            {
                yield return run.Current;
            }
            string webGol = RaceModel.LastCoverWeb;
            yield return Step("stretchclamp: cover web: Dwarf_f wolf hides the leg-to-leg web and its paint; web off hides none; Goliath_m wolf crotch is not a web", () =>
            {
                Log("  Dwarf_f on: " + webOn + " (body tris " + trisOn + "); off: '" + webOff + "' (body tris " + trisOff + "); Goliath_m on: " + webGol);
                // The hidden count must appear at the very start of the web summary and be at
                // least 10.
                Match hid = Regex.Match(webOn, @"^([0-9]+) web triangles hidden");
                E(hid.Success && int.Parse(hid.Groups[1].Value) >= 10, "web on hid too few on Dwarf_f: " + webOn);
                Match paint = Regex.Match(webOn, @"([0-9]+) paint triangles on the web");
                E(paint.Success && int.Parse(paint.Groups[1].Value) > 0, "no paint triangle cut on the web: " + webOn);
                E(trisOn < trisOff, "body did not draw fewer triangles with the web on: " + trisOn + " vs " + trisOff);
                // With web off, the summary passes if it has no hidden phrase at all or starts
                // with a zero count.
                E(!webOff.Contains("web triangles hidden") || webOff.StartsWith("0 web"), "web off still hid: " + webOff);
                E(webGol.StartsWith("0 web triangles hidden"), "Goliath_m crotch taken as a web: " + webGol);
            }, 0.5f);
            run = Cmds("gearfit cover web " + (webDefault ? "on" : "off"));
            while (run.MoveNext())
            {
                yield return run.Current;
            }

            // restore the shipped defaults so the next scope's order does not depend on this one
            run = Cmds("gearfit weld on", "gearfit cover on", "gearfit cover paintkeep on", "gearfit cover bridge off", "gearfit cover passinward on", "gearfit paintgrow 0", "gearfit tailrest on", "gearfit shellfollow on", "gearfit lining on", "unequip", "clearinv");
            while (run.MoveNext())
            {
                yield return run.Current;
            }

            // anchor mode on the Goliath_m iron chest
            run = Cmds("gearfit on", "gearfit anchor on", "clearinv", "wear Goliath m", "settle 3", "equip ArmorIronChest", "settle 4");
            while (run.MoveNext())
            {
                yield return run.Current;
            }
            yield return Step("stretchclamp: anchor mode on Goliath_m iron chest: mail body not buried (chest gap p5 >= 0 cm), rigid groups keep their shape (edge ratio 1)", () =>
            {
                Log("  " + RaceModel.LastAnchor);
                // A negative island deviation is taken to mean anchor mode never ran on the worn
                // piece.
                E(RaceModel.LastAnchorIslandEdgeDev >= 0f, "anchor mode did not run on the worn chest piece");
                E(RaceModel.LastAnchorScaleMismatch == 0, "GFANCHOR SCALE MISMATCH on " + RaceModel.LastAnchorScaleMismatch + " rigid groups");
                E(RaceModel.LastAnchorIslandEdgeDev < 0.001f, "rigid group edge ratio off by " + RaceModel.LastAnchorIslandEdgeDev.ToString("0.0000"));
                E(RaceModel.LastAnchorRingGroups >= 1, "no encircling group (forearm wrap / pauldron ring) was found on the Goliath iron chest");
                E(RaceModel.LastAnchorRingInside == 0, "GFANCHOR RING INSIDE on " + RaceModel.LastAnchorRingInside + " encircling groups (world radius over 1 cm inside the race surface)");
                E(RaceModel.LastAnchorRingFloat == 0, "GFANCHOR RING FLOAT on " + RaceModel.LastAnchorRingFloat + " encircling groups (world radius over 4 cm outside the race surface)");
                // Find returns null when no LastGear line contains " chest (n ". The next check
                // turns that into a failure message instead of a null error.
                string gapLine = RaceModel.LastGear.Find(l => l.Contains(" chest (n "));
                E(gapLine != null, "no chest gap line in LastGear");
                Match gap = Regex.Match(gapLine, @"after (-?[0-9.]+)/");
                E(gap.Success, "cannot read the chest gap: " + gapLine);
                // The invariant culture makes a dot decimal parse the same on every locale. For
                // example, "after 0.35/..." gives 0.35 cm.
                float p5 = float.Parse(gap.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                E(p5 >= 0f, "mail body buried: chest gap p5 " + p5 + " cm (" + gapLine + ")");
            }, 0.5f);
            // Anchor and gear fit are switched back off before the wing checks.
            run = Cmds("gearfit anchor off", "gearfit off", "unequip");
            while (run.MoveNext())
            {
                yield return run.Current;
            }

            yield return Step("armourfix3: IsWingPiece: Fairy_WingSet, Owlkin_Wings, Owlkin_WingsFold are wings; Fairy_Body, Orc_Body are not",
                () =>
            {
                E(RaceModel.IsWingPiece("Fairy_WingSet") && RaceModel.IsWingPiece("Owlkin_Wings") && RaceModel.IsWingPiece("Owlkin_WingsFold"), "a wing piece name is not recognised");
                // null must also count as not a wing.
                E(!RaceModel.IsWingPiece("Fairy_Body") && !RaceModel.IsWingPiece("Orc_Body") && !RaceModel.IsWingPiece(null), "a body name counts as a wing piece");
            }, 0.1f);
            // with a padded chest the race body renderer must be the body, not the wing set
            foreach (string kit in new[] { "Fairy f", "Fairy m" })
            {
                // Each kit is worn fresh, with only the padded cuirass, before its check.
                run = Cmds("clearinv", "wear " + kit, "settle 3", "equip ArmorPaddedCuirass", "settle 4");
                while (run.MoveNext())
                {
                    yield return run.Current;
                }
                yield return Step("armourfix3: " + kit + " padded chest: the race body renderer is the body, not the wing set",
                    () =>
                {
                    FefRaceModelBody b = player.GetComponent<FefRaceModelBody>();
                    E(b != null, "no race body on the player");
                    // The renderer picked as the race body must be non-null and its name must not
                    // pass IsWingPiece.
                    SkinnedMeshRenderer bodyR = b.RaceBodyRenderer();
                    E(bodyR != null && !RaceModel.IsWingPiece(bodyR.name), "RaceBodyRenderer = " + (bodyR == null ? "null" : bodyR.name));
                }, 0.5f);
            }

            // the skirt hang scale follows the race thigh size
            string[] sizes = new[] { "Kobold m", "Kobold f", "HalfElf f" };
            // The foreach variable is fresh in each iteration under C# 5 and later, so each step's
            // lambda logs and tests its own size.
            foreach (string sz in sizes)
            {
                run = Cmds("clearinv", "wear " + sz, "settle 3", "equip ArmorIronChest", "equip ArmorIronLegs", "settle 4");
                while (run.MoveNext())
                {
                    yield return run.Current;
                }
                yield return Step("armourfix3: " + sz + " iron: skirt hang scale " + (sz.StartsWith("Kobold") ? "under 0.9 (short thighs)" : "over 0.9 (normal-size race)"),
                    () =>
                {
                    // LastSkirtScale is static and holds the value from the fit just run, so it
                    // must be read before another kit is equipped.
                    Log("  " + sz + " LastSkirtScale " + FefRaceModelBody.LastSkirtScale);
                    if (sz.StartsWith("Kobold"))
                    {
                        E(FefRaceModelBody.LastSkirtScale < 0.9f, "Kobold skirt scale " + FefRaceModelBody.LastSkirtScale);
                    }
                    else
                    {
                        E(FefRaceModelBody.LastSkirtScale > 0.9f, "normal race skirt scale " + FefRaceModelBody.LastSkirtScale);
                    }
                }, 0.1f);
            }

            // hard smooth and the hard-corner triangle rule on a synthetic 24x24 grid: a 12x12 blob of
            // hard vertices with one paint hole inside, plus one lone hard vertex away from the blob
            yield return Step("hardsmooth: synthetic grid, lone hard vertex goes to armour, paint hole inside the blob goes to hard, blob and bare border stay; a triangle with a hard corner is returned to the body", () =>
            {
                // The grid has 24x24 vertices spaced 0.01 apart, giving 576 vertices and 1058
                // triangles. The ok, isl, reach and why arrays are indexed per vertex as y * 24 +
                // x.
                int n = 24;
                Vector3[] orig = new Vector3[n * n];
                List<int> idx = new List<int>();
                bool[] ok = new bool[n * n];
                int[] isl = new int[n * n];
                int[] reach = new int[n * n];
                byte[] why = new byte[n * n];

                // Hs marks one vertex hard: not ok, island -1 and the hard reason code.
                void Hs(int x, int y)
                {
                    int i = y * n + x;
                    ok[i] = false;
                    isl[i] = -1;
                    why[i] = WhyHard;
                }

                for (int row = 0; row < n; row++)
                {
                    for (int col = 0; col < n; col++)
                    {
                        orig[row * n + col] = new Vector3(col * 0.01f, row * 0.01f, 0f);
                    }
                }
                for (int row = 0; row + 1 < n; row++)
                {
                    for (int col = 0; col + 1 < n; col++)
                    {
                        int a = row * n + col;
                        idx.AddRange(new[] { a, a + 1, a + n, a + 1, a + n + 1, a + n });
                    }
                }
                // Every vertex starts ok on island 0 with reach 0. why already starts at 0 from
                // its allocation.
                for (int i = 0; i < n * n; i++)
                {
                    reach[i] = 0;
                    isl[i] = 0;
                    ok[i] = true;
                }
                // This fills the blob of 144 vertices from x and y 6 to 17.
                for (int y = 6; y <= 17; y++)
                {
                    for (int x = 6; x <= 17; x++)
                    {
                        Hs(x, y);
                    }
                }
                int holeIdx = 11 * n + 11;
                // Vertex (11,11) is put back to its starting state as the paint hole, leaving 143
                // hard vertices in the blob.
                ok[holeIdx] = true;
                isl[holeIdx] = 0;
                why[holeIdx] = 0;
                Hs(2, 2);
                // The counts are 576 - 143 - 1 = 432 ok vertices and 143 + 1 = 144 hard vertices.
                // HardSmooth receives both by ref.
                int legNow = 0;
                for (int i = 0; i < n * n; i++)
                {
                    if (ok[i])
                    {
                        legNow++;
                    }
                }
                int hardNow = 0;
                for (int i = 0; i < n * n; i++)
                {
                    if (why[i] == WhyHard)
                    {
                        hardNow++;
                    }
                }
                string text = FefRaceModelBody.HardSmooth(orig, idx.ToArray(), ok, isl, reach, why, 5000f, 3, 0.01f, ref legNow, ref hardNow);
                Log("  " + text);
                // The lone vertex at (2,2) must end ok with its reason cleared.
                E(ok[2 * n + 2] && why[2 * n + 2] == 0, "the lone hard vertex stayed hard");
                E(!ok[holeIdx] && why[holeIdx] == WhyHard, "the paint hole inside the blob stayed painted");
                // These indices are (x 7, y 11), (x 11, y 7) and (x 16, y 16), all inside the
                // blob.
                E(!ok[11 * n + 7] && !ok[7 * n + 11] && !ok[16 * n + 16], "the blob lost interior vertices");
                // These indices are (x 20, y 1) and (x 1, y 20), both far from the blob and the
                // lone vertex.
                E(ok[n + 20] && ok[20 * n + 1], "armour away from the blob was taken");
                // There is one level per triangle, 1058 in all, each starting at LevelArmour
                // before HardTriForce lowers some of them.
                byte[] level = new byte[idx.Count / 3];
                bool[] packed = new bool[level.Length];
                byte[] tr = new byte[level.Length];
                for (int i = 0; i < level.Length; i++)
                {
                    level[i] = LevelArmour;
                }
                E(FefRaceModelBody.HardTriForce(idx.ToArray(), why, level, packed, tr) > 0, "no triangle returned to the body");
                // The rule is checked against why after smoothing, so triangles touching the
                // filled hole count as hard too.
                for (int k = 0; k < level.Length; k++)
                {
                    bool hard = false;
                    for (int e = 0; e < 3; e++)
                    {
                        if (why[idx[k * 3 + e]] == WhyHard)
                        {
                            hard = true;
                        }
                    }
                    E(!hard || level[k] < LevelArmour, "triangle " + k + " with a hard corner is still painted");
                }
            }, 0.2f);

            // The last fit is unequipped before the armour-show handle is released and the final
            // memory line is logged.
            run = Cmds("unequip");
            while (run.MoveNext())
            {
                yield return run.Current;
            }
            shownArmour.Dispose();
MemLog(Log, "scope end");
        }

        /// <summary>
        /// Returns n evenly spaced values that include both ends. For example, (0, PI, 60) steps by
        /// PI/59, about 3.05 degrees. With n = 1 the division is 0/0 and gives NaN.
        /// </summary>
        private static List<float> Angles(float from, float to, int n)
        {
            List<float> list = new List<float>();
            for (int i = 0; i < n; i++)
            {
                list.Add(from + (to - from) * i / (n - 1));
            }
            return list;
        }
    }
}
