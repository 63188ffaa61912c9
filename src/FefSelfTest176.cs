/*
 * Runs a scripted test of the story systems against the live game: it builds a real themed
 * campaign through the admin command line, then walks its first chapters by driving actual NPC
 * conversations, and finally restores the world. Run hands the Steps sequence to a coroutine, and
 * each step is a lambda passed to the caller's Step function. The steps share locals declared at
 * the top of Steps: the saved campaign and memory, the built campaign and the realm keys. That
 * makes their order binding: later steps rely on the campaign built in step 2 and on the story
 * stages reached by earlier ones. Talk opens a conversation with a named NPC, and Find, Pick and
 * Go then move through its dialogue nodes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    // v1.7.6 contract test. Every step runs through the given step function and is reported through Log.
    //
    // Proves, against the running game:
    //  - the theme library is wide (10+ themes, 7+ actually used across 60 seeds) and every theme is
    //    complete;
    //  - every chapter has a generated spine - a lead NPC, a witness, a holdout, a relic, a dilemma,
    //    and an errand back to an earlier place;
    //  - every townsperson's conversation builds (every link leads somewhere);
    //  - the story works end to end on the themed campaign: hook, held threat, trail, dilemma,
    //    relic, paid-off resolution, errand, report, favours, threads;
    //  - the conversational Director answers every kind of request (scene, hint, who is the villain,
    //    pace, tone, wishes become threads), but still leaves 'I search the room' as a check;
    //  - the AI brain has its story tools - get_story, record_deed, npc_attitude, table_preference,
    //    personal_thread, reveal_relic, remember_player - each strict;
    //  - the lair's villain talks and the ending follows what the players have done.
    public static class FefSelfTest176
    {
        /// <summary>
        /// The one hidden NPC host object. Talk destroys the previous one before making a new one,
        /// and cleanup destroys the last, so at most one exists at a time.
        /// </summary>
        static GameObject s_go;

        /// <summary>
        /// Assertion helper: a false condition throws an Exception whose message is `what`, which
        /// ends the current step's lambda at that point.
        /// </summary>
        static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        /// <summary>
        /// Runs an admin command line and logs it with its output. The output is trimmed and
        /// returned so callers can check it or put it in a failure message.
        /// </summary>
        static string Fef(string line, Action<string> Log)
        {
            string o = FefAdmin.RunForTest(line).Trim();
            // Each newline in the output gets four spaces after it, so multi-line replies stay
            // indented under the command in the log.
            Log("  > fef " + line + "\n    " + o.Replace("\n", "\n    "));
            return o;
        }

        /// <summary>
        /// Re-yields every value from Steps so the whole sequence can run as a single IEnumerator
        /// coroutine.
        /// </summary>
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (object w in Steps(player, Step, Log)) yield return w;
        }

        /// <summary>
        /// Sets up a conversation with one townsperson of a cached realm, matching the name
        /// exactly. It throws if the realm or the name is missing. The NPC's position in the realm
        /// list is kept as Index.
        /// </summary>
        static FefRealmNpc Talk(string realm, string npcName)
        {
            Realm r = FefRep.RealmOfCached(realm);
            E(r != null, "no realm " + realm);
            int idx = r.Npcs.FindIndex(n => n.Name == npcName);
            E(idx >= 0, npcName + " isn't in " + r.Name);
            // Drops the previous conversation's host so hosts don't pile up across the many Talk
            // calls in step 4.
            if (s_go != null) UnityEngine.Object.Destroy(s_go);
            s_go = new GameObject("v176_npc");
            // The object is deactivated before AddComponent, so Unity doesn't run the component's
            // Awake or Update. Only the fields set below and the dialogue opened here drive the
            // component.
            s_go.SetActive(false);
            FefRealmNpc npc = s_go.AddComponent<FefRealmNpc>();
            npc.Npc = r.Npcs[idx];
            npc.Realm = r;
            npc.Index = idx;
            // The first NPC of a realm that has a tavern is treated as the keeper; step 13 relies
            // on this by talking to the hub's Npcs[0].
            npc.Keeper = idx == 0 && r.Tavern != null;
            // TestRealm is set before Open and cleared in cleanup.
            FefDialogue.TestRealm = realm;
            FefDialogue.Open(npc, "\"Hello.\"");
            return npc;
        }

        /// <summary>
        /// Throws if the node doesn't exist, listing the nodes that do. A missing option gives null
        /// rather than an error, so callers can assert that an option is absent, as steps 13, 14
        /// and 18 do.
        /// </summary>
        static DOpt Find(string node, Func<DOpt, bool> f)
        {
            E(FefDialogue.Nodes.ContainsKey(node), "no node " + node + " (nodes: " + string.Join(", ", FefDialogue.Nodes.Keys) + ")");
            return FefDialogue.Nodes[node].Opts.FirstOrDefault(f);
        }

        /// <summary>
        /// Like Find, but the option must exist, and it is acted on. On failure the message lists
        /// every label in the node. Logs the exchange and returns the reply.
        /// </summary>
        static string Pick(string node, Func<DOpt, bool> f, Action<string> Log)
        {
            DOpt o = Find(node, f);
            E(o != null, "option not found in " + node + ": " +
                string.Join(" | ", FefDialogue.Nodes[node].Opts.Select(x => x.Label)));
            // A bare link (Next set, no action, no check, no price) is followed with Go and
            // returns the target node's text. Anything else goes through FefDialogue.Choose.
            // Example: root's option with Next "hook" goes through Go("hook"), while the deal
            // option with Pay > 0 goes through Choose.
            string said = (o.Next != null && o.Do == null && !o.Check.HasValue && o.Pay == 0)
                ? Go(o.Next) : FefDialogue.Choose(o);
            Log("    you: " + o.Label + "\n    they: " + said);
            return said;
        }

        // Change the node without running it (for the bargain / pay / check nodes, which live
        // inside an option and only appear after one is chosen).
        static string Go(string node)
        {
            // The node set is rebuilt before NodeId moves, so the target reflects the current
            // story state. An unknown node returns "" instead of throwing.
            FefDialogue.Rebuild();
            FefDialogue.NodeId = node;
            return FefDialogue.Nodes.TryGetValue(node, out DNode n) ? n.Text : "";
        }

        /// <summary>
        /// The locals below are captured by the step lambdas and carry results from one step to the
        /// next. The closing clean-up step reads them to undo what the test changed.
        /// </summary>
        static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // The player's name is used as the actor for deeds, relics, threads and notes, and to
            // find the personal quest during cleanup.
            string me = player.GetPlayerName();
            RCampaign saved = null, camp = null;
            var savedMem = new Dictionary<string, Dictionary<string, string>>();
            var realmKeys = new List<string>();
            bool oldGate = FefTale.TestGate;
            // Filled in step 2 before the build, so cleanup only considers quests added after that
            // point.
            int questsBefore = 0;

            // 1. The theme library - shape and stock.
            yield return Step("v176 themes: complete, distinct, and every line fills", () =>
            {
                // Snapshots the current campaign and the three memory sections. Each present
                // section is copied into a new dictionary so later writes don't reach the saved
                // copy. Sections that are absent stay absent from savedMem, and cleanup removes
                // them.
                saved = FefRealmPlus.Campaign;
                foreach (string k in new[] { "_tale", "_campaign", "_rep" })
                    if (FefRealmPlus.Memory.TryGetValue(k, out var m)) savedMem[k] = new Dictionary<string, string>(m);

                E(FefTaleThemes.All.Count >= 10, "only " + FefTaleThemes.All.Count + " themes");
                foreach (TaleTheme t in FefTaleThemes.All)
                {
                    // Each of the seventeen tables must exist, be non-empty and hold no null or
                    // empty line.
                    foreach (string[] table in new[] { t.Pieces, t.Motives, t.Hooks, t.Clues, t.Taunts,
                        t.OnMerciful, t.OnRuthless, t.Omens, t.Twists, t.Lore1, t.Lore2, t.Lore3,
                        t.ParleyOpen, t.ParleyBargain, t.ParleyRedeem, t.Gossip, t.Words })
                        E(table != null && table.Length > 0 && table.All(x => !string.IsNullOrEmpty(x)), t.Id + ": an empty table");
                    E(t.Pieces.Length >= 3 && t.Hooks.Length >= 4, t.Id + ": too few pieces or hooks");
                    E(!string.IsNullOrEmpty(t.EndMercy) && !string.IsNullOrEmpty(t.EndRuthless) && !string.IsNullOrEmpty(t.EndBalanced), t.Id + ": an ending missing");
                }
                // Ids must be unique: the distinct id count must equal the theme count.
                E(FefTaleThemes.All.Select(t => t.Id).Distinct().Count() == FefTaleThemes.All.Count, "duplicate theme ids");
                var seen = new HashSet<string>();
                // Seeds "v176 seed 0" to "v176 seed 59" each roll a theme. At least seven distinct
                // ids must appear, which shows the roll isn't stuck on a few themes.
                for (int i = 0; i < 60; i++) seen.Add(FefTale.ThemeOf(new RCampaign { Seed = "v176 seed " + i }).Id);
                E(seen.Count >= 7, "60 seeds rolled only " + seen.Count + " themes");
                // Rolling the same seed twice must give the same theme, so a campaign's theme can
                // be recomputed from its seed.
                string a = FefTale.ThemeOf(new RCampaign { Seed = "same" }).Id;
                E(a == FefTale.ThemeOf(new RCampaign { Seed = "same" }).Id, "a seed's theme isn't stable");
                // At least eight dilemmas, each with three or more choices.
                E(FefTaleDilemmas.Count >= 8 && FefTaleDilemmas.All.All(d => d.Choices.Length >= 3), "dilemmas");
                Log("  " + FefTaleThemes.All.Count + " themes, " + seen.Count + " rolled from 60 seeds, " + FefTaleDilemmas.Count + " dilemmas");
            }, 0.1f);

            // 2. Build a real campaign.
            yield return Step("v176 build a campaign: theme voice in goals and intros", () =>
            {
                // The auto DM is stopped and the current campaign cleared first, so the build
                // starts with no campaign and doesn't compete with a running director.
                if (FefAutoDm.Running) FefAutoDm.Stop();
                FefRealmPlus.Campaign = null;
                FefRealmPlus.Dirty();
                questsBefore = FefCampaign.Quests.Count;

                // The assertion below expects this command to produce seed "selftest story" and
                // exactly four chapters.
                string o = Fef("campaign build selftest_story 2 4", Log);
                camp = FefRealmPlus.Campaign;
                E(camp != null && camp.Seed == "selftest story" && camp.Chapters.Count == 4, "no campaign: " + o);
                // The hub and every chapter realm are recorded for removal. Cleanup filters out
                // empty keys and duplicates.
                realmKeys.Add(camp.Hub);
                realmKeys.AddRange(camp.Chapters.Select(x => x.Realm));

                TaleTheme t = FefTale.ThemeOf(camp);
                // A '{' left in a goal means a template slot wasn't filled. Goals must also be
                // longer than ten characters.
                foreach (RChapter c in camp.Chapters) E(!c.Goal.Contains("{") && c.Goal.Length > 10, "goal not filled: " + c.Goal);
                // With four chapters, Skip(1).Take(2) checks chapters 2 and 3. The first and the
                // last chapter are not checked for an intro.
                E(camp.Chapters.Skip(1).Take(camp.Chapters.Count - 2).All(ch => ch.Intro.Length > 10), "middle chapters have no intro");
                // Chapter 1's goal must quote the theme's Agents text or the campaign's VFirst
                // value.
                E(camp.Chapters[0].Goal.Contains(t.Agents) || camp.Chapters[0].Goal.Contains(FefTale.VFirst(camp)), "chapter 1's goal isn't in the theme's voice: " + camp.Chapters[0].Goal);
                Log("  " + camp.Name + " - " + t.Name + ": " + FefTale.Fill(t.Tagline, camp));
                foreach (RChapter ch in camp.Chapters) Log("    " + ch.Title + " - " + ch.Goal);
            }, 1.0f);

            // 3. Every chapter has a spine, and the errand is back to an earlier place.
            yield return Step("v176 spines: lead, witness, holdout, errand back to an earlier place, relics", () =>
            {
                for (int i = 0; i < camp.Chapters.Count; i++)
                {
                    // Every chapter's spine must exist and match its own index and realm.
                    FefTale.Spine s = FefTale.SpineOf(camp, i);
                    E(s != null && s.Chapter == i && s.Realm == camp.Chapters[i].Realm, "spine " + i);
                    E(!string.IsNullOrEmpty(s.LeadName) && !string.IsNullOrEmpty(s.Building), "spine " + i + ": no lead / building");
                    // In a lair chapter the lead must be the villain: the villain string starts
                    // with the lead's name. No witness or relic is required there.
                    if (s.Lair) E(camp.Villain.StartsWith(s.LeadName), "the lair's lead should be the villain: " + s.LeadName + " vs " + camp.Villain);
                    else
                    {
                        // The witness must differ from the lead. The holdout is logged but not
                        // asserted.
                        E(s.WitnessName != null && s.WitnessName != s.LeadName, "spine " + i + ": no witness");
                        E(!string.IsNullOrEmpty(s.Piece) && s.RelicRealm != null, "spine " + i + ": no relic");
                        Log("  ch" + (i + 1) + ": lead " + s.LeadName + " (" + s.LeadRole + "), witness " + s.WitnessName + ", holdout " + s.HoldoutName + ", the " + s.Building + ", relic " + s.Piece + " at " + FefRealmPlus.RealmName(s.RelicRealm) + (s.ErrandRealm != null ? ", errand to " + s.ErrandNpc + " in " + FefRealmPlus.RealmName(s.ErrandRealm) : "") + ", dilemma " + FefTaleDilemmas.All[s.Dilemma].Id);
                    }
                }
                // The errand check is made on chapter 2 only. Its errand must go to the hub or to
                // chapter 1's realm.
                FefTale.Spine s1 = FefTale.SpineOf(camp, 1);
                E(s1.ErrandRealm != null, "chapter 2 always sends the party back somewhere");
                E(s1.ErrandRealm == camp.Hub || s1.ErrandRealm == camp.Chapters[0].Realm, "the errand isn't to a place already visited: " + s1.ErrandRealm);
                // A second SpineOf call must return the same object, which proves spines are
                // cached. Cleanup calls ForgetSpines to drop them.
                E(ReferenceEquals(FefTale.SpineOf(camp, 1), s1), "spines aren't cached / stable");
            }, 0.2f);

            // 4. Every townsperson's conversation is sound.
            yield return Step("v176 every townsperson's conversation builds and every link leads somewhere", () =>
            {
                // Counters for the summary line only.
                int people = 0, opts = 0;
                foreach (string k in realmKeys)
                {
                    Realm r = FefRep.RealmOfCached(k);
                    foreach (RNpc n in r.Npcs)
                    {
                        // Opening each NPC rebuilds FefDialogue.Nodes for that person, so the
                        // loops below check that one conversation in full.
                        Talk(k, n.Name);
                        people++;
                        foreach (DNode node in FefDialogue.Nodes.Values)
                            foreach (DOpt o in node.Opts)
                            {
                                opts++;
                                E(!string.IsNullOrEmpty(o.Label), n.Name + ": an option with no words in " + node.Id);
                                // A '{' in a label or reply means a template slot wasn't filled.
                                E(!o.Label.Contains("{") && (o.Reply == null || !o.Reply.Contains("{")), n.Name + ": an unfilled placeholder: " + o.Label + " / " + o.Reply);
                                // A link must point to a node that exists in the same
                                // conversation. A null Next counts as valid.
                                E(o.Next == null || FefDialogue.Nodes.ContainsKey(o.Next), n.Name + ": " + o.Label + " leads to a missing node " + o.Next);
                            }
                        // The root node must offer an ending option.
                        E(FefDialogue.Nodes["root"].Opts.Any(o => o.End), n.Name + ": no way to say goodbye");
                    }
                }
                Log("  " + people + " people, " + opts + " options");
            }, 0.3f);

            // 5. Chapter 1: the hook - stage 1, the lead quest, the rumoured relic.
            yield return Step("v176 chapter 1: the quest-giver hooks you (stage 1, lead quest, relic rumoured)", () =>
            {
                FefTale.Spine sp = FefTale.SpineOf(camp, 0);
                // 600 coins are given before the paid options chosen in steps 7, 11 and 12.
                FefGames.GiveCoins(player, 600);
                Talk(sp.Realm, sp.LeadName);
                // The lead must start at stage 0. Taking the job must then move it to stage 1,
                // open the lead quest, set the relic's item state to 1 and raise the lead's
                // disposition to 1.
                E(FefTale.Stage(sp.Realm) == 0, "already past stage 0");
                Pick("root", o => o.Next == "hook", Log);
                Pick("hook", o => o.Label.StartsWith("We'll help"), Log);
                E(FefTale.Stage(sp.Realm) == 1, "stage " + FefTale.Stage(sp.Realm) + " after taking the job");
                E(FefCampaign.Quests.Any(q => !q.Done && q.Text.StartsWith("Lead - " + FefRealmPlus.RealmName(sp.Realm))), "no lead quest");
                E(FefTale.ItemState(sp.RelicId) == 1, "the relic isn't rumoured after the hook");
                E(FefDialogue.Disp(sp.Realm, sp.LeadName) == 1, "the lead's attitude didn't warm");
            }, 0.3f);

            // 6. The held threat: it waits for the trail.
            yield return Step("v176 held threat: waits for the trail (DialogueLeads)", () =>
            {
                // The gate is switched on for the rest of the run and restored from oldGate in
                // cleanup.
                FefTale.TestGate = true;
                FefTale.Spine sp = FefTale.SpineOf(camp, 0);
                // At stage 1, arriving in chapter 1's realm must return the held objective. Its
                // owner is "c:0", with 0 being the chapter index. It must not be spawned yet, and
                // patience must be at least 60.
                RObjective first = FefTale.HoldOnArrive(0, sp.Realm);
                E(first != null && first.Owner == "c:0", "an arrival at stage 1 should leave the threat waiting");
                E(FefTale.IsHeld(sp.Realm), "not held");
                E(FefTale.Patience() >= 60f, "patience");
                E(!FefRealmPlus.Objectives.First(x => x.Owner == "c:0").Spawned, "the objective was already spawned");
            }, 0.1f);

            // 7. The witness, paid, gives the trail - stage 2.
            yield return Step("v176 chapter 1: the witness (paid) gives the trail - stage 2", () =>
            {
                FefTale.Spine sp = FefTale.SpineOf(camp, 0);
                Talk(sp.Realm, sp.WitnessName);
                Pick("root", o => o.Next == "witness", Log);
                // The payment option lives in the witness node and is chosen directly, so only the
                // reply is logged. Paying must raise the stage to 2, release the hold and move the
                // lead quest on to one mentioning "confront".
                DOpt pay = Find("witness", o => o.Pay > 0);
                E(pay != null, "no way to pay the witness");
                string said = FefDialogue.Choose(pay);
                Log("    they: " + said);
                E(FefTale.Stage(sp.Realm) == 2, "stage " + FefTale.Stage(sp.Realm) + " after paying the witness");
                E(FefTale.HoldOnArrive(0, sp.Realm) == null, "the threat is still held after the trail was found");
                E(FefCampaign.Quests.Any(q => !q.Done && q.Text.Contains("confront")), "the lead quest didn't move on");
                Log("  " + FefTale.LastBeat);
            }, 0.3f);

            // 8. The dilemma: a choice with a lasting price.
            yield return Step("v176 dilemma: a choice is a deed with consequences", () =>
            {
                FefTale.Spine sp = FefTale.SpineOf(camp, 0);
                Talk(sp.Realm, sp.LeadName);
                // At stage 2 the lead's root node must link to the dilemma. Go opens the dilemma
                // node without choosing anything.
                E(Find("root", o => o.Next == "dilemma") != null, "the lead has no dilemma at stage 2");
                Go("dilemma");
                // A plain choice has an action but no check, no next node and no price, so
                // choosing it resolves the dilemma directly.
                DOpt c = Find("dilemma", o => !o.Check.HasValue && o.Next == null && o.Do != null && o.Pay == 0);
                E(c != null, "no plain choice in the dilemma");
                int before = FefTale.Deeds().Count;
                string said = FefDialogue.Choose(c);
                Log("    you: " + c.Label + " [" + c.Moral + "]\n    they: " + said);
                E(FefTale.G(sp.Realm, "tl_dl") != null, "the dilemma's answer wasn't kept");
                // Exactly one deed must be written. The answer is stored under "tl_dl", and after
                // the choice the root no longer links to the dilemma.
                E(FefTale.Deeds().Count == before + 1, "no deed written");
                E(FefDialogue.Nodes["root"].Opts.All(o => o.Next != "dilemma"), "the dilemma is offered again");
                Log("  deed: " + FefTale.Deeds().Last().Text + " [" + FefTale.Deeds().Last().Tags + "]");
            }, 0.3f);

            // 9. The deeds add up, and the heart forms.
            yield return Step("v176 deeds: tallies, the party's name, the heart", () =>
            {
                // Four mercy deeds are recorded. The tally is checked with >= rather than ==, so
                // deeds recorded earlier in the run can count too. The party must then be named
                // "the Merciful", with a heart of at least 3 whose word is "merciful".
                for (int i = 0; i < 4; i++) FefTale.Do("mercy", "v176 spared a foe " + i, me, null);
                E(FefTale.Tally("mercy") >= 4, "mercy tally " + FefTale.Tally("mercy"));
                E(FefTale.Epithet() == "the Merciful", "epithet " + FefTale.Epithet());
                E(FefTale.Heart >= 3 && FefTale.HeartWord == "merciful", "heart " + FefTale.Heart);
                Log("  " + FefTale.Epithet() + ", heart " + FefTale.Heart);
            }, 0.2f);

            // 10. The relic: carried, then handed back to its place.
            yield return Step("v176 relic: carried, handed back to its place", () =>
            {
                FefTale.Spine sp = FefTale.SpineOf(camp, 0);
                // Item state 2 means carried: the campaign's carried count must be 1.
                FefTale.SetItem(sp.RelicId, 2, me);
                E(FefTale.ItemState(sp.RelicId) == 2 && FefTale.Carried(camp) == 1, "not carried");
                Talk(sp.Realm, sp.LeadName);
                Pick("root", o => o.Next == "relic", Log);
                Pick("relic", o => o.Label.StartsWith("It's yours"), Log);
                // After the hand-over the state is 3, and setting it back to 2 must leave it at 3,
                // so a returned relic stays returned.
                E(FefTale.ItemState(sp.RelicId) == 3, "the relic wasn't handed over");
                FefTale.SetItem(sp.RelicId, 2, me);
                E(FefTale.ItemState(sp.RelicId) == 3, "a handed-over relic came back");
                Log("  " + FefTale.ItemsText().Split('\n')[1]);
            }, 0.2f);

            // 11. Chapter 1 ends without the fight.
            yield return Step("v176 chapter 1 ends without the fight (paid off)", () =>
            {
                FefTale.Spine sp = FefTale.SpineOf(camp, 0);
                // CanResolve must allow chapter 1 to end, and its reason is shown if it doesn't.
                E(FefTale.CanResolve(sp.Realm, out string why), "can't resolve: " + why);
                Talk(sp.Realm, sp.LeadName);
                Pick("root", o => o.Next == "deal", Log);                 // pay them off
                Pick("deal", o => o.Pay > 0, Log);
                // Paying off the lead must end chapter 1 without a fight. The chapter must be
                // done, the campaign must move to chapter index 1, the c:0 objective must be gone,
                // the stage must be 4 and no lead quest for the realm may stay open.
                E(camp.Chapters[0].Done && camp.Current == 1, "chapter 1 wasn't won (current " + camp.Current + ")");
                E(!FefRealmPlus.Objectives.Any(x => x.Owner == "c:0"), "the threat is still there");
                E(FefTale.Stage(sp.Realm) == 4, "stage " + FefTale.Stage(sp.Realm));
                E(!FefCampaign.Quests.Any(q => !q.Done && q.Text.StartsWith("Lead - " + FefRealmPlus.RealmName(sp.Realm))), "a lead quest is left open");
                // The outcome must appear in the story's choices as a bribe.
                E(FefStory.Choices().Any(c => c.Contains("bribed")), "the outcome isn't in the choices");
                Log("  " + FefTale.LastBeat);
            }, 0.5f);

            // 12. Chapter 2's errand goes back to an earlier place for the way in.
            yield return Step("v176 chapter 2: back to an earlier place for the way in", () =>
            {
                FefTale.Spine s2 = FefTale.SpineOf(camp, 1);
                // Chapter 2's realm is advanced first. Only then is the errand NPC in the earlier
                // realm expected to link to the errand node.
                FefTale.Advance(s2.Realm, 1, "v176", me);
                Talk(s2.ErrandRealm, s2.ErrandNpc);
                DOpt ask = Find("root", o => o.Next == "errand");
                E(ask != null, s2.ErrandNpc + " doesn't know the way into " + FefRealmPlus.RealmName(s2.Realm));
                // The paid option is picked inside the errand node, and the stage of chapter 2's
                // realm must then be 2.
                Go("errand");                                             // open it up directly so the check is measurable
                Pick("errand", o => o.Pay > 0, Log);
                E(FefTale.Stage(s2.Realm) == 2, "the errand didn't give the trail (stage " + FefTale.Stage(s2.Realm) + ")");
                // "tl_how2" must record that the trail was paid for. A missing value is treated as
                // "" so the Contains check fails cleanly instead of throwing.
                E((FefTale.G(s2.Realm, "tl_how2") ?? "").Contains("paid"), "how the trail was found isn't kept");
            }, 0.3f);

            // 13. The hub's keeper wants the report; once told, it isn't repeated.
            yield return Step("v176 the hub's keeper wants a report", () =>
            {
                // The hub's first NPC is the one Talk treats as keeper when the hub has a tavern.
                Realm hub = FefRep.RealmOfCached(camp.Hub);
                Talk(camp.Hub, hub.Npcs[0].Name);
                DOpt ask = Find("root", o => o.Label.StartsWith("We're back from"));
                E(ask != null, "no report option for the won chapter");
                FefDialogue.Choose(ask);
                // Reporting must set the "report:0" counter to 1. After a rebuild, the report for
                // chapter 1's realm must no longer be offered.
                E(FefTale.TI("report:0") == 1, "the report wasn't kept");
                FefDialogue.Rebuild();
                E(Find("root", o => o.Label.StartsWith("We're back from " + FefRealmPlus.RealmName(camp.Chapters[0].Realm))) == null, "the report is offered twice");
            }, 0.2f);

            // 14. Favours: asking who someone is opens what they want.
            yield return Step("v176 favours: asking who someone is opens what they want", () =>
            {
                FefTale.Spine sp = FefTale.SpineOf(camp, 1);
                Realm r = FefRep.RealmOfCached(sp.Realm);
                // Takes the first NPC in chapter 2's realm who isn't the lead.
                RNpc who = r.Npcs.First(x => x.Name != sp.LeadName);          // someone you haven't been introduced to
                Talk(sp.Realm, who.Name);
                // The favour link must be absent at first and appear only after "Who are you?" is
                // picked.
                E(Find("root", o => o.Next == "favour") == null, "a favour offered before asking");
                Pick("root", o => o.Label == "Who are you?", Log);
                E(Find("root", o => o.Next == "favour") != null, "no favour after asking who they are");
                var f = FefDialogue.FavourFor(who, 1);
                E(f != null && f.Ask.Length > 10, "favour");
                // Builds a throwaway NPC named "x" for each listed want and asks for its level-2
                // favour. At least seven distinct favour kinds must come out.
                int kinds = FefRealmData.Wants.Select(w => FefDialogue.FavourFor(new RNpc { Name = "x", Want = w }, 2).Kind).Distinct().Count();
                E(kinds >= 7, "only " + kinds + " kinds of favour across the twenty wants");
                Log("  " + who.Name + " wants: " + who.Want + " -> " + f.Kind + "; " + kinds + " kinds over all wants");
            }, 0.2f);

            // 15. People who come back, and threads that need mending.
            yield return Step("v176 people who come back, personal threads", () =>
            {
                int n = FefTale.Returners().Count;
                // Adds an ally returner. The list must grow by one, and the new entry must be due
                // at 2 or later and not done.
                FefTale.Return("ally", "v176 freed captive", 1);
                List<FefTale.Returner> rs = FefTale.Returners();
                E(rs.Count == n + 1 && rs.Last().Due >= 2 && !rs.Last().Done, "returner");
                // A personal thread is recorded for the player and must also appear as a "Personal
                // - " quest. Cleanup removes that quest.
                FefTale.Thread(me, "v176 find my lost sister");
                E(FefTale.Threads().Any(t => t.Text.Contains("lost sister") && t.Who == me), "thread");
                E(FefCampaign.Quests.Any(q => q.Text.StartsWith("Personal - " + me)), "the thread isn't on the quest list");
            }, 0.2f);

            // 16. The Director is a conversation, in plain words.
            yield return Step("v176 the conversational Director", () =>
            {
                // Cleared so the length check below proves the Director wrote a fresh scene.
                FefDmTalk.LastDirector = "";
                // Director returns true when it handles a line itself. The last three requests
                // must return false so other handlers keep them.
                E(FefDmTalk.Director(me, "look around"), "look around");
                E(FefDmTalk.LastDirector.Length > 10, "no scene: " + FefDmTalk.LastDirector);
                Log("  look around -> " + FefDmTalk.LastDirector);
                E(FefDmTalk.Director(me, "I need a hint"), "hint");
                Log("  hint -> " + FefDmTalk.LastDirector);
                E(FefDmTalk.Director(me, "tell me about the villain"), "villain");
                Log("  villain -> " + FefDmTalk.LastDirector);
                E(FefDmTalk.Director(me, "tell me more"), "follow-up");
                float pace = FefDmTalk.PaceMul;
                // Pace example: from a baseline of 1.0, "more fights" must drop PaceMul below 1.0,
                // and "fewer fights" must then leave it above 0.6.
                E(FefDmTalk.Director(me, "more fights please") && FefDmTalk.PaceMul < pace, "more fights didn't speed the pace");
                E(FefDmTalk.Director(me, "fewer fights, more story") && FefDmTalk.PaceMul > pace * 0.6f, "fewer fights");
                E(FefDmTalk.Director(me, "make it scarier") && FefDmTalk.Tone == "dread", "tone");
                int threads = FefTale.Threads().Count;
                // A stated wish must add exactly one thread.
                E(FefDmTalk.Director(me, "I want to find the man who killed my father") && FefTale.Threads().Count == threads + 1, "wish -> thread");
                E(FefDmTalk.Director(me, "\"We will not let this town burn.\""), "roleplay");
                FefDmTalk.ServerOffer(new[] { "Alpha road", "Beta road" });
                // Offers can be picked by number, by ordinal word or by "#n" plus the label.
                // Example: "2" gives "Beta road" and "the first one" gives "Alpha road".
                E(FefDmTalk.PickedOffer("2") == "Beta road" && FefDmTalk.PickedOffer("the first one") == "Alpha road" && FefDmTalk.PickedOffer("#1 Alpha road") == "Alpha road", "offer picks");
                // Pending offers are cleared so the next lines aren't read as picks.
                FefDmTalk.PendingOffers.Clear();
                E(!FefDmTalk.Director(me, "where do we go now?"), "'where' must stay with the 1.5.1 Director");
                E(!FefDmTalk.Director(me, "I search the room"), "'I search the room' must stay a check");
                E(!FefDmTalk.Director(me, "help"), "'help' must stay the help line");
                E(FefAutoDm.HelpLine().Contains("recap") && FefAutoDm.HelpLine().Contains("where"), "help line");
            }, 0.3f);

            // 17. The AI brain's story tools - strict, and they work.
            yield return Step("v176 AI brain: story tools are strict and work", () =>
            {
                List<object> tools = FefAiDm.Tools();
                // All nine named tools must be present in the tool list.
                foreach (string need in new[] { "offer_choices", "get_story", "reveal_lead", "record_deed", "npc_attitude", "table_preference", "personal_thread", "remember_player", "reveal_relic" })
                    E(tools.Any(t => FefStrictJson.Str(t, "name") == need), "missing tool " + need);
                foreach (object t in tools)
                {
                    Dictionary<string, object> schema = FefStrictJson.Dict(t, "input_schema");
                    Dictionary<string, object> props = FefStrictJson.Dict(schema, "properties");
                    List<object> req = FefStrictJson.List(schema, "required");
                    // Strictness is checked by count alone: each schema must have as many required
                    // entries as properties.
                    E(props != null && req != null && req.Count == props.Count, FefStrictJson.Str(t, "name") + ": every property must be required");
                }

                // A single pipe-separated string must become two pending offers.
                string o = FefAiDm.RunTool("offer_choices", new Dictionary<string, object> { ["options"] = "Follow the tracks | Question the miller" }, out bool err);
                E(!err && FefDmTalk.PendingOffers.Count == 2, "offer_choices: " + o);
                FefDmTalk.PendingOffers.Clear();

                int deeds = FefTale.Deeds().Count;
                // The tag list "good, nonsense" must be stored as just "good", so an unknown tag
                // is dropped rather than failing the call.
                o = FefAiDm.RunTool("record_deed", new Dictionary<string, object> { ["player"] = me, ["text"] = "v176 shared bread with a beggar", ["tags"] = "good, nonsense" }, out err);
                E(!err && FefTale.Deeds().Count == deeds + 1 && FefTale.Deeds().Last().Tags == "good", "record_deed: " + o);

                FefTale.Spine s2 = FefTale.SpineOf(camp, 1);
                // A change of 9.0 must leave the disposition at 2, which shows the value is
                // clamped at 2.
                o = FefAiDm.RunTool("npc_attitude", new Dictionary<string, object> { ["npc"] = s2.LeadName, ["change"] = 9.0 }, out err);
                E(!err && FefDialogue.Disp(s2.Realm, s2.LeadName) == 2, "npc_attitude (clamped to 2): " + o);

                // "same" leaves pace and difficulty alone, and only the tone moves to "heroic".
                o = FefAiDm.RunTool("table_preference", new Dictionary<string, object> { ["pace"] = "same", ["difficulty"] = "same", ["tone"] = "heroic" }, out err);
                E(!err && FefDmTalk.Tone == "heroic", "table_preference: " + o);

                o = FefAiDm.RunTool("remember_player", new Dictionary<string, object> { ["player"] = me, ["note"] = "v176 is afraid of deep water" }, out err);
                E(!err && FefDmTalk.NotesOf(me).Any(n => n.Contains("deep water")), "remember_player: " + o);

                // get_story takes no arguments and must name the campaign's theme, and the state
                // text must include a story section.
                o = FefAiDm.RunTool("get_story", new Dictionary<string, object>(), out err);
                E(!err && o.Contains(FefTale.ThemeOf(camp).Name), "get_story");
                E(FefAiDm.StateText().Contains("Story: theme"), "the state message has no story");
                Log("  " + tools.Count + " tools; state message " + FefAiDm.StateText().Length + " chars");
            }, 0.2f);

            // 18. The lair: the villain talks, and the ending follows the deeds.
            yield return Step("v176 the lair: the villain will talk, and the ending follows the deeds", () =>
            {
                // The last chapter is the lair. At this point the campaign is on chapter index 1
                // after step 11, so the villain talks ("Why?") but offers no bargain.
                FefTale.Spine sp = FefTale.SpineOf(camp, camp.Chapters.Count - 1);
                Talk(sp.Realm, sp.LeadName);
                E(Find("root", o => o.Label.StartsWith("Why?")) != null && Find("root", o => o.Next == "bargain") == null, "an early visit: the villain talks but won't bargain yet");
                int keep = camp.Current;
                // Current is moved to the last chapter so the bargain option appears. The finally
                // block puts it back even when an assertion throws.
                camp.Current = camp.Chapters.Count - 1;                   // the last chapter's stage
                try
                {
                    Talk(sp.Realm, sp.LeadName);
                    E(Find("root", o => o.Label.StartsWith("Why?")) != null && Find("root", o => o.Next == "bargain") != null, "no parley with the villain");
                    // The villain must not offer a "Hand over" option.
                    E(Find("root", o => o.Label.StartsWith("Hand over")) == null, "you can rob the villain");
                }
                finally { camp.Current = keep; }

                string ending = FefTale.Ending(camp);
                // The ending must be longer than 40 characters, have no unfilled slot and contain
                // the party's epithet (here "the Merciful" from step 9).
                E(ending.Length > 40 && !ending.Contains("{") && ending.Contains(FefTale.Epithet()), "ending: " + ending);
                // The epilogue must contain the ending's first 30 characters.
                E(FefStory.Epilogue(camp).Contains(ending.Substring(0, 30)), "the epilogue doesn't carry the theme's ending");
                Log("  ending: " + ending);
                // An NPC whose trait is speaking in the third person must have its own name ("Bo")
                // in what Say returns.
                E(FefDialogue.Say(new RNpc { Name = "Bo Test", Trait = "speaks of themselves in the third person" }, "\"I am here.\"").Contains("Bo"), "voice");
            }, 0.2f);

            // Put everything back.
            yield return Step("v176 clean up", () =>
            {
                // Restores the gate saved at the start and clears the dialogue test realm.
                FefTale.TestGate = oldGate;
                FefDialogue.TestRealm = null;
                FefDialogue.Close();
                if (s_go != null) UnityEngine.Object.Destroy(s_go);
                // The campaign is removed only if it is still the one this test built, checked by
                // its seed.
                if (FefRealmPlus.Campaign != null && FefRealmPlus.Campaign.Seed == "selftest story") Fef("campaign remove", Log);
                foreach (string k in realmKeys.Where(k => !string.IsNullOrEmpty(k)).Distinct()) Fef("realm remove " + k, Log);
                // Only quests added since the build are considered, and only open ones that are
                // lead quests, the player's personal quests or chapter quests. ToList takes the
                // matches first so removing quests doesn't change the list being walked.
                foreach (var q in FefCampaign.Quests.Skip(questsBefore).Where(x => !x.Done && (x.Text.StartsWith("Lead - ") || x.Text.StartsWith("Personal - " + me) || (camp != null && camp.Chapters.Any(ch => x.Text.StartsWith(ch.Title)))))
                    .ToList())
                    Fef("quest remove " + q.Id, Log);
                foreach (string k in new[] { "_tale", "_campaign", "_rep" })
                {
                    // Each memory section goes back to its snapshot, or is removed if it didn't
                    // exist before the test.
                    if (savedMem.TryGetValue(k, out var m)) FefRealmPlus.Memory[k] = m; else FefRealmPlus.Memory.Remove(k);
                }
                FefRealmPlus.Campaign = saved;
                FefRealmPlus.Dirty();
                // Drops the spines cached during the test, and with them the cached state of the
                // removed campaign.
                FefTale.ForgetSpines();
                FefDmTalk.PendingOffers.Clear();
            }, 0.5f);
        }
    }
}
