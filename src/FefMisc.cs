/*
 * Bundles several small campaign features that run on static state. The skill challenge keeps its
 * tallies in static fields and turns them into pipe-separated lines on one RPC. The server starts
 * and ends challenges and counts roll lines, while every peer applies incoming state lines. Set
 * pieces start a challenge, and when it ends they feed a verdict into the story and reputation
 * calls. The prophecy and backstory helpers derive their text and chapter choice from the campaign
 * seed, so every peer computes the same result without syncing it. The rest builds text cards,
 * saves screenshots, plays class emotes, tests for darkness and widens thieves' tools proficiency
 * through a Harmony postfix.
 */
using System;
using System.Linq;
using System.Text;
using UnityEngine;
using BepInEx;
using Jotunn.Entities;
using Jotunn.Managers;
using HarmonyLib;

namespace FairyRace
{
    /// <summary>
    /// fef.skillchallenge - a running skill challenge: the party gathers successes and failures.
    /// Any player may roll, but not with the same skill twice in a row. The server ends the challenge
    /// when the successes or the failures reach their limit. State is broadcast over an RPC; authority stays on the server.
    /// </summary>
    public static class FefChallenge
    {
        /// <summary>
        /// One RPC name carries every message kind (S, Q and R), which are told apart by the first
        /// pipe-separated field.
        /// </summary>
        public const string Rpc = "FEF_Challenge";
        /// <summary>
        /// Every peer holds a mirror of these, overwritten from each S line it receives; only the
        /// server changes them through start, end and roll counting.
        /// </summary>
        public static int Need, MaxFail, Dc, Succ, Fail;
        public static bool Active;
        public static string Name = "";
        /// <summary>
        /// Maps each player name to the enum name of the last skill used in the current challenge.
        /// It lives only on the peer where Roll runs, and every start clears it.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, string> s_lastSkill =
            new System.Collections.Generic.Dictionary<string, string>();

        /// <summary>
        /// Needs ZRoutedRpc to exist, otherwise it does nothing. Registering the same name twice
        /// throws ArgumentException, which is swallowed, so calling this again has no effect.
        /// </summary>
        public static void RegisterRpcs()
        {
            if (ZRoutedRpc.instance == null) return;
            try
            {
                ZRoutedRpc.instance.Register<string>(Rpc, (long s, string l) =>
                {
                    // A malformed line is logged as a warning instead of throwing into the RPC
                    // dispatch.
                    try { On(l); } catch (Exception e) { Jotunn.Logger.LogWarning("fef challenge: " + e.Message); }
                });
            }
            catch (ArgumentException) { }
        }

        static void Broadcast()
        {
            // The wire format is S|active|need|maxfail|dc|succ|fail|name, e.g. S|1|3|3|13|0|0|The
            // Heist. Pipes in the name become slashes so the name stays the eighth field.
            string line = "S|" + (Active ? 1 : 0) + "|" + Need + "|" + MaxFail + "|" + Dc + "|" + Succ
                          + "|" + Fail + "|" + Name.Replace("|", "/");
            // With no network (single player) the line is applied directly in this process.
            if (ZRoutedRpc.instance == null) { On(line); return; }
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc, line);
        }

        static void On(string line)
        {
            // Dispatches on the first field: S replaces the local state, Q asks the server to
            // rebroadcast, and R is a roll for the server to count.
            string[] f = line.Split('|');
            if (f[0] == "S" && f.Length >= 8) // new challenge state
            {
                Active = f[1] == "1"; Need = FefRep.I(f[2]); MaxFail = FefRep.I(f[3]);
                Dc = FefRep.I(f[4]); Succ = FefRep.I(f[5]); Fail = FefRep.I(f[6]);
                Name = f[7];
                return;
            }
            // A client that sees no running challenge sends Q; only the server answers, by
            // broadcasting its current state to everyone.
            if (f[0] == "Q" && FefRealmPlus.IsServer) { Broadcast(); return; } // a client opened FEF
            // Rolls are counted only on the server and only while a challenge is active, so a roll
            // arriving after the end is dropped. The fields are R|player|skill|1 or 0|result text.
            if (f[0] == "R" && FefRealmPlus.IsServer && Active) // a client's roll to adjudicate
            {
                if (f[3] == "1") Succ++; else Fail++;
                FefDm.Announce(f[1] + " (" + f[2] + "): " + (f[3] == "1" ? "success" : "failure")
                               + " - " + Succ + "/" + Need + " successes, " + Fail + "/" + MaxFail + " failures.");
                // Each roll changes exactly one counter. Reaching Need ends in success through
                // ServerEnd, which broadcasts by itself; reaching MaxFail ends in failure;
                // otherwise the new tally is broadcast. Example: with Need 3 and MaxFail 3, the
                // rolls S, F, S, S end the challenge on the fourth roll as a success.
                if (Succ >= Need) ServerEnd("The party succeeds: " + Name + "!");
                else if (Fail >= MaxFail) ServerEnd("The party fails: " + Name + ".");
                else Broadcast();
            }
        }

        /// <summary>
        /// Holds the reason text of the last ServerEnd, which Text() shows once nothing is running.
        /// </summary>
        public static string LastResult = "";
        /// <summary>
        /// Holds the kind of set piece behind the running challenge (trial, heist or chase), or is
        /// empty. ServerEnd reads it to choose the verdict and then clears it.
        /// </summary>
        public static string SetPiece = "";

        // Set-piece situations drive the campaign ledger on the server.
        public static string ServerSetPiece(string[] a)
        {
            string kind = a.Length > 0 ? a[0].ToLowerInvariant() : "";
            // The DC defaults to 13 when not given and is clamped to 5-30, so "heist 40" runs at
            // DC 30.
            int dc = a.Length > 1 ? Mathf.Clamp(FefRep.I(a[1]), 5, 30) : 13;
            string reason;
            switch (kind)
            {
                case "trial": // win a hearing before a council that may convict
                    reason = "The council will hear you. Persuasion, Insight, History, Deception or"
                        + " Intimidation - convince them before they convict.";
                    break;
                case "heist": // don't get caught
                    reason = "The smugglers' vault. Stealth, Sleight of Hand, Investigation,"
                        + " Perception, Thieves' work - in and out before the alarm.";
                    break;
                case "chase": // reach the end before you lose them
                    reason = "Over the rooftops after them! Athletics, Acrobatics, Perception,"
                        + " Survival - catch them before they lose you.";
                    break;
                // An unknown or missing kind returns usage text and leaves all state untouched.
                default:
                    return "fef setpiece trial|heist|chase [dc].";
            }
            // A trial needs 4 successes and the others need 3; all of them allow 3 failures. The
            // DC is formatted with the invariant culture and goes through the same argument path
            // as a console start.
            string msg = ServerStart(new[] { kind == "trial" ? "4" : "3", "3", dc.ToString(System.Globalization.CultureInfo.InvariantCulture),
                                             kind == "trial" ? "The Trial" : kind == "heist" ? "The Heist" : "The Chase" });
            // This is set only after ServerStart has succeeded, so the verdict in ServerEnd
            // belongs to this challenge.
            SetPiece = kind;
            FefDm.Announce(reason);
            return msg + " " + reason;
        }

        /// <summary>
        /// Takes successes, failures, DC and optional name words. The counts are clamped to 1-12
        /// and the DC to 5-30, so "0 20 50" becomes 1 success, 12 failures and DC 30.
        /// </summary>
        public static string ServerStart(string[] a)
        {
            if (a.Length < 3) return "fef: challenge start <successes> <failures> <dc> <name>.";
            Need = Mathf.Clamp(FefRep.I(a[0]), 1, 12);
            MaxFail = Mathf.Clamp(FefRep.I(a[1]), 1, 12);
            Dc = Mathf.Clamp(FefRep.I(a[2]), 5, 30);
            // Joins every word after the third into the name; with no name given it falls back to
            // a generic label.
            Name = a.Length > 3 ? string.Join(" ", a.Skip(3)) : "the challenge";
            // Resetting the tallies and clearing the ladder must happen before Broadcast so that
            // peers receive the fresh 0/0 state.
            Succ = Fail = 0; Active = true;
            s_lastSkill.Clear(); // a new challenge forgets the ladder
            Broadcast();
            FefDm.Announce("Skill challenge: " + Name + " - " + Need + " successes before "
                           + MaxFail + " failures (DC " + Dc + "). fef challenge roll <skill>.");
            FefCampaign.Log("CAMPAIGN", "Skill challenge begins: " + Name);
            return "Challenge started: " + Text();
        }

        /// <summary>Close the current challenge (called automatically on a result too).</summary>
        public static string ServerEnd(string why)
        {
            // A call while nothing runs returns early, without rebroadcasting, announcing or
            // logging.
            if (!Active) return "No challenge running.";
            Active = false;
            // A finished set-piece resolves the campaign ledger (server-only).
            if (SetPiece.Length > 0)
            {
                // The outcome is judged from the tallies, so ending a challenge by hand before
                // either limit counts as a loss unless Need was already met.
                bool won = Succ >= Need;
                string verdict = SetPiece == "trial"
                    ? (won ? "won the trial before the council" : "lost the trial before the council")
                    : SetPiece == "heist"
                    ? (won ? "pulled off the heist on the smugglers' vault" : "botched the heist on the smugglers' vault")
                    : (won ? "caught their quarry in the rooftop chase" : "lost their quarry in the rooftop chase");
                // A heist verdict always gets a tag appended, and a trial gets one only when won.
                // Any exception from the story call is swallowed so the challenge still closes.
                try { if (FefRealmPlus.Campaign != null)
                      FefStory.ServerChoice(new[] { verdict + (SetPiece == "heist" ? " #chaotic"
                                                  : (SetPiece == "trial" && won) ? " #lawful" : "") }); } catch {}
                // A heist also sends a reputation message: "noto|1" on a win, "noto|2" on a loss.
                if (SetPiece == "heist") FefRep.Send(won ? "noto|1" : "noto|2");
                SetPiece = "";
            }
            // Broadcasts after Active is cleared, so peers see the challenge as over, with its
            // final tally.
            Broadcast();
            FefDm.Announce(why);
            FefCampaign.Log("CAMPAIGN", why);
            LastResult = why;
            return why;
        }

        /// <summary>Make a check and report the result (the client asks the server to adjudicate).</summary>
        public static string Roll(Player p, string skillName)
        {
            if (p == null) return "fef: no character loaded.";
            if (!Active)
            {
                // A client may simply not have received the state yet. It sends Q so the server
                // rebroadcasts, and the player has to roll again.
                if (!FefRealmPlus.IsServer && ZRoutedRpc.instance != null)
                {
                    ZRoutedRpc.instance.InvokeRoutedRPC(Rpc, "Q"); // ask the host
                    return "Asking the host whether a skill challenge is running - try again in a moment.";
                }
                return "No skill challenge is running.";
            }
            if (string.IsNullOrEmpty(skillName)) return "fef: challenge roll <skill> (Athletics, Persuasion, Survival...).";
            // Matches either FefSkills.Name with spaces removed (e.g. "sleightofhand") or the enum
            // name, ignoring case in both. The cast to nullable lets FirstOrDefault return null
            // when nothing matches.
            Skill? skill = FefSkills.AllSkills.Cast<Skill?>().FirstOrDefault(x =>
                FefSkills.Name(x.Value).Replace(" ", "").Equals(skillName.Replace(" ", ""), StringComparison.OrdinalIgnoreCase)
                || x.Value.ToString().Equals(skillName, StringComparison.OrdinalIgnoreCase));
            if (skill == null) return "fef: challenge roll <skill> (Athletics, Persuasion, Survival...).";
            string who = p.GetPlayerName();
            // Variable approaches: no repeating a skill twice in a row.
            string plast; if (s_lastSkill.TryGetValue(who, out plast) && plast == skill.Value.ToString())
                return "Try a different approach - you just used " + FefSkills.Name(skill.Value) + ".";
            // The skill is recorded before the check, so a failed check still blocks the same
            // skill on that player's next roll.
            s_lastSkill[who] = skill.Value.ToString();
            // The check runs locally against the shared DC; only the pass flag and the result text
            // travel onward for counting.
            bool pass = FefSkills.Check(p, skill.Value, Dc, Name, out string result);
            string msg = "R|" + who.Replace("|", "/") + "|" + FefSkills.Name(skill.Value) + "|"
                         + (pass ? 1 : 0) + "|" + result.Replace("|", "/");
            // On the server, or offline, the roll line is applied in place; a client routes it to
            // the host for counting.
            if (ZRoutedRpc.instance == null || FefRealmPlus.IsServer) On(msg);
            else ZRoutedRpc.instance.InvokeRoutedRPC(Rpc, msg);
            return (pass ? "Success: " : "Failure: ") + result;
        }

        public static string Text()
        {
            // While inactive, the last result is appended if there is one.
            if (!Active) return "No skill challenge is running." + (LastResult.Length > 0 ? " Last: " + LastResult : "");
            return Name + ": " + Succ + "/" + Need + " successes, " + Fail + "/" + MaxFail
                   + " failures (DC " + Dc + ").";
        }
    }

    /// <summary>
    /// fef.prophecy - the second dark thread: three lines, one opening, one middle, one final,
    /// coming true one by one as the campaign's chapters are won.
    /// </summary>
    public static class FefProphecy
    {
        /// <summary>
        /// Opening lines, where {first} becomes the first chapter's realm name.
        /// </summary>
        static readonly string[] A = { "When ash falls on {first}, the sleeper stirs.",
            "A crown of bones is found where the road begins.", "Three fires will be lit; the first in {first}.",
            "The first door opens with blood at {first}." };
        /// <summary>
        /// Middle lines, where {villain} is filled in as in the others.
        /// </summary>
        static readonly string[] B = { "The hand that spares is the hand that wins.",
            "What was lost in the dark returns in the light.", "The friend of the {villain} wears a kind face.",
            "Two roads part; only one ends at the gate." };
        /// <summary>
        /// Final lines, naming the villain and the last chapter's realm as {lair}.
        /// </summary>
        static readonly string[] C = { "And {villain} falls where the last stone stands, at {lair}.",
            "In {lair} the oath is broken, and {villain} with it.", "The last fire burns in {lair}; there {villain} ends.",
            "At {lair} the dead are counted, and {villain} is the last." };

        /// <summary>The three lines: one first, one middle, one final.</summary>
        public static string[] Lines(RCampaign c)
        {
            if (c == null || c.Chapters.Count == 0) return new string[0];
            // Seeded from the campaign seed, so every call on every peer picks the same three
            // lines. The three Next calls must stay in this order or the picks change.
            var rng = new System.Random((c.Seed + "/prophecy").GetStableHashCode());
            string first = FefRealmPlus.RealmName(c.Chapters[0].Realm);
            string lair = FefRealmPlus.RealmName(c.Chapters.Last().Realm);
            // An empty villain is filled in as "the dark".
            string villain = string.IsNullOrEmpty(c.Villain) ? "the dark" : c.Villain;
            string Fill(string t) => t.Replace("{first}", first).Replace("{lair}", lair).Replace("{villain}", villain);
            return new[] { Fill(A[rng.Next(A.Length)]), Fill(B[rng.Next(B.Length)]), Fill(C[rng.Next(C.Length)]) };
        }

        /// <summary>How many lines have come true (0-3), in proportion to the chapters done.</summary>
        public static int Fulfilled(RCampaign c)
        {
            if (c == null || c.Chapters.Count == 0) return 0;
            int done = c.Chapters.Count(x => x.Done);
            // Maps the share of chapters done onto 0-3 lines, and the small epsilon keeps exact
            // thirds from flooring one short. Example: 4 of 6 done gives 3*4/6 = 2 lines, while 1
            // of 4 gives 0.75, which floors to 0.
            return Mathf.Clamp(Mathf.FloorToInt(3f * done / c.Chapters.Count + 0.001f), 0, 3);
        }

        public static string Text(RCampaign c)
        {
            string[] lines = Lines(c);
            if (lines.Length == 0) return "No campaign is running.";
            int f = Fulfilled(c);
            // Fulfilled lines are marked, and the others are padded with the same number of spaces
            // so all lines stay aligned.
            return "The prophecy of " + c.Name + ":\n" + string.Join("\n",
                lines.Select((x, i) => (i < f ? "[come true] " : "            ") + x));
        }

        /// <summary>The next line not yet fulfilled, or null when all have come true.</summary>
        public static string NextLine(RCampaign c)
        {
            string[] lines = Lines(c);
            int f = Fulfilled(c);
            // Returns null when all three are fulfilled or when there is no campaign.
            return f < lines.Length ? lines[f] : null;
        }
    }

    /// <summary>
    /// fef.backstory - a personal thread woven into the campaign: the Keeper places a chapter
    /// that bears on the hero's background; laying it to rest is rewarded.
    /// </summary>
    public static class FefBackstory
    {
        /// <summary>
        /// Keyed by the string FairyBackgrounds.Get returns; a background missing here gives no
        /// thread.
        /// </summary>
        public static readonly System.Collections.Generic.Dictionary<string, string> Threads =
            new System.Collections.Generic.Dictionary<string, string>
        {
            { "Noble",        "A debt collector for your family's creditors is waiting here, and your house's name is on the line." },
            { "Acolyte",      "A relic stolen from your old temple is said to be held here." },
            { "Criminal",     "Your old crew is working this place - and they want you back in." },
            { "Soldier",      "A deserter from your old company has turned up here, with your name on his lips." },
            { "Sage",         "The lost text you've chased for years is rumoured to rest here." },
            { "FolkHero",     "The tyrant you once defied has sent hunters here, looking for you." },
            { "Outlander",    "The beast that scattered your people was last seen here." },
            { "Charlatan",    "Someone you once swindled lives here, and recognises your face." },
            { "Entertainer",  "A rival troupe plays here, and they've been telling stories about you." },
            { "GuildArtisan", "A guild rival is passing off shoddy work under your name here." },
            { "Hermit",       "Others are here seeking the truth you found in your solitude." },
            { "Sailor",       "Your old captain's ship lies wrecked near here; some of the crew may live." },
            { "Urchin",       "A child from the streets you grew up on needs your help here." },
        };

        /// <summary>Chapter index chosen for this hero (stable per character + seed).</summary>
        public static int ChapterFor(Player p, RCampaign c)
        {
            if (p == null || c == null || c.Chapters.Count < 2) return -1;
            int last = c.Chapters.Count - 1;
            // The index runs from 0 to Count-2, so it is never the last chapter. Example: 5
            // chapters give last = 4, so the index is |hash| % 4, in 0-3. The same name and seed
            // always give the same chapter.
            return Math.Abs((p.GetPlayerName() + "/" + c.Seed).GetStableHashCode()) % last;
        }

        public static string Thread(Player p)
        {
            string t; return Threads.TryGetValue(FairyBackgrounds.Get(p) ?? "", out t) ? t : null;
        }

        /// <summary>
        /// The done flag is scoped to the campaign seed, so a new campaign starts every thread
        /// fresh.
        /// </summary>
        static string DoneKey(RCampaign c) { return "fef_thread_done_" + (c.Seed ?? "").GetStableHashCode(); }

        public static string Text(Player p)
        {
            RCampaign c = FefRealmPlus.Campaign; if (c == null) return "No campaign is running.";
            string t = Thread(p); if (t == null) return "Your past is quiet - pick a background to give it a thread.";
            int ci = ChapterFor(p, c); if (ci < 0) return "Your past is quiet in this campaign.";
            if (CD.Get(p, DoneKey(c), "") == "1") return "Your past is laid to rest (" + c.Chapters[ci].Title + ").";
            // The thread text itself appears only after OnArrive has set the seen flag for this
            // seed; until then a vague hint is shown.
            return "Your thread: " + c.Chapters[ci].Title + " (" + FefRealmPlus.RealmName(c.Chapters[ci].Realm) + "). "
                   + (CD.Get(p, "fef_thread_seen_" + c.Seed.GetStableHashCode(), "") == "1" ? t : "Something from your past waits there.");
        }

        /// <summary>Entering your place of reckoning: the thread surfaces (local).</summary>
        public static void OnArrive(FefRealmBuild.Instance inst, Player p)
        {
            RCampaign c = FefRealmPlus.Campaign; string t = Thread(p);
            if (c == null || t == null) return;
            int ci = ChapterFor(p, c);
            // Fires only in the realm of the chosen chapter, and not once the thread is done.
            if (ci < 0 || c.Chapters[ci].Realm != inst.Key || CD.Get(p, DoneKey(c), "") == "1") return;
            string seen = "fef_thread_seen_" + c.Seed.GetStableHashCode();
            // The seen flag limits the banner, message and journal entry to once per campaign.
            if (CD.Get(p, seen, "") == "1") return;
            CD.Set(p, seen, "1");
            // Self-test runs skip the banner, but the message and journal entry still happen.
            if (!FairySelfTest.Running) FefLegendaryHud.Banner("Your past catches up", t);
            p.Message(MessageHud.MessageType.TopLeft, FefLoc.L("Personal thread: win this chapter to lay it to rest."));
            FairyJournal.Log(p, "My past caught up with me at " + inst.Realm.Name + ": " + t);
        }

        /// <summary>Winning the chapter resolves the thread (local, on the winner).</summary>
        public static void OnChapter(Player p, string title)
        {
            RCampaign c = FefRealmPlus.Campaign; string t = Thread(p);
            if (p == null || c == null || t == null) return;
            int ci = ChapterFor(p, c);
            // Matched by chapter title; the per-seed done flag stops the reward from being paid
            // twice.
            if (ci < 0 || c.Chapters[ci].Title != title || CD.Get(p, DoneKey(c), "") == "1") return;
            CD.Set(p, DoneKey(c), "1");
            // A running count across campaigns, stored alongside the per-seed flag.
            CD.Set(p, "fef_threads_done", (CD.GetInt(p, "fef_threads_done") + 1).ToString(System.Globalization.CultureInfo.InvariantCulture));
            FefDm.SetInspiration(p, true);
            // Coins are added only when ObjectDB and the prefab both exist.
            GameObject coin = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
            if (coin != null) p.GetInventory().AddItem(coin, 100);
            if (!FairySelfTest.Running) FefLegendaryHud.Banner("Past laid to rest", "Inspiration and 100 coins");
            FairyJournal.Log(p, "Laid my past to rest in " + title);
        }
    }

    /// <summary>
    /// fef.photo - a real screenshot of the moment under config/FEFCampaign/photos, named by time and realm.
    /// </summary>
    public static class FefPhoto
    {
        public static string LastFile = "";

        public static string Take(Player p)
        {
            try
            {
                // Photos go under the BepInEx config path, and the folder is created if missing.
                string dir = System.IO.Path.Combine(Paths.ConfigPath, "FEFCampaign", "photos");
                System.IO.Directory.CreateDirectory(dir);
                var inst = p != null ? FefRealm.InstanceAt(p.transform.position) : null;
                string where = inst != null ? inst.Realm.Name : "the wild";
                // The name is the local time to the second plus the place with only letters and
                // digits kept, so "the wild" becomes "thewild". Two photos in the same second at
                // the same place get the same name.
                string name = System.DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss", System.Globalization.CultureInfo.InvariantCulture) + "_"
                              + new string(where.Where(char.IsLetterOrDigit).ToArray()) + ".png";
                string path = System.IO.Path.Combine(dir, name);
                // Unity writes the screenshot at the end of the frame, so the file may not exist
                // yet when this returns.
                ScreenCapture.CaptureScreenshot(path);
                LastFile = path;
                FefCampaign.Log("NOTE", p != null ? p.GetPlayerName() : "Someone", "Photo at " + where + ": " + name);
                return "Photo saved: " + path;
            }
            catch (Exception e) { return "fef: couldn't take a photo (" + e.Message + ")."; }
        }
    }

    /// <summary>fef.wave - class emotes.</summary>
    public static class FefClassEmote
    {
        public static string Emote(string cls)
        {
            // Any class not listed, null included, falls back to wave.
            switch (cls)
            {
                case "Barbarian": return "roar";
                case "Bard": return "dance";
                case "Cleric": case "Paladin": return "kneel";
                case "Druid": return "rest";
                case "Fighter": return "flex";
                case "Monk": return "bow";
                case "Ranger": return "point";
                case "Rogue": return "shrug";
                case "Sorcerer": return "laugh";
                case "Warlock": return "despair";
                case "Wizard": return "comehere";
                case "Runesmith": return "thumbsup";
                default: return "wave";
            }
        }

        public static string Do(Player p)
        {
            if (p == null) return "fef: no character loaded.";
            string em = Emote(PlayerClass.Get(p));
            bool ok = false;
            // The flag passed is false for dance, kneel and rest and true for every other emote.
            // An exception counts as failure.
            try { ok = p.StartEmote(em, em != "dance" && em != "kneel" && em != "rest"); } catch { }
            return ok ? "(" + em + ")" : "You can't do that right now.";
        }
    }

    /// <summary>
    /// fef.party - a text card for this character and a roster of the group
    /// (alignment and personality as shared by each player).
    /// </summary>
    public static class FefPartySheet
    {
        /// <summary>This character as a compact text card (pasteable into chat).</summary>
        public static string Card(Player p)
        {
            if (p == null) return "";
            var sb = new StringBuilder();
            string sub = Subclass.Get(p);
            // Race and class fall back to "Human" and "adventurer", and the subclass is shown only
            // when set.
            sb.Append("**").Append(p.GetPlayerName()).Append("** - level ").Append(PlayerLevel.Level(p))
              .Append(' ').Append(Race.Get(p) ?? "Human").Append(' ').Append(PlayerClass.Get(p) ?? "adventurer")
              .Append(string.IsNullOrEmpty(sub) ? "" : " (" + sub + ")").Append('\n');
            string bg = FairyBackgrounds.Get(p);
            string al = FefAlignment.Get(p);
            sb.Append("Background: ").Append(string.IsNullOrEmpty(bg) ? "-" : bg).Append(" | Alignment: ")
              .Append(string.IsNullOrEmpty(al) ? "-" : FefAlignment.Long(al)).Append('\n');
            // Ability scores go inside a code block so they keep their spacing when pasted into
            // chat.
            sb.Append("```\n");
            // A fixed STR-to-CHA order, each with its score and its modifier formatted by
            // FifthEd.Signed.
            foreach (Abil a in new[] { Abil.STR, Abil.DEX, Abil.CON, Abil.INT, Abil.WIS, Abil.CHA })
                sb.Append(a).Append(' ').Append(FifthEd.Score(p, a)).Append(" (").Append(FifthEd.Signed(FifthEd.Mod(p, a))).Append(")  ");
            sb.Append("\nHP ").Append(Mathf.RoundToInt(p.GetMaxHealth())).Append("```\n");
            sb.Append("Languages: " + string.Join(", ", FefLanguages.Known(p))).Append('\n')
              .Append(FefTools.Text(p)).Append('\n');
            // Only personality parts with a value are printed.
            for (int i = 0; i < FefPersonality.Parts.Length; i++)
            {
                string v = FefPersonality.Get(p, i);
                if (!string.IsNullOrEmpty(v)) sb.Append("*").Append(FefPersonality.Labels[i]).Append(":* ").Append(v).Append('\n');
            }
            // TrimEnd drops the trailing newline of the last line.
            return sb.ToString().TrimEnd();
        }

        /// <summary>Nearby party members as one-liners (the locals' alignment included).</summary>
        public static string Text(string who)
        {
            var sb = new StringBuilder();
            foreach (var p in Player.GetAllPlayers().Where(x => x != null))
            {
                // An empty filter shows everyone; otherwise a case-insensitive substring of the
                // name must match.
                if (!string.IsNullOrEmpty(who) && p.GetPlayerName().IndexOf(who, StringComparison.OrdinalIgnoreCase) < 0) continue;
                // Only the local player's alignment is read directly; other players' alignment
                // comes from the value mirrored under "fef_alignment".
                string al = (p == Player.m_localPlayer) ? FefAlignment.Get(p) : CD.ReadMirror(p, "fef_alignment");
                sb.Append(p.GetPlayerName()).Append(": level ").Append(PlayerLevel.Level(p)).Append(' ')
                  .Append(Race.Get(p) ?? "Human").Append(' ').Append(PlayerClass.Get(p) ?? "(no class)")
                  .Append(", HP ").Append(Mathf.RoundToInt(p.GetHealth())).Append('/').Append(Mathf.RoundToInt(p.GetMaxHealth()))
                  .Append(string.IsNullOrEmpty(al) ? "" : ", " + FefAlignment.Long(al))
                  .Append(FefDm.HasInspirationRemote(p) ? ", Inspiration" : "").Append('\n');
                for (int i = 0; i < FefPersonality.Parts.Length; i++)
                {
                    string v = FefPersonality.Get(p, i);
                    if (!string.IsNullOrEmpty(v)) sb.Append("    ").Append(FefPersonality.Labels[i]).Append(": ").Append(v).Append('\n');
                }
            }
            // When nothing matched, the reply names the filter if one was given.
            return sb.Length > 0 ? sb.ToString().TrimEnd() : "No players near you" + (string.IsNullOrEmpty(who) ? "." : " called " + who + ".");
        }
    }

    /// <summary>
    /// fef.darkness - characters without darkvision are in the dark outdoors at night,
    /// unless they hold a torch or stand near a fire. Under the Darkness world switch.
    /// </summary>
    public static class FefDarkness
    {
        /// <summary>True when night has fallen, the character is outdoors in the open world, holds
        /// no torch in either hand, stands near no fire, and lacks darkvision.</summary>
        public static bool InDark(Player p)
        {
            // Always false unless the Darkness config entry exists and is enabled.
            if (p == null || FefV136Story.Darkness == null || !FefV136Story.Darkness.Value) return false;
            // Daytime, interiors and realm instances never count as dark.
            if (!EnvMan.IsNight() || p.InInterior() || FefRealm.InstanceAt(p.transform.position) != null) return false;
            if (FefRaceTraits.HasDarkvision(p)) return false;
            // A torch counts if it's in a hand.
            var w = p.GetCurrentWeapon();
            // A torch is found by a drop prefab name containing "Torch" (case-insensitive), in
            // either the current weapon or the left-hand item.
            if (w != null && w.m_dropPrefab != null && w.m_dropPrefab.name.IndexOf("Torch", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            var l = p.GetLeftItem();
            if (l != null && l.m_dropPrefab != null && l.m_dropPrefab.name.IndexOf("Torch", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            // Standing in a campfire's light counts too.
            try
            {
                // Any heat or fire effect area within 6 m lights the player. If the lookup throws,
                // it is ignored and the check goes on to report darkness.
                if (EffectArea.IsPointInsideArea(p.transform.position, EffectArea.Type.Heat | EffectArea.Type.Fire, 6f)) return false;
            }
            catch { }
            return true;
        }
    }

    /// <summary>
    /// fef.tools5e - thieves' tools trained through the tool list count as thieves' tools proficiency.
    /// </summary>
    [HarmonyPatch(typeof(FefSkills), nameof(FefSkills.ThievesToolsProficient))]
    public static class FefTools_Thieves_Patch
    {
        /// <summary>
        /// Runs after ThievesToolsProficient and only turns false into true, so it never removes
        /// proficiency the patched method grants.
        /// </summary>
        static void Postfix(Player p, ref bool __result)
        {
            if (!__result && p != null && FefTools.Trained(p).Contains("thieves' tools")) __result = true;
        }
    }
}
