/*
 * Runs an in-game self-test as a chain of named steps, each an action handed to the caller's Step
 * function together with a number of seconds. The steps share state through captured locals (the
 * companion c, the spawned greydwarfs, the sea realm instance) and through FefSelfTestState. They
 * must therefore run in the order they are yielded, because later steps dereference values an
 * earlier step filled in without checking them again. Most actions drive the mod through Fef,
 * which runs admin command lines and logs the replies, and they fail through E, which throws with
 * a message. The combat and wander settings are read before the first step and put back in the
 * clean-up step.
 */
using BepInEx;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Self-test for v1.3.2.
    ///   * tavern meals: every dish on the tavern's menu maps to a real
    ///     food item
    ///   * the tavern holds fewer tables - long ones off to the sides and
    ///     one round card table - with a clear aisle from the door
    ///   * a companion can be muted (voice and chat lines off)
    ///   * a deer doesn't count as a fight
    ///   * a downed companion is no target; helping it up takes two
    ///     seconds, locks your controls and stops when you step away
    ///   * a companion has a map pin that follows it
    ///   * combat mode everywhere runs the turn-based fight out in the open
    ///     world, with a red ring under the enemies and a green one under
    ///     the allies; realms-only mode leaves the world alone
    ///   * sea-level realms: calm water and an edge wall down to the sea
    ///     floor; wandering monsters come one group at a time, never while
    ///     off and never in a tavern
    /// </summary>
    public static class FefSelfTest132
    {
        /// <summary>
        /// The assertion every check goes through: a false condition becomes an Exception carrying
        /// the message, and that exception is the only way a step reports a failure.
        /// </summary>
        static void E(bool ok, string what)
        {
            // Nothing happens on success, so a passing check leaves no trace in the log.
            if (!ok) throw new Exception(what);
        }

        /// <summary>
        /// Runs one admin command line as if typed, logs it with the reply indented under it, and
        /// returns the trimmed reply so callers can test its text, for example for "Built realm".
        /// </summary>
        static string Fef(string line, Action<string> Log)
        {
            // The trim keeps trailing newlines out of both the log and the Contains checks callers
            // run on the reply.
            string r = FefAdmin.RunForTest(line).Trim();
            // Each newline in a multi-line reply is followed by four spaces, so every reply line
            // sits under its command in the log.
            Log("  > fef " + line + "\n    " + r.Replace("\n", "\n    "));
            return r;
        }

        /// <summary>
        /// Instantiates a prefab from the network scene 0.5 m above the given point, turned to face
        /// the player, and returns its Character. It returns null when the prefab name is unknown,
        /// and callers check that with E.
        /// </summary>
        static Character Spawn(Player player, string prefab, Vector3 at)
        {
            GameObject g = ZNetScene.instance.GetPrefab(prefab);
            // Unknown prefab: no object is created, so callers get null rather than an exception
            // here.
            if (g == null) return null;
            // LookRotation of the player's position minus the spawn point turns the creature
            // toward the player.
            return UnityEngine.Object.Instantiate(g, at + Vector3.up * 0.5f,
                                Quaternion.LookRotation(player.transform.position - at))
                            .GetComponent<Character>();
        }

        /// <summary>
        /// Removes a spawned creature, doing nothing for null, so cleanup can run even when a spawn
        /// failed.
        /// </summary>
        static void Kill(Character c)
        {
            if (c == null) return;
            // A creature with a valid ZNetView is destroyed through it, so the networked object
            // goes and not just the local GameObject. Anything else is destroyed directly.
            var nv = c.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid()) nv.Destroy();
            else UnityEngine.Object.Destroy(c.gameObject);
        }

        /// <summary>
        /// Teleports the player by setting both the transform and the rigidbody position and
        /// zeroing the velocity, so leftover speed does not carry the player on from the new spot.
        /// </summary>
        static void Move(Player p, Vector3 pos)
        {
            p.transform.position = pos;
            // The body is touched only when present; the transform is always set.
            if (p.m_body != null) { p.m_body.position = pos; p.m_body.linearVelocity = Vector3.zero; }
        }

        /// <summary>
        /// Picks the player's hireling nearest to the player, or null when the player has none,
        /// since FirstOrDefault gives null on an empty sequence.
        /// </summary>
        static FefHireling Mine(Player p)
        {
            // Ordering by distance makes the choice stable when older companions are still around;
            // the clean-slate step usually leaves only the one just spawned.
            return FefHire.Mine(p).OrderBy(h => Vector3.Distance(h.transform.position, p.transform.position)).FirstOrDefault();
        }

        // ------------------------------------------------------------------
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // Exposes the step sequence as an IEnumerator for the caller to drive, yielding each
            // step object unchanged.
            foreach (object step in Steps(player, Step, Log)) yield return step;
        }

        /// <summary>
        /// Because this is an iterator, each Step(...) call, including its seconds argument, is
        /// evaluated only when enumeration resumes after the previous step was yielded.
        /// </summary>
        static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // Snapshot of combat on/everywhere, wander on and wander chance, taken before any step
            // runs. The clean-up step writes these back.
            bool oldOn = FefCombat.Enabled.Value, oldEvery = FefCombat.Everywhere.Value;
            bool oldWander = FefRealmWander.Enabled.Value;
            float oldChance = FefRealmWander.Chance.Value;

            // ---------- tavern meals: every dish has a food item ----------
            yield return Step("v132 tavern meals match the item", () =>
            {
                // The null-conditional means a missing generator and an empty list both fail the
                // check below.
                var food = FefRealmData.TavernGen?.Food;
                E(food != null && food.Count > 0, "no tavern food list");
                // Every dish is logged before it is asserted, so the log shows the full mapping up
                // to the first dish without food.
                foreach (var d in food)
                {
                    var it = FefRealmNpc.FoodFor(d.N);
                    string got = it != null ? it.name : "(none)";
                    Log("  " + d.N + " -> " + got);
                    E(it != null, "no food item for \"" + d.N + "\"");
                }
                // Beyond "some item exists", these pin particular dishes to named items. Where
                // several names are allowed, any one of them passes.
                dec("Roast neck-tail skewers", new[] { "NeckTailGrilled" });
                dec("Wolf skewers with cloudberries", new[] { "WolfMeatSkewer", "CookedWolfMeat" });
                dec("Fish and fried bread", new[] { "FishAndBread", "FishCooked" });
                dec("Smoked eel on black bread", new[] { "FishAndBread", "FishCooked" });
                dec("Carrot soup with barley bread", new[] { "CarrotSoup" });
                dec("Boar stew with turnips", new[] { "TurnipStew" });
                dec("Honey-glazed lox ribs", new[] { "CookedLoxMeat", "LoxPie" });
                dec("Blood sausage and onions", new[] { "Sausages", "BloodPudding" });
                dec("Serpent steak, if the boats came in", new[] { "SerpentMeatCooked", "SerpentStew" });
                dec("Plain porridge", new[] { "YggdrasilPorridge", "Bread" });
            }, 0.1f);

            // ---------- tavern layout: a clear aisle ----------
            yield return Step("v132 tavern layout: a clear aisle, fewer tables", () =>
            {
                // Three room sizes, width by depth in metres. The 14 x 20 and 12 x 18 rooms have a
                // depth of at least 18 and may hold three long tables, while the 10 x 14 room may
                // hold two.
                foreach (var (w, d) in new[] { (10f, 14f), (14f, 20f), (12f, 18f) })
                {
                    // Returns the long tables as 2D points and the round card table through the
                    // out parameter. x is read as the offset across the room from the aisle and y
                    // as the offset along its depth.
                    var long2 = FefRealmDecor.TavernTables(w, d, out var round);
                    Log("  " + w + " x " + d + ": " + long2.Count + " long table(s) at " +
                        string.Join(", ", long2.Select(t => "(" + t.x.ToString("0.0") + ", " + t.y.ToString("0.0") + ")")) +
                        ", round table at (" + round.x.ToString("0.0") + ", " + round.y.ToString("0.0") + ")");
                    foreach (var t in long2)
                    {
                        // Example: a table at x = 3 gives 3 - 1.2 - 0.3 = 1.5, which passes the
                        // 0.90 minimum, while x = 2.3 gives 0.8 and fails. The sign of x does not
                        // matter.
                        E(Mathf.Abs(t.x) - 1.2f - 0.3f >= 0.90f, "a table's bench reaches into the door aisle at " + t);
                        // For w = 10 the bound is 10 / 2 - 1 = 4, so |x| must stay under 4.
                        E(Mathf.Abs(t.x) < w / 2f - 1f, "a table is in the wall at " + t);
                        // also shorter than a wall: a table against the front
                        // or back wall blocks the door from the inside
                        E(t.y > -d / 2f + 2f && t.y < d / 2f - 1.5f, "a table sits against the front or back wall at " + t);
                    }
                    // the card room stays clear of the aisle too
                    E(Mathf.Abs(round.x) - 1.25f - 0.35f >= 0.85f, "the card table's chairs reach into the aisle");
                    // With d = 14 at most 2 long tables are allowed; with d = 18 or 20 at most 3.
                    E(long2.Count <= (d >= 18f ? 3 : 2), "still too many tables (" + long2.Count + ") for " + w + " x " + d);
                    // Overlaps the aisle check above but gives a clearer message for a table
                    // sitting near x = 0.
                    E(!long2.Any(t => Mathf.Abs(t.x) < 1.5f), "a table in the middle of the room");
                }
            }, 0.1f);

            // ---------- companion mute ----------
            yield return Step("v132 companion settings carry Mute", () =>
            {
                // Packs and unpacks a settings value with Mute and a non-default aggro, so a field
                // shift in Pack/Unpack would show up as a wrong aggro as well as a lost mute flag.
                var s = new HireSettings { Mute = true, Aggro = HireAggro.Passive };
                var r = HireSettings.Unpack(s.Pack());
                // The failure message includes the packed string to show what was actually
                // written.
                E(r.Mute && r.Aggro == HireAggro.Passive, "Mute doesn't round-trip: " + s.Pack());
                // A seven-field packed string must still unpack, with Mute false.
                E(!HireSettings.Unpack("1|0|2.5|8|1.5|20|25").Mute, "an old companion should load unmuted");
            }, 0.1f);

            // ---------- wildlife doesn't fight ----------
            yield return Step("v132 deer and birds don't start fights", () =>
            {
                // The deer is spawned 30 m ahead of the player; only the Fightable classification
                // is checked, not what happens in combat.
                Character deer = Spawn(player, "Deer", player.transform.position + player.transform.forward * 30f);
                E(deer != null, "no deer");
                // The deer is removed right after the check so it cannot take part in the combat
                // steps later on.
                E(!FefCombat.Fightable(deer), "a deer counts as a fight");
                Kill(deer);
            }, 0.3f);

            // ---------- back to a clean slate ----------
            yield return Step("v132 out of any realm", () =>
            {
                // The leave command is issued only when the player stands inside a realm instance.
                if (FefRealm.InstanceAt(player.transform.position) != null) Fef("realm leave", Log);
            }, 1.0f);
            // The wait length is decided when this line runs: 12 s if the player is still inside a
            // realm at that moment, otherwise 0.1 s.
            yield return Step("v132 wait for the trip back", () => { },
                FefRealm.InstanceAt(player.transform.position) != null ? 12f : 0.1f);
            yield return Step("v132 a clean slate", () =>
            {
                // Ends any running fight, dismisses all of the player's hirelings and saves an
                // empty roster, so the companion found later by Mine is the new one. ToList copies
                // the hireling list first because Quit may change it.
                if (FefCombat.Active) Fef("combat end", Log);
                foreach (var h in FefHire.Mine(player).ToList()) h.Quit("selftest");
                FefHire.SaveRoster(player, new List<FefHire.RosterEntry>());
                // Sets the time to noon through the admin command.
                Fef("time noon", Log);
            }, 1.0f);

            // ---------- spawn a companion ----------
            yield return Step("v132 spawn a companion (Dwarf Cleric)", () =>
            {
                // The admin command spawns the companion; the 2.5 s that follow give it time to
                // appear before Mine looks for it.
                Fef("companion spawn female Dwarf Cleric", Log);
            }, 2.5f);

            // Shared by every companion step below. It is set only in the next step and never
            // checked for null again.
            FefHireling c = null;
            yield return Step("v132 mute: voice and chat lines go quiet", () =>
            {
                // Picks up the companion spawned by the previous step.
                c = Mine(player);
                E(c != null, "no companion");
                E(!c.Muted, "a new companion should start unmuted (MuteByDefault off)");
                // The idle sound chance is logged and stored so the unmute step can compare
                // against the exact value from before muting.
                Log("  voice before: idle chance " + c.Ai.m_idleSoundChance + ", idle effects " + (c.Ai.m_idleSound?.m_effectPrefabs?.Length ?? 0));
                // Stored through FefSelfTestState so a later step can read it back with Get.
                FefSelfTestState.Set("v132.idle", c.Ai.m_idleSoundChance);
                // The companion is addressed by its Name in the command line.
                Log("  " + Fef("companion mute " + c.Name + " on", Log));
            }, 0.5f);

            yield return Step("v132 muted", () =>
            {
                // Muting must zero the idle sound chance and empty both the idle and alert effect
                // lists. A null effect list counts as empty through the ?? 0.
                E(c.Muted, "not muted after fef companion mute on");
                E(c.Ai.m_idleSoundChance == 0f && (c.Ai.m_idleSound?.m_effectPrefabs?.Length ?? 0) == 0,
                    "the idle voice still plays");
                E((c.Ai.m_alertedEffects?.m_effectPrefabs?.Length ?? 0) == 0, "the alert shout still plays");
                // Writes a chat line through the companion, then checks that it did not become the
                // last line of FefDiceLog. An empty log counts as "not written".
                c.Log("selftest chatter");
                E(!(FefDiceLog.Lines.LastOrDefault() ?? "").Contains("selftest chatter"),
                    "a muted companion still writes chat lines");
                // Unmuting goes through SaveSettings on a copy of Settings, so the next step sees
                // the settings path restore the voice.
                var sm = c.Settings; sm.Mute = false; c.SaveSettings(sm);
            }, 0.5f);

            // ---------- window: mute toggle ----------
            yield return Step("v132 unmuted", () =>
            {
                E(!c.Muted, "still muted after the button");
                // The restored chance has to match the stored one within 0.001.
                E(Mathf.Abs(c.Ai.m_idleSoundChance - FefSelfTestState.Get("v132.idle")) < 0.001f, "the voice didn't come back");
                // The window is opened here, left up for this step's 3 s, and closed in the next
                // step.
                FefHirelingWindow.Open(c);
            }, 3.0f);
            yield return Step("v132 close the window", () => FefHirelingWindow.Close(), 0.2f);

            // ---------- map pin ----------
            yield return Step("v132 companion on the map and minimap", () =>
            {
                // The pin is looked up by the companion's Id. It must carry the companion's name,
                // lie within 3 m of it and use the Player pin type.
                E(FefHireRunner.HasPin(c.Id), "no map pin for the companion");
                var pin = FefHireRunner.PinOf(c.Id);
                Log("  pin '" + pin.m_name + "' at " + pin.m_pos + ", companion at " + c.transform.position +
                    ", " + FefHireRunner.PinCount + " pin(s)");
                E(pin.m_name == c.Name, "the pin isn't named after the companion");
                E(Vector3.Distance(pin.m_pos, c.transform.position) < 3f, "the pin isn't where the companion is");
                E(pin.m_type == Minimap.PinType.Player, "the pin should look like a party member");
                // it travels with the companion
                Fef("companion stay " + c.Name, Log);
                Move(player, player.transform.position + player.transform.forward * 12f);
            }, 1.5f);
            yield return Step("v132 the pin stays on it as you move apart", () =>
            {
                var pin = FefHireRunner.PinOf(c.Id);
                // The null check matters here because PinOf is read again after the companion may
                // have lost its pin.
                E(pin != null && Vector3.Distance(pin.m_pos, c.transform.position) < 3f, "the pin didn't follow");
                // Puts the companion back to following before the fight steps.
                Fef("companion follow " + c.Name, Log);
            }, 2.0f);

            // ---------- down = not a target ----------
            Character grey = null;
            // Holds the greydwarf spawned next; read by the downed steps and cleared once it is
            // killed.
            yield return Step("v132 a greydwarf goes for the companion", () =>
            {
                var hs = c.Settings; hs.Aggro = HireAggro.Passive; c.SaveSettings(hs); // keep them standing
                grey = Spawn(player, "Greydwarf", c.transform.position + c.transform.forward * 4f);
                E(grey != null, "no greydwarf");
                var ai = grey.GetComponent<MonsterAI>();
                // Alerts the greydwarf and points its target at the companion's Hum, so there is a
                // target for the down step to take away.
                ai.SetAlerted(true);
                ai.m_targetCreature = c.Hum;
                // The baseline: while standing, the companion must count as the greydwarf's enemy,
                // which makes the later opposite check meaningful.
                E(BaseAI.IsEnemy(grey, c.Hum), "a standing companion should be the greydwarf's enemy");
            }, 0.5f);
            yield return Step("v132 the companion goes down", () =>
            {
                // Blunt damage of five times max health makes sure the hit is enough to put the
                // companion down, aimed at its centre point.
                c.Hum.Damage(new HitData { m_damage = { m_blunt = c.Hum.GetMaxHealth() * 5f }, m_point = c.Hum.GetCenterPoint() });
            }, 2.5f);
            yield return Step("v132 down = no aggro", () =>
            {
                var ai = grey.GetComponent<MonsterAI>();
                // Logs the downed flag, the skip-target flag and the greydwarf's current target
                // before asserting them one by one.
                Log("  downed " + c.Downed + ", skip target " + c.Hum.m_aiSkipTarget +
                    ", greydwarf target " + (ai.m_targetCreature != null ? ai.m_targetCreature.m_name : "none"));
                E(c.Downed, "the companion isn't down");
                // A downed companion must be skipped as a target, must not count as an enemy, and
                // must no longer be the greydwarf's target.
                E(c.Hum.m_aiSkipTarget, "monsters can still pick a downed companion");
                E(!BaseAI.IsEnemy(grey, c.Hum), "a downed companion is still an enemy");
                E(ai.m_targetCreature != c.Hum, "the greydwarf still goes for the downed companion");
                // The greydwarf is killed and its reference cleared so nothing attacks during the
                // revive steps.
                Kill(grey); grey = null;
                // even a trickle of healing from it must not stand it back up
                c.Hum.Heal(2f, false);
                // A 2 HP heal must leave the companion downed, so it gets up only through the help
                // action.
                E(c.Downed, "a 2 HP trickle stood the companion up");
            }, 0.3f);

            // ---------- help it up: now a 2 s action ----------
            yield return Step("v132 help action: start, then step away", () =>
            {
                // Stands the player 1.5 m behind the companion, along its facing, before calling
                // Interact with the player.
                Move(player, c.transform.position - c.transform.forward * 1.5f);
                E(c.Interact(player, false, false), "E refused");
                // Starting the help must both set the static LocalRevive to this companion and set
                // its Reviving flag.
                E(FefHireling.LocalRevive == c && c.Reviving, "no help action started");
            }, 0.6f);
            yield return Step("v132 knocked out of it", () =>
            {
                // only 0.6 s in: not done yet, and shoving the player away counts
                E(c.Downed, "it got up instantly (should take 2 s)");
                // After the 0.6 s wait, ReviveProgress must lie strictly between 0.1 and 0.6.
                E(c.ReviveProgress > 0.1f && c.ReviveProgress < 0.6f, "progress " + c.ReviveProgress.ToString("0.00") + " after 0.6 s");
                // the movement lock the rest of the mod uses
                Vector3 mv = Vector3.forward; bool attack = true, attackHold = true, secondary = false, secondaryHold = false,
                                                  block = false, blockHold = false, jump = true, crouch = false,
                                                  run = true, autoRun = false, dodge = true;
                // The arguments follow the order of the patch's parameters: player, move vector,
                // then the input flags. After Invoke, any by-ref parameter values are written back
                // into this array, so indices 1, 2, 8 and 12 hold the move vector, attack, jump
                // and dodge.
                var args = new object[] { player, mv, attack, attackHold, secondary, secondaryHold, block, blockHold, jump, crouch, run, autoRun, dodge };
                // Reflection is needed because Prefix is private and static; a missing method
                // would throw here.
                typeof(FefHire_ReviveLock_Patch).GetMethod("Prefix", BindingFlags.NonPublic | BindingFlags.Static)
                    .Invoke(null, args);
                // All four inputs started out as active (forward, true, true, true), so they must
                // come back as zero or false for the lock to pass.
                E((Vector3)args[1] == Vector3.zero && !(bool)args[2] && !(bool)args[8] && !(bool)args[12], "you can still move, attack, jump or dodge while helping");
                // step off the spot: the help gracefully stops
                Move(player, player.transform.position + player.transform.right * 2.2f);
            }, 2.2f);
            yield return Step("v132 cancelled, still down", () =>
            {
                // After stepping 2.2 m sideways and waiting 2.2 s, longer than the 2 s action, the
                // companion must still be down with no revive in progress.
                E(c.Downed, "it got up although you were shoved off it");
                E(FefHireling.LocalRevive == null, "the lock didn't let go");
                // Back to the same spot behind the companion for a second, undisturbed try.
                Move(player, c.transform.position - c.transform.forward * 1.5f);
            }, 0.5f);
            yield return Step("v132 help action: stay put", () =>
            {
                E(c.Interact(player, false, false), "E refused");
            }, 1.0f);
            yield return Step("v132 still helping at 1 s", () =>
            {
                // At about 1 s into the 2 s action the companion must be both downed and reviving.
                E(c.Downed && c.Reviving, "done too early or cancelled (progress " + c.ReviveProgress.ToString("0.00") + ")");
            }, 1.4f);
            yield return Step("v132 up after 2 s", () =>
            {
                // With 1.0 + 1.4 = 2.4 s elapsed since the start, the companion must be up, the
                // lock released and the skip-target flag cleared.
                E(!c.Downed, "still down after the 2 s help action");
                E(FefHireling.LocalRevive == null, "still locked after it got up");
                E(!c.Hum.m_aiSkipTarget && !BaseAI.IsEnemy(c.Hum, player), "skip-target flag stuck after getting up");
                // Sets aggro back to Defensive, undoing the Passive set before the greydwarf, so
                // the companion can join the fight that follows.
                var s2 = c.Settings; s2.Aggro = HireAggro.Defensive; c.SaveSettings(s2);
            }, 0.3f);

            // ---------- combat mode everywhere: an open-world fight ----------
            Character g2 = null;
            // The mode is switched through the admin command, then the greydwarf is spawned 9 m
            // ahead while the player is outside any realm.
            yield return Step("v132 combat mode everywhere", () =>
            {
                Fef("combat mode everywhere", Log);
                E(FefCombat.On && FefCombat.EverywhereOn && FefCombat.ModeName == "everywhere", "mode didn't switch to everywhere");
                // The combat window is opened here and toggled shut again in the next step.
                FefCombatWindow.Toggle();                // open the combat window on the way
                g2 = Spawn(player, "Greydwarf", player.transform.position + player.transform.forward * 9f);
                E(g2 != null, "no greydwarf");
                E(FefRealm.InstanceAt(player.transform.position) == null, "the test should be out in the world");
            }, 2.5f);
            yield return Step("v132 a monster notices you out in the world", () =>
            {
                FefCombatWindow.Toggle();                // close the window again
                // Setting the alert off and then on makes the greydwarf notice the player again
                // under the new mode.
                var ai = g2.GetComponent<MonsterAI>(); ai.SetAlerted(false); ai.SetAlerted(true);
            }, 3.8f);
            yield return Step("v132 an open-world turn-based fight", () =>
            {
                Log("  " + FefCombat.ListText().Replace("\n", "\n  "));
                // Once the wait is over, a fight must be running as an area fight (not a realm),
                // with both the player and the greydwarf inside it.
                E(FefCombat.Active, "no fight started outside a realm in Everywhere mode");
                E(FefCombat.IsArea, "the fight should be an open-world area, key " + FefCombat.Realm);
                E(FefCombat.InFight(player.transform.position) && FefCombat.InFight(g2.transform.position), "you or the greydwarf aren't inside the fight area");
                // Combatants are keyed "c:" plus the ZDOID, so this finds the greydwarf in the
                // turn order.
                E(FefCombat.Order.Any(e => e.Key == "c:" + g2.GetZDOID()), "the greydwarf isn't in the order");
                E(FefCombat.Order.Any(e => e.IsPlayer), "you aren't in the order");
                // Phase must equal 2.
                E(FefCombat.Phase == 2, "still rolling initiative");
                // The fight name must start with "the ".
                E(FefCombat.RealmName().StartsWith("the "), "odd fight name: " + FefCombat.RealmName());
            }, 0.6f);

            // ---------- the rings: enemies red, everything on your side green ----------
            yield return Step("v132 red under the enemy, green under allies", () =>
            {
                // Logs the marker totals and the enemy and ally split before checking individual
                // creatures.
                Log("  rings: " + FefCombatMarkers.Count + " (" + FefCombatMarkers.Enemies + " enemy, " + FefCombatMarkers.Allies + " ally)");
                E(FefCombatMarkers.IsEnemyMarked(g2), "no red ring under the greydwarf");
                E(FefCombatMarkers.IsAllyMarked(player), "no green ring under you");
                E(FefCombatMarkers.IsAllyMarked(c.Hum), "no green ring under your companion");
                E(!FefCombatMarkers.IsEnemyMarked(c.Hum) && !FefCombatMarkers.IsEnemyMarked(player), "an ally has a red ring");
                // Advances the turns at most four times, stopping as soon as it is the player's
                // turn.
                for (int i = 0; i < 4 && !FefCombat.MyTurn; i++) Fef("combat next", Log);
            }, 3.0f);
            yield return Step("v132 end it; rings go", () =>
            {
                // The end command must stop the fight at once; the markers are checked only in the
                // next step, after a 0.6 s wait.
                Fef("combat end", Log);
                E(!FefCombat.Active, "combat end didn't end it");
            }, 0.6f);

            yield return Step("v132 realms-only mode: no open-world fight", () =>
            {
                // Checks that no rings are left over from the fight that just ended, before
                // switching to realms-only mode.
                E(FefCombatMarkers.Count == 0, "rings left after the fight");
                Fef("combat mode realms", Log);
                E(FefCombat.On && !FefCombat.EverywhereOn, "mode didn't switch to realms");
                // The greydwarf is re-alerted under realms-only mode, and the next step expects no
                // fight after 3.5 s.
                var ai = g2.GetComponent<MonsterAI>(); ai.SetAlerted(false); ai.SetAlerted(true);
            }, 3.5f);
            yield return Step("v132 nothing started", () =>
            {
                // Then combat is switched fully off and the greydwarf removed.
                E(!FefCombat.Active, "a fight started outside a realm in Realms mode");
                Fef("combat mode off", Log);
                E(!FefCombat.On, "mode didn't switch off");
                Kill(g2); g2 = null;
            }, 0.3f);

            // ---------- sea-level realm: calm water, edge wall, wandering monsters ----------
            yield return Step("v132 build a sea-level village", () =>
            {
                // Removes any realm whose seed starts with "selftest sea", so the build below
                // starts without an older test realm of the same name.
                foreach (var r in FefRealm.Records.ToList()) if (r.Seed.StartsWith("selftest sea")) Fef("realm remove " + r.Key, Log);
                // The build parameters ask for a coast fishing village at level 3, with stormy
                // weather so any waves would show.
                var built = Fef("realm build selftest sea kind=village site=fishing biome=coast time=noon weather=storm level=3", Log);
                // The reply text is the only check that the build worked.
                E(built.Contains("Built realm"), "build failed");
            }, 2.0f);
            yield return Step("v132 go there", () =>
            {
                // The 12 s wait covers the trip into the realm.
                Fef("realm open selftest_sea", Log);
            }, 12f);
            // Set in the next step and used by every sea-realm step after it.
            FefRealmBuild.Instance sea = null;
            yield return Step("v132 calm water in the realm", () =>
            {
                sea = FefRealm.InstanceAt(player.transform.position);
                // The realm found at the player's position must be flagged Sea; otherwise its
                // AnchorMode is printed.
                E(sea != null && sea.Sea, "not in a sea-level realm (" + (sea != null ? sea.Realm.AnchorMode : "none") + ")");
                // flat and still where you stand - and the open sea a long way out keeps its waves
                Vector3 pp = player.transform.position;
                // The wave scale must be exactly 0 at the player's position.
                E(FefRealmWater.WaveScale(pp.x, pp.z) == 0f, "waves still run where you stand");
                // A point on the x axis Radius + 190 m from the anchor, where the wave scale must
                // be above 0.99.
                Vector3 far = sea.Anchor + new Vector3(sea.Radius + 130f + 60f, 0f, 0f);
                E(FefRealmWater.WaveScale(far.x, far.z) > 0.99f, "the open sea far away lost its waves");

                // every loaded water tile inside the realm is flat: its
                // surface sits at the tile's level and its depth is zero
                int tiles = 0;
                // Only water volumes with a heightmap whose centre lies within 70% of the radius
                // of the anchor, measured flat on x and z, are checked.
                foreach (var wv in WaterVolume.Instances)
                {
                    if (wv == null || wv.m_heightmap == null) continue;
                    Vector3 h = wv.transform.position;
                    if ((new Vector2(h.x, h.z) - new Vector2(sea.Anchor.x, sea.Anchor.z)).magnitude > sea.Radius * 0.7f) continue;
                    tiles++;
                    // The expected flat level: the tile's height plus its surface offset.
                    float surface = h.y + wv.m_surfaceOffset;
                    for (int k = 0; k < 6; k++)
                    {
                        // Six random points within 20 m of the tile's centre on each axis; both
                        // the surface height and the depth are checked at each.
                        Vector3 q = new Vector3(h.x + UnityEngine.Random.Range(-20f, 20f), h.y, h.z + UnityEngine.Random.Range(-20f, 20f));
                        float y = wv.GetWaterSurface(q, 1f);
                        E(Mathf.Abs(y - surface) < 0.01f, "a wave of " + (y - surface).ToString("0.00") + " m inside the realm at " + q);
                        E(wv.Depth(q) < 0.001f, "water tile depth " + wv.Depth(q).ToString("0.00") + " (the shader would draw waves)");
                    }
                }
                // Logs the entry ground height and 30 minus the anchor height, both measured from
                // the anchor.
                Log("  water tiles checked inside the realm: " + tiles + ", ground at the entry " + (sea.Entry.y - sea.Anchor.y).ToString("0.00") +
                    " m (sea level " + (30f - sea.Anchor.y).ToString("0.0") + ")");
                // At least one tile must have been checked, otherwise the loop above proved
                // nothing.
                E(tiles > 0, "no water tiles loaded around the realm");
            }, 4.0f);
            yield return Step("v132 standing on the land, not swimming", () =>
            {
                // Checks the player is on land: not swimming and on the ground.
                E(!player.IsSwimming(), "you're swimming in the realm");
                E(player.IsOnGround(), "you're not on the ground");
            }, 0.2f);
            yield return Step("v132 an edge wall round the place", () =>
            {
                // The wall is looked up as a child named "edge" of the realm shell, and it must
                // have at least 40 segments.
                var edge = sea.Shell != null ? sea.Shell.transform.Find("edge") : null;
                E(edge != null && edge.childCount >= 40, "no edge wall on the sea-level realm");
                // a straight walk off the edge hits it: a ray a metre above
                // the ground towards the edge crosses a collider on the edge layer
                Vector3 up = sea.Anchor + Vector3.up * (sea.Ground(0f, 0f) + 1f);
                // The ray runs level from 1 m above the centre ground to 1.05 radii out along x,
                // so it has to cross any wall at the rim.
                Vector3 far = sea.Anchor + new Vector3(sea.Radius * 1.05f, up.y - sea.Anchor.y, 0f);
                var hits = Physics.RaycastAll(up, (far - up).normalized, (far - up).magnitude, LayerMask.GetMask("static_solid"));
                // Only hits on the static_solid layer whose collider sits directly under the edge
                // object count.
                E(hits.Any(h => h.collider != null && h.collider.transform.parent == edge), "nothing stops you walking off the edge");
                // the wall is below the surface too - nothing to swim around
                var seg = edge.GetChild(0).GetComponent<BoxCollider>();
                // Only the first segment's BoxCollider height is checked, against 30 m.
                E(seg != null && seg.size.y >= 30f, "the wall doesn't reach the sea floor (you could swim under it)");
            }, 0.2f);

            yield return Step("v132 wandering monsters: a roll that always hits", () =>
            {
                // Wandering is turned on and the chance set to 1 so the roll always succeeds. The
                // spawn counter is stored first for comparison.
                Fef("realm wander on", Log);
                FefRealmWander.Chance.Value = 1f;
                FefSelfTestState.Set("v132.spawned", FefRealmWander.Spawned);
                // DueNow is called twice with a wait after each, giving the spawn two chances
                // before the counter is compared.
                FefRealmWander.DueNow(sea.Key);
            }, 5.5f);
            yield return Step("v132 ... and again (due now)", () =>
            {
                FefRealmWander.DueNow(sea.Key);
            }, 6.0f);
            yield return Step("v132 a group arrived on its own", () =>
            {
                Log("  " + Fef("realm wander status", Log));
                // The counter must have grown since the value stored before the first DueNow.
                E(FefRealmWander.Spawned > (int)FefSelfTestState.Get("v132.spawned"), "no wandering monsters arrived (" + FefRealmWander.LastEvent + ")");
                // Counts live non-player creatures inside the realm (with a 1.15 margin) whose ZDO
                // carries the FefDm.ZSpawn flag, so only spawned wanderers are counted.
                var near = Character.GetAllCharacters().Where(x => x != null && !(x is Player) && !x.IsDead()
                    && sea.Contains(x.transform.position, 1.15f) && x.m_nview != null && x.m_nview.IsValid()
                    && x.m_nview.GetZDO().GetBool(FefDm.ZSpawn, false)).ToList();
                // Each creature's distance from the player is logged before the 12 m check.
                Log("  in the realm: " + string.Join(", ", near.Select(x => x.m_name + " " + Vector3.Distance(x.transform.position, player.transform.position).ToString("0") + " m")));
                E(near.Count > 0, "the spawned group isn't in the realm");
                // 12 m clear of the player
                E(near.All(x => Vector3.Distance(x.transform.position, player.transform.position) > 12f), "it spawned right on top of you");
            }, 0.2f);
            yield return Step("v132 only one group at a time", () =>
            {
                // The count is taken before DueNow and stored; the next step compares against it
                // after a 6 s wait.
                int n = FefRealmWander.Spawned;
                FefRealmWander.DueNow(sea.Key);
                FefSelfTestState.Set("v132.n", n);
            }, 6.0f);
            yield return Step("v132 no second group while the first is about", () =>
            {
                // The counter must not have changed while the first group is still around. The
                // despawn command then clears them.
                E(FefRealmWander.Spawned == (int)FefSelfTestState.Get("v132.n"), "a second group arrived while the first is alive");
                Fef("despawn", Log);
            }, 1.0f);
            yield return Step("v132 off means off", () =>
            {
                // After the off command, On must be false and one more DueNow with a 6 s wait must
                // leave the counter unchanged.
                Fef("realm wander off", Log);
                E(!FefRealmWander.On, "wander off didn't turn it off");
                FefSelfTestState.Set("v132.n", FefRealmWander.Spawned);
                FefRealmWander.DueNow(sea.Key);
            }, 6.0f);
            yield return Step("v132 nothing while off", () =>
            {
                E(FefRealmWander.Spawned == (int)FefSelfTestState.Get("v132.n"), "monsters arrived with wandering monsters off");
            }, 0.1f);
            // ---------- a tavern is a safe place ----------
            yield return Step("v132 leave the sea village", () =>
            {
                // Leaving takes the 11 s wait before the tavern is built.
                Fef("realm leave", Log);
            }, 11f);
            yield return Step("v132 build a tavern", () =>
            {
                // As with the sea village, earlier "selftest inn" realms are removed before
                // building.
                foreach (var r in FefRealm.Records.ToList()) if (r.Seed.StartsWith("selftest inn")) Fef("realm remove " + r.Key, Log);
                var built = Fef("realm build selftest inn kind=tavern site=meadhall biome=meadows time=noon weather=clear level=3", Log);
                E(built.Contains("Built realm"), "build failed");
            }, 2.0f);
            yield return Step("v132 go to the tavern", () =>
            {
                // Enters the tavern realm and waits 12 s for the trip.
                Fef("realm open selftest_inn", Log);
            }, 12f);
            yield return Step("v132 stand in the doorway, look in", () =>
            {
                var inst = FefRealm.InstanceAt(player.transform.position);
                E(inst != null, "not in the tavern realm");
                // Finds the first structure whose Module is "tavern"; its position, rotation and
                // size are used to place the player.
                var s = inst.Realm.Layout.Structs.FirstOrDefault(x => x.Module == "tavern");
                E(s != null, "no tavern building");
                // The negated Rot turns local offsets into world offsets for this building.
                var q = Quaternion.Euler(0, -s.Rot, 0);
                // just inside the door, facing into the room
                Vector3 doorWorld = inst.Anchor + new Vector3(s.X, FefRealmBuild.StructY(inst, s) + 0.2f, s.Z)
                                                              + q * new Vector3(0f, 0f, -s.D / 2f - 1.5f);
                Move(player, doorWorld);
                // Facing q makes the player look into the room along the same axis the sphere cast
                // uses.
                player.transform.rotation = q;

                // TavernTables is called with the building's own width and depth; the count is
                // only logged.
                var tables = FefRealmDecor.TavernTables(s.W, s.D, out var card);
                Log("  tavern " + s.W + " x " + s.D + " m; tables: " + tables.Count + " + the card table + 2 at the bar");
                Vector3 from = doorWorld + Vector3.up * 0.6f;
                // A 0.35 m sphere swept from 0.6 m up, along the room's forward axis for 60% of
                // its depth. Trigger colliders and anything belonging to a Character are dropped
                // from the hits.
                var hits = Physics.SphereCastAll(from, 0.35f, q * Vector3.forward, s.D * 0.6f,
                    LayerMask.GetMask("Default", "static_solid", "piece", "piece_nonsolid", "Default_small"))
                    .Where(h => h.collider != null && !h.collider.isTrigger && h.collider.GetComponentInParent<Character>() == null)
                    .ToList();
                // Every hit is logged with its parent name and distance, even ones the check below
                // ignores.
                foreach (var h in hits) Log("  in the aisle: " + h.collider.name + " (" + h.collider.transform.parent?.name + ") at " + h.distance.ToString("0.0") + " m");
                // Only colliders named with "table" between 1.2 m and half the depth fail the
                // check. Hits closer than 1.2 m or further in are ignored.
                E(!hits.Any(h => h.distance > 1.2f && h.distance < s.D * 0.5f && h.collider.name.ToLowerInvariant().Contains("table")),
                    "a table stands in the aisle from the door");

                // and nothing comes over the fence to get you
                Fef("realm wander on", Log);
                // The first "wander now" reply is only logged; the next step asks again and checks
                // that reply.
                string w = Fef("realm wander now", Log);
                Log("  " + w);
            }, 4.0f);
            yield return Step("v132 no wandering monsters in a tavern", () =>
            {
                string w = Fef("realm wander now", Log);
                // The reply must mention "tavern" as the reason nothing was spawned.
                E(w.Contains("tavern"), "a tavern should be a safe place: " + w);
            }, 0.2f);

            // ---------- clean up ----------
            yield return Step("v132 clean up", () =>
            {
                // Restores the wander chance and state, and the combat mode from the opening
                // snapshot: off when combat was off, otherwise everywhere or realms.
                FefRealmWander.Chance.Value = oldChance;
                Fef("realm wander " + (oldWander ? "on" : "off"), Log);
                Fef("combat mode " + (!oldOn ? "off" : (oldEvery ? "everywhere" : "realms")), Log);
                // Dismisses the companions and saves an empty roster, then leaves the realm with
                // an 11 s wait.
                foreach (var h in FefHire.Mine(player).ToList()) h.Quit("selftest");
                FefHire.SaveRoster(player, new List<FefHire.RosterEntry>());
                Fef("realm leave", Log);
            }, 11f);
            yield return Step("v132 remove the test realms", () =>
            {
                // Removes both test realms by key once the player is out.
                Fef("realm remove selftest_sea", Log);
                Fef("realm remove selftest_inn", Log);
            }, 0.5f);
        }

        /// <summary>
        /// Checks that FoodFor maps the dish to an item whose name is one of the allowed names. The
        /// message shows what was actually returned, or "nothing".
        /// </summary>
        internal static void dec(string dish, string[] ok)
        {
            var it = FefRealmNpc.FoodFor(dish);
            // A null item fails as "nothing" before the allowed names are searched.
            E(it != null && ok.Contains(it.name), "\"" + dish + "\" gives " + (it != null ? it.name : "nothing") + ", expected " + string.Join(" or ", ok));
        }
    }
}
