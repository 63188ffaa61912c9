/*
 * Calibrates Realm Forge templates so that settled ones stand on their lowest collider. The
 * filtered site lines are built one by one through admin commands and removed again. Measure then
 * instantiates every template alone, high above the player, and fills the shared static Rows with
 * its LOD0 bounds bottom, the bottom Settle uses, and its lowest collider point. Write turns Rows
 * into a markdown table, and the later steps assert on Rows, so Measure must run before both. A
 * final step places a pivot-calibrated bush on a flat ground function and checks where its pivot
 * lands.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using UnityEngine;

namespace FairyRace
{
    public static class FefSelfTest263
    {

        /// <summary>
        /// One template's measurement, with heights local to the template at scale 1.
        /// </summary>
        public class Row
        {
            public string Name;

            public float Bounds;

            public float Used;

            public bool Settled;

            public bool HasCol;

            /// <summary>
            /// Stays NaN until the first usable collider is found; HasCol says whether it holds a
            /// real value.
            /// </summary>
            public float Collider = float.NaN;

            public string Fix = "";

            public string Verdict = "";

            /// <summary>
            /// Collider minus Used when a collider exists, else 0. For example, Collider -0.12 and
            /// Used -0.05 give -0.07, which is beyond Tol and counts as off.
            /// </summary>
            public float Off
            {
                get { return HasCol ? (Collider - Used) : 0f; }
            }
        }

        /// <summary>
        /// Largest allowed |Off| in metres, the 5 cm limit the scope's doc text names.
        /// </summary>
        public const float Tol = 0.05f;

        /// <summary>
        /// Shared results: Measure clears and refills it, and Write and the assertion steps read
        /// it.
        /// </summary>
        public static readonly List<Row> Rows = new List<Row>();

        /// <summary>
        /// Assertion helper: throws with the message when the condition is false.
        /// </summary>
        private static void E(bool ok, string what)
        {
            if (!ok) throw new Exception(what);
        }

        /// <summary>
        /// Runs an admin command and logs it with its trimmed output, indenting each output line by
        /// four spaces.
        /// </summary>
        private static string Fef(string line, Action<string> Log)
        {
            string s = FefAdmin.RunForTest(line).Trim();
            Log("  > fef " + line + "\n    " + s.Replace("\n", "\n    "));
            return s;
        }

        /// <summary>
        /// Three decimals with the invariant culture, so -0.07 prints as "-0.070" whatever the
        /// locale.
        /// </summary>
        private static string F(float v)
        {
            return v.ToString("0.000", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A template counts as decided when any of BaseDy, BasePivot or BaseKeep names it.
        /// </summary>
        internal static bool IsDecided(Row r)
        {
            return FefRealmBuild.BaseDy.ContainsKey(r.Name)
                || FefRealmBuild.BasePivot.Contains(r.Name)
                || FefRealmBuild.BaseKeep.ContainsKey(r.Name);
        }

        [FefScope("realmcal", "v263",
            Doc = "Realm Forge template calibration: every site's templates alone on "
                + "a test spot, LOD0 bounds bottom vs lowest collider vs pivot; "
                + "settled templates must stand within 5 cm (BaseDy/BasePivot); "
                + "filter: part of a site id or 'core'")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step,
            Action<string> Log, string filter)
        {
            // Run only wraps the step sequence as the enumerator the scope expects.
            return Steps(player, Step, Log, filter).GetEnumerator();
        }

        private static IEnumerable<object> Steps(Player player,
            FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // "core" selects FefSelfTest262.Core. Otherwise the AllSites lines are kept whose
            // first '|' field contains the filter, ignoring case, and a null or empty filter keeps
            // all of them. Each line needs a second field, the build arguments.
            string[] lines = filter == "core" ? FefSelfTest262.Core
                : FefSelfTest262.AllSites().Where(l =>
                    string.IsNullOrEmpty(filter) || l.Split('|')[0]
                        .ToLowerInvariant().Contains(filter.ToLowerInvariant())).ToArray();
            // Removes leftover realms with a "cal " seed from earlier runs, working on a copied
            // list of records, and ends any audit recording before building.
            yield return Step("v263 cal: clean up", delegate
            {
                E(lines.Length > 0, "no site matches the filter '" + filter + "'");
                foreach (RealmRecord r in FefRealm.Records.ToList())
                    if (r.Seed.StartsWith("cal ")) Fef("realm remove " + r.Key, Log);
                if (FefRealmAudit.Recording) FefRealmAudit.End();
                Log("  " + lines.Length + " places");
            }, 1f);
            int built = 0;
            foreach (string line in lines)
            {
                string[] p = line.Split('|');
                // "aud all " is stripped before "aud ", so "aud all x" becomes "cal x" and not
                // "cal all x".
                string seed = "cal " + p[0].Replace("aud all ", "").Replace("aud ", "");
                yield return Step("v263 cal build " + seed, delegate
                {
                    // Each site is built at level 5, found again by its seed, and given full
                    // details through BuildDetails. It is removed at once, so only one calibration
                    // realm exists at a time.
                    FefAdmin.RunForTest("realm build " + seed + " " + p[1] + " level=5");
                    RealmRecord rec = FefRealm.Records.FirstOrDefault(rr => rr.Seed == seed);
                    E(rec != null, "realm build " + seed + " made no record");
                    FefRealmBuild.Instance inst = FefRealm.Find(rec.Key);
                    E(inst != null, "no instance for " + seed);
                    FefRealmBuild.BuildDetails(inst);
                    // Counts only builds that passed every check; the next step fails if none did.
                    built++;
                    FefAdmin.RunForTest("realm remove " + rec.Key);
                }, 0.3f);
            }
            yield return Step("v263 calibrate every template", delegate
            {
                E(built > 0, "no place was built");
                Measure(player, Log);
                string file = Write();
                Log("  " + Rows.Count + " templates from " + built + " places ("
                    + Rows.Count(r => r.Settled) + " settled on the ground); table: " + file);
                // Logs at most the 25 worst settled templates whose collider distance exceeds Tol.
                foreach (Row r in Rows.Where(r =>
                    r.Settled && r.HasCol && Mathf.Abs(r.Off) > Tol)
                    .OrderByDescending(r => Mathf.Abs(r.Off)).Take(25))
                    Log("    " + r.Name + ": bounds " + F(r.Bounds) + ", collider "
                        + F(r.Collider) + ", used " + F(r.Used) + " -> " + r.Fix);
            }, 0.2f);
            yield return Step("v263 every settled template stands within 5 cm of "
                + "its lowest collider, or is decided", delegate
            {
                // "off" holds settled templates whose collider misses Used by more than Tol.
                // "wrong" holds BaseDy entries still off whether settled or not: per the table
                // note Used already applies BaseDy, so such an entry carries a bad value.
                List<Row> off = Rows.Where(r =>
                    r.Settled && r.HasCol && Mathf.Abs(r.Off) > Tol).ToList();
                List<Row> undecided = off.Where(r => !IsDecided(r)).ToList();
                List<Row> wrong = Rows.Where(r => FefRealmBuild.BaseDy.ContainsKey(r.Name)
                    && r.HasCol && Mathf.Abs(r.Off) > Tol).ToList();
                Log("  " + off.Count + " off by more than " + F(Tol) + " m, "
                    + (off.Count - undecided.Count) + " of them decided (pivot "
                    + off.Count(r => FefRealmBuild.BasePivot.Contains(r.Name))
                    + ", kept " + off.Count(r => FefRealmBuild.BaseKeep.ContainsKey(r.Name))
                    + "); " + Rows.Count(r => r.Settled && !r.HasCol)
                    + " settled without a collider (unchecked)");
                E(undecided.Count == 0, undecided.Count + " settled templates stand off "
                    + "their collider bottom and aren't decided: " + string.Join(", ",
                        undecided.Take(12).Select(r => r.Name + " " + F(r.Off)).ToArray()));
                E(wrong.Count == 0, "a BaseDy entry doesn't bring its template to its "
                    + "collider: " + string.Join(", ",
                        wrong.Select(r => r.Name + " " + F(r.Off)).ToArray()));
            }, 0.1f);
            yield return Step("v263 a pivot-calibrated bush settles with its pivot on "
                + "the ground", delegate
            {
                // Needs a bush template that is listed in BasePivot, or the step fails.
                RealmTpl bush = FefRealmBuild.Tpl("Bush01", "Bush02_en", "RaspberryBush");
                E(bush != null && FefRealmBuild.BasePivot.Contains(bush.Name),
                    "no pivot-calibrated bush template");
                // The ground function returns the spawn height everywhere, so a pivot-settled
                // object should end with its pivot within 1 cm of gy.
                Vector3 p0 = player.transform.position + new Vector3(0f, 160f, 0f);
                float gy = p0.y;
                GameObject ok = FefRealmBuild.Settle(bush,
                    (float x, float z) => gy, p0.x, p0.z, Quaternion.identity,
                    Vector3.one, null, SettleKind.Small, 0f, null);
                try
                {
                    E(ok != null, "not placed");
                    float d = ok.transform.position.y - gy;
                    Log("  " + bush.Name + ": pivot " + F(d) + " m from the ground "
                        + "(bounds bottom " + F(bush.B.min.y) + " m under the pivot)");
                    E(Mathf.Abs(d) < 0.01f, "the pivot is " + F(d)
                        + " m off the ground");
                }
                finally { if (ok != null) UnityEngine.Object.Destroy(ok); }
            }, 0.1f);
        }

        public static void Measure(Player player, Action<string> Log)
        {
            Rows.Clear();
            // Templates go 300 m above the player on a grid of 20 per row, 12 m apart. Index 45,
            // for example, sits at x +60 and z +24. The case-insensitive name order keeps
            // positions the same across runs.
            Vector3 base0 = player.transform.position + new Vector3(0f, 300f, 0f);
            int i = 0;
            foreach (RealmTpl tpl in FefRealmBuild.Templates.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToList())
            {
                GameObject go = null;
                try
                {
                    Vector3 pos = base0 + new Vector3((i % 20) * 12f, 0f, (i / 20) * 12f);
                    i++;
                    go = UnityEngine.Object.Instantiate(tpl.Go, pos, Quaternion.identity);
                    // The template's local scale is copied, and the measured world offsets are
                    // divided by the resulting lossy scale to give scale-1 heights.
                    go.transform.localScale = tpl.Go.transform.localScale;
                    go.SetActive(true);
                    // Pushes the new transforms to physics so collider bounds reflect pos before
                    // they are read.
                    Physics.SyncTransforms();
                    Row r = new Row { Name = tpl.Name,
                        Bounds = tpl.B.min.y,
                        Used = FefRealmBuild.Bottom(tpl),
                        Settled = FefRealmBuild.SettledNames.Contains(tpl.Name) };
                    // A near-zero Y scale falls back to 1 to avoid dividing by zero. With scale 2,
                    // a collider reaching 0.3 m below pos yields -0.15.
                    float s = Mathf.Abs(go.transform.lossyScale.y) > 0.0001f
                        ? go.transform.lossyScale.y : 1f;
                    foreach (Collider c in go.GetComponentsInChildren<Collider>())
                    {
                        // Disabled and trigger colliders are skipped; the lowest bottom among the
                        // rest is kept.
                        if (!c.enabled || c.isTrigger) continue;
                        float b = (c.bounds.min.y - pos.y) / s;
                        r.Collider = r.HasCol ? Mathf.Min(r.Collider, b) : b;
                        r.HasCol = true;
                    }
                    // An existing decision is reported in priority order: pivot, then kept, then
                    // dy.
                    if (FefRealmBuild.BasePivot.Contains(tpl.Name)) r.Fix = "pivot";
                    else if (FefRealmBuild.BaseKeep.TryGetValue(tpl.Name, out string keep))
                        r.Fix = "kept: " + keep;
                    else if (FefRealmBuild.BaseDy.TryGetValue(tpl.Name, out float dy))
                        r.Fix = "dy " + F(dy);
                    if (!r.HasCol) r.Verdict = "no collider";
                    else if (Mathf.Abs(r.Off) <= Tol) r.Verdict = "ok";
                    else
                    {
                        r.Verdict = "off " + F(r.Off);
                        // Suggests a fix for undecided off templates. A collider within Tol of the
                        // pivot suggests BasePivot; otherwise BaseDy with collider minus bounds,
                        // so bounds -0.40 and collider -0.25 give 0.15f.
                        if (r.Fix.Length == 0) r.Fix = Mathf.Abs(r.Collider) <= Tol
                            ? "BasePivot \"" + tpl.Name + "\""
                            : "BaseDy { \"" + tpl.Name + "\", " + (r.Collider - r.Bounds)
                                .ToString("0.00", CultureInfo.InvariantCulture) + "f }";
                    }
                    Rows.Add(r);
                }
                catch (Exception e)
                {
                    // A failing template is logged and gets no row; the loop goes on with the next
                    // one.
                    Log("    " + tpl.Name + ": " + e.Message);
                }
                finally
                {
                    // Each instance is destroyed before the next template is measured.
                    if (go != null) UnityEngine.Object.Destroy(go);
                }
            }
        }

        public static string Write()
        {
            StringBuilder md = new StringBuilder();
            md.AppendLine("# Realm Forge template calibration (realmcal, "
                + DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + ")");
            md.AppendLine();
            md.AppendLine("Template-local heights (m, scale 1). bounds = LOD0 bounds bottom "
                + "(PlaceBase); collider = lowest collider point; used = the bottom Settle stands "
                + "it on (BaseDy/BasePivot applied); pivot = 0. Settled = Settle put it on the "
                + "ground in this run. Off = collider - used; over " + F(Tol)
                + " m needs a fix.");
            md.AppendLine();
            md.AppendLine("| template | settled | bounds | collider | used | off | verdict | fix |");
            md.AppendLine("|---|---|---|---|---|---|---|---|");
            // Settled rows come first, then the largest |Off|, then the name. Rows without a
            // collider show "-" for collider and off.
            foreach (Row r in Rows.OrderByDescending(r => r.Settled)
                    .ThenByDescending(r => Mathf.Abs(r.Off)).ThenBy(r => r.Name))
                md.AppendLine("| " + r.Name + " | " + (r.Settled ? "yes" : "") + " | " + F(r.Bounds) + " | "
                    + (r.HasCol ? F(r.Collider) : "-") + " | " + F(r.Used) + " | "
                    + (r.HasCol ? F(r.Off) : "-") + " | " + r.Verdict + " | " + r.Fix + " |");
            // Overwrites the table in the BepInEx root and returns that path.
            string main = Path.Combine(Paths.BepInExRootPath, "fef-realm-cal.md");
            File.WriteAllText(main, md.ToString());
            string dir = FefRealmAudit.OutDir;
            // Also copies the table into the audit output folder when one is set; any failure
            // there is ignored, so the main file still counts.
            if (dir != null) try
            {
                Directory.CreateDirectory(dir);
                File.Copy(main, Path.Combine(dir, "fef-realm-cal.md"), true);
            }
            catch { }
            return main;
        }
    }
}
