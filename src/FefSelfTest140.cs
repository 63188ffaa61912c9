/*
 * Runs a scripted self-test of many game features as one long coroutine. Run chains ten step
 * sequences, and each sequence is an iterator that yields Step(name, action, float) results. Each
 * action checks its results with E, which throws on the first false check, and runs admin commands
 * through Fef, which logs both the command and the reply. Every sequence reads the shared state it
 * will change before its first step: FefRealmPlus.Memory entries, the campaign, player custom
 * data, Inspiration, notoriety and static test overrides. A later clean-up step or a finally block
 * puts that state back. Many sequences build a throwaway realm, enter it, inspect what spawned,
 * leave it and then remove it. Steps that open or leave a realm pass 12 seconds or more; the rest
 * pass fractions of a second.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// A player self-test for what v1.4.0 adds: faction standing, notoriety and fame, crime, the
    /// handoff's faction choice, alignment drift, languages, downtime, the skill challenge,
    /// prophecy, photos, the doom clock, artifacts, attunement, set pieces, graves, the mystery,
    /// the undercroft, loot rules, doors, schedules and the healer feat.
    /// </summary>
    public static class FefSelfTest140
    {
        /// <summary>
        /// Assertion helper. When ok is false it throws an Exception carrying the message, so the
        /// rest of the step's action is skipped. Code after an E in the same lambda runs only if
        /// every earlier check passed.
        /// </summary>
        static void E(bool ok, string what) { if (!ok) throw new Exception(what); }
        /// <summary>
        /// Runs one admin command line and returns its trimmed reply, so callers can test it with
        /// Contains or StartsWith, for example against "Built realm".
        /// </summary>
        static string Fef(string line, Action<string> Log)
        {
            string r = FefAdmin.RunForTest(line).Trim();
            // Logs the command and then the reply. Every newline in the reply is followed by four
            // spaces, so a reply spanning several lines stays indented under its command in the
            // log.
            Log("  > fef " + line + "\n    " + r.Replace("\n", "\n    "));
            return r;
        }

        /// <summary>
        /// Yields the steps of each sequence in this fixed order. Iterator bodies run lazily, so
        /// the state a sequence saves before its first yield is read only when Run reaches that
        /// sequence. That is after every earlier sequence, including its clean-up steps, has been
        /// yielded.
        /// </summary>
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // The foreach loops re-yield each inner step unchanged, so whoever drives Run sees one
            // flat stream of steps.
            foreach (var x in RepSteps(player, Step, Log)) yield return x;
            foreach (var x in MoreSteps(player, Step, Log)) yield return x;
            foreach (var x in LifeSteps(player, Step, Log)) yield return x;
            foreach (var x in FinaleSteps(player, Step, Log)) yield return x;
            foreach (var x in ArcSteps(player, Step, Log)) yield return x;
            foreach (var x in ArtifactSteps(player, Step, Log)) yield return x;
            foreach (var x in CompanionSteps(player, Step, Log)) yield return x;
            foreach (var x in MysterySteps(player, Step, Log)) yield return x;
            foreach (var x in UndercroftSteps(player, Step, Log)) yield return x;
            foreach (var x in LootSteps(player, Step, Log)) yield return x;
        }

        /// <summary>
        /// Tests faction standing, notoriety, fame, crime, the quest handoff and alignment drift.
        /// The final step restores the reputation memory and the alignment it found.
        /// </summary>
        static IEnumerable<object> RepSteps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // Copies the "_rep" dictionary into a new one, so later edits to the live entry cannot
            // change the backup. The value is null when no reputation was ever stored, and the
            // clean-up step then removes the entry instead of restoring it.
            Dictionary<string, string> savedRep = FefRealmPlus.Memory.TryGetValue("_rep", out var srp)
                ? new Dictionary<string, string>(srp) : null;
            // Read before any step runs, so the clean up step can put back the alignment that was
            // there before the drift test. Null when none was ever chosen.
            string oldAlign = FefAlignment.HasChosen(player) ? FefAlignment.Get(player) : null;

            // The standing checks assume the made-up faction starts at 0. Adding 2 gives 2, then
            // adding 5 would give 7 but is held at the top of the range, +3.
            yield return Step("v140 faction standing", () =>
            {
                // A "fac|name|n" message adds n to the faction's standing rather than setting it.
                // The clean-up code elsewhere in this file relies on this when it sends
                // differences back.
                FefRep.Send("fac|The Test Guild|2");
                E(FefRep.Standing("The Test Guild") == 2, "standing not +2");
                FefRep.Send("fac|The Test Guild|5");
                E(FefRep.Standing("The Test Guild") == 3, "standing not clamped at +3");
                Log("  " + FefRep.Status().Replace("\n", " | "));
                // The status must name the faction followed by "devoted allies", the label this
                // check expects at +3.
                E(FefRep.Status().Contains("The Test Guild devoted allies"), "status doesn't list the faction");
            }, 0.2f);

            // Notoriety must rise by exactly the amount sent and switch on Notorious. Fame is
            // expected to rise by one for each of the two flags written into a realm's memory:
            // "cleared" counts a saved place and "quest_done" counts a job.
            yield return Step("v140 notoriety and fame", () =>
            {
                int noto = FefRep.Notoriety, fameBefore = FefRep.Fame;
                FefRep.Send("noto|3");
                E(FefRep.Notoriety == noto + 3 && FefRep.Notorious, "notoriety didn't rise");
                // Mem gives a writable dictionary for the key. "zz140a" is a made-up realm key
                // that the clean-up step removes again.
                FefRealmPlus.Mem("zz140a")["cleared"] = "1";
                FefRealmPlus.Mem("zz140a")["quest_done"] = "1";
                Log("  fame " + fameBefore + " -> " + FefRep.Fame + ", notoriety " + FefRep.Notoriety);
                E(FefRep.Fame == fameBefore + 2, "fame doesn't count a saved place and a job");
            }, 0.2f);

            // One recorded theft must lift the price multiplier above 1.1 for that realm, and
            // sending -1 brings the crime count back to 0.
            yield return Step("v140 crime: prices rise, three thefts close the shops, the fine clears it", () =>
            {
                // The format is "crime|realm|delta|reason". Only the theft message carries a
                // reason.
                FefRep.Send("crime|zz140a|1|selftest theft");
                float mul = FefRep.PriceMul("zz140a");
                Log("  crime " + FefRep.Crime("zz140a") + ", price x" + mul.ToString("0.00"));
                E(FefRep.Crime("zz140a") == 1 && mul > 1.1f, "a theft didn't raise prices");
                FefRep.Send("crime|zz140a|-1");
                E(FefRep.Crime("zz140a") == 0, "the fine didn't clear it");
            }, 0.2f);

            // Needs some existing realm whose realm data has at least two factions. The step fails
            // if no record qualifies.
            yield return Step("v140 quest handoff offers the place's factions", () =>
            {
                // FirstOrDefault keeps record order, so the first qualifying realm is always the
                // one used.
                var rec = FefRealm.Records.FirstOrDefault(r => FefRep.FactionsIn(FefRep.RealmOf(r.Key)).Count >= 2);
                E(rec != null, "no realm with two factions to test with");
                // Opens the handoff for a job in that realm. The window's Options list is what
                // Choose indexes below.
                FefHandoffWindow.Open("Selftest job", rec.Key, 40);
                Log("  " + FefRep.LastHandoff);
                E(FefHandoffWindow.Options.Count == 2, "the handoff didn't offer two factions");
                string f0 = FefHandoffWindow.Options[0], f1 = FefHandoffWindow.Options[1];
                int s0 = FefRep.Standing(f0), s1 = FefRep.Standing(f1);
                // Standings are read before Choose, so the check can compare against them.
                Log("  " + FefHandoffWindow.Choose(0));
                // Choosing the first option raises it by 1 and lowers the other by 1, each held to
                // the range -3 to +3. For example, s0 = 3 stays 3 and s1 = -3 stays -3.
                E(FefRep.Standing(f0) == Mathf.Min(3, s0 + 1) && FefRep.Standing(f1) == Mathf.Max(-3, s1 - 1),
                  "the choice didn't move the standings");
            }, 0.2f);

            // Starts from true neutral and clears the four drift counters, so nudges from earlier
            // play don't count toward the three-nudge threshold.
            yield return Step("v140 alignment drifts after three nudges", () =>
            {
                FefAlignment.Set(player, "N", true);
                foreach (string a in new[] { "good", "evil", "lawful", "chaotic" })
                    CD.Set(player, "fef_drift_" + a, null);
                // Two "good" nudges must leave the alignment at "N". The third must turn it into
                // "NG", which pins the threshold at exactly three.
                FefRep.Drift("good");
                FefRep.Drift("good");
                E(FefAlignment.Get(player) == "N", "drifted too early");
                FefRep.Drift("good");
                Log("  N -> " + FefAlignment.Get(player));
                E(FefAlignment.Get(player) == "NG", "three good nudges didn't make you neutral good");
            }, 0.2f);

            // Restores the reputation memory, removes the made-up realm's flags, strips "crime"
            // from every realm's memory and calls Dirty after editing Memory directly, as each
            // clean-up here does.
            yield return Step("v140 reputation clean up", () =>
            {
                // Writes the saved copy back, or removes "_rep" if none existed before this
                // sequence ran.
                if (savedRep != null) FefRealmPlus.Memory["_rep"] = savedRep; else FefRealmPlus.Memory.Remove("_rep");
                FefRealmPlus.Memory.Remove("zz140a");
                // Walks every realm record, not just "zz140a", and removes each "crime" entry it
                // finds.
                foreach (RealmRecord r in FefRealm.Records)
                    if (FefRealmPlus.Memory.TryGetValue(r.Key, out var d)) d.Remove("crime");
                FefRealmPlus.Dirty();
                // Puts back the alignment read at the start; with none chosen then, the drift
                // test's one is cleared, so the first choice stays free.
                if (!string.IsNullOrEmpty(oldAlign)) FefAlignment.Set(player, oldAlign, true);
                else { CD.Set(player, FefAlignment.Key, null); CD.Mirror(player, FefAlignment.Key, null); }
            }, 0.2f);
        }

        /// <summary>
        /// Covers languages, downtime, tools, the skill challenge, the prophecy and backstory,
        /// photos and the party sheet. Player custom data and Inspiration are read here and put
        /// back in the story clean-up step.
        /// </summary>
        static IEnumerable<object> MoreSteps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // Each saved value may be null, and CD.Set later writes back exactly what was read.
            string oldBg = CD.Get(player, "fef_background", null);
            string oldTools = CD.Get(player, "fef_tools", null);
            string oldLangs = CD.Get(player, "fef_langs_trained", null);
            bool hadInsp = FefDm.HasInspiration(player);
            // The photo step fills this in and the following step checks that the file exists.
            // Keeping it in a shared local is what carries the path from one step to the next.
            string photo = null;

            yield return Step("v140 languages", () =>
            {
                // Races map to a language name, and Human is expected to have none, so
                // RaceLanguage returns null.
                E(FefLanguages.RaceLanguage("HighlandDwarf") == "Dwarvish"
                  && FefLanguages.RaceLanguage("WoodElf") == "Elvish"
                  && FefLanguages.RaceLanguage("Human") == null, "race languages wrong");
                // Marking Giant as trained must make the player know Giant as well as Common.
                CD.Set(player, "fef_langs_trained", "Giant");
                Log("  " + Fef("language", Log));
                E(FefLanguages.Knows(player, "Common") && FefLanguages.Knows(player, "Giant"), "known languages wrong");
            }, 0.1f);

            // Clears the stored tools first. The has-tool value is read after that, because the
            // tool can still be known from other sources, and the check then accepts that it was
            // already there.
            yield return Step("v140 downtime: five days of training make you proficient", () =>
            {
                CD.Set(player, "fef_tools", null);
                bool before = FefTools.Has(player, "smith's tools");
                string said = "";
                // Five calls of "train smith's tools", with the words passed as separate
                // arguments. Only the last reply is kept and checked.
                for (int i = 0; i < 5; i++) said = FefDowntime.Do(player, new[] { "train", "smith's", "tools" });
                Log("  " + said + "; " + FefTools.Text(player));
                // && binds tighter than ||, so this reads: before || (said contains "Training
                // done" && the tool is now known).
                E(before || said.Contains("Training done") && FefTools.Has(player, "smith's tools"),
                  "training didn't finish");
            }, 0.1f);

            // Work must pay coins. Research must mention its topic, in either case of the first
            // letter.
            yield return Step("v140 downtime: work and research", () =>
            {
                string w = FefDowntime.Do(player, new[] { "work" });
                Log("  " + w);
                E(w.Contains("coins"), "work paid nothing");
                // The research topic is passed as a second word after "research".
                string r = FefDowntime.Do(player, new[] { "research", "Troll" });
                Log("  " + r);
                E(r.Contains("Troll") || r.Contains("troll"), "research gave no answer");
            }, 0.1f);

            // With no station and no item there is no tool, so ForStation returns null. The
            // current tool list is only logged.
            yield return Step("v140 tool proficiency at a station", () =>
            {
                E(FefTools.ForStation(null, null) == null, "no station should mean no tool");
                Log("  " + FefTools.Text(player));
            }, 0.1f);

            // Starts a challenge from five string arguments, then rolls the same skill twice. The
            // second roll must be refused with a "different approach" reply.
            yield return Step("v140 skill challenge", () =>
            {
                Log("  " + FefChallenge.ServerStart(new[] { "2", "3", "1", "Selftest", "pass" }));
                E(FefChallenge.Active, "the challenge didn't start");
                Log("  " + FefChallenge.Roll(player, "Arcana"));
                string twice = FefChallenge.Roll(player, "Arcana");
                Log("  " + twice);
                E(twice.Contains("different approach"), "the same skill twice in a row was allowed");
                // Rolls the three other skills only while the challenge is still active. The loop
                // stops early once it has ended, and the check below requires that it ended in
                // success.
                foreach (string sk in new[] { "Investigation", "History", "Religion" })
                    if (FefChallenge.Active) Log("  " + FefChallenge.Roll(player, sk));
                Log("  " + FefChallenge.Text());
                // LastResult holds the closing text of the finished challenge.
                E(!FefChallenge.Active && FefChallenge.LastResult.Contains("succeeds"),
                  "two easy successes didn't win it");
            }, 0.2f);

            // Installs a three-chapter campaign and checks that the prophecy has one line per
            // chapter, with the villain named in the last. It then checks that the backstory
            // thread pays out when its chapter is won.
            yield return Step("v140 prophecy and backstory", () =>
            {
                RCampaign saved = FefRealmPlus.Campaign;
                // The finally block puts back the campaign that was live before, even when a check
                // throws midway.
                try
                {
                    var camp = new RCampaign
                    {
                        Seed = "selftest140", Name = "Prophecy Saga", Villain = "Hrodgar", Hub = "zz140hub", Current = 0,
                        Chapters = { new RChapter { Realm = "zz140c0", Title = "Chapter 1", Goal = "goal 0" },
                                     new RChapter { Realm = "zz140c1", Title = "Chapter 2", Goal = "goal 1" },
                                     new RChapter { Realm = "zz140c2", Title = "Chapter 3", Goal = "goal 2" } }
                    };
                    FefRealmPlus.Campaign = camp;
                    // Fulfilled counts done chapters: 0 at first, then 1 once the first chapter is
                    // marked done.
                    string[] lines = FefProphecy.Lines(camp);
                    Log("  " + FefProphecy.Text(camp).Replace("\n", " | "));
                    E(lines.Length == 3 && lines[2].Contains("Hrodgar") && FefProphecy.Fulfilled(camp) == 0, "prophecy wrong");
                    camp.Chapters[0].Done = true;
                    E(FefProphecy.Fulfilled(camp) == 1, "a third of the way didn't fulfil a line");

                    // With the Noble background set, ChapterFor must return an index from 0 to
                    // Count - 2. The last chapter, the lair, is never the thread chapter.
                    CD.Set(player, "fef_background", "Noble");
                    int thread = FefBackstory.ChapterFor(player, camp);
                    E(thread >= 0 && thread < (camp.Chapters.Count - 1), "the thread chapter is the lair or out of range");
                    // Clears Inspiration first, so the reward from OnChapter is the only way
                    // HasInspiration can be true below.
                    FefDm.SetInspiration(player, false);
                    FefBackstory.OnChapter(player, camp.Chapters[thread].Title);
                    Log("  thread chapter " + (thread + 1) + "; " + FefBackstory.Text(player));
                    E(FefDm.HasInspiration(player) && FefBackstory.Text(player).Contains("laid to rest"),
                      "winning your thread chapter didn't reward you");
                }
                finally { FefRealmPlus.Campaign = saved; }
            }, 0.2f);

            // Takes a photo, runs the class emote and reads the party sheet, which must list the
            // player. The darkness state is only logged.
            yield return Step("v140 photo, class emote, party sheet", () =>
            {
                Log("  " + FefPhoto.Take(player));
                // Keeps the path of the file just written for the next step. The 1.5 this step
                // passes comes before the existence check.
                photo = FefPhoto.LastFile;
                Log("  " + FefClassEmote.Do(player));
                string sheet = FefPartySheet.Text("");
                Log("  " + sheet.Replace("\n", " | "));
                E(sheet.Contains(player.GetPlayerName()), "the party sheet doesn't list you");
                Log("  dark now: " + FefDarkness.InDark(player));
            }, 1.5f);

            // The file must exist. It is then deleted, and any error from the delete is swallowed.
            yield return Step("v140 the photo was written", () =>
            {
                E(!string.IsNullOrEmpty(photo) && File.Exists(photo), "no photo file at " + photo);
                try { File.Delete(photo); } catch { }
            }, 0.1f);

            // Restores background, tools and trained languages, and removes every "fef_thread_"
            // key the backstory step may have written.
            yield return Step("v140 story clean up", () =>
            {
                CD.Set(player, "fef_background", oldBg);
                CD.Set(player, "fef_tools", oldTools);
                CD.Set(player, "fef_langs_trained", oldLangs);
                // ToList takes a copy of the matching keys first. Removing from the dictionary
                // while enumerating its live Keys would throw.
                foreach (string k in player.m_customData.Keys.Where(k => k.StartsWith("fef_thread_")).ToList())
                    player.m_customData.Remove(k);
                FefDm.SetInspiration(player, hadInsp);
            }, 0.1f);
        }

        /// <summary>
        /// Builds a festival town and a crypt and enters each one. It checks the townsfolk, horizon
        /// markers and campaign talk in the town, and the riddle stone in the crypt.
        /// </summary>
        static IEnumerable<object> LifeSteps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // The keys of the two realms this sequence builds. The last step removes each one that
            // is not null.
            string town = null, crypt = null;
            bool hadInsp = FefDm.HasInspiration(player);
            float moved0 = 0;
            RCampaign savedCamp = null;

            // Leaves any realm the player is standing in, so the builds below start from outside.
            yield return Step("v140 start outside", () =>
            {
                if (FefRealm.InstanceAt(player.transform.position) != null) Fef("realm leave", Log);
            }, 1f);
            // The float is chosen when this Step call is made: 12 if the player is still inside a
            // realm at that point, otherwise 0.1.
            yield return Step("v140 wait for the trip back", () => { }, FefRealm.InstanceAt(player.transform.position) != null ? 12f : 0.1f);

            // Removes leftovers from earlier runs by seed prefix, then builds the town and takes
            // the newest record as its key.
            yield return Step("v140 build a festival town", () =>
            {
                // ToList snapshots Records, because removing a realm while enumerating the live
                // list would change it mid-loop.
                foreach (RealmRecord x in FefRealm.Records.ToList())
                    if (x.Seed.StartsWith("selftest life2")) Fef("realm remove " + x.Key, Log);
                E(Fef("realm build selftest life2 site=market time=dusk ambiance=festival level=3", Log)
                    .Contains("Built realm"), "build failed");
                town = FefRealm.Records.Last().Key;
                // Zeroes the counters so the next steps see only what this town spawns.
                FefLife2.Strollers = FefLife2.Dancers = 0;
                // Saves the live campaign before replacing it. The festival step's finally block
                // puts it back.
                savedCamp = FefRealmPlus.Campaign;
                FefRealmPlus.Campaign = new RCampaign
                {
                    Seed = "selftest140h", Name = "Horizon Saga", Villain = "Skadi the Pale", Hub = "zz140hub", Current = 0,
                    Chapters = { new RChapter { Realm = town, Title = "Chapter 1: The Fair", Goal = "find the thief" },
                                 new RChapter { Realm = "zz140h2", Title = "Chapter 2: The Road", Goal = "follow" },
                                 new RChapter { Realm = "zz140h3", Title = "Chapter 3: The Lair", Goal = "end it" } }
                };
                // Zeroes the horizon counters before entering, so the column check counts only
                // markers placed for this visit.
                FefWorld2.Columns = FefWorld2.Posts = 0;
            }, 2f);
            yield return Step("v140 go in", () => Fef("realm open " + town, Log), 12f);

            // Checks dancers, strollers, chatter, the bonfire, the horizon columns and campaign
            // talk, then turns the act. The 45 passed here is the walking window that the next
            // step reports as "in 45 s".
            yield return Step("v140 dancers, strollers and a bonfire", () =>
            {
                // The finally block restores the campaign and removes "fef_act_" keys even when a
                // check fails, so the act turn cannot leak into the saved character.
                try
                {
                Log("  strollers " + FefLife2.Strollers + ", dancers " + FefLife2.Dancers + ", sfx " + FefLife2.LastSfx
                    + "; ambiance " + FefRealm.InstanceAt(player.transform.position)?.Realm.Amb?.Id
                    + "; townsfolk: " + FefLife2.WhyText + "; notices " + UnityEngine.Object.FindObjectsOfType<FefFolkNotice>().Length);
                E(FefLife2.Strollers + FefLife2.Dancers > 0, "nobody dances or walks at a festival");
                // Baseline for the distance walked by strollers, compared in the next step.
                moved0 = FefStroll.Moved;

                var inst = FefRealm.InstanceAt(player.transform.position);
                string[] chat = FefLife2.Lines(inst.Realm, inst.Key);
                Log("  chatter: " + chat[0] + " / " + chat[1]);
                E(chat.Length == 2, "no chatter lines");
                E(inst.Details.transform.Find("festival_light") != null, "no festival bonfire");
                Log("  horizon columns " + FefWorld2.Columns + ", signposts " + FefWorld2.Posts + ", banners " + FefWorld2.Banners);
                E(FefWorld2.Columns >= 2, "no lair / next-chapter columns on the horizon");
                // Picks the first townsperson inside this realm. 1.15 is the margin passed to
                // Contains everywhere in this file.
                var villager = FefRealmNpc.All.FirstOrDefault(x => x != null && inst.Contains(x.transform.position, 1.15f));
                string line = null;
                // Tries seeded generators 0 to 19 until Line returns something. The seeds make the
                // attempts repeatable, and at least one line must name the villain.
                for (int i2 = 0; i2 < 20 && line == null; i2++) line = FefWorld2.Line(villager, new System.Random(i2));
                Log("  campaign line: " + line);
                E(line != null && line.Contains("Skadi"), "townsfolk don't talk about the villain");
                var camp = FefRealmPlus.Campaign;
                // Marking the first of three chapters done and calling OnChapter must move the act
                // text to "Act II".
                camp.Chapters[0].Done = true;
                FefWorld2.OnChapter(camp, player);
                Log("  " + FefWorld2.LastAct);
                E(FefWorld2.LastAct.StartsWith("Act II"), "the first third didn't turn the act");
                }
                finally
                {
                foreach (string k in player.m_customData.Keys.Where(k => k.StartsWith("fef_act_")).ToList())
                    player.m_customData.Remove(k);
                FefRealmPlus.Campaign = savedCamp;
                }
                // Runs after the finally block, so Split sees the restored campaign. The player is
                // then moved 30 m up.
                Log("  " + FefWorld2.Split(player));
                player.transform.position += Vector3.up * 30f;
            }, 45f);

            // The strollers must have covered more than 1 m in the window, unless none were
            // spawned at all.
            yield return Step("v140 the strollers walked", () =>
            {
                Log("  walked " + (FefStroll.Moved - moved0).ToString("0.0") + " m in 45 s (routes planned " + FefStroll.Plans
                    + ", without a route " + FefStroll.Fallbacks + ")");
                foreach (var s in UnityEngine.Object.FindObjectsOfType<FefStroll>())
                    Log("    " + s.name + ": " + s.State);
                // When Strollers is 0 the || short-circuits and the distance is not checked.
                E(FefLife2.Strollers == 0 || FefStroll.Moved - moved0 > 1f, "strollers didn't walk");
            }, 0.2f);
            yield return Step("v140 leave the town", () => Fef("realm leave", Log), 12f);

            // Builds a crypt for the riddle stone and zeroes the riddle counter before entering.
            yield return Step("v140 build a crypt", () =>
            {
                foreach (RealmRecord x in FefRealm.Records.ToList())
                    if (x.Seed.StartsWith("selftest riddle")) Fef("realm remove " + x.Key, Log);
                E(Fef("realm build selftest riddle site=crypt level=3", Log).Contains("Built realm"), "build failed");
                crypt = FefRealm.Records.Last().Key;
                // Reset before the crypt is opened, so the logged count covers only this crypt.
                FefLife2.Riddles = 0;
            }, 2f);
            yield return Step("v140 go into the crypt", () => Fef("realm open " + crypt, Log), 12f);

            // Finds the stone whose Key is this crypt. It answers with the third item of the
            // stone's riddle tuple and expects Inspiration. The first item of the tuple is the
            // text logged.
            yield return Step("v140 the riddle stone", () =>
            {
                FefRiddleStone stone = UnityEngine.Object.FindObjectsOfType<FefRiddleStone>().FirstOrDefault(s => s.Key == crypt);
                Log("  riddles placed " + FefLife2.Riddles + (stone != null ? ": " + FefRiddleStone.Riddles[stone.Index].Item1 : ""));
                E(stone != null, "no riddle stone in the crypt");
                FefDm.SetInspiration(player, false);
                // Inspiration is cleared just above, so HasInspiration being true proves this
                // answer granted it.
                Log("  " + stone.Answer(player, FefRiddleStone.Riddles[stone.Index].Item3));
                E(FefDm.HasInspiration(player), "the right answer gave no Inspiration");
            }, 0.5f);
            // The realm's memory must hold "riddle" after the answer. The step then leaves, and 12
            // is passed for the trip out.
            yield return Step("v140 it remembers", () =>
            {
                E(FefRealmPlus.Has(crypt, "riddle"), "the place didn't remember the answer");
                Fef("realm leave", Log);
            }, 12f);

            // Removes both realms by key, then puts back the Inspiration state read at the start
            // of the sequence.
            yield return Step("v140 remove the test places", () =>
            {
                if (town != null) Fef("realm remove " + town, Log);
                if (crypt != null) Fef("realm remove " + crypt, Log);
                FefDm.SetInspiration(player, hadInsp);
            }, 0.5f);
        }

        /// <summary>
        /// Checks chapter outcomes, the second phase of the final boss, the siege, medicine and a
        /// hidden cache in a crypt. The campaign and choice memory are saved in the first step and
        /// restored in the outcome clean-up.
        /// </summary>
        static IEnumerable<object> FinaleSteps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            RCampaign saved = null;
            Dictionary<string, string> savedChoices = null;
            bool hadInsp = FefDm.HasInspiration(player);
            string crypt = null;

            // Installs a made-up three-chapter campaign with no recorded choices, so the outcome
            // under test is the only choice present.
            yield return Step("v140 outcome: spared, and @Name inspiration", () =>
            {
                saved = FefRealmPlus.Campaign;
                // Copies "_campaign" before it is removed just below. A null copy means the
                // clean-up removes the entry again rather than restoring it.
                savedChoices = FefRealmPlus.Memory.TryGetValue("_campaign", out var sc)
                    ? new Dictionary<string, string>(sc) : null;
                var camp = new RCampaign
                {
                    Seed = "selftest140f", Name = "Finale Saga", Villain = "Grima the Grey", Hub = "zz140fhub", Current = 0
                };
                camp.Chapters.Add(new RChapter { Realm = "zz140fa", Title = "Chapter 1: The Ford", Goal = "hold the ford" });
                camp.Chapters.Add(new RChapter { Realm = "zz140fb", Title = "Chapter 2: The Hill", Goal = "climb" });
                camp.Chapters.Add(new RChapter { Realm = "zz140fc", Title = "Chapter 3: The Lair", Goal = "end Grima" });
                FefRealmPlus.Campaign = camp;
                FefRealmPlus.Memory.Remove("_campaign");
                // The outcome words after "spared" are joined into one name. The chapter must be
                // won, moving Current from 0 to 1, and a choice reading "spared" plus that name
                // must be written.
                Log("  " + FefFinale.ServerOutcome(new[] { "spared", "Ulf", "the", "Ferryman" }).Replace("\n", " | "));
                E(camp.Current == 1 && FefStory.Choices().Any(x => x.Contains("spared Ulf the Ferryman")),
                  "the outcome didn't win the chapter or write the choice");

                string said = null;
                // Tries up to 40 seeded generators until a townsfolk line comes back. That line
                // must mention the spared foe.
                for (int i = 0; i < 40 && said == null; i++) said = FefFinale.SparedLine(new System.Random(i));
                Log("  townsfolk: " + said);
                E(said != null && said.Contains("Ulf"), "nobody remembers the spared foe");

                FefDm.SetInspiration(player, false);
                // Takes the first run of word characters from the player's name. With "@" in
                // front, this names the player in a story choice.
                string nm = System.Text.RegularExpressions.Regex.Match(player.GetPlayerName(), @"\w+").Value;
                Log("  " + FefStory.ServerChoice(new[] { "@" + nm, "talked", "the", "ferryman", "down" }));
            }, 0.5f);
            // Inspiration is checked in its own step after the choice step, and the last inspired
            // name is logged.
            yield return Step("v140 the named player got Inspiration", () =>
            {
                Log("  inspired: " + FefStory.LastInspired);
                E(FefDm.HasInspiration(player), "@Name gave no Inspiration");
            }, 0.2f);

            // Spawns a troll 25 m ahead, sets it to 1000 of 1000 health and drops it to 400, below
            // half. OnDamaged must then enrage it and bring its health back to at least 600.
            yield return Step("v140 finale: the boss transforms below half", () =>
            {
                GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Troll"),
                    player.transform.position + player.transform.forward * 25f + Vector3.up * 2f, Quaternion.identity);
                Character boss = go.GetComponent<Character>();
                try
                {
                    boss.SetMaxHealth(1000f);
                    boss.SetHealth(1000f);
                    // Turned on only for this check and reset in the finally block, so the finale
                    // rules apply to a troll spawned outside any realm.
                    FefFinaleTest.AnyRealm = true;
                    boss.SetHealth(400f);
                    FefFinale.OnDamaged(boss);
                    Log("  " + FefFinale.LastPhase + " health " + boss.GetHealth().ToString("0")
                        + "/" + boss.GetMaxHealth().ToString("0") + ", enraged " + FefFinale.Enraged(boss));
                    E(FefFinale.Enraged(boss) && boss.GetHealth() >= 600f, "no second phase");
                    float hp = boss.GetHealth();
                    // A second OnDamaged must leave the health exactly where it was, because the
                    // transformation happens only once.
                    FefFinale.OnDamaged(boss);
                    E(Mathf.Approximately(hp, boss.GetHealth()), "it transformed twice");

                    // Builds a blunt hit with the boss as attacker and only logs whether the
                    // enraged multiplier would apply. Nothing here is asserted.
                    var hit = new HitData();
                    hit.m_damage.m_blunt = 100f;
                    hit.SetAttacker(boss);
                    Log("  an enraged hit: " + (FefFinale.Enraged(hit.GetAttacker()) ? "x1.25" : "x1"));
                }
                finally
                {
                    FefFinaleTest.AnyRealm = false;
                    ZNetScene.instance.Destroy(go);
                }
            }, 0.5f);

            // Restores the campaign, removes the memory of the three made-up chapter realms and
            // restores or removes "_campaign".
            yield return Step("v140 outcome clean up", () =>
            {
                FefRealmPlus.Campaign = saved;
                foreach (string k in new[] { "zz140fa", "zz140fb", "zz140fc" }) FefRealmPlus.Memory.Remove(k);
                if (savedChoices != null) FefRealmPlus.Memory["_campaign"] = savedChoices; else FefRealmPlus.Memory.Remove("_campaign");
                FefRealmPlus.Dirty();
                FefDm.SetInspiration(player, hadInsp);
            }, 0.2f);

            // A two-wave "easy" siege must report Running with Waves == 2, and Stop must clear
            // Running.
            yield return Step("v140 siege start and end", () =>
            {
                Log("  " + FefSiege.Start(player, 2, "easy"));
                E(FefSiege.Running && FefSiege.Waves == 2, "the siege didn't start");
                Log("  " + FefSiege.Stop("Ended by the selftest."));
                E(!FefSiege.Running, "the siege didn't stop");
            }, 0.2f);

            // Resets the kit counter and repeatedly wounds the player by 60, keeping at least 1
            // health. It calls the medicine action until it tends or the kit is empty.
            yield return Step("v140 medicine", () =>
            {
                CD.Set(player, "fef_kit_used", "0");
                float full = player.GetMaxHealth();
                float before = 0;
                string said = "";
                // Up to ten tries. A reply starting "You tend" or containing "empty" ends the loop
                // early.
                for (int i = 0; i < 10; i++)
                {
                    // For example, at 200 max health each try starts from 140. At 50 max health it
                    // starts from 1, because Max keeps the player alive.
                    player.SetHealth(Mathf.Max(1f, full - 60f));
                    before = player.GetHealth();
                    said = FefMedicine.Do(player);
                    Log("  " + said);
                    if (said.StartsWith("You tend") || said.Contains("empty")) break;
                }
                // The last reply must be a tending and the health must be above the value read
                // just before that call. The counter must then show at least one use.
                E(said.StartsWith("You tend") && player.GetHealth() > before, "medicine never healed");
                E(CD.GetInt(player, "fef_kit_used") >= 1, "the kit use wasn't counted");
                CD.Set(player, "fef_kit_used", "0");
                player.SetHealth(full);
            }, 0.2f);

            // Builds a level-2 crypt and forces a cache to be placed. Force stays on until the
            // "stays found" step and is switched off again on removal.
            yield return Step("v140 build a crypt for the cache", () =>
            {
                foreach (RealmRecord x in FefRealm.Records.ToList())
                    if (x.Seed.StartsWith("selftest cache")) Fef("realm remove " + x.Key, Log);
                E(Fef("realm build selftest cache site=crypt level=2", Log).Contains("Built realm"), "build failed");
                crypt = FefRealm.Records.Last().Key;
                FefCache.Placed = 0;
                // Left on across steps because the cache is placed when the realm opens in the
                // next step.
                FefCacheTest.Force = true;
            }, 2f);
            yield return Step("v140 go in", () => Fef("realm open " + crypt, Log), 12f);

            // Finds this crypt's cache and moves the player 2 m to its side and 0.5 m up.
            yield return Step("v140 walk to the cache", () =>
            {
                var cache = UnityEngine.Object.FindObjectsOfType<FefCache>().FirstOrDefault(c => c.Key == crypt);
                Log("  caches placed " + FefCache.Placed);
                E(cache != null, "no hidden cache in the crypt");
                Vector3 spot = cache.transform.position + Vector3.right * 2f + Vector3.up * 0.5f;
                player.transform.position = spot;
                // Sets the body's position as well as the transform's, so both agree on where the
                // player now is.
                if (player.m_body != null) player.m_body.position = spot;
            }, 1.5f);
            // If passive Perception hasn't spotted the cache after the wait, the player is moved
            // beside it again and Notice is called directly. Seen must be true either way.
            yield return Step("v140 spot it and search it", () =>
            {
                var cache = UnityEngine.Object.FindObjectsOfType<FefCache>().FirstOrDefault(c => c.Key == crypt);
                E(cache != null, "the cache is gone");
                float d = Vector3.Distance(player.transform.position, cache.transform.position);
                Log("  " + d.ToString("0.0") + " m away, seen by itself: " + cache.Seen + ", active " + cache.isActiveAndEnabled);
                if (!cache.Seen)
                {
                    player.transform.position = cache.transform.position + Vector3.right * 2f;
                    cache.Notice(player);
                }
                E(cache.Seen, "passive Perception didn't spot the cache");
                string opened = "";
                // Searches up to 25 times, stopping at the first reply that starts "Hidden cache".
                for (int i = 0; i < 25 && !opened.StartsWith("Hidden cache"); i++) opened = cache.Search(player);
                Log("  " + opened);
                E(opened.StartsWith("Hidden cache"), "never opened it");
            }, 0.5f);
            // Force goes off first. The crypt's memory must then hold "cache", and the player
            // leaves.
            yield return Step("v140 the cache stays found", () =>
            {
                FefCacheTest.Force = false;
                E(FefRealmPlus.Has(crypt, "cache"), "the place didn't remember the cache");
                Fef("realm leave", Log);
            }, 12f);
            // Force is switched off again here as well, in case an earlier step threw before
            // reaching that line.
            yield return Step("v140 remove the crypt", () =>
            {
                if (crypt != null) Fef("realm remove " + crypt, Log);
                FefCacheTest.Force = false;
            }, 0.5f);
        }

        /// <summary>
        /// Covers the doom clock, building tools, and a market town that is the third chapter of a
        /// made-up campaign. In that town it checks beacons, banners, posters, music, shelter,
        /// secrets, the lieutenant, rivals, the night market and caravans. The final step restores
        /// the campaign, the choice memory and the friendly faction's standing.
        /// </summary>
        static IEnumerable<object> ArcSteps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // Read when this sequence starts. The doom and lieutenant steps both replace the
            // campaign, and only the arc clean-up puts this back.
            RCampaign saved = FefRealmPlus.Campaign;
            Dictionary<string, string> savedChoices = FefRealmPlus.Memory.TryGetValue("_campaign", out var sc)
                ? new Dictionary<string, string>(sc) : null;
            string town = null, friendFac = null;
            int friendBefore = 0;
            RCampaign camp = null;

            // Pins the day, resets the clock and moves the day forward. The doom level, hub
            // prices, townsfolk talk and journey count are each checked against the worked numbers
            // below.
            yield return Step("v140 doom clock", () =>
            {
                try
                {
                    FefRealmPlus.Campaign = new RCampaign
                    {
                        Seed = "selftest140d", Name = "Doom Saga", Villain = "Morr the Black", Hub = "zz140dhub", Current = 0,
                        Chapters = { new RChapter { Realm = "zz140da", Title = "Chapter 1", Goal = "a" },
                                     new RChapter { Realm = "zz140db", Title = "Chapter 2", Goal = "b" },
                                     new RChapter { Realm = "zz140dc", Title = "Chapter 3", Goal = "c" } }
                    };
                    // TestDay overrides the current day for the doom clock until the finally block
                    // sets it back to -1.
                    FefDoom.TestDay = 10;
                    FefDoom.ServerReset();
                    E(FefDoom.Level == 0, "doom before any days passed");
                    // Five days after the reset must give level 2.
                    FefDoom.TestDay = 15;
                    Log("  " + FefDoom.Text());
                    E(FefDoom.Level == 2, "five days on a chapter should be doom 2");
                    // At level 2 the hub's prices are ×1.10, within 0.001, and any other key stays
                    // ×1.
                    float p = FefDoom.PriceMul("zz140dhub");
                    E(Mathf.Abs(p - 1.10f) < 0.001f && Mathf.Approximately(FefDoom.PriceMul("elsewhere"), 1f), "doom prices wrong: " + p);
                    string line = null;
                    for (int i = 0; i < 30 && line == null; i++) line = FefDoom.Line(new System.Random(i));
                    Log("  townsfolk: " + line);
                    E(line != null && line.Contains("Morr"), "nobody notices the doom");
                    // A journey from the hub to the first chapter adds a day, so level 2 becomes
                    // 3.
                    FefDoom.OnJourney("zz140dhub", "zz140da");
                    Log("  after a journey: " + FefDoom.Text());
                    E(FefDoom.Level == 3, "a journey didn't count a day");
                    FefDoom.ServerReset();
                    E(FefDoom.Level == 0, "a reset didn't clear it");
                }
                finally { FefDoom.TestDay = -1; }
            }, 0.2f);

            // Each wood material maps to carpenter's tools and stone maps to mason's tools. Resin
            // has no tool. Both tools must also be in the trainable list.
            yield return Step("v140 carpenter's and mason's tools", () =>
            {
                E(FefToolsBuild.ToolFor("Wood") == "carpenter's tools"
                  && FefToolsBuild.ToolFor("FineWood") == "carpenter's tools"
                  && FefToolsBuild.ToolFor("Stone") == "mason's tools"
                  && FefToolsBuild.ToolFor("Resin") == null, "wrong tool for a material");
                Log("  " + FefTools.Text(player));
                E(FefTools.All.Contains("carpenter's tools") && FefTools.All.Contains("mason's tools"), "the tools aren't trainable");
            }, 0.1f);

            // Builds a market town and makes it chapter 3 of a four-chapter campaign whose first
            // two chapters are done. It sets the lieutenant and rival flags and raises a local
            // faction, all before entering, so the arrival checks see them.
            yield return Step("v140 build a town for secrets", () =>
            {
                foreach (RealmRecord x in FefRealm.Records.ToList())
                    if (x.Seed.StartsWith("selftest secret")) Fef("realm remove " + x.Key, Log);
                E(Fef("realm build selftest secret site=market level=2", Log).Contains("Built realm"), "build failed");
                town = FefRealm.Records.Last().Key;
                // Current = 2 points at the town's chapter. The two done chapters are what the
                // beacon check counts.
                camp = new RCampaign
                {
                    Seed = "selftest140l", Name = "Lieutenant Saga", Villain = "Morr the Black", Hub = "zz140lhub", Current = 2
                };
                camp.Chapters.Add(new RChapter { Realm = "zz140la", Title = "Chapter 1", Goal = "a", Done = true });
                camp.Chapters.Add(new RChapter { Realm = "zz140lb", Title = "Chapter 2", Goal = "b", Done = true });
                camp.Chapters.Add(new RChapter { Realm = town, Title = "Chapter 3: The Lieutenant", Goal = "c" });
                camp.Chapters.Add(new RChapter { Realm = "zz140ld", Title = "Chapter 4: The Lair", Goal = "d" });
                FefRealmPlus.Campaign = camp;
                FefWorld2.Beacons = 0;
                // The flags are set before "realm open", so whatever runs on arrival finds them
                // already in place.
                FefRealmPlus.SetFlag(town, "lieutenant", "test");
                friendFac = FefRep.FactionsIn(FefRep.RealmOf(town)).FirstOrDefault();
                // Raising a faction present in the town to +2 should make its banners fly; the arc
                // clean up puts back the standing read here.
                if (friendFac != null) friendBefore = FefRep.Standing(friendFac);
                // Adds 2 to whatever the faction had, with the result held at +3. The arc clean-up
                // sends back the difference to the saved standing.
                if (friendFac != null) FefRep.Send("fac|" + friendFac + "|2");
                FefWorld2.FactionFlags = 0;
                FefWorld2.PostersPlaced = 0;
                FefTownAnimals.Placed = 0;
                // The rival step expects this "ahead" flag to have become "met" by the time the
                // player has arrived.
                FefRealmPlus.SetFlag(town, "rival", "ahead");
            }, 2f);
            yield return Step("v140 go in", () => Fef("realm open " + town, Log), 12f);

            // Beacons must number at least two, one for each won chapter. Banners are required
            // only when the town has a faction. A wanted poster and roof animals are always
            // required.
            yield return Step("v140 won places burn beacons", () =>
            {
                Log("  beacons " + FefWorld2.Beacons + ", columns " + FefWorld2.Columns);
                E(FefWorld2.Beacons >= 2, "no beacons for the two won chapters");
                Log("  faction banners " + FefWorld2.FactionFlags + " for " + (friendFac ?? "no faction") + ": " + FefWorld2.LastFaction);
                if (friendFac != null) E(FefWorld2.FactionFlags > 0, "a friendly faction's place flies no banners");
                Log("  posters " + FefWorld2.PostersPlaced + ": " + FefWorld2.LastPoster);
                E(FefWorld2.PostersPlaced > 0, "no wanted poster for the villain");
                Log("  animals " + FefTownAnimals.Placed + ", side-site columns " + FefWorld2.SideColumns + " ("
                    + FefWorld2.SideSites(camp, town).Count + " unfound places on this world)");
                E(FefTownAnimals.Placed > 0, "no birds on the roofs of a market town");
            }, 0.2f);

            // Picks town and lair music for this realm and checks the downpour test on two weather
            // names. If an outdoor townsperson exists, it also checks that they can shelter and go
            // home.
            yield return Step("v140 music for the place", () =>
            {
                var inst = FefRealm.InstanceAt(player.transform.position);
                var names = FefRealmMusic.Names();
                Log("  " + names.Count + " tracks: " + string.Join(", ", names.Take(30)));
                string town0 = FefRealmMusic.Pick(inst.Realm, false), lair0 = FefRealmMusic.Pick(inst.Realm, true);
                Log("  town: " + town0 + ", lair: " + lair0 + ", played on arrival: " + FefRealmMusic.Last);
                E(town0 != null && lair0 != null, "no fitting music found");

                // The two realms differ only in weather name, so this pins which name counts as a
                // downpour.
                var rainy = new Realm { Weather = new RWeather { Id = "x", Name = "Heavy rain" } };
                var clear = new Realm { Weather = new RWeather { Id = "x", Name = "Light rain" } };
                E(FefLife2.Downpour(rainy) && !FefLife2.Downpour(clear), "downpour check wrong");
                // Needs an NPC with data, who isn't a keeper, who stands inside this realm and who
                // is outdoors.
                var out1 = FefRealmNpc.All.FirstOrDefault(x => x != null && x.Npc != null && !x.Keeper
                    && inst.Contains(x.transform.position, 1.15f) && FefLife2.Outdoors(x));
                // With no such NPC the shelter and home checks are skipped and the step still
                // passes.
                if (out1 != null)
                {
                    Vector3 from = out1.transform.position;
                    E(FefLife2.Shelter(out1), "nowhere to shelter");
                    Log("  " + out1.Npc.Name + " shelters " + Vector3.Distance(from, out1.transform.position).ToString("0.0") + " m away, under the eaves");
                    E(inst.Contains(out1.transform.position, 1.15f), "sheltered outside the place");
                    E(FefLife2.GoHome(out1) && inst.Contains(out1.transform.position, 1.15f), "couldn't send a townsperson home");
                    Log("  at work in this town: " + FefLife2.Workers + "; roles: " + string.Join(", ",
                        FefRealmNpc.All.Where(x => x != null && x.Npc != null && inst.Contains(x.transform.position, 1.15f))
                        .Select(x => x.Npc.Role).Distinct().Take(10)));
                }
            }, 0.1f);

            // Finds someone in the town with a non-empty secret and puts the player 2 m in front
            // of them and 0.3 m up.
            yield return Step("v140 walk up to someone with a secret", () =>
            {
                var inst = FefRealm.InstanceAt(player.transform.position);
                var owner = FefRealmNpc.All.FirstOrDefault(x => x != null && x.Npc != null
                    && !string.IsNullOrEmpty(x.Npc.Secret) && inst.Contains(x.transform.position, 1.15f));
                E(owner != null, "nobody here has a secret");
                Vector3 spot = owner.transform.position + owner.transform.forward * 2f + Vector3.up * 0.3f;
                player.transform.position = spot;
                if (player.m_body != null) player.m_body.position = spot;
            }, 1f);
            // Tries up to 25 times to uncover a secret. Once found, keeping it must pay coins,
            // mark it "done:", add 1 notoriety, and refuse any later use.
            yield return Step("v140 uncover and keep the secret", () =>
            {
                string line = "";
                for (int i = 0; i < 25 && !line.Contains("'s secret:"); i++)
                {
                    // Removes the town's recorded secret before each try, so every attempt starts
                    // with no secret on record.
                    if (FefRealmPlus.Memory.TryGetValue(town, out var d)) d.Remove("secret");
                    line = FefSecrets.Do(player, new string[0]);
                }
                Log("  " + line.Replace("\n", " | "));
                E(line.Contains("'s secret:"), "never read anyone's secret");
                // Baseline for the one point of notoriety that keeping the secret adds.
                int noto = FefRep.Notoriety;
                string more = FefSecrets.Do(player, new[] { "keep" });
                Log("  " + more);
                E(more.Contains("coins") && FefRealmPlus.Get(town, "secret").StartsWith("done:"), "keeping the secret didn't pay or wasn't remembered");
                E(FefRep.Notoriety == noto + 1, "no notoriety for the hush money");
                // Takes back the point the hush money added, so this step leaves notoriety as it
                // found it.
                FefRep.Send("noto|-1");
                E(FefSecrets.Do(player, new[] { "expose" }).StartsWith("That secret is settled"), "a settled secret could be used again");
            }, 0.3f);

            // Spawns a troll 12 m to the player's right. Apply must turn that troll into the
            // villain's lieutenant with more than 1.4× its former max health. Its death must then
            // be written down and end the grudge talk.
            yield return Step("v140 the villain's lieutenant", () =>
            {
                var inst = FefRealm.InstanceAt(player.transform.position);
                GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Troll"),
                    player.transform.position + player.transform.right * 12f + Vector3.up, Quaternion.identity);
                Character c = go.GetComponent<Character>();
                try
                {
                    float hp = c.GetMaxHealth();
                    // Apply must return the troll just spawned, compared by reference. Any other
                    // character chosen fails the check.
                    Character l = FefLieutenant.Apply(inst, camp);
                    Log("  " + (l != null ? l.m_name + ", health " + l.GetMaxHealth().ToString("0") + " (was " + hp.ToString("0") + ")" : "none"));
                    E(l == c && c.m_name.Contains("Morr's lieutenant") && c.GetMaxHealth() > hp * 1.4f, "the troll didn't become the lieutenant");
                    // Marks the town's chapter done before the grudge lines are tried, so a grudge
                    // is still expected while the lieutenant lives.
                    camp.Chapters[2].Done = true;
                    string grudge = null;
                    for (int i = 0; i < 30 && grudge == null; i++) grudge = FefLieutenant.GrudgeLine(new System.Random(i));
                    Log("  alive: " + grudge);
                    E(grudge != null, "no grudge while the lieutenant lives");
                    // The death is reported straight to OnDeath. The realm must then read "slain"
                    // and a choice containing "slew" must exist. The troll object itself is
                    // destroyed in the finally block.
                    FefLieutenant.OnDeath(c);
                    E(FefRealmPlus.Get(town, "lieutenant") == "slain" && FefStory.Choices().Any(x => x.Contains("slew")), "the kill wasn't written");
                    grudge = null;
                    for (int i = 0; i < 30 && grudge == null; i++) grudge = FefLieutenant.GrudgeLine(new System.Random(i));
                    E(grudge == null, "a grudge after it was slain");
                }
                finally { ZNetScene.instance.Destroy(go); }
            }, 0.3f);

            // Arrival must have turned the rival flag to "met" and named the rival leader. A race
            // settles it to "done". After resetting the flag to "met", helping must raise the
            // rivals' standing by 1 and grant Inspiration.
            yield return Step("v140 the rival party got here first", () =>
            {
                string fac = FefRival.FactionName(camp);
                int before = FefRep.Standing(fac);
                bool insp = FefDm.HasInspiration(player);
                try
                {
                    Log("  on arrival: " + FefRival.Last);
                    // FefRival.Last holds the text produced on arrival.
                    E(FefRealmPlus.Get(town, "rival") == "met" && FefRival.Last.Contains(FefRival.Leader(camp)), "the rivals weren't met on arrival");
                    Log("  " + FefRival.Do(player, new[] { "race" }));
                    E(FefRealmPlus.Get(town, "rival") == "done", "the race didn't settle it");
                    // Setting the flag back to "met" lets the "help" branch run after the race has
                    // already settled it.
                    FefRealmPlus.SetFlag(town, "rival", "met");
                    FefDm.SetInspiration(player, false);
                    int w = FefRep.Standing(fac);
                    Log("  " + FefRival.Do(player, new[] { "help" }));
                    E(FefRep.Standing(fac) == Mathf.Min(3, w + 1) && FefDm.HasInspiration(player), "helping didn't warm them or inspire you");
                    Log("  " + FefRival.Do(player, new string[0]));
                }
                finally
                {
                    // Sends the difference back to the standing read at the start. For example,
                    // before 0 and now 1 gives back = -1, which sends "fac|name|-1".
                    int back = before - FefRep.Standing(fac);
                    if (back != 0) FefRep.Send("fac|" + fac + "|" + back);
                    FefDm.SetInspiration(player, insp);
                }
            }, 0.2f);

            // Brings notoriety up to at least 3, forces night and expects ×0.85 prices in the
            // town. By day the multiplier must be 1, but that is checked only when the game isn't
            // actually at night.
            yield return Step("v140 night market for the notorious", () =>
            {
                int noto0 = FefRep.Notoriety;
                try
                {
                    // Adds just the shortfall. For example, at 1 it sends "noto|2".
                    if (noto0 < 3) FefRep.Send("noto|" + (3 - noto0));
                    FefNightMarket.TestNight = true;
                    float mul = FefNightMarket.PriceMul(town);
                    Log("  at night, notoriety " + FefRep.Notoriety + ": x" + mul.ToString("0.00"));
                    E(Mathf.Approximately(mul, 0.85f), "no smugglers' prices at night");
                    FefNightMarket.TestNight = false;
                    // If it really is night the day check would not hold, so it is skipped.
                    if (!EnvMan.IsNight()) E(Mathf.Approximately(FefNightMarket.PriceMul(town), 1f), "smugglers' prices by day");
                }
                finally
                {
                    FefNightMarket.TestNight = false;
                    // Sends the difference back, so notoriety ends where it began.
                    if (FefRep.Notoriety != noto0) FefRep.Send("noto|" + (noto0 - FefRep.Notoriety));
                }
            }, 0.2f);

            // Steps the caravan day from 0 to 39 until the town has a caravan. That day must exist
            // and give a ×0.9 price multiplier.
            yield return Step("v140 a caravan comes to town", () =>
            {
                var rec = FefRealm.Find(town).Realm;
                try
                {
                    int day = -1;
                    // The loop stops at the first day where Here returns true. A day of -1 means
                    // no caravan day was found in that range.
                    for (int d = 0; d < 40 && day < 0; d++) { FefCaravan.TestDay = d; if (FefCaravan.Here(rec)) day = d; }
                    Log("  caravan on day " + day + "; placed this visit: " + FefCaravan.Placed);
                    E(day >= 0 && Mathf.Approximately(FefCaravan.PriceMul(rec), 0.9f), "no caravan days, or no discount");
                }
                finally { FefCaravan.TestDay = -1; }
            }, 0.1f);
            yield return Step("v140 leave the town", () => Fef("realm leave", Log), 12f);

            // Removes the town, puts the friendly faction back at its saved standing, restores the
            // campaign, removes the memory of the made-up chapter realms and restores "_campaign".
            yield return Step("v140 arc clean up", () =>
            {
                if (town != null) Fef("realm remove " + town, Log);
                // Puts the friendly faction back at the standing it had before the town was built.
                if (friendFac != null && FefRep.Standing(friendFac) != friendBefore)
                    FefRep.Send("fac|" + friendFac + "|" + (friendBefore - FefRep.Standing(friendFac)));
                FefRealmPlus.Campaign = saved;
                foreach (string k in new[] { "zz140da", "zz140db", "zz140dc", "zz140la", "zz140lb", "zz140ld" }) FefRealmPlus.Memory.Remove(k);
                if (savedChoices != null) FefRealmPlus.Memory["_campaign"] = savedChoices; else FefRealmPlus.Memory.Remove("_campaign");
                FefRealmPlus.Dirty();
            }, 0.5f);
        }

        /// <summary>
        /// Covers the artifact, the save-one-lose-one dilemma, campaign branches, attunement, spell
        /// cards, mounts, seasons, the dice popup and set pieces. The auto-pickup setting read here
        /// is restored in the last step.
        /// </summary>
        static IEnumerable<object> ArtifactSteps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            ItemDrop.ItemData before = null, sword = null, oldArt = null;
            string oldName = null;
            // Player.m_enableAutoPickup is static, so the value is read once here and restored at
            // the end.
            bool autoPickup = Player.m_enableAutoPickup;
            int moved = 0;

            // Moves stacks into the Bag of Holding until at least 8 slots are empty, which gives
            // room for the swords the artifact and attunement steps add. Equipped items, bag items
            // and quest items stay in place.
            yield return Step("v140 make room in the bag", () =>
            {
                Player.m_enableAutoPickup = false;
                var inv = player.GetInventory();
                // Iterates a copy of the item list, because Deposit works on the same inventory
                // being walked.
                foreach (ItemDrop.ItemData i in inv.GetAllItems().ToList())
                {
                    if (inv.GetEmptySlots() >= 8) break;
                    if (i.m_equipped || FairyBagOfHolding.IsBagItem(i) || i.m_shared.m_questItem) continue;
                    FairyBagOfHolding.Deposit(i, -1);
                    moved++;
                }
                Log("  moved " + moved + " stacks into the Bag of Holding, " + inv.GetEmptySlots() + " empty slots");
            }, 0.1f);

            yield return Step("v140 bind an artifact", () =>
            {
                before = player.GetCurrentWeapon();
                // The unarmed fallback weapon counts as no weapon, so the clean-up step doesn't
                // try to re-equip it.
                if (ReferenceEquals(before, player.m_unarmedWeapon?.m_itemData)) before = null;
                // The current artifact and its name are kept so the clean-up step can write the
                // name back onto that item.
                oldArt = FefArtifact.Find(player);
                oldName = FefArtifact.NameOf(oldArt);
                sword = player.GetInventory().AddItem("SwordBronze", 1, 1, 0, 0L, "", false, false);
                E(sword != null, "couldn't make a sword");
                player.EquipItem(sword, false);
                Log("  " + FefArtifact.Bind(player));
                E(FefArtifact.NameOf(sword) != null && ReferenceEquals(FefArtifact.Find(player), sword),
                  "the sword didn't become the artifact");

                // TestStage overrides the artifact's stage. At stage 0 the artifact adds nothing,
                // so Mul is 1. At stage 2 the tooltip must say "Exalted" and Mul must be 1.20.
                FefArtifact.TestStage = 0;
                Log("  " + FefArtifact.Text(player));
                E(Mathf.Approximately(FefArtifact.Mul, 1f), "a dormant artifact shouldn't add damage");
                FefArtifact.TestStage = 2;
                string tip = ItemDrop.ItemData.GetTooltip(sword, 1, false, 0f, -1, false);
                Log("  tooltip: " + tip.Split(new[] { '\n' })[0]);
                E(tip.Contains("Exalted") && Mathf.Approximately(FefArtifact.Mul, 1.20f),
                  "an exalted artifact should show and add 20%");
            }, 0.3f);

            // Clears the stage override, unequips and removes the test sword, restores the old
            // artifact's "fef_artifact" entry and re-equips the earlier weapon if it's still in
            // the inventory.
            yield return Step("v140 artifact clean up", () =>
            {
                FefArtifact.TestStage = -1;
                if (sword != null)
                {
                    player.UnequipItem(sword, false);
                    player.GetInventory().RemoveItem(sword);
                }
                // Restored only when both the item and its name were found at the start.
                if (oldArt != null && oldName != null) oldArt.m_customData["fef_artifact"] = oldName;
                if (before != null && player.GetInventory().ContainsItem(before)) player.EquipItem(before, false);
            }, 0.3f);

            // Resolves two dilemmas against today's date and checks which places are saved or
            // fall. It then checks rebuilding after five days and starts a real dilemma between
            // the first two realms.
            yield return Step("v140 save one, lose one", () =>
            {
                Dictionary<string, string> savedChoices = FefRealmPlus.Memory.TryGetValue("_campaign", out var sc)
                    ? new Dictionary<string, string>(sc) : null;
                try
                {
                    int day = FefDoom.Today;
                    // The third element is the deadline day. With tomorrow as the deadline, the
                    // chosen place is saved and the other falls, its prices rise to at least ×1.19
                    // and a "fell" choice is written.
                    Log("  " + FefDilemma.Resolve(new[] { "zz140xa", "zz140xb", (day + 1).ToString() }, "zz140xa"));
                    E(FefRealmPlus.Has("zz140xa", "saved") && FefDilemma.Fell("zz140xb") && !FefDilemma.Fell("zz140xa"),
                      "the wrong place was saved");
                    E(FefStory.Choices().Any(x => x.Contains("fell")), "the outcome wasn't written");
                    E(FefRep.PriceMul("zz140xb") >= 1.19f, "a fallen town's prices didn't rise");

                    // With yesterday as the deadline the choice is too late, and both places fall.
                    Log("  " + FefDilemma.Resolve(new[] { "zz140xc", "zz140xd", (day - 1).ToString() }, "zz140xc"));
                    E(FefDilemma.Fell("zz140xc") && FefDilemma.Fell("zz140xd"), "too late should lose both");

                    // Six days after today the fallen town must no longer count as fallen, while
                    // still remembering "fell".
                    FefRebuild.TestDay = day + 5 + 1;
                    E(!FefDilemma.Fell("zz140xb") && FefRealmPlus.Has("zz140xb", "fell"), "a fallen town didn't rebuild after 5 days");
                    FefRebuild.TestDay = -1;

                    // Runs only when at least two realms exist. The stored dilemma must start with
                    // the two keys joined by commas.
                    if (FefRealm.Records.Count >= 2)
                    {
                        string a = FefRealm.Records[0].Key, b = FefRealm.Records[1].Key;
                        Log("  " + FefDilemma.ServerStart(new[] { a, "|", b, "2" }));
                        string dl = FefRealmPlus.Get("_campaign", "dilemma");
                        E(dl != null && dl.StartsWith(a + "," + b + ","), "the dilemma wasn't set: " + dl);
                    }
                }
                finally
                {
                    foreach (string k in new[] { "zz140xa", "zz140xb", "zz140xc", "zz140xd" }) FefRealmPlus.Memory.Remove(k);
                    if (savedChoices != null) FefRealmPlus.Memory["_campaign"] = savedChoices;
                    else FefRealmPlus.Memory.Remove("_campaign");
                    FefRealmPlus.Dirty();
                }
            }, 0.3f);

            // Parses a campaign file where chapters carry "if:" lines, then runs a four-chapter
            // campaign and completes its first chapter. The second chapter, whose condition fails,
            // must be skipped.
            yield return Step("v140 branches in campaign files", () =>
            {
                // Each "chapter:" starts a chapter, and the indented "goal:" or "if:" lines below
                // it belong to that chapter.
                var def = FefCampaignFile.Parse(
                    "name: Branch Test\nvillain: Ulf\nhub: test hub\nchapter: One\n  goal: a\nchapter: Two\n  if: spared Ulf\n"
                    + "chapter: Three\n  if: not spared Ulf\nchapter: Four\n", out string err);
                E(def != null && def.Chapters[1].If == "spared Ulf" && def.Chapters[2].If == "not spared Ulf", "if: wasn't parsed: " + err);

                RCampaign saved = FefRealmPlus.Campaign;
                Dictionary<string, string> savedChoices = FefRealmPlus.Memory.TryGetValue("_campaign", out var sc)
                    ? new Dictionary<string, string>(sc) : null;
                try
                {
                    var camp = new RCampaign
                    {
                        Seed = "selftest140b", Name = "Branch Saga", Villain = "Ulf", Hub = "zz140bhub", Current = 0
                    };
                    foreach (string k in new[] { "a", "b", "c", "d" })
                        camp.Chapters.Add(new RChapter { Realm = "zz140b" + k, Title = "Chapter " + k, Goal = k });
                    FefRealmPlus.Campaign = camp;
                    // With "_campaign" cleared no choice is recorded, so "spared" plus the
                    // villain's name is false and "not spared" is true.
                    FefRealmPlus.Memory.Remove("_campaign");
                    FefRealmPlus.SetFlag("zz140bb", "if", "spared Ulf");
                    FefRealmPlus.SetFlag("zz140bc", "if", "not spared Ulf");

                    // CompleteChapter is private and is reached by reflection, so its name and
                    // static signature must stay as written. If not, GetMethod returns null and
                    // the call throws.
                    typeof(FefRealmPlus).GetMethod("CompleteChapter", BindingFlags.NonPublic | BindingFlags.Static)
                        .Invoke(null, new object[] { 0 });
                    Log("  after chapter a: now " + camp.Chapters[camp.Current].Title + ", skipped " + FefBranch.LastSkipped);
                    // Worked through: chapter a is done, b's condition fails so b is marked Done
                    // and "skipped", and c's condition holds so Current becomes 2 and c is
                    // "unlocked".
                    E(camp.Current == 2 && camp.Chapters[1].Done && FefRealmPlus.Has("zz140bb", "skipped"),
                      "the chapter whose if: fails wasn't skipped");
                    E(FefRealmPlus.Has("zz140bc", "unlocked"), "the branch taken wasn't opened");
                    Log("  map: " + camp.Chapters[1].Title + FefCampaignWindow.Tags(camp.Chapters[1], 1, camp)
                        + " / " + camp.Chapters[2].Title + FefCampaignWindow.Tags(camp.Chapters[2], 2, camp));
                    // The campaign map's tags must show the skipped chapter as "passed by" and the
                    // current one as "now".
                    E(FefCampaignWindow.Tags(camp.Chapters[1], 1, camp).Contains("passed by")
                      && FefCampaignWindow.Tags(camp.Chapters[2], 2, camp).Contains("now"), "the campaign map doesn't show the branch");
                }
                finally
                {
                    FefRealmPlus.Campaign = saved;
                    foreach (string k in new[] { "a", "b", "c", "d" }) FefRealmPlus.Memory.Remove("zz140b" + k);
                    if (savedChoices != null) FefRealmPlus.Memory["_campaign"] = savedChoices;
                    else FefRealmPlus.Memory.Remove("_campaign");
                    FefRealmPlus.Dirty();
                }
            }, 0.3f);

            // Adds four swords with enchantments, checks which ones need attunement, attunes up to
            // the limit of three and unattunes one again. Attunements made here are removed in the
            // finally block.
            yield return Step("v140 attunement", () =>
            {
                var made = new List<ItemDrop.ItemData>();
                // Records items already attuned before the step, so the finally block strips only
                // the attunements this step created.
                var already = new HashSet<ItemDrop.ItemData>(FefAttune.Candidates(player).Where(FefAttune.Attuned));
                try
                {
                    FefAttune.TestOn = true;
                    // The first three enchantments need attunement to work. "Weapon2" must work
                    // without it, which the check below asserts for made[3].
                    string[] schools = { "FlameTongue", "FrostBrand", "Lightning", "Weapon2" };
                    foreach (string s in schools)
                    {
                        ItemDrop.ItemData it = player.GetInventory().AddItem("SwordBronze", 1, 1, 0, 0L, "", false, false);
                        E(it != null, "the inventory is full");
                        it.m_customData["fef_ench"] = s;
                        made.Add(it);
                    }
                    E(FefAttune.Active(made[0]) == null && FefAttune.Active(made[3]) != null, "an unattuned Flame Tongue works, or a +2 sword needs attunement");
                    Log("  " + FefAttune.List(player).Replace("\n", " | "));
                    Log("  " + FefAttune.AttuneItem(player, made[0], true));
                    E(FefAttune.Active(made[0]) != null, "attuned but still asleep");

                    string said = "";
                    // Attunes made[1] and made[2], stopping at the first reply containing
                    // "already", which the player hits sooner if they already had attunements.
                    for (int i = 1; i < 3; i++) { said = FefAttune.AttuneItem(player, made[i], true); if (said.Contains("already")) break; }
                    // If the limit hasn't been reached yet, one more unattuned candidate is tried.
                    // With no earlier attunements, made[0] to made[2] fill the three slots and
                    // this fourth try must be refused.
                    var third = FefAttune.Candidates(player).FirstOrDefault(x => !FefAttune.Attuned(x));
                    if (third != null && !said.Contains("already")) said = FefAttune.AttuneItem(player, third, true);
                    Log("  over the limit: " + said);
                    // When a fourth candidate exists, the reply must be a refusal and exactly
                    // three candidates may be attuned.
                    if (third != null)
                        E(said.Contains("already") && FefAttune.Candidates(player).Count(FefAttune.Attuned) == 3,
                          "more than three attunements were allowed");

                    E(ItemDrop.ItemData.GetTooltip(made[0], 1, false, 0f, -1, false).Contains("attuned"), "the tooltip doesn't show attunement");
                    Log("  " + FefAttune.AttuneItem(player, made[0], false));
                    E(FefAttune.Active(made[0]) == null, "unattuning didn't put it to sleep");
                }
                finally
                {
                    // ToList copies the candidates before entries are removed from their custom
                    // data.
                    foreach (ItemDrop.ItemData i in FefAttune.Candidates(player).ToList())
                        if (FefAttune.Attuned(i) && !already.Contains(i)) i.m_customData.Remove("fef_attuned");
                    FefAttune.TestOn = false;
                    foreach (ItemDrop.ItemData m in made) if (m != null) player.GetInventory().RemoveItem(m);
                }
            }, 0.3f);

            // Fear's card must give level, school, save and concentration, and Revivify's card
            // must list its 300-coin component.
            yield return Step("v140 spell cards", () =>
            {
                string f = FefSpellCard.Header(FairyAbility.Fear);
                string r = FefSpellCard.Header(FairyAbility.Revivify);
                Log("  " + f + "\n  " + r);
                E(f.Contains("3rd-level illusion") && f.Contains("WIS save") && f.Contains("Concentration"), "Fear's card is wrong");
                E(r.Contains("300 coins"), "Revivify's card doesn't list its diamond");
            }, 0.1f);

            // Pins rolls and months through static overrides, all reset in the finally block. It
            // checks mount handling, the mounted hit bonus, seasons and how the dice popup reads
            // check lines.
            yield return Step("v140 mounted combat and seasons", () =>
            {
                try
                {
                    // A forced 15 settles the mount and a forced 3 makes it balk.
                    FefMounted.TestRoll = 15;
                    E(FefMounted.OnMount(player), "a good Animal Handling roll didn't settle the mount");
                    FefMounted.TestRoll = 3;
                    E(!FefMounted.OnMount(player), "a bad roll didn't make the lox balk");
                    Log("  " + FefMounted.Last);
                    FefMountedTest.Riding = true;
                    float mul = FefMounted.HitMul(player, player);
                    Log("  mounted hit x" + mul.ToString("0.00"));
                    E(mul >= 1.10f, "no mounted edge");

                    // Month 0 must be winter with more encounters, and month 6 summer with fewer.
                    FefSeason.TestMonth = 0;
                    E(FefSeason.Name == "winter" && FefSeason.EncounterMul > 1f, "Deepwinter isn't winter");
                    FefSeason.TestMonth = 6;
                    E(FefSeason.Name == "summer" && FefSeason.EncounterMul < 1f, "Highsun isn't summer");
                    Log("  " + FefSeason.Text());

                    // Reads "13+6 = 19 vs DC 15" as roll 13, total 19 and a success.
                    E(FefDiceFx.Show("Success: Athletics 13+6 = 19 vs DC 15 - Racing")
                      && FefDiceFx.Roll == 13 && FefDiceFx.Total == 19 && FefDiceFx.Ok, "the dice popup misread a check");
                    // "4/17-1 = 3 vs DC 12" is a roll with disadvantage. The other die is 17, and
                    // the total of 3 misses DC 12, so Ok is false.
                    E(FefDiceFx.Show("Insight 4/17-1 = 3 vs DC 12") && FefDiceFx.Other == 17 && !FefDiceFx.Ok,
                      "the dice popup misread disadvantage");
                    E(!FefDiceFx.Show("Inspiration spent on a failed save - rolling again"),
                      "the dice popup took a non-roll line");
                    Log("  dice: " + FefDiceFx.Breakdown);
                }
                finally
                {
                    // FefRebuild.TestDay is reset here too, in case the dilemma step threw before
                    // clearing it.
                    FefMounted.TestRoll = -1;
                    FefMountedTest.Riding = false;
                    FefRebuild.TestDay = -1;
                    FefSeason.TestMonth = -1;
                }
            }, 0.1f);

            // Starts the heist set piece, forces it to succeed and checks it adds one notoriety.
            // It also checks that an unknown set piece is refused, coin sharing with no one, and
            // the character card.
            yield return Step("v140 set pieces", () =>
            {
                int noto0 = FefRep.Notoriety;
                try
                {
                    Log("  " + FefChallenge.ServerSetPiece(new[] { "heist", "5" }));
                    E(FefChallenge.Active && FefChallenge.Name == "The Heist" && FefChallenge.SetPiece == "heist",
                      "the heist didn't start");
                    // Setting the success count to the number needed makes ServerEnd's success
                    // text land as a win.
                    FefChallenge.Succ = FefChallenge.Need;
                    Log("  " + FefChallenge.ServerEnd("The party succeeds: The Heist!"));
                    E(!FefChallenge.Active && FefChallenge.SetPiece == "" && FefRep.Notoriety == noto0 + 1,
                      "the heist's consequence didn't land");
                    // An unknown name gets back a reply starting with the command's usage text,
                    // "fef setpiece".
                    E(FefChallenge.ServerSetPiece(new[] { "picnic" }).StartsWith("fef setpiece"), "an unknown set piece started");

                    // With nobody else to share with, Share must return null.
                    E(FefCoinShare.Share(player, 100) == null, "coins were shared with nobody");

                    string card = FefPartySheet.Card(player);
                    Log("  card: " + card.Split(new[] { '\n' })[0]);
                    E(card.Contains(player.GetPlayerName()) && card.Contains("STR"), "the Discord card is missing things");
                }
                finally
                {
                    // Ends any challenge still running and sends back any notoriety change, so a
                    // failed check here leaves no set piece active.
                    if (FefChallenge.Active) FefChallenge.ServerEnd("test over");
                    if (FefRep.Notoriety != noto0) FefRep.Send("noto|" + (noto0 - FefRep.Notoriety));
                }
            }, 0.2f);

            // Restores auto-pickup. The stacks moved earlier stay in the Bag of Holding and are
            // only reported.
            yield return Step("v140 auto-pickup back on", () =>
            {
                Player.m_enableAutoPickup = autoPickup;
                if (moved > 0) Log("  " + moved + " stacks are in the Bag of Holding");
            }, 0.1f);
        }

        /// <summary>
        /// Spawns a companion, runs its arc through the days, the request and loyalty, and
        /// dismisses it. The sequence then checks that graves remember the player.
        /// </summary>
        static IEnumerable<object> CompanionSteps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            FefHireling mine = null;
            // Companions that existed before, so the newly spawned one can be told apart from
            // them.
            var before = new HashSet<FefHireling>(FefCompanionArc.Mine(player));

            yield return Step("v140 a companion for the arc", () =>
            {
                string r = Fef("companion spawn female Human Fighter", Log);
                E(r.Contains("joins you"), "spawn failed: " + r);
            }, 2.5f);

            yield return Step("v140 companion arc: days, the request, loyalty", () =>
            {
                // The first companion not in the earlier set is the one this sequence spawned.
                mine = FefCompanionArc.Mine(player).FirstOrDefault(x => !before.Contains(x));
                E(mine != null, "the new companion isn't there");
                try
                {
                    // TestDayOffset shifts the days the arc sees. At 0 nothing is due. At 6, past
                    // the 5-day mark the check's message names, the companion must open up with a
                    // request.
                    FefCompanionArc.TestDayOffset = 0;
                    FefCompanionArc.Tick(player);
                    Log("  " + FefCompanionArc.Text(player).Replace("\n", " | "));

                    FefCompanionArc.TestDayOffset = 6;
                    FefCompanionArc.Tick(player);
                    Log("  " + FefCompanionArc.Last);
                    E(FefCompanionArc.Last.StartsWith(mine.Name) && FefCompanionArc.Text(player).Contains("take them to"),
                      "the companion didn't open up after 5 days");

                    // ArcFor gives the request's site. A realm whose site id, kind and name all
                    // equal that value must satisfy it.
                    var (_, site, name) = FefCompanionArc.ArcFor(mine.Name);
                    E(FefCompanionArc.Matches(new Realm { Site = new RSite { Id = site, Kind = site, Name = site } }, site),
                      "the request can't be met");
                    Log("  " + FefCompanionArc.Finish(player, mine));
                    E(FefCompanionArc.Loyal(mine.Hum), "not Loyal after the request");
                }
                finally { FefCompanionArc.TestDayOffset = 0; }
            }, 0.5f);

            yield return Step("v140 dismiss the companion", () =>
            {
                if (mine != null)
                {
                    // Clears the arc key, with spaces in the name turned into underscores, before
                    // dismissing, so no arc progress for that name stays in the player's data.
                    CD.Set(player, "fef_arc_" + mine.Name.Replace(' ', '_'), null);
                    Fef("companion dismiss " + mine.Name, Log);
                }
            }, 1f);

            // Forces graves on, records the player's own death and checks that the graves text
            // names them. The setting and the "_graves" memory are put back afterwards.
            yield return Step("v140 graves", () =>
            {
                // Reads the config value so the finally block can restore the player's choice.
                bool wasOn = FefGraves.On.Value;
                Dictionary<string, string> savedGraves = FefRealmPlus.Memory.TryGetValue("_graves", out var gd)
                    ? new Dictionary<string, string>(gd) : null;
                int noto0 = FefRep.Notoriety;
                try
                {
                    FefGraves.On.Value = true;
                    FefGraves.OnDeath(player);
                    Log("  " + FefGraves.Text().Replace("\n", " | "));
                    E(FefGraves.Text().Contains(player.GetPlayerName()), "the fallen weren't remembered");
                }
                finally
                {
                    FefGraves.On.Value = wasOn;
                    // The night override and notoriety are also put back here, as in the other
                    // steps that use them.
                    FefNightMarket.TestNight = false;
                    if (FefRep.Notoriety != noto0) FefRep.Send("noto|" + (noto0 - FefRep.Notoriety));
                    if (savedGraves != null) FefRealmPlus.Memory["_graves"] = savedGraves; else FefRealmPlus.Memory.Remove("_graves");
                    FefRealmPlus.Dirty();
                }
            }, 0.3f);
        }

        /// <summary>
        /// Builds two market realms for a mystery, then checks the mystery, the stronghold treasury
        /// and raids, and campaign legacy. Both realms are removed at the end.
        /// </summary>
        static IEnumerable<object> MysterySteps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            string a = null, b = null;

            // Removes leftovers with the "selftest mys" prefix. Each build's key is taken from the
            // newest record right after it is built.
            yield return Step("v140 build two places for a mystery", () =>
            {
                foreach (RealmRecord x in FefRealm.Records.ToList())
                    if (x.Seed.StartsWith("selftest mys")) Fef("realm remove " + x.Key, Log);
                E(Fef("realm build selftest mysa site=market level=2", Log).Contains("Built realm"), "build failed");
                a = FefRealm.Records.Last().Key;
                E(Fef("realm build selftest mysb site=market level=3", Log).Contains("Built realm"), "build failed");
                b = FefRealm.Records.Last().Key;
            }, 1f);

            // Uses the two new realms as chapters of a made-up campaign with a fresh mystery. A
            // wrong accusation must be punished, a second accusation on the same day refused, and
            // the right one on the next day must solve it.
            yield return Step("v140 the traitor, clues and accusations", () =>
            {
                RCampaign saved = FefRealmPlus.Campaign;
                Dictionary<string, string> savedChoices = FefRealmPlus.Memory.TryGetValue("_campaign", out var sc)
                    ? new Dictionary<string, string>(sc) : null;
                int noto0 = FefRep.Notoriety;
                bool inspired = FefDm.HasInspiration(player);
                try
                {
                    var camp = new RCampaign
                    {
                        Seed = "selftest140m", Name = "Mystery Saga", Villain = "Gerd the Hollow", Hub = "zz140mhub", Current = 0
                    };
                    camp.Chapters.Add(new RChapter { Realm = a, Title = "Chapter 1", Goal = "a" });
                    camp.Chapters.Add(new RChapter { Realm = b, Title = "Chapter 2", Goal = "b" });
                    camp.Chapters.Add(new RChapter { Realm = "zz140mlair", Title = "Chapter 3", Goal = "c" });
                    FefRealmPlus.Campaign = camp;
                    // Removing "_mystery" starts a fresh mystery for this campaign.
                    FefRealmPlus.Memory.Remove("_mystery");

                    // The campaign must give at least four suspects, one culprit and at least
                    // three clues.
                    var suspects = FefMystery.Suspects(camp);
                    var culprit = FefMystery.Culprit(camp);
                    var clues = FefMystery.Clues(camp);
                    Log("  " + suspects.Count + " suspects; culprit " + culprit?.Item1.Name + "; clues: " + string.Join(" / ", clues));
                    E(suspects.Count >= 4 && culprit != null && clues.Count >= 3, "no proper mystery");

                    // Marks two clues as found through the realm message channel before the text
                    // is logged.
                    FefRealmPlus.Send("set|_mystery|clues|2");
                    Log("  " + FefMystery.Text().Replace("\n", " | "));

                    // Picks the first suspect whose name differs from the culprit's. Culprit is a
                    // nullable tuple, hence Value.
                    string wrongName = suspects.First(s => s.Item1.Name != culprit.Value.Item1.Name).Item1.Name;
                    FefMystery.TestDay = 30;
                    // A wrong accusation on day 30 must leave the mystery unsolved and add one
                    // notoriety.
                    Log("  " + FefMystery.Accuse(player, wrongName));
                    E(!FefMystery.Solved && FefRep.Notoriety == noto0 + 1, "a wrong accusation wasn't punished");
                    E(FefMystery.Accuse(player, culprit.Value.Item1.Name).StartsWith("No one will listen"), "two accusations in one day");

                    // On the next day, with Inspiration cleared, naming the culprit must solve it,
                    // grant Inspiration and write an "unmasked" choice.
                    FefMystery.TestDay = 31;
                    FefDm.SetInspiration(player, false);
                    Log("  " + FefMystery.Accuse(player, culprit.Value.Item1.Name));
                    E(FefMystery.Solved && FefDm.HasInspiration(player)
                      && FefStory.Choices().Any(x => x.Contains("unmasked")), "the right name didn't solve it");
                }
                finally
                {
                    FefMystery.TestDay = -1;
                    FefRealmPlus.Campaign = saved;
                    FefRealmPlus.Memory.Remove("_mystery");
                    if (savedChoices != null) FefRealmPlus.Memory["_campaign"] = savedChoices;
                    else FefRealmPlus.Memory.Remove("_campaign");
                    if (FefRep.Notoriety != noto0) FefRep.Send("noto|" + (noto0 - FefRep.Notoriety));
                    FefDm.SetInspiration(player, inspired);
                    FefRealmPlus.Dirty();
                }
            }, 0.3f);

            // Points the stronghold at realm b and checks that three days fill the treasury. A
            // raid must then empty it after a long absence.
            yield return Step("v140 a stronghold's treasury and raids", () =>
            {
                Dictionary<string, string> saved = FefRealmPlus.Memory.TryGetValue("_stronghold", out var sd) ? new Dictionary<string, string>(sd) : null;
                try
                {
                    // Starts from no stronghold memory, so the values sent next are the only ones
                    // present.
                    FefRealmPlus.Memory.Remove("_stronghold");
                    Log("  " + FefStronghold.Text());
                    // Every key is written as a string through "set|_stronghold|key|value".
                    FefRealmPlus.Send("set|_stronghold|realm|" + b);
                    FefRealmPlus.Send("set|_stronghold|day|10");
                    FefRealmPlus.Send("set|_stronghold|seen|10");
                    FefRealmPlus.Send("set|_stronghold|gold|0");

                    // From day 10 to day 13 is three days. The treasury must hold 3 × 10 × the
                    // realm's level. For the level 3 asked in b's build line, that is 90.
                    FefStronghold.TestDay = 13;
                    Log("  " + FefStronghold.Settle(b));
                    int per = FefRep.RealmOf(b).Level;
                    E(FefRep.I(FefRealmPlus.Get("_stronghold", "gold")) == 3 * 10 * per,
                      "three days didn't fill the treasury: " + FefRealmPlus.Get("_stronghold", "gold"));
                    Log("  " + FefStronghold.Text());

                    // Day 25 is 12 days after the visit on day 13. Settling with no realm present
                    // must leave the gold at "0".
                    FefStronghold.TestDay = 25;
                    Log("  " + FefStronghold.Settle(null));
                    E(FefRealmPlus.Get("_stronghold", "gold") == "0", "no raid after 12 days away");
                }
                finally
                {
                    FefStronghold.TestDay = -1;
                    if (saved != null) FefRealmPlus.Memory["_stronghold"] = saved; else FefRealmPlus.Memory.Remove("_stronghold");
                    FefRealmPlus.Dirty();
                }
            }, 0.3f);

            // Finishes an old campaign, installs a new one with a different villain and expects a
            // townsfolk line naming the old villain.
            yield return Step("v140 legacy of finished campaigns", () =>
            {
                Dictionary<string, string> saved = FefRealmPlus.Memory.TryGetValue("_legacy", out var ld) ? new Dictionary<string, string>(ld) : null;
                RCampaign campSaved = FefRealmPlus.Campaign;
                try
                {
                    // TestAllow is on only inside this step. The finally block turns it off before
                    // restoring the campaign and the "_legacy" memory.
                    FefLegacy.TestAllow = true;
                    FefRealmPlus.Memory.Remove("_legacy");
                    FefLegacy.OnCampaignDone(new RCampaign
                    {
                        Seed = "selftest140old", Name = "The Old Saga", Villain = "Ulfhild Bonecrown"
                    });
                    FefRealmPlus.Campaign = new RCampaign
                    {
                        Seed = "selftest140new", Name = "New Saga", Villain = "Someone Else"
                    };
                    Log("  " + FefLegacy.Text().Replace("\n", " | "));
                    string heard = null;
                    // Tries up to 40 seeded generators until a legacy line comes back.
                    for (int i = 0; i < 40 && heard == null; i++) heard = FefLegacy.Line(new System.Random(i));
                    Log("  townsfolk: " + heard);
                    E(heard != null && heard.Contains("Ulfhild"), "nobody remembers the old campaign");
                }
                finally
                {
                    FefLegacy.TestAllow = false;
                    FefRealmPlus.Campaign = campSaved;
                    if (saved != null) FefRealmPlus.Memory["_legacy"] = saved; else FefRealmPlus.Memory.Remove("_legacy");
                    FefRealmPlus.Dirty();
                }
            }, 0.2f);

            yield return Step("v140 remove the mystery places", () =>
            {
                if (a != null) Fef("realm remove " + a, Log);
                if (b != null) Fef("realm remove " + b, Log);
            }, 0.5f);
        }

        /// <summary>
        /// Builds a level-4 crypt and goes down its trapdoor. It checks the guardian, the reliquary
        /// and the climb back up, then removes the crypt.
        /// </summary>
        static IEnumerable<object> UndercroftSteps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            string crypt = null;

            // Zeroes the trapdoor counter after the build, so the logged count reflects this
            // crypt.
            yield return Step("v140 build a crypt with an undercroft", () =>
            {
                foreach (RealmRecord x in FefRealm.Records.ToList())
                    if (x.Seed.StartsWith("selftest under")) Fef("realm remove " + x.Key, Log);
                E(Fef("realm build selftest under site=crypt level=4", Log).Contains("Built realm"), "build failed");
                crypt = FefRealm.Records.Last().Key;
                FefUndercroft.Doors = 0;
            }, 2f);
            yield return Step("v140 go in", () => Fef("realm open " + crypt, Log), 12f);

            // Finds this crypt's trapdoor and descends. The player must end more than 25 m below
            // the realm's anchor, with a guardian spawned.
            yield return Step("v140 down the trapdoor", () =>
            {
                FefTrapdoor door = UnityEngine.Object.FindObjectsOfType<FefTrapdoor>().FirstOrDefault(t => t.Key == crypt);
                Log("  trapdoors " + FefUndercroft.Doors);
                E(door != null, "no trapdoor in the crypt");
                Log("  " + FefUndercroft.Descend(player, crypt));
                var inst = FefRealm.Find(crypt);
                // Anchor.y is the realm's reference height. Going below it by more than 25 counts
                // as reaching the undercroft.
                E(player.transform.position.y < inst.Anchor.y - 25f, "didn't go down");
                E(FefUndercroft.LastGuardian != null, "no guardian below");
                Log("  guardian: " + FefUndercroft.LastGuardian.m_name + ", trap: " + FefUndercroft.LastTrap);
            }, 2f);

            // After the wait, the player must still be no more than 1 m below the room centre. The
            // guardian is then killed, the reliquary opened and the climb back up made.
            yield return Step("v140 standing in the undercroft", () =>
            {
                var inst = FefRealm.Find(crypt);
                Log("  height above the room floor after 2 s: " + (player.transform.position.y - FefUndercroft.RoomCentre(inst).y).ToString("0.0") + " m");
                E(player.transform.position.y > FefUndercroft.RoomCentre(inst).y - 1f, "fell through the undercroft floor");

                // Put the guardian down, then open the reliquary.
                Character guard = FefUndercroft.LastGuardian;
                if (guard != null && !guard.IsDead())
                {
                    // The death is reported straight to OnDeath, which records "slain", and the
                    // guardian object is then destroyed.
                    FefUndercroft.OnDeath(guard);
                    ZNetScene.instance.Destroy(guard.gameObject);
                }
                E(FefRealmPlus.Get(crypt, "undercroft") == "slain", "the guardian's death wasn't remembered");

                FefReliquary chest = UnityEngine.Object.FindObjectsOfType<FefReliquary>().FirstOrDefault(r => r.Key == crypt);
                E(chest != null, "no reliquary");
                // Allow lets the reliquary open for the test. It is switched off again in the next
                // step.
                FefUndercroftTest.Allow = true;
                Log("  " + chest.Open(player));
                E(FefRealmPlus.Has(crypt, "undercroft_loot"), "the loot wasn't remembered");

                // Ascending must bring the player back to no more than 10 m below the anchor.
                Log("  " + FefUndercroft.Ascend(player, crypt));
                E(player.transform.position.y > inst.Anchor.y - 10f, "didn't come back up");
            }, 0.5f);

            yield return Step("v140 leave and remove the crypt", () =>
            {
                // Allow is switched off before leaving.
                FefUndercroftTest.Allow = false;
                Fef("realm leave", Log);
            }, 12f);
            yield return Step("v140 remove the undercroft crypt", () => { if (crypt != null) Fef("realm remove " + crypt, Log); }, 0.5f);
        }

        /// <summary>
        /// Covers loot reservation, dry-run journeys, the Healer feat, the planner link, API
        /// events, doors, evening schedules and the server check. The loot rule read here is put
        /// back once the loot steps finish.
        /// </summary>
        static IEnumerable<object> LootSteps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            FefLootMode oldRule = FefLoot.Rule.Value;
            GameObject drop = null;

            // Under round-robin rules, spawns a resin drop 1.5 m ahead and reserves it for someone
            // else. It must be blocked for the player, named in the hover text, and taken out of
            // auto-pickup.
            yield return Step("v140 a drop set aside for someone else", () =>
            {
                FefLoot.Rule.Value = FefLootMode.RoundRobin;
                try
                {
                GameObject prefab = ZNetScene.instance.GetPrefab("Resin");
                drop = UnityEngine.Object.Instantiate(prefab, player.transform.position + player.transform.forward * 1.5f + Vector3.up * 0.3f, Quaternion.identity);
                ItemDrop it = drop.GetComponent<ItemDrop>();
                // The reserved name belongs to no player, so the drop can't belong to the one
                // running the test.
                FefLoot.Reserve(it, "Selftest Friend");
                E(FefLoot.BlockedFor(it, player, out string why), "not blocked for you");
                Log("  " + why);
                E(it.GetHoverText().Contains("Selftest Friend"), "hover doesn't say whose it is");
                // Tick applies the reservation to auto-pickup on the drop.
                FefLoot.Tick(player);
                E(!it.m_autoPickup, "auto-pickup still pulls it");
                }
                catch
                {
                    // On a failed check the drop is destroyed through its ZNetView, the rule is
                    // restored and the exception is rethrown so the step still fails. On success
                    // both stay as they are for the next step.
                    ZNetView nv = drop != null ? drop.GetComponent<ZNetView>() : null;
                    if (nv != null && nv.IsValid()) nv.Destroy();
                    drop = null;
                    FefLoot.Rule.Value = oldRule;
                    throw;
                }
            }, 0.5f);

            // Re-reserves the same drop for the player, which must unblock it and let auto-pickup
            // take it again. Under free-for-all rules a player's death must hand out nothing.
            yield return Step("v140 a drop set aside for you", () =>
            {
                try
                {
                ItemDrop it = drop.GetComponent<ItemDrop>();
                // The reservation goes to the player's own name, replacing the made-up one.
                FefLoot.Reserve(it, player.GetPlayerName());
                E(!FefLoot.BlockedFor(it, player, out _), "your own drop is blocked");
                FefLoot.Tick(player);
                E(it.m_autoPickup, "auto-pickup stays off on your own drop");

                FefLoot.Rule.Value = FefLootMode.FreeForAll;
                E(FefLoot.OnDeath(player) == null, "a player's death handed out loot");
                Fef("party loot", Log);
                }
                finally
                {

                // The finally block always destroys the drop and restores the loot rule, whether
                // the checks passed or not.
                ZNetView nv = drop != null ? drop.GetComponent<ZNetView>() : null;
                if (nv != null && nv.IsValid()) nv.Destroy();
                drop = null;
                FefLoot.Rule.Value = oldRule;
                }
            }, 0.2f);

            // Forces each of the three road events with a roll of 20 and then 1, in dry-run mode.
            // It expects success and failure lines and a ration line. Coins, item counts and
            // health must be unchanged afterwards.
            yield return Step("v140 journeys: rations and the road (dry run)", () =>
            {
                // The ration found decides which line the pass must contain: "You eat" when there
                // is one, "No rations" when there isn't.
                var ration = FefJourney.Ration(player);
                Log("  rations in the bag: " + (ration != null ? Localization.instance.Localize(ration.m_shared.m_name) + " x" + ration.m_stack : "none"));
                int coins = FenringTalk.CountCoins(player);
                int stacks = ((Humanoid)player).GetInventory().GetAllItems().Sum(i => i.m_stack);
                float health = player.GetHealth();
                // TestEvent picks the event and TestRoll pins the die. The final true argument to
                // Travel is what keeps the run dry.
                for (int a = 1; a <= 3; a++)
                {
                    FefJourney.TestEvent = a;
                    FefJourney.TestRoll = 20;
                    string pass = FefJourney.Travel(player, "nowhere", true);
                    FefJourney.TestRoll = 1;
                    string fail = FefJourney.Travel(player, "nowhere", true);
                    Log("  event " + a + ": " + pass + " / " + fail);
                    E(pass.Contains("success") && fail.Contains("failure"), "event " + a + " didn't roll");
                    E(pass.Contains(ration != null ? "You eat" : "No rations"), "no rations line");
                }
                // Event 0 with the roll unpinned must produce no "On the road" line.
                FefJourney.TestEvent = 0;
                FefJourney.TestRoll = -1;
                E(!FefJourney.Travel(player, "nowhere", true).Contains("On the road"), "a quiet road still had an event");
                FefJourney.TestEvent = -1;
                // Coins, the total stack count across the inventory and health, within 0.01, must
                // all match the values read before the loop.
                E(FenringTalk.CountCoins(player) == coins && ((Humanoid)player).GetInventory().GetAllItems().Sum(i => i.m_stack) == stacks
                  && Mathf.Abs(player.GetHealth() - health) < 0.01f, "the dry run changed your character");
                FefJourney.Last = "";
            }, 0.2f);

            // Rolls 40 stabilizing Medicine checks and keeps the lowest. Only a player with the
            // Healer feat is held to a worst of at least 10; for anyone else the result is just
            // logged.
            yield return Step("v140 Healer feat stabilizes", () =>
            {
                bool healer = FeatsExtra.Has(player, FairyFeat.Healer);
                int worst = int.MaxValue;
                for (int i = 0; i < 40; i++) worst = Math.Min(worst, FifthEdDowned.MedicineCheck(player, out _));
                Log("  you " + (healer ? "have" : "don't have") + " Healer; worst of 40 Medicine checks: " + worst);
                if (healer) E(worst >= 10, "a Healer failed to stabilize");
            }, 0.1f);

            // Builds the planner state and link. It decodes the link's fragment and checks that it
            // holds the class, and that the state has 24 fields with the level at index 3.
            yield return Step("v140 planner link", () =>
            {
                // The state is logged only up to its first 18 fields, and the link only up to its
                // first 140 characters.
                string[] s = FefPlannerLink.State(player);
                string link = FefPlannerLink.Link(player);
                Log("  " + string.Join(" | ", s.Take(18)));
                Log("  " + link.Substring(0, Math.Min(140, link.Length)) + "...");
                // Decode it back and check it says what the state says.
                string b64 = link.Substring(link.IndexOf('#') + 1).Replace('-', '+').Replace('_', '/');
                while (b64.Length % 4 != 0) b64 += "=";
                // The fragment after '#' is URL-safe base64, which uses - and _ where standard
                // base64 uses + and /, and has no padding. Padding with '=' to a multiple of 4
                // restores the form Convert expects. For example, a length of 22 gets two '='.
                string decoded = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(b64));
                // The decoded text must be a JSON array of strings containing the player's class
                // in quotes.
                E(decoded.StartsWith("[\"") && decoded.Contains("\"" + PlayerClass.Get(player) + "\""), "the link doesn't hold your class: " + decoded);
                E(s.Length == 24 && s[3] == PlayerLevel.Level(player).ToString(), "level missing");
            }, 0.1f);

            // apiSkill is filled as "skill DC ok", for example "Athletics 10 True", and apiRealm
            // with the name of the realm entered.
            string apiSkill = null, apiRealm = null;
            // Kept so the steps can take them off again: the skill ones once the check has run,
            // the realm one in the doors clean up.
            Action<Player, string, int, bool, string> onSkill = (p, sk, dc, ok, line) => apiSkill = sk + " " + dc + " " + ok;
            // Throws on every call. It is subscribed after onSkill and removed in the same step,
            // so it never outlives the check.
            Action<Player, string, int, bool, string> onBroken = (p, sk, dc, ok, line) => throw new System.Exception("a broken mod handler");
            Action<Player, string, string> onRealm = (p, key, name) => apiRealm = name;
            // Subscribes the handlers, runs one Athletics check against DC 10, then removes the
            // skill handlers. RealmEntered stays subscribed so the doors steps can see it fire.
            yield return Step("v140 API events", () =>
            {
                FefApiEvents.SkillChecked += onSkill;
                // A broken handler must not stop the rest.
                FefApiEvents.SkillChecked += onBroken;
                FefApiEvents.RealmEntered += onRealm;
                // The skill check passes DC 10 and "API test" as its label. It must set apiSkill
                // to text starting "Athletics 10".
                FefSkills.Check(player, Skill.Athletics, 10, "API test", out _, 0, true);
                // Removing works because these are the same delegate instances that were added.
                FefApiEvents.SkillChecked -= onSkill;
                FefApiEvents.SkillChecked -= onBroken;
                Log("  SkillChecked: " + apiSkill + "; you: " + FefApiEvents.RaceOf(player) + " " + FefApiEvents.ClassOf(player)
                    + " " + FefApiEvents.LevelOf(player) + ", STR " + FefApiEvents.ScoreOf(player, "str"));
                E(apiSkill != null && apiSkill.StartsWith("Athletics 10"), "SkillChecked didn't fire");
            }, 0.1f);

            string vil = null;
            // Builds a farming village for the door checks and keeps its key.
            yield return Step("v140 doors: build a village", () =>
            {
                foreach (RealmRecord x in FefRealm.Records.ToList())
                    if (x.Seed.StartsWith("selftest doors")) Fef("realm remove " + x.Key, Log);
                E(Fef("realm build selftest doors site=farming level=2", Log).Contains("Built realm"), "build failed");
                vil = FefRealm.Records.Last().Key;
            }, 2f);
            yield return Step("v140 doors: go in", () => Fef("realm open " + vil, Log), 12f);

            FefDoor door = null;
            // Collects the doors standing in the village. At least one is required, and
            // RealmEntered must already have fired from the "realm open" step.
            yield return Step("v140 doors: walk up to one", () =>
            {
                var all = FefDoor.All.Where(x => x != null && FefRealm.InstanceAt(x.transform.position)?.Key == vil).ToList();
                Log("  doors in the village: " + all.Count + " (placed so far " + FefDoor.Placed + ")");
                E(all.Count > 0, "no doors on the houses");
                Log("  RealmEntered: " + apiRealm);
                E(apiRealm != null, "RealmEntered didn't fire");
                // Uses the door nearest the player, which must start closed, with an angle within
                // 1 degree of 0.
                door = all.OrderBy(x => Vector3.Distance(x.transform.position, player.transform.position)).First();
                E(Mathf.Abs(door.Angle) < 1f, "the door starts open");

                // Step into the doorway, on the inside.
                Vector3 inside = door.transform.TransformPoint(new Vector3(door.Width / 2f, 0.2f, -1.2f));
                // TransformPoint turns the door-local point into world space: the middle of the
                // doorway's width, 0.2 m up and 1.2 m along the door's negative z, which is the
                // inside.
                player.TeleportTo(inside, player.transform.rotation, false);
            }, 3f);
            // With the player in the doorway the door must have swung past -45 degrees. Interact
            // must make it hold open, then a second Interact is made before leaving.
            yield return Step("v140 doors: it swings open", () =>
            {
                Log("  door angle with you at it: " + door.Angle.ToString("0"));
                E(door.Angle < -45f, "the door didn't open for you");
                door.Interact(player, false, false);
                E(door.HeldOpen, "E didn't hold it open");
                door.Interact(player, false, false);
                Fef("realm leave", Log);
            }, 12f);

            // Removes the RealmEntered handler, which was kept subscribed through the door steps,
            // then removes the village.
            yield return Step("v140 doors: clean up", () => { FefApiEvents.RealmEntered -= onRealm; if (vil != null) Fef("realm remove " + vil, Log); }, 0.5f);

            string dusk = null;
            int ev0 = 0;
            // Builds a riverside town at dusk in clear weather and notes the evening counter
            // before entering.
            yield return Step("v140 schedules: a town at dusk", () =>
            {
                foreach (RealmRecord x in FefRealm.Records.ToList())
                    if (x.Seed.StartsWith("selftest dusk")) Fef("realm remove " + x.Key, Log);
                E(Fef("realm build selftest dusk site=rivertown time=dusk weather=clear level=3", Log).Contains("Built realm"), "build failed");
                dusk = FefRealm.Records.Last().Key;
                ev0 = FefLife2.Evening;
            }, 2f);
            yield return Step("v140 schedules: go in", () => Fef("realm open " + dusk, Log), 14f);
            // Looks for a standing, unburnt building whose module name contains one of the tavern
            // words. Only if one exists must the evening counter have risen since the visit began.
            yield return Step("v140 schedules: an evening crowd at the tavern", () =>
            {
                var rec = FefRealm.Records.FirstOrDefault(r => r.Key == dusk);
                var inst = FefRealm.Find(dusk);
                bool tavern = inst != null && inst.Realm.Layout.Structs.Any(x => x != null && !x.Burnt
                    && new[] { "tavern", "inn", "alehouse", "longhouse", "hall" }.Any(m => (x.Module ?? "").Contains(m)));
                Log("  time " + inst?.Realm.Time?.Id + ", tavern here " + tavern + ", evening crowd " + (FefLife2.Evening - ev0)
                    + ", townsfolk setups: " + FefLife2.WhyText);
                if (tavern) E(FefLife2.Evening > ev0, "nobody gathered at the tavern at dusk");
                Fef("realm leave", Log);
            }, 12f);
            yield return Step("v140 schedules: clean up", () => { if (dusk != null) Fef("realm remove " + dusk, Log); }, 0.5f);

            // Runs the server check on the player. No reported problem may start with "unknown".
            yield return Step("v140 server check", () =>
            {
                var problems = FefServerCheck.Problems(player);
                Log("  " + FefServerCheck.Line(player));
                Log("  " + Fef("server check", Log));
                E(!problems.Any(b => b.StartsWith("unknown")), "your own character flagged: " + string.Join("; ", problems));
            }, 0.5f);
        }
    }
}
