/*
 * Records every prefab a forged realm places and later checks those pieces with physics queries,
 * writing the results as markdown and JSON reports. During a build, Note attaches a Rec to the
 * realm instance the placement lands in, and Classify sorts it into a category and a sub-kind.
 * Check then gathers those records plus the networked furniture and runs the per-piece, door,
 * road, portal, ground and people checks in turn. Each check adds Hits to one PlaceRep, and
 * ApplyLimits turns deep clipping and excess warnings into fails. A run goes Begin, then builds
 * with Check per realm and optionally Photos, then Write, then End. Reports, RunName and the
 * shared collider and raycast buffers are static state used across all of these.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using Jotunn.Entities;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// The realm audit. Every prefab a forged realm places is recorded as it is placed: where it asked
    /// to go, which call placed it. The record is then checked against the pieces themselves: is
    /// something floating or overhanging, buried, standing in water, too far out, a wall piece with no
    /// wall, or clipping into another piece. Door zones must let a person out, roads must be free, the
    /// portal and the arrival spot must be clear, the ground mesh must match its formula, and people
    /// must stand on the ground. Pictures come from overview spots and from the worst fails; the
    /// results are written as markdown and JSON.
    /// </summary>
    public static class FefRealmAudit
    {
        /// <summary>
        /// Raised by Begin and lowered by End.
        /// </summary>
        public static bool Recording;

        /// <summary>Whether failures fail the self-test</summary>
        public static bool Gates = true;
        public static bool GroundGate = true;
        public static bool ReseatGate = true;
        public static bool SettleGate = true;

        // Warnings of one kind above base (x) plus x.y per 100 recorded pieces fail the round
        public static readonly Dictionary<string, Vector2> WarnLimit = new Dictionary<string, Vector2>
        {
            { "clipping",  new Vector2(10f, 14f) },
            { "road",      new Vector2(3f, 2f) },
            { "door",      new Vector2(5f, 0f) },
            { "npc",       new Vector2(1f, 0f) },
            { "animal",    new Vector2(1f, 0f) },
            { "overhang",  new Vector2(2f, 0f) },
        };
        /// <summary>A foot gap above this is floating</summary>
        public const float FloatMax = 0.1f;
        /// <summary>A centre gap above this while a corner touches is an overhang; also the door capsule's radius</summary>
        public const float OverhangGap = 0.35f;
        /// <summary>A wall piece needs something solid this close</summary>
        public const float WallReach = 0.3f;
        /// <summary>A clipping warning deeper than this fails</summary>
        public static float ClipFail = 1f;
        /// <summary>A clip deeper than this is noted</summary>
        public const float ClipDepth = 0.25f;
        /// <summary>Nothing should stand further out than this share of the radius</summary>
        public const float RimFrac = 0.95f;

        /// <summary>
        /// Check adds one report per realm it runs on. Begin clears the list, and Totals, FixList,
        /// Markdown and Json read all of it.
        /// </summary>
        public static readonly List<PlaceRep> Reports = new List<PlaceRep>();
        /// <summary>
        /// Set by Begin. It is used in the markdown heading and as the "run" field of the JSON.
        /// </summary>
        public static string RunName = "realmaudit";

        /// <summary>
        /// Set after the first exception in Note, so a run logs at most one note failure however
        /// many placements fail.
        /// </summary>
        static bool s_noteErr;

        /// <summary>The failure limit for a check on a realm with this many recorded pieces</summary>
        public static int Limit(string check, int pieces)
        {
            // Worked example: "clipping" is (10, 14). With 250 recorded pieces this gives 10 + 14
            // × 250 / 100 = 45. "road" with 120 pieces gives 3 + 2.4 = 5.4, floored to 5. A name
            // not in WarnLimit returns int.MaxValue, so it never adds a "too many" fail.
            Vector2 lim;
            if (!WarnLimit.TryGetValue(check, out lim)) return int.MaxValue;
            return Mathf.FloorToInt(lim.x + lim.y * pieces / 100f);
        }

        /// <summary>
        /// Records one placement on the realm instance it lands in. Never touches the placement itself.
        /// </summary>
        internal static void Note(GameObject go, RealmTpl t, string mode, Vector3 at,
                                  string file, string who)
        {
            // A null object is dropped silently. Any other trouble is caught below, so recording
            // never breaks the build that calls it.
            if (go == null) return;
            try
            {
                // Placements that fall in no realm instance are not recorded.
                FefRealmBuild.Instance inst = FefRealm.InstanceAt(at);
                if (inst == null) return;
                if (inst.Placed == null) inst.Placed = new List<Rec>();
                var rec = new Rec
                {
                    Go = go, T = t, Mode = mode ?? "",
                    File = Path.GetFileNameWithoutExtension(file ?? "") ?? "",
                    Who = who ?? ""
                };
                // Planned is the rise above the formula ground at the piece's own spot. For
                // example, a local y of 12.3 over ground at 12.0 gives 0.3. It must be set before
                // Classify, which reads it for the "raised" category.
                Vector3 local = at - inst.Anchor;
                rec.Planned = local.y - inst.Ground(local.x, local.z);
                Classify(rec);
                inst.Placed.Add(rec);
            }
            catch (Exception e)
            {
                if (!s_noteErr)
                {
                    s_noteErr = true;
                    Jotunn.Logger.LogWarning("Realm audit: note: " + e);
                }
            }
        }

        /// <summary>What a recorded piece is, for the checks: kind of prefab, kind of statement</summary>
        public static void Classify(Rec r)
        {
            // The template's name wins over the object's name, since the object's name may carry
            // extras the patterns do not expect.
            string n = (r.T != null ? r.T.Name : r.Go.name).ToLowerInvariant();
            string who = r.Who;
            string file = r.File;
            // The first matching rule sets the category and returns, so the order matters. For
            // example, a sign placed by ItemsOn becomes "wall", because the wall-name pattern is
            // tested before the ItemsOn rule.
            bool home = file == "FefRealmBuild" || file == "FefRealmDecor";
            // The sub-kind is taken from the name first, and some rules below overwrite it
            // (cliffrock, setpiece).
            r.Sub = SubOf(n);
            if (home && who == "DressSteps") { r.Cat = "ground"; r.Sub = "cliffrock"; return; }
            if (file == "FefV136Doors") { r.Cat = "door"; return; }
            if (file == "FefRealmSetPieces") { r.Cat = "structure"; r.Sub = "setpiece"; return; }
            if (file == "FefRealmBuild" && who == "Gate") { r.Cat = "portal"; return; }
            if (WallName.IsMatch(n)) { r.Cat = "wall"; return; }
            if (who == "ItemsOn") { r.Cat = "onTop"; return; }
            if (who == "Boat") { r.Cat = "water"; return; }
            if (who == "Animals" || AnimalName.IsMatch(n)) { r.Cat = "animal"; return; }
            if (who == "Npcs" || NpcName.IsMatch(n)) { r.Cat = "npc"; return; }
            if (r.Mode == "grid") { r.Cat = "structure"; return; }
            if (home && StructWho.Contains(who)) { r.Cat = "structure"; return; }
            if (home && who == "Structure") { r.Cat = n.Contains("cart") ? "ground" : "structure"; return; }
            if (home && who == "Decor" && n.Contains("stair")) { r.Cat = "structure"; return; }
            // Only pieces from outside the home build files that were planned more than half a
            // metre up count as raised. They then skip the float and bury checks but still get the
            // clipping check.
            if (!home && r.Planned > 0.5f) { r.Cat = "raised"; return; }
            r.Cat = "ground";
        }

        /// <summary>
        /// Tests run in order and the first match wins. "pickable_" anything is a plant, and a name
        /// containing "_log" is a prop before the tree pattern can see it. So "birch_log" is a
        /// prop, while a plain "birch" is a tree.
        /// </summary>
        static string SubOf(string n)
        {
            if (n.StartsWith("pickable_") || n.Contains("bush") || n.Contains("grass") || n.Contains("vines") || n.Contains("flower") || n.Contains("dandelion")) return "plant";
            if (n.Contains("_log") || n.EndsWith("log")) return "prop";
            if (TreeName.IsMatch(n)) return "tree";
            if (n.Contains("pillar") || n.Contains("gravestone") || n.Contains("runestone")) return "stone";
            if (n.Contains("rock") || n.Contains("boulder") || n.Contains("cliff")) return "rock";
            return "prop";
        }

        /// <summary>
        /// Lists from the home build files whose pieces count as structures. Structures are checked
        /// only for the rim.
        /// </summary>
        static readonly HashSet<string> StructWho = new HashSet<string>
            { "WallLine", "House", "Tower", "Gatehouse", "Tent", "Dock", "Stilts", "Well", "Bridge", "Wreck", "Boardwalk", "Cave", "WallRun", "Floor", "Plinth" };
        /// <summary>
        /// Anchored at the start of the name, so only names beginning with these words count as
        /// wall-hung pieces.
        /// </summary>
        static readonly Regex WallName = new Regex("^(piece_walltorch|sign|itemstand|trophy|shield)", RegexOptions.IgnoreCase);
        static readonly Regex AnimalName = new Regex("^(boar|hen|deer|lox|wolf|hare|asksvin|moose|neck|chicken|seagal|crow|bird|fox|goat)", RegexOptions.IgnoreCase);
        static readonly Regex NpcName = new Regex("^(haldor|hildir|bogwitch)", RegexOptions.IgnoreCase);
        /// <summary>
        /// Unanchored except for "fir", so any name containing "tree", "oak" and the rest is a
        /// tree.
        /// </summary>
        static readonly Regex TreeName = new Regex("(tree|oak|beech|birch|^fir|pine|yggashoot|shrub|sapling)", RegexOptions.IgnoreCase);

        // ---- results ----------------------------------------------------------

        public class Rec
        {
            /// <summary>
            /// The placed object. Check drops records whose object is destroyed or inactive.
            /// </summary>
            public GameObject Go;
            public RealmTpl T;        // null for a piece found in the scene rather than placed from a template
            public string Label;      // the prefab's name when there is no table entry
            public string Mode = "";  // the way it was put down: pivot/settle/grid and the like
            public string File = "";  // the call that placed it
            public string Who = "";   // the list within that file
            public string Cat = "";   // structure/wall/door/npc/animal/portal/ground/onTop/raised/water/furniture
            public string Sub = "";   // tree/rock/plant/stone/prop
            public float Planned;     // planned rise above its own spot's ground, metres
            public string Name { get { return Label ?? (T != null ? T.Name : (Go != null ? Go.name : "?")); } }
            public string By { get { return (File.Length > 0 ? File + "." : "") + Who; } }
        }

        public class Hit
        {
            /// <summary>
            /// The same string is the key in PlaceRep.Fails or Warns, and in the totals.
            /// </summary>
            public string Check;      // floating / overhang / buried / in water / wall-hung / outside rim / clipping / door / road / portal / npc / animal / too many ...
            public string Prefab;
            public string Cat, By;
            /// <summary>
            /// World is the spot in the scene. Local is the same spot minus the instance anchor,
            /// and it is what the reports print.
            /// </summary>
            public Vector3 World, Local;
            public float Val;         // metres off, or depth of the overlap
            /// <summary>
            /// For a warning, Add scales this down by FloatMax, so warnings sort below fails of
            /// similar size.
            /// </summary>
            public float Score;       // sort key
            public bool Warn;         // a warning: counted, only too many of them fail
            public string Note = "";
        }

        public class PlaceRep
        {
            public string Key, Name, Seed;
            public string Site, Biome;
            /// <summary>
            /// Counts per check name. A hit lands in exactly one of these two, and ApplyLimits may
            /// move clipping hits from Warns to Fails.
            /// </summary>
            public readonly Dictionary<string, int> Fails = new Dictionary<string, int>();
            public readonly Dictionary<string, int> Warns = new Dictionary<string, int>();
            public readonly List<Hit> Hits = new List<Hit>();
            public readonly List<string> Photos = new List<string>();
            /// <summary>
            /// The one-line summary, filled by Check once all checks have run.
            /// </summary>
            public string Line;
            public int FailCount { get { return Fails.Values.Sum(); } }
            /// <summary>
            /// Recorded counts only noted placements, not the scanned furniture. It is the piece
            /// count the warning limits scale with.
            /// </summary>
            public int Objects, Recorded, NoCollider, Raised;
            public int Furniture, People, Animals, Doors, RoadSamples;
            public float BuildMs, CheckMs;
            /// <summary>
            /// Filled by GroundVsFormula. These stay zero when there is no ground collider or no
            /// sample hit it.
            /// </summary>
            public float GroundMax, GroundP95;
            public int GroundOver;
            public Vector3 GroundWorst;
        }

        // ---- a run of rounds ---------------------------------------------------

        /// <summary>Start recording one run: forget earlier reports and old pictures</summary>
        public static void Begin(string name)
        {
            // Clearing the reports here means a report from a previous run never leaks into this
            // run's totals.
            RunName = name;
            Reports.Clear();
            Recording = true;
            // Old realm pictures are removed from both the picture folder and the copy folder, so
            // Write does not copy stale shots. A file that cannot be deleted is skipped.
            foreach (string dir in new[] { PhotoDir, OutDir })
            {
                if (dir == null || !Directory.Exists(dir)) continue;
                foreach (string f in Directory.GetFiles(dir, "realm*.jpg"))
                    try { File.Delete(f); } catch { }
            }
        }

        public static void End() { Recording = false; }

        /// <summary>Picture folder in the BepInEx directory</summary>
        public static string PhotoDir => Path.Combine(Paths.BepInExRootPath, "fef-realm-audit");

        /// <summary>Claude outputs of the repo named by FEF_REPO, when that folder exists</summary>
        public static string OutDir
        {
            // Uses the folder named by FEF_REPO, with a fixed fallback path when the variable is
            // empty. It returns null unless that repo's output folder already exists, and Write
            // then skips the copy.
            get
            {
                string repo = Environment.GetEnvironmentVariable("FEF_REPO");
                if (string.IsNullOrEmpty(repo)) repo = @"F:\Valheim Mod";
                string d = Path.Combine(repo, "Claude outputs");
                return Directory.Exists(d) ? Path.Combine(d, "realm-audit") : null;
            }
        }

        // ---- the checks -------------------------------------------------------

        static int Solid
        {
            get
            {
                // The mask is computed on first use and cached. The -1 sentinel marks it as not
                // yet computed.
                if (s_solid == -1)
                    s_solid = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
                return s_solid;
            }
        }
        static int s_solid = -1;

        /// <summary>
        /// Shared buffers for the non-allocating queries. Each check reads its results before the
        /// next query reuses the same array.
        /// </summary>
        static readonly RaycastHit[] s_rays = new RaycastHit[48];
        static readonly Collider[] s_cols = new Collider[64];
        /// <summary>
        /// A separate buffer for the per-collider overlap in Clipping.
        /// </summary>
        static readonly Collider[] s_cols2 = new Collider[24];

        /// <summary>
        /// The terrain mesh is the child named "ground" under the instance's shell. Without a shell
        /// or that child, this returns null and the mesh-based checks are skipped.
        /// </summary>
        static Collider GroundCol(FefRealmBuild.Instance inst)
        {
            if (inst.Shell == null) return null;
            Transform t = inst.Shell.transform.Find("ground");
            return t != null ? t.GetComponent<Collider>() : null;
        }

        static bool MeshY(Collider g, float x, float z, out float y)
        {
            y = 0f;
            if (g == null) return false;
            // The ray starts 20 m above the collider's top and reaches 40 m below its bottom. Only
            // this one collider is tested, so pieces standing on the ground cannot hide it.
            float top = g.bounds.max.y + 20f;
            RaycastHit h;
            if (!g.Raycast(new Ray(new Vector3(x, top, z), Vector3.down), out h, top - g.bounds.min.y + 40f)) return false;
            y = h.point.y;
            return true;
        }

        /// <summary>The terrain's own mesh at local (x,z); false if nothing is there to ask</summary>
        public static bool MeshYAt(FefRealmBuild.Instance inst, float x, float z, out float y)
        {
            return MeshY(GroundCol(inst), x, z, out y);
        }

        /// <summary>
        /// Returns the four bottom corners of the template box in world space, each paired with its
        /// height above surfaceY. A negative height means that corner is below the surface. When
        /// settled is true, the base is Bottom(t) instead of the box minimum.
        /// </summary>
        public static List<KeyValuePair<Vector3, float>> CornerGaps(GameObject go, RealmTpl t,
                                                                    Func<float, float, float> surfaceY,
                                                                    bool settled = false)
        {
            var res = new List<KeyValuePair<Vector3, float>>();
            Transform tr = go.transform;
            Bounds b = t.B;
            Vector3 ex = b.extents;
            float baseY = settled ? FefRealmBuild.Bottom(t) : b.min.y;
            for (int i = 0; i < 4; i++)
            {
                // Bit 0 of i picks the x side and bit 1 picks the z side, so i = 0 to 3 gives each
                // corner once.
                Vector3 p = tr.TransformPoint(new Vector3(
                    b.center.x + ((i & 1) == 0 ? -ex.x : ex.x), baseY,
                    b.center.z + ((i & 2) == 0 ? -ex.z : ex.z)));
                res.Add(new KeyValuePair<Vector3, float>(p, p.y - surfaceY(p.x, p.z)));
            }
            return res;
        }

        static bool Own(Collider c, Transform self)
        {
            // A null collider also counts as own, so callers skip it.
            return c == null || (self != null && c.transform.IsChildOf(self));
        }

        static bool Shell(Collider c, FefRealmBuild.Instance inst)
        {
            return inst.Shell != null && c.transform.IsChildOf(inst.Shell.transform);
        }

        static bool Wildlife(Collider c)
        {
            // A character that is also a building piece does not count as wildlife.
            return c.GetComponentInParent<Character>() != null && c.GetComponentInParent<Piece>() == null;
        }

        static bool IsDoor(Collider c)
        {
            // A door is recognised by its component, by an object named fef_door, or by a closed
            // panel that is a direct child of one.
            return c.GetComponentInParent<FefDoor>() != null
                || c.transform.name == "fef_door"
                || (c.transform.parent != null && c.transform.parent.name == "fef_door"); // closed panel
        }

        static float Gap(FefRealmBuild.Instance inst, Collider ground, Vector3 p, Transform self,
                         out string on)
        {
            Collider dummy;
            return Gap(inst, ground, p, self, out on, out dummy);
        }

        /// <summary>
        /// Returns how far p is above the highest support under it that is not part of self. The
        /// ray starts 0.5 m above p, so a support up to half a metre above p gives a negative gap.
        /// The ground mesh is also asked directly and wins when it is higher. With nothing found
        /// within 60 m, the result is exactly 60, which callers read as "nothing under it".
        /// </summary>
        static float Gap(FefRealmBuild.Instance inst, Collider ground, Vector3 p, Transform self,
                         out string on, out Collider onCol)
        {
            on = null;
            onCol = null;
            float best = float.NegativeInfinity;
            int n = Physics.RaycastNonAlloc(p + Vector3.up * 0.5f, Vector3.down, s_rays, 60f, Solid,
                                            QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                RaycastHit h = s_rays[i];
                if (Own(h.collider, self)) continue;
                if (h.point.y > best) { best = h.point.y; on = h.collider.name; onCol = h.collider; }
            }
            float my;
            if (MeshY(ground, p.x, p.z, out my) && my > best) { best = my; on = "ground"; onCol = ground; }
            return float.IsNegativeInfinity(best) ? 60f : p.y - best;
        }

        /// <summary>One piece's feet: the middle and four low corners of its box, or five points around its pivot</summary>
        static Vector3[] Foot(Rec r, out float height)
        {
            Transform t = r.Go.transform;
            // Pivot-placed pieces and records without a template are judged by five points: the
            // pivot, and four points 0.25 m out along the piece's flattened right axis and its
            // perpendicular. When the right axis points almost straight up, world x is used
            // instead. Without a template the height is taken as 1.8 m.
            if (r.Mode == "pivot" || r.T == null)
            {
                Vector3 o = t.position;
                float c = ClipDepth;
                height = r.T != null ? r.T.B.size.y * Mathf.Abs(t.lossyScale.y) : 1.8f;
                Vector3 fx = t.right; fx.y = 0f;
                fx = fx.sqrMagnitude > 0.01f ? fx.normalized * c : Vector3.right * c;
                Vector3 fz = new Vector3(-fx.z, 0f, fx.x);
                return new[] { o, o + fx, o - fx, o + fz, o - fz };
            }
            Bounds b = r.T.B;
            // The box is shrunk to 80 % so that bevelled edges do not read as floating. The bottom
            // is Bottom(T) for settled pieces and the box minimum otherwise.
            Vector3 ex = b.extents * 0.8f;
            float baseY = r.Mode == "settle" ? FefRealmBuild.Bottom(r.T) : b.min.y;
            Vector3[] all = new Vector3[8];
            // Bit 0 picks the x side, bit 1 the bottom or top, and bit 2 the z side, giving all
            // eight corners.
            for (int i = 0; i < 8; i++)
                all[i] = t.TransformPoint(new Vector3(
                    b.center.x + ((i & 1) == 0 ? -ex.x : ex.x), (i & 2) == 0 ? baseY : b.max.y,
                    b.center.z + ((i & 4) == 0 ? -ex.z : ex.z)));
            // The four lowest corners in world space are taken, so a tipped piece is judged by
            // whichever face is now at the bottom. The first returned point is their average.
            Vector3[] low = all.OrderBy(v => v.y).Take(4).ToArray();
            height = all.Max(v => v.y) - all.Min(v => v.y);
            Vector3 mid = (low[0] + low[1] + low[2] + low[3]) / 4f;
            return new[] { mid, low[0], low[1], low[2], low[3] };
        }

        /// <summary>
        /// Union of all enabled, non-trigger collider bounds under the object, or of enabled
        /// renderer bounds when it has no such collider. It returns false when neither exists.
        /// hasCol is true only in the collider case.
        /// </summary>
        static bool WorldBox(GameObject go, out Bounds b, out bool hasCol)
        {
            b = default(Bounds);
            bool any = false;
            hasCol = false;
            foreach (Collider c in go.GetComponentsInChildren<Collider>())
            {
                if (!c.enabled || c.isTrigger) continue;
                if (!any) { b = c.bounds; any = true; } else b.Encapsulate(c.bounds);
                hasCol = true;
            }
            if (!any) // no collider of its own: use the renderers
            {
                foreach (Renderer r in go.GetComponentsInChildren<Renderer>())
                {
                    if (!r.enabled) continue;
                    if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds);
                }
            }
            return any;
        }

        static string Owner(Collider c, Dictionary<Collider, Rec> map)
        {
            Rec r;
            // A recorded owner reads like "name (cat, by)". Otherwise the collider's path is
            // printed with up to two parents, as in "a/b/c".
            if (map.TryGetValue(c, out r)) return r.Name + " (" + r.Cat + ", " + r.By + ")";
            Transform t = c.transform;
            string name = t.name;
            for (int i = 0; i < 2 && t.parent != null; i++) { t = t.parent; name = t.name + "/" + name; }
            return name;
        }

        /// <summary>
        /// Invariant culture keeps the decimal point a dot in both the markdown and the JSON.
        /// </summary>
        static string F(float v, string fmt = "0.00") { return v.ToString(fmt, CultureInfo.InvariantCulture); }
        static string V(Vector3 v) { return "(" + F(v.x, "0.0") + ", " + F(v.y, "0.0") + ", " + F(v.z, "0.0") + ")"; }

        /// <summary>
        /// A null record gives a hit with prefab, category and placer "-". FixList leaves such hits
        /// out.
        /// </summary>
        static void Add(PlaceRep rep, FefRealmBuild.Instance inst, string check, Rec r, Vector3 at,
                        float val, float score, bool warn, string note = "")
        {
            var hit = new Hit { Check = check, Prefab = r != null ? r.Name : "-", Cat = r != null ? r.Cat : "-",
                                By = r != null ? r.By : "-", World = at, Local = at - inst.Anchor,
                                Val = val, Score = warn ? score * FloatMax : score, Warn = warn, Note = note };
            rep.Hits.Add(hit);
            // Counts the hit under its check name in the fail or warning table, starting from zero
            // when absent.
            var bucket = warn ? rep.Warns : rep.Fails;
            int n;
            bucket.TryGetValue(check, out n);
            bucket[check] = n + 1;
        }

        /// <summary>
        /// Runs all checks on one built realm and appends the report to Reports. Each check runs
        /// inside its own try, so one that throws is logged and the rest still run. ApplyLimits
        /// runs last, because it needs every warning counted.
        /// </summary>
        public static PlaceRep Check(FefRealmBuild.Instance inst)
        {
            float t0 = Time.realtimeSinceStartup;
            Realm realm = inst.Realm;
            var rep = new PlaceRep { Key = inst.Key, Name = realm.Name, Seed = realm.Seed,
                                     Site = realm.Site?.Id, Biome = realm.Biome?.Id,
                                     BuildMs = inst.BuildMs, Objects = inst.BuildObjects };

            // the details may be hidden: show them for the check
            if (inst.Details != null) inst.Details.SetActive(true);
            // Moved or newly enabled objects must be pushed to the physics scene, or the queries
            // below would see old positions.
            Physics.SyncTransforms();
            Collider ground = GroundCol(inst);

            // Only records whose object still exists and is active are checked. Recorded is taken
            // before the furniture is added, so the warning limits scale with noted pieces only.
            var recs = new List<Rec>((inst.Placed ?? new List<Rec>()).Where(x => x.Go != null && x.Go.activeInHierarchy));
            rep.Recorded = recs.Count;
            recs.AddRange(FurnitureRecs(inst));
            rep.Furniture = recs.Count(x => x.Cat == "furniture");
            rep.Raised = recs.Count(x => x.Cat == "raised");

            var map = new Dictionary<Collider, Rec>();
            // Maps every collider to its record so hits can be named. A collider reachable from
            // two records keeps the first one.
            foreach (Rec r in recs)
                foreach (Collider c in r.Go.GetComponentsInChildren<Collider>())
                    if (!map.ContainsKey(c)) map[c] = r;
            // Each record's position in the list stands for its placement order. Clipping uses it
            // so that each pair of pieces is counted once.
            var index = new Dictionary<Rec, int>();
            for (int i = 0; i < recs.Count; i++) index[recs[i]] = i;

            foreach (Rec r in recs)
            {
                try { CheckPiece(rep, inst, ground, r, map, index); }
                catch (Exception e) { Jotunn.Logger.LogWarning("Realm audit: " + r.Name + ": " + e.Message); }
            }
            try { Doors(rep, inst, map); } catch (Exception e) { Jotunn.Logger.LogWarning("Realm audit: doors: " + e.Message); }
            try { Roads(rep, inst, map); } catch (Exception e) { Jotunn.Logger.LogWarning("Realm audit: roads: " + e.Message); }
            try { Portal(rep, inst, map); } catch (Exception e) { Jotunn.Logger.LogWarning("Realm audit: portal: " + e.Message); }
            try { GroundVsFormula(rep, inst, ground, 1000); }
            catch (Exception e) { Jotunn.Logger.LogWarning("Realm audit: ground: " + e.Message); }
            try { People(rep, inst, ground, recs, map); } catch (Exception e) { Jotunn.Logger.LogWarning("Realm audit: people: " + e.Message); }
            ApplyLimits(rep, inst);

            rep.CheckMs = (Time.realtimeSinceStartup - t0) * 1000f;
            rep.Line = Summary(rep);
            Reports.Add(rep);
            return rep;
        }

        /// <summary>
        /// A clipping warning deeper than ClipFail becomes a fail; more warnings of one kind than the
        /// limit allows add a fail of their own
        /// </summary>
        static void ApplyLimits(PlaceRep rep, FefRealmBuild.Instance inst)
        {
            // Every clipping warning deeper than ClipFail (1 m by default) becomes a fail. Its
            // score becomes its depth, and the count moves from the warning table to the fail
            // table.
            foreach (Hit h in rep.Hits.Where(x => x.Warn && x.Check == "clipping" && x.Val > ClipFail).ToList())
            {
                h.Warn = false;
                h.Score = h.Val;
                h.Note += "; deeper than " + F(ClipFail) + " m";
                rep.Warns["clipping"]--;
                int n; rep.Fails.TryGetValue("clipping", out n);
                rep.Fails["clipping"] = n + 1;
            }
            // Example: 50 clipping warnings on a realm with 250 recorded pieces exceed the limit
            // of 45. This adds one "too many clipping" fail at the anchor, with value and score
            // both 50.
            foreach (var kv in WarnLimit)
            {
                int n; rep.Warns.TryGetValue(kv.Key, out n);
                int lim = Limit(kv.Key, rep.Recorded);
                if (n <= lim) continue;
                Add(rep, inst, "too many " + kv.Key, null, inst.Anchor, n, n, false,
                    n + " " + kv.Key + " warnings, limit " + lim + " for " + rep.Recorded + " pieces");
            }
        }

        static void CheckPiece(PlaceRep rep, FefRealmBuild.Instance inst, Collider ground, Rec x,
                               Dictionary<Collider, Rec> map, Dictionary<Rec, int> index)
        {
            string cat = x.Cat;
            // These categories are checked by Doors and People instead.
            if (cat == "skip" || cat == "door" || cat == "npc" || cat == "animal") return; // doors have their own check

            Transform t = x.Go.transform;
            Vector3[] f = Foot(x, out float height);
            Bounds b;
            bool hasCol;
            WorldBox(x.Go, out b, out hasCol);
            // Structures without a collider are not counted as missing one.
            if (!hasCol && cat != "structure") rep.NoCollider++;
            string noCol = hasCol ? "" : "no collider";

            // too far out from the centre
            Vector3 at = f[0] - inst.Anchor;
            Vector2 o = new Vector2(at.x, at.z);
            if (o.magnitude > inst.Radius * RimFrac)
                Add(rep, inst, "outside rim", x, f[0], o.magnitude, 0.5f, false);

            // Structures and the portal get only the rim check.
            if (cat == "structure" || cat == "portal") return;

            // A sign found as furniture is treated like a wall piece, not a floor piece.
            bool sign = cat == "furniture" && x.Name.ToLowerInvariant().StartsWith("sign");

            // floating: even the best-supported of its foot points is off its support
            if (cat == "ground" || cat == "onTop" || (cat == "furniture" && !sign))
            {
                // This keeps the smallest gap over all foot points, so a piece fails as floating
                // only if even its best-supported point is more than 0.1 m off.
                float worst = float.MaxValue;
                string worstOn = null;
                var each = new float[f.Length];
                for (int i = 0; i < f.Length; i++)
                {
                    string on;
                    each[i] = Gap(inst, ground, f[i], t, out on);
                    if (each[i] < worst) { worst = each[i]; worstOn = on; }
                }
                // A gap of 59 or more can only be Gap's 60 m "nothing hit" value.
                if (worst > FloatMax)
                {
                    Add(rep, inst, "floating", x, f[0], worst, worst, false,
                        (worst >= 59f ? "nothing under it" : "nearest under it: " + worstOn) + (noCol.Length > 0 ? "; " + noCol : ""));
                }
                else if (cat == "ground" && each[0] > OverhangGap && each.Skip(1).Min() <= 0.05f)
                    Add(rep, inst, "overhang", x, f[0], each[0], each[0], true, "centre gap; a corner touches");
            }

            // sunk into the ground: a tree by its pivot, anything else by the share of its height
            if (cat == "ground" || cat == "furniture")
            {
                float py;
                if (MeshY(ground, f[0].x, f[0].z, out py))
                {
                    // Depth of the lowest foot point under the terrain mesh at the centre. It is
                    // negative when the piece is above the mesh.
                    float pivot = py - f.Min(p => p.y);
                    if (x.Sub == "tree" && x.Mode == "pivot")
                    {
                        // A pivot-placed tree fails only when its pivot region is more than 0.6 m
                        // under.
                        if (pivot > 0.6f)
                            Add(rep, inst, "buried", x, f[0], pivot, pivot, false, "pivot " + F(pivot) + " m under the ground");
                    }
                    else
                    {
                        // The floor of 0.05 avoids dividing by a zero height. Example: a rock 2 m
                        // tall with 1.3 m under gives 0.65, over the rock limit of 0.6, so it is
                        // buried. A prop with the same share is buried above 0.5.
                        float frac = pivot / Mathf.Max(0.05f, height);
                        float lim = x.Sub == "rock" ? 0.6f : 0.5f;
                        if (frac > lim)
                            Add(rep, inst, "buried", x, f[0], frac, frac, false, F(pivot) + " m of " + F(height) + " m under the ground");
                    }
                }
            }

            // a wall that is not on a wall
            if (cat == "wall" || sign)
            {
                bool any = false;
                // The piece's world box is grown by WallReach on both horizontal sides and by 5 cm
                // vertically. Any solid that is neither the piece nor the shell counts as a wall.
                Vector3 grow = b.extents + new Vector3(WallReach, 0.05f, WallReach);
                int n = Physics.OverlapBoxNonAlloc(b.center, grow, s_cols, Quaternion.identity, Solid,
                                                   QueryTriggerInteraction.Ignore);
                for (int i = 0; i < n && !any; i++)
                    if (!Own(s_cols[i], t) && !Shell(s_cols[i], inst)) any = true;
                if (!any)
                    Add(rep, inst, "wall-hung", x, b.center, 1f, 1f, false, "no wall within " + F(WallReach, "0.0") + " m" + (noCol.Length > 0 ? "; " + noCol : ""));
            }

            // trees, rocks and poles may stand in water
            bool forgiving = x.Sub == "tree" || x.Sub == "rock" || x.Name.StartsWith("wood_pole", StringComparison.OrdinalIgnoreCase);

            // standing in the water
            if (cat == "ground" || cat == "furniture")
            {
                if (!forgiving)
                {
                    // Height of the lowest foot point relative to the anchor, on the same scale as
                    // WaterY and the ground formula.
                    float lowY = f.Min(p => p.y) - inst.Anchor.y;
                    // All three must hold: the bottom is more than 5 cm under the water level, the
                    // formula ground there is below water, and the layout marks the spot as water.
                    if (lowY < inst.WaterY - 0.05f && inst.Ground(at.x, at.z) < inst.WaterY && inst.Realm.Layout.IsWater(at.x, at.z))
                        Add(rep, inst, "in water", x, f[0], inst.WaterY - lowY, inst.WaterY - lowY, false,
                            "bottom " + F(inst.WaterY - lowY) + " m under the water");
                }
            }

            // clipping into another piece
            if ((cat == "ground" || cat == "onTop" || cat == "wall" || cat == "furniture" || cat == "water" || cat == "raised") && hasCol)
                Clipping(rep, inst, x, map, index);
        }

        /// <summary>
        /// Finds the deepest penetration of this piece into any other solid and reports it as a
        /// clipping warning when deeper than ClipDepth. ApplyLimits later turns those deeper than
        /// ClipFail into fails.
        /// </summary>
        static void Clipping(PlaceRep rep, FefRealmBuild.Instance inst, Rec x, Dictionary<Collider, Rec> map, Dictionary<Rec, int> index)
        {
            Transform t = x.Go.transform;
            float worst = 0f;
            Collider who = null;
            Vector3 where = t.position;
            int e;
            // A piece missing from the index gets -1, so any recorded non-structure it meets
            // counts as placed later and is skipped.
            if (!index.TryGetValue(x, out e)) e = -1;
            int made = 0;
            foreach (Collider c in x.Go.GetComponentsInChildren<Collider>())
            {
                if (!c.enabled || c.isTrigger) continue;
                if (++made > 6) break; // at most six bodies a piece
                Bounds b = c.bounds;
                // The overlap uses the collider's axis-aligned bounds only to gather candidates.
                // ComputePenetration below decides the real overlap.
                int n = Physics.OverlapBoxNonAlloc(b.center, b.extents, s_cols2, Quaternion.identity, Solid,
                                                   QueryTriggerInteraction.Ignore);
                for (int i = 0; i < n; i++)
                {
                    Collider o = s_cols2[i];
                    if (Own(o, t) || Shell(o, inst) || IsDoor(o)) continue;
                    Rec ov;
                    if (map.TryGetValue(o, out ov))
                    {
                        // Copies of the same prefab touching each other are not reported.
                        if (ov == x || ov.Name == x.Name || ov.Cat == "door") continue; // a repeated prop, the doors
                        if (ov.Sub == "tree" && x.Sub == "tree") continue; // trees interleave
                        int ei;
                        // Between two recorded non-structures, only the later-placed piece reports
                        // the overlap, so each pair counts once. Structures are always reported
                        // from the smaller piece's side.
                        if (ov.Cat != "structure" && index.TryGetValue(ov, out ei) && ei > e) continue; // placed later: counted on that one
                    }
                    // A pair of non-convex mesh colliders is skipped, since ComputePenetration
                    // cannot compare two of those. Terrain colliders are skipped too.
                    if (c is MeshCollider mc && !mc.convex && o is MeshCollider mo && !mo.convex) continue;
                    if (o is TerrainCollider) continue;
                    try
                    {
                        Vector3 dir;
                        float d;
                        if (Physics.ComputePenetration(c, c.transform.position, c.transform.rotation,
                                                       o, o.transform.position, o.transform.rotation, out dir, out d))
                        {
                            if (d > worst)
                            {
                                worst = d;
                                who = o;
                                where = Vector3.Lerp(b.center, o.bounds.ClosestPoint(b.center), 0.5f);
                            }
                        }
                    }
                    catch { }
                }
            }
            if (worst > ClipDepth)
                Add(rep, inst, "clipping", x, where, worst, worst, true, F(worst) + " m into " + Owner(who, map));
        }

        /// <summary>
        /// Furniture is not noted during placement. It is found among the networked scene objects
        /// whose ZDO carries this instance's key and that lie within the instance, checked with a
        /// 1.15 factor. Without a network scene, the list is empty.
        /// </summary>
        static IEnumerable<Rec> FurnitureRecs(FefRealmBuild.Instance inst)
        {
            var list = new List<Rec>();
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return list;
            foreach (var kv in scene.m_instances)
            {
                ZDO z = kv.Key;
                ZNetView view = kv.Value;
                if (z == null || view == null) continue;
                if (z.GetString(FefRealm.ZKeyHash, "") != inst.Key) continue;
                if (!inst.Contains(view.transform.position, 1.15f)) continue;
                list.Add(new Rec { Go = view.gameObject, Mode = "pivot", File = "FefRealm", Who = "Furnish", Cat = "furniture",
                                   Sub = "prop", Label = view.GetPrefabName() });
            }
            return list;
        }

        // ---- checks again: doors, roads, the portal, the ground, the people ----

        /// <summary>
        /// Every door zone must let a person out: a person-sized capsule blocked close to the doorway
        /// fails, one blocked only further out is a warning.
        /// </summary>
        static void Doors(PlaceRep rep, FefRealmBuild.Instance inst, Dictionary<Collider, Rec> map)
        {
            foreach (FefRealmBuild.DoorZone dz in FefRealmBuild.DoorZones(inst))
            {
                rep.Doors++;
                Collider block;
                Vector3 at;
                // The 1.2 m pass decides a fail. Only when it is clear does a 2 m pass run, and a
                // block found there is a warning.
                if (DoorBlock(inst, dz, 1.2f, out block, out at))
                    DoorHit(rep, inst, map, dz, block, at, false);
                else if (DoorBlock(inst, dz, 2f, out block, out at)) // met, but no room to get in
                    DoorHit(rep, inst, map, dz, block, at, true);
            }
        }

        /// <summary>
        /// A person-sized capsule at the threshold, then swept out of the door: the first thing in its
        /// way that is not the shell, a door or an animal
        /// </summary>
        static bool DoorBlock(FefRealmBuild.Instance inst, FefRealmBuild.DoorZone dz, float outM,
                              out Collider block, out Vector3 at)
        {
            Quaternion face = dz.Face;
            Vector3 hc = inst.Anchor + dz.Centre;
            // The threshold lies outM behind the door zone's front line, along the zone's facing.
            Vector3 thr = hc + face * new Vector3(0f, 0f, dz.Front - outM);
            Vector3 fwd = face * Vector3.forward;
            float floor = hc.y + dz.Floor;
            // The test body is a capsule 0.5 to 1.5 m above the zone's floor, with radius
            // OverhangGap (0.35 m).
            Vector3 p1 = new Vector3(thr.x, floor + 0.5f, thr.z);
            Vector3 p2 = new Vector3(thr.x, floor + 1.5f, thr.z);
            block = null;
            at = thr;
            int n = Physics.OverlapCapsuleNonAlloc(p1, p2, OverhangGap, s_cols,
                                                  Solid, QueryTriggerInteraction.Ignore);
            // Something already overlapping the capsule at the threshold is the blocker. Shell,
            // door and wildlife colliders are ignored.
            for (int i = 0; i < n && block == null; i++)
            {
                if (!Shell(s_cols[i], inst) && !IsDoor(s_cols[i]) && !Wildlife(s_cols[i]))
                    block = s_cols[i];
            }
            if (block != null) return true;
            // The sweep runs forward for outM + 1.5 m, so it ends 1.5 m past the front line in
            // both passes.
            int m = Physics.CapsuleCastNonAlloc(p1, p2, OverhangGap, fwd, s_rays, outM + 1.5f,
                                                Solid, QueryTriggerInteraction.Ignore);
            float near = float.MaxValue;
            for (int i = 0; i < m; i++)
            {
                RaycastHit rh = s_rays[i];
                if (rh.collider == null || Shell(rh.collider, inst) || IsDoor(rh.collider) || Wildlife(rh.collider)) continue;
                // A zero distance means the collider was already overlapping at the start. Its
                // point is then placed just in front of the threshold.
                float d = rh.distance > 0f ? rh.distance : 0f; // overlapping at the start
                if (d >= near) continue;
                near = d;
                block = rh.collider;
                at = rh.distance > 0f ? rh.point : thr + fwd * 0.01f;
            }
            return block != null;
        }

        static void DoorHit(PlaceRep rep, FefRealmBuild.Instance inst, Dictionary<Collider, Rec> map,
                            FefRealmBuild.DoorZone dz, Collider block, Vector3 at, bool warn)
        {
            RStruct h = dz.S;
            Rec blocker;
            map.TryGetValue(block, out blocker);
            // The blocker's spot is turned into the door's own frame to report how far across, out
            // from the front and up from the floor it is.
            Vector3 local = Quaternion.Inverse(dz.Face) * (at - (inst.Anchor + dz.Centre));
            // Every door hit has value and score 2. The placer and prefab are those of the
            // blocking piece, or "-" when it was not recorded.
            Add(rep, inst, "door", blocker, at, 2f, 2f, warn,
                (h.Label ?? h.Module) + "'s doorway " + (warn ? "tight: " : "blocked by ")
                + Owner(block, map) + " under " + Path3(block.transform)
                + "; at " + F(local.x, "0.0") + " across, " + F(dz.Front - local.z, "0.0") + " out, "
                + F(local.y - dz.Floor, "0.0") + " up; house " + F((float)h.W, "0.0") + "x" + F((float)h.D, "0.0") + " turned " + F((float)h.Rot, "0"));
        }

        static string Path3(Transform t)
        {
            string n = t.name;
            // Prints the collider's path with up to three parents.
            for (int i = 0; i < 3 && t.parent != null; i++) { t = t.parent; n = t.name + "/" + n; }
            return n;
        }

        /// <summary>Whether a point is inside any home rectangle, as the terrain formula counts it</summary>
        public static bool InBuilding(RLayout L, float x, float z)
        {
            foreach (RStruct h in L.Structs)
            {
                // Ghost and field rectangles, docks and bridges are not treated as buildings here.
                if (h.Ghost || h.Field || h.Module == "dock" || h.Module == "bridge") continue;
                // The point's offset from the rectangle centre is rotated by the rectangle's
                // angle, then compared against half its width and depth.
                Vector3 d = Quaternion.Euler(0f, (float)h.Rot, 0f) * new Vector3(x - (float)h.X, 0f, z - (float)h.Z);
                if (Mathf.Abs(d.x) < (float)h.W / 2f && Mathf.Abs(d.z) < (float)h.D / 2f) return true;
            }
            return false;
        }

        /// <summary>
        /// Nothing may stand in a road the formula laid down. Every road is sampled every 1.5 m outside
        /// water and buildings; a recorded prop in a capsule above the sample is a warning, once per prop.
        /// </summary>
        static void Roads(PlaceRep rep, FefRealmBuild.Instance inst, Dictionary<Collider, Rec> map)
        {
            RLayout L = inst.Realm.Layout;
            // On boardwalk layouts the deck is the road, so no road is sampled.
            if (L.Boardwalk) return; // the deck is the road
            var seen = new HashSet<Rec>();
            foreach (var road in L.Roads)
                for (int i = 0; i < road.Count - 1; i++)
                {
                    var a = new Vector2((float)road[i][0], (float)road[i][1]);
                    var b = new Vector2((float)road[i + 1][0], (float)road[i + 1][1]);
                    float len = (b - a).magnitude;
                    // Samples start at each segment's first point and step 1.5 m. For example, a 4
                    // m segment is sampled at 0, 1.5 and 3 m, and the next segment starts at its
                    // end point. A zero-length segment gives one sample at its start.
                    for (float k = 0; k <= len; k += 1.5f)
                    {
                        Vector2 s = a + (b - a) * (len > 0.01f ? k / len : 0f);
                        if (L.IsWater(s.x, s.y) || InBuilding(L, s.x, s.y)) continue;
                        rep.RoadSamples++;
                        // The capsule rests on the formula ground, from 0.6 to 1.6 m above it,
                        // with a 0.7 m radius.
                        Vector3 c = inst.Anchor + new Vector3(s.x, inst.Ground(s.x, s.y), s.y);
                        int n = Physics.OverlapCapsuleNonAlloc(c + Vector3.up * 0.6f, c + Vector3.up * 1.6f, 0.7f, s_cols, Solid,
                                                               QueryTriggerInteraction.Ignore);
                        for (int j = 0; j < n; j++)
                        {
                            Rec r;
                            // Only recorded pieces are judged, and each at most once across all
                            // roads. Structures, doors, people and animals may stand in a road.
                            if (map.TryGetValue(s_cols[j], out r) && !seen.Contains(r))
                            {
                                if (r.Cat != "ground" && r.Cat != "onTop" && r.Cat != "wall" && r.Cat != "furniture" && r.Cat != "raised")
                                    continue;
                                seen.Add(r);
                                Add(rep, inst, "road", r, c, 1f, 1f, true, "stands in a road");
                            }
                        }
                    }
                }
        }

        /// <summary>The portal and the arrival spot in front of it are clear of anything but the gate itself</summary>
        static void Portal(PlaceRep rep, FefRealmBuild.Instance inst, Dictionary<Collider, Rec> map)
        {
            Transform gate = inst.Details != null ? inst.Details.transform.Find("realm_gate") : null;
            // The portal capsule is 3 m back along world z and 0.6 m down from the entry, then 1.4
            // to 2.4 m up. Each row's third vector carries only the capsule radius in x: 1.2 m for
            // the portal and 0.4 m for the arrival spot.
            Vector3 at = inst.Entry + new Vector3(0f, -0.6f, -3f);
            Vector3[][] ends = {
                new[] { at + Vector3.up * 1.4f, at + Vector3.up * 2.4f, new Vector3(1.2f, 0, 0) },                 // through the gate
                new[] { inst.Entry + Vector3.up * 0.4f, inst.Entry + Vector3.up * 1.4f, new Vector3(0.4f, 0, 0) }, // the arrival spot
            };
            string[] who = { "the portal", "the arrival spot" };
            for (int k = 0; k < 2; k++)
            {
                Vector3[] e = ends[k];
                int n = Physics.OverlapCapsuleNonAlloc(e[0], e[1], e[2].x, s_cols, Solid, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < n; i++)
                {
                    Collider c = s_cols[i];
                    if (Shell(c, inst)) continue;
                    // The gate's own colliders and the shell are allowed inside the capsules.
                    if (gate != null && c.transform.IsChildOf(gate)) continue;
                    Rec r;
                    map.TryGetValue(c, out r);
                    Add(rep, inst, "portal", r, e[0], 2f, 2f, false, who[k] + " blocked by " + Owner(c, map));
                    // At most one blocker is reported per spot.
                    break;
                }
            }
        }

        public static void GroundVsFormula(PlaceRep rep, FefRealmBuild.Instance inst, Collider ground, int samples)
        {
            if (ground == null) return;
            // The random generator is seeded from the instance key, so repeated checks of the same
            // realm sample the same points.
            var rng = new System.Random(inst.Key.GetHashCode() ^ 0x5EED);
            var vals = new List<float>();
            float max = 0f;
            Vector3 worst = Vector3.zero;
            int over = 0;
            float reach = inst.Radius * 0.9f;
            for (int i = 0; i < samples; i++)
            {
                double a = rng.NextDouble() * Math.PI * 2.0;
                // The square root of the random value spreads points evenly over the area instead
                // of crowding them at the centre. Sampling reaches 90 % of the radius.
                double r = Math.Sqrt(rng.NextDouble()) * reach; // uniform over the disc
                float x = (float)(Math.Cos(a) * r);
                float z = (float)(Math.Sin(a) * r);
                float ym;
                // Samples where the ray misses the mesh are dropped, so fewer than the requested
                // number may be used.
                if (!MeshY(ground, inst.Anchor.x + x, inst.Anchor.z + z, out ym)) continue;
                float d = Mathf.Abs(ym - (inst.Anchor.y + inst.Ground(x, z)));
                vals.Add(d);
                if (d > 0.25f) over++;
                if (d > max) { max = d; worst = new Vector3(x, inst.Ground(x, z), z); }
            }
            if (vals.Count == 0) return;
            vals.Sort();
            rep.GroundMax = max;
            // With 1000 samples the 95th percentile is the value at index 950. The minimum keeps
            // the index valid for small counts.
            rep.GroundP95 = vals[Mathf.Min(vals.Count - 1, (int)(vals.Count * 0.95f))];
            rep.GroundOver = over;
            rep.GroundWorst = worst;
        }

        static void People(PlaceRep rep, FefRealmBuild.Instance inst, Collider ground, List<Rec> recs,
                           Dictionary<Collider, Rec> map)
        {
            var people = new List<KeyValuePair<GameObject, bool>>();
            var done = new HashSet<GameObject>();
            // Townsfolk under the details and recorded npcs and animals are joined. The set keeps
            // anyone found both ways from being checked twice.
            if (inst.Details != null)
                foreach (FefRealmNpc n in inst.Details.GetComponentsInChildren<FefRealmNpc>())
                    if (done.Add(n.gameObject)) people.Add(new KeyValuePair<GameObject, bool>(n.gameObject, true));
            foreach (Rec r in recs)
                if (r.Cat == "animal" || r.Cat == "npc")
                    if (done.Add(r.Go)) people.Add(new KeyValuePair<GameObject, bool>(r.Go, r.Cat == "npc"));

            foreach (var kv in people)
            {
                GameObject go = kv.Key;
                bool isNpc = kv.Value;
                Transform t = go.transform;
                Vector3 feet = t.position;
                if (isNpc) rep.People++; else rep.Animals++;
                // someone not in the record gets a stand-in record for the report
                Rec me = recs.FirstOrDefault(x => x.Go == go) ?? new Rec { Go = go, Cat = isNpc ? "npc" : "animal",
                                                                           Who = isNpc ? "Npcs" : "Animals", File = "FefRealmBuild",
                                                                           Label = isNpc ? "townsfolk" : "animal" };
                string who = isNpc ? "npc" : "animal";

                string onNight;
                Collider onCol;
                float gap = Gap(inst, ground, feet, t, out onNight, out onCol);
                Rec onRec;
                // The name of what is underfoot comes from its record when there is one, and from
                // the collider's name otherwise.
                string under = onCol != null && map.TryGetValue(onCol, out onRec) ? onRec.Name.ToLowerInvariant() : (onNight ?? "");
                // sitting on a seat is neither floating nor stuck
                if (Regex.IsMatch(under, "bench|chair|throne|stool|seat") && gap > -0.8f) continue;

                // Feet more than 0.15 m above their support, or more than 0.3 m inside it, fail.
                if (gap > 0.15f)
                    Add(rep, inst, who, me, feet, gap, gap, false, "feet " + F(gap) + " m above " + (gap >= 59 ? "nothing" : onNight));
                else if (gap < -0.3f)
                    Add(rep, inst, who, me, feet, -gap, -gap, false, "feet " + F(-gap) + " m inside " + onNight + (onNight == "ground" ? " (fallen through)" : ""));

                // The body test is a small capsule above the feet: 0.7 to 1.3 m with radius 0.2
                // for townsfolk, 0.3 to 0.5 m with radius 0.12 for animals. The first foreign
                // solid in it gives a "stuck" warning.
                float hi = isNpc ? 0.7f : WallReach;
                float lo = isNpc ? 1.3f : 0.5f;
                float rr = isNpc ? 0.2f : 0.12f;
                int n = Physics.OverlapCapsuleNonAlloc(feet + Vector3.up * hi, feet + Vector3.up * lo, rr,
                                                       s_cols, Solid, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < n; i++)
                {
                    Collider c = s_cols[i];
                    if (Own(c, t) || Shell(c, inst) || IsDoor(c)) continue;
                    Add(rep, inst, who, me, feet + Vector3.up * hi, 0.5f, 0.5f, true, "stuck in " + Owner(c, map));
                    break;
                }
            }
        }

        // ---- photographs ------------------------------------------------------

        public static string PhotoBase(FefRealmBuild.Instance inst)
        {
            // The seed, or the key when there is no realm, loses its "aud all " and "aud "
            // prefixes, and every other character outside letters, digits, "_" and "-" becomes
            // "_". A seed "aud misty vale" gives "realm-misty_vale".
            string stem = (inst.Realm?.Seed ?? inst.Key).Replace("aud all ", "").Replace("aud ", "");
            return "realm-" + Regex.Replace(stem, "[^A-Za-z0-9_-]", "_");
        }

        public static void Photos(FefRealmBuild.Instance inst, PlaceRep rep, int closeups = 6)
        {
            string dir = PhotoDir;
            Directory.CreateDirectory(dir);
            Vector3[][] views = FefRealm.ShotViews(inst);
            // At most four overview pictures are taken. Only shots that succeed are listed.
            for (int v = 0; v < 4 && v < views.Length; v++)
            {
                string p = Path.Combine(dir, PhotoBase(inst) + "-overview" + v + ".jpg");
                if (FefRealm.ShotJpg(views[v][0], views[v][1], p, null, 960, 540))
                    rep.Photos.Add(Path.GetFileName(p));
            }
            // close-ups of the worst fails, taken from the centre's side; never two from the same spot
            var shots = new List<Hit>();
            // Close-ups come from fails only, highest score first, and a fail within 1.5 m of one
            // already chosen is skipped.
            foreach (Hit h in rep.Hits.Where(x => !x.Warn).OrderByDescending(x => x.Score))
            {
                if (shots.Count >= closeups) break;
                if (shots.Any(p => (p.World - h.World).sqrMagnitude < 1.5f * 1.5f)) continue;
                shots.Add(h);
            }
            for (int i = 0; i < shots.Count; i++)
            {
                Hit h = shots[i];
                Vector3 o = inst.Anchor - h.World;
                o.y = 0f;
                // The camera stands 4 m from the fail, on the side toward the centre turned 30
                // degrees, and 1.6 m up. A fail within 1 m of the anchor is shot from world back
                // instead.
                Vector3 dir2 = o.sqrMagnitude > 1f ? o.normalized : Vector3.back;
                dir2 = Quaternion.Euler(0f, 30f, 0f) * dir2;
                Vector3 cam = h.World + dir2 * 4f + Vector3.up * 1.6f;
                string p = Path.Combine(dir, PhotoBase(inst) + "-closeup" + (i + 1) + "-" +
                                             Regex.Replace(h.Check + "-" + h.Prefab, "[^A-Za-z0-9_-]", "") + ".jpg");
                if (FefRealm.ShotJpg(cam, h.World, p, h.World, 960, 540))
                {
                    rep.Photos.Add(Path.GetFileName(p));
                    // The picture's name is added to the hit's note, so the report rows point to
                    // it.
                    h.Note += (h.Note.Length > 0 ? "; " : "") + "photo " + Path.GetFileName(p);
                }
            }
        }

        // ---- output -----------------------------------------------------------

        public static string Summary(PlaceRep p)
        {
            // Lists checks by count, highest first, or "none" when the table is empty.
            string Counts(Dictionary<string, int> d)
            {
                return d.Count == 0 ? "none"
                    : string.Join(", ", d.OrderByDescending(kv => kv.Value).Select(kv => kv.Key + " " + kv.Value));
            }
            return p.Key + " " + p.Name + " (" + p.Site + ", " + p.Biome + "): "
                 + p.Recorded + " pieces noted, " + p.Furniture + " furniture, " + p.People + " people, "
                 + p.Animals + " animals, " + p.Doors + " doors; fails: " + Counts(p.Fails) + "; warnings: "
                 + Counts(p.Warns) + "; ground vs formula max " + F(p.GroundMax) + " m, p95 "
                 + F(p.GroundP95, "0.000") + " m (" + p.GroundOver + " points over 0.25 m); build "
                 + F(p.BuildMs, "0") + " ms, check " + F(p.CheckMs, "0") + " ms";
        }

        /// <summary>
        /// Adds up, per check name across all reports, the fails into slot 0 and the warnings into
        /// slot 1.
        /// </summary>
        public static Dictionary<string, int[]> Totals()
        {
            var t = new Dictionary<string, int[]>();
            foreach (PlaceRep p in Reports)
            {
                foreach (KeyValuePair<string, int> kv in p.Fails)
                {
                    if (!t.ContainsKey(kv.Key)) t[kv.Key] = new[] { 0, 0 };
                    t[kv.Key][0] += kv.Value;
                }
                foreach (KeyValuePair<string, int> kv in p.Warns)
                {
                    if (!t.ContainsKey(kv.Key)) t[kv.Key] = new[] { 0, 0 };
                    t[kv.Key][1] += kv.Value;
                }
            }
            return t;
        }

        public class FixRow
        {
            public string Prefab, Checks, Cats, By;
            public int Fails, Places;
        }

        /// <summary>Which prefabs failed most, across the run</summary>
        public static List<FixRow> FixList()
        {
            // Groups fails that name a prefab by that prefab across all reports. Each row gives
            // its fail count, the distinct places, its checks with counts, its categories and its
            // three most frequent placers. Rows are sorted by fails, then by name.
            return (from p in Reports
                    from h in p.Hits.Where(x => !x.Warn && x.Prefab != "-")
                    group new { p, h } by h.Prefab into g
                    select new FixRow
                    {
                        Prefab = g.Key,
                        Fails = g.Count(),
                        Places = g.Select(x => x.p.Key).Distinct().Count(),
                        Checks = string.Join(", ", g.GroupBy(x => x.h.Check).OrderByDescending(c => c.Count()).Select(c => c.Key + " " + c.Count())),
                        Cats = string.Join(", ", g.Select(x => x.h.Cat).Distinct()),
                        By = string.Join(", ", g.GroupBy(x => x.h.By).OrderByDescending(c => c.Count()).Take(3).Select(c => c.Key)),
                    })
                .OrderByDescending(x => x.Fails).ThenBy(x => x.Prefab).ToList();
        }

        public static string Write()
        {
            // Both reports go to the BepInEx root first. The copies to the output folder are
            // optional, and a failing copy is only logged.
            string dir = BepInEx.Paths.BepInExRootPath;
            string md = Path.Combine(dir, "fef-realm-audit.md");
            string json = Path.Combine(dir, "fef-realm-audit.json");
            File.WriteAllText(md, Markdown());
            File.WriteAllText(json, Json());
            string outDir = OutDir;
            if (outDir != null)
            {
                try
                {
                    Directory.CreateDirectory(outDir);
                    File.Copy(md, Path.Combine(outDir, "fef-realm-audit.md"), true);
                    File.Copy(json, Path.Combine(outDir, "fef-realm-audit.json"), true);
                    if (Directory.Exists(PhotoDir))
                        foreach (string f in Directory.GetFiles(PhotoDir, "realm*.jpg"))
                            File.Copy(f, Path.Combine(outDir, Path.GetFileName(f)), true);
                }
                catch (Exception e) { Jotunn.Logger.LogWarning("Realm audit: copy to " + outDir + ": " + e.Message); }
            }
            // Returns the path of the markdown file.
            return md;
        }

        static string Markdown()
        {
            var b = new StringBuilder();
            b.AppendLine("# Realm Forge audit - " + RunName + ", " + Reports.Count + " places (" + DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + ")");
            b.AppendLine();
            b.AppendLine("Gates: " + (Gates ? "on (failures fail the selftest)" : "off - baseline, nothing fails the selftest")
                          + ". Floating over " + F(FloatMax) + " m, a wall within " + F(WallReach, "0.0") + " m, clipping over " + F(ClipDepth) + " m. Warnings are marked (w).");
            b.AppendLine();
            b.AppendLine("## Totals");
            b.AppendLine();
            b.AppendLine("| check | fails | warnings |");
            b.AppendLine("|---|---|---|");
            foreach (var kv in Totals().OrderByDescending(kv => kv.Value[0]).ThenByDescending(kv => kv.Value[1]))
                b.AppendLine("| " + kv.Key + " | " + kv.Value[0] + " | " + kv.Value[1] + " |");

            if (Reports.Count > 0)
            {
                // The worst ground line names the realm with the largest maximum. Its p95 is the
                // largest over all reports, which may come from another realm.
                PlaceRep worst = Reports.OrderByDescending(p => p.GroundMax).First();
                b.AppendLine();
                b.AppendLine("Ground mesh vs GroundFn: worst max " + F(worst.GroundMax) + " m (" + worst.Name + " at " + V(worst.GroundWorst)
                              + "), worst p95 " + F(Reports.Max(p => p.GroundP95), "0.000") + " m. Build time: "
                              + F(Reports.Average(p => p.BuildMs), "0") + " ms on average, " + F(Reports.Max(p => p.BuildMs), "0") + " ms at most.");
            }

            b.AppendLine();
            b.AppendLine("## Prefabs that fail most (the fix list)");
            b.AppendLine();
            b.AppendLine("| prefab | fails | places | checks | category | placed by |");
            b.AppendLine("|---|---|---|---|---|---|");
            foreach (FixRow f in FixList().Take(40))
                b.AppendLine("| " + f.Prefab + " | " + f.Fails + " | " + f.Places + " | " + f.Checks + " | " + f.Cats + " | " + f.By + " |");

            b.AppendLine();
            b.AppendLine("## Per place");
            foreach (PlaceRep p in Reports)
            {
                b.AppendLine();
                b.AppendLine("### " + p.Key + " " + p.Name + " (" + p.Site + ", " + p.Biome + ", seed \"" + p.Seed + "\")");
                b.AppendLine();
                b.AppendLine(p.Line);
                b.AppendLine();
                b.AppendLine("| check | prefab | category | placed by | position (local) | value | note |");
                b.AppendLine("|---|---|---|---|---|---|---|");
                // The top 15 hits by score are shown, fails and warnings mixed, with warnings
                // ranked low by their scaled scores. Pipes in notes are replaced so the table row
                // stays intact.
                foreach (Hit h in p.Hits.OrderByDescending(x => x.Score).Take(15))
                    b.AppendLine("| " + h.Check + (h.Warn ? " (w)" : "") + " | " + h.Prefab + " | " + h.Cat + " | " + h.By + " | "
                                  + V(h.Local) + " | " + F(h.Val) + " | " + h.Note.Replace("|", "/") + " |");
                if (p.Photos.Count > 0)
                {
                    b.AppendLine();
                    b.AppendLine("Pictures: " + string.Join(", ", p.Photos));
                }
            }
            return b.ToString();
        }

        static string Q(string s)
        {
            // Escapes backslashes, quotes and newlines for JSON, drops carriage returns and turns
            // tabs into spaces.
            return "\"" + (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "").Replace("\t", " ") + "\"";
        }

        static string Dict(Dictionary<string, int> d)
        {
            return "{" + string.Join(",", d.Select(kv => Q(kv.Key) + ":" + kv.Value)) + "}";
        }

        static string Json()
        {
            var b = new StringBuilder();
            b.Append("{\"run\":").Append(Q(RunName)).Append(",\"gates\":").Append(Gates ? "true" : "false").Append(",\"places\":[");
            for (int i = 0; i < Reports.Count; i++)
            {
                PlaceRep p = Reports[i];
                if (i > 0) b.Append(',');
                b.Append("{\"key\":").Append(Q(p.Key)).Append(",\"name\":").Append(Q(p.Name)).Append(",\"seed\":").Append(Q(p.Seed))
                 .Append(",\"site\":").Append(Q(p.Site)).Append(",\"biome\":").Append(Q(p.Biome))
                 .Append(",\"objects\":").Append(p.Objects).Append(",\"recorded\":").Append(p.Recorded)
                 .Append(",\"furniture\":").Append(p.Furniture).Append(",\"people\":").Append(p.People)
                 .Append(",\"animals\":").Append(p.Animals).Append(",\"doors\":").Append(p.Doors)
                 .Append(",\"noCollider\":").Append(p.NoCollider).Append(",\"raised\":").Append(p.Raised)
                 .Append(",\"buildMs\":").Append(F(p.BuildMs, "0")).Append(",\"checkMs\":").Append(F(p.CheckMs, "0"))
                 .Append(",\"ground\":{\"max\":").Append(F(p.GroundMax, "0.000")).Append(",\"p95\":").Append(F(p.GroundP95, "0.000"))
                 .Append(",\"over25cm\":").Append(p.GroundOver).Append('}')
                 .Append(",\"fails\":").Append(Dict(p.Fails)).Append(",\"warnings\":").Append(Dict(p.Warns))
                 .Append(",\"photos\":[").Append(string.Join(",", p.Photos.Select(Q))).Append("],\"hits\":[");
                int n = 0;
                // All fails are written first, then all warnings, each sorted by score.
                foreach (Hit h in p.Hits.Where(x => !x.Warn).OrderByDescending(x => x.Score)
                                       .Concat(p.Hits.Where(x => x.Warn).OrderByDescending(x => x.Score)))
                {
                    if (n++ > 0) b.Append(',');
                    b.Append("{\"check\":").Append(Q(h.Check)).Append(",\"warn\":").Append(h.Warn ? "true" : "false").Append(",\"prefab\":").Append(Q(h.Prefab))
                     .Append(",\"cat\":").Append(Q(h.Cat)).Append(",\"by\":").Append(Q(h.By))
                     .Append(",\"x\":").Append(F(h.Local.x)).Append(",\"y\":").Append(F(h.Local.y)).Append(",\"z\":").Append(F(h.Local.z))
                     .Append(",\"val\":").Append(F(h.Val, "0.000")).Append(",\"note\":").Append(Q(h.Note)).Append('}');
                }
                b.Append("]}");
            }
            b.Append("],\"fixlist\":[");
            // The fix list in the JSON keeps up to 80 rows, the markdown keeps 40.
            b.Append(string.Join(",", FixList().Take(80).Select(f =>
                "{\"prefab\":" + Q(f.Prefab) + ",\"fails\":" + f.Fails + ",\"places\":" + f.Places
                + ",\"checks\":" + Q(f.Checks) + ",\"cats\":" + Q(f.Cats) + ",\"by\":" + Q(f.By) + "}")));
            b.Append("]}");
            return b.ToString();
        }
    }
}
