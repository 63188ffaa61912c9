using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace FairyRace.Tests
{
    /// <summary>
    /// Group A of ../shared/jobs.md (build and progression) where the other files leave a job or a mended
    /// rule untested, as a player types it: jobs 1, 3, 9 and 10.
    /// </summary>
    [Collection("game")]
    public class ProgressionTests
    {
        private readonly StartedGame m_game;

        public ProgressionTests(StartedGame game)
        {
            m_game = game;
        }

        private static Player Me => Start.Host.LocalPlayer;

        /// <summary>Job 1: the sheet's Race tab names the Halfling as it is spelled, not "Half-ling" as the Half-Elf.</summary>
        [Fact]
        public void TheRaceTabNamesTheHalfling()
        {
            m_game.Type("!key L");
            try
            {
                m_game.Type("!click Race");
                string races = m_game.Type("!screen");
                Assert.Contains("Half-Elf", races);
                Assert.DoesNotContain("Half-ling", races);
            }
            finally
            {
                m_game.Type("!click X");
            }
        }

        /// <summary>Job 3: each level waiting for a class is offered to the main class at the level it reaches, not one past the waiting levels.</summary>
        [Fact]
        public void TheLevelUpOffersTheMainClassTheLevelItReaches()
        {
            var data = Start.Host.LocalPlayer.m_customData;
            var keep = new Dictionary<string, string>(data);
            try
            {
                m_game.Type("class Fighter");
                m_game.Type("fef level set me 3");
                m_game.Type("levelup");
                Assert.Contains("Level 2 goes to your Fighter. Fighter 3", m_game.Type("!click Fighter 2"));
                Assert.Contains("Level 3 goes to your Fighter. Fighter 3", m_game.Type("!click Fighter 3"));
            }
            finally
            {
                FefLevelUp.CloseIfOpen();
                m_game.Type("fef level reset me");
                m_game.Type("class none");
                data.Clear();
                foreach (var kv in keep) data[kv.Key] = kv.Value;
            }
        }

        /// <summary>Job 9: a Tome of Advancement given by the DM and used from the hotbar gives a level and is used up.</summary>
        [Fact]
        public void ATomeUsedFromTheHotbarGivesALevel()
        {
            Inventory inv = Start.Host.LocalPlayer.GetInventory();
            Assert.Contains("received 1 x Tome of Advancement.", m_game.Type("fef token me"));
            try
            {
                // The book lands in the pack; the player drags it to the first hotbar slot.
                ItemDrop.ItemData tome = inv.GetAllItems().Single(i => i.m_shared.m_name == "$fef_srd_tomeadvancement");
                Assert.True(inv.MoveItemToThis(inv, tome, 1, 0, 0));
                Assert.Contains("Level up! You are now level 2", m_game.Type("!key 1"));
                Assert.Contains("level 2 (bosses 1, admin +1)", m_game.Type("fef level show me"));
                Assert.DoesNotContain(inv.GetAllItems(), i => i.m_shared.m_name == "$fef_srd_tomeadvancement");
            }
            finally
            {
                foreach (ItemDrop.ItemData i in inv.GetAllItems().Where(i => i.m_shared.m_name == "$fef_srd_tomeadvancement").ToList()) inv.RemoveItem(i);
                m_game.Type("fef level reset me");
            }
        }

        /// <summary>Job 10: the Use key on a trader opens the vendor's talk, whose reset takes 200 coins and clears the race; without the coins it refuses.</summary>
        [Fact]
        public void ATradersResetTakesItsFee()
        {
            Player me = Start.Host.LocalPlayer;
            GameObject trader = Object.Instantiate(ZNetScene.instance.GetPrefab("Haldor"), me.transform.position + me.transform.forward * 2f, Quaternion.identity);
            m_game.Type("race Tiefling");
            try
            {
                m_game.Type("!key E");
                Assert.Contains("Not enough", m_game.Type("!click Reset Race, Class & Feats"));
                Assert.Contains("Tiefling", m_game.Type("race status"));
                m_game.Type("fef give me Coins 250");
                Assert.Contains("Everything has been reset.", m_game.Type("!click Reset Race, Class & Feats"));
                Assert.Equal(50, FenringTalk.CountCoins(me));
                Assert.DoesNotContain("Tiefling", m_game.Type("race status"));
            }
            finally
            {
                m_game.Type("!click Leave");
                Object.Destroy(trader);
                foreach (ItemDrop.ItemData i in me.GetInventory().GetAllItems().Where(FenringTalk.IsCoinStack).ToList()) me.GetInventory().RemoveItem(i);
                m_game.Type("race none");
            }
        }

        /// <summary>Subclass rules the ladder holds reach the game: Mindless Rage, a Lore Bard's bonus skills, a Skald's medium armour
        /// (Heavy Armor Training's prerequisite), Knowledge of the Ages for one check, Multiattack Defense on the sheet's AC, Purity
        /// of Spirit against an undead's attack.</summary>
        [Fact]
        public void SubclassLadderRulesReachTheGame()
        {
            Player me = Start.Host.LocalPlayer;
            var data = me.m_customData;
            var keep = new Dictionary<string, string>(data);
            if (Menu.IsVisible())
            {
                m_game.Type("!key Escape"); // the pause menu holds the keys back
            }
            try
            {
                m_game.Type("class Barbarian");
                m_game.Type("fef subclass set me Berserker");
                m_game.Type("fef level set me 6");
                m_game.Type("!wait 1");
                Assert.Contains("Rage!", m_game.Type("!key Z"));
                Assert.Contains("Player is immune.", m_game.Type("fefcond frightened 5 self"));
                m_game.Type("!wait 1");
                m_game.Type("!key Z");

                m_game.Type("class Bard");
                m_game.Type("fef subclass set me Lore");
                m_game.Type("fef level set me 3");
                int history = 10 + FifthEd.Mod(me, Abil.INT) + FifthEd.ProficiencyBonus(me);
                Assert.Contains("passive History " + history + ".", m_game.Type("fef passive me History"));
                m_game.Type("fef subclass set me Skald");
                m_game.Type("fef level set me 4");
                m_game.Type("!key L");
                m_game.Type("!click Feats");
                string heavy = m_game.Type("!click Heavy Armor Training") + m_game.Type("!screen");
                m_game.Type("!click X");
                Assert.Contains("Take this feat", heavy);
                Assert.DoesNotContain("You do not meet the prerequisite.", heavy);

                m_game.Type("class Cleric");
                m_game.Type("fef subclass set me LoreDomain");
                m_game.Type("fef level set me 2");
                string plain = m_game.Type("fef passive me Athletics");
                m_game.Type("!key LeftShift+G");
                Assert.Contains("Knowledge of the Ages: proficiency", m_game.Type("!key G"));
                Assert.NotEqual(plain, m_game.Type("fef passive me Athletics"));
                m_game.Type("fef check me Athletics 5");
                Assert.Equal(plain, m_game.Type("fef passive me Athletics"));

                m_game.Type("class Ranger");
                m_game.Type("fef subclass set me Hunter");
                m_game.Type("fef level set me 7");
                FefSubclassLadder.CreatureHitYou(me, null); // what a creature's hit tells the ladder
                m_game.Type("!key L");
                Assert.Contains("Multiattack Defense +4", m_game.Type("!screen"));
                m_game.Type("!click X");

                m_game.Type("class Paladin");
                m_game.Type("fef subclass set me Devotion");
                m_game.Type("fef level set me 15");
                m_game.Type("fef spawn me Skeleton");
                FefArmor.LastLine = null;
                for (int i = 0; i < 20 && FefArmor.LastLine == null; i++)
                {
                    m_game.Type("!wait 0.5");
                }
                Assert.Contains("protection from evil and good", FefArmor.LastLine);
            }
            finally
            {
                m_game.Type("fef despawn");
                m_game.Type("fef heal me");
                m_game.Type("fef level reset me");
                m_game.Type("class none");
                data.Clear();
                foreach (var kv in keep) data[kv.Key] = kv.Value;
            }
        }

        /// <summary>The rules a player's saving throw leaves out reach the save as typed: Countercharm,
        /// Zealous Presence, Fanatical Focus, Dark One's Own Luck, Flash of Genius, Soul of Artifice, Portent, the
        /// Aura of Protection and the Aura of Courage.</summary>
        [Fact]
        public void SaveRulesReachTheGame()
        {
            Player me = Start.Host.LocalPlayer;
            var data = me.m_customData;
            var keep = new Dictionary<string, string>(data);
            bool woke = ZoneSystem.instance.GetGlobalKey(FefEpicBosses.Woke);
            ItemDrop.ItemData sword = null;
            if (Menu.IsVisible())
            {
                m_game.Type("!key Escape"); // the pause menu holds the keys back
            }
            Character.GetAllCharacters().FindAll(c => !c.IsPlayer()).ForEach(c => ZNetScene.instance.Destroy(c.gameObject)); // no foe left by another test
            m_game.Type("fef heal me");
            me.m_customData["fef_exh_day"] = EnvMan.instance.GetDay().ToString(); // no save for going without a long rest spends a die or a use today
            try
            {
                m_game.Type("fef give me FEF_SRD_CockatricePie 1");
                me.m_foods.Clear(); // room to eat
                Assert.True(me.ConsumeItem(me.GetInventory(), me.GetInventory().GetAllItems().Last(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "FEF_SRD_CockatricePie"), false));
                m_game.Type("fef spawn me Cockatrice"); // its bite asks a CON save against petrification
                string stone = "";
                for (int i = 0; i < 30 && !stone.Contains("save (Petrifying)"); i++)
                {
                    stone += m_game.Type("!wait 1");
                    m_game.Type("fef heal me"); // a downed player bitten again dies, and the test's player with them
                }
                m_game.Type("fef despawn");
                me.GetSEMan().RemoveStatusEffect(FefMonsterSE.Hash(FefMonsterSE.Petrified), true);
                m_game.Type("fef heal me"); // bitten down, no aura is published
                Assert.Matches(@"CON save \(Petrifying\) \d+/\d+", stone);

                m_game.Type("class Bard");
                m_game.Type("fef level set me 6");
                m_game.Type("!wait 3");
                m_game.Type("fef spawn me Quasit"); // its Frightful Presence asks a WIS save
                string fear = "";
                for (int i = 0; i < 10 && !fear.Contains("save (Frightened)"); i++)
                {
                    fear += m_game.Type("!wait 1");
                    m_game.Type("fef heal me");
                }
                m_game.Type("fef despawn");
                Assert.Matches(@"WIS save \(Frightened\) \d+/\d+", fear);

                m_game.Type("class Barbarian");
                m_game.Type("fef subclass set me Fervent");
                m_game.Type("fef level set me 10");
                m_game.Type("!wait 1");
                for (int i = 0; i < 10 && !m_game.Type("!key LeftShift+G").Contains("Class feature: Zealous Presence"); i++)
                {
                }
                Assert.Contains("Zealous Presence!", m_game.Type("!key G"));
                Assert.Matches(@"WIS save \(DM\) \d+/\d+", m_game.Type("fef save me WIS 15"));
                Assert.Contains("Rage!", m_game.Type("!key Z"));
                Assert.Contains(", Fanatical Focus ", m_game.Type("fef save me WIS 40"));
                m_game.Type("!wait 1");
                m_game.Type("!key Z");

                m_game.Type("class Warlock");
                m_game.Type("fef subclass set me Fiend");
                m_game.Type("fef level set me 6");
                string luck = "";
                for (int i = 0; i < 30 && !luck.Contains(", Dark One's Own Luck +"); i++)
                {
                    luck = m_game.Type("fef save me WIS 15");
                }
                Assert.Contains(", Dark One's Own Luck +", luck);

                m_game.Type("class Runesmith");
                m_game.Type("fef level set me 7");
                int dc = Mathf.Clamp(10 + FifthEd.SaveBonus(me, Abil.INT), 1, 40);
                string flash = "";
                for (int i = 0; i < 60 && !flash.Contains(", Flash of Genius +"); i++)
                {
                    flash = m_game.Type("fef save me INT " + dc);
                }
                Assert.Contains(", Flash of Genius +", flash);

                m_game.Type("fef level set me 20");
                m_game.Type("fef give me SwordIron 1");
                sword = me.GetInventory().GetAllItems().Last(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "SwordIron");
                me.EquipItem(sword, false);
                int plain = SaveBonusIn(m_game.Type("fef save me CHA 40"));
                m_game.Type("fefitem enchant FlameTongue"); // a magic item worn
                Assert.Equal(plain + 1, SaveBonusIn(m_game.Type("fef save me CHA 40")));
                if (!woke && FefEpicBosses.LastTarrasque != null)
                {
                    FefEpicBosses.LastTarrasque.GetComponent<ZNetView>().Destroy(); // level 20 woke it 80 m off, and it comes
                }

                m_game.Type("class Wizard");
                m_game.Type("fef subclass set me Divination");
                m_game.Type("fef level set me 2");
                string portent = null;
                int before = 0, after = 0;
                for (int day = 0; day < 15 && portent == null; day++)
                {
                    m_game.Type("fef time dawn"); // a new day's dice
                    me.m_customData["fef_exh_day"] = EnvMan.instance.GetDay().ToString(); // nor on the new day
                    before = PortentToday();
                    for (int i = 0; i < 5 && portent == null; i++)
                    {
                        string save = m_game.Type("fef save me STR 15");
                        if (save.Contains(", Portent "))
                        {
                            portent = save;
                        }
                    }
                    after = PortentToday();
                }
                Assert.Contains("- success", portent);
                Assert.Equal(before - 1, after);

                m_game.Type("class Paladin");
                m_game.Type("fef level set me 5");
                m_game.Type("!wait 3");
                int five = SaveBonusIn(m_game.Type("fef save me WIS 15"));
                m_game.Type("fef level set me 6");
                m_game.Type("!wait 3"); // the aura is published every 2 s
                Assert.Equal(five + Mathf.Max(1, FifthEd.Mod(me, Abil.CHA)), SaveBonusIn(m_game.Type("fef save me WIS 15")));
                m_game.Type("fef level set me 10");
                m_game.Type("!wait 3");
                Assert.Contains("Player is immune.", m_game.Type("fefcond frightened 5 self"));
            }
            finally
            {
                if (sword != null)
                {
                    me.UnequipItem(sword, false);
                    me.GetInventory().RemoveItem(sword);
                }
                if (!woke && FefEpicBosses.LastTarrasque != null)
                {
                    FefEpicBosses.LastTarrasque.GetComponent<ZNetView>().Destroy(); // level 20 woke it
                }
                if (!woke)
                {
                    ZoneSystem.instance.RemoveGlobalKey(FefEpicBosses.Woke);
                }
                m_game.Type("fef despawn");
                m_game.Type("fef heal me");
                m_game.Type("fef level reset me");
                m_game.Type("class none");
                data.Clear();
                foreach (var kv in keep) data[kv.Key] = kv.Value;
                m_game.Type("!wait 3"); // the auras published again
                m_game.Type("fefcond exhaustion 0"); // the portent row's days without a long rest may have tired the player
            }
        }

        /// <summary>The bonus in a save line, "WIS save (DM) 12+5 = 17 vs DC 15".</summary>
        private static int SaveBonusIn(string line)
        {
            return int.Parse(System.Text.RegularExpressions.Regex.Match(line, @"\(DM\) \d+(?:/\d+)?([+-]\d+) =").Groups[1].Value);
        }

        /// <summary>How many portent dice the sheet's Portent row lists for today.</summary>
        private int PortentToday()
        {
            m_game.Type("!key L");
            string sheet = m_game.Type("!screen");
            m_game.Type("!click X");
            var today = System.Text.RegularExpressions.Regex.Match(sheet, @"today: ([\d, ]*)").Groups[1].Value.Trim();
            return today.Length == 0 ? 0 : today.Split(',').Length;
        }

        /// <summary>Job 19: a Rogue who never chose expertise and takes one of the two default skills off keeps the other.</summary>
        [Fact]
        public void TakingOffADefaultExpertiseKeepsTheOther()
        {
            var keep = new Dictionary<string, string>(Me.m_customData);
            try
            {
                PlayerClass.Set(Me, "Rogue");
                FefSkills.ClearPicks(Me);
                List<Skill> defaults = FefSkills.Expertise(Me);
                Assert.Equal(2, defaults.Count);
                Assert.True(FefSkills.ToggleExpertise(Me, defaults[0]));
                Assert.Equal(new[] { defaults[1] }, FefSkills.Expertise(Me));
            }
            finally
            {
                Me.m_customData.Clear();
                foreach (var kv in keep) Me.m_customData[kv.Key] = kv.Value;
            }
        }
    }
}
