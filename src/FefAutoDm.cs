/*
 * Runs an automatic game master on the server by issuing the mod's own console commands through
 * Exec and reading back their output. A runner object calls Tick repeatedly. Each tick follows the
 * campaign's current chapter, notices when the party arrives, opens and judges ambushes, advances
 * quiet chapters, schedules complications and drains the Later queue of delayed lines. Player
 * questions come in through Ask, either locally or over the FEF_AutoDmAsk RPC. They pass through
 * the scene, persona and AI layers and end in Answer's keyword routing and skill checks. Shared
 * static state lasts one session: Begin and Stop both clear it through ResetState, and OnWorld
 * schedules a resume when the Enabled switch is on.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// The automated Dungeon Master: takes over the campaign on a server - or builds one with fef campaign build - and runs it
    /// on its own: introduces each chapter (read-alouds, a local to talk to), springs ambushes a party can handle (spawn_encounter,
    /// difficulty following the party), marks each cleared chapter off its campaign quest, advances,
    /// runs milestone level-ups and brings in complications - while any remote player can talk to it like a DM: where,
    /// recap, quests, rumor, take us there, or "I search the room" (it calls for a roll). The Director brain answers everything
    /// offline, free; the optional AI brain (Claude) gets the same beats. Everything runs through the console.
    /// </summary>
    public static class FefAutoDm
    {
        /// <summary>
        /// Bound in Init and null until then, so the code tests them for null: a missing Narrate or
        /// AutoTravel counts as off, a missing Adaptive as on.
        /// </summary>
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<bool> Adaptive;
        public static ConfigEntry<bool> Narrate;
        public static ConfigEntry<bool> AutoTravel;
        public static ConfigEntry<string> Brain;
        public static ConfigEntry<int> PaceMinutes;

        public const string RpcAsk = "FEF_AutoDmAsk";
        /// <summary>
        /// Speaker name on every DM reply, also used for Npc lines whose speaker name is blank.
        /// </summary>
        public const string DmName = "Dungeon Master";

        /// <summary>
        /// True between Begin and Stop or a new world; while false, Tick only checks for a pending
        /// resume, and RunLater drops due actions without running them.
        /// </summary>
        public static bool Running;
        /// <summary>
        /// Set by Start only when it had to build the campaign itself; StatusText reports it.
        /// </summary>
        public static bool BuiltIt;
        /// <summary>
        /// Quest number for the current chapter as found or added by FindOrAddQuest; 0 when none
        /// could be found or added.
        /// </summary>
        public static int QuestId;
        /// <summary>
        /// Clean wins in a row since the last difficulty change or costly fight; Judge raises Diff
        /// when it reaches 2 and resets it.
        /// </summary>
        public static int Streak;
        /// <summary>
        /// Ambushes sent by SpawnEncounter this session, shown by StatusText.
        /// </summary>
        public static int Fights;
        /// <summary>
        /// Time.time before which Complications does nothing; Begin sets it ten minutes ahead.
        /// </summary>
        public static float NextComplicationAt;
        /// <summary>
        /// -1 means no chapter adopted yet, so Tick's chapter-change step rewards nothing on the
        /// first move.
        /// </summary>
        public static int Chapter = -1;        // index the party is working on
        public static int Diff = 1;            // 0..3
        /// <summary>
        /// Readable state for the status command, rewritten at the end of every running Tick.
        /// </summary>
        public static string Doing = "stopped";
        public static string LastReply = "";
        public static string LastFight = "";
        public static string LastAction = "";
        /// <summary>
        /// Start of the pace clock: SpawnEncounter, the end of a fight and every chapter win push
        /// it to now, and Begin backdates it.
        /// </summary>
        public static float LastEncounterAt = -9999f;
        /// <summary>
        /// -1 until the party reaches the chapter's realm; SocialChapter measures its wait from
        /// here.
        /// </summary>
        static float s_arrivedAt = -1f;        // when the party reached this chapter's place
        /// <summary>
        /// When a complication storm is undone with weather auto; -1 while no storm is pending.
        /// </summary>
        static float s_weatherResetAt = -1f;
        /// <summary>
        /// Time of the last long rest, so a second request within ten minutes becomes a short rest.
        /// </summary>
        static float s_lastRest = -9999f;
        static float s_resumeAt = -1f;         // after a restart, when to pick the running campaign up again
        static string s_seed;                  // the campaign we're following
        /// <summary>
        /// Chapter realms whose arrival scene has already played in this campaign, so Arrive fires
        /// once per realm.
        /// </summary>
        static readonly HashSet<string> s_arrived = new HashSet<string>();
        /// <summary>
        /// Keys of the form clue:&lt;realm&gt; or secret:&lt;realm&gt;, so Mystery and Secret each
        /// hint once per realm.
        /// </summary>
        static readonly HashSet<string> s_hinted = new HashSet<string>();
        /// <summary>
        /// One-shot flags for the farewell, the dilemma and the current chapter's social advance.
        /// </summary>
        static bool s_finaled, s_dilemmaDone, s_socialDone;
        /// <summary>
        /// Highest doom level already announced by Doom.
        /// </summary>
        static int s_doomSaid;
        /// <summary>
        /// Last ask time per player name, ignoring case, for ServerAsk's three-second throttle.
        /// </summary>
        static readonly Dictionary<string, float> s_lastAsk = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Pending delayed actions as (due Time.time, action), drained by RunLater from Tick.
        /// </summary>
        static readonly List<KeyValuePair<float, Action>> s_later = new List<KeyValuePair<float, Action>>();
        /// <summary>
        /// The ambush being watched, or null; Pacing only starts a new one while this is null.
        /// </summary>
        static Fight s_fight;
        static readonly System.Random s_rng = new System.Random();

        /// <summary>
        /// Lines Announce picks from at random to open an ambush when narration is on.
        /// </summary>
        static readonly string[] LeadIns =
        {
            "Something moves at the edge of sight. Weapons out!",
            "A twig snaps. You are not alone here.",
            "A shape breaks from cover - an ambush!",
            "The air goes still, and then the attack comes.",
            "Hostile eyes have been on you for a while. Now they make their move."
        };

        /// <summary>
        /// What UpdateFight needs to judge one ambush: start time, difficulty, target and their
        /// realm, the journal length at the start so only later DEATH and REVIVE lines count, and
        /// the lowest average health seen, starting at full.
        /// </summary>
        class Fight { public float Start; public string Diff; public string Target; public string Realm; public int JournalAt; public float MinHp = 1f; }

        // --- config & lifecycle --------------------------------------------

        public static bool IsServer => ZNet.instance == null || ZNet.instance.IsServer();
        /// <summary>
        /// True only when the Brain setting reads AI, in any case; whether the AI can answer right
        /// now is FefAiDm.Usable.
        /// </summary>
        public static bool AiBrain => Brain != null && string.Equals(Brain.Value, "AI", StringComparison.OrdinalIgnoreCase);

        public static void Init(ConfigFile cfg)
        {
            Enabled = cfg.Bind("3 Campaign and DM", "AutoDM", false, FairyRacePlugin.AdminOnly("The automated Dungeon Master runs the campaign on this server. fef autodm start turns it on (and builds a campaign if none is running), fef autodm stop turns it off; while on it picks the running campaign up again after a restart."));
            Brain = cfg.Bind("3 Campaign and DM", "Brain", "Director", FairyRacePlugin.AdminOnly("Who does the talking: Director (built in, works offline, free) or AI (Claude, needs an Anthropic API key on the host - the ANTHROPIC_API_KEY environment variable or BepInEx/config/FifthEditionFantasy/anthropic-key.txt; never put the key in this config, it is sent to every player).", new AcceptableValueList<string>("Director", "AI")));
            PaceMinutes = cfg.Bind("3 Campaign and DM", "PaceMinutes", 8, FairyRacePlugin.AdminOnly("About how many minutes between the fights the DM sends while the party is in a campaign place (it waits longer while they're hurt or already fighting).", new AcceptableValueRange<int>(1, 120)));
            Adaptive = cfg.Bind("3 Campaign and DM", "Adaptive", true, FairyRacePlugin.AdminOnly("Difficulty follows how the party is doing: deaths and revivals in a fight make the next one easier, two clean wins in a row make it harder. Off: always medium."));
            Narrate = cfg.Bind("3 Campaign and DM", "Narrate", true, FairyRacePlugin.AdminOnly("The DM reads places aloud, voices the locals, leads into fights and brings in complications. Off: it only keeps the quests, fights and rewards going and answers when asked."));
            AutoTravel = cfg.Bind("3 Campaign and DM", "AutoTravel", false, FairyRacePlugin.AdminOnly("\"@dm take us there\" sends the asker to the current chapter's place (like fef campaign goto). Off: the party travels the usual way, by the campaign map and the innkeepers."));
            FefAiDm.Init(cfg);
            // DontDestroyOnLoad keeps the runner object alive across scene loads, so the object
            // that drives Tick survives a world change.
            var go = new GameObject("FEF_AutoDm"); UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<FefAutoDmRunner>();
            FefApiEvents.ChapterDone += _i => { if (Running) FefAutoDmRunner.TickSoon(); }; // a win is the chapter's cue
        }

        /// <summary>Called from FairyRacePlugin.RegisterNetworking: the one RPC the DM needs.</summary>
        public static void RegisterRpcs()
        {
            // With no routed RPC system yet there is nothing to register; an ArgumentException
            // from Register is ignored rather than thrown on.
            if (ZRoutedRpc.instance == null) return;
            try { ZRoutedRpc.instance.Register<string>(RpcAsk, OnAsk); } catch (ArgumentException) { }
        }

        // --- console commands ----------------------------------------------

        public static void Commands()
        {
            // Each command gets a Local half that passes it to the server through ServerLocal and
            // a Server half that does the work; the three optional start arguments arrive as text
            // and are sorted by ParseStart.
            var st = FefAdmin.With(FefAdmin.Add("autodm start", "The automated Dungeon Master: takes over the running campaign, or builds one (fef autodm start [seed] [level] [chapters]) and runs it.", true), FefArg.Text, "seed", false, FefArg.Text, "level", false, FefArg.Text, "chapters", false);
            st.Local = a => FefAdmin.ServerLocal(st, a); st.Server = a => Start(a);
            var so = FefAdmin.Add("autodm stop", "The automated DM ends the session (prints the recap) and steps away.", true);
            so.Local = a => FefAdmin.ServerLocal(so, a); so.Server = _ => Stop();
            var ss = FefAdmin.Add("autodm status", "What the automated DM is doing: chapter, next beat, difficulty, AI calls, tokens and dollars.", true);
            ss.Local = a => FefAdmin.ServerLocal(ss, a); ss.Server = _ => StatusText();
            var sp = FefAdmin.Range(FefAdmin.With(FefAdmin.Add("autodm pace", "About how many minutes between the fights the automated DM sends in campaign places.", true), FefArg.Int, "minutes", true), 1, 120);
            // Clamped again to 1..120 when parsed; the value is written to the config entry, so
            // Pace() uses it from the next tick on.
            sp.Local = a => FefAdmin.ServerLocal(sp, a); sp.Server = a => { PaceMinutes.Value = Mathf.Clamp(int.Parse(a[0], CultureInfo.InvariantCulture), 1, 120); return "Auto DM pace: a fight about every " + PaceMinutes.Value + " minutes in campaign places."; };
            var sb = FefAdmin.With(FefAdmin.Add("autodm brain", "Who does the automated DM's talking: director (built in, offline) or ai (Claude; needs the host's API key).", true), FefArg.Text, "director|ai", true);
            sb.Local = a => FefAdmin.ServerLocal(sb, a); sb.Server = a => SetBrain(a[0]);
            // dm has only a Local half, because Ask itself decides between handling the text here
            // and sending it to the server.
            FefAdmin.With(FefAdmin.Add("dm", "Talk to the automated Dungeon Master (same as typing @dm <text> in chat): where, recap, quests, rumor, rest, or what you do.", false), FefArg.Text, "text", true).Local = a => { Ask(string.Join(" ", a)); FefAdmin.Out("(you speak to the Dungeon Master)"); };
        }

        /// <summary>
        /// Any word starting with a, in any case, selects AI and everything else the Director;
        /// switching to AI reloads the key so the reply can say whether one was found and where.
        /// </summary>
        static string SetBrain(string w) { bool ai = (w ?? "").StartsWith("a", StringComparison.OrdinalIgnoreCase); Brain.Value = ai ? "AI" : "Director"; if (ai) FefAiDm.ReloadKey(); return ai ? "Auto DM brain: AI (" + FefAiDm.Model + ", effort " + FefAiDm.Effort + "). " + (FefAiDm.HasKey ? "API key found (" + FefAiDm.KeySource + "). Up to $" + FefAiDm.MaxPerHour.ToString("0.00", CultureInfo.InvariantCulture) + " an hour." : "No API key found: set ANTHROPIC_API_KEY or put the key in " + FefAiDm.KeyFile + " - until then the Director answers.") : "Auto DM brain: the Director (built in)."; }

        /// <summary>fef autodm start [seed words..] [level] [chapters]: take over the running campaign, or build one and run it.</summary>
        public static string Start(string[] a)
        {
            // IsServer is also true when there is no ZNet at all, so play without a network counts
            // as the server.
            if (!IsServer) return "fef: the automated DM runs on the server.";
            if (Running) return "The automated DM is already running. " + StatusLine();
            FefRealmPlus.ServerLoad();
            var c = FefRealmPlus.Campaign; var built = "";
            BuiltIt = false;
            // A campaign is built only when none is loaded or the loaded one is past its last
            // chapter; otherwise the running campaign is taken over as it stands.
            if (c == null || c.Current >= c.Chapters.Count)
            {
                ParseStart(a ?? new string[0], out var seed, out var level, out var n);
                // The build goes through the console like any other action; its output is returned
                // to the caller or quoted in the error.
                built = Exec("campaign", "build", seed, level.ToString(CultureInfo.InvariantCulture), n.ToString(CultureInfo.InvariantCulture));
                c = FefRealmPlus.Campaign;
                if (c == null || c.Current >= c.Chapters.Count) return "The automated DM couldn't build a campaign: " + built;
                BuiltIt = true;
            }
            // Begin with resume false plays the opening read-aloud, unlike the resume path in
            // Tick.
            Begin(c, false);
            return (BuiltIt ? built + "\n" : "Taking over " + c.Name + ".\n") + "The automated DM is running (" + (AiBrain ? "AI brain" : "the Director") + "). " + StatusLine();
        }

        static void ParseStart(string[] a, out string seed, out int level, out int chapters)
        {
            // Numbers anywhere among the words become level, then chapter count, and the other
            // words become the seed: ash road 4 6 gives seed ash road, level 4 and 6 chapters; a
            // lone 7 gives level 7, 5 chapters and a random seed.
            var words = string.Join(" ", a).Split(new[] { ' ' }).Where(w => w.Length > 0).ToList();
            var nums = words.Where(w => int.TryParse(w, NumberStyles.Integer, CultureInfo.InvariantCulture, out _)).Select(w => int.Parse(w, CultureInfo.InvariantCulture)).ToList();
            // Level is clamped to 1..20 and defaults to the party's average; chapters are clamped
            // to 3..12 and default to 5.
            level = nums.Count > 0 ? Mathf.Clamp(nums[0], 1, 20) : PartyLevel();
            chapters = nums.Count > 1 ? Mathf.Clamp(nums[1], 3, 12) : 5;
            seed = string.Join(" ", words.Where(w => !int.TryParse(w, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))).Trim();
            if (seed.Length == 0)
            {
                // A random two-word seed, one of ten times ten pairings.
                string[] one = { "ember", "hollow", "raven", "frost", "iron", "thorn", "ash", "storm", "wolf", "moon" }, two = { "crown", "road", "deep", "march", "vale", "oath", "tide", "barrow", "spire", "pact" };
                seed = one[s_rng.Next(one.Length)] + " " + two[s_rng.Next(two.Length)];
            }
        }

        static int PartyLevel()
        {
            // Members whose level reads 0 are ignored; an empty list gives 3, otherwise the
            // rounded mean, so levels 2, 3 and 5 average 3.33 and give 3.
            var ls = Party().Where(m => m.Level > 0).Select(m => m.Level).ToList();
            return ls.Count == 0 ? 3 : Mathf.Clamp(Mathf.RoundToInt((float)ls.Average()), 1, 20);
        }

        static void Begin(RCampaign c, bool resume)
        {
            // ResetState runs before Running is set, so Doing becomes stopped and is then set
            // again below.
            ResetState();
            Running = true;
            if (Enabled != null && !Enabled.Value) Enabled.Value = true; // a bare "fef autodm start" turns the switch on too, so it survives a restart
            s_seed = c.Seed;
            Exec("session", "start");
            // The first complication comes no sooner than ten minutes in.
            NextComplicationAt = Time.time + 600f;
            // Backdating the clock by half a pace makes the first ambush due half a pace after the
            // start: with the default 8 minutes, after 4.
            LastEncounterAt = Time.time - Pace() * 0.5f;
            // Clamped so that a Current past the end still picks the last chapter.
            var i = Mathf.Clamp(c.Current, 0, c.Chapters.Count - 1);
            Chapter = i;
            QuestId = FindOrAddQuest(c.Chapters[i]);
            Doing = "opening the session";
            // On a resume, or with narration off, there is no opening read-aloud, only the travel
            // nudge after 3 seconds.
            if (resume || Narrate == null || !Narrate.Value) { Guide(c, 3f); return; }
            var ch = c.Chapters[i];
            // The first chapter introduces the tale and, if one is named, the villain; later
            // chapters pick it up by chapter title.
            var opening = i == 0
                ? "Gather round. This is the tale of " + c.Name + ". " + (string.IsNullOrEmpty(c.Villain) ? "" : "In the shadows, " + c.Villain + " stirs. ") + ch.Goal
                : "We pick up the tale of " + c.Name + ". " + ch.Title + ": " + ch.Goal;
            // The long string is the prompt the AI brain receives; the lambda is the Director's
            // own line, run when the AI is not usable.
            Beat("The session opens. Campaign: " + c.Name + "; enemy: " + c.Villain + "; " + ch.Title + " - " + ch.Goal
                    + ". Open it with a short read-aloud (1-3 sentences) and set the scene.",
                () => Announce(opening));
            // The nudge waits 12 seconds so it lands after the opening.
            Guide(c, 12f);
        }

        /// <summary>fef autodm stop: end the session gracefully and step away.</summary>
        public static string Stop()
        {
            if (!Running) return "The automated DM isn't running.";
            // The farewell is announced before session end runs, so it comes ahead of the
            // session's closing output.
            if (Narrate != null && Narrate.Value) Announce("And there we leave the tale for tonight. Rest well, adventurers.");
            var txt = Exec("session", "end");
            Running = false;
            if (Enabled != null && Enabled.Value) Enabled.Value = false; // an explicit stop wins over the autostart switch
            ResetState();
            // Pending AI beats are dropped so nothing more is said after the DM has stepped away.
            FefAiDm.CancelQueue();
            return "The automated DM steps away.\n" + txt;
        }

        static void ResetState()
        {
            // Doing keeps its text only while Running; the pace clock, complication timer, last
            // rest and resume time are left as they are.
            Chapter = -1; QuestId = 0; Diff = 1; Streak = 0; Fights = 0; Doing = Running ? Doing : "stopped";
            LastFight = ""; s_seed = null; s_finaled = s_socialDone = s_dilemmaDone = false; s_doomSaid = 0;
            s_arrivedAt = s_weatherResetAt = -1f; s_fight = null;
            s_arrived.Clear(); s_hinted.Clear(); s_later.Clear(); s_lastAsk.Clear();
        }

        /// <summary>A new world: start over, and pick the running campaign up again after a while if the switch is on.</summary>
        internal static void OnWorld() { Running = false; ResetState(); Doing = "stopped"; s_resumeAt = Enabled != null && Enabled.Value ? Time.time + 20f : -1f; }

        // --- the hands: the console (captured, so what they do is logged) ---

        public static string Exec(params string[] tokens)
        {
            // Output goes to a fresh buffer while the command runs, and the earlier capture is
            // restored in finally even if the command throws; the text is then passed on to that
            // capture, so nested Exec calls still appear in an outer one.
            var prev = FefAdmin.Capture; var sb = new StringBuilder(); FefAdmin.Capture = sb;
            try { FefAdmin.Run(tokens); } finally { FefAdmin.Capture = prev; }
            var txt = sb.ToString().Trim();
            if (prev != null && txt.Length > 0) prev.AppendLine(txt);
            // LastAction and the log line record every DM action; the log clips the output to 160
            // characters and flattens its newlines.
            LastAction = "fef " + string.Join(" ", tokens);
            Jotunn.Logger.LogInfo("autodm: " + LastAction + " -> " + (txt.Length > 160 ? txt.Substring(0, 160) + "..." : txt).Replace("\n", " / "));
            return txt;
        }

        /// <summary>Run a console command and wait for server lines matching expect (or a timeout): done(captured text).</summary>
        public static IEnumerator ExecWait(string[] tokens, IList<string> expect, float timeout, Action<string> done)
        {
            // Collects output that arrives later, for a command the console forwards to the
            // server.
            var got = new StringBuilder(); bool armed = false; int replies = 0;
            Action<string> h = t =>
            {
                // armed stays false while Exec runs, so only lines arriving after the call count
                // as replies.
                if (!armed || string.IsNullOrEmpty(t)) return;
                // When names are expected, a line counts only if it starts with one of them
                // followed by a colon, or with fef:; with no names, every non-empty line counts.
                if (expect != null && expect.Count > 0 && !expect.Any(n => t.StartsWith(n + ":", StringComparison.OrdinalIgnoreCase)) && !t.StartsWith("fef:")) return;
                got.AppendLine(t); replies++;
            };
            FefAdmin.OnOut += h;
            string sync;
            try { sync = Exec(tokens); } catch (Exception e) { sync = "failed: " + e.Message; }
            armed = true; // anything now coming back is the answer to our ask
            try
            {
                // The wait happens only when the console reported sending the command on; a
                // command run locally already has its answer in sync.
                if (sync.Contains("sent to the server"))
                {
                    var until = Time.realtimeSinceStartup + timeout;
                    // The loop waits for as many replies as there are expected names (or one), or
                    // until the timeout, measured in real time with realtimeSinceStartup.
                    var want = expect != null && expect.Count > 0 ? expect.Count : 1;
                    while (replies < want && Time.realtimeSinceStartup < until) yield return null;
                }
            }
            finally { FefAdmin.OnOut -= h; }
            // done receives the synchronous text followed by the collected replies, trimmed.
            done?.Invoke((sync + "\n" + got).Trim());
        }

        /// <summary>Drive a routine until it's done (the runner's coroutine when attached, else run synchronously).</summary>
        public static void Run(IEnumerator co) { if (FefAutoDmRunner.Inst != null) FefAutoDmRunner.Inst.StartCoroutine(co); else while (co.MoveNext()) { } }

        /// <summary>
        /// Text is clipped to 300 characters; blank text sends nothing.
        /// </summary>
        public static void Announce(string text) { if (!string.IsNullOrWhiteSpace(text)) Exec("announce", Clip(text, 300)); }
        /// <summary>
        /// A blank speaker becomes Dungeon Master; speaker names are clipped to 40 characters.
        /// </summary>
        public static void Npc(string name, string text) { if (!string.IsNullOrWhiteSpace(text)) Exec("npc", string.IsNullOrWhiteSpace(name) ? DmName : Clip(name, 40), Clip(text, 300)); }

        /// <summary>"The DM" to players: to one peer, or to everyone.</summary>
        public static void Reply(string text, string onlyTo = null)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            text = Clip(text, 500); LastReply = text;
            // peer stays 0 when no target is given, and the RPC call below uses 0 to address
            // everyone.
            long peer = onlyTo != null ? PeerOf(onlyTo) : 0L;
            // With no routed RPC the line is shown locally instead.
            if (ZRoutedRpc.instance == null) { FefCampaign.ShowNpc(DmName, text); return; }
            // A named target who is not online gets nothing, rather than the line going to
            // everyone.
            if (onlyTo != null && peer == 0) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(onlyTo != null ? peer : 0L, "FEF_Npc", DmName, text);
        }

        /// <summary>
        /// Flattens line breaks to spaces, then cuts long text to n characters with an ellipsis: a
        /// 310-character line with n = 300 keeps at most its first 297 characters plus three dots.
        /// </summary>
        public static string Clip(string s, int n) { s = (s ?? "").Replace("\r", " ").Replace("\n", " ").Trim(); return s.Length <= n ? s : s.Substring(0, n - 3).TrimEnd() + "..."; }

        /// <summary>Hand a beat to the AI (when usable) else run the Director's version on the spot.</summary>
        public static void Beat(string what, Action director)
        {
            // When the AI is usable the Director action is handed over with the beat; otherwise it
            // runs now, and an exception is logged instead of breaking the tick.
            if (FefAiDm.Usable) FefAiDm.EnqueueBeat(what, director);
            else { try { director?.Invoke(); } catch (Exception e) { Jotunn.Logger.LogWarning("autodm: " + e.Message); } }
        }

        /// <summary>
        /// True once Arrive has recorded the realm in this campaign.
        /// </summary>
        public static bool PartyReached(string realm) => realm != null && s_arrived.Contains(realm);

        /// <summary>Run an action after a while (used for read-alouds that follow the announce by a few seconds).</summary>
        public static void Later(float seconds, Action a) => s_later.Add(new KeyValuePair<float, Action>(Time.time + seconds, a));

        internal static void RunLater()
        {
            if (s_later.Count == 0) return;
            // Due entries are copied to a list first, so removing them inside the loop is allowed;
            // an action that comes due while the DM is stopped is removed without running.
            foreach (var x in s_later.Where(x => Time.time >= x.Key).ToList()) { s_later.Remove(x); if (Running) { try { x.Value(); } catch (Exception e) { Jotunn.Logger.LogWarning("autodm: " + e.Message); } } }
        }

        // --- the party ---

        public class Member { public string Name; public long Peer; public Vector3 Pos; public Player P; public string Realm; public int Level; public float Hp = -1f, HpMax = -1f; public bool Dead; public float HpFrac => HpMax > 0f && Hp >= 0f ? Mathf.Clamp01(Hp / HpMax) : 1f; }

        public static List<Member> Party()
        {
            var list = new List<Member>();
            var zn = ZNet.instance; var local = Player.m_localPlayer;
            // The local player comes first, with this machine's UID, or 0 offline.
            if (local != null) list.Add(FromPlayer(local, zn != null ? ZNet.GetUID() : 0L));
            if (zn != null)
            {
                foreach (var peer in zn.GetPeers())
                {
                    // Peers that aren't ready, have no character yet or have no name are skipped,
                    // and a name already listed is skipped too, so each name appears once.
                    if (peer == null || !peer.IsReady() || peer.m_characterID.IsNone() || string.IsNullOrEmpty(peer.m_playerName)) continue;
                    if (list.Any(x => x.Name.Equals(peer.m_playerName, StringComparison.OrdinalIgnoreCase))) continue;
                    // A loaded Player object is read when one matches the peer's character;
                    // otherwise the values come from the character's ZDO.
                    var pl = Player.GetAllPlayers().FirstOrDefault(p => p != null && p != local && p.GetZDOID() == peer.m_characterID);
                    if (pl != null) list.Add(FromPlayer(pl, peer.m_uid));
                    else
                    {
                        var m = new Member { Name = peer.m_playerName, Peer = peer.m_uid, Pos = peer.m_refPos };
                        var zdo = ZDOMan.instance?.GetZDO(peer.m_characterID);
                        // Health defaults to the max when missing, and a member counts as dead
                        // only if a max health was read and health is 0 or less; without a ZDO the
                        // peer's reference position stands and health stays unknown at -1.
                        if (zdo != null) { m.Pos = zdo.GetPosition(); m.HpMax = zdo.GetFloat(ZDOVars.s_maxHealth, -1f); m.Hp = zdo.GetFloat(ZDOVars.s_health, m.HpMax); m.Dead = m.HpMax > 0f && m.Hp <= 0f; }
                        list.Add(m);
                    }
                }
            }
            // Realms are looked up only after every position is known.
            foreach (var m in list) m.Realm = RealmAt(m.Pos);
            return list;
        }

        static Member FromPlayer(Player p, long peer)
        {
            var m = new Member { Name = p.GetPlayerName(), Peer = peer, Pos = p.transform.position, P = p, Dead = p.IsDead() };
            // Reading health or level may throw; the member then keeps -1 health or level 0, and
            // HpFrac treats unknown health as full.
            try { m.Hp = p.GetHealth(); m.HpMax = p.GetMaxHealth(); } catch { }
            try { m.Level = PlayerLevel.Level(p); } catch { }
            return m;
        }

        /// <summary>
        /// Each call builds a fresh Party() list and matches the name ignoring case.
        /// </summary>
        public static Member FindMember(string name) => string.IsNullOrEmpty(name) ? null : Party().FirstOrDefault(m => m.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        /// <summary>
        /// 0 when the name is not online, which Reply treats as nobody to send to.
        /// </summary>
        static long PeerOf(string name) => FindMember(name)?.Peer ?? 0L;

        /// <summary>Which campaign place (or the hub) a spot is in, by the anchors - roomy circles around each list key (the hub + every chapter realm); null elsewhere.</summary>
        public static string RealmAt(Vector3 pos)
        {
            try
            {
                // A realm instance at the spot wins; otherwise the hub and then the chapter realms
                // are tested in order, and the first anchor that contains the spot is returned.
                var inst = FefRealm.InstanceAt(pos); if (inst != null) return inst.Key;
                var c = FefRealmPlus.Campaign; if (c == null) return null;
                foreach (var key in new[] { c.Hub }.Concat(c.Chapters.Select(x => x.Realm)))
                {
                    if (!Anchor(key, out var a)) continue;
                    var d = pos - new Vector3(a.x, a.y, a.z);
                    // Inside means within the radius on the ground plane and from 80 below to 260
                    // above the anchor's height.
                    if (new Vector2(d.x, d.z).magnitude < a.w && d.y > -80f && d.y < 260f) return key;
                }
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("autodm: realm lookup: " + e.Message); }
            return null;
        }

        /// <summary>
        /// Per-realm cache of a version string and the anchor position with its radius in w.
        /// </summary>
        static readonly Dictionary<string, KeyValuePair<string, Vector4>> s_anchors = new Dictionary<string, KeyValuePair<string, Vector4>>();
        static bool Anchor(string key, out Vector4 a) // anchor (x,y,z) + radius; cached per realm record and anchor version
        {
            a = Vector4.zero;
            if (string.IsNullOrEmpty(key)) return false;
            var rec = FefRealm.Records.FirstOrDefault(r => r.Key == key); if (rec == null) return false;
            // The version joins the realm's seed, slot and the anchor version, so a change in any
            // of them makes the entry be recomputed.
            var ver = rec.Seed + "/" + rec.Slot + "/" + FefRealmBuild.AnchorVersion;
            if (s_anchors.TryGetValue(key, out var hit) && hit.Key == ver) { a = hit.Value; return true; }
            var lvl = FefRep.RealmOfCached(key); if (lvl == null) return false;
            var p = FefRealmBuild.AnchorOf(key, rec.Slot, lvl.AnchorMode);
            // The radius is the layout radius plus 15 percent plus 12: a layout radius of 40 gives
            // 58.
            a = new Vector4(p.x, p.y, p.z, lvl.Layout.R * 1.15f + 12f);
            s_anchors[key] = new KeyValuePair<string, Vector4>(ver, a);
            return true;
        }

        public static string TimeOfDay()
        {
            var e = EnvMan.instance; if (e == null) return "unknown";
            var d = e.GetDayFraction(); // 0 = midnight, 0.5 = noon
            // Bands over the day fraction: below 0.15 night, then dawn to 0.25, morning to 0.45,
            // midday to 0.6, afternoon to 0.75, dusk to 0.85, then night again; 0.7 reads as
            // afternoon.
            return d < 0.15f ? "night" : d < 0.25f ? "dawn" : d < 0.45f ? "morning" : d < 0.6f ? "midday" : d < 0.75f ? "afternoon" : d < 0.85f ? "dusk" : "night";
        }

        /// <summary>
        /// Seconds between ambushes: the minutes setting (8 without config, at least 1) times 60,
        /// so 8 gives 480.
        /// </summary>
        public static float Pace() => Mathf.Max(1, (PaceMinutes != null ? PaceMinutes.Value : 8)) * 60f;

        // --- the tick: one chapter at a time -------------------------------

        internal static List<Member> s_party = new List<Member>();

        internal static void Tick()
        {
            // Only the server ticks; chapter bookkeeping comes first so the party checks below
            // work on the chapter now current.
            if (!IsServer) return;
            if (!Running)
            {
                // after a restart: pick the running campaign up again
                if (s_resumeAt > 0f && Time.time >= s_resumeAt)
                {
                    // The resume is tried once: s_resumeAt goes back to -1 whether or not a
                    // campaign is found.
                    s_resumeAt = -1f; FefRealmPlus.ServerLoad();
                    var c = FefRealmPlus.Campaign;
                    if (Enabled != null && Enabled.Value && c != null && c.Current < c.Chapters.Count) { Begin(c, true); Jotunn.Logger.LogInfo("autodm: picked up " + c.Name + " again."); }
                }
                return;
            }
            RunLater();
            var camp = FefRealmPlus.Campaign;
            if (camp == null) { Doing = "waiting: no campaign is running (fef autodm start builds one)"; return; }
            // A new seed means a different campaign replaced the one followed: its memory is
            // cleared and its current chapter adopted without rewarding anything.
            if (camp.Seed != s_seed)
            {
                s_seed = camp.Seed; s_finaled = false; s_arrived.Clear(); s_hinted.Clear(); s_dilemmaDone = false;
                Chapter = Mathf.Clamp(camp.Current, 0, camp.Chapters.Count - 1); s_socialDone = false; s_arrivedAt = -1f;
                if (camp.Current < camp.Chapters.Count) { QuestId = FindOrAddQuest(camp.Chapters[Chapter]); Guide(camp, 3f); }
            }
            if (camp.Current != Chapter)
            {
                // the mod moved on (a chapter place was won): reward what was cleared, close its quest, adopt the next one
                if (camp.Current > Chapter && Chapter >= 0) for (var i = Chapter; i < camp.Current && i < camp.Chapters.Count; i++) ChapterWon(camp, i);
                // Past the last chapter the finale runs instead of a next chapter being adopted.
                if (camp.Current >= camp.Chapters.Count) { Finale(camp); return; }
                Chapter = camp.Current; s_socialDone = false; s_arrivedAt = -1f;
                QuestId = FindOrAddQuest(camp.Chapters[Chapter]);
                // The travel nudge waits 20 seconds, so the win's congratulation, due after 2,
                // comes first.
                Guide(camp, 20f);
            }
            if (camp.Current >= camp.Chapters.Count) { Finale(camp); return; }

            // s_party keeps this list for Rest and StatusText between ticks.
            var party = Party(); s_party = party;
            var ch = camp.Chapters[Chapter];
            // The first time anyone is seen in the current chapter's realm, Arrive plays that
            // place's scene.
            var here = party.Where(m => m.Realm == ch.Realm).ToList();
            if (here.Count > 0 && !s_arrived.Contains(ch.Realm)) Arrive(camp, ch, here);
            UpdateFight(party);
            SocialChapter(camp, ch, here);
            Pacing(camp, party);
            Complications(camp, party);
            // Undoes a complication storm once its six minutes are up.
            if (s_weatherResetAt > 0f && Time.time >= s_weatherResetAt) { s_weatherResetAt = -1f; Exec("weather", "auto"); }
            Doing = s_fight != null ? "running a " + s_fight.Diff + " fight around " + s_fight.Target
                : here.Count > 0 ? "the party is at " + FefRealmPlus.RealmName(ch.Realm) + " (" + ch.Title + ")"
                : "waiting for the party to reach " + FefRealmPlus.RealmName(ch.Realm);
        }

        static int FindOrAddQuest(RChapter ch) // an open quest for the chapter, else the one already marked done, else a new one (fef quest add)
        {
            // Quests are matched by the chapter title as a prefix with | turned into /, the same
            // form the added quest text uses.
            var text = (ch.Title + " - " + ch.Goal).Replace("|", "/");
            // Refreshes the quest cache before it is searched.
            FefCampaign.Request("quests", ""); // refresh the cache
            var open = FefCampaign.Quests.FirstOrDefault(q => !q.Done && q.Text.StartsWith(ch.Title.Replace("|", "/"), StringComparison.Ordinal));
            if (open != null) return open.Id;
            var won = FefCampaign.Quests.FirstOrDefault(q => q.Done && q.Text.StartsWith(ch.Title.Replace("|", "/"), StringComparison.Ordinal));
            // A finished quest is reused only when the chapter itself is done; otherwise a new
            // quest is added.
            if (won != null && ch.Done) return won.Id;
            // The new quest's number is read from the add command's output; 0 if that text does
            // not match.
            var m = System.Text.RegularExpressions.Regex.Match(Exec("quest", "add", text), "Quest #(\\d+) added");
            return m.Success ? int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
        }

        /// <summary>A nudge in chat about where to go, unless the party is already there.</summary>
        static void Guide(RCampaign c, float delay)
        {
            // The checks run when the nudge comes due, against the campaign's chapter at that
            // moment, so a party that has already reached the place gets no nudge.
            Later(delay, () =>
            {
                if (c.Current >= c.Chapters.Count) return;
                var ch = c.Chapters[c.Current];
                if (s_arrived.Contains(ch.Realm)) return;
                Reply(ch.Title + ". " + ch.Goal + " " + TravelHint(c, ch));
            });
        }

        static string TravelHint(RCampaign c, RChapter ch)
        {
            var name = FefRealmPlus.RealmName(ch.Realm);
            // The hint follows AutoTravel, matching what Travel does when asked.
            return AutoTravel != null && AutoTravel.Value
                ? "Say \"@dm take us there\" when you're ready and I'll bring you to " + name + "."
                : "Travel to " + name + " from your campaign map (fef campaign map) or an innkeeper.";
        }

        static void Arrive(RCampaign c, RChapter ch, List<Member> here)
        {
            // Recorded before the narration check, so with narration off arrival still starts the
            // social timer and stops the Guide nudges.
            s_arrived.Add(ch.Realm); s_arrivedAt = Time.time;
            if (Narrate == null || !Narrate.Value) return;
            var r = FefRep.RealmOfCached(ch.Realm); if (r == null) return;
            var names = string.Join(", ", here.Select(m => m.Name));
            // The last chapter is the villain's lair, where the villain speaks instead of a local.
            var lair = Chapter == c.Chapters.Count - 1;
            var spine = FefTale.SpineAt(ch.Realm);
            // cast says who talks and appears only in the AI's prompt.
            var cast = lair ? "the villain, " + c.Villain + "," : spine != null ? spine.LeadName + " (the " + spine.LeadRole + ", the quest-giver; their trouble: " + FefTale.Fill(spine.Hook, c, ch.Realm) + ")" : "a local";
            Beat(names + " arrive" + (here.Count == 1 ? "s" : "") + " at " + r.Name + " (" + ch.Title + "; goal: " + ch.Goal + "). Read the place aloud briefly (it is: "
                    + string.Join(" ", r.ReadAloud ?? new string[0]) + ") and let " + cast + " speak.", () =>
            {
                // The read-aloud is paced: the first line now, the second after 9 seconds, the
                // speaking character after 18.
                if (r.ReadAloud != null && r.ReadAloud.Length > 0) Announce(r.ReadAloud[0]);
                if (r.ReadAloud != null && r.ReadAloud.Length > 1) Later(9f, () => Announce(r.ReadAloud[1]));
                Later(18f, () =>
                {
                    if (lair && !string.IsNullOrEmpty(c.Villain))
                    {
                        string[] lines = { "So. You came all this way to die in my hall.", "I wondered when you'd come. Every chapter of your little tale ends here.", "Turn back now and I'll forget your names." };
                        Npc(c.Villain, lines[s_rng.Next(lines.Length)]);
                        return;
                    }
                    var sp = FefTale.SpineAt(ch.Realm);
                    // The spine's lead if the realm has an NPC of that name, else the first named
                    // NPC.
                    var npc = sp != null ? (r.Npcs ?? new List<RNpc>()).FirstOrDefault(n => n != null && n.Name == sp.LeadName) ?? (r.Npcs ?? new List<RNpc>()).FirstOrDefault(n => n != null && !string.IsNullOrEmpty(n.Name)) : null;
                    if (npc == null) npc = (r.Npcs ?? new List<RNpc>()).FirstOrDefault(n => n != null && !string.IsNullOrEmpty(n.Name));
                    if (npc == null) return; // no named local: the read-aloud stands alone
                    // A remembered line for this realm opens the NPC's speech when there is one;
                    // otherwise Strangers! does.
                    var said = FefRealmPlus.RememberLine(ch.Realm);
                    var hook = sp != null && FefTale.On ? FefTale.Fill(sp.Hook, c, ch.Realm) : (r.Story?.Hook ?? "");
                    Npc(npc.Name, FefDialogue.Say(npc, (said.Length > 0 ? said : "Strangers! ") + hook));
                    // With the tale on, a pointer to the quest-giver follows 14 seconds later.
                    if (sp != null && FefTale.On) Later(14f, () => Reply(npc.Name + " the " + npc.Role + " needs help - find them (the [!] over their name) and hear them out."));
                });
            });
        }

        /// <summary>After a while in a chapter with no fight going: the party speaks with locals, then the tale moves on.</summary>
        static void SocialChapter(RCampaign c, RChapter ch, List<Member> here)
        {
            // Runs once per chapter, and only after arrival while someone is still in the place.
            if (s_socialDone || s_arrivedAt < 0f || here.Count == 0) return;
            // A villain objective owned by this chapter, c:<index>, means the chapter is won by
            // fighting rather than talk.
            if (FefRealmPlus.Objectives.Any(o => o.Owner == "c:" + Chapter)) return;
            // Waits the larger of five minutes and three quarters of a pace: with an 8-minute pace
            // that is 360 seconds.
            if (Time.time - s_arrivedAt < Mathf.Max(300f, Pace() * 0.75f)) return;
            s_socialDone = true;
            if (Narrate != null && Narrate.Value) Announce("What you learned at " + FefRealmPlus.RealmName(ch.Realm) + " is enough. The trail leads on.");
            // Advancing moves the campaign's Current; the next Tick sees the change, runs
            // ChapterWon and sets up the next chapter.
            Exec("campaign", "advance");
        }

        static void ChapterWon(RCampaign c, int i)
        {
            var ch = c.Chapters[i];
            // FindQuest looks only at open quests in the cache as it stands.
            var qid = FindQuest(ch);
            if (qid > 0) Exec("quest", "done", qid.ToString(CultureInfo.InvariantCulture)); // close the chapter's quest if it is still open
            Reward(c, i);
            LastEncounterAt = Time.time; // a beat to breathe after a win
            if (Narrate == null || !Narrate.Value) return;
            Beat(ch.Title + " is won (the mod has already shown its banner and will read a cliffhanger). Congratulate the party in one or two vivid sentences.",
                 () => Later(2f, () => Npc(DmName, "Well played. " + ch.Title + " is behind you - take a breath, tend your wounds, and share out what you found.")));
        }

        static int FindQuest(RChapter ch)
        {
            var t = ch.Title.Replace("|", "/");
            var q = FefCampaign.Quests.FirstOrDefault(x => !x.Done && x.Text.StartsWith(t, StringComparison.Ordinal));
            return q != null ? q.Id : 0;
        }

        /// <summary>The win's payoff: milestone level-ups for the lot (or a level's worth of XP now, if on) and a taste of inspiration.</summary>
        static void Reward(RCampaign c, int i)
        {
            // With the XP system on, everyone gets twice the encounter budget for one character of
            // the party's level at hard, or deadly for the last chapter, clamped to 50..20000;
            // otherwise a milestone level if that system is on; inspiration follows in every case.
            if (FefXp.On) { var lv = PartyLevel(); var xp = FefDm.Budget(new[] { lv }, i == c.Chapters.Count - 1 ? "deadly" : "hard") * 2; Exec("xp", "give", "all", Mathf.Clamp(xp, 50, 20000).ToString(CultureInfo.InvariantCulture)); }
            else if (FefMilestone.On) Exec("milestone", "all");
            Exec("inspire", "all");
        }

        /// <summary>The villain is beaten: say goodbye and step away after a pause.</summary>
        static void Finale(RCampaign c)
        {
            // Tick calls this on every tick once the campaign is won, so the flag lets the
            // farewell run once.
            if (s_finaled) return;
            s_finaled = true;
            Doing = "the campaign is won";
            if (Narrate != null && Narrate.Value) Beat(c.Name + " is complete and " + c.Villain + " is defeated (the mod reads its own epilogue). Give the party a short, heartfelt farewell.",
                                                       () => Later(20f, () => Npc(DmName, "And so the tale of " + c.Name + " ends - with your names in it. Thank you for playing.")));
            // Stop comes 40 seconds later, after the farewell at 20, and its text goes to the
            // console.
            Later(40f, () => FefAdmin.Out(Stop()));
        }

        /// <summary>Every so often: an ambush on a party member in a campaign place (one at a time).</summary>
        static void Pacing(RCampaign c, List<Member> party)
        {
            // One ambush at a time, and none while another combat is active.
            if (s_fight != null || FefCombat.Active) return;
            if (Time.time - LastEncounterAt < Pace()) return;
            var chapterKeys = new HashSet<string>(c.Chapters.Select(x => x.Realm));
            var inPlace = party.Where(m => !m.Dead && m.Realm != null && chapterKeys.Contains(m.Realm)).ToList();
            if (inPlace.Count == 0) return; // on the road: the pace clock keeps ticking until they arrive
            if (FefRealmPlus.Objectives.Any(o => inPlace.Any(m => m.Realm == o.Realm) && o.Spawned && o.Kills < o.Need)) return; // a villain objective is running already
            // While the members in place average under 60 percent health the fight waits; the
            // clock is not reset, so it comes as soon as they recover.
            if (inPlace.Average(m => m.HpFrac) < 0.6f) { Doing = "letting the party catch its breath"; return; }
            // The target is chosen at random among living members in a chapter place.
            var target = inPlace[s_rng.Next(inPlace.Count)];
            var diff = Difficulty();
            // The clock restarts here even if the AI lets the fight pass.
            LastEncounterAt = Time.time;
            Beat("A fight is due: " + target.Name + " is in " + FefRealmPlus.RealmName(target.Realm) + "; the party's form says " + diff + ". Lead into it in one sentence and use spawn_encounter (or let it pass if the story calls for a quiet moment).",
                 () => SpawnEncounter(target.Name, diff, true));
        }

        /// <summary>
        /// Maps Diff 0..3 to the entries of FefDm.Difficulties; with Adaptive off the answer is
        /// always medium.
        /// </summary>
        public static string Difficulty() => (Adaptive == null || Adaptive.Value) ? FefDm.Difficulties[Mathf.Clamp(Diff, 0, 3)] : "medium";

        /// <summary>The DM's hand: an ambush on one player right now, the DM's read-aloud line first.</summary>
        public static string SpawnEncounter(string player, string diff, bool leadIn)
        {
            // Looking the member up gives the exact spelling of the name and the realm the fight
            // is tied to.
            var m = FindMember(player); if (m == null) return "No player named " + player + " is online.";
            if (leadIn && Narrate != null && Narrate.Value) Announce(LeadIns[s_rng.Next(LeadIns.Length)]);
            var txt = Exec("encounter", m.Name, diff);
            // JournalAt records the server journal's length so UpdateFight counts only the deaths
            // and revivals that come later.
            s_fight = new Fight { Start = Time.time, Diff = diff, Target = m.Name, Realm = m.Realm, JournalAt = FefCampaign.ServerLines().Count };
            Fights++; LastEncounterAt = Time.time;
            return txt;
        }

        static void UpdateFight(List<Member> party)
        {
            var f = s_fight; if (f == null) return;
            // Health is sampled from members in the fight's realm, or from all of them when the
            // realm is unknown; MinHp keeps the lowest average seen.
            var near = party.Where(m => f.Realm == null || m.Realm == f.Realm).ToList();
            if (near.Count > 0) f.MinHp = Mathf.Min(f.MinHp, (float)near.Average(m => m.HpFrac));
            var age = Time.time - f.Start;
            // over: past the timeout (~3 min), or no spawned enemy is left near the target
            bool over = age > 180f;
            // An early end can be seen only when the target is this machine's own player: after 25
            // seconds, with no living non-player marked as a DM spawn within 70 m, the fight is
            // over.
            var me = Player.m_localPlayer;
            if (!over && age > 25f && me != null && f.Target.Equals(me.GetPlayerName(), StringComparison.OrdinalIgnoreCase))
                over = !Character.GetAllCharacters().Any(ch => ch != null && !ch.IsPlayer() && !ch.IsDead() && ch.m_nview != null && ch.m_nview.IsValid() && ch.m_nview.GetZDO().GetBool(FefDm.ZSpawn, false) && Vector3.Distance(ch.transform.position, me.transform.position) < 70f);
            if (!over) return;
            // Journal lines written since the fight started are scanned for DEATH and REVIVE
            // entries.
            var journal = FefCampaign.ServerLines().Skip(f.JournalAt).ToList();
            var deaths = journal.Count(l => l.Contains("] DEATH|")); var revives = journal.Count(l => l.Contains("] REVIVE|"));
            Judge(deaths, revives, f.MinHp);
            // The summary names the worst that happened: deaths, else revivals, else a close call
            // under 35 percent health, else a clean win.
            LastFight = f.Diff + " fight: " + (deaths > 0 ? deaths + " death(s)" : revives > 0 ? revives + " revival(s)" : f.MinHp < 0.35f ? "a close call" : "a clean win") + " -> next " + Difficulty();
            s_fight = null; LastEncounterAt = Time.time;
        }

        /// <summary>The adaptive rule: the last fight's cost makes the next one easier; two clean wins in a row notch it up.</summary>
        public static void Judge(int deaths, int revives, float minHp)
        {
            // A death or revival lowers the difficulty a step (not below 0); a close call only
            // breaks the streak; otherwise the second clean win in a row raises it a step (at most
            // 3). From 1: clean, clean gives 2, then a death gives 1.
            if (deaths > 0 || revives > 0) { Diff = Mathf.Max(0, Diff - 1); Streak = 0; }
            else if (minHp < 0.35f) { Streak = 0; }
            else if (++Streak >= 2) { Diff = Mathf.Min(3, Diff + 1); Streak = 0; }
        }

        // --- complications: doom, the rival, a lead to follow, bad weather, a dilemma, a secret ---

        static void Complications(RCampaign c, List<Member> party)
        {
            if (Time.time < NextComplicationAt) return;
            // The timer moves on before the narration check, so with narration off each period
            // simply passes; with an 8-minute pace the gap is max(1200, 1440) = 1440 seconds.
            NextComplicationAt = Time.time + Mathf.Max(1200f, 3f * Pace()); // one every ~3 paces at most
            if (Narrate == null || !Narrate.Value || s_fight != null) return;
            var acts = new List<Func<bool>>
            {
                () => Doom(c), () => Rival(c), () => Mystery(c, party), () => Storm(party), () => Dilemma(c), () => Secret(c, party),
            };
            // The six kinds are tried in random order, each may decline by returning false, and
            // the first that acts ends this round.
            foreach (var a in acts.OrderBy(_ => s_rng.Next()))
            {
                try { if (a()) break; }
                catch (Exception e) { Jotunn.Logger.LogWarning("autodm: complication: " + e.Message); }
            }
        }

        static bool Doom(RCampaign c) // the clock level ticked: say it (once per level)
        {
            // Speaks from level 2 up, once per new level.
            var lv = FefDoom.Level; if (lv < 2 || lv <= s_doomSaid) return false;
            s_doomSaid = lv;
            var v = string.IsNullOrEmpty(c.Villain) ? "the enemy" : c.Villain;
            // The Random is seeded from the level alone, so the same level always picks the same
            // line.
            Beat("The doom clock rose to " + lv + "/5: " + v + "'s power grows while the party lingers. Make them feel it in a sentence.",
                 () => Announce(FefDoom.Line(new System.Random(lv * 7919)) ?? ("Word comes on the wind: " + v + "'s power grows while you linger.")));
            return true;
        }

        static bool Rival(RCampaign c) // the race: the rivals' word, when there is one
        {
            var line = FefRival.Line(new System.Random(s_rng.Next()));
            // With no rival line this complication declines.
            if (string.IsNullOrEmpty(line)) return false;
            Beat("The rival party (" + FefRival.FactionName(c) + ", led by " + FefRival.Leader(c) + ") is ahead of the party. A traveller mentions them: " + line,
                 () => Npc("A passing traveller", line));
            return true;
        }

        static bool Mystery(RCampaign c, List<Member> party) // before the finale: nudge towards searching for clues (fef clue)
        {
            if (FefMystery.Culprit(c) == null) return false;
            // Looks for a member in a chapter place that is neither the hub nor the last chapter
            // and has had no clue hint yet.
            var realm = party.Select(m => m.Realm).FirstOrDefault(k => k != null && k != c.Hub && c.Chapters.Take(c.Chapters.Count - 1).Any(x => x.Realm == k) && !s_hinted.Contains("clue:" + k));
            if (realm == null) return false;
            s_hinted.Add("clue:" + realm);
            Beat("A traitor works against the party (the mystery). They're in " + FefRealmPlus.RealmName(realm) + ": hint that something here doesn't add up and that searching (fef clue) may turn up a lead.",
                 () => Announce("Something at " + FefRealmPlus.RealmName(realm) + " doesn't add up. Someone here is lying to you. (fef clue: search the place)"));
            return true;
        }

        static bool Storm(List<Member> party)
        {
            // Needs someone in a known place and no storm already pending.
            if (s_weatherResetAt > 0f || !party.Any(m => m.Realm != null)) return false;
            string[] states = { "ThunderStorm", "Rain", "Misty" };
            string[] lines = { "Thunder rolls in. The storm will hide your enemies' footsteps - and yours.", "Rain sweeps over you, cold and hard, turning the ground to mud.", "A thick mist rises from nowhere. You can barely see your own hands." };
            // The weather state and its line share the index i.
            var i = s_rng.Next(states.Length); Exec("weather", states[i]); Announce(lines[i]); s_weatherResetAt = Time.time + 360f; // auto-reverts after 6 minutes
            return true;
        }

        static bool Dilemma(RCampaign c) // once, mid-story: help the one you can reach and give up the other (fef campaign dilemma)
        {
            // Once per campaign, from the second chapter on.
            if (s_dilemmaDone || Chapter < 1) return false;
            var camp = new HashSet<string>(c.Chapters.Select(x => x.Realm)) { c.Hub };
            // Candidates are discovered realms outside this campaign plus earlier won chapter
            // realms not marked fell.
            var spoken = FefRealm.Records.Where(r => FefRealmPlus.Discovered(r.Key) && !camp.Contains(r.Key)).Select(r => r.Key).ToList();
            spoken.AddRange(c.Chapters.Take(Chapter).Where(x => x.Done && !FefRealmPlus.Has(x.Realm, "fell")).Select(x => x.Realm));
            spoken = spoken.Distinct().ToList(); if (spoken.Count < 2) return false;
            s_dilemmaDone = true;
            // b is drawn from the list without a, which has Count - 1 entries, so the two always
            // differ: with three candidates and a at index 1, b is one of the other two.
            var a = spoken[s_rng.Next(spoken.Count)]; var b = spoken.Where(x => x != a).ElementAt(s_rng.Next(spoken.Count - 1));
            // Both realms and the number 2 go to the command as a single argument.
            Exec("campaign", "dilemma", a + " | " + b + " 2");
            return true;
        }

        static bool Secret(RCampaign c, List<Member> party)
        {
            // The first member's chapter realm that has had no secret hint yet.
            var realm = party.Select(m => m.Realm).FirstOrDefault(k => k != null && c.Chapters.Any(x => x.Realm == k) && !s_hinted.Contains("secret:" + k));
            if (realm == null) return false;
            var r = FefRep.RealmOfCached(realm);
            // Prefers the second named NPC, else the realm's first NPC.
            var npc = r?.Npcs?.Skip(1).FirstOrDefault(n => n != null && !string.IsNullOrEmpty(n.Name)) ?? r?.Npcs?.FirstOrDefault();
            if (npc == null) return false;
            s_hinted.Add("secret:" + realm);
            Beat("In " + r.Name + ", " + npc.Name + " (" + npc.Role + ") is hiding something: " + npc.Secret + ". Hint at it without giving it away; a player can read them with fef secret.",
                 () => Announce(npc.Name + " the " + (npc.Role ?? "local").ToLowerInvariant() + " won't meet your eyes. They're hiding something. (fef secret, near them)"));
            return true;
        }

        // --- hearing it: @dm chat to here, the Director's voice ------------

        /// <summary>Say something to the running DM (a chat "@dm ..."): fine on the server, or client -> server over RPC.</summary>
        public static void Ask(string text)
        {
            text = Clip(text, 300);
            // Empty text becomes help and tries to open the talk window.
            if (text.Length == 0) { text = "help"; try { FefDmTalkWindow.Open(); } catch { } }
            var me = Player.m_localPlayer;
            var name = me != null ? me.GetPlayerName() : "Player";
            // On the server or with no network the ask is handled here; a client sends it to the
            // server by RPC.
            if (ZNet.instance == null || ZRoutedRpc.instance == null || ZNet.instance.IsServer()) { ServerAsk(name, text); return; }
            ZRoutedRpc.instance.InvokeRoutedRPC(RpcAsk, text);
        }

        static void OnAsk(long sender, string text)
        {
            var zn = ZNet.instance; if (zn == null || !zn.IsServer()) return;
            string name;
            // The server's own id stands for the local player, named Host when no player object
            // exists.
            if (sender == ZNet.GetUID()) name = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "Host";
            else { var peer = zn.GetPeer(sender); if (peer == null || string.IsNullOrEmpty(peer.m_playerName)) return; name = peer.m_playerName; }
            // A sender whose peer or name is unknown was dropped above; the text is clipped again
            // because it came over the network.
            ServerAsk(name, Clip(text, 300));
        }

        /// <summary>Someone asked the DM something (server): scenes and persona first, then the AI brain (queued) or the Director on the spot.</summary>
        public static void ServerAsk(string who, string text)
        {
            if (!Running) { Reply("No Dungeon Master is running right now - the host starts one with fef autodm start.", who); return; }
            // A second ask from the same name within 3 seconds is dropped, except while the
            // self-test runs.
            if (s_lastAsk.TryGetValue(who, out var t0) && Time.time - t0 < 3f && !FairySelfTest.Running) return; // one burst a time
            s_lastAsk[who] = Time.time;
            Jotunn.Logger.LogInfo("autodm: " + who + " asks: " + text);
            try { FefDmTalk.ServerSaid(who, text); } catch { }
            // picked is an offer the player chose from an earlier reply, when the text selects
            // one; it replaces the raw text from here on.
            string picked = null;
            try { picked = FefDmTalk.PickedOffer(text); } catch { }
            // Scenes, then persona, get the first chance, and either one returning true ends the
            // ask.
            try { if (FefDmScenes.Intercept(who, picked ?? text)) return; } catch (Exception e) { Jotunn.Logger.LogWarning("fef dm scenes: " + e.Message); }
            try { if (FefDmPersona.Intercept(who, picked ?? text)) { if (picked != null) FefDmTalk.PendingOffers.Clear(); return; } } catch (Exception e) { Jotunn.Logger.LogWarning("fef dm persona: " + e.Message); }
            if (FefAiDm.Usable)
            {
                if (picked != null) FefDmTalk.PendingOffers.Clear();
                var said = picked ?? text;
                // The AI takes the ask; its fallback tries the Director talk layer and then
                // Answer.
                FefAiDm.EnqueuePlayer(who, (picked != null ? "(chooses) " + picked : text),
                                      () => { if (!FefDmTalk.Director(who, said)) Answer(who, said); });
            }
            else { if (FefDmTalk.Director(who, text)) return; Answer(who, text); }
        }

        /// <summary>
        /// Whole-word regex match against any pattern; patterns may hold regex such as rumou?r or
        /// (i|you|we).
        /// </summary>
        static bool Has(string t, params string[] words) => words.Any(w => Regex.IsMatch(t, @"\b" + w + @"\b"));

        /// <summary>The Director's voice: obvious asks by keyword; anything else gets a DM-ish reply.</summary>
        public static void Answer(string who, string text)
        {
            var t = (text ?? "").ToLowerInvariant().Trim();
            var c = FefRealmPlus.Campaign;
            // After help, the first matching group wins, so where can we rest gets Where rather
            // than Rest, and we spare their leader goes to Outcome before anything else.
            if (t.Length == 0 || Has(t, "help", "commands", "what can (i|you|we)")) { Reply(HelpLine()); return; }
            if (c == null || c.Current >= c.Chapters.Count)
            {
                Reply(c == null ? "There's no tale running yet - the host can start one with fef autodm start." : "This tale is told. " + c.Villain + " is no more. The host can begin another.");
                return;
            }
            var ch = c.Chapters[Mathf.Clamp(c.Current, 0, c.Chapters.Count - 1)];
            if (Has(t, "spare", "spares", "mercy", "bribe", "bribes", "recruit", "surrender", "let (him|her|them) go")) { Outcome(who, t, c, ch); return; }
            if (Has(t, "take us", "teleport", "send us", "bring us", "travel", "take me", "send me")) { Travel(who, t, c, ch); return; }
            if (Has(t, "where", "what now", "what next", "what's next", "whats next", "next step", "goal", "lost", "what do we do", "direction", "objective", "which way")) { Reply(Where(who, c, ch)); return; }
            if (Has(t, "recap", "story", "so far", "happened", "remind", "summary")) { Reply(Recap(c)); return; }
            if (Has(t, "quest", "quests", "task", "tasks", "job", "jobs")) { Reply(QuestLine()); return; }
            if (Has(t, "rumou?r", "rumou?rs", "gossip", "news", "heard")) { Rumor(who, c); return; }
            if (Has(t, "rest", "sleep", "camp", "long rest", "short rest")) { Rest(who, t, c); return; }
            if (Has(t, "villain", "enemy", "who is behind", "behind this", "boss", "doom")) { Reply(VillainLine(c)); return; }
            var skill = SkillFor(t);
            if (skill != null) { CheckFor(who, text, skill, c); return; }
            // small talk
            if (Has(t, "hi", "hello", "hey", "greetings", "evening", "morning")) { Reply("Welcome, " + who + ". " + ch.Title + ": " + ch.Goal); return; }
            // the Director has no real answer: say so, and keep the table on the tale
            string[] none = { "The DM smiles and says nothing - some things you'll have to find out for yourselves. (Try: where, recap, quests, rumor, rest, or tell me what you do.)",
                              "That's beyond what I can answer from behind the screen. Ask me where to go, what's happened so far, or tell me what you try - \"I search the room\".",
                              "Hm. The world doesn't answer that one. But " + ch.Goal };
            Reply(none[s_rng.Next(none.Length)]);
        }

        public static string HelpLine() => "Ask me: where (the goal and the way), recap (the story so far), quests, rumor, rest, who's behind this"
                                       + (AutoTravel != null && AutoTravel.Value ? ", take us there" : "")
                                       + " - or tell me what you do (\"I search the room\", \"I sneak past\", \"we spare their leader\") and I'll call for a roll. Talk to me like a DM: look around, who's here, talk to <someone>, a hint, tell me about the villain, what people say about us, more or fewer fights, harder, scarier, or what your character wants. F10 opens our conversation.";

        static string Where(string who, RCampaign c, RChapter ch)
        {
            var where = FefRealmPlus.RealmName(ch.Realm);
            var m = FindMember(who);
            if (m != null && m.Realm == ch.Realm)
            {
                // in the place: point at the heart of it, mention the threat if one is on, and repeat the goal
                var dirLine = ""; Vector4 a;
                // Distance and direction are measured on the ground plane, with the anchor moved
                // to the player's height, and mentioned only beyond 15 m.
                if (Anchor(ch.Realm, out a)) { var d = new Vector3(a.x, m.Pos.y, a.z) - m.Pos; if (d.magnitude > 15f) dirLine = " The heart of the place is about " + Mathf.RoundToInt(d.magnitude) + " m to the " + Compass(d) + "."; }
                var fight = FefRealmPlus.Objectives.FirstOrDefault(x => x.Owner == "c:" + c.Current);
                // The threat count shows only while the objective is spawned and not yet beaten.
                var st = fight == null ? "" : !fight.Spawned ? "" : fight.Kills < fight.Need ? " The threat here still stands: " + fight.Kills + " of " + fight.Need + " fallen." : "";
                return "You're in " + where + " - " + ch.Title + ". " + ch.Goal + dirLine + st;
            }
            return ch.Title + ": " + ch.Goal + " " + TravelHint(c, ch);
        }

        public static string Compass(Vector3 d)
        {
            string[] pts = { "north", "north-east", "east", "south-east", "south", "south-west", "west", "north-west" };
            var ang = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg; // 0 = north (+z), 90 = east
            // Rounds to the nearest 45-degree sector and wraps negatives: (1,0,1) gives 45
            // degrees, sector 1, north-east; (-1,0,0) gives -90, sector -2, wrapped to 6, west.
            var i = Mathf.RoundToInt(ang / 45f); i = ((i % 8) + 8) % 8;
            return pts[i];
        }

        static string Recap(RCampaign c)
        {
            // Takes the server recap without its bold markers, drops its first line and keeps up
            // to three non-empty lines.
            var lines = FefCampaign.ServerRecap(0).Replace("**", "").Split('\n').Skip(1).Where(l => l.Trim().Length > 0).Take(3).ToList();
            var done = string.Join(", ", c.Chapters.Where(x => x.Done).Select(x => x.Title));
            return "The story so far: " + (done.Length > 0 ? "won - " + done + ". " : "") + (lines.Count > 0 ? string.Join(" ", lines) : "the tale has only just begun.");
        }

        static string QuestLine()
        {
            var open = FefCampaign.Quests.Where(q => !q.Done).ToList();
            // At most four open quests are listed.
            return open.Count == 0 ? "No open quests right now." : "Open quests: " + string.Join("; ", open.Take(4).Select(q => "#" + q.Id + " " + q.Text));
        }

        static string VillainLine(RCampaign c)
        {
            var doom = "";
            // Doom is mentioned only above level 0, and a failing read simply leaves it out.
            try { var lv = FefDoom.Level; if (lv > 0) doom = " The doom clock stands at " + lv + "/5 - the longer you linger, the stronger they grow."; } catch { }
            return "Behind it all: " + (string.IsNullOrEmpty(c.Villain) ? "a power that hasn't shown its face yet" : c.Villain) + ". " + c.Name + "." + doom;
        }

        static void Rumor(string who, RCampaign c)
        {
            var m = FindMember(who);
            // Uses the asker's realm if it has a tavern, else the hub.
            var realm = m != null && m.Realm != null && FefRep.RealmOfCached(m.Realm)?.Tavern != null ? m.Realm : c.Hub;
            var r = FefRep.RealmOfCached(realm);
            if (r?.Tavern?.Rumors == null || r.Tavern.Rumors.Count == 0) { Reply("Nobody's talking tonight."); return; }
            var ru = r.Tavern.Rumors[s_rng.Next(r.Tavern.Rumors.Count)];
            // Spoken by the realm's first NPC, or under the realm's name when it has none.
            Npc(r.Npcs != null && r.Npcs.Count > 0 ? r.Npcs[0].Name : r.Name, ru.T);
        }

        static void Rest(string who, string t, RCampaign c)
        {
            // Rest is refused during a DM fight, any combat, or an unbeaten spawned objective in a
            // realm where a member was at the last tick.
            if (s_fight != null || FefCombat.Active || FefRealmPlus.Objectives.Any(o => o.Spawned && o.Kills < o.Need && s_party.Any(m => m.Realm == o.Realm))) { Reply("Not now - danger is close. Rest when the fighting is done."); return; }
            var tod = TimeOfDay();
            // A long rest needs night or dusk, no request for a short rest, and ten minutes since
            // the last one; anything else is a short rest, which changes nothing in the world.
            if (!(tod == "night" || tod == "dusk") || Has(t, "short rest") || Time.time - s_lastRest < 600f) { Announce("The party takes a short rest: a drink, a bandage, a moment of quiet."); return; }
            // A long rest moves the clock on to morning.
            s_lastRest = Time.time; Announce("You make camp. The fire burns low, watches change, and the night passes without trouble."); Exec("time", "morning");
        }

        static void Travel(string who, string t, RCampaign c, RChapter ch)
        {
            // With AutoTravel off only the usual directions are given.
            if (AutoTravel == null || !AutoTravel.Value) { Reply(TravelHint(c, ch)); return; }
            if (s_fight != null || FefCombat.Active) { Reply("Finish the fight first."); return; }
            // Hub words send the asker to the hub, anything else to the current chapter's place.
            var place = Has(t, "hub", "tavern", "inn", "town") ? c.Hub : ch.Realm;
            Reply("So be it - to " + FefRealmPlus.RealmName(place) + ".");
            Exec("realm", "open", place, who);
        }

        /// <summary>The skill a line asks for: a skill named outright, else the words players use for it; null if none.</summary>
        public static string SkillFor(string t)
        {
            t = (t ?? "").ToLowerInvariant();
            // Names from the Skill enum match written joined or spaced: SleightOfHand matches
            // sleightofhand or sleight of hand.
            foreach (var name in Enum.GetNames(typeof(Skill)))
            {
                var spaced = Regex.Replace(name, @"(?<=[a-z])(?=[A-Z])", " ").ToLowerInvariant();
                if (t.Contains(name.ToLowerInvariant()) || t.Contains(spaced)) return name;
            }
            // Sleight on its own also counts.
            if (Has(t, "sleight")) return "SleightOfHand";
            foreach (var w in SkillWords)
                if (Regex.IsMatch(t, @"\b(" + w.Key + @")(s|es|ed|d|ing)?\b")) return w.Value;
            return null;
        }

        /// <summary>
        /// Each key is a regex alternation of what players say, each value a Skill enum name.
        /// </summary>
        static readonly KeyValuePair<string, string>[] SkillWords = // what players say -> the skill's name
            new[] { new KeyValuePair<string, string>("search|investigate|examine|inspect|study|look for", "Investigation"),
                new KeyValuePair<string, string>("look|spot|notice|listen|watch|keep watch|scan", "Perception"),
                new KeyValuePair<string, string>("sneak|hide|hiding|creep|stealth|quietly", "Stealth"),
                new KeyValuePair<string, string>("climb|jump|swim|lift|push|force|break|shove|grapple", "Athletics"),
                new KeyValuePair<string, string>("balance|tumble|flip|dodge|squeeze", "Acrobatics"),
                new KeyValuePair<string, string>("persuade|convince|negotiate|reason with|plead|charm", "Persuasion"),
                new KeyValuePair<string, string>("lie|lying|bluff|deceive|trick|disguise", "Deception"),
                new KeyValuePair<string, string>("intimidate|threaten|scare|menace", "Intimidation"),
                new KeyValuePair<string, string>("read (him|her|them)|sense motive|insight|trust", "Insight"),
                new KeyValuePair<string, string>("track|follow the tracks|forage|hunt|find the way|navigate", "Survival"),
                new KeyValuePair<string, string>("pick|lockpick|disarm|pickpocket|steal|palm", "SleightOfHand"),
                new KeyValuePair<string, string>("recall|remember|history|legend|lore", "History"),
                new KeyValuePair<string, string>("magic|arcane|rune|runes|spell|ward", "Arcana"),
                new KeyValuePair<string, string>("pray|god|gods|holy|religion|undead", "Religion"),
                new KeyValuePair<string, string>("heal|treat|bandage|tend|diagnose", "Medicine"),
                new KeyValuePair<string, string>("calm|tame|soothe the|ride|animal|beast", "AnimalHandling"),
                new KeyValuePair<string, string>("sing|play|perform|dance|entertain", "Performance"),
                new KeyValuePair<string, string>("plant|herb|herbs|weather|nature", "Nature") };

        /// <summary>The DC for a check right now: 12, one more per chapter reached, at most 20.</summary>
        public static int DcNow()
        {
            var c = FefRealmPlus.Campaign; var i = c != null ? Mathf.Clamp(c.Current, 0, c.Chapters.Count - 1) : 0;
            // 12 plus the chapter index, clamped to 12..20: index 3 gives 15, and from index 8 on
            // it stays 20.
            return Mathf.Clamp(12 + i, 12, 20);
        }

        static void CheckFor(string who, string said, string skill, RCampaign c)
        {
            var m = FindMember(who);
            // A check needs the asker to be online.
            if (m == null) { Reply("I can't see you at the table, " + who + "."); return; }
            var dc = DcNow();
            // Splits the enum name for display: AnimalHandling becomes Animal Handling.
            var label = Regex.Replace(skill, @"(?<=[a-z])(?=[A-Z])", " ");
            Reply(who + ", make a " + label + " check.");
            // The check runs through ExecWait, waiting up to 8 seconds for a reply line that
            // starts with the asker's name.
            Run(ExecWait(new[] { "check", who, skill, dc.ToString(CultureInfo.InvariantCulture) }, new[] { who }, 8f, res =>
            {
                // Success or failure is read from the result text; neither means the answer did
                // not arrive in time or the check did not run.
                var ok = res.IndexOf("- success", StringComparison.OrdinalIgnoreCase) >= 0;
                if (!ok && res.IndexOf("- failure", StringComparison.OrdinalIgnoreCase) < 0) { Reply("The dice went astray - try that again in a moment."); return; }
                Reply(ok ? Success(who, skill, c) : Failure(who, skill));
            }));
        }

        static string Success(string who, string skill, RCampaign c)
        {
            var m = FindMember(who);
            var r = m != null && m.Realm != null ? FefRep.RealmOfCached(m.Realm) : null;
            if (r != null)
            {
                if (skill == "Investigation" || skill == "Perception")
                {
                    var keys = (r.Keys ?? new List<RKey>()).Where(k => k != null && k.Title != null && k.Title.Length > 0).ToList();
                    // Two times in three a named feature of the realm is revealed, if it has any;
                    // otherwise a treasure hint, if the story lists one.
                    if (keys.Count > 0 && s_rng.Next(3) > 0) { var k = keys[s_rng.Next(keys.Count)]; return who + " succeeds. You notice " + k.Title.ToLowerInvariant() + (string.IsNullOrEmpty(k.Desc) ? "." : ": " + Clip(k.Desc, 160)); }
                    if (r.Story?.Treasure != null && r.Story.Treasure.Count > 0) return who + " succeeds. Scratches on the floor and a loose stone - someone hid something here once: " + r.Story.Treasure[s_rng.Next(r.Story.Treasure.Count)] + ", perhaps.";
                }
                // Insight reveals what a random NPC of the realm wants.
                if (skill == "Insight" && r.Npcs != null && r.Npcs.Count > 0) { var n = r.Npcs[s_rng.Next(r.Npcs.Count)]; return who + " succeeds. " + n.Name + " wants something badly: " + (n.Want ?? "more than they say") + "."; }
            }
            // Other skills, or a realm without usable details, get a generic success line.
            string[] lines = { " succeeds - it works, and better than you hoped.", " succeeds. The way is clear.", " succeeds, neatly done." };
            return who + lines[s_rng.Next(lines.Length)];
        }

        static string Failure(string who, string skill)
        {
            string[] lines = { " fails - nothing comes of it this time.", " fails. Whatever was there, you missed it.", " fails, and it cost you a moment you may need." };
            return who + lines[s_rng.Next(lines.Length)];
        }

        static void Outcome(string who, string t, RCampaign c, RChapter ch)
        {
            var m = FindMember(who);
            // Terms can only be offered in the current chapter's place.
            if (m == null || m.Realm != ch.Realm) { Reply("There's no one here to " + (Has(t, "bribe", "bribes") ? "bribe" : "spare") + " - the trouble is at " + FefRealmPlus.RealmName(ch.Realm) + "."); return; }
            var fight = FefRealmPlus.Objectives.FirstOrDefault(x => x.Owner == "c:" + c.Current); // they only listen once beaten down
            // With a chapter objective, talk needs it spawned and at least half its foes down:
            // with Need 6, from 3 kills on.
            if (fight != null && (!fight.Spawned || fight.Kills * 2 < fight.Need)) { Reply("They're not ready to listen yet - beat them down first, then offer terms."); return; }
            var how = Has(t, "bribe", "bribes") ? "bribed" : Has(t, "recruit", "join") ? "recruited" : "spared";
            var skill = how == "bribed" ? "Persuasion" : how == "recruited" ? "Persuasion" : Has(t, "threat", "intimidat") ? "Intimidation" : "Persuasion";
            var dc = DcNow() + (how == "recruited" ? 3 : 0); // recruiting is the harder ask
            Reply(who + ", roll " + skill + " to see if they accept.");
            Run(ExecWait(new[] { "check", who, skill, dc.ToString(CultureInfo.InvariantCulture) }, new[] { who }, 8f, res =>
            {
                if (res.IndexOf("- success", StringComparison.OrdinalIgnoreCase) < 0) { Reply(res.IndexOf("- failure", StringComparison.OrdinalIgnoreCase) >= 0 ? "They refuse - steel it is." : "The dice went astray - try again in a moment."); return; }
                Reply("They accept. " + ch.Title + " ends without another drop of blood.");
                // On success the outcome command ends the chapter as bribed, recruited or spared.
                Exec("campaign", "outcome", how, "the threat of " + FefRealmPlus.RealmName(ch.Realm));
            }));
        }

        // --- status ---------------------------------------------------

        public static string StatusLine()
        {
            var c = FefRealmPlus.Campaign;
            if (!Running) return "Auto DM: stopped.";
            if (c == null) return "Auto DM: running, no campaign.";
            // The index is clamped so a won campaign does not read past the chapter list.
            var i = Mathf.Clamp(c.Current, 0, c.Chapters.Count - 1);
            return c.Name + " - " + (c.Current >= c.Chapters.Count ? "won" : c.Chapters[i].Title + " (quest #" + QuestId + ")") + ".";
        }

        public static string StatusText()
        {
            var sb = new StringBuilder();
            var c = FefRealmPlus.Campaign;
            sb.AppendLine("Auto DM: " + (Running ? "running" : "stopped") + ", brain " + (AiBrain ? "AI" + (FefAiDm.Usable ? "" : " (not available: " + FefAiDm.WhyNot() + " - the Director answers)") : "Director")
                        + ", narrate " + (Narrate != null && Narrate.Value ? "on" : "off") + ", auto travel " + (AutoTravel != null && AutoTravel.Value ? "on" : "off"));
            if (c != null)
            {
                var i = Mathf.Clamp(c.Current, 0, c.Chapters.Count - 1);
                sb.AppendLine("Campaign: " + c.Name + " (enemy: " + c.Villain + ")" + (BuiltIt ? " - built by the DM" : ""));
                if (c.Current < c.Chapters.Count) sb.AppendLine("Chapter " + (i + 1) + "/" + c.Chapters.Count + ": " + c.Chapters[i].Title + " - " + c.Chapters[i].Goal + (QuestId > 0 ? "  (quest #" + QuestId + ")" : ""));
                else sb.AppendLine("The campaign is won.");
            }
            else sb.AppendLine("No campaign is running.");
            sb.AppendLine("Doing: " + Doing);
            if (Running)
            {
                // Time left on the pace clock, shown in whole minutes rounded up: 61 seconds shows
                // as 2.
                var wait = Mathf.Max(0f, LastEncounterAt + Pace() - Time.time);
                sb.AppendLine("Next fight: " + (s_fight != null ? "one is on now" : "in about " + Mathf.CeilToInt(wait / 60f) + " min, once the party is in a campaign place") + " - difficulty " + Difficulty()
                     + (Adaptive != null && Adaptive.Value ? " (adaptive, " + Streak + " clean win" + (Streak == 1 ? "" : "s") + " in a row)" : "") + "; pace " + (PaceMinutes != null ? PaceMinutes.Value : 8) + " min; fights so far " + Fights);
                if (LastFight.Length > 0) sb.AppendLine("Last fight: " + LastFight);
                sb.AppendLine("Next complication: in about " + Mathf.CeilToInt(Mathf.Max(0f, NextComplicationAt - Time.time) / 60f) + " min");
                // Uses the list the last Tick kept when it has members, else a fresh Party().
                var party = s_party.Count > 0 ? s_party : Party();
                if (party.Count > 0) sb.AppendLine("Party: " + string.Join(", ", party.Select(m => m.Name + (m.Level > 0 ? " L" + m.Level : "") + " " + Mathf.RoundToInt(m.HpFrac * 100f) + "%" + (m.Realm != null ? " @" + FefRealmPlus.RealmName(m.Realm) : ""))));
            }
            // The AI brain's own status lines close the report.
            sb.Append(FefAiDm.StatusText());
            return sb.ToString().TrimEnd();
        }
    }
}
