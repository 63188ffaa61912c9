/*
 * Runs the campaign's background "world" for the auto DM: a throttled tick that sends dreams,
 * raven letters, villain raids on places already visited, delayed echoes of the party's deeds,
 * hireling banter and prompts about how two characters know each other. Tick runs at most every
 * three seconds while the auto DM is running, and resets its baselines whenever the campaign seed
 * changes. After that it runs the watchers for deeds, the server journal, arrivals and raids, then
 * fires each feature on its own timer. Anything that must persist goes into the "_tale" memory as
 * '~'-separated strings, either under numbered keys (dreamN, letterN, raidN, echoN) or under flag
 * keys such as "bond:", "fj:", "lfriend:" and "raidseen:". Records and the *Text and StateForAi
 * methods read these strings back. Static fields hold only timers, the letter queue and
 * per-session sets, and features whose config entry is not yet bound count as switched on.
 */
using Jotunn.Extensions;
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace FairyRace
{
    // ============================================================================
    //  THE DM WORLD: the module that makes the game a trip, exactly like the pen
    //  and paper game - campaign chapters, dreams, ravens, places being left
    //  behind, deeds coming back in later chapters, companions talking on the
    //  road and making pacts with each other.
    // ============================================================================
    public static class FefDmWorld
    {
        /// <summary>
        /// Feature switches. Each one is read through Is, so a feature stays on until Init has
        /// bound its entry.
        /// </summary>
        public static ConfigEntry<bool> DreamsOn, LettersOn, RaidsOn, EchoesOn, BanterOn, BondsOn;
        /// <summary>
        /// Intervals in minutes. They are read through Mins, which turns them into seconds and
        /// falls back to the defaults in Tick while unbound.
        /// </summary>
        public static ConfigEntry<int> RaidMinutes, LetterMinutes, BanterMinutes;
        /// <summary>
        /// Binds every entry under the "3 Campaign and DM" section. The ranges passed for the three
        /// interval entries bound what the config accepts, for example raids every 10 to 240
        /// minutes.
        /// </summary>
        public static void Init(BepInEx.Configuration.ConfigFile cfg)
        {
            DreamsOn = cfg.Bind("3 Campaign and DM", "Dreams", true,
                FairyRacePlugin.AdminOnly("At each dawn one player has a dream (privately, in the DM window): foreshadowing, the villain's past, their own fears - sometimes a true vision."));
            LettersOn = cfg.Bind("3 Campaign and DM", "Letters", true,
                FairyRacePlugin.AdminOnly("Ravens bring letters: from spies, friends among the townsfolk, characters' homes, factions and the villain (fef letters)."));
            RaidsOn = cfg.Bind("3 Campaign and DM", "VillainRaids", true,
                FairyRacePlugin.AdminOnly("While the party is busy, the villain strikes places it has already been; go back and help, or the place is lost."));
            EchoesOn = cfg.Bind("3 Campaign and DM", "DelayedConsequences", true,
                FairyRacePlugin.AdminOnly("Deeds come back in later chapters: mercy sends help, cruelty runs ahead of you, greed draws thieves, courage is sung about."));
            BanterOn = cfg.Bind("3 Campaign and DM", "CompanionBanter", true,
                FairyRacePlugin.AdminOnly("Companions talk on the road - about their trade, what the party did, the villain, and each other."));
            BondsOn = cfg.Bind("3 Campaign and DM", "Bonds", true,
                FairyRacePlugin.AdminOnly("The DM asks pairs of players how their characters know each other; friends and kin who save each other get Inspiration, rivals keep score."));
            RaidMinutes = cfg.Bind("3 Campaign and DM", "VillainRaidMinutes", 40,
                FairyRacePlugin.AdminOnly("Minutes of play between the villain's raids on places the party has visited.", new AcceptableValueRange<int>(10, 240)));
            LetterMinutes = cfg.Bind("3 Campaign and DM", "LetterMinutes", 30,
                FairyRacePlugin.AdminOnly("Minutes between letters (when someone has something to write).", new AcceptableValueRange<int>(5, 240)));
            BanterMinutes = cfg.Bind("3 Campaign and DM", "BanterMinutes", 8,
                FairyRacePlugin.AdminOnly("About how many minutes between companions' remarks on the road.", new AcceptableValueRange<int>(2, 60)));
        }
        /// <summary>
        /// A null entry counts as enabled, so the tick can run before Init and still treat every
        /// feature as on.
        /// </summary>
        static bool Is(ConfigEntry<bool> e) { return e == null || e.Value; }

        /// <summary>
        /// The current campaign, or null. Every public entry point checks for null before it
        /// touches chapters or the seed.
        /// </summary>
        static RCampaign C { get { return FefRealmPlus.Campaign; } }
        static TaleTheme Th { get { return FefTale.Theme; } }
        /// <summary>
        /// A null or empty realm id reads as "the wilds" instead of a realm name.
        /// </summary>
        static string Place(string realm) { return !string.IsNullOrEmpty(realm) ? FefRealmPlus.RealmName(realm) : "the wilds"; }
        static string Cap(string s) { return FefTale.Cap(s); }
        /// <summary>
        /// True whenever FefDmScenes.TestResult is zero or more. In that mode letters are delivered
        /// at once, the coin-flip skip for brave, lawful and chaotic echoes is bypassed, and no
        /// encounters are spawned.
        /// </summary>
        static bool Test { get { return FefDmScenes.TestResult >= 0; } }
        static Dictionary<string, string> Mem() { return FefRealmPlus.Mem("_tale"); }
        static int Free(string prefix, int max = 60)
        {
            // Returns the lowest free suffix for the prefix, counting from 1. When slots 1 to
            // max-1 are all taken, it reuses one of them chosen from Time.time, which overwrites
            // an older record. Example with max 30, dream1 to dream29 present and Time.time 100.5:
            // 100.5 % 29 = 13.5, which truncates to 13, so the slot is 14.
            var m = Mem(); int n = 1; while (m.ContainsKey(prefix + n) && n < max) n++; return n >= max ? 1 + (int)(Time.time % (max - 1)) : n;
        }
        /// <summary>
        /// Every record write goes through FefTale.Set on the "_tale" memory.
        /// </summary>
        static void Put(string key, string value) { FefTale.Set("_tale", key, value); }
        static List<KeyValuePair<string, string[]>> Records(string prefix)
        {
            Dictionary<string, string> m;
            // No "_tale" memory yet means no records, and the caller gets an empty list.
            if (!FefRealmPlus.Memory.TryGetValue("_tale", out m)) return new List<KeyValuePair<string, string[]>>();
            // A key only counts when a digit follows the prefix directly, so "raidseen:raid3" is
            // not read as a raid record. Keys are ordered by their numeric suffix, which puts
            // raid10 after raid9 and makes the first match the oldest record.
            return m.Where(kv => kv.Key.StartsWith(prefix) && kv.Key.Length > prefix.Length && char.IsDigit(kv.Key[prefix.Length]) && !string.IsNullOrEmpty(kv.Value))
                    .OrderBy(kv => FefRep.I(kv.Key.Substring(prefix.Length)))
                    .Select(kv => new KeyValuePair<string, string[]>(kv.Key, kv.Value.Split('~'))).ToList();
        }
        // Speaks in the DM window, to one player or to everyone.
        static void Say(string text, string onlyTo = null)
        {
            // Empty text is dropped before it can overwrite LastDirector.
            if (string.IsNullOrEmpty(text)) { return; }
            FefDmTalk.LastDirector = text;
            // Output errors are swallowed so that a failing reply cannot stop the rest of the
            // tick. onlyTo null goes to everyone.
            try { FefAutoDm.Reply(text, onlyTo); } catch { }
        }

        // Campaign-wide news, announced to everyone.
        static void Big(string text)
        {
            if (string.IsNullOrEmpty(text)) { return; }
            FefDmTalk.LastDirector = text;
            // Same guard as Say, but the text is announced to everyone.
            try { FefAutoDm.Announce(text); } catch { }
        }
        // Realms the party has been through (hub included), in visit order, no duplicates.
        static List<string> Visited(RCampaign c)
        {
            // Without a campaign the list is empty.
            var r = new List<string>();
            if (c == null) { return r; }
            if (!string.IsNullOrEmpty(c.Hub)) { r.Add(c.Hub); }
            // Only chapters before Current that are marked Done are added, with the hub first.
            // Example: hub A and chapters [B done, A done, C not done] at Current 3 give [A, B].
            for (int i = 0; i < c.Chapters.Count && i < c.Current; i++) { if (c.Chapters[i].Done && !r.Contains(c.Chapters[i].Realm)) { r.Add(c.Chapters[i].Realm); } }
            return r;
        }

        // ====================================================================
        //  THE WORLD TICK: companions, bonds, letters, raids, deed echoes
        // ====================================================================
        static string s_seed = "";
        /// <summary>
        /// -1 means "not yet seen". s_deedSeen and s_journalAt count the deeds and server journal
        /// lines already handled, so only new ones are processed.
        /// </summary>
        static int s_day = -1, s_deedSeen = -1, s_journalAt = -1;
        /// <summary>
        /// Earliest Time.time at which the next tick may run.
        /// </summary>
        static float s_nextSlow;
        /// <summary>
        /// Feature timers, in Time.time seconds, are set when a seed is first seen. s_nextDeliver
        /// starts at 0, so the first queued letter can go out at once.
        /// </summary>
        static float s_nextRaid = -1f, s_nextLetter = -1f, s_nextBanter = -1f, s_nextDeliver, s_nextBond = -1f;
        /// <summary>
        /// Realms whose arrival scene has already been queued in this campaign. The set is cleared
        /// on a new seed.
        /// </summary>
        static readonly HashSet<string> s_arrived = new HashSet<string>();
        /// <summary>
        /// Pairs already asked for a bond, keyed by Key. The set is not cleared on a new seed, so a
        /// pair is asked at most once per session.
        /// </summary>
        static readonly HashSet<string> s_askedBond = new HashSet<string>();
        /// <summary>
        /// Letters waiting for a raven, each [from, to, text]. QueueLetter caps the queue at 8 and
        /// Tick removes from the front.
        /// </summary>
        static readonly List<string[]> s_letters = new List<string[]>();
        internal static void Tick()
        {
            // Does nothing unless the auto DM is running, and otherwise only once every three
            // seconds.
            if (!FefAutoDm.Running || Time.time < s_nextSlow) { return; }
            s_nextSlow = Time.time + 3f;
            var c = C;
            // Stops once every chapter has been passed.
            if (c == null || c.Current >= c.Chapters.Count) { return; }
            // A new seed starts the world over. Deed and journal counts become the baseline so
            // older entries are not replayed, the timers restart, and the method returns so the
            // watchers first run on the next tick.
            if (c.Seed != s_seed)
            {
                s_seed = c.Seed; s_arrived.Clear();
                s_deedSeen = FefTale.Deeds().Count;
                try { s_journalAt = FefCampaign.ServerLines().Count; } catch { s_journalAt = 0; }
                // The first letter comes after half its interval; with the default 30 minutes that
                // is 15 minutes in.
                s_nextRaid = Time.time + Mins(RaidMinutes, 40); s_nextLetter = Time.time + Mins(LetterMinutes, 30) * 0.5f;
                // The first bond question waits 150 seconds, and the current day is stored so no
                // dream fires immediately.
                s_nextBanter = Time.time + Mins(BanterMinutes, 8); s_nextBond = Time.time + 150f; s_day = FefHire.Day();
                return;
            }
            var party = FefDmScenes.Party();
            // Each watcher has its own try, so one that throws is logged and the others still run.
            try { WatchDeeds(c); } catch (Exception e) { Jotunn.Logger.LogWarning("fef world: deeds: " + e.Message); }
            try { WatchJournal(); } catch (Exception e) { Jotunn.Logger.LogWarning("fef world: journal: " + e.Message); }
            try { WatchArrivals(c, party); } catch (Exception e) { Jotunn.Logger.LogWarning("fef world: arrivals: " + e.Message); }
            try { WatchRaids(c, party); } catch (Exception e) { Jotunn.Logger.LogWarning("fef world: raids: " + e.Message); }
            int day = FefHire.Day();
            // A dream fires only when the day moves past a day already seen. The first reading
            // just records the day.
            if (day > s_day && s_day >= 0)
            {
                s_day = day;
                // Delayed 25 seconds. Dream(null) picks the dreamer from the day number.
                if (Is(DreamsOn) && party.Count > 0) { FefDmScenes.After(25f, () => Dream(null)); }
            }
            else if (s_day < 0) { s_day = day; }
            if (s_letters.Count > 0 && Time.time >= s_nextDeliver)
            {
                // Takes the oldest queued letter first.
                s_nextDeliver = Time.time + 45f;          // one bird at a time, so they don't land on top of each other
                var l = s_letters[0]; s_letters.RemoveAt(0); Deliver(l[0], l[1], l[2]);
            }
            // The timer moves forward before writing, so a tick that writes nothing still waits a
            // full interval.
            if (Is(LettersOn) && Time.time >= s_nextLetter) { s_nextLetter = Time.time + Mins(LetterMinutes, 30); try { WriteLetter(c, party); } catch (Exception e) { Jotunn.Logger.LogWarning("fef world: letter: " + e.Message); } }
            if (Is(RaidsOn) && Time.time >= s_nextRaid) { s_nextRaid = Time.time + Mins(RaidMinutes, 40); try { Raid(c); } catch (Exception e) { Jotunn.Logger.LogWarning("fef world: raid: " + e.Message); } }
            // Banter waits while a scene or combat is active. The next interval is jittered by 0.7
            // to 1.3, so the default 8 minutes becomes 5.6 to 10.4 minutes.
            if (Is(BanterOn) && Time.time >= s_nextBanter && FefDmScenes.Active == null && !FefCombat.Active) { s_nextBanter = Time.time + Mins(BanterMinutes, 8) * UnityEngine.Random.Range(0.7f, 1.3f); try { Banter(); } catch (Exception e) { Jotunn.Logger.LogWarning("fef world: banter: " + e.Message); } }
            // At most one bond question every 240 seconds, and only outside scenes and combat with
            // two or more party members.
            if (Is(BondsOn) && Time.time >= s_nextBond && FefDmScenes.Active == null && party.Count >= 2 && !FefCombat.Active)
            {
                s_nextBond = Time.time + 240f;
                for (int i = 0; i < party.Count; i++)
                    for (int j = i + 1; j < party.Count; j++)
                    {
                        // Tries pairs in party order and asks about the first pair that has no
                        // bond and has not been asked yet.
                        var key = Key(party[i].Name, party[j].Name);
                        if (Bond(party[i].Name, party[j].Name).Length == 0 && !s_askedBond.Contains(key))
                        {
                            s_askedBond.Add(key);
                            // Copies the names so the delayed scene gets this pair rather than
                            // whatever the loop variables hold later.
                            string a = party[i].Name, b = party[j].Name;
                            FefDmScenes.Run("bond", () => FefDmScenes.StartBond(a, b));
                            // Setting i to party.Count together with break leaves both loops, so
                            // only one pair is asked per round.
                            i = party.Count; break;
                        }
                    }
            }
        }
        /// <summary>
        /// Turns minutes into seconds with a floor of one minute. A null entry uses def, so 40
        /// becomes 2400 seconds.
        /// </summary>
        static float Mins(ConfigEntry<int> e, int def) { return Mathf.Max(1, e != null ? e.Value : def) * 60f; }

        // ====================================================================
        //  DREAMS
        // ====================================================================
        public static string LastDream = "";
        /// <summary>
        /// Given no name, rotates through the party by day over names sorted case-insensitively;
        /// with three members on day 7 the second name dreams. The dream is stored as a "dreamN"
        /// record of who~text, a scene card is broadcast, and the text goes only to the dreamer. It
        /// returns "" when there is no party or no dream text.
        /// </summary>
        public static string Dream(string who)
        {
            var c = C; var th = Th;
            var party = FefDmScenes.Party();
            if (string.IsNullOrEmpty(who))
            {
                if (party.Count == 0) { return ""; }
                var names = party.Select(m => m.Name).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
                // Abs keeps the index non-negative if Day() is negative.
                who = names[Mathf.Abs(FefHire.Day()) % names.Count];
            }
            string text = DreamText(who, out bool vision);
            if (text.Length == 0) { return ""; }
            LastDream = who + ": " + text;
            // Any '~' in the name or text is replaced so the record still splits into exactly two
            // fields.
            Put("dream" + Free("dream", 30), FefTale.Clean(who).Replace("~", "-") + "~" + text.Replace("~", "-"));
            FefSceneCard.Broadcast("A Dream", "for " + who + " alone", who);
            // Private, in their own DM window - dreams are never shared.
            Say("(A dream, for " + who + " alone) " + text, who);
            // A true vision is the one part announced to everyone; the dream itself stays private.
            if (vision) { Say(who + " wakes with the taste of something true.", null); }
            return text;
        }
        /// <summary>
        /// Gathers the dream kinds that apply. omen and villain are always there; fear and loss are
        /// added when the backstory has them, relic while the current tale's piece has item state
        /// 0, and trail while the tale is not a lair and its realm is below stage 2. A hash of
        /// name, day and seed picks one, so the same player on the same day gets the same kind.
        /// </summary>
        public static string DreamText(string who, out bool vision)
        {
            vision = false;
            var c = C; var th = Th; if (c == null) { return ""; }
            var tale = FefTale.Current;
            var kinds = new List<string> { "omen", "villain" };
            string fear = "", loss = "";
            // If a backstory lookup fails, both fields stay empty and the fear and loss kinds are
            // left out.
            try { fear = FefDmPersona.Backstory(who, "fear"); loss = FefDmPersona.Backstory(who, "loss"); } catch { }
            if (fear.Length > 0) { kinds.Add("fear"); }
            if (loss.Length > 0) { kinds.Add("loss"); }
            if (tale != null && tale.Piece != null && FefTale.ItemState(tale.RelicId) == 0) { kinds.Add("relic"); }
            if (tale != null && !tale.Lair && FefTale.Stage(tale.Realm) < 2) { kinds.Add("trail"); }
            // A stable string hash, so the choice repeats across sessions for the same inputs.
            int h = Mathf.Abs((who + FefHire.Day() + c.Seed).GetStableHashCode()), day = FefHire.Day();
            string kind = kinds[h % kinds.Count];
            // The next chapter's realm, or the last chapter's realm when the current chapter is
            // the final one.
            string seenRealm = c.Current + 1 < c.Chapters.Count ? c.Chapters[c.Current + 1].Realm : c.Chapters[c.Chapters.Count - 1].Realm;
            // The "lore" tier chooses the villain bank: 0 uses Lore1, 1 uses Lore2, and 2 or more
            // uses Lore3.
            int tier = FefTale.TI("lore"); var bank = tier >= 2 ? th.Lore3 : tier >= 1 ? th.Lore2 : th.Lore1;
            switch (kind)
            {
                case "omen":
                    return "You dream of " + Place(seenRealm) + ", though you've never seen it. " + FefTale.Fill(FefTale.Pick(th.Omens, who + "dream" + h), c, seenRealm) + " You wake before you can see who is waiting there.";
                case "villain":
                    return "In the dream you stand in a long, cold hall, and " + FefTale.VFirst(c) + " is there, younger, not yet what they became. " + FefTale.Fill(FefTale.Pick(bank, who + "vdream" + h), c) + " Then they turn, and look straight at you.";
                case "fear":
                    return "You dream of " + fear.ToLowerInvariant() + ". It goes on far too long. When you wake, " + FefTale.VFirst(c) + "'s laughter is still fading - as if they were there, watching you dream.";
                case "loss":
                    { string lost = Regex.Replace(loss, @"^(i lost |lost |my )", "", RegexOptions.IgnoreCase);
                        return "You dream of " + lost + ". They're standing at the edge of " + (tale != null ? Place(tale.Realm) : Place(seenRealm)) + ", saying something you can't hear. You know - the way you know things in dreams - that the answer is there.";
                    }
                case "relic":
                    // Hash remainders 1 and 2 give a vision, so about two out of three relic
                    // dreams are real.
                    vision = (Mathf.Abs((who + c.Seed + tale.Chapter).GetStableHashCode()) % 3) != 0;
                    if (vision)
                    {
                        // A vision moves the relic to item state 1 for this player, which also
                        // stops the relic kind from being offered again.
                        FefTale.SetItem(tale.RelicId, 1, who);
                        return "A light in the dark: " + tale.Piece + ", glowing softly by the " + tale.RelicBuilding + " in " + Place(tale.RelicRealm) + ". It's calling to you. (It's real - it's there now.)";
                    }
                    return "You dream of a light that hums like a held breath - a piece of " + th.Mac + ". You can't see where it is. Only that it's close.";
                // The only remaining kind is trail, and it is always a vision.
                default:
                    vision = true;
                    return "You dream you're following " + th.Agents + " through " + Place(tale.Realm) + " at night. They go into the " + tale.Building + ". The door closes. You wake knowing exactly which door it was.";
            }
        }
        public static string DreamsText(string who)
        {
            // An empty name lists everyone's dreams; otherwise only that player's. Records with
            // fewer than two fields are skipped.
            var all = Records("dream").Where(x => x.Value.Length >= 2 && (string.IsNullOrEmpty(who) || x.Value[0].Equals(who, StringComparison.OrdinalIgnoreCase))).ToList();
            // Shows the last five: with 7 dreams it skips 2.
            return all.Count == 0 ? "No dreams yet." : string.Join("\n", all.Skip(Math.Max(0, all.Count - 5)).Select(x => x.Value[0] + ": " + x.Value[1]));
        }

        // ====================================================================
        //  LETTERS (from spies, allies, homes, factions, the villain)
        // ====================================================================
        public static string LastLetter = "";
        /// <summary>
        /// Empty text is dropped. In test mode a letter is delivered at once; otherwise it is
        /// queued while fewer than 8 are waiting, and any further letters are dropped. A null
        /// sender becomes "someone" and a null addressee becomes "*", meaning the whole party.
        /// </summary>
        public static void QueueLetter(string from, string to, string text) { if (string.IsNullOrEmpty(text)) { return; } if (Test) { Deliver(from, to, text); } else if (s_letters.Count < 8) { s_letters.Add(new[] { from ?? "someone", to ?? "*", text }); } }
        /// <summary>
        /// Stores a "letterN" record of to~from~text~day, broadcasts a card, announces the raven to
        /// everyone, gives the text to the addressee alone unless it is for "*", and adds a line to
        /// the journal.
        /// </summary>
        public static void Deliver(string from, string to, string text)
        {
            to = string.IsNullOrEmpty(to) ? "*" : to; from = string.IsNullOrEmpty(from) ? "someone" : from;
            LastLetter = from + " -> " + to + ": " + text;
            Put("letter" + Free("letter", 40), FefTale.Clean(to).Replace("~", "-") + "~" + FefTale.Clean(from).Replace("~", "-") + "~" + FefTale.Clean(text).Replace("~", "-") + "~" + FefHire.Day());
            FefSceneCard.Broadcast("A Letter", "from " + from, null);
            Big("A raven drops out of the sky and lands beside " + (to == "*" ? "the party" : to) + ", a letter tied to its leg.");
            Say("A letter from " + from + (to == "*" ? "" : ", for " + to) + ": \"" + text + "\"", to == "*" ? null : to);
            FefDmScenes.Journal("A letter from " + from + (to == "*" ? "" : " for " + to) + ": " + text);
        }
        // The villain's warning, as a letter.
        public static string VillainWarnedLetter()
        {
            // Fills {place}, {next} and {vfirst} through FefTale.Fill. The generic epithets "the
            // strangers" and "the wanderers" are replaced by "little heroes".
            var c = C;
            string vf = FefTale.Epithet();
            return FefTale.Fill("So. You found my servants at {place}, and they found you. Run along to {next}, " + (vf == "the strangers" || vf == "the wanderers" ? "little heroes" : vf) +
                ". I'll be waiting - and now I know your faces. - {vfirst}", c);
        }
        public static string LettersText(string who)
        {
            // Letters addressed to "*" show for every reader; an empty name shows all letters.
            // Fields are to, from, text.
            var all = Records("letter").Where(x => x.Value.Length >= 3 && (x.Value[0] == "*" || string.IsNullOrEmpty(who) || x.Value[0].Equals(who, StringComparison.OrdinalIgnoreCase))).ToList();
            // Only the last six letters are listed.
            return all.Count == 0 ? "No letters yet." : string.Join("\n", all.Skip(Math.Max(0, all.Count - 6)).Select(x => "From " + x.Value[1] + (x.Value[0] == "*" ? "" : " to " + x.Value[0]) + ": \"" + x.Value[2] + "\""));
        }

        /// <summary>
        /// Gathers possible letters as closures and runs one, chosen by a hash that includes the
        /// frame count, so repeated calls can choose differently. Most closures set a flag key when
        /// they run so that letter is not sent again, but the spy letter sets none and can recur.
        /// Returns false when nothing applies.
        /// </summary>
        public static bool WriteLetter(RCampaign c, List<FefAutoDm.Member> party)
        {
            if (c == null) { return false; }
            var opts = new List<Func<bool>>();
            var th = Th;
            var tale = FefTale.Current;
            // 1) the villain keeps a spy near the party; the spy writes when the party knows something
            string spy = FefTale.T("spy");
            if (!string.IsNullOrEmpty(spy) && tale != null)
            {
                opts.Add(() =>
                {
                    // The spy reports the most urgent thing first: where the tale's people meet
                    // while the trail is open, then where an unfound relic lies, and otherwise the
                    // villain's temper.
                    string what = !tale.Lair && FefTale.Stage(tale.Realm) < 2 ? "The ones you want in " + Place(tale.Realm) + " meet at the " + tale.Building + " after dark."
                        : (tale.Piece != null && FefTale.ItemState(tale.RelicId) == 0 ? "They're looking for " + tale.Piece + " - by the " + tale.RelicBuilding + " in " + Place(tale.RelicRealm) + ". Get there first." : FefTale.VFirst(c) + " is angry. Throwing cups. Whatever you're doing, keep doing it.");
                    // A letter that names the relic puts it at item state 1. The "\x01" fallback
                    // keeps Contains from being given null when there is no piece.
                    if (what.Contains(tale.Piece ?? "\x01") && FefTale.ItemState(tale.RelicId) == 0) { FefTale.SetItem(tale.RelicId, 1, ""); }
                    QueueLetter(spy, "*", what + " Burn this. - a friend");
                    return true;
                });
            }
            // 2) thanks from a friend in a place the party has been
            foreach (var realm in Visited(c))
            {
                var r = FefRep.RealmOfCached(realm);
                // Looks for the first NPC in a visited realm with disposition of 3 or more who has
                // not yet written.
                var n = r?.Npcs?.FirstOrDefault(x => FefDialogue.Disp(realm, x.Name) >= 3 && FefTale.T("lfriend:" + realm + ":" + x.Name) == null);
                if (n != null)
                {
                    string fr = realm, fn = n.Name;
                    opts.Add(() =>
                    {
                        Put("lfriend:" + fr + ":" + fn, "1");
                        // The wording follows the realm's raid outcome stored by FefTale.G:
                        // "helped", "lost", or anything else.
                        string g = FefTale.G(fr, "");
                        string line = g == "helped" ? "We've nearly finished rebuilding. The children play at being you. Thank you, again."
                            : g == "lost" ? "We waited for you. You didn't come. I don't blame you - but others here do."
                            : "All quiet in " + Place(fr) + ", gods be thanked. People still talk about you. If you pass this way, there's a bed and a hot meal waiting.";
                        QueueLetter(fn + " of " + Place(fr), "*", line);
                        return true;
                    });
                    // Only the first realm with such a friend is offered each time.
                    break;
                }
            }
            // 3) news for a character from their home town
            foreach (var d in party)
            {
                string home = ""; try { home = FefDmPersona.Backstory(d.Name, "home"); } catch { }
                if (home.Length == 0 || FefTale.T("lhome:" + d.Name) != null) { continue; }
                // The realm is the home text up to its first comma, so "Riverford, by the sea"
                // becomes "Riverford".
                string who = d.Name, realm = Regex.Replace(home, @",.*$", "");
                opts.Add(() =>
                {
                    Put("lhome:" + who, "1");
                    string loss = ""; try { loss = FefDmPersona.Backstory(who, "loss"); } catch { }
                    QueueLetter("someone back in " + realm, who, "News reaches us even here - they say you've become one of " + FefTale.Epithet() + ". Your mother keeps a candle in the window. " +
                        (loss.Length > 0 ? "A traveller came through asking about " + Regex.Replace(loss, @"^(i lost |lost |my )", "", RegexOptions.IgnoreCase) + ". Said they'd gone toward " + Place(c.Chapters[Mathf.Min(c.Chapters.Count - 1, c.Current + 1)].Realm) + ". " : "") +
                        "Come home when it's done.");
                    return true;
                });
                // Only the first party member with an unsent home letter is offered each time.
                break;
            }
            // 4) faction letters
            foreach (var realm in Visited(c).Concat(tale != null ? new[] { tale.Realm } : new string[0]).Distinct())
                foreach (var f in FefRep.FactionsIn(FefRep.RealmOfCached(realm)))
                {
                    int rep = FefRep.Standing(f);
                    if (rep >= 2 && FefTale.T("lfac:" + f + ":" + c.Current) == null)
                    {
                        string ff = f;
                        opts.Add(() => { Put("lfac:" + ff + ":" + c.Current, "1"); QueueLetter(ff, "*", "Friends - " + (tale != null && !tale.Lair ? "our people in " + Place(tale.Realm) + " will help you if you ask for " + tale.LeadName + ". " : "") + "You have our thanks, and our doors are open."); return true; });
                    }
                    else if (rep <= -2 && FefTale.T("lfac:" + f + ":" + c.Current) == null)
                    {
                        string ff = f;
                        opts.Add(() => { Put("lfac:" + ff + ":" + c.Current, "1"); QueueLetter(ff, "*", "You have made an enemy of " + ff + ". We do not forget, and we do not forgive. Watch the road."); return true; });
                    }
                }
            if (opts.Count == 0) { return false; }
            // The hash includes Time.frameCount, so repeated calls do not always pick the same
            // letter.
            int pick = Mathf.Abs((c.Seed + FefHire.Day() + Time.frameCount).GetStableHashCode());
            return opts[pick % opts.Count]();
        }

        // ====================================================================
        //  THE VILLAIN'S RAIDS: while the party is busy, the enemy is on the march
        //  Each raid kind: internal name, announce phrase, and the aftermath
        //  described for the place.
        // ============================================================================
        public static readonly string[][] RaidKinds = new[]
        {
            new[] { "burned",    "burned the granary at {place}",                   "Smoke still hangs over the blackened granary." },
            new[] { "hostages",  "took hostages from {place}",                       "Doors hang open on empty houses; three families wait for news." },
            new[] { "well",      "poisoned the well at {place}",                     "The well is boarded up, and people queue at the stream with buckets." },
            new[] { "shrine",    "smashed the shrine at {place}",                    "The shrine lies in pieces, and the old ones won't meet your eyes." },
            new[] { "herds",     "drove off the herds of {place}",                   "Empty pens, broken fences, and a long winter coming." },
            new[] { "jotuns",    "came down on {place} with a Jotun warband",        "Giant footprints, a smashed palisade - and the Jotuns are still camped nearby." },
        };
        // The Jotun raid also starts the game's own Jotun army event (army_jotuns).
        public const string JotunRaid = "jotuns";
        // How many Jotun invasions have been started this game.
        public static int Invasions;

        // Below level 13 (in the party or on the server) the Jotun raid is left out;
        // from then on every raid is a Jotun raid.
        public static string[] RaidKindFor(int h, int partyLevel)
        {
            // Below level 13 the kind is one of the five non-Jotun entries, chosen with h / 7 % 5;
            // h = 100 gives 14 % 5 = 4, which is "herds". Once both the party level and
            // PlayerLevel.MaxLevel reach 13, every raid is a Jotun raid.
            if (partyLevel < 13 || PlayerLevel.MaxLevel < 13) { return RaidKinds.Where(k => k[0] != JotunRaid).ElementAt(h / 7 % (RaidKinds.Length - 1)); }
            return RaidKinds.First(k => k[0] == JotunRaid);
        }

        public static bool StartInvasion(Vector3 at)
        {
            // Fails when there is no event system or it has no "army_jotuns" event. Invasions only
            // counts starts that succeed.
            if (RandEventSystem.instance == null || !RandEventSystem.instance.HaveEvent("army_jotuns")) { return false; }
            RandEventSystem.instance.SetRandomEventByName("army_jotuns", at);
            Invasions++;
            return true;
        }
        public static string RaidAftermath(string kind, string realm)
        {
            // The text depends only on the kind; an unknown kind falls back to the first entry.
            var k = RaidKinds.FirstOrDefault(x => x[0] == kind) ?? RaidKinds[0];
            return k[2];
        }
        /// <summary>
        /// Strikes one visited place and returns true, or returns false when a raid is still
        /// waiting or there is no place to strike. Place and kind come from a hash of seed, chapter
        /// and the number of raid records, so each new raid in the same chapter can land elsewhere.
        /// A server quest is opened and its number stored so later outcomes can close it.
        /// </summary>
        public static bool Raid(RCampaign c, string realm = null)
        {
            if (c == null) { return false; }
            if (Records("raid").Any(x => x.Value.Length >= 4 && x.Value[3] == "0")) { return false; }        // one at a time
            var tale = FefTale.Current;
            // The current chapter's own place is never raided.
            var visited = Visited(c).Where(p => tale == null || p != tale.Realm).ToList();
            // A named realm replaces the visited list and skips the next filter as well.
            if (realm != null) { visited = new List<string> { realm }; }
            // Keeps only places for which FefTale.G returns null, leaving out places already
            // raided.
            visited = visited.Where(p => FefTale.G(p, "") == null || realm != null).ToList();
            if (visited.Count == 0) { return false; }
            int h = Mathf.Abs((c.Seed + c.Current + Records("raid").Count).GetStableHashCode());
            string place = visited[h % visited.Count];
            int level = 1;
            // Uses the highest party level, or 1 when the party is empty or the lookup fails.
            try { level = FefAutoDm.Party().Select(x => x.Level).DefaultIfEmpty(1).Max(); } catch { }
            string[] kind = RaidKindFor(h, level);
            string consequence = FefTale.Fill(kind[1], c, place);
            string reply = ""; try { reply = FefCampaign.ServerQuest("add", "Return - " + Place(place) + ": " + Cap(Th.Agents) + " " + consequence.Replace("{place}", Place(place)) + ". Go back and help."); } catch { }
            // The quest number is taken from the server reply; without a match "0" is stored and
            // no quest is closed later.
            var m = Regex.Match(reply ?? "", "Quest #(\\d+)");
            // realm~kind~chapterSeen~state(0 waiting,1 helped,2 lost)~questId
            Put("raid" + Free("raid", 30), place + "~" + kind[0] + "~" + c.Current + "~0~" + (m.Success ? m.Groups[1].Value : "0"));
            // mark the place as struck
            FefTale.Set(place, "tl_vm", kind[0]);
            LastRaid = Cap(Th.Agents) + " " + consequence;
            FefSceneCard.Broadcast("Grim News", Place(place), null);
            Big("Grim news on the wind: while you were away, " + Th.Agents + " " + consequence + ". " + RaidAftermath(kind[0], place));
            FefDmScenes.Journal("Raid: " + Th.Agents + " " + consequence + ".");
            return true;
        }
        /// <summary>
        /// Settles each waiting raid. Two chapters after it was seen the place is lost; before
        /// that, a living member standing in the realm starts the return scene once.
        /// </summary>
        static void WatchRaids(RCampaign c, List<FefAutoDm.Member> party)
        {
            foreach (var kv in Records("raid"))
            {
                var r = kv.Value;
                // Skips records that are too short or that are already helped or lost.
                if (r.Length < 5 || r[3] != "0") { continue; }
                string realm = r[0], kind = r[1], key = kv.Key;
                // Example: a raid seen in chapter 1 is lost once Current reaches 3.
                if (c.Current >= FefRep.I(r[2]) + 2)
                {
                    // Rewrites the record with state 2 and keeps its other fields.
                    Put(key, string.Join("~", realm, kind, r[2], "2", r[4]));
                    FefTale.Set(realm, "tl_vm", "lost");
                    // The people of a place left alone think less of the party.
                    var rr = FefRep.RealmOfCached(realm);
                    if (rr?.Npcs != null) { foreach (var x in rr.Npcs) { FefDialogue.ChangeDisp(realm, x.Name, -1); } }
                    try { if (r[4] != "0") { FefCampaign.ServerQuest("done", r[4]); } } catch { }
                    Say("Word comes from " + Place(realm) + ": nobody came. They've buried their dead and barred their doors - to everyone, you included.", null);
                    FefDmScenes.Journal(Place(realm) + " was left to fend for itself after the raid.");
                }
                else if (FefDmScenes.Active == null && party.Any(m => m.Realm == realm && !m.Dead) && FefTale.T("raidseen:" + key) == null)
                {
                    Put("raidseen:" + key, "1");
                    FefDmScenes.Run("return", () => FefDmScenes.StartReturn(realm, kind, key));
                    // A Jotun raid brings the game's Jotun army down on the party member there.
                    if (kind == JotunRaid) { StartInvasion(party.First(x => x.Realm == realm && !x.Dead).Pos); }
                }
            }
        }
        /// <summary>
        /// Marks the raid record and the realm as helped. On success every NPC there gains 1
        /// disposition and the helper is paid 20 + 10 × tier, which is 40 at tier 2. A "good" deed
        /// is recorded either way; its text starts with "came back to ", which ScheduleEcho
        /// ignores, so helping never echoes. The linked quest is closed.
        /// </summary>
        public static void RaidHelped(string key, string realm, string who, bool ok, string what)
        {
            var rec = (FefTale.T(key) ?? "").Split('~');
            // Only records with all five fields are updated; the state becomes 1.
            if (rec.Length >= 5) { Put(key, string.Join("~", rec[0], rec[1], rec[2], "1", rec[4])); }
            FefTale.Set(realm, "tl_vm", "helped");
            if (ok)
            {
                var rr = FefRep.RealmOfCached(realm);
                if (rr?.Npcs != null) { foreach (var x in rr.Npcs) { FefDialogue.ChangeDisp(realm, x.Name, 1); } }
                FefDmScenes.Coins(who, 20 + 10 * FefRealmPlus.TierOf(rr?.Level ?? 1), "The people of " + Place(realm) + " insist you take something");
            }
            FefTale.Do("good", "came back to " + Place(realm) + " after the raid and " + what, who, realm);
            try { if (rec.Length >= 5 && rec[4] != "0") { FefCampaign.ServerQuest("done", rec[4]); } } catch { }
            FefDmScenes.Journal(who + " came back to " + Place(realm) + " after the raid.");
        }
        public static string RaidsText()
        {
            // Lists every raid. State "0" reads as waiting, "1" as helped, and any other value as
            // lost.
            var all = Records("raid").Where(x => x.Value.Length >= 4).ToList();
            return all.Count == 0 ? "The villain hasn't struck anywhere else - yet." : string.Join("\n", all.Select(x => Place(x.Value[0]) + ": " +
                (RaidKinds.FirstOrDefault(k => k[0] == x.Value[1])?[1].Replace("{place}", Place(x.Value[0])) ?? x.Value[1]) + " - " + (x.Value[3] == "0" ? "waiting for you" : (x.Value[3] == "1" ? "you came back" : "lost"))));
        }

        // ====================================================================
        //  DEED ECHOES: deeds come back in later chapters
        // ====================================================================
        static readonly string[] EchoTags = new[] { "evil", "cruel", "mercy", "greed", "brave", "lawful", "chaotic" };
        /// <summary>
        /// Schedules an echo for each deed added since the last count. If the list has shrunk, the
        /// count is reset without scheduling anything.
        /// </summary>
        static void WatchDeeds(RCampaign c)
        {
            var deeds = FefTale.Deeds();
            if (s_deedSeen < 0) { s_deedSeen = deeds.Count; return; }
            if (deeds.Count <= s_deedSeen) { s_deedSeen = deeds.Count; return; }
            for (int i = s_deedSeen; i < deeds.Count; i++) { ScheduleEcho(c, deeds[i]); }
            s_deedSeen = deeds.Count;
        }
        /// <summary>
        /// Queues an "echoN" record of dueChapter~kind~who~text~realm~0 for a deed with an echo
        /// tag. The first EchoTags entry found among the deed's tags wins, so tags "mercy, brave"
        /// give mercy. Brave, lawful and chaotic deeds are dropped when their text hash is odd,
        /// outside test mode. No more than four echoes wait at once. The echo is due in the next
        /// chapter, clamped to the last.
        /// </summary>
        public static bool ScheduleEcho(RCampaign c, FefTale.Deed deed)
        {
            if (!Is(EchoesOn) || c == null || deed == null) { return false; }
            if (deed.Text.StartsWith("came back to ")) { return false; }
            var tags = (deed.Tags ?? "").Split(',').Select(x => x.Trim()).ToList();
            string kind = EchoTags.FirstOrDefault(tags.Contains);
            if (kind == null) { return false; }
            // brave, lawful and chaotic deeds echo only about half the time
            if ((kind == "brave" || kind == "lawful" || kind == "chaotic") && Mathf.Abs(deed.Text.GetStableHashCode()) % 2 == 1 && !Test) { return false; }
            if (Records("echo").Count(x => x.Value.Length >= 6 && x.Value[5] == "0") >= 4) { return false; }
            int soon = Mathf.Min(c.Chapters.Count - 1, c.Current + 1);
            Put("echo" + Free("echo", 40), soon + "~" + kind + "~" + FefTale.Clean(deed.Who).Replace("~", "-") + "~" + FefTale.Clean(deed.Text).Replace("~", "-") + "~" + deed.Realm + "~0");
            return true;
        }
        /// <summary>
        /// The first time a party member is in the current tale's realm this campaign, an echo and
        /// a faction arrival are queued 30 seconds later.
        /// </summary>
        static void WatchArrivals(RCampaign c, List<FefAutoDm.Member> party)
        {
            var tale = FefTale.Current;
            if (tale == null || s_arrived.Contains(tale.Realm) || !party.Any(m => m.Realm == tale.Realm)) { return; }
            s_arrived.Add(tale.Realm);
            string realm = tale.Realm;
            // Runs only if the same tale is still current when the delay ends.
            FefDmScenes.After(30f, () => { if (FefTale.Current == tale) { PlayEcho(realm); FactionArrival(realm); } });
        }
        /// <summary>
        /// Plays the oldest waiting echo whose due chapter has been reached, and at most one per
        /// call. It is marked played before its effects run. Inspiration and coins need the actor
        /// to be a party member, encounters are never spawned in test mode, and disposition changes
        /// apply in the given realm.
        /// </summary>
        public static string PlayEcho(string realm)
        {
            var c = C; if (c == null) { return ""; }
            var r = Records("echo").FirstOrDefault(x => x.Value.Length >= 6 && x.Value[5] == "0" && FefRep.I(x.Value[0]) <= c.Current);
            // A default KeyValuePair has a null Key, which means nothing is due.
            if (r.Key == null) { return ""; }
            var v = r.Value; Put(r.Key, string.Join("~", v[0], v[1], v[2], v[3], v[4], "1"));
            string kind = v[1], who = v[2], deed = v[3], deedRealm = Place(v[4]);
            var tale = FefTale.Current;
            bool there = FefAutoDm.FindMember(who) != null;
            string text;
            switch (kind)
            {
                case "mercy":
                    // The note carries a hint from FefDmTalk for that player.
                    text = "A child tugs at " + who + "'s sleeve with a folded note: \"From one you spared in " + deedRealm + ".\" Inside: " + (c != null ? FefDmTalk.HintText(who, FefAutoDm.FindMember(who), c) : "Be careful.") + " (Mercy comes back around - Inspiration for " + who + ".)";
                    if (there) { FefDmScenes.Inspire(who); }
                    break;
                case "cruel":
                    text = "Word of what happened in " + deedRealm + " got here before you. Doors close as you pass. Someone spits at " + who + "'s feet.";
                    // The current tale's lead and witness each lose 1 disposition, where present.
                    if (tale != null) { foreach (var n in new[] { tale.LeadName, tale.WitnessName }.Where(x => x != null)) { FefDialogue.ChangeDisp(realm, n, -1); } }
                    break;
                case "evil":
                    text = "Three hard-faced strangers have been waiting here a while. \"" + who + "? There's a price on your head since " + deedRealm + ".\" Steel comes out.";
                    if (there && !Test) { try { FefAutoDm.SpawnEncounter(who, "hard", false); } catch { } }
                    break;
                case "greed":
                    text = "Thieves heard about the coin you came into in " + deedRealm + ". They're here for it - and for you.";
                    if (there && !Test) { try { FefAutoDm.SpawnEncounter(who, "medium", false); } catch { } }
                    break;
                case "brave":
                    text = "In the tavern here they're already singing about " + who + " and " + deedRealm + ". Badly, and with extra dragons. (Inspiration for " + who + ".)";
                    if (there) { FefDmScenes.Inspire(who); }
                    if (tale != null && tale.LeadName != null) { FefDialogue.ChangeDisp(realm, tale.LeadName, 1); }
                    break;
                case "lawful":
                    text = "A captain of the watch nods at " + who + ". \"Heard how you did things in " + deedRealm + ". By the law. Here's something the law knows:\" " + (c != null ? FefDmTalk.HintText(who, FefAutoDm.FindMember(who), c) : "");
                    if (tale != null && tale.WitnessName != null) { FefDialogue.ChangeDisp(realm, tale.WitnessName, 1); }
                    break;
                // Only chaotic remains here.
                default:
                    text = "A stranger in a hood presses a pouch into " + who + "'s hand. \"For the one who broke the rules in " + deedRealm + ". We like that.\" And they're gone. (25 coins)";
                    if (there) { FefDmScenes.Coins(who, 25, "A stranger's gift: 25 coins"); }
                    break;
            }
            LastEcho = text; Say(text, null);
            FefDmScenes.Journal("Echo of a deed (" + kind + "): " + deed + " -> " + text);
            return text;
        }
        public static string EchoesText()
        {
            var all = Records("echo").Where(x => x.Value.Length >= 6).ToList();
            // Due chapters are stored zero-based and shown one-based: a stored 2 reads "waits for
            // chapter 3".
            return all.Count == 0 ? "No deeds are waiting to come back." : string.Join("\n", all.Select(x => "[" + x.Value[1] + "] " + x.Value[2] + " " + x.Value[3] + " - " + (x.Value[5] == "1" ? "came back" : "waits for chapter " + (FefRep.I(x.Value[0]) + 1))));
        }

        // ====================================================================
        //  COMPANIONS TALK
        // ====================================================================
        public static string LastBanter = "";
        /// <summary>
        /// A hash of "faction|realm" picks one NPC per faction, never index 0. With 4 NPCs a hash
        /// of 8 gives 0, which shifts to 1. Returns the first faction whose picked NPC matches, or
        /// null when the realm has fewer than two NPCs or no name is given.
        /// </summary>
        public static string AgentOf(Realm r, string npc)
        {
            if (r?.Npcs == null || r.Npcs.Count < 2 || string.IsNullOrEmpty(npc)) { return null; }
            foreach (var f in FefRep.FactionsIn(r))
            {
                int idx = Mathf.Abs((f + "|" + r.Name).GetStableHashCode()) % r.Npcs.Count;
                if (idx == 0 && r.Npcs.Count > 1) { idx = 1; }
                if (r.Npcs[idx].Name == npc) { return f; }
            }
            return null;
        }

        // A faction's job: carry word from the giver to a target in another realm.
        public class Job { public string Faction, GiverRealm, Giver, TargetRealm, Target, Quest; public int State; }
        /// <summary>
        /// Reads "fj:" plus the cleaned faction: giverRealm~giver~targetRealm~target~quest~state,
        /// with state 0 open and 1 done. Fewer than six fields means no job.
        /// </summary>
        public static Job JobOf(string faction)
        {
            string v = FefTale.T("fj:" + FefTale.Clean(faction));
            if (string.IsNullOrEmpty(v)) { return null; }
            var f = v.Split('~'); if (f.Length < 6) { return null; }
            return new Job { Faction = faction, GiverRealm = f[0], Giver = f[1], TargetRealm = f[2], Target = f[3], Quest = f[4], State = FefRep.I(f[5]) };
        }
        public static IEnumerable<Job> Jobs()
        {
            // Without a "_tale" memory there are no jobs.
            Dictionary<string, string> m; if (!FefRealmPlus.Memory.TryGetValue("_tale", out m)) { yield break; }
            // The keys are copied first with ToList. Faction is the name as stored in the key.
            foreach (var kv in m.Where(kv => kv.Key.StartsWith("fj:")).ToList()) { var j = JobOf(kv.Key.Substring(3)); if (j != null) { yield return j; } }
        }
        public static void Send(params string[] parts)
        {
            // Cleans each part and joins them with '|' after a "w2" tag.
            FefTale.Send("w2|" + string.Join("|", parts.Select(p => FefTale.Clean(p))));
        }
        // Journal lines: "fjob|giverRealm|giver|faction|targetRealm|target|who" records the job and a
        // server quest; "fdone|faction|who" pays up when the word is carried;
        // "fsab|from|target|who|told|realm" settles a sabotage.
        public static void ServerLine(string[] f)
        {
            // Missing fields read as "", so short lines do not throw.
            string A(int i) { return f.Length > i ? f[i] : ""; }
            string op = A(0);
            if (op == "fjob")
            {
                // An open job for the faction blocks a new one; a finished one can be replaced.
                string fac = A(3); if (JobOf(fac) != null && JobOf(fac).State == 0) { return; }
                string reply = ""; try { reply = FefCampaign.ServerQuest("add", "Faction - " + fac + ": carry word to " + A(5) + " in " + Place(A(4)) + "."); } catch { }
                var m = Regex.Match(reply ?? "", "Quest #(\\d+)");
                // The new job starts with state 0 and quest 0 when the server reply holds no
                // number.
                Put("fj:" + FefTale.Clean(fac), string.Join("~", A(1), A(2), A(4), A(5), m.Success ? m.Groups[1].Value : "0", "0"));
                LastFaction = A(6) + " took a job for " + fac;
                FefDmScenes.Journal(A(6) + " agreed to carry word for " + fac + " to " + A(5) + " in " + Place(A(4)) + ".");
            }
            else if (op == "fdone")
            {
                // Only an open job can be completed; a second "fdone" is ignored.
                var j = JobOf(A(1)); if (j == null || j.State != 0) { return; }
                Put("fj:" + FefTale.Clean(j.Faction), string.Join("~", j.GiverRealm, j.Giver, j.TargetRealm, j.Target, j.Quest, "1"));
                // Raises standing with the faction by 1.
                FefRep.Send("fac|" + FefRep.Clean(j.Faction) + "|1");
                try { if (j.Quest != "0") { FefCampaign.ServerQuest("done", j.Quest); } } catch { }
                var rr = FefRep.RealmOfCached(j.GiverRealm);
                // Pays 25 + 10 × the giver realm's tier, which is 35 at tier 1, to the player
                // named in the line.
                int pay = 25 + 10 * FefRealmPlus.TierOf(rr?.Level ?? 1);
                FefDmScenes.Coins(A(2), pay, j.Faction + " pays: " + pay + " coins");
                // Recording a lawful deed can itself schedule a lawful echo through WatchDeeds.
                FefTale.Do("lawful", "kept faith with " + j.Faction + " and carried their word to " + Place(j.TargetRealm), A(2), j.TargetRealm);
                LastFaction = A(2) + " finished a job for " + j.Faction;
            }
            else if (op == "fsab")
            {
                string from = A(1), target = A(2), who = A(3); bool told = A(4) == "1";
                // Without detection the patron gains 1 and the target loses 1, and a chaotic deed
                // is recorded. When caught, the target loses 1 and "noto|1" is sent.
                if (told) { FefRep.Send("fac|" + FefRep.Clean(from) + "|1"); FefRep.Send("fac|" + FefRep.Clean(target) + "|-1"); FefTale.Do("chaotic", "sabotaged " + target + " for " + from, who, A(5)); }
                else { FefRep.Send("fac|" + FefRep.Clean(target) + "|-1"); FefRep.Send("noto|1"); }
                LastFaction = who + (told ? " sabotaged " : " was caught sabotaging ") + target;
            }
        }

        // Someone catches the party up: a runner with news from a friendly faction
        // (a hint) or a price on their heads (an encounter).
        static void FactionArrival(string realm)
        {
            // At most one runner per chapter. The flag is set only when a friend or foe exists, so
            // a later arrival in the same chapter can still bring one.
            var c = C; if (c == null || FefTale.T("facarr:" + c.Current) != null) { return; }
            // Factions of every visited realm plus this one, without duplicates.
            var fs = Visited(c).Concat(new[] { realm }).Distinct().SelectMany(p => FefRep.FactionsIn(FefRep.RealmOfCached(p))).Distinct().ToList();
            string friend = fs.FirstOrDefault(f => FefRep.Standing(f) >= 2);
            string foe = fs.FirstOrDefault(f => FefRep.Standing(f) <= -2);
            if (friend == null && foe == null) { return; }
            Put("facarr:" + c.Current, "1");
            // The hint or encounter goes to the first party member, or to nobody when the party is
            // empty.
            string target = FefDmScenes.Party().FirstOrDefault()?.Name ?? "";
            // A friendly faction comes first; a foe's bounty is used only when there is no friend.
            if (friend != null)
            {
                LastFaction = "a runner from " + friend;
                Say("A runner wearing the colours of " + friend + " catches up with you, out of breath: \"Our friends asked us to look out for you. " + FefDmTalk.HintText(target, FefAutoDm.FindMember(target), c) + "\"", null);
            }
            else
            {
                LastFaction = foe + " put a price on the party";
                Say(foe + " has put a price on your heads. The people here have heard - and some of them could use the money.", null);
                if (!Test && target.Length > 0) { try { FefAutoDm.SpawnEncounter(target, "easy", false); } catch { } }
            }
        }

        public static string LastBond = ""; public static string LastFaction = "";
        /// <summary>
        /// Lines by class, matched in Banter by a key appearing anywhere in the lowercased class
        /// name. {owner}, {agents} and {vfirst} are filled in when spoken.
        /// </summary>
        static readonly Dictionary<string, string[]> ClassQuips = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "fighter",   new[] { "Keep your shield up, {owner}. I'm not carrying you home again.", "Good ground for a fight, this. Remember it.", "My blade needs an edge. Remind me at the next forge." } },
            { "wizard",    new[] { "Fascinating. The ley lines here are all wrong.", "Has anyone seen my spare quill? No? Wonderful.", "I've read about {agents}. The books did not end well." } },
            { "rogue",     new[] { "Anyone else notice that merchant's purse? No? Just me, then.", "Never sit with your back to a door, {owner}. Trust me.", "I could open that lock. Not saying I will. Saying I could." } },
            { "cleric",    new[] { "I'll pray for us. All of us. Especially you, {owner}.", "The gods are quiet here. I don't like it.", "Bind your wounds properly tonight. I'm not doing it twice." } },
            { "ranger",    new[] { "Tracks. Fresh ones. We're not alone out here.", "Wind's changing. Rain by nightfall.", "Something's been following us since the ford. Don't look." } },
            { "barbarian", new[] { "When do we get to hit something?", "Too much talking. Not enough hitting.", "I am hungry. And angry. Mostly hungry." } },
            { "bard",      new[] { "I'm writing a song about this trip. So far it rhymes 'mud' with 'blood'.", "Someone do something heroic. I need a second verse.", "{owner}, hold still - I'm working out how to describe your nose." } },
            { "paladin",   new[] { "Whatever comes, we face it with honour.", "I swore an oath, {owner}. I'll see this through.", "There is evil ahead. I can feel it like a cold draught." } },
            { "druid",     new[] { "The trees are uneasy. Listen.", "Don't step on that. It's older than your grandmother.", "The birds stopped singing a mile back." } },
            { "monk",      new[] { "Breathe, {owner}. The road is long.", "Stillness is also a kind of speed.", "I fasted this morning. I regret nothing. I regret a little." } },
            { "sorcerer",  new[] { "My fingers are tingling. Something's coming.", "I didn't ask for this power, you know. It just showed up.", "If my hair starts floating, run." } },
            { "warlock",   new[] { "My patron is... interested in where we're going. That's never good.", "Don't ask what I gave up for this. Seriously. Don't.", "{vfirst}? My patron laughed when I said that name. I didn't like the laugh." } },
        };
        /// <summary>
        /// Two-speaker lines where " / " separates turns. {a} and {b} become the speaker and
        /// another hireling.
        /// </summary>
        static readonly string[] Pairs = new[]
        {
            "{a}: \"Do you ever think about going home?\" / {b}: \"Every night. And every morning I keep walking.\"",
            "{a}: \"You snore, you know.\" / {b}: \"I do not.\" / {a}: \"Like a bear with a cold.\"",
            "{a}: \"If this goes wrong, I want you to know - you owe me four coins.\" / {b}: \"Noted.\"",
            "{a}: \"What do you think {vfirst} wants, really?\" / {b}: \"What everyone wants. To be right. That's the dangerous part.\"",
            "{a}: \"I don't trust {agents}.\" / {b}: \"Nobody trusts {agents}. That's rather the point of them.\"",
            "{a}: \"Best meal you ever had?\" / {b}: \"The next one. Always the next one.\"",
        };
        /// <summary>
        /// Remarks about the owner's current realm, filled through {place}.
        /// </summary>
        static readonly string[] Places = new[]
        {
            "{place}. I've heard of it. Nothing good.",
            "I had a cousin in {place}. Had.",
            "Smell that? That's {place}. Smoke and trouble.",
        };
        /// <summary>
        /// Picks one living, loaded hireling as speaker and gathers candidate lines: a class quip,
        /// a reaction to the latest deed, a campaign remark, the owner's realm, the owner's fear,
        /// and a pair dialogue. Speaker and line both come from one frame-based hash. Returns ""
        /// when there are no hirelings.
        /// </summary>
        public static string Banter()
        {
            var hires = new List<FefHireling>();
            try { hires = FefHire.Loaded().Where(o => o != null && o.Hum != null && !o.Hum.IsDead()).ToList(); } catch { }
            if (hires.Count == 0) { return ""; }
            var c = C;
            // c may be null, and then only its seed drops out of the hash.
            int h = Mathf.Abs((Time.frameCount + "" + c?.Seed).GetStableHashCode());
            var speaker = hires[h % hires.Count];
            string owner = speaker.OwnerName.Length > 0 ? speaker.OwnerName : "friend";
            // Candidates: class flavour, comment on the last deed, the campaign, a pair of friends.
            var opts = new List<Func<string>>();
            // Class flavour - only some classes have anything said about them.
            var cls = (speaker.Class ?? "").ToLowerInvariant();
            // Matches a key inside the class name, so "battle cleric" finds "cleric".
            var quip = ClassQuips.FirstOrDefault(kv => cls.Contains(kv.Key));
            // quip.Value is null when nothing matched, because FirstOrDefault returned a default
            // pair.
            if (quip.Value != null) { opts.Add(() => quip.Value[(h / 3) % quip.Value.Length]); }
            var deeds = FefTale.Deeds();
            if (deeds.Count > 0)
            {
                var d = deeds[deeds.Count - 1];
                // Tags are checked in order mercy/good, cruel/evil, greed, brave, lawful. The
                // actor is named unless empty or the speaker, who says "we".
                opts.Add(() => { string t = d.Tags ?? ""; string line = t.Contains("mercy") || t.Contains("good") ? "It was the right thing." : t.Contains("cruel") || t.Contains("evil") ? "I didn't sign on for that, " + owner + "." : t.Contains("greed") ? "Did we really need the coin that badly?" : t.Contains("brave") ? "Mad. Completely mad. I loved it." : t.Contains("lawful") ? "By the book. I respect that." : "You do like to keep things interesting."; return "I keep thinking about when " + (d.Who.Length > 0 && !d.Who.Equals(speaker.Name, StringComparison.OrdinalIgnoreCase) ? d.Who : "we") + " " + d.Text + ". " + line; });
            }
            if (c != null)
            {
                opts.Add(() => FefTale.Fill((new[] { "{agents}... my grandmother told stories about them. I thought they were just stories.", "What kind of person becomes {villain}? Don't answer that.", "When this is over, I want to look {vfirst} in the eye. Just once." })[(h / 5) % 3], c));
                var party = FefDmScenes.Party();
                var mine = party.FirstOrDefault(m => m.Name == speaker.OwnerName);
                // Only when the owner is in the party and has a known realm.
                if (mine?.Realm != null) { opts.Add(() => FefTale.Fill(Places[(h / 7) % Places.Length], c, mine.Realm)); }
                // The owner's fear, from their backstory.
                string fear = ""; try { fear = FefDmPersona.Backstory(speaker.OwnerName, "fear"); } catch { }
                if (fear.Length > 0) { opts.Add(() => owner + ", you've gone quiet. Thinking about " + fear.ToLowerInvariant() + " again? ...Me too, sometimes. Not that. My own thing."); }
            }
            if (hires.Count >= 2)
            {
                // The partner is the first other living hireling.
                var other = hires.First(x => x != speaker);
                string pair = FefTale.Fill(Pairs[(h / 11) % Pairs.Length], c).Replace("{a}", speaker.Name).Replace("{b}", other.Name);
                opts.Add(() => pair);
            }
            if (opts.Count == 0) { return ""; }
            // Placeholders are filled after the pick, with {owner} last, which falls back to
            // "friend".
            string text = FefTale.Fill(opts[(h / 13) % opts.Count](), c).Replace("{owner}", owner);
            LastBanter = speaker.Name + ": " + text;
            // A conversation "A: line / B: line" is spoken line by line.
            if (text.Contains(" / "))
            {
                foreach (var part in text.Split(new[] { " / " }, StringSplitOptions.None))
                {
                    // Takes the name up to the first colon and the rest as the line, so {a}: "Hi"
                    // speaks "Hi" as {a} once the quotes are trimmed.
                    var m = Regex.Match(part, @"^([^:]+): (.+)$");
                    if (m.Success) { FefAutoDm.Npc(m.Groups[1].Value, m.Groups[2].Value.Trim('"')); }
                }
            }
            else { FefAutoDm.Npc(speaker.Name, text); }
            return text;
        }

        // ====================================================================
        //  BONDS: two characters' pasts, decided by the DM, replayed to everyone
        // ====================================================================
        public static string Key(string a, string b)
        {
            // Names are cleaned, sorted case-insensitively and lowercased, so argument order does
            // not matter: ("Bo", "al") and ("al", "Bo") both give "bond:al+bo".
            string[] p = new[] { FefTale.Clean(a ?? ""), FefTale.Clean(b ?? "") }.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
            return "bond:" + p[0].ToLowerInvariant() + "+" + p[1].ToLowerInvariant();
        }
        /// <summary>
        /// The bond kind is the first field, or "" when the pair has no bond.
        /// </summary>
        public static string Bond(string a, string b) { string[] r = (FefTale.T(Key(a, b)) ?? "").Split('~'); return r[0]; }
        /// <summary>
        /// A "debt" becomes "debt:" plus the second name lowercased, which is the one who owes in
        /// OnRevive. The value is kind~a~b.
        /// </summary>
        public static void SetBond(string a, string b, string kind) { if (kind == "debt") { kind = "debt:" + FefTale.Clean(b).ToLowerInvariant(); } Put(Key(a, b), kind + "~" + FefTale.Clean(a).Replace("~", "-") + "~" + FefTale.Clean(b).Replace("~", "-")); LastBond = a + " & " + b + ": " + kind; }
        /// <summary>
        /// Changes the kind but keeps the stored display names, falling back to the cleaned
        /// arguments. LastBond is left unchanged.
        /// </summary>
        static void Rebond(string a, string b, string kind) { var r = (FefTale.T(Key(a, b)) ?? "").Split('~'); Put(Key(a, b), kind + "~" + (r.Length >= 3 ? r[1] + "~" + r[2] : FefTale.Clean(a) + "~" + FefTale.Clean(b))); }
        public static string BondWord(string kind)
        {
            kind = kind ?? "";
            // Any kind starting with "debt" reads the same, whoever owes.
            if (kind.StartsWith("debt")) { return "bound by a debt"; }
            switch (kind)
            {
                case "friends": return "old friends";
                case "kin": return "kin";
                case "rivals": return "rivals";
                case "strangers": return "strangers until now";
                default: return kind;
            }
        }
        /// <summary>
        /// Display names come from the stored value, or from the key halves when the value is
        /// short. Only keys holding one '+' are listed. Rivals get their score as saverA-saverB.
        /// </summary>
        public static List<string> BondsList()
        {
            var r = new List<string>();
            Dictionary<string, string> m; if (!FefRealmPlus.Memory.TryGetValue("_tale", out m)) { return r; }
            foreach (var kv in m.Where(kv => kv.Key.StartsWith("bond:")))
            {
                var pair = kv.Key.Substring(5).Split('+'); var f = kv.Value.Split('~');
                string kind = f[0];
                string a = f.Length >= 3 ? f[1] : pair[0], b = f.Length >= 3 ? f[2] : (pair.Length > 1 ? pair[1] : "");
                if (pair.Length == 2) { r.Add(a + " & " + b + ": " + BondWord(kind) + (kind == "rivals" ? " (" + dat(kv.Key.Substring(5), a) + "-" + dat(kv.Key.Substring(5), b) + ")" : "")); }
            }
            return r;
        }
        /// <summary>
        /// The number of saves one rival has counted against the other, stored under "rival:" pair
        /// ":" name.
        /// </summary>
        static string dat(string pair, string n) { return FefTale.TI("rival:" + pair + ":" + n.ToLowerInvariant()).ToString(CultureInfo.InvariantCulture); }

        /// <summary>
        /// Scans new server journal lines for revive entries. From "[t] REVIVE|Saver|Saved" the
        /// text after "] " splits into REVIVE, saver, saved.
        /// </summary>
        static void WatchJournal()
        {
            List<string> lines;
            // If the journal cannot be read, the position stays put and the lines are retried next
            // tick.
            try { lines = FefCampaign.ServerLines(); } catch { return; }
            // The first read only sets the baseline.
            if (s_journalAt < 0) { s_journalAt = lines.Count; return; }
            for (int i = s_journalAt; i < lines.Count; i++)
            {
                var ln = lines[i]; int at = ln.IndexOf("] REVIVE|", StringComparison.Ordinal);
                if (at < 0) { continue; } var f = ln.Substring(at + 2).Split('|');
                if (f.Length >= 3) { OnRevive(f[1], f[2]); }
            }
            s_journalAt = lines.Count;
        }
        /// <summary>
        /// Answers a revive by the pair's bond: friends or kin earn the saver Inspiration, a rival
        /// gains a point, a debt is paid off only when the debtor is the saver and then turns to
        /// friendship, and any other kind becomes friends. Returns "" when the pair has no bond.
        /// </summary>
        public static string OnRevive(string saver, string saved)
        {
            string bond = Bond(saver, saved);
            if (bond.Length == 0) { return ""; }
            string text;
            string key = Key(saver, saved);
            if (bond == "friends" || bond == "kin")
            {
                text = "Of course it was " + saver + " who got to " + saved + " first. It was always going to be. (Inspiration for " + saver + ")";
                FefDmScenes.Inspire(saver);
            }
            else if (bond == "rivals")
            {
                // Same key layout that dat reads.
                string k = "rival:" + key.Substring(5) + ":" + FefTale.Clean(saver).ToLowerInvariant();
                Put(k, (FefTale.TI(k) + 1).ToString(CultureInfo.InvariantCulture));
                text = saver + " saves " + saved + " - and will never, ever let them forget it. (Rivals: a point to " + saver + ".)";
            }
            else if (bond.StartsWith("debt:"))
            {
                if (bond.Substring(5).Equals(FefTale.Clean(saver), StringComparison.OrdinalIgnoreCase))
                {
                    Rebond(saver, saved, "friends");
                    text = "The debt is paid. " + saver + " owed " + saved + " a life - and now they're square. Friends, after this. (Inspiration for " + saver + ")";
                    FefDmScenes.Inspire(saver);
                }
                else { text = saver + " saves " + saved + " again. The debt grows. One day it will be called in."; }
            }
            else
            {
                Rebond(saver, saved, "friends");
                text = saver + " and " + saved + " were strangers. Not any more.";
            }
            LastBond = text;
            Say(text, null);
            return text;
        }

        /// <summary>
        /// Sums up the world for the AI DM: bonds, raids still waiting, echoes still waiting, open
        /// faction jobs, the spy, and the last dream and letter. Empty when there is nothing to
        /// say.
        /// </summary>
        public static string StateForAi()
        {
            var sb = new StringBuilder();
            var bonds = BondsList();
            if (bonds.Count > 0) { sb.AppendLine("Bonds between the characters: " + string.Join("; ", bonds) + "."); }
            var raids = Records("raid").Where(x => x.Value.Length >= 4 && x.Value[3] == "0").ToList();
            if (raids.Count > 0) { sb.AppendLine("The villain raided (the party hasn't gone back yet): " + string.Join(", ", raids.Select(x => Place(x.Value[0]))) + "."); }
            var echoes = Records("echo").Where(x => x.Value.Length >= 6 && x.Value[5] == "0").ToList();
            if (echoes.Count > 0) { sb.AppendLine("Deeds that will come back later: " + string.Join("; ", echoes.Select(x => x.Value[2] + " " + x.Value[3] + " (" + x.Value[1] + ")")) + "."); }
            var jobs = Jobs().Where(j => j.State == 0).ToList();
            if (jobs.Count > 0) { sb.AppendLine("Faction jobs in hand: " + string.Join("; ", jobs.Select(j => j.Faction + ": carry word to " + j.Target + " in " + Place(j.TargetRealm))) + "."); }
            string spy = FefTale.T("spy");
            if (!string.IsNullOrEmpty(spy)) { sb.AppendLine("The party has a spy among the enemy: " + spy + "."); }
            if (LastDream.Length > 0) { sb.AppendLine("Last dream: " + LastDream); }
            if (LastLetter.Length > 0) { sb.AppendLine("Last letter: " + LastLetter); }
            return sb.ToString().TrimEnd();
        }
        /// <summary>
        /// Registers chat commands. Listings run locally; dream and raid are marked for the DM and
        /// are passed to the server through ServerLocal.
        /// </summary>
        public static void Commands()
        {
            // With no local player the name is "", which lists every letter.
            FefAdmin.Add("letters", "The letters ravens have brought the party.", false).Local = a => FefAdmin.Out(LettersText(Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : ""));
            FefAdmin.Add("dreams", "Your character's dreams.", false).Local = a => FefAdmin.Out(DreamsText(Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : ""));
            FefAdmin.Add("bonds", "How the party's characters know each other.", false).Local = a => { var b = BondsList(); FefAdmin.Out(b.Count == 0 ? "No bonds yet - ask the DM \"how do we know each other?\"." : string.Join("\n", b)); };
            FefAdmin.Add("raids", "The places the villain struck while you were away.", false).Local = a => FefAdmin.Out(RaidsText());
            FefAdmin.Add("echoes", "DM: the deeds that will come back in later chapters.", true).Local = a => FefAdmin.Out(EchoesText());
            var dr = FefAdmin.With(FefAdmin.Add("dream", "DM: a player dreams now (fef dream [player]).", true), FefArg.Text, "player", false);
            dr.Local = a => FefAdmin.ServerLocal(dr, a);
            // Arguments are joined into one name. With none, Dream picks the dreamer by day.
            dr.Server = a => { string t = Dream(a.Length > 0 ? string.Join(" ", a) : null); return t.Length > 0 ? "Dreamt: " + t : "Nobody to dream (or no tale running)."; };
            var rd = FefAdmin.Add("raid", "DM: the villain strikes a place the party has visited, now.", true);
            rd.Local = a => FefAdmin.ServerLocal(rd, a);
            // Raid returns false while a raid is waiting or when no visited place can be struck.
            rd.Server = a => Raid(C) ? LastRaid : "No raid (one is already waiting, or there's nowhere visited to strike).";
        }
        /// <summary>
        /// Text of the last raid announced, used as the raid command's reply.
        /// </summary>
        public static string LastRaid = "";
        /// <summary>
        /// Text of the last echo that played.
        /// </summary>
        public static string LastEcho = "";
    }
}
