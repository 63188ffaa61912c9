/*
 * Creates a rival party for the running campaign and keeps its score against the players. The
 * party's name, leader and members come from the campaign seed through stable hashes, so the same
 * seed always yields the same rivals. Its flags (won, lost, relation, last, helped, fights_won)
 * live in realm memory under the rival key and are stamped with the seed, so flags from another
 * campaign read as null. OnChapterDone may mark a realm "ahead", and OnArrive turns that into
 * "met". Do then settles help, race or ally, or hands a fight to FefRivalFight, which ends in
 * FightOver; Greeting and Line pick text from the relation and the score.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    // ---- A rival adventuring party that follows the campaign. Its name, leader and members are
    // drawn from the campaign seed; its score and relation to the players are kept in the realm
    // memory under the "_rival" key.

    public static class FefRival
    {
        public const string Key = "_rival";
        public static bool TestAlways;           // always send the rivals ahead (testing)
        static string s_claimed;                 // the campaign seed this peer has already claimed the rival memory for
        public static string Last = "";          // the last thing that happened with the rivals

        /// <summary>
        /// Eight adjectives and eight nouns give 64 possible party names; reordering or adding
        /// entries changes the rivals of every existing seed.
        /// </summary>
        static readonly string[] Adj = { "Crimson", "Iron", "Silver", "Black", "Golden", "Grey", "Wandering", "Laughing" };
        static readonly string[] Noun = { "Oars", "Wolves", "Lanterns", "Ravens", "Shields", "Hounds", "Blades", "Stags" };
        static readonly string[] Leaders = { "Hakon Two-Spears", "Ragna the Quick", "Bjarki Saltbeard", "Ingrid Ember-Eye", "Orvar the Lucky", "Sigrid Halfhand" };
        static readonly string[] Members = { "Eyvind Coldwater", "Thora Nine-Knots", "Ulf Grey-Cloak", "Asta Runewise", "Kolbein the Tall", "Gudrun Hawk-Eye", "Brand the Younger", "Helga Ashwood", "Sten Oathkeeper", "Yrsa Quickfingers" };
        static readonly string[] Classes = { "Fighter", "Rogue", "Wizard", "Cleric", "Ranger", "Barbarian", "Paladin" };

        /// <summary>
        /// With no campaign the seed is null, and string concatenation treats it as empty, so the
        /// hashes below fall back to a fixed name, leader and party instead of throwing.
        /// </summary>
        static string Seed(RCampaign c) { return c != null ? c.Seed : null; }

        public static string Name(RCampaign c)
        {
            // Valheim's GetStableHashCode gives the same value on every peer and run, which
            // string.GetHashCode does not guarantee. The "/rival", "/rivalboss" and "/rivalparty"
            // suffixes make the name, leader and party independent draws from one seed.
            var rng = new System.Random((Seed(c) + "/rival").GetStableHashCode());
            // The adjective is drawn before the noun; swapping the two Next calls would rename
            // every party.
            return "the " + Adj[rng.Next(Adj.Length)] + " " + Noun[rng.Next(Noun.Length)];
        }

        public static string Leader(RCampaign c)
        {
            var rng = new System.Random((Seed(c) + "/rivalboss").GetStableHashCode());
            return Leaders[rng.Next(Leaders.Length)];
        }

        public static string FactionName(RCampaign c)
        {
            string name = Name(c);
            // This turns "the Iron Wolves" into "The Iron Wolves". This string is the faction key
            // for FefRep standing, so any change to Name also changes which standing is read and
            // written. Name always starts with "the ", so name[0] exists.
            return char.ToUpperInvariant(name[0]) + name.Substring(1);
        }

        /// <summary>The rival party: the leader first, then three members, each with a class.</summary>
        public static List<(string, string)> Party(RCampaign c)
        {
            var rng = new System.Random((Seed(c) + "/rivalparty").GetStableHashCode());
            // The leader's class is the first draw from this party RNG, while the leader's name
            // comes from Leader's own seed.
            var party = new List<(string, string)> { (Leader(c), Classes[rng.Next(Classes.Length)]) };
            // Ordering by random keys shuffles all ten members, and Take(3) keeps three distinct
            // names. Leaders and Members share no names, so nobody appears twice. The classes are
            // drawn after the shuffle, so any change here reshuffles every party.
            foreach (string member in Members.OrderBy(m => rng.Next()).Take(3).ToList())
                party.Add((member, Classes[rng.Next(Classes.Length)]));
            return party;
        }

        /// <summary>A rival flag, or null when the memory belongs to another campaign.</summary>
        public static string Get(string flag)
        {
            RCampaign c = FefRealmPlus.Campaign;
            // A missing seed is compared as "", matching how Set stamps it. A mismatch means the
            // memory belongs to an earlier campaign, and null then stands for "no data yet".
            if (c == null || FefRealmPlus.Get(Key, "seed") != (c.Seed ?? "")) return null;
            return FefRealmPlus.Get(Key, flag);
        }

        public static int Won { get { return FefRep.I(Get("won")); } }
        public static int Lost { get { return FefRep.I(Get("lost")); } }
        /// <summary>
        /// Relation is "" for plain rivals, or one of "allied", "feud" or "broken".
        /// </summary>
        public static string Relation { get { return Get("relation") ?? ""; } }
        public static bool Allied { get { return Relation == "allied"; } }

        public static void Set(string flag, string value)
        {
            RCampaign c = FefRealmPlus.Campaign;
            if (c == null) return;
            // A new campaign: zero the old rival's flags and claim the memory for this seed.
            if (FefRealmPlus.Get(Key, "seed") != (c.Seed ?? "") && s_claimed != (c.Seed ?? ""))
            {
                // s_claimed is set before anything is sent. While the memory still shows the old
                // seed, later Set calls on this peer skip this block, so a Bump followed by
                // Set("last") cannot zero a flag written moments before.
                s_claimed = c.Seed ?? "";
                if (FefRealmPlus.Memory.TryGetValue(Key, out Dictionary<string, string> old))
                {
                    // The keys are copied with ToList before the loop. Old flags are overwritten
                    // with "0" rather than removed, so Won and Lost start from zero, and the seed
                    // key is left for the line below.
                    foreach (string k in old.Keys.ToList())
                        if (k != "seed") FefRealmPlus.Send("set|_rival|" + k + "|0");
                }
                FefRealmPlus.Send("set|_rival|seed|" + FefRep.Clean(c.Seed));
            }
            FefRealmPlus.Send("set|_rival|" + flag + "|" + FefRep.Clean(value));
        }

        static void Bump(string flag)
        {
            // Read, add one, write: a stored "2" becomes "3". The invariant culture keeps the
            // digits plain whatever the player's locale.
            Set(flag, (FefRep.I(Get(flag)) + 1).ToString(CultureInfo.InvariantCulture));
        }

        public static string Score()
        {
            string rel = Relation == "allied" ? "allies" : Relation == "feud" ? "a feud" : Relation == "broken" ? "beaten and humbled" : "rivals";
            // For example, Won 2, Lost 1 and relation "feud" give "Score: you 2, them 1 (a feud);
            // last time: …", with the "last time" part only when a "last" flag exists.
            return "Score: you " + Won + ", them " + Lost + " (" + rel + ")"
                + (string.IsNullOrEmpty(Get("last")) ? "" : "; last time: " + Get("last")) + ".";
        }

        /// <summary>After a chapter: allies send a scout clue; otherwise the rivals may set out
        /// for the next chapter's realm ahead of the party.</summary>
        public static void OnChapterDone(RCampaign c)
        {
            // Nothing happens on the final chapter. With 5 chapters and Current at 4, 4 >= 4
            // returns. The bound also keeps Chapters[Current] in range.
            if (c == null || c.Current >= c.Chapters.Count - 1) return;
            RChapter chapter = c.Chapters[c.Current];
            if (Allied)
            {
                // Allies never race ahead; they only send a scout clue, and any error from the
                // clue is swallowed so the chapter still finishes.
                try { FefMystery.ServerScoutClue(c, Leader(c)); } catch { }
                return;
            }
            // Random.value lies in [0, 1], so the rivals go ahead when it falls below the chance.
            // A roll of 0.6 sends them with a feud (0.75) but not when neutral (0.5) or broken
            // (0.25).
            float chance = Relation == "feud" ? 0.75f : Relation == "broken" ? 0.25f : 0.5f;
            if (!TestAlways && UnityEngine.Random.value >= chance) return;
            FefRealmPlus.SetFlag(chapter.Realm, "rival", "ahead");
            FefCampaign.Log("CAMPAIGN", FactionName(c) + " set out for " + FefRealmPlus.RealmName(chapter.Realm) + " before you.");
        }

        public static void OnArrive(FefRealmBuild.Instance inst, Player p)
        {
            RCampaign c = FefRealmPlus.Campaign;
            // Only "ahead" triggers the meeting. Writing "met" next stops a second arrival from
            // repeating it and makes Here report the rivals.
            if (c == null || inst == null || FefRealmPlus.Get(inst.Key, "rival") != "ahead") return;
            FefRealmPlus.Send("set|" + inst.Key + "|rival|met");
            // Last keeps the full text for later display, while the centre message below stays
            // short.
            Last = Leader(c) + " of " + Name(c) + " is already here, looking for the same thing you are. " + Greeting(c) + " fef rival help, race, fight or ally.";
            p.Message(MessageHud.MessageType.Center, FefLoc.L(Leader(c) + " and " + Name(c) + " got here first!"));
            FefDiceLog.Add(Last);
        }

        public static string Greeting(RCampaign c)
        {
            // The leader's first word, such as "Hakon", is used as the short name.
            string first = Leader(c).Split(' ')[0];
            // The relation takes precedence over the score. A tie with games played, such as 1–1,
            // reaches the "Even so far" line. Lost > Won means the rivals lead, so they taunt.
            if (Relation == "feud") return first + " spits: \"You again. This time we finish it.\"";
            if (Relation == "broken") return first + " won't meet your eye: \"Take what you want. We're just passing through.\"";
            if (Won + Lost == 0) return first + " looks you over: \"So you're the other lot. May the best crew win.\"";
            if (Lost > Won) return first + " grins: \"Back for another lesson?\"";
            if (Won > Lost) return first + " scowls: \"Not this time, friend.\"";
            return first + " nods: \"Even so far. Let's see who blinks.\"";
        }

        /// <summary>'fef rival [help|race|fight|ally]'.</summary>
        public static string Do(Player p, string[] args)
        {
            RCampaign c = FefRealmPlus.Campaign;
            if (p == null) return "fef: no character loaded.";
            if (c == null) return "No campaign is running, so no rivals either.";
            // An empty or unknown subcommand falls through to the status line below.
            string sub = args.Length != 0 ? args[0].ToLowerInvariant() : "";
            string faction = FactionName(c);
            if (sub != "help" && sub != "race" && sub != "fight" && sub != "ally")
            {
                // Skip(1) drops the leader, who is already named, and lists the three members.
                return faction + ", led by " + Leader(c) + " ("
                    + string.Join(", ", Party(c).Skip(1).Select(x => x.Item1 + " the " + x.Item2.ToLowerInvariant()))
                    + "). Standing: " + FefRep.Word(FefRep.Standing(faction)) + " (" + FefRep.Standing(faction) + "). " + Score()
                    + (Here(p) != null ? " They're here now: fef rival help, race, fight or ally." : "");
            }
            string key = Here(p);
            if (key == null) return "The rivals aren't here (they show up at the next chapter's place, sometimes).";

            // The level defaults to 1 when the player is outside any realm instance.
            int level = FefRealm.InstanceAt(p.transform.position)?.Realm?.Level ?? 1;
            string realm = FefRealmPlus.RealmName(key);
            // A fight finishes later through FightOver, which marks the realm done; ally marks it
            // itself only if the rivals agree.
            if (sub == "fight") return FefRivalFight.Start(p, key);
            if (sub == "ally") return Ally(p, key, level);

            // Both help and race close the encounter before resolving, so the rivals can't be met
            // again in this realm.
            FefRealmPlus.Send("set|" + key + "|rival|done");
            if (sub == "help")
            {
                // Helping raises standing by 1 and grants Inspiration; the "helped" count is kept
                // but doesn't affect the score.
                FefRep.Send("fac|" + faction + "|1");
                FefDm.SetInspiration(p, true);
                Bump("helped");
                Set("last", "you helped them at " + realm);
                Last = "You throw in with " + Name(c) + ". " + Leader(c) + " claps you on the shoulder: \"Next round's on me.\" (standing +1, Inspiration)";
                FefCampaign.Log("CAMPAIGN", p.GetPlayerName() + " helps " + Name(c) + ".");
                return Last;
            }

            // race: an Athletics check against the rivals; racing allies ends the alliance.
            string broke = "";
            // Racing your allies ends the alliance before the roll, so it costs 2 standing whether
            // you win or lose.
            if (Allied)
            {
                FefRep.Send("fac|" + faction + "|-2");
                Set("relation", "");
                broke = " " + Leader(c).Split(' ')[0] + " stares: \"We had a deal.\" The alliance is over. (standing -2)";
            }
            // The DC uses integer division: level 5 gives 12 + 2 = 14, and level 1 gives 12.
            int dc = 12 + level / 2;
            bool won = FefSkills.Check(p, Skill.Athletics, dc, "Racing " + Name(c), out string roll, 0, true);
            if (won)
            {
                // Level 0 still pays 25 coins, and level 4 pays 100. Nothing is added if the Coins
                // prefab can't be found.
                int coins = 25 * Mathf.Max(1, level);
                GameObject coin = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
                if (coin != null) p.GetInventory().AddItem(coin, coins);
                FefRealmPlus.Send("set|" + key + "|quest_done|1");
                Bump("won");
                Set("last", "you beat them to " + realm);
                CD.Add(p, "fef_rival_wins", 1);
                Last = "(" + roll + ") You get there first: " + coins + " coins, and the story is yours. " + Leader(c) + " scowls." + broke;
            }
            else
            {
                // A lost race costs 1 standing, and the realm's quest is left open.
                FefRep.Send("fac|" + faction + "|-1");
                Bump("lost");
                Set("last", "they beat you to " + realm);
                Last = "(" + roll + ") " + Leader(c) + " beats you to it and tips a hat as they go. (standing -1)" + broke;
            }
            FefCampaign.Log("CAMPAIGN", p.GetPlayerName() + (won ? " beats " : " loses to ") + Name(c) + ".");
            return Last;
        }

        static string Ally(Player p, string key, int lvl)
        {
            RCampaign c = FefRealmPlus.Campaign;
            string faction = FactionName(c);
            // Checks run in order: already allied, then feud, then an earlier attempt in this
            // realm.
            if (Allied) return "You're already allies. " + Leader(c).Split(' ')[0] + " raises a cup to you.";
            if (Relation == "feud") return Leader(c).Split(' ')[0] + " laughs in your face: \"After what you did? Not a chance.\"";
            // One attempt per realm. The flag is set only on the roll path, before the roll, so a
            // failed Persuasion check blocks retries here.
            if (FefRealmPlus.Has(key, "rival_asked")) return "You've asked once here. They're not going to change their minds today.";

            bool agreed;
            string roll = "";
            // Standing of 1 or more means agreement without a roll. The roll text then stays
            // empty, so no "(roll)" prefix is shown.
            if (FefRep.Standing(faction) >= 1) agreed = true;
            else
            {
                FefRealmPlus.Send("set|" + key + "|rival_asked|1");
                // The DC is 13 + lvl/2, so level 4 gives 15.
                agreed = FefSkills.Check(p, Skill.Persuasion, 13 + lvl / 2, "Persuading " + Name(c), out roll, 0, true);
            }
            string prefix = roll.Length > 0 ? "(" + roll + ") " : "";
            if (!agreed)
            {
                FefRep.Send("fac|" + faction + "|-1");
                Last = prefix + Leader(c).Split(' ')[0] + " snorts: \"Join you? We'd rather win.\" (standing -1)";
                return Last;
            }
            FefRealmPlus.Send("set|" + key + "|rival|done");
            Set("relation", "allied");
            Set("last", "you joined forces at " + FefRealmPlus.RealmName(key));
            int standing = FefRep.Standing(faction);
            // This lifts standing to at least 2: from -1 it sends +3, from 1 it sends +1, and from
            // 2 or more it sends nothing.
            if (standing < 2) FefRep.Send("fac|" + faction + "|" + (2 - standing));
            FefRep.Send("choice|allied with " + Name(c));
            Last = prefix + Leader(c) + " grips your arm: \"Together, then. My scouts are yours - and we'll be there at the end.\" (allies: standing +2)";
            FefCampaign.Log("CAMPAIGN", p.GetPlayerName() + " and " + Name(c) + " join forces.");
            return Last;
        }

        /// <summary>The end of a fight with the rivals (from FefRivalFight).</summary>
        public static string FightOver(Player p, string key, bool won, int lvl)
        {
            RCampaign c = FefRealmPlus.Campaign;
            if (c == null) return "";
            string faction = FactionName(c);
            string realm = FefRealmPlus.RealmName(key);
            FefRealmPlus.Send("set|" + key + "|rival|done");
            if (won)
            {
                // A fight pays better than a race: 40 × max(1, lvl), so level 3 gives 120 coins.
                int coins = 40 * Mathf.Max(1, lvl);
                if (p != null) FefGames.GiveCoins(p, coins);
                FefRealmPlus.Send("set|" + key + "|quest_done|1");
                FefRep.Send("fac|" + faction + "|-1");
                // The new count is worked out before the Bump and Set calls below, from the value
                // stored now.
                int fightsWon = FefRep.I(Get("fights_won")) + 1;
                Bump("won");
                Set("fights_won", fightsWon.ToString(CultureInfo.InvariantCulture));
                if (p != null) CD.Add(p, "fef_rival_wins", 1);
                // The first fight won leaves a feud, and any later one leaves the rivals "broken".
                // Winning also costs 1 standing with them.
                Set("relation", fightsWon >= 2 ? "broken" : "feud");
                Set("last", "you beat them in a fight at " + realm);
                Last = Leader(c) + " goes down and stays down. \"Enough! It's yours.\" (" + coins + " coins; they won't forget this)";
            }
            else
            {
                // A lost fight changes neither coins nor standing; it only counts as a loss.
                Bump("lost");
                Set("last", "they beat you in a fight at " + realm);
                Last = Leader(c) + " helps you up, laughing: \"Better luck next time.\" " + Name(c) + " take the prize.";
            }
            FefCampaign.Log("CAMPAIGN", (won ? "The party beats " : "The party is beaten by ") + Name(c) + " in a fight at " + realm + ".");
            return Last;
        }

        /// <summary>The realm key when the rivals are where this player stands, else null.</summary>
        public static string Here(Player p)
        {
            FefRealmBuild.Instance inst = FefRealm.InstanceAt(p.transform.position);
            string state = inst != null ? FefRealmPlus.Get(inst.Key, "rival") : null;
            // "met" means the rivals can be engaged here.
            if (state == "met") return inst.Key;
            // A realm left in "fighting" counts only while no fight is active.
            if (state == "fighting" && !FefRivalFight.Active) return inst.Key;
            return null;
        }

        /// <summary>Now and then a line of tavern gossip about the rivals, else null.</summary>
        public static string Line(System.Random rng)
        {
            RCampaign c = FefRealmPlus.Campaign;
            // The gossip fires only when rng.Next(6) is 0, about one call in six; otherwise the
            // result is null.
            if (c == null || rng.Next(6) != 0) return null;
            int standing = FefRep.Standing(FactionName(c));
            if (Allied) return "You ride with " + Name(c) + " now? " + Leader(c) + " vouched for you.";
            if (Relation == "broken") return "Saw " + Name(c) + " come through with their heads down. What did you do to them?";
            if (Relation == "feud") return Leader(c) + " was in here swearing to settle the score with you.";
            // A recent result is told on about half of the remaining calls, with the comment
            // following the overall score.
            if (!string.IsNullOrEmpty(Get("last")) && rng.Next(2) == 0)
                return "They say " + Get("last") + ". " + (Won > Lost ? "Good on you." : Won < Lost ? "Better luck next time." : "Close thing.");
            // Standing of 2 or more brings praise, -1 to 1 a neutral line, and -2 or below scorn.
            if (standing >= 2) return Leader(c) + " speaks well of you. Said you'd be along.";
            if (standing > -2) return Name(c) + " came through, asking the same questions you are.";
            return Name(c) + " were here. " + Leader(c) + " says you're all talk.";
        }
    }
}
