/*
 * Runs the automated DM's table manner: a chosen speaking style, per-session memory of who spoke,
 * rolled and acted, a three-question backstory interview, player-made moments for callbacks,
 * awards with a closing vote, improvised stunt rolls, rulings and spotlights for quiet players.
 * OnSessionStart resets the session state and schedules Opener, and each Tick call while the DM
 * runs closes an expired vote, greets late joiners and may pick a spotlight. Intercept checks a
 * chat line for an interview answer, a vote or a pending stunt answer, in that order, while
 * TableTalk and Improv handle table requests and actions. OnSaid, OnRoleplay and Natural feed the
 * counters that Awards reads, WrapUp or OnStop close the session, and StateForAi and the tool
 * methods pass this state to the AI director.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using UnityEngine;

namespace FairyRace
{
    // The DM, properly. A DM is a voice, a memory and a pace: this one opens
    // the session with a recap IN CHARACTER, interviews each new player about
    // who they are and what they fear (the backstory lands in the tale, and the
    // villain reads the letters), calls them back to past moments, hands out
    // awards - and puts the best moment of the night to a vote, whose winner
    // takes Inspiration. The AI director tells it all to write.
    public static class FefDmPersona
    {
        /// <summary>
        /// Read through StyleNow; while this entry is null (before Init), SetStyle writes s_style
        /// instead.
        /// </summary>
        public static ConfigEntry<string> Style;
        public static ConfigEntry<bool> Openers, Interview, Spotlights;
        /// <summary>
        /// These names must match the Voice keys exactly, because Styled indexes Voice by StyleNow;
        /// their order also decides SetStyle's prefix match.
        /// </summary>
        public static readonly string[] Styles = new[] { "Storyteller", "Bard", "Sage", "Menace", "Gritty" };
        static string s_style = "Storyteller";
        /// <summary>
        /// Each style maps to two arrays: [0] holds short openers Styled may put before a line, [1]
        /// holds closers it may append after it.
        /// </summary>
        static readonly Dictionary<string, string[][]> Voice = new Dictionary<string, string[][]> {
            { "Storyteller", new[] { new[] { "Ah.", "Listen...", "Now then.", "Well." }, new[] { "And so the tale goes on.", "Remember this moment.", "The story is listening." } } },
            { "Bard", new[] { new[] { "Ha!", "Oh, splendid!", "Hear ye, hear ye!", "Marvellous!" }, new[] { "(The DM hums a jaunty tune.)", "What a verse this will make!", "Someone write this down!" } } },
            { "Sage", new[] { new[] { "Hm.", "Predictably,", "As one might expect,", "Indeed." }, new[] { "Do try not to die.", "Noted, for the history books.", "Fascinating. Mostly." } } },
            { "Menace", new[] { new[] { "Mmm.", "Ahh...", "Interesting.", "Hush." }, new[] { "The dark is listening.", "Choose carefully.", "Something smiled when you said that." } } },
            { "Gritty", new[] { new[] { "Right.", "Listen up.", "Here's the thing.", "Fine." }, new[] { "Nobody's coming to save you.", "Keep your blade close.", "That's how it is out here." } } }
        };

        /// <summary>
        /// Binds four settings in the "3 Campaign and DM" section; until this runs the entries are
        /// null, and each null check elsewhere treats Openers, Interview and Spotlights as on and
        /// uses s_style for the style.
        /// </summary>
        public static void Init(ConfigFile cfg)
        {
            // AcceptableValueList limits the stored value to the five Styles names.
            Style = cfg.Bind("3 Campaign and DM", "DmStyle", "Storyteller", FairyRacePlugin.AdminOnly(
                "How the automated DM talks: Storyteller (warm narrator), Bard (cheerful, theatrical), Sage (dry and wry), Menace (quiet, sinister), Gritty (blunt, hard-bitten). Players can also ask the DM to change it.",
                new AcceptableValueList<string>(Styles)));
            Openers = cfg.Bind("3 Campaign and DM", "SessionOpeners", true, FairyRacePlugin.AdminOnly(
                "The DM opens a session with a recap in its own voice, a word to each player and a choice of how to begin, and closes it with a cliffhanger, awards and a vote for the best moment."));
            Interview = cfg.Bind("3 Campaign and DM", "BackstoryInterview", true, FairyRacePlugin.AdminOnly(
                "The DM asks each new character three questions (home, loss, fear) and weaves the answers into the campaign."));
            Spotlights = cfg.Bind("3 Campaign and DM", "Spotlight", true, FairyRacePlugin.AdminOnly(
                "A player who has been quiet for a while gets a moment of their own (they notice something the others missed)."));
        }
        /// <summary>
        /// Falls back to s_style when the config is unbound or holds a name that isn't in Styles.
        /// </summary>
        public static string StyleNow => Style != null && Styles.Contains(Style.Value) ? Style.Value : s_style;

        // ---------------------------------------------------------------- commands

        public static void Commands()
        {
            var st = FefAdmin.With(FefAdmin.Add("autodm style", "How the automated DM talks: storyteller, bard, sage, menace or gritty.", true), FefArg.Text, "style", true);
            st.Local = a => FefAdmin.ServerLocal(st, a);
            // SetStyle does the prefix matching, so a partial word such as "gri" is enough.
            st.Server = a => SetStyle(a[0]);
            var wu = FefAdmin.Add("autodm wrapup", "The automated DM closes the session: a cliffhanger, awards, a vote for the best moment, then it steps away.", true);
            wu.Local = a => FefAdmin.ServerLocal(wu, a);
            wu.Server = a =>
            {
                // Refuses when the DM isn't running, so no wrap-up announcements are scheduled for
                // a stopped DM.
                if (!FefAutoDm.Running) return "The automated DM isn't running.";
                WrapUp(true);
                return "Wrapping up: awards, then a minute to vote for the best moment.";
            };
            // awards and past run locally only; past with no argument uses the local player's
            // name, or "" when there is none, which BackstoryText answers with "Whose backstory?".
            FefAdmin.Add("awards", "The awards the DM would hand out for this session so far.", false).Local = a => FefAdmin.Out(AwardsText());
            FefAdmin.With(FefAdmin.Add("past", "What the DM knows about your character's past from the backstory interview (fef past [player]).", false), FefArg.Text, "player", false).Local = a => FefAdmin.Out(BackstoryText(a.Length > 0 ? string.Join(" ", a) : Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : ""));
        }

        public static string SetStyle(string w)
        {
            // Case-insensitive prefix match over Styles in array order, with null or empty input
            // rejected: "s" gives Storyteller (listed before Sage), "sa" gives Sage, "me" gives
            // Menace.
            string s = Styles.FirstOrDefault(x => x.StartsWith(w ?? "", StringComparison.OrdinalIgnoreCase) && (w ?? "").Length > 0);
            // With no match it lists the styles and changes nothing.
            if (s == null) return "Styles: " + string.Join(", ", Styles) + ".";
            // When the config is bound the entry holds the choice; otherwise only s_style changes.
            if (Style != null) Style.Value = s;
            else s_style = s;
            return "The DM's style is now " + s + ". " + StyleBlurb(s);
        }

        public static string StyleBlurb(string s)
        {
            // Any name not listed here, Storyteller included, gets the warm-narrator blurb.
            switch (s)
            {
                case "Bard": return "Cheerful and theatrical - every moment is a song in the making.";
                case "Sage": return "Dry and wry - an old scholar who has seen it all, and is mildly unimpressed.";
                case "Menace": return "Quiet and sinister - every word sounds like a warning.";
                case "Gritty": return "Blunt and hard-bitten - the world is cruel and nobody is coming to save you.";
                default: return "A warm narrator who loves a good tale.";
            }
        }

        // A little colour around a fixed stage line.
        // "who" lets a callback land on the same player who made the moment.
        public static string Styled(string text, string who = null)
        {
            // Null or empty lines pass through unchanged.
            if (string.IsNullOrEmpty(text)) return text;
            var voice = Voice[StyleNow];
            // A stable hash of the text plus the current style decides the decoration, so a given
            // line under a given style comes out the same each time.
            int h = Mathf.Abs((text + StyleNow).GetStableHashCode());
            string o = text;
            // A hash with remainder 0 mod 6 gets an opener and remainder 3 gets a closer (the
            // closer only for lines under 360 chars); the index reuses the hash, e.g. h = 42 gives
            // 42 % 6 == 0 and opener index 7 % 4 = 3.
            if (h % 6 == 0) o = voice[0][(h / 6) % voice[0].Length] + " " + text;
            else if (h % 6 == 3 && text.Length < 360) o = text + " " + voice[1][(h / 6) % voice[1].Length];
            // h % 8 == 5 needs an odd hash and h % 6 == 0 an even one, so a callback can follow a
            // closer (e.g. h = 21) but never an opener.
            if (h % 8 == 5)
            {
                string cb = Callback(who);
                // Callback may return "", and the 400-char cap stops already long lines from
                // growing further.
                if (cb.Length > 0 && o.Length < 400) o = o + " " + cb;
            }
            return o;
        }

        // The style, told to the AI director so it writes in the same voice.
        /// <summary>The instructions the AI DM runs under (they teach the table ways: "yes, and", spotlights, wrapping up).</summary>
        public static string SystemPrompt => FefAiDm.SystemPrompt;

        /// <summary>
        /// Goes into the first line of StateForAi so the director writes in the same voice Styled
        /// uses.
        /// </summary>
        public static string StyleForAi() => "DM style: " + StyleNow + " - " + StyleBlurb(StyleNow) + " Speak in that voice.";

        // ---------------------------------------------------------------- memory

        static float s_start = -1f;
        /// <summary>
        /// Per-player count of lines said to the DM; it feeds Silver Tongue, which needs at least
        /// 3.
        /// </summary>
        static readonly Dictionary<string, int> s_said = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Per-player count of in-character lines; it feeds Born Actor, which needs at least 2.
        /// </summary>
        static readonly Dictionary<string, int> s_play = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Natural ones per player, counted by Natural, for Fortune's Fool.
        /// </summary>
        static readonly Dictionary<string, int> s_fumble = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Natural twenties per player, counted by Natural, for Lucky Devil.
        /// </summary>
        static readonly Dictionary<string, int> s_crit = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Game time of each player's last activity; Tick and StateForAi call anyone silent for
        /// more than 600 s quiet.
        /// </summary>
        static readonly Dictionary<string, float> s_active = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Game time of each player's last spotlight; Tick waits 1200 s before giving that player
        /// another.
        /// </summary>
        static readonly Dictionary<string, float> s_spotAt = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Names already greeted this session, so Tick gives each name at most one late recap.
        /// </summary>
        static readonly HashSet<string> s_seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Rulings in the order they were made, capped at 20 by Rule.
        /// </summary>
        static readonly List<string> s_rulings = new List<string>();
        /// <summary>
        /// Deed and journal-line counts at session start; Awards skips that many so only this
        /// session's entries count.
        /// </summary>
        static int s_deedAt = 0, s_journalAt = 0;
        /// <summary>
        /// Set by WrapUp and OnStop so the session closes once; FinishVote posts the recap only
        /// when it is set.
        /// </summary>
        static bool s_wrapped;
        /// <summary>
        /// Tells FinishVote to stop the DM after the vote; it is cleared once the stop is
        /// scheduled.
        /// </summary>
        static bool s_stopAfterVote;

        public static void OnSessionStart(bool resume)
        {
            s_start = Time.time; s_wrapped = false;
            // Only per-session memory is cleared; backstory answers and remembered moments stored
            // under "_tale" are not touched here.
            s_said.Clear(); s_play.Clear(); s_fumble.Clear(); s_crit.Clear(); s_active.Clear(); s_spotAt.Clear(); s_seen.Clear(); s_rulings.Clear();
            s_deedAt = FefTale.Deeds().Count;
            // If the journal can't be read, the baseline is 0.
            try { s_journalAt = FefCampaign.ServerLines().Count; } catch { s_journalAt = 0; }
            // Everyone present at the start is marked seen and active, so Tick neither gives them
            // a late recap nor treats them as quiet.
            try { foreach (var m in FefAutoDm.Party()) { s_seen.Add(m.Name); s_active[m.Name] = Time.time; } } catch { }
            // A resumed session, or openers switched off, skips the recap.
            if (resume || (Openers != null && !Openers.Value)) return;
            // The recap comes 26 s after the start.
            FefAutoDm.Later(26f, () => Opener());
        }

        public static void OnSaid(string who) { Bump(s_said, who); Active(who); }
        public static void OnRoleplay(string who) { Bump(s_play, who); Active(who); }
        public static void Active(string who) { if (!string.IsNullOrEmpty(who)) s_active[who] = Time.time; }
        /// <summary>
        /// Null or empty names are ignored; a player's first bump stores 1.
        /// </summary>
        static void Bump(Dictionary<string, int> d, string who) { if (string.IsNullOrEmpty(who)) return; d[who] = (d.TryGetValue(who, out int v) ? v : 0) + 1; }

        // Reads the natural roll from a check result (e.g. "d20 17+3 = 20 vs DC 12").
        public static int Natural(string who, string result, string what)
        {
            // Matches "<word> <roll>[/<n>]<+|-><mod> = <total> vs DC", with group 1 the die face:
            // "d20 17+3 = 20 vs DC 12" gives 17. A result with no signed modifier doesn't match
            // and returns 0.
            var m = Regex.Match(result ?? "", @"[A-Za-z]+ (\d+)(/\d+)?[+-]\d+ = \d+ vs DC");
            if (!m.Success) return 0;
            int roll = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            // Only a 1 or a 20 is recorded, as a counter bump plus a moment for callbacks, so
            // `what` should read as a verb phrase.
            if (roll == 1) { Bump(s_fumble, who); Remember(who, "tried to " + what + " and rolled a 1"); }
            if (roll == 20) { Bump(s_crit, who); Remember(who, "rolled a natural 20 to " + what); }
            return roll;
        }

        // ---------------------------------------------------------------- callbacks

        // "Remember when you..." - the DM calls back to something the player DID
        // (not something which happened TO them - those are the milestones).
        public static void Remember(string who, string moment)
        {
            if (string.IsNullOrEmpty(moment)) return;
            Dictionary<string, string> m;
            // Moments live in FefRealmPlus.Memory under "_tale", keyed joke1 to joke39.
            m = FefRealmPlus.Memory.TryGetValue("_tale", out Dictionary<string, string> mm) ? mm : null;
            int n;
            // Finds the lowest free slot from joke1 up; with no "_tale" entry it stops at joke1.
            for (n = 1; m != null && m.ContainsKey("joke" + n) && n < 40; n++) { }
            // Once joke1 to joke39 are all taken, n reaches 40 and a slot from 1 to 39 picked by
            // game time is overwritten, e.g. Time.time 100 gives 100 % 39 = 22, so joke23.
            if (n >= 40) n = 1 + (int)(Time.time % 39f);
            // Stored as "who~moment"; any "~" inside either part becomes "-" so Moments can split
            // the value back at that one separator.
            FefTale.Set("_tale", "joke" + n, FefTale.Clean(who ?? "").Replace("~", "-") + "~" + FefTale.Clean(moment).Replace("~", "-"));
        }

        public static List<KeyValuePair<string, string>> Moments()
        {
            var res = new List<KeyValuePair<string, string>>();
            if (!FefRealmPlus.Memory.TryGetValue("_tale", out var d)) return res;
            // Any "_tale" key starting with "joke" counts, in the dictionary's enumeration order.
            foreach (var kv in d.Where(kv => kv.Key.StartsWith("joke")))
            {
                var p = kv.Value.Split('~');
                // Values without a "~" are skipped.
                if (p.Length >= 2) res.Add(new KeyValuePair<string, string>(p[0], p[1]));
            }
            return res;
        }

        // A little wink - maybe empty. Prefers a moment the player themselves made.
        public static string Callback(string who)
        {
            var ms = Moments();
            if (ms.Count == 0) return "";
            // The player's own moments are matched case-insensitively; a null or empty name uses
            // the whole pool.
            var mine = string.IsNullOrEmpty(who) ? new List<KeyValuePair<string, string>>() : ms.Where(x => x.Key.Equals(who, StringComparison.OrdinalIgnoreCase)).ToList();
            var pool = mine.Count > 0 ? mine : ms;
            // The index comes from a hash of the name plus the whole minutes of game time, so the
            // pick holds steady within a minute and can change after it.
            var pick = pool[Mathf.Abs((who + ((int)(Time.time / 60f)).ToString()).GetStableHashCode()) % pool.Count];
            string subj = pick.Key.Length > 0 ? pick.Key : "someone";
            // An own moment is phrased as a warning to that player; otherwise it is a general
            // reminder naming the doer, or "someone" when the stored name is empty.
            return mine.Count > 0 ? "(Careful, " + subj + " - remember when you " + pick.Value + ".)" : "(Nobody has forgotten the time " + subj + " " + pick.Value + ".)";
        }

        // ---------------------------------------------------------------- backstory

        static readonly string[] BsKeys = { "home", "loss", "fear" };
        static readonly string[] BsQuestions = {
            "{who}, before we go on - where is your character from, and what did they leave behind there?",
            "And who did you lose, {who}? Someone gone, or someone you left behind?",
            "Last one, {who}: what does your character fear most?" };
        /// <summary>
        /// Current interview step per player, as an index into BsKeys; a key is present only while
        /// an interview is in progress.
        /// </summary>
        static readonly Dictionary<string, int> s_ask = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// When the last question was asked; an answer more than 300 s later ends the interview
        /// instead.
        /// </summary>
        static readonly Dictionary<string, float> s_askAt = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns "" when nothing is stored, so callers test Length or IsNullOrEmpty.
        /// </summary>
        public static string Backstory(string who, string key) => FefTale.T("bs:" + FefTale.Clean(who ?? "") + ":" + key) ?? "";
        /// <summary>
        /// True once a home answer exists or the skip flag is "1", which keeps Opener and Tick from
        /// starting another interview.
        /// </summary>
        public static bool HasBackstory(string who) => !string.IsNullOrEmpty(Backstory(who, "home")) || FefTale.T("bs:" + FefTale.Clean(who) + ":skip") == "1";
        public static bool Interviewing(string who) => s_ask.ContainsKey(who ?? "");

        public static string BackstoryText(string who)
        {
            if (string.IsNullOrEmpty(who)) return "Whose backstory?";
            // Keeps only the answered questions, in home, loss, fear order.
            var have = BsKeys.Select(k => new { k, v = Backstory(who, k) }).Where(x => !string.IsNullOrEmpty(x.v)).ToList();
            if (have.Count == 0) return "The DM doesn't know " + who + "'s past yet. Tell it: \"@dm interview me\".";
            // Prefixes each answer by its key, e.g. "X - from the hills; fears the sea" when the
            // loss is unanswered.
            return who + " - " + string.Join("; ", have.Select(x => (x.k == "home" ? "from " : x.k == "loss" ? "lost " : "fears ") + x.v));
        }

        // Ask the first question; the answers come back through InterviewAnswer.
        public static void StartInterview(string who)
        {
            if (string.IsNullOrEmpty(who)) return;
            // Sets step 0 even mid-interview, so asking again restarts it; the question goes to
            // the whole table through Say.
            s_ask[who] = 0; s_askAt[who] = Time.time;
            Say(BsQuestions[0].Replace("{who}", who) + " (Answer in a sentence, or say \"skip\".)", who);
        }

        /// <summary>
        /// Turns the player's whole-word "my" into "their" for a third-person retelling.
        /// </summary>
        static string Theirs(string x) => Regex.Replace(x ?? "", @"\bmy\b", "their", RegexOptions.IgnoreCase);

        // Returns true if the line was a backstory answer.
        public static bool InterviewAnswer(string who, string raw)
        {
            // A player who isn't mid-interview isn't answering.
            if (!s_ask.TryGetValue(who ?? "", out int step)) return false;
            string t = (raw ?? "").Trim();
            // An interview left for more than 300 s is dropped and the line is handled normally.
            if (s_askAt.TryGetValue(who, out float at) && Time.time - at > 300f) { s_ask.Remove(who); return false; }
            // Lines that look like commands or choices (where, help, recap, what now, quests, a
            // leading digit, "#n") pass through and leave the interview open.
            if (Regex.IsMatch(t.ToLowerInvariant(), @"^(where|help|recap|what now|quests?|\d\b|#\d)")) return false;
            // Any line starting with "skip" ends the interview and stores the flag HasBackstory
            // checks.
            if (t.Equals("skip", StringComparison.OrdinalIgnoreCase) || t.ToLowerInvariant().StartsWith("skip"))
            {
                s_ask.Remove(who);
                FefTale.Set("_tale", "bs:" + FefTale.Clean(who) + ":skip", "1");
                Say("Fair enough - some pasts are better discovered than told. Ask me \"interview me\" whenever you like.", who);
                return true;
            }
            // Trailing '.' and '!' are removed and the answer is cut to 120 chars before storing.
            string ans = t.TrimEnd('.', '!');
            if (ans.Length > 120) ans = ans.Substring(0, 120);
            FefTale.Set("_tale", "bs:" + FefTale.Clean(who) + ":" + BsKeys[step], ans);
            step++;
            // After steps 0 and 1 the next question is asked, with a reply to the answer just
            // given (home after step 0, loss after step 1).
            if (step < BsKeys.Length)
            {
                s_ask[who] = step; s_askAt[who] = Time.time;
                Say((step == 1 ? "From " + ans + ". I'll remember." : "I'm sorry. The world will remember them too.") + " " + BsQuestions[step].Replace("{who}", who), who);
                return true;
            }
            s_ask.Remove(who);
            string loss = Backstory(who, "loss");
            if (!string.IsNullOrEmpty(loss)) FefTale.Thread(who, "find out what became of " + Regex.Replace(loss, @"^(i lost |lost |i left |left )", "", RegexOptions.IgnoreCase));
            // The summary puts each answer in third person ("my sister" reads "their sister"), and
            // the fear is the answer just given.
            Say("Thank you, " + who + ". Someone from " + Theirs(Backstory(who, "home")) + ", who lost " + Theirs(Regex.Replace(loss, @"^(i lost |lost )", "", RegexOptions.IgnoreCase)) + ", and fears " + Theirs(ans) + ". The world will not forget it - and neither will " + VillainName() + ".", who);
            return true;
        }

        /// <summary>
        /// With no campaign or no villain set, the name is "the dark".
        /// </summary>
        static string VillainName() { var c = FefRealmPlus.Campaign; return c == null || string.IsNullOrEmpty(c.Villain) ? "the dark" : FefTale.VFirst(c); }

        // One of this campaign's fears, for the villain to prey on.
        public static string FearLine()
        {
            if (!FefRealmPlus.Memory.TryGetValue("_tale", out var d)) return "";
            // Every player's non-empty fear answer in the campaign memory is a candidate.
            var fears = d.Where(kv => kv.Key.StartsWith("bs:") && kv.Key.EndsWith(":fear") && !string.IsNullOrEmpty(kv.Value)).ToList();
            if (fears.Count == 0) return "";
            // A new pick every 30 s of game time, cycling through the list.
            var pick = fears[(int)(Time.time / 30f) % fears.Count];
            // Strips the 3-char "bs:" prefix and 5-char ":fear" suffix: "bs:abc:fear" (11 chars)
            // gives Substring(3, 3) = "abc".
            string who = pick.Key.Substring(3, pick.Key.Length - 8);
            return VillainName() + " knows what " + who + " fears: " + pick.Value.ToLowerInvariant() + ". It is in every word of the letter.";
        }

        // ---------------------------------------------------------------- the rap

        public static string LastOpener = "";
        public static string LastAwards = "";
        public static string LastSpotlight = "";
        public static string LastImprov = "";
        public static string LastRuling = "";
        public static string LastMissing = "";
        public static string LastLate = "";
        public static string LastVote = "";

        public static string OpenerText()
        {
            var c = FefRealmPlus.Campaign;
            // Without a campaign there is only a fixed welcome.
            if (c == null) return "Welcome to the table. No tale is running yet - but there's always one waiting.";
            var th = FefTale.ThemeOf(c);
            var o = new StringBuilder();
            var done = c.Chapters.Where(x => x.Done).ToList();
            // With no finished chapter it opens with the tale's name and tagline; otherwise it
            // lists the places of the finished chapters in order.
            o.Append(done.Count == 0
                ? "Gather round. This is the tale of " + c.Name + " - " + FefTale.Fill(th.Tagline, c, null, null, null) + " "
                : "Previously, on " + c.Name + ": " + string.Join(", then ", done.Select(x => FefTaleStory.PlaceOf(x))) + " - behind you now. ");
            var deeds = FefTale.Deeds();
            // The latest deed is the last in the list; an empty doer reads "you".
            if (deeds.Count > 0) { var d = deeds[deeds.Count - 1]; o.Append("Last time, " + (d.Who.Length > 0 ? d.Who : "you") + " " + d.Text + ". "); }
            string ep = FefTale.Epithet();
            // The epithets "the strangers" and "the wanderers" are not announced.
            if (ep != "the strangers" && ep != "the wanderers") o.Append("They call you " + ep + " now. ");
            var ms = Moments();
            if (ms.Count > 0) { var pm = ms[ms.Count - 1]; o.Append("And nobody has forgotten the time " + pm.Key + " " + pm.Value + ". "); }
            // When Current is past the last chapter there is no "Tonight" line.
            if (c.Current < c.Chapters.Count) o.Append("Tonight: " + c.Chapters[c.Current].Title + ".");
            return o.ToString().Trim();
        }

        // The session opens with the recap, then asks each player what their
        // character is doing as the adventure begins.
        public static void Opener()
        {
            // The opener is scheduled 26 s after the start, and the DM may have stopped in
            // between.
            if (!FefAutoDm.Running) return;
            LastOpener = OpenerText(); FefAutoDm.Announce(LastOpener);
            List<FefAutoDm.Member> party;
            // The party is read once here; the delayed prompts and interviews use this snapshot,
            // and later arrivals are handled by Tick.
            try { party = FefAutoDm.Party(); } catch { party = new List<FefAutoDm.Member>(); }
            // 12 s after the recap each player is asked what they're doing (with their home if
            // known), then the table is offered buttons for how to begin.
            FefAutoDm.Later(12f, () =>
            {
                foreach (var m in party)
                {
                    string home = Backstory(m.Name, "home");
                    FefAutoDm.Reply((home.Length > 0 ? m.Name + " of " + home : m.Name) + " - where did we leave you? Tell me what your character is doing as we begin.", m.Name);
                }
                FefDmTalk.ServerOffer(new[] { "Pick up the trail", "Visit the hub first", "Look around", "Recap" });
            });
            // 30 s after the recap, interviews start for at most four players without a backstory;
            // they run side by side, each tracked in s_ask.
            if (Interview == null || Interview.Value)
                FefAutoDm.Later(30f, () => { foreach (var m in party.Where(x => !HasBackstory(x.Name)).Take(4)) StartInterview(m.Name); });
        }

        // ---------------------------------------------------------------- awards + vote

        public class Award { public string Who, Title, Why; }

        // Since this session started: who stood out, and why.
        public static List<Award> Awards()
        {
            var cand = new List<Award>();
            // Only deeds and journal lines added since OnSessionStart's baseline count.
            var deeds = FefTale.Deeds().Skip(s_deedAt).ToList();
            List<string> lines; try { lines = FefCampaign.ServerLines().Skip(s_journalAt).ToList(); } catch { lines = new List<string>(); }
            // Adds the single highest count at or above min; on equal counts the first in
            // enumeration order wins, and nothing is added when no one qualifies.
            void Top(Dictionary<string, int> counts, string title, Func<string, int, string> why, int min = 1)
            {
                var best = counts.Where(kv => kv.Value >= min).OrderByDescending(kv => kv.Value).FirstOrDefault();
                if (best.Key != null) cand.Add(new Award { Who = best.Key, Title = title, Why = why(best.Key, best.Value) });
            }
            // Counts, per doer, the deeds whose comma-separated tags contain the tag exactly.
            Dictionary<string, int> Tagged(string tag) =>
                deeds.Where(d => d.Who.Length > 0 && d.Tags.Split(',').Contains(tag)).GroupBy(d => d.Who)
                    .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
            // Counts journal lines of one type by a 1-based pipe field: in "...] DEATH|name|..."
            // it skips past "] DEATH|" (3 chars plus the type's length from the match), so field 1
            // is name.
            Dictionary<string, int> Logged(string type, int field) =>
                lines.Where(l => l.Contains("] " + type + "|"))
                    .Select(l => l.Substring(l.IndexOf("] " + type + "|", StringComparison.Ordinal) + 3 + type.Length).Split('|'))
                    .Where(f => f.Length > field - 1).GroupBy(f => f[field - 1])
                    .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
            // The order below is the priority: each player keeps only their first award, so
            // someone topping both bravery and deaths gets Bravest Idiot alone.
            Top(Tagged("brave"), "Bravest Idiot", (w, n) => n + " deed" + (n == 1 ? "" : "s") + " of reckless courage", 1);
            Top(Tagged("mercy"), "The Merciful Heart", (w, n) => "mercy shown " + n + " time" + (n == 1 ? "" : "s"), 1);
            Top(Tagged("cruel"), "Wolf Among Sheep", (w, n) => n + " cruelt" + (n == 1 ? "y" : "ies") + " the townsfolk won't forget", 1);
            Top(Tagged("greed"), "Coin-Counter", (w, n) => "followed the gold " + n + " time" + (n == 1 ? "" : "s"), 1);
            Top(Tagged("lawful"), "Oathkeeper", (w, n) => "kept to the law " + n + " time" + (n == 1 ? "" : "s"), 1);
            Top(Tagged("chaotic"), "Wildcard", (w, n) => "broke the rules " + n + " time" + (n == 1 ? "" : "s"), 1);
            Top(s_said, "Silver Tongue", (w, n) => n + " things said to the DM", 3);
            Top(s_play, "Born Actor", (w, n) => n + " lines in character", 2);
            Top(Logged("DEATH", 1), "Worst Luck", (w, n) => "died " + n + " time" + (n == 1 ? "" : "s"), 1);
            Top(Logged("REVIVE", 1), "Lifesaver", (w, n) => "brought " + n + " friend" + (n == 1 ? "" : "s") + " back from the brink", 1);
            Top(s_crit, "Lucky Devil", (w, n) => n + " natural 20" + (n == 1 ? "" : "s"), 1);
            Top(s_fumble, "Fortune's Fool", (w, n) => n + " natural 1" + (n == 1 ? "" : "s"), 1);
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var res = new List<Award>();
            // HashSet.Add returns false for a name already awarded, which drops that later
            // candidate.
            foreach (var a in cand) if (used.Add(a.Who)) res.Add(a);
            return res;
        }

        public static string AwardsText()
        {
            var a = Awards();
            // Each award reads "Title - Who (Why)", joined by semicolons.
            return a.Count == 0 ? "No awards yet - the night is young." : "Tonight's awards: " + string.Join("; ", a.Select(x => x.Title + " - " + x.Who + " (" + x.Why + ")")) + ".";
        }

        /// <summary>
        /// -1 means no vote is open; otherwise this is the game time it closes, which Tick checks.
        /// </summary>
        static float s_voteUntil = -1f;
        /// <summary>
        /// Voter to chosen name; a second vote from the same player replaces the first.
        /// </summary>
        static readonly Dictionary<string, string> s_votes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public static bool Voting => s_voteUntil > 0f;

        public static void StartVote(IEnumerable<string> names, float seconds, bool stopAfter)
        {
            // Old votes are cleared, and at most six names become buttons.
            s_votes.Clear(); s_voteUntil = Time.time + seconds; s_stopAfterVote = stopAfter;
            FefDmTalk.ServerOffer(names.ToList().Take(6).Select(x => "Vote for " + x).ToArray());
            Say("Who had the best moment tonight? Vote for anyone at the table (\"vote <name>\" or the buttons) - " + Mathf.RoundToInt(seconds) + " seconds. The winner gets Inspiration.", null);
        }

        // "vote <name>" - anyone at the table counts.
        public static bool Vote(string who, string raw)
        {
            if (!Voting) return false;
            // Accepts only "vote X" or "vote for X", in any case, with the name trimmed.
            var m = Regex.Match(raw ?? "", @"^\s*vote(?: for)?\s+(.+?)\s*$", RegexOptions.IgnoreCase);
            if (!m.Success) return false;
            string target = m.Groups[1].Value;
            List<FefAutoDm.Member> party;
            try { party = FefAutoDm.Party(); } catch { party = new List<FefAutoDm.Member>(); }
            // Tries an exact party name, then a party name starting with the text, else keeps the
            // typed text, so a name outside the party can still collect votes.
            string name = (party.FirstOrDefault(x => x.Name.Equals(target, StringComparison.OrdinalIgnoreCase))
                ?? party.FirstOrDefault(x => x.Name.StartsWith(target, StringComparison.OrdinalIgnoreCase)))?.Name ?? target;
            s_votes[who] = name;
            Say(who + " votes for " + name + ".", null);
            return true;
        }

        public static string FinishVote()
        {
            // Returns null when no vote is open, so a second call does nothing.
            if (!Voting) return null;
            s_voteUntil = -1f;
            // Every pending offer is cleared, the vote buttons included.
            FefDmTalk.PendingOffers.Clear();
            // Votes are grouped case-insensitively, most votes first.
            var tally = s_votes.Values.GroupBy(v => v, StringComparer.OrdinalIgnoreCase).OrderByDescending(g => g.Count()).ToList();
            string winner = tally.Count == 0 ? null : tally[0].Key;
            // A tie at the top goes to the alphabetically first of the tied names: two votes each
            // for "b" and "a" gives "a".
            if (winner != null && tally.Count > 1 && tally[1].Count() == tally[0].Count())
                winner = tally.Where(g => g.Count() == tally[0].Count()).Select(g => g.Key).OrderBy(x => x).First();
            LastVote = winner ?? "";
            if (winner != null)
            {
                // A failing inspire is swallowed so the announcement and memory still happen.
                try { FefAutoDm.Exec("inspire", winner); } catch { }
                FefAutoDm.Announce("The table has spoken: tonight's best moment belongs to " + winner + ". Inspiration!");
                Remember(winner, "won the table's vote for the best moment of the night");
                FefTale.Journal("CAMPAIGN", "The table's vote for the best moment: " + winner + ".");
            }
            else Say("No votes? Then the best moment belongs to all of you.", null);
            // Only a vote started by a wrap-up posts the session recap here.
            if (s_wrapped) { try { FefDmRecap.Post("session"); } catch { } }
            // The flag is cleared before scheduling so the stop is queued once; the 6 s wait lets
            // the result be read first.
            if (s_stopAfterVote && FefAutoDm.Running)
            {
                s_stopAfterVote = false;
                FefAutoDm.Later(6f, () => FefAdmin.Out(FefAutoDm.Stop()));
            }
            return winner;
        }

        // The cliffhanger, the awards, the vote - in that order.
        public static void WrapUp(bool stopAfter)
        {
            // Set first so WrapUpTool and OnStop see the session as closing.
            s_wrapped = true;
            var c = FefRealmPlus.Campaign;
            // The omen is picked using the campaign seed plus the day of the month, and ends with
            // "But that is a story for next time."
            string omen = c == null ? "And there we leave it, for tonight."
                : FefTale.Fill(FefTale.Pick(FefTale.ThemeOf(c).Omens, c.Seed + DateTime.Now.Day.ToString()), c, null, null, null) + " But that is a story for next time.";
            // Awards are computed and journalled now, but announced 8 s after the omen.
            string aw = AwardsText(); LastAwards = aw;
            FefAutoDm.Announce(omen);
            FefTale.Journal("CAMPAIGN", aw);
            FefAutoDm.Later(8f, () => FefAutoDm.Announce(aw));
            List<FefAutoDm.Member> party;
            try { party = FefAutoDm.Party(); } catch { party = new List<FefAutoDm.Member>(); }
            // A vote needs two or more players: it starts 18 s in and runs 60 s, then FinishVote
            // posts the recap and stops if asked. A solo player gets the recap now and the stop 20
            // s later.
            if (party.Count >= 2)
                FefAutoDm.Later(18f, () => StartVote(party.Select(m => m.Name), 60f, stopAfter));
            else
            {
                try { FefDmRecap.Post("session"); } catch { }
                if (stopAfter) FefAutoDm.Later(20f, () => { if (FefAutoDm.Running) FefAdmin.Out(FefAutoDm.Stop()); });
            }
        }

        // The session ended without a wrap-up (autodm stop): still give the credits.
        internal static void OnStop()
        {
            // When already wrapped, never started or with openers off, only the session and vote
            // markers are reset.
            if (s_wrapped || s_start < 0f || (Openers != null && !Openers.Value)) { s_start = -1f; s_voteUntil = -1f; s_stopAfterVote = false; return; }
            s_wrapped = true;
            string aw = AwardsText(); LastAwards = aw;
            // Announces and journals only when someone earned an award; LastAwards is updated
            // either way.
            if (Awards().Count > 0) { FefAutoDm.Announce(aw); FefTale.Journal("CAMPAIGN", aw); }
            try { FefDmRecap.Post("session"); } catch { }
            // Resets so Tick and a later OnStop do nothing until the next OnSessionStart.
            s_start = -1f; s_voteUntil = -1f; s_ask.Clear();
        }

        // ---------------------------------------------------------------- the spotlight

        static float s_nextSpot;

        public static void Spotlight(string who)
        {
            // An unknown player gets nothing.
            var m = FefAutoDm.FindMember(who);
            if (m == null) return;
            // Recorded before the roll so Tick won't pick the same player again while the check is
            // pending.
            s_spotAt[who] = Time.time; Active(who);
            var c = FefRealmPlus.Campaign;
            string lead = FefDmTalk.HintText(who, m, c);
            var cur = FefTale.Current;
            // A relic hint is prepared only for a current piece in state 1 or below, naming its
            // building and realm.
            string relic = cur != null && cur.Piece != null && FefTale.ItemState(cur.RelicId) <= 1
                ? cur.Piece + " is somewhere near the " + cur.RelicBuilding + " in " + FefRealmPlus.RealmName(cur.RelicRealm) + "." : null;
            Say(who + " - while the others are busy, you notice something they missed. Roll Perception.", null);
            // Spotlights use a fixed DC 10, unlike the stunt DCs in Roll.
            const int dc = 10;
            FefAutoDm.Run(FefAutoDm.ExecWait(new[] { "check", who, "Perception", dc.ToString(CultureInfo.InvariantCulture) }, new[] { who }, 8f, res =>
            {
                // Success is read from "- success" in the check text; any other text counts as a
                // miss.
                bool win = res.IndexOf("- success", StringComparison.OrdinalIgnoreCase) >= 0;
                int nat = Natural(who, res, "notice what the others missed");
                if (win)
                {
                    // A natural 15 or better reveals the relic and sets its state to 1 in this
                    // player's name; a lower success, e.g. a natural 12 that passes, gives the
                    // lead instead.
                    string line = relic != null && nat >= 15 ? relic : lead;
                    if (relic != null && nat >= 15 && cur != null) FefTale.SetItem(cur.RelicId, 1, who);
                    LastSpotlight = who + ": " + line;
                    Say(who + " sees it clearly: " + line + (nat == 20 ? " (A natural 20 - Inspiration!)" : ""), null);
                    // A natural 20 also grants Inspiration, with errors swallowed.
                    if (nat == 20) { try { FefAutoDm.Exec("inspire", who); } catch { } }
                }
                else
                {
                    LastSpotlight = who + ": missed";
                    Say("...but it's gone before " + who + " can be sure. A shadow, a glint - something is out there.", null);
                }
            }));
        }

        // ---------------------------------------------------------------- improv: yes, AND...

        const string Verbs = "grab|swing|jump|leap|climb|throw|kick|run along|charge|dive|slide|vault|tackle|lift|smash|distract|juggle|pet|feed|taste|fix|cook|bless|pretend|feign|flip|stare|bargain|flirt|pry|light a|set a trap|start a fire|pour|push|pull|shove|knock|ride|race|whistle|sing|dance|backflip|cartwheel|wrestle|haggle|sniff|lick|rig|brew|chant|impersonate|play dead";

        /// <summary>
        /// Accepts "i" or "we" followed by a lead-in or a listed verb, or any "can i/we ..." with a
        /// word after it, e.g. "can we open it"; the patterns are lowercase and case-sensitive.
        /// </summary>
        public static bool LooksLikeAction(string t) =>
            Regex.IsMatch(t, @"^(i|we) (try|attempt|want to|going to|'m going to|grab|swing|jump|leap|climb|throw|kick|run along|charge|dive|slide|vault|tackle|lift|smash|distract|juggle|pet|feed|taste|fix|cook|bless|pretend|feign|flip|stare|bargain|flirt|pry|light a|set a trap|start a fire|pour|push|pull|shove|knock|ride|race|whistle|sing|dance|backflip|cartwheel|wrestle|haggle|sniff|lick|rig|brew|chant|impersonate|play dead)\b")
            || Regex.IsMatch(t, @"^can (i|we) (try to |)\w+");

        // A player action with no skill mapping ("I grab the lantern", "swing on the
        // chandelier"): a stunt - the skill may be stated ("with wits"), otherwise the
        // DM asks. The die decides; the literal verb what actually happens.
        public static bool Stunt(string t) =>
            Regex.IsMatch(t, @"^(?:(?:i|we) (?:try to |attempt to |want to |'m going to |am going to |going to )?|can (?:i|we) (?:try to )?)(?:grab|swing|jump|leap|climb|throw|kick|run along|charge|dive|slide|vault|tackle|lift|smash|distract|juggle|pet|feed|taste|fix|cook|bless|pretend|feign|flip|stare|bargain|flirt|pry|light a|set a trap|start a fire|pour|push|pull|shove|knock|ride|race|whistle|sing|dance|backflip|cartwheel|wrestle|haggle|sniff|lick|rig|brew|chant|impersonate|play dead)\b");

        // Characters often say the skill themselves: the DM quietly uses it.
        public static string SkillForImprov(string t)
        {
            // The first matching Improvs entry wins, on whole words: "i kick down the door" hits
            // Athletics' "kick down", and "i pet the boar" gives AnimalHandling.
            foreach (var kv in Improvs)
                if (Regex.IsMatch(t, @"\b(" + kv.Key + @")\b")) return kv.Value;
            return null;
        }

        // "Yes, and...": the DM picks the skill the fiction asks for, announces the
        // roll ("Yes - and let's see if you pull it off"), and never refuses outright:
        // boldness adds to the DC instead. Nat 20 = Inspiration, a dazzling result
        // becomes deed and legend; nat 1 is notable too.
        static readonly Dictionary<string, string> s_pendingAct = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Each pattern is wrapped in \b(...)\b by SkillForImprov, and the order matters when a
        /// line hits two skills.
        /// </summary>
        static readonly KeyValuePair<string, string>[] Improvs = {
            new KeyValuePair<string, string>(@"swing|swings|leap|leaps|vault|vaults|backflip|cartwheel|slide|slides|somersault|tightrope|run along|wall-run|dive|flip|land on", "Acrobatics"),
            new KeyValuePair<string, string>(@"lift|throw|throws|kick down|kick in|smash|tackle|wrestle|carry|haul|bend|topple|knock over|shoulder|ram|kick", "Athletics"),
            new KeyValuePair<string, string>(@"distract|juggle|joke|tell a joke|tell a story|recite|toast|boast|show off|flourish|pose", "Performance"),
            new KeyValuePair<string, string>(@"pet|feed|whistle|befriend|stroke|talk to the (horse|dog|wolf|boar|bird|cat|goat)", "AnimalHandling"),
            new KeyValuePair<string, string>(@"taste|smell|sniff|lick|eavesdrop|peek", "Perception"),
            new KeyValuePair<string, string>(@"fix|repair|rig|jury-rig|tinker|jam|wedge|pry|improvise a|build a", "Investigation"),
            new KeyValuePair<string, string>(@"cook|brew|mix|light a fire|start a fire|make a torch|set a trap|snare", "Survival"),
            new KeyValuePair<string, string>(@"bless|curse them|invoke|chant|exorcise", "Religion"),
            new KeyValuePair<string, string>(@"decipher|translate|sense the magic|channel", "Arcana"),
            new KeyValuePair<string, string>(@"bargain|haggle|flirt|compliment|apologi[sz]e|beg|befuddle|sweet-talk", "Persuasion"),
            new KeyValuePair<string, string>(@"stare down|glare|growl|roar at|loom", "Intimidation"),
            new KeyValuePair<string, string>(@"pretend|feign|play dead|impersonate|fake", "Deception"),
        };

        // A boldness markup: the logistical way is easier than the dazzling one.
        public static int Boldness(string t)
        {
            // Sums independent markups: +4 for a flashy manner, +2 for a risky place and -2 for
            // care, so the range is -2 to 6; "i backflip off the balcony" gives 4 + 2 = 6.
            int b = 0;
            if (Regex.IsMatch(t, @"\b(blindfolded|on fire|while on fire|backflip|one[- ]handed|with one hand|all of them|at the same time|at once|upside down|in one go|without looking|flaming)\b")) b += 4;
            if (Regex.IsMatch(t, @"\b(chandelier|rooftop|roof|across the|over the|from the balcony|off the balcony|on the table|along the beam)\b")) b += 2;
            if (Regex.IsMatch(t, @"\b(carefully|slowly|gently|quietly|cautiously)\b")) b -= 2;
            return b;
        }

        static string Third(string who, string t)
        {
            var s = t.Trim().TrimEnd('.', '!', '?');
            s = Regex.Replace(s, @"^(i|we) (try to|attempt to|want to|'m going to|am going to|going to)\s+", "", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"^(i|we)\s+", "", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"^can (i|we) (try to )?", "", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"\bmy\b", "their", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"\bme\b", "them", RegexOptions.IgnoreCase);
            return s;
        }

        public static bool Improv(string who, string raw, string t)
        {
            // "with <skill>" answering the improv question completes it.
            var w = Regex.Match(t, @"^with (strength|grace|wits|charm)");
            // The "with" answer completes only a pending stunt; otherwise the line falls through
            // to the checks below.
            if (w.Success && s_pendingAct.TryGetValue(who, out string pend))
            {
                s_pendingAct.Remove(who);
                // strength gives Athletics, grace gives Acrobatics, wits gives Investigation, and
                // charm gives Persuasion.
                string sk = w.Groups[1].Value == "strength" ? "Athletics" : w.Groups[1].Value == "grace" ? "Acrobatics"
                    : w.Groups[1].Value == "wits" ? "Investigation" : "Persuasion";
                Roll(who, pend, sk);
                return true;
            }
            if (!LooksLikeAction(t)) return false;
            // Actions that already map to a regular skill are left to that path.
            if (FefAutoDm.SkillFor(t) != null) return false;
            // Only party members get improv rolls.
            if (FefAutoDm.FindMember(who) == null) return false;
            string s = SkillForImprov(t);
            if (s == null && !Stunt(t)) return false;       // not a physical action: leave it to the director
            if (s == null)                                  // a stunt with no skill: yes - and how?
            {
                // The original line is kept so the later roll and outcome text use it.
                s_pendingAct[who] = t;
                Say("Yes - and how? Tell me how " + who + " does it.", who);
                FefDmTalk.ServerOffer(new[] { "With strength (Athletics)", "With grace (Acrobatics)", "With wits (Investigation)", "With charm (Persuasion)" });
                return true;
            }
            Roll(who, t, s);
            return true;
        }

        /// <summary>
        /// Wins and Fails must each keep exactly four lines, because Roll indexes them modulo 4.
        /// </summary>
        static readonly string[] Wins = {
            "and pulls it off in style. People will talk about this for weeks.",
            "and it works - better than anyone expected, including {who}.",
            "and the world, for once, cooperates. Perfect.",
            "and lands it. Somewhere, a bard sits up straighter." };
        static readonly string[] Fails = {
            "and it goes wrong in the most spectacular way.",
            "but the world has other ideas. {who} lands in a heap, dignity first.",
            "and almost - almost - makes it. Almost.",
            "and it does not work. At all. Everyone saw." };

        static void Roll(string who, string action, string skill)
        {
            // The DM's current DC plus boldness, clamped to 8..24: base 12 with boldness 6 gives
            // 18.
            int dc = Mathf.Clamp(FefAutoDm.DcNow() + Boldness(action), 8, 24);
            // Splits CamelCase for display: "AnimalHandling" becomes "Animal Handling".
            string label = Regex.Replace(skill, "(?<=[a-z])(?=[A-Z])", " ");
            string what = Third(who, action);
            // Boldness 4 or more also earns the "outrageous" remark.
            Say("Yes - and let's see it. " + who + ", make a " + label + " check (DC " + dc + (Boldness(action) >= 4 ? ", because that's outrageous" : "") + ").", who);
            FefAutoDm.Run(FefAutoDm.ExecWait(new[] { "check", who, skill, dc.ToString(CultureInfo.InvariantCulture) }, new[] { who }, 8f, res =>
            {
                // gone means the check text reported an outcome at all; when neither word appears,
                // the player is asked to retry and nothing is recorded.
                bool pass = res.IndexOf("- success", StringComparison.OrdinalIgnoreCase) >= 0, gone = pass || res.IndexOf("- failure", StringComparison.OrdinalIgnoreCase) >= 0;
                if (!gone) { Say("The dice went astray - try that again in a moment.", who); return; }
                // Natural also stores a nat 1 or 20 as a moment, using the third-person action.
                int nat = Natural(who, res, what);
                // Total and DC are copied from the result into the outcome line when present.
                var m = Regex.Match(res, @"= (\d+) vs DC (\d+)");
                string detail = m.Success ? " (" + label + " " + m.Groups[1].Value + " vs DC " + m.Groups[2].Value + ")" : "";
                // The phrase is chosen by a hash of action and player, so repeating the same stunt
                // gives the same phrase.
                string msg = who + " tries to " + what + detail + " - "
                    + (pass ? Wins : Fails)[Mathf.Abs((what + who).GetStableHashCode()) % 4].Replace("{who}", who);
                if (nat == 20) msg += " A natural 20! Inspiration - and a story they'll tell in every tavern.";
                if (nat == 1) msg += " A natural 1. This will be remembered.";
                LastImprov = msg;
                Say(msg, who);
                if (nat == 20) { try { FefAutoDm.Exec("inspire", who); } catch { } }
                // A success with boldness 3 or more becomes a "brave" deed, which feeds Bravest
                // Idiot.
                if (pass && Boldness(action) >= 3) FefTale.Do("brave", "pulled off something outrageous: " + what, who, FefTale.Current?.Realm);
            }));
        }

        // ---------------------------------------------------------------- intercepts

        public static bool Intercept(string who, string raw)
        {
            // A lowered copy for the pattern tests; InterviewAnswer and Vote get the raw line.
            string t = (raw ?? "").Trim().ToLowerInvariant();
            // Order matters: during an interview a line such as "vote x" is taken as an answer
            // before it can count as a vote.
            if (InterviewAnswer(who, raw)) return true;
            if (Vote(who, raw)) return true;
            // Only a pending stunt's "with ..." answer is handled here.
            if (s_pendingAct.ContainsKey(who ?? "") && Regex.IsMatch(t, @"^with (strength|grace|wits|charm)") && Improv(who, raw, t)) return true;
            return false;
        }

        // ---------------------------------------------------------------- questions AT the table

        public static bool TableTalk(string who, FefAutoDm.Member m, string t)
        {
            // Any wrap-up phrase wraps up and asks for the DM to stop after the vote.
            if (Regex.IsMatch(t, @"\b(let'?s wrap( it)? up|wrap up the session|end the session|call it a night|that'?s it for tonight|we'?re done for tonight|end for tonight)\b"))
            { WrapUp(true); return true; }
            if (Regex.IsMatch(t, @"\b(interview me|session zero|my backstory|ask me about my (past|character|backstory)|tell you about my character)\b"))
            {
                // "what's/show/tell me my backstory" shows it; any other match starts the
                // interview.
                if (Regex.IsMatch(t, @"^(what('s| is)|show|tell me) my backstory")) Say(BackstoryText(who), who);
                else StartInterview(who);
                return true;
            }
            if (Regex.IsMatch(t, @"\b(awards|who'?s winning tonight|best moment so far)\b")) { Say(AwardsText(), who); return true; }
            // Group 1 catches "change/switch your style to X", group 2 "be/sound (a bit) (more) X"
            // at the start of the line.
            var st = Regex.Match(t, @"\b(?:change|switch) (?:your|the dm'?s?) (?:style|voice) to (\w+)|^(?:dm,? |can you |could you |please |try to |)(?:be|sound) (?:a )?(?:bit )?(?:more )?(cheerful|jolly|funny|sinister|scary|menacing|grim|gritty|dark|dry|wise|scholarly|storyteller|classic|bard|sage|menace)\b");
            if (st.Success)
            {
                string w = st.Groups[1].Success && st.Groups[1].Value.Length > 0 ? st.Groups[1].Value : st.Groups[2].Value;
                // Mood words map to a style; an unmapped word goes to SetStyle's prefix match, so
                // "switch the dm's voice to st" gives Storyteller and a non-match lists the
                // styles.
                Say(SetStyle(Regex.IsMatch(w, "cheerful|jolly|funny|bard") ? "Bard" : Regex.IsMatch(w, "sinister|scary|menacing|menace") ? "Menace"
                    : Regex.IsMatch(w, "grim|gritty|dark") ? "Gritty" : Regex.IsMatch(w, "dry|wise|scholarly|sage") ? "Sage" : Regex.IsMatch(w, "storyteller|classic") ? "Storyteller" : w), who);
                return true;
            }
            if (Regex.IsMatch(t, @"\b(what am i missing|what are we missing|did (i|we) miss anything|anything (i|we) missed|what did (i|we) miss)\b"))
            { Say(Missing(m), who); return true; }
            // RULINGS: warmth-first (the DM rule at any table), DC+2 instead of a flat no
            if (Ruling(who, t)) return true;
            return false;
        }

        // "Can I use Slight of Hand instead?" - yes, at DC+2; name it and roll it.
        // "Advantage because of X" - yes. Nothing else is banned outright, ever.
        public static bool Ruling(string who, string t)
        {
            // Lists at most the four latest rulings.
            if (Regex.IsMatch(t, @"what (did you|have you) rule|your rulings|rulings so far"))
            { Say(s_rulings.Count == 0 ? "No rulings yet tonight." : "Tonight's rulings: " + string.Join("; ", s_rulings.Skip(Math.Max(0, s_rulings.Count - 4))) + ".", who); return true; }
            // Group 4 is the skill, which may carry "of hand" or "handling" as a second part.
            var sub = Regex.Match(t, @"(can|could|may) (i|we) (use|roll) (\w+(?: of hand| handling)?) (instead|for (this|that|it))");
            if (sub.Success)
            {
                // Spaces are removed so "sleight of hand" can be compared with a one-word enum
                // name.
                string want = sub.Groups[4].Value.Replace(" ", "");
                // Skill names are tried first, then ability names, both case-insensitive.
                string real = Enum.GetNames(typeof(Skill)).FirstOrDefault(s => s.Equals(want, StringComparison.OrdinalIgnoreCase))
                    ?? Enum.GetNames(typeof(Abil)).FirstOrDefault(s => s.Equals(want, StringComparison.OrdinalIgnoreCase));
                if (real == null) { Say("I don't know a skill called \"" + sub.Groups[4].Value + "\" - name a skill and I'll rule on it.", who); return true; }
                string label = Regex.Replace(real, "(?<=[a-z])(?=[A-Z])", " ");
                Rule(who + " may use " + label + " instead, at DC +2 (the less obvious way costs a little)");
                Say("Ruling: yes - use " + label + " if you can describe how, at DC +2. It's your character; surprise me.", who);
                return true;
            }
            if (Regex.IsMatch(t, @"(do|does|can|could|would) (i|we|that|this|it) (get|have|give|grant) (me |us )?advantage|advantage on (this|that|it)"))
            {
                var why = Regex.Match(t, @"\b(because|since|thanks to|with|from|while)\b (.+)$");
                // A reason clause or a listed situation word earns advantage; otherwise the player
                // is asked what gives the edge.
                if (why.Success || Regex.IsMatch(t, @"high ground|behind|flank|surprise|help|distract|asleep|unaware|prone"))
                {
                    // "do i get advantage because i'm behind him?" gives the cause "you're behind
                    // him".
                    string cause = why.Success ? You(why.Groups[2].Value.TrimEnd('?', '.')) : "the edge you've earned";
                    Rule(who + " gets advantage (" + cause + ")");
                    Say("Ruling: yes, advantage - " + cause + " earns it. Roll two, keep the best.", who);
                }
                else Say("Not by itself. Tell me what gives you the edge - the high ground, a distraction, a friend's help, surprise - and you'll have it.", who);
                return true;
            }
            // "Is that allowed?" / "Can I...?" with nothing skill-shaped - always yes.
            if (Regex.IsMatch(t, @"^(is (that|this|it) allowed|can i (even )?do that|is that legal|rule on|would that work)"))
            {
                Rule("anything fun and describable is allowed - roll for it");
                Say("At this table? If it's fun and you can describe how, yes. Tell me what you do and I'll call the roll.", who);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Swaps pronouns to repeat the player's words back: i'm or i am become you're, i or me
        /// become you, and my becomes your.
        /// </summary>
        static string You(string s) => Regex.Replace(Regex.Replace(Regex.Replace(s ?? "", @"\bi'm\b|\bi am\b", "you're", RegexOptions.IgnoreCase), @"\bi\b|\bme\b", "you", RegexOptions.IgnoreCase), @"\bmy\b", "your", RegexOptions.IgnoreCase);
        /// <summary>
        /// Adds the ruling and keeps only the latest 20.
        /// </summary>
        static void Rule(string r) { s_rulings.Add(r); LastRuling = r; if (s_rulings.Count > 20) s_rulings.RemoveAt(0); }
        public static List<string> Rulings => s_rulings;

        // The pacing question: what matters here that the party hasn't found?
        public static string Missing(FefAutoDm.Member m)
        {
            var c = FefRealmPlus.Campaign;
            // No member or no realm gives the road reply.
            if (m == null || m.Realm == null) return "Out here? Only the road. The places are where the secrets are.";
            string realm = m.Realm;
            var th = FefRep.RealmOfCached(realm);
            var gaps = new List<string>();
            if (c != null)
            {
                // At most one hint for a relic piece here in state 1, the state a successful
                // spotlight sets.
                foreach (var p in FefTale.Pieces(c)) if (p.RelicRealm == realm && FefTale.ItemState(p.RelicId) == 1) { gaps.Add("something here is waiting to be found"); break; }
                var cur = FefTale.Current;
                if (cur != null && cur.Realm == realm)
                {
                    // Stages 0 and 1 give different nudges; higher stages give none from here.
                    int st = FefTale.Stage(realm);
                    if (st == 0) gaps.Add("someone here badly needs help");
                    else if (st == 1) gaps.Add("someone here knows where the trouble hides");
                    // A holdout whose secret flag isn't set yet is hinted at.
                    if (cur.HoldoutName != null && FefTale.G(realm, "tl_f:" + cur.HoldoutName + ":secret_done") == null) gaps.Add("someone here is hiding something");
                    // From stage 1 on, an unset "tl_dl" flag means the hard choice is still open.
                    if (st >= 1 && FefTale.G(realm, "tl_dl") == null) gaps.Add("a hard choice hasn't been made yet");
                }
                // The errand realm hints at the way into the current realm while that realm's
                // stage is below 2.
                if (cur != null && cur.ErrandRealm == realm && FefTale.Stage(cur.Realm) < 2) gaps.Add("someone here holds the way into " + FefRealmPlus.RealmName(cur.Realm));
                if (realm == c.Hub)
                {
                    // Finished chapters whose report flag, keyed by chapter index, is still 0.
                    var solved = c.Chapters.Where((x, i) => x.Done && FefTale.TI("report:" + i) == 0).ToList();
                    if (solved.Count > 0) gaps.Add("the keeper is still waiting for your report");
                }
            }
            if (th?.Npcs != null)
            {
                // Counts the realm's people without a "met" flag.
                int fresh = th.Npcs.Count(n => FefTale.G(realm, "tl_f:" + n.Name + ":met") == null);
                if (fresh > 0) gaps.Add(fresh + " " + (fresh == 1 ? "person you haven't" : "people you haven't") + " spoken to");
                // Favours in state 1 or 2 count as open.
                int open = th.Npcs.Count(n => FefTale.GI(realm, "tl_fv:" + n.Name) == 1 || FefTale.GI(realm, "tl_fv:" + n.Name) == 2);
                if (open > 0) gaps.Add(open + " favour" + (open == 1 ? "" : "s") + " still open");
                if (FefRealmPlus.Memory.TryGetValue(realm, out var d) && d.Any(kv => kv.Key.StartsWith("tl_thr:") && !string.IsNullOrEmpty(kv.Value))) gaps.Add("someone here knows something personal");
            }
            // Recorded even when empty, so LastMissing reflects the latest question.
            LastMissing = string.Join("; ", gaps);
            return gaps.Count == 0 ? "You've wrung this place dry. Whatever's left, it isn't here."
                : "Without spoiling anything: " + string.Join(", ", gaps) + ". (The [!] and [?] marks over people help.)";
        }

        // A player who arrives a few minutes late gets a personal recap instead of
        // a silent join.
        public static string LateRecap(string who)
        {
            var c = FefRealmPlus.Campaign;
            string[] lines = { "{who}, you ride in with news from the hub - and a bad feeling about the road behind you.",
                "{who}, you catch up with the party at last, mud to the knees, with a story of your own to tell.",
                "{who}, you've been following the party's trail for a day. You find them just in time." };
            // The opening is chosen by a hash of the name, so a player gets the same arrival line
            // each time.
            string o = lines[Mathf.Abs(who.GetStableHashCode()) % lines.Length].Replace("{who}", who);
            if (c == null) return o;
            // A chapter hint while chapters remain, "The tale is told." once they are all done.
            string where = c.Current < c.Chapters.Count ? " Where things stand: " + c.Chapters[c.Current].Title + " - " + FefDmTalk.HintText(who, FefAutoDm.FindMember(who), c) : " The tale is told.";
            var deeds = FefTale.Deeds();
            // The latest deed is the last in the list; an empty doer reads "the party".
            string last = deeds.Count > 0 ? " While you were away, " + (deeds[deeds.Count - 1].Who.Length > 0 ? deeds[deeds.Count - 1].Who : "the party") + " " + deeds[deeds.Count - 1].Text + "." : "";
            return o + where + last;
        }

        internal static void Tick()
        {
            // Does nothing unless the DM runs and a session has started.
            if (!FefAutoDm.Running || s_start < 0f) return;
            // A vote ends on the first call after its deadline.
            if (Voting && Time.time >= s_voteUntil) FinishVote();
            List<FefAutoDm.Member> party;
            // Uses the cached party list when it has members; if reading the party fails, this
            // call ends here.
            try { party = FefAutoDm.s_party != null && FefAutoDm.s_party.Count > 0 ? FefAutoDm.s_party : FefAutoDm.Party(); } catch { return; }
            foreach (var m in party)
            {
                // Each name is handled once per session.
                if (s_seen.Contains(m.Name)) continue;
                s_seen.Add(m.Name); Active(m.Name);
                // Anyone arriving within 20 s of the start counts as present: no recap.
                if (Time.time - s_start < 20f) continue;        // present at the opening bell
                string rec = LateRecap(m.Name); LastLate = rec;
                // The name is copied for the delayed closures.
                string name = m.Name;
                // 6 s later the newcomer gets a private recap and the table an announcement; an
                // interview follows 25 s after this call if they have no backstory.
                FefAutoDm.Later(6f, () =>
                {
                    FefAutoDm.Reply(rec, name);
                    FefAutoDm.Announce(name + " joins the party.");
                });
                if (Interview == null || Interview.Value)
                    if (!HasBackstory(name)) FefAutoDm.Later(25f, () => StartInterview(name));
            }
            // Spotlights need the feature on, two or more players, no combat, and the 60 s gap to
            // have passed.
            if ((Spotlights != null && !Spotlights.Value) || party.Count < 2 || Time.time < s_nextSpot || FefCombat.Active) return;
            // Set before the checks below, so an attempt that finds nobody still waits 60 s.
            s_nextSpot = Time.time + 60f;
            float now = Time.time;
            // Skips when nobody was active in the last 180 s, so an idle table gets no spotlight.
            if (!party.Any(x => s_active.TryGetValue(x.Name, out float a) && now - a < 180f)) return;
            // Candidates are alive, inactive for more than 600 s or never active, and without a
            // spotlight in the last 1200 s.
            var quiet = party.Where(x => !x.Dead && (!s_active.TryGetValue(x.Name, out float a) || now - a > 600f) && (!s_spotAt.TryGetValue(x.Name, out float sp) || now - sp > 1200f)).ToList();
            if (quiet.Count == 0) return;
            // One candidate is chosen at random.
            Spotlight(quiet[UnityEngine.Random.Range(0, quiet.Count)].Name);
        }

        static void Say(string text, string who)
        {
            // Each line is recorded as the director's last line and goes to the whole table with
            // no single target.
            FefDmTalk.LastDirector = text;
            FefAutoDm.Reply(text, null);
        }

        // ---------------------------------------------------------------- AI state

        public static string StateForAi(IEnumerable<FefAutoDm.Member> party)
        {
            var o = new StringBuilder();
            o.AppendLine(StyleForAi());
            var members = (party ?? Enumerable.Empty<FefAutoDm.Member>()).ToList();
            foreach (var m in members)
            {
                // BackstoryText's "doesn't know" reply marks a player with no answers.
                string b = BackstoryText(m.Name);
                if (!b.StartsWith("The DM doesn't know", StringComparison.Ordinal)) o.AppendLine("Backstory: " + b);
                else if (Interviewing(m.Name)) o.AppendLine(m.Name + " is answering the backstory interview right now (their answer reaches you only if it isn't one).");
                else o.AppendLine(m.Name + " hasn't told you their past yet - ask them where they're from, who they lost, what they fear.");
            }
            var ms = Moments();
            // Lists the last four moments in enumeration order.
            if (ms.Count > 0) o.AppendLine("Moments the table remembers (call back to them): " + string.Join("; ", ms.Skip(Math.Max(0, ms.Count - 4)).Select(x => x.Key + " " + x.Value)) + ".");
            if (s_rulings.Count > 0) o.AppendLine("Your rulings tonight (stay consistent): " + string.Join("; ", s_rulings.Skip(Math.Max(0, s_rulings.Count - 4))) + ".");
            // Quiet players and awards are reported only during a started session, and quiet
            // players only with two or more members.
            if (s_start >= 0f)
            {
                float now = Time.time;
                var quiet = members.Where(m => !m.Dead && (!s_active.TryGetValue(m.Name, out float a) || now - a > 600f)).Select(m => m.Name).ToList();
                if (quiet.Count > 0 && members.Count > 1) o.AppendLine("Quiet for a while (give them the spotlight): " + string.Join(", ", quiet) + ".");
                var aw = Awards();
                if (aw.Count > 0) o.AppendLine("Awards so far tonight: " + string.Join("; ", aw.Select(x => x.Title + " - " + x.Who)) + ".");
            }
            return o.ToString().TrimEnd();
        }

        // ---------------------------------------------------------------- AI tools

        public static string SpotlightTool(string who, out bool err)
        {
            // err is set only for an unknown name.
            err = false;
            var m = FefAutoDm.FindMember(who);
            if (m == null) { err = true; return "No player called \"" + who + "\"."; }
            // Uses the member's own spelling of the name.
            Spotlight(m.Name);
            return m.Name + " gets the spotlight: a Perception check is on its way; on a success they find a real lead (or the relic piece), and the table hears it.";
        }

        public static string WrapUpTool()
        {
            // A second wrap-up is refused once s_wrapped is set.
            if (s_wrapped) return "The session is already wrapping up.";
            WrapUp(true);
            return "Wrapping up: the cliffhanger and awards are announced, the table votes for the best moment for a minute, then the DM steps away.";
        }
    }
}
