/*
 * Runs an in-game self test of fef as a chain of named steps that checks the encounter rating, the
 * combat log tally and summary, monster tactics, cover, opportunity and readied attacks, DM
 * control of a creature's turn, and the combat windows. Steps yields one Step per check, each made
 * of a label, an action and a float, and Run passes each result on unchanged. A failed check
 * throws from E with its message. The spawned wolf, troll and wall live in locals that later
 * closures capture, so the steps depend on running in order: build and enter the realm, start
 * combat, then clean up.
 */
using System;
using System.Collections;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    // ===================================================================
    //  v1.3.4 self test.
    //
    //  Goes through fef the way a player would: fef encounter rate,
    //  combat log lines and summary, monster tactics, cover, a readied
    //  attack and a DM control.
    // ===================================================================
    public static class FefSelfTest134
    {
        /// <summary>
        /// A failed check throws an Exception whose message is the only record of which expectation
        /// broke.
        /// </summary>
        static void E(bool ok, string what)
        {
            if (!ok) throw new Exception(what);
        }

        /// <summary>
        /// Runs the text as a fef command line and trims the reply. It logs the command and the
        /// reply, indenting each reply line by four spaces so multi-line answers stay grouped under
        /// their command. The trimmed reply is returned so callers can test it with Contains.
        /// </summary>
        static string Fef(string line, Action<string> Log)
        {
            string r = FefAdmin.RunForTest(line).Trim();
            Log("  > fef " + line + "\n    " + r.Replace("\n", "\n    "));
            return r;
        }

        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (object o in Steps(player, Step, Log)) yield return o;
        }

        /// <summary>
        /// Returns null when the prefab name is not registered, and callers turn that into a
        /// failure through E. Otherwise the creature appears dist metres ahead of the player,
        /// lifted 0.3 m and facing back toward the player.
        /// </summary>
        static Character Spawn(Player player, string prefab, float dist)
        {
            GameObject p = ZNetScene.instance.GetPrefab(prefab);
            if (p == null) return null;
            Vector3 at = player.transform.position + player.transform.forward * dist + Vector3.up * 0.3f;
            GameObject go = UnityEngine.Object.Instantiate(p, at, Quaternion.LookRotation(-player.transform.forward));
            return go.GetComponent<Character>();
        }

        /// <summary>
        /// Ignores null, so cleanup still works after a failed spawn or an earlier Kill. A valid
        /// ZNetView destroys the networked object; anything else gets a plain Unity destroy.
        /// </summary>
        static void Kill(Character c)
        {
            if (c == null) return;
            ZNetView nview = c.GetComponent<ZNetView>();
            if (nview != null && nview.IsValid()) nview.Destroy();
            else UnityEngine.Object.Destroy(c.gameObject);
        }

        /// <summary>
        /// Moves the rigidbody as well as the transform and zeroes its velocity, so the creature
        /// stays where it is placed instead of keeping earlier momentum.
        /// </summary>
        static void Put(Character c, Vector3 at)
        {
            c.transform.position = at;
            Rigidbody body = c.m_body;
            if (body != null) { body.position = at; body.linearVelocity = Vector3.zero; }
        }

        /// <summary>
        /// Does a case-insensitive substring search over every combat log line, not just the
        /// current fight. A match can therefore come from anything still in the log.
        /// </summary>
        static bool LogHas(string what)
        {
            return FefCombatLog.Lines.Any(l => l.Text.IndexOf(what, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// The third argument to Step is larger wherever the game needs time to act, such as realm
        /// travel (12) or the wolf's turn (9).
        /// </summary>
        private static IEnumerable Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            yield return Step("v134 encounter rating (DMG p.82)", () =>
            {
                int adj;
                int[] per;
                // Traces the standard table. Two CR 1 monsters give 2 × 200 = 400 XP, and the ×1.5
                // multiplier for two monsters makes 600. Four level 3 characters have a Medium
                // threshold of 4 × 150 = 600, so the result is Medium. The per array is only
                // joined with slashes for the log.
                string rating = FefCombatPlus.Rate(new int[] { 3, 3, 3, 3 }, new float[] { 1f, 1f }, out adj, out per);
                Log("  4 x level 3 vs 2 x CR 1: " + rating + ", adjusted " + adj + " (" + string.Join("/", per) + ")");
                E(adj == 600 && rating == "Medium", "2 x CR 1 against four level 3s should be 600 XP, Medium");
                // A single CR 2 monster is 450 XP with a ×1 multiplier. That is far past the
                // Deadly threshold of one level 1 character (100).
                rating = FefCombatPlus.Rate(new int[] { 1 }, new float[] { 2f }, out adj, out per);
                E(rating == "Deadly", "a CR 2 against one level 1 should be Deadly (" + rating + ", " + adj + ")");
                // 50 XP for a CR 1/4 monster is far below the Easy threshold of four level 10
                // characters (4 × 600), so the expected rating is Trivial.
                rating = FefCombatPlus.Rate(new int[] { 10, 10, 10, 10 }, new float[] { 0.25f }, out adj, out per);
                E(rating == "Trivial", "a CR 1/4 against four level 10s should be Trivial (" + rating + ")");
                // The table should give 1800 XP for CR 5 and 100 XP for CR 1/2.
                E(FefCombatPlus.XpForCr(5f) == 1800 && FefCombatPlus.XpForCr(0.5f) == 100, "XP by CR table is off");
            }, 0.1f);

            yield return Step("v134 combat log: lines, damage tally, summary", () =>
            {
                // Clears the tallies so the summary reflects only the four events below. before
                // marks where those lines start, so exactly those lines can be removed afterward.
                FefCombatLog.Dealt.Clear(); FefCombatLog.Taken.Clear(); FefCombatLog.Drops.Clear();
                int before = FefCombatLog.Lines.Count;

                // The Receive arguments are kind, source, target, amount and text. The expected
                // totals are: Tester deals 12 + 5 = 17 and takes 7, Wolf deals 7 and takes 17, and
                // the "down" event records Tester dropping Wolf.
                FefCombatLog.Receive("dmg", "Tester", "Wolf", 12f, "Wolf takes 12 damage from Tester");
                FefCombatLog.Receive("dmg", "Tester", "Wolf", 5f, "Wolf takes 5 damage from Tester");
                FefCombatLog.Receive("dmg", "Wolf", "Tester", 7f, "Tester takes 7 damage from Wolf");
                FefCombatLog.Receive("down", "Tester", "Wolf", 0, "Wolf falls to Tester.");

                string s = FefCombatLog.Summary();
                Log("  " + s);
                E(FefCombatLog.Lines.Count == before + 4, "log lines not added");
                E(s.Contains("Tester: dealt 17, took 7, dropped Wolf") && s.Contains("Wolf: dealt 7, took 17"),
                    "summary wrong: " + s);

                // Removes the four fake lines and clears the tallies again, so they don't leak
                // into later LogHas checks or summaries. This relies on no other line being
                // appended in between.
                FefCombatLog.Lines.RemoveRange(before, 4);
                FefCombatLog.Dealt.Clear(); FefCombatLog.Taken.Clear(); FefCombatLog.Drops.Clear();
            }, 0.1f);

            // These locals are captured by the step closures and reassigned across steps. The wolf
            // outlives this section and is spawned again inside the realm.
            Character wolf = null, troll = null;
            yield return Step("v134 spawn a wolf and a troll to classify", () =>
            {
                wolf = Spawn(player, "Wolf", 14f);
                troll = Spawn(player, "Troll", 20f);
                E(wolf != null && troll != null, "couldn't spawn a wolf / troll");
            }, 1f);

            yield return Step("v134 monster tactics by type", () =>
            {
                // Tactics are classified from the live spawned characters, not from prefab names
                // passed in.
                FefTactic wt = FefTactics.Of(wolf);
                FefTactic tt = FefTactics.Of(troll);
                Log("  wolf: " + wt + ", troll: " + tt);
                E(wt == FefTactic.Pack, "a wolf should fight as a pack");
                E(tt == FefTactic.Brute, "a troll should be a brute");
                // The troll is removed here because only the wolf is needed for the cover checks.
                Kill(troll); troll = null;
            }, 0.5f);

            // ---- Cover ----
            GameObject wall = null;
            yield return Step("v134 cover: in the open", () =>
            {
                int lvl = 5;
                // Tries up to eight directions 45° apart at 10 m and stops at the first one with
                // zero cover, so one rock or tree nearby doesn't fail the check. Starting lvl at 5
                // forces at least one try. A nonzero result means all eight directions had cover.
                for (int i = 0; i < 8 && lvl != 0; i++)
                {
                    Vector3 dir = Quaternion.Euler(0f, 45f * i, 0f) * player.transform.forward;
                    Put(wolf, player.transform.position + dir * 10f + Vector3.up * 0.2f);
                    lvl = FefCover.Level(player.GetEyePoint(), wolf);
                }
                Log("  open ground: cover " + lvl);
                E(lvl == 0, "the wolf has cover in the open (" + lvl + ")");

                // Builds a 6 × 6 m, 0.4 m thick cube halfway between the player's eye and the
                // wolf's centre, turned to face along the player-to-wolf line. It is placed on the
                // static_solid layer.
                wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
                wall.layer = LayerMask.NameToLayer("static_solid");
                wall.transform.position = (player.GetEyePoint() + wolf.GetCenterPoint()) / 2f;
                wall.transform.rotation = Quaternion.LookRotation(wolf.transform.position - player.transform.position);
                wall.transform.localScale = new Vector3(6f, 6f, 0.4f);
            }, 0.3f);

            yield return Step("v134 cover: behind a wall", () =>
            {
                int lvl = FefCover.Level(player.GetEyePoint(), wolf);
                Log("  behind a wall: cover " + lvl);
                // The wall should yield level 5, which the check reads as three-quarters cover.
                E(lvl == 5, "a wall between you should give three-quarters cover (" + lvl + ")");
                UnityEngine.Object.Destroy(wall);
                Kill(wolf); wolf = null;
            }, 0.3f);

            // New realm
            yield return Step("v134 start outside", () =>
            {
                // Leaves any current realm first, so the new realm is built and entered from
                // outside.
                if (FefRealm.InstanceAt(player.transform.position) != null) Fef("realm leave", Log);
            }, 1f);
            // The wait is chosen when this Step call is evaluated: 12 if the player still reads as
            // inside a realm, otherwise 0.1.
            yield return Step("v134 wait for the trip back", () => { },
                FefRealm.InstanceAt(player.transform.position) != null ? 12f : 0.1f);

            yield return Step("v134 build a fight realm", () =>
            {
                // Iterates a copy so removals don't alter the collection being looped. Any
                // leftover from earlier runs whose seed starts with "selftest plus" is removed
                // before building.
                foreach (RealmRecord rec in FefRealm.Records.ToList())
                    if (rec.Seed.StartsWith("selftest plus")) Fef("realm remove " + rec.Key, Log);
                E(Fef("realm build selftest plus kind=camp biome=meadows time=noon weather=clear level=3", Log)
                    .Contains("Built realm"), "build failed");
            }, 2f);
            // Opening uses the key selftest_plus, with the underscore, for the realm built from
            // the seed "selftest plus".
            yield return Step("v134 open it", () => { Fef("realm open selftest_plus", Log); }, 12f);

            yield return Step("v134 a wolf in the realm", () =>
            {
                // Confirms the trip into the realm happened before spawning the wolf there.
                E(FefRealm.InstanceAt(player.transform.position) != null, "not inside the realm");
                wolf = Spawn(player, "Wolf", 12f);
                E(wolf != null, "couldn't spawn a wolf");
            }, 1.5f);

            // ---- Combat: encounter rating, log header ----
            yield return Step("v134 fef combat start", () =>
            {
                Fef("combat start", Log);
                E(FefCombat.Active, "no fight");
            }, 3.5f);

            yield return Step("v134 the fight is rated and logged", () =>
            {
                // Any phase other than 2 is reported as initiative still being rolled.
                E(FefCombat.Phase == 2, "still rolling initiative");
                Log("  " + FefCombat.ListText().Replace("\n", "\n  "));
                // The header and difficulty lines show that the fight start writes its encounter
                // rating into the combat log.
                E(LogHas("---- Fight in"), "no fight header in the combat log");
                E(LogHas("This fight looks"), "no difficulty line in the combat log");
                Log("  " + Fef("encounter rate", Log));
            }, 0.3f);

            // ---- Ready and opportunity attack ----
            yield return Step("v134 to your turn", () =>
            {
                // Advances at most six times and stops once it is the player's turn in round 2 or
                // later. Freeroam is turned on before the wolf is repositioned and off again
                // afterwards; the Ready step repeats this pairing.
                for (int i = 0; i < 6 && (!FefCombat.MyTurn || FefCombat.Round < 2); i++) Fef("combat next", Log);
                E(FefCombat.MyTurn && FefTurnBudget.Local != null && FefCombat.Round >= 2, "never got to your turn in round 2");
                Fef("combat freeroam on", Log);
            }, 0.4f);

            yield return Step("v134 the wolf next to you", () =>
            {
                // Places the wolf 1.4 m ahead, close enough that backing away should leave its
                // reach.
                Put(wolf, player.transform.position + player.transform.forward * 1.4f + Vector3.up * 0.1f);
                Fef("combat freeroam off", Log);
            }, 0.5f);

            // Six separate steps of 0.5 m each take the player about 3 m back, to roughly 4.4 m
            // from the wolf, spread over several frames.
            for (int i = 0; i < 6; i++)
            {
                int n = i;
                yield return Step("v134 step back " + (n + 1), () =>
                {
                    Put(player, player.transform.position - player.transform.forward * 0.5f);
                }, 0.25f);
            }

            yield return Step("v134 the wolf took an opportunity attack", () =>
            {
                ItemDrop.ItemData gear;
                // The reach and weapon are used only for the log line.
                float reach = FefCombatPlus.MeleeReach(wolf, out gear);
                Log("  wolf reach " + reach.ToString("0.0") + " m (" + (gear != null ? gear.m_shared.m_name : "no melee weapon")
                    + "), now " + Vector3.Distance(player.transform.position, wolf.transform.position).ToString("0.0")
                    + " m; last OA: " + FefCombatPlus.LastOA);
                // The wolf should attack the player as the player leaves. Because only the player
                // moved, there must be no opportunity attack by the player against the wolf.
                E(LogHas("makes an opportunity attack as " + player.GetPlayerName()), "no opportunity attack in the log");
                E(FefCombatPlus.CreatureReactionUsed(wolf), "the wolf's reaction isn't marked used");
                E(!LogHas("as Wolf leaves their reach"), "you took an opportunity attack on your own retreat");
            }, 0.3f);

            yield return Step("v134 let the wolf go to move it", () => { Fef("combat freeroam on", Log); }, 0.4f);

            yield return Step("v134 Ready an attack", () =>
            {
                // Puts the wolf 7 m away, out of reach, so it has to approach on its turn and
                // trigger the readied attack.
                Put(wolf, player.transform.position + player.transform.forward * 7f + Vector3.up * 0.2f);
                Fef("combat freeroam off", Log);
                string r = Fef("turn ready", Log);
                E(FefCombatPlus.LocalReady, "Ready didn't arm: " + r);
                E(FefTurnBudget.Local.Actions == 0, "Ready should spend your action");
                // Publishing and then reading back the player's own dashboard entry shows that the
                // local AC reached the shared status.
                FefCombatStatus.Publish();
                int ac;
                bool rx;
                string conc, cond;
                FefCombatStatus.Read(player, out ac, out rx, out conc, out cond);
                Log("  dashboard: AC " + ac + ", reaction " + rx + ", conc '" + conc + "', conditions '" + cond + "'");
                E(ac > 0, "your AC didn't reach the dashboard");
                Log("  " + Fef("turn end", Log));
            }, 0.5f);

            // Has no action and only gives the wolf time to take its turn.
            yield return Step("v134 wait for the wolf's turn", () => { }, 9f);

            yield return Step("v134 the readied attack went off", () =>
            {
                Log("  " + FefCombat.LastCreatureTurn + " / " + FefCombat.LastTargetPick);
                E(LogHas("readied attack goes off"), "the readied attack didn't fire when the wolf came into reach");
                E(!FefCombatPlus.LocalReady, "Ready is still armed after it fired");
                // The target pick should carry the same Pack tactic that was found for wolves
                // earlier.
                E(FefCombat.LastTargetPick.Contains("[Pack]"), "the wolf didn't pick its target as a pack hunter");
            }, 0.3f);

            // ---- DM control ----
            yield return Step("v134 to the wolf's turn again", () =>
            {
                // Ends the player's turn up to four times until the turn leaves the player. The
                // wolf is then put 10 m away, so any move on its own would show up as drift.
                for (int i = 0; i < 4 && FefCombat.MyTurn; i++) Fef("turn end", Log);
                E(FefCombat.Current != null && !FefCombat.Current.IsPlayer, "not the wolf's turn");
                Put(wolf, player.transform.position + player.transform.forward * 10f + Vector3.up * 0.2f);
                string r = Fef("combat control on", Log);
                E(r.Contains("You control"), "control refused: " + r);
            }, 0.6f);

            Vector3 at = Vector3.zero;
            yield return Step("v134 the DM holds the wolf", () =>
            {
                E(FefDmControl.Controlled && FefDmControl.Mine, "control state not set on this client");
                // Records the wolf's position after two seconds under control, so the next step
                // can measure any movement from it.
                at = wolf.transform.position;
            }, 2f);

            yield return Step("v134 it waits for orders, then the DM ends its turn", () =>
            {
                // Ignores vertical change so settling or falling doesn't count. Horizontal
                // movement of 1 m or more means the wolf acted while it should have been waiting
                // for orders.
                Vector3 drift = wolf.transform.position - at;
                drift.y = 0f;
                float moved = drift.magnitude;
                Log("  the wolf moved " + moved.ToString("0.00") + " m (level) while waiting for the DM");
                Log("  " + Fef("turn end", Log));
                E(moved < 1f, "the wolf moved by itself while the DM controlled it");
            }, 1f);

            yield return Step("v134 its turn passed on", () =>
            {
                E(FefCombat.MyTurn, "the DM's end turn didn't hand the turn on");
                E(!FefDmControl.Controlled, "control outlived the turn");
            }, 0.2f);

            // ---- Windows ----
            yield return Step("v134 the windows open and close", () =>
            {
                // Each Toggle flips a window's visibility, so these checks pass only if both
                // windows started closed. The next step toggles them shut again.
                FefCombatLogWindow.Toggle();
                E(FefCombatLogWindow.Visible, "combat log window didn't open");
                FefCombatWindow.Toggle();
                E(FefCombatWindow.Visible, "DM window didn't open");
            }, 0.6f);

            yield return Step("v134 close them, end the fight", () =>
            {
                FefCombatLogWindow.Toggle();
                FefCombatWindow.Toggle();
                E(!FefCombatLogWindow.Visible && !FefCombatWindow.Visible, "windows didn't close");
                Fef("combat end", Log);
            }, 1f);

            yield return Step("v134 the log closes the fight", () =>
            {
                E(LogHas("The fight ends after"), "no end line in the combat log");
                // Prints at most the last 25 lines, clamping the skip count at zero when the log
                // is shorter.
                foreach (FefCombatLog.Line l in FefCombatLog.Lines.Skip(Math.Max(0, FefCombatLog.Lines.Count - 25)))
                    Log("  | " + l.Text);
            }, 0.2f);

            // ---- Cleanup ----
            yield return Step("v134 clean up", () =>
            {
                // The wolf is destroyed before leaving, and the long wait covers the trip out
                // before the realm is removed by its key.
                Kill(wolf);
                Fef("realm leave", Log);
            }, 11f);

            yield return Step("v134 remove the fight realm", () => { Fef("realm remove selftest_plus", Log); }, 0.5f);
        }
    }
}
