/*
 * Runs in-game self-tests for campaign files, escort travellers, a hero's shop discount and a
 * place's memory of a beaten revenge. Steps yields one Step call after another, and Run passes
 * each result on unchanged. Each step's body fails by throwing through E. Many steps rely on
 * earlier ones: the tavern and dest keys are set in the build step and read until cleanup, foesRef
 * is filled by one step and used by the next, and the escort, discount and revenge checks all
 * happen at the village built earlier.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    //  The v1.36 tests: campaigns in a file, fellow travellers, and the memory of a place
    public static class FefSelfTest136
    {
        /// <summary>
        /// Throws a plain exception carrying the message whenever the condition is false; this is
        /// the only way a step reports failure.
        /// </summary>
        private static void E(bool ok, string what) { if (!ok) throw new System.Exception(what); }
        private static string Fef(string line, System.Action<string> Log)
        {
            // The reply is trimmed so that callers can test it with Contains without worrying
            // about trailing whitespace.
            string r = FefAdmin.RunForTest(line).Trim();
            // Logs the command and its reply, with every reply line indented four spaces under it.
            Log("  > fef " + line + "\n    " + r.Replace("\n", "\n    "));
            return r;
        }

        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, System.Action<string> Log)
        {
            // Forwards each value from Steps, so the captured locals shared by the lambdas live in
            // one iterator.
            foreach (object s in Steps(player, Step, Log)) yield return s;
        }

        private static void Hurt(Character c, float amount)
        {
            // Builds a blunt hit at the target's centre with the local player as the attacker.
            HitData hit = new HitData();
            hit.m_point = c.GetCenterPoint();
            hit.m_damage.m_blunt = amount;
            hit.SetAttacker(Player.m_localPlayer);
            // The flag is set right before Damage, so no other call runs between setting it and
            // this hit.
            FefSkipRoll.Next = true;
            c.Damage(hit);
        }

        private static FefHireling Traveller(string quest)
        {
            // Returns the first live hireling whose EscortQuest matches, or null. Later steps read
            // null as the traveller having left or been lost.
            return FefHireling.All.FirstOrDefault(h => h != null && h.EscortQuest == quest);
        }

        private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, System.Action<string> Log)
        {
            // Both stay null until the build step runs; later steps build commands and quest
            // targets from them.
            string tavern = null, dest = null;

            // ---- the example campaign file ----
            yield return Step("v136 the example campaign file parses", () =>
            {
                // Lists the campaign folder so the log shows which files were found when loading
                // fails.
                Log("  folder " + FefCampaignFile.Folder + ": " + string.Join(", ", FefCampaignFile.List()));
                string err;
                CampaignDef def = FefCampaignFile.Load("example_ashen_crown", out err);
                E(def != null, "the example didn't load: " + err);
                Log("  " + def.Name + " - " + def.Villain + ", level " + def.Level + ", " + def.Chapters.Count + " chapters; intro \"" + def.Intro + "\"");
                E(def.Name == "The Ashen Crown" && def.Chapters.Count == 4 && def.Chapters[3].Boss
                    && def.Chapters[1].Monsters.Contains("Hobgoblin"), "the example parsed wrong");
                // Both phrases must appear, which shows that an intro spread over several lines
                // was joined rather than cut at the first line.
                E(def.Intro.Contains("Rain hammers") && def.Intro.Contains("witchcraft"), "a continued intro line was lost");
                System.Collections.Generic.List<string> locks;
                // Turns chapter 1's lock names into id strings such as biome=blackforest, which
                // the check below expects.
                FefCampaignFile.ResolveLocks(def.Chapters[0].Locks, out locks);
                Log("  chapter 1 locks: " + string.Join(" ", locks));
                E(locks.Contains("biome=blackforest") && locks.Contains("ambiance=mourning"), "names didn't resolve to lock ids");
            }, 0.1f);

            yield return Step("v136 a bad file gives a clear error", () =>
            {
                string err;
                // Three broken inputs: an unknown chapter kind, a file with no chapter, and an
                // unknown biome value. Each error must name the word at fault.
                FefCampaignFile.Parse("name: x\nchapter: one\n  kind: spaceship\n", out err);
                string err2;
                FefCampaignFile.Parse("name: x\n", out err2);
                string err3;
                FefCampaignFile.Parse("chapter: one\n  lock: biome=moon\n", out err3);
                Log("  " + err + "\n  " + err2 + "\n  " + err3);
                E(err != null && err.Contains("kind") && err2 != null && err2.Contains("chapter") && err3 != null && err3.Contains("biome"), "errors missing or unclear");
            }, 0.1f);

            yield return Step("v136 the campaign roll matches the web page and the bot", () =>
            {
                // The seed "wolfsong" with a last argument of 5 gives five chapters. Name,
                // villain, titles and realm kinds are compared with fixed expected strings.
                RCampaign c = FefRealmPlus.Plan("wolfsong", 3, 5);
                Log("  " + c.Name + " - " + c.Villain + ": " + string.Join(" / ", c.Chapters.Select(ch => ch.Title + " (" + ch.Realm + ")")));
                E(c.Name == "The Free Companies of Faeadel Tower" && c.Villain == "Adrie the heir", "name or villain differ from the web page");
                E(c.Chapters.Select(ch => ch.Title).SequenceEqual(new[] { "Chapter 1: Rukul", "Chapter 2: The Tharak Deeps",
                    "Chapter 3: The Kingsbridge Stones", "Chapter 4: The Millwick Deeps", "Chapter 5: Faeadel Tower" }),
                    "chapters differ from the web page");
                E(c.Chapters[0].Realm.EndsWith(":village") && c.Chapters[1].Realm.EndsWith(":ruin"), "chapter kinds differ from the web page");
            }, 0.1f);

            yield return Step("v136 export writes a file that loads back", () =>
            {
                // Exports with the arguments 4 and 3, then checks the result against
                // Plan("selftest export", 4, 3). The test expects three chapters and the same name
                // and titles as a fresh roll from that seed.
                E(Fef("campaign export selftest_export 4 3", Log).Contains("Wrote"), "export failed");
                string err;
                CampaignDef def = FefCampaignFile.Load("selftest_export", out err);
                RCampaign fresh = FefRealmPlus.Plan("selftest export", 4, 3);
                E(def != null && def.Chapters.Count == 3
                    && def.Chapters.Select(x => x.Title).SequenceEqual(fresh.Chapters.Select(x => x.Title))
                    && def.Name == fresh.Name, "the exported file didn't load back the same: " + err);
                // Drops the first line of the file listing, blank lines and lines starting with
                // "Start", and logs only the file names.
                Log("  " + string.Join(", ", Fef("campaign files", Log).Split('\n').Skip(1).Select(x => x.Trim()).Where(x => x.Length > 0 && !x.StartsWith("Start"))));
                // Deletes the exported file so it doesn't build up over repeated runs.
                File.Delete(FefCampaignFile.PathOf("selftest_export"));
            }, 0.3f);

            // ---- fellow travellers ----
            yield return Step("v136 start outside", () =>
            {
                // The escort steps begin from outside any realm.
                if (FefRealm.InstanceAt(player.transform.position) != null) Fef("realm leave", Log);
            }, 1f);
            // The wait length is worked out when this statement is reached: 12 if the player is
            // still inside a realm, otherwise 0.1.
            yield return Step("v136 wait for the trip back", () => { }, FefRealm.InstanceAt(player.transform.position) != null ? 12f : 0.1f);

            // Set by the step that finds the revenge foes and read by the step that kills them.
            List<Character> foesRef = null;

            yield return Step("v136 build a tavern and a village", () =>
            {
                // Copies Records with ToList first, because the remove command may change the
                // collection while it is looped over.
                foreach (RealmRecord old in FefRealm.Records.ToList())
                    if (old.Seed.StartsWith("selftest escort") || old.Seed.StartsWith("selftest dest")) Fef("realm remove " + old.Key, Log);
                E(Fef("tavern build selftest escort level=3", Log).Contains("Built realm"), "tavern build failed");
                // Takes the last record to be the one just built.
                tavern = FefRealm.Records.Last().Key;
                E(Fef("realm build selftest dest kind=village level=3", Log).Contains("Built realm"), "village build failed");
                dest = FefRealm.Records.Last().Key;
                // Destroys this player's earlier escort hirelings, so that Traveller only finds
                // the ones made by this run.
                foreach (FefHireling hh in FefHire.Mine(player).Where(h => h.EscortQuest.Length > 0).ToList()) ZNetScene.instance.Destroy(hh.gameObject);
            }, 2f);

            yield return Step("v136 go in", () => { Fef("realm open " + tavern, Log); }, 12f);

            yield return Step("v136 take an escort job: the traveller appears", () =>
            {
                E(FefRealm.InstanceAt(player.transform.position)?.Key == tavern, "not in the tavern");
                // Clears quests from earlier runs so the ids added below aren't duplicated.
                FefRealmPlus.QuestList.RemoveAll(q => q.Id.StartsWith("qst136"));
                FefRealmPlus.QuestList.Add(new RQuest { Id = "qst136a", Type = "escort", Giver = tavern, Target = dest + ":Hild:1",
                    Title = "Escort Hild to the village", Reward = 40, Day = FefRealmPlus.Day, Tier = 1 });
                // The list is marked dirty before the accept message is sent.
                FefRealmPlus.Dirty();
                FefRealmPlus.Send("accept|qst136a|" + player.GetPlayerName());
            }, 1.5f);

            yield return Step("v136 the traveller follows you", () =>
            {
                FefHireling hh = Traveller("qst136a");
                RQuest q = FefRealmPlus.QuestList.First(x => x.Id == "qst136a");
                Log("  " + FefRealmPlus.LastMessage + "; traveller " + (hh != null ? hh.Name + " at " + Vector3.Distance(hh.transform.position, player.transform.position).ToString("0.0") + " m" : "none"));
                E(q.Status == "accepted", "the escort job wasn't taken");
                E(hh != null && hh.OwnerId == player.GetPlayerID(), "no traveller walks with you");
                E(FefRealmPlus.Discovered(dest), "the destination isn't open for travel");
                // Counts as unarmed if there is no weapon, a weapon named "Unarmed", or a weapon
                // of the Hands type.
                E(hh.Hum.GetCurrentWeapon() == null || hh.Hum.GetCurrentWeapon().m_shared.m_name == "Unarmed" || hh.Hum.GetCurrentWeapon().m_shared.m_itemType == ItemDrop.ItemData.ItemType.Hands, "the traveller is armed");
                // Adds 100 coins before the travel step.
                FefGames.GiveCoins(player, 100);
            }, 0.3f);

            yield return Step("v136 travel there together", () =>
            {
                // Resets the counter so the later Moved >= 1 check counts only this trip.
                FefCompanionTravel.Moved = 0;
                Log("  " + FefRealmTravel.Go(dest, false));
            }, 15f);

            yield return Step("v136 the traveller arrived with you, the job is done", () =>
            {
                RQuest q = FefRealmPlus.QuestList.First(x => x.Id == "qst136a");
                FefHireling hh = Traveller("qst136a");
                Log("  moved " + FefCompanionTravel.Moved + "; here " + FefRealm.InstanceAt(player.transform.position)?.Key + "; quest " + q.Progress + "/" + q.Count + "; traveller " + (hh != null ? "still here" : "gone") + "; " + FefRealmPlus.LastMessage);
                E(FefRealm.InstanceAt(player.transform.position)?.Key == dest, "travel didn't arrive");
                E(FefCompanionTravel.Moved >= 1, "the traveller didn't come along");
                // The quest must finish from arriving alone; no other command is sent.
                E(q.Done, "arriving with the traveller didn't finish the job");
            }, 2.5f);

            yield return Step("v136 the traveller heads off", () =>
            {
                E(Traveller("qst136a") == null, "the traveller is still following you after the job");
            }, 0.2f);

            // ---- lose one mid-way ----
            yield return Step("v136 a traveller lost: the job fails", () =>
            {
                // The target is the tavern itself, so the job can't be finished by travelling.
                // This run loses the traveller on purpose with EscortLost.
                FefRealmPlus.QuestList.Add(new RQuest { Id = "qst136b", Type = "escort", Giver = tavern, Target = tavern + ":Ulf:0",
                    Title = "Escort Ulf back", Reward = 40, Day = FefRealmPlus.Day, Tier = 1 });
                FefRealmPlus.Dirty();
                FefRealmPlus.Send("accept|qst136b|" + player.GetPlayerName());
            }, 1.5f);

            yield return Step("v136 lose him", () =>
            {
                FefHireling hh = Traveller("qst136b");
                E(hh != null, "no second traveller");
                FefRealmPlus.EscortLost(hh);
            }, 1f);

            yield return Step("v136 the failed job is marked", () =>
            {
                RQuest q = FefRealmPlus.QuestList.First(x => x.Id == "qst136b");
                // A lost escort must both mark the quest failed and remove its traveller.
                E(q.Status == "failed" && Traveller("qst136b") == null, "the lost escort wasn't failed (" + q.Status + ")");
            }, 0.2f);

            // ---- the hero's welcome ----
            yield return Step("v136 the hero's discount", () =>
            {
                // Prices a base of 100 at dest before and after the cleared flag is set there; the
                // second price must be lower.
                int before = FefShop.PriceFor(player, 100, false, dest);
                FefRealmPlus.Send("set|" + dest + "|cleared|1");
                int after = FefShop.PriceFor(player, 100, false, dest);
                Log("  buy 100: " + before + " -> " + after);
                E(after < before, "no discount where the party saved the place");
            }, 0.3f);

            // ---- and the people remember ----
            yield return Step("v136 survivors come back for revenge", () =>
            {
                // StartRevenge reports whether a threat was set up. The arrive message is sent
                // after it, for the player at dest.
                E(FefRealmPlus.StartRevenge(dest), "no revenge threat was set up");
                FefRealmPlus.Send("arrive|" + dest + "|" + player.GetPlayerName());
            }, 1.5f);

            yield return Step("v136 the revenge shows itself", () =>
            {
                // Foes are found by the ZDO tag fef_obj matching the dest key. The view is checked
                // for validity before GetZDO is read.
                foesRef = Character.GetAllCharacters().Where(c => c != null && !c.IsDead() && c.m_nview != null && c.m_nview.IsValid()
                    && c.m_nview.GetZDO().GetString("fef_obj", "") == dest).ToList();
                Log("  " + foesRef.Count + " foes: " + string.Join(", ", foesRef.Select(f => f.m_name)));
                E(foesRef.Count > 0, "the revenge didn't spawn");
                // Ends any combat the spawn started.
                if (FefCombat.Active) Fef("combat end", Log);
            }, 0.5f);

            yield return Step("v136 beat them", () =>
            {
                // 99999 blunt damage is meant to kill each tagged foe in one hit.
                foreach (Character c in foesRef) Hurt(c, 99999f);
            }, 2.5f);

            yield return Step("v136 the town remembers", () =>
            {
                // Combat is ended again in case the kills left it running.
                if (FefCombat.Active) Fef("combat end", Log);
                Log("  " + FefRealmPlus.MemoryText(dest) + " / \"" + FefRealmPlus.RememberLine(dest) + "\"");
                // The beaten revenge must be stored as revenge_beaten = 1, its objective must be
                // gone, and the remember line must say that they came back.
                E(FefRealmPlus.Get(dest, "revenge_beaten") == "1", "the beaten revenge wasn't remembered");
                E(!FefRealmPlus.Objectives.Any(o => o.Realm == dest), "the revenge threat is still open");
                E(FefRealmPlus.RememberLine(dest).Contains("came back"), "the townsfolk don't mention it");
            }, 0.3f);

            // ---- the example campaign through its paces ----
            yield return Step("v136 load the example campaign", () =>
            {
                // Removes any running campaign so the load starts from nothing.
                if (FefRealmPlus.Campaign != null) Fef("campaign remove", Log);
                Fef("campaign load example_ashen_crown", Log);
                RCampaign cam = FefRealmPlus.Campaign;
                E(cam != null && cam.Name == "The Ashen Crown" && cam.Chapters.Count == 4, "the campaign didn't load");
                E(cam.Chapters[0].Title == "Chapter 1: The Burned Mill" && cam.Chapters[0].Intro.Contains("Grey ash"), "chapter titles or intros were lost");
                RealmRecord c1 = FefRealm.Records.First(r => r.Key == cam.Chapters[0].Realm);
                Log("  chapter 1 realm " + c1.Name + " locks " + c1.Locks);
                // Chapter 1's realm must carry the blackforest and village locks from the file.
                E(c1.Locks.Contains("blackforest") && c1.Locks.Contains("village"), "chapter 1 wasn't built with its locks");
                RObjective o2 = FefRealmPlus.Objectives.FirstOrDefault(x => x.Realm == cam.Chapters[1].Realm);
                Log("  chapter 2 threat: " + (o2 != null ? o2.Spec : null));
                // Need is 5 because the spec lists 4 Goblins plus 1 Hobgoblin.
                E(o2 != null && o2.Spec == "Goblin*4,Hobgoblin*1" && o2.Need == 5, "the hand-written monsters weren't used");
                // After loading, only the hub and chapter 1 may be discovered; chapter 2 stays
                // closed until the campaign advances.
                E(FefRealmPlus.Discovered(cam.Hub) && FefRealmPlus.Discovered(cam.Chapters[0].Realm) && !FefRealmPlus.Discovered(cam.Chapters[1].Realm), "the right places aren't open");
                Log("  " + Fef("campaign status", Log));
            }, 2f);

            yield return Step("v136 advance a chapter", () =>
            {
                Fef("campaign advance", Log);
                RCampaign cam = FefRealmPlus.Campaign;
                // Current counts from zero, so 1 after a single advance means chapter 2, whose
                // realm must now be discovered.
                E(cam.Current == 1 && FefRealmPlus.Discovered(cam.Chapters[1].Realm), "advance didn't open chapter 2");
            }, 1f);

            yield return Step("v136 clean up", () =>
            {
                // The hub and chapter keys are gathered before the campaign is removed, because
                // they are read from FefRealmPlus.Campaign.
                List<string> keys = new List<string>();
                RCampaign cam = FefRealmPlus.Campaign;
                if (cam != null)
                {
                    keys.Add(cam.Hub);
                    keys.AddRange(cam.Chapters.Select(x => x.Realm));
                    Fef("campaign remove", Log);
                }
                keys.Add(dest);
                // Null keys are skipped, so a campaign with no hub doesn't send an empty remove.
                foreach (string k in keys.Where(k => k != null)) Fef("realm remove " + k, Log);
                FefRealmPlus.QuestList.RemoveAll(q => q.Id.StartsWith("qst136"));
                // Leaves the realm the player is in. The tavern is removed in the next step.
                Fef("realm leave", Log);
            }, 11f);

            yield return Step("v136 remove the tavern", () =>
            {
                Fef("realm remove " + tavern, Log);
                // Marks the data dirty after the last realm has been removed.
                FefRealmPlus.Dirty();
            }, 0.5f);
        }
    }
}
