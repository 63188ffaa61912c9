/*
 * A self-test that runs the DM persona features as a chain of steps, each a lambda handed to the
 * shared Step function and yielded through Run. The first step saves the running campaign, the
 * "_tale" memory, the current style and the existing quest ids into locals, then clears the
 * campaign so later checks start from nothing. The steps then check styles, natural rolls, the
 * backstory interview, townsfolk news, improvised stunts, rulings, awards and the vote, the
 * spotlight and the AI tool schemas. Later steps read what earlier ones left behind, so the order
 * matters. The last step puts the saved state back.
 */
using System.Linq;

namespace FairyRace
{
    // v1.7.7 - "the DM everyone wants for an evening": mood styles, backstories,
    // personal stakes, session moments the table remembers,
    // awards, the opener, "what am I missing?", a vote for the best
    // moment, the interview, natural rolls called back, the "@dm improv" stunt
    // that asks how, the spotlight, rulings.
    public static class FefSelfTest177
    {
        /// <summary>
        /// Every check goes through here: a false condition throws with the message, so a step's
        /// lambda stops at its first failed check and the message names what went wrong.
        /// </summary>
        static void E(bool ok, string what) { if (!ok) throw new System.Exception(what); }

        // "fef ..." through the same dispatcher the console uses.
        static string Fef(string line, System.Action<string> Log)
        {
            // Output is trimmed before it is returned, so the Contains checks run on the same text
            // the log shows.
            string output = FefAdmin.RunForTest(line).Trim();
            // Each line of the reply is indented by four spaces so multi-line output stays
            // readable under the command that produced it.
            Log("  > fef " + line + "\n    " + output.Replace("\n", "\n    "));
            return output;
        }

        // The Director as a player lives it: direct address to @dm.
        static string Ask(string me, string line, System.Action<string> Log)
        {
            // Cleared first so the reply logged and returned below comes only from this line, not
            // from an earlier exchange.
            FefDmTalk.LastDirector = "";
            bool to_me = FefDmTalk.Director(me, line);
            Log("    " + me + ": " + line + "\n    DM" + (to_me ? "" : " (hands it on)")
                + ": " + FefDmTalk.LastDirector);
            // A null return means the Director passed the line on; the checks use "== null" to
            // assert that a line was not taken as a DM request.
            return to_me ? FefDmTalk.LastDirector : null;
        }

        /// <summary>
        /// Entry point for the test runner; it only forwards the lazy step sequence as a
        /// non-generic enumerator.
        /// </summary>
        public static System.Collections.IEnumerator Run(Player player, FefSelfTest120.StepFn Step, System.Action<string> Log)
        {
            foreach (var step in Steps(player, Step, Log))
                yield return step;
        }

        /// <summary>
        /// Because this is an iterator, the locals below live across every yield, which is how the
        /// saved campaign, memory, style and quest ids reach the clean-up step.
        /// </summary>
        static System.Collections.Generic.IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, System.Action<string> Log)
        {
            string me = player.GetPlayerName();
            RCampaign saved = null;
            System.Collections.Generic.Dictionary<string, string> saved_mem = null;
            // Read when enumeration begins, before the first step changes the style.
            string saved_style = FefDmPersona.StyleNow;
            var quests_before = new System.Collections.Generic.HashSet<int>();

            yield return Step("v177 set aside the campaign; the DM's styles", () =>
            {
                // The auto DM is stopped before the campaign is swapped out, and the clean-up step
                // does not restart it.
                if (FefAutoDm.Running) FefAutoDm.Stop();
                saved = FefRealmPlus.Campaign;
                System.Collections.Generic.Dictionary<string, string> mem;
                if (FefRealmPlus.Memory.TryGetValue("_tale", out mem))
                    saved_mem = new System.Collections.Generic.Dictionary<string, string>(mem);
                // Quest ids from before the test let clean-up remove only the quests this test
                // added.
                foreach (var q in FefCampaign.Quests) quests_before.Add(q.Id);
                FefRealmPlus.Campaign = null;
                FefRealmPlus.Memory.Remove("_tale");
                FefTale.ForgetSpines();

                // all five styles work, change the voice, touch some lines
                E(FefDmPersona.Styles.Length == 5, "five styles");
                foreach (var style in FefDmPersona.Styles)
                {
                    // The name is passed in lower case and the reply must contain the stored form,
                    // so the test expects matching to ignore case.
                    E(FefDmPersona.SetStyle(style.ToLowerInvariant()).Contains(style), "set style " + style);
                    E(FefDmPersona.StyleNow == style, "style didn't stick: " + style);
                    int changed = 0;
                    // Thirty lines, each made distinct by its number, measure how often a style
                    // decorates a line.
                    for (int i = 0; i < 30; i++)
                    {
                        string line = "The road bends north " + i + ".";
                        string s = FefDmPersona.Styled(line, null);
                        // A style may add words but must keep the original sentence whole.
                        E(s.Contains(line), "styled text lost the words");
                        if (s != line) changed++;
                    }
                    // Between 4 and 20 of 30 must change: 3 changed lines fails as too quiet, 21
                    // fails as too heavy.
                    E(changed >= 4 && changed <= 20, style + ": the style touched " + changed + "/30 lines (want some, not all)");
                    E(FefDmPersona.StyleForAi().Contains(style), "StyleForAi");
                }
                // An unknown style name is answered with the list of styles rather than a change.
                E(FefDmPersona.SetStyle("nonsense").StartsWith("Styles:"), "a bad style should list the styles");

                // "fef autodm style menace" is typed lines too
                Fef("autodm style menace", Log);
                E(FefDmPersona.StyleNow == "Menace", "fef autodm style");

                // the table asks the DM for a style, plainly
                string said = Ask(me, "can you be more cheerful", Log);
                E(said != null && FefDmPersona.StyleNow == "Bard", "asking for cheerful -> Bard: " + said);
                said = Ask(me, "change your style to gritty", Log);
                E(said != null && FefDmPersona.StyleNow == "Gritty", "change your style to gritty");
                // saying what you want to be isn't asking for the DM's style
                E(Ask(me, "I want to be a bard", Log) == null || FefDmPersona.StyleNow == "Gritty",
                    "'I want to be a bard' must not change the DM's style");
                // Storyteller is the style the AI-brain step expects to find in the state text.
                FefDmPersona.SetStyle("Storyteller");
            });

            yield return Step("v177 the session counters, natural rolls and callbacks", () =>
            {
                // Starting a fresh session keeps the moment count below exact: only the two
                // naturals recorded here.
                FefDmPersona.OnSessionStart(true);

                // natural 20s and 1s are recorded, and the DM calls them back
                E(FefDmPersona.Natural(me, "Stealth 20+4 = 24 vs DC 13 - success", "slip past the guard") == 20, "natural 20 parse");
                E(FefDmPersona.Natural(me, "Athletics 1+3 = 4 vs DC 12 - failure", "vault the bar") == 1, "natural 1 parse");
                // With two dice written as "11/20", the first, 11, is the one returned, although
                // the total is 22.
                E(FefDmPersona.Natural(me, "Perception 11/20+2 = 22 vs DC 10 - success", "x") == 11, "advantage parse (first die)");
                E(FefDmPersona.Natural(me, "nothing here", "x") == 0, "a line without a roll");
                var moments = FefDmPersona.Moments();
                // Only the natural 20 and the natural 1 count as moments, so exactly 2 are
                // expected; the 11 and the line with no roll add none.
                E(moments.Count == 2 && moments.All(x => x.Key == me), "moments: " + moments.Count);
                string lore = FefDmPersona.Callback(me);
                E(lore.Contains(me) && (lore.Contains("vault the bar") || lore.Contains("slip past the guard")), "callback: " + lore);
                // A player with no recorded moment gets a fallback line, not an empty string.
                E(FefDmPersona.Callback("Nobody Else").StartsWith("(Nobody has forgotten"), "a callback about someone else's moment");

                // Styled weaves "remember when X?" in, about the player it's for
                bool weaved = false;
                // Callbacks are woven into only some lines, so up to 40 tries are allowed before
                // this counts as a failure.
                for (int i = 0; i < 40 && !weaved; i++)
                    weaved = FefDmPersona.Styled("Line number " + i + " of the test.", me).Contains("remember when");
                E(weaved, "Styled never called back in 40 lines");
                Log("  callback: " + lore);
            });

            yield return Step("v177 the backstory interview, and where it shows up", () =>
            {
                E(!FefDmPersona.HasBackstory(me), "a fresh memory has no backstory");
                E(FefDmPersona.BackstoryText(me).Contains("doesn't know"), "backstory text before");
                // The interview is started through the Director, as a player would start it, and
                // its first question asks where the character is from.
                string first = Ask(me, "interview me", Log);
                E(first != null && FefDmPersona.Interviewing(me) && first.Contains("where is your character from"),
                    "interview me: " + first);
                // a real question during an interview isn't an answer
                E(!FefDmPersona.Intercept(me, "where do we go now?"), "a real question isn't an answer");
                E(FefDmPersona.Intercept(me, "Riverholm, where my mother keeps the forge"), "answer 1");
                // The first answer is kept as "home"; the check needs only its start to be
                // "Riverholm".
                E(FefDmPersona.Backstory(me, "home").StartsWith("Riverholm"), "home not kept: " + FefDmPersona.Backstory(me, "home"));
                E(FefDmPersona.Intercept(me, "my brother Arn, taken by raiders"), "answer 2");
                // The quest count is taken before the third answer because the test expects the
                // new personal quest to appear once the interview ends.
                int quests = FefCampaign.Quests.Count;
                E(FefDmPersona.Intercept(me, "deep water."), "answer 3");
                E(!FefDmPersona.Interviewing(me), "the interview should be over");
                // The trailing period of "deep water." must be dropped from the stored fear.
                E(FefDmPersona.Backstory(me, "fear") == "deep water" && FefDmPersona.HasBackstory(me), "fear: " + FefDmPersona.Backstory(me, "fear"));
                // the DM's closing line, woven from what they said
                Log("  " + FefDmPersona.BackstoryText(me) + "\n  DM: " + FefDmTalk.LastDirector);
                E(FefDmTalk.LastDirector.Contains("Riverholm") && FefDmTalk.LastDirector.Contains("deep water"),
                    "the closing line should weave the answers");
                E(FefCampaign.Quests.Count == quests + 1 && FefCampaign.Quests.Last().Text.Contains("Arn"),
                    "the loss should become a personal thread");
                // fear and backstory outlive a campaign
                string line = FefDmPersona.FearLine();
                E(line.Contains(me) && line.Contains("deep water"), "fear line: " + line);
                E(Fef("past", Log).Contains("Riverholm"), "fef past");
                var newer = new RCampaign { Seed = "v177 other" };
                // The private NewCampaignMemory is called through reflection to start a fresh
                // campaign memory; the backstory and the two moments from the previous step must
                // survive it.
                typeof(FefTale).GetMethod("NewCampaignMemory", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
                    .Invoke(null, new object[] { newer });
                E(FefDmPersona.Backstory(me, "fear") == "deep water" && FefDmPersona.Moments().Count >= 2,
                    "a new campaign forgot the backstory or the moments");
                // a fresh player, skipped
                FefDmPersona.StartInterview("Tester Two");
                E(FefDmPersona.Intercept("Tester Two", "skip") && FefDmPersona.HasBackstory("Tester Two")
                    && !FefDmPersona.Interviewing("Tester Two"), "skip");
            });

            yield return Step("v177 the townsfolk know where you're from", () =>
            {
                // The private News method is fetched by reflection, and the null check gives a
                // clear message if it is absent.
                var news = typeof(FefDialogue).GetMethod("News", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
                E(news != null, "FefDialogue.News");
                var test_realm = FefRealmGen.Generate("v177 village", new System.Collections.Generic.Dictionary<string, string> { { "kind", "village" } }, 1);
                E(test_realm != null && test_realm.Npcs.Count > 0, "no village to talk in");
                // The object is left inactive, so Unity does not run the added component's Awake,
                // OnEnable or Start during the test.
                var go = new UnityEngine.GameObject("v177_npc");
                go.SetActive(false);
                try
                {
                    var npc = go.AddComponent<FefRealmNpc>();
                    npc.Npc = test_realm.Npcs[0]; npc.Realm = test_realm; npc.Index = 0;
                    // TestRealm and the "v177_village" memory stand in for a real realm so the
                    // dialogue can open without a loaded scene.
                    FefDialogue.TestRealm = "v177_village";
                    FefRealmPlus.Mem("v177_village");
                    FefDialogue.Open(npc, "\"Hello.\"");
                    bool named_home = false;
                    string last = "";
                    // News picks among several items, so up to 12 rounds are allowed to hear
                    // Riverholm; the same line must also carry the brother's name.
                    for (int i = 0; i < 12 && !named_home; i++)
                    {
                        last = (string)news.Invoke(null, null);
                        named_home = last.Contains("Riverholm");
                    }
                    E(named_home, "12 rounds of news and nobody mentioned Riverholm (last: " + last + ")");
                    E(last.Contains("Arn"), "the loss isn't mentioned: " + last);
                    Log("  " + npc.Npc.Name + ": " + last);
                }
                finally
                {
                    // The finally block undoes the test realm, the dialogue, the object and its
                    // memory even when a check throws.
                    FefDialogue.TestRealm = null;
                    FefDialogue.Close();
                    UnityEngine.Object.Destroy(go);
                    FefRealmPlus.Memory.Remove("v177_village");
                }
            });

            yield return Step("v177 \"yes, and\": improvised actions get a roll", () =>
            {
                // Keywords in the stunt text pick the skill; skill names come back without spaces,
                // as "AnimalHandling".
                E(FefDmPersona.SkillForImprov("i swing from the chandelier") == "Acrobatics", "chandelier -> Acrobatics");
                E(FefDmPersona.SkillForImprov("i try to juggle the apples") == "Performance", "juggle -> Performance");
                E(FefDmPersona.SkillForImprov("i pet the dog") == "AnimalHandling", "pet -> Animal Handling");
                // Boldness scores reckless wording high (at least 6 here) and careful wording
                // below zero.
                E(FefDmPersona.Boldness("i backflip off the balcony blindfolded") >= 6
                    && FefDmPersona.Boldness("i carefully lift the crate") < 0, "boldness");
                // a stunt names its HOW, a task doesn't
                E(FefDmPersona.Stunt("i dance on the table") && !FefDmPersona.Stunt("i want to go to the hub")
                    && !FefDmPersona.Stunt("can we rest here"), "stunts");
                // Improv takes the raw line and its lower-case form, and returns false when the
                // line names no stunt, leaving it to other handlers.
                E(!FefDmPersona.Improv(me, "can we rest here?", "can we rest here?"), "'can we rest here' isn't a stunt");
                E(!FefDmPersona.Improv(me, "I want to go to the hub", "i want to go to the hub"),
                    "'I want to go to the hub' isn't a stunt");
                // a known skill asks for the check; otherwise it offers four
                string known = Ask(me, "I swing from the chandelier", Log);
                // Either the reply asks for the Acrobatics check, or the roll has already resolved
                // and shows in LastImprov; the next step reads that result.
                E(known != null && (known.Contains("Acrobatics check (DC ")
                    || FefDmPersona.LastImprov.Contains("swing from the chandelier (Acrobatics")),
                    "a known stunt asks for the skill's check: " + known);
            }, 2.5f);

            yield return Step("v177 the improvised roll lands; an unknown approach asks how", () =>
            {
                Log("  result: " + FefDmPersona.LastImprov);
                E(FefDmPersona.LastImprov.Contains(me + " tries to swing from the chandelier"),
                    "the result line: " + FefDmPersona.LastImprov);
                // Cleared so the banner checks below see only the new roll.
                FefDmPersona.LastImprov = "";

                // an unknown stunt: the DM asks how, the next message picks
                string asked = Ask(me, "I grab the banner", Log);
                // A stunt with no matching skill is answered with a question and exactly four
                // approaches in PendingOffers.
                E(asked != null && asked.Contains("how") && FefDmTalk.PendingOffers.Count == 4,
                    "an unknown stunt should offer four approaches: " + asked);
                // Replying "2" picks the second offered approach, which the test expects to be the
                // graceful one rolled as Acrobatics, and it uses up the offers.
                asked = Ask(me, "2", Log);
                E(asked != null && (asked.Contains("Acrobatics check")
                    || FefDmPersona.LastImprov.Contains("grab the banner (Acrobatics")),
                    "picking 'with grace' should roll Acrobatics: " + asked + " / " + FefDmPersona.LastImprov);
                E(FefDmTalk.PendingOffers.Count == 0, "the offer should be used up");
                // questions still go to the Director
                E(Ask(me, "where do we go now?", Log) == null, "'where' must stay with the 1.5.1 Director");
                E(Ask(me, "I search the room", Log) == null, "'I search the room' must stay a check");
                E(Ask(me, "help", Log) == null, "'help' must stay the help line");
            }, 2.5f);

            yield return Step("v177 rulings, \"what am I missing?\", the late joiner", () =>
            {
                // A request to swap skills is answered with a ruling, and the ruling is stored in
                // Rulings for the recap.
                string ruling = Ask(me, "can I use athletics instead?", Log);
                E(ruling != null && ruling.StartsWith("Ruling")
                    && FefDmPersona.Rulings.Any(x => x.Contains("Athletics")), "alternate skill ruling: " + ruling);
                ruling = Ask(me, "do I get advantage because I have the high ground?", Log);
                E(ruling != null && ruling.Contains("you have the high ground")
                    && FefDmPersona.Rulings.Any(x => x.Contains("high ground")), "advantage ruling: " + ruling);
                // Asking for advantage without giving a reason is refused with "Not by itself".
                ruling = Ask(me, "do I get advantage on this?", Log);
                E(ruling != null && ruling.StartsWith("Not by itself"), "advantage with no reason: " + ruling);
                // An unrecognised skill name gets a ruling saying so instead of a swap.
                ruling = Ask(me, "can I use flimflam instead?", Log);
                E(ruling != null && ruling.Contains("don't know a skill"), "unknown skill ruling: " + ruling);
                // The recap must name both stored rulings, the Athletics swap and the high ground.
                ruling = Ask(me, "what did you rule tonight?", Log);
                E(ruling != null && ruling.Contains("Athletics") && ruling.Contains("high ground"), "rulings recap: " + ruling);

                // "what am I missing?" points somewhere, with a destination in view
                string missing = Ask(me, "what am I missing?", Log);
                E(missing != null && missing.Length > 20, "what am I missing: " + missing);
                // and admits it when the campaign isn't there
                E(FefDmPersona.Missing(null).Contains("road"), "missing with nowhere");
                // late joiner: gets the lore
                string late = FefDmPersona.LateRecap(me);
                E(late.Contains(me) && late.Length > 40, "late recap: " + late);
                Log("  late joiner: " + late);
            });

            yield return Step("v177 awards, the opener, the vote", () =>
            {
                // A fresh session resets the talk and roleplay counters before the award tallies.
                FefDmPersona.OnSessionStart(true);
                // two players talk, one roleplays twice, then a brave deed
                for (int i = 0; i < 4; i++) FefDmPersona.OnSaid(me);
                for (int i = 0; i < 6; i++) FefDmPersona.OnSaid("Tester Two");
                FefDmPersona.OnRoleplay("Tester Two");
                FefDmPersona.OnRoleplay("Tester Two");
                FefTale.Do("brave", "v177 leapt the chasm", me, null);
                var awards = FefDmPersona.Awards();
                Log("  " + FefDmPersona.AwardsText());
                // One award per player: the brave deed earns Bravest Idiot, and Tester Two gets
                // Silver Tongue, which the test treats as the next best title they earned.
                E(awards.Count == 2, "one award each for two players: " + awards.Count);
                E(awards.Any(a => a.Who == me && a.Title == "Bravest Idiot"), "the brave deed should give " + me + " Bravest Idiot");
                E(awards.Any(a => a.Who == "Tester Two" && a.Title == "Silver Tongue"), "Tester Two: Silver Tongue (the next best they earned)");
                E(Fef("awards", Log).Contains("Bravest Idiot"), "fef awards");

                // the opener: no campaign, so it still says something memory-shaped
                string opener = FefDmPersona.OpenerText();
                E(opener.Length > 20 && opener.Contains("No tale is running"), "opener with no campaign: " + opener);

                // a vote; the count is final
                FefDmPersona.StartVote(new [] { me, "Tester Two" }, 60f, false);
                E(FefDmPersona.Voting && FefDmTalk.PendingOffers.Count == 2, "vote started");
                // Tester Three is not a candidate but may still vote, and names match regardless
                // of case; the count is 2 for Tester Two and 1 for the local player.
                E(FefDmPersona.Intercept(me, "Vote for Tester Two")
                    && FefDmPersona.Intercept("Tester Two", "vote " + me)
                    && FefDmPersona.Intercept("Tester Three", "vote tester two"), "votes");
                string winner = FefDmPersona.FinishVote();
                E(winner == "Tester Two" && !FefDmPersona.Voting, "the winner: " + winner);
                E(FefDmPersona.Moments().Any(m => m.Key == "Tester Two" && m.Value.Contains("best moment")),
                    "the winner's moment is remembered");
                // Once FinishVote has run, further votes are turned away.
                E(!FefDmPersona.Vote(me, "vote " + me), "no vote after the count");
            });

            yield return Step("v177 the spotlight", () =>
            {
                // Cleared so the next step sees only this call's result.
                FefDmPersona.LastSpotlight = "";
                string said = FefDmPersona.SpotlightTool(me, out var failed);
                E(!failed && said.Contains(me), "spotlight tool: " + said);
                // A player not at the table makes the tool report failure through the out flag.
                FefDmPersona.SpotlightTool("Nobody At All", out failed);
                E(failed, "a spotlight on nobody should fail");
            }, 2.5f);

            yield return Step("v177 AI brain: the new tools are strict, the state knows the table", () =>
            {
                Log("  spotlight: " + FefDmPersona.LastSpotlight);
                // The spotlight result is either still empty or a line that starts with the local
                // player's name and a colon.
                E(FefDmPersona.LastSpotlight.Length == 0 || FefDmPersona.LastSpotlight.StartsWith(me + ":"), "spotlight result: " + FefDmPersona.LastSpotlight);
                var tools = FefAiDm.Tools();
                foreach (var need in new[] { "spotlight", "wrap_up_session" })
                    E(tools.Any(t => FefStrictJson.Str(t, "name") == need), "missing tool " + need);
                // Every tool schema must list as many required names as it has properties; the
                // check compares counts only.
                foreach (var t in tools)
                {
                    var schema = FefStrictJson.Dict(t, "input_schema");
                    var props = FefStrictJson.Dict(schema, "properties");
                    var required = FefStrictJson.List(schema, "required");
                    E(props != null && required != null && required.Count == props.Count, FefStrictJson.Str(t, "name") + ": every property must be required");
                }
                // The same unknown-player spotlight, run through RunTool, must be refused.
                string ok = FefAiDm.RunTool("spotlight", new System.Collections.Generic.Dictionary<string, object> { { "player", "Nobody At All" } }, out bool refused);
                E(refused, "spotlight on nobody via RunTool: " + ok);

                var state = FefAiDm.StateText();
                E(state.Contains("DM style: Storyteller"), "the state has no style");
                E(state.Contains("Backstory: " + me) && state.Contains("Riverholm"), "the state has no backstory");
                E(state.Contains("Moments the table remembers"), "the state has no moments");
                // The rulings section may be absent only when nothing was ruled this session.
                E(state.Contains("Your rulings tonight") || FefDmPersona.Rulings.Count == 0, "the state has no rulings");
                E(FefDmPersona.SystemPrompt.Contains("yes, and") && FefDmPersona.SystemPrompt.Contains("wrap_up_session"), "the prompt doesn't teach the new ways");
                Log("  " + tools.Count + " tools; state message " + state.Length + " chars");
            });

            yield return Step("v177 clean up", () =>
            {
                // Clean-up restores the style first and closes any vote left open by a failed
                // step.
                FefDmPersona.SetStyle(saved_style);
                if (FefDmPersona.Voting) FefDmPersona.FinishVote();
                // Only quests added during the test that are not done are removed; ToList takes a
                // snapshot first, because removing quests while iterating the live collection
                // could change it mid-loop.
                foreach (var q in FefCampaign.Quests.Where(x => !quests_before.Contains(x.Id) && !x.Done).ToList())
                    Fef("quest remove " + q.Id, Log);
                // The saved tale memory goes back, or the key is removed when there was none
                // before.
                if (saved_mem != null) FefRealmPlus.Memory["_tale"] = saved_mem;
                else FefRealmPlus.Memory.Remove("_tale");
                FefRealmPlus.Campaign = saved;
                // The restored campaign is marked dirty and the spines forgotten, as in the first
                // step, and the offers and session counters are reset so no test data lingers.
                FefRealmPlus.Dirty();
                FefTale.ForgetSpines();
                FefDmTalk.PendingOffers.Clear();
                FefDmPersona.OnSessionStart(true);
            }, 0.5f);
        }
    }
}
