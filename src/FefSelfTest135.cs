/*
 * Runs the version 135 in-game self test as a chain of steps. The steps cover shop prices, table
 * bets, campaign previews, tavern quest boards, hunt and clear jobs with fast travel, brawls, and
 * campaign chapter advance. Steps yields one object per check by calling the supplied Step
 * function with a title, an action and a float, and Run re-yields them to its caller. Keys and ids
 * found in one step are kept in captured locals and read by later steps, so the steps must run in
 * the order written. Each check throws through E when it fails, and the final steps remove the
 * realms, quests and campaign the test made.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    public static class FefSelfTest135
    {
        /// <summary>
        /// Turns a failed check into an exception whose message is the given text, so one helper
        /// serves every assertion below.
        /// </summary>
        static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        /// <summary>
        /// Runs an admin command line through FefAdmin.RunForTest and returns the trimmed reply, so
        /// callers can test it with Contains. The log indents each reply line by four spaces under
        /// the echoed command.
        /// </summary>
        static string Fef(string line, Action<string> Log)
        {
            string r = FefAdmin.RunForTest(line).Trim();
            Log("  > fef " + line + "\n    " + r.Replace("\n", "\n    "));
            return r;
        }

        /// <summary>
        /// Steps is an iterator, so none of its code runs until this loop pulls the first item.
        /// Each yielded object is passed on unchanged.
        /// </summary>
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (object o in Steps(player, Step, Log)) yield return o;
        }

        /// <summary>
        /// Networked characters with a valid view are destroyed through ZNetView, and others
        /// through Unity's Destroy. A null character is ignored.
        /// </summary>
        static void Kill(Character c)
        {
            if (c == null) return;
            ZNetView nv = c.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid()) nv.Destroy();
            else UnityEngine.Object.Destroy(c.gameObject);
        }

        /// <summary>
        /// Builds a pure blunt hit at the target's centre, credited to the local player.
        /// FefSkipRoll.Next is raised just before Damage so the flag is already set when this hit
        /// is handled.
        /// </summary>
        static void Hurt(Character c, float amount)
        {
            HitData hit = new HitData { m_point = c.GetCenterPoint() };
            hit.m_damage.m_blunt = amount;
            hit.SetAttacker(Player.m_localPlayer);
            FefSkipRoll.Next = true;
            c.Damage(hit);
        }

        static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // Captured by the step lambdas. tavern, hunt, clear and clearRealm are set in early
            // steps and read by later ones, so a failed early step leaves them null for the rest.
            string tavern = null, hunt = null, clear = null, clearRealm = null;
            // Coin baseline reused by the bet, hunt turn-in and travel checks. Each of those steps
            // resets it before measuring a difference.
            int coinsAt = 0;
            // ---------------------------------------------- shops in realms
            yield return Step("v135 shops: stock by tier and Charisma prices", () =>
            {
                List<FefShop.Ware> t1 = FefShop.Pool(1), t4 = FefShop.Pool(4);
                Log("  tier 1: " + t1.Count + " wares, tier 4: " + t4.Count + " ("
                    + string.Join(", ", t4.Take(6).Select(w => w.Prefab + " " + w.Price)) + ")");
                // The tier 4 pool must be strictly larger than the tier 1 pool, and tier 1 needs
                // at least six wares.
                E(t1.Count >= 6 && t4.Count > t1.Count, "shop pools too small");
                int buy = FefShop.PriceFor(player, 100, false, null);
                int sell = FefShop.PriceFor(player, 100, true, null);
                Log("  CHA " + FifthEd.Signed(FifthEd.Mod(player, Abil.CHA)) + ": buy 100 -> " + buy + ", sell 100 -> " + sell);
                // With a base price of 100, both the buy and the sell price must stay within 25
                // coins of base, whatever the player's Charisma modifier.
                E(buy >= 75 && buy <= 125 && sell >= 75 && sell <= 125, "Charisma price out of range");
                E(FefShop.Sells("master smith") && FefShop.Sells("herbalist") && !FefShop.Sells("beggar"), "who sells what is off");
            }, 0.1f);

            yield return Step("v135 table bets: a bet on the hand's winner pays", () =>
            {
                GTable t = FefGames.Get("selftest-bets", "Bet test");
                t.Game = "holdem";
                // Clears all six seats first, so seats left over from an earlier run can't join
                // the hand. Then only seats 0 and 1 get NPC players.
                for (int i = 0; i < 6; i++) t.S[i] = new GSeat();
                t.S[0] = new GSeat { Name = "Astrid", Npc = true, Stack = 100 };
                t.S[1] = new GSeat { Name = "Bjorn", Npc = true, Stack = 100 };
                t.Phase = "idle";
                // Counted before the bet request, so the later difference covers the whole bet,
                // stake included.
                coinsAt = FenringTalk.CountCoins(player);
                // The request is pipe-separated: bet, table key, bettor name, chosen player,
                // amount.
                FefTableBets.OnRequest(ZNet.GetUID(), "bet|selftest-bets|" + player.GetPlayerName() + "|Astrid|10");
                // Play one hand: Astrid wins.
                t.Hand = t.Hand + 1;
                // The hand number is raised before HandStarted, so the bet is tied to a new hand
                // rather than the last one.
                FefTableBets.HandStarted(t);
                // Astrid goes from 100 to 140 and Bjorn from 100 to 60, which makes Astrid the
                // hand's winner when HandEnded compares stacks.
                t.S[0].Stack = 140;
                t.S[1].Stack = 60;
                FefTableBets.HandEnded(t);
                int after = FenringTalk.CountCoins(player);
                Log("  " + string.Join(" / ", t.Log.Skip(Math.Max(0, t.Log.Count - 3))) + "; coins " + coinsAt + " -> " + after);
                E(after - coinsAt == 18, "a 10-coin bet on the winner of a 2-player hand should pay 18 (got " + (after - coinsAt) + ")");
                // Drops the test table so repeated runs start from a fresh table.
                FefGames.Tables.Remove("selftest-bets");
            }, 0.3f);

            // ---------------------------------------------- campaigns
            yield return Step("v135 campaign preview", () =>
            {
                string text = FefRealmPlus.RollText("selftest saga", 3, 3);
                Log("  " + text.Replace("\n", "\n  "));
                E(text.Contains("Chapter 1:") && text.Contains("Chapter 3:") && text.Contains("Hub tavern"), "the preview is missing chapters or the hub");
            }, 0.1f);

            yield return Step("v135 start outside", () =>
            {
                // Leaves any realm first so the tavern test starts from outside.
                if (FefRealm.InstanceAt(player.transform.position) != null) Fef("realm leave", Log);
            }, 1f);
            // This float is evaluated only when the iterator reaches this line, after the previous
            // step has run. It picks 12 if the player is still inside a realm and 0.1 otherwise.
            yield return Step("v135 wait for the trip back", () => { }, FefRealm.InstanceAt(player.transform.position) != null ? 12f : 0.1f);

            // ---------------------------------------------- quest board lives
            yield return Step("v135 build a tavern", () =>
            {
                // Iterates over a copy of the records, so realm removals during the loop cannot
                // disturb the enumeration. Leftovers from earlier runs are removed here.
                foreach (RealmRecord old in FefRealm.Records.ToList())
                    if (old.Seed.StartsWith("selftest board") || old.Seed.StartsWith("quest q"))
                        Fef("realm remove " + old.Key, Log);
                FefRealmPlus.QuestList.Clear();
                FefRealmPlus.Objectives.Clear();
                FefRealmPlus.Dirty();
                string r = Fef("tavern build selftest board level=3", Log);
                E(r.Contains("Built realm"), "build failed");
                // Relies on the newly built realm being appended last to Records.
                tavern = FefRealm.Records.Last().Key;
            }, 2f);

            yield return Step("v135 go in", () =>
            {
                Fef("realm open " + tavern, Log);
            }, 12f);

            yield return Step("v135 the realm remembers the visit", () =>
            {
                // InstanceAt returns null outside any realm, so ?. makes the comparison fail
                // instead of throwing.
                E(FefRealm.InstanceAt(player.transform.position)?.Key == tavern, "not in the tavern realm");
                Log("  " + Fef("realm memory", Log));
                E(FefRealmPlus.Has(tavern, "visited") && FefRealmPlus.Discovered(tavern), "the visit wasn't remembered");
            }, 0.3f);

            yield return Step("v135 the realm map shows on the big map", () =>
            {
                Minimap.instance.SetMapMode(Minimap.MapMode.Large);
            }, 0.5f);
            yield return Step("v135 realm map drawn", () =>
            {
                // Showing is read while the large map is still up. The map is switched back to
                // small before the check, so it is restored even when the check fails.
                bool showing = FefRealmMap.Showing;
                Minimap.instance.SetMapMode(Minimap.MapMode.Small);
                E(showing, "the realm map didn't draw over the large map");
            }, 0.3f);

            yield return Step("v135 the quest board fills", () =>
            {
                FefRealmPlus.Send("board|" + tavern);
            }, 0.8f);

            yield return Step("v135 three jobs on the board", () =>
            {
                List<RQuest> jobs = FefRealmPlus.QuestList.Where(q => q.Giver == tavern && q.Status == "open").ToList();
                foreach (RQuest q in jobs) Log("  [" + q.Type + "] " + q.Title + " - " + q.Reward + " coins: " + q.Desc);
                E(jobs.Count == 3, "expected 3 jobs, got " + jobs.Count);
                // Make sure there's a hunt (to check the kill count) and a
                // clear job (to check the realm-to-do).
                RQuest h = jobs.FirstOrDefault(q => q.Type == "hunt");
                // If the board rolled no hunt, the first job is rewritten into a one-Boar hunt so
                // the kill counter can still be tested.
                if (h == null) { h = jobs[0]; h.Type = "hunt"; h.Target = "Boar:Boar"; h.Count = 1; h.Title = "Hunt: 1 Boar"; }
                RQuest c = jobs.FirstOrDefault(q => q.Type == "clear" && q != h);
                // With three jobs on the board there is always one other than the hunt. It is
                // turned into a clear job when no clear job was rolled.
                if (c == null) { c = jobs.First(q => q != h); c.Type = "clear"; c.Target = "camp"; c.Title = "Clear the trouble"; c.Count = 1; }
                // Stash ids in locals for the next steps.
                hunt = h.Id;
                clear = c.Id;
                // Marks the quest data changed after the direct edits above.
                FefRealmPlus.Dirty();
            }, 0.2f);

            yield return Step("v135 take the hunt", () =>
            {
                FefRealmPlus.Send("accept|" + hunt + "|" + player.GetPlayerName());
                RQuest h = FefRealmPlus.QuestList.First(x => x.Id == hunt);
                E(h.Status == "accepted", "the hunt wasn't accepted");
                // Set after accepting, so a single kill is enough to finish the job.
                h.Count = 1; // one is enough to test
                // Count a kill directly.
                string name = (h.Target ?? "").Split(':')[0];
                FefRealmPlus.Send("killed|" + name);
                E(h.Progress >= 1 && h.Done, "a kill didn't count toward the hunt");
                // Turn in with no more than 300 coins on hand.
                int extra = FenringTalk.CountCoins(player) - 300;
                if (extra > 0) player.GetInventory().RemoveItem("$item_coins", extra);
                coinsAt = FenringTalk.CountCoins(player);
                FefRealmPlus.Send("turnin|" + hunt + "|" + player.GetPlayerName() + "|0");
            }, 0.5f);

            yield return Step("v135 paid for the hunt", () =>
            {
                RQuest h = FefRealmPlus.QuestList.First(x => x.Id == hunt);
                int after = FenringTalk.CountCoins(player);
                Log("  " + FefRealmPlus.LastMessage + " (coins " + coinsAt + " -> " + after + ")");
                // Coins must rise by at least the job's reward compared with the baseline taken
                // just before turn-in.
                E(h.Status == "claimed" && after - coinsAt >= h.Reward, "the hunt didn't pay out");
                E(FefRealmPlus.Has(tavern, "quest_done"), "the tavern doesn't remember the job");
            }, 0.2f);

            yield return Step("v135 take the clear job: it builds a place", () =>
            {
                int before = FefRealm.Records.Count;
                FefRealmPlus.Send("accept|" + clear + "|" + player.GetPlayerName());
                RQuest q = FefRealmPlus.QuestList.First(x => x.Id == clear);
                Log("  " + q.Title + " -> realm " + q.Realm + "; objective " + FefRealmPlus.Objectives.FirstOrDefault(o => o.Realm == q.Realm)?.Pack());
                // Accepting must add exactly one realm, appended last, and link it to the quest.
                E(q.Status == "accepted" && FefRealm.Records.Count == before + 1 && q.Realm == FefRealm.Records.Last().Key, "no realm was built for the clear job");
                E(FefRealmPlus.Objectives.Any(o => o.Realm == q.Realm && o.Need > 0), "no threat waits there");
                E(FefRealmPlus.Discovered(q.Realm), "the job's place should be open for travel");
                clearRealm = q.Realm;
                // Travel costs coins; make sure there are some.
                FefGames.GiveCoins(player, 200);
            }, 2f);

            yield return Step("v135 fast travel there", () =>
            {
                coinsAt = FenringTalk.CountCoins(player);
                // The same false flag is passed to Go and to Cost, so the expected charge matches
                // the trip actually made.
                string r = FefRealmTravel.Go(clearRealm, false);
                Log("  " + r);
                E(FenringTalk.CountCoins(player) == coinsAt - FefRealmTravel.Cost(clearRealm, false), "travel didn't charge");
            }, 12f);

            // Declared between steps so the foes found in one step are hurt in the next.
            List<Character> foes = null;
            yield return Step("v135 the threat shows itself", () =>
            {
                E(FefRealm.InstanceAt(player.transform.position)?.Key == clearRealm, "travel didn't arrive");
                RObjective o = FefRealmPlus.Objectives.First(x => x.Realm == clearRealm);
                foes = Character.GetAllCharacters()
                    .Where(c => c != null && !c.IsDead() && c.m_nview != null && c.m_nview.IsValid()
                        && c.m_nview.GetZDO().GetString("fef_obj", "") == clearRealm).ToList();
                Log("  spawned " + foes.Count + " of " + o.Need + ": " + string.Join(", ", foes.Select(f => f.m_name)));
                E(o.Spawned && foes.Count == o.Need, "the threat didn't spawn");
                // Ends any combat that started, so the next steps run outside it.
                if (FefCombat.Active) Fef("combat end", Log);
            }, 1f);

            yield return Step("v135 defeat it", () =>
            {
                // 99999 blunt damage is far above any normal health, so each foe should go down in
                // one hit.
                foreach (Character f in foes)
                    Hurt(f, 99999f);
            }, 2.5f);

            yield return Step("v135 the place is cleared, the job is done", () =>
            {
                RQuest q = FefRealmPlus.QuestList.First(x => x.Id == clear);
                RObjective o = FefRealmPlus.Objectives.First(x => x.Realm == clearRealm);
                Log("  kills " + o.Kills + "/" + o.Need + ", quest " + q.Progress + "/" + q.Count + ", " + FefRealmPlus.MemoryText(clearRealm));
                E(FefRealmPlus.Has(clearRealm, "cleared"), "the realm isn't marked cleared");
                E(q.Done, "the clear job isn't done");
                if (FefCombat.Active) Fef("combat end", Log);
                FefRealmPlus.Send("turnin|" + clear + "|" + player.GetPlayerName() + "|0");
            }, 0.5f);

            yield return Step("v135 back to the tavern", () =>
            {
                Log("  " + FefRealmTravel.Go(tavern, false));
            }, 12f);

            // ---------------------------------------------- brawls
            yield return Step("v135 a brawl", () =>
            {
                // Any regular in the tavern.
                FefRealmNpc regular = UnityEngine.Object.FindObjectsOfType<FefRealmNpc>()
                    .FirstOrDefault(n => n.Npc != null && n.Npc.Role == "regular" && FefRealm.InstanceAt(n.transform.position)?.Key == tavern);
                // Picks any NPC with the regular role whose position lies in the tavern realm.
                E(regular != null, "no regular in the tavern");
                string r = FefBrawl.Start(regular, player, tavern);
                Log("  " + r);
                E(FefBrawl.Active, "the brawl didn't start");
                List<Character> brawlers = Character.GetAllCharacters().Where(FefBrawl.IsBrawler).ToList();
                // At least two brawlers must exist, and each must be either in the ForestMonsters
                // faction or untamed.
                E(brawlers.Count >= 2 && brawlers.All(x => x.GetFaction() == Character.Faction.ForestMonsters || !x.IsTamed()), "brawlers missing or not hostile");
                foreach (Character b in brawlers) Log("  brawler " + b.m_name + " weapon " + ((b as Humanoid)?.GetCurrentWeapon()?.m_shared.m_name ?? "none"));
            }, 2f);

            yield return Step("v135 knock them out", () =>
            {
                // The brawler list is copied before hitting, because the hits can change which
                // characters match.
                foreach (Character b in Character.GetAllCharacters().Where(FefBrawl.IsBrawler).ToList())
                    Hurt(b, 99999f);
            }, 3f);

            yield return Step("v135 the brawl is won, nobody died", () =>
            {
                List<Character> brawlers = Character.GetAllCharacters().Where(FefBrawl.IsBrawler).ToList();
                Log("  result " + FefBrawl.LastResult + ", brawlers left " + brawlers.Count + " (dead " + brawlers.Count(x => x.IsDead()) + "), " + FefRealmPlus.MemoryText(tavern));
                E(FefBrawl.LastResult == "won", "the brawl wasn't won");
                // Even after 99999 damage, every brawler must still be alive.
                E(brawlers.All(x => !x.IsDead()), "a brawler died (it should only be knocked out)");
            }, 7f);

            yield return Step("v135 brawlers gone, the win remembered", () =>
            {
                E(!FefBrawl.Active, "the brawl is still running");
                E(FefRealmPlus.Has(tavern, "brawl_won"), "the tavern doesn't remember the brawl");
            }, 0.3f);

            // ---------------------------------------------- campaign advance
            yield return Step("v135 build a short campaign", () =>
            {
                // Removes any campaign left from an earlier run, so the build starts clean.
                if (FefRealmPlus.Campaign != null) Fef("campaign remove", Log);
                Fef("campaign build selftest_saga 3 3", Log);
                E(FefRealmPlus.Campaign != null && FefRealmPlus.Campaign.Chapters.Count == 3, "no campaign");
                E(FefRealmPlus.Discovered(FefRealmPlus.Campaign.Hub) && FefRealmPlus.Discovered(FefRealmPlus.Campaign.Chapters[0].Realm), "hub and chapter 1 should be open");
                // Only the hub and chapter 1 may be open at start. Chapter 2 must still be hidden.
                E(!FefRealmPlus.Discovered(FefRealmPlus.Campaign.Chapters[1].Realm), "chapter 2 shouldn't be open yet");
                Log("  " + Fef("campaign status", Log));
            }, 2f);

            yield return Step("v135 advance a chapter", () =>
            {
                Fef("campaign advance", Log);
                RCampaign c = FefRealmPlus.Campaign;
                // After one advance, Current is 1, chapter 0 is done, and chapter 2's realm is
                // open.
                E(c.Current == 1 && c.Chapters[0].Done && FefRealmPlus.Discovered(c.Chapters[1].Realm), "advance didn't open chapter 2");
                // Opens the campaign window here; the clean-up step toggles it again to close it.
                FefCampaignWindow.Toggle();
                E(FefCampaignWindow.Visible, "campaign map didn't open");
            }, 1f);

            yield return Step("v135 clean up", () =>
            {
                FefCampaignWindow.Toggle();
                // Collects every realm key before the campaign is removed, because the Campaign
                // object is used to find the hub and chapter realms.
                List<string> keys = new List<string> { clearRealm };
                RCampaign c = FefRealmPlus.Campaign;
                if (c != null) { keys.Add(c.Hub); keys.AddRange(c.Chapters.Select(x => x.Realm)); Fef("campaign remove", Log); }
                // Skips null keys, such as clearRealm when an earlier step failed before setting
                // it.
                foreach (string k in keys.Where(k => k != null)) Fef("realm remove " + k, Log);
                Fef("realm leave", Log);
            }, 11f);

            yield return Step("v135 remove the tavern", () =>
            {
                // The tavern is removed last, and only after the player has left the realms in the
                // previous step.
                Fef("realm remove " + tavern, Log);
                // Empties the quest list and objectives and marks them changed, so no test jobs
                // are left behind.
                FefRealmPlus.QuestList.Clear();
                FefRealmPlus.Objectives.Clear();
                FefRealmPlus.Dirty();
            }, 0.5f);
        }
    }
}
