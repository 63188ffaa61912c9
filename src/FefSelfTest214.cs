/*
 * Runs a scripted check of chapter sub-quests against a live game, as a sequence of named steps
 * that each throw through E when a condition fails. Steps share the campaign `c`, the realm `keys`
 * and the saved toggle values, so they must run in order. The first step builds the campaign that
 * every later step reads, and the last removes it and restores what was saved. The steps in
 * between cover the rolled quests, the journal lines, map pins, chapter levels, threat gating,
 * event hooks, save round trips and campaign-file quest lines.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    // Sub-quests (v214).
    //
    // Every chapter gets a few sub-quests (the first, a trail, required, the rest
    // optional), each one ticked off by the things that already happen in the
    // place: kills, hunts, done and failed TaleScenes, escorts and sieges. The
    // threat waits on the required ones.
    //
    // They are another list on the campaign, so an old save unpacks with none and
    // the campaign plays as it always has. A campaign file can name them per chapter
    // ("quest: hunt Boar 2 optional").
    public static class FefSelfTest214
    {
        /// <summary>
        /// Any false condition throws with the given text, so a step stops at its first failed
        /// check.
        /// </summary>
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        // The admin's own reply, shown line by line, and kept.
        private static string Fef(string line, Action<string> Log)
        {
            // Sends one admin command and trims its reply, which later checks search for text such
            // as "[x]" or a failure reason.
            string got = FefAdmin.RunForTest(line).Trim();
            // Multi-line replies are indented under the command so each one reads as a block in
            // the log.
            Log("  > fef " + line + "\n    " + got.Replace("\n", "\n    "));
            return got;
        }

        /// <summary>
        /// Hands the step sequence over as an IEnumerator, the form a Unity coroutine takes, one
        /// yielded object per step.
        /// </summary>
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (object o in Steps(player, Step, Log)) yield return o;
        }

        private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // The live campaign and both sub-quest toggles are kept here and put back in the
            // cleanup step, so running the test leaves the game as it found it.
            RCampaign saved = FefRealmPlus.Campaign;
            // Collects the hub and chapter realm keys as they are created, so cleanup removes only
            // these realms.
            List<string> keys = new List<string>();
            RCampaign c = null;
            int chapters0 = FefSubQuests.Chapters.Value;
            int per0 = FefSubQuests.PerChapter.Value;

            // A campaign with no count: 7 chapters, the toggle decides how many
            // sub-quests each one gets, and the threat waits on the required ones.
            yield return Step("v214 a campaign with no count: 7 chapters and their sub-quests", () =>
            {
                // Clearing the campaign first makes the build command create a new one instead of
                // reusing the live one.
                FefRealmPlus.Campaign = null;
                FefRealmPlus.Dirty();
                FefSubQuests.Chapters.Value = 7;
                FefSubQuests.PerChapter.Value = 3;
                string made = Fef("campaign build selftest_long 3", Log);
                c = FefRealmPlus.Campaign;
                // The null-conditional guard lets the failure message still build when no campaign
                // was made.
                E(c != null && c.Chapters.Count == 7, "chapters: " + (c?.Chapters.Count ?? 0) + " - " + made);
                keys.Add(c.Hub);
                keys.AddRange(c.Chapters.Select(x => x.Realm));
                for (int i = 0; i < c.Chapters.Count; i++)
                {
                    RChapter ch = c.Chapters[i];
                    bool last = i == c.Chapters.Count - 1;
                    Log("  " + ch.Title + ": " + string.Join(" | ", ch.Subs.Select(s => s.Type + (s.Optional ? "" : "*"))));
                    // The last chapter may hold only 1 or 2 sub-quests, while every other chapter
                    // must hold 2 to 4.
                    E(last ? ch.Subs.Count >= 1 && ch.Subs.Count <= 2 : ch.Subs.Count >= 2 && ch.Subs.Count <= 4,
                        ch.Title + " has " + ch.Subs.Count + " sub-quests");
                    // Each chapter must open with a required trail, and every sub-quest after it
                    // must be optional.
                    E(ch.Subs[0].Type == "trail" && !ch.Subs[0].Optional, ch.Title + ": the first sub-quest isn't the required trail");
                    E(ch.Subs.Skip(1).All(s => s.Optional), ch.Title + ": an extra is required");
                }

                // The same seed rolls the same sub-quests.
                RCampaign again = FefRealmPlus.Plan("selftest long", 3, 7);
                // Planning again with 3 and 7 must give the same type, target and count in every
                // chapter, in the same order.
                for (int i = 0; i < 7; i++)
                    E(string.Join(",", again.Chapters[i].Subs.Select(s => s.Type + s.Target + s.Count))
                        == string.Join(",", c.Chapters[i].Subs.Select(s => s.Type + s.Target + s.Count)), "chapter " + (i + 1) + " rolled different sub-quests");

                // At least 12 kinds must be known.
                E(FefRealmPlus.Kinds.Length >= 12, "the kinds list wasn't extended");

                Log("  journal: " + string.Join(" / ", FefSubQuests.Opened));
                // Building the campaign must open one journal line per sub-quest of chapter 1.
                E(FefSubQuests.Opened.Count == c.Chapters[0].Subs.Count, "chapter 1 opened with " + FefSubQuests.Opened.Count + " journal lines for " + c.Chapters[0].Subs.Count + " sub-quests");
                // Lines are paired with sub-quests in order, so each line must hold its quest's
                // title and end in "optional" or "required".
                E(FefSubQuests.Opened.Zip(c.Chapters[0].Subs, (l, s) => l.Contains(s.Title) && l.EndsWith(s.Optional ? "optional" : "required")).All(x => x),
                    "a journal line doesn't match its sub-quest");
            }, 0.5f);

            yield return Step("v214 go into chapter 1", () => { Fef("realm open " + c.Chapters[0].Realm, Log); }, 12f);

            // A pin per open sub-quest, on this machine only.
            yield return Step("v214 a map pin per open sub-quest", () =>
            {
                // Refreshes this client's pins before reading them.
                FefSubQuests.ClientPins(true);
                // Finds the realm instance the player stands in.
                FefRealmBuild.Instance inst = FefRealm.InstanceAt(player.transform.position);
                E(inst != null && inst.Key == c.Chapters[0].Realm, "not in chapter 1's place");
                Dictionary<string, Vector3> pins = FefSubQuests.Pins;
                Log("  pins: " + string.Join(", ", pins.Select(kv => kv.Key + " " + (kv.Value - inst.Anchor).ToString("0") + " from the centre").ToArray()));
                // Pin keys take the form realm key, "|", sub-quest Id. Every open quest needs one.
                foreach (RSubQuest s in c.Chapters[0].Subs.Where(x => !x.Done))
                    E(pins.ContainsKey(inst.Key + "|" + s.Id), "no pin for " + s.Type);
                // An equal count rules out pins for done quests or for other realms.
                E(pins.Count == c.Chapters[0].Subs.Count(x => !x.Done), "pins for done sub-quests or other places");

                // The trail leads to the tale's lead: its pin is on him, if he
                // stands in the place.
                E(Minimap.instance.m_pins.Count(pn => pn.m_name == FefSubQuests.PinLabel(c.Chapters[0].Subs[0])) >= 1, "the trail's pin isn't on the map");
                FefTale.Spine sp = FefTale.SpineAt(inst.Key);
                // A lead only counts if he stands inside the instance, using a 1.15 margin on its
                // bounds.
                FefRealmNpc n = sp == null ? null : FefRealmNpc.All.FirstOrDefault(x => x != null && x.Npc != null && x.Npc.Name == sp.LeadName && inst.Contains(x.transform.position, 1.15f));
                Log("  lead " + (sp?.LeadName ?? "-") + (n != null ? " at " + (n.transform.position - inst.Anchor).ToString("0") : " not here"));
                // "s0" is the trail's Id. When the lead is present, its pin must lie within 1 unit
                // of him on the ground plane.
                if (n != null) E(Utils.DistanceXZ(pins[inst.Key + "|s0"], n.transform.position) < 1.0f, "the trail's pin isn't on " + sp.LeadName);
            }, 0.2f);

            yield return Step("v214 leave the place", () => { Fef("realm leave", Log); }, 12f);

            yield return Step("v214 the pins go when you leave", () =>
            {
                // Pins are refreshed after leaving, so any pin still held is a leftover.
                FefSubQuests.ClientPins(true);
                E(FefSubQuests.Pins.Count == 0, FefSubQuests.Pins.Count + " pins left after leaving");
            }, 0.2f);

            // The level: a 7-chapter campaign climbs to the cap and keeps it.
            yield return Step("v214 the level curve ends at the cap", () =>
            {
                // The expected values below use a start level of 3.
                int cap = PlayerLevel.MaxLevel, start = 3;
                // The seventh of 7 chapters must sit exactly at the cap.
                E(FefSubQuests.ChapterLevel(3, 7, 7, cap) == cap, "the lair's level isn't the cap");
                // Chapter 1 is one seventh of the way from start to cap. With a cap of 17, that is
                // 3 + round(14 / 7) = 5.
                E(FefSubQuests.ChapterLevel(3, 1, 7, cap) == start + Mathf.RoundToInt((cap - start) / 7f), "chapter 1's level");
                // A start of 15 above a cap of 12 stays at 15 instead of being pulled down.
                E(FefSubQuests.ChapterLevel(15, 3, 7, 12) == 15, "a start above the cap stays");
                RealmRecord lair = FefRealm.Records.FirstOrDefault(r => r.Key == c.Chapters[6].Realm);
                RealmRecord one = FefRealm.Records.FirstOrDefault(r => r.Key == c.Chapters[0].Realm);
                Log("  levels: chapter 1 " + one?.Level + ", lair " + lair?.Level + ", cap " + cap);
                // Only the lair's stored level is checked. Chapter 1's level is logged but not
                // asserted.
                E(lair != null && lair.Level == cap, "the lair was built at level " + lair?.Level);
            }, 0.1f);

            yield return Step("v214 the required sub-quest gates the threat", () =>
            {
                string r = c.Chapters[0].Realm;
                // The threat must stay shut until the required trail is done.
                E(!FefSubQuests.ThreatOpen(r), "the threat is open before the trail");
                Fef("campaign sub 1", Log);
                // Marks sub-quest 1 of chapter 1 done through the admin command.
                Fef("campaign sub 1 1 done", Log);
                E(c.Chapters[0].Subs[0].Done, "fef campaign sub didn't complete it");
                E(FefSubQuests.ThreatOpen(r), "the threat stays shut with the required sub-quest done");
            }, 0.1f);

            // Each hook ticks its kind off, the optional ones first.
            yield return Step("v214 every hook moves its kind on", () =>
            {
                // Uses chapter 2, the one made current below for the siege hook.
                RChapter ch = c.Chapters[1];
                string r = ch.Realm;
                // wipe it to one of each kind, then land one event in each
                ch.Subs = new List<RSubQuest>
                {
                    new RSubQuest { Id = "s0", Type = "trail", Title = "t" },
                    new RSubQuest { Id = "s1", Type = "clear", Title = "c", Count = 2, Optional = true },
                    new RSubQuest { Id = "s2", Type = "hunt", Title = "h", Target = "Boar", Optional = true },
                    new RSubQuest { Id = "s3", Type = "puzzle", Title = "p", Optional = true },
                    new RSubQuest { Id = "s4", Type = "interrogation", Title = "i", Optional = true },
                    new RSubQuest { Id = "s5", Type = "escort", Title = "e", Optional = true },
                    new RSubQuest { Id = "s6", Type = "defend", Title = "d", Optional = true }
                };
                // Two kills meet the clear quest's count of 2.
                FefSubQuests.OnKill(r);
                FefSubQuests.OnKill(r);
                // A wolf must not count towards a boar hunt.
                FefSubQuests.OnHunt("Wolf", r);
                E(!ch.Subs[2].Done, "a wolf counted for a boar hunt");
                FefSubQuests.OnHunt("Boar", r);
                // An "unsolved" result must not complete the puzzle. The "solved by" result below
                // does.
                FefSubQuests.OnScene("puzzle", r, "unsolved");
                E(!ch.Subs[3].Done, "an unsolved riddle counted");
                FefSubQuests.OnScene("puzzle", r, "solved by " + player.GetPlayerName());
                FefSubQuests.OnScene("interrogation", r, "spare");
                FefSubQuests.OnEscorted(r);
                // OnSiegeHeld takes no realm, so the current chapter is set to index 1 to aim it
                // at this chapter, then restored.
                int cur = c.Current;
                c.Current = 1;
                FefSubQuests.OnSiegeHeld();
                c.Current = cur;

                Log("  " + FefSubQuests.ChapterText(ch).Replace("\n", " /"));
                // Every optional quest must now be done.
                E(ch.Subs.Skip(1).All(s => s.Done), "not every hook worked: " + string.Join(", ", ch.Subs.Skip(1).Where(s => !s.Done).Select(s => s.Type)));
                // The trail was never completed, so all the optional quests together must still
                // leave the threat shut.
                E(!ch.Subs[0].Done && !FefSubQuests.ThreatOpen(r), "optional sub-quests opened the threat");
                E(FefRealmPlus.CampaignText().Contains("[x]"), "the status doesn't list the sub-quests");
            }, 0.1f);

            // The next chapter's journal lines, and the back step that puts them away.
            yield return Step("v214 the next chapter opens with its journal lines", () =>
            {
                // Clearing the journal first means only lines opened by the advance are counted.
                FefSubQuests.Opened.Clear();
                Fef("campaign advance", Log);
                RChapter next = c.Chapters[1];
                Log("  journal: " + string.Join(" / ", FefSubQuests.Opened));
                E(c.Current == 1, "didn't advance");
                // The previous step left only the trail open in chapter 2, so one journal line is
                // expected.
                E(FefSubQuests.Opened.Count == next.Subs.Count(s => !s.Done), FefSubQuests.Opened.Count + " journal lines for " + next.Subs.Count(s => !s.Done) + " open sub-quests");
                E(FefSubQuests.Opened.All(l => l.Contains(FefRealmPlus.RealmName(next.Realm))), "a line doesn't name the place");
                // Undoes the advance so chapter 1 stays current for the later steps.
                Fef("campaign back", Log);
                E(c.Current == 0, "campaign back didn't undo it");
            }, 0.2f);

            // Round trips: Pack/Unpack, and an old save with no sub-quest list.
            yield return Step("v214 pack and unpack, and an old save", () =>
            {
                // Each chapter's quests must come back with the same type, progress, optional flag
                // and title, in the same order.
                RCampaign u = RCampaign.Unpack(c.Pack());
                E(u != null && u.Chapters.Count == 7, "no round trip");
                for (int i = 0; i < 7; i++)
                    E(u.Chapters[i].Subs.Count == c.Chapters[i].Subs.Count
                        && u.Chapters[i].Subs.Zip(c.Chapters[i].Subs, (a, b) => a.Type == b.Type && a.Progress == b.Progress && a.Optional == b.Optional && a.Title == b.Title).All(x => x),
                        "chapter " + (i + 1) + " didn't round-trip");

                // The old layout, with no sub-quest list.
                RCampaign old = RCampaign.Unpack(string.Join("~", "s", "n", "v", c.Hub, "0",
                    string.Join("^", c.Chapters.Select(x => x.Realm + "`t`g`0`i"))));
                // A save with no sub-quest field must load with empty quest lists, not fail.
                E(old != null && old.Chapters.Count == 7 && old.Chapters.All(x => x.Subs.Count == 0), "an old save didn't load with no sub-quests");
            }, 0.1f);

            // A campaign file names them.
            string file = "selftest_quests";
            yield return Step("v214 quest: lines in a campaign file", () =>
            {
                // The clear line has no count, and the loader must fill in 6 for it.
                File.WriteAllText(FefCampaignFile.PathOf(file),
                    "name: Quest Lines\nvillain: Someone\nlevel: 3\nhub: quest lines hub\n\n" +
                    "chapter: One\n  kind: camp\n  quest: trail\n  quest: hunt Boar 2 optional\n  quest: clear optional\n");
                // Receives the loader's reason when the load fails.
                string why;
                CampaignDef d = FefCampaignFile.Load(file, out why);
                E(d != null, "didn't load: " + why);
                // Builds the sub-quest list from the first chapter definition.
                var subs = FefCampaignFile.SubsOf(d.Chapters[0], "One");
                Log("  " + string.Join(" | ", subs.Select(FefSubQuests.Box)));
                E(subs.Count == 3 && subs[0].Type == "trail" && !subs[0].Optional, "the trail line");
                E(subs[1].Type == "hunt" && subs[1].Target == "Boar" && subs[1].Count == 2 && subs[1].Optional, "the hunt line");
                E(subs[2].Type == "clear" && subs[2].Count == 6 && subs[2].Optional, "the clear line");

                // An unknown quest type must make the whole file fail to load, with a reason that
                // names the quest type.
                File.WriteAllText(FefCampaignFile.PathOf(file), "name: Bad\nhub: x\n\nchapter: One\n  quest: sing\n");
                E(FefCampaignFile.Load(file, out why) == null && why.Contains("quest type"), "a bad quest type loaded: " + why);

                // An exported plan carries them, as quest: lines.
                E(FefCampaignFile.Write(FefCampaignFile.FromPlan("selftest long", 3, 7)).Contains("  quest: trail"), "an exported plan has no quest lines");
            }, 0.1f);

            yield return Step("v214 cleanup", () =>
            {
                // A failure to delete the file is ignored, so the rest of cleanup still runs.
                try { File.Delete(FefCampaignFile.PathOf(file)); } catch { }
                Fef("campaign remove", Log);
                // Skips empty or repeated keys, and removes only realms that still have a record.
                foreach (string k in keys.Where(j => !string.IsNullOrEmpty(j)).Distinct())
                    if (FefRealm.Records.Any(r => r.Key == k)) Fef("realm remove " + k, Log);
                FefSubQuests.Chapters.Value = chapters0;
                FefSubQuests.PerChapter.Value = per0;
                // The saved campaign goes back last, followed by Dirty, after the test campaign
                // and its realms are gone.
                FefRealmPlus.Campaign = saved;
                FefRealmPlus.Dirty();
            }, 0.5f);
        }
    }
}
