/*
 * Registers the admin verbs for the campaign traitor, the legacy and the stronghold, and keeps the
 * legacy itself. Each finished campaign is stored as one tilde-separated entry in a realm memory
 * map, under keys c1, c2 and so on. OnCampaignDone writes an entry, Past reads them all back in
 * key-number order, and the field accessors, Line, Inscription and Text turn them into bard lines
 * and memorial text. Entries with fewer fields still read, because each accessor past the third
 * field falls back to an empty or default value.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FairyRace
{
    // v1.36.0: the campaign's traitor - clues to find, a name to accuse - and what a finished
    // campaign leaves behind for the next one started on this world.
    // Readable: `fef mystery`

    // Admin verbs for the traitor, the campaign legacy and the stronghold.
    public static class FefV136Mystery
    {
        public static void Commands()
        {
            FefAdmin.Add("mystery", "The campaign's traitor: the clues you've found so far.", false).Local
                = args => FefAdmin.Out(FefMystery.Text());
            FefAdmin.Add("clue", "Search this campaign place for a clue about the traitor (Investigation, once per place).", false).Local
                = args => FefAdmin.Out(FefMystery.Clue(Player.m_localPlayer));
            // All arguments are joined with spaces, so a multi-word name reaches Accuse whole.
            FefAdmin.With(FefAdmin.Add("accuse", "Name the campaign's traitor: fef accuse <name>.", false), FefArg.Text, "name", true).Local
                = args => FefAdmin.Out(FefMystery.Accuse(Player.m_localPlayer, string.Join(" ", args)));
            FefAdmin.Add("campaign legacy", "Campaigns finished on this world, remembered by the ones that come after.", false).Local
                = args => FefAdmin.Out(FefLegacy.Text());
            FefAdmin.Add("stronghold", "Your stronghold and its treasury.", false).Local
                = args => FefAdmin.Out(FefStronghold.Text());
            FefAdmin.Add("stronghold claim", "Claim the cleared castle, keep or fort you're standing in as the party's stronghold.", false).Local
                = args => FefAdmin.Out(FefStronghold.Claim(Player.m_localPlayer));
            // Only the first argument is passed on; with none, Upgrade receives an empty string.
            FefAdmin.With(FefAdmin.Add("stronghold upgrade", "Improve your stronghold (in person): walls, steward, hall or shrine, up to 3 each.", false), FefArg.Text, "walls|steward|hall|shrine", false).Local
                = args => FefAdmin.Out(FefStrongholdPlus.Upgrade(Player.m_localPlayer, args.Length > 0 ? args[0] : ""));
            FefV171Story.Commands();
            FefAdmin.Add("stronghold collect", "Take the coins from your stronghold's treasury (in person).", false).Local
                = args => FefAdmin.Out(FefStronghold.Collect(Player.m_localPlayer));
        }
    }

    // What survives a finished campaign, for the next campaign started on this world - a
    // little memory, a little memorial.
    public static class FefLegacy
    {
        /// <summary>
        /// The name of the memory map that holds one entry per finished campaign.
        /// </summary>
        public const string Key = "_legacy";
        // Campaigns seeded "selftest" are not remembered unless this is set.
        public static bool TestAllow;

        public static void OnCampaignDone(RCampaign c)
        {
            if (c == null) return;
            // A null seed counts as empty here, so it never matches "selftest".
            if ((c.Seed ?? "").StartsWith("selftest") && !TestAllow) return;
            var mem = FefRealmPlus.Mem(Key);
            // Finds the first unused slot: with c1 and c2 stored, i stops at 3 and the entry goes
            // to c3.
            int i = 1;
            while (mem.ContainsKey("c" + i)) i++;
            // What happened on the way - recorded at the time, when it still meant something.
            bool spared = FefStory.Choices().Any(x => !string.IsNullOrEmpty(c.Villain)
                && x.IndexOf("spared " + c.Villain.Split(' ')[0], StringComparison.OrdinalIgnoreCase) >= 0);
            // Who was standing - on the local host the connected peers, always this one.
            var who = new List<string>();
            // Peers without a name are skipped, and a failing peer lookup is swallowed so the
            // entry is still written.
            try { if (ZNet.instance != null) who.AddRange(ZNet.instance.GetPeers().Where(x => x != null && !string.IsNullOrEmpty(x.m_playerName)).Select(x => x.m_playerName)); }
            catch { }
            // Cleans free text and turns '~' into '-', because '~' separates the fields and a
            // stray one would shift every later field.
            string C(string l) { return FefRep.Clean(l).Replace("~", "-"); }
            if (Player.m_localPlayer != null) who.Add(Player.m_localPlayer.GetPlayerName());
            // The rival field is "allied" alone when allied. Otherwise, if any match was won or
            // lost or a relation is set, it is the relation (or "rivals") plus the score, e.g.
            // "rivals 2-1". With neither, it is empty, which Line and Inscription read as no
            // rivals.
            string rivl = FefRival.Relation == "allied" ? "allied"
                : (FefRival.Won + FefRival.Lost != 0 || FefRival.Relation != "" ? (FefRival.Relation == "" ? "rivals" : FefRival.Relation) + " " + FefRival.Won + "-" + FefRival.Lost : "");
            // The traitor field is "unmasked:" or "fled:" followed by the culprit's name, or empty
            // when neither flag is set.
            var cul = FefMystery.Solved ? "unmasked:" + ((RNpc)FefMystery.Culprit(c)?.Item1 ?? null)?.Name
                : FefMystery.Fled ? "fled:" + ((RNpc)FefMystery.Culprit(c)?.Item1 ?? null)?.Name : "";
            // The lair is the realm of the last chapter, or empty for a campaign with no chapters.
            string lair = c.Chapters.Count > 0 ? c.Chapters.Last().Realm : "";
            // Field order: 0 name, 1 villain, 2 spared/fell, 3 seed, 4 hub key, 5 hub name, 6 lair
            // key, 7 lair name, 8 heroes, 9 rival, 10 traitor, 11 day, 12 rival faction name; the
            // accessors below depend on these positions.
            FefRealmPlus.SetFlag(Key, "c" + i, C(c.Name) + "~" + C(c.Villain ?? "") + "~" + (spared ? "spared" : "fell")
                + "~" + (c.Seed ?? "") + "~" + (c.Hub ?? "") + "~" + C(FefRealmPlus.RealmName(c.Hub))
                + "~" + lair + "~" + C(FefRealmPlus.RealmName(lair))
                + "~" + C(string.Join(" and ", who.Distinct()))
                + "~" + C(rivl) + "~" + C(cul) + "~" + FefRealmPlus.Day.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + "~" + C(FefRival.FactionName(c)));
        }

        // One remembered campaign per entry, in the order they finished, tolerant of entries
        // written before something was recorded.
        public static List<string[]> Past()
        {
            Dictionary<string, string> mem;
            if (!FefRealmPlus.Memory.TryGetValue(Key, out mem)) return new List<string[]>();
            // Sorts by the number after 'c', so c10 follows c9 rather than c1. Entries with fewer
            // than three fields are dropped, which lets Line and Inscription read f[0] to f[2]
            // directly.
            return mem.OrderBy(kv => FefRep.I(kv.Key.Substring(1))).Select(kv => kv.Value.Split('~')).Where(f => f.Length >= 3).ToList();
        }
        /// <summary>
        /// Each accessor returns empty when the entry predates that field.
        /// </summary>
        public static string Seed(string[] f) { return f.Length > 3 ? f[3] : ""; }
        public static string HubKey(string[] f) { return f.Length > 4 ? f[4] : ""; }
        public static string HubName(string[] f) { return f.Length > 5 ? f[5] : ""; }
        public static string LairKey(string[] f) { return f.Length > 6 ? f[6] : ""; }
        public static string LairName(string[] f) { return f.Length > 7 ? f[7] : ""; }
        public static string Heroes(string[] f) { return f.Length > 8 && f[8].Length > 0 ? f[8] : ""; }
        public static string Rival(string[] f) { return f.Length > 9 ? f[9] : ""; }
        public static string Traitor(string[] f) { return f.Length > 10 ? f[10] : ""; }
        /// <summary>
        /// Entries without a faction name read as "the rivals".
        /// </summary>
        public static string RivalName(string[] f) { return f.Length > 12 ? f[12] : "the rivals"; }
        public static List<string[]> Others()
        {
            var c = FefRealmPlus.Campaign;
            // Leaves out entries whose seed matches the current campaign; with no campaign
            // running, every entry is returned.
            return Past().Where(f => c == null || Seed(f) != (c.Seed ?? "")).ToList();
        }
        public static bool Same(string key, string name)
        {
            // True only for a known realm key whose current name, cleaned the way OnCampaignDone
            // cleaned it, still equals the stored name.
            return !string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(name) && FefRealm.Records.Any(r => r.Key == key)
                && FefRep.Clean(FefRealmPlus.RealmName(key)).Replace("~", "-") == name;
        }

        // An old campaign, some of the time - nothing more than a bard's line.
        public static string Line(System.Random rng)
        {
            var past = Past();
            var cur = FefRealmPlus.Campaign;
            // Returns nothing five times in six, or when no campaign has been finished.
            if (past.Count == 0 || rng.Next(6) != 0) return null;
            var f = past[rng.Next(past.Count)];
            // An entry from the campaign now being played is not sung about.
            if (cur != null && cur.Seed == (f.Length > 3 ? f[3] : null)) return null;
            string heroes = Heroes(f);
            string lt = Traitor(f), lr = Rival(f);
            // Cases 0 to 2 fall through to the closing spared/fell line when their field is empty;
            // case 3 always gets that line.
            switch (rng.Next(4))
            {
                case 0:
                    if (heroes.Length > 0) return "You've the look of " + heroes + ". They faced " + f[1] + ", you know. " + f[0] + ".";
                    break;
                case 1:
                    // Substring(9) drops the "unmasked:" prefix and Substring(5) below drops
                    // "fled:".
                    if (lt.StartsWith("unmasked:")) return "When " + f[1] + " was abroad they caught a traitor - " + lt.Substring(9) + ". Hanged, some say. Others say worse.";
                    if (lt.StartsWith("fled:")) return lt.Substring(5) + " sold out the heroes who faced " + f[1] + " and was never caught. Watch who you trust.";
                    break;
                case 2:
                    if (lr.StartsWith("allied")) return "The heroes who faced " + f[1] + " rode with " + RivalName(f) + " in the end. Rivals turned friends - that's a song.";
                    if (lr.Length > 0) return RivalName(f) + "? They raced the heroes who faced " + f[1] + " the whole way. Never forgave them.";
                    break;
            }
            return f[2] == "spared" ? "They say " + f[1] + " still lives, years after " + f[0] + ". Some say their heir is gathering swords."
                : "My grandmother sang of the heroes who ended " + f[1] + ". " + f[0] + ", the song was called.";
        }

        // An inscription made of what the campaign left behind.
        public static string Inscription(string[] f)
        {
            // Example: name "The Long Night", villain "Morvane" fallen, heroes "Ana", rival
            // "rivals 2-1", day 40 gives "The Long Night. Morvane fell. Remembered: Ana. the
            // rivals: rivals 2-1. (day 40)" when no faction name was stored.
            string s = f[0] + ". " + (f[2] == "spared" ? f[1] + " was spared." : f[1] + " fell.");
            if (Heroes(f).Length > 0) s += " Remembered: " + Heroes(f) + ".";
            if (Traitor(f).StartsWith("unmasked:")) s += " The traitor " + Traitor(f).Substring(9) + " was unmasked.";
            else if (Traitor(f).StartsWith("fled:")) s += " The traitor " + Traitor(f).Substring(5) + " escaped.";
            if (Rival(f).Length > 0) s += " " + RivalName(f) + ": " + (Rival(f) == "allied" ? "allies at the end." : Rival(f) + ".");
            // The day is added only when the entry recorded one.
            if (f.Length > 11 && f[11].Length > 0) s += " (day " + f[11] + ")";
            return s;
        }

        public static string Text()
        {
            var past = Past();
            // Nothing stored yet, or every entry was dropped by Past.
            if (past.Count == 0) return "No campaign has been finished on this world yet.";
            return "Campaigns of old:\n" + string.Join("\n", past.Select(f => "  " + Inscription(f)));
        }
    }
}
