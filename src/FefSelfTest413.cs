/*
 * Tests the worn-gear audit in two stages. Four steps give FefGearAuditGeo.Measure a cylindrical
 * body and a cylindrical piece from Cyl, with radii and heights chosen so the expected gap, poke
 * depth, covered share or extra-part poke is known in centimetres. The dev command gearaudit then
 * runs through FefDevLoop for one race, taken from the filter or Halfling by default, and writes a
 * TSV to the temp folder. A final step checks that file's provenance lines, header and rows.
 * HideHelmets and the FefArmourHideTest.Shown scope are restored on both the missing-race path and
 * the normal path.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    // v413 worn-gear audit: the geometry is measured on synthetic cylinders (gap, poke,
    // uncovered and extra-part accounting in cm), then the dev command gearaudit runs on
    // a bronze chest and helmet and the TSV rows are checked.
    public static class FefSelfTest413
    {
        /// <summary>
        /// One chest segment running 0.6 m up the y axis, the height of the cylinders in the first
        /// three steps.
        /// </summary>
        private static readonly FefGearAuditGeo.Seg[] Segs = new FefGearAuditGeo.Seg[]
        {
            new FefGearAuditGeo.Seg { Region = "chest", Side = "", A = new Vector3(0f, 0f, 0f), B = new Vector3(0f, 0.6f, 0f) },
        };

        /// <summary>
        /// Builds rings of 48 evenly spaced vertices at radius r, one ring per 1 cm from y0 to y1
        /// inclusive; 0 to 0.6 gives 61 rings, 2928 vertices. The 0.0001 keeps the top ring when
        /// repeated float additions of 0.01 drift just past y1.
        /// </summary>
        private static Vector3[] Cyl(float r, float y0, float y1)
        {
            List<Vector3> v = new List<Vector3>();
            for (float y = y0; y <= y1 + 0.0001f; y += 0.01f)
            {
                for (int i = 0; i < 48; i++)
                {
                    float a = (float)i / 48f * 2f * Mathf.PI;
                    v.Add(new Vector3(Mathf.Cos(a) * r, y, Mathf.Sin(a) * r));
                }
            }
            return v.ToArray();
        }

        [FefScopeAttribute("gearaudit", "v413", new string[0], Doc = "worn-gear audit: geometry on synthetic cylinders (gap, poke, uncovered) and the dev command gearaudit on a bronze chest and helmet; filter = race (default Halfling)")]
        public static System.Collections.IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            yield return Step("gearaudit geometry: piece 2 cm outside the body = gap 2 cm, no poke", delegate
            {
                // Body radius 0.1 m inside a piece of 0.12 m: the median gap should be 2 cm within
                // 0.2, with no pokes and every body vertex covered.
                List<FefGearAuditGeo.Row> r = FefGearAuditGeo.Measure(Segs, Cyl(0.1f, 0f, 0.6f), null, null,
                    Cyl(0.12f, 0f, 0.6f), Vector3.forward, null);
                if (r.Count != 1) throw new Exception("rows " + r.Count);
                FefGearAuditGeo.Row row = r[0];
                Log("gap " + row.GapP50Cm + " poke " + row.Poke + " covered " + row.Covered + "/" + row.BodyVerts);
                if (Mathf.Abs(row.GapP50Cm - 2f) > 0.2f || row.Poke != 0 || row.Covered != row.BodyVerts)
                    throw new Exception("gap " + row.GapP50Cm + " poke " + row.Poke);
            }, 0.1f);
            yield return Step("gearaudit geometry: body 1.5 cm outside the piece = every covered vertex pokes 1.5 cm", delegate
            {
                // Body 0.11 m around a piece of 0.095 m puts the body 1.5 cm outside, so the
                // median gap should read -1.5 cm and PokeMaxCm +1.5 cm. Single throws unless
                // exactly one row comes back.
                FefGearAuditGeo.Row row = FefGearAuditGeo.Measure(Segs, Cyl(0.11f, 0f, 0.6f), null, null,
                    Cyl(0.095f, 0f, 0.6f), Vector3.forward, null).Single();
                Log("poke " + row.Poke + "/" + row.Covered + " max " + row.PokeMaxCm + " gap " + row.GapP50Cm);
                if (row.Poke != row.Covered || Mathf.Abs(row.PokeMaxCm - 1.5f) > 0.2f || Mathf.Abs(row.GapP50Cm + 1.5f) > 0.2f)
                    throw new Exception("poke " + row.Poke + "/" + row.Covered + " max " + row.PokeMaxCm);
            }, 0.1f);
            yield return Step("gearaudit geometry: a piece covering only the lower half leaves the upper body vertices uncovered, not poking", delegate
            {
                Vector3[] body = Cyl(0.1f, 0f, 0.6f);
                // The piece spans y 0 to 0.28 of a body from 0 to 0.6, which is 29 of 61 rings,
                // about 48 %. The check accepts 35 % to 60 % covered with zero pokes, so uncovered
                // vertices must not count as poking.
                FefGearAuditGeo.Row row = FefGearAuditGeo.Measure(Segs, body, null, null,
                    Cyl(0.12f, 0f, 0.28f), Vector3.forward, null).Single();
                Log("covered " + row.Covered + "/" + row.BodyVerts + " poke " + row.Poke);
                if (row.Covered >= row.BodyVerts * 0.6f || row.Covered < row.BodyVerts * 0.35f || row.Poke != 0)
                    throw new Exception("covered " + row.Covered + "/" + row.BodyVerts + " poke " + row.Poke);
            }, 0.1f);
            yield return Step("gearaudit geometry: an extra part (ears) outside the piece counts under head only", delegate
            {
                FefGearAuditGeo.Seg[] seg = new FefGearAuditGeo.Seg[]{
                    new FefGearAuditGeo.Seg { Region = "head", Side = "", A = Vector3.zero, B = new Vector3(0f, 0.2f, 0f) } };
                // A 0.09 m head cylinder plus one lone vertex at x = 0.16 m, y = 0.1 m.
                Vector3[] body = Cyl(0.09f, 0f, 0.2f).Concat(new Vector3[] { new Vector3(0.16f, 0.1f, 0f) }).ToArray();
                // Per-vertex index into the part names given to Measure: 0 (main) for the
                // cylinder, 1 (Ear) for the lone last vertex.
                int[] extra = body.Select((v, i) => i == body.Length - 1 ? 1 : 0).ToArray();
                // The 0.11 m piece leaves the lone vertex 5 cm outside, so exactly one extra-part
                // poke named Ear is expected.
                FefGearAuditGeo.Row row = FefGearAuditGeo.Measure(seg, body, extra, new string[] { "main", "Ear" },
                    Cyl(0.11f, 0f, 0.2f), Vector3.forward, null).Single();
                Log("extra poke " + row.PokeExtra + " parts " + row.ExtraParts);
                if (row.PokeExtra != 1 || row.ExtraParts != "Ear") throw new Exception("extra " + row.PokeExtra + " " + row.ExtraParts);
            }, 0.1f);
            // the command: a real race (Halfling by default), bronze chest and helmet, TSV + sidecars
            bool hhWas = RaceModel.HideHelmets;
            // The previous HideHelmets value was saved just above so it can be put back after the
            // command.
            RaceModel.HideHelmets = false;
            IDisposable shownArmour = FefArmourHideTest.Shown();
            string race = string.IsNullOrEmpty(filter) ? "Halfling" : filter;
            // The process id in the name keeps separate game processes off one TSV path.
            string file = Path.Combine(Path.GetTempPath(), "fef-gearaudit-v413-" + Process.GetCurrentProcess().Id + ".tsv");
            List<string> outp = new List<string>();
            // For an unknown race, both settings are restored first, then the failure is yielded
            // as a step whose body throws.
            if (RaceModel.RowOf(race) == null)
            {
                RaceModel.HideHelmets = hhWas; shownArmour.Dispose();
                yield return Step("gearaudit command: race " + race + " has no table row", delegate { throw new Exception("no race " + race); }, 0.1f);
            }
            else
            {
                List<string> toks = new List<string>();
                // sha=selftest is what the check later expects back as the "# build_sha=selftest"
                // provenance line.
                toks.Add("gearaudit " + file + " bodies=" + race + " sex=m items=^ArmorBronzeChest$|^HelmetBronze$ poses=bind,idle sha=selftest");
                // Driving MoveNext and re-yielding each Current passes the dev loop's waits
                // through this coroutine while its output collects in outp.
                IEnumerator run = FefDevLoop.Run(toks, outp);
                while (run.MoveNext()) yield return run.Current;
                // Restored before the check step, so a failing check still leaves both settings as
                // they were.
                RaceModel.HideHelmets = hhWas;
                shownArmour.Dispose();
                foreach (string l in outp) Log("dev: " + l);
                yield return Step("gearaudit command: TSV with provenance, column header and measured rows for the bronze chest and helmet on " + race + " m", delegate
                {
                    if (!File.Exists(file)) throw new Exception("no TSV written: " + string.Join(" | ", outp.Take(3).ToArray()));
                    string[] lines = File.ReadAllLines(file);
                    if (!lines.Any(l => l.StartsWith("# build_sha=selftest")) || !lines.Any(l => l.StartsWith("# fefraces"))
                        || !lines.Any(l => l.StartsWith("# columns:"))) throw new Exception("provenance or column header lines missing");
                    string[] cols = lines.First(l => l.StartsWith("body\t")).Split('\t');
                    List<string[]> rows = lines.Where(l => !l.StartsWith("#") && !l.StartsWith("body\t")).Select(l => l.Split('\t')).ToList();
                    // Columns are found by header name, so the checks do not depend on column
                    // order.
                    int ci = Array.IndexOf(cols, "status");
                    int ri = Array.IndexOf(cols, "region");
                    int ii = Array.IndexOf(cols, "item");
                    int pi = Array.IndexOf(cols, "pose");
                    List<string[]> ok = rows.Where(r => r.Length == cols.Length && r[ci] == "ok").ToList();
                    // A short row may lack the status column, hence the length guard in this
                    // summary.
                    Log("rows " + rows.Count + " ok " + ok.Count + "; statuses " + string.Join(",", rows.Select(r => r.Length > ci ? r[ci] : "?").Distinct().ToArray()));
                    if (rows.Any(r => r.Length != cols.Length)) throw new Exception("a row has the wrong column count");
                    if (!ok.Any(r => r[ii] == "ArmorBronzeChest" && r[ri] == "chest" && r[pi] == "idle")) throw new Exception("no ok chest row for ArmorBronzeChest at idle");
                    if (!ok.Any(r => r[ii] == "ArmorBronzeChest" && r[pi] == "bind")) throw new Exception("no bind row");
                    // A helmet row passes with region head or headring.
                    if (!ok.Any(r => r[ii] == "HelmetBronze" && (r[ri] == "head" || r[ri] == "headring"))) throw new Exception("no head row for HelmetBronze");
                    // ChangeExtension swaps .tsv, so the sidecars are the same name with
                    // .items.tsv and .progress.txt. Cleanup is reached only when every check
                    // passed, and delete errors are ignored.
                    try { File.Delete(file); File.Delete(Path.ChangeExtension(file, ".items.tsv")); File.Delete(Path.ChangeExtension(file, ".progress.txt")); } catch { }
                }, 0.1f);
            }
        }
    }
}
