/*
 * Runs a set of self-test checks on realm layout, realm furniture, creature projectiles and looks,
 * the realm edge patches, the campaign recap and realm anchors. Run hands the caller's Step
 * function each check in turn, so the checks run one at a time, in the order written, as the
 * returned enumerator is advanced. Each check is a delegate that logs what it finds through Log
 * and throws through E at the first failed condition. Most realms are generated through dfi from a
 * seed and a string of space-separated key=value locks. The anchor check writes to
 * FefRealmBuild.ServerAnchors and removes its entry afterwards; on a server, or when there is no
 * ZNet instance, it also resets the world.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// v163 tests: the mound tower's keep, the realm furniture, the bestiary's
    /// spit, the realm rim, the campaign recap and the realm anchors.
    /// </summary>
    public static class FefSelfTest163
    {
        /// <summary>
        /// Assertion helper: a false condition throws a plain Exception whose message is the given
        /// text. This ends the current check's delegate at that point, so later conditions in the
        /// same check are not evaluated.
        /// </summary>
        static void E(bool ok, string what) { if (!ok) throw new System.Exception(what); }

        /// <summary>
        /// Wraps the Steps sequence as a non-generic IEnumerator for a coroutine runner. Because
        /// Steps is an iterator, each Step call happens only when the enumerator reaches it, not
        /// all at once up front.
        /// </summary>
        public static System.Collections.IEnumerator Run(Player player, FefSelfTest120.StepFn Step,
            System.Action<string> Log)
        {
            foreach (object o in Steps(player, Step, Log)) yield return o;
        }

        /// <summary>
        /// Yields one Step result per check, in a fixed order. Each passes a name, the delegate
        /// that does the work, and 0f as the last argument.
        /// </summary>
        static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, System.Action<string> Log)
        {
            // Sixty seeds, "motte0" to "motte59", all with the castle/motte locks. The struct with
            // Key == 1 is treated as the tower; a layout without one fails at once.
            yield return Step("v163 motte: the curtain wall keeps clear of the mound tower's door",
                delegate
                {
                    // Sixty seeds: for every tower inside a curtain wall on its
                    // own mound, no wall may cross its door lane.
                    double worst = 1e9; string worstAt = "";
                    for (int i = 0; i < 60; i++)
                    {
                        // dfi builds the realm from the seed and locks and only its Layout is used
                        // here, so no instance is made for this check.
                        RLayout layout = dfi("motte" + i, "kind=castle site=motte biome=meadows").Layout;
                        RStruct tower = System.Linq.Enumerable.FirstOrDefault(
                            layout.Structs, (System.Func<RStruct, bool>)(s => s.Key == 1));
                        E(tower != null, "motte" + i + ": no key building");
                        foreach (RWall w in layout.Walls)
                        {
                            // Each wall is tested against the tower's door lane, and the first
                            // blocking wall fails the check with both of its endpoints in the
                            // message.
                            E(!FefRealmGen.DoorLaneBlocked(tower, w, 5, 2),
                                "motte" + i + ": a wall (" + w.A[0].ToString("0.0") + "," + w.A[1].ToString("0.0")
                                + " to " + w.B[0].ToString("0.0") + "," + w.B[1].ToString("0.0")
                                + ") blocks the " + tower.Module + "'s door");
                        }
                        // A diagnostic that is logged but not asserted. It samples DoorPoint for t
                        // = 0, 0.25, ..., 5 (21 points; 0.25 adds up exactly in binary, so 5 is
                        // included), and for each point keeps the shortest distance to any wall
                        // across all seeds, along with the seed where it occurred.
                        for (double t = 0; t <= 5; t += 0.25)
                        {
                            double[] q = FefRealmGen.DoorPoint(tower, t);
                            foreach (RWall w in layout.Walls)
                            {
                                double d = FefRealmGen.SegDist(q[0], q[1], w.A, w.B);
                                if (d < worst) { worst = d; worstAt = "motte" + i; }
                            }
                        }
                        // Every motte layout must have exactly 12 wall runs. This is tested after
                        // the distance sampling, so the sampling still covers this seed's walls
                        // before any failure.
                        E(layout.Walls.Count == 12, "motte" + i + ": " + layout.Walls.Count
                            + " wall runs (13 sides less the gate and the motte opening = 12)");
                        // Only the first three seeds are logged in detail, to keep the log short.
                        if (i < 3)
                            Log("  motte" + i + ": " + tower.Module + " " + tower.W + "x" + tower.D
                                + " at (" + tower.X.ToString("0.0") + ", " + tower.Z.ToString("0.0")
                                + "), door at " + string.Join(", ", System.Linq.Enumerable.Select(
                                    FefRealmGen.DoorPoint(tower, 0), (double v) => v.ToString("0.0")))
                                + ", " + layout.Walls.Count + " wall runs");
                    }
                    // worst starts at 1e9 and keeps that value only if no seed ever had a wall; as
                    // a result, the printed figure is always a real distance once any layout has
                    // walls.
                    Log("  closest wall to any motte tower's door lane: " + worst.ToString("0.0")
                        + " m (" + worstAt + ")");
                }, 0f);

            yield return Step("v163 realm furniture: chests and hearths stand on a floor or on the ground",
                delegate
                {
                    // Six lock sets, each with seeds "furn0" to "furn3", give 24 realms. The same
                    // seed text is reused across lock sets, so only the locks differ between them.
                    string[] seeds = { "kind=ruin site=burnedvillage biome=blackforest",
                        "kind=ruin site=crypt biome=shadowfell", "kind=castle site=motte biome=meadows",
                        "kind=village site=farming biome=meadows", "kind=tavern site=roadinn biome=meadows",
                        "kind=camp site=goblincamp biome=plains" };
                    int checked_ = 0, floorless = 0, onFloor = 0;
                    foreach (string locks in seeds) for (int i = 0; i < 4; i++)
                    {
                        Realm r = dfi("furn" + i, locks);
                        // The instance is made with the key "st163" and slot 0. Its anchor and its
                        // ground and water functions are what the heights are compared against.
                        FefRealmBuild.Instance inst = FefRealmBuild.MakeInstance("st163", r, 0);
                        List<FefRealm.FurniturePiece> plan = FefRealm.FurniturePlan(inst);
                        // Each furniture plan must contain exactly one chest. The count is
                        // computed a second time only to build the failure message.
                        E(System.Linq.Enumerable.Count(plan, (FefRealm.FurniturePiece f) => f.Kind == "chest") == 1,
                            r.Name + ": " + System.Linq.Enumerable.Count(plan, (FefRealm.FurniturePiece f) => f.Kind == "chest")
                            + " chests planned");
                        foreach (FefRealm.FurniturePiece f in plan)
                            if (f.Kind == "chest" || f.Kind == "hearth")
                            {
                                // Positions are turned into local coordinates, relative to the
                                // instance anchor, so they can be compared with Ground, WaterY and
                                // StructY.
                                Vector3 loc = f.Pos - inst.Anchor;
                                // A chest belongs to the key building, or to the first struct when
                                // none has Key == 1. A hearth belongs to the tavern, longhouse or
                                // hall whose centre is nearest to it in x/z, measured by squared
                                // distance. First throws if none of those modules exist, which
                                // also fails the check.
                                RStruct box = f.Kind == "chest"
                                    ? (System.Linq.Enumerable.FirstOrDefault(r.Layout.Structs, (System.Func<RStruct, bool>)(x => x.Key == 1))
                                      ?? System.Linq.Enumerable.First(r.Layout.Structs))
                                    : System.Linq.Enumerable.First(System.Linq.Enumerable.OrderBy(
                                        r.Layout.Structs.Where((System.Func<RStruct, bool>)(x => x.Module == "tavern"
                                            || x.Module == "longhouse" || x.Module == "hall")),
                                        (System.Func<RStruct, float>)(x => new Vector2((float)x.X - loc.x, (float)x.Z - loc.z).sqrMagnitude)));
                                // The ground level is the higher of the terrain height and the
                                // water level, so a piece that stands over water is measured from
                                // the water surface.
                                float ground = Mathf.Max(inst.Ground(loc.x, loc.z), inst.WaterY);
                                bool floor = FefRealm.HasFloor(r, box);
                                checked_++;
                                // A piece in a building with a floor must sit within 0.3 m of that
                                // building's StructY. A piece in a floorless building must sit
                                // within 0.1 m of the ground.
                                if (floor)
                                {
                                    onFloor++;
                                    float fy = FefRealmBuild.StructY(inst, box);
                                    E(Mathf.Abs(loc.y - fy) < 0.3f,
                                        r.Name + ": " + f.Kind + " in the " + box.Module + " is " + (loc.y - fy).ToString("0.00") + " m off its floor");
                                }
                                else
                                {
                                    floorless++;
                                    E(Mathf.Abs(loc.y - ground) < 0.1f,
                                        r.Name + ": " + f.Kind + " in the floorless " + box.Module
                                        + (box.Burnt ? " (burnt)" : "") + (box.Ghost ? " (ruin room)" : "")
                                        + " is " + (loc.y - ground).ToString("0.00") + " m above the ground");
                                }
                            }
                        if (i == 0)
                            Log("  " + r.Name + " (" + r.Site.Id + "): " + string.Join(", ",
                                System.Linq.Enumerable.Select(plan.GroupBy((FefRealm.FurniturePiece f) => f.Kind),
                                    (System.Linq.IGrouping<string, FefRealm.FurniturePiece> g) => g.Count() + " " + g.Key)));
                    }
                    Log("  " + checked_ + " chests/hearths checked: " + onFloor + " on floors, " + floorless + " on the ground");
                    // Fails if none of the 24 realms produced a chest or hearth in a floorless
                    // building, since the floorless branch would then have gone untested.
                    E(floorless > 0, "no floorless building was checked (burnt village / crypt should give some)");
                    // Hand-built structs fix the rule directly. A burnt house has no floor, a hall
                    // has one, a burnt tower keeps its floor, and a ghost ruin room has none. The
                    // realm passed alongside them serves only as context.
                    RStruct burnt = new RStruct { Module = "house", Burnt = true };
                    RStruct hall = new RStruct { Module = "hall" };
                    RStruct burntTower = new RStruct { Module = "tower", Burnt = true };
                    RStruct ghost = new RStruct { Module = "ruin_room", Ghost = true };
                    Realm any = dfi("furn0", "kind=village site=farming biome=meadows");
                    E(!FefRealm.HasFloor(any, burnt) && FefRealm.HasFloor(any, hall)
                        && FefRealm.HasFloor(any, burntTower) && !FefRealm.HasFloor(any, ghost),
                        "HasFloor: burnt house " + FefRealm.HasFloor(any, burnt) + ", hall "
                        + FefRealm.HasFloor(any, hall) + ", burnt tower " + FefRealm.HasFloor(any, burntTower)
                        + ", ruin room " + FefRealm.HasFloor(any, ghost));
                }, 0f);

            yield return Step("v163 bestiary: poison spitters spit poison, not ice",
                delegate
                {
                    // The log records the projectile and the source the bestiary reports for it
                    // before the null assert, so a failure still leaves that information in the
                    // log.
                    GameObject poison = FefBestiary.PoisonProjectile();
                    Log("  poison projectile: " + (poison != null ? poison.name : "none") + " (" + FefBestiary.PoisonProjectileSource + ")");
                    E(poison != null, "no poison projectile could be found or made");
                    // The frost spit is whatever projectile the Hatchling carries. It is used as
                    // the thing none of the four creatures below may still hold.
                    GameObject frost = PrefabNames_FrostSpit();
                    Log("  frost spit: " + (frost != null ? frost.name : "none"));
                    // Only the swap entries that mention poison, spiders, or names starting with
                    // Wyvern or Ankheg are logged.
                    foreach (string s in System.Linq.Enumerable.Where(FefBestiary.ProjectileSwaps,
                        (System.Func<string, bool>)(x => x.Contains("poison") || x.StartsWith("Wyvern") || x.Contains("Spider") || x.StartsWith("Ankheg"))))
                        Log("  swap: " + s);
                    // What is actually in their hands, so a ranged swap that
                    // left the ice shaft over isn't invisible.
                    foreach (string creature in new[] { "Wyvern", "GiantSpider", "PhaseSpider", "Ankheg" })
                    {
                        GameObject pre = PrefabManager.Instance.GetPrefab("FEF_" + creature);
                        Humanoid h = pre?.GetComponent<Humanoid>();
                        // A creature whose prefab is missing, or has no Humanoid, is logged and
                        // skipped, not failed.
                        if (h == null) { Log("  " + creature + ": not a humanoid here (no items)"); continue; }
                        // Gathers the attack projectiles from default items, random weapons and
                        // every random set's items. Null arrays, sets, items, components and
                        // projectiles are dropped at each level.
                        List<GameObject> projs = (from o in (h.m_defaultItems ?? System.Array.Empty<GameObject>())
                                .Concat(h.m_randomWeapon ?? System.Array.Empty<GameObject>())
                                .Concat(from s in (h.m_randomSets ?? System.Array.Empty<Humanoid.ItemSet>()) where s?.m_items != null
                                        from g in s.m_items select g)
                                where o != null
                                select o.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack?.m_attackProjectile
                                into p where p != null select p).ToList();
                        Log("  " + creature + ": " + (projs.Count == 0 ? "no projectile attacks"
                            : string.Join(", ", System.Linq.Enumerable.Select(projs, (System.Func<GameObject, string>)(p => p.name)))));
                        // When no frost spit was found, this passes for every creature.
                        E(frost == null || !projs.Contains(frost), creature + " still spits the Hatchling's ice");
                    }
                }, 0f);

            yield return Step("v163 bestiary looks: no gas round the oozes, the wasp flies level",
                delegate
                {
                    // For each ooze prefab, particle systems are collected including those on
                    // inactive children. Every one must be neither emitting nor set to play on
                    // awake. A prefab with no particle systems passes, and a missing prefab is
                    // only logged.
                    foreach (string creature in new[] { "GrayOoze", "OchreJelly", "GelatinousCube" })
                    {
                        GameObject pre = PrefabManager.Instance.GetPrefab("FEF_" + creature);
                        if (pre == null) { Log("  " + creature + ": no prefab"); continue; }
                        ParticleSystem[] ps = pre.GetComponentsInChildren<ParticleSystem>(true);
                        Log("  " + creature + ": " + ps.Length + " particle systems, "
                            + System.Linq.Enumerable.Count(ps, (System.Func<ParticleSystem, bool>)(p => p.emission.enabled)) + " emitting");
                        E(System.Linq.Enumerable.All(ps, (System.Func<ParticleSystem, bool>)(p => !p.emission.enabled && !p.main.playOnAwake)), creature + " still puffs gas");
                    }
                    float pitch = FefCreatureModels.PitchOf("Stirge");
                    Log("  Stirge (wasp) pitch " + pitch + " degrees"
                        + (FefCreatureModels.BundleLoaded ? "" : " (model bundle not loaded: reskin look)"));
                    // Passes if a part model exists for Stirge, or else if its pitch lies strictly
                    // between 30 and 100 degrees.
                    E(FefCreaturePartModels.Has("Stirge") || (pitch > 30f && pitch < 100f), "the wasp isn't pitched to fly");
                }, 0f);

            yield return Step("v163 realm edge: no world-edge push, shove or wind inside a realm",
                delegate
                {
                    // The three game methods are looked up by name through AccessTools, so any of
                    // them returns null if it is absent. That case is reported as the method being
                    // gone.
                    System.Reflection.MethodInfo[] vanilla = {
                        AccessTools.Method(typeof(Player), "EdgeOfWorldKill"),
                        AccessTools.Method(typeof(Ship), "ApplyEdgeForce"),
                        AccessTools.Method(typeof(EnvMan), "UpdateWind")
                    };
                    foreach (System.Reflection.MethodInfo m in vanilla)
                    {
                        E(m != null, "a vanilla edge method is gone");
                        Patches pi = Harmony.GetPatchInfo(m);
                        // A method counts as patched only when it has a Harmony prefix declared in
                        // a type whose name starts with FefRealmEdge. Postfixes and transpilers
                        // are not considered.
                        bool ours = pi != null && pi.Prefixes.Any((Patch p) => p.PatchMethod.DeclaringType.Name.StartsWith("FefRealmEdge"));
                        Log("  " + m.DeclaringType.Name + "." + m.Name + ": " + (ours ? "patched" : "NOT patched"));
                        E(ours, m.DeclaringType.Name + "." + m.Name + " has no realm patch");
                    }
                    // The in-realm check needs a built realm, so it uses the entry point of the
                    // first instance and is skipped when there are none.
                    if (FefRealm.Instances.Count > 0)
                    {
                        FefRealmBuild.Instance inst = FefRealm.Instances.Values.First();
                        E(FefRealmEdge.InRealm(inst.Entry),
                            "a realm's entry doesn't count as in the realm");
                        Log("  " + inst.Realm.Name + ": entry is in the realm");
                    }
                    else Log("  (no realm built on this client: the in-realm test is skipped)");
                    // Open sea past the edge is not a realm.
                    E(!FefRealmEdge.InRealm(new Vector3(10450f, 20f, 0f)), "open sea past the edge counts as a realm");
                }, 0f);

            yield return Step("v163 campaign journal: realm lines reach fef recap",
                delegate
                {
                    // Three journal lines, each shaped as "[day N] TAG|text", are fed to
                    // BuildRecap. The result must have a Realms heading that includes both REALM
                    // and BRAWL entries, with the day-3 "reaches" line placed before the brawl, as
                    // in the input.
                    string recap = FefCampaign.BuildRecap(new List<string> {
                        "[day 3] REALM|The party reaches Ashford Mound for the first time.",
                        "[day 3] BRAWL|Tester starts a tavern brawl in Ashford Mound.",
                        "[day 4] REALM|The threat at Ashford Mound is dealt with."
                    }, 0, 0);
                    Log("  " + recap.Replace("\n", "\n  "));
                    E(recap.Contains("**Realms:**"), "the recap has no Realms line");
                    E(recap.Contains("reaches Ashford Mound") && recap.Contains("dealt with") && recap.Contains("tavern brawl"),
                        "the recap's Realms line misses an entry");
                    E(recap.IndexOf("reaches", System.StringComparison.Ordinal) < recap.IndexOf("brawl", System.StringComparison.Ordinal),
                        "realm lines out of order");
                    // Render must strip the day and tag prefix, so the rendered line ends with
                    // just the text after the bar.
                    E(FefCampaign.Render("[day 3] BRAWL|A brawl.").EndsWith("A brawl."),
                        "a brawl line renders raw: " + FefCampaign.Render("[day 3] BRAWL|A brawl."));
                }, 0f);

            yield return Step("v163 realm anchors: the server's spot travels with the list and wins on clients",
                delegate
                {
                    // The wire: a record that knows where its realm was built
                    // carries the spot, one that doesn't round-trips without it.
                    RealmRecord rec = new RealmRecord { Key = "zz_test", Slot = 50, Level = 3,
                        Seed = "anchor test", Locks = "", Name = "Anchor Test", Furnished = true };
                    // A record without an anchor must unpack with HasAnchor false and its slot
                    // kept.
                    RealmRecord back = RealmRecord.Unpack(rec.Pack());
                    E(back != null && !back.HasAnchor && back.Slot == 50, "a record without an anchor doesn't round-trip");
                    rec.HasAnchor = true;
                    rec.Anchor = new Vector3(1234.5f, 2500f, -6789.25f);
                    string packed = rec.Pack();
                    RealmRecord back2 = RealmRecord.Unpack(packed);
                    // With an anchor set, the position must come back within 0.01 m and the other
                    // fields must be unchanged. Pack returns a string, and the tolerance allows
                    // for rounding of the coordinates in it.
                    E(back2 != null && back2.HasAnchor && Vector3.Distance(back2.Anchor, rec.Anchor) < 0.01f,
                        "the anchor didn't round-trip: " + packed);
                    E(back2.Name == "Anchor Test" && back2.Furnished && back2.Seed == "anchor test",
                        "the other fields broke: " + packed);
                    // Client side: one remembered spot overrides the seeded one.
                    Vector3 seeded = FefRealmBuild.AnchorFor(50, "float");
                    // seeded was taken before this entry was added, so it is the spot AnchorFor
                    // gives with no server anchor involved.
                    FefRealmBuild.ServerAnchors["zz_test"] = rec.Anchor;
                    // The finally removes the test key even when an assertion throws, so a fake
                    // server anchor for "zz_test" never outlives this check.
                    try
                    {
                        E(Vector3.Distance(FefRealmBuild.AnchorOf("zz_test", 50, "float"), rec.Anchor) < 0.01f,
                            "AnchorOf ignored the server's anchor");
                        // A key with no server anchor, using the same slot and argument, must fall
                        // back to exactly the AnchorFor result.
                        E(Vector3.Distance(FefRealmBuild.AnchorOf("zz_other", 50, "float"), seeded) < 0.01f,
                            "AnchorOf without a server anchor isn't AnchorFor");
                        // And the build used it: the instance's anchor is the
                        // server's spot.
                        Realm realm = FefRealmGen.Generate("anchor test", new Dictionary<string, string>(), 3);
                        // MakeInstance for "zz_test" must place the realm at the server anchor,
                        // not at the seeded spot for slot 50.
                        FefRealmBuild.Instance built = FefRealmBuild.MakeInstance("zz_test", realm, 50);
                        E(Vector3.Distance(built.Anchor, rec.Anchor) < 0.01f,
                            "MakeInstance built away from the server's anchor: " + built.Anchor);
                    }
                    finally { FefRealmBuild.ServerAnchors.Remove("zz_test"); }
                    // The seeded spot is seeded: a reset in the same world puts
                    // it back where it was.
                    Vector3 seededBefore = FefRealmBuild.AnchorFor(48, "float");
                    // Only a server, or a game with no ZNet instance, resets the world. A client
                    // just computes slot 48 twice, which still checks that the seeded spot is
                    // stable.
                    if (ZNet.instance == null || ZNet.instance.IsServer())
                        FefRealmBuild.ResetWorld();
                    Vector3 seededAfter = FefRealmBuild.AnchorFor(48, "float");
                    E(Vector3.Distance(seededBefore, seededAfter) < 0.01f,
                        "the safe spots changed after a reset in the same world: " + seededBefore + " vs " + seededAfter);
                    Log("  packed: " + packed + "; slot " + 48 + " here at " + seededAfter
                        + "; realms known: " + FefRealm.Records.Count);
                }, 0f);
        }

        /// <summary>
        /// Returns the first non-null attack projectile from the Hatchling's default items, then
        /// its random weapons; random sets are not searched. It returns null when the prefab, its
        /// Humanoid or any such projectile is missing.
        /// </summary>
        static GameObject PrefabNames_FrostSpit()
        {
            Humanoid h = PrefabManager.Instance.GetPrefab("Hatchling")?.GetComponent<Humanoid>();
            if (h == null) return null;
            foreach (GameObject go in (h.m_defaultItems ?? System.Array.Empty<GameObject>()).Concat(h.m_randomWeapon ?? System.Array.Empty<GameObject>()))
            {
                GameObject p = go?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack?.m_attackProjectile;
                if (p != null) return p;
            }
            return null;
        }

        /// <summary>
        /// Parses the locks by splitting on spaces and then on '='. Only tokens with exactly one
        /// '=' are kept, and a later duplicate key overwrites an earlier one. For example,
        /// "kind=castle site=motte biome=meadows" gives the keys kind, site and biome, while an
        /// empty string gives an empty dictionary.
        /// </summary>
        internal static Realm dfi(string seed, string locks)
        {
            Dictionary<string, string> l = new Dictionary<string, string>();
            foreach (string kv in locks.Split(' '))
            {
                string[] p = kv.Split('=');
                if (p.Length == 2) l[p[0]] = p[1];
            }
            // The third argument to Generate is always 5 here. The anchor check calls Generate
            // directly with 3.
            return FefRealmGen.Generate(seed, l, 5);
        }
    }
}
