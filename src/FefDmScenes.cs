/*
 * Runs one interactive table scene at a time for an automated game master: the static Active scene
 * holds the offered options, each player's picks, the scene's log and its deadlines, and each
 * Start method refuses while one is open and sets Active when it starts. Player chat reaches
 * Intercept, which turns it into an option index through PickIndex, and Talk, which handles recaps
 * and requests for chases, votes and bonds. Both hand off to per-kind pick and resolve methods
 * that roll checks through Check and then offer again or call End. Tick, driven by the DM's loop,
 * times out the open scene through Expired and Timeout, starts at most one queued scene per 8
 * seconds, and runs Watch, which turns chapter changes, trail stages, arrivals and fights into
 * delayed scenes through After and Run. Companions advise, vote or lead by scoring option words
 * against a temperament derived from each name and against their class.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace
{
    // ==============================================================================================
    //  The automated DM's scenes: chases, interrogations, riddles, the road between chapters, the
    //  aftermath of fights, table polls, bonds between characters and returns to raided places.
    //
    //  Scenes are held: the table plays them with the offered choices (buttons, a number or a word
    //  of the option's text), the checks are rolled for the players' own characters and the journal
    //  records the outcome. One scene at a time, with a short queue behind it.
    //
    //      FefDmScenes.Run("chase", () => FefDmScenes.StartChase(realm, null));
    //      bool handled = FefDmScenes.Intercept(who, raw);   // player chat while a scene runs
    //      bool handled = FefDmScenes.Talk(who, text);       // player chat outside the scene's choices
    //
    //  Console: fef scene chase | interrogate [name] | puzzle | montage | aftermath | approach | bond |
    //  stop | status; fef poll <question> | <choice> | <choice>.
    // ==============================================================================================
    public static class FefDmScenes
    {
        // -------------------------------------------------------------------------- config

        public static ConfigEntry<bool> ScenesOn;
        /// <summary>
        /// Read only by Watch before it schedules the approach poll for a new chapter, and an
        /// unbound entry counts as on. Polls opened from chat through Talk or from the console go
        /// straight to StartPoll and do not consult it.
        /// </summary>
        public static ConfigEntry<bool> PollsOn;
        // The table's votes need an answer eventually. 0 = wait as long as it takes (the DM nudges
        // after a few minutes); anything else = how long the DM waits before it decides or moves on.
        public static ConfigEntry<float> WaitSeconds;
        // Whose answer ends a vote: Majority (more than half), Leader (the first one online) or All.
        public static ConfigEntry<string> WaitFor;
        /// <summary>
        /// WaitRule is compared against the literal strings "Leader" and "All". Any other value,
        /// "Majority" included, falls to the majority branch in PollDecided and to the per-voter
        /// list in WaitingFor.
        /// </summary>
        public static readonly string[] WaitForChoices = { "Majority", "Leader", "All" };
        // Seconds of waiting after which the DM nudges the table: 2min, then 5min.
        public static float[] NudgeAt = { 120f, 300f };
        /// <summary>
        /// Running count of nudges across all scenes, bumped by Nudge. The per-question count that
        /// decides which step of NudgeAt comes next is Scene.Nudged, which Offer resets for each
        /// new question.
        /// </summary>
        public static int Nudges = 0;
        public static string LastNudge = "";
        /// <summary>
        /// The last waiting list SendWaiting broadcast, so the "wait|" message goes out only when
        /// the list changes. It starts null, so the first tick with nothing asked still sends one
        /// empty list.
        /// </summary>
        private static string s_waitSent;

        /// <summary>
        /// Binds the two wait settings and is called from Init. The range limits DmWaitSeconds to
        /// 0..3600 and the list limits DmWaitFor to WaitForChoices.
        /// </summary>
        internal static void InitWait(ConfigFile cfg)
        {
            WaitSeconds = cfg.Bind("3 Campaign and DM", "DmWaitSeconds", 0f, FairyRacePlugin.AdminOnly(
                "How long the DM waits for the table to answer a question (a choice, a vote, \"what do you do?\") before it moves on. 0 = wait as long as it takes (it nudges after 2 and 5 minutes).",
                new AcceptableValueRange<float>(0f, 3600f)));
            WaitFor = cfg.Bind("3 Campaign and DM", "DmWaitFor", "Majority", FairyRacePlugin.AdminOnly(
                "Whose answer ends a table vote: Majority (more than half the party), Leader (the host's character, or the first one online) or All.",
                new AcceptableValueList<string>(WaitForChoices)));
        }

        /// <summary>
        /// Negative values are floored to 0, and an unbound entry also reads as 0, which Expired
        /// treats as waiting indefinitely with nudges.
        /// </summary>
        private static float WaitLimit { get { return WaitSeconds == null ? 0f : Mathf.Max(0f, WaitSeconds.Value); } }
        /// <summary>
        /// An unbound entry falls back to the majority rule.
        /// </summary>
        private static string WaitRule { get { return WaitFor == null ? "Majority" : WaitFor.Value; } }

        // A scene is asking while it has choices out and no check is rolling.
        public static bool Asking(Scene s)
        {
            // Example: a chase round with four options out and no roll pending is asking. Once
            // ChasePick sets Busy it is not, and Expired's other branch then cannot expire it
            // while Busy stays set.
            return s != null && !s.Busy && s.Opts != null && s.Opts.Count > 0;
        }

        // Whether the open scene has run out of time: a question waits for WaitLimit (or, at 0, for ever
        // with nudges); anything else runs until its deadline.
        private static bool Expired(Scene s)
        {
            // Once the world chase's deadline has passed, WorldChaseStalled hands the chase to the
            // dice and opens a fresh round, so this tick does not also time it out.
            if (s.Kind == "chase" && WorldChaseStalled(s)) return false;
            // With no question out, the scene expires only when it is idle, has a deadline (Until
            // above 0) and that deadline has passed. While options are out, Until is not consulted
            // and the wait rule below decides instead, so a chase round's 45-second deadline does
            // not cut a question short.
            if (!Asking(s)) return !s.Busy && s.Until > 0f && Time.time > s.Until;
            // Offer normally starts the clock. This starts it on the first tick that sees an
            // asking scene whose clock was never set.
            if (!s.AskSet)
            {
                s.AskedAt = Time.time;
                s.AskSet = true;
            }
            float waited = Time.time - s.AskedAt;
            float limit = WaitLimit;
            // A fixed limit keeps the question open until it has waited longer than WaitLimit.
            // Past that, in Lead mode with a solo player, a companion may answer through Intercept
            // and the scene carries on instead of timing out. Example: DmWaitSeconds 60, waited 61
            // s and no companion leads, so Expired returns true and Tick calls Timeout.
            if (limit > 0f)
            {
                if (waited <= limit) return false;
                return !CompanionLeads(s);
            }
            // With no limit, this walks the remaining nudge thresholds from where this question
            // left off. Example: after 130 s with Nudged 0 there is one nudge at the 120 s step,
            // and the loop stops at 300; a later tick past 300 s gives the second. After the last
            // step nothing more happens, and the question does not expire this way.
            for (int i = s.Nudged; i < NudgeAt.Length; i++)
            {
                if (waited < NudgeAt[i]) break;
                s.Nudged = i + 1;
                Nudge(s);
            }
            return false;
        }

        private static void Nudge(Scene s)
        {
            // Names whoever still owes an answer ("the table" when WaitingFor returns nobody) and
            // repeats up to three of the options so the prompt is visible again in chat.
            List<string> waiting = WaitingFor(s);
            LastNudge = "Still waiting for " + (waiting.Count > 0 ? string.Join(", ", waiting) : "the table") + " - take your time"
                + (s.Opts.Count > 0 ? " (" + string.Join(" / ", s.Opts.Take(3)) + ")" : "") + ".";
            Nudges++;
            Say(LastNudge);
        }

        /// <summary>
        /// The first entry of Party(), or null with nobody in the party. PollDecided and WaitingFor
        /// use it for the Leader rule.
        /// </summary>
        public static string Leader()
        {
            List<FefAutoDm.Member> party = Party();
            return party.Count > 0 ? party[0].Name : null;
        }

        // Who still has to answer the current question.
        public static List<string> WaitingFor(Scene s)
        {
            // Outside a question nobody is waiting. For a poll the voters are Scene.Who, which
            // CompanionVotes can extend, falling back to the whole party when Who is empty. For
            // other kinds the whole party is returned, whoever has already picked.
            List<string> waiting = new List<string>();
            if (!Asking(s)) return waiting;
            List<string> who = s.Kind == "poll" && s.Who.Count > 0 ? s.Who : Party().Select(m => m.Name).ToList();
            if (s.Kind == "poll")
            {
                // Under the Leader rule only the leader is awaited, and only until they have
                // voted.
                if (WaitRule == "Leader")
                {
                    string lead = Leader();
                    if (lead != null && !s.Picks.ContainsKey(lead)) waiting.Add(lead);
                    return waiting;
                }
                return who.Where(n => !s.Picks.ContainsKey(n)).ToList();
            }
            return who;
        }

        // Whether the votes so far settle the poll under the DmWaitFor rule. Companions alone never do.
        public static bool PollDecided(Scene s)
        {
            // With no picks, or with picks only from companions, the poll is not settled, so
            // companions voting first cannot end it for the players. Once a player has voted,
            // companion votes do count in the totals below.
            if (s == null || s.Picks.Count == 0) return false;
            HashSet<string> comps = new HashSet<string>(Companions().Select(c => c.name), StringComparer.OrdinalIgnoreCase);
            if (s.Picks.Keys.All(k => comps.Contains(k))) return false;
            // Example for the majority rule: Who holds two players and one voting companion, so
            // voters is 3. The companion's pick alone is rejected above; once one player votes,
            // Picks is 2 and 2*2 > 3, so the poll is decided. With an empty Who the divisor is
            // floored to 1, so one vote settles it.
            int voters = Mathf.Max(1, s.Who.Count);
            switch (WaitRule)
            {
                case "Leader":
                    string lead = Leader();
                    // With no party at all there is no leader to wait for, so the poll counts as
                    // decided.
                    return lead == null || s.Picks.ContainsKey(lead);
                case "All":
                    // Every name in Who must have a pick, and companions added by CompanionVotes
                    // already have theirs. An empty Who does not settle under this rule and waits
                    // for Timeout.
                    return s.Who.Count > 0 && s.Who.All(w => s.Picks.ContainsKey(w));
                default:
                    return s.Picks.Count * 2 > voters;
            }
        }

        // Runs the clock once for tests: true if the open scene timed out.
        public static bool TestClock()
        {
            // Same path as one Tick, so Expired may nudge or let a companion lead as a side effect
            // before the timeout is decided.
            Scene s = Active;
            if (s == null || !Expired(s)) return false;
            Timeout(s);
            return true;
        }

        // Tells the players whom the table is waiting for, when that changes.
        private static void SendWaiting()
        {
            Scene s = Active;
            // Active may be null here; Asking handles that and yields an empty list. Sending
            // errors are swallowed so messaging cannot break the tick.
            string waiting = Asking(s) ? string.Join(", ", WaitingFor(s)) : "";
            if (waiting == s_waitSent) return;
            s_waitSent = waiting;
            try { FefTale.ToAll("wait|" + FefTale.Clean(waiting)); } catch { }
        }

        /// <summary>
        /// TryWorldChase checks this. Only an explicit false forces the dice, and an unbound entry
        /// lets the world chase run.
        /// </summary>
        public static ConfigEntry<bool> ChaseInWorld;
        public static ConfigEntry<float> ChaseEscapeSeconds;
        public static string LastChaseMode = "";  // "world" | "dice" | reason the dice version was used
        /// <summary>
        /// Falls back to 8 seconds, the bound default, when the setting is unbound.
        /// </summary>
        public static float ChaseEscape { get { return ChaseEscapeSeconds == null ? 8f : ChaseEscapeSeconds.Value; } }

        /// <summary>
        /// Binds the two chase settings and is called from Init; the escape time is limited to
        /// 3..60 seconds.
        /// </summary>
        internal static void InitChase(ConfigFile cfg)
        {
            ChaseInWorld = cfg.Bind("3 Campaign and DM", "ChaseInWorld", true, FairyRacePlugin.AdminOnly(
                "Chases are run in the place itself: the quarry runs the streets and you run after it (carts, ledges, locked gates on the way). Off, or no road nearby: the dice version."));
            ChaseEscapeSeconds = cfg.Bind("3 Campaign and DM", "ChaseEscapeSeconds", 8f, FairyRacePlugin.AdminOnly(
                "In a chase in the world: seconds out of sight before the quarry has got away.",
                new AcceptableValueRange<float>(3f, 60f)));
        }

        // Tries to run the current chase in the place itself. False = the dice version should run.
        private static bool TryWorldChase(Scene s)
        {
            // Set before any of the early returns, so every refusal below leaves "dice" as the
            // recorded mode. OnChaseResult and WorldChaseStalled later overwrite it with their own
            // reasons.
            LastChaseMode = "dice";
            if (ChaseInWorld != null && !ChaseInWorld.Value) return false;
            // Only living members standing in the chase's realm can run it, and the first of them
            // hosts the chaser.
            List<FefAutoDm.Member> party = Party().Where(m => m.Realm == s.Realm && !m.Dead).ToList();
            if (party.Count == 0) return false;
            // the chaser runs inside a player's game; with no routed RPC there must be a local player.
            if (ZRoutedRpc.instance == null && Player.m_localPlayer == null) return false;
            // Busy and an empty option list mean chat is not consumed as picks and Expired does
            // not time the scene out. The 170-second Until is the window WorldChaseStalled gives
            // the world chase before the dice take over.
            s.WorldChase = true;
            s.Busy = true;
            s.Until = Time.time + 170f;
            s.Opts.Clear();
            LastChaseMode = "world";
            // A pipe-separated command of "start", the realm and the quarry. The quarry has its
            // pipes replaced so it cannot add fields; the realm is sent as it is.
            string cmd = "start|" + s.Realm + "|" + FefTale.Clean(Cap(s.Quarry)).Replace("|", "/");
            // Without a routed RPC the chase starts in this process. Otherwise it goes to the peer
            // of the first living member in the realm.
            if (ZRoutedRpc.instance == null)
                FefWorldChase.OnRpc(0, cmd);  // singleplayer: run it here
            else
                ZRoutedRpc.instance.InvokeRoutedRPC(party[0].Peer, "FEF_WorldChase", cmd);
            Say("Run! " + Cap(s.Quarry) + " is through the streets ahead of you - catch them before they're out of sight.");
            return true;
        }

        // called from FefWorldChase.Finished on the server.
        public static void SendChaseResult(string realm, bool caught, string who, bool noPath = false)
        {
            // The reply mirrors the start command: "done", the realm, 1 for caught or 0 for got
            // away, the chaser's cleaned name, and a "nopath" field when no route was found. It is
            // handled in place on the server or with no RPC; a client routes it to the server.
            string cmd = "done|" + realm + "|" + (caught ? "1" : "0") + "|" + FefTale.Clean(who).Replace("|", "/") + (noPath ? "|nopath" : "");
            if (ZRoutedRpc.instance == null || FefRealmPlus.IsServer) FefWorldChase.OnRpc(0, cmd);
            else ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), "FEF_WorldChase", cmd);
        }

        public static void OnChaseResult(string realm, bool caught, string who, bool noPath)
        {
            // Only the server acts on results. A result is dropped if it names another realm, if
            // the open scene is not this world chase, or if the scene has already changed, so a
            // late report cannot end a newer scene.
            if (!FefRealmPlus.IsServer) return;
            Scene s = Active;
            if (s == null || s.Kind != "chase" || !s.WorldChase || s.Realm != realm) return;
            s.WorldChase = false;
            s.Busy = false;
            // With no route the dice take over. Round is still 0 here because the world chase
            // began before any round, so ChaseRound opens round 1 of 3.
            if (noPath)
            {
                LastChaseMode = "dice (no road)";
                ChaseRound(s);  // the dice version takes over for the rest.
                return;
            }
            // The chaser joins Who so that ChaseEnd, which names the last entry of Who as the
            // hero, credits them.
            if (!string.IsNullOrEmpty(who) && !s.Who.Contains(who)) s.Who.Add(who);
            // Two gains or two losses are exactly what ChaseEnd reads as caught or escaped, so the
            // world's verdict maps straight onto the dice outcome.
            s.Succ = caught ? 2 : 0;
            s.Fail = caught ? 0 : 2;
            ChaseEnd(s);
        }

        // called from Expired: a chase the world never reported back on is moved on.
        private static bool WorldChaseStalled(Scene s)
        {
            // Nothing happens until the world chase's Until, 170 s after it began, has passed.
            // After that the flag and Busy are cleared so the dice round that follows can take
            // picks.
            if (!s.WorldChase || Time.time <= s.Until) return false;
            s.WorldChase = false;
            s.Busy = false;
            LastChaseMode = "dice (no answer)";
            ChaseRound(s);
            return true;
        }

        // The companions' part: each one who came along would pick something, in her own manner.
        public static ConfigEntry<string> CompanionsChoose;       // Off | Advise | Vote | Lead
        /// <summary>
        /// Compared as literal strings: "Off" silences AdviseOn, "Vote" enables CompanionVotes and
        /// "Lead" enables CompanionLeads. Advice is given in every mode except Off.
        /// </summary>
        public static readonly string[] ChooseModes = { "Off", "Advise", "Vote", "Lead" };
        /// <summary>
        /// Cleared at the start of every AdviseOn call, so it holds only the advice for the latest
        /// new question.
        /// </summary>
        public static readonly List<string> LastAdvice = new List<string>();
        /// <summary>
        /// Text of the most recent companion lead, kept after the scene ends.
        /// </summary>
        public static string LastLead = "";
        // stand-ins for tests, so the scenes can be exercised with no companions around.
        public static List<(string name, string cls, int marchOrder)> TestCompanions;

        /// <summary>
        /// There are six temperaments. TemperOf picks one by hash modulo the length, so adding or
        /// reordering entries changes every character's temperament.
        /// </summary>
        private static readonly string[] Temperaments = { "bold", "cautious", "kind", "cunning", "curious", "stern" };

        /// <summary>
        /// Binds CompanionsChoose with Advise as its default, and is called from Init.
        /// </summary>
        internal static void InitCompanions(ConfigFile cfg)
        {
            CompanionsChoose = cfg.Bind("3 Campaign and DM", "CompanionsChoose", "Advise", FairyRacePlugin.AdminOnly(
                "Companions and the campaign's choices: Off; Advise (each says what it would pick and why); Vote (they vote in table polls too); Lead (a solo player's companion decides when DmWaitSeconds runs out).",
                new AcceptableValueList<string>(ChooseModes)));
        }
        /// <summary>
        /// An unbound entry behaves as Advise.
        /// </summary>
        private static string ChooseMode { get { return CompanionsChoose == null ? "Advise" : CompanionsChoose.Value; } }

        // Which kind of move each option is: force, stealth, talk, caution, or curiosity.
        private static readonly Dictionary<string, string[]> Words = new Dictionary<string, string[]>
        {
            { "force",   new[] { "fight", "attack", "kick", "force", "hard", "steel", "storm", "charge", "kill", "strike", "smash", "door", "head on", "fast" } },
            { "stealth", new[] { "quiet", "unseen", "sneak", "shadow", "hide", "stealth", "slip", "night", "around" } },
            { "talk",    new[] { "ask", "talk", "open", "spare", "help", "free", "mercy", "parley", "words", "trade", "bribe", "pay", "let" } },
            { "caution", new[] { "wait", "rest", "careful", "back", "slow", "camp", "road", "safe", "leave" } },
            { "curious", new[] { "search", "look", "explore", "read", "study", "ruin", "riddle", "secret", "map", "learn" } },
        };

        // How much one companion wants an option: her way of seeing things, and the kind she always favours.
        private static int Lean(string temper, string cls, string kind)
        {
            // Adds a temperament bonus and a class bonus for one kind of option; an unknown
            // temperament or class adds nothing. Example: a bold Fighter scores force 3+2 = 5 and
            // caution -2, a cautious Rogue scores stealth 1+2 = 3 and force -2, and a kind Cleric
            // scores talk 3+2 = 5.
            int s = 0;
            switch (temper)
            {
                case "bold": s += kind == "force" ? 3 : kind == "caution" ? -2 : 0; break;
                case "cautious": s += kind == "caution" ? 3 : kind == "stealth" ? 1 : kind == "force" ? -2 : 0; break;
                case "kind": s += kind == "talk" ? 3 : kind == "force" ? -1 : 0; break;
                case "cunning": s += kind == "stealth" ? 3 : kind == "talk" ? 1 : 0; break;
                case "curious": s += kind == "curious" ? 3 : kind == "talk" ? 1 : 0; break;
                case "stern": s += kind == "force" ? 2 : kind == "talk" ? -1 : kind == "caution" ? 1 : 0; break;
            }
            switch (cls)
            {
                case "Barbarian": case "Fighter": s += kind == "force" ? 2 : 0; break;
                case "Rogue": case "Ranger": s += kind == "stealth" ? 2 : 0; break;
                case "Paladin": case "Cleric": case "Bard": s += kind == "talk" ? 2 : 0; break;
                case "Druid": case "Wizard": s += kind == "curious" ? 2 : (kind == "caution" ? 1 : 0); break;
            }
            return s;
        }

        /// <summary>
        /// The "temper/" prefix keeps this hash apart from other hashes taken of the same name.
        /// Only the name, case included, decides the temperament, so the same name gets the same
        /// one each time.
        /// </summary>
        public static string TemperOf(string name)
        {
            // sticky per character (a name is a character here): one companion may show the same
            // spirit as another, and need not.
            return Temperaments[Mathf.Abs(("temper/" + name).GetStableHashCode()) % Temperaments.Length];
        }

        private static string KindOf(string opt)
        {
            // For each kind, counts how many of its words occur as substrings of the lowercased
            // option and keeps the kind with the most hits; only a strictly higher count replaces
            // the leader, so a tie keeps the kind met first. Example: "Kick in the doors" hits
            // "kick" and "door" for force, and "Openly, asking questions" hits "open" and "ask"
            // for talk. A word inside a longer word also counts.
            string low = (opt ?? "").ToLowerInvariant();
            string best = null;
            int bestHits = 0;
            foreach (KeyValuePair<string, string[]> kv in Words)
            {
                int n = kv.Value.Count(w => low.Contains(w));
                if (n > bestHits) { bestHits = n; best = kv.Key; }
            }
            return best;  // null: nothing for or against (an odd answer to a riddle, a name...)
        }

        // How a named character would vote: the index into opts, and the reason she would give. -1 if
        // there is nothing to choose from.
        public static int Preference(string name, string cls, IList<string> opts, out string why)
        {
            // Returns -1 with an empty reason when there is nothing to choose from, and callers
            // then skip that companion.
            why = "";
            if (opts == null || opts.Count == 0) return -1;
            string temper = TemperOf(name);
            string plot = null;
            // The second item of the companion's arc. A failure leaves plot null and the quest
            // bonus off; the lowercased option is matched against plot as it is.
            try { plot = FefCompanionArc.ArcFor(name).Item2; } catch { }
            int best = 0, bestScore = int.MinValue;
            for (int i = 0; i < opts.Count; i++)
            {
                string k = KindOf(opts[i]);
                int score = k != null ? Lean(temper, cls, k) : 0;
                // her own quest wants the protagonist looking at it.
                if (plot != null && opts[i].ToLowerInvariant().Contains(plot)) score += 3;
                // Each option's lean is multiplied by 8, and a hash remainder of 0..6 for this
                // name and option is added, so the remainder only separates options of equal lean
                // and does not overturn a whole point. Example: a bold Fighter on the town
                // approach poll scores the quiet and open options 0*8 + r and "Kick in the doors"
                // 5*8 + r, so she picks index 2.
                score = score * 8 + Mathf.Abs((name + "|" + opts[i]).GetStableHashCode()) % 7;  // ties not resolved alphabetically
                if (score > bestScore) { bestScore = score; best = i; }
            }
            // The reason follows the winning option: her own quest's wording first, then its kind,
            // with the temperament choosing between two phrasings for force and for talk. An
            // option of no kind gets a generic line.
            string kind0 = KindOf(opts[best]);
            bool oldfriend = plot != null && opts[best].ToLowerInvariant().Contains(plot);
            why = oldfriend ? "It's the kind of place I told you about. I want to see it."
                : kind0 == "force" ? (temper == "stern" ? "Hesitation gets people killed. Strike first." : "Why creep about? Let's show them what we are.")
                : kind0 == "stealth" ? "Nobody needs to know we were there. Fewer fights, fewer graves."
                : kind0 == "talk" ? (temper == "kind" ? "There are people on the other side of this too. Let's try words." : "Talk costs nothing, and people say more than they mean to.")
                : kind0 == "caution" ? "We'll be no use to anyone dead. Take it slow."
                : kind0 == "curious" ? "There's something here worth knowing. I'd hate to walk past it."
                : (temper == "bold" ? "Either way, I'm with you - but this one feels right." : "My gut says this one.");
            return best;
        }

        // The companions along: up to four owned hirelings, no brawlers and none on an escort quest.
        private static List<(string name, string cls, int marchOrder)> Companions()
        {
            // When the test list is set it replaces the hireling lookup and is returned as it is.
            if (TestCompanions != null) return TestCompanions;
            List<(string name, string cls, int marchOrder)> loot = new List<(string, string, int)>();
            try
            {
                int o = 0;
                // Takes the first four hirelings that are owned, not brawlers and not on an escort
                // quest, in the order FefHireling.All yields them; marchOrder is their position, 0
                // to 3. An exception part-way returns whatever was gathered.
                foreach (FefHireling h in FefHireling.All.Where(h => h != null && h.OwnerId != 0 && !h.IsBrawler && string.IsNullOrEmpty(h.EscortQuest)).Take(4))
                    loot.Add((h.Name, h.Class, o++));
            }
            catch { }
            return loot;
        }

        private static void AdviseOn(Scene s)
        {
            // Called only for a new question, which Offer decides. Off mode, or fewer than two
            // options, leaves the advice empty. Otherwise each companion speaks in turn, as 'Name
            // (temperament class): "option. reason"', even in Vote or Lead mode.
            LastAdvice.Clear();
            if (ChooseMode == "Off" || s == null || s.Opts.Count < 2) return;
            foreach ((string name, string cls, int marchOrder) c in Companions())
            {
                int i = Preference(c.name, c.cls, s.Opts, out string why);
                if (i < 0) continue;
                string said = c.name + " (" + TemperOf(c.name) + " " + FefHire.ClassName(c.cls).ToLowerInvariant() + "): \"" + s.Opts[i] + ". " + why + "\"";
                LastAdvice.Add(said);
                Say(said);
            }
        }

        private static void CompanionVotes(Scene s)
        {
            // Only in Vote mode and only for polls. Each companion's pick is written straight into
            // Picks and she is added to Who, so WaitingFor no longer lists her and the All rule
            // counts her as answered. PollDecided still needs one player's vote before anything
            // settles.
            if (ChooseMode != "Vote" || s == null || s.Kind != "poll") return;
            foreach ((string name, string cls, int marchOrder) c in Companions())
            {
                int i = Preference(c.name, c.cls, s.Opts, out string why);
                if (i < 0) continue;
                s.Picks[c.name] = s.Opts[i];
                if (!s.Who.Contains(c.name)) s.Who.Add(c.name);
            }
        }

        private static bool CompanionLeads(Scene s)
        {
            // Only in Lead mode, with options out and exactly one player, and the companion with
            // the lowest marchOrder answers. With no companions the default tuple has a null name
            // and nothing happens.
            if (ChooseMode != "Lead" || s == null || s.Opts.Count == 0) return false;
            List<FefAutoDm.Member> party = Party();
            if (party.Count != 1) return false;  // never speaks for a party of more than one.
            (string name, string cls, int marchOrder) = Companions().OrderBy(x => x.marchOrder).FirstOrDefault();
            if (string.IsNullOrEmpty(name)) return false;
            int i = Preference(name, cls, s.Opts, out string why);
            if (i < 0) return false;
            LastLead = name + " takes the lead: " + s.Opts[i] + ".";
            Say(LastLead + " \"" + why + "\"");
            // The pick goes in as a 1-based number through Intercept under the player's name, so
            // it takes the same path as the player typing it. The return value tells Expired
            // whether the question was consumed.
            return Intercept(party[0].Name, (i + 1).ToString());
        }

        // which scenes run at the table.
        public static void Init(ConfigFile cfg)
        {
            // Binds the scene and poll switches, then the wait, companion and chase settings, all
            // in one config section. Every getter in this class has a fallback for an unbound
            // entry.
            ScenesOn = cfg.Bind("3 Campaign and DM", "Scenes", true, FairyRacePlugin.AdminOnly(
                "The automated DM runs scenes at the table: chases when the party finds the trail, interrogations of captives, riddles at warded doors, a montage of the road to each new chapter, the aftermath of fights, and the bonds between characters."));
            PollsOn = cfg.Bind("3 Campaign and DM", "TablePolls", true, FairyRacePlugin.AdminOnly(
                "The automated DM lets the table vote on how to go into each new chapter (quietly, openly or by force) and on other choices it puts to everyone."));
            InitWait(cfg);
            InitCompanions(cfg);
            InitChase(cfg);
        }

        // ---------------------------------------------------------------------------------- scene state

        public class Scene
        {
            public string Kind;          // "chase" | "interrogation" | "puzzle" | "montage" | "aftermath" | "poll" | "bond" | "return"
            /// <summary>
            /// Shown in recaps and status; for a poll it is the question itself and goes into the
            /// journal line.
            /// </summary>
            public string Title;
            /// <summary>
            /// A realm key, not a display name; Place turns it into text.
            /// </summary>
            public string Realm;
            public string Quarry;        // chase: what is running | aftermath: the fight | return: the raid kind
            public string Captive;       // interrogation: who is tied up | return: the raid key
            public string PollKind;      // poll: approach|custom | puzzle: lair|relic|ward
            public string Answer;        // puzzle: the true answer
            public string[] Answers = new string[0];  // puzzle: accepted phrasings
            public string Hint1, Hint2;  // puzzle: two clearer nudges, in order of size
            public string Opener;        // puzzle: the riddle as it opened
            public int Round;            // chase: current round
            public int Rounds;           // chase: rounds to a verdict
            public int Succ, Fail;       // chase: progress
            public int Lie = -1;         // interrogation: which of the three lines is the lie (0-2)
            public int Patience;         // interrogation: answers left
            public int Chapter = -1;     // the chapter this scene is about
            public int Wrong;            // puzzle: wrong guesses so far
            public int Hints;            // puzzle: hint level already given (0..)
            public float Until;          // when the current prompt expires (0 = no deadline)
            public float Started;
            public float AskedAt;        // when the current prompt went out (for the wait and the nudges)
            public bool AskSet;          // AskedAt has been set for the current prompt
            public int Nudged;           // nudges already given, 0..NudgeAt.Length
            public bool WorldChase;      // chase: running in the world, waiting on the chaser's verdict
            public bool Busy;            // a check is rolling; ignore picks until it lands
            public bool Fate;            // interrogation: deciding what becomes of the captive
            public bool Spoken;
            public List<string> Opts = new List<string>();   // choices on offer (Raven buttons), in order
            public List<string> Lines = new List<string>();  // captive's three statements (interrogation)
            public List<string> Effects = new List<string>(); // what each true statement buys
            public List<string> Who = new List<string>();    // who takes part (poll: who is voting)
            /// <summary>
            /// Keys compare without regard to case, so "Ana" and "ana" share one entry.
            /// MontagePick, PollPick and CompanionVotes write here.
            /// </summary>
            public Dictionary<string, string> Picks = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // name -> chosen text
            /// <summary>
            /// Say and Big append to it while the scene is Active, including lines sent to one
            /// player only.
            /// </summary>
            public List<string> Log = new List<string>();    // the full run of the scene, in order, for the recap
        }

        /// <summary>
        /// The one open scene, or null. Every Start method refuses while it is set, and the
        /// deferred check callbacks compare Active with the scene they captured, so results that
        /// arrive after End, or after a newer scene has begun, are dropped.
        /// </summary>
        public static Scene Active;

        /// <summary>
        /// Deferred scene starts, each with a label. Run holds at most six and drops any beyond
        /// that, and Tick pops them one at a time.
        /// </summary>
        private static readonly Queue<KeyValuePair<string, Action>> s_queue = new Queue<KeyValuePair<string, Action>>();
        /// <summary>
        /// The earliest time Tick may pop the next queued scene, 8 seconds after the previous pop.
        /// </summary>
        private static float s_nextPop;

        /// <summary>
        /// Kind and summary of the last scene End closed, e.g. "chase: caught", shown by Status.
        /// </summary>
        public static string LastScene = "";
        public static string LastResult = "";
        /// <summary>
        /// Counts scenes closed through End while one was open; ClearAll does not add to it.
        /// </summary>
        public static int Played;

        public static int Queued { get { return s_queue.Count; } }
        // ---------------------------------------------------------------------------------- small helpers

        // Test hooks: TestResult >= 0 forces the next check to this answer (0 fail, 1 pass).
        public static string Last = "";
        public static int TestResult = -1;
        /// <summary>
        /// In test mode StartChase goes straight to the dice unless this is set, so the world-chase
        /// path can be exercised with forced results.
        /// </summary>
        public static bool WorldChaseTest = false;
        /// <summary>
        /// An unbound entry counts as on. It gates scheduling in Watch; Start methods called
        /// directly do not check it.
        /// </summary>
        private static bool On { get { return ScenesOn == null || ScenesOn.Value; } }
        /// <summary>
        /// Any forced result switches the class into test mode: After runs actions at once, checks
        /// report fixed rolls, and rewards and heals are skipped.
        /// </summary>
        private static bool Test { get { return TestResult >= 0; } }
        private static RCampaign C { get { return FefRealmPlus.Campaign; } }

        private static TaleTheme Th { get { return FefTale.Theme; } }
        private static string Place(string realm)
        {
            // Display name of a realm, or "the wilds" for a null or empty key.
            return !string.IsNullOrEmpty(realm) ? FefRealmPlus.RealmName(realm) : "the wilds";
        }
        private static string Cap(string s)
        {
            return FefTale.Cap(s);
        }

        // a line at the table (only to one player if onlyTo is set), kept in the scene's log.
        private static void Say(string text, string onlyTo = null)
        {
            // Stores the line as the latest output for this class and for FefDmTalk, and appends
            // it to the active scene's log even when it goes to one player only. Sending errors
            // are swallowed so narration cannot break a scene.
            if (string.IsNullOrEmpty(text)) return;
            Last = text; FefDmTalk.LastDirector = text;
            if (Active != null) Active.Log.Add(text);
            try { FefAutoDm.Reply(text, onlyTo); } catch { }
        }

        // a narration everyone sees at once (scene beats).
        private static void Big(string text)
        {
            // Same bookkeeping as Say, but sent through Announce to everyone.
            if (string.IsNullOrEmpty(text)) return;
            Last = text; FefDmTalk.LastDirector = text;
            if (Active != null) Active.Log.Add(text);
            try { FefAutoDm.Announce(text); } catch { }
        }

        // Offer choices: remembered for the scene, sent to every player as buttons (Raven panel).
        private static void Offer(Scene s, IEnumerable<string> opts)
        {
            // Empty entries are dropped and at most six are kept, matching the six ordinal words
            // PickIndex knows.
            List<string> list = opts.Where(o => !string.IsNullOrEmpty(o)).Take(6).ToList();
            // asking again without an answer in between is the same question still on the table, not a new one.
            bool asked = !list.SequenceEqual(s.Opts) || !s.AskSet;
            // A new question restarts the wait clock and the nudge steps and lets companions
            // advise. Example: PollPick re-offers the same list after each vote, so the clock
            // keeps running from the first offer and the advice is not repeated; a new chase round
            // has different options and starts over.
            if (asked)
            {
                s.AskedAt = Time.time;
                s.AskSet = true;
                s.Nudged = 0;
            }
            // The list is replaced even when it is unchanged, and the buttons are resent every
            // time.
            s.Opts = list;
            if (asked) try { AdviseOn(s); } catch (Exception e) { Jotunn.Logger.LogWarning("fef scenes: companions: " + e.Message); }
            try { FefDmTalk.ServerOffer(s.Opts); } catch { }
        }

        private static void ClearOffers()
        {
            // Clears FefDmTalk's pending offers and sends an empty offer to every client; failures
            // are ignored.
            try { FefDmTalk.PendingOffers.Clear(); FefTale.ToAll("offer|"); } catch { }
        }

        // run something after a beat of narration (at once in tests or when the DM isn't running).
        internal static void After(float seconds, Action a)
        {
            // In test mode, or with the DM stopped, the action runs synchronously, so chains such
            // as chase, capture and interrogation complete inside one call. Either way, exceptions
            // from the action are logged instead of thrown.
            if (Test || !FefAutoDm.Running)
            {
                try { a(); } catch (Exception e) { Jotunn.Logger.LogWarning("fef scenes: " + e.Message); }
                return;
            }
            FefAutoDm.Later(seconds, () => { try { a(); } catch (Exception e) { Jotunn.Logger.LogWarning("fef scenes: " + e.Message); } });
        }

        // A check for a character. Test mode fakes the result.
        internal static void Check(string who, string skill, int dc, string what, Action<bool, int> done)
        {
            // A forced pass reports a roll of 15 and a forced fail a roll of 3, so the natural-20
            // branches and the 12 and 15 thresholds in AfterPick see fixed values in tests.
            if (Test)
            {
                bool ok = TestResult == 1;
                LastResult = who + " " + skill + " " + (ok ? 15 : 3).ToString() + " vs DC " + dc.ToString() + (ok ? " - success" : " - failure");
                done(ok, ok ? 15 : 3);
                return;
            }
            // Runs the check command through ExecWait with the DC in invariant digits and reads
            // the reply text; success is any "- success" in it, case ignored. The natural die
            // comes from FefDmPersona.Natural and is 0 if that throws. Callers clear the scene's
            // Busy flag inside done.
            FefAutoDm.Run(FefAutoDm.ExecWait(new[] { "check", who, skill, dc.ToString(CultureInfo.InvariantCulture) }, new[] { who }, 8f, res =>
            {
                bool ok = res.IndexOf("- success", StringComparison.OrdinalIgnoreCase) >= 0;
                int d20 = 0;
                try { d20 = FefDmPersona.Natural(who, res, what); } catch { }
                LastResult = res.Replace("\n", " ");
                done(ok, d20);
            }));
        }

        internal static void Inspire(string who)
        {
            // Inspire, Heal and Coins do nothing in test mode and swallow failures.
            try { if (!Test) FefAutoDm.Exec("inspire", who); } catch { }
        }

        internal static void Heal(string who)
        {
            try { if (!Test) FefAutoDm.Exec("heal", who); } catch { }
        }

        internal static void Coins(string who, int n, string msg)
        {
            try
            {
                // Sends a give message to all clients with the cleaned name, the amount, a literal
                // 0 field and the cleaned message.
                if (!Test) FefTale.ToAll("give|" + FefTale.Clean(who) + "|" + n.ToString() + "|0|" + FefTale.Clean(msg));
            }
            catch { }
        }

        internal static void Journal(string text)
        {
            // Every scene's journal line goes under the "CAMPAIGN" heading; failures are ignored.
            try { FefTale.Journal("CAMPAIGN", text); } catch { }
        }

        internal static List<FefAutoDm.Member> Party()
        {
            // Does not throw: a failure yields an empty list, which callers read as nobody online.
            try { return FefAutoDm.Party(); } catch { return new List<FefAutoDm.Member>(); }
        }

        // "Pick Lock (Rogue)" -> "PickLock"; "Perception" -> "Perception".
        private static string SkillOf(string opt)
        {
            // Takes the bracketed word or words at the end of the option and removes their spaces;
            // with no such brackets the skill is Perception. Example: "Cut them off another way
            // (Survival)" gives "Survival" and "Press on" gives "Perception".
            Match m = Regex.Match(opt ?? "", @"\(([A-Za-z ]+)\)\s*$");
            return m.Success ? m.Groups[1].Value.Replace(" ", "") : "Perception";
        }
        private static string Label(string skill)
        {
            // Reverses the space removal by inserting a space between a lowercase letter and the
            // capital after it, so "PickLock" reads "Pick Lock" in the DC announcement.
            return Regex.Replace(skill ?? "", "(?<=[a-z])(?=[A-Z])", " ");
        }

        // ---------------------------------------------------------------------- queue: scenes wait their turn

        // Play a scene now if none is running, otherwise queue `start`.
        // start() is expected to set Active before returning.
        public static void Run(string what, Action start)
        {
            // A scene starts at once only when none is open and no fight is on, and test mode
            // ignores the fight. Otherwise the start is queued, and when six are already waiting
            // the new one is dropped without notice.
            if (Active == null && (!FefCombat.Active || Test))
            {
                start();
                return;
            }
            if (s_queue.Count < 6) s_queue.Enqueue(new KeyValuePair<string, Action>(what, start));
        }

        public static void End(string summary = null)
        {
            // A summary is recorded only when a scene was open, but the offers are cleared in both
            // cases.
            if (Active != null)
            {
                LastScene = Active.Kind + ": " + (summary ?? "over");
                Played++;
            }
            Active = null;
            ClearOffers();
        }

        public static void ClearAll()
        {
            // Drops the open scene and the queue without recording anything in LastScene or
            // Played.
            Active = null;
            s_queue.Clear();
            ClearOffers();
        }

        // ---------------------------------------------------------------------------------- watch for scene seeds

        private static string s_seed = "";
        /// <summary>
        /// Watch's memory of its last pass: the campaign seed it belongs to, the chapter and trail
        /// stage seen, the last fight text, the realms already reached, and when the last montage
        /// ran. s_lastMontage starts far in the past so the first arrival is not held back by the
        /// ten-minute gap.
        /// </summary>
        private static int s_lastChapter = -1;
        private static int s_lastStage = -1;
        private static string s_lastFight = "";
        private static readonly HashSet<string> s_arrived = new HashSet<string>();
        private static float s_lastMontage = -9999f;

        // Called from the autonomous DM's tick. Schedules scenes, ends or times out open ones.
        private static float s_nextWatch;

        /// <summary>
        /// Each tick runs in this order: time out the open scene, maybe start a queued one, look
        /// for new scenes, then tell the players whom the table is waiting for. A scene that throws
        /// while timing out is ended with "error" so it cannot block the queue.
        /// </summary>
        internal static void Tick()
        {
            if (!FefAutoDm.Running) return;
            Scene s = Active;
            if (s != null && Expired(s))
            {
                try { Timeout(s); } catch (Exception e) { Jotunn.Logger.LogWarning("fef scenes: timeout: " + e.Message); End("error"); }
            }
            // A queued scene starts only with nothing open, no fight on and at least 8 seconds
            // since the last pop. Exceptions from its start are logged, and the queue moves on.
            if (Active == null && s_queue.Count > 0 && Time.time >= s_nextPop && !FefCombat.Active)
            {
                s_nextPop = Time.time + 8f;  // one scene at a time
                KeyValuePair<string, Action> next = s_queue.Dequeue();
                try { next.Value(); }
                catch (Exception e) { Jotunn.Logger.LogWarning("fef scenes: " + next.Key + ": " + e.Message); }
            }
            try { Watch(); } catch (Exception e) { Jotunn.Logger.LogWarning("fef scenes: watch: " + e.Message); }
            SendWaiting();
        }

        // What to do when nobody has spoken in time, by scene kind.
        private static void Timeout(Scene s)
        {
            // Each kind has its own fallback for silence, and each either ends the scene or moves
            // it to a next step.
            switch (s.Kind)
            {
                // A chase counts the silence as a lost round, with its own line and no chaser
                // named.
                case "chase": ChaseResolve(s, null, false, 0, "You hesitate a heartbeat too long."); break;
                // An interrogation gets two timeouts. The first skips to deciding the captive's
                // fate; the second, with Fate already true, passes -1, which leaves the captive
                // tied in a shed and credits the first participant.
                case "interrogation":
                    if (s.Fate) Fate(s, null, -1);
                    else { Say("The captive's eyes drift to the door. Time is running out - decide what to do with them."); FateOffer(s); }
                    break;
                case "puzzle": PuzzleGiveUp(s); break;
                case "montage": MontageResolve(s); break;
                case "aftermath": Say("You don't linger. The road calls."); End("pressed on"); break;
                // A poll finishes with whatever votes are in, or the first option if there are
                // none. A return resolves as a failed attempt by the first member listed.
                case "poll": PollFinish(s); break;
                case "bond": Say("Some stories are better told later. (Ask me \"how do we know each other\" any time.)"); End("no answer"); break;
                case "return": ReturnResolve(s, null, 0, false); break;
                default: End("timed out"); break;
            }
        }

        // ------------------------------------------------------------------------------ table: answering scenes

        // Player chat while a scene is open.
        // Returns true if the message was consumed: choices, votes, answers, or scene control.
        public static bool Intercept(string who, string raw)
        {
            Scene s = Active;
            // Nothing is consumed without an open scene or a speaker's name.
            if (s == null || string.IsNullOrEmpty(who)) return false;
            string t = (raw ?? "").Trim();
            // The stop phrase works at any moment, even mid-roll, and ends the scene outright.
            // Example: "skip the riddle" or "end chase".
            if (Regex.IsMatch(t.ToLowerInvariant(), @"^(stop|end|skip) (the )?(scene|chase|puzzle|riddle|poll|vote|montage)\b"))
            {
                Say("As you wish - we'll leave it there."); End("stopped"); return true;
            }
            int i = PickIndex(s, t);
            // In a puzzle, text that is not a choice is tried as a spoken answer. This comes
            // before the Busy check, so a guess can land while a skill check is still rolling.
            if (s.Kind == "puzzle" && i < 0) return PuzzleGuess(s, who, t);
            if (i < 0) return false;
            // Picks made during a roll are consumed and answered privately, so they do not reach
            // the DM as chat.
            if (s.Busy) { Say("Hold on - the dice are still rolling.", who); return true; }
            switch (s.Kind)
            {
                case "chase": ChasePick(s, who, i); break;
                case "interrogation":
                    if (s.Fate) Fate(s, who, i); else InterPick(s, who, i);
                    break;
                case "puzzle": PuzzlePick(s, who, i); break;
                case "montage": MontagePick(s, who, i); break;
                case "aftermath": AfterPick(s, who, i); break;
                case "poll": PollPick(s, who, i); break;
                case "bond": BondPick(s, who, i); break;
                case "return": ReturnPick(s, who, i); break;
                default: return false;
            }
            return true;
        }

        // An index into s.Opts, or -1. Accepts: a number ("2", "2."), an ordinal word ("second"), or a
        // word or two of the option's own text ("the river", "vote for the marsh road").
        public static int PickIndex(Scene s, string raw)
        {
            // Examples with four options: "2." and "vote for 2" give 1, "the third one" gives 2,
            // and "fifth" gives -1 because only ordinals up to the option count are tried. "10"
            // gives -1 because only a single digit is read.
            if (s == null || s.Opts.Count == 0) return -1;
            string t = (raw ?? "").Trim().ToLowerInvariant().TrimEnd('.', '!');
            Match num = Regex.Match(t, @"^(#|option |choice |number |vote |vote for )?(\d)\s*$");
            if (num.Success)
            {
                int n = int.Parse(num.Groups[2].Value, CultureInfo.InvariantCulture) - 1;
                return n >= 0 && n < s.Opts.Count ? n : -1;
            }
            string[] ord = { "first", "second", "third", "fourth", "fifth", "sixth" };
            for (int i = 0; i < ord.Length && i < s.Opts.Count; i++)
                if (Regex.IsMatch(t, @"^(the )?" + ord[i] + @"( one| option)?$")) return i;
            // After a vote or choose prefix is stripped, the text matches an option when it equals
            // the option, equals it without its bracketed skill, or is a prefix of at least four
            // letters of either. The first match wins, so "sprint" picks "Sprint flat out
            // (Athletics)", while words from the middle of an option do not match.
            t = Regex.Replace(t, @"^(vote( for)?|i vote( for)?|i choose|we choose|i pick)\s+", "");
            for (int i = 0; i < s.Opts.Count; i++)
            {
                string opt = s.Opts[i].ToLowerInvariant();
                string core = Regex.Replace(opt, @"\s*\([^)]*\)\s*$", "");  // drop "(Perception)"
                if (t == opt || t == core || (t.Length >= 4 && (opt.StartsWith(t) || core.StartsWith(t)))) return i;
            }
            return -1;
        }

        // ------------------------------------------------------------------------- where scenes grow out of play

        private static void Watch()
        {
            // Runs at most once every 2 seconds.
            if (Time.time < s_nextWatch) return;
            s_nextWatch = Time.time + 2f;
            RCampaign c = C;
            // There is nothing to watch without a campaign or once its chapters are used up.
            if (c == null || c.Current >= c.Chapters.Count) return;
            // A changed seed means a different campaign, so every marker resets along with it.
            if (c.Seed != s_seed)
            {
                s_seed = c.Seed;
                s_lastChapter = c.Current;
                s_lastStage = FefTale.Stage(c.Chapters[c.Current].Realm);
                s_arrived.Clear();
                s_lastFight = FefAutoDm.LastFight;
                return;  // the first pass after a reload only records the present, so nothing fires at boot.
            }
            List<FefAutoDm.Member> party = Party();
            FefTale.Spine cur = FefTale.Current;

            // A new chapter: the table decides how to go in (once).
            if (c.Current != s_lastChapter)
            {
                // A new chapter schedules the approach poll 45 seconds later. By then the campaign
                // must be the same object on the same chapter with no approach tag for that
                // chapter; PollFinish writes "appr:<chapter>", so a settled chapter is not asked
                // again.
                s_lastChapter = c.Current;
                s_lastStage = cur != null ? FefTale.Stage(cur.Realm) : 0;
                if (PollsOn == null || PollsOn.Value)
                {
                    int chapter = c.Current;
                    After(45f, () =>
                    {
                        if (C == c && c.Current == chapter && FefTale.T("appr:" + chapter) == null)
                            Run("approach poll", () => StartApproachPoll());
                    });
                }
            }

            // Stage reached: the trail is warm, but the quarry is still ahead - someone moves first.
            if (cur != null && !cur.Lair)
            {
                int stage = FefTale.Stage(cur.Realm);
                // When the trail crosses from below stage 2 to stage 2 or more in a non-lair
                // chapter, with a living member there, a chase can start, once per chapter. The
                // "chase:<chapter>" marker is written first, so the chance is spent even when the
                // Scenes switch is off or the seed hash leaves a remainder of 0 out of 3.
                if (stage >= 2 && s_lastStage < 2 && FefTale.T("chase:" + cur.Chapter) == null
                    && party.Any(m => m.Realm == cur.Realm && !m.Dead))
                {
                    FefTale.Set("_tale", "chase:" + cur.Chapter, "1");
                    if (On && Mathf.Abs((c.Seed + cur.Chapter.ToString()).GetStableHashCode()) % 3 != 0)
                    {
                        string realm = cur.Realm;
                        After(12f, () => Run("chase", () => StartChase(realm, null)));
                    }
                }
                // Updated on every pass, so a crossing is seen only on the pass where it first
                // shows.
                s_lastStage = stage;
            }

            // The party has reached the place of the current chapter.
            if (cur != null && !s_arrived.Contains(cur.Realm) && party.Any(m => m.Realm == cur.Realm))
            {
                // First arrival of any member in the chapter's realm since the markers were reset.
                // After the first chapter a montage follows 20 s later if ten minutes have passed
                // since the last one. A lair gets its riddle once, guarded by "riddle:lair".
                // Otherwise, a relic realm whose piece is at state 1 or lower gets one per
                // chapter, on chapters with an even hash, and each marker is set when the riddle
                // is scheduled.
                s_arrived.Add(cur.Realm);
                string realm = cur.Realm;
                if (On && cur.Chapter > 0 && Time.time - s_lastMontage > 600f)
                {
                    s_lastMontage = Time.time;
                    After(20f, () => Run("montage", () => StartMontage(realm)));
                }
                if (On && cur.Lair && FefTale.T("riddle:lair") == null)
                {
                    FefTale.Set("_tale", "riddle:lair", "1");
                    After(60f, () => Run("puzzle", () => StartPuzzle(realm, "lair")));
                }
                else if (On && cur.RelicRealm == realm && FefTale.ItemState(cur.RelicId) <= 1
                         && FefTale.T("riddle:" + cur.Chapter) == null
                         && Mathf.Abs((c.Seed + "riddle" + cur.Chapter).GetStableHashCode()) % 2 == 0)
                {
                    FefTale.Set("_tale", "riddle:" + cur.Chapter, "1");
                    After(90f, () => Run("puzzle", () => StartPuzzle(realm, "relic")));
                }
            }

            // A fight just ended: make something of the aftermath.
            if (FefAutoDm.LastFight != s_lastFight)
            {
                // A change in the last-fight text schedules the aftermath 5 seconds later; an
                // empty text only updates the marker.
                s_lastFight = FefAutoDm.LastFight;
                if (On && s_lastFight.Length > 0)
                {
                    string fight = s_lastFight;
                    After(5f, () => Run("aftermath", () => StartAftermath(fight)));
                }
            }
        }

        // ---------------------------------------------------------------------------------------- scene 1: chase

        private static readonly string[] Obstacles =
        {
            "A cart loaded with barrels swings across the lane - they slide under it.",
            "They vault a fence into a pen full of startled goats.",
            "They duck into a crowd and you lose sight of them for a moment.",
            "A low roof, a stack of crates - they scramble up and over.",
            "They hurl a lantern behind them; dry straw catches with a whoosh.",
            "The path forks at the {landmark}; they take the narrow way.",
            "A ditch full of icy water - they leap it without breaking stride.",
            "They kick over a rack of drying fish to block the alley.",
            "A dog the size of a pony takes an interest in all of you.",
            "They grab a rope and swing across a gap you didn't see coming.",
            "Someone shouts \"Thief!\" - at you. A burly local steps into your way.",
            "The ground turns to mud. Every step is a fight."
        };

        /// <summary>
        /// Ten approaches, each with its skill in brackets for SkillOf; ChaseRound offers four of
        /// them per round.
        /// </summary>
        private static readonly string[] Approaches =
        {
            "Sprint flat out (Athletics)", "Leap the obstacle (Acrobatics)", "Cut them off another way (Survival)",
            "Call on the locals to stop them (Persuasion)", "Throw something at their legs (Athletics)",
            "Keep their trail in sight (Perception)", "Bluff that the guards are ahead (Deception)",
            "Scare them into a dead end (Intimidation)", "Slip ahead unseen (Stealth)", "Guess where they're making for (Insight)"
        };

        /// <summary>
        /// Gains and Losses are picked by a hash of the chaser's name and the round, with {who}
        /// replaced by the name.
        /// </summary>
        private static readonly string[] Gains =
        {
            "{who} closes the gap - they can hear the quarry's ragged breathing now.",
            "{who} is right on their heels!",
            "{who} makes it look easy. The quarry glances back, panicking.",
            "{who} takes the hard way and comes out ahead."
        };

        private static readonly string[] Losses =
        {
            "{who} stumbles - the quarry pulls away.",
            "{who} goes the wrong way. Precious seconds lost.",
            "{who} crashes into a stack of baskets. Glorious, and useless.",
            "{who} is too slow; the quarry's laughter drifts back."
        };

        /// <summary>
        /// Names for the captive of a caught chase, and for a console interrogation started without
        /// a name; StartInterrogation falls back to the first entry.
        /// </summary>
        private static readonly string[] CaptiveNames =
        {
            "Skarde", "Hrolla", "Bitter Tom", "Ostra", "Vigge", "Mother Ketil", "Arnulf", "Sigrun", "Two-Fingers Olaf", "Brenna", "Halvar", "the Rat"
        };

        public static bool StartChase(string realm, string quarry)
        {
            if (Active != null) return false;
            RCampaign c = C;
            TaleTheme th = Th;
            FefTale.Spine cur = FefTale.Current;
            string building = cur != null && cur.Building != null ? cur.Building : "shadows";
            // The captive's name is drawn when the chase starts, from the seed, the realm and the
            // frame count, so it is fixed before anyone is caught. The quarry defaults to one of
            // the theme's agents.
            Scene s = new Scene
            {
                Kind = "chase", Title = "The chase", Realm = realm ?? (cur != null ? cur.Realm : null),
                Rounds = 3, Started = Time.time, Chapter = cur != null ? cur.Chapter : -1,
                Captive = CaptiveNames[Mathf.Abs(((c != null ? c.Seed : null) + realm + Time.frameCount).GetStableHashCode()) % CaptiveNames.Length],
                Quarry = quarry ?? ("one of " + th.Agents)
            };
            Active = s;
            // The scene card and the opening line go out before the world chase is tried, so both
            // versions open the same way.
            FefSceneCard.Broadcast("The Chase", Cap(s.Quarry) + " is getting away!");
            Big(Cap(s.Quarry) + " bursts from the " + building + " and runs! After them!");
            if ((Test && !WorldChaseTest) || !TryWorldChase(s)) ChaseRound(s);  // in the world when it can be: the dice are the fallback.
            return true;
        }

        private static void ChaseRound(Scene s)
        {
            // Rounds count from 1. The seed mixes quarry, realm and round, so each round gets its
            // own obstacle and options.
            s.Round++;
            int seed = Mathf.Abs((s.Quarry + s.Realm + s.Round).GetStableHashCode());
            // The obstacle index steps by 5 per round on top of the seed, and slots such as
            // {landmark} are filled by FefTale.Fill.
            string ob = FefTale.Fill(Obstacles[(seed + s.Round * 5) % Obstacles.Length], C, s.Realm);
            List<string> opts = new List<string>();
            // The options walk the ten approaches in steps of 3 from the seed plus the round;
            // since 3 and 10 share no factor, the first four steps are always distinct. Example:
            // with seed plus round leaving 1 modulo 10, the picks are indices 1, 4, 7 and 0, which
            // are leap, throw, scare and sprint.
            for (int i = 0; opts.Count < 4 && i < Approaches.Length; i++)
            {
                string o = Approaches[(seed + i * 3 + s.Round) % Approaches.Length];
                if (!opts.Contains(o)) opts.Add(o);
            }
            // This deadline matters only once no options are out; while the question is open, the
            // wait rule in Expired applies.
            s.Until = Time.time + 45f;
            Say("Round " + s.Round + " of " + s.Rounds + ": " + ob + " What do you do? (" + s.Succ + " gained, " + s.Fail + " lost)");
            Offer(s, opts);
        }

        private static void ChasePick(Scene s, string who, int i)
        {
            string opt = s.Opts[i];
            string skill = SkillOf(opt);
            // Example: with DcNow at 13 the first two rounds are DC 12 and the last round DC 13,
            // and the result is kept within 10..20.
            int dc = Mathf.Clamp(FefAutoDm.DcNow() - 1 + (s.Round == s.Rounds ? 1 : 0), 10, 20);  // last round is the chase
            // Busy blocks further picks until the check lands. The picker joins Who, so the last
            // one to act is named as the hero.
            s.Busy = true;
            if (!s.Who.Contains(who)) s.Who.Add(who);
            Say(who + ": " + Regex.Replace(opt, @"\s*\([^)]*\)$", "") + " - " + Label(skill) + " check, DC " + dc + ".");
            Check(who, skill, dc, "chase " + s.Quarry, (ok, d20) =>
            {
                s.Busy = false;
                ChaseResolve(s, who, ok, d20, null);
            });
        }

        private static void ChaseResolve(Scene s, string who, bool ok, int d20, string why)
        {
            // Ignores results for a scene that has already ended or been replaced.
            if (Active != s) return;
            // A natural 20 adds two gains, which ends the chase at once as caught.
            if (ok)
            {
                s.Succ += d20 == 20 ? 2 : 1;  // a natural 20 closes the gap fully this round
                Say(Gains[Mathf.Abs((who + s.Round).GetStableHashCode()) % Gains.Length].Replace("{who}", who) + (d20 == 20 ? " A natural 20 - they're almost within reach!" : ""));
            }
            else
            {
                // A timeout arrives with a reason line and no chaser, so the loss is narrated with
                // that reason instead of a line from Losses.
                s.Fail++;
                Say(why ?? Losses[Mathf.Abs((who + s.Round).GetStableHashCode()) % Losses.Length].Replace("{who}", who ?? "Someone"));
            }
            // Best of three: two gains, two losses or the last round sends the chase to ChaseEnd 3
            // seconds later. Otherwise the next round follows after the same pause if the scene is
            // still open. Example: gain, loss, then a round-3 gain is caught, while gain, loss,
            // loss escapes.
            if (s.Succ >= 2 || s.Fail >= 2 || s.Round >= s.Rounds) After(3f, () => ChaseEnd(s));
            else After(3f, () => { if (Active == s) ChaseRound(s); });
        }

        private static void ChaseEnd(Scene s)
        {
            // Two or more gains is a capture; anything else is an escape.
            if (Active != s) return;
            RCampaign c = C;
            string place = Place(s.Realm);
            // The hero is the last name in Who, which is the latest chaser to roll or the one the
            // world chase reported. An empty name skips the brave deed.
            string hero = s.Who.Count > 0 ? s.Who[s.Who.Count - 1] : "";
            if (s.Succ >= 2)
            {
                Big(hero + " brings " + s.Quarry + " down in the mud. The chase is over - you have a prisoner: " + s.Captive + ".");
                if (hero.Length > 0) FefTale.Do("brave", "ran down one of " + Th.Agents + " in " + place, hero, s.Realm);
                Journal("The party caught " + s.Captive + ", one of " + Th.Agents + ", after a chase through " + place + ".");
                // The captive and realm are copied before End clears Active, and the interrogation
                // starts with them 4 seconds later.
                string captive = s.Captive, realm = s.Realm;
                End("caught");
                After(4f, () => StartInterrogation(captive, realm));
            }
            else
            {
                Big(Cap(s.Quarry) + " is gone - over a wall, into the dark. And they'll talk. " + FefTale.VFirst(c) + " will know you're coming.");
                // StateForAi reports the "warned:<chapter>" marker. The difficulty rises by one,
                // capped at 3, and a warning letter is queued for the villain.
                if (s.Chapter >= 0) FefTale.Set("_tale", "warned:" + s.Chapter, "1");
                FefAutoDm.Diff = Mathf.Min(3, FefAutoDm.Diff + 1);
                Journal(Cap(s.Quarry) + " escaped the party in " + place + "; " + FefTale.VFirst(c) + " has been warned.");
                try { FefDmWorld.QueueLetter(c != null ? c.Villain : "the enemy", "*", FefDmWorld.VillainWarnedLetter()); } catch { }
                End("escaped");
            }
        }

        // --------------------------------------------------------------------------- scene 2: interrogation

        private static readonly string[] WrongBuildings =
        {
            "old mill", "boathouse", "charcoal pits", "chapel", "granary", "watchtower", "smithy", "tannery", "salt store", "burial mound"
        };

        public static bool StartInterrogation(string captive, string realm)
        {
            if (Active != null) return false;
            RCampaign c = C;
            TaleTheme th = Th;
            FefTale.Spine cur = FefTale.Current;
            // Patience 3 is how many setbacks the captive takes before refusing; failed pressure
            // and wrong accusations spend it.
            Scene s = new Scene
            {
                Kind = "interrogation", Title = "The interrogation", Realm = realm ?? (cur != null ? cur.Realm : null),
                Captive = captive ?? CaptiveNames[0], Patience = 3, Started = Time.time, Chapter = cur != null ? cur.Chapter : -1
            };
            string enemy = FefTale.VFirst(c);
            // the things the captive might admit (true), and the wrong addresses (lies)
            List<KeyValuePair<string, string>> truths = new List<KeyValuePair<string, string>>();
            // Candidate truths in priority order, each tagged with what it unlocks: the trail
            // while the chapter is below stage 2, the relic while its piece is below state 2, the
            // next chapter's target if there is one, then two lore lines. Only the first two that
            // apply are used.
            if (cur != null && !cur.Lair && FefTale.Stage(cur.Realm) < 2 && cur.Building != null)
                truths.Add(new KeyValuePair<string, string>("The others are holed up in the " + cur.Building + ". That's all I know about them.", "trail"));
            if (cur != null && cur.Piece != null && FefTale.ItemState(cur.RelicId) < 2)
                truths.Add(new KeyValuePair<string, string>(Cap(cur.Piece) + "? It's by the " + cur.RelicBuilding + " in " + Place(cur.RelicRealm) + ". " + enemy + " wants it badly.", "relic"));
            if (c != null && c.Current + 1 < c.Chapters.Count)
                truths.Add(new KeyValuePair<string, string>(enemy + "'s next blow falls on " + Place(c.Chapters[c.Current + 1].Realm) + ". Soon.", "next"));
            truths.Add(new KeyValuePair<string, string>(FefTale.Fill(FefTale.Pick(th.Lore1, captive + "lore"), c, s.Realm), "lore"));
            truths.Add(new KeyValuePair<string, string>("There are more of us than you think. " + enemy + " pays in " + (th.Mac ?? "gold") + "-promises, and some of us believe them.", "lore"));
            int seed = Mathf.Abs(((c != null ? c.Seed : null) + captive).GetStableHashCode());
            List<KeyValuePair<string, string>> pick = truths.Take(2).ToList();
            string lie;
            // The lie covers what the two truths leave out: a wrong building when the trail is not
            // among them, otherwise a false retreat when the next target is not, otherwise a
            // boast. Example: when the trail and the relic apply, the lie is the retreat over the
            // mountains.
            if (!pick.Any(x => x.Value == "trail") && cur != null && !cur.Lair && cur.Building != null)
                lie = "The rest of them? Gone to the " + WrongBuildings.Where(w => w != cur.Building).ElementAt(seed % (WrongBuildings.Length - 1)) + ". Go and look, if you like.";
            else if (!pick.Any(x => x.Value == "next") && c != null)
                lie = enemy + " has gone back over the mountains. Given up. You've won - go home.";
            else
                lie = enemy + " doesn't even know your names. You're nothing to them.";
            List<string> lines = pick.Select(x => x.Key).ToList();
            // The lie's slot is the seed modulo 3, and the truths keep their order around it; Lie
            // 1 puts the lie between the two truths. Effects lists only the truths' tags, so
            // ApplyTruths does not act on the lie.
            s.Lie = seed % 3;
            lines.Insert(s.Lie, lie);
            s.Lines = lines;
            foreach (KeyValuePair<string, string> kv in pick) s.Effects.Add(kv.Value);
            Active = s;
            FefSceneCard.Broadcast("The Interrogation", s.Captive + " knows something - and will lie about it");
            Say(s.Captive + " spits blood and grins at you. \"Ask, then. I'll tell you three things - and you'll never know which one is a lie.\"");
            // The lines are numbered 1 to 3 for the players, matching the "That's a lie: N"
            // options.
            for (int i = 0; i < 3; i++) Say("  " + (i + 1) + ". \"" + s.Lines[i] + "\"");
            InterOffer(s);
            return true;
        }

        private static void InterOffer(Scene s)
        {
            s.Until = Time.time + 120f;
            Offer(s, new[]
            {
                "Read them (Insight)", "Lean on them (Intimidation)", "Offer them a way out (Persuasion)",
                "That's a lie: 1", "That's a lie: 2", "That's a lie: 3"
            });
        }

        private static void InterPick(Scene s, string who, int i)
        {
            if (!s.Who.Contains(who)) s.Who.Add(who);
            // Indices 3 to 5 are accusations of the first to third line.
            if (i >= 3) { CallLie(s, who, i - 3); return; }
            string skill = SkillOf(s.Opts[i]);
            // On the last point of patience the DC drops by 2, clamped to 10..20.
            int dc = Mathf.Clamp(FefAutoDm.DcNow() - (s.Patience <= 1 ? 2 : 0), 10, 20);
            s.Busy = true;
            Check(who, skill, dc, "question " + s.Captive, (ok, d20) =>
            {
                s.Busy = false;
                if (Active != s) return;
                // A success with any approach only reveals the lie's number, and an Intimidation
                // success also records a cruel deed. The truths are applied only when someone
                // calls the lie. Failure costs 1 patience for Insight or Persuasion and 2 for
                // Intimidation; from 3, a failed Intimidation and then a failed Insight silence
                // the captive.
                if (skill == "Insight")
                {
                    if (ok) Say(who + " watches their hands. When " + s.Captive + " said number " + (s.Lie + 1) + ", their thumb went white on the chair. (Insight: a tell!)");
                    else { Say(who + " can't read them. " + s.Captive + " stares back, bored."); s.Patience -= 1; }
                }
                else if (skill == "Intimidation")
                {
                    if (ok) { Say(s.Captive + " flinches. \"All right! All right - the second thing... no. Number " + (s.Lie + 1) + ". I made that up.\""); FefTale.Do("cruel", "roughed up " + s.Captive + " for answers", who, s.Realm); }
                    else { Say(s.Captive + " laughs in " + who + "'s face. \"" + FefTale.VFirst(C) + " has done worse to me before breakfast.\""); s.Patience -= 2; }
                }
                else // Persuasion: a way out for information
                {
                    if (ok) Say(s.Captive + " hesitates. \"...You'd let me walk? Then hear this: number " + (s.Lie + 1) + " was a lie.\" They look almost relieved.");
                    else { Say("\"A way out? There's no way out of what I've done.\" " + s.Captive + " turns their face to the wall."); s.Patience -= 1; }
                }
                // At zero patience the questioning ends with nothing applied, and the fate choice
                // follows.
                if (s.Patience <= 0) { Say(s.Captive + " shuts their mouth and won't open it again. Whatever they told you is all you'll get."); FateOffer(s); return; }
                InterOffer(s);
            });
        }

        private static void CallLie(Scene s, string who, int k)
        {
            // A correct call rewards the caller and applies the truths before the fate choice.
            if (k == s.Lie)
            {
                Say(who + " is right. " + s.Captive + " sags in the ropes. \"Fine. FINE. The rest was true.\" (Inspiration for " + who + ")");
                Inspire(who);
                ApplyTruths(s, who);
                FateOffer(s);
            }
            else
            {
                // A wrong call costs 2 patience: from a fresh 3 one wrong guess leaves 1, and a
                // second ends the questioning.
                s.Wrong++;
                s.Patience -= 2;
                Say(s.Captive + " grins. \"Wrong. And now I know you can't tell.\"" + (s.Patience <= 0 ? " They won't say another word." : ""));
                if (s.Patience <= 0) FateOffer(s); else InterOffer(s);
            }
        }

        // What a true statement buys the party, as far as the spine is concerned.
        private static void ApplyTruths(Scene s, string who)
        {
            // Each tag acts on the current chapter. "trail" advances its realm to stage 2, "relic"
            // sets the piece's item state to 1 only from state 0, and "next" or "lore" send a lore
            // level one above the stored one, capped at 2.
            RCampaign c = C;
            FefTale.Spine cur = FefTale.Current;
            foreach (string e in s.Effects)
            {
                if (e == "trail" && cur != null) FefTale.Advance(cur.Realm, 2, "a captive talked", who);
                else if (e == "relic" && cur != null && FefTale.ItemState(cur.RelicId) == 0) FefTale.SetItem(cur.RelicId, 1, who);
                else if (e == "next" || e == "lore") FefTale.Send("lore|" + Mathf.Min(2, FefTale.TI("lore") + 1));
            }
            // The journal keeps the two true lines by skipping the lie's index.
            Journal(s.Captive + " talked: " + string.Join(" / ", s.Lines.Where((x, i) => i != s.Lie)));
        }

        // ------------------------------------------------------------------------ scene 3: deciding fate

        private static void FateOffer(Scene s)
        {
            // With Fate set, Intercept sends picks to Fate and a further timeout resolves it.
            s.Fate = true;
            s.Until = Time.time + 90f;
            Say("And now: what becomes of " + s.Captive + "?");
            Offer(s, new[]
            {
                "Let them go (Mercy)", "Hand them to the law (Lawful)", "Make an example of them (Cruel)", "Turn them - our spy now (Chaotic)"
            });
        }

        private static void Fate(Scene s, string who, int i)
        {
            string place = Place(s.Realm);
            // A timeout arrives without a name, so the first participant, or an empty name, gets
            // the deed.
            who = who ?? (s.Who.Count > 0 ? s.Who[0] : "");
            // Each choice records a deed for the chooser. Mercy also lines up a returning ally and
            // cruelty a grudge from the captive's kin, both through FefTale.Return, and turning
            // the captive stores their cleaned name under "spy".
            switch (i)
            {
                case 0:
                    Say("You cut the ropes. " + s.Captive + " stares at you as if you've gone mad - then runs. \"I won't forget this,\" they call back. They might even mean it.");
                    FefTale.Do("mercy,good", "let " + s.Captive + ", one of " + Th.Agents + ", go free", who, s.Realm);
                    FefTale.Return("ally", s.Captive, 2);
                    break;
                case 1:
                    Say("The " + place + " watch takes " + s.Captive + " away in chains. Justice will be slow, but it will be done.");
                    FefTale.Do("lawful", "handed " + s.Captive + " to the law in " + place, who, s.Realm);
                    break;
                case 2:
                    Say("What you do to " + s.Captive + " is seen by everyone in " + place + ". The message will reach " + FefTale.VFirst(C) + ". So will the fear in people's eyes when they look at you.");
                    FefTale.Do("cruel,evil", "made a bloody example of " + s.Captive + " in " + place, who, s.Realm);
                    FefTale.Return("grudge", "the kin of " + s.Captive, 2);
                    break;
                case 3:
                    Say(s.Captive + " licks their lips. \"A spy. For you. Against " + FefTale.VFirst(C) + ".\" A long pause. \"...Deal. Watch for my letters.\"");
                    FefTale.Do("chaotic", "turned " + s.Captive + " into a spy against " + FefTale.VFirst(C), who, s.Realm);
                    FefTale.Set("_tale", "spy", FefTale.Clean(s.Captive));
                    break;
                default: Say("In the end you leave " + s.Captive + " tied in a shed. Someone will find them. Eventually."); break;
            }
            // Index -1 from a timeout ends the scene as "done"; otherwise the chosen option's text
            // is the summary.
            End(i < 0 ? "done" : (s.Opts.ElementAtOrDefault(i) ?? "done"));
        }

        // --------------------------------------------------------------------------------- scene 4: puzzle

        public class Riddle { public string Q; public string[] A; public string H1, H2; }

        // Twenty-four riddles, each with the answers it accepts and two hints.
        public static readonly Riddle[] Riddles = {
            new Riddle { Q = "I have a mouth but never eat, a bed but never sleep. I run all day and have no feet.",
                A = new[] { "river", "a river", "stream" }, H1 = "You'll find me in every valley.", H2 = "Fish live in my bed." },
            new Riddle { Q = "The more of me you take, the more of me you leave behind.",
                A = new[] { "footsteps", "steps", "footprints", "tracks" }, H1 = "Walk, and you make me.", H2 = "Look behind you in the snow." },
            new Riddle { Q = "Lighter than a feather, yet the strongest jarl cannot hold me long.",
                A = new[] { "breath", "a breath", "your breath" }, H1 = "You are holding me right now. Or you just let me go.", H2 = "Cold mornings make me visible." },
            new Riddle { Q = "I have halls without roofs, forests without trees and seas without water.",
                A = new[] { "map", "a map" }, H1 = "A traveller unrolls me.", H2 = "Ink and parchment are my lands." },
            new Riddle { Q = "Say my name and you break me.",
                A = new[] { "silence" }, H1 = "Even a whisper ruins me.", H2 = "The temple is full of me." },
            new Riddle { Q = "One eye have I, and no sight; I drag a long tail through the cloth.",
                A = new[] { "needle", "a needle" }, H1 = "A tailor's friend.", H2 = "Thread me." },
            new Riddle { Q = "Feed me and I grow; give me a drink and I die.",
                A = new[] { "fire", "a fire", "flame" }, H1 = "I am hungry for wood.", H2 = "Your hearth keeps me." },
            new Riddle { Q = "Born in the cold, I hang from the eaves, and I weep myself away when the sun comes.",
                A = new[] { "icicle", "an icicle", "ice" }, H1 = "Winter's teeth.", H2 = "I drip in spring." },
            new Riddle { Q = "I have teeth, but I never bite; I tame wild things that grow on heads.",
                A = new[] { "comb", "a comb" }, H1 = "Your hair knows me.", H2 = "Bone or wood, with many thin teeth." },
            new Riddle { Q = "You can catch me, but you can never throw me.",
                A = new[] { "cold", "a cold", "chill" }, H1 = "Winter gives me away freely.", H2 = "I make you sneeze." },
            new Riddle { Q = "The one who makes me sells me. The one who buys me never uses me. The one who uses me never knows it.",
                A = new[] { "coffin", "a coffin", "grave" }, H1 = "Carpenters make me for the end.", H2 = "The dead lie in me." },
            new Riddle { Q = "I walk beside you all day and vanish when the lights go out.",
                A = new[] { "shadow", "your shadow", "a shadow" }, H1 = "The sun makes me.", H2 = "I copy every move you make." },
            new Riddle { Q = "The more I dry, the wetter I become.",
                A = new[] { "towel", "a towel", "cloth", "rag" }, H1 = "You reach for me after a bath.", H2 = "Linen, usually." },
            new Riddle { Q = "I run around the whole farmyard and never move a step.",
                A = new[] { "fence", "a fence", "wall" }, H1 = "I keep the goats in.", H2 = "Posts and rails." },
            new Riddle { Q = "I have a head and a tail, but no body and no legs.",
                A = new[] { "coin", "a coin" }, H1 = "Merchants love me.", H2 = "Flip me to decide." },
            new Riddle { Q = "Keep me and I am yours. Share me and I am gone.",
                A = new[] { "secret", "a secret" }, H1 = "Whispered behind hands.", H2 = "The holdout in every village has one." },
            new Riddle { Q = "Full of holes, and still I hold water.",
                A = new[] { "sponge", "a sponge" }, H1 = "I live in the sea, or by the wash basin.", H2 = "Squeeze me." },
            new Riddle { Q = "It is yours, and yet others use it far more than you do.",
                A = new[] { "name", "my name", "your name", "a name" }, H1 = "Your mother gave it to you.", H2 = "People call it out." },
            new Riddle { Q = "A thousand needles, and I cannot sew a thing.",
                A = new[] { "pine", "pine tree", "fir", "hedgehog", "porcupine" }, H1 = "Green all winter.", H2 = "Cones hang from me." },
            new Riddle { Q = "The poor have it. The rich need it. Eat it and you die.",
                A = new[] { "nothing" }, H1 = "Look in an empty bowl.", H2 = "It is less than a crumb." },
            new Riddle { Q = "I can fill the great hall, yet I take up no room at all.",
                A = new[] { "light" }, H1 = "Open the shutters and I pour in.", H2 = "A candle makes me." },
            new Riddle { Q = "I go up and up and never come down.",
                A = new[] { "age", "your age", "years" }, H1 = "Every winter adds to me.", H2 = "Birthdays count me." },
            new Riddle { Q = "What breaks the moment you give it?",
                A = new[] { "promise", "a promise", "oath", "word" }, H1 = "Sworn on a sword, sometimes.", H2 = "Keep it, or break it." },
            new Riddle { Q = "I am always ahead of you, and you can never reach me.",
                A = new[] { "tomorrow", "future", "the future" }, H1 = "Sleep, and I come - and then I'm today.", H2 = "The day after this one." }
        };

        /// <summary>
        /// Chosen by the puzzle's reason: "lair" takes the first, "relic" the second, and anything
        /// else, such as the console's "ward", the third.
        /// </summary>
        private static readonly string[] PuzzleSettings =
        {
            "A door of black stone bars the way, cold to the touch. Words are carved across it, and a hollow where a hand might rest:",
            "A stone seal covers the alcove, its edges glowing faintly. Around the rim, someone carved:",
            "An old ward-post stands in the path, and the air around it hums. On its face:"
        };

        // A number sequence carved in runes: one of four rules, four stones shown, the fifth to be named.
        public static Riddle Sequence(int seed)
        {
            // Example with seed 5: rule 1 and base 2 give stones of i(i+1)/2 + 1 for i = 1..5, so
            // 2, 4, 7 and 11 are shown and 16 is the answer, accepted as "16" or "sixteen". The
            // base runs 1..4. Doubling from 3 gives 3, 6, 12, 24, 48; the two-before rule from 2
            // gives 2, 3, 5, 8, 13; and the same step is base + 2, so base 1 gives 1, 4, 7, 10,
            // 13.
            int rule = Mathf.Abs(seed) % 4;
            int b = 1 + Mathf.Abs(seed / 4) % 4;
            List<int> seen = new List<int>();
            switch (rule)
            {
                case 0: for (int i = 0; i < 5; i++) seen.Add(b * (1 << i)); break;                 // doubling
                case 1: for (int i = 1; i <= 5; i++) seen.Add(i * (i + 1) / 2 + (b - 1)); break;    // growing gaps
                case 2: seen.Add(b); seen.Add(b + 1); for (int i = 2; i < 5; i++) seen.Add(seen[i - 1] + seen[i - 2]); break; // the two before
                default: for (int i = 0; i < 5; i++) seen.Add(b + i * (b + 2)); break;             // same step
            }
            // The fifth value is the answer, and the second hint names the third and fourth
            // stones.
            int next = seen[4];
            string ans = next.ToString(CultureInfo.InvariantCulture);
            string[] hints = { "Each stone is twice the one before.", "The gap between the stones grows by one each time.", "Each stone is the two before it, added together.", "The stones climb by the same step every time." };
            return new Riddle
            {
                Q = "Runes are carved in a row: " + string.Join(", ", seen.Take(4)) + ", and an empty stone. What number belongs on the last stone?",
                A = new[] { ans, NumberWord(seen[4]) },
                H1 = hints[rule],
                H2 = "The last two carved stones are " + seen[2] + " and " + seen[3] + "."
            };
        }
        private static string NumberWord(int n)
        {
            // Words go only up to twenty; beyond that, both accepted answers are the digits.
            string[] w = { "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten", "eleven", "twelve", "thirteen", "fourteen", "fifteen", "sixteen", "seventeen", "eighteen", "nineteen", "twenty" };
            return n >= 0 && n < w.Length ? w[n] : n.ToString(CultureInfo.InvariantCulture);
        }

        public static bool StartPuzzle(string realm, string why, int forceIndex = -1)
        {
            if (Active != null) return false;
            RCampaign c = C;
            // The seed mixes the campaign seed, the realm and the reason, so the same door asks
            // the same riddle each time.
            int seed = Mathf.Abs(((c != null ? c.Seed : null) + realm + why).GetStableHashCode());
            // A forced index below the riddle count picks that riddle, and a larger one seeds a
            // number sequence. Otherwise a seed remainder of 3 out of 4 gives a sequence, and the
            // rest take a riddle by the seed modulo the list length.
            Riddle r = forceIndex >= 0 ? (forceIndex < Riddles.Length ? Riddles[forceIndex] : Sequence(forceIndex)) : (seed % 4 == 3 ? Sequence(seed / 7) : Riddles[seed % Riddles.Length]);
            Scene s = new Scene
            {
                Kind = "puzzle", Title = why == "lair" ? "The sealed door" : "The warded seal",
                Realm = realm, Answer = r.A[0], Answers = r.A, Hint1 = r.H1, Hint2 = r.H2, Started = Time.time, PollKind = why,
                Opener = r.Q, Chapter = FefTale.Current != null ? FefTale.Current.Chapter : -1
            };
            Active = s;
            string setting = why == "lair" ? PuzzleSettings[0] : why == "relic" ? PuzzleSettings[1] : PuzzleSettings[2];
            FefSceneCard.Broadcast(s.Title, "A riddle bars the way");
            Big(setting + " \"" + r.Q + "\"");
            Say("Answer in your own words (just say it), or work at it:");
            // Five minutes, though while the options are out Expired goes by the wait rule. Hints,
            // Arcana and forcing work through the options, and guesses come through chat.
            s.Until = Time.time + 300f;
            Offer(s, new[] { "Study the carvings (Investigation)", "Recall the old lore (History)", "Sense the ward (Arcana)", "Force it open (Athletics)" });
            return true;
        }

        // the spoken guess: stripped of "is it", "the answer is", articles and stray words
        public static string Norm(string t)
        {
            // Example: "Is it... a River?" becomes "is it    a river " once punctuation turns to
            // spaces, then loses the leading "is it" and the article, and is squeezed to "river".
            t = Regex.Replace((t ?? "").ToLowerInvariant(), @"[^a-z0-9 ]", " ");
            t = Regex.Replace(t, @"^\s*(is it|it'?s|it is|the answer is|answer|i say|we say|maybe|um|uh)\s+", "");
            t = Regex.Replace(t, @"\b(a|an|the)\b", " ");
            return Regex.Replace(t, @"\s+", " ").Trim();
        }
        public static bool IsAnswer(Scene s, string raw)
        {
            string g = Norm(raw);
            if (g.Length == 0) return false;
            return s.Answers.Any(a => {
                string A = Norm(a);
                return g == A || Regex.IsMatch(" " + g + " ", @"\s" + Regex.Escape(A) + @"s?\s");
            });
        }

        private static bool PuzzleGuess(Scene s, string who, string raw)
        {
            string low = raw.ToLowerInvariant();
            // Questions go to the DM unless they start with "is it" or "is the answer", which
            // count as guesses.
            if (low.EndsWith("?") && !Regex.IsMatch(low, @"^(is it|is the answer)\b")) return false; // a question, not a guess - DM's business
            if (Regex.IsMatch(low, @"^(where|what now|help|recap|who|how|why|hint)\b"))
            { // asking for help: only a hint is the puzzle's own business
                // Asking for a hint shows the first one every time. The second comes from a ward
                // bite or from a History or Investigation success once the first has been given.
                if (low.StartsWith("hint")) { Hint(s, who, 1); return true; }
                return false;
            }
            if (IsAnswer(s, raw)) { PuzzleSolved(s, who); return true; }
            // A sentence of more than four words that is not the answer passes to the DM and does
            // not count as a wrong guess.
            if (Norm(raw).Split(' ').Length > 4) return false; // a sentence that isn't an answer - leave it to the DM
            s.Wrong++;
            // Every third wrong guess, the ward bites and the next hint comes out; other wrong
            // guesses get a stock line. Example: guess 1 gets "Nothing...", guess 2 "A faint
            // grinding...", guess 3 a bite with the first hint, and guess 6 a bite with the
            // second.
            if (s.Wrong >= 3 && s.Wrong % 3 == 0)
            {
                Say("\"" + raw.Trim() + "\" - and the carvings flare. Cold fire races up " + who + "'s arm. (The ward bites. Three wrong answers.)");
                Hint(s, who, s.Hints + 1);  // a ward bite also gives the next hint
            }
            else Say(new[] { "\"" + raw.Trim() + "\"? The stone stays cold.", "Nothing. The words just sit there, waiting.", "A faint grinding sound... then silence. Not that." }[s.Wrong % 3]);
            return true;
        }

        private static void Hint(Scene s, string who, int level)
        {
            // Hints records the highest level shown, and any level above 1 repeats the second
            // hint.
            s.Hints = Mathf.Max(s.Hints, level);
            Say(level <= 1 ? "A thought, half-remembered: " + s.Hint1 : "Clearer now: " + s.Hint2);
        }

        private static void PuzzlePick(Scene s, string who, int i)
        {
            string skill = SkillOf(s.Opts[i]);
            // Forcing the ward is 4 harder than studying it, and the DC is clamped to 10..22.
            int dc = Mathf.Clamp(FefAutoDm.DcNow() + (skill == "Athletics" ? 4 : 0), 10, 22);
            s.Busy = true;
            Say(who + " - " + Label(skill) + ", DC " + dc + ".");
            Check(who, skill, dc, "the seal", (ok, d20) =>
            {
                s.Busy = false;
                if (Active != s) return;
                // A successful shove ends the scene with the reward for a forced opening, plus an
                // easy encounter for the one who forced it when they are a party member outside
                // tests. A failed shove costs nothing and leaves the options open.
                if (skill == "Athletics")
                {
                    if (ok)
                    {
                        Big(who + " throws their weight against it - and it gives with a crack like thunder. The way is open... and something heard.");
                        Journal(who + " forced the ward open.");
                        PuzzleReward(s, who, false);
                        try { if (!Test && FefAutoDm.FindMember(who) != null) FefAutoDm.SpawnEncounter(who, "easy", false); } catch { } // "something heard" - it comes for them
                        End("forced");
                    }
                    else Say(who + " slams into it and bounces off, numb to the elbow. The carvings seem to laugh.");
                    return;
                }
                // Failing any other approach also costs nothing, and the options stay open.
                if (!ok) { Say(who + " stares at the carvings until the letters swim. Nothing comes."); return; }
                // Arcana gives the answer's first letter, or says it is a number when the first
                // character is a digit; History and Investigation give the next hint.
                if (skill == "Arcana")
                {
                    string a = s.Answer;
                    Say(who + " feels the ward's shape: it waits for a single word" + (char.IsLetter(a[0]) ? ", and it begins with \"" + char.ToUpperInvariant(a[0]) + "\"" : " - a number") + ".");
                }
                else Hint(s, who, s.Hints + 1); // the old lore, as far as it goes
            });
        }

        private static void PuzzleSolved(Scene s, string who)
        {
            // Announces the first accepted form as the answer, whatever phrasing the player used.
            Big("\"" + Cap(s.Answer) + ".\" " + who + " says it, and the carvings flare gold. With a long sigh of old stone, the way opens.");
            Inspire(who);
            try { FefDmPersona.Remember(who, "answered the riddle of the " + (s.PollKind == "lair" ? "sealed door" : "warded seal") + " (" + s.Answer + ")"); } catch { }
            Journal(who + " solved the riddle at " + Place(s.Realm) + ": " + s.Answer + ".");
            PuzzleReward(s, who, true);
            End("solved by " + who);
        }

        // what's found past a solved (or forced) ward: the chapter's relic piece if it lies here, else
        // a hidden cache for a clean solve. A lair door sprung cleanly also lowers the difficulty.
        private static void PuzzleReward(Scene s, string who, bool clean)
        {
            FefTale.Spine cur = FefTale.Current;
            // A relic piece lying in this realm at state 1 or lower takes precedence: it is set to
            // state 1 and nothing else is given.
            if (cur != null && cur.RelicRealm == s.Realm && FefTale.ItemState(cur.RelicId) <= 1)
            {
                FefTale.SetItem(cur.RelicId, 1, who);
                Say("Beyond, in a hollow by the " + cur.RelicBuilding + ", something glows: " + cur.Piece + ".");
                return;
            }
            // The cache holds 20 coins plus 15 per tier of the realm's level, using level 1 when
            // the realm is not cached; tier 2 gives 50. Only a clean solve pays, and only a clean
            // lair solve lowers the difficulty by one, not below 0.
            int coin = 20 + FefRealmPlus.TierOf(FefRep.RealmOfCached(s.Realm)?.Level ?? 1) * 15;
            if (clean) { Coins(who, coin, "A hidden cache: " + coin + " coins"); Say("Behind it: a dusty cache - " + coin + " coins and the bones of whoever failed before you."); }
            if (s.PollKind == "lair")
            {
                try { FefAutoDm.Diff = Mathf.Max(0, FefAutoDm.Diff - (clean ? 1 : 0)); } catch { }
                if (clean) Say("You go in quietly. Whatever waits inside doesn't know you're here yet.");
            }
        }

        private static void PuzzleGiveUp(Scene s)
        {
            Say("The light in the carvings fades. (The answer was \"" + s.Answer + "\".) " + (s.PollKind == "lair"
                ? "The door grinds open on its own - it was only ever a test. But it remembers you failed."
                : "The seal stays shut. Perhaps another way."));
            // A failed lair riddle raises the difficulty by one, capped at 3; other wards simply
            // stay shut.
            if (s.PollKind == "lair") try { FefAutoDm.Diff = Mathf.Min(3, FefAutoDm.Diff + 1); } catch { }
            End("unsolved");
        }

        // --------------------------------------------------------------------------------------- scene 5: travel

        // What each of the party can do on the road, and the skill it takes.
        private static readonly string[] Pastimes = { "Keep watch (Perception)", "Hunt for the pot (Survival)", "Tell stories by the fire (Performance)", "Scout ahead (Stealth)", "Pray at a wayside shrine (Religion)", "Practise with your weapons (Athletics)" };

        public static bool StartMontage(string realm)
        {
            if (Active != null) return false;
            // Only living members take part, and an empty party refuses the scene unless in test
            // mode.
            List<FefAutoDm.Member> party = Party().Where(m => !m.Dead).ToList();
            if (party.Count == 0 && !Test) return false;
            RCampaign c = C;
            TaleTheme th = Th;
            Scene s = new Scene
            {
                Kind = "montage", Title = "The road", Realm = realm, Started = Time.time, Until = Time.time + 60f,
                Who = party.Select(m => m.Name).ToList()
            };
            // Who is filled with the party up front so MontagePick can tell when everyone has
            // chosen.
            Active = s;
            string omen = "The road to " + Place(realm) + " takes two hard days.";
            int seed = Mathf.Abs((realm + (c != null ? c.Seed : null)).GetStableHashCode());
            string[] omens = { omen, "Three days of rain and mud lie between you and " + Place(realm) + ".", "The way to " + Place(realm) + " winds through empty country." };
            // One of three openings is chosen by the realm and the seed, and the theme's omens add
            // a second line.
            omen = omens[seed % omens.Length];
            FefSceneCard.Broadcast("The Road", "to " + Place(realm));
            Say(omen + " " + FefTale.Fill(FefTale.Pick(th.Omens, realm + "road"), c, realm) + " Each of you - what did you do on the way?");
            Offer(s, Pastimes);
            return true;
        }

        private static void MontagePick(Scene s, string who, int i)
        {
            // One pastime per person; a second pick is refused privately. Someone not yet in Who
            // is added as they pick.
            if (s.Picks.ContainsKey(who)) { Say(who + " already chose - " + s.Picks[who].ToLowerInvariant() + ".", who); return; }
            s.Picks[who] = s.Opts[i];
            if (!s.Who.Contains(who)) s.Who.Add(who);
            Say(who + ": " + Regex.Replace(s.Opts[i], @"\s*\([^)]*\)$", "").ToLowerInvariant() + ".");
            // When everyone in Who has picked, the road resolves at once. Otherwise the same
            // options are offered again, which does not restart the wait.
            if (s.Who.All(w => s.Picks.ContainsKey(w))) MontageResolve(s);
            else Offer(s, s.Opts);
        }

        private static void MontageResolve(Scene s)
        {
            // Refuses a second call while its checks are running, since a timeout can also reach
            // it.
            if (Active != s || s.Busy) return;
            // A timeout with no picks at all ends the scene quietly.
            if (s.Picks.Count == 0)
            {
                Say("You keep your heads down and walk. Nothing much happens - which, out here, is a blessing.");
                End("quiet road");
                return;
            }
            // The checks run one after another, each callback starting the next, at a fixed DC 12
            // and in the order of the copied picks. Busy stays set until the last one lands, and
            // then MontageEnd tells all the results.
            s.Busy = true;
            List<KeyValuePair<string, string>> todo = new List<KeyValuePair<string, string>>(s.Picks);
            List<string> told = new List<string>();
            int k = 0;
            void next()
            {
                if (k >= todo.Count) { s.Busy = false; MontageEnd(s, told); return; }
                KeyValuePair<string, string> kv = todo[k++];
                string skill = SkillOf(kv.Value);
                Check(kv.Key, skill, 12, kv.Value, (ok, d20) => { told.Add(MontageLine(s, kv.Key, kv.Value, ok, d20)); next(); });
            }
            next();
        }

        // what a pastime buys the party on the road (and what a failed one costs), in character
        private static string MontageLine(Scene s, string who, string pick, bool ok, int d20)
        {
            string opt = pick.ToLowerInvariant();
            RCampaign c = C;
            FefTale.Spine cur = FefTale.Current;
            // The outcome is chosen by how the pick's text starts, so these prefixes must match
            // the Pastimes entries. Anything that matches none falls to the last case, weapons
            // practice.
            if (opt.StartsWith("keep watch"))
            {
                // A successful watch sets the last-encounter time to now.
                if (ok) { FefAutoDm.LastEncounterAt = Time.time; return who + " kept the watch, and when something circled the camp in the dark, " + who + " was awake for it. Nobody was caught sleeping."; }
                return who + " was meant to keep watch. The snoring said otherwise.";
            }
            if (opt.StartsWith("hunt"))
            {
                // A good hunt heals everyone in Who, which is the whole party listed for the road.
                if (ok) { foreach (string w in s.Who) Heal(w); return who + " brought back a fat buck, and everyone ate like jarls (the party is rested)."; }
                return who + " came back with two mushrooms and a story about the one that got away.";
            }
            if (opt.StartsWith("tell stories"))
            {
                if (ok) { Inspire(who); try { FefDmPersona.Remember(who, "told the story by the fire that nobody can stop retelling"); } catch { } return who + "'s story by the fire had everyone laughing - and one line in it everyone will be quoting for weeks (Inspiration)."; }
                return who + " told a long story about a goat. It did not land.";
            }
            if (opt.StartsWith("scout"))
            {
                if (ok)
                {
                    // A good scout is sent a private hint from FefDmTalk; an empty hint sends
                    // nothing extra.
                    string hint = c != null ? FefDmTalk.HintText(who, FefAutoDm.FindMember(who), c) : "";
                    if (hint.Length > 0) Say("(" + who + ", what you saw scouting: " + hint + ")", who);  // told to the scout alone
                    return who + " slipped ahead and came back with a look on their face: they know what's waiting.";
                }
                return who + " scouted ahead and found... more road.";
            }
            if (opt.StartsWith("pray"))
            {
                if (ok) { Inspire(who); return who + " knelt at a mossy wayside shrine, and for a moment the wind smelled of summer (Inspiration)."; }
                return who + " prayed. If the gods heard, they kept it to themselves.";
            }
            if (ok) { Heal(who); return who + " drilled until their arms burned - sharper now than when you set out."; }
            return who + " practised a fancy move and fell in the river.";
        }

        private static void MontageEnd(Scene s, List<string> told)
        {
            if (Active != s) return;
            // two of them did the same thing: an existing bond between them gets its line
            try
            {
                // Pairs who chose the same pastime get a shared line, but only if a bond already
                // exists between them, and only the first two of a group are paired. Errors here
                // are ignored so the road still ends.
                foreach (IGrouping<string, KeyValuePair<string, string>> g in s.Picks.GroupBy(kv => kv.Value).Where(g => g.Count() >= 2))
                {
                    List<string> two = g.Take(2).Select(kv => kv.Key).ToList();
                    string had = FefDmWorld.Bond(two[0], two[1]);
                    if (had.Length > 0) told.Add(two[0] + " and " + two[1] + " (" + FefDmWorld.BondWord(had) + ") did it together, the way they always have.");
                }
            }
            catch { }
            foreach (string line in told) Say(line);
            Big("And so you come to " + Place(s.Realm) + ".");
            End("arrived");
        }

        // ------------------------------------------------------------------------------ scene 6: fight aftermath

        public static bool StartAftermath(string fight)
        {
            if (Active != null) return false;
            List<FefAutoDm.Member> party = Party();
            // The realm is the first party member's, and Quarry holds the fight text.
            Scene s = new Scene
            {
                Kind = "aftermath", Title = "Aftermath", Realm = party.FirstOrDefault()?.Realm,
                Started = Time.time, Until = Time.time + 60f, Quarry = fight ?? ""
            };
            Active = s;
            string f = (fight ?? "").ToLowerInvariant();
            // The mood comes from words in the fight text, checked in this order: "death",
            // "reviv", "close call".
            string read = f.Contains("death") ? "The fighting stops. Not everyone is standing. The silence after is the worst part."
                        : f.Contains("reviv") ? "It's over - but it was close. Someone nearly didn't get up."
                        : f.Contains("close call") ? "You're alive. Bloodied, shaking, alive."
                        : "The last of them falls. Your breath steams in the air; your blade is red to the hilt.";
            FefSceneCard.Broadcast("Aftermath", f.Contains("death") ? "Not everyone is standing" : "The fighting is over");
            Say(read + " What now?");
            Offer(s, new[] { "Search the fallen (Investigation)", "Tend the wounded (Medicine)", "Say words over the dead (Religion)", "Press on" });
            return true;
        }

        private static void AfterPick(Scene s, string who, int i)
        {
            // Pressing on moves the last-encounter time to at least 60 seconds ago and never moves
            // it forward.
            if (i == 3) { Say("No time to linger. You press on."); FefAutoDm.LastEncounterAt = Mathf.Min(FefAutoDm.LastEncounterAt, Time.time - 60f); End("pressed on"); return; }
            string skill = SkillOf(s.Opts[i]);
            s.Busy = true;
            // Every other choice is one DC 11 check, and the aftermath ends once it lands, pass or
            // fail.
            Check(who, skill, 11, "the aftermath", (ok, d20) =>
            {
                s.Busy = false;
                if (Active != s) return;
                FefTale.Spine cur = FefTale.Current;
                if (skill == "Investigation")
                {
                    if (ok)
                    {
                        // Coins rise with the difficulty as 10 + 5 × max(1, Diff + 1), so Diff 0
                        // gives 15, Diff 2 gives 25 and Diff 3 gives 30.
                        int coin = 10 + 5 * Mathf.Max(1, FefAutoDm.Diff + 1);
                        Coins(who, coin, coin + " coins from the fallen");
                        string gift = "";
                        // A roll of 12 or more also finds the relic map while the piece is at
                        // state 0. Failing that, 15 or more finds a note that moves a non-lair
                        // chapter from below stage 2 to stage 2.
                        if (cur != null && FefTale.ItemState(cur.RelicId) == 0 && d20 >= 12) { FefTale.SetItem(cur.RelicId, 1, who); gift = " And a scrap of map, with a mark by the " + cur.RelicBuilding + " in " + Place(cur.RelicRealm) + " - the " + cur.Piece + "!"; }
                        else if (cur != null && !cur.Lair && FefTale.Stage(cur.Realm) < 2 && d20 >= 15) { FefTale.Advance(cur.Realm, 2, "a note on the fallen", who); gift = " A crumpled note: orders to meet at the " + cur.Building + "."; }
                        Say(who + " goes through their pockets: " + coin + " coins." + gift);
                    }
                    else Say(who + " finds nothing but lint, a bad smell and a tooth.");
                }
                else if (skill == "Medicine")
                {
                    if (ok) { foreach (FefAutoDm.Member m in Party()) Heal(m.Name); Say(who + " binds every wound and splints every finger. Everyone is back on their feet."); }
                    else Say(who + " does their best. It's not a pretty job, but nobody's bleeding out.");
                }
                else // Religion
                {
                    if (ok) { Inspire(who); Say(who + " speaks over the fallen - friend and foe alike. The words are simple, and right. (Inspiration)"); }
                    else Say(who + " fumbles for words that won't come. The wind takes care of the rest.");
                }
                End(skill);
            });
        }

        // -------------------------------------------------------------------------------- scene 7: table polls

        public static bool StartPoll(string question, IEnumerable<string> options, float seconds, string kind)
        {
            if (Active != null) return false;
            // Options are cleaned, blanks are dropped and at most six are kept; fewer than two
            // refuses the poll.
            List<string> opts = options.Select(o => FefTale.Clean(o)).Where(o => o.Length > 0).Take(6).ToList();
            if (opts.Count < 2) return false;
            // The deadline is clamped to 15..180 seconds, so 300 becomes 180, but while the
            // question is out the wait rule applies instead.
            Scene s = new Scene { Kind = "poll", Title = question, PollKind = kind ?? "custom", Started = Time.time, Until = Time.time + Mathf.Clamp(seconds, 15f, 180f) };
            // The voters are the party at the start, and a later voter is added in PollPick.
            s.Who = Party().Select(m => m.Name).ToList();
            Active = s;
            FefSceneCard.Broadcast("The Table Decides", question);
            // Only a fixed wait is announced, and the number given is the configured wait, not
            // this poll's own deadline.
            Say("The table decides: " + question + " Vote with the buttons or a number" + (WaitLimit > 0f ? " - " + Mathf.RoundToInt(WaitLimit) + " seconds." : "."));
            Offer(s, opts);
            // Companions vote after the offer, so their advice from Offer comes before their votes
            // land.
            CompanionVotes(s);
            return true;
        }

        public static bool StartApproachPoll()
        {
            RCampaign c = C;
            FefTale.Spine cur = FefTale.Current;
            if (c == null || cur == null) return false;
            string place = Place(cur.Realm);
            // Option order matters: PollFinish maps index 0 to quiet, 1 to open and anything else
            // to force.
            return StartPoll("How do you go into " + place + "?", cur.Lair
                ? new[] { "Quietly, unseen", "Openly - let them see us coming", "Hit them hard and fast" }
                : new[] { "Quietly, unseen", "Openly, asking questions", "Kick in the doors" }, 60f, "approach");
        }

        private static void PollPick(Scene s, string who, int i)
        {
            // A repeat voter replaces their earlier pick. After each vote the poll is checked for
            // a decision and otherwise re-offered, with the clock kept running.
            bool changed = s.Picks.ContainsKey(who);
            s.Picks[who] = s.Opts[i];
            if (!s.Who.Contains(who)) s.Who.Add(who);
            Say(who + (changed ? " changes their vote: " : " votes: ") + s.Opts[i] + ".");
            if (PollDecided(s)) PollFinish(s);
            else Offer(s, s.Opts);
        }

        public static string PollWinner(Scene s)
        {
            if (s.Picks.Count == 0) return null;
            // The most votes win, and a tie goes to the option listed first. Example: options A
            // and B with votes A, B, B, A give A.
            return s.Picks.Values.GroupBy(v => v).OrderByDescending(x => x.Count()).ThenBy(x => s.Opts.IndexOf(x.Key)).ToList()[0].Key;
        }

        private static void PollFinish(Scene s)
        {
            if (Active != s) return;
            // With no votes, the first option wins.
            string win = PollWinner(s) ?? s.Opts[0];
            // The announcement shows the winner's votes out of all votes cast.
            int votes = s.Picks.Values.Count(v => v == win);
            Big("The table has spoken" + (s.Picks.Count > 0 ? " (" + votes + " of " + s.Picks.Count + ")" : " (nobody voted - the DM decides)") + ": " + win + ".");
            Journal("The table chose: " + s.Title + " -> " + win);
            RCampaign c = C;
            FefTale.Spine cur = FefTale.Current;
            if (s.PollKind == "approach" && c != null && cur != null)
            {
                int idx = s.Opts.IndexOf(win);
                string tag = idx == 1 ? "open" : idx == 0 ? "quiet" : "force";
                FefTale.Set("_tale", "appr:" + cur.Chapter, tag);
                if (tag == "quiet")
                {
                    // A quiet approach sets the last-encounter time to now.
                    FefAutoDm.LastEncounterAt = Time.time;
                    Say("You keep to the shadows. Fewer eyes on you - fewer fights - but the townsfolk won't know your faces.");
                }
                else if (tag == "open")
                {
                    // An open approach raises the disposition of the chapter's named lead and
                    // witness by one each.
                    foreach (string npc in new[] { cur.LeadName, cur.WitnessName }.Where(x => x != null))
                        FefDialogue.ChangeDisp(cur.Realm, npc, 1);
                    Say("You walk in with your heads up and your hands open. People will talk to you - " + (cur.WitnessName != null ? cur.WitnessName + " most of all." : "and the enemy will hear you're here."));
                }
                else // force: steel out first
                {
                    // Force raises the difficulty by one (max 3) and sets the last-encounter time
                    // Pace minus 45 seconds in the past; with a Pace of 300 it reads as 255
                    // seconds ago. A non-lair chapter still at stage 0 advances to stage 1,
                    // credited to the first voter listed.
                    FefAutoDm.Diff = Mathf.Min(3, FefAutoDm.Diff + 1);
                    FefAutoDm.LastEncounterAt = Time.time - FefAutoDm.Pace() + 45f; // the next fight comes sooner
                    Say("Steel out, no waiting. The enemy will meet you head on - harder fights, and soon - but they won't have time to hide what they're doing.");
                    if (!cur.Lair && FefTale.Stage(cur.Realm) < 1) FefTale.Advance(cur.Realm, 1, "the party came in hard", s.Who.FirstOrDefault() ?? "");
                }
            }
            else if (s.PollKind == "custom")
            {
                // A custom poll hands its outcome to the DM's AI as a beat to narrate.
                try { FefAutoDm.Beat("The table voted on \"" + s.Title + "\": " + win + ". Play out what that choice means in one or two sentences.", null); } catch { }
            }
            End(win);
        }

        // ------------------------------------------------------------------------------------- scene 8: bonds

        public static readonly string[] BondKinds = { "Old friends", "Kin by blood or oath", "Rivals", "One owes the other a life", "Strangers, until now" };

        public static bool StartBond(string a, string b)
        {
            if (Active != null || string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            Scene s = new Scene { Kind = "bond", Title = "Bond", Started = Time.time, Until = Time.time + 90f };
            s.Who = new List<string> { a, b };
            Active = s;
            FefSceneCard.Broadcast("Bonds", a + " & " + b);
            Say(a + " and " + b + " - tell me: how do your characters know each other?");
            Offer(s, BondKinds);
            return true;
        }

        private static void BondPick(Scene s, string who, int i)
        {
            // Only the two named may answer; anyone else is told privately, and the pick is
            // consumed.
            if (!s.Who.Contains(who)) { Say("That's for " + s.Who[0] + " and " + s.Who[1] + " to answer.", who); return; }
            string a = s.Who[0], b = s.Who[1];
            // The index is clamped to 0..4, matching BondKinds one to one. For a debt, the other
            // of the two owes the one who picked.
            string kind = new[] { "friends", "kin", "rivals", "debt", "strangers" }[Mathf.Clamp(i, 0, 4)];
            FefDmWorld.SetBond(a, b, kind);
            Say(kind == "friends" ? "Old friends, then. You've shared bad ale and worse roads - and you'd go back for each other without thinking."
              : kind == "kin" ? "Kin. Blood, or an oath that runs as deep. Whatever happens, you two face it together."
              : kind == "rivals" ? "Rivals! Every check, every kill, every coin - someone is keeping score. (I am.)"
              : kind == "debt" ? (who == a ? b : a) + " owes " + who + " a life - and debts like that get paid, one way or another."
              : "Strangers. For now. The road has a way of changing that.");
            Journal(a + " and " + b + ": " + FefDmWorld.BondWord(kind) + ".");
            End(kind);
        }

        // ------------------------------------------------------------------------ scene 9: a return to a raided place

        // a raid happened: let the party go back for their people and make things right.
        public static bool StartReturn(string realm, string kind, string raidKey)
        {
            if (Active != null) return false;
            // A return reuses fields: Quarry holds the raid kind and Captive the raid key later
            // passed to RaidHelped. Only members in that realm are listed.
            Scene s = new Scene { Kind = "return", Title = "The return", Realm = realm, Quarry = kind, Captive = raidKey, Started = Time.time, Until = Time.time + 90f,
                Who = Party().Where(m => m.Realm == realm).Select(m => m.Name).ToList() };
            Active = s;
            FefSceneCard.Broadcast("The Return", Place(realm) + " remembers");
            Say("You come back to " + Place(realm) + ". " + FefDmWorld.RaidAftermath(kind, realm) + " The people look up as you come in. How do you help?");
            Offer(s, new[] { "Help them rebuild (Athletics)", "Tend the hurt (Medicine)", "Hunt down the raiders (Survival)", "Speak for the dead (Religion)" });
            return true;
        }

        private static void ReturnPick(Scene s, string who, int i)
        {
            string skill = SkillOf(s.Opts[i]);
            s.Busy = true;
            // Each kind of help is one DC 12 check, and the scene ends either way.
            Check(who, skill, 12, "help " + Place(s.Realm), (ok, d20) =>
            {
                s.Busy = false;
                ReturnResolve(s, who, i, ok);
            });
        }

        private static void ReturnResolve(Scene s, string who, int i, bool ok)
        {
            if (Active != s) return;
            who = who ?? s.Who.FirstOrDefault() ?? "";
            string place = Place(s.Realm);
            // The act text follows the chosen index, and a timeout passes 0.
            string act = i == 0 ? "rebuilt what was burned" : i == 1 ? "tended the hurt" : i == 2 ? "hunted down the raiders" : i == 3 ? "spoke for the dead" : "came back";
            if (ok) Say(who + " " + act + " - and " + place + " will not forget it. Faces that were hard when you walked in are softer now.");
            else Say(who + " tries. It's not enough to undo what was done, but you came back. That counts for something here.");
            // RaidHelped gets the raid key, the realm, the helper, the result and the act; errors
            // are logged and the scene still ends.
            try { FefDmWorld.RaidHelped(s.Captive, s.Realm, who, ok, act); } catch (Exception e) { Jotunn.Logger.LogWarning("fef scenes: return: " + e.Message); }
            End(ok ? "helped" : "tried");
        }

        // ------------------------------------------------------------------- table chat the scene engine gates

        // Player chat outside any option buttons: "what's going on", "let's chase them", "let's vote: a or b",
        // "how do we know each other". Returns true if consumed.
        public static bool Talk(string who, string t)
        {
            // A recap request sends the asker alone the title, riddle, captive's lines and
            // numbered choices, and offers the same options again without counting it as a new
            // question.
            if (Active != null && Regex.IsMatch(t, @"^(what('s| is) (going on|happening)|where are we in the scene|repeat( that)?|what were the options)\b"))
            {
                Say(Active.Title + (Active.Opener != null ? ": \"" + Active.Opener + "\"" : "") + (Active.Lines.Count > 0 ? " - " + string.Join(" / ", Active.Lines.Select((x, i) => (i + 1) + ". " + x)) : "") + (Active.Opts.Count > 0 ? " Choices: " + string.Join(" | ", Active.Opts.Select((x, i) => (i + 1) + ". " + x)) : ""), who);
                if (Active.Opts.Count > 0) Offer(Active, Active.Opts);
                return true;
            }
            // A request to chase with nothing open starts a chase straight away, bypassing the
            // queue and the Scenes switch, but only once the chapter's trail is at stage 1 or
            // more.
            if (Active == null && Regex.IsMatch(t, @"^(let'?s |we |i )?(chase|run after|go after|catch) (them|him|her|it|the (thief|spy|runner|agent|one))\b"))
            {
                FefTale.Spine cur = FefTale.Current;
                if (cur == null || FefTale.Stage(cur.Realm) < 1) { Say("Chase whom? Nobody's running - yet.", who); return true; }
                StartChase(cur.Realm, null);
                return true;
            }
            // A vote request splits the text after "vote" or "decide together" on "or", commas and
            // pipes. Example: "let's vote: the marsh road or the mountain pass" gives two
            // capitalised options in a 45-second poll.
            if (Regex.IsMatch(t, @"\b(let'?s vote|put it to a vote|table vote|let'?s decide together)\b"))
            {
                if (Active != null) { Say("Let's finish this first.", who); return true; }
                Match m = Regex.Match(t, @"(?:vote|decide together)\s*(?:on|:)?\s*(.+)$");
                List<string> opts = m.Success ? Regex.Split(m.Groups[1].Value, @"\s+or\s+|\s*,\s*|\s*\|\s*").Where(x => x.Trim().Length > 0).ToList() : new List<string>();
                if (opts.Count >= 2) StartPoll("Which will it be?", opts.Select(x => Cap(x.Trim())), 45f, "custom");
                else Say("Tell me the choices: \"let's vote: the marsh road or the mountain pass\".", who);
                return true;
            }
            if (Regex.IsMatch(t, @"\b(how do (we|i) know each other|our bond|my bond with|bond with)\b"))
            {
                List<FefAutoDm.Member> party = Party();
                // The other character is the first party member named in the message, else the
                // first one who is not the speaker. An existing bond is told privately; otherwise
                // a bond scene starts if nothing is open.
                FefAutoDm.Member other = party.FirstOrDefault(m => !m.Name.Equals(who, StringComparison.OrdinalIgnoreCase) && t.Contains(m.Name.ToLowerInvariant()))
                                      ?? party.FirstOrDefault(m => !m.Name.Equals(who, StringComparison.OrdinalIgnoreCase));
                if (other == null) { Say("There's nobody else here to share a past with. Yet.", who); return true; }
                string had = FefDmWorld.Bond(who, other.Name);
                if (had.Length > 0) Say(who + " and " + other.Name + ": " + FefDmWorld.BondWord(had) + ".", who);
                else if (Active == null) StartBond(who, other.Name);
                else Say("Ask me again in a moment.", who);
                return true;
            }
            return false;
        }

        // ------------------------------------------------------------------------------- console / dump / status

        // What is going on, phrased for the DM's AI.
        public static string StateForAi()
        {
            // Unlike the players' recap, this includes which line is the lie and the riddle's
            // answer, each with an instruction not to reveal it.
            StringBuilder sb = new StringBuilder();
            Scene s = Active;
            if (s != null)
            {
                sb.Append("A scene is running (" + s.Kind + ": " + s.Title + ")");
                if (s.Lines.Count > 0) sb.Append("; the captive said: " + string.Join(" / ", s.Lines.Select((x, i) => (i + 1) + ". " + x)) + " (number " + (s.Lie + 1) + " is the lie - never say so outright)");
                if (s.Opener != null) sb.Append("; the riddle: \"" + s.Opener + "\" (answer: " + s.Answer + " - don't give it away)");
                if (s.Opts.Count > 0) sb.Append("; the players' choices: " + string.Join(" | ", s.Opts));
                sb.Append(". Let the scene run: the players' picks reach it directly.");
            }
            if (s_queue.Count > 0)
                sb.Append((sb.Length > 0 ? " " : "") + "Scenes waiting: " + string.Join(", ", s_queue.Select(x => x.Key)) + ".");
            FefTale.Spine cur = FefTale.Current;
            if (cur != null)
            {
                // Reports the chapter's approach tag, written by PollFinish, and the warned
                // marker, written by ChaseEnd.
                string ap = FefTale.T("appr:" + cur.Chapter);
                if (!string.IsNullOrEmpty(ap)) sb.Append((sb.Length > 0 ? " " : "") + "The table chose to go into this chapter " + (ap == "quiet" ? "quietly" : ap == "open" ? "openly" : "by force") + ".");
                if (FefTale.T("warned:" + cur.Chapter) == "1") sb.Append(" The villain has been warned the party is coming.");
            }
            return sb.ToString();
        }

        public static string Status()
        {
            Scene s = Active;
            return (s == null ? "No scene is running."
                              : "Scene: " + s.Kind + " - " + s.Title + (s.Opts.Count > 0 ? " (choices: " + string.Join(" | ", s.Opts) + ")" : ""))
                 + (s_queue.Count > 0 ? " Waiting: " + string.Join(", ", s_queue.Select(x => x.Key)) + "." : "")
                 + (LastScene.Length > 0 ? " Last: " + LastScene + "." : "");
        }

        // fef scene chase | interrogate [name] | puzzle | travel | aftermath | approach | bond | stop | status
        public static string StartByName(string kind, string arg = "")
        {
            // Stop and status work whether or not a scene is open; every other kind refuses while
            // one runs.
            kind = (kind ?? "").Trim().ToLowerInvariant();
            if (kind == "stop" || kind == "end") { if (Active == null) return "No scene is running."; End("stopped"); return "Scene stopped."; }
            if (kind == "status" || kind.Length == 0) return Status();
            if (Active != null) return "A scene is already running (" + Active.Kind + "). fef scene stop ends it.";
            FefTale.Spine cur = FefTale.Current;
            List<FefAutoDm.Member> party = Party();
            // The realm comes from the current chapter, or else from the first party member.
            string realm = (cur != null ? cur.Realm : null) ?? party.FirstOrDefault()?.Realm;
            bool started;
            switch (kind)
            {
                case "chase": started = StartChase(realm, string.IsNullOrEmpty(arg) ? null : arg); break;
                // An interrogation without a name takes a captive name chosen by the frame count.
                case "interrogate": case "interrogation": started = StartInterrogation(string.IsNullOrEmpty(arg) ? CaptiveNames[Mathf.Abs(Time.frameCount) % CaptiveNames.Length] : arg, realm); break;
                // A console riddle uses the "ward" reason: the third setting, with no lair
                // difficulty change.
                case "puzzle": case "riddle": started = StartPuzzle(realm, "ward"); break;
                case "travel": case "montage": case "road": started = StartMontage(realm); break;
                case "aftermath": started = StartAftermath(FefAutoDm.LastFight); break;
                case "approach": started = StartApproachPoll(); break;
                // A bond takes the first two party members.
                case "bond": { List<FefAutoDm.Member> two = party.Take(2).ToList(); started = two.Count == 2 && StartBond(two[0].Name, two[1].Name); if (!started) return "A bond needs two players online."; break; }
                default: return "Scenes: chase, interrogate, puzzle, montage, aftermath, approach, bond, stop.";
            }
            if (!started) return "Couldn't start the " + kind + " scene here.";
            return "Scene started: " + kind + ".";
        }

        public static void Commands()
        {
            // For both commands the local side goes through FefAdmin.ServerLocal, and the server
            // side does the work and returns the text shown to the admin.
            FefCmd sc = FefAdmin.With(FefAdmin.Add("scene", "DM: run a scene at the table - chase, interrogate [name], puzzle, montage, aftermath, approach, bond - or stop / status.", true),
                FefArg.Text, "kind", false, FefArg.Text, "name", false);
            sc.Local = a => FefAdmin.ServerLocal(sc, a);
            // The first argument is the kind, and the rest, joined with spaces, is the name or
            // quarry.
            sc.Server = a => StartByName(a.Length > 0 ? a[0] : "status", a.Length > 1 ? string.Join(" ", a.Skip(1)) : "");
            FefCmd po = FefAdmin.With(FefAdmin.Add("poll", "DM: the table votes - fef poll <question> | <choice> | <choice> [| ...].", true), FefArg.Text, "question | choices", true);
            po.Local = a => FefAdmin.ServerLocal(po, a);
            po.Server = a =>
            {
                // All arguments are joined and split on '|': the first part is the question, and
                // at least two choices must follow.
                List<string> parts = string.Join(" ", a).Split('|').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
                if (parts.Count < 3) return "fef poll <question> | <choice> | <choice>";
                if (Active != null) return "A scene is running; fef scene stop first.";
                return StartPoll(parts[0], parts.Skip(1), 60f, "custom") ? "The table is voting." : "Couldn't start the poll.";
            };
        }
    }
}
