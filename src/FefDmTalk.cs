/*
 * Routes a player's free-text message to the Dungeon Master through an ordered chain of pattern
 * checks. In that chain the first handler that recognises the text answers through Say and ends
 * the search; if none does, Director returns false. The client keeps the conversation log and the
 * current choice buttons (Lines, Offers, WaitingFor) for FefDmTalkWindow. The server keeps pending
 * options, each player's last topic, roleplay counters and weather and clock cooldowns, which
 * drive follow-ups and rate limits. ServerOffer broadcasts up to six options joined with '~',
 * OnOffer splits that same form, and PickedOffer turns a reply such as "2" back into the option
 * text before Director matches it. Pace, tone and difficulty choices persist in the "_tale" memory
 * through FefTale.Set and are read back by PaceMul and Tone.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    /// <summary>The talk-to-the-DM system: F10 opens a real conversation window; the DM answers grounded in
    /// the tale and the world around the player, so a DM who "hears" them can say what they see.</summary>
    public static class FefDmTalk
    {
        /// <summary>
        /// Hotkey bound in Init; it stays null until Init has run.
        /// </summary>
        public static ConfigEntry<KeyboardShortcut> Key;

        /// <summary>
        /// One entry of the conversation log shown in the window: Kind and Who label the speaker,
        /// Text is the message.
        /// </summary>
        public class Line
        {
            public string Kind;
            public string Who;
            public string Text;
            /// <summary>
            /// Time.time when the line was added; AddLine compares it to drop a repeat of the same
            /// line within two seconds.
            /// </summary>
            public float At;
        }

        public static string WaitingFor = ""; // "h" / "s" / "" when idle
        /// <summary>
        /// Client-side log, capped at the newest 250 entries by AddLine.
        /// </summary>
        public static readonly List<Line> Lines = new List<Line>();
        /// <summary>
        /// Client copy of the choices the DM offers, at most six, replaced wholesale by each
        /// OnOffer call.
        /// </summary>
        public static List<string> Offers = new List<string>();
        /// <summary>
        /// Text of the most recent Say, kept so other code can read what the director last
        /// answered.
        /// </summary>
        public static string LastDirector = "";

        /// <summary>
        /// Each player's last subject, keyed by player name ignoring case. Values take the form
        /// "place:&lt;realm&gt;", "wild", "npc:&lt;realm&gt;:&lt;name&gt;" or "villain", and
        /// FollowUp uses them when the player says "tell me more" or similar.
        /// </summary>
        private static readonly Dictionary<string, string> s_topic = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // roleplay
        private static readonly Dictionary<string, int> s_roleplay = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Time.time of the last Inspiration awarded per player; Roleplay enforces a 1200-second
        /// gap. The roleplay counter above it counts roleplayed messages per player, and every
        /// third one is a chance for an award.
        /// </summary>
        private static readonly Dictionary<string, float> s_lastInspire = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Server-side pending options, also exposed through PendingOffers. Director clears them
        /// once a reply resolves to one of them, so a number answers a given set of choices only
        /// once.
        /// </summary>
        private static List<string> s_offers = new List<string>();
        /// <summary>
        /// Starting far in the past lets the first weather request (300-second cooldown) and the
        /// first time-of-day request (600-second cooldown) pass at once.
        /// </summary>
        private static float s_lastWeather = -9999f;
        private static float s_lastClock = -9999f;

        /// <summary>
        /// A null value is stored as "", which is the idle state.
        /// </summary>
        public static void OnWait(string names) => WaitingFor = names ?? "";

        public static void Init(ConfigFile cfg)
        {
            // Must run before the window is used: it binds the hotkey and creates a GameObject
            // kept across scene loads by DontDestroyOnLoad, so the window component survives level
            // changes.
            Key = FefHotkeys.Bind(cfg, "DmTalk", new KeyboardShortcut(KeyCode.F10), "Opens the conversation with the Dungeon Master: talk to it, see what the table said and what it answered, pick from the choices it offers, read the story so far.");
            var go = new GameObject("FEF_DmTalk");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<FefDmTalkWindow>();
        }

        public static void RegisterRpcs()
        {
        }

        /// <summary>
        /// Registers the "talk" console command. Its local handler toggles the window and reads
        /// Visible afterwards, so the message reflects the new state.
        /// </summary>
        public static void Commands() => FefAdmin.Add("talk", "Open the conversation with the Dungeon Master (F10).", false).Local = a =>
        {
            FefDmTalkWindow.Toggle();
            FefAdmin.Out(FefDmTalkWindow.Visible ? "The DM is listening." : "Conversation closed.");
        };

        public static void AddLine(string kind, string who, string text)
        {
            // Blank or whitespace-only text never enters the log.
            if (string.IsNullOrWhiteSpace(text)) return;
            var last = Lines.Count > 0 ? Lines[Lines.Count - 1] : null;
            // Drops an exact repeat from the same speaker within two seconds: the same line at
            // 10.0 s and 11.5 s is kept once, but at 12.1 s it is added again.
            if (last != null && last.Text == text && last.Who == who && Time.time - last.At < 2f) return;
            Lines.Add(new Line { Kind = kind, Who = who ?? "", Text = text, At = Time.time });
            // Trims from the front so the newest lines survive: with 251 entries, RemoveRange(0,
            // 1) removes the oldest.
            if (Lines.Count > 250) Lines.RemoveRange(0, Lines.Count - 250);
            FefDmTalkWindow.ScrollDown();
        }

        public static void OnOffer(string packed)
        {
            // Unpacks the '~'-joined list. Entries are trimmed, empty entries are dropped and at
            // most six are kept, so "Yes~ ~No" gives ["Yes", "No"] and a null string gives an
            // empty list.
            Offers = (packed ?? "").Split('~').Select(x => x.Trim()).Where(x => x.Length > 0).Take(6).ToList();
            FefDmTalkWindow.ScrollDown();
        }

        // ---------------------------------------------------------- server side

        public static void ServerSaid(string who, string text)
        {
            // A failure in the persona hook is swallowed so the chat line is still broadcast.
            try { FefDmPersona.OnSaid(who); } catch { }
            // Packs as "chat|player|<cleaned name>|<text>" and turns newlines into spaces so the
            // message stays on one line.
            FefTale.ToAll("chat|player|" + FefTale.Clean(who) + "|" + (text ?? "").Replace("\n", " "));
        }

        /// <summary>
        /// Same packing as ServerSaid for a narrated beat: "beat|" plus the text flattened to one
        /// line.
        /// </summary>
        public static void ServerBeat(string text) => FefTale.ToAll("beat|" + (text ?? "").Replace("\n", " "));

        /// <summary>Multiple choices from what just happened, so the DM stops being a silent referee.</summary>
        public static void ServerOffer(IEnumerable<string> options)
        {
            // Each option is cleaned and has '~' replaced by '-', because '~' separates options in
            // the packed message. Empty options are dropped and at most six are kept; the same
            // list is stored for PickedOffer, so what the players see and what a number resolves
            // to always match.
            s_offers = (options ?? new string[0]).Select(o => FefTale.Clean(o).Replace("~", "-")).Where(o => o.Length > 0).Take(6).ToList();
            FefTale.ToAll("offer|" + string.Join("~", s_offers));
        }

        public static List<string> PendingOffers => s_offers;

        /// <summary>The player picked an option: a number, its position ("the second"), or the text itself.</summary>
        public static string PickedOffer(string text)
        {
            // With no pending options there is nothing to pick, so every reply passes through
            // unchanged.
            if (s_offers.Count == 0) return null;
            string t = (text ?? "").Trim().ToLowerInvariant();
            // A single leading digit, optionally after "#", "option ", "choice " or "number ",
            // counts as a pick. "option 2" gives index 1 and "#3" gives index 2. "12" does not
            // match, because the word boundary fails between the two digits. Any message starting
            // with a lone digit, such as "2 wolves", is read as a number.
            var m = Regex.Match(t, @"^(#|option |choice |number )?(\d)\b");
            int idx = -1;
            // Converts to a zero-based index; "0" gives -1 and so resolves to nothing.
            if (m.Success) idx = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) - 1;
            else
            {
                string[] ord = { "first", "second", "third", "fourth", "fifth", "sixth" };
                // Ordinals must be the whole message, for example "the second one" or "fourth
                // option"; "second" gives index 1.
                for (int i = 0; i < ord.Length; i++) if (Regex.IsMatch(t, "^(the )?" + ord[i] + "( one| option)?$")) idx = i;
                // Last resort: the reply equals an option's text, ignoring case.
                if (idx < 0) idx = s_offers.FindIndex(o => o.ToLowerInvariant() == t);
            }
            // An out-of-range number, such as "5" with three options, yields null rather than an
            // error.
            return idx >= 0 && idx < s_offers.Count ? s_offers[idx] : null;
        }

        /// <summary>
        /// Whole-word, case-insensitive match against a regex alternation. The pattern is inserted
        /// unescaped, so callers pass "a|b|c" style alternatives.
        /// </summary>
        private static bool Has(string t, string pattern) => Regex.IsMatch(t, @"\b(" + pattern + @")\b", RegexOptions.IgnoreCase);

        private static void Say(string text)
        {
            // Records the reply before sending it through FefAutoDm.Reply, so LastDirector always
            // holds the latest director answer.
            LastDirector = text;
            FefAutoDm.Reply(text);
        }

        // --------------------------------------------------------- the director

        public static bool Director(string who, string text)
        {
            // Returns true when some handler answered. Checks run in a fixed order and the first
            // match wins, so moving a block changes which handler claims an ambiguous message.
            string raw = (text ?? "").Trim();
            string picked = PickedOffer(raw);
            // A resolved option replaces the typed text, minus trailing '?' or '.', so it flows
            // through the same patterns. Picking "Who's here?" becomes "who's here" and reaches
            // People; "Tell me more" reaches the follow-up check.
            if (picked != null) { s_offers.Clear(); raw = picked.TrimEnd('?', '.'); }
            string t = raw.ToLowerInvariant();
            // Every message is profiled before any handler runs, including messages that end up
            // unanswered.
            Profile(who, t);
            var camp = FefRealmPlus.Campaign;
            // May be null when the speaker is not a known member; handlers that need a position
            // test for that.
            FefAutoDm.Member m = FefAutoDm.FindMember(who);
            try
            {
                // Inside the try, so an exception from any handler is logged as a warning and the
                // method falls through to the final checks instead of throwing.
                FefDmPersona.Active(who);
                // The DM runs a real session: scenes, rolls, and casting attention on their PC.
                if (FefDmPersona.Intercept(who, raw)) return true;
                // Persona and scene handlers get first claim on the text. The letters, dreams and
                // raid questions below are answered only when none of them takes it.
                if (FefDmPersona.TableTalk(who, m, t)) return true;
                if (FefDmScenes.Intercept(who, raw)) return true;
                if (FefDmScenes.Talk(who, t)) return true;

                // "Did we get any letters?" - answered from our own world state.
                if (Has(t, @"read (my|our|the) letters?|any letters|letters for (me|us)|did (i|we) get (a )?letters?"))
                {
                    Say(FefDmWorld.LettersText(who).Replace("\n", " / "));
                    return true;
                }
                // "What did I dream?"
                if (Has(t, @"what did i dream|my dreams?|did i dream|last night'?s dream"))
                {
                    Say(FefDmWorld.DreamsText(who).Replace("\n", " / "));
                    return true;
                }
                // Attacks by the rival villain: where they hit and what burned.
                if (Has(t, @"raids?|what did (the villain|they) (do|burn|attack)|places? (that )?(were )?attacked"))
                {
                    Say(FefDmWorld.RaidsText().Replace("\n", " / "));
                    return true;
                }

                // ---- the player's own character, and the ingredients THEY brought to the table
                if (Regex.IsMatch(t, @"^(i|we) (want|wish|hope|need) to (find|learn|avenge|see|return|become|discover|get back|rescue|save|meet|know)\b|^my (character|guy|girl|hero) (wants|is looking|seeks|needs)|^i('m| am) (looking|searching) for\b|^i seek\b"))
                {
                    Wish(who, raw); return true;
                }
                if (Regex.IsMatch(t, @"^(remember|note) (that )?|^my character (is|was|has|fears|hates|loves)\b"))
                {
                    Note(who, raw); return true;
                }

                // ---- the player reshaping the tale itself
                if (Prefs(who, t)) return true;

                // ---- questions about the world
                if (Has(t, @"look around|what do (i|we) see|describe|where am i|where are we|what is this place|surroundings|take in the|the scene"))
                { Scene(who, m); return true; }
                if (Has(t, @"who('s| is) (here|around)|anyone (here|around)|who else|people here|who lives here|who can (i|we) talk to"))
                { People(who, m); return true; }
                // Naming a person is not enough on its own: a talk verb must also appear before
                // the DM voices that NPC.
                var addressed = Addressed(m, t);
                if (addressed != null && Has(t, @"talk|speak|ask|approach|go to|greet|find|chat|question|interrogate|walk up|say to|tell"))
                { VoiceNpc(who, m, addressed, t); return true; }
                // Follow-up phrases must start the message and need a stored topic. Without one,
                // the check does not return, and later handlers still get a chance.
                if (Regex.IsMatch(t, @"^(tell me more|more|go on|and then|why\??|how so|really\??|who is (he|she|that|they)|what about (him|her|them|it)|what do you mean)"))
                { if (s_topic.TryGetValue(who, out string topic)) { FollowUp(who, m, topic); return true; } }
                if (Has(t, @"hint|stuck|clue|no idea|confused|what should (i|we) do|what do (i|we) do now|help me out|give us a push"))
                { Hint(who, m, camp); return true; }
                // The villain's first name, lowercased. knowsName rejects short or generic values
                // so that "the" does not turn ordinary questions into villain questions.
                string villain = camp != null ? FefTale.VFirst(camp).ToLowerInvariant() : "";
                bool knowsName = villain.Length > 3 && villain != "the" && villain != "the enemy";
                if (camp != null && (Has(t, @"what does .* want|why is .* doing|tell me about (the )?(villain|enemy|big bad)|motive|what drives")
                    || (knowsName && Regex.IsMatch(t, @"\b" + Regex.Escape(villain) + @"\b") && Has(t, @"who|why|what|tell"))))
                { Villain(who, camp); return true; }
                if (Has(t, @"reputation|how do (people|they|folk) see us|what are we (known|called)|what do people (think|say) (of|about) us|our name|are we famous|our standing"))
                { Say(Standing()); Offer("What have we done so far?", "Who's behind all this?"); return true; }
                // Also matches the theme's Mac name, lowercased with "the " removed, so "The
                // Shattered Crown" is recognised as "shattered crown".
                if (Has(t, @"relic|relics|pieces|the pieces|what do we carry|quest items?|artifact pieces")
                    || (camp != null && t.Contains(FefTale.ThemeOf(camp).Mac.ToLowerInvariant().Replace("the ", ""))))
                { Say(FefTale.ItemsText().Replace("\n", " ")); return true; }
                if (Has(t, @"what have we done|our deeds|deeds|our choices|choices so far"))
                {
                    // Shows at most the last five deeds: with eight, Skip(3) keeps the final five.
                    // A deed with an empty Who is credited to "you".
                    var deeds = FefTale.Deeds();
                    Say(deeds.Count == 0 ? "Nothing the bards would sing about. Yet."
                        : "What the bards would sing: " + string.Join("; ", deeds.Skip(Math.Max(0, deeds.Count - 5)).Select(x => (x.Who.Length > 0 ? x.Who + " " : "you ") + x.Text)) + ".");
                    return true;
                }
                if (Has(t, @"theme|what kind of (story|tale|campaign)|what is this (story|tale|campaign) about"))
                {
                    // Describes the running theme from its name, filled tagline and mood, or says
                    // no tale is running.
                    if (camp != null) { var th = FefTale.ThemeOf(camp); Say("This is " + th.Name + " - " + FefTale.Fill(th.Tagline, camp, null, null, null) + " A " + th.Mood + " tale."); }
                    else Say("No tale is running yet.");
                    return true;
                }
                if (Has(t, @"who are you|are you real|are you an ai|what are you")) { Say(Persona()); return true; }
                if (Has(t, @"thank you|thanks|cheers|good game|gg|well played"))
                { Say(new[] { "My pleasure. It's your story - I just roll the dice.", "Thank YOU. You make this fun.", "Don't thank me yet. The night is young." }[UnityEngine.Random.Range(0, 3)]); return true; }

                // ---- roleplay: the player is playing a character, not playing a parser
                if (Roleplay(who, m, raw, t)) { FefDmPersona.OnRoleplay(who); return true; }
                // ---- street talk: jokes, laughter, ruder players, and a useful steer when they're lost
                if (FefDmPersona.Improv(who, raw, t)) return true;
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("fef dm talk: " + e); }

            // ---- otherwise: improvise from the real situation
            if (picked != null && raw != text) { FefAutoDm.Answer(who, raw); return true; }
            // Reached when no handler answered and the text was not a picked option rewritten from
            // a number or ordinal. False leaves the reply to the caller.
            return false;
        }

        // ---------------------------------------------------------- preferences

        /// <summary>How the player plays, recognised from what they say and do, so the DM can argue with its own
        /// designs later: "they always go for the fight", "they never talk to anyone".</summary>
        private static void Profile(string who, string t)
        {
            // The first category that matches wins, in the order combat, talk, explore, lore. "ask
            // about the sword" counts as combat, because "sword" is tested first.
            string kind = Has(t, @"fight|kill|attack|battle|combat|sword|axe|smash|charge") ? "combat"
                : Has(t, @"talk|ask|persuade|convince|negotiate|bribe|charm|lie|say") ? "talk"
                : Has(t, @"look|search|explore|map|where|travel|climb|investigate") ? "explore"
                : Has(t, @"who|why|history|legend|lore|story|villain|tell me about") ? "lore" : null;
            // Messages that fit no category leave the profile unchanged.
            if (kind == null) return;
            var m = FefRealmPlus.Mem("_tale");
            string key = "pf:" + FefTale.Clean(who) + ":" + kind;
            // Counters live in the "_tale" memory under "pf:<cleaned name>:<kind>" as
            // invariant-culture integer strings, starting from "0" when absent.
            m[key] = (FefRep.I(m.TryGetValue(key, out string v) ? v : "0") + 1).ToString(CultureInfo.InvariantCulture);
        }

        public static string ProfileOf(string who)
        {
            // Reads the four counters, keeps the positive ones and sorts them highest first.
            // Combat 5 and lore 2 give "combat 5, lore 2"; no counts give "".
            var parts = new[] { "combat", "talk", "explore", "lore" }
                .Select(k => new KeyValuePair<string, int>(k, FefTale.TI("pf:" + FefTale.Clean(who) + ":" + k)))
                .Where(x => x.Value > 0).OrderByDescending(x => x.Value).ToList();
            return parts.Count == 0 ? "" : string.Join(", ", parts.Select(x => x.Key + " " + x.Value));
        }

        public static float PaceMul
        {
            // Parses pref_pace with the invariant culture, uses 1 when it is missing or
            // unparseable, and clamps the result to 0.4 to 2.5.
            get { var v = FefTale.T("pref_pace"); return Mathf.Clamp(v != null && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float x) ? x : 1f, 0.4f, 2.5f); }
        }

        /// <summary>
        /// Null when no tone has been chosen; Toned then adds no suffix.
        /// </summary>
        public static string Tone => !string.IsNullOrEmpty(FefTale.T("pref_tone")) ? FefTale.T("pref_tone") : null;

        /// <summary>Difficulty, pace, tone and violence the player asks for in plain words.</summary>
        private static bool Prefs(string who, string t)
        {
            // ---- violence: more, less, or now
            if (Has(t, @"more (fights?|combat|action|monsters|enemies)|(i|we) want (to fight|a fight|action|combat)|bored|let'?s fight|bring (it|them) on|need some action"))
            {
                // Multiplies pace by 0.6 with a floor of 0.4, stored to two decimals: 1.00 becomes
                // 0.60, then 0.40, because 0.36 is raised to the floor.
                FefTale.Set("_tale", "pref_pace", Mathf.Max(0.4f, PaceMul * 0.6f).ToString("0.00", CultureInfo.InvariantCulture));
                // Moves LastEncounterAt back to Time.time - Pace() + 45 unless it is already
                // earlier, so the gap since the last encounter reads as Pace() minus 45 seconds.
                // It never moves the time forward.
                FefAutoDm.LastEncounterAt = Mathf.Min(FefAutoDm.LastEncounterAt, Time.time - FefAutoDm.Pace() + 45f);
                Say(Toned(new[] { "You want blood? The dice hear you. Keep your weapons close - something is already on its way.", "Bored? We can fix that. Very soon you won't be." }));
                // Picking "Bring it on now" produces exactly the text tested next, and "Make it
                // harder too" contains "harder", so both options come back into Prefs.
                Offer("Bring it on now", "Make it harder too");
                return true;
            }
            if (t == "bring it on now" || Has(t, @"fight now|attack us now|spawn (a )?fight"))
            {
                var m = FefAutoDm.FindMember(who);
                // Spawns an encounter only when the speaker is a known member and FefAutoDm is
                // running; otherwise it only explains why not.
                if (m != null && FefAutoDm.Running) { Say("As you wish."); FefAutoDm.SpawnEncounter(m.Name, FefAutoDm.Difficulty(), true); }
                else Say("Not here - find somewhere with room to swing a sword.");
                return true;
            }
            if (Has(t, @"(less|fewer) (fights?|combat|monsters)|too many (fights|monsters)|(need|want) a break|more (story|talking|roleplay|exploring)|stop the fights"))
            {
                // Multiplies pace by 1.6 up to a cap of 2.5: 1.00 becomes 1.60, then 2.50, because
                // 2.56 is capped. Setting LastEncounterAt to now also restarts the gap before the
                // next encounter.
                FefTale.Set("_tale", "pref_pace", Mathf.Min(2.5f, PaceMul * 1.6f).ToString("0.00", CultureInfo.InvariantCulture));
                FefAutoDm.LastEncounterAt = Time.time;
                Say(Toned(new[] { "Fair. The road goes quiet for a while. Talk to people - there's more to this place than its monsters.", "Breathe. I'll keep the wolves back and let the story speak." }));
                return true;
            }
            // ---- difficulty
            if (Has(t, @"harder|too easy|more (challenge|danger)|make it tough")) { FefAutoDm.Diff = Mathf.Min(3, FefAutoDm.Diff + 1); FefTale.Set("_tale", "pref_diff", FefAutoDm.Diff.ToString(CultureInfo.InvariantCulture)); Say("Harder it is. The next fight will be " + FefAutoDm.Difficulty() + ". Don't say I didn't warn you."); return true; }
            if (Has(t, @"easier|too hard|we keep dying|go easy|less dangerous|tone it down")) { FefAutoDm.Diff = Mathf.Max(0, FefAutoDm.Diff - 1); FefTale.Set("_tale", "pref_diff", FefAutoDm.Diff.ToString(CultureInfo.InvariantCulture)); Say("I'll ease off. The next fight will be " + FefAutoDm.Difficulty() + ". Heroes are allowed to catch their breath."); return true; }
            // ---- tone
            string tone = Has(t, @"scarier|creepier|more (scary|horror|creepy|frightening)|spooky|make it scary") ? "dread"
                : Has(t, @"funnier|lighter|more (jokes|fun|humou?r)|less grim|cheer up") ? "light"
                : Has(t, @"darker|grimmer|more (grim|brutal|serious)") ? "grim"
                : Has(t, @"more (epic|heroic)|epic|heroic") ? "heroic" : null;
            if (tone != null)
            {
                FefTale.Set("_tale", "pref_tone", tone);
                Say(tone == "dread" ? "As you wish. The shadows get a little longer from here on."
                    : tone == "light" ? "Lighter it is! Even villains slip on the occasional banana peel."
                    : tone == "grim" ? "Grimmer, then. The world doesn't care whether you live."
                    : "Then let the songs begin. Heroes, the world is watching.");
                // Dread also brings mist, but only outside the shared 300-second weather cooldown.
                // It then restarts that cooldown for spoken weather requests.
                if (tone == "dread" && Time.time - s_lastWeather > 300f) { s_lastWeather = Time.time; FefAutoDm.Exec("weather", "Misty"); }
                return true;
            }
            // ---- weather and time, because the player asked and the setting supports it
            string wx = Has(t, @"rain|raining") && Has(t, @"make|can|could|let it|want|wish") ? "Rain"
                : Has(t, @"storm|thunder") && Has(t, @"make|can|could|let|want|wish") ? "ThunderStorm"
                : Has(t, @"snow") && Has(t, @"make|can|could|let|want|wish") ? "Snow"
                : Has(t, @"fog|mist") && Has(t, @"make|can|could|let|want|wish") ? "Misty"
                : Has(t, @"clear (sky|skies|weather)|stop the rain|sunshine") ? "Clear" : null;
            if (wx != null)
            {
                // During the cooldown the request is still answered, with a refusal, so it does
                // not fall through to other handlers.
                if (Time.time - s_lastWeather < 300f) { Say("The sky has a mind of its own. Give it a few minutes."); return true; }
                s_lastWeather = Time.time; FefAutoDm.Exec("weather", wx);
                FefAutoDm.Announce(wx == "Rain" ? "The clouds open. Rain hammers down." : wx == "ThunderStorm" ? "Thunder cracks overhead and the storm breaks." : wx == "Snow" ? "Snow begins to fall, soft and silent." : wx == "Misty" ? "Mist curls up out of the ground until you can barely see." : "The clouds part. Sunlight, at last.");
                return true;
            }
            // Here the 600-second cooldown is part of the condition. During it the request is not
            // handled by Prefs and falls through to later checks, unlike weather, which replies.
            if (Regex.IsMatch(t, @"(make|can) it (be )?(night|day|morning|dawn|dusk)|skip to (night|morning|dawn)") && Time.time - s_lastClock > 600f)
            {
                // Precedence is night, dawn, dusk, then morning. "make it day" becomes "morning",
                // because "day" is not one of the tested words.
                string when = t.Contains("night") ? "night" : (t.Contains("dawn") ? "dawn" : (t.Contains("dusk") ? "dusk" : "morning"));
                s_lastClock = Time.time; FefAutoDm.Exec("time", when);
                FefAutoDm.Announce("Time slips by. It is " + when + ".");
                return true;
            }
            return false;
        }

        private static string Toned(string[] lines)
        {
            // Picks one line at random and appends a suffix for the chosen tone; with no tone, or
            // an unknown one, the line is returned as is.
            string line = lines[UnityEngine.Random.Range(0, lines.Length)];
            switch (Tone)
            {
                case "light": return line + " (The DM grins.)";
                case "dread": return line + " Something, somewhere, is listening.";
                case "grim": return line + " Not everyone gets a happy ending.";
                case "heroic": return line + " Songs are made of moments like this.";
                default: return line;
            }
        }

        public static string Persona()
        {
            var c = FefRealmPlus.Campaign;
            // Uses the campaign theme's mood, or "curious" when no campaign is running.
            string mood = c != null ? FefTale.ThemeOf(c).Mood : "curious";
            return "I'm your Dungeon Master - the one behind the screen, rolling the dice and voicing everyone you meet. "
                 + "Tonight's tale is " + mood + ". Talk to me like you'd talk to any DM: tell me what you do, ask what you see, tell me what your character wants. I'll do my best to make it matter.";
        }

        /// <summary>"Our character wants to find a sword that was lost" - a goal handed in at the table.
        /// Kept as a personal thread: the world answers it, slowly, if it suits an encounter.</summary>
        private static void Wish(string who, string raw)
        {
            string goal = Regex.Replace(raw, @"^(i|we|my (character|guy|girl|hero))\s+(want|wish|hope|need|wants|seeks|needs|is looking|('m| am) (looking|searching))\s*(to\s+)?(for\s+)?", "", RegexOptions.IgnoreCase).Trim().TrimEnd('.', '!');
            // If stripping leaves fewer than three characters, the whole message is used as the
            // goal.
            if (goal.Length < 3) goal = raw;
            // Goals are capped at 80 characters before being stored as a personal thread.
            goal = goal.Length > 80 ? goal.Substring(0, 80) : goal;
            FefTale.Thread(who, goal);
            var c = FefRealmPlus.Campaign;
            // Names the realm of the next chapter (Current + 1) only when that chapter exists;
            // otherwise it says "the places ahead".
            Say("Noted, " + who + ". The world has a way of answering what people truly want - not always kindly. "
                + "Keep your eyes open in " + (c != null && c.Current + 1 < c.Chapters.Count ? FefRealmPlus.RealmName(c.Chapters[Mathf.Min(c.Chapters.Count - 1, c.Current + 1)].Realm) : "the places ahead") + ". (A personal thread is on your quest list.)");
        }

        /// <summary>A note the player wants kept - the DM hangs onto it and may reach for it later.</summary>
        private static void Note(string who, string raw)
        {
            var m = FefRealmPlus.Mem("_tale");
            // Finds the first free slot from 1 upward but stops at 20. Once slots 1 to 20 are
            // used, every further note overwrites slot 20, so a player keeps at most twenty notes.
            int n = 1; while (m.ContainsKey("note:" + FefTale.Clean(who) + ":" + n) && n < 20) n++;
            // Note text is capped at 160 characters.
            FefTale.Set("_tale", "note:" + FefTale.Clean(who) + ":" + n, raw.Length > 160 ? raw.Substring(0, 160) : raw);
            Say("I'll remember that, " + who + ". It'll come up when you least expect it.");
        }

        public static List<string> NotesOf(string who)
        {
            // Collects notes by the prefix "note:<cleaned name>:". The trailing colon stops "bob"
            // from collecting "bobby"'s notes. Without a "_tale" memory the result is an empty
            // list.
            return !FefRealmPlus.Memory.TryGetValue("_tale", out var all) ? new List<string>()
                : all.Where((kv) => kv.Key.StartsWith("note:" + FefTale.Clean(who) + ":")).Select((kv) => kv.Value).ToList();
        }

        /// <summary>Stable within a second, so repeating "look around" reads as the same place and the DM
        /// settles on one telling of it - and still doesn't echo back to back.</summary>
        private static string R(string[] a, string salt) =>
            a == null || a.Length == 0 ? "" : a[Mathf.Abs((salt + Time.time.ToString("0")).GetStableHashCode()) % a.Length];

        /// <summary>What's around the player right now, real details that the LLM can gild.</summary>
        public static string SceneText(FefAutoDm.Member m)
        {
            // Builds a short spoken description. A missing member gets a fixed reply, a member
            // outside any realm gets the open world, and a member inside a realm gets that realm's
            // stored details.
            var camp = FefRealmPlus.Campaign;
            var sb = new StringBuilder();
            string tod = FefAutoDm.TimeOfDay();
            if (m == null) return "I can't see you at the table.";
            // Outside a realm, the biome and environment come from the game's WorldGenerator and
            // EnvMan. Each call is wrapped so that a failure falls back to "the wilds" or an empty
            // environment name.
            if (m.Realm == null)
            {
                string biome = "the wilds";
                try { if (WorldGenerator.instance != null) biome = WorldGenerator.instance.GetBiome(m.Pos).ToString(); } catch { }
                string env = "";
                try { env = EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment().m_name : ""; } catch { }
                // Only BlackForest gets a space inserted; other biome names appear as their enum
                // text.
                sb.Append("You stand in the ").Append(biome == "BlackForest" ? "Black Forest" : biome).Append(" at ").Append(tod).Append(". ");
                sb.Append(env.Contains("Rain") ? "Rain drums on your shoulders. " : env.Contains("Thunder") ? "Thunder rolls somewhere close. " : env.Contains("Mist") ? "Mist hangs between the trees. " : env.Contains("Snow") ? "Snow drifts down around you. " : "The wind moves through the land. ");
                // Points towards the current chapter's realm only while the chapter index is in
                // range.
                if (camp != null && camp.Current < camp.Chapters.Count) sb.Append("Somewhere ahead lies ").Append(FefRealmPlus.RealmName(camp.Chapters[camp.Current].Realm)).Append(".");
                return sb.ToString().Trim();
            }
            Realm realm = FefRep.RealmOfCached(m.Realm);
            if (realm == null) return "Even I can't see this place clearly.";
            var th = camp != null ? FefTale.ThemeOf(camp) : null;
            // The theme word used for held places is picked by player name, so each player gets a
            // consistent word; without a campaign it is "quiet".
            string rel = th != null ? R(th.Words, m.Name) : "quiet";
            sb.Append(realm.Name).Append(", ").Append(tod).Append(". ");
            if (realm.Amb?.First != null && realm.Amb.First.Length > 0) sb.Append(realm.Amb.First.TrimEnd('.')).Append(". ");
            if (realm.Biome != null)
            {
                string sight = R(realm.Biome.Sights, "s" + m.Name), sound = R(realm.Biome.Sounds, "n" + m.Name), smell = R(realm.Biome.Smells, "m" + m.Name);
                if (sight.Length > 0) sb.Append("You see ").Append(LowerFirst(sight).TrimEnd('.')).Append(". ");
                if (sound.Length > 0) sb.Append("You hear ").Append(LowerFirst(sound).TrimEnd('.')).Append(". ");
                // The smell and the weather feel are added only while the text is under 260 and
                // 300 characters, which keeps the description short.
                if (smell.Length > 0 && sb.Length < 260) sb.Append("It smells of ").Append(LowerFirst(smell).TrimEnd('.')).Append(". ");
            }
            if (realm.Weather?.Feel != null && sb.Length < 300) sb.Append(realm.Weather.Feel.TrimEnd('.')).Append(". ");
            if (!string.IsNullOrEmpty(realm.Landmark)) sb.Append("The ").Append(realm.Landmark).Append(" stands out over everything. ");
            var sp = FefTale.SpineAt(m.Realm);
            // Omens, the held-place line and the fighting note appear only where the realm has a
            // tale spine and its stage is below 4.
            if (sp != null && th != null && FefTale.Stage(m.Realm) < 4)
            {
                sb.Append(FefTale.Fill(R(th.Omens, m.Realm), camp, m.Realm, null, null)).Append(' ');
                if (FefTale.IsHeld(m.Realm)) sb.Append("The place feels " + rel + ". Eyes follow you from doorways. ");
                // the front line happens right where the player is standing - say so, not just on the quest log
                var ob = FefRealmPlus.Objectives.FirstOrDefault(x => x.Realm == m.Realm && x.Spawned && x.Kills < x.Need);
                if (ob != null) sb.Append("Steel rings nearby - " + th.Agents + " are here, " + (ob.Need - ob.Kills) + " still standing. ");
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Lowercases only the first character, so stored phrases fit mid-sentence after "You see"
        /// and similar lead-ins.
        /// </summary>
        private static string LowerFirst(string s) => string.IsNullOrEmpty(s) ? s : char.ToLowerInvariant(s[0]) + s.Substring(1);

        private static void Scene(string who, FefAutoDm.Member m)
        {
            Say(SceneText(m));
            // Remembers the place, or "wild" outside a realm, so a following "tell me more" reads
            // the realm's next read-aloud line.
            s_topic[who] = m != null && m.Realm != null ? "place:" + m.Realm : "wild";
            // Suggested replies are offered only inside a realm; each of them is later matched by
            // People, the danger checks or Hint.
            if (m != null && m.Realm != null) Offer("Who's here?", "Any sign of danger?", "What should we do?");
        }

        private static void People(string who, FefAutoDm.Member m)
        {
            if (m == null || m.Realm == null)
            {
                Say("Out here? Just you, the trees and whatever watches from between them.");
                return;
            }
            Realm realm = FefRep.RealmOfCached(m.Realm);
            if (realm == null || realm.Npcs == null || realm.Npcs.Count == 0)
            {
                Say("No one. The place is empty - unnervingly so.");
                return;
            }
            var sp = FefTale.SpineAt(m.Realm);
            // Lists up to six people. The lead is tagged only at stage 0, the witness only at
            // stage 1, and the holdout at every stage.
            var names = realm.Npcs.Take(6).Select(n => n.Name + " the " + (n.Role ?? "local")
                + (sp != null && sp.LeadName == n.Name && FefTale.Stage(m.Realm) == 0 ? " (looks desperate for help)"
                   : sp != null && sp.WitnessName == n.Name && FefTale.Stage(m.Realm) == 1 ? " (keeps looking over their shoulder)"
                   : sp != null && sp.HoldoutName == n.Name ? " (a little too calm)" : "")).ToList();
            Say("In " + realm.Name + ": " + string.Join(", ", names) + ". Walk up to anyone and press E to talk - or tell me who you approach.");
            // tappable replies: the few people most likely to matter right now
            var people = realm.Npcs.Take(3).Select(n => "Talk to " + n.Name.Split(' ')[0]).ToList();
            if (sp != null && !people.Any(o => o.EndsWith(sp.LeadName?.Split(' ')[0] ?? "-"))) people.Insert(0, "Talk to " + sp.LeadName?.Split(' ')[0]);
            Offer(people.Take(3).ToArray());
            s_topic[who] = "place:" + m.Realm;
        }

        /// <summary>
        /// Finds the NPC the player named, in three passes. First it looks for a first name longer
        /// than two letters as a whole word. Then it looks for the full role, or the role's last
        /// word when that word is longer than three letters. With NPC "Hilda Brann" and role "old
        /// fisherman", "talk to hilda" matches in the first pass and "ask the fisherman" in the
        /// second.
        /// </summary>
        private static RNpc Addressed(FefAutoDm.Member m, string t)
        {
            if (m == null || m.Realm == null) return null;
            Realm realm = FefRep.RealmOfCached(m.Realm);
            if (realm == null || realm.Npcs == null) return null;
            foreach (var n in realm.Npcs)
            {
                string first = n.Name.Split(' ')[0].ToLowerInvariant();
                if (first.Length > 2 && Regex.IsMatch(t, @"\b" + Regex.Escape(first) + @"\b")) return n;
            }
            foreach (var n in realm.Npcs)
            {
                string role = (n.Role ?? "").ToLowerInvariant();
                if (role.Length > 2 && t.Contains(role)) return n;
                string lastWord = ((n.Role ?? "").ToLowerInvariant().Split(' ')).LastOrDefault() ?? "";
                if (lastWord.Length > 3 && Regex.IsMatch(t, @"\b" + Regex.Escape(lastWord) + @"\b")) return n;
            }
            // Fallback: a generic innkeeper word resolves to the realm's first NPC, but only when
            // the realm has a tavern.
            return Has(t, @"innkeeper|keeper|barkeep|bartender") && realm.Tavern != null && realm.Npcs.Count > 0 ? realm.Npcs[0] : null;
        }

        /// <summary>Where a named person physically stands, as the player would have to find them.</summary>
        public static string WhereIs(FefAutoDm.Member m, RNpc n)
        {
            // Finds the layout structure whose Key matches the realm key titled n.At and converts
            // it to world space by adding the realm's anchor. It reports the distance and compass
            // direction from the player. Any missing piece, or an exception, gives "", and callers
            // then omit the location.
            try
            {
                var realm = FefRep.RealmOfCached(m.Realm);
                var key = realm.Keys?.FirstOrDefault(k => k.Title == n.At);
                var st = key == null ? null : realm.Layout.Structs.FirstOrDefault(s => s.Key == key.No);
                var rec = FefRealm.Records.FirstOrDefault(x => x.Key == m.Realm);
                if (st == null || rec == null) return "";
                Vector3 anchor = FefRealmBuild.AnchorFor(rec.Slot, realm.AnchorMode);
                // Uses the player's own height for the target, so only horizontal distance counts.
                Vector3 dlt = new Vector3(anchor.x + st.X, m.Pos.y, anchor.z + st.Z) - m.Pos;
                string where = key.Label.ToLowerInvariant();
                // Under 8 m reads as "right here"; otherwise the distance is rounded to whole
                // metres and given with a compass direction.
                return dlt.magnitude < 8 ? "right here by the " + where : "by the " + where + ", about " + Mathf.RoundToInt(dlt.magnitude) + " m to the " + FefAutoDm.Compass(dlt);
            }
            catch { return ""; }
        }

        /// <summary>The DM voices an NPC grounded in their real want, fear, secret and current relationship - and
        /// says plainly where to find them, because nobody gets approached out of nowhere by magic.</summary>
        private static void VoiceNpc(string who, FefAutoDm.Member m, RNpc n, string t)
        {
            var sp = FefTale.SpineAt(m.Realm);
            var camp = FefRealmPlus.Campaign;
            int st = FefTale.Stage(m.Realm);
            // The NPC's disposition, stored per realm under "tl_d:<name>"; -2 or lower makes them
            // refuse to talk.
            int disp = FefTale.GI(m.Realm, "tl_d:" + n.Name);
            string line;
            if (disp <= -2) line = "Get away from me. I've nothing to say to the likes of you.";
            else if (sp != null && sp.Lair && sp.LeadName == n.Name) line = FefTale.Fill(FefTale.Pick(FefTale.ThemeOf(camp).ParleyOpen, camp.Seed), camp, m.Realm, null, null);
            else if (sp != null && sp.LeadName == n.Name && st == 0) line = FefTale.Fill(sp.Hook, camp, m.Realm, null, null) + " Will you help us?";
            else if (sp != null && sp.LeadName == n.Name && st == 1) line = sp.ErrandRealm != null ? "Go back to " + FefRealmPlus.RealmName(sp.ErrandRealm) + " - " + sp.ErrandNpc + " knows the way in." : "Talk to " + (sp.WitnessName ?? "the others") + ". They saw something.";
            else if (sp != null && sp.WitnessName == n.Name && st < 2) line = "I don't know anything. ...Why are you looking at me like that?";
            else if (sp != null && sp.HoldoutName == n.Name) line = "Can I help you? I'm terribly busy.";
            else line = new[] { "Yes? What is it, stranger?", "Haven't seen you before. What do you want?", "Well met. Looking for something?" }[Mathf.Abs(n.Name.GetStableHashCode()) % 3];
            string loc = WhereIs(m, n);
            // The NPC speaks their quoted line through FefDialogue, and the DM then says where to
            // find them and how to talk in person.
            FefAutoDm.Npc(n.Name, FefDialogue.Say(n, "\"" + line + "\""));
            Say((loc.Length > 0 ? n.Name + " is " + loc + ". " : "")
                + "Walk up and press E to talk with " + n.Name.Split(' ')[0] + " properly - what you say there matters."
                + (disp != 0 ? " They're " + FefDialogue.DispWord(disp) + "." : ""));
            // Stores the NPC topic so a follow-up question describes this NPC.
            s_topic[who] = "npc:" + m.Realm + ":" + n.Name;
        }

        private static void FollowUp(string who, FefAutoDm.Member m, string topic)
        {
            var camp = FefRealmPlus.Campaign;
            if (topic.StartsWith("npc:"))
            {
                // Splitting into at most three parts keeps everything after the second colon as
                // the NPC's name.
                var parts = topic.Split(new[] { ':' }, 3);
                var realm = FefRep.RealmOfCached(parts[1]);
                var npc = realm?.Npcs?.FirstOrDefault(x => x.Name == parts[2]);
                if (npc == null) { Say("They've gone about their business."); return; }
                // Drops a leading "wants ", so "wants revenge" reads "they want revenge".
                string want = (npc.Want ?? "").StartsWith("wants ") ? npc.Want.Substring(6) : npc.Want;
                // The NPC's want is revealed only at disposition 1 or more; below that the player
                // is told to earn their trust.
                Say(npc.Name + " is a " + FefTownsfolk.RaceName(FefTownsfolk.RaceId(npc.Race, new RealmRng(npc.Name, "dm"))) + " " + npc.Role + " who " + npc.Trait + ". "
                    + (FefTale.GI(parts[1], "tl_d:" + npc.Name) >= 1 ? "They trust you enough to have told you they want " + want + "." : "Win their trust and you'll learn what they want."));
                return;
            }
            if (topic == "villain" && camp != null)
            {
                var th = FefTale.ThemeOf(camp);
                int lv = FefTale.TI("lore");
                // The lore level picks the pool: 0 uses Lore1, 1 uses Lore2, and 2 or more uses
                // Lore3.
                var pool = lv >= 2 ? th.Lore3 : lv >= 1 ? th.Lore2 : th.Lore1;
                // The index mixes the player's name hash with the current minute, so repeated
                // follow-ups can give different lines as time passes.
                Say(FefTale.Fill(pool[(Mathf.Abs(who.GetStableHashCode()) + DateTime.Now.Minute) % pool.Length], camp, null, null, null)
                    + (lv < 2 ? " The townsfolk know more than they tell. Keep asking - and keep winning." : ""));
                return;
            }
            if (topic.StartsWith("place:"))
            {
                var realm = FefRep.RealmOfCached(topic.Substring(6));
                // A place follow-up reads the second read-aloud line when there is one, otherwise
                // the story hook, otherwise a stock line.
                Say(realm?.ReadAloud != null && realm.ReadAloud.Length > 1 ? realm.ReadAloud[1] : realm?.Story?.Hook ?? "There's not much more to see.");
                return;
            }
            Say("That's all I can tell you for now. The rest you'll have to find out.");
        }

        /// <summary>Where the DM is sending the players RIGHT NOW, said the way a player would ask.</summary>
        public static string HintText(string who, FefAutoDm.Member m, RCampaign c)
        {
            // Stage meanings follow the switch below: 0 means find the lead, 1 means the errand or
            // the witness, 2 means the hideout is known, and 3 means open fighting.
            FefTale.Spine sp = FefTale.Current;
            if (c == null) return "There's no tale running. The host can start one with fef autodm start.";
            if (sp == null) return "The tale is told. Rest, heroes.";
            string here = FefRealmPlus.RealmName(sp.Realm);
            int st = FefTale.Stage(sp.Realm);
            bool atIt = m != null && m.Realm == sp.Realm;
            if (sp.Lair)
            {
                if (!atIt) return "Go to " + here + ". " + c.Villain + " is waiting.";
                // At the lair, words can win only if the party carries at least the number of
                // pieces needed for redemption.
                return c.Villain + " is here. Talk first, if you dare (find them and press E) - "
                    + (FefTale.Carried(c) >= FefTale.PiecesForRedemption(c) ? "you carry enough of " + FefTale.ThemeOf(c).Mac + " that words might win." : "though without more of " + FefTale.ThemeOf(c).Mac + ", words won't reach them.");
            }
            // Travel directions are given only when the party is elsewhere and the stage is still
            // 0. At later stages the switch answers even from afar.
            if (!atIt && st < 1) return "Go to " + here + " and find " + sp.LeadName + " the " + sp.LeadRole + ". "
                + ((FefAutoDm.AutoTravel != null && FefAutoDm.AutoTravel.Value) ? "Say \"take us there\" and I'll send you." : "Your campaign map or an innkeeper will get you there.");
            switch (st)
            {
                case 0: return "Find " + sp.LeadName + " the " + sp.LeadRole + " - look for the [!] when you hover over people. Hear them out.";
                case 1:
                    if (sp.ErrandRealm != null) return "The way in lies with " + sp.ErrandNpc + " the " + sp.ErrandRole + ", back in " + FefRealmPlus.RealmName(sp.ErrandRealm) + ". Go back and ask."
                        + (sp.WitnessName != null ? " Or press " + sp.WitnessName + " here - it's harder." : "");
                    return sp.WitnessName == null ? "Ask the townsfolk. Someone always sees something."
                        : sp.WitnessName + " the " + sp.WitnessRole + " saw something. Win them over, read them, pay them... or frighten them. Your choice says something about you.";
                case 2: return "You know where they are: the " + sp.Building + " in " + here + ". Or ask " + sp.LeadName + " if there's a way to end this without blood.";
                case 3: return "It's on. Fight - or, if you've beaten enough of them, ask " + sp.LeadName + " about terms.";
                default: return "Keep going.";
            }
        }

        private static void Hint(string who, FefAutoDm.Member m, RCampaign c)
        {
            string h = HintText(who, m, c);
            string need = FefSubQuests.NextRequired();
            // Adds the next required sub-quest, except at the lair.
            if (need != null && FefTale.Current != null && !FefTale.Current.Lair) h += " (Still to do here: " + need + ".)";
            var s = FefTale.Current;
            // Adds the relic's location only while its item state is 1.
            if (s != null && s.Piece != null && FefTale.ItemState(s.RelicId) == 1) h += " And " + s.Piece + " is somewhere near the " + s.RelicBuilding + " in " + FefRealmPlus.RealmName(s.RelicRealm) + ".";
            Say(h);
            var opts = new List<string>();
            if (FefAutoDm.AutoTravel != null && FefAutoDm.AutoTravel.Value && s != null)
            {
                // "Take us there" is offered only when auto-travel is on and the party is not
                // already in the current spine's realm.
                if (m == null || m.Realm != s.Realm) opts.Add("Take us there");
            }
            if (c != null) opts.Add("Tell me about " + FefTale.VFirst(c));
            opts.Add("What do we carry?");
            Offer(opts.ToArray());
        }

        private static void Villain(string who, RCampaign c)
        {
            var th = FefTale.ThemeOf(c);
            int lv = FefTale.TI("lore");
            // Same lore pools as FollowUp, chosen by the lore level.
            var pool = lv >= 2 ? th.Lore3 : lv >= 1 ? th.Lore2 : th.Lore1;
            // Here the line is picked by a hash of the player's name plus the lore level, so it
            // stays fixed until the lore level rises.
            Say(c.Villain + ". " + FefTale.Fill(pool[Mathf.Abs((who + lv).GetStableHashCode()) % pool.Length], c, null, null, null)
                + (lv < 1 ? " That's all anyone will say so far." : ""));
            // Sets the villain topic, so the offered "Tell me more" reaches the villain branch of
            // FollowUp.
            s_topic[who] = "villain";
            Offer("Tell me more", "What do people say about us?");
        }

        /// <summary>How the world sees the party, in the terms a player thinks in.</summary>
        public static string Standing()
        {
            string name = FefTale.Epithet();
            int heart = FefTale.Heart;
            // A Heart of 3 or more reads as kindness, -3 or less as fear, and anything in between
            // as undecided.
            string tone = heart >= 3 ? "Townsfolk speak of your kindness - some say it'll get you killed."
                : heart <= -3 ? "People step aside when you pass, and they don't meet your eyes."
                : "The world hasn't made up its mind about you.";
            // Appends the second line of FefRep.Status(), or nothing when the status has a single
            // line.
            return "They call you " + name + ". " + tone + " Fame " + FefRep.Fame + ", notoriety " + FefRep.Notoriety + ". "
                + ((FefRep.Status().Split('\n').Skip(1).FirstOrDefault()) ?? "");
        }

        /// <summary>The player playing a character: speech in quotes, or first-person acts. The DM answers as the
        /// NPC present (or the weather, if nobody's there) and quietly rewards proper roleplaying.</summary>
        private static bool Roleplay(string who, FefAutoDm.Member m, string raw, string t)
        {
            // Speech is either the whole message wrapped in straight or curly quotes, or a message
            // starting "i say", "i shout" and similar.
            bool spoke = Regex.IsMatch(raw, @"^\s*[""'“].+[""'”]\s*$")
                || Regex.IsMatch(t, @"^i (say|shout|whisper|yell|call out|declare|announce)\b");
            // Group 2 holds only the verb stem, so "we cheered" gives "cheer" and "i laughed"
            // gives "laugh".
            string act = Regex.Match(t, @"^(i|we) (laugh|cry|weep|hug|toast|cheer|sigh|curse|swear|salute|bow|kneel|smile|grin|glare|wave|nod|shrug)\w*").Groups[2].Value;
            if (!spoke && act.Length == 0) return false;
            var realm = m != null && m.Realm != null ? FefRep.RealmOfCached(m.Realm) : null;
            // The reacting NPC is chosen by a hash of the words plus the player's name, so the
            // same line from the same player draws the same NPC.
            var npc = realm?.Npcs != null && realm.Npcs.Count > 0 ? realm.Npcs[Mathf.Abs((raw + who).GetStableHashCode()) % realm.Npcs.Count] : null;
            string react;
            if (spoke)
            {
                string[] lines = npc != null
                    ? new[] { npc.Name + " turns at your words, and slowly nods.", "Somewhere behind you, " + npc.Name + " mutters: \"Well said.\"", npc.Name + " stops what they're doing to listen.", "A few heads turn. " + npc.Name + " raises an eyebrow, but doesn't argue." }
                    : new[] { "Your words carry on the wind. Something out there heard them.", "The silence afterwards feels heavier.", "The others look at you - and for a moment, nobody speaks." };
                react = lines[Mathf.Abs(raw.GetStableHashCode()) % lines.Length];
            }
            else
            {
                // Gestures without their own case (hug, glare, wave, nod, shrug) get the generic
                // reaction.
                switch (act)
                {
                    case "laugh": case "smile": case "grin": react = npc != null ? npc.Name + " can't help grinning back." : "Laughter, out here. It sounds stranger than you'd think."; break;
                    case "weep": case "sigh": case "cry": react = npc != null ? npc.Name + " pretends not to notice, then quietly brings you something warm to drink." : "Nobody says anything. That's kindness too."; break;
                    case "toast": case "cheer": react = "Cups go up all around. For a moment, everyone's on the same side."; break;
                    case "curse": case "swear": react = npc != null ? npc.Name + " makes a sign against bad luck." : "The words hang in the air like smoke."; break;
                    case "kneel": case "bow": case "salute": react = npc != null ? npc.Name + " returns the gesture, surprised and touched." : "The gesture is seen. Somewhere, it's remembered."; break;
                    default: react = npc != null ? npc.Name + " notices." : "Noted."; break;
                }
            }
            Say(react);
            int count = s_roleplay.TryGetValue(who, out int c) ? c + 1 : 1;
            s_roleplay[who] = count;
            // Every third roleplayed message can earn Inspiration, at most once per 1200 seconds.
            // If the 3rd message comes at 100 s it is rewarded; the 6th at 900 s is too soon; the
            // 9th at 1400 s is rewarded. The counter keeps running through the cooldown.
            if (count % 3 == 0 && (!s_lastInspire.TryGetValue(who, out float last) || Time.time - last > 1200f))
            {
                s_lastInspire[who] = Time.time;
                FefAutoDm.Exec("inspire", who);
                FefAutoDm.Reply("That was good roleplay, " + who + ". Have Inspiration on me.");
            }
            return true;
        }

        private static void Offer(params string[] options)
        {
            // Drops null or empty options before ServerOffer cleans, caps and broadcasts the rest.
            ServerOffer(options.Where(o => !string.IsNullOrEmpty(o)));
        }
    }
}
