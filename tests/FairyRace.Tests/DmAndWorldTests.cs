using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace FairyRace.Tests
{
    /// <summary>The jobs of group I of ../shared/jobs.md (DM, story and worlds) that had no test yet, and the rules they rest on.</summary>
    [Collection("game")]
    public class DmAndWorldTests
    {
        private readonly StartedGame m_game;

        public DmAndWorldTests(StartedGame game)
        {
            m_game = game;
        }

        /// <summary>Job 50: a narration (the AI brain's narrate tool runs fef announce) is a chat line for the table and a line in the campaign journal.</summary>
        [Fact]
        public void ANarrationReachesTheChatAndTheCampaignJournal()
        {
            string said = m_game.Type("fef announce Mist curls over the old road.");
            Assert.Contains("Dungeon Master</color>: Mist curls over the old road.", said);
            Assert.EndsWith("DM: Mist curls over the old road.", m_game.Type("fef journal 1"));
        }

        /// <summary>Job 52 (rules): a second start on the same folder plays on in the same world, so its campaign journal is still there.</summary>
        [Fact]
        public void TheCampaignJournalIsThereInTheNextStart()
        {
            string root = Path.Combine(Path.GetTempPath(), "fairyrace-world-" + Guid.NewGuid().ToString("N"));
            StartedGame.RunStart(root, "fef note The well runs red");
            string second = StartedGame.RunStart(root, "fef journal 1");
            Directory.Delete(root, true);
            Assert.Contains(": The well runs red", second);
        }

        /// <summary>Job 56: at a tavern's gaming table the Use key opens the game; sitting down brings the coins typed in from the purse to the table; the DM's reset mid-hand pays back just those coins.</summary>
        [Fact]
        public void SittingAtATavernTableBringsTheCoinsTypedIn()
        {
            Player me = Start.Host.LocalPlayer;
            string realm = Regex.Match(m_game.Type("fef tavern build dicehall"), @"Built realm (\d+)").Groups[1].Value;
            Assert.NotEqual("", realm);
            try
            {
                m_game.Type("fef realm open " + realm);
                Start.Host.RunFrames(60);
                FefGameTable table = UnityEngine.Object.FindObjectsByType<FefGameTable>(FindObjectsSortMode.None).Single(t => t.Key.StartsWith("realm:dicehall:"));
                Vector3 at = table.transform.position - me.transform.forward * 2.5f;
                m_game.Type(string.Format(CultureInfo.InvariantCulture, "!goto {0} {1}", at.x, at.z));
                m_game.Type("fef give me Coins 100");
                m_game.Type("!key E");
                m_game.Type("!type Bring coins: = 30");
                m_game.Type("!click Sit down");
                Assert.Equal(70, FenringTalk.CountCoins(me));
                Assert.Matches(@"dicehall.*, Player \d+", m_game.Type("fef table list"));
                m_game.Type("!wait 5");
                m_game.Type("fef table reset");
                Assert.Equal(100, FenringTalk.CountCoins(me));
            }
            finally
            {
                m_game.Type("fef table reset");
                m_game.Type("!key Escape");
                if (Menu.IsVisible())
                {
                    m_game.Type("!key Escape");
                }
                foreach (ItemDrop.ItemData i in me.GetInventory().GetAllItems().Where(FenringTalk.IsCoinStack).ToList())
                {
                    me.GetInventory().RemoveItem(i);
                }
                m_game.Type("fef realm leave");
                Start.Host.RunFrames(60);
                m_game.Type("fef realm remove " + realm);
            }
        }

        /// <summary>Job 52: the keeper's greeting is in the campaign journal in one pair of quotes; a job taken from the quest board is a line that names it.</summary>
        [Fact]
        public void AJobTakenFromTheQuestBoardIsInTheJournal()
        {
            string realm = Regex.Match(m_game.Type("fef tavern build dicehall"), @"Built realm (\d+)").Groups[1].Value;
            string key = FefRealm.Records.Last().Key;
            try
            {
                m_game.Type("fef realm open " + realm);
                m_game.Type("!wait 3");
                m_game.Type("!goto innkeeper");
                m_game.Type("!key E");
                Assert.Matches(": \"Welcome to [^\"]*\"$", m_game.Type("fef journal 1"));
                m_game.Type("!click Quest board");
                var jobs = Regex.Matches(m_game.Type("!screen"), @"\n(\w+:? [^\n]*?)  -  \d+ coins\n\(Button\) Take the job").Select(j => j.Groups[1].Value).ToList();
                int pick = jobs.FindIndex(j => !j.StartsWith("Clear"));
                m_game.Type("!click Take the job #" + (pick + 1));
                Assert.EndsWith("takes the job: " + jobs[pick], m_game.Type("fef journal 1"));
            }
            finally
            {
                m_game.Type("!key Escape");
                if (Menu.IsVisible())
                {
                    m_game.Type("!key Escape");
                }
                FefRealmPlus.QuestList.RemoveAll(q => q.Giver == key);
                m_game.Type("fef realm leave");
                Start.Host.RunFrames(60);
                m_game.Type("fef realm remove " + realm);
            }
        }

        /// <summary>Job 49: in the F9 window, a quest typed into the box its placeholder names is added by Add quest.</summary>
        [Fact]
        public void TheDmWindowAddsTheQuestTypedIntoItsBox()
        {
            string added = "";
            try
            {
                m_game.Type("!key F9");
                m_game.Type("!type New quest, e.g. Find the lost hammer = Find the bell");
                added = Regex.Match(m_game.Type("!click Add quest"), @"Quest #(\d+) added: Find the bell").Groups[1].Value;
                Assert.NotEqual("", added);
            }
            finally
            {
                m_game.Type("!key Escape");
                if (Menu.IsVisible())
                {
                    m_game.Type("!key Escape");
                }
                if (added != "")
                {
                    m_game.Type("fef quest remove " + added);
                }
            }
        }

        /// <summary>Job 51: in the F10 talk window, Return sends the line typed to the DM, who answers.</summary>
        [Fact]
        public void ReturnInTheTalkWindowSendsTheLineToTheDm()
        {
            try
            {
                m_game.Type("!key F10");
                m_game.Type("!type fef_dmtalk_input = look around");
                Assert.Contains("Dungeon Master</color>: ", m_game.Type("!key Return"));
            }
            finally
            {
                m_game.Type("!key Escape");
                if (Menu.IsVisible())
                {
                    m_game.Type("!key Escape");
                }
            }
        }

        /// <summary>Job 51: the talk window's Our standing button gets the party's standing from the Director.</summary>
        [Fact]
        public void TheTalkWindowsOurStandingButtonTellsTheStanding()
        {
            m_game.Type("fef autodm start");
            try
            {
                m_game.Type("!wait 3");
                m_game.Type("!key F10");
                Assert.Contains("Dungeon Master</color>: They call you ", m_game.Type("!click Our standing"));
            }
            finally
            {
                m_game.Type("!key F10");
                m_game.Type("fef autodm stop");
            }
        }

        /// <summary>Job 57: a trader's bounty board (E, Bounties) gives a gathering bounty that, turned in with the goods, pays its coins.</summary>
        [Fact]
        public void AGatheringBountyFromATraderPaysItsCoins()
        {
            Inventory inv = Start.Host.LocalPlayer.GetInventory();
            var had = inv.GetAllItems().ToList();
            m_game.Type("fef dev cmd spawn Haldor 2");
            try
            {
                m_game.Type("!key E");
                m_game.Type("!click Bounties (daily work)");
                Match offer = Regex.Match(m_game.Type("!click Accept #3"), @"Bring (\d+) \[(item_\w+)\]");
                Assert.True(offer.Success);
                string prefab = ObjectDB.instance.m_items.First(i => i.GetComponent<ItemDrop>().m_itemData.m_shared.m_name == "$" + offer.Groups[2].Value).name;
                m_game.Type("fef give me " + prefab + " " + offer.Groups[1].Value);
                Assert.Matches(@"Bounty rewarded: \d+ coins", m_game.Type("!click Turn in"));
            }
            finally
            {
                m_game.Type("!key Escape");
                foreach (ItemDrop.ItemData i in inv.GetAllItems().Except(had).ToList())
                {
                    inv.RemoveItem(i);
                }
                m_game.Type("fef dev cmd kill");
            }
        }

        /// <summary>Job 56: at a hold'em table with raises capped at 20, betting more than one's stack is held under the cap, as "allin" is.</summary>
        [Fact]
        public void ABetPastTheStackStaysUnderTheTableCap()
        {
            var t = new GTable { Key = "tmpgf:cap", Game = "holdem", Big = 2, MinBet = 2, MaxBet = 20 };
            t.S[0] = new GSeat { Name = "Me", Peer = 11, Stack = 50, Cards = new System.Collections.Generic.List<int> { 1, 2 } };
            t.S[1] = new GSeat { Name = "Bob", Npc = true, Stack = 200, Cards = new System.Collections.Generic.List<int> { 3, 4 } };
            t.Phase = "act"; t.Turn = 0; t.CurrentBet = 0; t.MinRaise = 2;
            Assert.Null(GRules.Act(t, 0, "bet 500"));
            Assert.Equal(20, t.S[0].Bet);
            Assert.Equal(30, t.S[0].Stack);
            Assert.Equal(20, t.CurrentBet);
        }

        /// <summary>Job 52: a chapter's stage is kept, so the next stage adds one lead quest and finishes the one before.</summary>
        [Fact]
        public void AChaptersStageIsKeptAndTheNextOneFinishesTheLeadBefore()
        {
            m_game.Type("fef autodm start");
            try
            {
                m_game.Type("fef tale stage 1");
                Assert.Matches(@"\[now\] Chapter \d+: [^\n]* - hooked", m_game.Type("fef tale"));
                string trail = m_game.Type("fef tale stage 2");
                Assert.Single(Regex.Matches(trail, "New quest: Lead"));
                Assert.Contains("Quest complete: Lead", trail);
                Assert.Matches(@"\[now\] Chapter \d+: [^\n]* - on the trail", m_game.Type("fef tale"));
            }
            finally
            {
                m_game.Type("fef tale stage 0");
                m_game.Type("fef autodm stop");
            }
        }

        /// <summary>Job 50: the DM stopped while the table votes ends that vote; the next session neither finishes it nor stops itself.</summary>
        [Fact]
        public void AVoteCutShortByTheDmsStopDoesNotEndTheNextSession()
        {
            m_game.Type("!player Bob");
            try
            {
                m_game.Type("fef autodm start");
                m_game.Type("fef autodm wrapup");
                m_game.Type("!wait 20");
                Assert.True(FefDmPersona.Voting);
                m_game.Type("fef autodm stop");
                Assert.False(FefDmPersona.Voting);
                m_game.Type("fef autodm start");
                m_game.Type("!wait 70"); // past the old vote's minute and the stop that followed it
                Assert.Contains("Auto DM: running", m_game.Type("fef autodm status"));
            }
            finally
            {
                m_game.Type("fef autodm stop");
                Player bob = Player.GetAllPlayers().Find(p => p != Start.Host.LocalPlayer && p.GetPlayerName() == "Bob");
                ZNet.instance.InternalKick(ZNet.instance.GetPeers().Find(p => p.m_playerName == "Bob"));
                ZNetScene.instance.Destroy(bob.gameObject);
            }
        }
    }
}
