/*
 * Runs a per-campaign traitor mystery. The culprit, the shortlist and the clue order are never
 * stored; each is recomputed from the campaign seed with stable hashes, so every caller gets the
 * same answer. Progress lives only in realm flags: the clue count, each suspect's questioning
 * verdict, the solved or fled text, and the wrong-accusation count and day. Flags are read through
 * FefRealmPlus.Get/Has and written as "set|realm|flag|value" messages. Clue, Question and Accuse
 * are player commands, and Text summarizes the state. When Accuse ends the mystery it calls
 * FefMysteryShow.Refresh, so the next Tick hides the culprit's NPC objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// MP-08: the traitor. Deterministic culprit per campaign: a shortlist of suspects
    /// with graded clues, an interview that can ring true or run cold by skill
    /// checks, and an accusation that either unmasks the traitor (inspiration, the
    /// enemy's doom clock resets) or, after two wrong guesses, lets the traitor
    /// slip away. All state host-owned in realm flags.
    /// </summary>
    public static class FefMystery
    {
        /// <summary>
        /// Realm-flag namespace for the mystery's own state. Per-place "clue" flags and the culprit
        /// realm's "exposed" flag are written under other keys.
        /// </summary>
        public const string Key = "_mystery";

        /// <summary>Day override for tests; -1 uses the host's own clock.</summary>
        public static int TestDay = -1;
        /// <summary>
        /// The accusation cooldown compares against this day. With no TestDay and no EnvMan
        /// instance it is 0, so every day reads as the same day.
        /// </summary>
        static int Today => TestDay >= 0 ? TestDay : (EnvMan.instance != null ? EnvMan.instance.GetDay() : 0);
        /// <summary>
        /// Seed most recently claimed in this process. Claim also returns early on it, so calling
        /// Claim again before the stored seed flag comes back sends nothing a second time.
        /// </summary>
        static string s_claimed;

        /// <summary>Start a fresh lead per campaign: when the stored seed belongs to
        /// another campaign, its mystery flags are reset and the new seed is stamped.</summary>
        public static void Claim(RCampaign c)
        {
            if (c == null) return;
            var seed = FefRealmPlus.Get(Key, "seed");
            // A null campaign seed is treated as "" on both comparisons.
            if (seed == (c.Seed ?? "") || s_claimed == (c.Seed ?? "")) return;
            // The seed is recorded before sending. The reset below walks a snapshot of the local
            // flag memory and sends 0 only for flags not already "0", leaving "seed" to be
            // overwritten by the stamp.
            s_claimed = c.Seed ?? "";
            // A stored seed is always another campaign's: retire its flags first,
            // then stamp the new seed.
            if (seed != null && FefRealmPlus.Memory.TryGetValue(Key, out var mem))
                foreach (var k in mem.Keys.ToList())
                    if (k != "seed" && mem[k] != "0") FefRealmPlus.Send("set|" + Key + "|" + k + "|0");
            FefRealmPlus.Send("set|" + Key + "|seed|" + FefRep.Clean(c.Seed));
        }

        /// <summary>
        /// Picks "an" when the word starts with an upper-case A, E, I, O or U, otherwise "a". For
        /// example, A("Elf") gives "an Elf".
        /// </summary>
        static string A(string w) => (w.StartsWith("A") || w.StartsWith("E") || w.StartsWith("I") || w.StartsWith("O") || w.StartsWith("U") ? "an " : "a ") + w;

        /// <summary>Suspects: named NPCs across the chapters' places, all but the last chapter.</summary>
        public static List<(RNpc npc, string realm, Realm rlm)> Suspects(RCampaign c)
        {
            var all = new List<(RNpc, string, Realm)>();
            if (c == null) return all;
            // Stops at Count - 1, so a campaign with one chapter or none has no suspects. A realm
            // used by two chapters adds its NPCs twice; Shortlist later dedupes them by name.
            for (int i = 0; i < c.Chapters.Count - 1; i++)   // not the final chapter
            {
                // Realms that don't resolve, realms without an NPC list, and NPCs with no name are
                // skipped.
                var rlm = FefRep.RealmOfCached(c.Chapters[i].Realm);
                if (rlm?.Npcs == null) continue;
                for (int n = 0; n < rlm.Npcs.Count; n++)
                    if (rlm.Npcs[n] != null && !string.IsNullOrEmpty(rlm.Npcs[n].Name))
                        all.Add((rlm.Npcs[n], c.Chapters[i].Realm, rlm));
            }
            return all;
        }
        /// <summary>The traitor: a deterministic suspect with clues to find.</summary>
        public static (RNpc npc, string realm, Realm rlm)? Culprit(RCampaign c)
        {
            var all = Suspects(c);
            if (all.Count == 0) return null;
            // Example: if the hash is -17 and there are 5 suspects, Abs gives 17 and 17 % 5 = 2,
            // so the third suspect is chosen. The same seed and suspect list always give the same
            // culprit.
            return all[Mathf.Abs((c.Seed + "/culprit").GetStableHashCode()) % all.Count];
        }
        /// <summary>The shortlist under accusation: up to three others with distinct
        /// names (those outside the traitor's place first), plus the traitor, in a
        /// seeded order.</summary>
        public static List<(RNpc npc, string realm, Realm rlm)> Shortlist(RCampaign c)
        {
            var cu = Culprit(c);
            if (cu == null) return new List<(RNpc, string, Realm)>();
            // Seeded from the campaign, so the ThenBy tie-break below is reproducible as long as
            // Suspects returns the same order.
            var rng = new System.Random((c.Seed + "/suspects").GetStableHashCode());
            // Drops anyone sharing the culprit's name and keeps one entry per name. Suspects from
            // other places sort first (key 0), before those in the culprit's place (key 1).
            // Example: with 2 outsiders and 4 locals, the result is both outsiders plus one random
            // local.
            var list = Suspects(c).Where(x => x.npc.Name != cu.Value.npc.Name)
                .GroupBy(x => x.npc.Name).Select(g => g.First())
                .OrderBy(x => x.realm == cu.Value.realm ? 1 : 0).ThenBy(x => rng.Next()).Take(3).ToList();
            list.Add(cu.Value);
            // The final order hashes each name, so the culprit's position doesn't give them away.
            // With fewer than three innocents, the list is shorter.
            return list.OrderBy(x => Mathf.Abs((c.Seed + "/order/" + x.npc.Name).GetStableHashCode())).ToList();
        }
        /// <summary>Ordered clue pools: the culprit's own tells interleaved with throwaways.</summary>
        public static List<string> Clues(RCampaign c)
        {
            var cu = Culprit(c);
            if (cu == null) return new List<string>();
            // Real clues number three or four. The place letter is always added; race, role and
            // want are added only when set.
            var real = new List<string>();
            if (!string.IsNullOrEmpty(cu.Value.npc.Race)) real.Add("A witness swears the traitor is " + A(cu.Value.npc.Race) + ".");
            if (!string.IsNullOrEmpty(cu.Value.npc.Role)) real.Add("A torn ledger page: the traitor works as " + A(cu.Value.npc.Role.ToLowerInvariant()) + ".");
            real.Add("A letter, half burned, sent from " + cu.Value.rlm.Name + ".");
            if (!string.IsNullOrEmpty(cu.Value.npc.Want))
            {
                var w = cu.Value.npc.Want.Trim().TrimEnd('.');
                // Example: "Wants revenge." is trimmed to "Wants revenge", then stripped to
                // "revenge", giving "...only want one thing - revenge."
                if (w.StartsWith("wants ", StringComparison.OrdinalIgnoreCase)) w = w.Substring(6);
                if (w.Length > 0) real.Add("Overheard: \"They only want one thing - " + char.ToLowerInvariant(w[0]) + w.Substring(1) + ".\"");
            }
            // One alibi per innocent on the shortlist, alternating the two texts by index. The
            // second text uses only the first word of the name.
            var fake = Shortlist(c).Where(x => x.npc.Name != cu.Value.npc.Name).Select((x, i) =>
                x.npc.Name + " of " + x.rlm.Name + (i % 2 == 0
                    ? " was seen drinking in the hub the night the letters went out. It can't be them."
                    : " can't read or write - whoever sent those letters, it wasn't " + x.npc.Name.Split(' ')[0] + ".")).ToList();
            var all = new List<string>();
            // Interleaves the two lists. With 4 real and 2 fake clues the order is real, fake,
            // real, fake, real, real. Found reveals a prefix of this order, so the order decides
            // what players learn first.
            for (int i = 0; i < Mathf.Max(real.Count, fake.Count); i++)
            {
                if (i < real.Count) all.Add(real[i]);
                if (i < fake.Count) all.Add(fake[i]);
            }
            return all;
        }

        /// <summary>
        /// Count of clues revealed so far, always taken as a prefix of Clues(c).
        /// </summary>
        public static int Found => FefRep.I(FefRealmPlus.Get(Key, "clues"));
        public static bool Solved => FefRealmPlus.Has(Key, "solved");
        public static int Wrong => FefRep.I(FefRealmPlus.Get(Key, "wrong"));
        public static bool Fled => FefRealmPlus.Has(Key, "fled");

        /// <summary>A suspect's standing: cleared by a found clue, or how their questioning went.</summary>
        public static string Status(RCampaign c, string name)
        {
            // A revealed alibi starts with "Name of ", which clears that suspect. Otherwise the
            // stored questioning verdict decides the status, and no verdict gives "".
            if (Clues(c).Take(Found).Any(x => x.StartsWith(name + " of "))) return "cleared";
            switch (FefRealmPlus.Get(Key, "q:" + FefRep.Clean(name)))
            {
                case "honest": return "cleared";
                case "hiding": return "hiding something";
                case "unsure": return "questioned";
                default: return "";
            }
        }

        /// <summary>Host: scouts bring in the next clue.</summary>
        public static void ServerScoutClue(RCampaign c, string who)
        {
            // Advances the same counter as Clue, but needs no skill check and sets no per-place
            // flag.
            if (c == null || Solved || Fled) return;
            var pool = Clues(c);
            int found = Found;
            // Stops at the end of the pool, so the counter never passes the clue count here.
            if (found >= pool.Count) return;
            FefRealmPlus.SetFlag(Key, "clues", (found + 1).ToString(System.Globalization.CultureInfo.InvariantCulture));
            FefCampaign.Log("CAMPAIGN", who + "'s scouts send word - clue " + (found + 1) + ": " + pool[found]);
        }

        public static string Clue(Player p)
        {
            var c = FefRealmPlus.Campaign;
            if (p == null) return "fef: no character loaded.";
            if (c == null) return "No campaign is running, so there's no mystery to solve.";
            if (Solved) return "The mystery is solved: " + FefRealmPlus.Get(Key, "solved") + ".";
            if (Fled) return "The traitor is gone - fled before you could name them.";
            var inst = FefRealm.InstanceAt(p.transform.position);
            // Only a chapter's place or the hub counts as a place to search.
            if (inst == null || (!c.Chapters.Any(x => x.Realm == inst.Key) && c.Hub != inst.Key))
                return "Look for clues in the campaign's places.";
            if (FefRealmPlus.Has(inst.Key, "clue")) return "You've already turned this place over. Try another chapter's place.";
            var pool = Clues(c);
            if (Found >= pool.Count) return "You've found every clue there is. Time to name the traitor: fef accuse <name>.";
            // Example: a level 7 place gives 11 + 3 = 14.
            int dc = 11 + inst.Realm.Level / 2;
            bool ok = FefSkills.Check(p, Skill.Investigation, dc, "Looking for clues", out var detail);
            FefRealmPlus.Send("set|" + inst.Key + "|clue|1");
            if (!ok) return "(" + detail + ") Nothing here you can use.";
            // Found is re-read after the check so the new count is one more than the stored value.
            int found = Found;
            FefRealmPlus.Send("set|" + Key + "|clues|" + (found + 1).ToString(System.Globalization.CultureInfo.InvariantCulture));
            FefCampaign.Log("CAMPAIGN", "Clue " + (found + 1) + ": " + pool[found]);
            return "(" + detail + ") Clue " + (found + 1) + " of " + pool.Count + ": " + pool[found];
        }

        public static string Question(Player p, string name)
        {
            var c = FefRealmPlus.Campaign;
            if (p == null) return "fef: no character loaded.";
            if (c == null) return "No campaign is running.";
            if (Solved || Fled) return Text();
            var suspects = Shortlist(c);
            if (string.IsNullOrEmpty(name))
                return "Question whom? The suspects: " + string.Join(", ", suspects.Select(x => x.npc.Name + " (" + x.rlm.Name + ")")) + ".";
            // An exact case-insensitive match is tried first. A prefix match follows, taking the
            // first hit in shortlist order.
            var who = suspects.FirstOrDefault(x => x.npc.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (who.npc == null) who = suspects.FirstOrDefault(x => x.npc.Name.StartsWith(name, StringComparison.OrdinalIgnoreCase));
            if (who.npc == null) return name + " isn't one of the suspects. They are: " + string.Join(", ", suspects.Select(x => x.npc.Name)) + ".";
            var here = FefRealm.InstanceAt(p.transform.position);
            // The player must be standing in the suspect's own place.
            if (here == null || here.Key != who.realm) return who.npc.Name + " is in " + who.rlm.Name + ". Ask them to their face.";
            var key = "q:" + FefRep.Clean(who.npc.Name);
            // Each suspect can be questioned once. Even an "unsure" verdict is stored and blocks a
            // retry.
            if (FefRealmPlus.Has(Key, key)) return "You've questioned " + who.npc.Name + " already. They won't say more.";

            var cu = Culprit(c);
            bool guilty = who.npc.Name == cu?.npc.Name;
            // Example: a level 4 place gives 14 for an innocent and 17 for the traitor.
            int dc = 12 + who.rlm.Level / 2 + (guilty ? 3 : 0);   // a liar is hard to read
            var ok = FefSkills.Check(p, Skill.Insight, dc, "Reading " + who.npc.Name, out var detail);
            var verdict = !ok ? "unsure" : (guilty ? "hiding" : "honest");
            FefRealmPlus.Send("set|" + Key + "|" + key + "|" + verdict);
            return "(" + detail + ") " + (verdict == "unsure"
                ? who.npc.Name + " answers every question. You can't tell if any of it is true."
                : verdict == "hiding" ? who.npc.Name + "'s eyes keep sliding to the door. They're hiding something."
                : who.npc.Name + " is scared, angry and telling the truth. You'd stake your life on it.");
        }

        public static string Accuse(Player p, string name)
        {
            var c = FefRealmPlus.Campaign;
            if (p == null) return "fef: no character loaded.";
            if (c == null) return "No campaign is running.";
            if (Solved) return "The mystery is solved: " + FefRealmPlus.Get(Key, "solved") + ".";
            if (Fled) return "Too late - the traitor has fled.";
            if (string.IsNullOrEmpty(name)) return "fef accuse <name> - name the traitor.";
            // wrongday is written only after a wrong accusation, so one wrong guess blocks any
            // further accusation that day.
            if (FefRealmPlus.Get(Key, "wrongday") == Today.ToString(System.Globalization.CultureInfo.InvariantCulture))
                return "No one will listen to another accusation today.";
            var cu = Culprit(c);
            if (cu == null) return "There's no one to accuse.";
            // Matches against all suspects, not just the shortlist, so naming an off-list NPC is
            // also a wrong guess.
            var npc = Suspects(c).FirstOrDefault(s => s.npc.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).npc
                ?? Suspects(c).FirstOrDefault(s => s.npc.Name.StartsWith(name, StringComparison.OrdinalIgnoreCase)).npc;
            if (npc == null) return "Nobody in the campaign's places is called " + name + ".";
            if (npc.Name == cu.Value.npc.Name)
            {
                // The stored text is the sentence Clue, Accuse and Text later show as the
                // solution.
                FefRealmPlus.Send("set|" + Key + "|solved|" + FefRep.Clean(npc.Name) + " of " + FefRep.Clean(cu.Value.rlm.Name) + " was the traitor");
                FefRealmPlus.Send("set|" + cu.Value.realm + "|exposed|1");
                FefDm.SetInspiration(p, true);
                FefRep.Send("choice|unmasked the traitor " + npc.Name);
                // The doom day is reset only when the campaign already has a doomday flag.
                var camp = FefRealmPlus.Get("_campaign", "doomday");
                if (camp != null) FefRealmPlus.Send("set|_campaign|doomday|" + FefDoom.Today.ToString(System.Globalization.CultureInfo.InvariantCulture));
                CD.Add(p, "fef_traitors", 1);
                // Clears the Tick cache so the traitor's NPC is hidden on the next Tick.
                FefMysteryShow.Refresh();
                return "You name " + npc.Name + ". The room goes silent - then the guards move. The traitor is unmasked! (Inspiration, fame; " + (string.IsNullOrEmpty(c.Villain) ? "the enemy" : c.Villain) + " has lost their spy - the doom clock starts over)";
            }
            // A wrong guess starts the one-day cooldown and costs notoriety. It then bumps the
            // counter and marks the wronged NPC.
            FefRealmPlus.Send("set|" + Key + "|wrongday|" + Today.ToString(System.Globalization.CultureInfo.InvariantCulture));
            FefRep.Send("noto|1");
            // Computed from the locally read count plus one, then written back.
            int wrong = Wrong + 1;
            FefRealmPlus.Send("set|" + Key + "|wrong|" + wrong.ToString(System.Globalization.CultureInfo.InvariantCulture));
            FefRealmPlus.Send("set|" + Key + "|wronged:" + FefRep.Clean(npc.Name) + "|1");
            // The second wrong guess ends the mystery. Notoriety is sent once more, making +2 for
            // that accusation.
            if (wrong >= 2)
            {
                FefRealmPlus.Send("set|" + Key + "|fled|" + FefRep.Clean(cu.Value.npc.Name) + " of " + FefRep.Clean(cu.Value.rlm.Name));
                FefRep.Send("noto|1");
                FefRep.Send("choice|let the traitor " + cu.Value.npc.Name + " slip away");
                FefCampaign.Log("CAMPAIGN", "Two wrong accusations - the traitor, " + cu.Value.npc.Name + " of " + cu.Value.rlm.Name + ", is gone in the night.");
                FefMysteryShow.Refresh();
                return npc.Name + " is innocent - and the whole campaign hears of it. That night " + cu.Value.npc.Name + " of " + cu.Value.rlm.Name + " is gone: the real traitor, warned off. (notoriety +2; the mystery is over)";
            }
            return npc.Name + " is innocent - and furious. Word spreads that you accuse people on a whim. (notoriety +1; try again tomorrow - one more wrong name and the traitor will run)";
        }

        public static string Text()
        {
            var c = FefRealmPlus.Campaign;
            if (c == null) return "No campaign is running.";
            if (Solved) return "Solved: " + FefRealmPlus.Get(Key, "solved") + ".";
            if (Fled) return "The traitor got away: " + FefRealmPlus.Get(Key, "fled") + " fled after your wrong accusations.";
            var pool = Clues(c);
            // Clamped so the shown count and the revealed list never exceed the pool.
            int found = Mathf.Min(Found, pool.Count);
            var sus = Shortlist(c);
            return "Someone in " + c.Name + " is working for " + (string.IsNullOrEmpty(c.Villain) ? "the enemy" : c.Villain) + ". " +
                "Clues " + found + "/" + pool.Count + (found > 0 ? ":\n  " + string.Join("\n  ", pool.Take(found)) : ". fef clue in the campaign's places.") +
                (sus.Count > 0 ? "\nSuspects: " + string.Join(", ", sus.Select(x => x.npc.Name + " (" + x.rlm.Name + (Status(c, x.npc.Name) is string st && st.Length > 0 ? ", " + st : "") + ")")) + ". fef mystery question <name> (in their place), fef accuse <name>." : "") +
                (Wrong > 0 ? "\nWrong accusations: " + Wrong + " (one more and the traitor runs)." : "");
        }
    }

    /// <summary>MP-08: once the mystery is over (solved or fled), the culprit's NPC
    /// is hidden in their place. Rechecked whenever the realm state changes.</summary>
    public static class FefMysteryShow
    {
        /// <summary>
        /// Last StateSerial this Tick acted on. Tick repeats its work only when the serial differs
        /// from it.
        /// </summary>
        static int s_serial = -1;

        /// <summary>
        /// Setting -1 forces the next Tick past the serial check after Accuse writes solved or
        /// fled.
        /// </summary>
        public static void Refresh() { s_serial = -1; }

        public static void Tick()
        {
            if (s_serial == FefRealmPlus.StateSerial) return;
            s_serial = FefRealmPlus.StateSerial;
            var c = FefRealmPlus.Campaign;
            // Solved (or fled): the traitor leaves the display.
            if (c == null || !(FefMystery.Solved || FefMystery.Fled)) return;
            var cu = FefMystery.Culprit(c);
            if (cu == null) return;
            var inst = FefRealm.Find(cu.Value.realm);
            // If the place isn't built yet, nothing happens. A later Tick with a new serial tries
            // again.
            if (inst?.Details == null) return;
            // Includes inactive children. Only active objects whose NPC name matches the culprit's
            // are switched off.
            var npcs = inst.Details.GetComponentsInChildren<FefRealmNpc>(true);
            for (int i = 0; i < npcs.Length; i++)
                if (npcs[i].Npc != null && npcs[i].Npc.Name == cu.Value.npc.Name && npcs[i].gameObject.activeSelf)
                    npcs[i].gameObject.SetActive(false);
        }
    }
}
