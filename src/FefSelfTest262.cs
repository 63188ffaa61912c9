/*
 * Runs an in-game self-test as a chain of steps: it builds each audit place from a seed line,
 * opens it with the player inside, audits what was placed there, and removes the previous place
 * once the next one stands. Alongside the per-place audit it checks the settle helpers on tilted
 * test plates, that a rebuilt instance and the ground mesh agree with the ground formula, that
 * step lines are lined with rock, that props near steps sit on the mesh, and that raised chests
 * and signs return to their plan spots. Steps report through Log and fail by throwing from E, and
 * most measured limits only fail when the audit's gates are on; otherwise they log a baseline.
 * Reseat and ReseatCheck share s_raised and must run in that order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// The v262 self-test. It runs the Realm Forge audit on sixteen risky places: the twelve chosen ones plus four
    /// seeds. It also checks the settle helpers on a slope and whether server and client agree on the ground. It
    /// compares the ground mesh with GroundFn and checks that step ends are lined with rock. Then it checks props
    /// next to a cliff and plants on steep ground. Finally it re-seats an old place's chest and signs, and checks
    /// that a removed place leaves no pieces behind.
    /// </summary>
    public static class FefSelfTest262
    {
        /// <summary>
        /// The one failure path for every check here: a false condition throws with the message,
        /// which ends the current step.
        /// </summary>
        private static void E(bool ok, string what) {
            if (!ok) {
                throw new Exception(what);
            }
        }

        /// <summary>
        /// Used twice: as the least share of free spots on a step line that rocks must cover, and
        /// as the fraction of the place radius searched for a photo spot.
        /// </summary>
        public const float StepCoverMin = 0.6f;

        /// <summary>
        /// Runs one admin command line through FefAdmin.RunForTest, logs the command and its
        /// indented reply, and returns the trimmed reply.
        /// </summary>
        private static string Fef(string line, Action<string> Log) {
            string r = FefAdmin.RunForTest(line).Trim();
            Log("  > fef " + line + "\n    " + r.Replace("\n", "\n    "));
            return r;
        }

        /// <summary>
        /// Ids of the chests and signs that Reseat raised, kept so ReseatCheck can tell whether
        /// each one was moved back or destroyed and placed again; cleared at the start of every
        /// Reseat.
        /// </summary>
        private static readonly List<ZDOID> s_raised = new List<ZDOID>();

        /// <summary>Four new random seeds, fresh every run.</summary>
        private static string[] Random4() {
            // Each seed is a word from this list plus a number from 100 to 998, since the upper
            // bound of Next is exclusive.
            string[] words = { "ash", "barrow", "cinder", "dusk", "elder", "fen", "gale", "hollow", "iron", "jade",
                "kettle", "lark", "moss", "night", "oak", "pike", "quill", "rune", "salt", "thorn", "umber", "vale",
                "wolf", "yew" };
            // Seeded from the tick count, so two runs almost never get the same four seeds.
            System.Random rng = new System.Random(Environment.TickCount);
            // The seed line has nothing after the bar, so these places are built without kind,
            // site or biome options.
            return Enumerable.Range(0, 4).Select(i =>
                "aud " + words[rng.Next(words.Length)] + rng.Next(100, 999) + "|").ToArray();
        }

        /// <summary>One per site, preferring a biome nobody has used yet. A site without biomes then takes each
        /// biome still unused, so every biome is covered.</summary>
        public static string[] AllSites() {
            // With no biome table the list is empty and sites without their own biomes get no
            // biome option.
            List<string> biomes = (FefRealmData.Biomes ?? new List<RBiome>()).Select(b => b.Id).ToList();
            HashSet<string> used = new HashSet<string>();
            List<string> r = new List<string>();
            foreach (RSite s in FefRealmData.Sites ?? new List<RSite>()) {
                // A site that lists biomes picks among its own; one without picks from the whole
                // biome table.
                List<string> cand = s.Biomes is { Length: > 0 } ? s.Biomes.ToList() : biomes;
                // Takes the first candidate not used yet, else falls back to the first candidate.
                // Example: site A lists meadows and swamp and takes meadows; site B lists only
                // meadows, finds none unused and takes meadows again.
                string pick = cand.FirstOrDefault(x => !used.Contains(x)) ?? cand.FirstOrDefault();
                if (pick != null) {
                    used.Add(pick);
                }
                r.Add("aud all " + s.Id + "|kind=" + s.Kind + " site=" + s.Id + (pick != null ? " biome=" + pick : "")
                    + " time=noon weather=clear");
            }
            // The first site without its own biomes takes the leftover biomes, so a biome that no
            // site picked still gets one line.
            RSite village = (FefRealmData.Sites ?? new List<RSite>()).FirstOrDefault(s => s.Biomes == null || s.Biomes.Length == 0);
            if (village != null) {
                foreach (string b in biomes.Where(x => !used.Contains(x))) {
                    // These extra lines use "site-biome" as the seed so each is a separate place
                    // with its own record.
                    r.Add("aud all " + village.Id + "-" + b + "|kind=" + village.Kind + " site=" + village.Id
                        + " biome=" + b + " time=noon weather=clear");
                }
            }
            return r.ToArray();
        }

        /// <summary>"realmaudit": the sixteen places (the twelve chosen plus four seeds).</summary>
        [FefScope("realmaudit", "v262", Doc = "Realm Forge audit on 16 risky places (12 chosen + 4 fixed seeds); filter: part of a seed (cliffside, motte, vale853...), 'core' (the 12) or 'random' (4 new random seeds)")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter) {
            // Short form: with no filter the twelve core lines plus the four fixed seeds.
            foreach (object o in Steps(player, Step, Log, false, filter)) {
                yield return o;
            }
        }

        /// <summary>"realmauditall": the Realm Forge audit on every site, each biome at least once. About twenty
        /// minutes, so it runs only with -Long.</summary>
        [FefScope("realmauditall", "", Doc = "the Realm Forge audit on every site once, each biome at least once (~20 min, run with -Long); filter: part of a site id")]
        public static IEnumerator RunAll(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter) {
            // Same steps as Run, but over the lines from AllSites.
            foreach (object o in Steps(player, Step, Log, true, filter)) {
                yield return o;
            }
        }

        /// <summary>
        /// Picks the line set and narrows it by filter. A filter of "core" or "random" only chooses
        /// the set; any other filter keeps lines whose seed contains one of its '+'-separated
        /// parts, case ignored. Example: "motte+isles" keeps "aud motte" and "aud isles" from the
        /// sixteen.
        /// </summary>
        public static string[] Lines(bool all, string filter) {
            string[] lines = all ? AllSites() : filter == "core" ? Core : filter == "random" ? Random4()
                : Core.Concat(Fixed4).ToArray();
            if (string.IsNullOrEmpty(filter) || filter == "core" || filter == "random") {
                return lines;
            }
            string f = filter.ToLowerInvariant();
            string[] any = f.Split('+');
            // Only the seed part before the bar is matched, so a filter like "meadows" does not
            // match the options.
            return lines.Where(l => any.Any(a => l.Split('|')[0].ToLowerInvariant().Contains(a))).ToArray();
        }

        private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log,
            bool all, string filter) {
            // The run name handed to FefRealmAudit.Begin labels the recording.
            string run = all ? "realmauditall" : "realmaudit";
            string[] lines = Lines(all, filter);
            // The seed of the place built just before, removed only once the player stands in the
            // next one.
            string prev = null;
            // The agree and reseat checks each run once per run, on the first suitable place.
            bool agreeDone = false;
            bool reseatDone = false;
            yield return Step("v262 audit: the places", () => {
                // An empty set fails right away, before any place is built.
                E(lines.Length > 0, "no place matches the filter '" + filter + "'");
                Log("  " + lines.Length + " places: " + string.Join(", ", lines.Select(l => l.Split('|')[0])));
            }, 0.1f);
            yield return Step("v262 settle on a slope (12 and 30 degrees)", () => Slope(player, Log), 0.2f);
            yield return Step("v262 audit: clean up, start recording", () => {
                // Removes every record left from earlier runs, recognised by the "aud " seed
                // prefix, so the recording starts with no stale places.
                foreach (RealmRecord rec in FefRealm.Records.ToList()) {
                    if (rec.Seed.StartsWith("aud ")) {
                        Fef("realm remove " + rec.Key, Log);
                    }
                }
                FefRealmAudit.Begin(run);
                Log("  " + lines.Length + " places; gates " + (FefRealmAudit.Gates ? "on" : "off (baseline)"));
            }, 1f);
            foreach (string line in lines) {
                // A line is "seed|options"; the seed goes to realm build and realm open, the
                // options to realm build only.
                string[] p = line.Split('|');
                string seed = p[0];
                // Spaces become underscores so the seed goes to realm open as one word.
                string words = p[0].Replace(' ', '_');
                yield return Step("v262 audit build " + seed, () => {
                    Fef("realm build " + seed + " " + p[1] + " level=5", Log);
                    RealmRecord rec = FefRealm.Records.FirstOrDefault(r => r.Seed == seed);
                    if (rec != null) {
                        // Logs the furniture check for the new record on one line, newlines turned
                        // into semicolons.
                        Log("    " + FefRealm.CheckFurniture(rec, true).Replace("\n", "; "));
                    }
                }, 1f);
                yield return Step("v262 audit open " + seed, () => Fef("realm open " + words, Log), 11f);
                // Captured before prev moves on, so each audit step removes the place built one
                // line earlier.
                string was = prev;
                prev = seed;
                yield return Step("v262 audit " + seed, () => {
                    FefRealmBuild.Instance inst = FefRealm.InstanceAt(player.transform.position);
                    // Both checks throw before inst is used, so the later lines may take inst as
                    // non-null.
                    E(inst != null && inst.Realm.Seed == seed, "not standing in " + seed + (inst != null ? " (in " + inst.Realm.Seed + ")" : ""));
                    E(inst.Placed != null && inst.Placed.Count > 0, "nothing was recorded while " + seed + " was built");
                    // The earlier place is removed only now, after the player has moved into the
                    // new one.
                    if (was != null) {
                        RealmRecord wasRec = FefRealm.Records.FirstOrDefault(r => r.Seed == was);
                        if (wasRec != null) {
                            Fef("realm remove " + wasRec.Key, Log);
                        }
                    }
                    FefRealmAudit.PlaceRep rep = FefRealmAudit.Check(inst);
                    FefRealmAudit.Photos(inst, rep, 6);
                    Log("    " + rep.Line);
                    // Logs up to five of the highest-scoring hits that are not warnings.
                    foreach (FefRealmAudit.Hit h in rep.Hits.Where(x => !x.Warn).OrderByDescending(x => x.Score).Take(5)) {
                        Log("    worst: " + h.Check + " " + h.Prefab + " (" + h.Cat + ", " + h.By + ") at "
                            + h.Local.ToString("F1") + " = " + h.Val.ToString("0.00") + " " + h.Note);
                    }
                    // The report is written after every place, and a failed write is only logged
                    // so it does not fail the audit step.
                    try {
                        FefRealmAudit.Write();
                    } catch (Exception ex) {
                        Log("    report not written: " + ex.Message);
                    }
                    // With gates off, a place with failures still passes and its failures stay in
                    // the report.
                    if (FefRealmAudit.Gates) {
                        int fails = rep.FailCount;
                        E(fails == 0, fails + " failures in " + seed + ": "
                            + string.Join(", ", rep.Fails.Select(kv => kv.Key + " " + kv.Value)));
                    }
                }, 0.5f);
                // Runs once, on the first place in the set.
                if (!agreeDone) {
                    agreeDone = true;
                    yield return Step("v262 server and client agree (" + seed + ")",
                        () => Agree(player, seed, Log), 0.1f);
                }
                if (seed == "aud cliffside") {
                    yield return Step("v262 a prop next to a cliff (" + seed + ")", () => Cliff(player, seed, Log), 0.1f);
                }
                if (seed == "aud cliffside" || seed == "aud isles") {
                    yield return Step("v262 steps lined with rock (" + seed + ")",
                        () => StepRocks(player, seed, Log), 0.1f);
                }
                // If cliffside is in the set the reseat waits for it; otherwise it runs on the
                // first place built.
                if (!reseatDone && (seed == "aud cliffside" || !lines.Any(l => l.StartsWith("aud cliffside|")))) {
                    reseatDone = true;
                    yield return Step("v262 old realm re-seated: raise chest and signs 0.4 m, run the check (" + seed + ")",
                        () => Reseat(player, seed, Log), 1f);
                    yield return Step("v262 old realm re-seated: on their plan spots (" + seed + ")",
                        () => ReseatCheck(player, seed, Log), 0.1f);
                }
            }
            // Sums up the ground figures that every audited place stored in its report.
            yield return Step("v262 ground = mesh (1000 points per place, max under 2 cm)", () => {
                E(FefRealmAudit.Reports.Count > 0, "no place was audited");
                // Logs the six places with the largest gap between mesh and GroundFn, worst first.
                foreach (FefRealmAudit.PlaceRep r in FefRealmAudit.Reports.OrderByDescending(x => x.GroundMax).Take(6)) {
                    Log("    " + r.Key + " " + r.Name + " (" + r.Site + "): max " + r.GroundMax.ToString("0.00")
                        + " m at " + r.GroundWorst.ToString("F1") + ", p95 " + r.GroundP95.ToString("0.000") + " m, "
                        + r.GroundOver + " of 1000 points over 0.25 m");
                }
                float worst = FefRealmAudit.Reports.Max(r => r.GroundMax);
                Log("  worst max " + worst.ToString("0.000") + " m (T2 target: under 0.02 m)");
                // The 2 cm limit is enforced only with the general gates or the ground gate on.
                if (FefRealmAudit.Gates || FefRealmAudit.GroundGate) {
                    E(worst < 0.02f, "the ground mesh and GroundFn differ by " + worst.ToString("0.00") + " m");
                } else {
                    Log("  baseline (T2 switches the gate on)");
                }
            }, 0.1f);
            yield return Step("v262 audit report", () => {
                // Writes the final report; OutDir, when set, is where the report is also copied.
                string file = FefRealmAudit.Write();
                Log("  report: " + file + (FefRealmAudit.OutDir != null ? " (copied to " + FefRealmAudit.OutDir + ")" : ""));
                // Each total holds fails at index 0 and warnings at index 1, sorted by fails.
                foreach (KeyValuePair<string, int[]> t in FefRealmAudit.Totals().OrderByDescending(kv => kv.Value[0])) {
                    Log("    " + t.Key + ": " + t.Value[0] + " fails, " + t.Value[1] + " warnings");
                }
                // Each warning limit is a base count plus a count per hundred recorded pieces,
                // shown as x and y.
                Log("  limits: clipping deeper than " + FefRealmAudit.ClipFail.ToString("0.00") + " m fails; per place "
                    + string.Join(", ", FefRealmAudit.WarnLimit.Select(kv => kv.Key + " " + kv.Value.x.ToString("0")
                        + " + " + kv.Value.y.ToString("0") + "/100 pieces")));
                foreach (FefRealmAudit.PlaceRep r in FefRealmAudit.Reports) {
                    // For each place, each warning kind shows its count against the limit scaled
                    // by that place's recorded piece count; a kind with no entry counts as zero.
                    Log("    " + r.Seed + ": " + string.Join(", ", FefRealmAudit.WarnLimit.Keys.Select(k => {
                        r.Warns.TryGetValue(k, out int n);
                        return k + " " + n + "/" + FefRealmAudit.Limit(k, r.Recorded);
                    })));
                }
                Log("  the fix list (prefabs that fail most):");
                // Logs the twelve prefabs at the top of the fix list.
                foreach (FefRealmAudit.FixRow r in FefRealmAudit.FixList().Take(12)) {
                    Log("    " + r.Prefab + ": " + r.Fails + " in " + r.Places + " places (" + r.Checks + "; " + r.Cats + "; " + r.By + ")");
                }
                // Recording ends here, before the total failure check can throw.
                FefRealmAudit.End();
                if (FefRealmAudit.Gates) {
                    int total = FefRealmAudit.Reports.Sum(s => s.FailCount);
                    E(total == 0, total + " failures across " + FefRealmAudit.Reports.Count + " places");
                }
            }, 0.1f);
            yield return Step("v262 audit: go home", () => {
                // End is called again here, before the leave command.
                FefRealmAudit.End();
                Fef("realm leave", Log);
            }, 11f);
            // Filled by the remove step and read by the leftover check that follows it.
            List<string> removedKeys = new List<string>();
            yield return Step("v262 audit: remove the last place", () => {
                foreach (RealmRecord rec in FefRealm.Records.ToList()) {
                    if (rec.Seed.StartsWith("aud ")) {
                        removedKeys.Add(rec.Key);
                        Fef("realm remove " + rec.Key, Log);
                    }
                }
            }, 3f);
            yield return Step("v262 a removed place leaves no furniture behind", () => {
                // Reads ZDOMan's private object table by reflection, since the leftover check has
                // to scan every ZDO in the world.
                System.Collections.IDictionary objs = AccessTools.Field(typeof(ZDOMan), "m_objectsByID")?.GetValue(ZDOMan.instance) as System.Collections.IDictionary;
                E(objs != null, "no ZDO table");
                // Only keys whose record is really gone are checked, so a remove that failed is
                // not counted as leftovers.
                List<string> keys = removedKeys.Where(k => !FefRealm.Records.Any(r => r.Key == k)).ToList();
                int left = 0;
                foreach (object o in objs.Values) {
                    ZDO z = o as ZDO;
                    // Every ZDO of a place carries its key under ZKeyHash; a match means a piece
                    // of a removed place is still in the world.
                    if (z != null && keys.Contains(z.GetString(FefRealm.ZKeyHash, ""))) {
                        left++;
                    }
                }
                Log("  " + left + " pieces left under the removed key(s) " + string.Join(", ", keys));
                // Counts are always logged; they fail only with the general gates or the reseat
                // gate on.
                if (FefRealmAudit.Gates || FefRealmAudit.ReseatGate) {
                    E(left == 0, left + " pieces of a removed place are still in the world");
                }
            }, 0.1f);
        }

        /// <summary>
        /// Three decimals with the invariant culture, so logged numbers always use a dot.
        /// </summary>
        private static string G(float v) {
            return v.ToString("0.000", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns the instance the player stands in and throws unless it was built from the given
        /// seed.
        /// </summary>
        private static FefRealmBuild.Instance Here(Player player, string seed) {
            FefRealmBuild.Instance inst = FefRealm.InstanceAt(player.transform.position);
            E(inst != null && inst.Realm.Seed == seed, "not standing in " + seed);
            return inst;
        }

        /// <summary>The settle helpers on test plates tilted 12 and 30 degrees about world x. On 12 degrees a rigid
        /// table tilts 6 with its downhill corner on the slope and no corner floating. A 0.8 m rock tilts 12 with
        /// its corners 2 to 4 cm in, and an upright lamp stays upright with its highest-sitting corner 7 cm in. A
        /// tree's pivot is 0.1 m under the lowest point round its trunk. On 30 degrees the rigid table is left
        /// out.</summary>
        private static void Slope(Player player, Action<string> Log) {
            // The angle between the object's up axis and world up, in degrees.
            float Tilt(GameObject g) {
                return Vector3.Angle(g.transform.up, Vector3.up);
            }
            RealmTpl tablet = FefRealmBuild.Tpl("piece_table", "piece_bench01", "piece_chest_wood");
            E(tablet != null, "no table, bench or chest template");
            // The plates are made 150 m above the player so that their raycasts can only meet the
            // plate itself.
            Vector3 mid = player.transform.position + new Vector3(0, 150, 0);
            List<GameObject> made = new List<GameObject>();
            // A thin tilted plate centred on o. Returns ground(x, z) = its top at that point.
            Func<float, float, float> Plate(Vector3 o, float deg) {
                // Each plate is a 14 by 14 m cube 0.2 m thick, rotated about world x, so the slope
                // runs along z.
                GameObject g = GameObject.CreatePrimitive(PrimitiveType.Cube);
                made.Add(g);
                g.name = "fef_audit_slope";
                g.transform.SetPositionAndRotation(o, Quaternion.Euler(deg, 0f, 0f));
                g.transform.localScale = new Vector3(14f, 0.2f, 14f);
                // Syncs the new transform into physics at once so the plate's collider can be
                // raycast in the same frame.
                Physics.SyncTransforms();
                Collider col = g.GetComponent<Collider>();
                // Casts down from 30 m above the plate centre's height through 80 m onto this
                // plate's collider alone; a miss gives NaN.
                return (wx, z) =>
                    col.Raycast(new Ray(new Vector3(wx, o.y + 30f, z), Vector3.down),
                        out RaycastHit h, 80f) ? h.point.y : float.NaN;
            }
            // Recording is turned off so the test pieces do not enter the audit, and restored in
            // finally.
            bool save = FefRealmAudit.Recording;
            FefRealmAudit.Recording = false;
            // The exact angle and gap limits are enforced only with the general gates or the
            // settle gate on; without them the numbers are only logged.
            bool rigid = FefRealmAudit.Gates || FefRealmAudit.SettleGate;
            try {
                Func<float, float, float> g12 = Plate(mid, 12f);
                // A NaN here means the raycast missed the plate at its own centre.
                E(!float.IsNaN(g12(mid.x, mid.z)), "the test plate isn't under its own centre");
                GameObject t = FefRealmBuild.Settle(tablet, g12, mid.x, mid.z, Quaternion.Euler(0, 25, 0),
                    Vector3.one, null, SettleKind.Rigid, -1f, null, "F:\\Valheim Mod\\FefSelfTest262.cs", "Slope");
                E(t != null, "the table was left out on 12 degrees (left of the slope: " + G(FefRealmBuild.SettledDrop) + " m)");
                made.Add(t);
                // Each entry is a corner with its gap to the plate ground; a NaN gap means that
                // corner's ray missed the plate.
                List<KeyValuePair<Vector3, float>> corners = FefRealmAudit.CornerGaps(t, tablet, g12, true);
                E(corners.All(g => !float.IsNaN(g.Value)), "a corner is off the test plate");
                // The corner with the lowest corner y minus gap is taken as the downhill corner.
                KeyValuePair<Vector3, float> low = corners.OrderBy(g => g.Key.y - g.Value).First();
                // The difference between the largest and smallest gap shows how unevenly the table
                // sits.
                float spread = corners.Max(g => g.Value) - corners.Min(g => g.Value);
                Log("  rigid " + tablet.Name + " (" + G(tablet.B.size.x) + " x " + G(tablet.B.size.z) + " m) on 12 degrees: tilt "
                    + G(Tilt(t)) + ", corner gaps " + string.Join(", ", corners.Select(g => G(g.Value)))
                    + "; downhill corner " + G(low.Value) + " m, spread " + G(spread) + " m");
                if (rigid) {
                    // A rigid piece must touch with its downhill corner (within 1 cm) and float no
                    // corner more than 1 cm, tilting about half the slope.
                    E(Mathf.Abs(low.Value) <= 0.01f, "the downhill corner is " + G(low.Value) + " m off the slope");
                    E(corners.Max(g => g.Value) <= 0.01f, "a corner floats " + G(corners.Max(g => g.Value)) + " m");
                    E(Mathf.Abs(Tilt(t) - 6f) < 0.5f, "a rigid piece on 12 degrees should tilt 6, tilted " + G(Tilt(t)));
                } else {
                    Log("  baseline (SettleGate off)");
                }
                RealmTpl rock = FefRealmBuild.Tpl("Rock_3", "rock4_forest", "Rock_7");
                E(rock != null, "no small rock template");
                // Scales the rock so its largest bound side becomes 0.8 m; the 0.2 m floor caps
                // the scale for tiny bounds. Example: a 1.6 m rock gets 0.5, a 0.1 m one gets 4.
                float size = 0.8f / Mathf.Max(0.2f, Mathf.Max(rock.B.size.x, Mathf.Max(rock.B.size.y, rock.B.size.z)));
                // The small rock sits 4 m off centre in x, across the slope, on the same plate.
                t = FefRealmBuild.Settle(rock, g12, mid.x + 4f, mid.z, Quaternion.Euler(0, 70, 0), Vector3.one * size,
                    null, SettleKind.Small, -1f, null, "F:\\Valheim Mod\\FefSelfTest262.cs", "Slope");
                E(t != null, "the rock wasn't placed");
                made.Add(t);
                corners = FefRealmAudit.CornerGaps(t, rock, g12, true);
                Log("  small " + rock.Name + " x" + G(size) + ": tilt " + G(Tilt(t)) + ", corner gaps "
                    + string.Join(", ", corners.Select(g => G(g.Value))));
                if (rigid) {
                    E(Mathf.Abs(Tilt(t) - 12f) < 0.5f, "a small piece on 12 degrees should tilt 12, tilted " + G(Tilt(t)));
                    // Every corner of a small piece must be between 2 and 4 cm under the plate
                    // surface.
                    E(corners.All(g => g.Value <= -0.02f && g.Value >= -0.04f),
                        "a small piece's corners should all sit 0.03 m in");
                }
                RealmTpl lamp = FefRealmBuild.Tpl("piece_groundtorch_wood", "piece_groundtorch", "wood_pole");
                E(lamp != null, "no lamp template");
                t = FefRealmBuild.Settle(lamp, g12, mid.x - 4f, mid.z, Quaternion.identity, Vector3.one, null,
                    SettleKind.Upright, -1f, null, "F:\\Valheim Mod\\FefSelfTest262.cs", "Slope");
                E(t != null, "the lamp wasn't placed");
                made.Add(t);
                corners = FefRealmAudit.CornerGaps(t, lamp, g12, true);
                Log("  upright " + lamp.Name + ": tilt " + G(Tilt(t)) + ", corner gaps "
                    + string.Join(", ", corners.Select(g => G(g.Value))));
                if (rigid) {
                    E(Tilt(t) < 0.05f, "an upright piece tilted " + G(Tilt(t)));
                    // The highest-sitting corner's gap must be -0.07 m within 1 cm, so even that
                    // corner is sunk about 7 cm.
                    E(Mathf.Abs(corners.Max(g => g.Value) + 0.07f) <= 0.01f,
                        "an upright piece's highest-sitting corner should be 0.07 m in, is " + G(corners.Max(g => g.Value)));
                }
                RealmTpl tree = FefRealmBuild.Tpl("Beech1", "Oak1", "Birch1", "FirTree");
                E(tree != null, "no tree template");
                t = FefRealmBuild.Settle(tree, g12, mid.x, mid.z + 4f, Quaternion.identity, Vector3.one, null,
                    SettleKind.Tree, -1f, null, "F:\\Valheim Mod\\FefSelfTest262.cs", "Slope");
                E(t != null, "the tree wasn't placed");
                made.Add(t);
                float low2 = float.MaxValue;
                // The trunk radius probed is 0.35 m times the tree's x scale, at least 0.3;
                // example: scale 1 gives 0.35 m.
                float foot = 0.35f * Mathf.Max(0.3f, tree.Go.transform.localScale.x);
                // Samples the centre and four points at that radius, one to each side, and keeps
                // the lowest ground height.
                foreach (Vector2 v in new[] { Vector2.zero, new Vector2(foot, 0), new Vector2(-foot, 0),
                             new Vector2(0, foot), new Vector2(0, -foot) }) {
                    low2 = Mathf.Min(low2, g12(mid.x + v.x, mid.z + 4f + v.y));
                }
                // A negative drop means the pivot sits below that lowest point; the check wants
                // -0.1 m.
                float drop = t.transform.position.y - low2;
                Log("  tree " + tree.Name + ": pivot " + G(drop) + " m from the lowest point round the trunk");
                if (rigid) {
                    E(Mathf.Abs(drop + 0.1f) <= 0.01f, "the tree's pivot should be 0.1 m under the lowest point, is " + G(drop));
                }
                // The 30-degree plate is 30 m off in x, so it cannot overlap the 12-degree plate.
                Func<float, float, float> g30 = Plate(mid + new Vector3(30f, 0f, 0f), 30f);
                t = FefRealmBuild.Settle(tablet, g30, mid.x + 30f, mid.z, Quaternion.Euler(0, 25, 0), Vector3.one, null,
                    SettleKind.Rigid, -1f, null, "F:\\Valheim Mod\\FefSelfTest262.cs", "Slope");
                // The table may be left out here, so only a placed one is added for cleanup.
                if (t != null) {
                    made.Add(t);
                }
                Log("  rigid " + tablet.Name + " on 30 degrees: " + (t == null ? "left out" : "placed")
                    + " (left of the slope " + G(FefRealmBuild.SettledDrop) + " m)");
                if (rigid) {
                    // On 30 degrees a rigid piece must be left out when the gates are on.
                    E(t == null, "a rigid piece was placed on 30 degrees");
                }
            } finally {
                FefRealmAudit.Recording = save;
                // Destroys every plate and placed piece even when a check threw midway.
                foreach (GameObject g in made) {
                    if (g != null) {
                        UnityEngine.Object.Destroy(g);
                    }
                }
            }
        }

        /// <summary>Server and client agree. The instance rebuilt from the record has the same anchor and the same
        /// ground formula at 500 points in the disc. The ground mesh the player walks on answers the server's
        /// GroundFn to under 2 cm.</summary>
        private static void Agree(Player player, string seed, Action<string> Log) {
            // Rebuilds the instance from its stored record the way the server does and compares it
            // with the instance the client built.
            FefRealmBuild.Instance inst = Here(player, seed);
            RealmRecord rec = FefRealm.Records.FirstOrDefault(r => r.Key == inst.Key);
            E(rec != null, "no record for " + inst.Key);
            FefRealmBuild.Instance rep = FefRealmBuild.MakeInstance(rec.Key, FefRealm.Gen(rec), rec.Slot);
            // The anchors must lie within 1 mm of each other (squared distance under 1e-6).
            E((rep.Anchor - inst.Anchor).sqrMagnitude < 1e-6f,
                "anchors differ: server " + rep.Anchor + ", built " + inst.Anchor);
            // GroundFn and the mesh, 500 points in the disc.
            System.Random rng = new System.Random(1234);
            // dmax tracks the formula gap between the two instances, mmax the gap between the
            // server height and the mesh.
            float dmax = 0f;
            float mmax = 0f;
            Vector3 worst = Vector3.zero;
            int ok = 0;
            // Samples stop at 90 % of the radius, away from the rim.
            float disc = inst.Radius * 0.9f;
            for (int i = 0; i < 500; i++) {
                double a = rng.NextDouble() * Math.PI * 2;
                // The square root of a uniform number spreads the points evenly over the disc's
                // area rather than bunching them at the centre.
                double r = Math.Sqrt(rng.NextDouble()) * disc;
                float x = (float)(Math.Cos(a) * r);
                float z = (float)(Math.Sin(a) * r);
                // Ground takes local x and z; the mesh is queried at world positions, so the
                // anchor is added for it.
                float gs = rep.Ground(x, z);
                dmax = Mathf.Max(dmax, Mathf.Abs(gs - inst.Ground(x, z)));
                if (FefRealmAudit.MeshYAt(inst, inst.Anchor.x + x, inst.Anchor.z + z, out float mesh)) {
                    ok++;
                    // The server's world height is its anchor y plus GroundFn at that point.
                    float d = Mathf.Abs(mesh - (rep.Anchor.y + gs));
                    if (d > mmax) {
                        mmax = d;
                        worst = new Vector3(x, gs, z);
                    }
                }
            }
            Log("  500 points: server GroundFn vs built GroundFn max " + G(dmax) + " m; server height vs the ground mesh ("
                + ok + " hit) max " + G(mmax) + " m at " + worst.ToString("F1"));
            // The two formulas must agree to under half a millimetre.
            E(dmax < 0.0005f, "the server's ground formula differs from the built place's by " + G(dmax) + " m");
            // More than 400 of the 500 rays must hit the mesh, or the mesh comparison counts for
            // too little.
            E(ok > 400, "the ground mesh was hit at only " + ok + " of 500 points");
            if (FefRealmAudit.Gates || FefRealmAudit.GroundGate) {
                E(mmax < 0.02f, "the server's heights are " + G(mmax) + " m off the ground mesh");
            } else {
                Log("  mesh part: baseline (T2 switches the gate on)");
            }
        }

        /// <summary>The step ends of the cliff and terrace lines are lined with rock. Each line gets a photo, and
        /// every rock must be recorded. At least 60 percent of the free spots on each line must be covered. Each
        /// rock's top must sit between 0.3 m under and 1.5 m over the upper edge. The rocks may have no ground
        /// findings other than clipping.</summary>
        private static void StepRocks(Player player, string seed, Action<string> Log) {
            FefRealmBuild.Instance inst = Here(player, seed);
            RLayout lay = inst.Realm.Layout;
            // Each cliff entry holds the line's z at index 0 and 1 at index 1 for a cliff,
            // anything else for a terrace.
            E(lay.Cliffs.Count > 0, seed + " has no cliff or terrace line");
            // The recorded rocks are the placed pieces with sub-category "cliffrock" whose object
            // still exists.
            List<FefRealmAudit.Rec> recs = (inst.Placed ?? new List<FefRealmAudit.Rec>())
                .Where(x => x.Go != null && x.Sub == "cliffrock").ToList();
            // The rocks the builder reports having set, compared with the recorded ones by count.
            IReadOnlyList<FefRealmBuild.StepRock> rocks = FefRealmBuild.StepRocks;
            Log("  " + FefRealmBuild.StepLines + " step lines, " + rocks.Count + " rocks (" + recs.Count + " recorded), "
                + FefRealmBuild.StepBare + " spots bare: " + string.Join(", ", FefRealmBuild.StepBareWhy.Select(
                    kv => kv.Key + " " + kv.Value)));
            float wide = inst.Radius;
            float ease = FefRealmBuild.StepEase(inst);
            // Takes the latest report for this place, written by its audit step, so this step must
            // run after it.
            FefRealmAudit.PlaceRep rep = FefRealmAudit.Reports.LastOrDefault(r => r.Key == inst.Key);
            E(rep != null, "no audit report for " + seed);
            // A picture of each line as a step and the ground above it, for the review.
            try {
                int j = 0;
                foreach (double[] cl in lay.Cliffs) {
                    float z = (float)cl[0];
                    // The rocks sit on the line moved back by 0.15 of the ease. Example: ease 4
                    // moves a line at z 10 to 9.4.
                    float z2 = z - ease * 0.15f;
                    Vector3 high = Vector3.zero;
                    Vector3 low = Vector3.zero;
                    bool got = false;
                    // A spot on the line, free there and 3 m to each side, with dry ground and no building 11 m back.
                    foreach (float x in Enumerable.Range(0, (int)(wide * StepCoverMin)).SelectMany(
                        k => new[] { k, -k })) {
                        // The spot and the spots 3 m to either side must be free on the rock line.
                        if (!FefRealmBuild.StepSpotFree(inst, x, z2) || !FefRealmBuild.StepSpotFree(inst, x - 3f, z2)
                            || !FefRealmBuild.StepSpotFree(inst, x + 3f, z2)) {
                            continue;
                        }
                        float z0 = z2 - 11f;
                        if (lay.IsWater(x, z0) || FefRealmBuild.StepLayoutWhy(inst, x, z0) == "building"
                            || FefRealmBuild.StepLayoutWhy(inst, x + 1.5f, z0) == "building") {
                            continue;
                        }
                        // Camera spot 1.5 m to the side, 2.2 m above the ground 11 m back; target
                        // point halfway between the ground below the step and above it.
                        float gs = inst.Ground(x, z + ease);
                        high = inst.Anchor + new Vector3(x + 1.5f, inst.Ground(x + 1.5f, z0) + 2.2f, z0);
                        low = inst.Anchor + new Vector3(x, (inst.Ground(x, z2 - ease) + gs) * 0.5f, z2);
                        // The view from 2.2 m above the ground 11 m back towards the step; taken when the first
                        // 70 % of the sight line is clear.
                        Vector3 span = Vector3.Lerp(high, low, 0.7f);
                        // Takes the first spot from which the line to 70 % of the way is clear of
                        // these layers.
                        if (!Physics.Linecast(high, span, LayerMask.GetMask("Default", "static_solid", "piece", "Default_small"),
                                QueryTriggerInteraction.Ignore)) {
                            got = true;
                            break;
                        }
                    }
                    if (got) {
                        // Photos are numbered per line found, and only one that was written joins
                        // the report.
                        string file = Path.Combine(FefRealmAudit.PhotoDir, FefRealmAudit.PhotoBase(inst) + "-step" + (++j) + ".jpg");
                        if (FefRealm.ShotJpg(high, low, file, null, 960, 540)) {
                            rep.Photos.Add(Path.GetFileName(file));
                        }
                    }
                }
                FefRealmAudit.Write();
            } catch (Exception ex) {
                Log("  step pictures: " + ex.Message);
            }
            // Every rock set must have a matching record, and at least one rock must exist.
            E(rocks.Count > 0 && recs.Count == rocks.Count, "rocks set " + rocks.Count + ", recorded " + recs.Count);
            // Coverage per line: the share of the free spots along it (every 0.5 m) that a rock covers.
            List<string> short0 = new List<string>();
            foreach (double[] cl in lay.Cliffs) {
                float z = (float)cl[0];
                float z2 = z - ease * 0.15f;
                // A rock belongs to this line when its z is within 1 cm of the rock line.
                List<FefRealmBuild.StepRock> on = rocks.Where(rk => Mathf.Abs(rk.Z - z2) < 0.01f).ToList();
                int free = 0;
                int lined = 0;
                // Checks every 0.5 m across 90 % of the radius to each side; a spot covered by a
                // rock counts as free too, so the cover never exceeds 1.
                for (float x = -wide * 0.9f; x <= wide * 0.9f; x += 0.5f) {
                    bool has = on.Any(rk => Mathf.Abs(x - rk.X) <= rk.HalfLen);
                    if (has) {
                        lined++;
                    }
                    if (has || FefRealmBuild.StepSpotFree(inst, x, z2)) {
                        free++;
                    }
                }
                // A line with no free spot counts as fully covered. Example: 40 free spots with 26
                // covered gives 0.65, which passes the 0.6 limit.
                float cover = free > 0 ? (float)lined / free : 1f;
                Log("    " + (cl[1] == 1 ? "cliff" : "terrace") + " z " + z.ToString("0.0") + ": " + on.Count
                    + " rocks, cover " + (cover * 100f).ToString("0") + " % of " + (free * 0.5f).ToString("0") + " m free");
                if (cover < StepCoverMin) {
                    short0.Add("z " + z.ToString("0.0") + " " + (cover * 100f).ToString("0") + " %");
                }
            }
            E(short0.Count == 0, "steps under " + (StepCoverMin * 100).ToString("0") + " % lined: " + string.Join(", ", short0));
            // Each rock's top must reach within 0.3 m of the upper edge and stay under 1.5 m above it.
            const float over = 1.5f;
            int low1 = 0;
            int over1 = 0;
            float lowest = 0f;
            float overMost = 0f;
            foreach (FefRealmAudit.Rec r in recs) {
                // A record without renderers has no height to check and is skipped.
                Renderer[] rr = r.Go.GetComponentsInChildren<Renderer>();
                if (rr.Length == 0) {
                    continue;
                }
                // Joins every renderer's bounds so the top is the highest point of the whole rock.
                Bounds b = rr[0].bounds;
                foreach (Renderer q in rr) {
                    b.Encapsulate(q.bounds);
                }
                Vector3 lo = r.Go.transform.position - inst.Anchor;
                // Matches each recorded rock to the nearest set rock by x and z.
                FefRealmBuild.StepRock rk = rocks.OrderBy(q => (new Vector2(q.X, q.Z) - new Vector2(lo.x, lo.z)).sqrMagnitude).First();
                // Undoes the 0.15 ease offset to get back the line's own z.
                float zl = rk.Z + ease * 0.15f;
                float gl = inst.Anchor.y + inst.Ground(rk.X, zl + ease * StepCoverMin);
                // Height of the rock's top over the upper edge; below -0.3 m counts as too low,
                // above 1.5 m as too high.
                float dlow = b.max.y - gl;
                if (dlow < -0.3f) {
                    low1++;
                    lowest = Mathf.Min(lowest, dlow);
                }
                if (dlow > over) {
                    over1++;
                    overMost = Mathf.Max(overMost, dlow);
                }
            }
            Log("  tops: " + low1 + " under the upper edge (worst " + lowest.ToString("0.00")
                + " m), " + over1 + " over 1.5 m above it (worst " + overMost.ToString("0.00") + " m)");
            E(low1 == 0, low1 + " rocks don't reach the upper edge");
            E(over1 == 0, over1 + " rocks stick up over 1.5 m above the upper edge");
            // Keeps ground findings on prefabs named like a recorded step rock, for these five
            // checks.
            List<FefRealmAudit.Hit> hits = rep.Hits.Where(h => h.Cat == "ground"
                && recs.Any(x => x.Name == h.Prefab)
                && (h.Check == "floating" || h.Check == "road" || h.Check == "door" || h.Check == "buried" || h.Check == "clipping")).ToList();
            foreach (FefRealmAudit.Hit h in hits.Take(5)) {
                Log("    " + h.Check + " " + h.Prefab + " at " + h.Local.ToString("F1") + ": " + h.Note);
            }
            // Clipping findings are logged but allowed; any of the other four fails the step.
            E(hits.Count(h => h.Check != "clipping") == 0, hits.Count + " audit findings on step rocks");
        }

        /// <summary>A chest placed 0.7 m to either side of each cliff or terrace line must not float more than 10 cm
        /// above the ground mesh; the worst float and the worst sink are logged. No plant or prop may stand on
        /// ground steeper than about 35 degrees.</summary>
        private static void Cliff(Player player, string seed, Action<string> Log) {
            FefRealmBuild.Instance inst = Here(player, seed);
            RLayout lay = inst.Realm.Layout;
            E(lay.Cliffs.Count > 0, seed + " has no cliff or terrace line");
            // The chest is the test piece; the bench is taken if no chest template exists.
            RealmTpl tpl = FefRealmBuild.Tpl("piece_chest_wood", "piece_bench01");
            E(tpl != null, "no chest template");
            bool save = FefRealmAudit.Recording;
            // Recording is off so the test chests stay out of the audit, and it is restored in
            // finally.
            FefRealmAudit.Recording = false;
            // worst starts at negative infinity so the first tested gap always replaces it.
            float worst = float.NegativeInfinity;
            float sink = 0f;
            string w = "";
            string s = "";
            int tested = 0;
            int floating = 0;
            try {
                foreach (double[] cl in lay.Cliffs) {
                    float z = (float)cl[0];
                    string kind = cl[1] == 1 ? "cliff" : "terrace";
                    // Tests four spots along each line, 0.7 m to the lower and to the upper side.
                    foreach (float x in new[] { -8f, -3f, 3f, 8f }) {
                        foreach (float side in new[] { -0.7f, 0.7f }) {
                            float z2 = z + side;
                            // Spots on water or outside 85 % of the radius are skipped.
                            if (lay.IsWater(x, z2) || new Vector2(x, z2).magnitude > inst.Radius * 0.85f) {
                                continue;
                            }
                            GameObject g = FefRealmBuild.PlaceBase(tpl, inst.World(x, z2, 0f), Quaternion.identity,
                                Vector3.one, null, "F:\\Valheim Mod\\FefSelfTest262.cs", "Cliff");
                            try {
                                // The corner gaps against the ground mesh the player walks on.
                                List<KeyValuePair<Vector3, float>> corners = FefRealmAudit.CornerGaps(g, tpl, (wx, wz) =>
                                    FefRealmAudit.MeshYAt(inst, wx, wz, out float gs) ? gs : float.NaN, false);
                                if (corners.Any(g2 => float.IsNaN(g2.Value))) {
                                    continue;
                                }
                                tested++;
                                // The smallest corner gap is how far the lowest corner floats, so
                                // a piece floats only when even that corner is over 10 cm up.
                                float gap = corners.Min(g2 => g2.Value);
                                string at = kind + " z " + z.ToString("0.0") + " at (" + x.ToString("0") + ", " + z2.ToString("0.0") + ")";
                                if (gap > 0.1f) {
                                    floating++;
                                }
                                if (gap > worst) {
                                    worst = gap;
                                    w = at;
                                }
                                // A negative gap means the piece is sunk; the deepest sink is
                                // kept.
                                if (-gap > sink) {
                                    sink = -gap;
                                    s = at;
                                }
                            } finally {
                                // Each test chest is destroyed right after its measurement, even
                                // when the measurement throws.
                                UnityEngine.Object.Destroy(g);
                            }
                        }
                    }
                }
            } finally {
                FefRealmAudit.Recording = save;
            }
            // At least one spot must have been measured, or the step proves nothing.
            E(tested > 0, "no spot next to a cliff or terrace line was on dry ground inside the rim");
            Log("  " + tested + " props within 0.7 m of " + lay.Cliffs.Count + " step line(s): " + floating + " float over "
                + G(0.1f) + " m; worst float " + G(worst) + " m (" + w + "), worst sunk " + G(sink) + " m (" + s + ")");
            if (FefRealmAudit.Gates || FefRealmAudit.GroundGate) {
                E(floating == 0, floating + " of " + tested + " props next to a step float (worst " + G(worst) + " m, " + w + ")");
            } else {
                Log("  baseline (T2 switches the gate on)");
            }
            // Candidates are ground pieces that are not rocks, placed by BuildDetails or Props,
            // whose slope from SlopeDeg is over 36 degrees.
            List<FefRealmAudit.Rec> plants = (inst.Placed ?? new List<FefRealmAudit.Rec>()).Where(x =>
                x.Go != null && x.Cat == "ground" && x.Sub != "rock" && (x.Who == "BuildDetails" || x.Who == "Props"))
                .Where(x => {
                    Vector3 l = x.Go.transform.position - inst.Anchor;
                    return FefRealmBuild.SlopeDeg(inst, l.x, l.z) > 36f;
                }).ToList();
            Log("  " + plants.Count + " plants or props on ground steeper than " + 35f.ToString("0") + " degrees"
                + (plants.Count > 0 ? ": " + string.Join(", ", plants.Take(6).Select(x =>
                    x.Name + " at " + ((x.Go.transform.position - inst.Anchor)).ToString("F1"))) : ""));
            // Steep plants fail only with the general gates or the ground gate on.
            if (FefRealmAudit.Gates || FefRealmAudit.GroundGate) {
                E(plants.Count == 0, plants.Count + " plants or props stand on a steep band");
            }
        }

        /// <summary>Raises the loaded chests and signs of a place by 0.4 m, remembers them and runs the furniture
        /// check.</summary>
        private static void Reseat(Player player, string seed, Action<string> Log) {
            FefRealmBuild.Instance inst = Here(player, seed);
            RealmRecord rec = FefRealm.Records.FirstOrDefault(r => r.Key == inst.Key);
            E(rec != null, "no record for " + inst.Key);
            FefRealm.FurniturePlan(FefRealmBuild.MakeInstance(rec.Key, FefRealm.Gen(rec), rec.Slot));
            List<ZNetView> furn = new List<ZNetView>();
            foreach (KeyValuePair<ZDO, ZNetView> kv in ZNetScene.instance.m_instances) {
                ZDO z = kv.Key;
                ZNetView v = kv.Value;
                // Keeps only loaded views of this place's ZDOs whose prefab is the wooden chest or
                // the sign.
                if (z == null || v == null || z.GetString(FefRealm.ZKeyHash, "") != inst.Key) {
                    continue;
                }
                string nm = v.GetPrefabName();
                if (nm != "piece_chest_wood" && nm != "sign") {
                    continue;
                }
                // Passes 1.15 as the margin to inst.Contains.
                if (inst.Contains(v.transform.position, 1.15f)) {
                    furn.Add(v);
                }
            }
            E(furn.Count > 0, "no chest or sign of " + seed + " is loaded");
            foreach (ZNetView v in furn) {
                ZDO z = v.GetZDO();
                // Takes ownership of the ZDO before changing its position.
                if (!z.IsOwner()) {
                    z.SetOwner(ZDOMan.GetSessionID());
                }
                // Moves both the ZDO and the transform by 0.4 m, so stored and shown positions
                // match.
                Vector3 p = v.transform.position + Vector3.up * 0.4f;
                z.SetPosition(p);
                v.transform.position = p;
            }
            s_raised.Clear();
            // Remembers the ids before the check runs, because the check may replace pieces.
            s_raised.AddRange(furn.Select(v => v.GetZDO().m_uid));
            // Runs the furniture check right after raising; ReseatCheck then sees whether it put
            // the pieces back.
            Log("  raised " + furn.Count + " pieces (chest, signs) by 0.4 m; " + FefRealm.CheckFurniture(rec, false).Replace("\n", "; "));
        }

        private static void ReseatCheck(Player player, string seed, Action<string> Log) {
            FefRealmBuild.Instance inst = Here(player, seed);
            RealmRecord rec = FefRealm.Records.FirstOrDefault(r => r.Key == inst.Key);
            E(rec != null, "no record for " + inst.Key);
            // The plan spots come from an instance rebuilt from the record, the same way Agree
            // rebuilds it.
            List<FefRealm.FurniturePiece> plan = FefRealm.FurniturePlan(FefRealmBuild.MakeInstance(rec.Key, FefRealm.Gen(rec), rec.Slot));
            int n = 0;
            int nd = 0;
            float worst = 0f;
            string what = "";
            foreach (KeyValuePair<ZDO, ZNetView> kv in ZNetScene.instance.m_instances) {
                ZDO z = kv.Key;
                ZNetView v = kv.Value;
                // Skips ZDOs that are no longer valid as well as pieces of other places.
                if (z == null || v == null || !z.IsValid() || z.GetString(FefRealm.ZKeyHash, "") != inst.Key) {
                    continue;
                }
                string nm = v.GetPrefabName();
                if (nm != "piece_chest_wood" && nm != "sign") {
                    continue;
                }
                n++;
                Vector3 p = z.GetPosition();
                // Matches each piece to the nearest plan spot of its own kind by x and z, then
                // measures the full distance.
                FefRealm.FurniturePiece near = plan.Where(f => f.Is(nm))
                    .OrderBy(f => new Vector2(f.Pos.x - p.x, f.Pos.z - p.z).sqrMagnitude).FirstOrDefault();
                // A piece with no plan spot of its kind counts as 99 m off.
                float d = near != null ? Vector3.Distance(near.Pos, p) : 99f;
                if (d > 0.05f) {
                    nd++;
                }
                if (d > worst) {
                    worst = d;
                    what = nm + (near != null ? " " + G(p.y - near.Pos.y) + " m above its spot" : " with no plan spot");
                }
            }
            // A raised id that no longer resolves to a ZDO means the piece was destroyed and
            // placed again instead of moved.
            int gone = s_raised.Count(id => ZDOMan.instance.GetZDO(id) == null);
            Log("  " + (s_raised.Count - gone) + " of the " + s_raised.Count + " raised pieces were moved; "
                + gone + " were destroyed and placed again");
            // Pieces placed again count as not re-seated, like pieces more than 5 cm off.
            nd += gone;
            if (gone > 0 && what.Length == 0) {
                what = gone + " placed again instead of moved";
            }
            // The planned count is only logged, not compared with n.
            int expect = plan.Count(f => f.Kind == "chest" || f.Kind == "sign");
            Log("  " + n + " chests and signs (plan: " + expect + "); " + nd + " more than 5 cm from their plan spot (worst "
                + G(worst) + " m" + (what.Length > 0 ? ": " + what : "") + ")");
            E(n > 0, "no chest or sign of " + seed + " is loaded after the check");
            if (FefRealmAudit.Gates || FefRealmAudit.ReseatGate) {
                E(nd == 0, nd + " pieces not re-seated (worst " + G(worst) + " m, " + what + ")");
            } else {
                Log("  baseline (T2's re-seat switches the gate on)");
            }
        }

        // The twelve chosen places.
        public static readonly string[] Core = {
            "aud cliffside|kind=village site=cliffside biome=mountain time=noon weather=clear",
            "aud motte|kind=castle site=motte biome=meadows time=noon weather=clear",
            "aud lakecastle|kind=castle site=lakecastle biome=meadows time=noon weather=clear",
            "aud stilts|kind=village site=stilts biome=swamp time=noon weather=clear",
            "aud isles|kind=castle site=clifffort biome=isles time=noon weather=clear",
            "aud fishing|kind=village site=fishing biome=coast time=noon weather=clear",
            "aud ruined|kind=castle site=ruinedcastle biome=blackforest time=noon weather=clear",
            "aud stones|kind=ruin site=stones biome=meadows time=noon weather=clear",
            "aud capital|kind=town site=capital biome=plains time=noon weather=clear",
            "aud camp|kind=camp site=goblincamp biome=plains time=noon weather=clear",
            "aud tavern|kind=tavern site=roadinn biome=meadows time=noon weather=clear",
            "aud mine|kind=ruin site=mine biome=underdark"
        };

        /// <summary>The four fixed seeds.</summary>
        public static readonly string[] Fixed4 = { "aud vale853|", "aud yew994|", "aud lark581|", "aud elder819|" };
    }
}
