/*
 * Runs one long self-test as a sequence of named steps. It covers the campaign's map geography and
 * smoke, the landmark silhouettes, undercroft layouts and a built crypt, rebuilding a burned
 * village, the rival party, the market mystery, a companion's arc, and the legacy of a finished
 * campaign. Each step is a closure handed to `Step` with a label and a number, and `Run` yields
 * whatever `Step` returns, in order. Checks go through `E`, which throws on the first failure.
 * Realm keys built in one step (`crypt`, `village`, `mysA`, `mysB`) are captured locals read by
 * later steps and the final cleanup, so the steps depend on their order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    public static class FefSelfTest171
    {
        /// <summary>
        /// The only failure path: a false check throws with its message, ending the current step's
        /// closure at that check.
        /// </summary>
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }
        /// <summary>
        /// Runs one admin console line, trims the reply, and logs the command with its reply
        /// indented beneath it.
        /// </summary>
        private static string Fef(string line, Action<string> Log)
        {
            string r = FefAdmin.RunForTest(line).Trim();
            // Newlines in a multi-line reply are re-indented so every reply line stays under its
            // command in the log.
            Log("  > fef " + line + "\n    " + r.Replace("\n", "\n    "));
            return r;
        }

        /// <summary>
        /// Forwards each item of the private `Steps` iterator, so callers see one yielded value per
        /// step.
        /// </summary>
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (object x in Steps(player, Step, Log)) yield return x;
        }

        /// <summary>
        /// Snapshots a campaign memory entry as a new dictionary, so later in-place edits to the
        /// stored entry don't reach the snapshot. Returns null when the key is absent.
        /// </summary>
        private static Dictionary<string, string> Save(string key)
        {
            return FefRealmPlus.Memory.TryGetValue(key, out var d) ? new Dictionary<string, string>(d) : null;
        }
        /// <summary>
        /// Undoes a test's memory edits. A null snapshot means the key did not exist before, so the
        /// key is removed rather than set. `Dirty` is called in both cases.
        /// </summary>
        private static void Restore(string key, Dictionary<string, string> d)
        {
            if (d != null) FefRealmPlus.Memory[key] = d; else FefRealmPlus.Memory.Remove(key);
            FefRealmPlus.Dirty();
        }
        /// <summary>
        /// Builds an unsaved campaign for tests. Chapter i uses keys[i] when given, otherwise
        /// "zz171c" + i. For example, with no keys, chapter 1's realm is "zz171c1", which the rival
        /// step later removes from memory. Titles are 1-based and `Current` starts at 0.
        /// </summary>
        private static RCampaign Fake(string seed, int chapters, string hub = "zz171hub", IList<string> keys = null)
        {
            var camp = new RCampaign
            {
                Seed = seed, Name = "Saga of " + seed,
                Villain = "Hrafn the Grey", Hub = hub, Current = 0
            };
            for (int i = 0; i < chapters; i++)
                camp.Chapters.Add(new RChapter
                {
                    Realm = keys != null && i < keys.Count ? keys[i] : "zz171c" + i,
                    Title = "Chapter " + (i + 1), Goal = "g"
                });
            return camp;
        }
        private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // Restored by the last step, after the steps in between have swapped in fake
            // campaigns.
            var savedCamp = FefRealmPlus.Campaign;
            // Filled by the build steps and read by later steps. A failed build leaves them null,
            // which the cleanup skips.
            string crypt = null, village = null;
            // ---- M21 map geography --------------------------------------
            yield return Step("v171 M21 one map per campaign", () =>
            {
                // Twenty seeds with 3 + s % 8 chapters cover every chapter count from 3 to 10.
                for (int s = 0; s < 20; s++)
                {
                    var camp = Fake("selftest171geo" + s, 3 + s % 8);
                    // Recomputes here the road the world map draws, so each campaign place can be
                    // checked against it. `tot` counts the hub plus every chapter.
                    float ph = FefWorldMap.Hash01(camp.Seed, 7) * 6.28f;
                    int tot = camp.Chapters.Count + 1;
                    // Index -1 is the hub. k shifts it to 0, so for 3 chapters (tot 4) k = 0 gives
                    // x = 0.09 and k = 3 gives x = 0.09 + 0.82 = 0.91. Places spread evenly across
                    // the map, with y waving 0.27 either side of 0.5.
                    for (int i = -1; i < camp.Chapters.Count; i++)
                    {
                        var p = FefCampaignGeo.MapPos(camp, i);
                        int k = i + 1;
                        var onRoad = new Vector2(0.09f + k / (tot - 1f) * 0.82f,
                            0.5f + 0.27f * Mathf.Sin(ph + k * 1.15f));
                        E((p - onRoad).magnitude < 0.0001f, camp.Seed + ": step " + i +
                            " is off the world map's road: " + p + " vs " + onRoad);
                        // Every ordered pair of distinct places is tested. The bearing there and
                        // the bearing back must differ by 180° within 0.05°, and `DeltaAngle`
                        // keeps the comparison correct across the 0/360 wrap.
                        for (int j = -1; j < camp.Chapters.Count; j++)
                        {
                            if (j == i) continue;
                            float a = FefCampaignGeo.Bearing(camp, i, j),
                                  b = FefCampaignGeo.Bearing(camp, j, i);
                            E(Mathf.Abs(Mathf.DeltaAngle(a, b + 180f)) < 0.05f,
                              camp.Seed + ": " + i + "->" + j + " and back don't face each " +
                              "other (" + a + ", " + b + ")");
                            E(FefCampaignGeo.Distance(camp, i, j) > 1f, "two places on one spot");
                        }
                    }
                    // the lair is to the east of the hub
                    float toLair = FefCampaignGeo.Bearing(camp, -1, camp.Chapters.Count - 1);
                    // The bearing from the hub to the last chapter, the lair, must lie strictly
                    // between 20° and 160°.
                    E(toLair > 20 && toLair < 160,
                      camp.Seed + ": the lair isn't east of the hub (" + toLair + ")");
                    // The hub always shows the "hall" shape and the final chapter the "castle".
                    E(FefCampaignGeo.ShapeFor(camp, -1) == "hall"
                      && FefCampaignGeo.ShapeFor(camp, camp.Chapters.Count - 1) == "castle",
                      "hub/lair shapes");
                }
                Log("  20 seeds: positions on the world map's road, bearings reciprocal, " +
                    "the lair to the east");
            }, 0.2f);

            // ---- smoke and signposts ------------------------------------
            yield return Step("v171 M21 the 1.3.6 smoke and signposts point the true way", () =>
            {
                // The real campaign is put back in `finally`, so a failed check can't leave the
                // fake campaign installed.
                var saved = FefRealmPlus.Campaign;
                try
                {
                    var camp = Fake("selftest171remap", 5);
                    FefRealmPlus.Campaign = camp;
                    // A generated village stands in for chapter 2's site. Its layout radius `r`
                    // sets how far out the smoke is asked about.
                    var gen = FefRealmGen.Generate("selftest171remap ch2",
                        new Dictionary<string, string> { ["kind"] = "village" }, 3);
                    // The instance's key is chapter index 1's realm, so "here" is the second
                    // chapter and every expected bearing is measured from index 1.
                    var inst = new FefRealmBuild.Instance { Key = camp.Chapters[1].Realm, Realm = gen };
                    float r = gen.Layout.R;
                    // For each other chapter, the world-wide bearing of its smoke must be
                    // recognised by `Remap` and rewritten in place to the bearing from chapter
                    // index 1 to that place, within 0.01°.
                    for (int i = 0; i < camp.Chapters.Count; i++)
                    {
                        if (i == 1) continue;
                        float a = FefWorld2.Bearing(camp, i);
                        E(FefCampaignGeo.Remap(inst, ref a, Mathf.Max(r + 160f, 300f)),
                          "chapter " + i + "'s smoke wasn't recognised");
                        // the smoke must point to that place from here
                        E(Mathf.Abs(Mathf.DeltaAngle(a, FefCampaignGeo.Bearing(camp, 1, i))) < 0.01f,
                          "chapter " + i + "'s smoke points " + a);
                    }
                    // The reverse of chapter 0's bearing is treated as the hub's hearth smoke. It
                    // must be remapped to point from chapter index 1 back to the hub.
                    float hub = FefWorld2.Bearing(camp, 0) + 180f;
                    E(FefCampaignGeo.Remap(inst, ref hub, Mathf.Max(r + 200f, 340f))
                      && Mathf.Abs(Mathf.DeltaAngle(hub, FefCampaignGeo.Bearing(camp, 1, -1))) < 0.01f,
                      "the hub's hearth smoke");
                    // Chapter 3's bearing was accepted above at max(r + 160, 300). Here it must be
                    // left alone at max(r + 240, 380), so whether `Remap` recognises smoke depends
                    // on its distance as well as its angle.
                    float side = FefWorld2.Bearing(camp, 3);
                    E(!FefCampaignGeo.Remap(inst, ref side, Mathf.Max(r + 240f, 380f)),
                      "a side site's smoke was moved");
                    Log("  from chapter 2: " + FefCampaignGeo.Text(player).Replace("\n", " |"));
                }
                finally { FefRealmPlus.Campaign = saved; }
            }, 0.2f);

            // ---- what each landmark looks like --------------------------
            yield return Step("v171 M22 the silhouettes", () =>
            {
                // All seven test shapes hang under one parent, which is destroyed in `finally`
                // even if a check throws.
                var go = new GameObject("selftest171_landmarks");
                try
                {
                    foreach (var shape in new[] { "castle", "tower", "temple", "crag", "camp",
                                                  "hall", "town" })
                    {
                        var t = new GameObject(shape).transform;
                        t.SetParent(go.transform, false);
                        // Each shape gets its own RNG stream keyed by its name. Only the castle is
                        // built with the flag set.
                        FefCampaignGeo.Build(t, shape, new RealmRng("selftest171", shape),
                            shape == "castle");
                        // Size is measured over every renderer under the shape. Height is the
                        // highest renderer bound above the shape's root, and each shape needs at
                        // least 3 parts and more than 15 m.
                        int pieces = t.GetComponentsInChildren<Renderer>().Length;
                        float top = t.GetComponentsInChildren<Renderer>()
                            .Max(x => x.bounds.max.y) - t.position.y;
                        Log("  " + shape + ": " + pieces + " parts, " + top.ToString("0") + " m tall");
                        E(pieces >= 3 && top > 15f, shape + " is too small (" + pieces +
                          " parts, " + top + " m)");
                    }
                    // Across all seven shapes exactly one light may exist, and only the castle was
                    // built with the flag.
                    E(go.GetComponentsInChildren<Light>().Length == 1,
                      "only the lair's silhouette glows");
                }
                finally { UnityEngine.Object.Destroy(go); }
            }, 0.3f);

            // ---- the undercroft: the map is the dungeon -----------------
            yield return Step("v171 M19 the undercroft's layout", () =>
            {
                // `same` counts every layout checked (60 seeds × 12 levels = 720). The side-room
                // and two-trap counters are compared against it at the end.
                int same = 0, biggest = 0, sides = 0, twoTraps = 0;
                for (int s = 0; s < 60; s++)
                {
                    for (int lvl = 1; lvl <= 12; lvl++)
                    {
                        // The same seed and level, asked for twice, must give identical rooms in
                        // the same order: cells and kinds match pairwise.
                        var a = FefUndercroftDungeon.Layout("selftest171uc" + s, lvl);
                        var b = FefUndercroftDungeon.Layout("selftest171uc" + s, lvl);
                        E(a.Rooms.Count == b.Rooms.Count && a.Rooms.Zip(b.Rooms, (x, y) =>
                            x.Gx == y.Gx && x.Gz == y.Gz && x.Kind == y.Kind).All(x => x),
                          "not the same twice");
                        // Rule set per layout: 3 to 8 rooms, no shared cell, and the entrance
                        // first at cell (0, 0).
                        E(a.Rooms.Count >= 3 && a.Rooms.Count <= 8,
                          "seed " + s + " level " + lvl + ": " + a.Rooms.Count + " rooms");
                        E(a.Rooms.Select(r => (r.Gx, r.Gz)).Distinct().Count() == a.Rooms.Count,
                          "two rooms on one cell");
                        E(a.Rooms[0].Kind == "entrance" && a.Rooms[0].Gx == 0 && a.Rooms[0].Gz == 0,
                          "the entrance isn't first");
                        // Both indices must be set (not negative) and point at rooms of the right
                        // kind.
                        E(a.Hoard >= 0 && a.Rooms[a.Hoard].Kind == "hoard"
                          && a.Guard >= 0 && a.Rooms[a.Guard].Kind == "guard", "no guard/hoard");
                        // the only way to the hoard is past the guardian
                        var hoardLinks = a.Links.Where(l => l.A == a.Hoard || l.B == a.Hoard).ToList();
                        E(hoardLinks.Count == 1 && (hoardLinks[0].A == a.Guard || hoardLinks[0].B == a.Guard),
                          "the hoard can be reached around the guardian");
                        // Flood fill over undirected links from the entrance. Passes repeat until
                        // one adds no room, so the order of links in the list doesn't matter.
                        var seen = new HashSet<int> { 0 };
                        for (bool grew = true; grew;)
                        {
                            grew = false;
                            foreach (var l in a.Links)
                            {
                                if (seen.Contains(l.A) && seen.Add(l.B)) grew = true;
                                if (seen.Contains(l.B) && seen.Add(l.A)) grew = true;
                            }
                        }
                        E(seen.Count == a.Rooms.Count, "not every room can be reached");
                        // Each link opens one door in each of its two rooms, so the door flags
                        // summed over all rooms must equal twice the link count.
                        E(a.Rooms.Sum(r => r.Door.Count(d => d)) == a.Links.Count * 2,
                          "doors and corridors don't match");
                        int traps = a.Links.Count(l => l.Trap);
                        // One or two trapped links, with two allowed only from level 6 on.
                        E(traps >= 1 && traps <= 2 && (lvl >= 6 || traps == 1),
                          "level " + lvl + ": " + traps + " traps");
                        // A side room may only appear from level 3, and its index must point at a
                        // room of kind "side".
                        if (a.Side >= 0) { sides++; E(lvl >= 3 && a.Rooms[a.Side].Kind == "side",
                          "a side room too early"); }
                        if (traps == 2) twoTraps++;
                        same++; biggest = Mathf.Max(biggest, a.Rooms.Count);
                    }
                }
                Log("  " + same + " layouts; up to " + biggest + " rooms; " + sides +
                    " with a side room, " + twoTraps + " with two traps");
                // Across the 720 layouts, more than 240 must have a side room.
                E(sides > same / 3, "side rooms are rare");
            }, 0.2f);

            // ---- build one and walk it ----------------------------------
            yield return Step("v171 M19 build a crypt", () =>
            {
                // Leftover realms from earlier runs, with seeds starting "selftest171", are
                // removed first. `ToList` copies the records, so removal doesn't change the
                // collection being iterated.
                foreach (var old in FefRealm.Records.ToList())
                    if (old.Seed.StartsWith("selftest171")) Fef("realm remove " + old.Key, Log);
                E(Fef("realm build selftest171 crypt site=crypt level=7", Log).Contains("Built realm"),
                  "build failed");
                // The newest record is taken as the crypt just built.
                crypt = FefRealm.Records.Last().Key;
            }, 3f);
            yield return Step("v171 M19 the level below the crypt", () =>
            {
                var inst = FefRealm.Find(crypt);
                E(inst != null, "no instance for the crypt");
                // The crypt's details are built before the dungeon's children are counted against
                // its plan.
                FefRealmBuild.BuildDetails(inst);
                var dun = FefUndercroft.Room(inst);
                var plan = FefUndercroftDungeon.PlanFor(inst);
                // Enumerating a `Transform` yields only its direct children, so only top-level
                // room and corridor objects are counted.
                int rooms = dun.Cast<Transform>().Count(t => t.name.StartsWith("uc_room_"));
                int cors = dun.Cast<Transform>().Count(t => t.name.StartsWith("uc_corridor_"));
                Log("  " + rooms + " rooms, " + cors + " corridors; kinds " +
                    string.Join(",", plan.Rooms.Select(r => r.Kind)));
                // The built level must mirror its plan: one object per room and per link, one trap
                // per trapped link, one reliquary, one exit ladder and one other ladder, and a
                // cache exactly when the plan has a side room.
                E(rooms == plan.Rooms.Count && cors == plan.Links.Count,
                  "the level doesn't match its plan");
                E(dun.GetComponentsInChildren<FefUndercroftTrap>().Length ==
                    plan.Links.Count(l => l.Trap), "traps missing");
                E(dun.GetComponentsInChildren<FefReliquary>().Length == 1, "no hoard");
                E(dun.GetComponentsInChildren<FefUndercroftLadder>().Count(l => l.Exit) == 1
                  && dun.GetComponentsInChildren<FefUndercroftLadder>().Count(l => !l.Exit) == 1,
                  "no way up (ladder and stair)");
                E((plan.Side >= 0) == (dun.GetComponentsInChildren<FefUndercroftCache>().Length == 1),
                  "the side room's cache");
                // the guardian waits in its chamber
                E(Vector3.Distance(FefUndercroftDungeon.GuardPos(inst), FefUndercroftDungeon.Centre(inst,
                    plan.Rooms[plan.Guard])) < 1f, "the guardian's spot isn't in its room");
                var hall = plan.Rooms.FirstOrDefault(r => r.Kind == "hall");
                if (hall != null)
                {
                    // Waking the same hall twice must raise at least one undead the first time and
                    // none the second. A memory flag "uc_r" plus the room index records that the
                    // hall has woken.
                    int first = FefUndercroftDungeon.Wake(inst, hall.Index, 7);
                    int again = FefUndercroftDungeon.Wake(inst, hall.Index, 7);
                    Log("  hall " + hall.Index + ": " + first + " risen, then " + again);
                    E(first >= 1 && again == 0 && FefRealmPlus.Has(crypt, "uc_r" + hall.Index),
                      "a hall's dead rose twice or not at all");
                    // The risen undead are found by the room tag on their network data, which
                    // starts with the crypt key and "#". They are destroyed so they don't outlive
                    // the test.
                    foreach (var ch in Character.GetAllCharacters().ToList())
                        if (ch != null && ch.m_nview != null && ch.m_nview.IsValid()
                            && ch.m_nview.GetZDO().GetString("fef_undercroft_room", "")
                                .StartsWith(crypt + "#"))
                            ZNetScene.instance.Destroy(ch.gameObject);
                }
                Log("  " + FefUndercroftDungeon.Text(player));
            }, 1f);

            // ---- the burned village -------------------------------------
            yield return Step("v171 M20 a burned village", () =>
            {
                E(Fef("realm build selftest171 village site=burnedvillage level=2", Log)
                    .Contains("Built realm"), "build failed");
                // As with the crypt, the newest record is taken as the village just built.
                village = FefRealm.Records.Last().Key;
            }, 3f);
            yield return Step("v171 M20 rebuild a house", () =>
            {
                var inst = FefRealm.Find(village);
                E(inst != null, "no instance for the village");
                var projects = FefRebuild2.Projects(inst.Realm, village);
                // The structure with `Key` 1, or else the first structure, must never be a
                // project. Neither may any tavern, hall or longhouse.
                var first = inst.Realm.Layout.Structs.FirstOrDefault(x => x.Key == 1)
                            ?? inst.Realm.Layout.Structs.FirstOrDefault();
                Log("  " + projects.Count + " projects: " + string.Join(", ",
                    projects.Select(x => x.Name + " (" + x.S?.Module + ")")));
                E(projects.Count >= 1, "nothing to rebuild in a burned village");
                E(projects.All(x => !ReferenceEquals(x.S, first) && x.S.Module != "tavern"
                    && x.S.Module != "hall" && x.S.Module != "longhouse"),
                  "a chest or hearth building can be rebuilt");
                // Building the village's details must add exactly one builder's pile per project.
                int pilesBefore = FefRebuild2.Piles;
                FefRealmBuild.BuildDetails(inst);
                E(FefRebuild2.Piles - pilesBefore == projects.Count, "builder's piles: " +
                  (FefRebuild2.Piles - pilesBefore) + " for " + projects.Count + " projects");
                var house = projects[0];
                // 999 wood, 3 stone and 5 work are offered at once. Progress (wood, stone, work)
                // must come out as the house's full wood need, 3, and 0: wood is capped, and work
                // isn't taken while the stone is short.
                FefRebuild2.ServerAdd(village, house.Idx, 999, 3, 5, "Selftest");
                var prog = FefRebuild2.Progress(village, house);
                Log("  after 999 wood, 3 stone, 5 work: " + FefRebuild2.Status(village, house));
                E(prog[0] == house.Wood && prog[1] == 3 && prog[2] == 0,
                  "materials not clamped, or work before the materials were in");
                // Stone is then filled and the full work added, in two calls, so the work arrives
                // after the materials.
                FefRebuild2.ServerAdd(village, house.Idx, 0, 999, 0, "Selftest");
                FefRebuild2.ServerAdd(village, house.Idx, 0, 0, house.Work, "Selftest");
                E(FefRebuild2.Done(village, house.Idx), "not done: " +
                  FefRebuild2.Status(village, house));
                // `Refresh` must apply exactly one rebuild and add exactly one resident, and the
                // house must no longer be burnt.
                int built = FefRebuild2.Applied, folk = FefRebuild2.Residents;
                FefRebuild2.Refresh(inst);
                E(!house.S.Burnt && FefRebuild2.Applied == built + 1
                  && FefRebuild2.Residents == folk + 1, "the house wasn't put up again with a resident");
                var resident = FefRebuild2.ResidentFor(inst.Realm, house);
                Log("  resident: " + resident.Name + ", " + resident.Role);
                // The search includes inactive children, so the resident counts as present even if
                // its object is inactive.
                E(inst.Details.GetComponentsInChildren<FefRealmNpc>(true)
                    .Any(x => x.Npc != null && x.Npc.Name == resident.Name && x.Npc.Role == resident.Role),
                  "the resident isn't standing there");
                // and the whole place at once
                FefRealmPlus.Send("set|" + village + "|fell|1");
                foreach (var p in FefRebuild2.Projects(inst.Realm, village))
                    FefRebuild2.ServerAdd(village, p.Idx, 999, 999, 99, "Selftest");
                E(FefRealmPlus.Has(village, "restored") && FefRebuild.Rebuilt(village)
                  && !FefDilemma.Fell(village), "the place isn't restored");
                Log("  " + FefRebuild2.Text(player).Replace("\n", " |"));
            }, 1f);

            // ---- M61: the rival ----------------------------------------
            yield return Step("v171 M61 the rival party", () =>
            {
                // Snapshots of the rival, mystery and reputation memory, the campaign and the
                // player's rival wins, all put back in `finally`.
                var savedRival = Save("_rival");
                var savedMystery = Save("_mystery");
                var savedRep = Save("_rep");
                var savedCampaign = FefRealmPlus.Campaign;
                var savedWins = CD.Get(player, "fef_rival_wins", null);
                try
                {
                    var camp = Fake("selftest171rival", 4);
                    FefRealmPlus.Campaign = camp;
                    // With no stored rival memory, the party below comes only from the campaign.
                    FefRealmPlus.Memory.Remove("_rival");
                    List<(string Name, string Role)> party = FefRival.Party(camp);
                    Log("  " + FefRival.FactionName(camp) + ": " +
                        string.Join(", ", party.Select(x => x.Name + " (" + x.Role + ")")));
                    // The party must have four distinct names with the leader first, and asking
                    // again must give the same names in the same order.
                    E(party.Count == 4 && party.Select(x => x.Name).Distinct().Count() == 4
                      && party[0].Name == FefRival.Leader(camp), "the party");
                    E(FefRival.Party(camp).Select(x => x.Item1).SequenceEqual(party.Select(x => x.Name)),
                      "the party isn't fixed by the seed");
                    Log("  " + FefRival.Greeting(camp));

                    // the race's own ledger: a chapter won is one more, a lost fight none
                    FefRival.FightOver(player, "zz171r1", true, 3);
                    E(FefRival.Won == 1 && FefRival.Relation == "feud",
                      "one fight won: " + FefRival.Score());
                    Log("  " + FefRival.Score() + " / " + FefRival.Greeting(camp));
                    FefRival.FightOver(player, "zz171r2", true, 3);
                    E(FefRival.Won == 2 && FefRival.Relation == "broken",
                      "two fights won: " + FefRival.Score());
                    FefRival.FightOver(player, "zz171r3", false, 3);
                    E(FefRival.Lost == 1, "a fight lost wasn't counted");

                    // a new saga's ledger starts at zero
                    FefRealmPlus.Campaign = Fake("selftest171rival2", 4);
                    E(FefRival.Won == 0 && FefRival.Relation == "",
                      "an old campaign's score carried over");

                    // allies don't race ahead of you
                    FefRealmPlus.Campaign = camp;
                    E(FefRival.Won == 2, "the score is gone");
                    // With the rival allied and `TestAlways` set, finishing chapter index 1 must
                    // not mark that chapter's realm as taken by the rival.
                    FefRival.Set("relation", "allied");
                    FefRealmPlus.Memory.Remove("_mystery");
                    FefRival.TestAlways = true;
                    camp.Current = 1;
                    FefRival.OnChapterDone(camp);
                    E(FefRealmPlus.Get(camp.Chapters[1].Realm, "rival") != "ahead",
                      "allies raced ahead");
                    Log("  allied, chapter won: rivals " +
                        (FefRealmPlus.Get(camp.Chapters[1].Realm, "rival") ?? "-") + ", clues " +
                        FefMystery.Found);
                    // townsfolk know who you're allied with (M64)
                    string line = null;
                    // Tries seeds 0 to 39 in turn until `Line` gives a line. The same seeds are
                    // tried on every run, so the result is repeatable.
                    for (int i = 0; i < 40 && line == null; i++) line = FairyRace.FefRival.Line(new System.Random(i));
                    Log("  townsfolk: " + line);
                    E(line != null && line.Contains(FairyRace.FefRival.Name(camp)), "townsfolk don't know you're allied");
                }
                finally
                {
                    // Per-realm memory written by the fights is removed. "zz171c1" is chapter
                    // index 1's default realm key, touched by `OnChapterDone`.
                    FefRival.TestAlways = false;
                    FefRealmPlus.Campaign = savedCampaign;
                    Restore("_rival", savedRival);
                    Restore("_mystery", savedMystery);
                    Restore("_rep", savedRep);
                    CD.Set(player, "fef_rival_wins", savedWins);
                    foreach (var k in new[] { "zz171r1", "zz171r2", "zz171r3", "zz171c1" })
                        FefRealmPlus.Memory.Remove(k);
                }
            }, 0.3f);

            // ---- M63: the Mystery at a fair -----------------------------
            string mysA = null, mysB = null;
            // Builds two markets whose keys become the mystery saga's first two chapters, later
            // serve as the legacy hubs, and are removed by the cleanup.
            yield return Step("v171 M63 build two places for the traitor", () =>
            {
                // two markets
                E(Fef("realm build selftest171 mysa site=market level=2", Log)
                    .Contains("Built realm"), "build failed");
                mysA = FefRealm.Records.Last().Key;
                E(Fef("realm build selftest171 mysb site=market level=3", Log)
                    .Contains("Built realm"), "build failed");
                mysB = FefRealm.Records.Last().Key;
            }, 2f);
            yield return Step("v171 M63 suspects, alibis, and a traitor who runs", () =>
            {
                // Notoriety is a number rather than a memory entry. It is restored in `finally` by
                // sending the difference.
                var savedMystery = Save("_mystery");
                var savedCampaignMemory = Save("_campaign");
                var savedCampaign = FefRealmPlus.Campaign;
                var savedRep = FefRep.Notoriety;
                try
                {
                    // a three-chapter saga: two markets and the lair
                    var camp = Fake("selftest171mys", 3, "zz171mhub",
                        new[] { mysA, mysB, "zz171mlair" });
                    FefRealmPlus.Campaign = camp;
                    FefRealmPlus.Memory.Remove("_mystery");
                    (RNpc Npc, string realm, Realm Site)? culprit = FefMystery.Culprit(camp);
                    List<(RNpc Npc, string realm, Realm Site)> list = FefMystery.Shortlist(camp);
                    var clues = FefMystery.Clues(camp);
                    Log("  suspects: " + string.Join(", ", list.Select(x => x.Npc.Name +
                        " (" + x.Site.Name + ")")) + "; traitor " + culprit?.Npc.Name);
                    Log("  the trail: " + string.Join(" / ", clues));

                    // four named suspects, the traitor among them, and a trail
                    E(list.Count == 4 && list.Select(x => x.Npc.Name).Distinct().Count() == 4
                      && list.Any(x => x.Npc.Name == culprit.Value.Npc.Name), "not four suspects " +
                      "with the traitor among them");
                    var innocents = list.Where(x => x.Npc.Name != culprit.Value.Npc.Name).ToList();
                    E(innocents.All(x => clues.Any(k => k.StartsWith(x.Npc.Name + " of "))),
                      "an innocent has no alibi");
                    E(!clues.Any(k => k.StartsWith(culprit.Value.Npc.Name + " of ")),
                      "the traitor has an alibi");

                    // an innocent's alibi, once found, clears them
                    int idx = clues.FindIndex(k => k.StartsWith(innocents[0].Npc.Name + " of "));
                    FefRealmPlus.Send("set|_mystery|clues|" + (idx + 1));
                    E(FefMystery.Status(camp, innocents[0].Npc.Name) == "cleared",
                      "an alibi didn't clear them");

                    // a read on the traitor shows as hiding something
                    FefRealmPlus.Send("set|_mystery|q:" + FefRep.Clean(culprit.Value.Npc.Name) + "|hiding");
                    E(FefMystery.Status(camp, culprit.Value.Npc.Name) == "hiding something",
                      "Insight's read isn't shown");
                    Log("  " + FefMystery.Text().Replace("\n", " | "));

                    // wrong names warn the traitor off
                    FefMystery.TestDay = 40;
                    Log("  " + FefMystery.Accuse(player, innocents[1].Npc.Name));
                    FefMystery.TestDay = 41;
                    Log("  " + FefMystery.Accuse(player, innocents[2].Npc.Name));
                    E(FefMystery.Fled && !FefMystery.Solved && FefMystery.Wrong == 2,
                      "two wrong names didn't warn the traitor off");
                    // Once the culprit has fled, naming them must be refused with "Too late", and
                    // a story choice about slipping away must exist.
                    E(FefMystery.Accuse(player, culprit.Value.Npc.Name).StartsWith("Too late")
                      && FefStory.Choices().Any(x => x.Contains("slip away")),
                      "the traitor could still be caught, or the escape wasn't written");

                    // claiming keeps the memory for the same saga, a new saga starts afresh
                    FefMystery.Claim(camp);
                    E(FefRealmPlus.Get("_mystery", "seed") == camp.Seed && FefMystery.Fled,
                      "adopting the memory lost it");
                    FefMystery.Claim(Fake("selftest171mys2", 3, "zz171mhub",
                        new[] { mysA, mysB, "zz171mlair" }));
                    E(!FefMystery.Fled && FefMystery.Found == 0 && FefMystery.Wrong == 0,
                      "a new campaign kept the old mystery");

                    // a scout brings a clue home
                    FefMystery.ServerScoutClue(camp, "Someone");
                    E(FefMystery.Found == 1, "scouts brought no clue");
                }
                finally
                {
                    // Setting the test day to -1 releases it. For notoriety, e.g. saved 5 and now
                    // 8, the message "noto|-3" brings it back to 5.
                    FefMystery.TestDay = -1;
                    FefRealmPlus.Campaign = savedCampaign;
                    Restore("_mystery", savedMystery);
                    Restore("_campaign", savedCampaignMemory);
                    if (FefRep.Notoriety != savedRep)
                        FefRep.Send("noto|" + (savedRep - FefRep.Notoriety));
                }
            }, 0.3f);

            // ---- M62: a companion's story -------------------------------
            FefHireling hire = null;
            var before = new HashSet<FefHireling>(FefCompanionArc.Mine(player));
            yield return Step("v171 M62 a companion for the story", () =>
            {
                // Spawned through the admin console, and the reply must contain "joins you".
                var r = Fef("companion spawn female Human Fighter", Log);
                E(r.Contains("joins you"), "spawn failed: " + r);
            }, 2.5f);
            yield return Step("v171 M62 the choice and the ending", () =>
            {
                hire = FefCompanionArc.Mine(player).FirstOrDefault(x => !before.Contains(x));
                E(hire != null, "the new companion isn't there");
                // The arc state lives in the player's custom data under the name with spaces
                // turned to underscores.
                string key = "fef_arc_" + hire.Name.Replace(' ', '_');
                // Chapters won, arcs done and inspiration are saved here and put back in
                // `finally`.
                int wins = FefCompanionArc.Chapters(player);
                int done = CD.GetInt(player, "fef_arcs_done");
                bool inspired = FefDm.HasInspiration(player);
                try
                {
                    // Forces the arc straight to its choice stage.
                    CD.Set(player, key, "choice");
                    Log("  " + FefCompanionArc.Text(player).Replace("\n", " | "));
                    // An answer other than 1 or 2 must be refused with a prompt.
                    E(FefCompanionArc.Choose(player, new[] { hire.Name, "3" }).StartsWith("Answer 1 or 2"),
                      "a bad answer was taken");
                    // Inspiration is cleared first, so having it afterwards shows the ending
                    // granted it.
                    FefDm.SetInspiration(player, false);
                    // Only the first word of the name is given, so `Choose` must match a companion
                    // by first name.
                    Log("  " + FefCompanionArc.Choose(player, new[] { hire.Name.Split(' ')[0], "1" }));
                    E((CD.Get(player, key, "") ?? "").StartsWith("chose:1:"), "the choice wasn't kept");
                    // A tick with no new chapter won must leave the arc at its "chose:" stage.
                    FefCompanionArc.Tick(player);
                    E((CD.Get(player, key, "") ?? "").StartsWith("chose:"), "it ended before the next chapter");
                    // Raising the chapters won by one, then ticking, must finish the arc. The key
                    // must read "done", the companion must be loyal, inspiration must be granted,
                    // and the arc count must go up by one.
                    CD.Set(player, "fef_chapters_won", (wins + 1).ToString());
                    FefCompanionArc.Tick(player);
                    Log("  " + FefCompanionArc.Last);
                    E(CD.Get(player, key, "") == "done" && FefCompanionArc.Loyal(hire.Hum)
                      && FefDm.HasInspiration(player)
                      && CD.GetInt(player, "fef_arcs_done") == done + 1,
                      "the ending didn't come (Loyal, Inspiration)");
                }
                finally
                {
                    CD.Set(player, "fef_chapters_won", wins.ToString());
                    CD.Set(player, "fef_arcs_done", done.ToString());
                    CD.Set(player, key, null);
                    FefDm.SetInspiration(player, inspired);
                }
            }, 0.5f);
            yield return Step("v171 M62 dismiss the companion", () =>
            {
                // Skipped when no companion was found, so a failed spawn doesn't send a dismiss
                // for a null name.
                if (hire != null) Fef("companion dismiss " + hire.Name, Log);
            }, 1f);

            // ---- M76 legacy ----------------------------------------------
            yield return Step("v171 M76 legacy", () =>
            {
                // `TestAllow` is set only inside this `try` and cleared in `finally`.
                var savedLegacy = Save("_legacy");
                var savedCampaign = FefRealmPlus.Campaign;
                try
                {
                    FefLegacy.TestAllow = true;
                    FefRealmPlus.Memory.Remove("_legacy");
                    // The old campaign's hub is the first market and its first chapter the second
                    // market, so the memorial checks can look at real built places.
                    var old = Fake("selftest171old", 3, mysA, new[] { mysB, "zz171x", "zz171lair" });
                    old.Villain = "Ulfhild Bonecrown";
                    FefRealmPlus.Campaign = old;
                    // Finishing the campaign must write a record, read back as the last entry of
                    // `Past()`. It needs at least 13 fields, the first market as its hub key, and
                    // a hub name matching that market.
                    FefLegacy.OnCampaignDone(old);
                    var rec = FefLegacy.Past().Last();
                    Log("  record: " + string.Join(" ~ ", rec));
                    E(rec.Length >= 13 && FefLegacy.HubKey(rec) == mysA
                      && FefLegacy.Same(mysA, FefLegacy.HubName(rec)), "the record doesn't keep the hub");
                    Log("  " + FefLegacy.Inscription(rec));
                    E(FefLegacy.Inscription(rec).Contains("Ulfhild"), "the inscription");

                    // a later campaign remembers the old one, with a stone at each hub
                    FefRealmPlus.Campaign = Fake("selftest171new", 3, mysB, new[] { "zz171a", "zz171b", "zz171c" });
                    E(FefLegacy.Others().Count == 1, "the old campaign isn't in the later one's history");
                    bool stones = FefLegacyMarks.StonesFor(mysB).Count == 1
                        && FefLegacyMarks.StonesFor(mysA).Count == 1;
                    E(stones, "memorial stones: new hub " + FefLegacyMarks.StonesFor(mysB).Count +
                        ", old hub " + FefLegacyMarks.StonesFor(mysA).Count);
                    string line = null;
                    // Same repeatable 40-seed search as the rival step, here for a townsfolk line
                    // naming the old villain.
                    for (int i = 0; i < 40 && line == null; i++)
                        line = FefLegacy.Line(new System.Random(i));
                    Log("  townsfolk: " + line);
                    E(line != null && line.Contains("Ulfhild"), "nobody remembers the old villain");

                    // the titles exist
                    foreach (var id in new[] { "twicetold", "unmasker", "rivalbreaker",
                                               "rebuilder", "delver", "heartfriend" })
                        E(FairyTitles.Find(id) != null, "no title " + id);
                }
                finally
                {
                    FefLegacy.TestAllow = false;
                    FefRealmPlus.Campaign = savedCampaign;
                    Restore("_legacy", savedLegacy);
                }
            }, 0.3f);

            // ---- clean up -----------------------------------------------
            yield return Step("v171 remove the test places", () =>
            {
                // Puts back the campaign saved before the first step, then removes every test
                // realm that was built. Keys left null by a failed build are skipped.
                FefRealmPlus.Campaign = savedCamp;
                foreach (var k in new[] { crypt, village, mysA, mysB })
                    if (k != null) Fef("realm remove " + k, Log);
            }, 1f);
        }
    }
}
