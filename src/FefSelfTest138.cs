/*
 * A scripted self-test that checks several game features in turn: the calendar, travel pace,
 * personality, XP and milestone progression, the campaign story, weather, troll regeneration,
 * tracking and shoving, a built town's lighting and map, and combat starting and forced pushes.
 * Steps yields one Step(name, action, float) per check, and Run replays those values for a
 * coroutine-style caller. The local creatures, health readings and town key are captured by the
 * step lambdas and carried from one step to the next, so the steps must run in order. A failed
 * check throws through E, and the progression mode, XP, milestone data and combat mode captured at
 * the start are written back by later steps.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace FairyRace
{
    public static class FefSelfTest138
    {
        /// <summary>
        /// Assertion helper: a false condition throws a plain Exception whose message is the
        /// failure text.
        /// </summary>
        private static void E(bool ok, string what)
        {
            if (!ok) throw new Exception(what);
        }

        /// <summary>
        /// Runs one admin console line through FefAdmin.RunForTest, logs the command with its
        /// reply, and returns the trimmed reply so callers can search it.
        /// </summary>
        private static string Fef(string line, Action<string> Log)
        {
            var r = FefAdmin.RunForTest(line).Trim();
            // Each newline in the reply is re-indented so that multi-line replies stay nested
            // under their command in the log.
            Log("  > fef " + line + "\n    " + r.Replace("\n", "\n    "));
            return r;
        }

        /// <summary>
        /// Places the prefab dist metres in front of the player and 0.3 m up, facing back toward
        /// the player. It returns null when the prefab name is unknown, and also when the spawned
        /// object has no Character component.
        /// </summary>
        private static Character Spawn(Player player, string prefab, float dist)
        {
            var pf = ZNetScene.instance.GetPrefab(prefab);
            if (pf == null) return null;
            var at = player.transform.position + player.transform.forward * dist + Vector3.up * 0.3f;
            return UnityEngine.Object.Instantiate(pf, at, Quaternion.LookRotation(-player.transform.forward))
                .GetComponent<Character>();
        }

        /// <summary>
        /// Null is ignored. Objects with a valid ZNetView go through its Destroy, and anything else
        /// is destroyed locally with Unity's Destroy.
        /// </summary>
        private static void Kill(Character c)
        {
            if (c == null) return;
            var v = c.GetComponent<ZNetView>();
            if (v != null && v.IsValid()) v.Destroy();
            else UnityEngine.Object.Destroy(c.gameObject);
        }

        /// <summary>
        /// Adapts the Steps sequence to an IEnumerator, forwarding each yielded value unchanged.
        /// </summary>
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (var s in Steps(player, Step, Log)) yield return s;
        }

        private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // Everything a later step overwrites is snapshotted here so it can be put back. A
            // missing fef_xp or fef_milestone entry reads as null.
            var oldMode = FefXp.Progression.Value;
            var oldXp = CD.Get(player, "fef_xp", null);
            var oldMs = CD.Get(player, "fef_milestone", null);
            var levelBefore = PlayerLevel.Level(player);
            // These locals are filled by one step and read by later ones, for example troll is
            // spawned in one step and damaged in the next three.
            Character skel = null;
            Character troll = null;
            Character boar = null;
            var heldAt = Vector3.zero;
            var trollHp = 0f;
            string town = null;
            var combatMode = FefCombat.ModeName;

            // ---------------- 1. the calendar
            yield return Step("v138 calendar: dates and festivals", () =>
            {
                // Day 55 is logged with its festival name next to the dates.
                Log("  day 1: " + FefCalendar.DateOf(1) + "; day 55: " + FefCalendar.DateOf(55)
                    + " (" + FefCalendar.FestivalOn(55) + "); " + FefCalendar.Text());
                E(FefCalendar.DateOf(1) == "1st of Deepwinter, year 1", "day 1 is wrong");
                E(FefCalendar.FestivalOn(55) == "Midsummer" && FefCalendar.FestivalOn(115) == "Yule"
                    && FefCalendar.FestivalOn(2) == null, "festival days wrong");
                // Day 115 is still a year-1 festival day, yet day 121 must fall in year 2, so the
                // year can be no longer than 120 days.
                E(FefCalendar.DateOf(121).EndsWith("year 2"), "year doesn't roll over");
            }, 0.1f);

            // ---------------- 2. travel pace
            yield return Step("v138 travel pace", () =>
            {
                // Fast pace is expected to give a 1.15 speed multiplier and -5 to Perception.
                Fef("pace fast", Log);
                E(Mathf.Approximately(FefPace.SpeedMul(player), 1.15f) && FefPace.SkillMod(player, Skill.Perception) == -5,
                    "fast pace wrong");
                // Slow pace is expected to give a 0.75 speed multiplier and +5 to Stealth.
                Fef("pace slow", Log);
                E(Mathf.Approximately(FefPace.SpeedMul(player), 0.75f) && FefPace.SkillMod(player, Skill.Stealth) == 5,
                    "slow pace wrong");
                // Normal pace is set last so the later movement and travel steps run at a 1.0
                // multiplier.
                Fef("pace normal", Log);
                E(Mathf.Approximately(FefPace.SpeedMul(player), 1f), "normal pace wrong");
            }, 0.1f);

            // ---------------- 3. personality
            yield return Step("v138 personality", () =>
            {
                // The text after the keyword becomes ideal slot 1, which the sheet shows as
                // "Ideal: Freedom...".
                Fef("personality ideal Freedom. Chains are meant to be broken.", Log);
                E(FefPersonality.Get(player, 1).StartsWith("Freedom"), "ideal not saved");
                E(FefPersonality.SheetText(player).Contains("Ideal: Freedom"), "not on the sheet");
                // The same command with no text must clear the slot to an empty string.
                Fef("personality ideal", Log);
                E(FefPersonality.Get(player, 1) == "", "ideal not cleared");
            }, 0.1f);

            // ---------------- 4. experience
            yield return Step("v138 fef xp set / reset", () =>
            {
                // Experience mode is switched on first so that Set and XpLevel work from the XP
                // table. The test expects 2700 XP to give level 4 and 0 XP to give level 1.
                FefXp.Progression.Value = "Experience";
                Log("  " + FefXp.Set(player, 2700, "set"));
                E(FefXp.Xp(player) == 2700 && FefXp.XpLevel(player) == 4, "xp set didn't set 2700 / level 4");
                Log("  " + FefXp.Set(player, 0, "reset"));
                E(FefXp.Xp(player) == 0 && FefXp.XpLevel(player) == 1, "xp reset didn't go to 0 / level 1");
                // 1200 XP is left in place on purpose, because the next step reads the bar fill
                // this produces.
                FefXp.Set(player, 1200, "set");
            }, 0.6f);
            yield return Step("v138 the XP bar shows in Experience mode", () =>
            {
                Log("  bar fill " + FefXpBar.LastFill);
                // At 1200 XP, which falls in level 3, the fill must lie strictly between 0.1 and
                // 0.6.
                E(FefXpBar.LastFill > 0.1f && FefXpBar.LastFill < 0.6f,
                    "the XP bar isn't drawing the right fill (1200 XP in level 3)");
                FefXp.Progression.Value = "Bosses";
                // The saved XP is written back. Mirror receives an empty string when there was no
                // saved value.
                CD.Set(player, "fef_xp", oldXp);
                CD.Mirror(player, "fef_xp", oldXp ?? "");
            }, 0.1f);

            // ---------------- 5. milestones
            yield return Step("v138 milestone leveling keeps your level, then a milestone adds one", () =>
            {
                // Milestone data is cleared before the switch, so the check below compares the
                // mode change alone against levelBefore.
                CD.Set(player, "fef_milestone", null);
                FefXp.Progression.Value = "Milestone";
                var level = PlayerLevel.Level(player);
                Log("  milestone level " + FefMilestone.Level(player) + ", level " + level + " (was " + levelBefore + ")");
                E(level == levelBefore, "switching to Milestone changed the level");
                FefMilestone.Grant(player, "selftest");
                var after = PlayerLevel.Level(player);
                Log("  after a milestone: " + after + "; " + FefXp.Status(player));
                // The expected value is capped at MaxLevel so that a player already at the cap
                // still passes. For example, level 5 must become 6, while MaxLevel must stay
                // MaxLevel.
                E(after == Mathf.Min(PlayerLevel.MaxLevel, level + 1), "a milestone didn't add a level");
                FefXp.Progression.Value = "Bosses";
                CD.Set(player, "fef_milestone", oldMs);
                CD.Mirror(player, "fef_milestone", oldMs ?? "");
                // Once the original milestone data is back and the mode is Bosses, the level must
                // equal the one read before any of these steps ran.
                E(PlayerLevel.Level(player) == levelBefore, "Bosses mode didn't give the level back");
            }, 0.1f);

            // ---------------- 6. the campaign story
            yield return Step("v138 campaign choices, cliffhanger, letter and the recap card", () =>
            {
                // The real campaign and a separate copy of its "_campaign" memory are kept, so the
                // finally block can restore them whether or not a check throws.
                var savedCampaign = FefRealmPlus.Campaign;
                Dictionary<string, string> kept;
                var savedMemory = FefRealmPlus.Memory.TryGetValue("_campaign", out kept)
                    ? new Dictionary<string, string>(kept)
                    : null;
                try
                {
                    // A throwaway three-chapter campaign in realms zz138a to zz138c, starting at
                    // chapter index 0.
                    var campaign = new RCampaign
                    {
                        Seed = "selftest138", Name = "Selftest Saga", Villain = "Varga the Red", Hub = "zz138hub", Current = 0
                    };
                    campaign.Chapters.Add(new RChapter { Realm = "zz138a", Title = "Chapter 1: Ash Road", Goal = "clear the road" });
                    campaign.Chapters.Add(new RChapter { Realm = "zz138b", Title = "Chapter 2: The Barrow", Goal = "find the crown" });
                    campaign.Chapters.Add(new RChapter { Realm = "zz138c", Title = "Chapter 3: The Lair", Goal = "end Varga" });
                    FefRealmPlus.Campaign = campaign;
                    // The choice memory is dropped so that the Count checks below start from zero.
                    FefRealmPlus.Memory.Remove("_campaign");
                    // The words are joined into one choice, "spared the bandit chief".
                    Log("  " + FefStory.ServerChoice(new[] { "spared", "the", "bandit", "chief" }));
                    Log("  " + FefStory.ServerChoice(new[] { "gave the relic to the temple" }));
                    E(FefStory.Choices().Count == 2 && FefStory.Choices()[0].Contains("spared the bandit chief"),
                        "choices not written");
                    // "remove 2" is expected to delete the second choice. The recap later must
                    // still contain "spared", so the first choice is the one kept, which means the
                    // index counts from 1.
                    FefStory.ServerChoice(new[] { "remove", "2" });
                    E(FefStory.Choices().Count == 1, "remove didn't remove");
                    // CompleteChapter is private static, so it is called through reflection.
                    // Passing 0 completes the first chapter and must move Current to 1.
                    var complete = typeof(FefRealmPlus).GetMethod("CompleteChapter", BindingFlags.Static | BindingFlags.NonPublic);
                    complete.Invoke(null, new object[] { 0 });
                    Log("  cliffhanger: " + FefStory.LastCliffhanger + "\n  letter: " + FefStory.LastLetter);
                    E(campaign.Current == 1 && FefStory.LastCliffhanger.Length > 10 && FefStory.LastLetter.Contains("Varga"),
                        "no cliffhanger or letter");
                    string title;
                    // The recap must name the finished chapter ("Ash Road"), the next goal ("find
                    // the crown") and the kept choice.
                    var recap = FefPreviously.Build(out title);
                    Log("  " + title + "\n  " + (recap ?? "").Replace("\n", "\n  "));
                    E(title.Contains("Selftest Saga") && recap.Contains("Ash Road") && recap.Contains("find the crown")
                        && recap.Contains("spared"), "the recap card is missing something");
                    // Completing chapters 1 and 2 finishes the campaign, which must produce an
                    // epilogue naming the villain and the kept choice.
                    complete.Invoke(null, new object[] { 1 });
                    complete.Invoke(null, new object[] { 2 });
                    Log("  epilogue: " + FefStory.LastEpilogue);
                    E(FefStory.LastEpilogue.Contains("Varga the Red") && FefStory.LastEpilogue.Contains("spared"), "no epilogue");
                    // These are checked with >= because the win counters keep growing across
                    // repeated runs of the test.
                    E(CD.GetInt(player, "fef_chapters_won") >= 3 && CD.GetInt(player, "fef_campaigns_won") >= 1,
                        "chapter wins weren't counted for titles");
                }
                finally
                {
                    // The restore runs even after a failed check: the real campaign comes back,
                    // the fake realms' memory entries go, and the old "_campaign" entry is put
                    // back or removed to match its earlier state.
                    FefRealmPlus.Campaign = savedCampaign;
                    foreach (var realm in new[] { "zz138a", "zz138b", "zz138c" }) FefRealmPlus.Memory.Remove(realm);
                    if (savedMemory != null) FefRealmPlus.Memory["_campaign"] = savedMemory;
                    else FefRealmPlus.Memory.Remove("_campaign");
                    FefRealmPlus.Dirty();
                }
            }, 0.3f);

            // ---------------- 7. weather
            yield return Step("v138 weather", () =>
            {
                // Forcing Rain must set Forced to "Rain", and "auto" must set it back to an empty
                // string.
                Fef("weather Rain", Log);
                E(FefWeather.Forced == "Rain", "weather wasn't forced");
                Fef("weather auto", Log);
                E(FefWeather.Forced == "", "weather didn't go back");
            }, 0.5f);

            // ---------------- 8. start outside
            yield return Step("v138 start outside", () =>
            {
                // The next steps spawn creatures in the open world, so the player leaves any realm
                // first.
                if (FefRealm.InstanceAt(player.transform.position) != null) Fef("realm leave", Log);
            }, 1f);
            // The float argument is worked out when this line runs: 12 while the player is still
            // inside a realm, otherwise 0.1.
            yield return Step("v138 wait for the trip back", () => { },
                FefRealm.InstanceAt(player.transform.position) != null ? 12f : 0.1f);

            // ---------------- 9. the troll regenerates, and fire stops it
            yield return Step("v138 a troll", () =>
            {
                // The troll is spawned 14 m away.
                troll = Spawn(player, "Troll", 14f);
                E(troll != null, "no troll");
            }, 1f);
            yield return Step("v138 hurt the troll", () =>
            {
                // A 200 blunt hit is dealt, and its resulting health is recorded so the next step
                // can measure regeneration. FefSkipRoll.Next is set true right before each Damage
                // call in this test.
                var hit = new HitData { m_point = troll.GetCenterPoint() };
                hit.m_damage.m_blunt = 200f;
                FefSkipRoll.Next = true;
                troll.Damage(hit);
                trollHp = troll.GetHealth();
            }, 3.2f);
            yield return Step("v138 it regenerates", () =>
            {
                Log("  " + trollHp + " -> " + troll.GetHealth());
                // After the 3.2 float given to the previous step, health must have risen by more
                // than 3.
                E(troll.GetHealth() > trollHp + 3f, "the troll didn't regenerate");
                var hit = new HitData { m_point = troll.GetCenterPoint() };
                // A 30 fire hit follows, and it must mark the troll as stopped.
                hit.m_damage.m_fire = 30f;
                FefSkipRoll.Next = true;
                troll.Damage(hit);
            }, 0.5f);
            yield return Step("v138 fire stops it", () =>
            {
                // Health is recorded again right after the fire check, to serve as the baseline
                // for the "for a while" comparison.
                trollHp = troll.GetHealth();
                E(FefTrollRegen.Stopped(troll), "fire didn't mark the troll");
            }, 2.5f);
            yield return Step("v138 ...for a while", () =>
            {
                Log("  " + trollHp + " -> " + troll.GetHealth());
                // Only up to 0.5 of healing is tolerated between the two readings.
                E(troll.GetHealth() <= trollHp + 0.5f, "the troll healed through fire");
                Kill(troll);
                troll = null;
            }, 0.3f);

            // ---------------- 10. tracking, pushing and shoving
            yield return Step("v138 tracking", () =>
            {
                boar = Spawn(player, "Boar", 8f);
                var r = Fef("track boar", Log);
                // Either reply counts as a pass, since the trail may be found or lost.
                E(r.Contains("Tracks of") || r.Contains("lose the trail"), "track gave no answer");
            }, 0.5f);
            yield return Step("v138 knockback is marked as forced movement", () =>
            {
                // A freshly spawned boar must not count as pushed. That way, the check after
                // ApplyPushback shows that this call is what set the mark.
                E(!FefCombatPlus.RecentlyPushed(boar, 1f), "the boar counts as pushed already");
                boar.ApplyPushback(player.transform.forward, 50f);
                E(FefCombatPlus.RecentlyPushed(boar, 1f), "ApplyPushback wasn't marked");
            }, 1.5f);
            yield return Step("v138 shove (out of a fight)", () =>
            {
                // The boar is moved to 1.6 m in front of the player, and the player is turned to
                // face it, so the shove has a target in reach.
                boar.transform.position = player.transform.position + player.transform.forward * 1.6f;
                player.transform.rotation = Quaternion.LookRotation(boar.transform.position - player.transform.position);
                var r = FefShove.Do(player, "push", false);
                Log("  " + r);
                E(r.Contains("shove") || r.Contains("holds its ground"), "shove didn't resolve: " + r);
            }, 0.8f);
            yield return Step("v138 a shove slides it back (or it held its ground)", () =>
            {
                Log("  slid " + FefSlide.LastDistance.ToString("0.00") + " m; " + FefShove.LastResult);
                // Either result passes: the boar held its ground, or it slid more than 1 m.
                E(FefShove.LastResult.Contains("holds its ground") || FefSlide.LastDistance > 1f, "the shove didn't move the boar");
                var insight = FefInsight.Do(player);
                Log("  insight: " + insight);
                E(insight.Contains("Boar") || insight.Contains("Look at"), "insight gave no answer");
                Kill(boar);
                boar = null;
                // Only the first line of the plan reply is logged a second time.
                Log("  " + Fef("campaign plan", Log).Split('\n')[0]);
                string why;
                // The check passes when Safe returns true together with a reason, or false with
                // the reason left null.
                E(FefRandomEncounters.Safe(player, out why) == (why != null), "random encounter safety check inconsistent");
            }, 0.3f);

            // ---------------- 11. a town at night, and its map
            yield return Step("v138 build a haunted market town at night", () =>
            {
                // The records are copied with ToList first, because "realm remove" changes Records
                // during the loop. Leftover towns from earlier runs are removed by their seed
                // prefix.
                foreach (var rec in FefRealm.Records.ToList())
                {
                    if (rec.Seed.StartsWith("selftest life")) Fef("realm remove " + rec.Key, Log);
                }
                E(Fef("realm build selftest life site=market time=midnight ambiance=haunted level=3", Log).Contains("Built realm"),
                    "build failed");
                // The key of the last record is taken as the key of the town just built.
                town = FefRealm.Records.Last().Key;
            }, 2f);
            yield return Step("v138 go in", () =>
            {
                // "realm open" starts the trip into the town, and this step passes a float of 12.
                Fef("realm open " + town, Log);
            }, 12f);
            yield return Step("v138 lamps, lit windows, smoke, mist and shop emblems", () =>
            {
                var inst = FefRealm.InstanceAt(player.transform.position);
                E(inst != null && inst.Key == town, "not in the town");
                Log("  lit " + FefRealmLife.Lit(inst.Realm) + ", windows " + FefRealmLife.LastWindows
                    + ", smoke " + FefRealmLife.LastSmoke + ", mood " + FefRealmLife.LastMood
                    + ", emblems " + FefRealmLife.LastSigns + ", lamps off " + FefRealmLife.LastLampsOff
                    + ", card " + FefRealmLife.LastCard);
                // A midnight town must be lit and have no lamps off. It must also have more than 3
                // lit windows, at least one shop emblem, and a non-empty arrival card.
                E(FefRealmLife.Lit(inst.Realm) && FefRealmLife.LastLampsOff == 0, "a midnight town had its lamps off");
                E(FefRealmLife.LastWindows > 3, "no lit windows at night");
                E(FefRealmLife.LastSigns >= 1, "no shop emblem in a market town");
                E(FefRealmLife.LastCard.Length > 0, "no first-arrival card");
                // The large map is opened here so that the next step can check that the exit
                // marker was drawn.
                Minimap.instance.SetMapMode(Minimap.MapMode.Large);
            }, 0.5f);
            yield return Step("v138 the way out is on the realm map", () =>
            {
                var inst = FefRealm.InstanceAt(player.transform.position);
                // The gate must have been drawn at a nonzero map point and lie within 8 m of the
                // instance's entry point.
                var gate = FefRealmMap.GatePos(inst);
                Log("  gate " + gate + " (entry " + inst.Entry + "), drawn at " + FefRealmMap.LastExitAt);
                E(FefRealmMap.Showing && FefRealmMap.LastExitAt != Vector2.zero, "the exit wasn't drawn on the large map");
                E(Vector3.Distance(gate, inst.Entry) < 8f, "the gate position is far from the entry");
                // The map is returned to small mode.
                Minimap.instance.SetMapMode(Minimap.MapMode.Small);
            }, 0.3f);

            // ---------------- 12. a fight that starts on its own, and a push on a held creature
            yield return Step("v138 a skeleton that is already angry (fights off)", () =>
            {
                // With fights off, the alerted skeleton cannot start combat yet. This is what lets
                // the later step show that combat starts once the mode is switched back on.
                Fef("combat mode off", Log);
                skel = Spawn(player, "Skeleton", 6f);
                E(skel != null, "no skeleton");
            }, 1f);
            yield return Step("v138 it notices you while fights are off", () =>
            {
                var ai = skel.GetComponent<MonsterAI>();
                // The skeleton is forced into an alerted state with the player as its target,
                // instead of waiting for it to notice the player.
                ai.SetAlerted(true);
                ai.m_targetCreature = player;
                Log("  alerted " + ai.IsAlerted() + ", at "
                    + Vector3.Distance(skel.transform.position, player.transform.position).ToString("0.0")
                    + " m, ghost " + player.InGhostMode() + ", god " + player.InGodMode());
                E(ai.IsAlerted() && !FefCombat.Active, "setup failed");
                // Turning on realms mode is what the next step expects to start the fight without
                // a manual command.
                Fef("combat mode realms", Log);
            }, 4f);
            yield return Step("v138 ...and the fight starts anyway (Halvard's skeleton)", () =>
            {
                var ai = skel != null ? skel.GetComponent<MonsterAI>() : null;
                Log("  active " + FefCombat.Active + ", phase " + FefCombat.Phase + "; scan: " + FefCombat.ScanWhy
                    + "; skeleton alerted " + (ai != null && ai.IsAlerted())
                    + ", target " + (ai != null ? ai.GetTargetCreature()?.name : "-")
                    + ", " + (skel != null ? Vector3.Distance(skel.transform.position, player.transform.position).ToString("0.0") : "-")
                    + " m, dead " + (skel == null || skel.IsDead()));
                // The value is read before the fallback "combat start" runs, so the check reports
                // whether the fight began without it.
                var started = FefCombat.Active;
                if (!started) Fef("combat start", Log);
                E(started, "an already-alerted creature walking up didn't start a fight");
            }, 3.5f);
            yield return Step("v138 the YOUR TURN banner / pushing a creature that is waiting", () =>
            {
                // The turn is advanced at most six times while waiting for the player's turn.
                for (var n = 0; n < 6 && !FefCombat.MyTurn; n++) Fef("combat next", Log);
                E(FefCombat.MyTurn, "never got to your turn");
                // The skeleton is moved 3 m in front of the player, and it must then be held
                // during the player's turn.
                skel.transform.position = player.transform.position + player.transform.forward * 3f;
                E(FefFreeze.IsHeld(skel), "the skeleton isn't held on your turn");
            }, 1f);
            yield return Step("v138 shove it with a spell-style push", () =>
            {
                // The held position is recorded so the next step can measure how far the push
                // moved it.
                heldAt = skel.transform.position;
                var body = skel.GetComponent<Rigidbody>();
                // The away direction is flattened to the ground, scaled to 12, and given 3 upward.
                var away = skel.transform.position - player.transform.position;
                away.y = 0f;
                FefForcedMove.Push(body, away.normalized * 12f + Vector3.up * 3f);
                E(FefCombatPlus.RecentlyPushed(skel, 1f), "the push wasn't marked");
            }, 2f);
            yield return Step("v138 it moved while held, and no opportunity attack", () =>
            {
                var moved = Vector3.Distance(heldAt, skel.transform.position);
                Log("  moved " + moved.ToString("0.0") + " m (slide " + FefSlide.LastDistance.ToString("0.0")
                    + " m), last OA '" + FefCombatPlus.LastOA + "'");
                // The pushed skeleton must have moved more than 1.5 m. A null LastOA counts as
                // empty, and it must not mention the Skeleton.
                E(moved > 1.5f, "the held skeleton didn't move when pushed");
                E(!(FefCombatPlus.LastOA ?? "").Contains("Skeleton"), "the push provoked an opportunity attack");
                Fef("combat end", Log);
            }, 1.5f);

            // ---------------- 13. cleanup
            yield return Step("v138 clean up", () =>
            {
                // The combat mode captured at the start is restored by name, and the player leaves
                // the town, for which this step passes a float of 12.
                Kill(skel);
                Fef("combat mode " + combatMode, Log);
                Fef("realm leave", Log);
            }, 12f);
            yield return Step("v138 remove the town", () =>
            {
                // The town is removed only if it was built, and the progression mode saved at the
                // start is put back.
                if (town != null) Fef("realm remove " + town, Log);
                FefXp.Progression.Value = oldMode;
            }, 0.5f);
        }
    }
}
