/*
 * Runs a self-test coroutine that checks a chest's theft status, hover line, red mark and the
 * check rolled on opening, across plain-world, town and ruin cases. Each yielded Step runs its
 * action and waits the given seconds. Locals such as inst, the chests and the realm keys carry
 * state from one step to the next. The setup steps and cleanup always run, while the outside,
 * watch, free and match groups run only when the filter allows. Any failed expectation throws
 * through E and aborts that step with a message; the later steps depend on the realms and
 * townsfolk found earlier.
 */
using System;
using System.Collections;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// Self-test v260 - the colour the moment is made of, and only of the moment.
    ///
    /// v260's test: the chest outside the realm has no status line at all; inside, with nobody about, the line says "Not yours",
    ///   there is no mark, and nothing has been rolled for; a watched chest says "Stealing" with the DC, in red, with a mark;
    ///   a free chest in town - one the player built - says "Free to take", no mark; a ruin's unclaimed chest likewise;
    ///   and for every chest the line in the hover names the check opening it rolls, at that DC, and nothing more.
    public static class FefSelfTest260
    {
        /// <summary>
        /// Turns a failed expectation into an exception whose message is the text given, so the
        /// step stops at the first broken rule.
        /// </summary>
        private static void E(bool ok, string what)
        {
            if (ok) return;
            throw new Exception(what);
        }

        /// <summary>
        /// Runs one admin command, logs it with its output indented under it, and returns the
        /// trimmed output so callers can test it with Contains.
        /// </summary>
        private static string Fef(string line, Action<string> Log)
        {
            var output = FefAdmin.RunForTest(line).Trim();
            Log("  > fef " + line + "\n    " + output.Replace("\n", "\n    "));
            return output;
        }

        /// <summary>
        /// Places a wooden chest prefab at the given point and fails if the prefab or its Container
        /// component is missing.
        /// </summary>
        private static Container Spawn(Vector3 at)
        {
            var prefab = ZNetScene.instance.GetPrefab("piece_chest_wood");
            E(prefab != null, "no piece_chest_wood");
            var chest = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity).GetComponent<Container>();
            E(chest != null, "the chest has no Container");
            return chest;
        }

        /// <summary>
        /// Does nothing for null, so cleanup can pass chests that were never spawned. A networked
        /// chest is claimed before ZNetScene destroys it; one without a valid view is destroyed
        /// locally.
        /// </summary>
        private static void Kill(Container c)
        {
            if (c == null) return;
            var nv = c.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid()) { nv.ClaimOwnership(); ZNetScene.instance.Destroy(c.gameObject); }
            else UnityEngine.Object.Destroy(c.gameObject);
        }

        /// <summary>
        /// Moves both the transform and the networked position so the two agree.
        /// </summary>
        private static void Move(Container c, Vector3 at)
        {
            c.transform.position = at;
            var nv = c.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid()) nv.GetZDO().SetPosition(at);
            // FefTheft.Forget runs after each move, before a later Compute reads the chest's
            // status at its new spot.
            FefTheft.Forget();
        }

        /// A spot inside the realm at least `clear` metres from every townsperson.
        private static Vector3 Lonely(FefRealmBuild.Instance inst, float clear)
        {
            // Searches outward in rings of radius 4, 7, 10 and so on up to 58, with 16 points per
            // ring spaced 22.5 degrees apart. The first candidate is local (4, 0, 0.3). A point
            // must lie inside the realm with a 0.9 margin and be farther than clear from every
            // townsperson; null entries are ignored.
            for (int r = 4; r < 60; r += 3)
                for (int i = 0; i < 16; i++)
                {
                    float a = i * Mathf.PI / 8f;
                    var p = inst.World(Mathf.Cos(a) * r, Mathf.Sin(a) * r, 0.3f);
                    if (!inst.Contains(p, 0.9f)) continue;
                    if (FefRealmNpc.All.All(n => n == null || Vector3.Distance(n.transform.position, p) > clear))
                        return p;
                }
            // Reached only when no point on any ring qualifies.
            throw new Exception("no spot " + clear + " m from every townsperson");
        }

        [FefScope("theftmark", "v260",
            Doc = "Realm Forge chests: stealing / not yours / free to take, hover line + red mark; filter = step-name substring")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // A null filter runs every group; otherwise the match is a case-insensitive substring
            // of the step name, so "WAT" selects the watch group.
            bool Want(string name) => filter == null || name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;
            FefRealmBuild.Instance inst = null;
            Container chest = null, built = null, wild = null, ruinChest = null;
            string tavern = null, ruin = null;

            // Outside the tavern: a chest with no realm around it has no status line.
            yield return Step("theftmark start outside", () =>
            {
                // Leaves any realm the player is standing in, so the next check starts in the
                // plain world.
                if (FefRealm.InstanceAt(player.transform.position) != null) Fef("realm leave", Log);
            }, 1f);
            // The wait is chosen when this Step is called, after the leave step has run: 12 s if
            // the player is still in a realm, otherwise 0.1 s.
            yield return Step("theftmark wait for the trip back", () => { }, FefRealm.InstanceAt(player.transform.position) != null ? 12f : 0.1f);
            if (Want("outside"))
            {
                yield return Step("theftmark: a chest outside every realm has no status line", () =>
                {
                    wild = Spawn(player.transform.position + player.transform.forward * 3f + Vector3.up * 0.2f);
                    var s = FefTheft.Compute(wild);
                    var hover = wild.GetHoverText();
                    Log("  hover: " + hover.Replace("\n", " | "));
                    // A chest with no realm around it must report Kind.None, and its hover must
                    // carry none of the three status texts.
                    E(s.Kind == FefTheft.Kind.None, "status " + s.Kind);
                    E(!hover.Contains("Free to take") && !hover.Contains("Not yours") && !hover.Contains("Stealing"),
                        "a status line outside the Realm Forge");
                    Kill(wild); wild = null;
                }, 0.3f);
            }

            // The tavern - a town.
            yield return Step("theftmark build a tavern and a ruin", () =>
            {
                // Removes leftover realms from earlier runs by seed prefix. It iterates a copy
                // because removal changes Records during the loop.
                foreach (var r in FefRealm.Records.ToList())
                    if (r.Seed.StartsWith("selftest theft")) Fef("realm remove " + r.Key, Log);
                E(Fef("tavern build selftest theft town level=3", Log).Contains("Built realm"), "tavern build failed");
                // Takes the last record as the realm just built; the ruin key below is read the
                // same way.
                tavern = FefRealm.Records.Last().Key;
                // A stone ruin - not lived in.
                E(Fef("realm build selftest theft ruin site=stones level=3", Log).Contains("Built realm"), "ruin build failed");
                ruin = FefRealm.Records.Last().Key;
            }, 3f);
            // The 12 s wait gives the trip into the tavern time to finish before the next step
            // looks up the instance.
            yield return Step("theftmark go in", () => Fef("realm open " + tavern, Log), 12f);
            yield return Step("theftmark townsfolk are about", () =>
            {
                inst = FefRealm.InstanceAt(player.transform.position);
                E(inst != null && inst.Key == tavern, "not in the tavern");
                // The watched cases need a lived-in site; the error names the site kind it found.
                E(FefRepTest.Lived(inst.Realm), "the tavern isn't lived in (" + inst.Realm.Site.Kind + ")");
                Log("  townsfolk: " + FefRealmNpc.All.Count(n => n != null));
                // Uses a 1.15 margin, looser than the 0.9 used for placing chests, when checking
                // that townsfolk stand in the tavern.
                E(FefRealmNpc.All.Any(n => n != null && inst.Contains(n.transform.position, 1.15f)), "no townsfolk in the tavern");
            }, 3f);

            if (Want("watch"))
            {
                yield return Step("theftmark: nobody within 12 m - amber, no mark", () =>
                {
                    // Asks for 16 m of clearance, more than the 12 m the step name gives, so no
                    // townsperson counts as a watcher.
                    var spot = Lonely(inst, 16f);
                    chest = Spawn(spot);
                    // The player stands 2 m to the side of the chest.
                    player.TeleportTo(spot + Vector3.right * 2f, Quaternion.identity, false);
                    var s = FefTheft.Compute(chest);
                    var hover = chest.GetHoverText();
                    Log("  hover: " + hover.Replace("\n", " | "));
                    E(s.Kind == FefTheft.Kind.OwnedUnwatched, "status " + s.Kind + " (" + s.Witnesses + " watching)");
                    E(hover.Contains("Not yours - nobody is watching"), "no amber line");
                    // The status line must come after the first newline, that is, below the
                    // chest's name line.
                    E(hover.IndexOf("Not yours", StringComparison.Ordinal) > hover.IndexOf('\n'), "the line isn't under the name");
                }, 0.5f);

                yield return Step("theftmark: no mark on an unwatched chest", () =>
                {
                    // DebugCenter is set only for this refresh and cleared in finally, so a
                    // throwing refresh leaves it null.
                    FefTheftMarks.DebugCenter = chest.transform.position;
                    try { FefTheftMarks.RefreshNow(); } finally { FefTheftMarks.DebugCenter = null; }
                    E(!FefTheftMarks.HasMark(chest), "an unwatched chest has a mark");
                }, 0.2f);

                FefRealmNpc near = null;
                yield return Step("theftmark: next to a townsperson - red with the DC, a mark", () =>
                {
                    // Picks the in-realm townsperson nearest to the player, so the chest lands
                    // beside someone who can see it.
                    near = FefRealmNpc.All.Where(n => n != null && inst.Contains(n.transform.position, 1.15f))
                                         .OrderBy(n => Vector3.Distance(n.transform.position, player.transform.position)).First();
                    // Places the chest 2.5 m off that townsperson's right side.
                    var spot = near.transform.position + near.transform.right * 2.5f;
                    Move(chest, spot);
                    player.TeleportTo(spot + Vector3.right * 1.5f, Quaternion.identity, false);
                    var s = FefTheft.Compute(chest);
                    // Expected DC: 10, plus 2 per witness, plus the realm level divided by 3 using
                    // integer division. For this level 3 tavern, one witness gives 10 + 2 + 1 = 13
                    // and two witnesses give 15.
                    int dc = 10 + 2 * s.Witnesses + inst.Realm.Level / 3;
                    var hover = chest.GetHoverText();
                    Log("  hover: " + hover.Replace("\n", " | ") + "; witnesses " + s.Witnesses + ", DC " + s.Dc);
                    E(s.Kind == FefTheft.Kind.OwnedWatched && s.Witnesses >= 1, "status " + s.Kind);
                    E(s.Dc == dc, "DC " + s.Dc + " (want " + dc + ")");
                    E(hover.Contains("Stealing - ") && hover.Contains("(Sleight of Hand DC " + s.Dc + ")"), "no red line with the DC");
                }, 1.5f);

                yield return Step("theftmark: the watched chest carries a red mark", () =>
                {
                    FefTheftMarks.DebugCenter = chest.transform.position;
                    try { FefTheftMarks.RefreshNow(); } finally { FefTheftMarks.DebugCenter = null; }
                    Log("  player " + Vector3.Distance(player.transform.position, chest.transform.position).ToString("0.0") +
                        " m from the chest; marked " + FefTheftMarks.Marked.Count());
                    // Status is checked again because the townsperson may have walked off during
                    // the wait; without this, a missing mark would be misreported.
                    E(FefTheft.Compute(chest).Stealing, "no longer watched (the townsperson walked off)");
                    E(FefTheftMarks.HasMark(chest), "no red mark on a watched chest");
                }, 0.3f);

                yield return Step("theftmark: opening a watched chest rolls the check at the hover's DC", () =>
                {
                    var profile = FefTheft.Compute(chest);
                    // Clears the last crime, the last DC and the throttle, so a value left from an
                    // earlier roll cannot satisfy the checks below.
                    FefRep.LastCrime = ""; FefRep_Theft_Patch.LastDc = 0; FefRep_Theft_Patch.ResetThrottle();
                    FefRepTest.Allow = true;
                    // Allow is true only around Interact and is restored in finally even if
                    // Interact throws.
                    try { chest.Interact(player, false, false); } finally { FefRepTest.Allow = false; }
                    Log("  " + FefRep.LastCrime + "; DC " + FefRep_Theft_Patch.LastDc);
                    E(FefRep.LastCrime.Length > 0, "no check was rolled");
                    E(FefRep_Theft_Patch.LastDc == profile.Dc, "rolled DC " + FefRep_Theft_Patch.LastDc + ", hover said " + profile.Dc);
                    // Closes the inventory that opening the chest may have shown, so it does not
                    // stay up for later steps.
                    if (InventoryGui.instance != null && InventoryGui.IsVisible()) InventoryGui.instance.Hide();
                }, 0.5f);

                yield return Step("theftmark: 15 m from everyone - amber again, the mark goes", () =>
                {
                    // 15 m clearance puts the chest back out of sight of every townsperson.
                    var spot = Lonely(inst, 15f);
                    Move(chest, spot);
                    player.TeleportTo(spot + Vector3.right * 2f, Quaternion.identity, false);
                    var s = FefTheft.Compute(chest);
                    E(s.Kind == FefTheft.Kind.OwnedUnwatched, "status " + s.Kind);
                    E(chest.GetHoverText().Contains("Not yours"), "not amber");
                    FefTheftMarks.DebugCenter = chest.transform.position;
                    try { FefTheftMarks.RefreshNow(); } finally { FefTheftMarks.DebugCenter = null; }
                    E(!FefTheftMarks.HasMark(chest), "the mark stayed");
                    FefRep.LastCrime = ""; FefRep_Theft_Patch.ResetThrottle();
                    FefRepTest.Allow = true;
                    try { chest.Interact(player, false, false); } finally { FefRepTest.Allow = false; }
                    // An unwatched chest must open without recording any crime.
                    E(FefRep.LastCrime.Length == 0, "an unwatched chest rolled a check");
                    if (InventoryGui.instance != null && InventoryGui.IsVisible()) InventoryGui.instance.Hide();
                }, 0.5f);
            }

            // The player's own work and a ruin's chest - free, no mark.
            if (Want("free"))
            {
                yield return Step("theftmark: a player-built chest in town and a ruin's chest are free to take", () =>
                {
                    // Uses the first townsperson in the tavern, so this town chest would count as
                    // watched if it were not the player's own.
                    var near = FefRealmNpc.All.First(n => n != null && inst.Contains(n.transform.position, 1.15f));
                    built = Spawn(near.transform.position + near.transform.right * 2.5f);
                    var piece = built.GetComponent<Piece>();
                    // Sets the creator to the player both on the Piece and in its networked data.
                    piece.m_creator = player.GetPlayerID();
                    piece.m_nview?.GetZDO()?.Set(ZDOVars.s_creator, player.GetPlayerID());
                    var sb = FefTheft.Compute(built);
                    Log("  built: " + built.GetHoverText().Replace("\n", " | "));
                    E(sb.Kind == FefTheft.Kind.Free && built.GetHoverText().Contains("Free to take"),
                        "player-built: " + sb.Kind);

                    // The ruin is looked up by key among the instances built on this client; it
                    // must exist and must not count as lived in.
                    var richInst = FefRealm.Instances.Values.FirstOrDefault(i => i.Key == ruin);
                    E(richInst != null, "the ruin isn't built on this client");
                    E(!FefRepTest.Lived(richInst.Realm), "the ruin counts as lived in (" + richInst.Realm.Site.Kind + ")");
                    // Spawns the ruin's chest at local point (3, 3, 0.3) inside the ruin.
                    ruinChest = Spawn(richInst.World(3d, 3d, 0.3f));
                    var sr = FefTheft.Compute(ruinChest);
                    Log("  ruin: " + ruinChest.GetHoverText().Replace("\n", " | "));
                    E(sr.Kind == FefTheft.Kind.Free && ruinChest.GetHoverText().Contains("Free to take"), "ruin: " + sr.Kind);

                    // A mark marks theft: a free chest has none.
                    FefTheftMarks.DebugCenter = built.transform.position;
                    try { FefTheftMarks.RefreshNow(); } finally { FefTheftMarks.DebugCenter = null; }
                    E(!FefTheftMarks.HasMark(built), "a free chest has a mark");
                }, 0.5f);
            }

            // One comparison for every chest: the hover names the check a press would roll, at that DC.
            if (Want("match"))
            {
                yield return Step("theftmark: the hover's status matches what opening does, for every chest", () =>
                {
                    // Chests from groups the filter skipped stay null and are passed over.
                    foreach (var c in new[] { chest, built, ruinChest })
                    {
                        if (c == null) continue;
                        var profile = FefTheft.Compute(c);
                        FefRep.LastCrime = ""; FefRep_Theft_Patch.ResetThrottle();
                        FefRepTest.Allow = true;
                        try { c.Interact(player, false, false); } finally { FefRepTest.Allow = false; }
                        if (InventoryGui.instance != null && InventoryGui.IsVisible()) InventoryGui.instance.Hide();
                        var rolled = FefRep.LastCrime.Length > 0;
                        Log("  " + profile.Kind + " -> " + (rolled ? "rolled" : "no check"));
                        // A check must be rolled exactly when the profile says Stealing, so the
                        // hover and the open action agree for each chest.
                        E(rolled == profile.Stealing, profile.Kind + " but " + (rolled ? "a check was rolled" : "no check"));
                    }
                }, 0.5f);
            }

            yield return Step("theftmark cleanup", () =>
            {
                // Clears Allow again in case an earlier step stopped between setting and restoring
                // it.
                FefRepTest.Allow = false;
                // Kill ignores nulls, so chests the filter never created are safe to pass here.
                foreach (var c in new[] { chest, built, wild, ruinChest }) Kill(c);
                Fef("realm leave", Log);
            }, 12f);
            yield return Step("theftmark remove the test realms", () =>
            {
                // Removes the tavern and the ruin by the same seed prefix used at setup, again
                // iterating a copy of the records.
                foreach (var r in FefRealm.Records.ToList()) if (r.Seed.StartsWith("selftest theft")) Fef("realm remove " + r.Key, Log);
            }, 1f);
        }
    }
}
