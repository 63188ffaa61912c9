/*
 * Keeps each campaign chapter's sub-quest sheet: RSubQuest holds one task and packs it into a
 * delimited string, and FefSubQuests rolls a chapter's sheet from a seed, advances tasks from game
 * events and shows them in text and on the map. Kill, hunt, scene, escort and siege events and a
 * throttled server tick all feed the single Progress method, which caps the count and, when a task
 * completes, writes the journal, pays rewards, checks milestones and announces an opened threat.
 * ThreatOpen keeps a chapter's bosses locked until its required tasks are done. Shared static
 * state is the campaign read through C, the optional-done counter, LastEvent, the Opened journal
 * lines, the map pin table and two throttle timestamps.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    // "Realm Forge 3": campaign chapters open with a TASK SHEET - sub-quests the
    // party takes up on the road in. They change state on their own (enemies
    // dead, a camp cleared, a solved puzzle, an escorted charge delivered).
    // Locked storylines also stop staffing the bosses: a threat waits for the
    // chapter's required sub-quests.
    public class RSubQuest
    {
        public string Id; // "s<n>" within the campaign
        public string Type; // trail|hunt|escort|clear|puzzle|relic|interrogation|rescue|defend|lieutenant
        public string Title;
        /// <summary>
        /// Only FefSubQuests.Progress advances this, and it caps the value at Count; Unpack takes
        /// it as stored.
        /// </summary>
        public int Progress;
        public bool Optional;
        /// <summary>
        /// With Count 3, Progress 3 or more reads as done; Unpack raises Count to at least 1, so an
        /// unpacked task at Progress 0 is never done at once.
        /// </summary>
        public bool Done { get { return Progress >= Count; } }
        public string Target = ""; // kill this prefab (creature id)
        /// <summary>
        /// Number of steps the task needs; Roll sets 4 for a rescue, 6 for a clear and 1 or 2 for a
        /// hunt.
        /// </summary>
        public int Count = 1;
        /// <summary>
        /// '{' and '}' are the record and field separators used by Pack and PackAll, so they must
        /// not survive inside a field; the other replacements keep the packed text free of those
        /// characters too.
        /// </summary>
        private static string E(string s)
        {
            return (s ?? "").Replace("{", "(").Replace("}", ")").Replace("`", "'").Replace("^", " ").Replace("~", "-").Replace("|", "/").Replace("\n", " ");
        }

        /// <summary>
        /// Seven fields in a fixed order joined by '}', numbers in invariant culture so they parse
        /// back alike on any locale; for example "s1}hunt}Hunt the boar that prowls
        /// here}Boar}2}0}1".
        /// </summary>
        public string Pack()
        {
            return string.Join("}", new[] { E(Id), E(Type), E(Title), E(Target), Count.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Progress.ToString(System.Globalization.CultureInfo.InvariantCulture), Optional ? "1" : "0" });
        }

        public static RSubQuest Unpack(string s)
        {
            // '}' joins the fields of a record; '{' joins records.
            string[] a = s.Split(new[] { '}' });
            // A record with fewer than seven fields is dropped as null; extra fields are ignored.
            if (a.Length < 7) return null;
            // Fields are taken as stored, with no reversal of E; Count is floored at 1 so Done
            // cannot hold for a task that never started.
            return new RSubQuest { Id = a[0], Type = a[1], Title = a[2], Target = a[3], Count = Math.Max(1, RQuest.I(a[4])), Progress = RQuest.I(a[5]), Optional = a[6] == "1" };
        }

        /// <summary>
        /// A null or empty list packs to an empty string.
        /// </summary>
        public static string PackAll(List<RSubQuest> l) { return l == null || l.Count == 0 ? "" : string.Join("{", l.Select(x => x.Pack())); }
        /// <summary>
        /// Null input gives an empty list; empty records are skipped by the split and malformed
        /// ones by the null filter.
        /// </summary>
        public static List<RSubQuest> UnpackAll(string s) { return (s ?? "").Split(new[] { '{' }, StringSplitOptions.RemoveEmptyEntries).Select(Unpack).Where(x => x != null).ToList(); }
    }

    public static class FefSubQuests
    {
        /// <summary>
        /// Stage kind to the optional task types a chapter of that kind can draw; a kind not listed
        /// here falls back to hunt and clear in Roll.
        /// </summary>
        static readonly Dictionary<string, string[]> ByKind = new Dictionary<string, string[]>
        {
            { "village", new[] { "rescue", "escort", "defend" } },
            { "town", new[] { "rescue", "escort", "defend" } },
            { "ruin", new[] { "puzzle", "relic" } },
            { "camp", new[] { "clear", "hunt" } },
            { "castle", new[] { "interrogation", "lieutenant" } }
        };
        /// <summary>
        /// Read through null checks elsewhere, so callers before Init get the defaults 7 chapters
        /// and no sub-quest milestones.
        /// </summary>
        public static ConfigEntry<int> Chapters, PerChapter, MilestoneEvery, MilestoneSubs;
        /// <summary>
        /// Throttle timestamps in Time.time: the server tick runs at most every 2 seconds, the pin
        /// refresh every second.
        /// </summary>
        static float s_next, s_pinNext;
        /// <summary>
        /// Set only when a task completes, naming its type and realm.
        /// </summary>
        public static string LastEvent = "";

        /// <summary>
        /// Binds the four settings; CampaignChapters and SubQuestsPerChapter go in the Realm Forge
        /// section, the milestone pair in Campaign and DM.
        /// </summary>
        public static void Init(ConfigFile cfg)
        {
            Chapters = cfg.Bind("3 Realm Forge", "CampaignChapters", 7,
                FairyRacePlugin.AdminOnly("Chapters in a campaign built with fef campaign build when no count is given (the hub tavern isn't one).", new AcceptableValueRange<int>(3, 12)));
            PerChapter = cfg.Bind("3 Realm Forge", "SubQuestsPerChapter", 3,
                FairyRacePlugin.AdminOnly("Sub-quests in each campaign chapter: one required (it opens the chapter's threat), the rest optional. The lair gets one or two.", new AcceptableValueRange<int>(1, 4)));
            MilestoneEvery = cfg.Bind("3 Campaign and DM", "MilestoneEvery", 1,
                FairyRacePlugin.AdminOnly("Milestone levelling: a level every N campaign chapters won.", new AcceptableValueRange<int>(1, 6)));
            MilestoneSubs = cfg.Bind("3 Campaign and DM", "MilestoneSubs", 0,
                FairyRacePlugin.AdminOnly("Milestone levelling: also a level every N optional sub-quests done (0 = off).", new AcceptableValueRange<int>(0, 20)));
        }

        // ----- numbers ---------------------------------------------------

        public static int DefaultChapters { get { return Chapters == null ? 7 : Chapters.Value; } }

        // The chapters' levels climb evenly from the start level to the campaign's
        // cap, never past level 20.
        public static int ChapterLevel(int start, int i, int n, int cap)
        {
            // Example: start 3, cap 10, seven chapters, chapter 2 gives 3 + round(14 / 7) = 5, and
            // chapter 7 reaches the cap of 10.
            start = Mathf.Clamp(start, 1, 20);
            // A cap at or below the start, or no chapters, leaves every chapter at the start
            // level.
            if (cap <= start || n <= 0) return start;
            return Mathf.Clamp(start + Mathf.RoundToInt((float)(i * (cap - start)) / n), 1, 20);
        }


        // ----- rolling and openings ---------------------------------------

        // Client-side mirror of the sheet (enough for the journal and the map): for
        // a campaign Situation, with the stage kind the campaign's own plot uses.
        public static List<RSubQuest> Roll(string seed, int i, string kind, Realm r, bool lair, int per)
        {
            // Seeding from the campaign seed plus the chapter index ties every draw below to that
            // chapter.
            RealmRng g = new RealmRng(seed ?? "", "subs|" + i);
            string place = r != null ? r.Name : "the place";
            // Task s0 is always the required trail; every task drawn after it is optional.
            var list = new List<RSubQuest>
            {
                new RSubQuest { Id = "s0", Type = "trail", Title = lair ? "Find the way into " + place : "Find the trail: learn what troubles " + place + " and where it leads", Optional = false }
            };
            // In a lair 0 or 1 optional tasks are drawn; otherwise the per-chapter setting,
            // clamped to 1..4, less the trail, so a setting of 3 gives two optional tasks.
            int n = lair ? g.Int(0, 1) : Mathf.Clamp(per, 1, 4) - 1;
            string[] kinds;
            // A copy is taken because types are removed as they are drawn and the shared table
            // must stay whole.
            List<string> pool = new List<string>(ByKind.TryGetValue(kind ?? "", out kinds) ? kinds : new[] { "hunt", "clear" });
            // A lair draws only a lieutenant, unless its kind's pool already holds one, as a
            // castle's does.
            if (lair && !pool.Contains("lieutenant")) pool = new List<string> { "lieutenant" };
            // Tops the pool up with hunt and clear while it is smaller than n: a ruin needing 3
            // gets puzzle, relic and hunt, then stops before clear.
            foreach (string k in new[] { "hunt", "clear" }) if (pool.Count < n && !pool.Contains(k)) pool.Add(k);
            // Only non-social encounters with an Id or Creature can be quarry.
            var encs = r == null ? new List<REnc>() : r.Encounters.Where(e => !e.Social && !string.IsNullOrEmpty(e.Id ?? e.Creature)).ToList();
            // The loop also ends when the pool runs dry, so a sheet can hold fewer tasks than
            // asked for.
            for (int k = 0; k < n && pool.Count > 0; k++)
            {
                // Drawing without replacement keeps any type from appearing twice in one chapter.
                string t = pool[g.Int(0, pool.Count - 1)];
                pool.Remove(t);
                var s = new RSubQuest { Id = "s" + (k + 1), Type = t, Optional = true };
                // A lieutenant always takes the last encounter in the list; other types pick one
                // at random.
                REnc e = encs.Count > 0 ? (t == "lieutenant" ? encs[encs.Count - 1] : encs[g.Int(0, encs.Count - 1)]) : null;
                // Without an encounter, titles name a "beast" instead.
                string foe = e != null ? e.Creature : "beast";
                switch (t)
                {
                    case "rescue": s.Title = "Free the captives: drive off their captors"; s.Count = 4; break;
                    case "escort": s.Title = "See a traveller from the quest board safely to " + place; break;
                    case "defend": s.Title = "Hold " + place + " when the raiders come (a siege)"; break;
                    case "puzzle": s.Title = "Solve the riddle of the warded door"; break;
                    case "relic": s.Title = "Find the relic piece hidden in " + place; break;
                    case "clear": s.Title = "Clear out the second camp"; s.Count = 6; break;
                    // Target prefers the encounter's Id over its Creature; with no encounter the
                    // hunt turns into a clear of 3 kills while keeping its hunt title.
                    case "hunt": s.Title = "Hunt the " + foe.ToLowerInvariant() + " that prowls here"; s.Target = e != null ? e.Id ?? e.Creature : ""; s.Count = e != null ? 1 + g.Int(0, 1) : 3; if (e == null) s.Type = "clear"; break;
                    case "interrogation": s.Title = "Question a captive about what lies ahead"; break;
                    // Without an encounter it becomes a clear of 3 kills; otherwise Count stays 1,
                    // one kill of the target.
                    case "lieutenant": s.Title = "Bring down the lieutenant, " + foe.ToLowerInvariant(); s.Target = e != null ? e.Id ?? e.Creature : ""; if (e == null) { s.Type = "clear"; s.Count = 3; } break;
                }
                list.Add(s);
            }
            return list;
        }

        /// <summary>
        /// Read fresh on each use, so every method sees whichever campaign FefRealmPlus holds now.
        /// </summary>
        static RCampaign C { get { return FefRealmPlus.Campaign; } }
        /// <summary>
        /// Gives -1 with no campaign, a null realm or a realm in no chapter; otherwise the first
        /// matching chapter.
        /// </summary>
        public static int ChapterOf(string realm) { return C == null || realm == null ? -1 : C.Chapters.FindIndex(x => x.Realm == realm); }

        // Threat bosses wait for the chapter's required sub-quests; with no sheet
        // (an old campaign) the trail alone still gates, exactly as before.
        public static bool ThreatOpen(string realm)
        {
            int i = ChapterOf(realm);
            // A realm outside the campaign never waits on sub-quests.
            if (i < 0) return true;
            var l = C.Chapters[i].Subs;
            // A sheet with no required tasks opens at once, since All over nothing is true.
            if (l == null || l.Count == 0) return FefTale.Stage(realm) >= 2;
            // The trail is the exception: it is the story's own opening quest, it
            // wins the arrival race against the scene, and it must never be the
            // thing that locks the boss out. Done is enough, by any standing.
            return l.Where(s => !s.Optional).All(s => s.Done || (s.Type == "trail" && FefTale.Stage(realm) >= 2));
        }

        /// <summary>
        /// Incremented only by Progress and never reset here; milestones use the recount in
        /// CountOptionalDone instead.
        /// </summary>
        public static int OptionalDone { get; private set; } // party total, levels with the milestones

        /// <summary>
        /// Ignores a missing campaign or task, a task already done and non-positive steps; wasOpen
        /// is read before the change so a required task that unlocks the threat can be told apart.
        /// </summary>
        public static void Progress(int chapter, RSubQuest s, int n, string who)
        {
            RCampaign c = C;
            if (c == null || s == null || s.Done || n <= 0) return;
            bool wasOpen = ThreatOpen(c.Chapters[chapter].Realm);
            // Capped at Count, so the DM command passing the full Count completes a task in one
            // call.
            s.Progress = Mathf.Min(s.Count, s.Progress + n);
            FefRealmPlus.Dirty();
            // Partial progress ends here: journal, rewards and announcements happen only on
            // completion.
            if (!s.Done) return;
            string place = FefRealmPlus.RealmName(c.Chapters[chapter].Realm);
            FefTale.Journal("CAMPAIGN", "Done (" + place + "): " + s.Title + (string.IsNullOrEmpty(who) ? "" : " - " + who));
            if (s.Optional)
            {
                OptionalDone++;
                RealmRecord rec = FefRealm.Records.FirstOrDefault(x => x.Key == c.Chapters[chapter].Realm);
                // Coins are 10 per realm level, at least 10: a level 4 realm pays 40.
                int coin = 10 * Mathf.Max(1, rec != null ? rec.Level : 1);
                // Rescue, escort and interrogation grant inspiration and no coins; every other
                // optional task pays coins.
                bool rescue = s.Type == "rescue" || s.Type == "escort" || s.Type == "interrogation";
                // Reward failures are swallowed so the milestone check and LastEvent still run.
                try { FefTale.Reward("*", rescue ? 0 : coin, rescue, s.Title + " - done." + (rescue ? " Inspiration!" : " " + coin + " coins.")); } catch { }
                int every = MilestoneSubs != null ? MilestoneSubs.Value : 0;
                // The just-finished task is counted, so with every 3 the third, sixth and so on
                // each earn a level.
                if (every > 0 && CountOptionalDone(c) % every == 0) try { FefStory.Milestone("sub-quests done"); } catch { }
            }
            else if (!wasOpen && ThreatOpen(c.Chapters[chapter].Realm))
            {
                // Only the REQUIRED tasks lock the threat, so only finishing one
                // that opens it announces the threat.
                try { FefTale.BroadcastMsg("*", "The way is open - the threat of " + place + " will show itself."); } catch { }
            }
            LastEvent = s.Type + " done in " + FefRealmPlus.RealmName(c.Chapters[chapter].Realm);
        }

        /// <summary>
        /// Recounts completed optional tasks across every chapter; a chapter with no sheet adds
        /// nothing.
        /// </summary>
        public static int CountOptionalDone(RCampaign c)
        {
            return c == null ? 0 : c.Chapters.Sum(ch => (ch.Subs ?? new List<RSubQuest>()).Count(s => s.Optional && s.Done));
        }

        // ----- counters ---------------------------------------------------

        static IEnumerable<(int, RSubQuest)> Open(string realm, params string[] types)
        {
            // Lazily yields each unfinished task of the given types in the realm's chapter, with
            // its index; callers take a ToList snapshot before calling Progress on the results.
            var c = C;
            if (c == null) yield break;
            int i = ChapterOf(realm);
            if (i < 0) yield break;
            foreach (RSubQuest s in c.Chapters[i].Subs ?? new List<RSubQuest>()) if (!s.Done && types.Contains(s.Type)) yield return (i, s);
        }

        /// <summary>
        /// Every kill in the realm advances each open clear and rescue by one, whatever the
        /// creature.
        /// </summary>
        public static void OnKill(string realm)
        {
            foreach (var (i, s) in Open(realm, "clear", "rescue").ToList()) Progress(i, s, 1, "");
        }

        /// <summary>
        /// A task with no Target accepts any creature; otherwise the id must match
        /// case-insensitively.
        /// </summary>
        public static void OnHunt(string creatureId, string realm)
        {
            foreach (var (i, s) in Open(realm, "hunt", "lieutenant").ToList())
                if (string.IsNullOrEmpty(s.Target) || s.Target.Equals(creatureId, StringComparison.OrdinalIgnoreCase)) Progress(i, s, 1, "");
        }

        public static void OnScene(string kind, string realm, string summary)
        {
            // A null summary becomes empty so the string tests below cannot throw.
            summary = summary ?? "";
            // Only a summary starting with "solved" counts; "solved by the party" credits "the
            // party" in the journal.
            if (kind == "puzzle" && summary.StartsWith("solved")) foreach (var (i, s) in Open(realm, "puzzle").ToList()) Progress(i, s, 1, summary.Replace("solved by ", ""));
            // Any interrogation ending other than stopped, timed out or error counts as success.
            if (kind == "interrogation" && summary != "stopped" && summary != "timed out" && summary != "error")
                foreach (var (i, s) in Open(realm, "interrogation").ToList()) Progress(i, s, 1, "");
        }

        /// <summary>
        /// Completes any open escort in the realm at once, since escorts need one step.
        /// </summary>
        public static void OnEscorted(string realm)
        {
            foreach (var (i, s) in Open(realm, "escort").ToList()) Progress(i, s, 1, "");
        }

        /// <summary>
        /// No realm is passed, so the held siege is credited to the current chapter; a campaign
        /// past its last chapter is skipped.
        /// </summary>
        public static void OnSiegeHeld()
        {
            RCampaign c = C;
            if (c == null || c.Current >= c.Chapters.Count) return;
            foreach (var (i, s) in Open(c.Chapters[c.Current].Realm, "defend").ToList()) Progress(i, s, 1, "");
        }

        // Trail and relic: a server-side tick over every chapter's sheet.
        public static void ServerTick()
        {
            // Runs only on the server and at most every 2 seconds.
            if (!FefRealmPlus.IsServer || Time.time < s_next) return;
            s_next = Time.time + 2f;
            RCampaign c = C;
            if (c == null) return;
            // Walks every chapter, not just the current one, so a trail or relic finished in an
            // earlier realm still completes.
            for (int i = 0; i < c.Chapters.Count; i++)
            {
                RChapter ch = c.Chapters[i];
                if (ch.Subs == null) continue;
                foreach (RSubQuest s in ch.Subs)
                {
                    if (s.Done) continue;
                    if (s.Type == "trail" && FefTale.Stage(ch.Realm) >= 2) Progress(i, s, 1, "");
                    else if (s.Type == "relic" && FefTale.ItemState("r" + i) == 2) Progress(i, s, 1, "");
                }
            }
        }

        // ----- presentation -----------------------------------------------

        public static string Box(RSubQuest s)
        {
            // For example "[ ] Clear out the second camp (2/6)"; a one-step task shows no
            // fraction, and required tasks carry a suffix.
            return (s.Done ? "[x] " : "[ ] ") + s.Title + (s.Count > 1 ? " (" + s.Progress + "/" + s.Count + ")" : "") + (s.Optional ? "" : " - required");
        }

        public static string ChapterText(RChapter ch)
        {
            // An empty string for no sheet, which the DM command turns into "(no sub-quests)".
            return ch == null || ch.Subs == null || ch.Subs.Count == 0 ? "" : string.Join("\n", ch.Subs.Select(s => "    " + Box(s)));
        }

        /// <summary>
        /// Null when there is no campaign, it has ended, or the current chapter has no unfinished
        /// required task.
        /// </summary>
        public static string NextRequired()
        {
            RCampaign c = C;
            if (c == null || c.Current >= c.Chapters.Count) return null;
            return (c.Chapters[c.Current].Subs ?? new List<RSubQuest>()).FirstOrDefault(x => !x.Optional && !x.Done)?.Title;
        }

        // The task sheet goes into the journal as each new realm is entered.
        public static readonly List<string> Opened = new List<string>();

        /// <summary>
        /// Opened is cleared before the sheet is checked, so it only ever holds the lines of the
        /// last chapter opened; finished tasks are left out.
        /// </summary>
        public static void JournalOpen(RCampaign c, int i)
        {
            if (c == null || i < 0 || i >= c.Chapters.Count) return;
            RChapter ch = c.Chapters[i];
            Opened.Clear();
            if (ch.Subs == null) return;
            string r = FefRealmPlus.RealmName(ch.Realm);
            foreach (RSubQuest s in ch.Subs.Where(x => !x.Done))
            {
                string line = "Task (" + r + "): " + s.Title + (s.Count > 1 ? " (" + s.Count + ")" : "") + (s.Optional ? " - optional" : " - required");
                Opened.Add(line);
                // A logging failure is swallowed so the remaining lines are still listed.
                try { FefCampaign.Log("CAMPAIGN", line); } catch { }
            }
        }

        /// <summary>
        /// Fixed labels for most types; hunt, lieutenant and any other type fall to the title.
        /// </summary>
        public static string PinLabel(RSubQuest s)
        {
            switch (s.Type)
            {
                case "trail": return "Find the trail";
                case "escort": return "Escort";
                case "defend": return "Hold the place";
                case "puzzle": return "Warded door";
                case "relic": return "Relic piece";
                case "interrogation": return "Question a captive";
                case "rescue": return "Free the captives";
                case "clear": return "Clear the camp";
                default:
                    // Text before the first colon, or the first 40 characters; a colon at position
                    // 0 falls to truncation.
                    int n = s.Title.IndexOf(':');
                    return n > 0 ? s.Title.Substring(0, n) : (s.Title.Length > 40 ? s.Title.Substring(0, 40) : s.Title);
            }
        }

        /// <summary>
        /// Keyed by realm and task id, as in "realmkey|s1", so pins of different chapters never
        /// collide.
        /// </summary>
        static readonly Dictionary<string, Minimap.PinData> s_pins = new Dictionary<string, Minimap.PinData>();
        /// <summary>
        /// A copy of positions only, so callers cannot change the live pins.
        /// </summary>
        public static Dictionary<string, Vector3> Pins { get { return s_pins.ToDictionary(kv => kv.Key, kv => kv.Value.m_pos); } }

        /// <summary>
        /// Throttled to once a second unless now is set; with no minimap, player or campaign the
        /// wanted set stays empty and every pin is removed.
        /// </summary>
        public static void ClientPins(bool now = false)
        {
            if (!now && Time.time < s_pinNext) return;
            s_pinNext = Time.time + 1f;
            Minimap m = Minimap.instance;
            Player p = Player.m_localPlayer;
            var want = new Dictionary<string, (Vector3, string)>();
            RCampaign c = C;
            if (m != null && p != null && c != null)
            {
                FefRealmBuild.Instance inst = FefRealm.InstanceAt(p.transform.position);
                int i = inst != null ? ChapterOf(inst.Key) : -1;
                // Pins show only in the realm the player stands in, and only if its chapter is the
                // current one or earlier.
                if (i >= 0 && i <= c.Current && c.Chapters[i].Subs != null)
                    foreach (RSubQuest s in c.Chapters[i].Subs.Where(x => !x.Done))
                        want[inst.Key + "|" + s.Id] = (Target(inst, i, s, p), PinLabel(s));
            }
            // Drop pins no task is asking for any more, and say where the rest are.
            foreach (string key in s_pins.Keys.ToList())
            {
                // A pin stays if still wanted and within 2 units of its new target (squared
                // distance 4); a moved target loses its pin and is re-pinned below.
                if (want.TryGetValue(key, out var w) && (s_pins[key].m_pos - w.Item1).sqrMagnitude < 4f) continue;
                try { m?.RemovePin(s_pins[key]); } catch { }
                s_pins.Remove(key);
            }
            if (m == null) return;
            foreach (var kv in want)
                if (!s_pins.ContainsKey(kv.Key))
                    try { s_pins[kv.Key] = m.AddPin(kv.Value.Item1, Minimap.PinType.Icon3, kv.Value.Item2, false, false, 0L, default(Splatform.PlatformUserID)); } catch { }
        }

        // Where a task's map pin points is where the task IS: the living quarry of a
        // hunt, the lair's lieutenant, the relic piece, the storyline's witness or
        // lead for the trail.
        static Vector3 Target(FefRealmBuild.Instance inst, int i, RSubQuest s, Player p)
        {
            // The trail points at the witness once the tale reaches stage 1 and one is named, else
            // at the lead, and only if that NPC stands inside the instance.
            if (s.Type == "trail") { FefTale.Spine sp = FefTale.SpineAt(inst.Key); string who = sp == null ? null : FefTale.Stage(inst.Key) >= 1 && sp.WitnessName != null ? sp.WitnessName : sp.LeadName; FefRealmNpc host = who == null ? null : FefRealmNpc.All.FirstOrDefault(x => x != null && x.Npc != null && x.Npc.Name == who && inst.Contains(x.transform.position, 1.15f)); if (host != null) return host.transform.position; }
            if (s.Type == "relic") { GameObject o = FefTaleWorld.RelicObject("r" + i); if (o != null && inst.Contains(o.transform.position, 1.15f)) return o.transform.position; }
            // Kill tasks point at the nearest living, untamed, non-player creature inside the
            // instance, measured by squared distance from the player.
            if (s.Type == "hunt" || s.Type == "lieutenant" || s.Type == "clear" || s.Type == "rescue")
            {
                Vector3 me = p.transform.position;
                bool named = (s.Type == "hunt" || s.Type == "lieutenant") && !string.IsNullOrEmpty(s.Target);
                Character best = null; float bd = float.MaxValue;
                foreach (Character c in Character.GetAllCharacters())
                {
                    if (c == null || c.IsPlayer() || c.IsDead() || c.IsTamed() || c.m_faction == Character.Faction.Players || !inst.Contains(c.transform.position, 1.15f)) continue;
                    // A named target matches its prefab name or the same name with an "FEF_"
                    // prefix.
                    if (named) { string pn = Utils.GetPrefabName(c.gameObject); if (!pn.Equals(s.Target, StringComparison.OrdinalIgnoreCase) && !pn.Equals("FEF_" + s.Target, StringComparison.OrdinalIgnoreCase)) continue; }
                    float d = (c.transform.position - me).sqrMagnitude;
                    if (d < bd) { bd = d; best = c; }
                }
                if (best != null) return best.transform.position;
            }
            // With nothing found, the pin falls back to the instance anchor.
            return inst.Anchor;
        }

        // ----- admin ------------------------------------------------------

        public static void Commands()
        {
            // Arguments: a required chapter number, an optional task number and an optional
            // "done".
            FefCmd cmd = FefAdmin.With(FefAdmin.Add("campaign sub", "DM: a chapter's sub-quests: fef campaign sub <chapter> lists them, fef campaign sub <chapter> <n> done completes one.", true),
            FefArg.Int, "chapter", true, FefArg.Int, "n", false, FefArg.Text, "done", false);
            cmd.Local = a => FefAdmin.ServerLocal(cmd, a);
            cmd.Server = a =>
            {
                // The campaign is loaded on the server before it is read.
                FefRealmPlus.ServerLoad();
                RCampaign c = C;
                if (c == null) return "No campaign.";
                // Chapter numbers are 1-based and clamped, so 0 picks the first chapter and 99 the
                // last.
                int i = Mathf.Clamp(RQuest.I(a[0]) - 1, 0, c.Chapters.Count - 1);
                RChapter ch = c.Chapters[i];
                if (a.Length >= 2 && ch.Subs != null)
                {
                    int n = RQuest.I(a[1]);
                    // Task numbers are 1-based; out of range gives null and the message below.
                    var s = ch.Subs.ElementAtOrDefault(n - 1);
                    if (s == null) return "Chapter " + (i + 1) + " has no sub-quest " + n + ".";
                    // Passing the full Count runs the normal completion path with its journal line
                    // and rewards; a task already done is left as it is.
                    if (a.Length >= 3 && a[2].Equals("done", StringComparison.OrdinalIgnoreCase)) Progress(i, s, s.Count, "the DM");
                    return Box(s);
                }
                // With no task number, or no sheet, the whole chapter is listed.
                return ch.Title + ":\n" + (ChapterText(ch).Length > 0 ? ChapterText(ch) : "    (no sub-quests)");
            };
        }
    }

    // ----- hooks ------------------------------------------------------------

    [HarmonyPatch(typeof(FefDmScenes), "End")]
    public static class FefSubQuests_Scene_Patch
    {
        /// <summary>
        /// Runs before End, reading the scene held in FefDmScenes.Active; errors are logged, not
        /// rethrown, so End still runs.
        /// </summary>
        static void Prefix(string summary)
        {
            var s = FefDmScenes.Active;
            if (s == null) return;
            try { FefSubQuests.OnScene(s.Kind, s.Realm, summary); } catch (Exception e) { Jotunn.Logger.LogWarning("sub-quests: scene: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(FefSiege), "Stop")]
    public static class FefSubQuests_Siege_Patch
    {
        /// <summary>
        /// Runs after Stop; any reason containing "holds" counts as a held siege, and errors are
        /// swallowed.
        /// </summary>
        static void Postfix(string why)
        {
            try { if (why != null && why.Contains("holds")) FefSubQuests.OnSiegeHeld(); } catch { }
        }
    }
}
