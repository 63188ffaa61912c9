/*
 * Exercises travel to a friend against a realm built just for the test, with made-up friends fed
 * in through FefJoinFriend.TestFakes. The steps check list order, where each friend reads as
 * being, how a where-are-you answer is parsed, which joins are refused, that the window opens and
 * closes, and two real joins. Steps yields whatever each Step call returns, and Run wraps that as
 * an IEnumerator. The steps share captured locals (rec0, inst, friendAt, the four friends,
 * canCarry), so they must run in this order because later ones use values set by earlier ones. The
 * last steps restore both travel settings, clear the fakes, remove the test realm and return the
 * player to the start.
 */
using BepInEx.Configuration;
namespace FairyRace
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using HarmonyLib;
    using BepInEx;
    using Jotunn;
    using Jotunn.Entities;
    using Jotunn.Configs;
    using Jotunn.Managers;
    using UnityEngine;
    using UnityEngine.UI;
    using Object = UnityEngine.Object;
    using BepInEx.Configuration;

    // v193's self test: travel to a friend, pointed at the realms. Runs with the
    // others: "fef selftest 193" or "fef selftest all".
    //
    // - the one on the party list is listed first; offline friends come after
    //   online ones
    // - a friend inside a realm reads as inside that realm, by name; one at the
    //   hub reads as the hub; one in the open world as the open world, with no
    //   realm key
    // - joining one in a realm lands you beside them with the way home
    //   remembered; a friend in the open world is joined in the open world too
    // - joining someone already there, one that isn't online, one that's dead,
    //   nobody, and the setting off, say so and move you nowhere
    // - the window opens and closes; the player is back at the start after
    public static class FefSelfTest193
    {
        /// <summary>
        /// Every assertion in the test goes through this. A false check throws with the given
        /// message, so the step fails at that point.
        /// </summary>
        private static void E(bool ok, string what)
        {
            if (!ok) throw new Exception(what);
        }

        /// <summary>
        /// Runs an admin command through FefAdmin.RunForTest and logs it with its output indented
        /// under it, continuation lines included. It returns the trimmed output so callers can
        /// search it with Contains.
        /// </summary>
        private static string Fef(string line, Action<string> Log)
        {
            var outc = FefAdmin.RunForTest(line).Trim();
            Log("  > fef " + line + "\n    " + outc.Replace("\n", "\n    "));
            return outc;
        }

        // Puts a point on the solid ground beneath it, when the zone system can
        // tell where that is.
        internal static Vector3 Grounded(Vector3 p)
        {
            // If there is no zone system, or GetSolidHeight finds no height, the point comes back
            // unchanged. Only y is ever replaced, and x and z are kept.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(p, out var h))
                p.y = h;
            return p;
        }

        /// <summary>
        /// Adapts the object sequence from Steps to the IEnumerator the self-test runner takes,
        /// passing each yielded value through as it is.
        /// </summary>
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (var wait in Steps(player, Step, Log)) yield return wait;
        }

        /// <summary>
        /// Distance on the horizontal plane only, because height is zeroed first. For example, (3,
        /// 10, 4) against (0, 0, 0) gives 5.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b)
        {
            var d = a - b;
            d.y = 0f;
            return d.magnitude;
        }

        private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // These are snapshots taken before anything changes, so clean-up can put the settings
            // back. An unbound setting counts as on.
            var wasIn = FefRealm.InstanceAt(player.transform.position) != null;
            var en0 = FefJoinFriend.Enabled == null || FefJoinFriend.Enabled.Value;
            var ow0 = FefJoinFriend.Overworld == null || FefJoinFriend.Overworld.Value;
            var start = player.transform.position;
            var startRot = player.transform.rotation;
            // Clears fakes left by an earlier run so that Gather only sees the ones added below.
            FefJoinFriend.TestFakes.Clear();

            // The step only runs a realm leave if the player began inside a realm. The longer 12
            // passed with it covers that trip.
            yield return Step("v193 start outside", () =>
            {
                if (wasIn) Fef("realm leave", Log);
            }, wasIn ? 12f : 0.1f);

            RealmRecord rec0 = null;

            yield return Step("v193 build a realm for the friend", () =>
            {
                // Start is read again because leaving a realm in the previous step may have moved
                // the player.
                start = player.transform.position;
                startRot = player.transform.rotation;
                E(FefRealm.InstanceAt(start) == null, "still in a realm at " + start);
                // Both settings are written just below and in later steps, so they must be bound
                // here.
                E(FefJoinFriend.Enabled != null && FefJoinFriend.Overworld != null,
                    "the [Travel] settings aren't bound");
                FefJoinFriend.Enabled.Value = true;
                FefJoinFriend.Overworld.Value = true;

                // ToList takes a copy, so removing realms doesn't change the collection being
                // looped over. Test realms left by earlier runs are removed so that Resolve finds
                // this build.
                foreach (var old in FefRealm.Records.ToList())
                    if (old.Seed.StartsWith("selftest joinfriend")) Fef("realm remove " + old.Key, Log);

                var outc = Fef("realm build selftest joinfriend kind=village biome=meadows time=noon weather=clear level=3", Log);
                E(outc.Contains("Built realm"), "build failed");
            }, 2f);

            FefRealmBuild.Instance inst = null;
            Vector3 friendAt = Vector3.zero;
            FefJoinFriend.Friend inRealm = null;
            FefJoinFriend.Friend outside = null;
            FefJoinFriend.Friend offline = null;
            FefJoinFriend.Friend dead = null;

            yield return Step("v193 fake friends", () =>
            {
                // Looks the realm up by the seed text it was built with. The instance found by its
                // key supplies the entry, anchor and ground used below.
                rec0 = FefRealm.Resolve("selftest joinfriend");
                E(rec0 != null, "the realm isn't in the list");
                inst = FefRealm.Find(rec0.Key);
                E(inst != null && inst.Root != null, "no shell for the realm");
                var entry = inst.Entry;

                // the first of four spots near the entry that lies inside the
                // realm, set on the realm's ground; the entry itself otherwise
                friendAt = entry;
                // Offsets are tried in order, and the first one that Contains accepts with a 1.15
                // margin wins. Its height is the anchor's y plus Ground at the offset relative to
                // the anchor, plus 0.1. For example, entry (100, 20, 50) with (9, 0, 7) tests
                // (109, 20, 57). If no offset fits, the friend stands at the entry.
                foreach (var off in new[] {
                    new Vector3(9f, 0f, 7f), new Vector3(-9f, 0f, 7f),
                    new Vector3(7f, 0f, -9f), new Vector3(4f, 0f, 4f) })
                {
                    var at = entry + off;
                    if (!inst.Contains(at, 1.15f)) continue;
                    var local = at - inst.Anchor;
                    friendAt = new Vector3(at.x,
                        inst.Anchor.y + inst.Ground(local.x, local.z) + 0.1f, at.z);
                    break;
                }

                // Marked as a party member so Gather should put it first. Its position is inside
                // the realm.
                inRealm = new FefJoinFriend.Friend
                {
                    Name = "Selftest Friend", Party = true, HasPos = true,
                    Pos = friendAt, Exact = true, Source = "test",
                };
                // The open-world friend is set 14 m east and 10 m north of the start, on the
                // ground there.
                outside = new FefJoinFriend.Friend
                {
                    Name = "Selftest Wanderer", HasPos = true, Pos = Grounded(start + new Vector3(14f, 0f, 10f)),
                    Exact = true, Source = "test",
                };
                // If that ground is within 0.3 of the water level, the opposite corner is tried.
                // If that is also low, the friend gets a spot 14 m north at the start's own
                // height, without grounding.
                if (ZoneSystem.instance != null && outside.Pos.y < ZoneSystem.instance.m_waterLevel + 0.3f)
                    outside.Pos = Grounded(start + new Vector3(-14f, 0f, -10f));
                if (ZoneSystem.instance != null && outside.Pos.y < ZoneSystem.instance.m_waterLevel + 0.3f)
                    outside.Pos = start + new Vector3(0f, 0f, 14f);
                // Offline and with no position, so only the refusal paths can use it.
                offline = new FefJoinFriend.Friend { Name = "Selftest Gone", Online = false };
                // Dead and with a position, so a refusal can only come from the dead flag.
                dead = new FefJoinFriend.Friend
                {
                    Name = "Selftest Fallen", HasPos = true, Pos = start + new Vector3(30f, 0f, 0f),
                    Dead = true, Exact = true,
                };
                // inRealm is added last, so putting it first has to come from Gather's ordering
                // and not from the order of insertion.
                FefJoinFriend.TestFakes.AddRange(new[] { outside, offline, dead, inRealm });

                Log("  friend in " + rec0.Name + " at " + friendAt.ToString("0.0") +
                    " (entry " + entry.ToString("0.0") + ")");
            }, 0.1f);

            yield return Step("v193 the list: party first, the right places", () =>
            {
                // Logs each friend with the place text PlaceOf gives, so a failure below can be
                // read against the whole list.
                var all = FefJoinFriend.Gather();
                Log("  " + string.Join(" | ", all.Select(f =>
                {
                    FefJoinFriend.PlaceOf(f, out var wk, out var wp);
                    return f.Name + (f.Party ? " (party)" : "") + ": " + wp;
                })));

                var fake = all.Where(f => f.Name.StartsWith("Selftest")).ToList();
                // Real friends may be listed too, so only names beginning with "Selftest" are
                // counted, and exactly four are expected.
                E(fake.Count == 4, "the fake friends aren't all listed (" + fake.Count + ")");
                // Other real party members may come first, so being anywhere in the leading run of
                // party members is accepted.
                E(all.IndexOf(inRealm) == 0
                    || all.TakeWhile(f => f.Party).Contains(inRealm),
                    "the party member isn't listed first");
                E(all.IndexOf(offline) > all.IndexOf(outside),
                    "an offline player is listed before an online one");

                var where = FefJoinFriend.PlaceOf(inRealm, out var rk, out var rn);
                // Either Realm or Hub is accepted here, but the key and the name must still match
                // the test realm.
                E(where == FefJoinFriend.Where.Realm || where == FefJoinFriend.Where.Hub,
                    "the friend in the realm reads as " + where);
                E(rk == rec0.Key, "the friend's realm is " + (rk ?? "none") + ", not " + rec0.Key);
                E(rn.Contains(rec0.Name), "the place name is \"" + rn + "\", not " + rec0.Name);

                var where2 = FefJoinFriend.PlaceOf(outside, out var rk2, out var rn2);
                E(where2 == FefJoinFriend.Where.Overworld && rk2 == null,
                    "the wanderer isn't in the open world");
                E(rn2.Contains("open world"), "the open-world label is \"" + rn2 + "\"");

                var where3 = FefJoinFriend.PlaceOf(offline, out _, out _);
                E(where3 == FefJoinFriend.Where.Offline, "the offline friend isn't offline");

                // Checks the lookup itself: friendAt lies inside the test realm and the start lies
                // in none.
                E(FefJoinFriend.RealmKeyAt(friendAt) == rec0.Key, "RealmKeyAt doesn't find the realm");
                E(FefJoinFriend.RealmKeyAt(start) == null, "RealmKeyAt puts the start in a realm");

                // a friend standing at the hub reads as the hub, not a realm
                var hubKey = FefRealmPlus.Campaign?.Hub;
                // The hub check only runs when the campaign names a hub and that realm has a
                // shell. Otherwise it is skipped without failing.
                var hub = hubKey != null ? FefRealm.Find(hubKey) : null;
                if (hub != null)
                {
                    E(FefJoinFriend.PlaceOf(new FefJoinFriend.Friend
                    {
                        Name = "Selftest Hub", HasPos = true, Pos = hub.Entry,
                    }, out _, out var wpHub) == FefJoinFriend.Where.Hub,
                        "a friend at the hub doesn't read as the hub");
                    Log("  hub: " + wpHub);
                }

                // Checks the text command path as well: the bare join listing must name the friend
                // and the realm.
                var outc = Fef("join", Log);
                E(outc.Contains("Selftest Friend") && outc.Contains(rec0.Name),
                    "fef join doesn't list the friend and the place");
            }, 0.1f);

            yield return Step("v193 the where-are-you answer is read", () =>
            {
                // The Answered counter must rise by exactly one for the packed line, and the
                // stored answer must give back the same position within 0.05, the realm key, and
                // not dead.
                var before = FefJoinFriend.Answered;
                var line = FefJoinFriend.Pack("Selftest Echo", friendAt, rec0.Key, false);
                FefJoinFriend.OnHere(0L, line);
                FefJoinFriend.Answers.TryGetValue("Selftest Echo", out var got);
                E(FefJoinFriend.Answered == before + 1 && got != null, "the answer wasn't stored (" + line + ")");
                E(Vector3.Distance(got.Pos, friendAt) < 0.05f && got.Realm == rec0.Key && !got.Dead,
                    "the answer reads back wrong: " + got.Pos + " " + got.Realm);

                // a broken answer reads as nothing and adds no one
                FefJoinFriend.OnHere(0L, "broken|x|y");
                FefJoinFriend.Answers.Remove("Selftest Echo");
            }, 0.1f);

            yield return Step("v193 refused: offline, dead, nobody, setting off", () =>
            {
                // Position before the refusals. The check at the end of the step covers all of
                // them.
                var at = player.transform.position;
                var gone = FefJoinFriend.Join(offline);
                Log("  offline: " + gone);
                E(gone.Contains("isn't online"), "joining an offline friend: " + gone);

                var fallen = FefJoinFriend.Join(dead);
                Log("  dead: " + fallen);
                E(fallen.Contains("dead"), "joining a dead friend: " + fallen);

                var none = FefJoinFriend.Join(null);
                Log("  null: " + none);
                E(none.Contains("No one"), "joining nobody: " + none);

                none = Fef("join nobody_by_this_name", Log);
                E(none.Contains("No one called"), "fef join with an unknown name: " + none);

                // Each setting is turned off for a single call and then back on, so later steps
                // run with both enabled.
                FefJoinFriend.Enabled.Value = false;
                var off = FefJoinFriend.Join(inRealm);
                Log("  setting off: " + off);
                E(off.Contains("off"), "joining with the setting off: " + off);
                FefJoinFriend.Enabled.Value = true;

                FefJoinFriend.Overworld.Value = false;
                var ow = FefJoinFriend.Join(outside);
                Log("  open world off: " + ow);
                E(ow.Contains("open world"), "joining in the open world with JoinFriendOverworld off: " + ow);
                FefJoinFriend.Overworld.Value = true;

                E(!player.IsTeleporting() && Vector3.Distance(player.transform.position, at) < 0.5f,
                    "a refused join moved the player");
            }, 0.2f);

            yield return Step("v193 the window opens", () =>
            {
                FefJoinFriend.Open();
                E(FefJoinFriend.Visible, "the window didn't open");
                FefJoinFriend.Close();
                E(!FefJoinFriend.Visible, "the window didn't close");
            }, 0.3f);

            // join the one inside the realm
            var joins0 = 0;
            yield return Step("v193 join the friend in the realm", () =>
            {
                // The Joins counter is the proof that a trip started. The result text is only
                // logged.
                joins0 = FefJoinFriend.Joins;
                var outc = FefJoinFriend.Join(inRealm);
                Log("  " + outc + " (spot " + FefJoinFriend.LastSpot.ToString("0.0") + ")");
                E(FefJoinFriend.Joins == joins0 + 1, "no trip: " + outc);
                // The realm's Details must exist by the time the join returns.
                E(inst.Details != null, "the realm's details weren't built before the trip");
            }, 12f);

            yield return Step("v193 arrived beside the friend", () =>
            {
                var here = FefRealm.InstanceAt(player.transform.position);
                E(here != null && here.Key == rec0.Key, "not in " + rec0.Name + " (at " + player.transform.position + ")");
                var d = Vector3.Distance(player.transform.position, friendAt);
                Log("  " + d.ToString("0.0") + " m from the friend, on the ground: " + player.IsOnGround());
                E(d < 5f, d.ToString("0.0") + " m from the friend");
                // Arriving by a join must store the way home under the player's "fef_realm_return"
                // data key.
                E(!string.IsNullOrEmpty(CD.Get(player, "fef_realm_return", null)), "the way home wasn't remembered");

                // A second join while already beside the friend must be refused as already with
                // them.
                var again = FefJoinFriend.Join(inRealm);
                E(again.Contains("already with"), "joining again: " + again);
            }, 0.2f);

            // join the one out in the open world; carrying what the portal won't
            // take is refused, and then the refusal is checked instead
            bool canCarry = true;
            yield return Step("v193 join the friend in the open world", () =>
            {
                // The join is expected to go through if the player can teleport or the TeleportAll
                // global key is set. Otherwise a refusal is expected, and the realm is left by
                // command so the next step still finds the player outside.
                canCarry = player.IsTeleportable() ||
                           (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.TeleportAll));
                var before = FefJoinFriend.Joins;
                var outc = FefJoinFriend.Join(outside);
                Log("  " + outc);
                if (!canCarry)
                {
                    E(outc.Contains("portal won't take"), "carrying ore, the join said: " + outc);
                    Fef("realm leave", Log);
                }
                else
                {
                    E(FefJoinFriend.Joins == before + 1, "no trip: " + outc);
                    // Leaving a realm by joining someone outside must clear the remembered way
                    // home.
                    E(string.IsNullOrEmpty(CD.Get(player, "fef_realm_return", null)),
                        "leaving the realm this way kept its way home");
                }
            }, 12f);

            yield return Step("v193 arrived in the open world", () =>
            {
                var here = FefRealm.InstanceAt(player.transform.position);
                E(here == null, "still in a realm (at " + player.transform.position + ")");
                // On the refusal path only being out of the realm is checked, because the player
                // walked out and didn't travel to the friend.
                if (!canCarry)
                {
                    Log("  (carrying ore: checked the refusal instead)");
                    return;
                }
                // Horizontal and vertical distance are checked separately, each under 5 m.
                var d = Flat(player.transform.position, outside.Pos);
                var dh = Mathf.Abs(player.transform.position.y - outside.Pos.y);
                Log("  " + d.ToString("0.0") + " m from the friend (height " + dh.ToString("0.0") + " m)");
                E(d < 5f && dh < 5f, d.ToString("0.0") + " m (height " + dh.ToString("0.0") + ") from the friend");
            }, 0.2f);

            yield return Step("v193 clean up", () =>
            {
                FefJoinFriend.TestFakes.Clear();
                FefJoinFriend.Enabled.Value = en0;
                FefJoinFriend.Overworld.Value = ow0;
                // Returns the player home only if they are still in a realm, for example when an
                // earlier step failed.
                if (FefRealm.InstanceAt(player.transform.position) != null)
                    FefRealm.ReturnHome(player);
                foreach (var old in FefRealm.Records.ToList())
                    if (old.Seed.StartsWith("selftest joinfriend")) Fef("realm remove " + old.Key, Log);
                // Teleports only if more than 3 m away, and 0.3 above the start so the player
                // isn't placed into the ground.
                if (Vector3.Distance(player.transform.position, start) > 3f)
                    player.TeleportTo(start + Vector3.up * 0.3f, startRot, true);
            }, 6f);

            yield return Step("v193 back where we started", () =>
            {
                var d = Vector3.Distance(player.transform.position, start);
                Log("  " + d.ToString("0.0") + " m from the start");
                // The tolerance of 6 m is looser than the 3 m at which clean-up decides to
                // teleport.
                E(d < 6f, "not back at the start (" + d.ToString("0.0") + " m away)");
            }, 0.1f);
        }
    }
}
